namespace LandeVio.Domain.Sales;

/// <summary>A completed sale with its lines; Total is what the customer owes after the discount.</summary>
public sealed record SaleTransaction(
    Guid Id,
    Guid StoreId,
    Guid CashierId,
    Guid SessionId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<SaleLine> Lines,
    Money Subtotal,
    Money Discount,
    string? DiscountReason,
    Money Paid,
    Money Total);

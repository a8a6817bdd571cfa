namespace LandeVio.Domain.Sales;

/// <summary>
/// A completed sale with its lines; Total is the subtotal less the discount, Paid what the
/// customer paid (less than Total when the rest became a debt).
/// </summary>
public sealed record SaleTransaction(
    Guid Id,
    Guid StoreId,
    Guid CashierId,
    Guid SessionId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<SaleLine> Lines,
    Money Subtotal,
    Discount? Discount,
    Money Paid,
    Money Total);

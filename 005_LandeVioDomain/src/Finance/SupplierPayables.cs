namespace LandeVio.Domain.Finance;

public enum InvoicePaymentStatus { Unpaid, Partial, Paid }

/// <summary>
/// What the store owes a supplier for one purchase invoice: RemainingAmount is OriginalAmount
/// less PaidAmount.
/// </summary>
public sealed record SupplierPayable(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    InvoicePaymentStatus Status,
    DateTimeOffset CreatedAtUtc,
    string? Note);

/// <summary>One payment to a supplier against a purchase invoice.</summary>
public sealed record SupplierPayment(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid PurchaseInvoiceId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid UserId,
    string? Note);

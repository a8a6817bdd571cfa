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
    string? Note)
{
    /// <summary>
    /// The payable after a payment, with the same limits as a customer debt: Paid once nothing
    /// remains, Partial while something does.
    /// </summary>
    public SupplierPayable ApplyPayment(Money amount)
    {
        var remaining = PaymentRules.Remaining(RemainingAmount, amount);
        return this with
        {
            PaidAmount = PaidAmount + amount,
            RemainingAmount = remaining,
            Status = remaining.Amount == 0m ? InvoicePaymentStatus.Paid : InvoicePaymentStatus.Partial
        };
    }
}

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

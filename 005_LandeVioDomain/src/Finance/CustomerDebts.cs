namespace LandeVio.Domain.Finance;

/// <summary>
/// What a customer still owes for one sale: RemainingAmount is OriginalAmount less PaidAmount,
/// and SettledAtUtc is set once nothing remains.
/// </summary>
public sealed record CustomerDebtAccount(
    Guid Id,
    Guid StoreId,
    Guid SaleId,
    Guid? CustomerId,
    string DebtorName,
    string? DebtorPhone,
    Money OriginalAmount,
    Money PaidAmount,
    Money RemainingAmount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? SettledAtUtc = null,
    Guid? UserId = null)
{
    public string Title => $"{DebtorName} · {RemainingAmount}";

    /// <summary>
    /// The debt after a payment: a payment must be positive and may settle the debt exactly but
    /// never overpay it; settling stamps SettledAtUtc.
    /// </summary>
    public CustomerDebtAccount ApplyPayment(Money amount, DateTimeOffset atUtc)
    {
        var remaining = PaymentRules.Remaining(RemainingAmount, amount);
        return this with
        {
            PaidAmount = PaidAmount + amount,
            RemainingAmount = remaining,
            SettledAtUtc = remaining.Amount == 0m ? atUtc : SettledAtUtc
        };
    }
}

internal static class PaymentRules
{
    public static Money Remaining(Money remaining, Money payment)
    {
        if (payment.Amount <= 0m) throw new LandeVioDomainException("Сумма оплаты должна быть больше нуля.");
        var left = remaining - payment;
        if (left.Amount < 0m) throw new LandeVioDomainException("Сумма оплаты больше остатка долга.");
        return left;
    }
}

/// <summary>One payment against a customer debt.</summary>
public sealed record CustomerDebtPayment(
    Guid Id,
    Guid StoreId,
    Guid DebtId,
    Money Amount,
    DateTimeOffset OccurredAtUtc,
    Guid UserId,
    string? Note);

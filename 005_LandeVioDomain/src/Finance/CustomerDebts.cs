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

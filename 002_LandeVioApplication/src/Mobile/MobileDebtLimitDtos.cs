/*
 * Immutable records that carry debt limits for debtors in a store between mobile clients and the
 * application, covering list responses, upsert requests and payments against a debt.
 */
namespace LandeVio.Application.Mobile;

public sealed record DebtLimitDto(
    Guid StoreId,
    string DebtorKey,
    decimal DebtLimit,
    DateTimeOffset UpdatedAtUtc);

public sealed record DebtLimitListResponse(IReadOnlyList<DebtLimitDto> Limits);

public sealed record UpsertDebtLimitRequest(
    Guid StoreId,
    string DebtorName,
    decimal DebtLimit);

public sealed record MobileDebtPaymentRequest(
    decimal Amount,
    string? Note = null);

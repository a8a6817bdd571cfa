/*
 * Immutable records shaping what an owner's mobile monitor shows: expiring stock batches,
 * outstanding debts and general alerts, each tagged with a store id and an optional store name.
 */
namespace LandeVio.Application.Mobile;

public sealed record OwnerMobileExpiryAlertDto(
    Guid StoreId,
    string? StoreName,
    Guid ProductId,
    string ProductName,
    string? BatchNumber,
    DateOnly ExpirationDate,
    decimal QuantityBase,
    int DaysLeft);

public sealed record OwnerMobileDebtRowDto(
    Guid StoreId,
    string? StoreName,
    Guid EntityId,
    string? Name,
    decimal RemainingAmount,
    string Currency,
    DateTimeOffset CreatedAtUtc);

public sealed record OwnerMobileAlertDto(
    string Severity,
    string Kind,
    string Title,
    string Message,
    Guid? StoreId,
    string? StoreName,
    DateTimeOffset CreatedAtUtc);

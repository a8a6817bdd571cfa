/*
 * Immutable records carrying per-cashier session and sales totals, and single special operations,
 * with no logic of their own.
 */
namespace LandeVio.Application.Sessions;

/// <summary>
/// LastActivityUtc is nullable, allowing a cashier with no recorded activity; money figures use
/// decimal.
/// </summary>
public sealed record CashierAnalyticsDto(
    Guid CashierId,
    string CashierName,
    int SessionCount,
    int ActiveSessionCount,
    TimeSpan WorkedTime,
    TimeSpan Overtime,
    int EarlyCloseCount,
    int FailedSyncCount,
    int SaleCount,
    decimal Revenue,
    decimal Discounts,
    decimal Returns,
    decimal OwnerWithdrawals,
    decimal AverageReceipt,
    DateTimeOffset? LastActivityUtc);

/// <summary>
/// SessionId is required but SaleId is nullable, so an operation always carries a session yet may
/// have no sale.
/// </summary>
public sealed record SpecialOperationDto(
    DateTimeOffset OccurredAtUtc,
    Guid CashierId,
    string CashierName,
    string Operation,
    string Item,
    decimal Quantity,
    decimal Amount,
    string Reason,
    Guid SessionId,
    Guid? SaleId);

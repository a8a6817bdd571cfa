/*
 * Immutable record types carry supplier payables, payment requests, finance totals, user-creation
 * results and recent sales; being records, instances compare by value rather than by reference.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobileSupplierPayableDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string SupplierName,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Currency,
    string Status,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Note defaults to null, so a caller can construct a request with only Amount.
/// </summary>
public sealed record MobilePayablePaymentRequest(
    decimal Amount,
    string? Note = null);

public sealed record MobileFinanceSummaryDto(
    DateTimeOffset GeneratedAtUtc,
    decimal CustomerDebtTotal,
    decimal SupplierDebtTotal,
    decimal ManualIncome,
    decimal ManualExpense,
    string Currency);

public sealed record MobileCreateUserResult(
    LandeVio.Application.Sessions.UserManagementDto User,
    string Message);

/// <summary>
/// Lines is exposed as IReadOnlyList, so consumers cannot add or remove sale lines through this
/// record.
/// </summary>
public sealed record MobileRecentSaleDto(
    Guid Id,
    DateTimeOffset CompletedAtUtc,
    decimal Total,
    decimal Paid,
    decimal Discount,
    string PaymentMethod,
    Guid SessionId,
    IReadOnlyList<MobileRecentSaleLineDto> Lines);

/*
 * Immutable records carry admin data: a business overview that combines billing and ERP DTOs, a
 * subscription change, and a manual payment review with its result.
 */
using LandeVio.Application.Billing;
using LandeVio.Application.Erp;
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Admin;

public sealed record AdminBusinessOverviewDto(
    BusinessDto Business,
    SubscriptionDto Subscription,
    PlanDto Plan,
    ErpDashboardSummaryDto Dashboard,
    IReadOnlyList<StoreDto> Stores,
    IReadOnlyList<SyncHealthDto> SyncHealth,
    IReadOnlyList<TransferDto> Transfers);

public sealed record AdminUpdateBusinessSubscriptionRequest(
    Guid PlanId,
    SubscriptionStatus Status,
    DateTimeOffset CurrentPeriodEndsAtUtc);

/// <summary>
/// Approve chooses between approval and rejection, and AdminNote may be null.
/// </summary>
public sealed record AdminReviewManualPaymentRequest(bool Approve, string? AdminNote);

public sealed record AdminReviewManualPaymentResult(
    ManualPaymentRequestDto Request,
    SubscriptionDto Subscription);

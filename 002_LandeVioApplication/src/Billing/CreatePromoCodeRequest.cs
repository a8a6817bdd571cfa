/*
 * Immutable request record that bundles every setting for creating a promo code; it holds plain
 * values and does no validation, so whoever consumes it must check the counts and optional dates.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

public sealed record CreatePromoCodeRequest(
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    decimal AmountOff,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    DateTimeOffset? ExpiresAtUtc);

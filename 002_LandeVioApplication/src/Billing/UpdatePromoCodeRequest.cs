/*
 * Immutable positional record holding a promo code's settings, from discount amounts to plan
 * grants, access periods and redemption limits.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

/// <summary>
/// The plan, tier and date fields can be null, while the numeric fields always carry a value.
/// </summary>
public sealed record UpdatePromoCodeRequest(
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
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive);

using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

/// <summary>Read-model of a promo code.</summary>
public sealed record PromoCodeDto(
    Guid Id,
    string Code,
    string Name,
    PromoCodeKind Kind,
    bool IsLifetimeAccess,
    Guid? GrantedPlanId,
    SubscriptionPlanTier? GrantedPlanTier,
    decimal PercentOff,
    decimal AmountOff,
    string Currency,
    int ExtraTrialDays,
    int FreeAccessDays,
    DateTimeOffset? GrantedAccessEndsAtUtc,
    int MaxRedemptions,
    int RedeemedCount,
    DateTimeOffset? ExpiresAtUtc,
    bool IsActive);

using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

/// <summary>One canonical paid plan with its display data.</summary>
public sealed record SubscriptionPlanSeed(string Code, string Name, BillingInterval Interval, LandeVio.Domain.Money Price);

/// <summary>A device already registered against a license.</summary>
public sealed record KnownLicenseDevice(string DeviceId, string Fingerprint, bool Revoked);

/// <summary>What the device-limit policy decides for an incoming device.</summary>
public sealed record LicenseDeviceDecision(LicenseDeviceDecisionKind Kind, string? MatchedDeviceId = null)
{
    public bool IsAllowed => Kind != LicenseDeviceDecisionKind.Denied;
}

/// <summary>Identity decisions first, capacity last: a reinstall on the same machine never
/// burns a new slot, so it is never limited by it.</summary>
public static class LicenseDevicePolicy
{
    public const int DefaultMaxDevices = 3;

    public static LicenseDeviceDecision Evaluate(
        IReadOnlyList<KnownLicenseDevice> registeredDevices,
        string deviceId,
        string? fingerprint,
        int maxDevices)
    {
        // A zero or negative cap would deny every new device, so it falls back to the default of
        // three.
        if (maxDevices <= 0) { maxDevices = DefaultMaxDevices; }
        // An exact device-id match wins before any fingerprint check, so a known device is allowed
        // even when the license is already at its cap.
        if (registeredDevices.Any(d => !d.Revoked
                && DeviceIdEquals(d.DeviceId, deviceId)))
        { return new LicenseDeviceDecision(LicenseDeviceDecisionKind.KnownDevice); }

        // A blank fingerprint cannot identify a machine, so such a device skips straight to the
        // capacity check.
        if (!string.IsNullOrWhiteSpace(fingerprint))
        {
            // Revoked devices and devices without a fingerprint never match; the comparison
            // ignores case and surrounding whitespace.
            KnownLicenseDevice? sameMachine = registeredDevices.FirstOrDefault(d =>
                !d.Revoked
                && !string.IsNullOrWhiteSpace(d.Fingerprint)
                && string.Equals(d.Fingerprint.Trim(), fingerprint.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sameMachine is not null)
            { return new LicenseDeviceDecision(LicenseDeviceDecisionKind.ReinstallSameMachine, sameMachine.DeviceId); }
        }

        // Only unrevoked devices take up slots, so revoking one frees a slot. With a cap of 3 and
        // three active devices, a fourth is denied.
        return registeredDevices.Count(d => !d.Revoked) >= maxDevices
            ? new LicenseDeviceDecision(LicenseDeviceDecisionKind.Denied)
            : new LicenseDeviceDecision(LicenseDeviceDecisionKind.NewDeviceAllowed);
    }

    private static bool DeviceIdEquals(string left, string right)
        => string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>An expired cached entitlement still works for a short, bounded offline window.</summary>
public static class LicenseOfflineGracePolicy
{
    public static readonly TimeSpan Grace = TimeSpan.FromDays(5);

    /// <summary>
    /// The grace period runs from the earlier of the two expiry times. Expiries of the 1st and 3rd
    /// give a limit of the 6th.
    /// </summary>
    public static DateTimeOffset GraceLimitUtc(DateTimeOffset validUntilUtc, DateTimeOffset offlineValidUntilUtc)
        => (validUntilUtc <= offlineValidUntilUtc ? validUntilUtc : offlineValidUntilUtc) + Grace;

    public static bool IsWithinGrace(DateTimeOffset validUntilUtc,
        DateTimeOffset offlineValidUntilUtc,
        DateTimeOffset nowUtc,
        out DateTimeOffset graceUntilUtc)
    {
        graceUntilUtc = GraceLimitUtc(validUntilUtc, offlineValidUntilUtc);
        // The check is inclusive, so a request landing exactly on the limit is still allowed.
        return nowUtc <= graceUntilUtc;
    }
}

/// <summary>The store-count limits offered per plan tier.</summary>
public sealed record PlanAccessLimit(
    SubscriptionPlanTier Tier,
    int IncludedStores,
    int MaxStores,
    decimal ExtraStorePrice,
    string Currency);

/// <summary>Tier derivation, the multi-store gate and launcher routing. Kept pure so the decisions
/// are testable independent of any store instance.</summary>
public static class PlanAccessRules
{
    public static readonly IReadOnlyList<PlanAccessLimit> Limits =
    [
        new PlanAccessLimit(SubscriptionPlanTier.Starter, 1, 1, 0m, "TJS"),
        new PlanAccessLimit(SubscriptionPlanTier.Pro, 5, 5, 100m, "TJS"),
        new PlanAccessLimit(SubscriptionPlanTier.Enterprise, 10, 10, 80m, "TJS")
    ];

    public static SubscriptionPlanTier? InferTier(string? codeOrName)
    {
        if (string.IsNullOrWhiteSpace(codeOrName)) { return null; }
        // Order matters. Enterprise is checked first and Pro before Starter, and matching is by
        // substring, so any name containing "pro" (for example "product") becomes Pro.
        if (codeOrName.Contains("enterprise", StringComparison.OrdinalIgnoreCase))
        { return SubscriptionPlanTier.Enterprise; }
        if (codeOrName.Contains("business", StringComparison.OrdinalIgnoreCase)
            || codeOrName.Contains("pro", StringComparison.OrdinalIgnoreCase)
            || codeOrName.Contains("company", StringComparison.OrdinalIgnoreCase)
            || codeOrName.Contains("commercial", StringComparison.OrdinalIgnoreCase))
        { return SubscriptionPlanTier.Pro; }
        if (codeOrName.Contains("starter", StringComparison.OrdinalIgnoreCase)
            || codeOrName.Contains("basic", StringComparison.OrdinalIgnoreCase))
        { return SubscriptionPlanTier.Starter; }
        // Unrecognised names yield null. The callers below treat null as Starter for limits and as
        // rank 0 for ordering.
        return null;
    }

    /// <summary>
    /// First throws if a tier has no entry in Limits, so each enum value used here needs a row.
    /// </summary>
    public static PlanAccessLimit LimitFor(SubscriptionPlanTier? tier)
        => Limits.First(x => x.Tier == (tier ?? SubscriptionPlanTier.Starter));

    /// <summary>Multi-store and warehouse actions require Pro or stronger.</summary>
    public static bool IsMultiStore(SubscriptionPlanTier? tier)
        => tier is SubscriptionPlanTier.Pro or SubscriptionPlanTier.Enterprise;

    /// <summary>
    /// Missing or unknown tiers rank below Starter.
    /// </summary>
    public static int TierRank(SubscriptionPlanTier? tier) => tier switch
    {
        SubscriptionPlanTier.Enterprise => 3,
        SubscriptionPlanTier.Pro => 2,
        SubscriptionPlanTier.Starter => 1,
        _ => 0
    };

    /// <summary>The launcher always opens POS.</summary>
    public static string DecideLauncherRoute(SubscriptionPlanTier? tier, int enabledSellingStoreCount)
        => "pos";

    /// <summary>Node-driven equivalent of <see cref="DecideLauncherRoute"/>.</summary>
    public static string DecideLauncherRouteByNodes(int enabledSellingStores, int activeWarehouses)
        => "pos";

    /// <summary>True when the stores already enabled exceed what the plan allows.</summary>
    public static bool IsOverLimit(SubscriptionPlanTier? tier, int enabledSellingStoreCount)
        => enabledSellingStoreCount > LimitFor(tier).MaxStores;

    /// <summary>Existing store counts are capacity floors, so a client already operating several
    /// locations is never clamped down. Returns
    /// (slots to pay for, extra slots within that purchase) for a given location count.</summary>
    public static (int PaidSlots, int ExtraSlots) GrandfatherSlots(int currentStoreCount)
        => (Math.Max(1, currentStoreCount), Math.Max(0, currentStoreCount - 1));

    /// <summary>Enabled selling stores already reaching the paid slot count means the next one
    /// is blocked.</summary>
    public static bool SlotLimitReached(int enabledSellingStores, int paidSlots)
        => enabledSellingStores >= Math.Max(1, paidSlots);
}

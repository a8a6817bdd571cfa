using LandeVio.Application.Billing;
using LandeVio.Domain.Billing;

namespace LandeVio.Tests.Billing;

public sealed class BillingTests
{
    [Theory]
    [InlineData("2025-07-01T00:00Z", BillingInterval.Monthly, "2025-08-01T00:00Z")]
    [InlineData("2025-06-01T00:00Z", BillingInterval.Annual, "2026-06-15T09:00Z")]
    [InlineData(null, BillingInterval.Yearly, "2026-06-15T09:00Z")]
    public void A_payment_extends_a_running_period_or_starts_a_new_one_now(string? periodEnd, BillingInterval interval, string expected)
    {
        var end = CommercialBillingRules.CalculatePaidPeriodEnd(periodEnd is null ? null : DateTimeOffset.Parse(periodEnd), interval, T.Now);

        Assert.Equal(DateTimeOffset.Parse(expected), end);
    }

    [Fact]
    public void Store_slots_cost_at_least_one_plan_price_and_never_bill_below_zero()
    {
        Assert.Equal((540m, 180m), (CommercialBillingRules.SlotPurchaseAmount(180m, 3), CommercialBillingRules.SlotPurchaseAmount(180m, 0)));
        Assert.Equal((0, 2), (CommercialBillingRules.BillableSlots(2, 5), CommercialBillingRules.BillableSlots(3, 1)));
    }

    [Theory]
    [InlineData(" DEV1", null, 2, LicenseDeviceDecisionKind.KnownDevice, null)]
    [InlineData("dev9", " FP2 ", 2, LicenseDeviceDecisionKind.ReinstallSameMachine, "dev2")]
    [InlineData("dev3", "fp3", 2, LicenseDeviceDecisionKind.Denied, null)]
    [InlineData("dev3", "fp3", 0, LicenseDeviceDecisionKind.NewDeviceAllowed, null)]
    public void LicenseDevicePolicy_knows_devices_and_machines_before_counting_slots(string device, string? fingerprint, int max, LicenseDeviceDecisionKind kind, string? matched)
    {
        KnownLicenseDevice[] registered = [new("dev1", "fp1", false), new("dev2", "fp2", false), new("dev3", "fp3", true)];

        var decision = LicenseDevicePolicy.Evaluate(registered, device, fingerprint, max);

        Assert.Equal((kind, matched, kind != LicenseDeviceDecisionKind.Denied), (decision.Kind, decision.MatchedDeviceId, decision.IsAllowed));
    }

    [Theory]
    [InlineData(6, true)]
    [InlineData(6.0001, false)]
    public void LicenseOfflineGracePolicy_allows_five_days_after_the_earlier_expiry(double daysAfterFirst, bool allowed)
    {
        var first = new DateTimeOffset(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal(allowed, LicenseOfflineGracePolicy.IsWithinGrace(first.AddDays(2), first.AddDays(1), first.AddDays(daysAfterFirst), out var until));
        Assert.Equal(first.AddDays(6), until);
    }

    [Theory]
    [InlineData("Enterprise Annual", SubscriptionPlanTier.Enterprise)]
    [InlineData("business-monthly", SubscriptionPlanTier.Pro)]
    [InlineData("Basic", SubscriptionPlanTier.Starter)]
    [InlineData("gold", null)]
    [InlineData(" ", null)]
    public void PlanAccessRules_infer_the_tier_from_a_plan_code(string code, SubscriptionPlanTier? tier)
    {
        Assert.Equal(tier, PlanAccessRules.InferTier(code));
    }

    [Fact]
    public void PlanAccessRules_limit_stores_by_tier_and_keep_existing_stores_paid()
    {
        Assert.True(PlanAccessRules.IsOverLimit(null, 2));
        Assert.False(PlanAccessRules.IsOverLimit(SubscriptionPlanTier.Pro, 5));
        Assert.Equal((false, true), (PlanAccessRules.IsMultiStore(SubscriptionPlanTier.Starter), PlanAccessRules.IsMultiStore(SubscriptionPlanTier.Enterprise)));
        Assert.Equal((3, 2), PlanAccessRules.GrandfatherSlots(3));
        Assert.Equal((true, false), (PlanAccessRules.SlotLimitReached(1, 0), PlanAccessRules.SlotLimitReached(1, 2)));
        Assert.Equal("pos", PlanAccessRules.DecideLauncherRoute(SubscriptionPlanTier.Enterprise, 4));
    }

    [Fact]
    public async Task StripeWebhookProcessor_claims_each_event_once()
    {
        var log = new ProcessedEvents();

        Assert.True(await StripeWebhookProcessor.TryClaimEventAsync(log, "evt_1", CancellationToken.None));
        Assert.False(await StripeWebhookProcessor.TryClaimEventAsync(log, "evt_1", CancellationToken.None));
        Assert.True(await StripeWebhookProcessor.TryClaimEventAsync(log, " ", CancellationToken.None));
        Assert.Equal(["stripe:evt_1"], log.Seen);
    }

    private sealed class ProcessedEvents : IProcessedEventLog
    {
        public HashSet<string> Seen { get; } = [];

        public Task<bool> TryBeginAsync(string provider, string eventId, CancellationToken cancellationToken) => Task.FromResult(Seen.Add(provider + ":" + eventId));
    }
}

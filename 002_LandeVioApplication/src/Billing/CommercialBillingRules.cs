/*
 * Holds fixed plan constants and pure helpers for billing math, covering slot charges, billable
 * slots and paid-period ends. The period end extends from whichever is later: the current end or
 * now.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

public static class CommercialBillingRules
{
    public const int TrialMonths = 3;
    public const decimal MonthlyPrice = 180m;
    public const decimal AnnualPrice = 1499m;
    public const string PaymentNumber = "900000001";
    public const string SetupPhone = "+992900000002";

    /// <summary>
    /// Zero or negative slot counts bill as one slot; for example, a price of 180 with 0 slots
    /// gives 180.
    /// </summary>
    public static decimal SlotPurchaseAmount(decimal planPrice, int addStoreSlots) =>
        planPrice * Math.Max(1, addStoreSlots);

    public static int BillableSlots(int storeSlots, int complimentarySlots) =>
        Math.Max(0, storeSlots - complimentarySlots);

    public static DateTimeOffset CalculatePaidPeriodEnd(
        DateTimeOffset? currentPeriodEndsAtUtc,
        BillingInterval interval,
        DateTimeOffset nowUtc)
    {
        // An unexpired period extends from its end, so renewing early loses no time; a lapsed or
        // null end restarts from now.
        var start = currentPeriodEndsAtUtc is { } current && current > nowUtc ? current : nowUtc;
        return interval == BillingInterval.Annual ? start.AddYears(1) : start.AddMonths(1);
    }
}

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Pure day-counting over the sales that took place. Counts whole calendar days elapsed since
/// this variant's FIRST sale; the day already open counts as 1, i.e.
/// `Day N = ObservedDays + 1` (first sale → Day 1, 6 days elapsed → Day 7).
/// Never reads a stock number.
/// </summary>
public static class DataCollectionPolicy
{
    public const int RequiredObservationDays = 7;

    public static int ObservedDays(DateTimeOffset? oldestSaleUtc, DateTimeOffset nowUtc)
    {
        if (oldestSaleUtc is null) return 0; // never sold yet — not even day 1
        var elapsed = (nowUtc - oldestSaleUtc.Value).TotalDays;
        // Partial days are floored: 6.9 days elapsed → 6. A first sale later than now yields 0.
        return elapsed <= 0 ? 0 : (int)Math.Floor(elapsed);
    }

    public static bool IsCollecting(int observedDays) => observedDays < RequiredObservationDays;

    /// <summary>
    /// Clamped, so a first sale gives Day 1 and the value stays at 7 once collection is over.
    /// </summary>
    public static int DayN(int observedDays) => Math.Clamp(observedDays + 1, 1, RequiredObservationDays);
}

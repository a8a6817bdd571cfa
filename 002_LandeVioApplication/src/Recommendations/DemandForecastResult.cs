namespace LandeVio.Application.Recommendations;

/// <summary>
/// Every value is in ONE unit base. How that real quantity becomes a number a person reads as
/// a PACKAGE is the mapping's job.
/// </summary>
/// <param name="SeasonalMonthlyFactors">12 month-of-year demand factors relative to the
/// trailing-365-day daily mean, separate from the 7 <paramref name="WeekdayFactors"/>.</param>
/// <param name="DaysSinceLastSale">days from the last date in the full history with
/// <c>UnitsBase &gt; 0</c> up to <c>asOf</c>; <c>null</c> when there is no such sale.</param>
public sealed record DemandForecastResult(
    double DailyVelocityBase,
    double[] WeekdayFactors,
    TrendDirection Trend,
    ForecastConfidence Confidence,
    int ObservedDays,
    double StdDevDaily,
    double[] SeasonalMonthlyFactors = null,
    int? DaysSinceLastSale = null);

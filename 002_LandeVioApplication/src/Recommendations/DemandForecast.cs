namespace LandeVio.Application.Recommendations;

/// <summary>
/// Pure arithmetic over the sales that TOOK PLACE (stock is never read).
/// Order: exponential smoothing → weekday factors over the dense history window → direction from
/// the latest-half-vs-previous-half comparison. Every series value is already reduced to ONE unit
/// base by the caller (the engine) — this function knows nothing about packs or cartons.
/// </summary>
public static class DemandForecast
{
    private const double Epsilon = 1e-9;

    /// <param name="dailySales">reversals already subtracted; any density/order (normalized here).</param>
    /// <param name="asOf">"today" in the shop's business day — sales AFTER it are ignored.</param>
    /// <param name="historyWindowDays">how far back the demand pattern is looked at. Default 90.</param>
    /// <param name="sparseThresholdDays">below this many days in the series ⇒ SMA instead of EMA.
    /// Default 14.</param>
    /// <param name="fullConfidenceDays">at/above this ⇒ High confidence. Default 28.</param>
    /// <param name="seasonalityMinDays">history shorter than this ⇒ weekday factors stay uniform.</param>
    /// <param name="trendMinDays">history shorter than this ⇒ trend stays Flat.</param>
    /// <param name="trendThreshold">±this ratio (last half vs previous half) ⇒ Up/Down.</param>
    /// <param name="monthlySeasonalityMinDays">history shorter than this ⇒ monthly factors stay
    /// uniform. Default 180 (6 months)</param>
    public static DemandForecastResult Compute(
        IReadOnlyList<DailySalesPoint> dailySales,
        DateOnly asOf,
        double alpha = 0.30,
        int historyWindowDays = 90,
        int sparseThresholdDays = 14,
        int fullConfidenceDays = 28,
        int seasonalityMinDays = 14,
        int trendMinDays = 8,
        double trendThreshold = 0.15,
        int monthlySeasonalityMinDays = 180)
    {
        var uniformWeekday = UniformFactors();
        var uniformMonthly = UniformMonthlyFactors();

        if (dailySales is null || dailySales.Count == 0)
            return new DemandForecastResult(0, uniformWeekday, TrendDirection.Flat, ForecastConfidence.None, 0, 0, uniformMonthly, null);

        var byDate = new Dictionary<DateOnly, double>();
        var firstDate = DateOnly.MaxValue;
        // LAST SALE DATE — MAX over days with real sales only (UnitsBase > 0; a zero-unit row is
        // no sale and must not push the cooling clock forward). Tracked over the SAME filtered
        // set (date ≤ asOf) so it always agrees with byDate.
        var lastSaleDate = DateOnly.MinValue;
        foreach (var sale in dailySales)
        {
            if (sale.Date > asOf) continue; // future-dated: not yet demand
            // Several rows for one date are summed, so negative reversal rows offset that day's
            // sales.
            byDate[sale.Date] = byDate.TryGetValue(sale.Date, out var existing) ? existing + sale.UnitsBase : sale.UnitsBase;
            if (sale.Date < firstDate) firstDate = sale.Date;
            // Only strictly positive days move the last-sale date; a reversal day does not.
            if (sale.UnitsBase > Epsilon && sale.Date > lastSaleDate) lastSaleDate = sale.Date;
        }

        if (byDate.Count == 0)
            return new DemandForecastResult(0, uniformWeekday, TrendDirection.Flat, ForecastConfidence.None, 0, 0, uniformMonthly, null);

        // Clamped at 0 as a guard; kept dates never exceed asOf.
        int? daysSinceLastSale = lastSaleDate == DateOnly.MinValue
            ? null
            : Math.Max(0, asOf.DayNumber - lastSaleDate.DayNumber);

        // 12 monthly factors over the full history, independent of the history window below.
        var monthlyFactors = MonthlyFactors(byDate, firstDate, asOf, monthlySeasonalityMinDays);

        // history window, then back into a dense contiguous series
        var windowStart = asOf.AddDays(-(Math.Max(1, historyWindowDays) - 1));
        // Clip the window start to the first recorded day so days before the item ever sold are
        // not counted as zero demand and do not drag the average down.
        var denseStart = firstDate > windowStart ? firstDate : windowStart;
        int dayCount = asOf.DayNumber - denseStart.DayNumber + 1;
        // Guard only: denseStart is never after asOf because every kept date is at most asOf, so
        // dayCount is at least 1 here.
        if (dayCount < 1) dayCount = 1;

        var dense = new double[dayCount];
        for (int i = 0; i < dayCount; i++)
            dense[i] = byDate.TryGetValue(denseStart.AddDays(i), out var v) ? v : 0;

        double total = dense.Sum();
        // A window that nets to zero or below (reversals outweighing sales) returns zero velocity
        // and no confidence, but still reports dayCount and days since the last sale.
        if (total <= Epsilon)
            return new DemandForecastResult(0, uniformWeekday, TrendDirection.Flat, ForecastConfidence.None, dayCount, 0, uniformMonthly, daysSinceLastSale);

        double sma = total / dayCount;
        // EMA seeded with the SMA, so the first days do not pull toward zero; e.g. dense [2,4],
        // alpha 0.3, seed 3 → 0.3·2+0.7·3=2.7, then 0.3·4+0.7·2.7=3.09.
        double dailyVelocity = dayCount < sparseThresholdDays ? sma : ExponentialMovingAverage(dense, alpha, sma);

        // Deviation is taken around the SMA, not around the EMA velocity.
        double stdDev = StandardDeviation(dense, sma);

        var confidence = dayCount < sparseThresholdDays
            ? ForecastConfidence.Low
            : dayCount < fullConfidenceDays ? ForecastConfidence.Medium : ForecastConfidence.High;

        var weekday = dayCount < seasonalityMinDays ? uniformWeekday : WeekdayFactors(dense, denseStart);
        var trend = dayCount < trendMinDays ? TrendDirection.Flat : Trend(dense, trendThreshold);

        return new DemandForecastResult(dailyVelocity, weekday, trend, confidence, dayCount, stdDev, monthlyFactors, daysSinceLastSale);
    }

    /// <summary>
    /// <paramref name="byDate"/> already has reversals subtracted and uses the calendar date as-is.
    /// The averaging window is the trailing up-to-365 days ending at asOf, clipped to the data that
    /// actually exists — not the history window used for EMA/Trend/WeekdayFactors.
    /// Shorter than <paramref name="minSpanDays"/> ⇒ all 1.0. Factors are normalized so their
    /// mean is exactly 1.0; a month without any day in the window takes the overall daily mean.
    /// </summary>
    private static double[] MonthlyFactors(IReadOnlyDictionary<DateOnly, double> byDate, DateOnly firstDate, DateOnly asOf, int minSpanDays)
    {
        int span = asOf.DayNumber - firstDate.DayNumber + 1;
        // Span runs from the first kept date, even if that day's net was zero or negative.
        if (span < Math.Max(1, minSpanDays)) return UniformMonthlyFactors();

        // -364 plus the inclusive end gives exactly 365 days.
        var windowStart = asOf.AddDays(-364); // trailing 365 days, inclusive of both ends
        var from = firstDate > windowStart ? firstDate : windowStart;
        int dayCount = asOf.DayNumber - from.DayNumber + 1;

        var sum = new double[12];
        var n = new int[12];
        double grandTotal = 0;
        for (int i = 0; i < dayCount; i++)
        {
            var d = from.AddDays(i);
            double units = byDate.TryGetValue(d, out var v) ? v : 0;
            int m = d.Month - 1;
            sum[m] += units;
            n[m]++;
            grandTotal += units;
        }

        if (grandTotal <= Epsilon) return UniformMonthlyFactors();

        double dailyMean = grandTotal / dayCount;
        var avg = new double[12];
        // A month absent from the window takes the overall daily mean, so its factor sits near 1
        // instead of 0.
        for (int m = 0; m < 12; m++) avg[m] = n[m] > 0 ? sum[m] / n[m] : dailyMean;

        var factorMean = avg.Sum() / 12d;
        if (factorMean <= Epsilon) return UniformMonthlyFactors();

        var factors = new double[12];
        // E.g. avg July 6, other months 3 → factorMean 3.25, July 1.85, others about 0.92.
        for (int m = 0; m < 12; m++) factors[m] = avg[m] / factorMean;
        return factors;
    }

    /// <summary>
    /// Exponential moving average seeded with <paramref name="seed"/>; alpha is clamped into [0.01, 1].
    /// </summary>
    private static double ExponentialMovingAverage(double[] dense, double alpha, double seed)
    {
        // Lower bound 0.01 keeps the average moving; alpha 1 returns the last day's value.
        double a = Math.Clamp(alpha, 0.01, 1.0);
        double s = seed;
        foreach (var v in dense) s = a * v + (1 - a) * s;
        return s;
    }

    /// <summary>Population standard deviation (sqrt(sum of squared deviations / N)).</summary>
    private static double StandardDeviation(double[] dense, double mean)
    {
        if (dense.Length == 0) return 0;
        double sumSq = 0;
        foreach (var v in dense)
        {
            var d = v - mean;
            sumSq += d * d;
        }
        return Math.Sqrt(sumSq / dense.Length);
    }

    /// <summary>Factor per weekday, normalized so the mean factor is exactly 1.0 (7-day base).</summary>
    private static double[] WeekdayFactors(double[] dense, DateOnly start)
    {
        var sum = new double[7];
        var n = new int[7];
        for (int i = 0; i < dense.Length; i++)
        {
            var d = (int)start.AddDays(i).DayOfWeek; // Sun=0..Sat=6, fixed
            sum[d] += dense[i];
            n[d]++;
        }

        var avg = new double[7];
        // An empty weekday averages 0, unlike the month fallback; with at least 7 dense days every
        // weekday is present.
        for (int d = 0; d < 7; d++) avg[d] = n[d] > 0 ? sum[d] / n[d] : 0;

        var factorMean = avg.Sum() / 7;
        if (factorMean <= Epsilon) return UniformFactors();

        var factors = new double[7];
        for (int d = 0; d < 7; d++) factors[d] = avg[d] / factorMean;
        return factors;
    }

    private static TrendDirection Trend(double[] dense, double threshold)
    {
        // Odd length puts the extra day in the latest half: 9 days → previous 4, latest 5.
        var half = dense.Length / 2;
        var previous = half;
        var latest = dense.Length - half;
        if (previous == 0 || latest == 0) return TrendDirection.Flat;

        double previousSum = 0;
        for (int i = 0; i < half; i++) previousSum += dense[i];
        double latestSum = 0;
        for (int i = half; i < dense.Length; i++) latestSum += dense[i];

        var previousAvg = previousSum / previous;
        var latestAvg = latestSum / latest;

        // A rise from nothing counts as Up, avoiding a division by zero.
        if (previousAvg <= Epsilon) return latestAvg > Epsilon ? TrendDirection.Up : TrendDirection.Flat;

        var ratio = latestAvg / previousAvg;
        // With threshold 0.15, previous avg 2 and latest 2.4 gives ratio 1.2 → Up; 1.7 gives 0.85,
        // which is not below 0.85 → Flat.
        if (ratio > 1 + threshold) return TrendDirection.Up;
        if (ratio < 1 - threshold) return TrendDirection.Down;
        return TrendDirection.Flat;
    }

    private static double[] UniformFactors() => new[] { 1.0, 1, 1, 1, 1, 1, 1 };

    private static double[] UniformMonthlyFactors() => new[] { 1.0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
}

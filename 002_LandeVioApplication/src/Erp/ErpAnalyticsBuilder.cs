using LandeVio.Application.Recommendations;

namespace LandeVio.Application.Erp;

/// <summary>
/// Cross-store ERP analytics, composed as a pure function over already loaded
/// in-memory rows (stores / sales / products / visitors + user display names).
///
/// Every aggregation is keyed by <c>StoreId</c> so one store's numbers can never
/// bleed into another's.
///
/// Business days are Asia/Dushanbe. Visitor null means no visitor row for that store.
/// </summary>
public static class ErpAnalyticsBuilder
{
    public const int DefaultDays = 7;
    public const int MinDays = 1;
    public const int MaxDays = 90;
    public const int TopProductCount = 5;

    /// <summary>Clamps the requested window into <see cref="MinDays"/>..<see cref="MaxDays"/> (7d default).</summary>
    public static int ClampDays(int? days) => Math.Clamp(days ?? DefaultDays, MinDays, MaxDays);

    /// <summary>
    /// Start of the business-day window: Dushanbe midnight at
    /// <c>(days-1)</c> business days before <paramref name="nowUtc"/>, as UTC.
    /// </summary>
    public static DateTimeOffset WindowStartUtc(DateTimeOffset nowUtc, int days)
    {
        // Today's calendar date in Dushanbe, so the window follows local days rather than UTC
        // days.
        var today = TajikistanTime.LocalDate(nowUtc);
        // days below 1 is treated as 1, giving today's local midnight; e.g. days=7 starts six
        // local days before today at 00:00.
        var localMidnight = new DateTimeOffset(
            today.AddDays(-(Math.Max(1, days) - 1)).ToDateTime(TimeOnly.MinValue),
            TajikistanTime.UtcOffset);
        return localMidnight.ToUniversalTime();
    }

    /// <summary>
    /// One decimal place; null when traffic is unknown or zero, so the result never divides by
    /// zero. E.g. 45 receipts over 300 visitors gives 15.0.
    /// </summary>
    private static decimal? ConversionPct(int receipts, int? visitors)
        => visitors is > 0 ? decimal.Round(receipts * 100m / visitors.Value, 1) : null;

    /// <summary>
    /// Builds the decision-oriented analytics envelope. Pure: no IO, no repos —
    /// the caller hands in the pre-scoped, pre-loaded rows plus user names.
    /// </summary>
    public static ErpAnalyticsSummaryDto Build(
        int days,
        DateTimeOffset nowUtc,
        DateTimeOffset? oldestSaleUtc,
        IReadOnlyList<ErpAnalyticsStoreRow> stores,
        IReadOnlyList<ErpAnalyticsSaleRow> sales,
        IReadOnlyList<ErpAnalyticsProductRow> productRows,
        IReadOnlyList<ErpAnalyticsVisitorRow> visitorRows,
        IReadOnlyDictionary<Guid, string> userNames)
    {
        var nowLocal = TajikistanTime.LocalDate(nowUtc);
        // Matches WindowStartUtc, so the per-day series covers exactly the same business days as
        // the loaded rows.
        var dayStart = nowLocal.AddDays(-(Math.Max(1, days) - 1));

        // Grouping once keeps each store's lookup O(1) and keeps rows from one store out of
        // another's numbers.
        var salesByStore = sales.GroupBy(s => s.StoreId).ToDictionary(g => g.Key, g => g.ToList());
        var productsByStore = productRows.GroupBy(p => p.StoreId).ToDictionary(g => g.Key, g => g.ToList());
        var visitorsByStore = visitorRows.GroupBy(v => v.StoreId).ToDictionary(g => g.Key, g => g.ToList());

        var perStore = new List<ErpAnalyticsStoreDto>(stores.Count);
        foreach (var store in stores)
        {
            // A store with no rows still gets an entry, with zero revenue and an empty series.
            var storeSales = salesByStore.TryGetValue(store.StoreId, out var sl) ? sl : [];
            var storeVisits = visitorsByStore.TryGetValue(store.StoreId, out var vr) ? vr : [];
            var storeProducts = productsByStore.TryGetValue(store.StoreId, out var pr) ? pr : [];

            var revenue = storeSales.Sum(s => s.Total);
            var receiptCount = storeSales.Count;
            // No visitor rows means traffic is unknown (null), which is reported differently from
            // zero visitors.
            var hasTraffic = storeVisits.Count > 0;
            var visitors = hasTraffic ? storeVisits.Sum(v => v.VisitorsIn) : (int?)null;
            var conversion = ConversionPct(receiptCount, visitors);
            // An average check of 0 for a store with no receipts avoids dividing by zero.
            var avgCheck = receiptCount > 0 ? decimal.Round(revenue / receiptCount, 2) : 0m;

            // Receipt count by local (Dushanbe) sale hour, 0..23.
            var hours = new int[24];
            foreach (var s in storeSales)
                hours[TajikistanTime.LocalHour(s.CompletedAtUtc)]++;

            // Visitor count by local hour.
            int[]? visitorsByHour = null;
            if (hasTraffic)
            {
                visitorsByHour = new int[24];
                foreach (var v in storeVisits)
                    visitorsByHour[TajikistanTime.LocalHour(v.HourUtc)] += v.VisitorsIn;
            }

            // Per-day series across the window; zero-filled.
            var storeDayBuckets = storeSales
                .GroupBy(s => TajikistanTime.LocalDate(s.CompletedAtUtc))
                .ToDictionary(
                    g => g.Key,
                    g => (Revenue: g.Sum(x => x.Total), Receipts: g.Count()));
            var series = new List<ErpAnalyticsDayPointDto>(days);
            // One point per local day, from dayStart through today inclusive, so days with no
            // sales appear with zeros.
            for (var d = dayStart; d <= nowLocal; d = d.AddDays(1))
            {
                var bucket = storeDayBuckets.TryGetValue(d, out var b) ? b : (Revenue: 0m, Receipts: 0);
                series.Add(new ErpAnalyticsDayPointDto(d, decimal.Round(bucket.Revenue, 2), bucket.Receipts));
            }

            // Top items by revenue; qty as tiebreaker.
            var topItems = storeProducts
                .OrderByDescending(p => p.Revenue)
                .ThenByDescending(p => p.Qty)
                .Take(TopProductCount)
                .Select(p => new ErpAnalyticsTopProductDto(
                    p.ProductId, p.Name, decimal.Round(p.Qty, 2), decimal.Round(p.Revenue, 2)))
                .ToList();

            // Per-cashier performance within this store's window.
            var staff = storeSales
                .GroupBy(s => s.CashierId)
                .Select(g =>
                {
                    // count is at least 1 inside a group, so the per-cashier average below never
                    // divides by zero.
                    var staffRevenue = g.Sum(x => x.Total);
                    var count = g.Count();
                    // Falls back to a generic label when the name is missing or blank.
                    var name = userNames.TryGetValue(g.Key, out var userName) && !string.IsNullOrWhiteSpace(userName)
                        ? userName : "Кассир";
                    return new ErpAnalyticsStaffDto(
                        g.Key, name, count,
                        decimal.Round(staffRevenue, 2),
                        decimal.Round(staffRevenue / count, 2),
                        // Store-level traffic only.
                        visitors is > 0 ? decimal.Round(count / (decimal)visitors.Value, 3) : null);
                })
                .OrderByDescending(s => s.Revenue)
                .ToList();

            perStore.Add(new ErpAnalyticsStoreDto(
                store.StoreId, store.Name, store.Type,
                decimal.Round(revenue, 2), receiptCount, avgCheck,
                visitors, conversion, hours, visitorsByHour, series, topItems, staff));
        }

        // Totals are summed from the per-store figures already rounded to two places.
        var totalRevenue = perStore.Sum(s => s.Revenue);
        var totalReceipts = perStore.Sum(s => s.Receipts);
        // Stores with unknown traffic add 0 here; the overall conversion counts only stores with
        // traffic data, receipts and visitors alike.
        var totalVisitors = perStore.Sum(s => s.Visitors ?? 0);
        var totals = new ErpAnalyticsTotalsDto(
            decimal.Round(totalRevenue, 2), totalReceipts,
            totalReceipts > 0 ? decimal.Round(totalRevenue / totalReceipts, 2) : 0m,
            totalVisitors,
            ConversionPct(perStore.Where(s => s.Visitors is not null).Sum(s => s.Receipts), totalVisitors));

        // Measured from the oldest sale, so a new tenant's summary carries a collection notice
        // while data is still being gathered.
        var observedDays = DataCollectionPolicy.ObservedDays(oldestSaleUtc, nowUtc);
        var collection = DataCollectionPolicy.IsCollecting(observedDays)
            ? new ErpAnalyticsCollectionDto(DataCollectionPolicy.DayN(observedDays), DataCollectionPolicy.RequiredObservationDays)
            : null;

        return new ErpAnalyticsSummaryDto(days, collection, totals, perStore);
    }
}

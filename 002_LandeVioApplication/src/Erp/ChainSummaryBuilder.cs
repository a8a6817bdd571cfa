/*
 * Rolls per-store summaries up into one chain summary. Counts, revenue, receipts, stock alerts and
 * staff are summed over the stores as given. The stores are also ranked by period revenue, with
 * ties broken by case-insensitive name. The first and last ranked entries become the best and
 * worst store, and the ranked list is what gets returned as Stores.
 */
namespace LandeVio.Application.Erp;

public static class ChainSummaryBuilder
{
    public static ChainSummaryDto Build(IReadOnlyList<ChainStoreSummaryDto> stores, int periodDays)
    {
        // A null input becomes an empty list, which yields zero totals, null best/worst ids and
        // names, and 0 revenues.
        stores ??= Array.Empty<ChainStoreSummaryDto>();

        // Top/weakest are derived from the sorted list, so the input order does not matter.
        var ordered = stores.OrderByDescending(s => s.RevenuePeriod)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var top = ordered.Count > 0 ? ordered[0] : null;
        // With a single store, best and worst are the same entry.
        var weak = ordered.Count > 0 ? ordered[^1] : null;

        return new ChainSummaryDto(
            StoreCount: stores.Count,
            PeriodDays: periodDays,
            TotalRevenueToday: stores.Sum(s => s.RevenueToday),
            TotalRevenuePeriod: stores.Sum(s => s.RevenuePeriod),
            TotalReceipts: stores.Sum(s => s.ReceiptsCount),
            ChainLowStockCount: stores.Sum(s => s.LowStockCount),
            ChainExpiringSoonCount: stores.Sum(s => s.ExpiringSoonCount),
            TotalStaff: stores.Sum(s => s.StaffCount),
            BestStoreId: top?.StoreId,
            BestStoreName: top?.Name,
            BestStoreRevenue: top?.RevenuePeriod ?? 0m,
            WorstStoreId: weak?.StoreId,
            WorstStoreName: weak?.Name,
            WorstStoreRevenue: weak?.RevenuePeriod ?? 0m,
            Stores: ordered);
    }
}

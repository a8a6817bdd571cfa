namespace LandeVio.Application.Erp;

public static class ChainSummaryBuilder
{
    public static ChainSummaryDto Build(IReadOnlyList<ChainStoreSummaryDto> stores, int periodDays)
    {
        // A null store list yields an empty summary with zero totals and null top and weakest
        // stores.
        stores ??= Array.Empty<ChainStoreSummaryDto>();

        // Top/weakest are derived from the sorted list, so the input order does not matter.
        var ordered = stores.OrderByDescending(s => s.RevenuePeriod)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var top = ordered.Count > 0 ? ordered[0] : null;
        var weak = ordered.Count > 0 ? ordered[^1] : null;

        // Totals sum the unsorted input, but Stores returns the sorted list.
        return new ChainSummaryDto(
            StoresCount: stores.Count,
            PeriodDays: periodDays,
            RevenueToday: stores.Sum(s => s.RevenueToday),
            RevenuePeriod: stores.Sum(s => s.RevenuePeriod),
            ReceiptsCount: stores.Sum(s => s.ReceiptsCount),
            LowStockCount: stores.Sum(s => s.LowStockCount),
            ExpiringSoonCount: stores.Sum(s => s.ExpiringSoonCount),
            StaffCount: stores.Sum(s => s.StaffCount),
            TopStoreId: top?.StoreId,
            TopStoreName: top?.Name,
            TopStoreRevenue: top?.RevenuePeriod ?? 0m,
            WeakestStoreId: weak?.StoreId,
            WeakestStoreName: weak?.Name,
            WeakestStoreRevenue: weak?.RevenuePeriod ?? 0m,
            Stores: ordered);
    }
}

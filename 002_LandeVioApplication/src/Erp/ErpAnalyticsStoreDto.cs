namespace LandeVio.Application.Erp;

/// <summary>One store's row in the businesswide rollup: identity, window revenue/transactions/average-ticket,
/// visitors and conversion, and the per-store trends (hour-of-day, per-day revenue, products, staff) for the
/// drill-down.</summary>
public sealed record ErpAnalyticsStoreDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int? Visitors,
    decimal? ConversionPct,
    IReadOnlyList<int> ReceiptsByHour,
    IReadOnlyList<int> VisitorsByHour,
    IReadOnlyList<ErpAnalyticsDayPointDto> RevenueByDay,
    IReadOnlyList<ErpAnalyticsTopProductDto> TopProducts,
    IReadOnlyList<ErpAnalyticsStaffDto> Staff)
{
    /// <summary>Visitor traffic; null for a store without a counting camera.</summary>
    public int? Traffic => Visitors;
}

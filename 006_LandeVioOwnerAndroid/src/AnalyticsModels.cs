/*
 * Immutable records for an analytics summary response, holding the day span, collection progress,
 * totals and per-store figures, plus a price-push item that pairs a product id with its sale
 * price.
 */
namespace LandeVio.Owner.Android;

// ═══════════════════════════════════════════════════════════════
// Analytics — response DTO'ları
// ═══════════════════════════════════════════════════════════════

public sealed record AnalyticsSummaryResponse(
    int Days,
    CollectionProgressDto Collection,
    AnalyticsTotalsDto Totals,
    List<AnalyticsStoreDto> Stores);

/// <summary>
/// Per-store figures, where Visitors and ConversionPct are nullable, so a store can carry revenue
/// and receipt counts without any visitor count or conversion rate.
/// </summary>
public sealed record AnalyticsStoreDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int? Visitors,
    double? ConversionPct,
    List<int> ReceiptsByHour,
    List<int> VisitorsByHour,
    List<AnalyticsDayPointDto> RevenueByDay,
    List<AnalyticsTopProductDto> TopProducts,
    List<AnalyticsStaffDto> Staff);

// ═══════════════════════════════════════════════════════════════
// Fiyat gönderimi (Price push)
// ═══════════════════════════════════════════════════════════════

public sealed record PricePushItemReq(Guid ProductId, decimal SalePrice);

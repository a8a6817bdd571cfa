/*
 * Immutable records carrying analytics dashboard data: collection progress (DayN against
 * RequiredDays), period totals, per-day revenue and receipt points, top products by quantity and
 * revenue, and per-staff figures, where conversion and receipts-per-visitor may be null.
 */
using System;

namespace LandeVio.Application.Erp;

/// <summary>Analytics dashboard: faqat sotuv + trafik.</summary>
public sealed record ErpAnalyticsCollectionDto(int DayN, int RequiredDays);

public sealed record ErpAnalyticsTotalsDto(
    decimal Revenue,
    int Receipts,
    decimal AvgReceipt,
    int Visitors,
    decimal? ConversionPct);

public sealed record ErpAnalyticsDayPointDto(DateOnly Day, decimal Revenue, int Receipts);

public sealed record ErpAnalyticsTopProductDto(
    Guid ProductId, string Name, decimal Qty, decimal Revenue);

public sealed record ErpAnalyticsStaffDto(
    Guid UserId, string Name, int Receipts, decimal Revenue, decimal AvgReceipt,
    decimal? ReceiptsPerVisitor);

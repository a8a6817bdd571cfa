/*
 * Immutable records for product stockouts with daily velocity, days out and unit price, plus
 * revenue per category and hourly counts of visitors and receipts.
 */
using System;

namespace LandeVio.Application.Recommendations;

public sealed record StockoutItem(Guid ProductId, string Name,
                                  double DailyVelocityBase, // units/day
                                  int DaysOutOfStock,
                                  double UnitPrice);

public sealed record CategoryRevenue(string Category, double Revenue);

/// <summary>
/// Value-type points keyed by a UTC hour; the visitor and receipt series share this key shape.
/// </summary>
public readonly record struct VisitorHourPoint(DateTimeOffset HourUtc, int VisitorsIn);
public readonly record struct ReceiptHourPoint(DateTimeOffset HourUtc, int Receipts);

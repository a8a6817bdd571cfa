/*
 * Holds the records passed to ReorderPlanner and returned from it.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Per-product planning input, with stock, lots and forecast in base units. When not set, pack size
/// and minimum order default to 1, on-order quantity to 0 and lead time to 7 days.
/// </summary>
public sealed record ReorderInput(
    Guid ProductId,
    string ProductName,
    Guid? SupplierId,
    string SupplierName,
    DemandForecastResult Forecast,
    double CurrentStockBase,
    IReadOnlyList<ReorderLotView> Lots,
    double OnOrderBase = 0,
    int LeadTimeDays = 7,
    int PackSizeBase = 1,
    double UnitPrice = 0,
    int MinOrderQty = 1);

/// <summary>
/// Planner output for one product. UrgencyScore defaults to 0 and Priority to Low when not set.
/// </summary>
public sealed record ReorderSuggestion(
    Guid ProductId,
    string Name,
    Guid? SupplierId,
    string SupplierName,
    double CurrentStockBase,
    double DaysOfStockLeft,
    double ReorderPointBase,
    double SuggestedQtyBase,
    int SuggestedQtyPacks,
    double UnitPrice,
    double EstimatedCost,
    IReadOnlyList<ReorderFlag> Flags,
    IReadOnlyList<string> ReasonText,
    double UrgencyScore = 0,
    ReorderPriority Priority = ReorderPriority.Low);

/// <summary>
/// Per-product totals of revenue, cost of goods, units sold and stock, with days since the last
/// sale.
/// </summary>
public sealed record ProductAggregate(
    Guid ProductId,
    string Name,
    double Revenue,
    double Cogs,
    double UnitsSoldBase,
    double CurrentStockBase,
    double StockValue,
    int DaysSinceLastSale);

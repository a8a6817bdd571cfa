using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Slim projection of a (Product, Day, UnitsBase) row so callers don't need
/// to depend on the EF entity from the Application layer.
/// </summary>
public sealed record AiDailyProductSalesRow(Guid ProductId, DateOnly Day, decimal UnitsBase);

/// <summary>
/// One row in a reorder suggestion. Always quantities in Base UoM (small unit).
/// </summary>
public sealed record AiReorderSuggestionDto(
    Guid ProductId,
    string Name,
    Guid? SupplierId,
    string? SupplierName,
    decimal CurrentStockBase,
    double DaysOfStockLeft,
    decimal ReorderPointBase,
    decimal SuggestedQtyBase,
    int SuggestedQtyPacks,
    decimal UnitPrice,
    decimal EstimatedCost,
    IReadOnlyList<string> Flags,
    IReadOnlyList<string> Reasons,
    double UrgencyScore = 0,
    string Priority = "Low");

/// <summary>
/// Per-supplier grouping for the dashboard.
/// </summary>
public sealed record AiReorderSupplierGroupDto(
    Guid? SupplierId,
    string? SupplierName,
    int ItemCount,
    decimal TotalCost,
    IReadOnlyList<AiReorderSuggestionDto> Items);

/// <summary>
/// Top-line counters for the Owner dashboard hero card.
/// </summary>
public sealed record AiReorderSummaryDto(
    int TotalItemsToOrder,
    decimal TotalCost,
    int StockoutImminentCount,
    int DeadCount,
    int NearExpiryCount,
    int TrendingUpCount,
    string Currency);

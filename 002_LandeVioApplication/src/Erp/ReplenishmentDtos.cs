/*
 * Immutable records only, with no logic: a replenishment plan holds a summary plus stores, each
 * store holds its suggested lines, and a separate record names a destination store, product and
 * base quantity.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Erp;

/// <summary>One suggested replenishment line; Price is the store's expected sale price, when known.</summary>
public sealed record ReplenishmentLineDto(
    Guid ProductId, string Name,
    decimal SuggestQtyBase, decimal StoreStock, decimal WarehouseStock,
    double Urgency, string Priority, decimal? Price = null);

public sealed record ReplenishmentStoreDto(Guid StoreId, string Name, IReadOnlyList<ReplenishmentLineDto> Lines);

public sealed record ReplenishmentSummaryDto(Guid WarehouseId, int StoreCount, int LineCount, decimal TotalUnits);

/// <summary>
/// Nothing here computes or checks Summary's counts and totals against the Stores lists.
/// </summary>
public sealed record ReplenishmentPlanDto(ReplenishmentSummaryDto Summary, IReadOnlyList<ReplenishmentStoreDto> Stores);

public sealed record ApplyReplenishmentTransferLine(Guid ToStoreId, Guid ProductId, decimal QuantityBase);

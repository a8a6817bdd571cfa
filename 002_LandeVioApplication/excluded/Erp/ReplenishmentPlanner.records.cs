namespace LandeVio.Application.Erp;

// One group of suggested lines per receiving store, all from the same warehouse.
public sealed record ReplenishmentLineDto(
    Guid ProductId, string ProductName, decimal SuggestQtyBase,
    decimal StoreStockBase, decimal WarehouseStockBase, double Urgency, string Priority);

public sealed record ReplenishmentStoreDto(
    Guid StoreId, string StoreName, IReadOnlyList<ReplenishmentLineDto> Lines);

public sealed record ReplenishmentSummaryDto(
    Guid WarehouseId, int StoresCovered, int TotalLines, decimal TotalQtyBase);

public sealed record ReplenishmentPlanDto(
    ReplenishmentSummaryDto Summary, IReadOnlyList<ReplenishmentStoreDto> Stores);

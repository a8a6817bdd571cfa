/*
 * Immutable records carry the requests and results for applying warehouse replenishment transfers
 * and pushing sale prices to stores, plus a store summary that holds its staff list.
 */
namespace LandeVio.Application.Erp;

using LandeVio.Application.Sessions;

public sealed record ApplyReplenishmentRequest(Guid WarehouseId, IReadOnlyList<ApplyReplenishmentTransferLine> Transfers);
public sealed record ApplyReplenishmentResult(int TransfersCreated, int LinesCreated, IReadOnlyList<Guid> TransferIds, string Message);

public sealed record PricePushItem(Guid ProductId, decimal SalePrice);
public sealed record PricePushRequest(IReadOnlyList<Guid> StoreIds, IReadOnlyList<PricePushItem> Items);
public sealed record PricePushStoreResult(Guid StoreId, int AppliedCount);
/// <summary>
/// TotalApplied sits beside the per-store AppliedCount values, and nothing here makes it equal
/// their sum.
/// </summary>
public sealed record PricePushResult(int TotalApplied, IReadOnlyList<PricePushStoreResult> Stores);

public sealed record StoreStaffDto(
    Guid StoreId,
    string StoreName,
    string StoreType,
    IReadOnlyList<UserManagementDto> Staff);

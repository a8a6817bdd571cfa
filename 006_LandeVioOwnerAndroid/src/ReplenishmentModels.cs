/*
 * Records for applying replenishment: a request with a warehouse id and transfer lines, and a
 * response with counts of created transfers and lines, the transfer ids and an optional message.
 */
namespace LandeVio.Owner.Android;

// ═══════════════════════════════════════════════════════════════
// Replenishment
// ═══════════════════════════════════════════════════════════════

public sealed record ApplyReplenishmentReq(Guid WarehouseId, List<ApplyReplenishmentTransferLineReq> Transfers);
public sealed record ApplyReplenishmentRes(int TransfersCreated, int LinesCreated, List<Guid> TransferIds, string? Message);

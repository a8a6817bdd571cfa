/*
 * The lots after a FIFO deduction, and the movements it produced.
 */
namespace LandeVio.Domain.Inventory;

public sealed record InventoryDeduction(
    IReadOnlyList<InventoryLot> UpdatedLots,
    IReadOnlyList<InventoryMovement> Movements);

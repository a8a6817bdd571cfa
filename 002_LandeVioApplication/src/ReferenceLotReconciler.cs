using LandeVio.Domain.Inventory;

namespace LandeVio.Application;

/// <summary>
/// The persisted state of an inventory lot, compared against a pushed snapshot.
/// </summary>
public sealed record ExistingLotState(decimal QuantityBase, string BatchNumber,
    DateOnly? ExpirationDate, decimal UnitCostAmount, string UnitCostCurrency);

/// <summary>
/// A lot-quantity movement between the persisted state and a pushed snapshot:
/// <c>Delta</c> is the signed change <c>pushed - stored</c> (negative = a sale that
/// depleted the lot on a device).
/// </summary>
public sealed record LotQuantityDelta(Guid LotId, Guid ProductId,
    decimal PushedQuantity, decimal StoredQuantity)
{
    /// <summary>
    /// Example: stored 10, pushed 7 gives -3.
    /// </summary>
    public decimal Delta => PushedQuantity - StoredQuantity;
}

/// <summary>
/// The full lot reconciliation plan for one pushed snapshot:
/// lots to insert, lots whose immutable metadata changed, and quantity movements that must
/// be recorded as inventory movements.
/// </summary>
public sealed record LotReconciliationPlan(
    IReadOnlyList<InventoryLot> Inserts,
    IReadOnlyList<InventoryLot> MetadataUpdates,
    IReadOnlyList<LotQuantityDelta> QuantityDeltas);

/// <summary>
/// Server mirror of the mobile lot-id reconciliation: the
/// pushed snapshot is authoritative when an id matches, so a changed expiration/batch/cost
/// must reach stock state. Pure logic so the drain's merge rules are testable without a
/// database; the drain executes the plan. GREATEST-clamped lot quantities silently dropped
/// mobile void restoration and FEFO depletion, so quantity deltas are reported too.
/// </summary>
public static class ReferenceLotReconciler
{
    /// <summary>
    /// Lot ids to insert: present in the snapshot, not in <paramref name="existingLotIds"/>,
    /// inside this store. A known lot id is skipped, leaving the existing row untouched.
    /// </summary>
    public static IReadOnlyList<InventoryLot> SelectLotsToInsert(
        IReadOnlySet<Guid> existingLotIds,
        IEnumerable<InventoryLot> snapshotLots,
        Guid storeId)
    {
        var insert = new List<InventoryLot>();
        foreach (var lot in snapshotLots)
        {
            // A lot of another store is neither inserted nor reported, even when its id is
            // unknown.
            if (lot.StoreId != storeId) continue;
            // Unlike PlanReconciliation, repeated unknown ids in the snapshot are all added here.
            if (!existingLotIds.Contains(lot.Id)) insert.Add(lot);
        }
        return insert;
    }

    /// <summary>
    /// Plans the full reconcile for the snapshot's in-store lots against the persisted
    /// <paramref name="existingLots"/> state: <c>Inserts</c> for unknown ids,
    /// <c>MetadataUpdates</c> when immutable lot food-safety fields changed on a known id,
    /// and a <c>QuantityDeltas</c> entry per lot whose pushed quantity differs from the
    /// stored one. Lots of other stores are skipped.
    /// </summary>
    public static LotReconciliationPlan PlanReconciliation(
        IReadOnlyDictionary<Guid, ExistingLotState> existingLots,
        IEnumerable<InventoryLot> snapshotLots,
        Guid storeId)
    {
        var inserts = new List<InventoryLot>();
        var metadata = new List<InventoryLot>();
        var deltas = new List<LotQuantityDelta>();
        // A snapshot can repeat an id: one stock movement per lot id, so the first
        // occurrence wins.
        var seen = new HashSet<Guid>();

        foreach (var lot in snapshotLots)
        {
            if (lot.StoreId != storeId) continue;
            // Runs after the store filter, so a repeated id that first appears under another store
            // still counts once here.
            if (!seen.Add(lot.Id)) continue;
            if (!existingLots.TryGetValue(lot.Id, out var current))
            {
                inserts.Add(lot);
                continue;
            }

            // Ordinal comparison: a case-only change in batch or currency counts as a metadata
            // change.
            if (!string.Equals(current.BatchNumber, lot.BatchNumber, StringComparison.Ordinal)
                || current.ExpirationDate != lot.ExpirationDate
                || current.UnitCostAmount != lot.UnitCost.Amount
                || !string.Equals(current.UnitCostCurrency, lot.UnitCost.Currency, StringComparison.Ordinal))
            {
                metadata.Add(lot);
            }

            // Checked separately from metadata, so one lot can appear in both MetadataUpdates and
            // QuantityDeltas.
            if (current.QuantityBase != lot.QuantityBase)
                deltas.Add(new LotQuantityDelta(lot.Id, lot.ProductId, lot.QuantityBase, current.QuantityBase));
        }

        return new LotReconciliationPlan(inserts, metadata, deltas);
    }
}

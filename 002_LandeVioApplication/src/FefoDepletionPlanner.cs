using System.Security.Cryptography;
using System.Text;

namespace LandeVio.Application;

/// <summary>
/// The server mirror of the mobile streamed FEFO depletion — pure,
/// so the drain and its stock effect are testable without a database.
///
/// A sale line depletes its product's available lots in FEFO order (soonest expiration
/// first, lots without an expiration dated like the mobile's far-future sentinel,
/// ties broken oldest-receipt then lot id). A void return restores the first lot in FEFO
/// order. Returns a plan; it never throws and its ids are the payload ids.
/// </summary>
public static class FefoDepletionPlanner
{
    // The mobile hydrateFefoLots orders by soonest expiration; lots with no expiration sort
    // LAST (a far-future sentinel). Sorting nullable-first would deplete the unexpiring lot
    // ahead of expiring ones — the opposite of FEFO.
    public static FefoDepletionPlan Plan(IEnumerable<FefoSaleLine> lines, IEnumerable<FefoLotView> lots)
    {
        // Ties on expiration fall to the earliest receipt, then the lot id, so the same input
        // always yields the same order and the same movement ids.
        var orderedLots = lots.OrderBy(l => l.ExpirationDate ?? DateOnly.MaxValue)
            .ThenBy(l => l.ReceivedAtUtc).ThenBy(l => l.LotId).ToList();
        // Running per-lot balance shared by every line, so a lot drained by one line is not
        // drained again by a later line of the same plan.
        var remaining = orderedLots.ToDictionary(l => l.LotId, l => l.QuantityBase);
        var byProduct = orderedLots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.ToList());

        var changes = new List<FefoLotChange>();
        var shortfalls = new List<FefoShortfall>();

        foreach (var line in lines)
        {
            // Zero or negative quantities and lines without a product produce neither a change nor
            // a shortfall.
            if (line.QuantityBase <= 0 || line.ProductId == Guid.Empty) continue;
            var candidates = byProduct.TryGetValue(line.ProductId, out var c) ? c : [];

            if (line.IsReturn)
            {
                // A return restores the first lot in FEFO order.
                var firstLot = candidates.FirstOrDefault();
                if (firstLot is null)
                {
                    // A return for a product with no lots is reported as a shortfall with nothing
                    // applied.
                    shortfalls.Add(new FefoShortfall(line.LineId, line.ProductId, line.QuantityBase, 0m));
                    continue;
                }
                changes.Add(new FefoLotChange(line.LineId, line.ProductId, firstLot.LotId, line.QuantityBase));
                // The restored quantity counts toward this lot for later sale lines in the same
                // plan.
                remaining[firstLot.LotId] += line.QuantityBase;
                continue;
            }

            var remainingToSell = line.QuantityBase;
            foreach (var lot in candidates)
            {
                if (remainingToSell <= 0) break;
                // A stored negative balance counts as empty, so it is never taken from.
                var lotRemaining = Math.Max(remaining[lot.LotId], 0m);
                var take = Math.Min(remainingToSell, lotRemaining);
                if (take <= 0) continue;
                changes.Add(new FefoLotChange(line.LineId, line.ProductId, lot.LotId, -take));
                remaining[lot.LotId] -= take;
                remainingToSell -= take;
            }
            // A shortfall is signed like the sale: requested -5 with 3 available gives (-5, -3).
            if (remainingToSell > 0)
                shortfalls.Add(new FefoShortfall(line.LineId, line.ProductId, -line.QuantityBase,
                    -(line.QuantityBase - remainingToSell)));
        }

        return new FefoDepletionPlan(changes, shortfalls);
    }

    /// <summary>
    /// The deterministic lot-movement id for a client lot adjustment: the
    /// same adjustment on a retry maps to the same id, so an already-stored movement turns the
    /// retry into an idempotent duplicate instead of corrupting stock.
    /// </summary>
    public static Guid DeterministicMovementId(Guid saleId, Guid lineId, Guid lotId)
    {
        // MD5 here only spreads a fixed key into 16 bytes; equal sale, line and lot ids always
        // give the same Guid.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(
            $"landevio:mobile-pos-fefo:{saleId:N}:{lineId:N}:{lotId:N}"));
        return new Guid(bytes);
    }
}

namespace LandeVio.Application.Erp;

using LandeVio.Application.Recommendations;

public static class ReplenishmentPlanner
{
    private sealed record Candidate(Guid StoreId, string StoreName, Guid ProductId, string ProductName,
        decimal Want, decimal StoreStock, decimal WarehouseStock, double Urgency, ReorderPriority Priority);

    /// <summary>
    /// Allocates a finite warehouse stock across competing stores' reorder needs.
    /// Pure: no I/O.
    ///
    /// `warehouseStockByProduct` is the warehouse's own stock (the source), keyed by
    /// product id. `stores` are the receiving stores, each carrying its reorder
    /// `Suggestions`. Candidates are never hidden by store stock.
    ///
    /// No line may exceed the warehouse's remaining stock of the product. Re-running
    /// with the same inputs yields the same plan.
    /// </summary>
    public static ReplenishmentPlanDto Plan(
        Guid warehouseId,
        IReadOnlyList<StoreReplenishmentInput> stores,
        IReadOnlyDictionary<Guid, decimal> warehouseStockByProduct)
    {
        // Null stores or a null stock map yield an empty plan with zero totals rather than
        // throwing.
        stores ??= [];
        var seed = warehouseStockByProduct ?? new Dictionary<Guid, decimal>();
        // Copy of the stock map so allocations never mutate the caller's dictionary; `seed` keeps
        // the original figure shown on each line.
        var remaining = new Dictionary<Guid, decimal>(seed);

        // Flatten every store's positive-want candidate lines, skipping products the
        // warehouse has no stock of.
        var flat = new List<Candidate>();
        foreach (var store in stores)
        {
            foreach (var s in store.Suggestions ?? Array.Empty<ReorderSuggestion>())
            {
                // Negative suggestions clamp to zero and are dropped by the next check.
                var want = (decimal)Math.Max(0, s.SuggestedQtyBase);
                if (want <= 0) continue;
                if (!seed.TryGetValue(s.ProductId, out var whBase) || whBase <= 0) continue;
                flat.Add(new Candidate(store.StoreId, store.Name, s.ProductId, s.Name,
                    want, (decimal)Math.Max(0, s.CurrentStockBase), whBase, s.UrgencyScore, s.Priority));
            }
        }

        // Greedy: most-urgent first; decrement the shared pool so competing stores
        // split a constrained product by who needs it most.
        var lines = new List<(Guid StoreId, string StoreName, ReplenishmentLineDto Line)>();
        // Ties on urgency go to the larger want; OrderBy is stable, so equal keys keep input order
        // and re-runs give the same plan.
        foreach (var c in flat.OrderByDescending(c => c.Urgency).ThenByDescending(c => c.Want))
        {
            var avail = remaining.TryGetValue(c.ProductId, out var r) ? r : 0m;
            if (avail <= 0) continue;
            // Rounded toward zero to two decimals so a line never exceeds what remains, e.g.
            // remaining 3.459 gives take 3.45 and leaves 0.009.
            var take = decimal.Round(Math.Min(c.Want, avail), 2, MidpointRounding.ToZero);
            // A remainder below 0.01 rounds to zero and produces no line.
            if (take <= 0) continue;
            // The shared pool shrinks so later, less urgent candidates for the same product only
            // see what is left.
            remaining[c.ProductId] = avail - take;
            lines.Add((c.StoreId, c.StoreName, new ReplenishmentLineDto(
                c.ProductId, c.ProductName, take,
                decimal.Round(c.StoreStock, 2), decimal.Round(c.WarehouseStock, 2),
                Math.Round(c.Urgency, 1), c.Priority.ToString())));
        }

        // Stores without any allocated line never appear, so StoresCovered counts only stores that
        // receive something.
        var storesOut = lines
            .GroupBy(x => x.StoreId)
            .Select(g => new ReplenishmentStoreDto(
                g.Key,
                g.First().StoreName,
                g.Select(x => x.Line).OrderByDescending(l => l.Urgency).ToList()))
            .OrderByDescending(p => p.Lines.Count > 0 ? p.Lines.Max(l => l.Urgency) : 0)
            .ToList();

        var summary = new ReplenishmentSummaryDto(
            warehouseId, storesOut.Count, storesOut.Sum(g => g.Lines.Count),
            decimal.Round(storesOut.Sum(g => g.Lines.Sum(l => l.SuggestQtyBase)), 2));

        return new ReplenishmentPlanDto(summary, storesOut);
    }
}

using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Tests.Inventory;

public sealed class LotPlanningTests
{
    [Fact]
    public void FefoDepletionPlanner_drains_lots_in_expiry_order_across_lines_and_reports_shortfalls()
    {
        Guid product = Guid.NewGuid(), unknown = Guid.NewGuid(), soon = Guid.NewGuid(), undated = Guid.NewGuid();
        var lots = new[]
        {
            new FefoLotView(undated, product, null, T.Now.AddDays(-30), 10m),
            new FefoLotView(soon, product, new DateOnly(2025, 7, 1), T.Now, 3m),
        };
        Guid first = Guid.NewGuid(), second = Guid.NewGuid(), back = Guid.NewGuid(), orphan = Guid.NewGuid();

        var plan = FefoDepletionPlanner.Plan(
        [
            new FefoSaleLine(first, product, 5m, false),
            new FefoSaleLine(Guid.NewGuid(), product, 0m, false),
            new FefoSaleLine(second, product, 9m, false),
            new FefoSaleLine(back, product, 2m, true),
            new FefoSaleLine(orphan, unknown, 1m, true),
        ], lots);

        Assert.Equal(
            [(first, soon, -3m), (first, undated, -2m), (second, undated, -8m), (back, soon, 2m)],
            plan.Changes.Select(c => (c.LineId, c.LotId, c.Delta)));
        Assert.Equal([(second, -9m, -8m), (orphan, 1m, 0m)], plan.Shortfalls.Select(s => (s.LineId, s.RequestedDelta, s.AppliedDelta)));
    }

    [Fact]
    public void Fefo_movement_ids_repeat_for_the_same_adjustment_only()
    {
        Guid sale = Guid.NewGuid(), line = Guid.NewGuid(), lot = Guid.NewGuid();

        Assert.Equal(FefoDepletionPlanner.DeterministicMovementId(sale, line, lot), FefoDepletionPlanner.DeterministicMovementId(sale, line, lot));
        Assert.NotEqual(FefoDepletionPlanner.DeterministicMovementId(sale, line, lot), FefoDepletionPlanner.DeterministicMovementId(sale, lot, line));
    }

    [Theory]
    [InlineData(3, -5, false, 3)]
    [InlineData(3, -3, true, 0)]
    [InlineData(0, 2, true, 2)]
    public void InventoryStockGuard_never_drives_stock_below_zero(decimal available, decimal delta, bool applied, decimal result)
    {
        Assert.Equal(applied, InventoryStockGuard.TryApply(available, delta, out var after));
        Assert.Equal(result, after);
        Assert.Equal(!applied, InventoryStockGuard.IsInsufficient(available, delta));
    }

    [Fact]
    public void ReferenceLotReconciler_plans_inserts_metadata_changes_and_quantity_moves_for_this_store()
    {
        var milk = T.Product();
        var known = T.Lot(milk, 7m, new DateOnly(2025, 8, 1), cost: 2m, batch: "A");
        var fresh = T.Lot(milk, 4m);
        var foreign = T.Lot(milk, 1m) with { StoreId = Guid.NewGuid() };
        var existing = new Dictionary<Guid, ExistingLotState>
        {
            [known.Id] = new(10m, "a", new DateOnly(2025, 8, 1), 2m, "TJS"),
        };

        var plan = ReferenceLotReconciler.PlanReconciliation(existing, [known, fresh, fresh with { QuantityBase = 9m }, foreign], T.Store);

        Assert.Equal([fresh], plan.Inserts);
        Assert.Equal([known], plan.MetadataUpdates);
        Assert.Equal(-3m, Assert.Single(plan.QuantityDeltas).Delta);
        Assert.Equal(2, ReferenceLotReconciler.SelectLotsToInsert(new HashSet<Guid> { known.Id }, [known, fresh, fresh, foreign], T.Store).Count);
    }
}

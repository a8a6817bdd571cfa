using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Tests.Inventory;

public sealed class InventoryServiceTests
{
    private static readonly InventoryService Service = new(new UnitConversionService());

    [Fact]
    public void DeductFifo_draws_soonest_expiry_first_and_keeps_every_lot()
    {
        var milk = T.Product(units: (UnitKind.Box, 12m));
        var undated = T.Lot(milk, 50);
        var late = T.Lot(milk, 20, new DateOnly(2025, 9, 1));
        var soon = T.Lot(milk, 10, new DateOnly(2025, 7, 1));
        var other = T.Lot(T.Product("Хлеб"), 5);
        var saleId = Guid.NewGuid();

        var result = Service.DeductFifo(milk, [undated, late, soon, other], UnitKind.Box, 2, InventoryMovementReason.Sale, saleId, null, T.Now);

        Assert.Equal([(soon.Id, -10m), (late.Id, -14m)], result.Movements.Select(m => (m.LotId!.Value, m.QuantityBase)));
        Assert.All(result.Movements, m => Assert.Equal(saleId, m.SaleId));
        Assert.Equal(4, result.UpdatedLots.Count);
        Assert.Equal(6m, result.UpdatedLots.Single(l => l.Id == late.Id).QuantityBase);
        Assert.Equal(50m, result.UpdatedLots.Single(l => l.Id == undated.Id).QuantityBase);
    }

    [Theory]
    [InlineData(false, 10, null)]
    [InlineData(true, 10, typeof(ExpiredInventoryException))]
    [InlineData(true, 2, typeof(InsufficientInventoryException))]
    public void DeductFifo_counts_expired_lots_only_when_not_blocked(bool block, int expiredQuantity, Type? expected)
    {
        var milk = T.Product();
        var lots = new[] { T.Lot(milk, expiredQuantity, T.Today.AddDays(-1)), T.Lot(milk, 3, T.Today) };

        var error = Record.Exception(() => Service.DeductFifo(milk, lots, UnitKind.Piece, 6, InventoryMovementReason.Sale, null, null, T.Now, block));

        Assert.Equal(expected, error?.GetType());
    }

    [Fact]
    public void Reconcile_records_a_difference_and_refuses_equal_quantities()
    {
        var productId = Guid.NewGuid();
        var record = Service.Reconcile(T.Store, productId, 5m, 7m, T.Now);

        Assert.Equal((5m, 7m, productId), (record.LocalQuantityBase, record.ServerQuantityBase, record.ProductId));
        Assert.Throws<LandeVioDomainException>(() => Service.Reconcile(T.Store, productId, 5m, 5m, T.Now));
    }

    [Fact]
    public void Units_convert_to_and_from_base()
    {
        var units = new UnitConversionService();
        var milk = T.Product(units: (UnitKind.Pack, 2m));

        Assert.Equal(6m, units.ToBase(milk, UnitKind.Pack, 3m));
        Assert.Equal(2.5m, units.FromBase(milk, UnitKind.Pack, 5m));
        Assert.Equal(0m, units.FromBase(milk, UnitKind.Pack, 0m));
    }

    [Theory]
    [InlineData(UnitKind.Piece, 0)]
    [InlineData(UnitKind.Piece, -1)]
    [InlineData(UnitKind.Case, 1)]
    public void ToBase_refuses_non_positive_quantities_and_unsold_units(UnitKind unit, int quantity)
    {
        var milk = T.Product();

        Assert.Throws<LandeVioDomainException>(() => new UnitConversionService().ToBase(milk, unit, quantity));
    }

    [Fact]
    public void A_unit_that_is_not_sellable_is_refused()
    {
        var milk = T.Product(units: (UnitKind.Box, 12m));
        milk = milk with { Units = milk.Units.Select(u => u.Unit == UnitKind.Box ? u with { IsSellable = false } : u).ToList() };

        Assert.Throws<LandeVioDomainException>(() => new UnitConversionService().FromBase(milk, UnitKind.Box, 12m));
        Assert.Throws<LandeVioDomainException>(() => new UnitConversionService().FromBase(milk, UnitKind.Piece, -1m));
    }
}

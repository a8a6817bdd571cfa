using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;

namespace LandeVio.Tests.Pos;

public sealed class InventoryServiceTests
{
    private readonly InventoryService _inventory = new(new UnitConversionService());

    [Theory]
    [InlineData(StockLocation.Floor, "Продажа с витрины")]
    [InlineData(StockLocation.Warehouse, "Продажа со склада")]
    public void A_sold_quantity_leaves_its_place_as_one_sale_movement(StockLocation location, string note)
    {
        var productId = Guid.NewGuid();
        var saleId = Guid.NewGuid();

        var movement = Assert.Single(_inventory.SaleStock(productId, 3m, location)) with { DocumentId = saleId };

        Assert.Equal((productId, -3m, InventoryMovementReason.Sale, note, saleId), (movement.ProductId, movement.QuantityBase, movement.Reason, movement.Note, movement.SaleId));
    }

    [Fact]
    public void Selling_nothing_is_refused()
    {
        Assert.Throws<LandeVioDomainException>(() => _inventory.SaleStock(Guid.NewGuid(), 0m, StockLocation.Floor));
    }
}

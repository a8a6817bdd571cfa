using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sync;

namespace LandeVio.Tests;

/// <summary>Small builders shared by the tests: one store, a fixed clock, products, lots and snapshots.</summary>
internal static class T
{
    public static readonly Guid Store = Guid.Parse("5a1e0000-0000-0000-0000-000000000001");
    public static readonly DateTimeOffset Now = new(2025, 6, 15, 9, 0, 0, TimeSpan.Zero);
    public static readonly DateOnly Today = new(2025, 6, 15);

    public static Product Product(string name = "Молоко", string? barcode = null, decimal price = 10m, params (UnitKind Unit, decimal Factor)[] units)
    {
        var id = Guid.NewGuid();
        var all = new List<ProductUnit> { new(Guid.NewGuid(), id, UnitKind.Piece, "Штука", 1m, true, Money.Somoni(price)) };
        all.AddRange(units.Select(u => new ProductUnit(Guid.NewGuid(), id, u.Unit, u.Unit.ToString(), u.Factor, true, Money.Somoni(price * u.Factor))));
        return new Product(id, Store, "SKU-" + name, name, barcode, UnitKind.Piece, Money.Somoni(price), null, all);
    }

    public static InventoryLot Lot(Product product, decimal quantity, DateOnly? expires = null, decimal cost = 1m, int receivedDay = 1, string? batch = null)
        => new(Guid.NewGuid(), Store, product.Id, batch, expires, quantity, Money.Somoni(cost), new DateTimeOffset(2025, 1, receivedDay, 0, 0, 0, TimeSpan.Zero));

    public static ReferenceDataSnapshot Snapshot(IReadOnlyList<Product>? products = null, IReadOnlyList<InventoryLot>? lots = null, IReadOnlyList<Supplier>? suppliers = null, IReadOnlyList<SupplierCatalogItem>? items = null)
        => new(products ?? [], suppliers ?? [], items ?? [], [], lots ?? [], [], new SyncCheckpoint(Store, Now, Now));
}

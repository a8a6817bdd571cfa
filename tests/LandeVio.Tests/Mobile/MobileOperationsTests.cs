using System.Text.Json;
using LandeVio.Application.Mobile;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;

namespace LandeVio.Tests.Mobile;

public sealed class MobileOperationsTests
{
    private static MobileImportRowDto Row(string name, string barcode = "", string supplier = "", decimal? sale = null, decimal? purchase = null, decimal? quantity = null)
        => new(0, name, barcode, "", "", "", supplier, "", sale, purchase, quantity, null, null, "", true, "");

    [Fact]
    public void UpsertSupplier_adds_then_edits_a_supplier()
    {
        var (added, id) = MobileSnapshotOperations.UpsertSupplier(T.Snapshot(), new(T.Store, null, " Ориён ", " ", "Али"));
        var (edited, sameId) = MobileSnapshotOperations.UpsertSupplier(added, new(T.Store, id, "Ориён Трейд", "+992", null));

        Assert.Equal(new Supplier(id, T.Store, "Ориён", null, "Али"), Assert.Single(added.Suppliers));
        Assert.Equal((id, "Ориён Трейд", "+992", (string?)null), (sameId, edited.Suppliers[0].Name, edited.Suppliers[0].Phone, edited.Suppliers[0].ContactPerson));
        Assert.Throws<LandeVioDomainException>(() => MobileSnapshotOperations.UpsertSupplier(added, new(T.Store, Guid.NewGuid(), "X", null, null)));
        Assert.Throws<LandeVioDomainException>(() => MobileSnapshotOperations.UpsertSupplier(added, new(T.Store, null, " ", null, null)));
    }

    [Fact]
    public void UpsertSupplierCatalogItem_keeps_one_price_per_item_rounded_to_kopecks()
    {
        var milk = T.Product("Молоко");
        var kefir = T.Product("Кефир");
        var supplier = new Supplier(Guid.NewGuid(), T.Store, "Ориён");
        var snapshot = T.Snapshot([milk, kefir], suppliers: [supplier]);

        var (added, itemId) = MobileSnapshotOperations.UpsertSupplierCatalogItem(snapshot, new(T.Store, supplier.Id, null, milk.Id, 12.345m));
        var (moved, _) = MobileSnapshotOperations.UpsertSupplierCatalogItem(added, new(T.Store, supplier.Id, itemId, kefir.Id, 0m, false));

        Assert.Equal(12.34m, Assert.Single(added.SupplierItems).PurchasePrice.Amount);
        Assert.Equal((itemId, "Кефир", 0m, false), (moved.SupplierItems[0].Id, moved.SupplierItems[0].ProductNameRu, moved.SupplierItems[0].PurchasePrice.Amount, moved.SupplierItems[0].IsActive));
    }

    [Theory]
    [InlineData("price")]
    [InlineData("supplier")]
    [InlineData("product")]
    [InlineData("item")]
    public void UpsertSupplierCatalogItem_refuses_unknown_references_and_negative_prices(string fault)
    {
        var milk = T.Product();
        var supplier = new Supplier(Guid.NewGuid(), T.Store, "Ориён");
        var request = new MobileSupplierCatalogUpsertRequest(T.Store, supplier.Id, null, milk.Id, 1m);
        request = fault switch
        {
            "price" => request with { PurchasePrice = -1m },
            "supplier" => request with { SupplierId = Guid.NewGuid() },
            "product" => request with { ProductId = Guid.NewGuid() },
            _ => request with { ItemId = Guid.NewGuid() },
        };

        Assert.Throws<LandeVioDomainException>(() => MobileSnapshotOperations.UpsertSupplierCatalogItem(T.Snapshot([milk], suppliers: [supplier]), request));
    }

    [Fact]
    public void CreatePlannedPurchaseOrder_records_an_order_invoice_and_its_total()
    {
        Product milk = T.Product("Молоко"), salt = T.Product("Соль");
        var supplier = new Supplier(Guid.NewGuid(), T.Store, "Ориён");
        var snapshot = T.Snapshot([milk, salt], suppliers: [supplier]);

        var (updated, orderId, total) = MobileSnapshotOperations.CreatePlannedPurchaseOrder(snapshot, new(T.Store, supplier.Id, [new(milk.Id, 3m, 2.5m), new(salt.Id, 2m, 1.25m)]), T.Now);

        var order = Assert.Single(updated.PurchaseInvoices);
        Assert.Equal((orderId, "AI-20250615-090000", 2, 10.00m), (order.Id, order.Number, order.Lines.Count, total));
        Assert.Throws<LandeVioDomainException>(() => MobileSnapshotOperations.CreatePlannedPurchaseOrder(snapshot, new(T.Store, supplier.Id, []), T.Now));
    }

    [Fact]
    public void MobileImportOperations_applies_rows_to_products_suppliers_lots_and_one_invoice()
    {
        var kefir = T.Product("Кефир", "111", 5m);
        var rows = new[]
        {
            Row("Кефир", "111", "Ориён", 6m, 4.123m, 10m),
            Row("Новый товар", supplier: "ориён", quantity: 2m),
            Row("  "),
        };

        var outcome = MobileImportOperations.Apply(T.Snapshot([kefir]), T.Store, rows, null, T.Now);

        Assert.Equal((1, 1, 2, 1, 41.23m), (outcome.ProductsCreated, outcome.ProductsUpdated, outcome.LotsTouched, outcome.SupplierItemsTouched, outcome.PurchaseTotal));
        var supplier = Assert.Single(outcome.Snapshot.Suppliers);
        Assert.Equal(6m, outcome.Snapshot.Products.Single(p => p.Id == kefir.Id).BasePrice.Amount);
        Assert.Equal(4.12m, Assert.Single(outcome.Snapshot.SupplierItems).PurchasePrice.Amount);
        Assert.Equal([(4.123m, "-", (DateOnly?)new DateOnly(2026, 6, 15)), (0m, "-", new DateOnly(2026, 6, 15))],
            outcome.Snapshot.Lots.Select(l => (l.UnitCost.Amount, l.BatchNumber, l.ExpirationDate)));
        var invoice = Assert.Single(outcome.Snapshot.PurchaseInvoices);
        Assert.Equal((outcome.InvoiceId!.Value, supplier.Id, "IMP-20250615-0900"), (invoice.Id, invoice.SupplierId, invoice.Number));
    }

    [Fact]
    public void MobileImportOperations_files_a_mixed_supplier_import_under_the_excel_supplier()
    {
        var outcome = MobileImportOperations.Apply(T.Snapshot(), T.Store, [Row("Сок", supplier: "А", quantity: 1m), Row("Чай", supplier: "Б", quantity: 1m)], "7", T.Now);

        Assert.Equal(outcome.SupplierId, outcome.Snapshot.PurchaseInvoices[0].SupplierId);
        Assert.Equal("Excel импорт", outcome.Snapshot.Suppliers.Single(s => s.Id == outcome.SupplierId).Name);
        Assert.Throws<LandeVioDomainException>(() => MobileImportOperations.Apply(T.Snapshot(), T.Store, [Row(" ")], null, T.Now));
    }

    [Theory]
    [InlineData("1 234,50", 1234.50)]
    [InlineData("1,234.50", null)]
    [InlineData("", null)]
    public void MobileImportOperations_parses_decimal_text(string text, double? expected)
    {
        Assert.Equal((decimal?)expected, MobileImportOperations.ParseDecimalText(text));
    }

    [Theory]
    [InlineData("31.12.2025", "2025-12-31")]
    [InlineData("12/31/2025", "2025-12-31")]
    [InlineData("05.2027", "2027-05-01")]
    [InlineData("завтра", null)]
    public void MobileImportOperations_parses_date_text(string text, string? expected)
    {
        Assert.Equal(expected is null ? null : DateOnly.Parse(expected), MobileImportOperations.ParseDateText(text));
    }

    [Fact]
    public void MobileStockIntakeOperations_merges_rows_into_products_and_lots_and_moves_stock_to_the_floor()
    {
        var intake = Guid.NewGuid();
        MobileStockIntakeRow[] rows =
        [
            new("Сок", 8m, 12m, null, CostPrice: 5m, Units: [new("Блок", 6m, 45m)], ToSalesFloor: true),
            new("сок", 9m, 6m, null, CostPrice: 8m, ToSalesFloor: true),
        ];

        var outcome = MobileStockIntakeOperations.Apply(T.Snapshot(), T.Store, rows, T.Now, intake);
        var again = MobileStockIntakeOperations.Apply(T.Snapshot(), T.Store, rows, T.Now, intake);

        Assert.Equal((1, 1, 1), (outcome.ProductsCreated, outcome.ProductsUpdated, outcome.LotsCreated));
        var juice = Assert.Single(outcome.Snapshot.Products);
        Assert.Equal([(UnitKind.Piece, 1m, 9m), (UnitKind.Pack, 6m, 45m)], juice.Units.Select(u => (u.Unit, u.FactorToBase, u.Price.Amount)));
        var lot = Assert.Single(outcome.Snapshot.Lots);
        Assert.Equal((18m, 6m), (lot.QuantityBase, lot.UnitCost.Amount));
        Assert.Equal([12m, 6m], outcome.Snapshot.StockTransfers!.Select(t => t.QuantityBase));
        Assert.Equal(outcome.Snapshot.StockTransfers!.Select(t => t.Id), again.Snapshot.StockTransfers!.Select(t => t.Id));
    }

    [Theory]
    [InlineData(0, 1, 0, 1)]
    [InlineData(1, -1, 0, 1)]
    [InlineData(1, 1, -1, 1)]
    [InlineData(1, 1, 0, 7)]
    [InlineData(1, 1, 0, -1)]
    public void MobileStockIntakeOperations_refuses_bad_rows(decimal quantity, decimal salePrice, decimal cost, int units)
    {
        MobileStockIntakeUnit[] extra = units < 0 ? [new MobileStockIntakeUnit(" ", 1m, 1m)] : Enumerable.Repeat(new MobileStockIntakeUnit("Блок", 6m, 1m), units).ToArray();

        Assert.Throws<LandeVioDomainException>(() => MobileStockIntakeOperations.Apply(T.Snapshot(), T.Store, [new("Сок", salePrice, quantity, null, CostPrice: cost, Units: extra)], T.Now));
    }

    [Fact]
    public void MobileStockMoveOperations_moves_only_what_stands_at_the_source_and_records_a_repeat_once()
    {
        var milk = T.Product();
        var moveId = Guid.NewGuid();
        var snapshot = T.Snapshot([milk], [T.Lot(milk, 6m), T.Lot(milk, 4m)]);

        var toFloor = MobileStockMoveOperations.Apply(snapshot, T.Store, milk.Id, 4m, StockLocation.Warehouse, StockLocation.Floor, T.Now, moveId: moveId);
        var repeat = MobileStockMoveOperations.Apply(toFloor.Snapshot, T.Store, milk.Id, 4m, StockLocation.Warehouse, StockLocation.Floor, T.Now, moveId: moveId);
        var back = MobileStockMoveOperations.Apply(repeat.Snapshot, T.Store, milk.Id, 10m, StockLocation.Floor, StockLocation.Warehouse, T.Now);

        Assert.Equal((4m, TransferStatus.Confirmed), (toFloor.Transfer.QuantityBase, toFloor.Transfer.Status));
        Assert.NotEqual(moveId, toFloor.Transfer.Id);
        Assert.Equal(toFloor.Transfer, repeat.Transfer);
        Assert.Equal(4m, back.Transfer.QuantityBase);
        Assert.Equal(2, back.Snapshot.StockTransfers!.Count);
        Assert.Throws<LandeVioDomainException>(() => MobileStockMoveOperations.Apply(back.Snapshot, T.Store, milk.Id, 1m, StockLocation.Floor, StockLocation.Warehouse, T.Now));
    }

    [Theory]
    [InlineData(0, StockLocation.Warehouse, StockLocation.Floor)]
    [InlineData(1, StockLocation.Floor, StockLocation.Floor)]
    [InlineData(1, (StockLocation)7, StockLocation.Floor)]
    public void MobileStockMoveOperations_refuses_bad_moves(decimal quantity, StockLocation from, StockLocation to)
    {
        var milk = T.Product();

        Assert.Throws<LandeVioDomainException>(() => MobileStockMoveOperations.Apply(T.Snapshot([milk], [T.Lot(milk, 5m)]), T.Store, milk.Id, quantity, from, to, T.Now));
    }

    [Fact]
    public void MobileSyncEventFactory_builds_pending_outbox_events_with_idempotency_keys()
    {
        var snapshot = T.Snapshot([T.Product()]);
        var movement = Guid.NewGuid();

        var stable = MobileSyncEventFactory.ReferenceDataChanged(T.Store, snapshot, "seed", T.Now, stableIdempotencyKey: true);
        var timed = MobileSyncEventFactory.ReferenceDataChanged(T.Store, snapshot, "seed", T.Now);
        var adjust = MobileSyncEventFactory.InventoryAdjustment(movement, T.Store, null, new(T.Store, Guid.NewGuid(), Guid.NewGuid(), -2m, " "), T.Now);

        Assert.Equal(("mobile-seed", $"mobile-seed-{T.Now.ToUnixTimeMilliseconds()}"), (stable.IdempotencyKey, timed.IdempotencyKey));
        Assert.Equal(snapshot.Products[0].Id, JsonSerializer.Deserialize<JsonElement>(stable.PayloadJson).GetProperty("Products")[0].GetProperty("Id").GetGuid());
        Assert.Equal((movement, $"mobile-adjust-{movement:N}", SyncEventType.InventoryChanged, SyncEventStatus.Pending), (adjust.Id, adjust.IdempotencyKey, adjust.Type, adjust.Status));
        Assert.Equal("Correction", JsonSerializer.Deserialize<JsonElement>(adjust.PayloadJson).GetProperty("reason").GetString());
    }

    [Fact]
    public void CameraRelayStore_keeps_fresh_frames_within_the_store_camera_cap()
    {
        var now = T.Now;
        var relay = new CameraRelayStore(() => now);
        for (var i = 0; i < CameraRelayStore.MaxCamerasPerStore; i++) relay.SetFrame(T.Store, "cam" + i, [1]);

        Assert.False(relay.SetFrame(T.Store, "cam-new", [1]));
        Assert.True(relay.SetFrame(T.Store, "cam0", [2]));
        Assert.False(relay.SetFrame(T.Store, "cam1", new byte[CameraRelayStore.MaxFrameBytes + 1]));
        now = now.AddSeconds(30);
        Assert.Equal(30, relay.GetFrame(T.Store, "cam0")!.Value.AgeSeconds);
        now = now.AddSeconds(31);
        Assert.Null(relay.GetFrame(T.Store, "cam0"));
        relay.SetRegistry(T.Store, Enumerable.Range(0, 45).Select(i => new CameraRegistryEntry("c" + i, "Камера", "Dahua", i)).ToList());
        Assert.Equal(40, relay.GetRegistry(T.Store).Count);
    }
}

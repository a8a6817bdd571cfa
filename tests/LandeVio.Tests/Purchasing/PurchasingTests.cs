using LandeVio.Application.Mobile;
using LandeVio.Application.Purchasing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Tests.Purchasing;

public sealed class PurchasingTests
{
    private static readonly Supplier Supplier = new(Guid.NewGuid(), T.Store, "Ориён");

    [Fact]
    public void LandedCostAllocator_spreads_discount_and_costs_by_line_value()
    {
        var result = LandedCostAllocator.Allocate([new(3m, 100m), new(7m, 100m)], 10m, 50m, 0.004m);

        Assert.Equal((1000m, 100m, 0m, 950m), (result.ItemsTotal, result.SupplierDiscountAmount, result.ExtraCost, result.GrandTotal));
        Assert.Equal([(285m, -15m, 95m), (665m, -35m, 95m)], result.Lines.Select(l => (l.FinalLineTotal, l.CostShare, l.FinalUnitCost)));
    }

    [Theory]
    [InlineData(0, 1, 1, 0, 0)]
    [InlineData(1, 1, 1, 101, 0)]
    [InlineData(1, 1, 1, 0, -1)]
    [InlineData(1, 0, 1, 0, 0)]
    [InlineData(1, 1, -1, 0, 0)]
    public void LandedCostAllocator_refuses_bad_receipts(int lines, decimal quantity, decimal cost, decimal discount, decimal transport)
    {
        var input = Enumerable.Repeat(new LandedCostLineInput(quantity, cost), lines).ToList();

        Assert.Throws<LandeVioDomainException>(() => LandedCostAllocator.Allocate(input, discount, transport, 0m));
    }

    [Fact]
    public void RecordGoodsReceipt_with_landed_cost_reprices_lines_lots_products_and_catalog()
    {
        var milk = T.Product("Молоко") with { TargetMarkupPercent = 20m };
        var bread = T.Product("Хлеб") with { SalePrice = Money.Somoni(3m) };
        var offer = new SupplierCatalogItem(Guid.NewGuid(), T.Store, Supplier.Id, milk.Id, milk.NameRu, Money.Somoni(4m), true);
        var snapshot = T.Snapshot([milk, bread], suppliers: [Supplier], items: [offer]);
        var request = new MobileGoodsReceiptRequest(T.Store, Supplier.Id, " 17 ", T.Today,
            [new(milk.Id, "B1", new DateOnly(2025, 12, 31), 10m, 4m, 6m, Received: true, ReceivedQuantity: 9m), new(bread.Id, null, null, 20m, 3m, 3m)],
            ApplyLandedCost: true, TotalFreight: 20m, TotalCustoms: 5m, TotalOtherCosts: 5m);

        var response = MobileSnapshotOperations.RecordGoodsReceipt(snapshot, request, T.Now);

        var invoice = Assert.Single(response.Snapshot.PurchaseInvoices);
        Assert.Equal((response.PurchaseInvoiceId, "17"), (invoice.Id, invoice.Number));
        Assert.Equal([(5.2m, (decimal?)9m, (decimal?)-1m, "B1"), (3.9m, null, null, "-")], invoice.Lines.Select(l => (l.UnitCost.Amount, l.Received, l.Difference, l.BatchNumber)));
        Assert.Equal([5.2m, 3.9m], response.Snapshot.Lots.Select(l => l.UnitCost.Amount));
        Assert.Equal(5.2m, response.Snapshot.Products[0].PurchasePrice.Amount);
        Assert.Equal((5.2m, (DateTimeOffset?)T.Now), (response.Snapshot.SupplierItems[0].PurchasePrice.Amount, response.Snapshot.SupplierItems[0].UpdatedAt));
        Assert.Equal((true, (decimal?)122.4m), (response.LandedCostApplied, response.TotalEstimatedSellingValue));
    }

    [Fact]
    public void RecordGoodsReceipt_merges_a_receipt_into_the_same_lot_at_a_weighted_cost()
    {
        var milk = T.Product();
        var lot = T.Lot(milk, 10m, new DateOnly(2025, 12, 31), cost: 5m, batch: "b1");
        var snapshot = T.Snapshot([milk], [lot], [Supplier]);
        var request = new MobileGoodsReceiptRequest(T.Store, Supplier.Id, "18", T.Today, [new(milk.Id, " B1 ", new DateOnly(2025, 12, 31), 30m, 7m, 9m)]);

        var response = MobileSnapshotOperations.RecordGoodsReceipt(snapshot, request, T.Now);

        var merged = Assert.Single(response.Snapshot.Lots);
        Assert.Equal((lot.Id, 40m, 6.5m), (merged.Id, merged.QuantityBase, merged.UnitCost.Amount));
        Assert.Null(response.TotalEstimatedSellingValue);
    }

    [Fact]
    public void RecordGoodsReceipt_with_landed_cost_merges_lines_of_one_batch_and_keeps_the_held_cost()
    {
        var milk = T.Product();
        var expires = new DateOnly(2025, 12, 31);
        var lot = T.Lot(milk, 10m, expires, cost: 5m, batch: "B1");
        var request = new MobileGoodsReceiptRequest(T.Store, Supplier.Id, "19", T.Today,
            [new(milk.Id, "B1", expires, 10m, 6m, 9m), new(milk.Id, "B1", expires, 20m, 7.5m, 9.5m), new(milk.Id, "B2", null, 10m, 14m, 18m)],
            ApplyLandedCost: true, TotalFreight: 35m);

        var response = MobileSnapshotOperations.RecordGoodsReceipt(T.Snapshot([milk], [lot], [Supplier]), request, T.Now);

        // Landed 6.60, 8.25 and 15.40: held 10 at 5.00 plus 30 landed gives 40 at 7.025.
        Assert.Equal([("B1", 40m, 7.025m), ("B2", 10m, 15.4m)], response.Snapshot.Lots.Select(l => (l.BatchNumber, l.QuantityBase, l.UnitCost.Amount)));
        Assert.Equal(lot.Id, response.Snapshot.Lots[0].Id);
        Assert.Equal(9.625m, response.Snapshot.Products[0].PurchasePrice.Amount);
        Assert.Equal([9m, 9.5m, 18m], response.Snapshot.PurchaseInvoices[0].Lines.Select(l => l.SalePrice.Amount));
    }

    [Theory]
    [InlineData("number")]
    [InlineData("lines")]
    [InlineData("freight")]
    [InlineData("supplier")]
    [InlineData("quantity")]
    [InlineData("cost")]
    [InlineData("product")]
    public void RecordGoodsReceipt_refuses_a_bad_receipt_before_changing_anything(string fault)
    {
        var milk = T.Product();
        var line = new MobileGoodsReceiptLine(milk.Id, null, null, 1m, 1m, 1m);
        var request = new MobileGoodsReceiptRequest(T.Store, Supplier.Id, "1", T.Today, [line]);
        request = fault switch
        {
            "number" => request with { InvoiceNumber = " " },
            "lines" => request with { Lines = [] },
            "freight" => request with { ApplyLandedCost = true, TotalFreight = -1m },
            "supplier" => request with { SupplierId = Guid.NewGuid() },
            "quantity" => request with { Lines = [line with { QuantityBase = 0m }] },
            "cost" => request with { Lines = [line with { UnitCost = -1m }] },
            _ => request with { Lines = [line with { ProductId = Guid.NewGuid() }] },
        };

        Assert.Throws<LandeVioDomainException>(() => MobileSnapshotOperations.RecordGoodsReceipt(T.Snapshot([milk], suppliers: [Supplier]), request, T.Now));
    }

    [Theory]
    [InlineData(65, 12, 5.5, "5.5")]
    [InlineData(60, 12, 5, "5")]
    [InlineData(0, 12, 0, "")]
    [InlineData(10, 0, 0, "")]
    public void InvoicePriceSuggestion_rounds_the_piece_price_up_to_a_half(decimal package, int count, decimal piece, string shown)
    {
        var price = InvoicePriceSuggestion.SuggestPiecePrice(package, count);

        Assert.Equal((piece, shown), (price, InvoicePriceSuggestion.FormatPiecePrice(price)));
    }

    [Fact]
    public void SupplierPriceIntelligence_compares_each_suppliers_latest_and_average_cost()
    {
        SupplierPurchaseRow Row(string product, string supplier, decimal cost, int month)
            => new(product, null, supplier, cost, Guid.NewGuid(), new DateTimeOffset(2025, month, 1, 0, 0, 0, TimeSpan.Zero));

        var rows = new[] { Row("Сахар", "А", 10m, 1), Row("сахар ", "а", 12m, 3), Row("Сахар", "Б", 11m, 2), Row("Мука", "В", 5m, 1) };
        var result = SupplierPriceIntelligence.Build(rows);

        Assert.Equal(["Мука", "сахар"], result.Products.Select(p => p.ProductName));
        Assert.Equal([("Б", 11m, 11m, 1), ("А", 12m, 11m, 2)], result.Products[1].Suppliers.Select(s => (s.SupplierName, s.LastCost, s.AvgCost, s.InvoiceCount)));
        Assert.Single(SupplierPriceIntelligence.Build(rows, 0).Products);
    }
}

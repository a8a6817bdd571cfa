using LandeVio.App.WinUI;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.Tests;

/// <summary>The purchase invoice's draft lines as the invoice dialog totals them.</summary>
public sealed class StockTests
{
    private static readonly Supplier Supplier = new(Guid.NewGuid(), Guid.NewGuid(), "Поставщик");
    private static readonly Product Product = new(Guid.NewGuid(), Supplier.StoreId, "SKU-1", "Парацетамол №12", null, UnitKind.Piece, Money.Somoni(10m), null, []);

    private static InvoiceDraftLine Line(decimal packages, int? pieces, Money packagePrice) =>
        new(Product, Supplier, packages, packages * (pieces ?? 1), "INV-1", null, packagePrice,
            packagePrice * (1m / (pieces ?? 1)), Money.Somoni(90m), pieces, null);

    [Fact]
    public void InvoiceTotalCountsPackagesAtThePackagePrice()
    {
        // 3 packages of 12 at 60.00 and 2 loose pieces at 4.50: 180.00 + 9.00.
        var lines = new[] { Line(3m, 12, Money.Somoni(60m)), Line(2m, null, Money.Somoni(4.5m)) };

        Assert.Equal(Money.Somoni(189m), lines.Sum(line => line.ExpectedAmount));
    }
}

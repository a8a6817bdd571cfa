using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;

namespace LandeVio.Tests.Pos;

/// <summary>One store, a product sold by the piece and by the box of 10, and sales built through SaleService.</summary>
internal static class PosData
{
    public static readonly Guid Store = Guid.Parse("5a1e0000-0000-0000-0000-0000000000a1");
    public static readonly Guid Cashier = Guid.Parse("5a1e0000-0000-0000-0000-0000000000c1");
    public static readonly SaleService Sales = new(new UnitConversionService());

    public static Product Tea(decimal piecePrice = 5m)
    {
        var id = Guid.NewGuid();
        return new Product(id, Store, "TEA", "Чай", "4600000000017", UnitKind.Piece, Money.Somoni(piecePrice), null,
        [
            new ProductUnit(Guid.NewGuid(), id, UnitKind.Piece, "Штука", 1m, true, Money.Somoni(piecePrice)),
            new ProductUnit(Guid.NewGuid(), id, UnitKind.Box, "Коробка", 10m, true, Money.Somoni(piecePrice * 9m)),
            new ProductUnit(Guid.NewGuid(), id, UnitKind.Pack, "Пачка", 5m, false, Money.Somoni(piecePrice * 5m))
        ]);
    }

    public static SaleTransaction Sale(DateTimeOffset at, decimal pieces, decimal discount = 0m, decimal? paid = null)
    {
        var line = Sales.CreateLine(Tea(), UnitKind.Piece, pieces, SaleLineKind.Sale);
        var total = line.LineTotal.Amount - discount;
        return Sales.Checkout(Store, Cashier, Guid.NewGuid(), [line], discount > 0 ? new Discount(discount, "Постоянный клиент", Cashier) : null,
            Money.Somoni(paid ?? total), at);
    }
}

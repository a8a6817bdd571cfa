using LandeVio.Domain;
using LandeVio.Domain.Sales;

namespace LandeVio.Tests.Pos;

public sealed class SaleServiceTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Checkout_adds_sales_takes_off_returns_and_charges_nothing_for_owner_withdrawals()
    {
        var tea = PosData.Tea();
        var lines = new[]
        {
            PosData.Sales.CreateLine(tea, UnitKind.Box, 2m, SaleLineKind.Sale),
            PosData.Sales.CreateLine(tea, UnitKind.Piece, 3m, SaleLineKind.Return),
            PosData.Sales.CreateLine(tea, UnitKind.Piece, 1m, SaleLineKind.OwnerWithdrawal)
        };

        var sale = PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), lines, new Discount(5m, "Акция", PosData.Cashier), Money.Somoni(70m), Now);

        Assert.Equal((20m, 45m), (lines[0].QuantityBase, lines[0].UnitPrice.Amount));
        Assert.Equal((75m, 70m, 70m), (sale.Subtotal.Amount, sale.Total.Amount, sale.Paid.Amount));
        Assert.Equal(5m, sale.Discount!.Amount);
    }

    [Theory]
    [InlineData(30, 50, 30, 0)]
    [InlineData(30, -5, 0, 30)]
    public void Discount_is_capped_at_the_subtotal_and_never_negative(decimal pieces, decimal discount, decimal applied, decimal total)
    {
        var line = PosData.Sales.CreateLine(PosData.Tea(1m), UnitKind.Piece, pieces, SaleLineKind.Sale);

        var sale = PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [line], new Discount(discount, "Скидка", PosData.Cashier), Money.Somoni(total), Now);

        Assert.Equal((applied, total), (sale.Discount!.Amount, sale.Total.Amount));
    }

    [Fact]
    public void A_return_only_receipt_refunds_and_gets_no_discount()
    {
        var line = PosData.Sales.CreateLine(PosData.Tea(), UnitKind.Piece, 2m, SaleLineKind.Return);

        var sale = PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [line], new Discount(3m, "Скидка", PosData.Cashier), Money.Somoni(0m), Now);

        Assert.Equal((-10m, 0m), (sale.Total.Amount, sale.Discount!.Amount));
    }

    [Fact]
    public void Underpayment_is_refused_unless_the_rest_is_raised_as_a_debt()
    {
        var line = PosData.Sales.CreateLine(PosData.Tea(), UnitKind.Piece, 4m, SaleLineKind.Sale);

        Assert.Throws<LandeVioDomainException>(() => PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [line], null, Money.Somoni(15m), Now));
        var onCredit = PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [line], null, Money.Somoni(15m), Now, allowDebt: true);

        Assert.Equal((20m, 15m), (onCredit.Total.Amount, onCredit.Paid.Amount));
    }

    [Fact]
    public void Empty_cart_and_negative_payment_are_refused()
    {
        var line = PosData.Sales.CreateLine(PosData.Tea(), UnitKind.Piece, 1m, SaleLineKind.Sale);

        Assert.Throws<LandeVioDomainException>(() => PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [], null, Money.Somoni(0m), Now));
        Assert.Throws<LandeVioDomainException>(() => PosData.Sales.Checkout(PosData.Store, PosData.Cashier, Guid.NewGuid(), [line], null, Money.Somoni(-1m), Now, allowDebt: true));
    }
}

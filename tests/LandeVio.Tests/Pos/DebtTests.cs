using LandeVio.Domain;
using LandeVio.Domain.Finance;

namespace LandeVio.Tests.Pos;

public sealed class DebtTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 9, 0, 0, TimeSpan.Zero);

    private static CustomerDebtAccount Debt(decimal total, decimal paid) =>
        new(Guid.NewGuid(), PosData.Store, Guid.NewGuid(), null, "Али", "+992900000000", Money.Somoni(total), Money.Somoni(paid), Money.Somoni(total - paid), Now.AddDays(-3));

    [Fact]
    public void A_sale_on_credit_is_paid_off_in_instalments_and_settled_by_the_last()
    {
        var debt = Debt(150m, 40m);

        var partly = debt.ApplyPayment(Money.Somoni(60m), Now);
        var settled = partly.ApplyPayment(Money.Somoni(50m), Now.AddDays(1));

        Assert.Equal((100m, 50m, null), (partly.PaidAmount.Amount, partly.RemainingAmount.Amount, partly.SettledAtUtc));
        Assert.Equal((150m, 0m, Now.AddDays(1)), (settled.PaidAmount.Amount, settled.RemainingAmount.Amount, settled.SettledAtUtc));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-10)]
    [InlineData(110.01)]
    public void A_payment_must_be_positive_and_no_more_than_what_remains(double amount)
    {
        Assert.Throws<LandeVioDomainException>(() => Debt(150m, 40m).ApplyPayment(Money.Somoni((decimal)amount), Now));
    }

    [Fact]
    public void A_supplier_invoice_turns_partial_then_paid()
    {
        var payable = new SupplierPayable(Guid.NewGuid(), PosData.Store, Guid.NewGuid(), Guid.NewGuid(), Money.Somoni(500m), Money.Somoni(0m), Money.Somoni(500m), InvoicePaymentStatus.Unpaid, Now, "Накладная PUR-1");

        var partial = payable.ApplyPayment(Money.Somoni(200m));
        var paid = partial.ApplyPayment(Money.Somoni(300m));

        Assert.Equal((InvoicePaymentStatus.Partial, 300m), (partial.Status, partial.RemainingAmount.Amount));
        Assert.Equal((InvoicePaymentStatus.Paid, 500m, 0m), (paid.Status, paid.PaidAmount.Amount, paid.RemainingAmount.Amount));
        Assert.Throws<LandeVioDomainException>(() => paid.ApplyPayment(Money.Somoni(1m)));
    }

    [Fact]
    public void A_payment_in_another_currency_is_refused()
    {
        Assert.Throws<LandeVioDomainException>(() => Debt(150m, 0m).ApplyPayment(new Money(10m, "USD"), Now));
    }
}

using LandeVio.Domain;
using LandeVio.Domain.Finance;

namespace LandeVio.Tests.Pos;

public sealed class DebtTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 15, 9, 0, 0, TimeSpan.Zero);

    private static SupplierPayable Payable(decimal total) =>
        new(Guid.NewGuid(), PosData.Store, Guid.NewGuid(), Guid.NewGuid(), Money.Somoni(total), Money.Somoni(0m), Money.Somoni(total), InvoicePaymentStatus.Unpaid, Now, "Накладная PUR-1");

    [Fact]
    public void A_supplier_invoice_turns_partial_then_paid()
    {
        var payable = Payable(500m);

        var partial = payable.ApplyPayment(Money.Somoni(200m));
        var paid = partial.ApplyPayment(Money.Somoni(300m));

        Assert.Equal((InvoicePaymentStatus.Partial, 300m), (partial.Status, partial.RemainingAmount.Amount));
        Assert.Equal((InvoicePaymentStatus.Paid, 500m, 0m), (paid.Status, paid.PaidAmount.Amount, paid.RemainingAmount.Amount));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-10)]
    [InlineData(500.01)]
    public void A_payment_must_be_positive_and_no_more_than_what_remains(double amount)
    {
        Assert.Throws<LandeVioDomainException>(() => Payable(500m).ApplyPayment(Money.Somoni((decimal)amount)));
    }

    [Fact]
    public void A_payment_in_another_currency_is_refused()
    {
        Assert.Throws<LandeVioDomainException>(() => Payable(150m).ApplyPayment(new Money(10m, "USD")));
    }
}

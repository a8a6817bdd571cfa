using LandeVio.Application.Customers;
using LandeVio.Application.Finance;
using LandeVio.Application.Sessions;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Sales;

namespace LandeVio.Tests.Finance;

public sealed class FinanceTests
{
    [Fact]
    public void FinanceService_summarizes_revenue_cost_income_and_expense_inside_the_period()
    {
        var milk = T.Product();
        var lots = new[] { T.Lot(milk, 10, cost: 2m), T.Lot(milk, 30, cost: 3m) };
        SaleTransaction Sale(DateTimeOffset at, decimal quantity) => new(Guid.NewGuid(), T.Store, Guid.NewGuid(), Guid.NewGuid(), at,
            [new SaleLine(Guid.NewGuid(), milk.Id, milk.NameRu, UnitKind.Piece, quantity, quantity, Money.Somoni(5m), SaleLineKind.Sale),
             new SaleLine(Guid.NewGuid(), milk.Id, milk.NameRu, UnitKind.Piece, 1, 1, Money.Somoni(0m), SaleLineKind.OwnerWithdrawal)],
            Money.Somoni(quantity * 5), null, Money.Somoni(quantity * 5), Money.Somoni(quantity * 5));
        FinanceEntry Entry(FinanceEntryKind kind, decimal amount, DateTimeOffset at) => new(Guid.NewGuid(), T.Store, kind, "Прочее", Money.Somoni(amount), null, at, null);
        var from = T.Now.AddDays(-1);

        var costs = FinanceService.UnitCostByProduct(lots);
        var summary = FinanceService.Summarize(
            [Sale(T.Now, 4), Sale(from.AddTicks(-1), 100)],
            [Entry(FinanceEntryKind.Income, 50, T.Now), Entry(FinanceEntryKind.Expense, 20, from), Entry(FinanceEntryKind.Expense, 999, T.Now.AddDays(2))],
            costs, from, T.Now);

        Assert.Equal(2.75m, costs[milk.Id]);
        Assert.Equal(new FinanceSummary(Money.Somoni(20m), Money.Somoni(11m), Money.Somoni(50m), Money.Somoni(20m)), summary);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(60.01)]
    public void DebtLedger_refuses_empty_payments_and_overpayment(decimal payment)
    {
        Assert.Throws<LandeVioDomainException>(() => DebtLedger.ApplyPayment(100m, 40m, payment, T.Now));
    }

    [Theory]
    [InlineData("Debt: Али Каримов", "Али Каримов", 0, 0)]
    [InlineData("debt", "Без имени", 0, 0)]
    [InlineData("Debt:  ", "Без имени", 0, 0)]
    [InlineData("Cash", null, 0, 80)]
    [InlineData("Card", null, 30, 30)]
    public void DebtLedger_reads_the_debtor_from_the_payment_method(string method, string? debtor, decimal paid, decimal coerced)
    {
        Assert.Equal(debtor, DebtLedger.ParseDebtorFromPaymentMethod(method));
        Assert.Equal(coerced, DebtLedger.CoercePaidAmount(paid, 80m, method));
    }

    [Theory]
    [InlineData(null, 5000)]
    [InlineData(1000, 200)]
    public void DebtLimitPolicy_allows_debt_up_to_the_limit(int? limit, decimal added)
    {
        Assert.Null(Record.Exception(() => DebtLimitPolicy.EnsureWithinLimit("Али", limit, 800m, added)));
    }

    [Fact]
    public void DebtLimitPolicy_refuses_debt_past_the_limit_and_keys_debtors_by_name()
    {
        var error = Assert.Throws<LandeVioDomainException>(() => DebtLimitPolicy.EnsureWithinLimit("Али", 1000m, 800m, 200.01m));

        Assert.Equal("Лимит долга клиента Али: 1000. Текущий долг 800.", error.Message);
        Assert.Equal("али каримов", DebtLimitPolicy.NormalizeDebtorKey("  Али   Каримов "));
    }

    [Fact]
    public void CustomerService_creates_trimmed_customers_and_searches_name_or_phone()
    {
        var anna = CustomerService.CreateNew(T.Store, "  Анна ", " ", null, T.Now);
        var ali = CustomerService.CreateNew(T.Store, "Али", "+992 900", "VIP", T.Now);

        Assert.Equal(("Анна", (string?)null, 0), (anna.Name, anna.Phone, anna.LoyaltyPoints));
        Assert.Equal([anna], CustomerService.Search([anna, ali], " анН "));
        Assert.Equal([ali], CustomerService.Search([anna, ali], "900"));
        Assert.Equal(2, CustomerService.Search([anna, ali], " ").Count);
        Assert.Throws<LandeVioDomainException>(() => CustomerService.CreateNew(T.Store, null!, null, null, T.Now));
    }

    [Fact]
    public void CashShiftPolicy_expects_drawer_cash_from_cash_sales_and_refunds_only()
    {
        var (sales, refunds) = CashShiftPolicy.ClassifySales([("Cash", 200m), ("", 50.5m), ("Card", 100m), ("Refund", -20m), ("Card", -7m), ("Наличные", 0m)]);
        var expected = CashShiftPolicy.ExpectedCash(100m, sales, refunds, 30m);

        Assert.Equal((250.5m, 20m, 300.5m), (sales, refunds, expected));
        Assert.Equal(-2.5m, CashShiftPolicy.Variance(298m, expected));
    }
}

namespace LandeVio.Domain.Sales;

/// <summary>Sales of one day: receipts, takings before and after discounts.</summary>
public sealed record DailySalesReport(DateOnly Day, int ReceiptCount, Money GrossSales, Money Discounts, Money NetSales);

/// <summary>Sales of one month with the profit estimated from a margin rate.</summary>
public sealed record MonthlySalesReport(int Year, int Month, int ReceiptCount, Money NetSales, Money EstimatedProfit);

/// <summary>Sales reports over completed sales; days and months are taken by UTC completion time.</summary>
public sealed class ReportService
{
    public DailySalesReport DailySales(DateOnly day, IEnumerable<SaleTransaction> sales)
    {
        var daySales = sales.Where(x => DateOnly.FromDateTime(x.CompletedAtUtc.UtcDateTime) == day).ToList();
        return new DailySalesReport(
            day,
            daySales.Count,
            Sum(daySales.Select(x => x.Subtotal)),
            Sum(daySales.Select(x => new Money(x.Discount?.Amount ?? 0m, x.Total.Currency))),
            Sum(daySales.Select(x => x.Total)));
    }

    /// <summary>EstimatedProfit is NetSales times marginRate, e.g. 1000 at 0.25 gives 250.</summary>
    public MonthlySalesReport MonthlySales(int year, int month, IEnumerable<SaleTransaction> sales, decimal marginRate)
    {
        var monthSales = sales.Where(x => x.CompletedAtUtc.UtcDateTime.Year == year && x.CompletedAtUtc.UtcDateTime.Month == month).ToList();
        var net = Sum(monthSales.Select(x => x.Total));
        return new MonthlySalesReport(year, month, monthSales.Count, net, new Money(decimal.Round(net.Amount * marginRate, 2), net.Currency));
    }

    private static Money Sum(IEnumerable<Money> amounts) => amounts.Aggregate(Money.Somoni(0m), (sum, x) => sum + x);
}

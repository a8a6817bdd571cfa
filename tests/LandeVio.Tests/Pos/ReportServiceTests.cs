using LandeVio.Domain.Sales;

namespace LandeVio.Tests.Pos;

public sealed class ReportServiceTests
{
    private static readonly DateTimeOffset Day = new(2025, 6, 15, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Daily_report_counts_the_days_receipts_before_and_after_discounts()
    {
        var sales = new[]
        {
            PosData.Sale(Day, 4m, discount: 2m),
            PosData.Sale(Day.AddHours(14).AddMinutes(59), 2m),
            PosData.Sale(Day.AddHours(15), 10m),
            PosData.Sale(Day.AddDays(-1), 10m)
        };

        var report = new ReportService().DailySales(DateOnly.FromDateTime(Day.UtcDateTime), sales);

        Assert.Equal((2, 30m, 2m, 28m), (report.ReceiptCount, report.GrossSales.Amount, report.Discounts.Amount, report.NetSales.Amount));
    }

    [Fact]
    public void Monthly_report_sums_the_month_and_estimates_profit_by_the_margin_rate()
    {
        var sales = new[] { PosData.Sale(Day, 100m), PosData.Sale(new DateTimeOffset(2025, 6, 30, 23, 0, 0, TimeSpan.Zero), 40m), PosData.Sale(Day.AddMonths(1), 7m), PosData.Sale(Day.AddYears(-1), 7m) };

        var report = new ReportService().MonthlySales(2025, 6, sales, 0.25m);

        Assert.Equal((2, 700m, 175m), (report.ReceiptCount, report.NetSales.Amount, report.EstimatedProfit.Amount));
    }

    [Fact]
    public void A_day_without_sales_reports_zero_somoni()
    {
        var report = new ReportService().DailySales(new DateOnly(2025, 1, 1), []);

        Assert.Equal((0, 0m, "TJS"), (report.ReceiptCount, report.NetSales.Amount, report.NetSales.Currency));
    }
}

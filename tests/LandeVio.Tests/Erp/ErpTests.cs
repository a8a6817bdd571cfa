using LandeVio.Application.Erp;
using LandeVio.Application.Recommendations;
using LandeVio.Domain;

namespace LandeVio.Tests.Erp;

public sealed class ErpTests
{
    private static ReorderSuggestion Need(Guid productId, double quantity, double urgency)
        => new(productId, "Молоко", null, "", 2, 1, 0, quantity, (int)quantity, 0, 0, [], [], urgency, ReorderPriority.High);

    [Fact]
    public void ReplenishmentPlanner_gives_scarce_warehouse_stock_to_the_most_urgent_store_first()
    {
        Guid milk = Guid.NewGuid(), salt = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid();
        var stock = new Dictionary<Guid, decimal> { [milk] = 10m, [salt] = 0m };

        var plan = ReplenishmentPlanner.Plan(Guid.Empty,
            [new StoreReplenishmentInput(a, "Центр", [Need(milk, 8, 50), Need(salt, 5, 99)]), new StoreReplenishmentInput(b, "Рынок", [Need(milk, 6, 80)])],
            stock);

        Assert.Equal([("Рынок", 6m), ("Центр", 4m)], plan.Stores.Select(s => (s.Name, Assert.Single(s.Lines).SuggestQtyBase)));
        Assert.Equal((2, 2, 10m), (plan.Summary.StoreCount, plan.Summary.LineCount, plan.Summary.TotalUnits));
        Assert.Equal(10m, stock[milk]);
        Assert.Empty(ReplenishmentPlanner.Plan(Guid.Empty, null!, null!).Stores);
    }

    [Fact]
    public void ErpAnalyticsBuilder_rolls_up_each_store_on_Dushanbe_business_days()
    {
        Guid s1 = Guid.NewGuid(), s2 = Guid.NewGuid(), c1 = Guid.NewGuid(), c2 = Guid.NewGuid(), p = Guid.NewGuid();
        var at = (string utc) => DateTimeOffset.Parse(utc);

        var summary = ErpAnalyticsBuilder.Build(3, T.Now, T.Now.AddDays(-3),
            [new(s1, "Центр", "store"), new(s2, "Склад", "warehouse")],
            [new(s1, c1, at("2025-06-15T04:00Z"), 100m), new(s1, c1, at("2025-06-13T20:30Z"), 60m), new(s1, c2, at("2025-06-15T05:00Z"), 40m)],
            [new(s1, p, "Молоко", 3m, 45m)],
            [new(s1, at("2025-06-15T04:00Z"), 10), new(s1, at("2025-06-15T05:00Z"), 10)],
            new Dictionary<Guid, string> { [c1] = "Алия" });

        var centre = summary.Stores[0];
        Assert.Equal((200m, 3, 66.67m, (int?)20, (decimal?)15.0m), (centre.Revenue, centre.Receipts, centre.AvgReceipt, centre.Visitors, centre.ConversionPct));
        Assert.Equal((1, 1, 1, 10), (centre.ReceiptsByHour[1], centre.ReceiptsByHour[9], centre.ReceiptsByHour[10], centre.VisitorsByHour[9]));
        Assert.Equal([0m, 60m, 140m], centre.RevenueByDay.Select(d => d.Revenue));
        Assert.Equal([("Алия", 160m, (decimal?)0.1m), ("Кассир", 40m, 0.05m)], centre.Staff.Select(s => (s.Name, s.Revenue, s.ReceiptsPerVisitor)));
        Assert.Equal("Молоко", Assert.Single(centre.TopProducts).Name);
        var empty = summary.Stores[1];
        Assert.Equal((0m, (int?)null, (decimal?)null, 3), (empty.Revenue, empty.Visitors, empty.ConversionPct, empty.RevenueByDay.Count));
        Assert.Equal((200m, 3, 20, (decimal?)15.0m), (summary.Totals.Revenue, summary.Totals.Receipts, summary.Totals.Visitors, summary.Totals.ConversionPct));
        Assert.Equal(4, summary.Collection.DayN);
    }

    [Fact]
    public void ErpAnalyticsBuilder_chain_conversion_counts_only_stores_with_traffic_data()
    {
        Guid counted = Guid.NewGuid(), noCamera = Guid.NewGuid();
        var at = DateTimeOffset.Parse("2025-06-15T04:00Z");

        var summary = ErpAnalyticsBuilder.Build(3, T.Now, T.Now.AddDays(-3),
            [new(counted, "Центр", "store"), new(noCamera, "Рынок", "store")],
            [new(counted, Guid.NewGuid(), at, 10m), new(noCamera, Guid.NewGuid(), at, 10m), new(noCamera, Guid.NewGuid(), at, 10m)],
            [],
            [new(counted, at, 10)],
            new Dictionary<Guid, string>());

        Assert.Equal((3, 10, (decimal?)10.0m), (summary.Totals.Receipts, summary.Totals.Visitors, summary.Totals.ConversionPct));
    }

    [Theory]
    [InlineData(null, 7, "2025-06-08T19:00Z")]
    [InlineData(0, 1, "2025-06-14T19:00Z")]
    [InlineData(500, 90, "2025-03-17T19:00Z")]
    public void ErpAnalytics_window_is_clamped_and_starts_at_Dushanbe_midnight(int? requested, int days, string start)
    {
        Assert.Equal(days, ErpAnalyticsBuilder.ClampDays(requested));
        Assert.Equal(DateTimeOffset.Parse(start), ErpAnalyticsBuilder.WindowStartUtc(T.Now, days));
    }

    [Fact]
    public void ChainSummaryBuilder_totals_the_chain_and_names_its_best_and_worst_store()
    {
        ChainStoreSummaryDto Store(string name, decimal period) => new(Guid.NewGuid(), name, "store", 10m, period, 3, 1, 2, 4);

        var chain = ChainSummaryBuilder.Build([Store("Б", 500m), Store("А", 900m), Store("В", 100m)], 30);

        Assert.Equal((3, 30m, 1500m, 9, 3, 6, 12), (chain.StoreCount, chain.TotalRevenueToday, chain.TotalRevenuePeriod, chain.TotalReceipts, chain.ChainLowStockCount, chain.ChainExpiringSoonCount, chain.TotalStaff));
        Assert.Equal(("А", 900m, "В", 100m), (chain.BestStoreName, chain.BestStoreRevenue, chain.WorstStoreName, chain.WorstStoreRevenue));
        Assert.Null(ChainSummaryBuilder.Build(null!, 7).BestStoreId);
    }

    [Fact]
    public void CrossStoreStockSearch_escapes_like_patterns_and_lists_stock_first()
    {
        StockSearchItemDto Hit(string store, decimal quantity) => new(Guid.NewGuid(), "Молоко", Guid.NewGuid(), store, "store", quantity, null);

        Assert.Equal(@"%50\%\_a\\b%", CrossStoreStockSearch.BuildLikePattern(@" 50%_a\b "));
        Assert.Equal(["Б", "А"], CrossStoreStockSearch.Shape([Hit("В", 0), Hit("А", 2), Hit("Б", 5)], 2).Select(h => h.StoreName));
        Assert.Equal((20, 200), (CrossStoreStockSearch.NormalizeLimit(0), CrossStoreStockSearch.NormalizeLimit(1000)));
    }

    [Theory]
    [InlineData(UserRole.Manager, true)]
    [InlineData(UserRole.Owner, false)]
    public void StaffRosterVisibility_hides_salaries_from_other_roles(UserRole role, bool sees)
    {
        var employee = new EmployeeProfileDto(Guid.NewGuid(), T.Store, "Центр", "ali", "Али", UserRole.Cashier, true, null, null, 1200m, "TJS", null, null, null);
        IReadOnlyList<StaffRosterStoreDto> roster = [new(T.Store, "Центр", "store", 1200m, [employee]), new(Guid.NewGuid(), "Склад", "warehouse", null, [])];

        var shown = StaffRosterVisibility.Apply(roster, role);

        Assert.Equal(sees ? 1200m : null, shown[0].Staff[0].Salary);
        Assert.Equal(sees ? 1200m : null, StaffRosterVisibility.TotalMonthlyPayroll(roster, role));
    }

    [Theory]
    [InlineData(TransferTaskStatuses.PendingApproval, false, true)]
    [InlineData(TransferTaskStatuses.InTransit, false, false)]
    [InlineData(TransferTaskStatuses.InTransit, true, true)]
    [InlineData(TransferTaskStatuses.Delivered, true, false)]
    public void Transfer_tasks_may_be_cancelled_only_while_in_flight(string status, bool management, bool allowed)
    {
        Assert.Equal(allowed, TransferTaskStatuses.CanCancel(status, management));
    }

    [Fact]
    public void Transfer_task_rules_route_warehouse_requests_through_approval()
    {
        Assert.Equal((TransferTaskStatuses.PendingApproval, "warehouse"), (TransferTaskRules.InitialStatus(UserRole.Warehouse), TransferTaskRules.OriginFor(UserRole.Warehouse)));
        Assert.Equal((TransferTaskStatuses.Approved, "management"), (TransferTaskRules.InitialStatus(UserRole.Driver), TransferTaskRules.OriginFor(UserRole.Driver)));
        Assert.Equal(500, TransferTaskRules.NormalizeNote("  " + new string('x', 600)).Length);
        Assert.True(TransferTaskRules.LooksLikeJpeg([0xFF, 0xD8, 0xFF]));
    }

    [Fact]
    public void ManagerFeatures_store_known_toggles_in_catalog_order_and_restrict_management_only()
    {
        var stored = ManagerFeatures.Serialize([ManagerFeatures.Chat, "old", ManagerFeatures.Dashboard, ManagerFeatures.Chat]);

        Assert.Equal("[\"dashboard\",\"chat\"]", stored);
        Assert.True(ManagerFeatures.IsDisabledFor(UserRole.Management, stored, ManagerFeatures.Chat));
        Assert.False(ManagerFeatures.IsDisabledFor(UserRole.Owner, stored, ManagerFeatures.Chat));
        Assert.Empty(ManagerFeatures.Parse("{not json"));
    }
}

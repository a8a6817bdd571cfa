using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Tests.Recommendations;

public sealed class ForecastAndReorderTests
{
    private static DailySalesPoint[] Daily(int days, Func<int, double> units)
        => Enumerable.Range(0, days).Select(i => new DailySalesPoint(T.Today.AddDays(i - days + 1), units(i))).ToArray();

    private static DemandForecastResult Forecast(double velocity, int? daysSinceLastSale = 0)
        => new(velocity, [1, 1, 1, 1, 1, 1, 1], TrendDirection.Flat, ForecastConfidence.High, 60, 0, null!, daysSinceLastSale);

    [Fact]
    public void DemandForecast_smooths_a_steady_history_with_full_confidence()
    {
        var result = DemandForecast.Compute(Daily(28, _ => 2), T.Today);

        Assert.Equal(2, result.DailyVelocityBase, 6);
        Assert.Equal((ForecastConfidence.High, TrendDirection.Flat, 28, 0), (result.Confidence, result.Trend, result.ObservedDays, result.DaysSinceLastSale));
        Assert.All(result.WeekdayFactors, f => Assert.Equal(1, f, 6));
    }

    [Fact]
    public void DemandForecast_on_a_short_history_averages_and_sees_a_rising_trend()
    {
        var sales = Daily(10, i => i < 5 ? 1 : 3).Append(new DailySalesPoint(T.Today.AddDays(1), 100)).ToArray();

        var result = DemandForecast.Compute(sales, T.Today);

        Assert.Equal((2d, ForecastConfidence.Low, TrendDirection.Up), (result.DailyVelocityBase, result.Confidence, result.Trend));
    }

    [Fact]
    public void DemandForecast_nets_reversals_and_reports_no_demand()
    {
        var day = T.Today.AddDays(-3);

        var result = DemandForecast.Compute([new(day, 2), new(day, -2)], T.Today);

        Assert.Equal((0d, ForecastConfidence.None, 3), (result.DailyVelocityBase, result.Confidence, result.DaysSinceLastSale));
        Assert.Equal(ForecastConfidence.None, DemandForecast.Compute([], T.Today).Confidence);
    }

    [Fact]
    public void ReorderPlanner_orders_lead_and_cover_demand_in_whole_packs_and_flags_a_stockout()
    {
        var input = new ReorderInput(Guid.NewGuid(), "Молоко", null, "Ориён", Forecast(2), 4, [], LeadTimeDays: 7, PackSizeBase: 6, UnitPrice: 3);

        var plan = ReorderPlanner.Plan(input, ReorderPolicy.Default, T.Today);

        Assert.Equal((72d, 12, 216d, 21d, 2d), (plan.SuggestedQtyBase, plan.SuggestedQtyPacks, plan.EstimatedCost, plan.ReorderPointBase, plan.DaysOfStockLeft));
        Assert.Equal([ReorderFlag.StockoutImminent], plan.Flags);
        Assert.Equal((90d, ReorderPriority.Critical), (plan.UrgencyScore, plan.Priority));
        Assert.Equal(["Заканчивается через 2 дн (срок поставки 7 дн)", "Рекомендуем заказать 72 на 30 дн"], plan.ReasonText);
    }

    [Fact]
    public void ReorderPlanner_caps_the_order_by_shelf_life_and_flags_lots_near_expiry()
    {
        var lots = new[] { new ReorderLotView(T.Today.AddDays(10), 5) };
        var input = new ReorderInput(Guid.NewGuid(), "Йогурт", null, "", Forecast(2), 20, lots);

        var plan = ReorderPlanner.Plan(input, ReorderPolicy.Default with { DefaultShelfLifeDays = 30 }, T.Today);

        Assert.Equal(40d, plan.SuggestedQtyBase);
        Assert.Equal([ReorderFlag.NearExpiry, ReorderFlag.ExpiryCapped], plan.Flags);
    }

    [Fact]
    public void ReorderPlanner_calls_long_unsold_stock_dead_and_orders_nothing()
    {
        var input = new ReorderInput(Guid.NewGuid(), "Старьё", null, "", Forecast(0, 70), 50, []);

        var plan = ReorderPlanner.Plan(input, ReorderPolicy.Default, T.Today);

        Assert.Equal((0d, 10d, ReorderPriority.Low), (plan.SuggestedQtyBase, plan.UrgencyScore, plan.Priority));
        Assert.Equal([ReorderFlag.Dead], plan.Flags);
        Assert.StartsWith("Неликвид: не продавался 70 дн", Assert.Single(plan.ReasonText));
    }

    [Fact]
    public void ReorderEngine_plans_every_product_with_stock_or_sales_from_its_cheapest_active_offer()
    {
        var milk = T.Product("Молоко");
        var salt = T.Product("Соль");
        var bread = T.Product("Хлеб");
        var cheap = new Supplier(Guid.NewGuid(), T.Store, "Дешёвый");
        var dear = new Supplier(Guid.NewGuid(), T.Store, "Дорогой");
        SupplierCatalogItem Offer(Supplier s, decimal price, bool active = true, string currency = "TJS")
            => new(Guid.NewGuid(), T.Store, s.Id, milk.Id, milk.NameRu, new Money(price, currency), active);

        var result = ReorderEngine.Build(
            [milk, salt, bread],
            [cheap, dear],
            [Offer(dear, 6), Offer(cheap, 5), Offer(dear, 4, active: false), Offer(dear, 1, currency: "USD")],
            [T.Lot(milk, 10), T.Lot(salt, 30), T.Lot(bread, 0)],
            new Dictionary<Guid, IReadOnlyList<DailySalesPoint>> { [milk.Id] = Daily(28, _ => 2) },
            ReorderPolicy.Default,
            T.Today);

        Assert.Equal(["Молоко", "Соль"], result.Select(s => s.Name));
        Assert.Equal(("Дешёвый", 5d), (result[0].SupplierName, result[0].UnitPrice));
        Assert.Equal(64d, result[0].SuggestedQtyBase);
        Assert.Equal((null, 0d), (result[1].SupplierId, result[1].SuggestedQtyBase));
    }

    [Fact]
    public void RecommendationSummary_totals_orders_and_ranks_actions_by_money()
    {
        ReorderSuggestion Suggestion(string name, int packs, double cost, ReorderPriority priority)
            => new(Guid.NewGuid(), name, null, "", 0, 0, 0, packs, packs, 1, cost, [], [], 50, priority);

        var summary = RecommendationSummary.Build(
            [Suggestion("Молоко", 2, 100, ReorderPriority.Critical), Suggestion("Соль", 1, 20, ReorderPriority.Low), Suggestion("Хлеб", 0, 0, ReorderPriority.High)],
            [new InsightRecommendation("Долги", "…", 500, InsightSeverity.Warning, InsightCategory.Debt)]);

        Assert.Equal((2, 120d, 500d), (summary.TotalItemsToReorder, summary.TotalOrderCost, summary.TotalOpportunityTjs));
        Assert.Equal([("Долги", 500d, ReorderPriority.High), ("Срочно пополните 1 товаров", 100d, ReorderPriority.Critical)],
            summary.TopActions.Select(a => (a.Title, a.ImpactTjs, a.Priority)));
        Assert.StartsWith("Заканчиваются: Молоко. Закупка примерно на 100 TJS", summary.TopActions[1].Detail);
    }

    [Fact]
    public void BusinessInsights_ranks_rule_findings_by_impact_and_skips_long_horizon_rules_on_a_short_window()
    {
        var inputs = new InsightsInputs(T.Today, 20, 1000, 800, [],
            [new NearExpiryItem(Guid.NewGuid(), "Йогурт", "B1", T.Today.AddDays(20), 100, 12)],
            [new DeadStockItem(Guid.NewGuid(), "Старьё", 10, 5000, 90)],
            [], [], [], 0,
            [new OverdueDebt(Guid.NewGuid(), "Али", 300, 10)],
            CategoryRevenues: [new("Напитки", 600), new("Хлеб", 400)]);

        var insights = BusinessInsights.Generate(inputs);

        Assert.Equal(
            [(InsightCategory.Expiry, 1200d, InsightSeverity.Critical), (InsightCategory.Debt, 300d, InsightSeverity.Warning), (InsightCategory.Concentration, 0d, InsightSeverity.Info)],
            insights.Select(i => (i.Category, i.EstimatedImpactTjs, i.Severity)));
        Assert.Contains(BusinessInsights.Generate(inputs with { WindowDays = 30 }), i => i.Category == InsightCategory.DeadStock);
        Assert.Empty(BusinessInsights.Generate(null!));
    }

    [Theory]
    [InlineData("margin", InsightCategory.Pricing, 1216.67)]
    [InlineData("supplier", InsightCategory.Supplier, 1000)]
    [InlineData("weekday", InsightCategory.Sales, 233.6)]
    [InlineData("cashier", InsightCategory.Staff, 12166.67)]
    [InlineData("lost", InsightCategory.LostSales, 600)]
    [InlineData("slow", InsightCategory.SlowMover, 1800)]
    public void BusinessInsights_rules_estimate_what_each_finding_is_worth(string rule, InsightCategory category, double impact)
    {
        var none = new InsightsInputs(T.Today, 30, 0, 0, [], [], [], [], [], [], 0, []);
        var inputs = rule switch
        {
            "margin" => none with { Products = [new(Guid.NewGuid(), "Соль", 1000, 900, 100, 0, 0, 0)] },
            "supplier" => none with { SupplierDeltas = [new(Guid.NewGuid(), "Сахар", 12, 10, "Б", 500)] },
            "weekday" => none with { Weekdays = [new(1, 100, 5), new(2, 100, 5), new(3, 100, 5), new(4, 100, 5), new(5, 20, 5)] },
            "cashier" => none with { Cashiers = [new(Guid.NewGuid(), "Али", 100, 50), new(Guid.NewGuid(), "Вали", 100, 30), new(Guid.NewGuid(), "Новый", 9, 1)] },
            "lost" => none with { Stockouts = [new(Guid.NewGuid(), "Хлеб", 3, 10, 20)] },
            _ => none with { Products = [new(Guid.NewGuid(), "Гвозди", 0, 0, 60, 300, 3000, 5)] },
        };

        var insight = Assert.Single(BusinessInsights.Generate(inputs));

        Assert.Equal((category, impact), (insight.Category, insight.EstimatedImpactTjs));
    }

    [Fact]
    public void BusinessInsights_values_a_traffic_decline_at_the_windows_conversion_and_receipt()
    {
        int[] perDay = [100, 100, 100, 60, 61, 61];
        var visitors = perDay.Select((count, i) => new VisitorHourPoint(new DateTimeOffset(T.Today.AddDays(i - 5).ToDateTime(new TimeOnly(7, 0)), TimeSpan.Zero), count)).ToList();
        var inputs = new InsightsInputs(T.Today, 6, 5000, 0, [], [], [], [], [], [new WeekdayRevenue(1, 5000, 100)], 0, [], VisitorHours: visitors);

        var traffic = Assert.Single(BusinessInsights.Generate(inputs), i => i.Title == "Поток посетителей снижается");

        Assert.Equal((1224.07, InsightSeverity.Warning), (traffic.EstimatedImpactTjs, traffic.Severity));
    }

    [Theory]
    [InlineData(null, 0, true, 1)]
    [InlineData(6.9, 6, true, 7)]
    [InlineData(12.0, 12, false, 7)]
    [InlineData(-1.0, 0, true, 1)]
    public void DataCollectionPolicy_counts_whole_days_since_the_first_sale(double? daysAgo, int observed, bool collecting, int dayN)
    {
        var days = DataCollectionPolicy.ObservedDays(daysAgo is null ? null : T.Now.AddDays(-daysAgo.Value), T.Now);

        Assert.Equal((observed, collecting, dayN), (days, DataCollectionPolicy.IsCollecting(days), DataCollectionPolicy.DayN(days)));
    }
}

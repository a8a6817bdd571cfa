/*
 * Builds recommendation inputs from data already loaded in memory, and renders the main summary
 * card. BuildInsightsInputs takes sales from a 30-day window, groups sale lines, inventory lots
 * and active supplier prices by product, and derives dead stock, near-expiry lots, cashier
 * baskets, weekday revenue, supplier price spreads, overdue debts and hourly receipt counts. It
 * returns all of them in one InsightsInputs. RenderMainSummary takes an already computed summary
 * and rebuilds the recoMainCard contents. The two methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    // Локальная сборка входов по уже загруженным данным (без новых
    // отчётов).
    private static InsightsInputs BuildInsightsInputs(
        DateOnly asOf,
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyList<SaleTransaction> sales,
        IReadOnlyList<UserAccount> users,
        IReadOnlyList<CustomerDebtAccount> debts,
        IReadOnlyList<VisitorHourPoint> visitorHours)
    {
        // windowDays sets where the sales window starts, the annualisation factor for supplier
        // deltas and the debt age threshold.
        const int windowDays = 30;
        string ProductNameFor(Guid productId) => products.FirstOrDefault(p => p.Id == productId)?.NameRu ?? "Товар";
        // Subtracting windowDays - 1 counts asOf as the 30th day: asOf 31 March gives from 2
        // March. The filter below compares local calendar dates and sets only a lower bound.
        var from = asOf.AddDays(-(windowDays - 1));
        var windowSales = sales.Where(t => DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime) >= from).ToList();

        // --- Агрегат продаж по товарам за окно ---
        var salesByProduct = windowSales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Sale)
                .Select(l => (t.CompletedAtUtc, l)))
            .GroupBy(x => x.l.ProductId)
            .ToDictionary(g => g.Key, g => (
                UnitsSoldBase: g.Sum(x => (double)x.l.QuantityBase),
                Revenue: g.Sum(x => (double)(x.l.Quantity * x.l.UnitPrice.Amount)),
                LastSoldAt: g.Max(x => x.CompletedAtUtc)));

        var lotByProduct = lots
            .GroupBy(l => l.ProductId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // The average cost is weighted by quantity. For example, lots of 10 at 5 and
                    // 30 at 9 give 320 / 40 = 8. When the total quantity is not positive, it falls
                    // back to the plain mean of unit costs.
                    var totalQty = g.Sum(l => (double)l.QuantityBase);
                    var totalCost = g.Sum(l => (double)(l.QuantityBase * l.UnitCost.Amount));
                    var avg = totalQty > 0 ? totalCost / totalQty : g.Average(l => (double)l.UnitCost.Amount);
                    return (StockBase: totalQty, StockValue: totalCost, AvgCost: avg);
                });

        // Keeps the lowest purchase price among active supplier offers for each product.
        var ourPriceByProduct = supplierItems
            .Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => (double)g.Min(i => i.PurchasePrice.Amount));

        // --- Агрегаты по товарам ---
        var aggregates = new List<ProductAggregate>();
        var deadStock = new List<DeadStockItem>();
        foreach (var p in products)
        {
            // Products with no window sales or no lots get zeroed tuples, so every product still
            // yields an aggregate.
            var sold = salesByProduct.TryGetValue(p.Id, out var s) ? s : (UnitsSoldBase: 0d, Revenue: 0d, LastSoldAt: default(DateTimeOffset));
            var lot = lotByProduct.TryGetValue(p.Id, out var l) ? l : (StockBase: 0d, StockValue: 0d, AvgCost: 0d);
            // The cost basis prefers the cheapest active supplier price, then the lot average,
            // then 0. COGS is units sold times this basis: 12 units at 8 give 96.
            var avgCost = ourPriceByProduct.TryGetValue(p.Id, out var price) ? price
                : lotByProduct.TryGetValue(p.Id, out var lotStats) ? lotStats.AvgCost : 0d;
            var cogsSold = sold.UnitsSoldBase * avgCost;
            int daysSince;
            if (!salesByProduct.ContainsKey(p.Id))
            {
                // The result is always 999, which marks a product with no sale in the window.
                daysSince = Math.Max(windowDays, 999);
            }
            else
            {
                var lastDay = DateOnly.FromDateTime(sold.LastSoldAt.LocalDateTime);
                // Clamped at 0, so a sale dated after asOf cannot give a negative day count.
                daysSince = Math.Max(0, asOf.DayNumber - lastDay.DayNumber);
            }

            aggregates.Add(new ProductAggregate(p.Id, p.NameRu, sold.Revenue, cogsSold, sold.UnitsSoldBase,
                lot.StockBase, lot.StockValue, daysSince));

            // Есть остаток, за окно нет ни одной продажи.
            if (lot.StockBase > 0 && sold.UnitsSoldBase <= 0 && lot.StockValue > 0)
            {
                deadStock.Add(new DeadStockItem(p.Id, p.NameRu, lot.StockBase, lot.StockValue, daysSince));
            }
        }

        // --- Сроки годности: партии с остатком, скорое — первыми ---
        var nearExpiryCutoff = asOf.AddDays(60);
        // Takes at most the 200 earliest-expiring lots that still have stock and expire on or
        // before the cutoff, already expired ones included.
        var nearExpiry = lots
            .Where(l => l.ExpirationDate <= nearExpiryCutoff && l.QuantityBase > 0)
            .OrderBy(l => l.ExpirationDate!.Value)
            .Take(200)
            .Select(l => new NearExpiryItem(
                l.ProductId,
                products.FirstOrDefault(p => p.Id == l.ProductId)?.NameRu ?? l.ProductId.ToString("D"),
                l.BatchNumber ?? "—",
                l.ExpirationDate!.Value,
                (double)l.QuantityBase,
                (double)l.UnitCost.Amount))
            .ToList();

        // --- Средний чек кассира (продажи за окно) ---
        var cashierBaskets = windowSales
            .GroupBy(t => t.CashierId)
            .Select(g => new CashierBasket(
                g.Key,
                users.FirstOrDefault(u => u.Id == g.Key)?.DisplayName ?? "Кассир",
                g.Count(),
                g.Average(t => (double)t.Total.Amount)))
            .ToList();

        // Groups by the local DayOfWeek number, where 0 is Sunday. Revenue here comes from
        // SaleTotalAmount, while cashier baskets average t.Total.Amount.
        var weekday = windowSales
            .GroupBy(t => (int)t.CompletedAtUtc.LocalDateTime.DayOfWeek)
            .Select(g => new WeekdayRevenue(g.Key, g.Sum(t => (double)SaleTotalAmount(t)), g.Count()))
            .ToList();

        // --- Переплата по менее выгодному поставщику ---
        var soldUnitsByProduct = aggregates.ToDictionary(p => p.ProductId, p => p.UnitsSoldBase);
        var supplierDeltas = new List<SupplierPriceDelta>();
        // Only products with at least two active supplier offers produce a price delta. A single
        // offer has nothing to compare against.
        foreach (var g in supplierItems.Where(i => i.IsActive).GroupBy(i => i.ProductId))
        {
            var entries = g.ToList();
            if (entries.Count < 2)
            {
                continue;
            }

            var avgPrice = entries.Average(e => (double)e.PurchasePrice.Amount);
            // Ties on price keep the first entry in source order. That supplier's name is the one
            // reported.
            var cheapest = entries.OrderBy(e => e.PurchasePrice.Amount).First();
            var supplierName = suppliers.FirstOrDefault(s => s.Id == cheapest.SupplierId)?.Name ?? "Поставщик";
            // Scales window units to a year. For example, 60 units in 30 days gives 60 × 365 / 30
            // = 730.
            var annualUnits = (soldUnitsByProduct.TryGetValue(g.Key, out var u) ? u : 0d) * 365d / windowDays;
            supplierDeltas.Add(new SupplierPriceDelta(g.Key, ProductNameFor(g.Key), avgPrice,
                (double)cheapest.PurchasePrice.Amount, supplierName, annualUnits));
        }

        // --- Просроченные долги клиентов от 30 дней ---
        var totalDebt = 0d;
        var overdue30 = new List<OverdueDebt>();
        // Only debts with a positive remainder count. totalDebt sums all of them, but overdue30
        // keeps only those at least windowDays old.
        foreach (var d in debts.Where(d => d.RemainingAmount.Amount > 0))
        {
            var amount = (double)d.RemainingAmount.Amount;
            totalDebt += amount;
            // Age is counted from the creation date, not a due date. A debt created 1 March with
            // asOf 31 March is 30 days old and is included.
            var daysOverdue = asOf.DayNumber - DateOnly.FromDateTime(d.CreatedAtUtc.LocalDateTime).DayNumber;
            if (daysOverdue >= windowDays)
            {
                overdue30.Add(new OverdueDebt(d.Id, d.DebtorName, amount, daysOverdue));
            }
        }

        // --- Потенциал выручки от посетителей: почасовые чеки; null — нет данных о посетителях ---
        IReadOnlyList<ReceiptHourPoint>? receiptHours = null;
        // Receipt hours are built only when visitor data exists. Otherwise both hourly series
        // reach the result as null.
        if (visitorHours.Count > 0)
        {
            receiptHours = windowSales
                .GroupBy(t =>
                {
                    // Truncates to the UTC hour so receipts line up with hourly visitor buckets.
                    // For example, 14:37 UTC falls into 14:00.
                    var u = t.CompletedAtUtc.ToUniversalTime();
                    return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
                })
                .Select(g => new ReceiptHourPoint(g.Key, g.Count()))
                .ToList();
        }

        // Total revenue and COGS are summed from the per-product aggregates. Currency is fixed as
        // TJS, and Stockouts and CategoryRevenues are always null.
        return new InsightsInputs(
            asOf,
            windowDays,
            aggregates.Sum(p => p.Revenue),
            aggregates.Sum(p => p.Cogs),
            aggregates,
            nearExpiry,
            deadStock,
            cashierBaskets,
            supplierDeltas,
            weekday,
            totalDebt,
            overdue30,
            Currency: "TJS",
            Stockouts: null,
            CategoryRevenues: null,
            VisitorHours: visitorHours.Count > 0 ? visitorHours : null,
            ReceiptHours: receiptHours);
    }

    private void RenderMainSummary(RecommendationSummaryResult summary)
    {
        // Nothing happens when the card element is absent.
        if (recoMainCard is null) return;

        // With no top actions, the old content is cleared and the card is collapsed, so no stale
        // summary stays on screen.
        if (summary.TopActions.Count == 0)
        {
            recoMainCard.Child = null;
            recoMainCard.Visibility = Visibility.Collapsed;
            return;
        }

        // The whole card content is rebuilt on every call and replaces the previous child below.
        var stack = new StackPanel { Spacing = 12 };

        var headLeft = new StackPanel { Spacing = 4 };
        headLeft.Children.Add(new TextBlock
        {
            Text = "Главное",
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Foreground = Res("LandeVioTextBrush")
        });
        // The subtitle shows the reorder item count, the order cost and the potential, each
        // formatted with FmtMoney.
        headLeft.Children.Add(new TextBlock
        {
            Text = $"К заказу: {summary.TotalItemsToReorder} позиций · Сумма {FmtMoney(summary.TotalOrderCost)} · Потенциал {FmtMoney(summary.TotalOpportunityTjs)}",
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(headLeft);

        var actions = new StackPanel { Spacing = 8 };
        // Each top action becomes one row, in the order the summary lists them.
        foreach (var action in summary.TopActions)
        {
            actions.Children.Add(BuildSummaryActionRow(action));
        }
        stack.Children.Add(actions);

        // WrapCard applies the card styling around the stack before the card is made visible.
        recoMainCard.Child = WrapCard(stack);
        recoMainCard.Visibility = Visibility.Visible;
    }
}

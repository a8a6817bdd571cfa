/*
 * Builds the purchase list and the report, analytics, card and bar-chart rows from the window's
 * in-memory invoices, suppliers, completed sales, lots, products and supplier items.
 * RefreshPurchaseRows rebuilds the invoice rows newest first and refreshes the summary label.
 * RefreshReportsAndAnalytics clears and refills every report collection in one pass. It takes day
 * and month totals from reportService and computes year totals, profit estimates, top products and
 * expiry data with the local helpers. Every profit figure rests on ReferencePurchasePrice, so it
 * is an estimate against supplier prices, not against lot costs. Each collection is cleared before
 * it is filled, so calling a refresh again replaces its rows instead of appending.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml.Packaging;
using LandeVio.Application.Sales;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Reports;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QRCoder;
using WinRT.Interop;

namespace LandeVio.App.WinUI;
public sealed partial class MainWindow : Window {
    /// <summary>
    /// Each invoice total is the sum of QuantityBase times UnitCost, so lines of 3 at 10 and 2 at 5
    /// give a total of 40 and 5 units.
    /// </summary>
    private void RefreshPurchaseRows() {
        PurchaseRows.Clear();
        foreach (PurchaseInvoice invoice in purchaseInvoices.OrderByDescending(x => x.CreatedAtUtc)) {
            // An invoice whose SupplierId matches no loaded supplier is shown under the generic
            // supplier label.
            string supplierName = suppliers.FirstOrDefault(x => x.Id == invoice.SupplierId)?.Name ?? "Поставщик";
            decimal total = invoice.Lines.Sum(x => x.QuantityBase * x.UnitCost.Amount);
            decimal units = invoice.Lines.Sum(x => x.QuantityBase);
            PurchaseRows.Add(new PurchaseRow(invoice, supplierName, total, units));
        }
        // The label is only written when it is not null, so the rows can still be rebuilt while it
        // is null.
        if (PurchaseSummaryLabel is not null) {
            PurchaseSummaryLabel.Text = PurchaseSummaryText();
        }
    }

    private string PurchaseSummaryText() {
        if (purchaseInvoices.Count == 0) {
            return "Накладных пока нет. Выберите поставщика и создайте первую закупку — товар поступит на склад.";
        }
        // Uses the same per-line formula as the rows, summed over all invoices.
        decimal totalPurchase = purchaseInvoices.Sum(i => i.Lines.Sum(l => l.QuantityBase * l.UnitCost.Amount));
        return $"Накладных: {purchaseInvoices.Count} · общая закупка {totalPurchase:0.00} TJS. Новый приход поступает на склад и появляется в кассе после перемещения на витрину.";
    }
    private void RefreshReportsAndAnalytics() {
        ReportRows.Clear();
        // "Today" is the UTC date here, while the expiry counts below use the local
        // DateTime.Today.
        DailySalesReport day = reportService.DailySales(DateOnly.FromDateTime(DateTimeOffset.UtcNow.Date), completedSales);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        MonthlySalesReport month = reportService.MonthlySales(now.Year, now.Month, completedSales, 0.25m);
        var yearSales = completedSales.Where(x => x.CompletedAtUtc.Year == now.Year).ToList();
        Money yearTotal = yearSales.Aggregate(Money.Zero("TJS"), (sum, sale) => sum.Add(sale.Total));
        decimal estimatedProfit = EstimateProfit(yearSales);
        // The month's profit is computed locally from completedSales filtered by year and month,
        // not read from the month report.
        decimal monthlyProfit = EstimateProfit(completedSales.Where(x => x.CompletedAtUtc.Year == now.Year && x.CompletedAtUtc.Month == now.Month));
        // The month's net sales over its receipt count, 0 with no receipts.
        decimal averageTicket = month.ReceiptCount == 0 ? 0 : month.NetSales.Amount / month.ReceiptCount;
        // The top 10 are materialized once for the analytics and bar rows. The report rows below
        // call TopSellingProducts(5) again and recompute them.
        var topProducts = TopSellingProducts(10).ToList();
        var supplierMetrics = SupplierSalesAnalytics().Take(8).ToList();
        ReportRows.Add($"Сегодня: чеков {day.ReceiptCount}, выручка {day.NetSales.Amount:0.00} {day.NetSales.Currency}, скидки {day.Discounts.Amount:0.00}");
        ReportRows.Add($"Этот месяц: {month.NetSales.Amount:0.00} {month.NetSales.Currency}, оценка прибыли {monthlyProfit:0.00} TJS");
        ReportRows.Add($"Этот год: чеков {yearSales.Count}, выручка {yearTotal.Amount:0.00} {yearTotal.Currency}, оценка прибыли {estimatedProfit:0.00} TJS");
        ReportRows.Add($"Средний чек: {averageTicket:0.00} TJS");
        ReportRows.Add($"Списания по сроку годности: {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))} партий");
        foreach (ProductSalesMetric row in TopSellingProducts(5))
            ReportRows.Add($"Топ продаж: {row.Name} · {row.Quantity:0.###} ед. · {row.Revenue:0.00} TJS");

        AnalyticsRows.Clear();
        AnalyticsRows.Add($"Месяц {now:MM.yyyy}: продажи {month.NetSales.Amount:0.00} TJS, средний чек {averageTicket:0.00} TJS");
        AnalyticsRows.Add($"Год {now:yyyy}: продажи {yearTotal.Amount:0.00} TJS, чеков {yearSales.Count}");
        foreach (ProductSalesMetric row in topProducts)
            AnalyticsRows.Add($"Лучшие товары: {row.Name} · продано {row.Quantity:0.###} · выручка {row.Revenue:0.00} · прибыль {row.Profit:0.00} TJS");
        foreach (SupplierSalesMetric row in supplierMetrics)
            AnalyticsRows.Add($"Поставщик: {row.Name} · продано товаров {row.Quantity:0.###} · выручка {row.Revenue:0.00} · оценка прибыли {row.Profit:0.00} TJS");
        // Products with no qualifying expiry get DateOnly.MaxValue and sort last. Only the first
        // five are shown.
        foreach (Product product in products.OrderBy(x => NextExpiration(x.Id) ?? DateOnly.MaxValue).Take(5)) {
            AnalyticsRows.Add($"Сроки: {product.NameRu} · ближайший срок {NextExpiration(product.Id)?.ToString("dd.MM.yyyy") ?? "нет партии"} · остаток {lots.Where(x => x.ProductId == product.Id).Sum(x => x.QuantityBase):0.###}");
        }

        AnalyticsCards.Clear();
        AnalyticsCards.Add(new AnalyticsCardRow("Сегодня", $"{day.NetSales.Amount:0.00} TJS", $"чеков {day.ReceiptCount}, скидки {day.Discounts.Amount:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Месяц", $"{month.NetSales.Amount:0.00} TJS", $"прибыль {monthlyProfit:0.00}, средний чек {averageTicket:0.00}"));
        AnalyticsCards.Add(new AnalyticsCardRow("Год", $"{yearTotal.Amount:0.00} TJS", $"чеков {yearSales.Count}, прибыль {estimatedProfit:0.00}"));
        // The stock figure sums QuantityBase across all lots, whatever their product or unit.
        AnalyticsCards.Add(new AnalyticsCardRow("Склад", $"{lots.Sum(x => x.QuantityBase):0.###}", $"партий {lots.Count}, просрочено {lots.Count(x => x.IsExpired(DateOnly.FromDateTime(DateTime.Today)))}"));

        SpecialOperationRows.Clear();
        // Only the 100 most recent sales are scanned, so older discounts and returns are not
        // listed.
        foreach (SaleTransaction sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(100)) {
            // A discount row appears only when a discount exists and its amount is positive.
            if (sale.Discount is not null && sale.Discount.Amount > 0) {
                SpecialOperationRows.Add($"{sale.CompletedAtUtc:dd.MM HH:mm} · скидка · {sale.Discount.Amount:0.00} TJS · {sale.Discount.Reason} · кассир {CashierLabel(sale.CashierId)}");
            }

            // Each return or owner-withdrawal line gets its own row, so one sale can add several.
            foreach (SaleLine line in sale.Lines.Where(x => x.Kind is SaleLineKind.Return or SaleLineKind.OwnerWithdrawal)) {
                string operationKind = line.Kind == SaleLineKind.OwnerWithdrawal ? "взято владельцем" : "возврат";
                SpecialOperationRows.Add($"{sale.CompletedAtUtc:dd.MM HH:mm} · {operationKind} · {line.ProductNameRu} · {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · кассир {CashierLabel(sale.CashierId)}");
            }
        }

        // The placeholder keeps the list from showing empty.
        if (SpecialOperationRows.Count == 0) {
            SpecialOperationRows.Add("Пока нет скидок, возвратов или списаний владельцу.");
        }

        MonthlySalesRows.Clear();
        var monthlyMetrics = BuildMonthlySalesMetrics(12).ToList();
        // The largest monthly revenue is the scale passed to Percent. DefaultIfEmpty(0) keeps Max
        // from throwing on an empty list.
        decimal maxMonthlyRevenue = monthlyMetrics.Select(x => x.Revenue).DefaultIfEmpty(0).Max();
        foreach (MonthlySalesMetric item in monthlyMetrics)
            MonthlySalesRows.Add(new MetricBarRow(item.Label, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, maxMonthlyRevenue), $"чеков {item.ReceiptCount}, прибыль {item.Profit:0.00} TJS"));

        ProductSalesRows.Clear();
        decimal maxProductRevenue = topProducts.Select(x => x.Revenue).DefaultIfEmpty(0).Max();
        // topProducts holds up to 10 entries, but only the first 8 become bars. The bars are still
        // scaled by the maximum over all 10.
        if (topProducts.Count == 0) ProductSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "После первых продаж здесь появятся лидеры."));
        foreach (ProductSalesMetric item in topProducts.Take(8))
            ProductSalesRows.Add(new MetricBarRow(item.Name, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, maxProductRevenue), $"продано {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));

        SupplierSalesRows.Clear();
        decimal maxSupplierRevenue = supplierMetrics.Select(x => x.Revenue).DefaultIfEmpty(0).Max();
        if (supplierMetrics.Count == 0) SupplierSalesRows.Add(new MetricBarRow("Нет продаж", "0.00 TJS", 0, "Продажи появятся после чеков по товарам поставщиков."));
        foreach (SupplierSalesMetric item in supplierMetrics)
            SupplierSalesRows.Add(new MetricBarRow(item.Name, $"{item.Revenue:0.00} TJS", Percent(item.Revenue, maxSupplierRevenue), $"кол-во {item.Quantity:0.###}, прибыль {item.Profit:0.00} TJS"));

        ExpiryRiskRows.Clear();
        foreach (MetricBarRow row in ExpiryRiskMetrics(6)) ExpiryRiskRows.Add(row);
    }
    /// <summary>
    /// Joins each sellable unit's name and price with " / ". The result is an empty string when no
    /// unit is sellable.
    /// </summary>
    private string MeasurementSummary(Product product) {
        var sellable = product.Units.Where(x => x.IsSellable).Select(x => $"{x.DisplayNameRu} {x.Price.Amount:0.00}");
        return string.Join(" / ", sellable);
    }

    /// <summary>
    /// Estimated profit counts Sale lines and takes Return lines off; owner take-backs don't count.
    /// Each line is priced against the cheapest active supplier price; a product with no active
    /// supplier item gets a reference cost of 0, so its whole revenue counts as profit. Per-line
    /// results are not clamped and can be negative.
    /// </summary>
    private decimal EstimateProfit(IEnumerable<SaleTransaction> sales) =>
        sales.SelectMany(x => x.Lines)
            .Where(x => x.Kind is SaleLineKind.Sale or SaleLineKind.Return)
            .Sum(line => {
                decimal reference = ReferencePurchasePrice(line.ProductId);
                // A return of 2 at price 15 against a reference of 9 gives (15 - 9) * -2 = -12.
                return (line.UnitPrice.Amount - reference) * (line.Kind == SaleLineKind.Return ? -line.Quantity : line.Quantity);
            });

    /// <summary>
    /// With active prices 12 and 9 this returns 9. With no active supplier item it returns 0.
    /// </summary>
    private decimal ReferencePurchasePrice(Guid productId) =>
        supplierItems.Where(x => x.ProductId == productId && x.IsActive).Select(x => x.PurchasePrice.Amount).DefaultIfEmpty(0).Min();
    /// <summary>
    /// Only lots with stock left and a date that IsLongTermExpiration rejects are considered, and
    /// null dates sort last. The result is null when no lot qualifies, or when only undated lots
    /// remain.
    /// </summary>
    private DateOnly? NextExpiration(Guid productId) =>
        lots.Where(x => x.ProductId == productId && x.QuantityBase > 0).Where(x => !IsLongTermExpiration(x.ExpirationDate)).OrderBy(x => x.ExpirationDate ?? DateOnly.MaxValue).Select(x => x.ExpirationDate).FirstOrDefault();
    /// <summary>
    /// Only Sale lines count, so returns do not reduce these figures. The name comes from the
    /// group's last line, and products are ranked by quantity, not revenue. Unlike EstimateProfit,
    /// profit is clamped at 0: 4 sold at 15 with reference cost 9 gives revenue 60, cost 36 and
    /// profit 24.
    /// </summary>
    private IEnumerable<ProductSalesMetric> TopSellingProducts(int count) =>
        completedSales.SelectMany(x => x.Lines).Where(x => x.Kind == SaleLineKind.Sale).GroupBy(x => x.ProductId)
            .Select(g => { string name = g.Last().ProductNameRu; decimal revenue = g.Sum(x => x.Quantity * x.UnitPrice.Amount); decimal cost = g.Sum(x => x.Quantity * ReferencePurchasePrice(x.ProductId)); return new ProductSalesMetric(name, g.Sum(x => x.Quantity), revenue, Math.Max(0m, revenue - cost)); })
            .OrderByDescending(x => x.Quantity).Take(count);

}

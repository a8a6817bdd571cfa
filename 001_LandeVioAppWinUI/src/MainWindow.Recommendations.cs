/*
 * Builds and shows the restock plan and business insights for the recommendations tab.
 * LoadRecommendationsAsync resets the tab, copies every bound collection on the UI thread, and
 * reads visitor hours from the operational store. It then runs ComputeRecommendations on a
 * background thread and passes the result to the render methods. ComputeRecommendations turns
 * completed sales into per-product daily totals and hands them to ReorderEngine. It then groups
 * the suggestions by supplier and adds counters, insights and a short top summary. The
 * recommendationsLoading flag keeps two loads from running at the same time.
 */
using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using QRCoder;
using LandeVio.Application.Sales;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using Microsoft.UI.Input;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.Media;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Key = Windows.System.VirtualKey;
using WinRT.Interop;
using System.Net.Http.Json;
using System.Threading;
using WinColor = Windows.UI.Color;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    // ---------- Рекомендации: план дозаказа (снимок на момент входа на вкладку) ----------

    private async Task LoadRecommendationsAsync()
    {
        // A load already in progress makes this call a no-op. A missing status text block also
        // ends it, since the tab's controls are not available.
        if (recommendationsLoading || recoStatusText is null)
        {
            return;
        }

        // Set before any await and cleared only in the finally block, so every exit path,
        // including the early data-collection return, releases it.
        recommendationsLoading = true;
        recoStatusText.Visibility = Visibility.Visible;
        recoStatusText.Foreground = Res("LandeVioMutedTextBrush");
        recoStatusText.Text = "Анализируем локальные данные…";
        recoOrderGroupsPanel?.Children.Clear();
        recoInsightsListPanel?.Children.Clear();
        // Cleared together with the panels so that no checkbox from a previous plan outlives its
        // rendered row.
        recoOrderChecks.Clear();
        if (recoMainCard is not null)
        {
            recoMainCard.Visibility = Visibility.Collapsed;
        }
        if (recoCreateDraftButton is not null)
        {
            // Kept disabled while the plan is rebuilt, so a draft cannot be created from stale
            // selections.
            recoCreateDraftButton.IsEnabled = false;
        }

        try
        {
            // Снимки коллекций — UI-нить здесь, фоновой поток её не трогает.
            var productsSnap = products.ToList();
            var suppliersSnap = suppliers.ToList();
            var supplierItemsSnap = supplierItems.ToList();
            var lotsSnap = lots.ToList();
            var salesSnap = completedSales.ToList();
            var usersSnap = users.ToList();
            var debtsSnap = customerDebts.ToList();
            var asOf = DateOnly.FromDateTime(DateTime.Now);

            // Дни наблюдений: от самой ранней продажи.
            var earliestSaleUtc = salesSnap.Count > 0 ? salesSnap.Min(s => s.CompletedAtUtc) : (DateTimeOffset?)null;
            // Observed days count from the earliest completed sale. With no sales, null is passed
            // and the policy decides the count.
            var observed = DataCollectionPolicy.ObservedDays(earliestSaleUtc, DateTimeOffset.UtcNow);
            if (DataCollectionPolicy.IsCollecting(observed))
            {
                recoStatusText.Foreground = Res("LandeVioWarnBrush");
                recoStatusText.Text =
                    $"Собираем данные: день {DataCollectionPolicy.DayN(observed)} из {DataCollectionPolicy.RequiredObservationDays} — рекомендации появятся после недели наблюдений";
                if (recoOrderSummaryCard is not null)
                {
                    recoOrderSummaryCard.Child = null;
                    recoOrderSummaryCard.Visibility = Visibility.Collapsed;
                }
                // Leaves the main card collapsed and the panels empty, so the tab shows only the
                // progress message until enough days have been observed.
                return;
            }

            // Читаем часы прихода гостей за 30 дней на UI-нити, затем строим
            // рекомендации в фоне. При ошибке чтения — пустой список.
            IReadOnlyList<VisitorHourPoint> visitorHoursSnap = Array.Empty<VisitorHourPoint>();
            try
            {
                // The window includes today. With a window of N days, it starts N-1 days before
                // asOf at midnight, and the value is marked as UTC before being wrapped in a
                // DateTimeOffset.
                var fromLocal = DateTime.SpecifyKind(
                    asOf.AddDays(-(RecoInsightsWindowDays - 1)).ToDateTime(TimeOnly.MinValue),
                    DateTimeKind.Utc);
                visitorHoursSnap = await operationalStore.ListVisitorHoursAsync(
                    storeId, new DateTimeOffset(fromLocal), CancellationToken.None);
            }
            catch
            {
                // Данные о приходе гостей недоступны — продолжаем с пустым списком.
            }

            // Only the snapshots cross to the worker thread. The await resumes on the UI thread,
            // which lets the render calls below touch controls.
            var result = await Task.Run(() => ComputeRecommendations(
                asOf, productsSnap, suppliersSnap, supplierItemsSnap, lotsSnap, salesSnap, usersSnap,
                debtsSnap, visitorHoursSnap));

            RenderMainSummary(result.TopSummary);
            RenderReorder(result);
            RenderInsights(result.Insights);

            var hasOrder = result.Groups.Count > 0;
            var hasInsights = result.Insights.Count > 0;
            // The empty-state message appears only when there are neither order groups nor
            // insights. Any single result hides the status line.
            if (!hasOrder && !hasInsights)
            {
                recoStatusText.Text = "Пока нет рекомендаций. Данных о продажах и остатках недостаточно для анализа.";
            }
            else
            {
                recoStatusText.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Reached when computing or rendering fails; a visitor-hours read error is absorbed
            // above. Partially rendered output is cleared so the error is not shown next to half a
            // plan.
            recoStatusText.Visibility = Visibility.Visible;
            recoStatusText.Foreground = Res("LandeVioDangerBrush");
            recoStatusText.Text = "Не удалось построить рекомендации: " + ex.Message;
            if (recoMainCard is not null)
            {
                recoMainCard.Visibility = Visibility.Collapsed;
            }
            recoOrderGroupsPanel?.Children.Clear();
            recoInsightsListPanel?.Children.Clear();
            recoOrderChecks.Clear();
        }
        finally
        {
            recommendationsLoading = false;
        }
    }

    /// <summary>
    /// Чистый расчёт «что заказать» для фонового потока.
    /// История продаж — за 90 дней.
    /// </summary>
    private static RecoResult ComputeRecommendations(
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
        // This bound is inclusive, so sales dated exactly N-1 days before asOf still count.
        var reorderFrom = asOf.AddDays(-(RecoReorderWindowDays - 1));
        // Only Sale lines count. Quantities are summed per product per local calendar day. Days
        // with no sales get no point, and products with no sales in the window have no entry at
        // all.
        var daily = sales
            .SelectMany(t => t.Lines.Where(l => l.Kind == SaleLineKind.Sale)
                .Select(l => (l.ProductId, Day: DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime), Qty: l.QuantityBase)))
            .Where(x => x.Day >= reorderFrom)
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<DailySalesPoint>)g.GroupBy(x => x.Day)
                    .Select(d => new DailySalesPoint(d.Key, (double)d.Sum(x => x.Qty))).ToList());

        var computed = ReorderEngine.Build(
            products, suppliers, supplierItems, lots, daily, ReorderPolicy.Default, asOf);

        // Items with a zero suggested quantity stay in the list if they carry any flag, so
        // warnings such as Dead or NearExpiry reach the UI without an order line.
        var suggestions = computed
            .Where(s => s.SuggestedQtyBase > 0 || s.Flags.Count > 0)
            .ToList();

        var grouped = suggestions
            .GroupBy(s => s.SupplierId)
            .Select(g =>
            {
                // Most urgent first. At equal urgency, the item with fewer days of stock left
                // comes first.
                var items = g.OrderByDescending(s => s.UrgencyScore).ThenBy(s => s.DaysOfStockLeft).ToList();
                // Takes the first non-blank supplier name in the group and falls back to "Без
                // поставщика" when every name is blank.
                var name = g.Select(s => s.SupplierName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                           ?? "Без поставщика";
                // The group total sums EstimatedCost over all items, flag-only ones included.
                return new RecoOrderGroup(g.Key, name, items, items.Sum(i => i.EstimatedCost));
            })
            .OrderByDescending(grp => grp.Items.Count == 0 ? 0 : grp.Items.Max(i => i.UrgencyScore))
            .ThenByDescending(grp => grp.TotalCost)
            .ToList();

        // Positions counts only suggestions with at least one pack to order, while TotalCost sums
        // every kept suggestion. A flagged item with zero packs therefore adds to the cost but not
        // to the count.
        var summary = new RecoSummary(
            Positions: suggestions.Count(s => s.SuggestedQtyPacks > 0),
            TotalCost: suggestions.Sum(s => s.EstimatedCost),
            Stockout: suggestions.Count(s => s.Flags.Contains(ReorderFlag.StockoutImminent)),
            Dead: suggestions.Count(s => s.Flags.Contains(ReorderFlag.Dead)),
            NearExpiry: suggestions.Count(s => s.Flags.Contains(ReorderFlag.NearExpiry)),
            TrendingUp: suggestions.Count(s => s.Flags.Contains(ReorderFlag.TrendingUp)));

        var insights = BusinessInsights.Generate(
            BuildInsightsInputs(asOf, products, suppliers, supplierItems, lots, sales, users, debts, visitorHours),
            60,
            RecoInsightsWindowDays);

        // Built from the full engine output rather than the filtered suggestions, plus the
        // generated insights.
        var topSummary = RecommendationSummary.Build(computed, insights, "TJS", 5);

        return new RecoResult(grouped, summary, insights, topSummary);
    }
}

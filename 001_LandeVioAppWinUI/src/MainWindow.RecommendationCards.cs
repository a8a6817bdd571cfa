/*
 * Builds the recommendations screen of the main window from a recommendation result: summary
 * action rows, a reorder summary card with supplier groups of checkable suggestion rows, and
 * insight cards. RenderReorder rebuilds the reorder area and resets recoOrderChecks, the list of
 * check boxes paired with their suggestions. BuildSuggestionRow adds to that list, and both
 * UpdateDraftButtonState and CreateReorderDraft_Click read it back. CreateReorderDraft_Click turns
 * the checked suggestions into one purchase invoice per known supplier, saves, refreshes and
 * reloads the recommendations. Shared helpers build cards and badges, tint brushes and format
 * money and quantities with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lays out one action as a three-column grid: an icon, a text stack with a priority badge,
    /// title and detail, and an impact pill in the last column. The result is wrapped in a soft
    /// surface with a 4-pixel left stripe in the priority colour.
    /// </summary>
    private FrameworkElement BuildSummaryActionRow(SummaryAction action)
    {
        var accent = Res(PriorityBrush(action.Priority));
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon depends only on whether the kind is Reorder; every other kind gets the second
        // icon.
        var icon = new TextBlock { Text = action.Kind == SummaryActionKind.Reorder ? "🛒" : "💡", FontSize = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var textStack = new StackPanel { Spacing = 4 };
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var pri = MakeBadge(PriorityLabel(action.Priority), PriorityBrush(action.Priority));
        pri.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(pri, 0);
        titleRow.Children.Add(pri);
        var title = new TextBlock { Text = action.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        textStack.Children.Add(titleRow);

        textStack.Children.Add(new TextBlock { Text = action.Detail, Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(textStack, 1);
        row.Children.Add(textStack);

        // The impact pill is added only for a positive impact, so the third Auto column collapses
        // to zero width otherwise.
        if (action.ImpactTjs > 0)
        {
            var impact = new Border
            {
                Background = WithAlpha(accent, 28),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "≈ " + FmtMoney(action.ImpactTjs), FontWeight = FontWeights.Bold, FontSize = 13, Foreground = accent }
            };
            Grid.SetColumn(impact, 2);
            row.Children.Add(impact);
        }

        return new Border
        {
            Background = Res("LandeVioSurfaceSoftBrush"),
            BorderBrush = accent,
            BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Child = row
        };
    }

    /// <summary>
    /// Rebuilds the whole reorder area. It returns without doing anything until all three target
    /// controls exist.
    /// </summary>
    private void RenderReorder(RecoResult result)
    {
        if (recoOrderGroupsPanel is null || recoOrderSummaryCard is null || recoCreateDraftButton is null) return;
        recoOrderGroupsPanel.Children.Clear();
        // Stale check boxes from the previous render must be dropped here, or
        // UpdateDraftButtonState and the draft handler would count rows that are no longer shown.
        recoOrderChecks.Clear();

        var summary = result.Summary;
        var card = new StackPanel { Spacing = 6 };
        card.Children.Add(new TextBlock { Text = $"Позиций к заказу: {summary.Positions} · сумма ≈ {FmtMoney(summary.TotalCost)}", FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap });
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each chip appears only when its count is positive. If all four are zero, the chip row is
        // left out of the card entirely.
        if (summary.Stockout > 0) chips.Children.Add(MakeBadge($"Заканчивается: {summary.Stockout}", "LandeVioDangerBrush"));
        if (summary.TrendingUp > 0) chips.Children.Add(MakeBadge($"Рост спроса: {summary.TrendingUp}", "LandeVioAccentBrush"));
        if (summary.NearExpiry > 0) chips.Children.Add(MakeBadge($"Истекает срок: {summary.NearExpiry}", "LandeVioWarnBrush"));
        if (summary.Dead > 0) chips.Children.Add(MakeBadge($"Неликвид: {summary.Dead}", "LandeVioMutedTextBrush"));
        if (chips.Children.Count > 0) card.Children.Add(chips);
        recoOrderSummaryCard.Child = WrapCard(card);
        // The summary card is built either way but shown only when at least one supplier group
        // exists.
        recoOrderSummaryCard.Visibility = result.Groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // With no groups, a placeholder message replaces the list and the draft button is hidden,
        // so UpdateDraftButtonState is not needed.
        if (result.Groups.Count == 0)
        {
            recoOrderGroupsPanel.Children.Add(new TextBlock { Text = "Нет рекомендаций к заказу: остатков и продаж достаточно.", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            recoCreateDraftButton.Visibility = Visibility.Collapsed;
            return;
        }

        recoCreateDraftButton.Visibility = Visibility.Visible;
        foreach (var group in result.Groups) recoOrderGroupsPanel.Children.Add(BuildSupplierGroupCard(group));
        // Called after all groups are added so the button reflects the initially checked rows.
        UpdateDraftButtonState();
    }

    /// <summary>
    /// Builds one suggestion row: a check box, the name with priority/score and flag badges, any
    /// reasons, and the quantity and cost on the right. Only rows marked orderable are registered
    /// in recoOrderChecks and can end up in a draft.
    /// </summary>
    private FrameworkElement BuildSuggestionRow(ReorderSuggestion item, bool orderable)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A row starts checked and enabled only when it is orderable and the suggested quantity is
        // above zero. Non-orderable rows still show a disabled, unchecked box, which keeps the
        // columns aligned.
        var check = new CheckBox { IsChecked = orderable && item.SuggestedQtyBase > 0, IsEnabled = orderable && item.SuggestedQtyBase > 0, VerticalAlignment = VerticalAlignment.Top, MinWidth = 0 };
        // Every toggle recounts all tracked rows rather than keeping a running total.
        check.Checked += delegate { UpdateDraftButtonState(); };
        check.Unchecked += delegate { UpdateDraftButtonState(); };
        if (orderable) recoOrderChecks.Add((check, item));
        Grid.SetColumn(check, 0);
        row.Children.Add(check);

        var textStack = new StackPanel { Spacing = 4 };
        textStack.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The urgency score is rounded to a whole number for the badge, for example 72.6 shows as
        // 73.
        meta.Children.Add(MakeBadge($"{PriorityLabel(item.Priority)} · {Math.Round(item.UrgencyScore)}", PriorityBrush(item.Priority)));
        foreach (var flag in item.Flags) meta.Children.Add(MakeBadge(FlagLabel(flag), FlagBrush(flag)));
        textStack.Children.Add(meta);
        if (item.ReasonText.Count > 0)
            textStack.Children.Add(new TextBlock { Text = string.Join(" · ", item.ReasonText), Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(textStack, 1);
        row.Children.Add(textStack);

        var qtyStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        // A zero or negative suggested quantity shows a dash instead of a number.
        qtyStack.Children.Add(new TextBlock { Text = item.SuggestedQtyBase > 0 ? FmtQty(item.SuggestedQtyBase) + " шт" : "—", FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        qtyStack.Children.Add(new TextBlock { Text = FmtMoney(item.EstimatedCost), Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetColumn(qtyStack, 2);
        row.Children.Add(qtyStack);
        return row;
    }

    /// <summary>
    /// Enables the draft button only when at least one tracked row is checked with a positive
    /// quantity and recommendations are not loading. The count is also appended to the button
    /// caption, for example three checked rows give "(3)".
    /// </summary>
    private void UpdateDraftButtonState()
    {
        if (recoCreateDraftButton is null) return;
        int checkedCount = recoOrderChecks.Count(x => x.Check.IsChecked == true && x.Item.SuggestedQtyBase > 0);
        recoCreateDraftButton.IsEnabled = checkedCount > 0 && !recommendationsLoading;
        recoCreateDraftButton.Content = checkedCount > 0 ? $"Создать черновик заказа ({checkedCount})" : "Создать черновик заказа";
    }

    /// <summary>
    /// Replaces the insight list. An empty list shows a placeholder message instead of cards.
    /// </summary>
    private void RenderInsights(IReadOnlyList<InsightRecommendation> insights)
    {
        if (recoInsightsListPanel is null) return;
        recoInsightsListPanel.Children.Clear();
        if (insights.Count == 0)
        {
            recoInsightsListPanel.Children.Add(new TextBlock { Text = "Пока нет советов. Накопите больше продаж и данных по складу.", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var insight in insights) recoInsightsListPanel.Children.Add(BuildInsightCard(insight));
    }

    /// <summary>
    /// The title takes the star column so long titles wrap, and the severity badge keeps its
    /// natural width at the top right. The potential line appears only for a positive estimated
    /// impact.
    /// </summary>
    private Border BuildInsightCard(InsightRecommendation insight)
    {
        var stack = new StackPanel { Spacing = 6 };
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new TextBlock { Text = insight.Title, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var badge = MakeBadge(SeverityLabel(insight.Severity), SeverityBrush(insight.Severity));
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        titleRow.Children.Add(badge);
        stack.Children.Add(titleRow);
        stack.Children.Add(new TextBlock { Text = insight.Detail, Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        if (insight.EstimatedImpactTjs > 0)
            stack.Children.Add(new TextBlock { Text = "Потенциал: ≈ " + FmtMoney(insight.EstimatedImpactTjs), FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioAccentDarkBrush") });
        return WrapCard(stack);
    }

    /// <summary>
    /// Turns the checked suggestions into purchase invoices. It applies the same
    /// checked-and-positive-quantity test as UpdateDraftButtonState, so the two always agree on the
    /// selection.
    /// </summary>
    private async void CreateReorderDraft_Click(object sender, RoutedEventArgs e)
    {
        var selected = recoOrderChecks.Where(x => x.Check.IsChecked == true && x.Item.SuggestedQtyBase > 0).Select(x => x.Item).ToList();
        if (selected.Count == 0) { ShowAction("Отметьте позиции с поставщиком, чтобы создать черновик заказа."); return; }
        try
        {
            // A local backup is taken before any invoice is added.
            await CreateLocalBackupAsync("before-ai-reorder-draft", false);
            int createdOrders = 0, totalPositions = 0;
            // Suggestions are grouped by supplier, so each supplier gets exactly one invoice
            // holding all of its selected lines.
            foreach (var group in selected.GroupBy(r => r.SupplierId))
            {
                var supplierId = group.Key;
                // Groups whose supplier id matches no loaded supplier are skipped. This includes a
                // null id, because a null never equals a supplier's Id, which also makes the later
                // .Value safe.
                if (suppliers.All(s => s.Id != supplierId)) continue;
                // Lines take the suggested base quantity at the supplier's unit price; the sale
                // price is the product's current one.
                var lines = group.Select(r => new PurchaseInvoiceLine(Guid.NewGuid(), r.ProductId, string.Empty, null, (decimal)r.SuggestedQtyBase, Money.Somoni((decimal)r.UnitPrice), products.FirstOrDefault(p => p.Id == r.ProductId)?.SalePrice ?? Money.Somoni(0m))).ToList();
                // The number combines the local timestamp with a running index, for example two
                // suppliers in the same second get suffixes -1 and -2. The invoice date is today's
                // local date, while the creation stamp uses UTC.
                var invoice = new PurchaseInvoice(Guid.NewGuid(), storeId, supplierId.Value, $"AI-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{createdOrders + 1}", DateOnly.FromDateTime(DateTime.Today), DateTimeOffset.UtcNow, lines);
                purchaseInvoices.Add(invoice);
                createdOrders++; totalPositions += lines.Count;
                // The audit total is quantity times unit cost summed over the lines, for example
                // 10 × 5 plus 4 × 20 gives 130.
                var sum = lines.Sum(l => l.QuantityBase * l.UnitCost.Amount);
                AddAudit(AuditAction.Create, nameof(PurchaseInvoice), invoice.Id, new { invoice.Number, SupplierId = supplierId, Posted = true, Lines = lines.Count, Total = sum });
            }
            // If every group was skipped, nothing is persisted or refreshed.
            if (createdOrders == 0) { ShowAction("Не удалось создать черновик: поставщик не найден."); return; }
            // Data is saved and the screens refreshed before the recommendations reload, so the
            // reload runs after the new invoices are in place.
            await PersistReferenceDataChangeAsync(); RefreshAll(null);
            ShowAction($"Черновик заказа создан: заказов {createdOrders}, позиций {totalPositions}. Товар не оприходован — оформите приход при поставке.");
            await LoadRecommendationsAsync();
        }
        catch (Exception ex) { ShowAction("Не удалось создать черновик заказа: " + ex.Message); }
    }

    private Border WrapCard(FrameworkElement content)
    {
        return new Border
        {
            Child = content,
            Background = Res("LandeVioSurfaceBrush"),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16)
        };
    }

    /// <summary>
    /// The badge uses the brush from brushKey at full strength for its border and text, and at
    /// alpha 28 for the fill.
    /// </summary>
    private Border MakeBadge(string text, string brushKey)
    {
        var brush = Res(brushKey);
        var border = new Border
        {
            Background = WithAlpha(brush, 28),
            BorderBrush = brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 2, 8, 2),
            Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brush }
        };
        return border;
    }

    /// <summary>
    /// Returns a copy of a solid brush's colour with the given alpha; 28 out of 255 is roughly 11%
    /// opacity. Any other brush type is returned unchanged, at its own opacity.
    /// </summary>
    private static Brush WithAlpha(Brush source, byte alpha)
    {
        if (source is SolidColorBrush solid)
        {
            var c = solid.Color;
            return new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B));
        }
        return source;
    }

    /// <summary>
    /// Rounds to whole units with Math.Round's default to-even midpoint rule, so 1234.5 shows as
    /// "1234 TJS" and 1235.5 as "1236 TJS".
    /// </summary>
    private static string FmtMoney(double amount) => Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " TJS";
    /// <summary>
    /// Values below 10 keep one decimal and larger ones none; the "0.#" pattern drops a trailing
    /// zero. For example, 3.46 shows as "3.5", 4.0 as "4" and 12.6 as "13".
    /// </summary>
    private static string FmtQty(double qty) => Math.Round(qty, qty < 10 ? 1 : 0).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any flag without a listed label falls back to its enum name.
    /// </summary>
    private static string FlagLabel(ReorderFlag flag) => flag switch
    {
        ReorderFlag.StockoutImminent => "Скоро закончится",
        ReorderFlag.Dead => "Неликвид",
        ReorderFlag.NearExpiry => "Истекает срок",
        ReorderFlag.TrendingUp => "Рост спроса",
        ReorderFlag.ExpiryCapped => "Ограничено сроком",
        _ => flag.ToString()
    };
}

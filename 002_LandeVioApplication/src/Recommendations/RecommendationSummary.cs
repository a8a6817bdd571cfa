/*
 * Turns per-product reorder suggestions and insights into one dashboard summary. Items with a
 * positive pack count are folded into a single reorder action, and each insight becomes its own
 * action. All actions are then ranked by money impact and cut to a limit. The totals are computed
 * before ranking, so they cover every item and insight.
 */
using System.Globalization;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Сводка рекомендаций для дашборда: что сделать сегодня и на сколько денег.
/// Чистая функция: собирает сначала из <see cref="ReorderSuggestion"/>, потом из <see cref="InsightRecommendation"/>.
/// </summary>
public static class RecommendationSummary
{
    private const double Eps = 1e-6;

    /// <summary>Собирает RecommendationSummaryResult из списка заказов и инсайтов.</summary>
    public static RecommendationSummaryResult Build(
        IReadOnlyList<ReorderSuggestion> suggestions,
        IReadOnlyList<InsightRecommendation> insights,
        string currency = "TJS",
        int maxActions = 5)
    {
        // Null lists become empty ones, which yields zero totals and no actions instead of
        // throwing.
        suggestions ??= Array.Empty<ReorderSuggestion>();
        insights ??= Array.Empty<InsightRecommendation>();

        // Only suggestions with at least one pack count toward the item total, the order cost and
        // the reorder action.
        var toOrder = suggestions.Where(s => s.SuggestedQtyPacks > 0).ToList();

        var totalItems = toOrder.Count;
        double totalCost = toOrder.Sum(s => s.EstimatedCost);
        double totalOpportunity = insights.Sum(i => i.EstimatedImpactTjs);

        var actions = new List<SummaryAction>();

        if (toOrder.Count > 0)
        {
            // «Срочно закажите N товаров» — только реально срочные (critical/high).
            // Если срочных нет — берём все товары к заказу.
            var urgent = toOrder
                .Where(s => s.Priority is ReorderPriority.Critical or ReorderPriority.High)
                .OrderByDescending(s => s.UrgencyScore)
                .ToList();
            // When no item is Critical or High, every item to order is used, so the reorder action
            // still appears.
            var selected = urgent.Count > 0 ? urgent : toOrder.OrderByDescending(s => s.UrgencyScore).ToList();

            var amount = selected.Sum(s => s.EstimatedCost);
            // Max compares the enum's underlying values, and only the result Critical selects the
            // more alarming title and description.
            var top = selected.Max(s => s.Priority);

            // With five selected items, the first three names by urgency are shown, followed by "
            // и др.".
            var topNames = string.Join(", ", selected.Take(3).Select(s => s.Name));
            var continuation = selected.Count > 3 ? " и др." : string.Empty;

            var title = top == ReorderPriority.Critical
                ? $"Срочно пополните {selected.Count} товаров"
                : $"Пополните запасы: {selected.Count} товаров";

            var description = top == ReorderPriority.Critical
                ? $"Заканчиваются: {topNames}{continuation}. Закупка примерно на {Money(amount, currency)}, чтобы не потерять продажи."
                : $"К заказу: {topNames}{continuation}. Ориентировочная сумма закупки {Money(amount, currency)}.";

            actions.Add(new SummaryAction(title, description, Math.Round(amount, 2), top, SummaryActionKind.Reorder));
        }

        // --- Действия по всем инсайтам ---
        foreach (var insight in insights)
        {
            // An insight's severity becomes a reorder priority so that it can be ranked against
            // the reorder action.
            actions.Add(new SummaryAction(
                insight.Title,
                insight.Detail,
                Math.Round(insight.EstimatedImpactTjs, 2),
                MapPriority(insight.Severity),
                SummaryActionKind.Insight));
        }

        // Priority only breaks ties in impact, and Math.Max keeps at least one action even when
        // maxActions is 0 or negative.
        var topActions = actions
            .OrderByDescending(a => a.ImpactTjs)
            .ThenByDescending(a => a.Priority)
            .Take(Math.Max(1, maxActions))
            .ToList();

        return new RecommendationSummaryResult(
            TotalItemsToReorder: totalItems,
            TotalOrderCost: Math.Round(totalCost, 2),
            TotalOpportunityTjs: Math.Round(totalOpportunity, 2),
            TopActions: topActions);
    }

    // Критичность инсайта → приоритет действия.
    private static ReorderPriority MapPriority(InsightSeverity severity) => severity switch
    {
        InsightSeverity.Critical => ReorderPriority.Critical,
        InsightSeverity.Warning => ReorderPriority.High,
        InsightSeverity.Suggestion => ReorderPriority.Medium,
        _ => ReorderPriority.Low,
    };

    // Денежный формат для UI: округление до целых, инвариантная культура.
    // 1234.56 ⇒ "1235 TJS".
    private static string Money(double amount, string currency)
        => Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " " + currency;
}

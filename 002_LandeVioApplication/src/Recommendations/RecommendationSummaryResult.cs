namespace LandeVio.Application.Recommendations;

/// <summary>Итог сводки рекомендаций для дашборда.</summary>
public sealed record RecommendationSummaryResult(
    int TotalItemsToReorder,
    double TotalOrderCost,
    double TotalOpportunityTjs,
    IReadOnlyList<SummaryAction> TopActions);

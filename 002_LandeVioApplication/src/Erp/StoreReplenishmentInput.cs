namespace LandeVio.Application.Erp;

/// <summary>One store's contribution to a businesswide purchase list: the store and its own reorder
/// suggestions.</summary>
public sealed record StoreReplenishmentInput(Guid StoreId, string? Name, IReadOnlyList<LandeVio.Application.Recommendations.ReorderSuggestion> Suggestions);

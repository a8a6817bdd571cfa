/*
 * Positional record carrying a store's generated summary: reorder totals, costs and top actions
 * over a window of days.
 */
namespace LandeVio.Owner.Android;

public sealed record AiSummaryResponseDto(
    DateTimeOffset GeneratedAtUtc,
    Guid StoreId,
    int WindowDays,
    string Currency,
    int TotalItemsToReorder,
    decimal TotalOrderCost,
    decimal TotalOpportunityTjs,
    List<AiSummaryActionDto> TopActions,
    CollectionProgressDto? Collection = null);

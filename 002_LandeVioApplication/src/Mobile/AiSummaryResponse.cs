/*
 * Immutable record carrying a store's reorder summary: totals over a window of days plus a list of
 * top actions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Collection is optional and defaults to null when the caller omits it.
/// </summary>
public sealed record AiSummaryResponse(
    DateTimeOffset GeneratedAtUtc,
    Guid StoreId,
    int WindowDays,
    string Currency,
    int TotalItemsToReorder,
    decimal TotalOrderCost,
    decimal TotalOpportunityTjs,
    IReadOnlyList<AiSummaryActionDto> TopActions,
    AiDataCollectionDto? Collection = null);

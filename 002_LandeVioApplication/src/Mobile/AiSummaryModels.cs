/*
 * Immutable records carry insights for one store and window of days; each insight has its own
 * estimated impact beside a response-level total, and Collection is optional.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Cached AI insights response.
/// </summary>
public sealed record AiInsightsResponseDto(
    DateTimeOffset GeneratedAtUtc,
    Guid StoreId,
    int WindowDays,
    string Currency,
    decimal TotalEstimatedImpactTjs,
    IReadOnlyList<AiInsightDto> Insights,
    AiDataCollectionDto? Collection = null);

public sealed record AiInsightDto(
    string Title,
    string Detail,
    decimal EstimatedImpactTjs,
    string Severity,
    string Category);

/// <summary>
/// Priority and Kind may be null, unlike Severity and Category on each insight.
/// </summary>
public sealed record AiSummaryActionDto(
    string Title,
    string Detail,
    decimal ImpactTjs,
    string? Priority,
    string? Kind);

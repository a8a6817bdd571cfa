/*
 * Immutable records carry reorder suggestions for one store and window of days; Collection
 * defaults to null when left out.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Cached AI reorder suggestions response.
/// </summary>
public sealed record AiReorderResponseDto(
    DateTimeOffset GeneratedAtUtc,
    Guid StoreId,
    int WindowDays,
    AiReorderSummaryDto Summary,
    IReadOnlyList<AiReorderSupplierGroupDto> Groups,
    AiDataCollectionDto? Collection = null);

/// <summary>
/// Also reused as the optional Collection of the insights response.
/// </summary>
public sealed record AiDataCollectionDto(int DayN, int RequiredDays);

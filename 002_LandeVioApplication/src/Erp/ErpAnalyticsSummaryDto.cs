using System.Collections.Generic;

namespace LandeVio.Application.Erp;

/// <summary>
/// The businesswide analytics rollup for one business across a trailing window: the collected analytics, the
/// grand totals, and a per-store breakdown.</summary>
/// <param name="Days">The trailing window length, in days.</param>
/// <param name="Collection">The analytics collected over the window.</param>
/// <param name="Totals">Grand totals for the window.</param>
/// <param name="Stores">Every store in the business with its window metrics.</param>
public sealed record ErpAnalyticsSummaryDto(
    int Days,
    ErpAnalyticsCollectionDto Collection,
    ErpAnalyticsTotalsDto Totals,
    IReadOnlyList<ErpAnalyticsStoreDto> Stores);

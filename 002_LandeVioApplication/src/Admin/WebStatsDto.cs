namespace LandeVio.Application.Admin;

/// <summary>
/// Aggregated public web-presence statistics shown on the SuperAdmin dashboard.
/// </summary>
public sealed record WebStatsDto(
    long TotalPageViews,
    long PageViewsToday,
    long TotalDownloads,
    long DownloadsToday,
    DateTimeOffset? LatestVisitAtUtc,
    DateTimeOffset? LatestDownloadAtUtc,
    IReadOnlyList<WebStatsDayDto> Daily);

/// <summary>
/// One row of the daily breakdown; PageViews and Downloads are counts for that calendar date.
/// </summary>
public sealed record WebStatsDayDto(
    DateOnly Date,
    long PageViews,
    long Downloads);

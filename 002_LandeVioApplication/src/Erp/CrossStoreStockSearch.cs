namespace LandeVio.Application.Erp;

/// <summary>
/// Pure helpers behind the chain-wide cross-store stock search. Kept free of
/// any storage so they can be unit-tested without standing up a database.
/// </summary>
public static class CrossStoreStockSearch
{
    /// <summary>Default row cap across all stores when the caller doesn't ask for a specific limit.</summary>
    public const int DefaultLimit = 20;

    /// <summary>Hard upper bound on the number of rows returned.</summary>
    public const int MaxLimit = 200;

    /// <summary>
    /// Builds a <c>LIKE '%query%'</c> pattern from the trimmed query, escaping
    /// <c>\</c>, <c>%</c> and <c>_</c> with a backslash.
    /// </summary>
    public static string BuildLikePattern(string query)
    {
        // The escapes match only with a LIKE clause that declares backslash as its escape
        // character; an empty query gives "%%", which matches every row.
        var normalized = (query ?? string.Empty).Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        // Backslash is escaped first so the backslashes added for % and _ are not doubled.
        return $"%{normalized}%";
    }

    public static int NormalizeLimit(int? limit)
        => limit is null || limit <= 0 ? DefaultLimit : Math.Min(limit.Value, MaxLimit);

    public static IReadOnlyList<StockSearchItemDto> Shape(IEnumerable<StockSearchItemDto> rows, int limit)
    {
        // This repeats NormalizeLimit, so callers may pass either a raw or an already normalised
        // limit.
        var capped = limit <= 0 ? DefaultLimit : Math.Min(limit, MaxLimit);
        return (rows ?? Array.Empty<StockSearchItemDto>())
            .OrderByDescending(r => r.QuantityBase > 0)
            .ThenByDescending(r => r.QuantityBase)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.StoreName, StringComparer.OrdinalIgnoreCase)
            .Take(capped)
            .ToList();
    }
}

namespace LandeVio.Application;

/// <summary>
/// Explicit limit/offset handling for reference list endpoints (GET /sync/products,
/// GET /sync/customers). Pure and shared so the limit
/// rules pinned by the contract tests are the exact ones the API applies.
/// </summary>
public static class ListPaging
{
    /// <summary>Hard safety cap applied when no explicit limit is given (bounds memory; never silent).</summary>
    public const int DefaultSafetyCap = 5000;

    /// <summary>Upper clamp for an explicit limit.</summary>
    public const int MaxExplicitLimit = 2000;

    /// <summary>No limit → safety cap; otherwise the limit clamped to [1, 2000].</summary>
    public static int ClampLimit(int? requested)
        => requested is null ? DefaultSafetyCap : Math.Clamp(requested.Value, 1, MaxExplicitLimit);

    /// <summary>Null or non-positive offset → 0; otherwise as given.</summary>
    public static int ClampOffset(int? requested)
        => requested is null or <= 0 ? 0 : requested.Value;
}

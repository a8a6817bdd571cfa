namespace LandeVio.Application.Recommendations;

/// <summary>
/// Reasons attached to a reorder suggestion; more than one may apply.
/// </summary>
public enum ReorderFlag
{
    StockoutImminent,
    Dead,
    NearExpiry,
    TrendingUp,
    ExpiryCapped
}

public enum ReorderPriority
{
    Low,
    Medium,
    High,
    Critical
}

public enum SummaryActionKind
{
    Reorder,
    Insight
}

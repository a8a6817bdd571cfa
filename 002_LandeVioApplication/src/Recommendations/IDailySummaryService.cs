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
    ExpiryCapped,
    // Names the window's recommendation panel uses for the same flags.
    NearStockout = StockoutImminent,
    SlowMoving = Dead,
    FastMoving = TrendingUp,
    // Named by the panel's legend and summary; the planner does not set them.
    LowStock,
    NormalStock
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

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
    Stockout = StockoutImminent,
    NearStockout = StockoutImminent,
    Critical = StockoutImminent,
    DeadStock = Dead,
    SlowMoving = Dead,
    FastMoving = TrendingUp,
    ExpirySellWindowLimited = ExpiryCapped,
    // Named by the panel's legend and summary; the planner does not set them.
    Attention,
    Overstock,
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
    Insight,
    ReorderDraft = Reorder
}

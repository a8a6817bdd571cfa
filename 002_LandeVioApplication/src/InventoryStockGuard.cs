namespace LandeVio.Application;

/// <summary>
/// The clamped inventory-stock adjustment used by every report drain and POS void.
/// A signed delta must never drive a stock row below
/// zero: a return against a deleted product/movement, or replayed non-monotonic local
/// history, would otherwise corrupt (or fail) the whole mixed sync batch at the
/// <c>chk_inventory_product_qty_nonneg</c> CHECK. Insufficient stock is surfaced as a few
/// structured issues, never a batch abort.
/// </summary>
public static class InventoryStockGuard
{
    /// <summary>
    /// Applies <paramref name="delta"/> to <paramref name="available"/> only when the result
    /// stays non-negative; otherwise the stock is left untouched and the caller receives
    /// <c>false</c> to report <c>insufficient_inventory</c>.
    /// </summary>
    public static bool TryApply(decimal available, decimal delta, out decimal result)
    {
        // Example: available 3 with delta -5 gives -2, so the stock stays 3 and the call returns
        // false.
        var next = available + delta;
        if (next < 0)
        {
            // The out value equals the input on failure, so a caller may write it back unchanged.
            result = available;
            return false;
        }

        // Exactly zero is accepted; only a result below zero is refused.
        result = next;
        return true;
    }

    /// <summary>True when applying <paramref name="delta"/> would drive stock below zero
    /// (the condition a caller records as an <c>issues.insufficientInventory</c> issue).</summary>
    public static bool IsInsufficient(decimal available, decimal delta)
        => available + delta < 0;
}

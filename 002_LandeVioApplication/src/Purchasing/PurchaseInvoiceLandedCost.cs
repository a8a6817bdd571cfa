namespace LandeVio.Application.Purchasing;

/// <summary>
/// Spreads freight, customs and other costs of a receipt over its lines and returns each line's
/// landed unit cost, in line order. Missing costs count as zero.
/// </summary>
public static class PurchaseInvoiceLandedCost
{
    public enum Distribution { ByValue }

    public sealed record Result(IReadOnlyList<decimal> LineUnitCosts);

    public static Result Allocate(
        IReadOnlyList<LandedCostLineInput> lines,
        decimal? freight,
        decimal? customs,
        decimal? other,
        Distribution mode)
    {
        // By value: each line carries the costs in proportion to its quantity times unit cost.
        var allocation = LandedCostAllocator.Allocate(lines, 0m, (freight ?? 0m) + (customs ?? 0m), other ?? 0m);
        return new Result(allocation.Lines.Select(x => x.FinalUnitCost).ToList());
    }
}

namespace LandeVio.Application.Erp;

/// <summary>
/// One line of a replenishment the owner sends to a store: the product, the quantity in base units
/// and the price it is expected to sell at.
/// </summary>
public sealed class ReplenishmentApplyLine
{
    public Guid ProductId { get; init; }

    public decimal Quantity { get; init; }

    public decimal? ExpectedPrice { get; init; }
}

using LandeVio.Domain.Network;

namespace LandeVio.Domain.Sales;

/// <summary>One line of a sale: Quantity in Unit, QuantityBase in the product's base unit.</summary>
public sealed record SaleLine(
    Guid Id,
    Guid ProductId,
    string ProductNameRu,
    UnitKind Unit,
    decimal Quantity,
    decimal QuantityBase,
    Money UnitPrice,
    SaleLineKind Kind)
{
    public Guid? SourceSaleLineId { get; init; }

    public decimal RefundedQuantity { get; init; }

    /// <summary>The till sells from the sales floor unless the line says otherwise.</summary>
    public StockLocation StockLocation { get; init; } = StockLocation.Floor;

    /// <summary>
    /// What the line adds to the receipt: a sale adds its price, a return takes it off, and goods
    /// taken without payment (owner withdrawal, write-off, gift) add nothing.
    /// </summary>
    public Money LineTotal => Kind switch
    {
        SaleLineKind.Sale => UnitPrice * Quantity,
        SaleLineKind.Return => UnitPrice * -Quantity,
        _ => UnitPrice * 0m
    };

    public Money Total => LineTotal;

    /// <summary>Lines of a known product, whose goods leave stock or, for a return, come back.</summary>
    public bool IsNetworkCompatible => ProductId != Guid.Empty;
}

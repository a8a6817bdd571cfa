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

    public Money LineTotal => UnitPrice * Quantity;
}

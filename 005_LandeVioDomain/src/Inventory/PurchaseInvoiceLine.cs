namespace LandeVio.Domain.Inventory;

/// <summary>
/// QuantityBase is in the product's base unit; CostShare and FinalUnitCost may be omitted. Received
/// and Difference are set only when the received quantity was checked.
/// </summary>
public sealed record PurchaseInvoiceLine(
    Guid Id,
    Guid ProductId,
    string BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    Money UnitCost,
    Money SalePrice,
    decimal? CostShare = null,
    decimal? FinalUnitCost = null,
    decimal? Received = null,
    decimal? Difference = null);

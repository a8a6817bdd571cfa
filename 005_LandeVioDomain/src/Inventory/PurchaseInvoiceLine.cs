namespace LandeVio.Domain.Inventory;

/// <summary>
/// QuantityBase is in the product's base unit; CostShare and FinalUnitCost may be omitted.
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
    decimal? FinalUnitCost = null);

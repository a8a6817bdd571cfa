namespace LandeVio.Domain.Inventory;

/// <summary>One unit of a product: FactorToBase base units make one of it.</summary>
public sealed record ProductUnit(
    Guid Id,
    Guid ProductId,
    UnitKind Unit,
    string DisplayNameRu,
    decimal FactorToBase,
    bool IsSellable,
    Money Price)
{
    public Money SalePrice => Price;

    public decimal ConversionToBase => FactorToBase;
}

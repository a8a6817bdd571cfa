namespace LandeVio.Domain.Inventory;

/// <summary>
/// A product of one store. Units lists the units it is sold in, with their factor to the base
/// unit; the purchase and sale figures are optional and default to none.
/// </summary>
public sealed record Product(
    Guid Id,
    Guid StoreId,
    string Sku,
    string NameRu,
    string? Barcode,
    UnitKind BaseUnit,
    Money BasePrice,
    string? Manufacturer,
    IReadOnlyList<ProductUnit> Units)
{
    public string? Category { get; init; }

    public bool IsFavorite { get; init; }

    public string? ImagePath { get; init; }

    public Money PurchasePrice { get; init; }

    public Money? SalePrice { get; init; }

    public decimal TargetMarkupPercent { get; init; }

    /// <summary>The sellable unit of this kind; a unit that is missing or not sellable is refused.</summary>
    public ProductUnit GetSellableUnit(UnitKind unit) =>
        Units.FirstOrDefault(x => x.Unit == unit && x.IsSellable)
        ?? throw new LandeVioDomainException($"Unit {unit} is not sellable for {NameRu}.");
}

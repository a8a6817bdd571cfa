namespace LandeVio.Domain.Inventory;

/// <summary>A supplier's price for one product of the store.</summary>
public sealed record SupplierCatalogItem(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    Guid ProductId,
    string ProductNameRu,
    Money PurchasePrice,
    bool IsActive = true)
{
    public string Name => ProductNameRu;

    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>The sale price a shared-catalog entry suggests; none for a supplier's own price.</summary>
    public Money? SalePrice { get; init; }
}

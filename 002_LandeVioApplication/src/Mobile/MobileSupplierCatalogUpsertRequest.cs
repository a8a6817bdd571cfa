/*
 * Records for upserting a supplier's catalog price for a product; ItemId may be null, IsActive
 * defaults true.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobileSupplierCatalogUpsertRequest(
    Guid StoreId,
    Guid SupplierId,
    Guid? ItemId,
    Guid ProductId,
    decimal PurchasePrice,
    bool IsActive = true);

public sealed record MobileSupplierCatalogUpsertResult(
    Guid ItemId,
    string Message);

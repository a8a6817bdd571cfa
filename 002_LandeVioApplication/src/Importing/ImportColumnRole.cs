/*
 * Field an import column maps to; Ignore is the first value, so it is the enum's default.
 */
namespace LandeVio.Application.Importing;

public enum ImportColumnRole
{
    Ignore,
    ProductName,
    Barcode,
    SalePrice,
    PurchasePrice,
    ExpirationDate,
    Quantity,
    Supplier,
    Batch,
    Measurement,
    Manufacturer,
    Category,
}

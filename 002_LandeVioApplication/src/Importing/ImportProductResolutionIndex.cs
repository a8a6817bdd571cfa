/*
 * Matches imported rows to catalog products, first by trimmed barcode ignoring case, then by a key
 * built from the product name. The index is seeded once from a product list and updated through
 * Register as products are created, so later rows of the same import can resolve to them.
 */
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Importing;

/// <summary>Concrete catalog match (barcode wins over name+characteristics).</summary>
public sealed class ImportProductResolutionIndex
{
    private readonly Dictionary<string, Product> byBarcode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Product> byKey = new(StringComparer.Ordinal);

    public ImportProductResolutionIndex(IEnumerable<Product> products)
    {
        foreach (var product in products)
            Seed(product);
    }

    /// <summary>
    /// Seeding keeps the first product for a duplicate barcode or key, whereas Register overwrites,
    /// so the newest registration wins; a product whose key is empty is not indexed by name.
    /// </summary>
    private void Seed(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.Barcode))
            byBarcode.TryAdd(product.Barcode.Trim(), product);

        var key = InventoryImportService.BuildProductMatchKey(product.NameRu, null);
        if (key.Length > 0)
            byKey.TryAdd(key, product);
    }

    public void Register(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.Barcode))
            byBarcode[product.Barcode.Trim()] = product;

        var key = InventoryImportService.BuildProductMatchKey(product.NameRu, null);
        if (key.Length > 0)
            byKey[key] = product;
    }

    /// <summary>
    /// A force-create request wins over everything, then a matched product id the callback can
    /// still find, then the barcode and name lookup.
    /// </summary>
    public Product? Resolve(ImportReviewRow row, Func<Guid, Product?> productById)
    {
        if (row.ForceCreateNewProduct)
            return null;

        if (row.MatchedProductId is { } id && productById(id) is { } matched)
            return matched;

        return TryFind(row);
    }

    public Product? TryFind(ImportReviewRow row) =>
        TryFind(row.Name, row.Characteristics, row.Barcode);

    public Product? TryFind(string name, string? dosage, string? barcode)
    {
        // Trimmed so it compares like the trimmed barcodes stored as keys.
        var b = (barcode ?? string.Empty).Trim();
        if (b.Length > 0 && byBarcode.TryGetValue(b, out var byCode))
            return byCode;

        var key = InventoryImportService.BuildProductMatchKey(name, dosage);
        if (key.Length == 0 || !byKey.TryGetValue(key, out var byName))
            return null;

        var candidateBarcode = (byName.Barcode ?? string.Empty).Trim();
        // If both have barcodes and they differ, never merge — same key with different barcode = new product
        if (b.Length > 0 && candidateBarcode.Length > 0 &&
            !string.Equals(b, candidateBarcode, StringComparison.OrdinalIgnoreCase))
            return null;

        return byName;
    }
}

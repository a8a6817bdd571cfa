/*
 * Turns purchase rows into a per-product comparison of supplier prices. Rows are grouped into
 * products, and each product's rows into suppliers. Each supplier reports its latest and average
 * unit cost. Suppliers sort cheapest latest cost first, and products sort by name.
 */
namespace LandeVio.Application.Purchasing;

/// <summary>Одна успешная строка закупки с поставщиком (для сравнения цен).</summary>
public sealed record SupplierPurchaseRow(
    string ProductName,
    string? Barcode,
    string SupplierName,
    decimal EffectiveUnitCost,
    Guid InvoiceId,
    DateTimeOffset InvoiceCreatedAtUtc);

public static class SupplierPriceIntelligence
{
    public static SupplierPriceCompareResponse Build(IReadOnlyList<SupplierPurchaseRow> rows, int maxProducts = 200)
    {
        // A product is keyed by its trimmed lowercase name plus its trimmed barcode, so case
        // differences merge, but one name with two barcodes stays two products.
        var products = rows
            .GroupBy(r => (Key: r.ProductName.Trim().ToLowerInvariant(), Bc: r.Barcode?.Trim() ?? string.Empty))
            .Select(productGroup =>
            {
                var displayName = productGroup.OrderByDescending(r => r.InvoiceCreatedAtUtc).First().ProductName.Trim();
                var suppliers = productGroup
                    .GroupBy(r => r.SupplierName.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(supplierGroup =>
                    {
                        // The newest invoice gives the current cost; the average is rounded to 4
                        // places and covers all of that supplier's rows.
                        var latest = supplierGroup.OrderByDescending(r => r.InvoiceCreatedAtUtc).First();
                        return new PriceCompareSupplierDto(
                            supplierGroup.Key,
                            decimal.Round(latest.EffectiveUnitCost, 4),
                            decimal.Round(supplierGroup.Average(r => r.EffectiveUnitCost), 4),
                            supplierGroup.Select(r => r.InvoiceId).Distinct().Count(),
                            latest.InvoiceCreatedAtUtc);
                    })
                    .OrderBy(s => s.LastCost)
                    .ThenBy(s => s.SupplierName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var barcode = productGroup.Select(r => r.Barcode).FirstOrDefault(b => !string.IsNullOrWhiteSpace(b));
                return new PriceCompareProductDto(displayName, barcode, suppliers);
            })
            .OrderBy(p => p.ProductName, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxProducts))
            .ToList();

        return new SupplierPriceCompareResponse(products);
    }
}

/*
 * Turns CSV text into products, suppliers and opening inventory lots for one store, plus warnings
 * for skipped rows. Import checks the header, then reads each data row, reusing one Supplier per
 * supplier name and one Product per product_code while collecting a ProductUnit and an
 * InventoryLot from every row. When all rows are read, each product gets its deduplicated units
 * and a base price. Bad numbers or unit kinds throw a LandeVioDomainException naming the line.
 */
using System.Globalization;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Importing;

public sealed record CsvImportResult(
    IReadOnlyList<Product> Products,
    IReadOnlyList<Supplier> Suppliers,
    IReadOnlyList<InventoryLot> Lots,
    IReadOnlyList<string> Warnings);

public sealed class CsvProductImporter
{
    /// <summary>
    /// Import rejects the file unless each of these names is a header; columns read through
    /// getOptional may be absent.
    /// </summary>
    private static readonly string[] RequiredHeaders =
    [
        "product_code", "name_ru", "barcode", "base_unit", "unit", "factor_to_base", "price", "supplier", "batch_number", "expiration_date", "opening_quantity_base"
    ];

    public CsvImportResult Import(Guid storeId, string csv)
    {
        using var reader = new StringReader(csv);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine)) throw new LandeVioDomainException("CSV file is empty.");

        var headers = SplitCsvLine(headerLine).Select(x => x.Trim()).ToArray();
        // Maps each header name to its column position ignoring case; a header repeated in any
        // letter case makes ToDictionary throw.
        var index = headers.Select((header, i) => new { header, i }).ToDictionary(x => x.header, x => x.i, StringComparer.OrdinalIgnoreCase);

        foreach (var required in RequiredHeaders)
            if (!index.ContainsKey(required)) throw new LandeVioDomainException($"CSV header '{required}' is required.");

        var suppliers = new Dictionary<string, Supplier>(StringComparer.OrdinalIgnoreCase);
        var products = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var unitsByProduct = new Dictionary<string, List<ProductUnit>>(StringComparer.OrdinalIgnoreCase);
        var lots = new List<InventoryLot>();
        var warnings = new List<string>();

        string? line;
        var lineNumber = 1;
        while ((line = reader.ReadLine()) is not null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line)) continue;

            var fields = SplitCsvLine(line);
            // A row with fewer fields than the header yields empty strings for the missing columns
            // instead of failing.
            var get = (string name) => index[name] < fields.Count ? fields[index[name]].Trim() : string.Empty;
            // Returns the default only when the column is missing from the header; a present but
            // blank cell still gives an empty string.
            var getOptional = (string name, string defaultValue = "") => index.TryGetValue(name, out _) ? get(name) : defaultValue;

            var sku = get("product_code");
            if (string.IsNullOrWhiteSpace(sku)) { warnings.Add($"Line {lineNumber}: empty product_code skipped."); continue; }

            var supplierName = get("supplier");
            if (!suppliers.TryGetValue(supplierName, out var supplier))
            {
                supplier = new Supplier(Guid.NewGuid(), storeId, supplierName);
                suppliers[supplierName] = supplier;
            }

            var baseUnit = ParseEnum<UnitKind>(get("base_unit"), lineNumber, "base_unit");
            var unit = ParseEnum<UnitKind>(get("unit"), lineNumber, "unit");
            // A repeated product_code, in any letter case, attaches its unit and lot to the
            // product from the first such row, whose name, barcode and base unit stay on the
            // Product.
            var productId = products.TryGetValue(sku, out var existing) ? existing.Id : Guid.NewGuid();

            if (!products.ContainsKey(sku))
            {
                products[sku] = new Product(
                    productId,
                    storeId,
                    sku,
                    get("name_ru"),
                    NullIfEmpty(get("barcode")),
                    baseUnit,
                    Money.Somoni(ParseDecimal(get("price"), lineNumber, "price")),
                    getOptional("manufacturer"),
                    []);
                unitsByProduct[sku] = [];
            }

            unitsByProduct[sku].Add(new ProductUnit(
                Guid.NewGuid(),
                productId,
                unit,
                getOptional("unit_display_ru", unit.ToString()),
                ParseDecimal(get("factor_to_base"), lineNumber, "factor_to_base"),
                true,
                Money.Somoni(ParseDecimal(get("price"), lineNumber, "price"))));

            var expiration = getOptional("expiration_date");
            DateOnly? expirationDate = string.IsNullOrWhiteSpace(expiration) ? null : DateOnly.Parse(expiration, CultureInfo.InvariantCulture);
            // Each row becomes its own lot, with quantity in base units and a zero unit cost when
            // the file has no unit_cost column.
            lots.Add(new InventoryLot(
                Guid.NewGuid(),
                storeId,
                productId,
                NullIfEmpty(getOptional("batch_number")),
                expirationDate,
                ParseDecimal(get("opening_quantity_base"), lineNumber, "opening_quantity_base"),
                Money.Somoni(ParseDecimal(getOptional("unit_cost", "0"), lineNumber, "unit_cost")),
                DateTimeOffset.UtcNow));
        }

        var finalizedProducts = products.Values.Select(product =>
        {
            var unitsForProduct = unitsByProduct[product.Sku].DistinctBy(x => x.Unit).ToList();
            // Units are deduplicated by kind, keeping the first in row order, then the price comes
            // from the unit matching the base unit, else the first unit, else the first row's
            // price; units Box at 50 and Piece at 6 with base Piece give 6.
            var basePrice = unitsForProduct.FirstOrDefault(x => x.Unit == product.BaseUnit)?.Price ?? unitsForProduct.FirstOrDefault()?.Price ?? product.BasePrice;
            return product with { BasePrice = basePrice, Units = unitsForProduct };
        }).ToList();

        return new CsvImportResult(finalizedProducts, suppliers.Values.ToList(), lots, warnings);
    }

    /// <summary>
    /// Splits on commas outside double quotes and drops the quote marks; a doubled quote inside
    /// quotes becomes one literal quote, so a,"b,""c""" gives a and b,"c", and a trailing comma
    /// adds an empty last field.
    /// </summary>
    private static IReadOnlyList<string> SplitCsvLine(string line)
    {
        var items = new List<string>();
        var current = new System.Text.StringBuilder();
        var insideQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (insideQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else insideQuotes = !insideQuotes;
                continue;
            }
            if (ch == ',' && !insideQuotes) { items.Add(current.ToString()); current.Clear(); continue; }
            current.Append(ch);
        }

        items.Add(current.ToString());
        return items;
    }

    /// <summary>
    /// Uses the invariant number format, so the decimal separator is a dot.
    /// </summary>
    private static decimal ParseDecimal(string value, int lineNumber, string field) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : throw new LandeVioDomainException($"Line {lineNumber}: '{field}' must be a decimal number.");

    /// <summary>
    /// Enum names match ignoring case; rejected text becomes a domain error quoting the value.
    /// </summary>
    private static T ParseEnum<T>(string value, int lineNumber, string field) where T : struct =>
        Enum.TryParse<T>(value, true, out var result) ? result : throw new LandeVioDomainException($"Line {lineNumber}: '{field}' has invalid value '{value}'.");

    private static T ParseEnumOrDefault<T>(string value, T defaultValue) where T : struct =>
        Enum.TryParse<T>(value, true, out var result) ? result : defaultValue;

    private static bool ParseBool(string value) => bool.TryParse(value, out var result) && result;
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}

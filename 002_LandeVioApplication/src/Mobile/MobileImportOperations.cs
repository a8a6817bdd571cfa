/*
 * Merges rows from a mobile import into one store's reference-data snapshot and reports what
 * changed. Apply copies the snapshot's product, supplier, supplier-item and lot lists. For each
 * row it then matches or creates a product, records supplier purchase prices, adds stock to lots
 * and collects purchase invoice lines. Finally it wraps those lines in one invoice and returns a
 * new snapshot built from the copied lists. ParseDecimalText and ParseDateText turn loose text
 * into decimals and dates, returning null instead of throwing.
 */
using System.Globalization;
using ExcelDataReader;
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Mobile;

public static class MobileImportOperations
{
    /// <summary>
    /// Result of Apply: the new snapshot plus counters. SupplierId is null when no supplier was
    /// named, or when rows named different suppliers and no invoice was created.
    /// </summary>
    public sealed record ImportApplyOutcome(
        ReferenceDataSnapshot Snapshot,
        int ProductsCreated,
        int ProductsUpdated,
        int LotsTouched,
        int SupplierItemsTouched,
        decimal PurchaseTotal,
        Guid? InvoiceId,
        Guid? SupplierId);

    public static ImportApplyOutcome Apply(
        ReferenceDataSnapshot snapshot,
        Guid storeId,
        IReadOnlyList<MobileImportRowDto> rows,
        string? invoiceNumber,
        DateTimeOffset nowUtc)
    {
        // An empty or null row list is rejected before anything is copied.
        if (rows is null || rows.Count <= 0)
            throw new LandeVioDomainException("Нет строк для импорта.");

        // The lists are copied with ToList, so edits below change only the copies and the input
        // snapshot keeps its original lists.
        var products = snapshot.Products.ToList();
        var suppliers = snapshot.Suppliers.ToList();
        var supplierItems = snapshot.SupplierItems.ToList();
        var lots = snapshot.Lots.ToList();
        var invoiceLines = new List<PurchaseInvoiceLine>();

        // productKeys is kept parallel to products: index i holds the match key of products[i].
        // Every product added later must also add its key, or the name search would compare
        // against the wrong product.
        var productKeys = products
            .Select(p => InventoryImportService.BuildProductMatchKey(p.NameRu, null))
            .ToList();

        var productsCreated = 0;
        var productsUpdated = 0;
        var lotsTouched = 0;
        var itemsTouched = 0;
        var skipped = 0;
        decimal purchaseTotal = 0;
        Guid? supplierId = null;

        foreach (var row in rows)
        {
            // Rows with a blank name are dropped without being counted anywhere.
            var name = row.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
            // A sale price is used only when it is positive, and it is rounded to two decimals. A
            // zero or missing price leaves it null, so existing prices are kept.
            var salePrice = row.SalePrice is > 0
                ? new Money(decimal.Round(row.SalePrice.Value, 2), "TJS")
                : (Money?)null;
            var unit = string.IsNullOrWhiteSpace(row.Measurement) ? "Штука" : row.Measurement.Trim();
            var key = InventoryImportService.BuildProductMatchKey(name, null);

            // Matching tries three things in order: the explicit MatchedProductId, then an exact
            // barcode (ignoring case), then the name key.
            var matched = row.MatchedProductId is { } mid
                ? products.FindIndex(p => p.Id == mid)
                : -1;
            if (matched < 0 && barcode is not null)
            {
                matched = products.FindIndex(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
            }

            // A name match is accepted only if the barcodes cannot conflict. For example, if an
            // existing product has barcode 123 and the row has 456, the names match but the search
            // moves on, and with no other match a new product is created.
            if (matched < 0 && key.Length > 0)
            {
                for (var i = 0; i < products.Count; i++)
                {
                    if (!string.Equals(productKeys[i], key, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var existingBarcode = (products[i].Barcode ?? string.Empty).Trim();
                    if (barcode is null || existingBarcode.Length == 0 || string.Equals(existingBarcode, barcode, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = i;
                        break;
                    }
                }
            }

            Product product;
            if (matched >= 0)
            {
                product = products[matched];
                var changed = false;

                // A changed sale price updates BasePrice and the first unit's price. A product
                // with no units gets a single unit with factor 1, using the row's unit name.
                if (salePrice is not null && product.BasePrice != salePrice.Value)
                {
                    var list = product.Units.Count > 0
                        ? product.Units.Select((u, i) => i == 0 ? u with { Price = salePrice.Value } : u).ToList()
                        : new List<ProductUnit> { new(Guid.NewGuid(), product.Id, product.BaseUnit, unit, 1m, true, salePrice.Value) };
                    product = product with { BasePrice = salePrice.Value, Units = list };
                    changed = true;
                }

                // Barcode and category are only filled in when the product has none; existing
                // values are never overwritten.
                if (barcode is not null && string.IsNullOrWhiteSpace(product.Barcode))
                {
                    product = product with { Barcode = barcode };
                    changed = true;
                }

                var category = !string.IsNullOrWhiteSpace(row.Category) ? row.Category.Trim() : null;
                if (category is not null && string.IsNullOrWhiteSpace(product.Category))
                {
                    product = product with { Category = category };
                    changed = true;
                }

                if (changed)
                {
                    products[matched] = product;
                    productsUpdated++;
                }
                else
                {
                    // A matched row that changed nothing is counted as skipped but still goes on
                    // to supplier and stock handling below.
                    skipped++;
                }
            }
            else
            {
                var newId = Guid.NewGuid();
                var price = salePrice ?? Money.Somoni(0);
                // The generated code is "IMP-" plus the first eight hex digits of the new id, in
                // upper case. The price defaults to zero when the row has no positive sale price.
                product = new Product(
                    newId,
                    storeId,
                    "IMP-" + newId.ToString("N")[..8].ToUpperInvariant(),
                    name,
                    barcode,
                    UnitKind.Piece,
                    price,
                    row.Manufacturer?.Trim() ?? string.Empty,
                    new[] { new ProductUnit(Guid.NewGuid(), newId, UnitKind.Piece, unit, 1m, true, price) })
                {
                    Category = string.IsNullOrWhiteSpace(row.Category) ? null : row.Category.Trim()
                };

                products.Add(product);
                // Adding the key keeps productKeys aligned with products, so later rows with the
                // same name match this product.
                productKeys.Add(key);
                productsCreated++;
            }

            if (!string.IsNullOrWhiteSpace(row.SupplierName))
            {
                var supplierName = row.SupplierName.Trim();
                var supplier = suppliers.FirstOrDefault(s =>
                    string.Equals(s.Name, supplierName, StringComparison.OrdinalIgnoreCase));
                if (supplier is null)
                {
                    supplier = new Supplier(Guid.NewGuid(), storeId, supplierName);
                    suppliers.Add(supplier);
                }

                // Tracks whether every row names the same supplier. Rows A, A, B give Guid.Empty,
                // and once it is Empty it stays Empty, because no single id equals it.
                supplierId = supplierId is null || supplierId == supplier.Id ? supplier.Id : Guid.Empty;

                // A supplier catalog item is created or updated only for a positive purchase
                // price, rounded to two decimals.
                if (row.PurchasePrice is > 0)
                {
                    var purchase = new Money(decimal.Round(row.PurchasePrice.Value, 2), "TJS");
                    var itemIndex = supplierItems.FindIndex(i =>
                        i.SupplierId == supplier.Id && i.ProductId == product.Id);
                    if (itemIndex >= 0)
                    {
                        supplierItems[itemIndex] = supplierItems[itemIndex] with
                        {
                            PurchasePrice = purchase,
                            ProductNameRu = product.NameRu,
                            IsActive = true
                        };
                    }
                    else
                    {
                        supplierItems.Add(new SupplierCatalogItem(
                            Guid.NewGuid(),
                            storeId,
                            supplier.Id,
                            product.Id,
                            product.NameRu,
                            purchase,
                            IsActive: true));
                    }

                    itemsTouched++;
                }
            }

            // Stock is added only for a positive quantity. The batch defaults to "-" and the
            // expiry to one year after nowUtc.
            if (row.Quantity is > 0)
            {
                var quantity = row.Quantity.Value;
                var batch = string.IsNullOrWhiteSpace(row.BatchNumber) ? "-" : row.BatchNumber.Trim();
                var expiry = row.Expiration ?? DateOnly.FromDateTime(nowUtc.UtcDateTime.AddYears(1));
                // Here the purchase price is rounded to four decimals and treated as zero when
                // missing, so lots and invoice lines may carry a zero cost.
                var purchase = new Money(decimal.Round(row.PurchasePrice ?? 0m, 4), "TJS");

                // For example, 10 units at 2.5 add 25 to the total.
                purchaseTotal += quantity * purchase.Amount;

                // A lot is identified by product, expiry date and batch (ignoring case). A match
                // adds to its quantity; a zero cost keeps the lot's earlier unit cost.
                var lotIndex = lots.FindIndex(l =>
                    l.ProductId == product.Id &&
                    l.ExpirationDate == expiry &&
                    string.Equals(l.BatchNumber, batch, StringComparison.OrdinalIgnoreCase));
                if (lotIndex >= 0)
                {
                    var current = lots[lotIndex];
                    lots[lotIndex] = current with
                    {
                        QuantityBase = current.QuantityBase + quantity,
                        UnitCost = purchase.Amount > 0 ? purchase : current.UnitCost
                    };
                }
                else
                {
                    lots.Add(new InventoryLot(
                        Guid.NewGuid(),
                        storeId,
                        product.Id,
                        batch,
                        expiry,
                        quantity,
                        purchase,
                        nowUtc));
                }

                lotsTouched++;

                // The sale price on the line falls back to the product's base price, which already
                // reflects any update made above.
                invoiceLines.Add(new PurchaseInvoiceLine(
                    Guid.NewGuid(),
                    product.Id,
                    batch,
                    expiry,
                    quantity,
                    purchase,
                    salePrice ?? product.BasePrice));
            }
        }

        // A non-blank name always creates, updates or skips a product, so this is thrown only when
        // every row had a blank name.
        if (productsCreated == 0 && productsUpdated == 0 && lotsTouched == 0 && itemsTouched == 0 && skipped == 0)
        {
            throw new LandeVioDomainException("Ни одна строка не была применена: проверьте названия товаров.");
        }

        Guid? invoiceId = null;
        var invoices = snapshot.PurchaseInvoices;
        if (invoiceLines.Count > 0)
        {
            // The invoice uses the single supplier named by the rows. With none or several, it
            // uses the existing supplier with the fixed fallback name, or creates that supplier.
            var resolvedSupplier = supplierId is { } sid && sid != Guid.Empty
                ? sid
                : suppliers.FirstOrDefault(s => s.Name == "Excel импорт")?.Id ?? Guid.Empty;
            if (resolvedSupplier == Guid.Empty)
            {
                var excelSupplier = new Supplier(Guid.NewGuid(), storeId, "Excel импорт");
                suppliers.Add(excelSupplier);
                resolvedSupplier = excelSupplier.Id;
            }

            var invoice = new PurchaseInvoice(
                Guid.NewGuid(),
                storeId,
                resolvedSupplier,
                string.IsNullOrWhiteSpace(invoiceNumber) ? $"IMP-{nowUtc:yyyyMMdd-HHmm}" : invoiceNumber.Trim(),
                DateOnly.FromDateTime(nowUtc.UtcDateTime),
                nowUtc,
                invoiceLines);
            // The new invoice is appended to a new collection; the snapshot's own collection is
            // not modified.
            invoices = [.. snapshot.PurchaseInvoices, invoice];
            invoiceId = invoice.Id;
            supplierId = resolvedSupplier;
        }

        var updated = snapshot with
        {
            Products = products,
            Suppliers = suppliers,
            SupplierItems = supplierItems,
            Lots = lots,
            PurchaseInvoices = invoices
        };

        return new ImportApplyOutcome(
            updated,
            productsCreated,
            productsUpdated,
            lotsTouched,
            itemsTouched,
            purchaseTotal,
            invoiceId,
            supplierId == Guid.Empty ? null : supplierId);
    }

    public static decimal? ParseDecimalText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Spaces are removed and commas become dots before an invariant-culture parse, so "1
        // 234,50" gives 1234.50. Text that still fails to parse gives null.
        var normalized = text.Trim().Replace(" ", string.Empty).Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    public static DateOnly? ParseDateText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // Formats are tried in order and the first match wins, so "03/04/2024" reads as 3 April
        // (dd/MM) before MM/dd is tried. Month-only formats give the first day of the month.
        var formats = new[] { "yyyy-MM-dd", "dd.MM.yyyy", "dd/MM/yyyy", "MM/dd/yyyy", "dd.MM.yy", "MM.yyyy", "yyyy-MM" };
        foreach (var format in formats)
        {
            if (DateOnly.TryParseExact(trimmed, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
            {
                return exact;
            }
        }

        // Text matching no listed format gets one general invariant-culture parse; if that fails
        // too, the result is null.
        return DateOnly.TryParse(trimmed, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

}

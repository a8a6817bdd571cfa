/*
 * Applies mobile write requests to an immutable reference-data snapshot. Each method validates its
 * request, copies the lists it touches, edits the copies and returns a new snapshot built with a
 * with-expression, along with the id it created or updated. The incoming snapshot's lists are left
 * as they were, so the caller must keep the returned snapshot. Supplier and catalogue upserts
 * update by id when one is given and throw when that id is unknown. A goods receipt adds an
 * invoice, merges stock into lots and can spread extra costs over its lines. A planned order adds
 * an invoice and no stock; every amount is in TJS.
 */
using LandeVio.Application.Purchasing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Implements the write-side mobile operations (lightweight supplier upserts, goods
/// receipt, AI-suggested purchase order) on top of a <see cref="ReferenceDataSnapshot"/>.
/// Each operation takes a snapshot and returns the updated snapshot.
/// </summary>
public static class MobileSnapshotOperations
{
    /// <summary>
    /// Returns the new snapshot and the supplier's id, which is fresh for an insert and unchanged
    /// for an update.
    /// </summary>
    public static (ReferenceDataSnapshot Snapshot, Guid SupplierId) UpsertSupplier(
        ReferenceDataSnapshot snapshot,
        MobileSupplierUpsertRequest request)
    {
        // The name is trimmed before the blank check, so a name of only spaces is refused; the
        // trimmed form is what gets stored.
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new LandeVioDomainException("Укажите название поставщика.");
        }

        // A blank or whitespace phone or contact is stored as null rather than an empty string;
        // any other value is trimmed.
        var phone = string.IsNullOrWhiteSpace(request.Phone) ? null : request.Phone.Trim();
        var contact = string.IsNullOrWhiteSpace(request.ContactPerson) ? null : request.ContactPerson.Trim();

        // Works on a copy of the list, so the incoming snapshot's suppliers stay as they were.
        var suppliers = snapshot.Suppliers.ToList();
        var existingIndex = request.SupplierId is { } id
            ? suppliers.FindIndex(s => s.Id == id)
            : -1;

        // A given id that matches no supplier is an error, not an insert: only a request without
        // an id creates a supplier.
        if (request.SupplierId is not null && existingIndex < 0)
        {
            throw new LandeVioDomainException("Поставщик не найден в этом магазине.");
        }

        Guid supplierId;
        if (existingIndex >= 0)
        {
            var existing = suppliers[existingIndex];
            // An update keeps the supplier's id and every field other than name, phone and contact
            // person.
            suppliers[existingIndex] = existing with { Name = name, Phone = phone, ContactPerson = contact };
            supplierId = existing.Id;
        }
        else
        {
            supplierId = Guid.NewGuid();
            // A new supplier takes its store id from the request.
            suppliers.Add(new Supplier(supplierId, request.StoreId, name, phone, contact));
        }

        return (snapshot with { Suppliers = suppliers }, supplierId);
    }

    /// <summary>
    /// Follows the same upsert pattern as UpsertSupplier for a supplier's price on one product;
    /// both the supplier and the product must already be in the snapshot.
    /// </summary>
    public static (ReferenceDataSnapshot Snapshot, Guid ItemId) UpsertSupplierCatalogItem(
        ReferenceDataSnapshot snapshot,
        MobileSupplierCatalogUpsertRequest request)
    {
        // Checks run in the order price, supplier, product, then item id, and the first one that
        // fails supplies the message thrown.
        if (request.PurchasePrice < 0m)
        {
            throw new LandeVioDomainException("Закупочная цена не может быть отрицательной.");
        }

        if (!snapshot.Suppliers.Any(s => s.Id == request.SupplierId))
        {
            throw new LandeVioDomainException("Поставщик не найден в этом магазине.");
        }

        var product = snapshot.Products.FirstOrDefault(p => p.Id == request.ProductId)
            ?? throw new LandeVioDomainException("Товар не найден в этом магазине.");

        // Rounds to two places with the default to-even rule, so 1.005 becomes 1.00 and 1.015
        // becomes 1.02.
        var purchasePrice = new Money(decimal.Round(request.PurchasePrice, 2), "TJS");
        var items = snapshot.SupplierItems.ToList();
        var existingIndex = request.ItemId is { } id
            ? items.FindIndex(i => i.Id == id)
            : -1;

        if (request.ItemId is not null && existingIndex < 0)
        {
            throw new LandeVioDomainException("Позиция каталога поставщика не найдена в этом магазине.");
        }

        Guid itemId;
        if (existingIndex >= 0)
        {
            var existing = items[existingIndex];
            // The product's Russian name is copied in at this moment rather than looked up later;
            // the item's id and any unlisted fields are kept.
            items[existingIndex] = existing with
            {
                SupplierId = request.SupplierId,
                ProductId = product.Id,
                ProductNameRu = product.NameRu,
                PurchasePrice = purchasePrice,
                IsActive = request.IsActive
            };
            itemId = existing.Id;
        }
        else
        {
            itemId = Guid.NewGuid();
            items.Add(new SupplierCatalogItem(
                itemId,
                request.StoreId,
                request.SupplierId,
                product.Id,
                product.NameRu,
                purchasePrice,
                request.IsActive));
        }

        return (snapshot with { SupplierItems = items }, itemId);
    }

    /// <summary>
    /// Validates everything before building anything, so a bad line throws without a partial
    /// result. Each line yields one invoice line and goes into its lot; landed cost, when requested,
    /// then overwrites unit costs on invoice lines, this receipt's lots, products and catalogue items.
    /// </summary>
    public static MobileGoodsReceiptResponse RecordGoodsReceipt(
        ReferenceDataSnapshot snapshot,
        MobileGoodsReceiptRequest request,
        DateTimeOffset nowUtc)
    {
        // Request-level checks run before any id or object is created. Per-line checks follow in
        // the loop, still before the snapshot is touched.
        if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
        {
            throw new LandeVioDomainException("Укажите номер накладной.");
        }

        if (request.Lines is null || request.Lines.Count == 0)
        {
            throw new LandeVioDomainException("В поступлении должна быть хотя бы одна строка.");
        }

        // A null freight passes this pattern, and freight is checked only when landed cost will be
        // applied.
        if (request.ApplyLandedCost && request.TotalFreight is < 0m)
        {
            throw new LandeVioDomainException("Транспорт/фрахт не может быть отрицательным.");
        }

        if (snapshot.Suppliers.All(s => s.Id != request.SupplierId))
        {
            throw new LandeVioDomainException("Поставщик не найден в этом магазине.");
        }

        // This id is returned in the response alongside the new snapshot.
        var purchaseInvoiceId = Guid.NewGuid();
        var lines = new List<PurchaseInvoiceLine>(request.Lines.Count);
        var lots = new List<InventoryLot>(request.Lines.Count);

        foreach (var line in request.Lines)
        {
            if (line.QuantityBase <= 0m)
            {
                throw new LandeVioDomainException("Количество в строке должно быть больше нуля.");
            }

            if (line.UnitCost < 0m)
            {
                throw new LandeVioDomainException("Цена закупки в строке не может быть отрицательной.");
            }

            if (snapshot.Products.All(p => p.Id != line.ProductId))
            {
                throw new LandeVioDomainException("В накладной указан товар, которого нет в этом магазине.");
            }

            // A blank batch becomes "-", so unnumbered lines of the same product and expiry fall
            // into one lot.
            var batch = string.IsNullOrWhiteSpace(line.BatchNumber) ? "-" : line.BatchNumber.Trim()!;
            // A missing expiry is held here as DateOnly.MaxValue and turned back into null on the
            // invoice line; the lot keeps the request's own nullable value.
            var expirationDate = line.ExpirationDate ?? DateOnly.MaxValue;
            // The unit cost is rounded to four places away from zero, so 1.23455 becomes 1.2346.
            var unitCost = new Money(decimal.Round(line.UnitCost, 4, MidpointRounding.AwayFromZero), "TJS");

            // Received and Difference are set only when the line is marked received, and a missing
            // received quantity falls back to the ordered one. Ordering 10 and receiving 8 gives a
            // Difference of -2; leaving the received quantity out gives 0.
            lines.Add(new PurchaseInvoiceLine(
                Guid.NewGuid(),
                line.ProductId,
                batch,
                expirationDate == DateOnly.MaxValue ? null : expirationDate,
                line.QuantityBase,
                unitCost,
                new Money(line.SalePrice, "TJS"),
                Received: line.Received ? line.ReceivedQuantity ?? line.QuantityBase : null,
                Difference: line.Received ? (line.ReceivedQuantity ?? line.QuantityBase) - line.QuantityBase : null));

            // One supply = one lot per distinct (product, batch, expiration date); the lots
            // this receipt already built are looked at first.
            var existingLot = lots.Concat(snapshot.Lots).FirstOrDefault(l =>
                l.ProductId == line.ProductId
                && l.ExpirationDate == line.ExpirationDate
                && string.Equals(l.BatchNumber, batch, StringComparison.OrdinalIgnoreCase));

            // The merged lot is a weighted average: 10 at 5.00 plus 30 at 7.00 gives 40 at 6.5000.
            // The updated copy replaces the lot already in the snapshot or built by this receipt.
            if (existingLot is not null)
            {
                // Removing has an effect only when the match was built by this receipt. A matched
                // snapshot lot is replaced by id later, when the lot lists are joined.
                lots.Remove(existingLot);
                var existingSum = existingLot.QuantityBase * existingLot.UnitCost.Amount;
                var newSum = line.QuantityBase * unitCost.Amount;
                var totalQty = existingLot.QuantityBase + line.QuantityBase;
                var avgCost = new Money(
                    decimal.Round((existingSum + newSum) / totalQty, 4, MidpointRounding.AwayFromZero),
                    "TJS");
                // The merged lot keeps the matched lot's id and other fields; only quantity and
                // cost change.
                lots.Add(existingLot with { QuantityBase = totalQty, UnitCost = avgCost });
            }
            else
            {
                lots.Add(new InventoryLot(
                    Guid.NewGuid(),
                    request.StoreId,
                    line.ProductId,
                    batch,
                    line.ExpirationDate,
                    line.QuantityBase,
                    unitCost,
                    nowUtc));
            }
        }

        // The invoice number is trimmed; InvoiceDate comes from the request, while the second
        // timestamp is the receipt time.
        var invoice = new PurchaseInvoice(
            purchaseInvoiceId,
            request.StoreId,
            request.SupplierId,
            request.InvoiceNumber!.Trim(),
            request.InvoiceDate,
            nowUtc,
            lines);

        // Snapshot lots whose id matches a lot built or merged here are dropped and the new
        // versions appended, so a merged lot appears only once.
        var resultSnapshot = snapshot with
        {
            PurchaseInvoices = snapshot.PurchaseInvoices.Append(invoice).ToList(),
            Lots = snapshot.Lots.Where(l => lots.All(n => n.Id != l.Id)).Concat(lots).ToList()
        };

        // Stays null unless landed cost is applied; the response carries it together with that
        // flag.
        decimal? totalEstimatedSellingValue = null;
        if (request.ApplyLandedCost)
        {
            // The allocation sees request quantities and unit costs rounded to four places.
            // Freight, customs and other costs go in as given, with value-based distribution when
            // none is chosen.
            var lineInputs = request.Lines.Select(l => new LandedCostLineInput(
                l.QuantityBase,
                decimal.Round(l.UnitCost, 4))).ToList();
            var allocation = PurchaseInvoiceLandedCost.Allocate(
                lineInputs,
                request.TotalFreight,
                request.TotalCustoms,
                request.TotalOtherCosts,
                request.FreightDistribution ?? PurchaseInvoiceLandedCost.Distribution.ByValue);

            // Key is product, batch and expiry, compared case-insensitively to match how lots were
            // merged; the lines of one key add up their landed value.
            var adjustedUnitCosts = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < invoice.Lines.Count; i++)
            {
                // The i-th allocated cost is paired with the i-th invoice line, since both lists
                // were built from request.Lines in the same order.
                var adjusted = allocation.LineUnitCosts[i];
                var invoiceLine = invoice.Lines[i];
                // The invoice record is rebuilt with this one line's cost replaced, matched by
                // line id, so replacements made earlier in the loop are kept.
                invoice = invoice with
                {
                    Lines = invoice.Lines
                        .Select(l => l.Id == invoiceLine.Id
                            ? l with { UnitCost = new Money(adjusted, "TJS") }
                            : l)
                        .ToList()
                };

                // Each key stores a landed value, quantity times adjusted cost, rather than a unit
                // cost: lines of 10 at 8.00 and 5 at 9.00 under one key give 125.00.
                var key = $"{invoiceLine.ProductId}|{invoiceLine.BatchNumber}|{invoiceLine.ExpirationDate}";
                adjustedUnitCosts[key] = adjustedUnitCosts.GetValueOrDefault(key) + invoiceLine.QuantityBase * adjusted;
            }

            // This receipt's lots are re-averaged with the landed value; stock already held keeps its
            // own cost in the weighted merge: 10 at 5.00 plus 30 landed at 8.00 gives 40 at 7.2500.
            var adjustedLots = resultSnapshot.Lots
                .Select(l => lots.Any(n => n.Id == l.Id) && adjustedUnitCosts.TryGetValue($"{l.ProductId}|{l.BatchNumber}|{l.ExpirationDate}", out var landed)
                    ? l with { UnitCost = new Money(decimal.Round((landed + snapshot.Lots.Where(s => s.Id == l.Id).Sum(s => s.QuantityBase * s.UnitCost.Amount)) / l.QuantityBase, 4, MidpointRounding.AwayFromZero), "TJS") }
                    : l)
                .ToList();

            // A product on several lines takes their quantity-weighted landed cost.
            var byProduct = invoice.Lines.GroupBy(l => l.ProductId).ToDictionary(
                g => g.Key,
                g => decimal.Round(g.Sum(l => l.QuantityBase * l.UnitCost.Amount) / g.Sum(l => l.QuantityBase), 4, MidpointRounding.AwayFromZero));
            // Each invoiced product gets its weighted landed cost as purchase price, so 10 at 8.00
            // and 30 at 12.00 give (80 + 360) / 40 = 11.0000. Other products are unchanged.
            var recalculatedProducts = resultSnapshot.Products
                .Select(product => byProduct.TryGetValue(product.Id, out var cost)
                    ? product with { PurchasePrice = new Money(cost, "TJS") }
                    : product)
                .ToList();
            var productIds = byProduct.Keys.ToHashSet();
            // Every catalogue item for an invoiced product, from any supplier, takes that
            // product's landed cost and the receipt time as its update time.
            var recalculatedSupplierItems = resultSnapshot.SupplierItems
                .Select(item => productIds.Contains(item.ProductId)
                    ? item with
                    {
                        PurchasePrice = new Money(byProduct[item.ProductId], "TJS"),
                        UpdatedAt = nowUtc
                    }
                    : item)
                .ToList();

            // The stored invoice is swapped for the version carrying landed unit costs, and the
            // lots, products and catalogue items for their recalculated lists.
            resultSnapshot = resultSnapshot with
            {
                PurchaseInvoices = resultSnapshot.PurchaseInvoices
                    .Select(existing => existing.Id == invoice.Id ? invoice : existing)
                    .ToList(),
                Lots = adjustedLots,
                Products = recalculatedProducts,
                SupplierItems = recalculatedSupplierItems
            };

            // Values, at selling price, every lot of the invoiced products in the new snapshot,
            // older stock included.
            totalEstimatedSellingValue = resultSnapshot.Lots
                .Where(l => l.ProductId == invoice.Lines[0].ProductId || invoice.Lines.Any(line => line.ProductId == l.ProductId))
                .Sum(l =>
                {
                    // First finds a match here, because each kept lot belongs to an invoiced
                    // product that passed the existence check above.
                    var product = resultSnapshot.Products.First(p => p.Id == l.ProductId);
                    // The product's sale price wins; without one, cost is marked up and rounded to
                    // two places. A cost of 7.25 at 20 percent gives 8.70, and a 40-unit lot then
                    // counts as 348.00.
                    var salePrice = product.SalePrice?.Amount
                        ?? decimal.Round(
                            l.UnitCost.Amount * (1m + product.TargetMarkupPercent / 100m),
                            2,
                            MidpointRounding.AwayFromZero);
                    return decimal.Round(l.QuantityBase * salePrice, 2, MidpointRounding.AwayFromZero);
                });
        }

        // The returned id is the one generated before the loop; the invoice itself is reachable
        // only through the snapshot.
        return new MobileGoodsReceiptResponse(resultSnapshot, purchaseInvoiceId, request.ApplyLandedCost, totalEstimatedSellingValue);
    }

    /// <summary>
    /// Records a confirmed reorder as a purchase invoice without creating lots, so stock quantities
    /// do not change. Returns the new snapshot, the order id and the order total.
    /// </summary>
    public static (ReferenceDataSnapshot Snapshot, Guid PurchaseOrderId, decimal TotalAmount) CreatePlannedPurchaseOrder(
        ReferenceDataSnapshot snapshot,
        AiApplyReorderRequest request,
        DateTimeOffset nowUtc)
    {
        // A null line list fails this property pattern just as an empty one does.
        if (request.Lines is not { Count: > 0 })
        {
            throw new LandeVioDomainException("В заказе должна быть хотя бы одна подтверждённая позиция.");
        }

        if (snapshot.Suppliers.All(s => s.Id != request.SupplierId))
        {
            throw new LandeVioDomainException("Поставщик не найден в этом магазине.");
        }

        var purchaseOrderId = Guid.NewGuid();
        var lines = new List<PurchaseInvoiceLine>(request.Lines.Count);

        // Each line is checked in turn, and a failing line throws before any invoice or snapshot
        // exists.
        foreach (var line in request.Lines)
        {
            if (line.QuantityBase <= 0m)
            {
                throw new LandeVioDomainException("Количество в строке заказа должно быть больше нуля.");
            }

            if (line.UnitPrice < 0m)
            {
                throw new LandeVioDomainException("Цена в строке заказа не может быть отрицательной.");
            }

            if (snapshot.Products.All(p => p.Id != line.ProductId))
            {
                throw new LandeVioDomainException("В строке заказа указан товар, которого нет в этом магазине.");
            }

            // The price is rounded to four places with the default to-even rule and used as both
            // unit cost and sale price.
            var unitPrice = new Money(decimal.Round(line.UnitPrice, 4), "TJS");
            // Order lines carry "-" as batch and DateOnly.MaxValue as expiry, and leave the
            // remaining line parameters at their defaults.
            lines.Add(new PurchaseInvoiceLine(
                Guid.NewGuid(),
                line.ProductId,
                "-",
                DateOnly.MaxValue,
                line.QuantityBase,
                unitPrice,
                unitPrice));
        }

        // The number is "AI-" followed by year, month, day, hour, minute and second taken from
        // nowUtc; the invoice date is the UTC calendar day of nowUtc.
        var invoice = new PurchaseInvoice(
            purchaseOrderId,
            request.StoreId,
            request.SupplierId,
            $"AI-{nowUtc:yyyyMMdd-HHmmss}",
            DateOnly.FromDateTime(nowUtc.UtcDateTime),
            nowUtc,
            lines);

        var updated = snapshot.PurchaseInvoices.ToList();
        updated.Add(invoice);

        // The total is the unrounded sum of quantity times rounded price, so 3 at 2.50 and 2 at
        // 1.25 give 10.00.
        var totalAmount = lines.Sum(l => l.QuantityBase * l.UnitCost.Amount);

        return (
            snapshot with { PurchaseInvoices = updated },
            purchaseOrderId,
            totalAmount);
    }
}

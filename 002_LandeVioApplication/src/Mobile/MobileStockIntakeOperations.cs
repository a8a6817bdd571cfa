/*
 * Merges manually entered stock rows into a copy of a reference-data snapshot and returns the new
 * snapshot with counts. Each non-blank row is validated and matched to a product by id, then
 * barcode, then name key. The matched product is updated, or a new product is created. The row's
 * quantity then goes into a lot keyed by product, expiration and batch number. Rows marked for the
 * sales floor also add a confirmed warehouse-to-floor transfer. The local product, key and lot
 * lists carry changes from row to row, so later rows match products and lots added by earlier
 * ones.
 */
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Применение строк ручного внесения остатков (Android ввод остатков): новые товары создаются с базовой
/// единицей измерения и ценой продажи, строки, совпавшие с товаром из справочника (по id, штрихкоду
/// или наименованию), пополняют партии и обновляют цену продажи. Если строка отмечена «на витрину»,
/// в журнал добавляется подтверждённое внутреннее перемещение со склада в торговый зал.
/// </summary>
public static class MobileStockIntakeOperations
{
    /// <param name="intakeId">
    /// Стабильный идентификатор документа внесения (один на список строк). Внутренние перемещения
    /// получают детерминированные id, выведенные из него, так что повторное применение того же
    /// документа даёт те же id записей журнала. null — случайные id.
    /// </param>
    public static Outcome Apply(
        ReferenceDataSnapshot snapshot,
        Guid storeId,
        IReadOnlyList<MobileStockIntakeRow> rows,
        DateTimeOffset nowUtc,
        Guid? intakeId = null)
    {
        // A null or empty list fails at once; a list of only blank-named rows passes here and
        // fails after the loop instead.
        if (rows is null || rows.Count == 0)
        {
            throw new LandeVioDomainException("Нет строк для внесения остатков.");
        }

        // Products and lots are copied into new lists so the input snapshot is never changed; the
        // result is a new snapshot built with a with-expression.
        var products = snapshot.Products.ToList();
        var lots = snapshot.Lots.ToList();
        // This list is index-aligned with products and is extended alongside it when a product is
        // created, so existingKeys[i] is always the name key of products[i].
        var existingKeys = products
            .Select(p => InventoryImportService.BuildProductMatchKey(p.NameRu, null))
            .ToList();

        var created = 0;
        var updated = 0;
        var lotsCreated = 0;
        var affected = new List<Guid>();
        var transfers = new List<StockTransfer>();
        // The counter advances only for floor-bound rows, so transfer ids depend on the order of
        // those rows within the document.
        var transferIndex = 0;

        foreach (var row in rows)
        {
            var name = row.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue; // пустая строка — просто пропускаем
            }

            // Validation runs after the blank-name skip, so a blank row with a bad quantity or
            // price is ignored rather than rejected.
            if (row.Quantity <= 0m)
            {
                throw new LandeVioDomainException($"Для «{name}» укажите количество больше нуля.");
            }

            if (row.SalePrice < 0m)
            {
                throw new LandeVioDomainException($"Для «{name}» цена продажи не может быть отрицательной.");
            }

            // A null cost passes this check and becomes a zero cost below.
            if (row.CostPrice is < 0m)
            {
                throw new LandeVioDomainException($"Для «{name}» закупочная цена не может быть отрицательной.");
            }

            var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
            var baseUnitName = string.IsNullOrWhiteSpace(row.BaseUnitName) ? "Штука" : row.BaseUnitName.Trim();
            // decimal.Round uses banker's rounding by default: 12.345 becomes 12.34 and 12.355
            // becomes 12.36. Cost keeps four decimals.
            var salePrice = new Money(decimal.Round(row.SalePrice, 2), "TJS");
            var costAmount = decimal.Round(row.CostPrice ?? 0m, 4);
            var costPrice = new Money(costAmount, "TJS");
            var matchKey = InventoryImportService.BuildProductMatchKey(name, null);

            var matchedIndex = -1;
            if (row.ProductId is { } pid)
            {
                matchedIndex = products.FindIndex(p => p.Id == pid);
            }

            if (matchedIndex < 0 && barcode is not null)
            {
                matchedIndex = products.FindIndex(p =>
                    string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
            }

            // An empty key skips name matching entirely, so such a row can only match by id or
            // barcode.
            if (matchedIndex < 0 && matchKey.Length > 0)
            {
                for (var index = 0; index < products.Count; index++)
                {
                    if (!string.Equals(existingKeys[index], matchKey, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var existingBarcode = (products[index].Barcode ?? string.Empty).Trim();
                    // A name match is rejected only when both the row and the product have
                    // barcodes and they differ; a missing barcode on either side still allows the
                    // match.
                    if (barcode is not null
                        && existingBarcode.Length > 0
                        && !string.Equals(existingBarcode, barcode, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // совпадение по ключу слишком слабое: другой штрихкод = другой товар
                    }

                    matchedIndex = index;
                    break;
                }
            }

            Product product;
            if (matchedIndex >= 0)
            {
                var existing = products[matchedIndex];
                // Units supplied in the row replace the whole unit list with fresh ids. Otherwise,
                // only the first existing unit is renamed and repriced. A product with no units
                // gets a single unit built from its BaseUnit.
                var units = row.Units is { Count: > 0 }
                    ? BuildUnits(existing.Id, baseUnitName, salePrice, row.Units)
                    : (existing.Units.Count > 0
                        ? existing.Units
                            .Select((u, i) => i == 0
                                ? u with { DisplayNameRu = baseUnitName, Price = salePrice, IsSellable = true }
                                : u)
                            .ToList()
                        : [new ProductUnit(Guid.NewGuid(), existing.Id, existing.BaseUnit, baseUnitName, 1m, true, salePrice)]);
                // The row's barcode and category overwrite the product's values only when present;
                // the sale price always overwrites the base price.
                product = existing with
                {
                    BasePrice = salePrice,
                    Barcode = barcode ?? existing.Barcode,
                    Category = string.IsNullOrWhiteSpace(row.Category) ? existing.Category : row.Category.Trim(),
                    Units = units
                };
                // The updated product is written back so later rows in the same document match it.
                products[matchedIndex] = product;
                updated++;
            }
            else
            {
                // A supplied id that matched no product is kept for the new product. The code
                // takes the first eight hex digits of the id, e.g. 3f2a9c1e-... gives
                // "OST-3F2A9C1E".
                var productId = row.ProductId ?? Guid.NewGuid();
                product = new Product(
                    productId,
                    storeId,
                    "OST-" + productId.ToString("N")[..8].ToUpperInvariant(),
                    name,
                    barcode,
                    UnitKind.Piece,
                    salePrice,
                    string.Empty,
                    BuildUnits(productId, baseUnitName, salePrice, row.Units))
                {
                    Category = string.IsNullOrWhiteSpace(row.Category) ? null : row.Category.Trim()
                };
                products.Add(product);
                existingKeys.Add(matchKey);
                created++;
            }

            // Партия в базовых единицах с выбранным сроком годности и номером партии:
            // совпадающая партия пополняется (со взвешенной закупочной ценой), иначе — новая.
            affected.Add(product.Id);
            var batchNumber = string.IsNullOrWhiteSpace(row.BatchNumber) ? null : row.BatchNumber.Trim();
            // A null batch number on both sides counts as equal, and the expiration must match
            // exactly, including when both are null.
            var lotIndex = lots.FindIndex(l =>
                l.ProductId == product.Id
                && l.ExpirationDate == row.Expiration
                && string.Equals(l.BatchNumber, batchNumber, StringComparison.OrdinalIgnoreCase));
            if (lotIndex >= 0)
            {
                var existing = lots[lotIndex];
                var total = existing.QuantityBase + row.Quantity;
                // Weighted cost example: 10 units at 2.00 plus 5 at 3.50 gives (20 + 17.5) / 15 =
                // 2.5. If either cost is zero, the positive one wins, and a zero row cost keeps
                // the existing cost.
                var merged = costAmount > 0m && existing.UnitCost.Amount > 0m
                    ? new Money(
                        decimal.Round((existing.QuantityBase * existing.UnitCost.Amount + row.Quantity * costAmount) / total, 4),
                        "TJS")
                    : (costAmount > 0m ? costPrice : existing.UnitCost);
                lots[lotIndex] = existing with { QuantityBase = total, UnitCost = merged };
            }
            else
            {
                // A new lot takes the row cost as is, which may be zero, and is received at
                // nowUtc.
                lots.Add(new InventoryLot(
                    Guid.NewGuid(),
                    storeId,
                    product.Id,
                    batchNumber,
                    row.Expiration,
                    row.Quantity,
                    costPrice,
                    nowUtc));
                lotsCreated++;
            }

            // The transfer moves the full row quantity with no availability check and no user.
            if (row.ToSalesFloor)
            {
                transfers.Add(new StockTransfer(
                    DeterministicTransferId(intakeId, transferIndex++),
                    storeId,
                    product.Id,
                    product.NameRu,
                    StockLocation.Warehouse,
                    StockLocation.Floor,
                    row.Quantity,
                    TransferStatus.Confirmed,
                    nowUtc,
                    null,
                    nowUtc));
            }
        }

        // Every non-blank row either creates or updates a product, so this throws only when every
        // row had a blank name.
        if (created == 0 && updated == 0 && lotsCreated == 0)
        {
            throw new LandeVioDomainException("Ни одна строка не была внесена: проверьте названия товаров.");
        }

        // With no new transfers, the original list reference is kept, even if it is null;
        // otherwise a null list counts as empty before appending.
        var transferList = transfers.Count == 0
            ? snapshot.StockTransfers
            : [.. snapshot.StockTransfers ?? [], .. transfers];

        return new Outcome(
            snapshot with { Products = products, Lots = lots, StockTransfers = transferList },
            created,
            updated,
            lotsCreated,
            affected);
    }

    /// <summary>
    /// Детерминированный id внутреннего перемещения: первые три байта id документа XOR индекс
    /// перемещения, последний байт XOR 0x5F, так что повторное применение одного документа даёт
    /// те же id. Без id документа — новый случайный id.
    /// </summary>
    private static Guid DeterministicTransferId(Guid? intakeId, int index)
    {
        // Without a document id, repeated application yields new random transfer ids each time.
        if (intakeId is not { } id)
        {
            return Guid.NewGuid();
        }

        // The low 24 bits of the index are XORed into the first three bytes. For example, index
        // 300 (0x12C) flips byte 0 by 0x2C and byte 1 by 0x01. Indexes above 2^24 − 1 wrap. The
        // last-byte flip keeps index 0 distinct from the document id itself.
        var bytes = id.ToByteArray();
        bytes[0] ^= (byte)index;
        bytes[1] ^= (byte)(index >> 8);
        bytes[2] ^= (byte)(index >> 16);
        bytes[15] ^= 0x5F;
        return new Guid(bytes);
    }

    /// <summary>
    /// Extra units take these kinds in order of appearance, so a product can have at most one base
    /// unit plus six extras.
    /// </summary>
    private static readonly UnitKind[] ExtraUnitKinds =
    [
        UnitKind.Pack, UnitKind.Box, UnitKind.Case, UnitKind.Bottle, UnitKind.Jar, UnitKind.Syrup
    ];

    private static List<ProductUnit> BuildUnits(Guid productId, string baseUnitName, Money basePrice, IReadOnlyList<MobileStockIntakeUnit>? extra)
    {
        // The base unit is always a sellable Piece with factor 1 at the sale price, whatever the
        // row's unit name says.
        var units = new List<ProductUnit>
        {
            new(Guid.NewGuid(), productId, UnitKind.Piece, baseUnitName, 1m, true, basePrice)
        };

        if (extra is { Count: > 0 })
        {
            var kindIndex = 0;
            foreach (var unit in extra)
            {
                // One invalid unit throws, which aborts the whole Apply; no partial snapshot is
                // returned.
                if (string.IsNullOrWhiteSpace(unit.Name) || unit.FactorToBase <= 0m || unit.Price < 0m)
                {
                    throw new LandeVioDomainException("Каждая единица должна иметь название, положительный коэффициент и неотрицательную цену.");
                }

                if (kindIndex >= ExtraUnitKinds.Length)
                {
                    throw new LandeVioDomainException($"Слишком много единиц измерения (максимум {ExtraUnitKinds.Length + 1}).");
                }

                units.Add(new ProductUnit(
                    Guid.NewGuid(),
                    productId,
                    ExtraUnitKinds[kindIndex++],
                    unit.Name.Trim(),
                    unit.FactorToBase,
                    unit.IsSellable,
                    new Money(decimal.Round(unit.Price, 2), "TJS")));
            }
        }

        return units;
    }

    /// <summary>
    /// AffectedProductIds has one entry per processed row, so it repeats an id when several rows
    /// hit the same product.
    /// </summary>
    public sealed record Outcome(
        ReferenceDataSnapshot Snapshot,
        int ProductsCreated,
        int ProductsUpdated,
        int LotsCreated,
        IReadOnlyList<Guid> AffectedProductIds);
}

/*
 * Assigns each product measurement to a UnitKind slot, keeps the primary sell price, generates
 * supplier SKUs, saves supplier payables with an optional initial payment, compares two products,
 * and exports report rows to an .xlsx file. NormalizeProductMeasurementSlots and
 * ChooseMeasurementSlot both rank slots through PreferredUnitSlot, which tries GuessUnitKind
 * keywords first and then the conversion factor, and use FindUnitIndex to find conflicts. The
 * comparison reads the window's lots, completedSales, supplierItems and suppliers and fills
 * CompareRows and CompareMetricRows. BuildReportExportRows later reads CompareMetricRows, so an
 * export includes comparison rows only after a comparison has been filled.
 */
using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Timer = System.Threading.Timer;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Makes one pass over a copied unit list. Each unit moves to its preferred slot if that slot
    /// is free. If the slot is taken, the two units swap only when the occupant prefers the slot
    /// the current unit holds. Otherwise the unit stays where it is. For example, "коробка" (factor
    /// 10) in Tablet and "таблетка" in Box: index 0 prefers Box, index 1 prefers Tablet, so they
    /// swap. Index 1 then already matches and is skipped.
    /// </summary>
    private static Product NormalizeProductMeasurementSlots(Product product)
    {
        var units = product.Units.ToList();
        for (var index = 0; index < units.Count; index++)
        {
            var preferred = PreferredUnitSlot(units[index].DisplayNameRu, units[index].FactorToBase);
            if (units[index].Unit == preferred)
            {
                continue;
            }

            // Passing the current index keeps the unit from matching its own slot.
            var occupiedIndex = FindUnitIndex(units, preferred, index);
            if (occupiedIndex < 0)
            {
                units[index] = units[index] with { Unit = preferred };
                continue;
            }

            var occupiedPreferred = PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase);
            // The swap happens only if it puts both rows in their preferred slots. Otherwise both
            // stay put, so no unit is pushed into a slot it doesn't fit.
            if (occupiedPreferred == units[index].Unit)
            {
                var oldUnit = units[index].Unit;
                units[occupiedIndex] = units[occupiedIndex] with { Unit = oldUnit };
                units[index] = units[index] with { Unit = preferred };
            }
        }

        return product with { Units = units };
    }

    /// <summary>
    /// Returns the slot for a new measurement (existingIndex &lt; 0) or an edited one. It may
    /// reassign another row's Unit directly inside the caller's list. Cases are checked in order:
    /// keep the current slot, take a free preferred slot, swap or keep when editing, move a
    /// misplaced occupant out when adding, then fall back to any free slot.
    /// </summary>
    private static UnitKind ChooseMeasurementSlot(List<ProductUnit> units, int existingIndex, string measurementName, decimal factorToBase)
    {
        var preferred = PreferredUnitSlot(measurementName, factorToBase);
        if (existingIndex >= 0 && units[existingIndex].Unit == preferred)
        {
            return preferred;
        }

        // The edited row is excluded so its own slot does not count as occupied.
        var occupiedIndex = FindUnitIndex(units, preferred, existingIndex);
        if (occupiedIndex < 0)
        {
            return preferred;
        }

        if (existingIndex >= 0)
        {
            var existingUnit = units[existingIndex].Unit;
            if (PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase) == existingUnit)
            {
                // Editing an existing measurement into the opposite semantic slot should be natural:
                // if a curated editor asks for an alternate selling unit, we swap the occupied row instead of blocking the edit.
                units[occupiedIndex] = units[occupiedIndex] with { Unit = existingUnit };
                return preferred;
            }

            // If a swap wouldn't suit the occupant, the edit keeps its current slot instead of
            // failing.
            return existingUnit;
        }

        // For a new measurement, the occupant is moved only to its own preferred slot and only
        // when that slot is free. Example: a new "блистер" wants Blister, which a "коробка" row
        // holds. If Box is free, that row moves to Box and Blister is returned.
        var occupiedPreferred = PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase);
        if (occupiedPreferred != preferred && FindUnitIndex(units, occupiedPreferred) < 0)
        {
            units[occupiedIndex] = units[occupiedIndex] with { Unit = occupiedPreferred };
            return preferred;
        }

        var used = units.Select(x => x.Unit).ToHashSet();
        // Here any keyword-guessed kind equals the already occupied preferred slot. In practice
        // this takes the first unused UnitKind in enum declaration order.
        if (TryChooseUnitSlot(measurementName, used, out var inferredSlot))
        {
            return inferredSlot;
        }

        // Reached only when every UnitKind value is already used by some unit.
        throw new InvalidOperationException("у товара уже заняты все типы единиц. Удалите ненужную единицу на складе и повторите.");
    }

    /// <summary>
    /// Linear scan that returns the first matching index, or -1. The default exceptIndex of -1
    /// excludes no row.
    /// </summary>
    private static int FindUnitIndex(IReadOnlyList<ProductUnit> units, UnitKind unit, int exceptIndex = -1)
    {
        for (var i = 0; i < units.Count; i++)
        {
            if (i != exceptIndex && units[i].Unit == unit)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A keyword match wins. With no match, a factor above 1 gives Box, and anything else (1, 0 or
    /// negative) gives Tablet. Example: an unrecognised name with factor 20 gives Box, and with
    /// factor 1 gives Tablet.
    /// </summary>
    private static UnitKind PreferredUnitSlot(string measurementName, decimal factorToBase)
        => GuessUnitKind(measurementName) ?? (factorToBase > 1m ? UnitKind.Box : UnitKind.Tablet);

    /// <summary>
    /// Returns false with Tablet as a placeholder only when every enum value is in the used set.
    /// </summary>
    private static bool TryChooseUnitSlot(string measurementName, IReadOnlySet<UnitKind> used, out UnitKind unit)
    {
        var inferred = GuessUnitKind(measurementName);
        if (inferred is not null && !used.Contains(inferred.Value))
        {
            unit = inferred.Value;
            return true;
        }

        foreach (var slot in Enum.GetValues<UnitKind>())
        {
            if (used.Contains(slot))
            {
                continue;
            }

            unit = slot;
            return true;
        }

        unit = UnitKind.Tablet;
        return false;
    }

    /// <summary>
    /// Ordinal substring checks on the lowercased name, where the first group that matches wins. So
    /// "коробка таблеток" gives Box, and "флакон 100 мл" gives Bottle, because the Ml check runs
    /// after Bottle. Piece words map to Tablet. Returns null when nothing matches, which leaves the
    /// choice to the factor fallback.
    /// </summary>
    private static UnitKind? GuessUnitKind(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();
        if (normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal)
            || normalized.Contains("упак", StringComparison.Ordinal)
            || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal)
            || normalized.Contains("қут", StringComparison.Ordinal)
            || normalized.Contains("кут", StringComparison.Ordinal))
        {
            return UnitKind.Box;
        }

        if (normalized.Contains("blister", StringComparison.Ordinal) || normalized.Contains("блистер", StringComparison.Ordinal))
        {
            return UnitKind.Blister;
        }

        if (normalized.Contains("tablet", StringComparison.Ordinal)
            || normalized.Contains("таб", StringComparison.Ordinal)
            || normalized.Contains("ҳаб", StringComparison.Ordinal)
            || normalized.Contains("хаб", StringComparison.Ordinal))
        {
            return UnitKind.Tablet;
        }

        if (normalized.Contains("bottle", StringComparison.Ordinal)
            || normalized.Contains("флакон", StringComparison.Ordinal)
            || normalized.Contains("бут", StringComparison.Ordinal)
            || normalized.Contains("шиша", StringComparison.Ordinal))
        {
            return UnitKind.Bottle;
        }

        if (normalized.Contains("ml", StringComparison.Ordinal) || normalized.Contains("мл", StringComparison.Ordinal))
        {
            return UnitKind.Ml;
        }

        if (normalized.Contains("piece", StringComparison.Ordinal)
            || normalized.Contains("штук", StringComparison.Ordinal)
            || normalized.Contains("дона", StringComparison.Ordinal))
        {
            return UnitKind.Tablet;
        }

        return null;
    }

    /// <summary>
    /// Uses the first sellable unit's price, then BasePrice, and 0 for a null product.
    /// </summary>
    private static decimal PrimarySellPrice(Product? product)
        => product?.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount ?? product?.BasePrice.Amount ?? 0m;

    /// <summary>
    /// Changes only the first sellable unit. If none exists, it adds a sellable base-unit row with
    /// factor 1. BasePrice is set too, so PrimarySellPrice returns the new price in both cases.
    /// </summary>
    private static Product UpdatePrimarySellPrice(Product product, Money salePrice)
    {
        var units = product.Units.ToList();
        var sellableIndex = units.FindIndex(x => x.IsSellable);
        if (sellableIndex >= 0)
        {
            units[sellableIndex] = units[sellableIndex] with { Price = salePrice };
        }
        else
        {
            units.Add(new ProductUnit(Guid.NewGuid(), product.Id, product.BaseUnit, UnitLabel(product.BaseUnit), 1m, true, salePrice));
        }

        return product with { BasePrice = salePrice, Units = units };
    }

    /// <summary>
    /// Tries SUP-#### starting at products.Count + 1 and returns the first code not used by any
    /// SKU, ignoring case. Example: 3 products with SUP-0004 taken gives SUP-0005. Each candidate
    /// rescans every product.
    /// </summary>
    private string NextSupplierSku()
    {
        for (var number = products.Count + 1; number < products.Count + 10_000; number++)
        {
            var candidate = $"SUP-{number:0000}";
            if (products.All(x => !string.Equals(x.Sku, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }

        // After 9,999 taken candidates, it uses "SUP-" plus the first 8 hex digits of a new GUID,
        // cut to 12 characters and uppercased.
        return $"SUP-{Guid.NewGuid():N}"[..12].ToUpperInvariant();
    }

    /// <summary>
    /// The payable is saved as fully unpaid first, with PaidAmount zero and RemainingAmount equal
    /// to the original amount. A positive initial amount is then saved as a separate supplier
    /// payment and an expense finance entry with the same timestamp. A zero or negative paid amount
    /// saves only the payable.
    /// </summary>
    private async Task PersistSupplierPayableWithInitialPaymentAsync(SupplierPayable payable, Supplier supplier, string note)
    {
        var initialPaid = payable.PaidAmount;
        var openPayable = payable with
        {
            PaidAmount = Money.Zero(payable.OriginalAmount.Currency),
            RemainingAmount = payable.OriginalAmount,
            Status = InvoicePaymentStatus.Unpaid
        };
        await operationalStore.UpsertSupplierPayableAsync(openPayable);

        if (initialPaid.Amount <= 0m)
        {
            return;
        }

        var payment = new SupplierPayment(Guid.NewGuid(), storeId, supplier.Id, payable.PurchaseInvoiceId, initialPaid, DateTimeOffset.UtcNow, currentUser.Id, note);
        await operationalStore.AddSupplierPaymentAsync(payment);
        await operationalStore.AddFinanceEntryAsync(new FinanceEntry(Guid.NewGuid(), storeId, FinanceEntryKind.Expense, $"Оплата поставщику: {supplier.Name}", initialPaid, note, payment.OccurredAtUtc, currentUser.Id));
    }

    /// <summary>
    /// Clears both comparison collections before refilling them, so repeated comparisons don't pile
    /// up rows.
    /// </summary>
    private void FillProductComparison(Product first, Product second)
    {
        CompareRows.Clear();
        CompareMetricRows.Clear();

        var firstSold = ProductSoldQuantity(first.Id);
        var secondSold = ProductSoldQuantity(second.Id);
        var firstStock = lots.Where(x => x.ProductId == first.Id).Sum(x => x.QuantityBase);
        var secondStock = lots.Where(x => x.ProductId == second.Id).Sum(x => x.QuantityBase);
        var firstExpiry = NextExpiration(first.Id);
        var secondExpiry = NextExpiration(second.Id);
        var firstPurchase = ReferencePurchasePrice(first.Id);
        var secondPurchase = ReferencePurchasePrice(second.Id);
        var firstSale = PrimarySellPrice(first);
        var secondSale = PrimarySellPrice(second);
        // Margin is the POS price minus the reference purchase price, so it can be negative.
        var firstMargin = firstSale - firstPurchase;
        var secondMargin = secondSale - secondPurchase;
        var firstExpiryDays = ExpiryDays(firstExpiry);
        var secondExpiryDays = ExpiryDays(secondExpiry);
        var firstSupplier = BestSupplierName(first.Id);
        var secondSupplier = BestSupplierName(second.Id);

        ComparisonTitleText.Text = $"{first.NameRu} / {second.NameRu}";
        ComparisonSummaryText.Text = $"Лучше по продажам: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}. Лучше по марже: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}. Дешевле закупка: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}.";

        CompareRows.Add($"{first.NameRu} ↔ {second.NameRu}");
        CompareRows.Add($"Срок годности: {DisplayExpiry(firstExpiry)} / {DisplayExpiry(secondExpiry)} · лучше: {BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry)}");
        CompareRows.Add($"Скорость продаж: {firstSold:0.###} / {secondSold:0.###} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}");
        CompareRows.Add($"Остаток: {firstStock:0.###} / {secondStock:0.###} · меньше заморожено: {BetterLower(first.NameRu, second.NameRu, firstStock, secondStock)}");
        CompareRows.Add($"Закупочная цена: {firstPurchase:0.00} / {secondPurchase:0.00} · дешевле: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}");
        CompareRows.Add($"Мин. цена в POS: {firstSale:0.00} / {secondSale:0.00}");
        CompareRows.Add($"Маржа по справочной цене: {firstMargin:0.00} / {secondMargin:0.00} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}");

        AddMetricRow("Срок годности", DisplayExpiry(firstExpiry), DisplayExpiry(secondExpiry), firstExpiryDays, secondExpiryDays, BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry), "Позже срок обычно безопаснее для новой закупки.");
        AddMetricRow("Скорость продаж", $"{firstSold:0.###}", $"{secondSold:0.###}", firstSold, secondSold, BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold), "Больше продаж означает быстрее оборот денег.");
        AddMetricRow("Остаток", $"{firstStock:0.###}", $"{secondStock:0.###}", firstStock, secondStock, BetterLower(first.NameRu, second.NameRu, firstStock, secondStock), "Меньший остаток означает меньше замороженного товара.");
        AddMetricRow("Закупочная цена", $"{firstPurchase:0.00} TJS", $"{secondPurchase:0.00} TJS", firstPurchase, secondPurchase, BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase), $"Поставщики: {firstSupplier} / {secondSupplier}.");
        AddMetricRow("Цена POS", $"{firstSale:0.00} TJS", $"{secondSale:0.00} TJS", firstSale, secondSale, BetterHigher(first.NameRu, second.NameRu, firstSale, secondSale), "Показывает текущую цену продажи в кассе.");
        AddMetricRow("Маржа", $"{firstMargin:0.00} TJS", $"{secondMargin:0.00} TJS", firstMargin, secondMargin, BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin), "Разница между POS ценой и справочной закупочной ценой.");

        // Bars are scaled against the larger absolute value of the two metrics. Example: 30 and
        // -60 give a maximum of 60, so Percent gets (30, 60) and (60, 60). When both are zero,
        // both bars are 0.
        void AddMetricRow(string metric, string firstValue, string secondValue, decimal firstMetric, decimal secondMetric, string winner, string recommendation)
        {
            var maxMetric = Math.Max(Math.Abs(firstMetric), Math.Abs(secondMetric));
            CompareMetricRows.Add(new ComparisonMetricRow(
                metric,
                ShortProductName(first.NameRu),
                ShortProductName(second.NameRu),
                firstValue,
                secondValue,
                $"Лучше: {winner}",
                maxMetric <= 0m ? 0 : Percent(Math.Abs(firstMetric), maxMetric),
                maxMetric <= 0m ? 0 : Percent(Math.Abs(secondMetric), maxMetric),
                recommendation));
        }
    }

    /// <summary>
    /// Sums quantities of Sale-kind lines across all completed sales, with no time window.
    /// </summary>
    private decimal ProductSoldQuantity(Guid productId)
        => completedSales.SelectMany(x => x.Lines).Where(x => x.ProductId == productId && x.Kind == SaleLineKind.Sale).Sum(x => x.Quantity);

    /// <summary>
    /// Days until expiry, clamped at 0. A missing expiry also gives 0, so expired and missing lots
    /// draw the same bar.
    /// </summary>
    private static decimal ExpiryDays(DateOnly? expiry)
        => expiry is null ? 0m : Math.Max(0, expiry.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber);

    /// <summary>
    /// Picks the cheapest active supplier item, with ties going to the earlier item in the list.
    /// Returns "нет поставщика" when the product has no active item, and "поставщик" when that
    /// supplier's record isn't found.
    /// </summary>
    private string BestSupplierName(Guid productId)
    {
        var supplierItem = supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .OrderBy(x => x.PurchasePrice.Amount)
            .FirstOrDefault();
        if (supplierItem is null)
        {
            return "нет поставщика";
        }

        return suppliers.FirstOrDefault(supplier => supplier.Id == supplierItem.SupplierId)?.Name ?? "поставщик";
    }

    /// <summary>
    /// Names longer than 18 characters become 17 characters plus "…", so the result stays 18
    /// characters long.
    /// </summary>
    private static string ShortProductName(string name)
        => name.Length <= 18 ? name : name[..17] + "…";

    private static string DisplayExpiry(DateOnly? value)
        => value?.ToString("dd.MM.yyyy") ?? "нет партии";

    /// <summary>
    /// Equal values give "равно" instead of naming either product.
    /// </summary>
    private static string BetterHigher(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first > second ? firstName : secondName;

    private static string BetterLower(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first < second ? firstName : secondName;

    /// <summary>
    /// A missing date counts as worse than any date, and two missing dates count as equal.
    /// </summary>
    private static string BetterLater(string firstName, string secondName, DateOnly? first, DateOnly? second)
        => first == second ? "равно" : first is null ? secondName : second is null ? firstName : first > second ? firstName : secondName;

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string DefaultIfEmpty(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// The handler returns quietly if the save dialog is cancelled.
    /// </summary>
    private async void ExportExcelReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("Excel отчет", ".xlsx", "Excel workbook");
        if (file is null)
        {
            return;
        }

        await WriteExcelReportAsync(file, BuildReportExportRows());
        PlaySuccessAnimation("Excel отчет готов");
        ShowAction($"Excel отчет сохранен: {file.Name}.");
    }

    /// <summary>
    /// WinUI desktop pickers need the window handle set through InitializeWithWindow before they
    /// are shown. The suggested file name uses a local-time timestamp.
    /// </summary>
    private async Task<StorageFile?> PickReportSaveFileAsync(string title, string extension, string typeName)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = $"LandeVio-отчет-{DateTime.Now:yyyyMMdd-HHmmss}"
        };
        picker.FileTypeChoices.Add(typeName, [extension]);
        picker.FileTypeChoices.Add("Все файлы", [".*"]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    /// <summary>
    /// Builds a dated header row, then the current contents of each report collection in a fixed
    /// section order.
    /// </summary>
    private List<ReportExportRow> BuildReportExportRows()
    {
        var rows = new List<ReportExportRow> { new("Информация", "Дата", DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"), "LANDEVIO") };
        rows.AddRange(ReportRows.Select(row => new ReportExportRow("Отчеты", row, string.Empty, string.Empty)));
        rows.AddRange(MonthlySalesRows.Select(row => new ReportExportRow("Продажи по месяцам", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ProductSalesRows.Select(row => new ReportExportRow("Лучшие товары", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(SupplierSalesRows.Select(row => new ReportExportRow("Поставщики", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ExpiryRiskRows.Select(row => new ReportExportRow("Сроки годности", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(CompareMetricRows.Select(row => new ReportExportRow("Сравнение", row.Metric, $"{row.FirstLabel}: {row.FirstValue}; {row.SecondLabel}: {row.SecondValue}", $"{row.WinnerText}. {row.Recommendation}")));
        return rows;
    }

    /// <summary>
    /// Writes one sheet named "Отчет". It holds a title row, an empty row, then one row per report
    /// entry with section, label, value and detail.
    /// </summary>
    private static async Task WriteExcelReportAsync(StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        await using var stream = await file.OpenStreamForWriteAsync();
        // Truncates the file so that overwriting a longer file leaves no stale trailing bytes in
        // the package.
        stream.SetLength(0);
        using SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();

        sheetData.Append(CreateExcelRow("LANDEVIO OWNER REPORT"));
        sheetData.Append(CreateExcelRow(string.Empty));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Label, row.Value, row.Detail));
        }

        worksheetPart.Worksheet = new Worksheet(sheetData);
        Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
        // The sheet is linked to its worksheet part through the relationship id from GetIdOfPart.
        // The Sheets element must exist on the workbook before saving.
        sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1U, Name = "Отчет" });
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Writes each value as an inline string, so no shared string table is needed. A null value
    /// becomes an empty cell, and no cell references are set.
    /// </summary>
    private static Row CreateExcelRow(params string[] values)
    {
        var row = new Row();
        foreach (var value in values)
        {
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? string.Empty))
            });
        }

        return row;
    }
}

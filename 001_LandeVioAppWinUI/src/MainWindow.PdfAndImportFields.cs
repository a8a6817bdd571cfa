/*
 * Builds a paged PDF report by hand and reads supplier spreadsheets into products for import.
 * BuildPdfReport turns report rows into text lines, splits them into pages and numbers each PDF
 * object. BuildPdfDocument then writes those objects in key order while recording the byte offsets
 * its cross-reference table needs. On the import side, ReadWorksheetGrid flattens a worksheet into
 * rows of trimmed cell strings. ResolveImportedProduct updates a matched product or creates a new
 * one, changing the shared products list and registering each result in the resolution index so
 * later rows in the same import find it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application;
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Build a readable PDF report without external document dependencies.
    private static byte[] BuildPdfReport(IReadOnlyList<ReportExportRow> rows)
    {
        // The title, a local timestamp and a blank line count toward the 38 lines of the first
        // page.
        var lines = new List<string>
        {
            "LANDEVIO отчет",
            DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"),
            string.Empty
        };
        // The Detail column is appended only when it has text, so rows without it end at Value.
        lines.AddRange(rows.Select(row => string.IsNullOrWhiteSpace(row.Detail)
            ? $"{row.Section} | {row.Metric} | {row.Value}"
            : $"{row.Section} | {row.Metric} | {row.Value} | {row.Detail}"));
        // With 80 rows plus the three header lines, the 83 lines split into pages of 38, 38 and 7.
        var pages = lines.Chunk(38).ToList();
        // Objects 1, 3 and 4 are fixed here; object 2 (the page tree) is added after the loop
        // because it must list every page object.
        var objects = new SortedDictionary<int, byte[]>
        {
            [1] = PdfAscii("<< /Type /Catalog /Pages 2 0 R >>"),
            [3] = PdfAscii("<< /Type /Font /Subtype /Type0 /BaseFont /ArialMT /Encoding /Identity-H /DescendantFonts [4 0 R] >>"),
            [4] = PdfAscii("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /ArialMT /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /DW 500 >>")
        };
        var pageReferences = new List<string>();
        // Numbering starts after the fixed objects, and each page takes two numbers, content
        // first. Two pages therefore use objects 5 and 6, then 7 and 8.
        var nextObject = 5;
        foreach (var page in pages)
        {
            var contentObject = nextObject++;
            var pageObject = nextObject++;
            var content = BuildPdfPageContent(page);
            // The page content is pure ASCII, so its byte length equals the value used for
            // /Length.
            objects[contentObject] = PdfConcat(PdfAscii($"<< /Length {content.Length} >>\nstream\n"), content, PdfAscii("\nendstream"));
            // A 595 by 842 point media box is A4 portrait, and F1 points to the Type0 font in
            // object 3.
            objects[pageObject] = PdfAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObject} 0 R >>");
            pageReferences.Add($"{pageObject} 0 R");
        }
        // SortedDictionary emits objects by number, so adding object 2 last still writes it
        // second.
        objects[2] = PdfAscii($"<< /Type /Pages /Kids [{string.Join(' ', pageReferences)}] /Count {pageReferences.Count} >>");
        return BuildPdfDocument(objects);
    }

    // Draw text operations for one PDF page using UTF-16 strings encoded as Unicode hex.
    private static byte[] BuildPdfPageContent(IEnumerable<string> lines)
    {
        var content = new StringBuilder();
        // Text starts at x 50, y 800 in 10 point F1 with 14 point leading. Each T* below moves
        // down 14 points, so the 38th line sits at y 282.
        content.Append("BT\n/F1 10 Tf\n50 800 Td\n14 TL\n");
        foreach (var line in lines)
        {
            // Lines longer than 120 characters are cut to that length. The slice
            // counts UTF-16 code units, so it can split a surrogate pair.
            content.Append(ToPdfHex(line.Length > 120 ? line[..120] : line));
            content.Append(" Tj\nT*\n");
        }
        content.Append("ET\n");
        // Every appended part is ASCII syntax or hex digits, so ASCII encoding loses nothing.
        return Encoding.ASCII.GetBytes(content.ToString());
    }

    // Assemble a complete PDF file and cross-reference table.
    private static byte[] BuildPdfDocument(SortedDictionary<int, byte[]> objects)
    {
        using var stream = new MemoryStream();
        WritePdfAscii(stream, "%PDF-1.7\n%âãÏÓ\n");
        var offsets = new Dictionary<int, long>();
        foreach (var item in objects)
        {
            // The offset is taken before the "n 0 obj" header because the xref entry must point at
            // that header.
            offsets[item.Key] = stream.Position;
            WritePdfAscii(stream, $"{item.Key} 0 obj\n");
            stream.Write(item.Value);
            WritePdfAscii(stream, "\nendobj\n");
        }
        var xrefOffset = stream.Position;
        // Object numbers must run from 1 to the highest key without gaps, since the loop below
        // looks up every number in that range.
        var size = objects.Keys.Max() + 1;
        // Entry 0 is the standard free-list head, so the table covers the numbers 0 to size minus
        // 1.
        WritePdfAscii(stream, $"xref\n0 {size}\n0000000000 65535 f \n");
        for (var i = 1; i < size; i++)
        {
            // Each offset is padded to ten digits, so every entry keeps the fixed 20-byte layout
            // that includes its trailing space and newline.
            WritePdfAscii(stream, $"{offsets[i]:0000000000} 00000 n \n");
        }
        // startxref gives the byte position of the xref keyword captured before the table was
        // written.
        WritePdfAscii(stream, $"trailer\n<< /Size {size} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");
        return stream.ToArray();
    }

    // Encode text for the embedded Unicode font.
    private static string ToPdfHex(string text)
    {
        // Line breaks become spaces so text cannot break the content stream. The text is then
        // written as big-endian UTF-16 after U+FEFF, so "A" becomes <FEFF0041>.
        var bytes = Encoding.BigEndianUnicode.GetBytes("\uFEFF" + text.Replace('\r', ' ').Replace('\n', ' '));
        return "<" + Convert.ToHexString(bytes) + ">";
    }

    // Convert a static ASCII string to ASCII bytes.
    private static byte[] PdfAscii(string value) => Encoding.ASCII.GetBytes(value);

    // Join PDF object fragments while preserving arbitrary binary content.
    private static byte[] PdfConcat(params byte[][] parts)
    {
        // The output buffer is sized to the total length of all parts, and each part is then
        // copied in order behind the previous one.
        var result = new byte[parts.Sum(x => x.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }

    // Write syntax-only PDF ASCII to a stream for reliable offset tracking.
    private static void WritePdfAscii(Stream stream, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }

    // Show a searchable column picker when automatic detection is uncertain.

    // Allow review and repair of parsed rows, then surface any rows still missing required fields.

    // Add presentation and pickers as left/right grid cells.
    private static void AddImportField(Grid grid, FrameworkElement element, int row, int column)
    {
        // The row and column attached properties are set on the element before it joins the grid.
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private Product ResolveImportedProduct(ImportReviewRow row, decimal salePrice, ImportProductResolutionIndex resolutionIndex)
    {
        // The index decides the match, and the lookup maps a matched id back to the current entry
        // in products. Without that entry, a new product is created below.
        var existingProduct = resolutionIndex.Resolve(row, matchedId => products.FirstOrDefault(product => product.Id == matchedId));
        // Preserve the operator-confirmed target without creating a parallel article.

        if (existingProduct is not null)
        {
            // A zero or negative sale price keeps the product's existing primary sell price.
            var updatedPrice = salePrice > 0 ? salePrice : PrimarySellPrice(existingProduct);
            var purchaseFactor = ImportPackageFactor(row);
            var purchaseMeasurement = ImportMeasurementName(row, purchaseFactor);
            // A row marked NewProduct that still resolved to an existing product keeps that
            // product's name. Other match kinds take the row's name unless it is empty.
            var updatedName = row.MatchKind != ImportMatchKind.NewProduct ? DefaultIfEmpty(row.Name, existingProduct.NameRu) : existingProduct.NameRu;
            var updatedProduct = existingProduct with
            {
                NameRu = updatedName,
                Barcode = NullIfWhiteSpace(row.Barcode) ?? existingProduct.Barcode,
                Manufacturer = DefaultIfEmpty(row.Manufacturer, existingProduct.Manufacturer),
                Category = NullIfWhiteSpace(row.Category) ?? existingProduct.Category
            };
            // The list is rebuilt with the updated record in place of the old one, because records
            // are immutable.
            products = products.Select(product => product.Id == updatedProduct.Id ? updatedProduct : product).ToList();
            // The price is rounded to two decimals. The product returned by the measurement
            // update, not updatedProduct, is the one registered and returned.
            var refreshedProduct = AddOrUpdateProductMeasurement(updatedProduct, purchaseMeasurement, Money.Somoni(Math.Round(updatedPrice, 2)), purchaseFactor);
            resolutionIndex.Register(refreshedProduct);
            return refreshedProduct;
        }

        var productId = Guid.NewGuid();
        var sellPrice = Money.Somoni(Math.Round(salePrice, 2));
        var quantityFactor = ImportPackageFactor(row);
        var measurementName = ImportMeasurementName(row, quantityFactor);
        var unitSlot = PreferredUnitSlot(measurementName, quantityFactor);
        // A new product gets one unit, flagged with true and priced at the sale price. Its unit
        // kind is Piece and its SKU comes from NextSupplierSku.
        var product = new Product(
            productId,
            storeId,
            NextSupplierSku(),
            row.Name.Trim(),
            NullIfWhiteSpace(row.Barcode),
            UnitKind.Piece,
            sellPrice,
            row.Manufacturer.Trim(),
            new[] { new ProductUnit(Guid.NewGuid(), productId, unitSlot, measurementName, quantityFactor, true, sellPrice) }) { Category = NullIfWhiteSpace(row.Category) };
        products.Add(product);
        // Register the new product so later rows resolve to it instead of creating another one.
        resolutionIndex.Register(product);
        return product;
    }

    // Excel row counts only become inventory quantities after the package multiplier is applied.

    private decimal ImportPackageFactor(ImportReviewRow row) => inventoryImportService.TryParsePackageCount(row.PackageCountText, out var count) && count > 1 ? count : 1m;

    // A supplier-provided package count is stronger evidence than the free-form unit word.
    private static string ImportMeasurementName(ImportReviewRow row, decimal packageFactor)
    {
        var measurementName = row.Measurement?.Trim();
        // Only a whole package count above 1 overrides the unit word, and only when that word is
        // blank or does not look like a package. A count of 12 with "шт" gives the package name
        // for 12, "упак" is kept as it is, and 2.5 falls through.
        if (packageFactor > 1 && packageFactor == decimal.Truncate(packageFactor) && (string.IsNullOrWhiteSpace(measurementName) || !LooksLikePackageMeasurement(measurementName)))
        {
            return PackageMeasurementName((int)packageFactor);
        }

        // Without a usable package count, a blank unit defaults to "Штука".
        return DefaultIfEmpty(measurementName, "Штука");
    }

    private static bool LooksLikePackageMeasurement(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();
        // Matching uses ordinal substring checks on the lowercased text. The regex also accepts
        // forms such as "n 12", "no12" or "#5" at the start or after whitespace.
        return normalized.Contains("упак", StringComparison.Ordinal) || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal) || normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal) || System.Text.RegularExpressions.Regex.IsMatch(normalized, @"(^|\s)(n|no|#)\s*\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private bool HasPositiveImportQuantity(ImportReviewRow row) => inventoryImportService.HasPositiveQuantity(row);

    private static string BuildImportReviewSummary(IEnumerable<ImportReviewRow> rows, IReadOnlyList<ImportWarning> warnings)
    {
        var rowList = rows.ToList();
        // The method is static, so it builds its own service to compute ready, invalid, new and
        // existing counts.
        var plan = new InventoryImportService().BuildImportCommitPlan(rowList);
        var summary = $"Найдено строк: {rowList.Count}. Готово: {plan.ReadyRows}. Нужно исправить: {plan.InvalidRows}. Новых: {plan.NewProducts}. Обновлений: {plan.ExistingProducts}.";
        if (warnings.Count > 0)
        {
            // At most four warnings are listed, each as source and message.
            return summary + " Предупреждения: " + string.Join("; ", warnings.Take(4).Select(warning => $"{warning.Source}: {warning.Message}"));
        }

        return summary;
    }

    // Parse any tabular sheet by locating a plausible header row and separating identity from quantity columns.

    private static List<List<string>> ReadWorksheetGrid(WorkbookPart workbookPart, WorksheetPart worksheetPart)
    {
        // Rows whose cells are all blank are skipped, so grid indexes do not match worksheet row
        // numbers.
        var grid = new List<List<string>>();
        foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
        {
            var values = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                var index = CellColumnIndex(cell);
                // Files may omit empty cells, so padding keeps values aligned by column; cells A1
                // and C1 give ["a", "", "c"].
                while (values.Count <= index)
                {
                    values.Add(string.Empty);
                }

                values[index] = CellText(workbookPart, cell).Trim();
            }

            TrimTrailingEmpty(values);
            if (values.Any(value => !string.IsNullOrWhiteSpace(value)))
            {
                grid.Add(values);
            }
        }

        return grid;
    }

    private static string CellText(WorkbookPart workbookPart, Cell cell)
    {
        // A shared-string cell stores an index into the workbook's string table, and an index out
        // of range yields an empty string.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(cell.CellValue?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedStringIndex))
        {
            return workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ElementAtOrDefault(sharedStringIndex)?.InnerText ?? string.Empty;
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        // Other cells return their stored value text, such as a number written in the file's
        // invariant form.
        return cell.CellValue?.Text ?? cell.InnerText ?? string.Empty;
    }

    // Convert the column letters of a cell reference such as "AB12" into a zero-based column index.
    private static int CellColumnIndex(Cell cell)
    {
        // A cell without a reference is treated as column A.
        var reference = cell.CellReference?.Value ?? "A";
        var index = 0;
        foreach (var letter in reference.TakeWhile(char.IsLetter))
        {
            // Letters are read as base 26 with A as 1, so "AB12" gives 1 × 26 + 2 = 28, which
            // becomes index 27 below.
            index = index * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
        }

        // A reference with no letters gives 0 here, which the clamp keeps at column 0 instead of
        // -1.
        return Math.Max(0, index - 1);
    }

}

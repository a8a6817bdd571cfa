/*
 * Turns an uploaded spreadsheet (.xlsx, .xls or an HTML table saved as .xls, or .csv) into import
 * review rows, matches each row to an existing catalogue product, and checks its quantity, price
 * and expiry text. Each file is first read into an ImportWorkbook of plain string grids.
 * ParseWorkbook then picks a header row and a column-to-role map for each sheet, from header
 * aliases or from value statistics when no header is convincing. It builds one ImportReviewRow per
 * data line, splits package counts and units out of the name, and runs matching and status
 * refresh. Matching uses a ProductMatchIndex built from the product list on each call: barcode
 * first, then the normalized name, then a Levenshtein pass limited to names with the same digits.
 * RefreshRowStatus is the only method here that sets the parsed values, IsReady and Status, and
 * its public overloads let callers rerun it after edits.
 */
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Importing;

public sealed partial class InventoryImportService
{
    /// <summary>
    /// Threshold on the 0–1 confidence from ConfidenceScore. The best possible header score is 14,
    /// so 0.68 needs at least 10 points. Name, quantity, expiration and sale price give 11/14 →
    /// 0.79 and pass. Name, quantity and expiration give 9/14 → 0.64, so detection falls back to
    /// value inference and flags the map for manual mapping.
    /// </summary>
    private const decimal HighConfidence = 0.68m;
    /// <summary>
    /// Matches a package marker (№, N, No or #, in any case) at the start of the text or after a
    /// space or '('. An optional space and one to four digits must follow, then the end of the
    /// text, a space, ')', a quote or one of . , ;. In "Аспирин №20" group 1 is "20". "N95mask"
    /// does not match, because a letter follows the digits.
    /// </summary>
    private const string PackageTokenPattern = @"(?:^|[\s(])(?:№|N|No|NO|#)\s*(\d{1,4})(?=$|[\s)""'.,;])";
    /// <summary>
    /// Above this catalogue size ApplyMatch skips the fuzzy pass. That pass builds a Levenshtein
    /// table for each catalogue product whose digit signature matches, for every row.
    /// </summary>
    private const int MaxProductsForFuzzyMatch = 1200;

    /// <summary>
    /// Registers the code-page encodings once, before any member of the type is used; DecodeText
    /// needs them to call GetEncoding(1251) and GetEncoding(866) on .NET.
    /// </summary>
    static InventoryImportService()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Reads the file by its extension and parses it with automatic column detection. The product
    /// list is only read.
    /// </summary>
    public async Task<InventoryImportParseResult> ParseInventoryImportAsync(Stream stream, string fileName, IReadOnlyList<Product> existingProducts, IReadOnlyList<Supplier> existingSuppliers, CancellationToken cancellationToken = default)
    {
        var workbook = await ReadWorkbookAsync(stream, fileName, cancellationToken);
        return ParseWorkbook(workbook, null, existingProducts, existingSuppliers);
    }

    public async Task<InventoryImportParseResult> ParseSupplierInvoiceImportAsync(Stream stream, string fileName, IReadOnlyList<Product> existingProducts, IReadOnlyList<Supplier> existingSuppliers, CancellationToken cancellationToken = default)
    {
        // Поставщики отдают накладные в свободных форматах: товар может идти группами колонок рядом
        // (несколько накладных в одном файле).
        var workbook = FlattenSupplierInvoiceWorkbook(await ReadWorkbookAsync(stream, fileName, cancellationToken));
        // Detection runs here rather than a fixed map, so the synthetic header row of a flattened
        // sheet is found like any other header.
        var result = ParseWorkbook(workbook, null, existingProducts, existingSuppliers);

        // «Цена» в накладной поставщика — это закупочная цена, а не цена продажи.
        var matchIndex = BuildMatchIndex(existingProducts);
        foreach (var row in result.Rows)
        {
            // Only rows with sale price text and no purchase price text change; a row with both
            // keeps both. The swap changes which text gets validated, so the status has to be
            // recomputed afterwards.
            if (string.IsNullOrWhiteSpace(row.PurchasePriceText) && !string.IsNullOrWhiteSpace(row.SalePriceText))
            {
                row.PurchasePriceText = row.SalePriceText;
                row.SalePriceText = string.Empty;
                // Both price texts are reparsed. A row that already has a match keeps it, because
                // matching is retried only while MatchedProductId is empty.
                RefreshRowStatus(row, matchIndex);
            }
        }

        return result;
    }

    /// <summary>
    /// Public, so a caller can parse again with a user-corrected column map. A given overrideMap
    /// applies its columns and first data row to every sheet. Without one, each sheet is detected
    /// on its own, and the workbook-level map only decides whether a name column exists and is
    /// returned with the result.
    /// </summary>
    public InventoryImportParseResult ParseWorkbook(ImportWorkbook workbook, DetectedColumnMap? overrideMap, IReadOnlyList<Product> existingProducts, IReadOnlyList<Supplier> existingSuppliers)
    {
        var warnings = new List<ImportWarning>();
        // An empty workbook still returns a result, with an empty map marked RequiresMapping and a
        // warning, rather than throwing.
        if (workbook.Sheets.Count == 0)
        {
            var empty = new DetectedColumnMap(workbook.FileName, [], EmptyMap(), 0, 0m, true);
            warnings.Add(new ImportWarning(workbook.FileName, "Файл не содержит таблиц."));
            return new InventoryImportParseResult(workbook, empty, [], warnings);
        }

        var map = overrideMap ?? DetectWorkbookMap(workbook, warnings);
        // No row can be built without a name column, so the result carries the map and a warning
        // but no rows.
        if (map.Column(ImportColumnRole.ProductName) is null)
        {
            warnings.Add(new ImportWarning(map.SourceName, "Не найдена колонка с названием товара."));
            return new InventoryImportParseResult(workbook, map, [], warnings);
        }

        var matchIndex = BuildMatchIndex(existingProducts);
        var rows = new List<ImportReviewRow>();
        foreach (var sheet in workbook.Sheets)
        {
            if (sheet.Rows.Count == 0)
                continue;

            // The override's first data row is clamped to this sheet's length, so a map taken from
            // a longer sheet cannot start past the end. Without an override, this sheet's own
            // detection decides; an inferred map starts at row 0.
            var firstDataRow = overrideMap is null ? DetectSheetMap(sheet).FirstDataRow : Math.Min(overrideMap.FirstDataRow, sheet.Rows.Count);
            var columns = overrideMap?.Columns ?? DetectSheetMap(sheet).Columns;
            // A sheet whose own detection finds no name column is skipped without a warning, even
            // when another sheet has one.
            if (!columns.TryGetValue(ImportColumnRole.ProductName, out var nameColumn) || nameColumn is null)
                continue;

            for (var rowIndex = firstDataRow; rowIndex < sheet.Rows.Count; rowIndex++)
            {
                var grid = sheet.Rows[rowIndex];
                // SourceRow is the grid index plus one. The readers drop fully blank lines, so it
                // can differ from the spreadsheet's row number when the file has blank rows. A
                // missing measurement becomes "Штука" and a missing supplier becomes "Excel
                // импорт".
                var row = new ImportReviewRow
                {
                    SourceName = sheet.Name,
                    SourceRow = rowIndex + 1,
                    Name = GridValue(grid, ValueOrNull(columns, ImportColumnRole.ProductName)),
                    Barcode = GridValue(grid, ValueOrNull(columns, ImportColumnRole.Barcode)),
                    Measurement = DefaultIfEmpty(GridValue(grid, ValueOrNull(columns, ImportColumnRole.Measurement)), "Штука"),
                    SalePriceText = GridValue(grid, ValueOrNull(columns, ImportColumnRole.SalePrice)),
                    PurchasePriceText = GridValue(grid, ValueOrNull(columns, ImportColumnRole.PurchasePrice)),
                    ExpirationText = GridValue(grid, ValueOrNull(columns, ImportColumnRole.ExpirationDate)),
                    AmountText = GridValue(grid, ValueOrNull(columns, ImportColumnRole.Quantity)),
                    SupplierName = DefaultIfEmpty(GridValue(grid, ValueOrNull(columns, ImportColumnRole.Supplier)), "Excel импорт"),
                    BatchNumber = GridValue(grid, ValueOrNull(columns, ImportColumnRole.Batch)),
                    Manufacturer = GridValue(grid, ValueOrNull(columns, ImportColumnRole.Manufacturer)),
                    Category = GridValue(grid, ValueOrNull(columns, ImportColumnRole.Category))
                };

                // A row with no name, quantity, prices or expiry is dropped, even when it has a
                // barcode or batch.
                if (IsEmptyImportRow(row))
                    continue;
                // Drops repeated header lines and date-only title lines below the chosen header
                // row. These show up most with inferred maps, which start at row 0.
                if (IsHeaderOrTitleImportRow(row))
                    continue;

                // Order matters. The name is split into base name, characteristics and package
                // count first, because the match key is built from Name and Characteristics. Only
                // then does matching run, and the refresh validates the numbers last.
                ApplyParsedProductName(row);
                ApplyMatch(row, matchIndex);
                RefreshRowStatus(row, matchIndex);
                rows.Add(row);
            }
        }

        // Finding no rows only adds a warning; the result is still returned.
        if (rows.Count == 0)
            warnings.Add(new ImportWarning(workbook.FileName, "После распознавания не найдено строк с товарами."));

        return new InventoryImportParseResult(workbook, map, rows, warnings);
    }

    /// <summary>
    /// The fourth count includes rows forced to be new. The fifth counts ready rows that update a
    /// matched catalogue product.
    /// </summary>
    public ImportCommitPlan BuildImportCommitPlan(IEnumerable<ImportReviewRow> rows)
    {
        // The last two counts divide the ready rows between them, so together they always equal
        // the ready count. A forced-new row counts as new even when it still carries a
        // MatchedProductId.
        var list = rows.ToList();
        return new ImportCommitPlan(
            list,
            list.Count(x => x.IsReady),
            list.Count(x => !x.IsReady),
            list.Count(x => x.IsReady && (x.ForceCreateNewProduct || !x.MatchedProductId.HasValue)),
            list.Count(x => x.IsReady && !x.ForceCreateNewProduct && x.MatchedProductId.HasValue));
    }

    /// <summary>
    /// Same rule as RefreshRowStatus: the text must parse through TryParseImportDecimal to a value
    /// above zero. Blank, "0" and unreadable text all return false.
    /// </summary>
    public bool HasPositiveQuantity(ImportReviewRow row)
        => row is not null && TryParseImportDecimal(row.AmountText, out var amount) && amount > 0m;

    public SupplierImportPartition PartitionSupplierImportRows(IEnumerable<ImportReviewRow> rows)
    {
        var all = rows.ToList();
        // Ready rows are split by HasPositiveQuantity into withQuantity and calculationOnly, so
        // each ready row lands in exactly one of the two.
        var ready = all.Where(row => row.IsReady).ToList();
        var withQuantity = ready.Where(HasPositiveQuantity).ToList();
        var calculationOnly = ready.Where(row => !HasPositiveQuantity(row)).ToList();
        var notReady = all.Where(row => !row.IsReady).ToList();
        return new SupplierImportPartition(all, ready, withQuantity, calculationOnly, notReady);
    }

    public static string DescribeNotReadyRows(IEnumerable<ImportReviewRow> notReadyRows)
    {
        var reasons = notReadyRows
            .Select(row =>
            {
                // Cuts everything from the supplier marker onward, so rows that differ only in
                // supplier give the same reason. For example "Проверьте: количество · поставщик:
                // X" becomes "Проверьте: количество".
                var status = row.Status ?? string.Empty;
                var supplierMarker = " · поставщик:";
                var supplierIndex = status.IndexOf(supplierMarker, StringComparison.Ordinal);
                if (supplierIndex >= 0)
                    status = status[..supplierIndex];
                return status.Trim();
            })
            .Where(status => status.Length > 0)
            .Distinct()
            .ToList();
        // Duplicate reasons collapse and blanks are dropped, then the rest are joined with "; ".
        // An empty input gives an empty string.
        return string.Join("; ", reasons);
    }

    /// <summary>
    /// Builds a new index on every call; RefreshRowStatuses builds it once for many rows.
    /// </summary>
    public void RefreshRowStatus(ImportReviewRow row, IReadOnlyList<Product> existingProducts)
        => RefreshRowStatus(row, BuildMatchIndex(existingProducts));

    public void RefreshRowStatuses(IEnumerable<ImportReviewRow> rows, IReadOnlyList<Product> existingProducts)
    {
        var index = BuildMatchIndex(existingProducts);
        foreach (var row in rows)
            RefreshRowStatus(row, index);
    }

    /// <summary>
    /// A blank field is accepted, but a non-blank field that fails to parse adds its name to the
    /// error list. The row is ready only when the list is empty. For AmountText "0" the parse
    /// succeeds but the value is not above zero, so QuantityValue stays null and the status becomes
    /// "Проверьте: количество".
    /// </summary>
    private void RefreshRowStatus(ImportReviewRow row, ProductMatchIndex index)
    {
        // Matching is retried only for unmatched rows that are not forced new. A user's choice or
        // an earlier match is kept, while an unmatched row whose name was edited can still pick up
        // a match.
        if (!row.ForceCreateNewProduct && !row.MatchedProductId.HasValue)
            ApplyMatch(row, index);

        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name))
            errors.Add("нет названия");

        var hasAmountInput = !string.IsNullOrWhiteSpace(row.AmountText);
        var amountOk = TryParseImportDecimal(row.AmountText, out var amount) && amount > 0m;
        row.QuantityValue = amountOk ? amount : null;
        // Количество не обязательно, но колонка, заполненная нечитаемым значением, —
        // это ошибка, а не молчаливый ноль.
        if (hasAmountInput && !amountOk)
            errors.Add("количество");

        // Uses the full date parser, spreadsheet serial numbers included. A date outside 2000–2100
        // counts as unreadable and adds "срок годности".
        var expirationOk = TryParseImportDate(row.ExpirationText, out var expiration);
        row.ExpirationValue = expirationOk ? expiration : null;
        if (!string.IsNullOrWhiteSpace(row.ExpirationText) && !expirationOk)
            errors.Add("срок годности");

        // Prices only need to parse; zero and negative values pass.
        var salePriceOk = TryParseImportDecimal(row.SalePriceText, out var salePrice);
        row.SalePriceValue = salePriceOk ? salePrice : null;
        if (!string.IsNullOrWhiteSpace(row.SalePriceText) && !salePriceOk)
            errors.Add("цена POS");

        var purchasePriceOk = TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
        row.PurchasePriceValue = purchasePriceOk ? purchasePrice : null;
        if (!string.IsNullOrWhiteSpace(row.PurchasePriceText) && !purchasePriceOk)
            errors.Add("закупочная цена");

        row.IsReady = errors.Count == 0;
        row.Status = row.IsReady ? "Готово" : "Проверьте: " + string.Join(", ", errors);
    }

    /// <summary>
    /// Reads a number written with either a comma or a dot as the decimal mark, and with spaces,
    /// dots or commas grouping thousands. Currency words and other symbols are dropped first.
    /// </summary>
    public bool TryParseImportDecimal(string? value, out decimal result)
    {
        // Keeps only digits, ',', '.', '-' and whitespace, so "12,50 сом" becomes "12,50". Text
        // with no digits becomes empty and fails.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"[^\d,\.\-\s]", string.Empty).Trim();
        // Inner spaces are treated as thousands separators, so "1 200" becomes "1200".
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", string.Empty);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            result = 0;
            return false;
        }

        // Several dots and one comma mean the dots group thousands: "1.234.567,89" loses its dots
        // and becomes "1234567,89". The next check handles the mirror case, turning "1,234,567.89"
        // into "1234567.89".
        if (cleaned.Count(x => x == ',') == 1 && cleaned.Count(x => x == '.') > 1)
            cleaned = cleaned.Replace(".", string.Empty);
        if (cleaned.Count(x => x == '.') == 1 && cleaned.Count(x => x == ',') > 1)
            cleaned = cleaned.Replace(",", string.Empty);

        // When both marks remain, the later one is the decimal point. "1,234.56" drops the comma;
        // "1.234,56" drops the dot and turns the comma into a point. Both give 1234.56.
        if (cleaned.Contains(',') && cleaned.Contains('.'))
        {
            var lastComma = cleaned.LastIndexOf(',');
            var lastDot = cleaned.LastIndexOf('.');
            cleaned = lastComma > lastDot
                ? cleaned.Replace(".", string.Empty).Replace(',', '.')
                : cleaned.Replace(",", string.Empty);
        }
        else
        {
            // A lone comma is taken as the decimal mark, so "12,5" gives 12.5.
            cleaned = cleaned.Replace(',', '.');
        }

        // The invariant culture with NumberStyles.Number accepts a leading sign, but a '-' left in
        // the middle, as in "12-5", makes the parse fail.
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// The public form accepts serial numbers, because .xlsx date cells arrive as their stored
    /// number.
    /// </summary>
    public bool TryParseImportDate(string? value, out DateOnly result)
    {
        return TryParseImportDate(value, out result, allowSerialNumber: true);
    }

    /// <summary>
    /// Tries, in order: a serial number, a fixed list of exact formats, then culture parsing. Any
    /// success must also fall within 2000–2100.
    /// </summary>
    private bool TryParseImportDate(string? value, out DateOnly result, bool allowSerialNumber)
    {
        value = (value ?? string.Empty).Trim();

        // Only a plain number inside this serial range goes through DateTime.FromOADate. Any
        // fractional part is a time of day, which DateOnly drops.
        if (allowSerialNumber && IsPlainNumeric(value) && TryParseImportDecimal(value, out var serial) && serial is >= 36526m and <= 73415m)
        {
            result = DateOnly.FromDateTime(DateTime.FromOADate((double)serial));
            return IsPlausibleExpiryDate(result);
        }

        // Formats are tried in order and day-first ones come before month-first ones, so
        // "03/04/2029" parses as 3 April.
        var formats = new[]
        {
            "yyyy-MM-dd",
            "yyyy/MM/dd",
            "dd.MM.yyyy",
            "d.M.yyyy",
            "dd/MM/yyyy",
            "d/M/yyyy",
            "MM/dd/yyyy",
            "M/d/yyyy",
            "dd.MM.yy",
            "d.M.yy",
            // Месяц и год («01.2030», «05/2029») — срок годности до последнего дня месяца.
            "MM.yyyy",
            "M.yyyy",
            "MM/yyyy",
            "M/yyyy"
        };

        if (DateOnly.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result))
        {
            // A month-and-year value such as "05/2029" parses to 1 May. The regex confirms the
            // text had no day, so the date moves to 31 May; "01.05.2029" keeps day 1.
            if (result.Day == 1 && System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d{1,2}[\./]\d{4}$"))
                result = new DateOnly(result.Year, result.Month, DateTime.DaysInMonth(result.Year, result.Month));
            return IsPlausibleExpiryDate(result);
        }

        // Plain numbers that were not accepted as serials stop here, so quantities and prices
        // never reach the lenient culture parsers.
        if (IsPlainNumeric(value))
        {
            result = default;
            return false;
        }

        // Tries the invariant culture, then Russian, then Tajik when the system has it; the first
        // success wins.
        foreach (var culture in ImportCultures())
        {
            if (DateTime.TryParse(value, culture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
            {
                result = DateOnly.FromDateTime(parsed);
                return IsPlausibleExpiryDate(result);
            }
        }

        result = default;
        return false;
    }

    public ParsedProductNameParts ParseProductNameParts(string? value)
        => ParseProductNamePartsCore(value);

    /// <summary>
    /// Accepts a bare positive integer such as "12", or text with a package marker such as
    /// "Упаковка №12". Zero, negatives and text without a marker give false with count 0.
    /// </summary>
    public bool TryParsePackageCount(string? value, out int count)
    {
        if (int.TryParse((value ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count) && count > 0)
            return true;

        var parsed = ParseProductNamePartsCore(value ?? string.Empty);
        count = parsed.PackageCount ?? 0;
        return count > 0;
    }

    private static ImportWorkbook FlattenSupplierInvoiceWorkbook(ImportWorkbook workbook)
    {
        var sheets = new List<ImportSheet>();
        foreach (var sheet in workbook.Sheets)
        {
            var grid = FlattenSupplierInvoiceSheet(sheet);
            // A sheet is replaced only when flattening produced data rows beyond its own header
            // row. All other sheets, including ordinary single-table ones, stay as read.
            sheets.Add(grid.Count > 1 ? new ImportSheet(sheet.Name, grid) : sheet);
        }
        return new ImportWorkbook(workbook.FileName, sheets);
    }

    private static IReadOnlyList<IReadOnlyList<string>> FlattenSupplierInvoiceSheet(ImportSheet sheet)
    {
        // Строка заголовка, в которой несколько колонок названия товара, делит лист на группы:
        // каждая группа — от своей колонки названия до следующей. Группы сводятся в одну таблицу.
        int headerRow = -1;
        var nameColumns = new List<int>();
        // Scans at most the first 12 rows for a header that names products in two or more columns;
        // the first such row wins.
        for (var r = 0; r < Math.Min(12, sheet.Rows.Count); r++)
        {
            var row = sheet.Rows[r];
            // A header that also matches a price alias is not taken as a name column. "Цена
            // товара" contains both "цена" and "товар", so it is excluded.
            nameColumns = Enumerable.Range(0, row.Count)
                .Where(column => HeaderMatches(row[column], ImportColumnRole.ProductName)
                                 && !HeaderMatches(row[column], ImportColumnRole.SalePrice)
                                 && !HeaderMatches(row[column], ImportColumnRole.PurchasePrice))
                .ToList();
            if (nameColumns.Count > 1)
            {
                headerRow = r;
                break;
            }
        }
        // An empty result means no groups were found, and the caller then keeps the original
        // sheet.
        if (headerRow < 0 || nameColumns.Count < 2)
            return Array.Empty<IReadOnlyList<string>>();

        var header = sheet.Rows[headerRow];
        // The synthetic header uses English role names that the alias lists recognise. Detection
        // therefore finds the header at row 0 and data from row 1.
        var result = new List<IReadOnlyList<string>>
        {
            new[] { "ProductName", "Quantity", "PurchasePrice", "ExpirationDate", "Manufacturer", "Barcode", "Batch", "Measurement" }
        };

        for (var i = 0; i < nameColumns.Count; i++)
        {
            var nameColumn = nameColumns[i];
            // Each group runs from its name column up to the next name column; the last group runs
            // to the end of the header row. Name columns 0 and 5 give groups 0–4 and 5 onward.
            var groupEnd = i + 1 < nameColumns.Count ? nameColumns[i + 1] : header.Count;

            var quantityColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.Quantity);
            // A purchase-price header is preferred, and a plain price header is the fallback.
            var priceColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.PurchasePrice)
                              ?? FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.SalePrice);
            var expirationColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.ExpirationDate);
            var manufacturerColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.Manufacturer);
            var barcodeColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.Barcode);
            var batchColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.Batch);
            var measurementColumn = FindRoleColumn(header, nameColumn, groupEnd, ImportColumnRole.Measurement);

            // Every group reads every row below the header. With two groups, the output holds all
            // rows of the left block first, then those of the right block.
            for (var r = headerRow + 1; r < sheet.Rows.Count; r++)
            {
                var row = sheet.Rows[r];
                var name = GridValue(row, nameColumn);
                var price = GridValue(row, priceColumn);
                var expiration = GridValue(row, expirationColumn);
                // A line that is blank in name, price and expiry is skipped for this group only; a
                // quantity alone does not keep it.
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(price) && string.IsNullOrWhiteSpace(expiration))
                    continue;

                result.Add(new[]
                {
                    name,
                    GridValue(row, quantityColumn),
                    price,
                    expiration,
                    GridValue(row, manufacturerColumn),
                    GridValue(row, barcodeColumn),
                    GridValue(row, batchColumn),
                    GridValue(row, measurementColumn)
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the first column in [start, end) whose header matches the role, or null. Columns
    /// past the end of the header row are never searched.
    /// </summary>
    private static int? FindRoleColumn(IReadOnlyList<string> header, int startInclusive, int endExclusive, ImportColumnRole role)
    {
        for (var index = startInclusive; index < endExclusive && index < header.Count; index++)
        {
            if (HeaderMatches(header[index], role))
                return index;
        }

        return null;
    }

    /// <summary>
    /// Tests one role on its own, unlike DetectColumnsFromHeader, so a single header can match
    /// several roles.
    /// </summary>
    private static bool HeaderMatches(string? header, ImportColumnRole role)
    {
        var normalized = NormalizeHeader(header);
        return !string.IsNullOrWhiteSpace(normalized)
               && HeaderAliases(role).Any(alias => AliasMatchesHeader(normalized, alias));
    }

    private static void ApplyParsedProductName(ImportReviewRow row)
    {
        // The row's Name is replaced by the parsed FullName only when that is non-blank.
        var parsed = ParseProductNamePartsCore(row.Name);
        if (!string.IsNullOrWhiteSpace(parsed.FullName))
            row.Name = parsed.FullName;
        // Characteristics are filled only when empty, so a value set earlier is kept.
        if (string.IsNullOrWhiteSpace(row.Characteristics))
            row.Characteristics = parsed.Characteristics;
        // With a package count, the measurement becomes "Упаковка №N" only if it is blank or the
        // default "Штука"; a unit taken from the file wins. Without a count, a suggested unit
        // fills only a blank measurement.
        if (parsed.PackageCount is { } packageCount)
        {
            row.PackageCountText = packageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(row.Measurement) || string.Equals(NormalizeHeader(row.Measurement), NormalizeHeader("Штука"), StringComparison.OrdinalIgnoreCase))
                row.Measurement = parsed.SuggestedMeasurement ?? $"Упаковка №{packageCount}";
        }
        else if (string.IsNullOrWhiteSpace(row.Measurement) && !string.IsNullOrWhiteSpace(parsed.SuggestedMeasurement))
        {
            row.Measurement = parsed.SuggestedMeasurement;
        }
    }

    /// <summary>
    /// Replaces every package marker with a space, so "Аспирин №20" and "Аспирин №50" become the
    /// same text after normalization.
    /// </summary>
    private static string StripPackageTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        return System.Text.RegularExpressions.Regex.Replace(
            value,
            PackageTokenPattern,
            " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Splits a product name into a base name, the characteristics from the first unit token
    /// onward, a package count and a suggested measurement. Blank input gives empty strings with no
    /// count and no suggestion.
    /// </summary>
    private static ParsedProductNameParts ParseProductNamePartsCore(string? value)
    {
        var source = System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
        if (string.IsNullOrWhiteSpace(source))
            return new ParsedProductNameParts(string.Empty, string.Empty, null, null, string.Empty);

        int? packageCount = null;
        // Every package marker is removed, but only the first positive count is kept. "Бинт №0 №5"
        // gives count 5.
        var baseText = System.Text.RegularExpressions.Regex.Replace(
            source,
            PackageTokenPattern,
            new System.Text.RegularExpressions.MatchEvaluator(match =>
            {
                if (packageCount is null && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedCount) && parsedCount > 0)
                    packageCount = parsedCount;
                return " ";
            }),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        baseText = System.Text.RegularExpressions.Regex.Replace(baseText, @"\s+", " ").Trim();

        // The split point is the first standalone unit or size token. "Шампунь 250 мл" splits at
        // "мл": the base is "Шампунь 250" and the characteristics are "мл". The number before the
        // unit stays in the base name.
        var match = System.Text.RegularExpressions.Regex.Match(baseText, @"\b(мл|л|литр|гр?\.?|кг|мг|мм|см|м\.?|шт\.?|разм\.?|размер|XS|S|M|L|XL|XXL|%|В|Вт|W|V|А|мА(ч|h)?)\b.*", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var baseName = baseText;
        var characteristics = string.Empty;
        // A unit at the very start does not split the text, so "мл шприц" stays whole.
        if (match.Success && match.Index > 0)
        {
            baseName = baseText[..match.Index].Trim([' ', '-', ',', '.']);
            characteristics = baseText[match.Index..].Trim();
        }

        var normalizedCharacteristics = NormalizeHeader(characteristics);
        // A package count decides the suggestion. Otherwise the normalized characteristics are
        // checked for mass, then volume, then length: "кг" suggests "Килограмм" and "мл" suggests
        // "Литр". Anything else gives null.
        var suggestedMeasurement = packageCount is { } count
            ? $"Упаковка №{count}"
            : normalizedCharacteristics.Contains(NormalizeHeader("кг")) || normalizedCharacteristics.Contains(NormalizeHeader("гр")) ? "Килограмм"
            : normalizedCharacteristics.Contains(NormalizeHeader("литр")) || normalizedCharacteristics.Contains(NormalizeHeader("мл")) ? "Литр"
            : normalizedCharacteristics.Contains(NormalizeHeader("метр")) || normalizedCharacteristics.Contains(NormalizeHeader("мм")) || normalizedCharacteristics.Contains(NormalizeHeader("см")) ? "Метр"
            : null;

        // If stripping the markers left nothing, as with a name that is only "№5", the original
        // text is used for both name values.
        return new ParsedProductNameParts(string.IsNullOrWhiteSpace(baseName) ? source : baseName, characteristics, packageCount, suggestedMeasurement, string.IsNullOrWhiteSpace(baseText) ? source : baseText);
    }

    /// <summary>
    /// Picks the reader from the file extension alone, ignoring case. Any other extension throws
    /// before the stream is read.
    /// </summary>
    private async Task<ImportWorkbook> ReadWorkbookAsync(Stream stream, string fileName, CancellationToken cancellationToken)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension switch
        {
            ".xlsx" => ReadOpenXmlWorkbook(stream, fileName),
            ".xls" => await ReadLegacyWorkbookAsync(stream, fileName, cancellationToken),
            ".csv" => await ReadCsvWorkbookAsync(stream, fileName, cancellationToken),
            _ => throw new InvalidOperationException("Поддерживаются файлы .xlsx, .xls и .csv.")
        };
    }

    private static ImportWorkbook ReadOpenXmlWorkbook(Stream stream, string fileName)
    {
        using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(stream, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidOperationException("Excel файл не содержит книги.");
        var sheets = new List<ImportSheet>();
        foreach (var sheet in workbookPart.Workbook.Sheets?.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>() ?? [])
        {
            // Opens the package read-only. Sheets whose relationship id is missing or does not
            // point to a worksheet part are skipped.
            if (sheet.Id?.Value is null || workbookPart.GetPartById(sheet.Id.Value) is not DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart)
                continue;

            // An unnamed sheet is labelled by its position among the sheets kept so far.
            var rawName = sheet.Name?.Value ?? $"Лист {sheets.Count + 1}";
            sheets.Add(new ImportSheet(rawName, ReadWorksheetGrid(workbookPart, worksheetPart)));
        }

        return new ImportWorkbook(fileName, sheets);
    }

    private async Task<ImportWorkbook> ReadLegacyWorkbookAsync(Stream stream, string fileName, CancellationToken cancellationToken)
    {
        // Buffers the whole stream so the same bytes can be tried again as text if the binary
        // reader rejects them.
        var bytes = await ReadAllBytesAsync(stream, cancellationToken);
        try
        {
            using var memory = new MemoryStream(bytes);
            using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(memory);
            var sheets = new List<ImportSheet>();
            do
            {
                var rows = new List<IReadOnlyList<string>>();
                while (reader.Read())
                {
                    var row = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        row.Add(FormatCellValue(reader.GetValue(i)));
                    TrimTrailingEmpty(row);
                    if (row.Any(x => !string.IsNullOrWhiteSpace(x)))
                        rows.Add(row);
                }
                // Each result set from the reader becomes one sheet under the reader's name, with
                // blank lines dropped.
                sheets.Add(new ImportSheet(reader.Name, rows));
            } while (reader.NextResult());
            return new ImportWorkbook(fileName, sheets);
        }
        catch
        {
            // A file that decodes to text containing a table is read through the HTML fallback.
            // Anything else rethrows the reader's original exception.
            var document = DecodeText(bytes);
            if (document.Contains("<table", StringComparison.OrdinalIgnoreCase))
                return new ImportWorkbook(fileName, [new ImportSheet("HTML export", ReadHtmlTableGrid(document))]);
            throw;
        }
    }

    private static async Task<ImportWorkbook> ReadCsvWorkbookAsync(Stream stream, string fileName, CancellationToken cancellationToken)
    {
        // A byte-order mark decides the encoding when present; otherwise UTF-8 is used. leaveOpen
        // leaves the caller's stream open. The single sheet is named after the file.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, leaveOpen: true);
        var csv = await reader.ReadToEndAsync(cancellationToken);
        return new ImportWorkbook(fileName, [new ImportSheet(Path.GetFileNameWithoutExtension(fileName), ReadCsvGrid(csv))]);
    }

    private static async Task<byte[]> ReadAllBytesAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory, cancellationToken);
        return memory.ToArray();
    }

    private static string DecodeText(byte[] bytes)
    {
        // Tries UTF-8, then Windows-1251, then code page 866, and returns the first text with no
        // replacement character. If every attempt has one, the UTF-8 text is returned anyway.
        var encodings = new[] { System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1251), System.Text.Encoding.GetEncoding(866) };
        foreach (var encoding in encodings)
        {
            var text = encoding.GetString(bytes);
            if (!text.Contains('�'))
                return text;
        }

        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Builds dense rows of strings from sparse cells. Each cell goes to its referenced column and
    /// gaps are filled with empty strings. Trailing empties are then trimmed and blank rows
    /// dropped.
    /// </summary>
    private static List<IReadOnlyList<string>> ReadWorksheetGrid(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart)
    {
        var rows = new List<IReadOnlyList<string>>();
        foreach (var row in worksheetPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>())
        {
            var values = new List<string>();
            var autoColumn = 0;
            foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
            {
                // A cell without a reference is placed right after the previous cell.
                var columnIndex = cell.CellReference?.Value is null ? autoColumn : CellColumnIndex(cell);
                autoColumn = columnIndex + 1;
                while (values.Count <= columnIndex)
                    values.Add(string.Empty);
                values[columnIndex] = CellText(workbookPart, cell).Trim();
            }
            TrimTrailingEmpty(values);
            if (values.Any(x => !string.IsNullOrWhiteSpace(x)))
                rows.Add(values);
        }
        return rows;
    }

    private static string CellText(DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart, DocumentFormat.OpenXml.Spreadsheet.Cell cell)
    {
        // Shared-string cells are looked up by index and inline strings are read directly. Every
        // other cell returns its stored text, so a date cell arrives as its serial number, which
        // TryParseImportDate accepts.
        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString && int.TryParse(cell.CellValue?.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sharedIndex))
        {
            return workbookPart.SharedStringTablePart?.SharedStringTable.Elements<DocumentFormat.OpenXml.Spreadsheet.SharedStringItem>().ElementAtOrDefault(sharedIndex)?.InnerText ?? string.Empty;
        }

        if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString)
            return cell.InlineString?.InnerText ?? string.Empty;

        return cell.CellValue?.Text ?? cell.InnerText ?? string.Empty;
    }

    /// <summary>
    /// Reads the column letters as base 26 with A = 1. "AB12" gives 1×26+2 = 28, returned
    /// zero-based as 27. A reference with no letters gives 0.
    /// </summary>
    private static int CellColumnIndex(DocumentFormat.OpenXml.Spreadsheet.Cell cell)
    {
        var reference = cell.CellReference?.Value ?? "A";
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray());
        var index = 0;
        foreach (var letter in letters)
            index = index * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
        return Math.Max(0, index - 1);
    }

    private DetectedColumnMap DetectWorkbookMap(ImportWorkbook workbook, List<ImportWarning> warnings)
    {
        // Keeps the sheet map with the highest confidence. OrderByDescending is stable, so the
        // earlier sheet wins a tie.
        var bestMap = workbook.Sheets
            .Select(DetectSheetMap)
            .OrderByDescending(x => x.Confidence)
            .ToList()
            .FirstOrDefault() ?? new DetectedColumnMap(workbook.FileName, [], EmptyMap(), 0, 0m, true);

        // A map needing manual mapping only adds a warning; it is still returned and used.
        if (bestMap.RequiresMapping)
            warnings.Add(new ImportWarning(bestMap.SourceName, "Колонки распознаны неуверенно. Проверьте соответствие колонок перед импортом."));

        return bestMap;
    }

    private DetectedColumnMap DetectSheetMap(ImportSheet sheet)
    {
        DetectedColumnMap? best = null;
        var headerScanLimit = Math.Min(12, sheet.Rows.Count);
        // Tries each of the first 12 rows as the header and keeps a candidate only when its
        // confidence is strictly higher, so the earliest row wins ties. Data starts on the row
        // after the chosen header.
        for (var r = 0; r < headerScanLimit; r++)
        {
            var columns = DetectColumnsFromHeader(sheet.Rows[r]);
            var score = HeaderScore(columns);
            var confidence = ConfidenceScore(columns, score);
            var candidate = new DetectedColumnMap(sheet.Name, BuildColumnChoices(sheet.Rows, r), columns, Math.Min(r + 1, sheet.Rows.Count), confidence, confidence < HighConfidence);
            if (best is null || candidate.Confidence > best.Confidence)
                best = candidate;
        }

        // A confident header that includes a name column is returned as is; anything else falls
        // through to value inference.
        if (best is not null && best.Confidence >= HighConfidence && best.Column(ImportColumnRole.ProductName) is not null)
            return best;

        var inferredColumns = InferColumnsFromValues(sheet.Rows);
        var inferredScore = HeaderScore(inferredColumns);
        // The inferred map starts at row 0, is capped at 0.6 (below HighConfidence) and is always
        // flagged for mapping. It is chosen when its confidence is at least that of the best
        // header.
        var inferred = new DetectedColumnMap(sheet.Name, BuildColumnChoices(sheet.Rows, 0), inferredColumns, 0, Math.Min(0.6m, ConfidenceScore(inferredColumns, inferredScore)), true);
        return best is null || inferred.Confidence >= best.Confidence ? inferred : best;
    }

    /// <summary>
    /// Gives each header cell at most one role, and each role the first cell that matches it.
    /// </summary>
    private IReadOnlyDictionary<ImportColumnRole, int?> DetectColumnsFromHeader(IReadOnlyList<string> header)
    {
        var result = EmptyMap().ToDictionary(x => x.Key, x => x.Value);
        for (var index = 0; index < header.Count; index++)
        {
            var normalized = NormalizeHeader(header[index]);
            if (string.IsNullOrWhiteSpace(normalized))
                continue;

            // Roles are offered in OrderedRoles order and the cell goes to the first free role
            // that matches. SalePrice is tried before ProductName, so "Цена товара" becomes the
            // sale price column.
            foreach (var role in OrderedRoles())
            {
                // A role already claimed by an earlier cell is skipped. A later cell with the same
                // header then gets a role only if some other alias fits it.
                if (result[role] is not null)
                    continue;

                var aliases = HeaderAliases(role);
                if (aliases.Any(alias => AliasMatchesHeader(normalized, alias)))
                {
                    result[role] = index;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Guesses roles from the first 50 rows: each non-blank cell votes for date, number or text in
    /// its column.
    /// </summary>
    private IReadOnlyDictionary<ImportColumnRole, int?> InferColumnsFromValues(IReadOnlyList<IReadOnlyList<string>> grid)
    {
        var maxColumns = grid.Select(x => x.Count).DefaultIfEmpty(0).Max();
        var sample = grid.Take(50).ToList();
        var textScores = new decimal[maxColumns];
        var numericScores = new decimal[maxColumns];
        var dateScores = new decimal[maxColumns];
        var priceLikeScores = new decimal[maxColumns];

        for (var column = 0; column < maxColumns; column++)
        {
            foreach (var row in sample)
            {
                var value = GridValue(row, column);
                if (string.IsNullOrWhiteSpace(value))
                    continue;
                // Serial numbers are turned off here, so plain numbers vote as numbers, not dates.
                if (TryParseImportDate(value, out _, allowSerialNumber: false))
                {
                    dateScores[column]++;
                    continue;
                }
                if (TryParseImportDecimal(value, out var number))
                {
                    numericScores[column]++;
                    // Numbers above 0 and below 100000 count as price-like, twice as much when the
                    // cell contains "сом" or "tjs".
                    if (number > 0 && number < 100000)
                        priceLikeScores[column] += value.Contains("сом", StringComparison.OrdinalIgnoreCase) || value.Contains("tjs", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                    continue;
                }
                // Text longer than two characters votes for the name column; text longer than
                // eight characters counts double.
                if (value.Length > 2)
                    textScores[column] += value.Length > 8 ? 2 : 1;
            }
        }

        var result = EmptyMap().ToDictionary(x => x.Key, x => x.Value);
        // MaxIndex picks the top-scoring column, the lowest index on a tie, or null when no cell
        // voted.
        result[ImportColumnRole.ProductName] = MaxIndex(textScores);
        result[ImportColumnRole.ExpirationDate] = MaxIndex(dateScores);
        // The other numeric columns are ordered by price-like score, then by position.
        var numericOrder = Enumerable.Range(0, maxColumns)
            .Where(x => x != result[ImportColumnRole.ProductName] && x != result[ImportColumnRole.ExpirationDate] && numericScores[x] > 0)
            .OrderByDescending(x => priceLikeScores[x])
            .ThenBy(x => x)
            .ToList();
        // The first becomes the sale price and the last the purchase price; the second becomes
        // quantity only when there are three or more. Columns 2, 3 and 4 with price-like scores
        // 50, 10 and 50 are ordered 2, 4, 3. That gives sale 2, quantity 4 and purchase 3. With
        // only two numeric columns there is no quantity.
        result[ImportColumnRole.SalePrice] = numericOrder.Count > 0 ? numericOrder[0] : null;
        result[ImportColumnRole.PurchasePrice] = numericOrder.Count > 1 ? numericOrder[^1] : null;
        result[ImportColumnRole.Quantity] = numericOrder.Count > 2 ? numericOrder.ElementAtOrDefault(1) : null;
        return result;
    }

    /// <summary>
    /// The header score as a share of the best possible score (every scored column found), from
    /// 0 to 1.
    /// </summary>
    private static decimal ConfidenceScore(IReadOnlyDictionary<ImportColumnRole, int?> columns, int score)
    {
        // The best score is the header score with every role present: 4+3+2+2+1+1+1 = 14. A header
        // with only name and quantity scores 7, giving 0.5.
        var best = HeaderScore(EmptyMap().ToDictionary(x => x.Key, _ => (int?)0));
        return best == 0 ? 0m : decimal.Round((decimal)score / best, 2);
    }

    /// <summary>
    /// Weights set how much each role counts toward trusting a header. Barcode, batch, manufacturer
    /// and category add nothing.
    /// </summary>
    private static int HeaderScore(IReadOnlyDictionary<ImportColumnRole, int?> columns)
    {
        var score = 0;
        if (ValueOrNull(columns, ImportColumnRole.ProductName) is not null) score += 4;
        if (ValueOrNull(columns, ImportColumnRole.Quantity) is not null) score += 3;
        if (ValueOrNull(columns, ImportColumnRole.ExpirationDate) is not null) score += 2;
        if (ValueOrNull(columns, ImportColumnRole.SalePrice) is not null) score += 2;
        if (ValueOrNull(columns, ImportColumnRole.PurchasePrice) is not null) score += 1;
        if (ValueOrNull(columns, ImportColumnRole.Supplier) is not null) score += 1;
        if (ValueOrNull(columns, ImportColumnRole.Measurement) is not null) score += 1;
        return score;
    }

    /// <summary>
    /// Describes every column for manual mapping: its header text, or "Колонка N" when blank, and
    /// the non-blank values from the next three rows joined with " / ".
    /// </summary>
    private static IReadOnlyList<ImportColumnChoice> BuildColumnChoices(IReadOnlyList<IReadOnlyList<string>> rows, int headerRow)
    {
        var columns = rows.Select(x => x.Count).DefaultIfEmpty(0).Max();
        var choices = new List<ImportColumnChoice>();
        for (var i = 0; i < columns; i++)
        {
            var header = GridValue(rows.ElementAtOrDefault(headerRow) ?? [], i);
            var sample = string.Join(" / ", rows.Skip(headerRow + 1).Take(3).Select(row => GridValue(row, i)).Where(x => !string.IsNullOrWhiteSpace(x)));
            choices.Add(new ImportColumnChoice(i, string.IsNullOrWhiteSpace(header) ? $"Колонка {i + 1}" : header, sample));
        }

        return choices;
    }

    /// <summary>
    /// Builds the exact-match key. Package markers are dropped, the text is lower-cased with Tajik
    /// letters folded and reduced to letters and digits, and the dosage is appended unless the key
    /// already contains it. "Аспирин" with "500 мг" gives "аспирин500мг", and so does "Аспирин
    /// 500мг №10" with the same dosage.
    /// </summary>
    public static string BuildProductMatchKey(string? name, string? dosage)
    {
        var baseText = NormalizeProductText(StripPackageTokens(name));
        var dimension = NormalizeProductText(StripPackageTokens(dosage));
        return dimension.Length == 0 || baseText.Contains(dimension, StringComparison.Ordinal)
            ? baseText
            : baseText + dimension;
    }

    /// <summary>
    /// For "аспирин500мг10" the signature is "500-10". A key with no digits gives an empty
    /// signature, which equals only other digitless keys.
    /// </summary>
    public static string DigitSignature(string? normalizedText)
    {
        // Цифры — носитель вариантности («Omega Brost Milk 1» против «Omega Brost Milk 3»,
        // «18%» против «20%»): похожесть по буквам трактует их как опечатку и путает разные товары.
        return string.Join('-', System.Text.RegularExpressions.Regex.Matches(normalizedText ?? string.Empty, @"\d+").Select(m => m.Value));
    }

    private static ProductMatchIndex BuildMatchIndex(IReadOnlyList<Product> products)
    {
        var byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, Product>(StringComparer.Ordinal);
        var normalizedNames = new List<string>(products.Count);
        var digitSignatures = new List<string>(products.Count);

        // The two lists stay parallel to products by index, so every product adds entries even
        // when its key is empty; the fuzzy loop in ApplyMatch relies on that alignment.
        foreach (var product in products)
        {
            // Barcodes are trimmed and compared ignoring case. When barcodes or keys repeat,
            // TryAdd keeps the first product.
            if (!string.IsNullOrWhiteSpace(product.Barcode))
                byBarcode.TryAdd(product.Barcode.Trim(), product);

            // Catalogue keys use only NameRu, with no dosage part.
            var key = BuildProductMatchKey(product.NameRu, null);
            normalizedNames.Add(key);
            digitSignatures.Add(DigitSignature(key));
            if (!string.IsNullOrEmpty(key))
                byName.TryAdd(key, product);
        }

        return new ProductMatchIndex
        {
            ByBarcode = byBarcode,
            ByNormalizedName = byName,
            All = products,
            AllNormalizedNames = normalizedNames,
            AllDigitSignatures = digitSignatures
        };
    }

    private sealed class ProductMatchIndex
    {
        public required Dictionary<string, Product> ByBarcode { get; init; }
        public required Dictionary<string, Product> ByNormalizedName { get; init; }
        public required IReadOnlyList<Product> All { get; init; }
        public required IReadOnlyList<string> AllNormalizedNames { get; init; }
        public required IReadOnlyList<string> AllDigitSignatures { get; init; }
        /// <summary>
        /// With more than 1200 products the fuzzy pass is off, and only barcode and exact-key
        /// matches apply.
        /// </summary>
        public bool AllowFuzzy => All.Count <= MaxProductsForFuzzyMatch;
    }

    /// <summary>
    /// Tries, in order: forced new, barcode, exact key, fuzzy key. The first hit sets the match; if
    /// none hits, the row is marked as a new product.
    /// </summary>
    private void ApplyMatch(ImportReviewRow row, ProductMatchIndex index)
    {
        if (row.ForceCreateNewProduct)
        {
            row.MatchedProductId = null;
            row.MatchKind = ImportMatchKind.NewProduct;
            row.MatchText = "Новый товар";
            return;
        }

        var barcode = (row.Barcode ?? string.Empty).Trim();
        // A barcode hit wins even when the names differ. An unknown barcode does not stop name
        // matching.
        if (barcode.Length > 0 && index.ByBarcode.TryGetValue(barcode, out var barcodeMatch))
        {
            SetMatch(row, barcodeMatch, ImportMatchKind.Barcode);
            return;
        }

        var normalizedName = BuildProductMatchKey(row.Name, row.Characteristics);
        // An exact-key hit is rejected when the two barcodes differ, and the fuzzy pass may then
        // find another product.
        if (!string.IsNullOrEmpty(normalizedName)
            && index.ByNormalizedName.TryGetValue(normalizedName, out var exactMatch)
            && BarcodeCompatible(barcode, exactMatch))
        {
            SetMatch(row, exactMatch, ImportMatchKind.ExactName);
            return;
        }

        if (index.AllowFuzzy && !string.IsNullOrEmpty(normalizedName))
        {
            var digits = DigitSignature(normalizedName);
            Product? bestMatch = null;
            // Only scores strictly above 0.87 count, and a later product must beat the current
            // best, so the first of equal scores is kept. With one edit, an eight-character key
            // passes (1 − 1/8 = 0.875) and a seven-character key does not (0.857).
            var bestScore = 0.87m;
            for (var i = 0; i < index.All.Count; i++)
            {
                // A candidate's digits must be exactly the same and in the same order, so "milk1"
                // never fuzzy-matches "milk3", however close the letters are.
                if (!string.Equals(index.AllDigitSignatures[i], digits, StringComparison.Ordinal) || !BarcodeCompatible(barcode, index.All[i]))
                    continue;

                var score = Similarity(index.AllNormalizedNames[i], normalizedName);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMatch = index.All[i];
                }
            }

            if (bestMatch is not null)
            {
                SetMatch(row, bestMatch, ImportMatchKind.FuzzyName);
                return;
            }
        }

        row.MatchedProductId = null;
        row.MatchKind = ImportMatchKind.NewProduct;
        row.MatchText = "Новый товар";
    }

    /// <summary>
    /// Compatible when either barcode is blank, or when both are equal after trimming, ignoring
    /// case.
    /// </summary>
    public static bool BarcodeCompatible(string? rowBarcode, Product product)
    {
        var barcode = (rowBarcode ?? string.Empty).Trim();
        return barcode.Length == 0 || string.IsNullOrWhiteSpace(product.Barcode) || string.Equals(product.Barcode.Trim(), barcode, StringComparison.OrdinalIgnoreCase);
    }

    private static void SetMatch(ImportReviewRow row, Product product, ImportMatchKind kind)
    {
        row.MatchedProductId = product.Id;
        row.MatchKind = kind;
        row.MatchText = kind switch
        {
            ImportMatchKind.Barcode => "Найден по штрихкоду: " + product.NameRu,
            ImportMatchKind.ExactName => "Найден по названию: " + product.NameRu,
            ImportMatchKind.FuzzyName => "Похожий товар: " + product.NameRu,
            _ => "Новый товар"
        };
    }

    /// <summary>
    /// Every role except Ignore, each with no column. The detectors copy it so every key is
    /// present.
    /// </summary>
    private static IReadOnlyDictionary<ImportColumnRole, int?> EmptyMap()
        => Enum.GetValues<ImportColumnRole>().Where(x => x != ImportColumnRole.Ignore).ToDictionary(x => x, _ => (int?)null);

    /// <summary>
    /// DetectColumnsFromHeader offers each header cell to the roles in this order. ProductName is
    /// last, so a header that also fits another role goes to that role.
    /// </summary>
    private static IReadOnlyList<ImportColumnRole> OrderedRoles() => new[]
    {
        ImportColumnRole.Supplier,
        ImportColumnRole.Barcode,
        ImportColumnRole.ExpirationDate,
        ImportColumnRole.Quantity,
        ImportColumnRole.Batch,
        ImportColumnRole.Measurement,
        ImportColumnRole.Manufacturer,
        ImportColumnRole.Category,
        ImportColumnRole.PurchasePrice,
        ImportColumnRole.SalePrice,
        ImportColumnRole.ProductName
    };

    /// <summary>
    /// Aliases are compared after NormalizeHeader. One of three characters or fewer after
    /// normalization must equal the whole header; longer ones may appear anywhere in it.
    /// </summary>
    private static IReadOnlyList<string> HeaderAliases(ImportColumnRole role) => role switch
    {
        ImportColumnRole.ProductName => ["name", "item", "product", "medicine", "drug", "description", "Номи ассортимент", "Названия ассортимента", "Наименование ассортимента", "товар", "наименование", "название", "препарат", "лекарство", "медикамент", "позиция", "ном", "номи", "номи мол", "дору", "мавод", "махсулот", "маҳсулот", "номгуй", "номгӯй", "мол", "препарат"],
        ImportColumnRole.Barcode => ["barcode", "bar code", "ean", "gtin", "code", "штрих", "штрихкод", "баркод", "код товара", "артикул", "рамз", "рамзи мол", "коди мол", "код"],
        ImportColumnRole.SalePrice => ["sale price", "sell", "retail", "price", "pos", "selling", "Нарх", "Цена", "цена", "розница", "розничная", "продажа", "цена продажи", "отпускная", "реализация", "нарх", "нархи", "нархи фуруш", "нархи фурӯш", "фуруш", "фурӯш", "чакана", "қимат", "сумма", "маблағ", "ҷамъ"],
        ImportColumnRole.PurchasePrice => ["purchase", "cost", "original", "buy", "wholesale", "supplier price", "закуп", "закупка", "себестоимость", "оригинальная", "покупка", "опт", "цена поставщика", "харид", "нархи харид", "асл", "арзиши асл", "яклухт"],
        ImportColumnRole.ExpirationDate => ["expiry", "expiration", "expire", "best before", "valid until", "date", "Фаъолият", "Фаолиат", "Годность", "срок", "срок годности", "годен", "годность", "дата истечения", "мухлат", "муҳлат", "мӯҳлат", "муддат", "мухлати истифода", "муҳлати истифода", "санаи истифода", "эътибор", "сана", "то"],
        ImportColumnRole.Quantity => ["quantity", "qty", "amount", "stock", "count", "balance", "remaining", "Миrдор", "Миқдор", "Кол-во", "Колво", "количество", "кол-во", "колво", "остаток", "наличие", "штук", "микдор", "миқдор", "миқдори", "теъдод", "адад", "дона", "шумора", "бакия", "боқӣ"],
        ImportColumnRole.Supplier => ["supplier", "vendor", "company", "firm", "provider", "поставщик", "компания", "фирма", "производитель поставщик", "таъминкунанда", "таъмин", "ширкат", "фирма"],
        ImportColumnRole.Batch => ["batch", "lot", "series", "party", "серия", "партия", "номер партии", "лот", "силсила", "серия", "партия"],
        ImportColumnRole.Measurement => ["unit", "measure", "measurement", "pack", "package", "единица", "ед", "единица измерения", "упаковка", "форма продажи", "ченак", "андоза", "воҳид", "вохид", "баста", "қуттӣ", "кутти"],
        ImportColumnRole.Manufacturer => ["manufacturer", "producer", "brand", "Истехсол", "Истеҳсол", "Производство", "производитель", "завод", "бренд", "истеҳсол", "истехсол", "истеҳсолкунанда", "истехсолкунанда", "корхона", "бренд"],
        ImportColumnRole.Category => ["category", "group", "type", "категория", "группа", "тип", "раздел", "категория", "гуруҳ", "гурух", "намуд"],
        _ => Array.Empty<string>()
    };

    private static int? ValueOrNull(IReadOnlyDictionary<ImportColumnRole, int?> map, ImportColumnRole role) => map.TryGetValue(role, out var value) ? value : null;

    /// <summary>
    /// Barcode, batch, manufacturer, supplier and category do not count, so a row holding only
    /// those is treated as empty.
    /// </summary>
    private static bool IsEmptyImportRow(ImportReviewRow row)
        => string.IsNullOrWhiteSpace(row.Name)
           && string.IsNullOrWhiteSpace(row.AmountText)
           && string.IsNullOrWhiteSpace(row.SalePriceText)
           && string.IsNullOrWhiteSpace(row.PurchasePriceText)
           && string.IsNullOrWhiteSpace(row.ExpirationText);

    /// <summary>
    /// A row is a stray header when at least two of its fields look like column labels.
    /// </summary>
    private bool IsHeaderOrTitleImportRow(ImportReviewRow row)
    {
        var headerLikeFields = 0;
        if (HeaderLabelMatches(row.Name, ImportColumnRole.ProductName)) headerLikeFields++;
        if (HeaderLabelMatches(row.Barcode, ImportColumnRole.Barcode)) headerLikeFields++;
        if (HeaderLabelMatches(row.SalePriceText, ImportColumnRole.SalePrice)) headerLikeFields++;
        if (HeaderLabelMatches(row.PurchasePriceText, ImportColumnRole.PurchasePrice)) headerLikeFields++;
        if (HeaderLabelMatches(row.ExpirationText, ImportColumnRole.ExpirationDate)) headerLikeFields++;
        if (HeaderLabelMatches(row.AmountText, ImportColumnRole.Quantity)) headerLikeFields++;
        if (HeaderLabelMatches(row.BatchNumber, ImportColumnRole.Batch)) headerLikeFields++;
        if (HeaderLabelMatches(row.Manufacturer, ImportColumnRole.Manufacturer)) headerLikeFields++;
        if (headerLikeFields >= 2)
            return true;

        // It is also a title line when its name reads as a date and it has no quantity or prices;
        // a name of "01.05.2029" with nothing else filled is skipped.
        return TryParseImportDate(row.Name, out _)
               && string.IsNullOrWhiteSpace(row.AmountText)
               && string.IsNullOrWhiteSpace(row.SalePriceText)
               && string.IsNullOrWhiteSpace(row.PurchasePriceText);
    }

    /// <summary>
    /// Stricter than header detection: any digit rules a value out. An alias of four or more
    /// characters counts inside a value only when the value is at most max(alias + 12, 2 × alias)
    /// long. "Наименование товара" normalizes to 18 characters, within the limit of 24 for
    /// "наименование", so it matches. A description longer than 17 characters that merely contains
    /// "товар" does not.
    /// </summary>
    private static bool HeaderLabelMatches(string? value, ImportColumnRole role)
    {
        var normalized = NormalizeHeader(value);
        if (string.IsNullOrWhiteSpace(normalized) || System.Text.RegularExpressions.Regex.IsMatch(normalized, @"\d"))
            return false;

        foreach (var alias in HeaderAliases(role).Select(NormalizeHeader).Where(x => x.Length > 0))
        {
            if (normalized.Equals(alias, StringComparison.OrdinalIgnoreCase))
                return true;
            if (alias.Length >= 4
                && normalized.Contains(alias, StringComparison.OrdinalIgnoreCase)
                && normalized.Length <= Math.Max(alias.Length + 12, alias.Length * 2))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A null or out-of-range index gives an empty string, so ragged rows whose trailing cells the
    /// readers trimmed read as blank.
    /// </summary>
    private static string GridValue(IReadOnlyList<string> row, int? index)
        => index is null || index.Value < 0 || index.Value >= row.Count ? string.Empty : row[index.Value].Trim();

    private static string DefaultIfEmpty(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// OrderByDescending is stable, so a tie goes to the lowest index; an all-zero list gives null.
    /// </summary>
    private static int? MaxIndex(IReadOnlyList<decimal> scores)
    {
        if (scores.Count == 0)
            return null;
        var best = scores.Select((score, index) => new { score, index }).OrderByDescending(x => x.score).First();
        return best.score <= 0 ? null : best.index;
    }

    /// <summary>
    /// One optional minus, digits, and at most one decimal part after '.' or ','. Spaces or a
    /// second separator make the value non-plain.
    /// </summary>
    private static bool IsPlainNumeric(string? value)
        => System.Text.RegularExpressions.Regex.IsMatch((value ?? string.Empty).Trim(), @"^-?\d+(?:[\.,]\d+)?$");

    /// <summary>
    /// Dates outside 2000-01-01 to 2100-12-31 are rejected wherever dates are parsed.
    /// </summary>
    private static bool IsPlausibleExpiryDate(DateOnly date)
        => date >= new DateOnly(2000, 1, 1) && date <= new DateOnly(2100, 12, 31);

    /// <summary>
    /// Header key: lower-cased and Tajik-folded, apostrophes removed, Latin lookalikes folded, and
    /// spaces and punctuation stripped. "Кол-во:" becomes "колво".
    /// </summary>
    private static string NormalizeHeader(string? value)
    {
        var folded = FoldHeaderConfusables(NormalizeTajikRussian(value).Replace("ё", "е", StringComparison.Ordinal).Replace("'", string.Empty, StringComparison.Ordinal));
        return System.Text.RegularExpressions.Regex.Replace(folded, @"[\s_\-:/\\().,№#]+", string.Empty);
    }

    // Латинские буквы, похожие на кириллические, приводятся к кириллице;
    // твёрдый и мягкий знаки отбрасываются.
    private static string FoldHeaderConfusables(string value)
    {
        // Input is already lower-cased by NormalizeTajikRussian, so only lower-case Latin letters
        // need mapping. Aliases pass through the same folding, so both sides stay comparable.
        var folded = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            folded.Append(character switch
            {
                'ъ' => (char?)null,
                'ь' => null,
                'a' => 'а',
                'c' => 'с',
                'e' => 'е',
                'k' => 'к',
                'o' => 'о',
                'p' => 'р',
                'r' => 'р',
                'x' => 'х',
                'y' => 'у',
                _ => character
            });
        }

        return folded.ToString();
    }

    private static bool AliasMatchesHeader(string normalizedHeader, string alias)
    {
        var normalizedAlias = NormalizeHeader(alias);
        if (normalizedAlias.Length == 0)
            return false;

        // Short aliases need an exact match, so "то" claims only a header that is exactly "то",
        // not every header containing those letters.
        if (normalizedAlias.Length <= 3)
            return normalizedHeader.Equals(normalizedAlias, StringComparison.OrdinalIgnoreCase);

        return normalizedHeader.Contains(normalizedAlias, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Product-key form: lower-cased, Tajik-folded and stripped of everything except letters and
    /// decimal digits.
    /// </summary>
    private static string NormalizeProductText(string? value)
        => System.Text.RegularExpressions.Regex.Replace(NormalizeTajikRussian(value), @"[^\p{L}\p{Nd}]+", string.Empty);

    /// <summary>
    /// Lower-cases the text and maps ё and the Tajik-specific Cyrillic letters to their plain
    /// Russian forms, so spellings in either alphabet compare equal.
    /// </summary>
    private static string NormalizeTajikRussian(string? value)
        => (value ?? string.Empty)
            .Trim()
            .ToLowerInvariant()
            .Replace('ё', 'е')
            .Replace('ӣ', 'и')
            .Replace('қ', 'к')
            .Replace('ӯ', 'у')
            .Replace('ў', 'у')
            .Replace('ҳ', 'х')
            .Replace('ҷ', 'ч')
            .Replace('ғ', 'г');

    /// <summary>
    /// Blank input gives 0 and identical strings give 1. "парацетамол" against "парацетомол" is one
    /// edit over 11 characters, about 0.909.
    /// </summary>
    private static decimal Similarity(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return 0m;
        if (first == second)
            return 1m;

        var distance = LevenshteinDistance(first, second);
        var maxLength = Math.Max(first.Length, second.Length);
        // The score is 1 minus the edit distance over the longer length, so it can fall to 0 but
        // never below.
        return maxLength == 0 ? 0m : 1m - (decimal)distance / maxLength;
    }

    /// <summary>
    /// Edit distance with a cost of 1 for each insertion, deletion or substitution, using an
    /// (m+1)×(n+1) table.
    /// </summary>
    private static int LevenshteinDistance(string first, string second)
    {
        var matrix = new int[first.Length + 1, second.Length + 1];
        for (var i = 0; i <= first.Length; i++) matrix[i, 0] = i;
        for (var j = 0; j <= second.Length; j++) matrix[0, j] = j;

        for (var i = 1; i <= first.Length; i++)
        {
            for (var j = 1; j <= second.Length; j++)
            {
                var cost = first[i - 1] == second[j - 1] ? 0 : 1;
                matrix[i, j] = Math.Min(Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);
            }
        }

        return matrix[first.Length, second.Length];
    }

    /// <summary>
    /// Formats reader values with the invariant culture. Dates become yyyy-MM-dd, the date parser's
    /// first format. Numbers get no exponent and no trailing zeros, so 12.5 becomes "12.5".
    /// </summary>
    private static string FormatCellValue(object? value)
        => value switch
        {
            null => string.Empty,
            DateTime date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            double number => number.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
            float number => number.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
            decimal number => number.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
        };

    /// <summary>
    /// Each text line becomes one row: cells are trimmed, trailing empty cells removed and blank
    /// lines skipped.
    /// </summary>
    private static List<IReadOnlyList<string>> ReadCsvGrid(string csv)
    {
        using var reader = new StringReader(csv);
        var rows = new List<IReadOnlyList<string>>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var cells = SplitDelimitedLine(line).Select(x => x.Trim()).ToList();
            TrimTrailingEmpty(cells);
            if (cells.Any(x => !string.IsNullOrWhiteSpace(x)))
                rows.Add(cells);
        }
        return rows;
    }

    /// <summary>
    /// Finds every &lt;tr&gt; and its &lt;td&gt; or &lt;th&gt; cells with regexes; inner tags
    /// become spaces and entities are decoded.
    /// </summary>
    private static List<IReadOnlyList<string>> ReadHtmlTableGrid(string html)
    {
        var rows = new List<IReadOnlyList<string>>();
        foreach (System.Text.RegularExpressions.Match rowMatch in System.Text.RegularExpressions.Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
        {
            var cells = new List<string>();
            foreach (System.Text.RegularExpressions.Match cellMatch in System.Text.RegularExpressions.Regex.Matches(rowMatch.Groups[1].Value, @"<t[dh]\b[^>]*>(.*?)</t[dh]>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline))
            {
                var raw = System.Text.RegularExpressions.Regex.Replace(cellMatch.Groups[1].Value, "<.*?>", " ");
                cells.Add(System.Net.WebUtility.HtmlDecode(raw).Trim());
            }
            TrimTrailingEmpty(cells);
            if (cells.Any(x => !string.IsNullOrWhiteSpace(x)))
                rows.Add(cells);
        }
        return rows;
    }

    private static IReadOnlyList<string> SplitDelimitedLine(string line)
    {
        // The delimiter is chosen per line: a tab when one is present, otherwise ';' unless commas
        // outnumber semicolons. "Аспирин;12,50;10" has two semicolons and one comma, so it splits
        // on ';'.
        var delimiter = line.Count(x => x == ';') >= line.Count(x => x == ',') ? ';' : ',';
        if (line.Contains('\t'))
            delimiter = '\t';

        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote adds one literal quote. Any other quote toggles
                // quoting and is not kept.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }

            if (ch == delimiter && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }
        result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Removes blank cells from the end only, so empty cells between filled ones keep their column
    /// positions.
    /// </summary>
    private static void TrimTrailingEmpty(List<string> values)
    {
        for (var i = values.Count - 1; i >= 0 && string.IsNullOrWhiteSpace(values[i]); i--)
            values.RemoveAt(i);
    }

    /// <summary>
    /// Cultures are yielded lazily, so a later culture is looked up only when the earlier ones fail
    /// to parse.
    /// </summary>
    private static IEnumerable<System.Globalization.CultureInfo> ImportCultures()
    {
        yield return System.Globalization.CultureInfo.InvariantCulture;
        yield return System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // The Tajik culture is looked up before yielding because C# does not allow yield return
        // inside a try block that has a catch. When the system lacks that culture, it is simply
        // left out.
        System.Globalization.CultureInfo? tajik = null;
        try { tajik = System.Globalization.CultureInfo.GetCultureInfo("tg-Cyrl-TJ"); }
        catch (System.Globalization.CultureNotFoundException) { }
        if (tajik is not null)
            yield return tajik;
    }
}

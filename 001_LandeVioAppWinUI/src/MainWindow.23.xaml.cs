using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Sales;
using LandeVio.Application.Sessions;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.UI;

namespace LandeVio.App.WinUI;

using Application = Microsoft.UI.Xaml.Application;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Guesses column roles from cell contents alone, for sheets whose headers cannot be matched.
    /// Only the first 40 rows are scored. Each non-blank cell counts toward exactly one kind,
    /// checked in this order: date, then number, then text longer than two characters.
    /// </summary>
    private static FlexibleImportColumns InferColumnsFromValues(List<List<string>> grid)
    {
        // A ragged grid is scored up to its widest row. An empty grid gives zero columns, and
        // every role then comes back null through MaxIndex.
        var maxColumns = Math.Max(grid.Select(x => x.Count).DefaultIfEmpty(0).Max(), 0);
        var sample = grid.Take(40).ToList();
        var nameScores = new decimal[maxColumns];
        var numericScores = new decimal[maxColumns];
        var expirationScores = new decimal[maxColumns];
        var fractionalScores = new decimal[maxColumns];

        for (var column = 0; column < maxColumns; column++)
        {
            foreach (var row in sample)
            {
                var value = GridValue(row, column);
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Dates are tested before numbers on purpose. Date serials parse as decimals too,
                // and without this order a date column would compete with the quantity and price
                // columns.
                if (TryParseImportDate(value, out _))
                {
                    expirationScores[column]++;
                }
                else if (TryParseImportDecimal(value, out var number))
                {
                    numericScores[column]++;
                    // A fractional value suggests a price rather than a count. This tally decides
                    // which numeric column is taken first below.
                    if (number != Math.Truncate(number)) fractionalScores[column]++;
                }
                else if (value.Length > 2)
                {
                    // Longer texts weigh double (more than 8 characters scores 2, 3 to 8 scores
                    // 1), so a column of product names beats a column of short codes or units.
                    nameScores[column] += value.Length > 8 ? 2 : 1;
                }
            }
        }

        var nameColumn = MaxIndex(nameScores);
        var expirationColumn = MaxIndex(expirationScores);
        // Numeric columns other than the chosen name and date columns, ordered by how many
        // fractional values they hold and then by position. For example, if column 2 has 30
        // fractional cells and column 4 has none, column 2 comes first.
        var numericColumns = Enumerable.Range(0, maxColumns)
            .Where(x => x != nameColumn && x != expirationColumn)
            .Where(x => numericScores[x] > 0)
            .OrderByDescending(x => fractionalScores[x])
            .ThenBy(x => x)
            .ToList();
        // Only name, date and the first two numeric columns are inferred. The other roles stay
        // null for the reviewer to fill in. When there are no numeric columns, ElementAtOrDefault
        // yields 0, not null.
        return new FlexibleImportColumns(
            nameColumn,
            null,
            numericColumns.ElementAtOrDefault(0),
            null,
            expirationColumn,
            numericColumns.Count > 1 ? numericColumns[1] : null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Ranks a candidate header mapping. The name column counts double because a row cannot be
    /// imported without a name. Each other recognised role adds 1, so the highest possible score is
    /// 7.
    /// </summary>
    private static int HeaderScore(FlexibleImportColumns columns)
    {
        var score = 0;
        if (columns.Name is not null) score += 2;
        if (columns.Amount is not null) score++;
        if (columns.SalePrice is not null) score++;
        if (columns.PurchasePrice is not null) score++;
        if (columns.Expiration is not null) score++;
        if (columns.Supplier is not null) score++;
        return score;
    }

    /// <summary>
    /// Shows the parsed rows for review before anything is written to stock. Returns the reviewed
    /// rows when the user confirms and null when they cancel. Blank supplier, unit and batch fields
    /// are filled with defaults, so the reviewer sees exactly what will be saved.
    /// </summary>
    private async Task<List<FlexibleImportReviewRow>?> ShowImportReviewDialogAsync(
        List<FlexibleImportReviewRow> parsedRows,
        IReadOnlyList<string> warnings)
    {
        // Records are copied with "with", so the caller's list is not changed. The ListView and
        // the summary both work on this copied list.
        var rows = parsedRows.Select(x => x with
        {
            SupplierName = string.IsNullOrWhiteSpace(x.SupplierName) ? "Excel импорт" : x.SupplierName,
            Measurement = string.IsNullOrWhiteSpace(x.Measurement) ? "Штука" : x.Measurement,
            BatchNumber = string.IsNullOrWhiteSpace(x.BatchNumber) ? $"IMP-{DateTimeOffset.Now:MMddHHmm}-{Guid.NewGuid().ToString("N")[..4].ToUpperInvariant()}" : x.BatchNumber
        }).ToList();
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            ItemsSource = rows,
            ItemTemplate = CreateImportReviewTemplate(),
            Height = 360
        };

        void RefreshSummary()
        {
            summary.Text = BuildImportReviewSummary(rows, warnings);
        }

        RefreshSummary();
        var dialog = CreateDialog("Проверка Excel импорта", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Проверьте сопоставленные колонки перед записью в склад.", Opacity = 0.76 },
                summary,
                list
            }
        }, 820, 540);
        dialog.PrimaryButtonText = "Записать";
        dialog.SecondaryButtonText = "Отмена";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // While any row still fails validation, the click is cancelled so the dialog stays open,
        // and the summary is refreshed to show how many rows still need fixing.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (rows.Any(x => !IsImportRowReady(x)))
            {
                args.Cancel = true;
                RefreshSummary();
            }
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary ? rows : null;
    }

    /// <summary>
    /// Writes the reviewed rows into suppliers, products, supplier catalog items and inventory
    /// lots. Rows that are not ready are skipped silently. Every ready row adds exactly one new
    /// lot, even when its product already existed.
    /// </summary>
    private async Task<FlexibleImportCommitResult> CommitFlexibleImportRowsAsync(
        IReadOnlyList<FlexibleImportReviewRow> rows,
        string sourceFileName)
    {
        var touchedProducts = new HashSet<Guid>();
        var touchedSuppliers = new HashSet<Guid>();
        var addedLots = 0;

        foreach (var row in rows.Where(IsImportRowReady))
        {
            // For a ready row the amount always parses and is positive. Empty sale or purchase
            // prices leave these values at 0.
            TryParseImportDecimal(row.AmountText, out var amount);
            TryParseImportDecimal(row.SalePriceText, out var salePrice);
            TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            // A blank or unreadable expiry gives null, which the display treats as having no
            // expiry date.
            DateOnly? expiration = TryParseImportDate(row.ExpirationText, out var parsedExpiration) ? parsedExpiration : null;

            var supplier = FindOrCreateSupplier(DefaultIfEmpty(row.SupplierName, "Excel импорт"));
            touchedSuppliers.Add(supplier.Id);
            var existingProduct = FindProduct(row.Name, row.Barcode);
            // The catalog price comes from the first usable source: the sheet's sale price when it
            // is above 0, then, for a new product, the purchase price, and for an existing product
            // its current sell price. An existing product's price is never reset to 0 by an empty
            // cell.
            var catalogPrice = salePrice > 0 ? salePrice : existingProduct is null ? purchasePrice : PrimarySellPrice(existingProduct);
            var product = FindOrCreateProductFromSupplierItem(
                row.Name.Trim(),
                NullIfWhiteSpace(row.Barcode),
                DefaultIfEmpty(row.Measurement, "Штука"),
                Money.Somoni(decimal.Round(catalogPrice, 2)),
                supplier.Name);
            touchedProducts.Add(product.Id);

            // There is at most one catalog item per supplier and product pair. An existing item
            // keeps its Id and gets the latest purchase price, and a new pair is added.
            var itemIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id);
            var item = new SupplierCatalogItem(
                itemIndex >= 0 ? supplierItems[itemIndex].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                product.NameRu,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                true);
            if (itemIndex >= 0) supplierItems[itemIndex] = item; else supplierItems.Add(item);

            lots.Add(new InventoryLot(
                Guid.NewGuid(),
                storeId,
                product.Id,
                DefaultIfEmpty(row.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{addedLots + 1}"),
                expiration,
                amount,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                DateTimeOffset.UtcNow));
            addedLots++;
        }

        // A single audit entry covers the whole import. It is attached to the first product
        // touched, and the counts are stored in its payload. An import that writes nothing leaves
        // no audit entry.
        if (touchedProducts.Count > 0)
        {
            AddAudit(AuditAction.ProductCostUpdated, "Product", touchedProducts.First(), new
            {
                SourceFile = sourceFileName,
                Products = touchedProducts.Count,
                Lots = addedLots,
                Suppliers = touchedSuppliers.Count
            });
        }

        // Changes are saved even when no row was ready. The last three result fields are always 0
        // in this path.
        await PersistReferenceDataChangeAsync();
        return new FlexibleImportCommitResult(touchedProducts.Count, touchedSuppliers.Count, addedLots, 0, 0, 0);
    }

    /// <summary>
    /// Suppliers are matched by name, ignoring case. A new supplier is created and audited only
    /// when no name matches, so repeated imports from "Excel импорт" reuse one supplier.
    /// </summary>
    private Supplier FindOrCreateSupplier(string name)
    {
        var existing = suppliers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var supplier = new Supplier(Guid.NewGuid(), storeId, name, null, null);
        suppliers.Add(supplier);
        AddAudit(AuditAction.SupplierCreated, "Supplier", supplier.Id, new { supplier.Name, Source = "import" });
        return supplier;
    }

    /// <summary>
    /// A barcode match or a case-insensitive name match counts as the same product, whichever comes
    /// first in list order. A blank barcode never matches on barcode.
    /// </summary>
    private Product? FindProduct(string name, string? barcode)
    {
        return products.FirstOrDefault(product =>
            (!string.IsNullOrWhiteSpace(barcode) && string.Equals(product.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(product.NameRu, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The summary shows at most three warnings to keep the dialog short.
    /// </summary>
    private static string BuildImportReviewSummary(IEnumerable<FlexibleImportReviewRow> rows, IReadOnlyList<string> warnings)
    {
        var list = rows.ToList();
        var ready = list.Count(IsImportRowReady);
        var problems = list.Count - ready;
        var summary = $"Найдено строк: {list.Count}. Готово: {ready}. Нужно исправить: {problems}.";
        if (warnings.Count > 0) summary += " Предупреждения: " + string.Join("; ", warnings.Take(3));
        return summary;
    }

    /// <summary>
    /// Name and a positive amount are required. Expiry and the two prices may be blank, but if they
    /// are filled in they must parse.
    /// </summary>
    private static string BuildImportRowStatus(FlexibleImportReviewRow row)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name)) problems.Add("нет названия");
        if (!TryParseImportDecimal(row.AmountText, out var amount) || amount <= 0) problems.Add("количество");
        if (!string.IsNullOrWhiteSpace(row.ExpirationText) && !TryParseImportDate(row.ExpirationText, out _)) problems.Add("срок");
        if (!string.IsNullOrWhiteSpace(row.SalePriceText) && !TryParseImportDecimal(row.SalePriceText, out _)) problems.Add("цена POS");
        if (!string.IsNullOrWhiteSpace(row.PurchasePriceText) && !TryParseImportDecimal(row.PurchasePriceText, out _)) problems.Add("ориг. цена");
        return problems.Count == 0 ? "Готово" : "Проверьте: " + string.Join(", ", problems);
    }

    /// <summary>
    /// Readiness is decided by the exact status text. If the "Готово" string in
    /// BuildImportRowStatus changes, this comparison must change with it.
    /// </summary>
    private static bool IsImportRowReady(FlexibleImportReviewRow row)
    {
        return string.Equals(BuildImportRowStatus(row), "Готово", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits CSV text into trimmed rows and drops rows that are entirely blank. Input is read one
    /// physical line at a time, so a quoted cell that contains a line break is split across two
    /// rows.
    /// </summary>
    private static List<List<string>> ReadCsvGrid(string csv)
    {
        using var reader = new StringReader(csv);
        var result = new List<List<string>>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var row = SplitFlexibleCsvLine(line).Select(x => x.Trim()).ToList();
            TrimTrailingEmpty(row);
            if (row.Any(x => !string.IsNullOrWhiteSpace(x))) result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Comma, semicolon and tab all separate cells, so files exported with any of these delimiters
    /// load without asking the user. Quote characters only switch quoting on and off and are not
    /// kept in the cell, except for a doubled quote inside quotes. For example, a;"b;c";"say
    /// ""hi""" gives a | b;c | say "hi".
    /// </summary>
    private static IReadOnlyList<string> SplitFlexibleCsvLine(string line)
    {
        var values = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else quoted = !quoted;
                continue;
            }
            if ((ch == ',' || ch == ';' || ch == '\t') && !quoted)
            {
                values.Add(cell.ToString());
                cell.Clear();
                continue;
            }
            cell.Append(ch);
        }
        // The last cell is always added, so an empty line gives one empty cell and a trailing
        // delimiter gives an empty last cell.
        values.Add(cell.ToString());
        return values;
    }

    /// <summary>
    /// Turns loosely formatted number text into a decimal. Everything except digits, ',', '.' and
    /// '-' is stripped first, so "12,50 сом" becomes "12,50". When one separator appears once and
    /// the other several times, the repeated one is taken as a thousands separator and removed:
    /// "1.234.567,89" becomes "1234567.89" and "1,234,567.89" becomes "1234567.89". Any remaining
    /// comma is then read as the decimal point under the invariant culture.
    /// </summary>
    private static bool TryParseImportDecimal(string? value, out decimal result)
    {
        var text = Regex.Replace(value ?? string.Empty, @"[^\d,\.\-]", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            result = 0;
            return false;
        }
        // One comma with several dots means the dots group thousands, so they are dropped before
        // the comma becomes the decimal point.
        if (text.Count(x => x == ',') == 1 && text.Count(x => x == '.') > 1) text = text.Replace(".", string.Empty);
        // One dot with several commas means the commas group thousands, so they are dropped and
        // the dot stays as the decimal point.
        if (text.Count(x => x == '.') == 1 && text.Count(x => x == ',') > 1) text = text.Replace(",", string.Empty);
        text = text.Replace(',', '.');
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// The order of checks matters. A number between 20000 and 80000 is read as a spreadsheet date
    /// serial before any text format is tried. Next come the fixed formats, and last the free parse
    /// under each import culture. A cell holding 45000 is therefore always a date here, never a
    /// quantity.
    /// </summary>
    private static bool TryParseImportDate(string? value, out DateOnly result)
    {
        value = (value ?? string.Empty).Trim();
        // Only serials inside this range count as dates, so ordinary quantities and prices below
        // 20000 still fail this check and fall through to the text formats.
        if (TryParseImportDecimal(value, out var serial) && serial is > 20000 and < 80000)
        {
            // FromOADate counts days from the OLE Automation epoch, which is the same scale
            // spreadsheet cells use for dates.
            result = DateOnly.FromDateTime(DateTime.FromOADate((double)serial));
            return true;
        }
        // Day-first patterns come before month-first ones, so an ambiguous "03/04/2025" is read as
        // 3 April. Month-first only applies when the day-first reading is impossible, as in
        // "12/31/2025".
        string[] formats = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy"];
        if (DateOnly.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result)) return true;
        // The free parse is the last resort and uses local time. Only the date part is kept, so
        // the time zone cannot move the day.
        foreach (var culture in ImportCultures())
        {
            if (DateTime.TryParse(value, culture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
            {
                result = DateOnly.FromDateTime(parsed);
                return true;
            }
        }
        result = default;
        return false;
    }

    /// <summary>
    /// Formats typed input as dd/mm/yyyy while the user types. Only digits are kept, at most 8 of
    /// them. A slash is added right after the second and fourth digits, so the next part can be
    /// typed straight away. For example, "2512" becomes "25/12/" and "25122025" becomes
    /// "25/12/2025".
    /// </summary>
    private static string FormatExpiryDateInput(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).Take(8).ToArray());
        return digits.Length switch
        {
            0 => string.Empty,
            1 => digits,
            2 => digits + "/",
            3 => digits[..2] + "/" + digits[2..],
            4 => digits[..2] + "/" + digits[2..] + "/",
            _ => $"{digits[..2]}/{digits[2..4]}/{digits[4..]}"
        };
    }

    private static TextBox CreateSlashDateBox(string header, DateOnly? date = null)
    {
        var box = new TextBox
        {
            Header = header,
            PlaceholderText = "dd/mm/yyyy",
            Text = (date ?? DateOnly.FromDateTime(DateTime.Today)).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        };
        // Setting Text inside the handler raises TextChanged again. The flag stops that nested
        // call from reformatting. The caret is moved to the end because replacing the text resets
        // it.
        var formatting = false;
        box.TextChanged += (_, _) =>
        {
            if (formatting) return;
            var formatted = FormatExpiryDateInput(box.Text);
            if (formatted == box.Text) return;
            formatting = true;
            box.Text = formatted;
            box.Select(box.Text.Length, 0);
            formatting = false;
        };
        return box;
    }

    /// <summary>
    /// Combines the chosen date with the current local time of day, then converts to UTC.
    /// Operations dated today therefore keep their real time and stay in order.
    /// </summary>
    private static bool TryParseOperationDate(TextBox box, out DateTimeOffset occurredAtUtc, out string message)
    {
        if (!TryParseDisplayExpiryDate(box.Text, out var operationDate))
        {
            occurredAtUtc = default;
            message = "Дата должна быть в формате dd/mm/yyyy.";
            return false;
        }

        var localDateTime = DateTime.SpecifyKind(operationDate.ToDateTime(TimeOnly.FromDateTime(DateTime.Now)), DateTimeKind.Local);
        occurredAtUtc = new DateTimeOffset(localDateTime).ToUniversalTime();
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Accepts only these exact formats. Unlike the import parser, it does not accept date serials
    /// or free text.
    /// </summary>
    private static bool TryParseDisplayExpiryDate(string? value, out DateOnly result)
    {
        string[] formats = ["dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"];
        return DateOnly.TryParseExact((value ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    /// <summary>
    /// A missing expiry date counts as long-term here. FormatExpirationDate tests for null first,
    /// so that case shows "без срока" and not "Долгосрочно".
    /// </summary>
    internal static bool IsLongTermExpiration(DateOnly? expirationDate)
        => expirationDate is null || expirationDate.Value >= LongTermExpirationDate;

    internal static string FormatExpirationDate(DateOnly? expirationDate)
        => expirationDate is null
            ? "без срока"
            : IsLongTermExpiration(expirationDate)
                ? "Долгосрочно"
                : expirationDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Cultures for the free date parse, in the order they are tried. The Tajik culture is used
    /// only when the system provides it.
    /// </summary>
    private static IEnumerable<CultureInfo> ImportCultures()
    {
        yield return CultureInfo.InvariantCulture;
        yield return CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo? tajik = null;
        try { tajik = CultureInfo.GetCultureInfo("tg-Cyrl-TJ"); } catch (CultureNotFoundException) { }
        if (tajik is not null) yield return tajik;
    }

    /// <summary>
    /// Any missing column, whether the index is null, negative or past the end of the row, reads as
    /// an empty string, so callers never have to check the row length.
    /// </summary>
    private static string GridValue(IReadOnlyList<string> row, int? index)
    {
        return index is >= 0 && index.Value < row.Count ? row[index.Value].Trim() : string.Empty;
    }

    /// <summary>
    /// Brings a header to one comparable form: lower case, several Cyrillic letter variants mapped
    /// to their plain forms, and spaces and punctuation removed. For example, "Цена, сом." becomes
    /// "ценасом".
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return Regex.Replace(value.Trim().ToLowerInvariant().Replace('ё', 'е').Replace('ӣ', 'и').Replace('қ', 'к').Replace('ӯ', 'у').Replace('ў', 'у').Replace('ҳ', 'х').Replace('ҷ', 'ч').Replace('ғ', 'г'), @"[\s_\-:/\\().,]+", string.Empty);
    }

    private static bool HasAny(string value, params string[] keywords)
    {
        // Keywords go through the same normalisation as the header, so they can be written in
        // their natural spelling.
        return keywords.Any(keyword => value.Contains(NormalizeHeader(keyword), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Index of the highest score. OrderByDescending is stable, so on a tie the lowest index wins.
    /// Returns null for an empty list or when the best score is 0, so a role with no evidence stays
    /// unassigned.
    /// </summary>
    private static int? MaxIndex(IReadOnlyList<decimal> scores)
    {
        if (scores.Count == 0) return null;
        var best = scores.Select((score, index) => new { score, index }).OrderByDescending(x => x.score).First();
        return best.score > 0 ? best.index : null;
    }

    /// <summary>
    /// Removes blank cells only from the end, so column positions within the row do not change.
    /// </summary>
    private static void TrimTrailingEmpty(List<string> values)
    {
        for (var i = values.Count - 1; i >= 0 && string.IsNullOrWhiteSpace(values[i]); i--) values.RemoveAt(i);
    }

    /// <summary>
    /// Sets the counted stock of one product on the server. The server works out the adjustment
    /// itself. The product list is reloaded from the server first, and the dialog does not open if
    /// that fails, so the choice is never made from stale data.
    /// </summary>
    private async void InventoryCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeStock(session.CurrentUser.Role)) { ShowMessage("Недостаточно прав", "Корректировка остатков доступна только администратору и инвентаризатору."); return; }
        var remoteProducts = await api.ListProductsAsync();
        if (!remoteProducts.Success)
        {
            ShowMessage("Корректировка недоступна", FormatSyncMessage(remoteProducts.Error));
            return;
        }
        products = remoteProducts.Items.Select(ToLocalProduct).ToList();
        await InventorySyncController.MergeProductsAsync(products, remoteProducts.Items);
        await CachePullAsync();
        LoadReferenceData();
        var productSearch = new TextBox { Header = "Поиск товара", Text = searchBox.Text };
        var productList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 180,
            ItemsSource = products.Take(50).ToList(),
            ItemTemplate = CreateProductTemplate()
        };
        productSearch.TextChanged += (_, _) => productList.ItemsSource = SearchProducts(productSearch.Text).Take(50).ToList();
        var heading = new TextBlock { Text = "Выберите товар", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        var group = new StackPanel { Spacing = 10, Children = { productSearch, productList } };
        var productSection = CreateAccordion("Товар", "Начните вводить название, штрихкод или артикул", group, isExpanded: true);
        var amountSection = CreateAccordion("Текущий остаток", "In POS вычислит корректировку по партиям с ближайшими сроками");
        var dialog = CreateDialog("Корректировка остатка", new StackPanel
        {
            Width = 620,
            Spacing = 10,
            Children = { heading, productSection, amountSection }
        }, 660, 500);
        dialog.PrimaryButtonText = "Сохранить";
        dialog.CloseButtonText = "Отмена";

        string? selectedProductCode = null;
        productList.SelectionChanged += (_, _) =>
        {
            if (productList.SelectedItem is Product selectedProduct)
            {
                selectedProductCode = SelectableProductCode(selectedProduct);
                heading.Text = selectedProduct.NameRu;
                // The correction controls are created only after a product is selected. The Tag
                // read after the dialog closes exists only in that case, which the null check on
                // selectedProductCode below guarantees.
                amountSection.Content = CreateInventoryCorrectionControls();
                productSection.IsExpanded = false;
            }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || selectedProductCode is null) return;

        var controls = (InventoryCorrectionControls)((StackPanel)amountSection.Content).Tag;
        // A NumberBox reports an empty field as NaN, not 0.
        if (double.IsNaN(controls.CountedBox.Value)) { ShowMessage("Некорректное количество", "Укажите фактический остаток."); return; }
        var counted = (decimal)controls.CountedBox.Value;

        var reason = controls.ReasonCombo.SelectedItem as ComboBoxItem;
        var note = controls.NoteBox.Text.Trim();
        // A note is required only for the "Other" reason. Any other tag, or no selection at all,
        // is sent as StockTaking or Other depending on its tag.
        if (reason?.Tag?.ToString() == "Other" && string.IsNullOrWhiteSpace(note))
        {
            ShowMessage("Нет примечания", "Для варианта «Другое» обязательно укажите примечание.");
            return;
        }

        var response = await api.AdjustInventoryAsync(new InventoryAdjustmentRequest(
            storeId,
            selectedProductCode,
            decimal.Round(counted, 3),
            reason?.Tag?.ToString() == "StockTaking" ? InventoryAdjustmentReason.StockTaking : InventoryAdjustmentReason.Other,
            string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            session.CurrentUser.Id,
            IsGuid(session.CurrentHostId) ? session.CurrentHostId : null));
        if (response.Success)
        {
            ShowMessage("Остаток обновлён", $"Новый остаток: {response.Item!.AvailableQuantity:0.###}. Изменение записано в общий журнал аудита.");
            await RefreshDataAsync();
            StockPage_Loaded(this, new RoutedEventArgs());
            return;
        }

        ShowMessage("Не удалось обновить остаток", FormatSyncMessage(response.Error));
    }

    /// <summary>
    /// Replaces an entry with the same Id, or with the same store and login (ignoring case),
    /// otherwise adds the user. This keeps one entry per account even when the server gave it a new
    /// Id.
    /// </summary>
    private void UpsertLocalUser(UserAccount user)
    {
        var index = users.FindIndex(x => x.Id == user.Id || (x.StoreId == user.StoreId && x.UserName.Equals(user.UserName, StringComparison.OrdinalIgnoreCase)));
        if (index >= 0) users[index] = user;
        else users.Add(user);
    }

    /// <summary>
    /// Builds a local record from server data using the same matching as UpsertLocalUser. The local
    /// password hash is kept when one exists, otherwise "server-managed" is stored.
    /// </summary>
    private UserAccount ToLocalUser(UserManagementDto dto)
    {
        var existing = users.FirstOrDefault(x => x.Id == dto.Id || (x.StoreId == dto.StoreId && x.UserName.Equals(dto.UserName, StringComparison.OrdinalIgnoreCase)));
        return new UserAccount(dto.Id, dto.StoreId, dto.UserName, dto.DisplayName, dto.Role, dto.IsActive, existing?.PasswordHash ?? "server-managed");
    }
}

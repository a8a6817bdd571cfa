/*
 * Parsing and lookup helpers for importing spreadsheet-style data and handling date input. Raw CSV
 * text becomes a trimmed grid through ReadCsvGrid and SplitFlexibleCsvLine, and cells are read
 * with GridValue. They are then interpreted with the lenient decimal and date parsers, and header
 * text is matched with NormalizeHeader and HasAny. FindOrCreateSupplier, FindProduct and the user
 * helpers read and change the window's shared suppliers, products and users lists.
 */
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

    private Supplier FindOrCreateSupplier(string name)
    {
        // The name match ignores case, so "Acme" and "ACME" resolve to one supplier. A supplier
        // created here goes into the in-memory list, so later rows in the same import reuse it.
        var existing = suppliers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var supplier = new Supplier(Guid.NewGuid(), storeId, name, null, null);
        suppliers.Add(supplier);
        AddAudit(AuditAction.SupplierCreated, "Supplier", supplier.Id, new { supplier.Name, Source = "import" });
        return supplier;
    }

    private Product? FindProduct(string name, string? barcode)
    {
        // A barcode counts only when one is supplied. Otherwise the match falls back to the
        // Russian name, and the first product in list order that matches either way wins.
        return products.FirstOrDefault(product =>
            (!string.IsNullOrWhiteSpace(barcode) && string.Equals(product.Barcode, barcode, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(product.NameRu, name, StringComparison.OrdinalIgnoreCase));
    }

    private static List<List<string>> ReadCsvGrid(string csv)
    {
        // Input is read line by line, so a quoted field cannot span lines. Rows whose cells are
        // all blank are dropped after trailing blanks are trimmed.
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
    /// Comma, semicolon and tab all act as separators, even when mixed in one line. Quote
    /// characters are never kept except as a doubled pair inside quotes. For example,
    /// a;"b,c";"d""e" gives a | b,c | d"e, and an empty line gives one empty cell.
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
        values.Add(cell.ToString());
        return values;
    }

    private static bool TryParseImportDecimal(string? value, out decimal result)
    {
        // Everything except digits, comma, dot and minus is removed first, so "1 234,5 сом"
        // becomes "1234,5".
        var text = Regex.Replace(value ?? string.Empty, @"[^\d,\.\-]", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            result = 0;
            return false;
        }
        // When one separator occurs once and the other several times, the repeated one is read as
        // grouping and dropped. So "1.234.567,89" becomes "1234567,89" and then "1234567.89".
        if (text.Count(x => x == ',') == 1 && text.Count(x => x == '.') > 1) text = text.Replace(".", string.Empty);
        if (text.Count(x => x == '.') == 1 && text.Count(x => x == ',') > 1) text = text.Replace(",", string.Empty);
        text = text.Replace(',', '.');
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }

    private static bool TryParseImportDate(string? value, out DateOnly result)
    {
        value = (value ?? string.Empty).Trim();
        // A plain number between 20000 and 80000 is taken as a spreadsheet serial day count and
        // converted through the OLE Automation date base. Text such as "2024-01-05" fails the
        // decimal parse and falls through to the formats.
        if (TryParseImportDecimal(value, out var serial) && serial is > 20000 and < 80000)
        {
            result = DateOnly.FromDateTime(DateTime.FromOADate((double)serial));
            return true;
        }
        // Day-first formats come before month-first ones, so "03/04/2025" is read as 3 April.
        string[] formats = ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy"];
        if (DateOnly.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return true;
        foreach (var culture in ImportCultures())
        {
            if (DateTime.TryParse(value, culture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                result = DateOnly.FromDateTime(parsed);
                return true;
            }
        }
        result = default;
        return false;
    }

    private static string FormatExpiryDateInput(string? value)
    {
        // This builds progressive dd/MM/yyyy masking from at most eight digits. "0503" becomes
        // "05/03/", and "05032024" becomes "05/03/2024".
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
        // Assigning Text inside the handler raises TextChanged again. The flag makes that nested
        // call return at once, and the caret is then moved to the end so typing continues after
        // the inserted slash.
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

    private static bool TryParseOperationDate(TextBox box, out DateTimeOffset occurredAtUtc, out string message)
    {
        if (!TryParseDisplayExpiryDate(box.Text, out var operationDate))
        {
            occurredAtUtc = default;
            message = "Дата должна быть в формате dd/mm/yyyy.";
            return false;
        }

        // The chosen day is combined with the current local time of day and then converted to UTC.
        // The stored instant can therefore fall on a different UTC date than the one entered.
        var localDateTime = DateTime.SpecifyKind(operationDate.ToDateTime(TimeOnly.FromDateTime(DateTime.Now)), DateTimeKind.Local);
        occurredAtUtc = new DateTimeOffset(localDateTime).ToUniversalTime();
        message = string.Empty;
        return true;
    }

    private static bool TryParseDisplayExpiryDate(string? value, out DateOnly result)
    {
        string[] formats = ["dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd"];
        return DateOnly.TryParseExact((value ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    internal static bool IsLongTermExpiration(DateOnly? expirationDate)
        => expirationDate is null || expirationDate.Value >= LongTermExpirationDate;

    internal static string FormatExpirationDate(DateOnly? expirationDate)
        => expirationDate is null
            ? "без срока"
            : IsLongTermExpiration(expirationDate)
                ? "Долгосрочно"
                : expirationDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    private static IEnumerable<CultureInfo> ImportCultures()
    {
        yield return CultureInfo.InvariantCulture;
        yield return CultureInfo.GetCultureInfo("ru-RU");
        // The Tajik culture may not be installed. A yield cannot sit inside a try that has a
        // catch, so the lookup result is held in a variable and yielded afterwards.
        CultureInfo? tajik = null;
        try { tajik = CultureInfo.GetCultureInfo("tg-Cyrl-TJ"); } catch (CultureNotFoundException) { }
        if (tajik is not null) yield return tajik;
    }

    private static string GridValue(IReadOnlyList<string> row, int? index)
    {
        // A null index, a negative index or one past the row's end gives an empty string, so short
        // rows read as blank cells.
        return index is >= 0 && index.Value < row.Count ? row[index.Value].Trim() : string.Empty;
    }

    private static string NormalizeHeader(string value)
    {
        // Lower-cases the text, folds several Cyrillic letters with diacritics to their base
        // letters, and strips whitespace and punctuation. Headers written in different styles then
        // compare equal.
        return Regex.Replace(value.Trim().ToLowerInvariant().Replace('ё', 'е').Replace('ӣ', 'и').Replace('қ', 'к').Replace('ӯ', 'у').Replace('ў', 'у').Replace('ҳ', 'х').Replace('ҷ', 'ч').Replace('ғ', 'г'), @"[\s_\-:/\\().,]+", string.Empty);
    }

    private static bool HasAny(string value, params string[] keywords)
    {
        // Keywords go through the same normalization, so the value should already be normalized
        // for Contains to match.
        return keywords.Any(keyword => value.Contains(NormalizeHeader(keyword), StringComparison.OrdinalIgnoreCase));
    }

    private static int? MaxIndex(IReadOnlyList<decimal> scores)
    {
        if (scores.Count == 0) return null;
        // The sort is stable, so on a tie the lowest index wins. A best score of zero or less
        // returns null, meaning no column was detected.
        var best = scores.Select((score, index) => new { score, index }).OrderByDescending(x => x.score).First();
        return best.score > 0 ? best.index : null;
    }

    private static void TrimTrailingEmpty(List<string> values)
    {
        // Only trailing blank cells are removed. Blank cells in the middle keep their position so
        // column indexes stay aligned.
        for (var i = values.Count - 1; i >= 0 && string.IsNullOrWhiteSpace(values[i]); i--) values.RemoveAt(i);
    }

    private void UpsertLocalUser(UserAccount user)
    {
        // A user matches on the same Id, or on the same store and user name ignoring case. Only
        // the first match is replaced.
        var index = users.FindIndex(x => x.Id == user.Id || (x.StoreId == user.StoreId && x.UserName.Equals(user.UserName, StringComparison.OrdinalIgnoreCase)));
        if (index >= 0) users[index] = user;
        else users.Add(user);
    }

    private UserAccount ToLocalUser(UserManagementDto dto)
    {
        var existing = users.FirstOrDefault(x => x.Id == dto.Id || (x.StoreId == dto.StoreId && x.UserName.Equals(dto.UserName, StringComparison.OrdinalIgnoreCase)));
        // The server data carries no password hash. The existing local hash is kept when there is
        // one, otherwise the marker "server-managed" is stored.
        return new UserAccount(dto.Id, dto.StoreId, dto.UserName, dto.DisplayName, dto.Role, dto.IsActive, existing?.PasswordHash ?? "server-managed");
    }
}

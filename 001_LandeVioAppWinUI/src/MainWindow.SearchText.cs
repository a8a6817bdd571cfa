/*
 * Supports the main window with five helpers: rebuilding the transfer list newest-first, switching
 * the login password between a masked box and a plain text field, search matching that ignores
 * case, Cyrillic letter variants and punctuation, lenient decimal parsing, and a sale total that
 * falls back to a raw sum when the domain total throws. The reveal toggle copies the text into the
 * other control before swapping visibility, so CurrentLoginPassword reads whichever control is
 * shown. SearchMatches runs both strings through SearchNormalize and then does an ordinal
 * substring test.
 */
using Microsoft.UI;
using System.Globalization;
using System.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using QRCoder;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void RefreshTransferRows()
    {
        // Clearing first stops repeated refreshes from piling up duplicate rows in the collection.
        TransferRows.Clear();
        foreach (var transfer in transfers.OrderByDescending(t => t.CreatedAtUtc))
        {
            TransferRows.Add(new TransferRow(transfer));
        }
    }

    private void TogglePasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        bool isRevealed = LoginPasswordReveal.Visibility == Visibility.Visible;
        // The typed text is copied into the control about to be shown, so switching in either
        // direction keeps what the user entered.
        if (isRevealed)
        {
            LoginPasswordBox.Password = LoginPasswordReveal.Text;
            LoginPasswordReveal.Visibility = Visibility.Collapsed;
            LoginPasswordBox.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uE7B3";
        }
        else
        {
            LoginPasswordReveal.Text = LoginPasswordBox.Password;
            LoginPasswordBox.Visibility = Visibility.Collapsed;
            LoginPasswordReveal.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uED1A";
        }
    }

    private string CurrentLoginPassword =>
        LoginPasswordReveal.Visibility == Visibility.Visible
            ? LoginPasswordReveal.Text
            : LoginPasswordBox.Password;

    internal static string SearchNormalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Convert to lowercase and fold Tajik and Russian Cyrillic letter variants
        string normalized = value.ToLowerInvariant()
            .Replace('ё', 'е')
            .Replace('й', 'и')
            .Replace('ӣ', 'и')
            .Replace('қ', 'к')
            .Replace('ӯ', 'у')
            .Replace('ў', 'у')
            .Replace('ҳ', 'х')
            .Replace('ҷ', 'ч')
            .Replace('ғ', 'г');

        var sb = new StringBuilder(normalized.Length);
        // Every character that is not a letter or digit is dropped, so "Ҷ-12 а" becomes "ч12а".
        foreach (char c in normalized)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    internal static bool SearchMatches(string? text, string? query)
    {
        string q = SearchNormalize(query);
        // A query that normalizes to nothing, such as one made only of punctuation, matches every
        // text.
        if (q.Length == 0) return true;
        string target = SearchNormalize(text);
        return target.Contains(q, StringComparison.Ordinal);
    }

    private static decimal ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0m;
        }

        // Commas become dots, so "1,5" parses as 1.5 under the invariant culture, and any input
        // that still fails to parse gives 0 instead of an error.
        var normalized = value.Trim().Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }

    /// <summary>
    /// Sale.Total throws LandeVioDomainException when stored currencies don't match; the fallback
    /// sums raw amounts instead of failing the caller.
    /// </summary>
    internal static (decimal TotalAmount, string TotalCurrency) SafeSaleTotal(SaleTransaction sale)
    {
        try
        {
            var total = sale.Total;
            return (total.Amount, total.Currency);
        }
        catch (LandeVioDomainException)
        {
            // Recompute with tolerance for legacy line rows whose UnitPrice is
            // denominated in a selected currency other than the sale currency.
            decimal amount = 0m;
            foreach (var line in sale.Lines)
            {
                // Gift lines add nothing and return lines subtract, so a sold line of 2 × 5.00
                // plus a returned line of 1 × 5.00 sums to 5.00.
                amount += line.Kind switch
                {
                    SaleLineKind.Gift => 0m,
                    SaleLineKind.Return => -line.UnitPrice.Amount * line.Quantity,
                    _ => line.UnitPrice.Amount * line.Quantity
                };
            }

            amount -= sale.Discount?.Amount ?? 0m;
            // The discount is taken off before rounding to two places, and the currency comes from
            // Paid rather than from the mixed line prices.
            return (Math.Round(amount, 2), sale.Paid.Currency);
        }
    }
}

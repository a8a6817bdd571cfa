using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.ProductPresentation;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Reports;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void RefreshExpiryReminderRows()
    {
        ExpiringSoonRows.Clear();
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var row in products.Select(product =>
            {
                var nextLot = lots
                    .Where(l => l.ProductId == product.Id && l.QuantityBase > 0m && l.ExpirationDate != null)
                    .OrderBy(l => l.ExpirationDate)
                    .FirstOrDefault();
                // Products with no dated lot still in stock get no reminder.
                if (nextLot?.ExpirationDate is not { } date) return null;
                return new ExpiryReminderRow(
                    product,
                    $"{product.Sku} - {product.NameRu}",
                    FormatExpirationDate(date),
                    FormatStockBreakdown(product, nextLot.QuantityBase),
                    FormatExpiryRemaining(date, today));
            })
            .Where(row => row is not null)
            .Select(row => row!)
            .OrderBy(x => ExpirySortOrder(x.FormattedDate))
            .ThenBy(x => x.Sku)
            .Take(6)
            .ToList())
            ExpiringSoonRows.Add(row);
        if (ExpiryReminderPanel != null)
            ExpiryReminderPanel.Visibility = ExpiringSoonRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

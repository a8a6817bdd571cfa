using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Application.Customers;
using LandeVio.Application.Finance;
using LandeVio.Application.Sales;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using SystemFontFamily = global::Microsoft.UI.Xaml.Media.FontFamily;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ProductRow row) return;
        // The flag is flipped and shown before saving, so the star responds at once. A failed save
        // is only reported.
        row.IsFavorite = !row.IsFavorite;
        RefreshProductCatalog();
        try { await operationalStore.SaveProductAsync(row.Product, CancellationToken.None); }
        catch (Exception ex) { ShowAction("Не удалось сохранить избранное: " + ex.Message); }
    }
}

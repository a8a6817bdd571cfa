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
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Parol-ro farometi kor (Reset Password)",
            Content = "Admin-i dastgoh parol-ro har kas muqarrar mekunad. Ba admini siston murojie narsun ya dar fon-i siston settingsHost-ro kushta pas ba ajba'ekhon bingarsun (The application administrator or local database settings host administrator can override and reset your password account proxy files).",
            PrimaryButtonText = "Bastan (Close)",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    private async void AddTransfer_Click(object sender, RoutedEventArgs e)
    {
        var sourceBox = new ComboBox { Header = "As kardom shud (source)", ItemsSource = settingsWarehouses, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        var destBox = new ComboBox { Header = "Ba kadom anbor (destination)", ItemsSource = settingsWarehouses, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        var qtyBox = new NumberBox { Header = "Miqdor (quantity)", Minimum = 0.01, Maximum = 1000000, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };

        var searchBox = new TextBox { Header = "Kalo/mahsulot (SKU ya nom)" };
        var resultsList = new ListView { Height = 150, SelectionMode = ListViewSelectionMode.Single };
        Product? selectedProduct = null;
        
        searchBox.TextChanged += (s, args) =>
        {
            // A query of only punctuation gets past the blank check but still matches every
            // saleable product, up to the cap of 50.
            var q = searchBox.Text.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(q))
            {
                resultsList.ItemsSource = null;
                return;
            }

            var matched = products.Where(p => 
                p.IsSaleable &&
                (MainWindow.SearchMatches(p.Name, q) || 
                 MainWindow.SearchMatches(p.Sku.Value, q) || 
                 (!string.IsNullOrEmpty(p.Barcode) && MainWindow.SearchMatches(p.Barcode, q))))
                .Take(50)
                .ToList();
            
            resultsList.ItemsSource = matched;
            resultsList.DisplayMemberPath = "Name";
        };

        resultsList.SelectionChanged += (s, args) =>
        {
            if (resultsList.SelectedItem is Product p)
            {
                selectedProduct = p;
                // Setting Text fires TextChanged again, which re-filters the list by the chosen
                // product's name.
                searchBox.Text = p.Name;
            }
        };

        var noteBox = new TextBox { Header = "Nota (note/reason)" };

        var panel = new StackPanel { Spacing = 16 };
        panel.Children.Add(sourceBox);
        panel.Children.Add(destBox);
        panel.Children.Add(searchBox);
        panel.Children.Add(resultsList);
        panel.Children.Add(qtyBox);
        panel.Children.Add(noteBox);

        var dialog = new ContentDialog
        {
            Title = "Haraktai nav",
            Content = panel,
            PrimaryButtonText = localization.T("SaveRecord"),
            CloseButtonText = localization.T("Cancel"),
            XamlRoot = Content.XamlRoot
        };

        // The sign-in check runs before ShowAsync, so nobody fills in the form only to be
        // rejected.
        if (TryCurrentActorId() is null || TryCurrentActorId() == ActorId.Empty)
        {
            ShowTransferMessage(localization.T("Warning"), "Ba quruidan liriya darkor / Sign in first");
            return;
        }

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        if (sourceBox.SelectedItem is not Warehouse source || destBox.SelectedItem is not Warehouse dest || selectedProduct == null)
        {
            ShowTransferMessage(localization.T("ValidationIssue"), "To'ldan hamai interes mondem (fill source, destination, and product)");
            return;
        }

        if (source.Id == dest.Id)
        {
            ShowTransferMessage(localization.T("ValidationIssue"), "Anbori man va maqsud yaksan nabashand (source and destination must differ)");
            return;
        }

        // An empty NumberBox reports NaN. Treating that as 0 lets the positive-quantity check
        // reject it.
        decimal qty = double.IsNaN(qtyBox.Value) ? 0m : (decimal)qtyBox.Value;
        if (qty <= 0)
        {
            ShowTransferMessage(localization.T("ValidationIssue"), "Miqdor beshtar az sifr bud (quantity must be positive)");
            return;
        }

        try
        {
            // The actor was checked before the dialog opened.
            var actorId = TryCurrentActorId()!.Value;
            var transfer = new StockTransfer(source.Id, dest.Id, selectedProduct.Sku, qty, actorId, noteBox.Text);
            
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the reload and
            // ShowTransferMessage touch.
            await localAppDatabase.AppendTransferAsync(transfer).ConfigureAwait(true);
            await reloadAllDataAsync(scanFilter: null).ConfigureAwait(true);
            
            ShowTransferMessage(localization.T("Success"), "Haraktai nav har du anbor mabloq girift shud! (Transfer saved successfully!)");
        }
        catch (Exception ex)
        {
            ShowTransferMessage(localization.T("Error"), $"Xato: {ex.Message}");
        }
    }
}

/*
 * Builds two WinUI dialogs for ordering from marketplace suppliers. The order dialog first checks
 * the supplier store contacts and loads the supplier's offers through syncClient. It stops with a
 * ShowAction message if the load fails or returns no offers. Each offer gets a row with a
 * NumberBox, and every change to that box refreshes the offer's minimum-quantity hint and the
 * running total. Those rows live in one entries list, which the send-order handler also receives
 * when the primary button is clicked. The orders dialog fills its panel through LoadMyOrders and
 * is shown only when that call returns true.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using QRCoder;
using LandeVio.Application;
using LandeVio.Application.Admin;
using LandeVio.Application.Catalog;
using LandeVio.Application.Customers;
using LandeVio.Application.Purchasing;
using LandeVio.Application.Sales;
using LandeVio.Application.Suppliers;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Inventory;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{

    private async Task ShowMarketplaceOrderDialogAsync(MarketplaceSupplierDto supplier)
    {
        // No dialog is built unless the supplier store contacts check passes.
        if (!await EnsureSupplierStoreContactsAsync())
        {
            return;
        }

        IReadOnlyList<SupplierCatalogOfferDto> offers;
        try
        {
            // CancellationToken.None means this load cannot be cancelled from here.
            offers = await syncClient.ListMarketplaceSupplierOffersAsync(supplier.Id, CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            // ApiRuleException is caught before the general Exception, so its message is shown
            // unchanged. Any other failure gets a generic prefix.
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить каталог поставщика: " + ex.Message);
            return;
        }

        // With an empty catalog the user gets a notice and no dialog opens.
        if (offers.Count == 0)
        {
            ShowAction("У этого поставщика пока нет активных позиций в каталоге.");
            return;
        }

        var entries = new List<MarketplaceOfferEntry>(offers.Count);
        var totalText = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = "Итого: 0 TJS"
        };
        var errorText = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        // Only a positive minimum is enforced. A missing, zero or negative MinOrderTotal becomes
        // null, so no minimum line or hint is shown. For example, MinOrderTotal 0 yields null, and
        // 150 yields 150.
        decimal? minOrderTotal = supplier.MinOrderTotal is decimal minTotal && minTotal > 0m ? minTotal : null;
        var minTotalHint = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        // The local function captures entries and the text blocks. Because entries is filled by
        // the loop below, later calls total every offer row.
        void UpdateTotals() => UpdateMarketplaceOrderTotals(entries, totalText, minOrderTotal, minTotalHint);

        var offersPanel = new StackPanel { Spacing = 8 };
        foreach (var offer in offers)
        {
            // An offer counts as having a minimum only when Moq is present and above 0. Its box
            // then starts at that value, so Moq 5 prefills 5. Otherwise the box starts at 0.
            var hasMoq = offer.Moq.HasValue && offer.Moq.GetValueOrDefault() > 0m;
            var quantityBox = new NumberBox
            {
                Minimum = 0,
                SmallChange = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 130,
                Value = hasMoq ? (double)offer.Moq!.Value : 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            var moqHint = new TextBlock
            {
                Foreground = MarketplaceErrorBrush,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };
            var entry = new MarketplaceOfferEntry
            {
                Offer = offer,
                QuantityBox = quantityBox,
                MoqHint = moqHint
            };
            entries.Add(entry);
            // The handler is attached after Value is set in the initializer. It refreshes this
            // entry's hint before the overall totals.
            quantityBox.ValueChanged += (_, __) =>
            {
                UpdateMarketplaceOfferMoqHint(entry);
                UpdateTotals();
            };

            var info = new StackPanel { Spacing = 2 };
            // A manufacturer that is blank or whitespace is left out of the title. Otherwise the
            // title reads "Name · Manufacturer".
            var title = string.IsNullOrWhiteSpace(offer.Manufacturer) ? offer.Name : offer.Name + " · " + offer.Manufacturer;
            info.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            // The formats drop trailing zeros. A Moq of 2.500 shows as 2.5, and a UnitPrice of
            // 12.50 shows as 12.5.
            var priceText = hasMoq
                ? $"Мин. заказ: {offer.Moq!.Value:0.###} · {offer.UnitPrice:0.##} TJS цена за ед."
                : $"{offer.UnitPrice:0.##} TJS цена за ед.";
            info.Children.Add(new TextBlock
            {
                Text = priceText,
                Foreground = MarketplaceMutedBrush,
                TextWrapping = TextWrapping.Wrap
            });
            info.Children.Add(moqHint);

            // The info stack stays in the default column 0 and takes the remaining width. The
            // quantity box sits in the auto-sized column 1.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(quantityBox, 1);
            row.Children.Add(info);
            row.Children.Add(quantityBox);

            offersPanel.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = row
            });
        }

        // This initial call is needed because the prefilled MOQ values were set before any
        // ValueChanged handler existed. Without it the total would read 0 until the first edit.
        UpdateTotals();

        // MaxLength holds the note within MarketplaceOrderRules.MaxNoteLength while the user
        // types.
        var noteBox = new TextBox
        {
            PlaceholderText = "Комментарий поставщику (необязательно)",
            MaxLength = MarketplaceOrderRules.MaxNoteLength,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 64
        };

        var content = new StackPanel { Spacing = 10, Width = 540 };
        content.Children.Add(new TextBlock
        {
            Text = "Укажите количество по нужным позициям. Цены фиксирует сервер на момент заказа.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MarketplaceMutedBrush
        });
        content.Children.Add(new ScrollViewer
        {
            Content = offersPanel,
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        content.Children.Add(totalText);
        // The minimum line and minTotalHint are added only when a minimum exists. Otherwise the
        // hint never enters the visual tree, although UpdateTotals still receives it.
        if (minOrderTotal is decimal minimum)
        {
            content.Children.Add(new TextBlock
            {
                Text = $"Мин. сумма заказа: {minimum:0.##} TJS",
                Foreground = MarketplaceMutedBrush
            });
            content.Children.Add(minTotalHint);
        }
        content.Children.Add(noteBox);
        content.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Заказ — " + supplier.Name,
            Content = content,
            PrimaryButtonText = "Отправить заказ",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // The handler receives the click's sender and args along with the shared entries, note
        // box, error text and minimum. Validating and sending the order happen there.
        dialog.PrimaryButtonClick += (sender, args) =>
            HandleMarketplaceOrderPrimaryClick(sender, args, supplier, entries, noteBox, errorText, minOrderTotal);

        // Execution resumes here only after the dialog closes.
        await dialog.ShowAsync();
    }

    private async Task ShowMarketplaceOrdersDialogAsync()
    {
        var ordersPanel = new StackPanel { Spacing = 8, Width = 540 };
        var dialog = new ContentDialog
        {
            Title = "Мои заказы поставщикам LANDEVIO",
            Content = new ScrollViewer
            {
                Content = ordersPanel,
                MaxHeight = 480,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        // The dialog is created before loading, but it is shown only when LoadMyOrders reports
        // success. On false this method returns without displaying anything.
        if (!await LoadMyOrders(ordersPanel))
        {
            return;
        }

        await dialog.ShowAsync();
    }
}

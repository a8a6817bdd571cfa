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
using QrPurchaseInfrastructure = LandeVio.Infrastructure.Sqlite.Persistence.QrPurchase;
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
using VncDisplayHost = LandeVio.App.WinUI.VncDisplay;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the parsed rows for checking and editing. Returns the edited rows when the user
    /// confirms, including an empty list if every row was deleted, and null when the dialog is
    /// cancelled.
    /// </summary>
    private async System.Threading.Tasks.Task<List<FlexibleImportReviewRow>?> ShowImportReviewAsync(IReadOnlyList<string> warnings, List<FlexibleImportReviewRow> parsedRows)
    {
        // Edits happen on this copy, so cancelling leaves parsedRows as it was.
        var reviewRows = new ObservableCollection<FlexibleImportReviewRow>(parsedRows);
        var summaryText = new TextBlock
        {
            Text = BuildImportReviewSummary(reviewRows, warnings),
            TextWrapping = TextWrapping.Wrap
        };

        var list = new ListView
        {
            ItemsSource = reviewRows,
            DisplayMemberPath = nameof(FlexibleImportReviewRow.DisplayText),
            SelectedIndex = 0,
            Height = 260,
            Width = 760
        };

        var nameBox = new TextBox { Header = "Название" };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Оригинальная / закупочная цена TJS" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности" };
        var supplierBox = new TextBox { Header = "Поставщик" };
        var measurementBox = new TextBox { Header = "Единица" };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var saveRowButton = new Button { Content = "Сохранить строку" };
        var deleteRowButton = new Button { Content = "Удалить строку" };

        void LoadSelection()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }

            // Fills the editor from the selected row. Does nothing when nothing is selected, so
            // after the last row is deleted the boxes keep their old text.
            nameBox.Text = row.Name;
            // Prices are shown with at most two decimals and amounts with at most three, using
            // invariant culture. Saving a row re-reads this text, so a price of 3.14159 is stored
            // as 3.14 and an amount of 2.71828 as 2.718.
            salePriceBox.Text = row.Price?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            purchasePriceBox.Text = row.PurchasePrice?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            amountBox.Text = row.Amount?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
            expirationBox.Text = row.ExpirationDate ?? "";
            supplierBox.Text = row.Supplier ?? "";
            measurementBox.Text = row.MeasurementUnit ?? "";
            barcodeBox.Text = row.Barcode ?? "";
            batchBox.Text = row.BatchNumber ?? "";
        }

        list.SelectionChanged += (_, __) => LoadSelection();
        saveRowButton.Click += (_, __) =>
        {
            var index = list.SelectedIndex;
            // Guards against no selection (-1) and against an index left over after rows were
            // removed.
            if (index < 0 || index >= reviewRows.Count)
            {
                return;
            }

            var sale = ParseOptionalDecimal(salePriceBox.Text);
            var purchase = ParseOptionalDecimal(purchasePriceBox.Text);
            var amount = ParseOptionalDecimal(amountBox.Text);
            var expiration = string.IsNullOrWhiteSpace(expirationBox.Text) ? (string?)null : expirationBox.Text.Trim();

            // Rows are records, so the edited copy replaces the element by index. That lets the
            // collection notify the ListView, which then shows the new DisplayText.
            reviewRows[index] = reviewRows[index] with
            {
                Name = string.IsNullOrWhiteSpace(nameBox.Text) ? reviewRows[index].Name : nameBox.Text.Trim(),
                Price = sale,
                PurchasePrice = purchase,
                Amount = amount,
                ExpirationDate = expiration,
                Supplier = string.IsNullOrWhiteSpace(supplierBox.Text) ? null : supplierBox.Text.Trim(),
                MeasurementUnit = string.IsNullOrWhiteSpace(measurementBox.Text) ? "шт" : measurementBox.Text.Trim(),
                Barcode = string.IsNullOrWhiteSpace(barcodeBox.Text) ? null : barcodeBox.Text.Trim(),
                BatchNumber = string.IsNullOrWhiteSpace(batchBox.Text) ? null : batchBox.Text.Trim()
            };
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            // Reloads the boxes from the stored row so they show the trimmed and defaulted values,
            // not the raw input.
            LoadSelection();
        };

        deleteRowButton.Click += (_, __) =>
        {
            var index = list.SelectedIndex;
            if (index < 0 || index >= reviewRows.Count)
            {
                return;
            }

            reviewRows.RemoveAt(index);
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            // Keeps the selection at the same position, clamped to the new end. Deleting index 4
            // of 5 rows selects index 3, and deleting the only row gives -1.
            list.SelectedIndex = Math.Min(index, reviewRows.Count - 1);
            LoadSelection();
        };

        var editor = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                nameBox,
                salePriceBox,
                purchasePriceBox,
                amountBox,
                expirationBox,
                supplierBox,
                measurementBox,
                barcodeBox,
                batchBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { saveRowButton, deleteRowButton }
                }
            }
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 780,
            Children =
            {
                summaryText,
                list,
                editor
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Проверка импорта",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Добавить в склад",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // SelectedIndex = 0 was set before the SelectionChanged handler was attached, so the first
        // row is loaded here explicitly.
        LoadSelection();
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? reviewRows.ToList() : null;
    }

    private async System.Threading.Tasks.Task ShowMarketplaceOrderDialogAsync(MarketplaceSupplierDto supplier)
    {
        // Without a store contact, no catalog is loaded and no dialog opens.
        if (!await EnsureStoreContactAsync())
        {
            return;
        }

        IReadOnlyList<SupplierCatalogOfferDto> offers;
        try
        {
            offers = await syncClient.ListMarketplaceSupplierOffersAsync(supplier.Id, CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить каталог поставщика: " + ex.Message);
            return;
        }

        // An empty catalog stops here, before any dialog is built.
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
        // A missing, zero or negative minimum total means no minimum.
        decimal? minOrderTotal = supplier.MinOrderTotal is decimal minTotal && minTotal > 0m ? minTotal : null;
        var minTotalHint = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        void UpdateTotals() => UpdateMarketplaceOrderTotals(entries, totalText, minOrderTotal, minTotalHint);

        var offersPanel = new StackPanel { Spacing = 8 };
        foreach (var offer in offers)
        {
            // A minimum quantity counts only when it is above zero. Such offers start at that
            // quantity, and all others start at 0 (not ordered).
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
            // The minimum-quantity hint and the totals are recomputed on every quantity change.
            quantityBox.ValueChanged += (_, __) =>
            {
                UpdateMarketplaceOfferMoqHint(entry);
                UpdateTotals();
            };

            var info = new StackPanel { Spacing = 2 };
            var title = string.IsNullOrWhiteSpace(offer.Manufacturer) ? offer.Name : offer.Name + " · " + offer.Manufacturer;
            info.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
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

            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The quantity box goes in the auto-width column 1. The info panel stays in the star
            // column 0 by default.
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

        // The boxes got their starting values before ValueChanged was attached. The total is
        // computed once here so it already includes the quantities prefilled from the minimums.
        UpdateTotals();

        var noteBox = new TextBox
        {
            PlaceholderText = "Комментарий поставщику (необязательно)",
            MaxLength = FaceTrackingTickMs,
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
        // The minimum-total line and its hint are added only when a positive minimum exists.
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
        // Sending is handled in the primary button's click, with the same entries, note box and
        // error text built above.
        dialog.PrimaryButtonClick += (sender, args) =>
            HandleMarketplaceOrderPrimaryClick(sender, args, supplier, entries, noteBox, errorText, minOrderTotal);

        await dialog.ShowAsync();
    }

    private async System.Threading.Tasks.Task ShowMarketplaceOrdersDialogAsync()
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

        // The orders are rendered into the panel before the dialog opens. If rendering fails, the
        // dialog is not shown.
        if (!await RenderMarketplaceOrdersAsync(ordersPanel))
        {
            return;
        }

        await dialog.ShowAsync();
    }
}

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
}

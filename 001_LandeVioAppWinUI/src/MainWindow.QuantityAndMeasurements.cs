/*
 * Runs three dialogs in the main window: editing a supplier catalog item, changing the scan
 * quantity, and managing a product's units and sale prices. Each dialog builds its controls in
 * code and reads numbers through TryParseDecimalInput. Confirmed changes go into the shared
 * in-memory lists supplierItems and products, or through AddOrUpdateProductMeasurement, which
 * returns the updated product. Supplier and unit edits are then saved with
 * PersistReferenceDataChangeAsync, and the view is redrawn with RefreshAll. Both of those edits
 * first need RequireDirectInventoryEdit to pass; the quantity edit does not.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI.Xaml;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using QRCoder;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using OpenXmlCellValue = DocumentFormat.OpenXml.Spreadsheet.CellValue;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens a form for the supplier item selected in SupplierItemList. On confirm it may add or
    /// update a sale unit on the chosen product, replaces the catalog entry, writes an audit
    /// record, saves, and refreshes the view.
    /// </summary>
    private async void EditSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var row = SupplierItemList.SelectedItem as SupplierItemRow;
        if (row is null)
        {
            ShowAction("Редактирование не открыто: выберите товар поставщика.");
            return;
        }

        // This can be null when the item's ProductId is not found in products. The picker then
        // opens with no selection, and the unit box falls back to "Штука".
        var linkedProduct = products.FirstOrDefault(product => product.Id == row.Item.ProductId);
        var productPicker = new ComboBox
        {
            Header = "Связанный товар в LANDEVIO",
            ItemsSource = products.OrderBy(product => product.NameRu).ToList(),
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedItem = linkedProduct
        };
        var nameBox = new TextBox { Header = "Название у поставщика", Text = row.Item.ProductNameRu };
        // The invariant culture and the "0.00" format make 12.5 show as "12.50" on any locale.
        var purchaseBox = new TextBox { Header = "Закупочная цена TJS", Text = row.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture) };
        var sellBox = new TextBox
        {
            Header = "Цена продажи в POS TJS",
            Text = PrimarySellPrice(linkedProduct).ToString("0.00", CultureInfo.InvariantCulture)
        };
        var unitBox = new TextBox
        {
            Header = "Единица/измерение в POS",
            Text = linkedProduct?.Units.FirstOrDefault(unit => unit.IsSellable)?.DisplayNameRu ?? "Штука"
        };
        var activeBox = new CheckBox { Content = "Активен в каталоге поставщика", IsChecked = row.Item.IsActive };
        var reasonBox = new TextBox { Header = "Причина/заметка к изменению", PlaceholderText = "Например: обновили прайс поставщика" };
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 460,
            Children = { productPicker, nameBox, purchaseBox, sellBox, unitBox, activeBox, reasonBox }
        };
        var dialog = new ContentDialog
        {
            Title = $"Редактировать товар поставщика: {row.Supplier.Name}",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancelling returns before any value is read or changed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // A purchase price of 0 is accepted; only a missing product, a blank name, an unparsable
        // price or a negative price stop the save.
        if (productPicker.SelectedItem is not Product selectedProduct
            || string.IsNullOrWhiteSpace(nameBox.Text)
            || !TryParseDecimalInput(purchaseBox.Text, out var purchasePrice)
            || purchasePrice < 0)
        {
            ShowAction("Товар поставщика не сохранен: выберите товар, название и корректную закупочную цену.");
            return;
        }

        // The sell price is optional. If it is unparsable or negative, this step is skipped
        // without a message and the supplier item is still saved. decimal.Round uses banker's
        // rounding, so 12.345 becomes 12.34 and 12.355 becomes 12.36.
        if (TryParseDecimalInput(sellBox.Text, out var sellPrice) && sellPrice >= 0)
        {
            // An empty unit field falls back to the first sellable unit of the product picked in
            // the dialog, not the one linked before, then to "Штука". An existing unit keeps its
            // factor; a new one starts at 1.
            var displayName = DefaultIfEmpty(unitBox.Text, selectedProduct.Units.FirstOrDefault(unit => unit.IsSellable)?.DisplayNameRu ?? "Штука");
            // selectedProduct is reassigned to the returned product, so its Id is the one linked
            // below.
            selectedProduct = AddOrUpdateProductMeasurement(selectedProduct, displayName, Money.Somoni(decimal.Round(sellPrice, 2)));
        }

        // The entry is looked up again by Id after the dialog closes instead of being reused. If
        // it has gone, nothing is saved, although the unit call above has already run.
        var index = supplierItems.FindIndex(candidate => candidate.Id == row.Item.Id);
        if (index < 0)
        {
            ShowAction("Товар поставщика не сохранен: запись уже отсутствует.");
            return;
        }

        // The old record is kept for the audit before the list slot is overwritten.
        var oldItem = row.Item;
        // The with expression copies the record, so every field not listed here keeps its old
        // value.
        var updatedItem = oldItem with
        {
            ProductId = selectedProduct.Id,
            ProductNameRu = nameBox.Text.Trim(),
            PurchasePrice = Money.Somoni(decimal.Round(purchasePrice, 2)),
            IsActive = activeBox.IsChecked == true
        };
        supplierItems[index] = updatedItem;
        // Old and new values are logged side by side. A blank reason is stored as null.
        AddAudit(AuditAction.DocumentSaved, "SupplierCatalogItem", updatedItem.Id, new
        {
            Event = "SupplierItemEdited",
            SupplierId = row.Supplier.Id,
            SupplierName = row.Supplier.Name,
            Old = new
            {
                oldItem.ProductId,
                ProductName = oldItem.ProductNameRu,
                PurchasePrice = oldItem.PurchasePrice.Amount,
                oldItem.IsActive
            },
            New = new
            {
                updatedItem.ProductId,
                ProductName = updatedItem.ProductNameRu,
                PurchasePrice = updatedItem.PurchasePrice.Amount,
                updatedItem.IsActive
            },
            Reason = NullIfWhiteSpace(reasonBox.Text)
        });

        // Saving is awaited before the success animation and the refresh.
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Каталог обновлен");
        RefreshAll();
        ShowAction($"Товар поставщика обновлен: {row.Supplier.Name} · {updatedItem.ProductNameRu} · закуп {updatedItem.PurchasePrice.Amount:0.00} TJS.");
    }

    /// <summary>
    /// Lets the cashier type the quantity for the next scan. The box is pre-filled with the current
    /// value in invariant form.
    /// </summary>
    private async void EditScanQuantity_Click(object sender, RoutedEventArgs e)
    {
        var quantityBox = new TextBox { Text = selectedQuantity.ToString(CultureInfo.InvariantCulture), Header = "Количество" };
        var dialog = new ContentDialog
        {
            Title = "Изменить количество",
            Content = quantityBox,
            PrimaryButtonText = "OK",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };

        // A comma or a dot is the decimal separator whatever the system locale. Zero and negative
        // quantities are refused.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary
            && TryParseDecimalInput(quantityBox.Text, out var quantity)
            && quantity > 0)
        {
            selectedQuantity = quantity;
            // Redraws the view with the current scan text so the new quantity shows at once.
            RefreshAll(ScanBox.Text);
            // The "0.###" format prints 2.5 as "2.5" and 1.23456 as "1.235".
            ShowAction(selectedProduct is null
                ? $"Количество изменено: {selectedQuantity:0.###}."
                : $"Количество изменено: {selectedQuantity:0.###} {UnitDisplayName(selectedProduct, selectedUnit)}.");
            return;
        }

        // This is also reached when the dialog is cancelled.
        ShowAction("Количество не изменено: введите число больше 0.");
    }

    /// <summary>
    /// The clicked element's Tag must hold a Product. Otherwise the handler does nothing.
    /// </summary>
    private async void ShowMeasurements_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var selectedElement = sender as FrameworkElement;
        var product = selectedElement?.Tag as Product;
        if (product is null) return;

        // The product becomes the current selection before the unit editor opens.
        selectedProduct = product;
        await EditMeasurementsForProductAsync(product);
        RefreshAll(ScanBox?.Text);
    }

    /// <summary>
    /// Unit editor for one product. Its buttons act at once while the dialog is open, and each edit
    /// replaces the local product with the returned copy.
    /// </summary>
    private async Task EditMeasurementsForProductAsync(Product product)
    {
        var displayNameBox = new TextBox
        {
            Header = "Название на кассе",
            Width = 260
        };
        var priceBox = new TextBox
        {
            Header = "Цена TJS",
            Width = 140,
            Text = "0"
        };
        var sellableBox = new CheckBox
        {
            Content = "Показывать на кассе",
            IsChecked = true
        };
        // An observable collection, so every Reload shows in the list without resetting
        // ItemsSource.
        var rows = new ObservableCollection<MeasurementRow>();
        var unitList = new ListView
        {
            ItemsSource = rows,
            DisplayMemberPath = nameof(MeasurementRow.DisplayText),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 180
        };
        var saveButton = new Button { Content = "Сохранить" };
        var addButton = new Button { Content = "Новая единица" };
        var deleteButton = new Button { Content = "Удалить" };
        // The button lambdas capture this variable and reassign it, so later edits build on
        // earlier ones.
        var currentProduct = product;

        // Rebuilds the rows from currentProduct.Units. OrderByDescending on the bool puts sellable
        // units first and keeps the original order within each group.
        void Reload()
        {
            rows.Clear();
            foreach (var unit in currentProduct.Units.OrderByDescending(unit => unit.IsSellable))
            {
                rows.Add(new MeasurementRow(
                    currentProduct,
                    unit.DisplayNameRu,
                    unit.SalePrice,
                    "Цена продажи",
                    unit.IsSellable,
                    unit.DisplayNameRu,
                    "Штука",
                    "pcs",
                    unit.ConversionToBase));
            }
        }

        // Save uses the typed name, or the product name if the box is empty, to add or update that
        // unit with the entered price.
        saveButton.Click += (_, _) =>
        {
            if (!TryParseDecimalInput(priceBox.Text, out var price) || price < 0)
            {
                ShowAction("Цена не сохранена: введите корректную цену в TJS.");
                return;
            }

            var displayName = DefaultIfEmpty(displayNameBox.Text, currentProduct.NameRu);
            // A price of 0 is accepted here, and the amount is rounded to two places as in the
            // supplier dialog.
            currentProduct = AddOrUpdateProductMeasurement(currentProduct, displayName, Money.Somoni(decimal.Round(price, 2)));
            Reload();
            ShowAction("Цена единицы товара обновлена.");
        };

        addButton.Click += (_, _) =>
        {
            if (!TryParseDecimalInput(priceBox.Text, out var price) || price < 0)
            {
                ShowAction("Единица не создана: введите корректную цену в TJS.");
                return;
            }

            // With no name typed, the new unit is called "Упаковка".
            var unitName = DefaultIfEmpty(displayNameBox.Text, "Упаковка");
            // Save and add keep an existing unit's conversion factor; a new unit starts at 1.
            currentProduct = AddOrUpdateProductMeasurement(currentProduct, unitName, Money.Somoni(decimal.Round(price, 2)));
            Reload();
            // The form is cleared after adding so the next unit starts blank.
            displayNameBox.Text = "";
            priceBox.Text = "0";
            ShowAction("Новая единица добавлена.");
        };

        // Delete works on the selected row. It stops if nothing is selected or the product is no
        // longer in products.
        deleteButton.Click += (_, _) =>
        {
            if (unitList.SelectedItem is not MeasurementRow row) return;
            var index = products.FindIndex(candidate => candidate.Id == currentProduct.Id);
            if (index < 0) return;

            var nextUnits = currentProduct.Units.ToList();
            // List.Remove drops the first equal unit and leaves the list unchanged if there is
            // none.
            nextUnits.Remove(row.Unit);
            currentProduct = currentProduct with { Units = nextUnits };
            // Unlike save and add, delete writes the updated product straight into the shared
            // products list.
            products[index] = currentProduct;
            Reload();
            ShowAction("Единица удалена из выбранного товара.");
        };

        // Selecting a row copies its unit into the form, so Save then edits that unit.
        unitList.SelectionChanged += (_, _) =>
        {
            if (unitList.SelectedItem is not MeasurementRow row) return;
            displayNameBox.Text = row.Unit.DisplayNameRu;
            priceBox.Text = row.Unit.SalePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture);
            sellableBox.IsChecked = row.Unit.IsSellable;
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { saveButton, addButton, deleteButton }
        };
        var formRow = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        // displayNameBox stays in column 0, the default.
        Grid.SetColumn(priceBox, 1);
        Grid.SetColumn(sellableBox, 2);
        formRow.Children.Add(displayNameBox);
        formRow.Children.Add(priceBox);
        formRow.Children.Add(sellableBox);

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 560,
            Children =
            {
                new TextBlock { Text = currentProduct.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold },
                unitList,
                formRow,
                buttonRow
            }
        };
        // The rows are filled once before the dialog first shows.
        Reload();
        var dialog = new ContentDialog
        {
            Title = "Единицы и цены товара",
            Content = panel,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot
        };
        // There is only a close button, so closing never discards edits that were already applied.
        await dialog.ShowAsync();
        // The edited units and prices are kept with the rest of the reference data.
        await PersistReferenceDataChangeAsync();
        // Focus goes back to the scan box so scanning can resume.
        ScanBox.Focus(FocusState.Programmatic);
    }
}

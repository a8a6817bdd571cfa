/*
 * Adds suppliers, supplier price-list products and stock transfers through modal dialogs that are
 * built in code. After the primary button is pressed, each handler validates the input and updates
 * the in-memory lists (suppliers, products, supplierItems). It then calls
 * PersistReferenceDataChangeAsync and refreshes the window. The supplier-product dialog shares
 * local state across its event lambdas: a debounced catalog search, a picked image and an adopted
 * catalog suggestion. The saving code afterwards reads that state. A transfer is first written
 * through operationalStore and then reloaded before the reference data is persisted.
 */
#nullable disable
#pragma warning disable CS0105
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using LandeVio.Application.Catalog;
using LandeVio.Application.ProductPresentation;
using LandeVio.Application.Sales;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Sync;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Path = System.IO.Path;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using URI = global::System.Uri;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Only the name is required, and it is trimmed; a blank phone or contact is stored as null
    /// through NullIfWhiteSpace. The list is updated and audited before persisting, so the refresh
    /// shows the saved state.
    /// </summary>
    private async void AddSupplierAsync(object sender, RoutedEventArgs e)
    {
        // Returns before any dialog is built when RequireDirectInventoryEdit returns false.
        if (!RequireDirectInventoryEdit()) return;
        var nameBox = new TextBox { Header = "Название поставщика" };
        var phoneBox = new TextBox { Header = "Телефон / контакт" };
        var contactBox = new TextBox { Header = "Контактное лицо" };
        var panel = new StackPanel { Width = 420, Spacing = 10 };
        panel.Children.Add(nameBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(contactBox);
        var dialog = new ContentDialog
        {
            Title = "Новый поставщик",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Cancel or close returns without touching any list.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Validation runs after the dialog has closed, so a blank name loses everything that was
        // typed; the dialog is not reopened.
        if (string.IsNullOrWhiteSpace(nameBox.Text)) { ShowAction("Поставщик не сохранен: введите название."); return; }
        // Every save gets a new Guid, so entering the same name twice here creates two suppliers.
        var supplier = new Supplier(Guid.NewGuid(), storeId, nameBox.Text.Trim(), NullIfWhiteSpace(phoneBox.Text), NullIfWhiteSpace(contactBox.Text));
        suppliers.Add(supplier);
        AddAudit(AuditAction.Receive, nameof(Supplier), supplier.Id, new { supplier.Name });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Поставщик сохранен");
        RefreshAll();
        ShowAction($"Поставщик добавлен: {supplier.Name}.");
    }

    private async void AddSupplierProductAsync(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        // The product is attached to whichever supplier SelectedSupplier returns; with none,
        // nothing opens.
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Товар поставщика не добавлен: сначала добавьте поставщика.");
            return;
        }

        var nameBox = new AutoSuggestBox
        {
            Header = "Название нового товара",
            PlaceholderText = "Начните вводить — предложим из общего каталога",
            TextMemberPath = "Name"
        };
        var barcodeBox = new TextBox { Header = "Штрихкод, если есть" };
        var unitBox = new TextBox { Header = "Единица в кассе", Text = "Штука" };
        var priceBox = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox
        {
            Header = "Цена продажи в POS TJS (необязательно)",
            PlaceholderText = "Можно задать позже в накладной"
        };
        var categoryBox = new ComboBox { Header = "Категория" };
        // The two filter entries "Все товары" and "Избранное" are removed, so only real categories
        // can be assigned.
        categoryBox.ItemsSource = ProductPresentationService.Categories
            .Where(c => c != "Все товары" && c != "Избранное").ToList();
        categoryBox.SelectedItem = "Прочее";
        // Captured by the picker lambda and read after the dialog closes; null means no photo is
        // imported.
        ProductImageRecord? pickedImageSource = null;
        var imagePreview = new TextBlock
        {
            Text = "Фото не выбрано",
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107))
        };
        var pickImageButton = new Button { Content = "Выбрать фото товара" };
        pickImageButton.Click += async (_, _) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                // A desktop WinUI picker must be bound to the window handle before it is shown, or
                // PickSingleFileAsync fails.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                var selected = await picker.PickSingleFileAsync();
                if (selected is not null)
                {
                    pickedImageSource = ConvertPickedImageToCache(selected.Path);
                    imagePreview.Text = $"Выбран: {Path.GetFileName(selected.Path)}";
                }
            }
            catch { imagePreview.Text = "Файл не подошел (нужен JPG или PNG)."; }
        };
        var panel = new StackPanel { Width = 440, Spacing = 10 };
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(categoryBox);
        panel.Children.Add(unitBox);
        panel.Children.Add(priceBox);
        panel.Children.Add(salePriceBox);
        panel.Children.Add(pickImageButton);
        panel.Children.Add(imagePreview);
        SupplierCatalogItem? adoptedCatalogItem = null;
        DispatcherTimer? catalogSearchTimer = null;
        string pendingCatalogQuery = string.Empty;
        // Debounce: each keystroke restarts a 300 ms timer, so typing "мол" quickly triggers one
        // lookup for "мол", not three.
        catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        catalogSearchTimer.Tick += async (_, _) =>
        {
            // Stopping first gives one lookup per pause; pendingCatalogQuery holds the latest text
            // at tick time.
            catalogSearchTimer!.Stop();
            nameBox.ItemsSource = await BuildCatalogSuggestionsAsync(pendingCatalogQuery);
        };
        nameBox.TextChanged += (sender, args) =>
        {
            // Text set in code, as SuggestionChosen does below, is ignored, so it neither clears
            // the adopted item nor starts a new search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            adoptedCatalogItem = null;
            pendingCatalogQuery = sender.Text ?? string.Empty;
            catalogSearchTimer!.Stop();
            catalogSearchTimer!.Start();
        };
        nameBox.SuggestionChosen += (_, args) =>
        {
            if (args.SelectedItem is not CatalogSuggestion s) return;
            // A suggestion linked to an existing supplier item is adopted. Its sale price fills
            // the box only if the box is empty, formatted "0.##" in invariant culture, so 12.50
            // shows as "12.5".
            if (s.CatalogItem is { } linked)
            {
                adoptedCatalogItem = linked;
                nameBox.Text = linked.Name;
                if (string.IsNullOrWhiteSpace(salePriceBox.Text) && linked.SalePrice is { } linkedSalePrice)
                    salePriceBox.Text = linkedSalePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture);
                return;
            }
            // An unlinked suggestion supplies only its name and price text; a sale price the user
            // already typed is kept.
            adoptedCatalogItem = null;
            nameBox.Text = s.Name;
            if (string.IsNullOrWhiteSpace(salePriceBox.Text))
                salePriceBox.Text = s.PriceText;
        };
        var dialog = new ContentDialog
        {
            Title = $"Новый товар для {supplier.Name}",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The name and unit must be non-blank and the purchase price must parse and be at least 0;
        // the default "0" passes.
        if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(unitBox.Text) || !TryParseDecimalInput(priceBox.Text, out var price) || price < 0)
        {
            ShowAction("Товар поставщика не сохранен: проверьте товар, единицу и закупочную цену.");
            return;
        }
        // Sale price is optional. A blank, unparsable or negative value becomes 0 and does not
        // block the save: a new product starts at 0, an existing one keeps its price.
        if (!TryParseDecimalInput(salePriceBox.Text, out var salePrice) || salePrice < 0)
            salePrice = 0m;

        Product product;
        try
        {
            // The sale price is rounded to 2 decimals. Any exception shows its message and stops
            // before any list is changed.
            product = FindOrCreateProductFromSupplierItem(nameBox.Text.Trim(), NullIfWhiteSpace(barcodeBox.Text), unitBox.Text.Trim(), Money.Somoni(decimal.Round(salePrice, 2)), supplier.Name);
        }
        catch (Exception ex)
        {
            ShowAction($"Единица не добавлена: {ex.Message}");
            return;
        }

        var category = categoryBox.SelectedItem as string;
        // The image is copied only once the product id is known; null leaves the current ImagePath
        // in place.
        var importedImagePath = pickedImageSource is null ? null : CopyProductImage(product.Id, pickedImageSource);
        // When the product is in the list, the selected category and a newly imported image
        // overwrite it. product is reassigned so the supplier item uses the updated record.
        var productIndex = products.FindIndex(x => x.Id == product.Id);
        if (productIndex >= 0)
        {
            products[productIndex] = products[productIndex] with
            {
                Category = string.IsNullOrWhiteSpace(category) ? products[productIndex].Category : category!,
                ImagePath = importedImagePath ?? products[productIndex].ImagePath
            };
            product = products[productIndex];
        }

        // Supplier items are keyed by supplier and product: adding the same product again for this
        // supplier replaces its price but keeps the item id.
        var itemIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id);
        var itemId = itemIndex >= 0 ? supplierItems[itemIndex].Id : Guid.NewGuid();
        // decimal.Round uses banker's rounding by default, so a purchase price of 10.545 is stored
        // as 10.54.
        var item = new SupplierCatalogItem(itemId, storeId, supplier.Id, product.Id, product.NameRu, Money.Somoni(decimal.Round(price, 2)), true);
        if (itemIndex >= 0) supplierItems[itemIndex] = item; else supplierItems.Add(item);
        AddAudit(AuditAction.Receive, nameof(SupplierCatalogItem), item.Id, new { supplier.Name, product.NameRu, item.PurchasePrice.Amount });
        await PersistReferenceDataChangeAsync();

        // The product goes to the shared catalog unless an adopted suggestion's name still matches
        // after CatalogNormalization.Normalize. The price sent is the sale price when positive,
        // otherwise the purchase price: sale 0 and purchase 8 sends 8.
        if (adoptedCatalogItem is null
            || CatalogNormalization.Normalize(adoptedCatalogItem.Name) != CatalogNormalization.Normalize(nameBox.Text))
        {
            SubmitNewProductToCatalog(nameBox.Text, salePrice > 0m ? salePrice : price, 1, string.Empty);
        }
        PlaySuccessAnimation("Товар сохранен");
        RefreshAll();
        ShowAction($"Товар поставщика сохранен: {supplier.Name} · {product.NameRu} · {item.PurchasePrice.Amount:0.00} TJS.");
    }

    /// <summary>
    /// Builds a draft stock transfer; unlike the supplier handlers, it checks only that products
    /// exist.
    /// </summary>
    private async void AddTransferAsync(object sender, RoutedEventArgs e)
    {
        if (products.Count == 0) { ShowAction("Нет товаров для перемещения."); return; }
        var productBox = new ComboBox { Header = "Товар" };
        // Products are listed by NameRu and the first one is preselected.
        productBox.ItemsSource = products.OrderBy(p => p.NameRu).ToList();
        productBox.DisplayMemberPath = nameof(Product.NameRu);
        productBox.SelectedIndex = 0;
        var fromBox = new ComboBox { Header = "Откуда" };
        fromBox.Items.Add("Склад");
        fromBox.Items.Add("Витрина");
        fromBox.SelectedIndex = 0;
        var toBox = new ComboBox { Header = "Куда" };
        toBox.Items.Add("Склад");
        toBox.Items.Add("Витрина");
        toBox.SelectedIndex = 1;
        var qtyBox = new TextBox { Header = "Количество (баз. ед.)", Text = "1" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(productBox);
        panel.Children.Add(fromBox);
        panel.Children.Add(toBox);
        panel.Children.Add(qtyBox);
        var dialog = new ContentDialog
        {
            Title = "Новое перемещение",
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Returns when the dialog is cancelled or no Product is selected.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary
            || productBox.SelectedItem is not Product product) return;
        try
        {
            // Index 1 ("Витрина") maps to Floor, and any other index, including -1, maps to
            // Warehouse.
            var from = fromBox.SelectedIndex == 1 ? StockLocation.Floor : StockLocation.Warehouse;
            var to = toBox.SelectedIndex == 1 ? StockLocation.Floor : StockLocation.Warehouse;
            var now = DateTimeOffset.UtcNow;
            // A quantity that is not a positive number ("1 500" and "2,5" are read) lands in the
            // catch below.
            if (!TryParseTypedAmount(qtyBox.Text, out var quantity) || quantity <= 0)
                throw new InvalidOperationException("Укажите положительное количество.");
            // Created and updated times are the same moment; the transfer starts in Draft status
            // and is recorded under the current user.
            var transfer = new StockTransfer(Guid.NewGuid(), storeId, product.Id, product.NameRu, from, to,
                quantity, TransferStatus.Draft, now, currentUser.Id, now);
            // The upsert comes first so the reload and the persisted data include the new
            // transfer. Any failure here lands in the catch below.
            await operationalStore.UpsertTransferAsync(transfer);
            await LoadTransfersAsync();
            await PersistReferenceDataChangeAsync();
            // The current scan text is passed on, or null when ScanBox is null, so the refresh can
            // keep the filter that was already shown.
            RefreshAll(ScanBox?.Text);
            ShowAction($"Перемещение «{product.NameRu}» создано: {LocationName(from)} → {LocationName(to)}.");
        }
        catch (Exception ex) { ShowAction($"Перемещение не сохранено: {ex.Message}"); }
    }
}

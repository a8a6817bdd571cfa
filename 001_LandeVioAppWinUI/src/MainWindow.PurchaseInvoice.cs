/*
 * Runs a dialog for receiving stock from suppliers. The user searches local products, with a
 * delayed lookup in a shared catalog, then picks a supplier offer and fills in prices, quantity,
 * batch and expiry. Each line is checked by a validation helper before it joins the draft list,
 * and the form is then refilled from it for the next entry. On confirmation the draft lines are
 * grouped by supplier, and each group produces one purchase invoice, updated supplier prices and
 * product sale prices, one inventory lot per line, optional shelf transfers, a supplier payable
 * and an audit record. A local backup is taken first, and shared data, payables and finance
 * figures are saved or reloaded afterwards.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using QRCoder;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Microsoft.UI;
using Windows.System;
using Microsoft.UI.Xaml.Media;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without opening a dialog when direct inventory editing is refused or when there are
    /// no products or no suppliers. Invoices, lots and payables are posted only after the dialog's
    /// primary button is pressed.
    /// </summary>
    private async Task CreatePurchaseInvoiceAsync()
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        if (products.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте или импортируйте товары.");
            return;
        }

        // Checked here so the supplier box below, which preselects index 0, always has at least
        // one entry.
        if (suppliers.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте поставщика.");
            return;
        }

        // These collections are bound to the lists below, and the handlers refill them in place,
        // so the lists update without being rebound.
        var productChoices = new ObservableCollection<InvoiceProductChoice>();
        var offerChoices = new ObservableCollection<SupplierOfferChoice>();
        var invoiceLines = new ObservableCollection<InvoiceDraftLineRow>();
        var searchBox = new AutoSuggestBox { PlaceholderText = "Сначала найдите товар: название, штрихкод, SKU..." };
        var catalogChoices = new ObservableCollection<CatalogSuggestionRow>();
        var catalogHeader = new TextBlock
        {
            Text = "Из общего каталога (нажмите, чтобы добавить стандартный товар)",
            FontWeight = FontWeights.SemiBold,
            Visibility = Visibility.Collapsed
        };
        var catalogList = new ListView { ItemsSource = catalogChoices, DisplayMemberPath = nameof(CatalogSuggestionRow.Display), Height = 104, Visibility = Visibility.Collapsed };
        var productList = new ListView { ItemsSource = productChoices, DisplayMemberPath = nameof(InvoiceProductChoice.DisplayText), SelectedIndex = 0, Height = 170 };
        var offerList = new ListView { ItemsSource = offerChoices, DisplayMemberPath = nameof(SupplierOfferChoice.DisplayText), SelectedIndex = 0, Height = 130 };
        // Suppliers are sorted by name and the first is preselected; this entry exists because of
        // the supplier check above.
        var supplierBox = new ComboBox { Header = "Поставщик, если цены нет в каталоге", ItemsSource = suppliers.OrderBy(x => x.Name).ToList(), DisplayMemberPath = nameof(Supplier.Name), SelectedIndex = 0 };
        var purchasePriceBox = new TextBox { Header = "Закупочная цена TJS", Text = "0" };
        var salePriceBox = new TextBox { Header = "Цена продажи в POS TJS", Text = "0" };
        var packageCountBox = new TextBox { Header = "Кол-во штук внутри упаковки", PlaceholderText = "Например 20 для №20" };
        var piecePriceHintBox = new TextBox { Header = "Цена продажи за 1 штуку внутри TJS", PlaceholderText = "Будет предложено автоматически, можно изменить" };
        var quantityBox = new TextBox { Header = "Количество упаковок / позиций на склад", Text = "1" };
        // The default batch is INV- followed by month, day, hour and minute; after each added line
        // it is replaced by the result of BuildBatchNumber.
        var batchBox = new TextBox { Header = "Партия", Text = $"INV-{DateTimeOffset.Now:MMddHHmm}" };
        var expiryBox = new TextBox { Header = "Срок годности партии (dd/mm/yyyy, необязательно)", PlaceholderText = "Пусто — без срока" };
        var longTermExpiryButton = new ToggleButton { Content = "Долгосрочно / нет срока", HorizontalAlignment = HorizontalAlignment.Left };
        var urgentLine = new CheckBox { Content = "На витрину сразу", IsChecked = false };
        var expiryPanel = new StackPanel { Spacing = 6 };
        expiryPanel.Children.Add(expiryBox);
        expiryPanel.Children.Add(longTermExpiryButton);
        var addLineButton = new Button { Content = "Добавить строку" };
        var removeLineButton = new Button { Content = "Удалить строку" };
        var totalText = new TextBlock { FontWeight = FontWeights.SemiBold };
        // Stays hidden until ShowInvoiceMessage reports a rejected line.
        var validationText = new TextBlock { Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)), TextWrapping = TextWrapping.WrapWholeWords, Visibility = Visibility.Collapsed };
        var lineList = new ListView { ItemsSource = invoiceLines, DisplayMemberPath = nameof(InvoiceDraftLineRow.DisplayText), Height = 160 };
        // The product picked from the shared catalog; it stays at the head of the product list.
        Guid? selectedProductId = null;

        // Two equal columns by four auto-sized rows; AddImportField places each field by its row
        // and column arguments.
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddImportField(grid, supplierBox, 0, 0); AddImportField(grid, purchasePriceBox, 0, 1);
        AddImportField(grid, salePriceBox, 1, 0); AddImportField(grid, quantityBox, 1, 1);
        AddImportField(grid, batchBox, 2, 0); AddImportField(grid, expiryPanel, 2, 1);
        AddImportField(grid, packageCountBox, 3, 0); AddImportField(grid, piecePriceHintBox, 3, 1);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(addLineButton); buttons.Children.Add(removeLineButton); buttons.Children.Add(totalText);
        var content = new StackPanel { Spacing = 10, Width = 640 };
        content.Children.Add(new TextBlock { Text = "Накладная строится быстро: найдите товар, выберите предложение поставщика, заполните количество и добавьте строку. Окно останется открытым для следующих позиций.", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99)) });
        content.Children.Add(searchBox);
        content.Children.Add(catalogHeader);
        content.Children.Add(catalogList);
        content.Children.Add(productList);
        content.Children.Add(new TextBlock { Text = "Предложения поставщиков для выбранного товара", FontWeight = FontWeights.SemiBold });
        content.Children.Add(offerList);
        content.Children.Add(grid); content.Children.Add(urgentLine); content.Children.Add(validationText); content.Children.Add(buttons);
        content.Children.Add(new TextBlock { Text = "Строки текущей накладной", FontWeight = FontWeights.SemiBold });
        content.Children.Add(lineList);

        // Refilters the local product list only when the user types, and selects the first match,
        // or nothing when there are no matches.
        searchBox.TextChanged += (_, args) =>
        {
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            PopulateInvoiceProductChoices(productChoices, searchBox.Text, selectedProductId);
            productList.SelectedIndex = productChoices.Count == 0 ? -1 : 0;
        };

        // Delays the shared-catalog lookup: every keystroke restarts this 300 ms timer, so the
        // lookup runs only after typing pauses for that long.
        var catalogSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        var pendingCatalogQuery = string.Empty;
        // The timer stops itself first, so it fires once per start. pendingCatalogQuery always
        // holds the latest query text, so each tick searches what was typed last.
        catalogSearchTimer.Tick += async (_, _) =>
        {
            catalogSearchTimer!.Stop();
            if (pendingCatalogQuery.Length < 2)
            {
                return;
            }

            // Results replace the earlier suggestions, sorted by name; the header and list stay
            // hidden when nothing is found.
            var found = await JoinCatalogResults(pendingCatalogQuery);
            catalogChoices.Clear();
            foreach (var item in found.OrderBy(x => x.Name))
            {
                catalogChoices.Add(new CatalogSuggestionRow(item));
            }
            catalogHeader.Visibility = catalogChoices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            catalogList.Visibility = catalogChoices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        };

        // Besides refreshing the local matches, this clears stale catalog suggestions at once and
        // schedules a new lookup. A query under two characters after CatalogSearchText stops any
        // pending lookup instead.
        searchBox.TextChanged += (_, args) =>
        {
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }

            PopulateInvoiceProductChoices(productChoices, searchBox.Text, selectedProductId);
            productList.SelectedIndex = productChoices.Count == 0 ? -1 : 0;
            var query = CatalogSearchText(searchBox.Text);
            pendingCatalogQuery = query;
            catalogChoices.Clear();
            catalogHeader.Visibility = Visibility.Collapsed;
            catalogList.Visibility = Visibility.Collapsed;

            if (query.Length < 2)
            {
                catalogSearchTimer!.Stop();
                return;
            }

            catalogSearchTimer!.Stop();
            catalogSearchTimer.Start();
        };

        // Maps a picked catalog suggestion to a local product: first an existing product whose
        // normalized Russian name equals the suggestion's normalized name, otherwise one built
        // from the suggestion.
        catalogList.SelectionChanged += (_, _) =>
        {
            if (catalogList.SelectedItem is not CatalogSuggestionRow selected)
            {
                return;
            }

            var suggestion = selected.Item;
            // A built product gets the unit Штука, the manufacturer or an empty string, and the
            // reference price rounded to two decimals, or 0 when that price is not positive. For
            // example, 12.347 becomes 12.35.
            selectedProduct = products.FirstOrDefault(p => LandeVio.Application.Catalog.CatalogNormalization.Normalize(p.NameRu) == LandeVio.Application.Catalog.CatalogNormalization.Normalize(suggestion.Name))
                ?? FindOrCreateProductFromSupplierItem(suggestion.Name, null, "Штука", Money.Somoni(suggestion.ReferencePrice > 0m ? decimal.Round(suggestion.ReferencePrice, 2) : 0m), suggestion.Manufacturer ?? string.Empty);
            // Setting the search text is a programmatic change, which both TextChanged handlers
            // ignore. The product list is therefore refilled here with the chosen product first,
            // and index 0 selects it.
            selectedProductId = selectedProduct.Id;
            searchBox.Text = selectedProduct.NameRu;
            PopulateInvoiceProductChoices(productChoices, searchBox.Text, selectedProductId);
            productList.SelectedIndex = 0;
            catalogHeader.Visibility = Visibility.Collapsed;
            catalogList.Visibility = Visibility.Collapsed;
        };

        // Product and offer selection changes both go through the same helper, which gets both
        // lists, the offer collection and the purchase price box.
        productList.SelectionChanged += (_, _) => PopulateOfferChoices(productList, offerList, offerChoices, purchasePriceBox);
        offerList.SelectionChanged += (_, _) => PopulateOfferChoices(productList, offerList, offerChoices, purchasePriceBox);
        // The per-piece price hint is recomputed whenever either the package sale price or the
        // pieces-per-package count changes.
        salePriceBox.TextChanged += (_, _) => AutoFillPiecePrice(salePriceBox, packageCountBox, piecePriceHintBox);
        packageCountBox.TextChanged += (_, _) => AutoFillPiecePrice(salePriceBox, packageCountBox, piecePriceHintBox);

        // Long-term mode empties and disables the expiry field, and its state is passed to
        // TryBuildInvoiceLine. Unchecking only re-enables the field, which stays empty.
        longTermExpiryButton.Checked += (_, _) =>
        {
            expiryBox.Text = string.Empty;
            expiryBox.PlaceholderText = "Долгосрочно: срок не требуется";
            expiryBox.IsEnabled = false;
        };
        longTermExpiryButton.Unchecked += (_, _) =>
        {
            expiryBox.IsEnabled = true;
            expiryBox.PlaceholderText = "Дата в формате мм/гг/гггг";
        };
        // Reformats the expiry text on every change, including typed input.
        expiryBox.TextChanged += (_, _) => FormatExpiryText(expiryBox);

        addLineButton.Click += (_, _) =>
        {
            // When validation fails, the running total is blanked and the message is shown; the
            // draft list is left unchanged.
            if (!TryBuildInvoiceLine(productList, offerChoices, offerList, supplierBox, quantityBox, batchBox, expiryBox, invoiceLines, out var line, out var message, purchasePriceBox, salePriceBox, packageCountBox, piecePriceHintBox, longTermExpiryButton.IsChecked == true))
            {
                totalText.Text = string.Empty;
                ShowInvoiceMessage(validationText, message);
                return;
            }

            invoiceLines.Add(new InvoiceDraftLineRow(line));
            // The total is the sum of the lines' expected amounts, printed with two decimals and
            // followed by the currency.
            totalText.Text = $"Итого: {invoiceLines.Sum(x => x.Line.ExpectedAmount).Amount:0.00} {invoiceLines.Sum(x => x.Line.ExpectedAmount).Currency}";
            validationText.Visibility = Visibility.Collapsed;
            // The form is refilled from the accepted line so repeated entries need few edits. The
            // quantity uses invariant culture with up to three decimals (2.5 stays 2.5, 10.000
            // becomes 10). A new batch number is built from product, supplier, unit cost and
            // expiry, and the package fields are blank when the line has none.
            quantityBox.Text = line.QuantityBase.ToString("0.###", CultureInfo.InvariantCulture);
            batchBox.Text = BuildBatchNumber(line.Product.Id, line.Supplier.Id, line.PurchaseUnitCost, line.ExpirationDate);
            expiryBox.Text = line.ExpirationDate?.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("ru-RU")) ?? string.Empty;
            salePriceBox.Text = line.SalePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture);
            packageCountBox.Text = line.PackageCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            piecePriceHintBox.Text = line.PieceSalePrice?.Amount.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
        };

        // Removes only the selected draft line and does nothing when no line is selected.
        removeLineButton.Click += (_, _) => { if (lineList.SelectedItem is InvoiceDraftLineRow row) invoiceLines.Remove(row); };
        // Fills the product and offer lists once before the dialog opens, since the handlers react
        // only to later changes.
        RefreshInvoiceSearch(productChoices, offerChoices, productList, offerList, purchasePriceBox);
        UpdateInvoiceButtons();

        var dialog = new ContentDialog
        {
            Title = "Новая приходная накладная",
            Content = new ScrollViewer { Content = content, MaxHeight = 740 },
            PrimaryButtonText = "Оприходовать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Any result other than the primary button returns here, so the draft lines are never
        // posted.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // The backup runs before any posting, even when the draft list is empty; in that case the
        // loop below creates no invoice.
        await CreateLocalBackupAsync("before-purchase-invoice");
        // Lines are grouped by supplier id, so lines for several suppliers in one session become
        // separate invoices, each with its own payable and audit entry.
        var linesBySupplier = invoiceLines.Select(x => x.Line).GroupBy(x => x.Supplier.Id);
        var createdInvoiceCount = 0;
        foreach (var group in linesBySupplier)
        {
            var supplier = group.First().Supplier;
            var invoiceLinesForPayable = group.Select(line => new PurchaseInvoiceLine(
                Guid.NewGuid(), line.Product.Id, line.BatchNumber, line.ExpirationDate,
                QuantityBase: line.QuantityBase, UnitCost: line.PurchaseUnitCost, SalePrice: line.SalePrice)).ToList();
            // Numbers follow the current invoice count, padded to four digits: with 11 existing
            // invoices the next is INV-0012. Each invoice is added before the next group, so
            // numbers within one session stay distinct.
            var invoice = new PurchaseInvoice(Guid.NewGuid(), storeId, supplier.Id,
                $"INV-{purchaseInvoices.Count + 1:0000}", DateOnly.FromDateTime(DateTime.Today),
                DateTimeOffset.UtcNow, invoiceLinesForPayable);
            purchaseInvoices.Add(invoice);
            createdInvoiceCount++;

            foreach (var line in group)
            {
                // Upserts the supplier's package price for this product, reusing the existing
                // entry's id when that supplier-product pair is already listed, so no duplicate is
                // added.
                var supplierItemIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == line.Product.Id);
                var supplierItem = new SupplierCatalogItem(
                    supplierItemIndex >= 0 ? supplierItems[supplierItemIndex].Id : Guid.NewGuid(), storeId, supplier.Id,
                    line.Product.Id, line.Product.NameRu, line.PurchasePackagePrice, true);
                if (supplierItemIndex >= 0) supplierItems[supplierItemIndex] = supplierItem; else supplierItems.Add(supplierItem);
                // With more than one piece per package, the sale price goes on a package
                // measurement named by PackageMeasurementName, using the count as factor;
                // otherwise it replaces the primary sell price. A piece price becomes a Штука
                // measurement with factor 1 only in the package case.
                var updatedProduct = line.PackageCount.HasValue && line.PackageCount.Value > 1
                    ? AddOrUpdateProductMeasurement(line.Product, PackageMeasurementName(line.PackageCount.Value), line.SalePrice, line.PackageCount.Value)
                    : UpdatePrimarySellPrice(line.Product, line.SalePrice);
                if (line.PieceSalePrice.HasValue && line.PackageCount.HasValue && line.PackageCount.Value > 1)
                {
                    updatedProduct = AddOrUpdateProductMeasurement(updatedProduct, "Штука", line.PieceSalePrice.Value, 1);
                }
                // The product list is rebuilt with the updated product swapped in by id.
                products = products.Select(x => x.Id == updatedProduct.Id ? updatedProduct : x).ToList();

                // Each line becomes its own lot with that line's batch, expiry, base quantity and
                // unit cost.
                lots.Add(new InventoryLot(Guid.NewGuid(), storeId, line.Product.Id, line.BatchNumber,
                    line.ExpirationDate, line.QuantityBase, line.PurchaseUnitCost, DateTimeOffset.UtcNow));

                // The single checkbox applies to every line. Each line gets a confirmed
                // warehouse-to-floor transfer of its full quantity, saved to the store before it
                // joins the in-memory list.
                if (urgentLine.IsChecked == true)
                {
                    var urgentTransfer = new StockTransfer(Guid.NewGuid(), storeId, line.Product.Id, line.Product.NameRu,
                        StockLocation.Warehouse, StockLocation.Floor, line.QuantityBase, TransferStatus.Confirmed,
                        DateTimeOffset.UtcNow, currentUser.Id, DateTimeOffset.UtcNow);
                    await operationalStore.UpsertTransferAsync(urgentTransfer);
                    transfers.Add(urgentTransfer);
                }
            }

            // The payable amount is recomputed as quantity times unit cost in somoni; for example,
            // 10 × 2.50 + 4 × 5.00 = 45.00. It starts unpaid, with zero paid and the whole amount
            // outstanding.
            var amount = Money.Somoni(invoiceLinesForPayable.Sum(line => line.QuantityBase * line.UnitCost.Amount));
            var payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, invoice.Id, amount, Money.Zero(amount.Currency), amount,
                InvoicePaymentStatus.Unpaid, DateTimeOffset.UtcNow, $"Накладная {invoice.Number}");
            await PersistSupplierPayableWithInitialPaymentAsync(payable, supplier, $"Накладная {invoice.Number}");
            // The audit entry records the supplier name, invoice number, line count, amount and
            // the urgent flag.
            AddAudit(AuditAction.PurchaseInvoice, nameof(PurchaseInvoice), invoice.Id,
                new { supplier = supplier.Name, invoice.Number, Lines = invoiceLinesForPayable.Count, amount.Amount, FinanceAmount = amount.Amount, Urgent = urgentLine.IsChecked == true });
        }

        // After all groups, reference data is saved once. Payables are then reloaded from the
        // store, finance figures are reloaded and the UI is refreshed.
        await PersistReferenceDataChangeAsync();
        supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId)).ToList();
        await LoadFinanceAsync();
        PlaySuccessAnimation("Накладная готова");
        RefreshAll();
        // The summary counts all draft lines and the number of invoices created, one per supplier.
        ShowAction($"Накладная создана: строк {invoiceLines.Count}, поставщиков {createdInvoiceCount}. Цены POS обновлены глобально{(urgentLine.IsChecked == true ? ", товар сразу на витрине" : string.Empty)}.");
    }
}

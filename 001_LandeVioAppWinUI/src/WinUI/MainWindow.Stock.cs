using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application;
using LandeVio.Application.Catalog;
using LandeVio.Application.Importing;
using LandeVio.Application.Purchasing;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

/// <summary>Products, stock, suppliers, purchases and the LANDEVIO marketplace: helpers their dialogs call.</summary>
public sealed partial class MainWindow
{
    private readonly StackPanel marketplaceOrdersPanel = new() { Spacing = 8 };
    private bool populatingOfferChoices;

    private async Task<StorageFile?> PickSingleFileAsync(IEnumerable<string> extensions)
    {
        var picker = new FileOpenPicker();
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        // A desktop WinUI picker must be tied to the window handle, or it fails to show.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSingleFileAsync();
    }

    /// <summary>The till's catalog shows product pictures and prices, so it is rebuilt after a product changes.</summary>
    private void RefreshSalesLookup() => RefreshAll(ScanBox?.Text);

    /// <summary>Products whose name, barcode, SKU or manufacturer match the query, by name; a blank query matches all.</summary>
    private IEnumerable<Product> SearchProducts(string? query, Func<Product, bool>? include = null)
        => products
            .Where(product => include?.Invoke(product) ?? true)
            .Where(product => string.IsNullOrWhiteSpace(query)
                || new[] { product.NameRu, product.Barcode, product.Sku, product.Manufacturer }.Any(value => !string.IsNullOrWhiteSpace(value) && SearchMatches(value, query)))
            .OrderBy(product => product.NameRu);

    /// <summary>Spaces go and a dot becomes a comma, so the text parses with ru-RU number rules.</summary>
    private static string NormalizeDecimalInput(string? value)
        => (value ?? string.Empty).Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace('.', ',').Trim();

    /// <summary>A typed amount read with ru-RU number rules after NormalizeDecimalInput: "1 500" is 1500, "10,5" is 10.5.</summary>
    private static bool TryParseTypedAmount(string? value, out decimal result)
        => decimal.TryParse(NormalizeDecimalInput(value), NumberStyles.Number, CultureInfo.GetCultureInfo("ru-RU"), out result);

    /// <summary>A new row of the "Внести остатки" list, in pieces until edited.</summary>
    private static ImportReviewRow BuildInventoryRow(string name) => new()
    {
        Name = name,
        SourceName = "Внести остатки",
        SupplierName = "Внести остатки",
        Measurement = "Штука"
    };

    /// <summary>Only JPG and PNG are taken; the copy waits in images/cache until the product is saved.</summary>
    private ProductImageRecord ConvertPickedImageToCache(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png")) throw new InvalidOperationException("Нужен JPG или PNG.");
        var cacheDir = Path.Combine(Path.GetDirectoryName(localDbPath)!, "images", "cache");
        Directory.CreateDirectory(cacheDir);
        var cachedPath = Path.Combine(cacheDir, $"{Guid.NewGuid():N}{extension}");
        File.Copy(sourcePath, cachedPath);
        return new ProductImageRecord(cachedPath);
    }

    private string? CopyProductImage(Guid productId, ProductImageRecord image) => CopyProductImage(productId, image.CachedPath);

    /// <summary>
    /// Names for the new-product box: the store's own products first, then the shared catalog once
    /// signed in. Fewer than 2 characters suggest nothing.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSuggestion>> BuildCatalogSuggestionsAsync(string query)
    {
        var text = query.Trim();
        if (text.Length < 2) return [];
        var suggestions = SearchProducts(text).Take(5)
            .Select(product => new CatalogSuggestion(product.NameRu, PrimarySellPrice(product).ToString("0.##", CultureInfo.InvariantCulture)))
            .ToList();
        if (!syncClient.IsAuthenticated) return suggestions;
        foreach (var item in await syncClient.SearchCatalogAsync(text, CatalogPageSize, CancellationToken.None))
        {
            var price = item.ReferencePrice > 0m ? item.ReferencePrice.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
            var entry = new SupplierCatalogItem(item.Id, storeId, Guid.Empty, Guid.Empty, item.Name, Money.Zero("TJS"))
            {
                SalePrice = item.ReferencePrice > 0m ? Money.Somoni(item.ReferencePrice) : null
            };
            suggestions.Add(new CatalogSuggestion(item.Name, price, entry));
        }
        return suggestions;
    }

    // Supplier card (MainWindow.SupplierCard)

    private static bool IsSupplierInvoice(PurchaseInvoice x, Supplier supplier) => x.SupplierId == supplier.Id;

    private static bool IsSupplierPayable(SupplierPayable x, Supplier supplier) => x.SupplierId == supplier.Id;

    private SupplierPayableRow ToSupplierPayableRow(SupplierPayable x) =>
        new(x, suppliers.FirstOrDefault(supplier => supplier.Id == x.SupplierId)?.Name ?? "Поставщик", InvoiceNumber(x.PurchaseInvoiceId));

    /// <summary>
    /// Inactive catalog items are excluded.
    /// </summary>
    private static bool IsActiveSupplierItem(SupplierCatalogItem x, Supplier supplier) => x.SupplierId == supplier.Id && x.IsActive;

    private string FormatSupplierPayment(SupplierPayment payment, Supplier supplier) =>
        $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {supplier.Name} · накладная {InvoiceNumber(payment.PurchaseInvoiceId)} · {payment.Note ?? "без заметки"}";

    private static void SortSupplierPayableRows(ComboBox sortBox, ListView payableList, List<SupplierPayableRow> supplierPayableRows)
    {
        // Index 1 sorts by remaining amount, index 2 by original amount, and any other index
        // by newest first. All orders are descending.
        var rows = sortBox.SelectedIndex switch
        {
            1 => supplierPayableRows.OrderByDescending(x => x.Payable.RemainingAmount.Amount).ToList(),
            2 => supplierPayableRows.OrderByDescending(x => x.Payable.OriginalAmount.Amount).ToList(),
            _ => supplierPayableRows.OrderByDescending(x => x.Payable.CreatedAtUtc).ToList(),
        };
        payableList.ItemsSource = rows;
        // The first row is selected so the details show without an extra click.
        if (rows.Count > 0)
            payableList.SelectedIndex = 0;
    }

    /// <summary>
    /// If the invoice is not loaded, the first 8 hex digits of its id stand in for the number.
    /// </summary>
    private string InvoiceNumber(Guid invoiceId) =>
        purchaseInvoices.FirstOrDefault(invoice => invoice.Id == invoiceId)?.Number
        ?? invoiceId.ToString("N").Substring(0, 8);

    // Payment state of a supplier invoice (MainWindow.SupplierCard AskSupplierPayableAsync)

    private static void ApplySupplierPaymentState(ComboBox stateBox, TextBox paidBox, Money invoiceTotal)
    {
        paidBox.IsEnabled = stateBox.SelectedIndex == 1;
        // Index 1 keeps the typed amount, index 2 fills in the full invoice total, and anything
        // else resets to 0. The total is written with invariant formatting, so the separator is
        // always a dot.
        paidBox.Text = stateBox.SelectedIndex switch { 1 => paidBox.Text, 2 => invoiceTotal.Amount.ToString("0.00", CultureInfo.InvariantCulture), _ => "0" };
    }

    private bool TryBuildSupplierPayable(Supplier supplier, Money invoiceTotal, ComboBox stateBox, TextBox paidBox, TextBox noteBox, out SupplierPayable? payable, out string message)
    {
        payable = null;
        message = string.Empty;
        if (!TryParseDecimalInput(paidBox.Text, out var openingPayment) || openingPayment < 0m)
        {
            message = "Введите корректную сумму оплаты.";
            return false;
        }

        // The typed amount counts only in state 1. It is still parsed first, so an invalid box
        // blocks saving in every state.
        var payment = stateBox.SelectedIndex switch
        {
            0 => 0m,
            2 => invoiceTotal.Amount,
            _ => openingPayment
        };
        if (payment > invoiceTotal.Amount)
        {
            message = "Оплата не может быть больше суммы накладной.";
            return false;
        }

        // Worked example: a total of 150.00 with 40 paid leaves 110.00, which is Partial. Paying
        // 150.00 leaves 0, which is Paid. Paying 0 is Unpaid.
        var remaining = decimal.Round(invoiceTotal.Amount - payment, 2);
        var status = remaining <= 0m
            ? InvoicePaymentStatus.Paid
            : payment > 0m ? InvoicePaymentStatus.Partial : InvoicePaymentStatus.Unpaid;
        payable = new SupplierPayable(Guid.NewGuid(), storeId, supplier.Id, Guid.Empty, invoiceTotal,
            Money.Somoni(decimal.Round(payment, 2)), Money.Somoni(remaining), status, DateTimeOffset.UtcNow, NullIfWhiteSpace(noteBox.Text));
        return true;
    }

    // Purchase-invoice dialog (MainWindow.PurchaseInvoice)

    /// <summary>
    /// Lists up to 80 products matching the search by name. The product picked from the shared
    /// catalog leads the list even when the search text does not match it.
    /// </summary>
    private void PopulateInvoiceProductChoices(ObservableCollection<InvoiceProductChoice> productChoices, string? search, Guid? selectedProductId)
    {
        productChoices.Clear();
        var picked = products.FirstOrDefault(product => product.Id == selectedProductId);
        if (picked is not null) productChoices.Add(new InvoiceProductChoice(picked));
        foreach (var product in products
            .Where(product => product.Id != picked?.Id && (string.IsNullOrWhiteSpace(search)
                || new[] { product.NameRu, product.Sku, product.Barcode, product.Manufacturer, product.Category }.Any(value => SearchMatches(value, search))))
            .OrderBy(product => product.NameRu)
            .Take(80))
            productChoices.Add(new InvoiceProductChoice(product));
    }

    /// <summary>
    /// A new product lists its suppliers' active offers, cheapest first, and selects the first;
    /// the selected offer fills in its purchase price, and with no offers the price is reset to 0.
    /// Clearing the list raises the list's SelectionChanged again, which the flag lets pass.
    /// </summary>
    private void PopulateOfferChoices(ListView productList, ListView offerList, ObservableCollection<SupplierOfferChoice> offerChoices, TextBox purchasePriceBox)
    {
        if (populatingOfferChoices) return;
        var choice = productList.SelectedItem as InvoiceProductChoice;
        var offer = offerList.SelectedItem as SupplierOfferChoice;
        if (offer is null || offer.Item.ProductId != choice?.Product.Id)
        {
            populatingOfferChoices = true;
            try
            {
                offerChoices.Clear();
                // Offers whose supplier is not loaded are skipped.
                foreach (var item in supplierItems.Where(x => x.ProductId == choice?.Product.Id && x.IsActive).OrderBy(x => x.PurchasePrice.Amount))
                {
                    var supplier = suppliers.FirstOrDefault(s => s.Id == item.SupplierId);
                    if (supplier != null)
                        offerChoices.Add(new SupplierOfferChoice(supplier, item));
                }
                offerList.SelectedIndex = offerChoices.Count > 0 ? 0 : -1;
            }
            finally
            {
                populatingOfferChoices = false;
            }
            offer = offerList.SelectedItem as SupplierOfferChoice;
        }

        purchasePriceBox.Text = offer is null ? "0" : offer.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Suggests the price of one piece from the package sale price and the pieces inside. The box is
    /// overwritten only while it is empty or still shows the previous suggestion, so a price the
    /// user typed is never replaced; the last suggestion is kept in the box's Tag.
    /// </summary>
    private static void AutoFillPiecePrice(TextBox salePriceBox, TextBox packageCountBox, TextBox piecePriceHintBox)
    {
        var suggestion = string.Empty;
        if (TryParseDecimalInput(salePriceBox.Text, out var salePrice)
            && TryParseDecimalInput(packageCountBox.Text, out var packageCount)
            && packageCount > 1m && packageCount == decimal.Truncate(packageCount) && packageCount <= int.MaxValue)
        {
            var pieces = (int)packageCount;
            suggestion = InvoicePriceSuggestion.FormatPiecePrice(InvoicePriceSuggestion.SuggestPiecePrice(salePrice, pieces));
            piecePriceHintBox.PlaceholderText = string.IsNullOrWhiteSpace(suggestion)
                ? "Укажите цену за штуку"
                : $"Рекомендовано {suggestion} TJS за 1 из {pieces}";
        }
        else
        {
            piecePriceHintBox.PlaceholderText = "Введите кол-во внутри упаковки";
        }

        if (string.IsNullOrWhiteSpace(piecePriceHintBox.Text) || string.Equals(piecePriceHintBox.Text, piecePriceHintBox.Tag as string, StringComparison.Ordinal))
            piecePriceHintBox.Text = suggestion;
        piecePriceHintBox.Tag = suggestion;
    }

    /// <summary>Writing the formatted text raises TextChanged again, which then finds nothing to change.</summary>
    private static void FormatExpiryText(TextBox expiryBox)
    {
        var formatted = FormatExpiryDateInput(expiryBox.Text);
        if (formatted == expiryBox.Text)
            return;
        expiryBox.Text = formatted;
        // Reformatting can change the text length, so the caret is moved to the end to keep
        // typing continuous.
        expiryBox.Select(expiryBox.Text.Length, 0);
    }

    private void ShowInvoiceMessage(TextBlock validationText, string message)
    {
        validationText.Text = message;
        validationText.Visibility = Visibility.Visible;
        ShowAction(message);
    }

    /// <summary>
    /// Checks the form and builds one draft line; all problems are collected and reported together.
    /// The supplier is the selected offer's, else the one picked in the supplier box.
    /// </summary>
    private bool TryBuildInvoiceLine(
        ListView productList,
        ObservableCollection<SupplierOfferChoice> offerChoices,
        ListView offerList,
        ComboBox supplierBox,
        TextBox quantityBox,
        TextBox batchBox,
        TextBox expiryBox,
        ObservableCollection<InvoiceDraftLineRow> invoiceLines,
        out InvoiceDraftLine line,
        out string message,
        TextBox purchasePriceBox,
        TextBox salePriceBox,
        TextBox packageCountBox,
        TextBox piecePriceHintBox,
        bool longTermExpiry)
    {
        line = null!;
        List<string> issues = [];
        var product = (productList.SelectedItem as InvoiceProductChoice)?.Product;
        if (product is null)
            issues.Add("выберите товар из списка");
        var offer = offerList.SelectedItem as SupplierOfferChoice;
        var supplier = (offer is not null && offerChoices.Contains(offer) ? offer.Supplier : null) ?? supplierBox.SelectedItem as Supplier;
        if (supplier is null)
            issues.Add("выберите поставщика");
        if (!TryParseDecimalInput(quantityBox.Text, out var incomingQuantity) || incomingQuantity <= 0m)
            issues.Add("укажите количество больше 0");
        if (!TryParseDecimalInput(purchasePriceBox.Text, out var incomingPrice) || incomingPrice < 0m)
            issues.Add("укажите закупочную цену 0 или больше");
        if (!TryParseDecimalInput(salePriceBox.Text, out var salePrice) || salePrice <= 0m)
            issues.Add("укажите цену продажи в POS больше 0");

        DateOnly? expirationDate = null;
        // With the long-term toggle on, any typed date is ignored. An empty box means no expiry
        // date.
        if (!longTermExpiry && !string.IsNullOrWhiteSpace(expiryBox.Text))
        {
            if (!TryParseDisplayExpiryDate(expiryBox.Text, out var parsedExpiry))
                issues.Add("срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028");
            else
                expirationDate = parsedExpiry;
        }

        decimal? piecePrice = null;
        int? packageCount = null;
        if (!string.IsNullOrWhiteSpace(packageCountBox.Text))
        {
            // The upper bound keeps the cast to int below from overflowing. Counts of 1 or less
            // are rejected because they describe no inner pieces.
            if (!TryParseDecimalInput(packageCountBox.Text, out var parsedPackageCount)
                || parsedPackageCount <= 1m
                || parsedPackageCount != decimal.Truncate(parsedPackageCount)
                || parsedPackageCount > int.MaxValue)
                issues.Add("кол-во внутри упаковки должно быть целым числом больше 1");
            else
                packageCount = (int)parsedPackageCount;
        }

        if (!string.IsNullOrWhiteSpace(piecePriceHintBox.Text))
        {
            if (!TryParseDecimalInput(piecePriceHintBox.Text, out var parsedPiecePrice) || parsedPiecePrice <= 0m)
                issues.Add("цена за 1 штуку внутри должна быть больше 0");
            else if (!packageCount.HasValue)
                issues.Add("для цены за штуку сначала укажите кол-во внутри упаковки");
            else
                piecePrice = decimal.Round(parsedPiecePrice, 2);
        }

        if (issues.Count > 0 || product is null || supplier is null)
        {
            message = $"Строка не добавлена: {string.Join("; ", issues)}.";
            return false;
        }

        var batch = DefaultIfEmpty(batchBox.Text, $"INV-{DateTimeOffset.Now:MMddHHmm}-{invoiceLines.Count + 1}");
        // Worked example: 3 packages at 60.00 with 12 pieces each give a base quantity of 36 and a
        // base price of 5.000000. Without a package count, both factors are 1.
        decimal packageQuantity = packageCount is > 1 ? packageCount.Value : 1m;
        var baseQuantity = decimal.Round(incomingQuantity * packageQuantity, 6);
        // The base price keeps 6 decimals so per-piece costs such as 10/3 = 3.333333 are not cut
        // to cents.
        var basePrice = decimal.Round(incomingPrice / packageQuantity, 6);
        line = new InvoiceDraftLine(product, supplier, incomingQuantity, baseQuantity, batch, expirationDate,
            Money.Somoni(decimal.Round(incomingPrice, 2)), Money.Somoni(basePrice), Money.Somoni(decimal.Round(salePrice, 2)),
            packageCount, piecePrice.HasValue ? Money.Somoni(piecePrice.Value) : null);
        message = string.Empty;
        return true;
    }

    /// <summary>The batch of the next line: the minute and a short code of product, supplier, unit cost and expiry.</summary>
    private static string BuildBatchNumber(Guid productId, Guid supplierId, Money unitCost, DateOnly? expirationDate)
        => $"INV-{DateTimeOffset.Now:MMddHHmm}-{(uint)HashCode.Combine(productId, supplierId, unitCost, expirationDate) % 10000:0000}";

    /// <summary>Fills the product list with no search and the offers of its first product.</summary>
    private void RefreshInvoiceSearch(
        ObservableCollection<InvoiceProductChoice> productChoices,
        ObservableCollection<SupplierOfferChoice> offerChoices,
        ListView productList,
        ListView offerList,
        TextBox purchasePriceBox)
    {
        PopulateInvoiceProductChoices(productChoices, null, null);
        productList.SelectedIndex = productChoices.Count == 0 ? -1 : 0;
        PopulateOfferChoices(productList, offerList, offerChoices, purchasePriceBox);
    }

    /// <summary>
    /// The purchase buttons work for staff with inventory rights once there are products and
    /// suppliers to put on an invoice.
    /// </summary>
    private void UpdateInvoiceButtons()
    {
        var canEditInventoryDirect = RoleAccess.CanEditInventoryDirectly(currentUser.Role);
        PurchaseInvoiceButton.IsEnabled = canEditInventoryDirect && products.Count > 0 && suppliers.Count > 0;
        PurchaseInvoiceImportButton.IsEnabled = canEditInventoryDirect && suppliers.Count > 0;
    }

    /// <summary>The typed text as the catalog search takes it.</summary>
    private static string CatalogSearchText(string? text) => (text ?? string.Empty).Trim();

    /// <summary>
    /// Shared-catalog entries for the query, less those the store already has under the same
    /// normalized name (they are in the product list). Nothing while signed out.
    /// </summary>
    private async Task<IReadOnlyList<CatalogSearchItemDto>> JoinCatalogResults(string query)
    {
        if (!syncClient.IsAuthenticated) return [];
        var items = await syncClient.SearchCatalogAsync(query, CatalogPageSize, CancellationToken.None);
        var localNames = products.Select(product => CatalogNormalization.Normalize(product.NameRu)).ToHashSet();
        return items.Where(item => !localNames.Contains(CatalogNormalization.Normalize(item.Name))).ToList();
    }

    // LANDEVIO marketplace on the suppliers page and in the order dialog

    /// <summary>
    /// The marketplace block of the suppliers page: a few LANDEVIO suppliers to order from and this
    /// store's orders. Hidden for staff without inventory rights or while signed out.
    /// </summary>
    private async Task RefreshMarketplaceSuggestionsAsync()
    {
        if (!RoleAccess.CanEditInventoryDirectly(currentUser.Role) || !syncClient.IsAuthenticated)
        {
            MarketplaceSuggestionsHost.Content = null;
            return;
        }

        IReadOnlyList<MarketplaceSupplierDto> marketplaceSuppliers;
        try
        {
            marketplaceSuppliers = await syncClient.ListMarketplaceSuppliersAsync();
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось загрузить поставщиков LANDEVIO: {ex.Message}");
            return;
        }

        var suggestions = Row();
        foreach (var supplier in marketplaceSuppliers.Where(x => x.OfferCount > 0).OrderByDescending(x => x.OfferCount).Take(5))
        {
            var button = new Button { Content = $"{supplier.Name} · {supplier.OfferCount} позиций" };
            button.Click += async (_, _) => await ShowMarketplaceOrderDialogAsync(supplier);
            suggestions.Children.Add(button);
        }
        // The orders panel is reused, so it leaves the block built on the page's previous visit.
        (marketplaceOrdersPanel.Parent as Panel)?.Children.Remove(marketplaceOrdersPanel);
        MarketplaceSuggestionsHost.Content = Stack(
            Heading("Поставщики LANDEVIO"), suggestions,
            Heading("Мои заказы поставщикам LANDEVIO"), marketplaceOrdersPanel);
        await LoadOutgoingMarketplaceOrders();
    }

    private Task<bool> LoadOutgoingMarketplaceOrders() => LoadMyOrders(marketplaceOrdersPanel);

    /// <summary>The total counts each offer at its price; the minimum-total hint shows only for a started order below it.</summary>
    private static void UpdateMarketplaceOrderTotals(List<MarketplaceOfferEntry> entries, TextBlock totalText, decimal? minOrderTotal, TextBlock minTotalHint)
    {
        var total = entries.Sum(entry => entry.Quantity * entry.Offer.UnitPrice);
        totalText.Text = $"Итого: {total:0.##} TJS";
        var belowMinimum = minOrderTotal is decimal minimum && total > 0m && total < minimum;
        minTotalHint.Text = belowMinimum ? $"Минимальная сумма заказа у этого поставщика — {minOrderTotal:0.##} TJS. Добавьте позиции." : string.Empty;
        minTotalHint.Visibility = belowMinimum ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A Moq that is null or 0 means no minimum; a row left at 0 is simply not ordered.</summary>
    private static void UpdateMarketplaceOfferMoqHint(MarketplaceOfferEntry entry)
    {
        var belowMoq = entry.Offer.Moq is { } moq && moq > 0m && entry.Quantity > 0m && entry.Quantity < moq;
        entry.MoqHint.Text = belowMoq ? $"Минимальный заказ — {entry.Offer.Moq:0.###}. Увеличьте количество." : string.Empty;
        entry.MoqHint.Visibility = belowMoq ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The checks run in order: at least one line, then per-line minimum quantity, then order
    /// total. Each failure sets args.Cancel so the dialog stays open with the error shown.
    /// </summary>
    private async void HandleMarketplaceOrderPrimaryClick(
        ContentDialog sender,
        ContentDialogButtonClickEventArgs args,
        MarketplaceSupplierDto supplier,
        List<MarketplaceOfferEntry> entries,
        TextBox noteBox,
        TextBlock errorText,
        decimal? minOrderTotal)
    {
        errorText.Visibility = Visibility.Collapsed;
        // Rows left at 0 are not errors; they are simply left out of the request.
        var orderedEntries = entries.Where(entry => entry.Quantity > 0m).ToList();
        if (orderedEntries.Count == 0)
        {
            errorText.Text = "Укажите количество хотя бы по одной позиции.";
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        var moqError = false;
        foreach (var entry in orderedEntries)
        {
            // The loop does not stop at the first failure, so every row below its minimum gets
            // its own hint.
            UpdateMarketplaceOfferMoqHint(entry);
            moqError |= entry.MoqHint.Visibility == Visibility.Visible;
        }

        if (moqError)
        {
            errorText.Text = "По отмеченным позициям количество ниже минимального заказа.";
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        if (minOrderTotal is { } minTotal && orderedEntries.Sum(entry => entry.Quantity * entry.Offer.UnitPrice) < minTotal)
        {
            errorText.Text = $"Сумма заказа ниже минимальной ({minTotal:0.##} TJS).";
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
            return;
        }

        var request = new CreateMarketplaceOrderRequest(
            supplier.Id,
            storeId,
            MarketplaceOrderRules.NormalizeNote(noteBox.Text),
            orderedEntries.Select(entry => new MarketplaceOrderLineRequest(entry.Offer.Id, entry.Quantity)).ToList());

        // The deferral keeps the dialog open while the request is awaited. Setting args.Cancel
        // before Complete keeps it open on failure, and Complete sits in finally so the dialog is
        // never left waiting.
        var deferral = args.GetDeferral();
        try
        {
            await syncClient.CreateMarketplaceOrderAsync(request, CancellationToken.None);
            ShowAction("Заказ отправлен поставщику");
            _ = LoadOutgoingMarketplaceOrders();
        }
        catch (ApiRuleException exception)
        {
            // Rule errors from the API are shown as sent. Any other failure gets a prefix.
            errorText.Text = exception.Message;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        }
        catch (Exception exception)
        {
            errorText.Text = "Не удалось отправить заказ: " + exception.Message;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }
}

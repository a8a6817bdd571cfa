/*
 * Nested scope classes hold the controls, collections and the owning MainWindow that dialog event
 * handlers and LINQ predicates share, so each handler reads and updates common state through
 * fields instead of parameters. The supplier card scope filters invoices, payables and catalog
 * items by one supplier and re-sorts its payable list on demand. The supplier return scope
 * suggests a credit amount from the selected lot and blocks the dialog from closing until every
 * input is valid. The purchase invoice scope links a local product filter, a debounced remote
 * catalog search, supplier offers, price hints and expiry formatting into the invoice line editor.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using LandeVio.Application.Catalog;
using LandeVio.Application.Purchasing;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProductImagePickScope
    {
        /// <summary>
        /// Event handlers return void, so this is async void and any exception from the picker
        /// surfaces on the UI thread rather than to a caller.
        /// </summary>
        internal async void PickImage(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
            // In a desktop WinUI app the picker must be tied to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
            var file = await picker.PickSingleFileAsync();
            // A cancelled pick yields null, leaving the previously chosen image in place.
            if (file != null)
            {
                // The full path is kept for later use; the preview shows only the name, e.g. a
                // path ending in "\img\a.png" displays as "a.png".
                pickedImageSource = file.Path;
                imagePreview.Text = System.IO.Path.GetFileName(file.Path);
            }
        }
    }

    /// <summary>
    /// Carries one row so the predicates below can match products and catalog items by id; row must
    /// be assigned before either predicate runs.
    /// </summary>
    private sealed class SupplierItemRowScope
    {
        public SupplierItemRow row;

        internal bool IsRowProduct(Product x) => x.Id == row.Item.ProductId;

        internal bool IsRowItem(SupplierCatalogItem x) => x.Id == row.Item.Id;
    }

    /// <summary>
    /// Every predicate here compares against supplier.Id, so supplier must be set before the scope
    /// is used in a query.
    /// </summary>
    private sealed class SupplierCardScope
    {
        public Supplier supplier;
        public MainWindow owner;
        public ComboBox sortBox;
        public List<SupplierPayableRow> supplierPayableRows;
        public ListView payableList;

        internal bool IsSupplierInvoice(PurchaseInvoice x) => x.SupplierId == supplier.Id;

        internal bool IsSupplierPayable(SupplierPayable x) => x.SupplierId == supplier.Id;

        internal SupplierPayableRow ToPayableRow(SupplierPayable x) =>
            new SupplierPayableRow(x, supplier.Name, InvoiceNumber(x.PurchaseInvoiceId));

        internal bool IsActiveSupplierItem(SupplierCatalogItem x) => x.SupplierId == supplier.Id && x.IsActive;

        /// <summary>
        /// Example output: "05.03.2024 · 150.00 TJS · накладная 17 · без заметки" when the payment
        /// has no note; the date is converted to local time first.
        /// </summary>
        internal string FormatPayment(SupplierPayment payment) =>
            $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · накладная {InvoiceNumber(payment.PurchaseInvoiceId)} · {payment.Note ?? "без заметки"}";

        /// <summary>
        /// Index 1 sorts by remaining debt, index 2 by original amount, and any other index
        /// (including 0 and -1 for no selection) by creation time, all descending. Each branch
        /// builds a new list, so supplierPayableRows keeps its order.
        /// </summary>
        internal void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rows = sortBox.SelectedIndex switch
            {
                1 => supplierPayableRows.OrderByDescending(x => x.Payable.RemainingAmount.Amount).ToList(),
                2 => supplierPayableRows.OrderByDescending(x => x.Payable.OriginalAmount.Amount).ToList(),
                _ => supplierPayableRows.OrderByDescending(x => x.Payable.CreatedAtUtc).ToList(),
            };
            payableList.ItemsSource = rows;
            // Selecting the first row only when one exists avoids setting an index that is out of
            // range.
            if (rows.Count > 0)
                payableList.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to the first 8 hex digits of the id in "N" format when no loaded invoice
        /// matches, so a label is always produced.
        /// </summary>
        internal string InvoiceNumber(Guid invoiceId) =>
            owner.purchaseInvoices.FirstOrDefault(invoice => invoice.Id == invoiceId)?.Number
            ?? invoiceId.ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Fields are the return dialog's controls plus data it filters by; selectedLot is read only by
    /// IsSelectedLot.
    /// </summary>
    private sealed class SupplierReturnScope
    {
        public Supplier supplier;
        public HashSet<Guid> supplierProductIds;
        public MainWindow owner;
        public ListView lotList;
        public TextBox quantityBox;
        public TextBox creditAmountBox;
        public ComboBox payableBox;
        public List<SupplierPayableRow> payableRows;
        public TextBox dateBox;
        public TextBox reasonBox;
        public CheckBox reduceDebtBox;
        public TextBlock validationText;
        public SupplierReturnLotRow selectedLot;

        internal bool IsSupplierItem(SupplierCatalogItem x) => x.SupplierId == supplier.Id;

        internal bool IsSupplierInvoice(PurchaseInvoice x) => x.SupplierId == supplier.Id;

        /// <summary>
        /// A lot qualifies only with stock above zero and a product that this supplier's catalog
        /// items cover.
        /// </summary>
        internal bool IsReturnableLot(InventoryLot lot) =>
            lot.QuantityBase > 0m && supplierProductIds.Contains(lot.ProductId);

        internal SupplierReturnLotRow ToLotRow(InventoryLot lot) =>
            new SupplierReturnLotRow(lot, owner.products.FirstOrDefault(product => product.Id == lot.ProductId));

        internal bool IsOpenPayable(SupplierPayable x) =>
            x.SupplierId == supplier.Id && x.RemainingAmount.Amount > 0m;

        /// <summary>
        /// Uses the same invoice-number fallback as SupplierCardScope.InvoiceNumber: a matching
        /// invoice's number, else the first 8 hex digits of the id.
        /// </summary>
        internal SupplierPayableRow ToPayableRow(SupplierPayable x) =>
            new SupplierPayableRow(
                x,
                supplier.Name,
                owner.purchaseInvoices.FirstOrDefault(invoice => invoice.Id == x.PurchaseInvoiceId)?.Number
                ?? x.PurchaseInvoiceId.ToString("N").Substring(0, 8));

        /// <summary>
        /// Runs on both lot and quantity changes; with no lot, unparsable quantity or a quantity of
        /// zero or less it returns without touching the credit box, so any earlier suggestion
        /// stays.
        /// </summary>
        internal void UpdateCreditSuggestion()
        {
            if (lotList.SelectedItem is not SupplierReturnLotRow lotRow
                || !TryParseDecimalInput(quantityBox.Text, out var quantity)
                || quantity <= 0m)
            {
                return;
            }

            // decimal.Round defaults to banker's rounding: 3 × 12.345 = 37.035 becomes 37.04, the
            // even neighbour.
            var credit = decimal.Round(quantity * lotRow.Lot.UnitCost.Amount, 2);
            creditAmountBox.PlaceholderText = $"По закупочной цене: {credit:0.00} TJS";
            // The computed value fills the box only while it is blank or exactly "0", so an amount
            // the user typed is never overwritten; text such as "0.00" counts as typed.
            if (string.IsNullOrWhiteSpace(creditAmountBox.Text) || creditAmountBox.Text == "0")
                creditAmountBox.Text = credit.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal void LotList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCreditSuggestion();

        internal void QuantityBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateCreditSuggestion();

        /// <summary>
        /// The payable picker stays disabled when the supplier has no open payables, even with debt
        /// reduction checked.
        /// </summary>
        internal void ReduceDebtBox_Checked(object sender, RoutedEventArgs e)
        {
            payableBox.IsEnabled = payableRows.Count > 0;
            creditAmountBox.IsEnabled = true;
        }

        internal void ReduceDebtBox_Unchecked(object sender, RoutedEventArgs e)
        {
            payableBox.IsEnabled = false;
            creditAmountBox.IsEnabled = false;
        }

        /// <summary>
        /// All problems are gathered before reporting, so the user sees every error at once;
        /// setting args.Cancel keeps the dialog open. A valid form returns without changing
        /// validationText.
        /// </summary>
        internal void Dialog_PrimaryButtonClick(ContentDialog dialogSender, ContentDialogButtonClickEventArgs args)
        {
            var errors = new List<string>();
            if (lotList.SelectedItem is not SupplierReturnLotRow)
                errors.Add("выберите товар/партию");

            if (!TryParseDecimalInput(quantityBox.Text, out var quantity) || quantity <= 0m)
            {
                errors.Add("укажите количество больше 0");
            }
            else if (lotList.SelectedItem is SupplierReturnLotRow lotRow && quantity > lotRow.Lot.QuantityBase)
            {
                errors.Add($"на складе только {lotRow.Lot.QuantityBase:0.###}");
            }

            // Only the outcome of parsing matters here; the parsed date is discarded.
            if (!TryParseOperationDate(dateBox, out _, out var dateError))
                errors.Add(dateError);

            if (string.IsNullOrWhiteSpace(reasonBox.Text))
                errors.Add("укажите причину возврата");

            // Payable and credit amount are checked only when debt reduction is on; otherwise
            // their contents are ignored.
            if (reduceDebtBox.IsChecked.GetValueOrDefault())
            {
                if (payableBox.SelectedItem is not SupplierPayableRow)
                    errors.Add("выберите накладную для уменьшения долга");
                if (!TryParseDecimalInput(creditAmountBox.Text, out var creditAmount) || creditAmount <= 0m)
                    errors.Add("укажите сумму зачета больше 0");
            }

            if (errors.Count > 0)
            {
                validationText.Text = "Возврат не сохранен: " + string.Join("; ", errors) + ".";
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Requires selectedLot to be non-null; comparison is by lot id, not by row instance.
        /// </summary>
        internal bool IsSelectedLot(InventoryLot x) => x.Id == selectedLot.Lot.Id;
    }

    private sealed partial class PurchaseInvoiceScope
    {
        public ObservableCollection<CatalogSuggestionRow> catalogChoices;
        public TextBlock catalogHeader;
        public ListView catalogList;
        public DispatcherTimer catalogSearchTimer;
        /// <summary>
        /// Holds the text captured at the last user keystroke; the timer tick searches with this
        /// value, not the live box text.
        /// </summary>
        public string pendingCatalogQuery;
        public MainWindow owner;
        public AutoSuggestBox searchBox;
        public ObservableCollection<InvoiceProductChoice> productChoices;
        public ListView productList;
        public TextBox salePriceBox;
        public TextBox packageCountBox;
        public TextBox expiryBox;
        public TextBlock validationText;
        /// <summary>
        /// Reentrancy guard: true while ExpiryBox_TextChanged writes the box, so the TextChanged
        /// event that write raises is ignored.
        /// </summary>
        public bool formattingExpiryText;
        public ListView lineList;
        public ObservableCollection<InvoiceDraftLineRow> invoiceLines;
        public ObservableCollection<SupplierOfferChoice> offerChoices;
        public TextBox piecePriceHintBox;
        public ListView offerList;
        public TextBox purchasePriceBox;
        public ComboBox supplierBox;
        public string lastAutoPiecePriceText;
        public TextBox quantityBox;
        public ToggleButton longTermExpiryButton;
        public TextBox batchBox;
        public TextBlock totalText;

        /// <summary>
        /// Refreshes the local product list on every text change, whatever the reason; the remote
        /// catalog search is handled separately by SearchBox_CatalogTextChanged.
        /// </summary>
        internal void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => RefreshProductChoices();

        internal void ClearCatalogSuggestions()
        {
            catalogChoices.Clear();
            catalogHeader.Visibility = Visibility.Collapsed;
            catalogList.Visibility = Visibility.Collapsed;
        }

        internal async void CatalogSearchTimer_Tick(object sender, object e)
        {
            // Stopping first makes the timer fire once per burst of typing.
            catalogSearchTimer.Stop();
            var query = pendingCatalogQuery;
            // Queries shorter than 2 characters, blank ones, or any query while the sync client is
            // unauthenticated clear the suggestions instead of calling the server.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2 || !owner.syncClient.IsAuthenticated)
            {
                ClearCatalogSuggestions();
                return;
            }

            IReadOnlyList<CatalogSearchItemDto> items = await owner.syncClient.SearchCatalogAsync(query, CatalogPageSize, CancellationToken.None);
            // If the user typed more while the request was pending, these results are stale and
            // are dropped; the newer text has already restarted the timer.
            if (searchBox.Text != query)
                return;

            catalogChoices.Clear();
            foreach (var item in items)
                catalogChoices.Add(new CatalogSuggestionRow(item));

            var hasChoices = catalogChoices.Count > 0;
            catalogHeader.Visibility = hasChoices ? Visibility.Visible : Visibility.Collapsed;
            catalogList.Visibility = hasChoices ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only user typing starts a search, so programmatic assignments such as the one in
        /// CatalogList_SelectionChanged do not trigger a new lookup. Restarting the timer on each
        /// keystroke delays the search until typing pauses.
        /// </summary>
        internal void SearchBox_CatalogTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
                return;
            pendingCatalogQuery = searchBox.Text;
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        }

        /// <summary>
        /// Links a remote catalog entry to a local product by normalized name, creating the product
        /// when no local name matches.
        /// </summary>
        internal void CatalogList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (catalogList.SelectedItem is not CatalogSuggestionRow row)
                return;

            var item = row.Item;
            var normalized = CatalogNormalization.Normalize(item.Name);
            var product = owner.products.FirstOrDefault(p => CatalogNormalization.Normalize(p.NameRu) == normalized);
            if (product == null)
            {
                // A new product gets the unit "Штука", a price rounded to 2 places or zero when
                // the reference price is not positive, and an empty manufacturer when none is
                // given.
                product = owner.FindOrCreateProductFromSupplierItem(
                    item.Name,
                    null,
                    "Штука",
                    Money.Somoni(item.ReferencePrice > 0m ? decimal.Round(item.ReferencePrice, 2) : 0m),
                    item.Manufacturer ?? string.Empty);
            }

            searchBox.Text = item.Name;
            // Called explicitly so the filtered list contains the matched product before it is
            // selected below.
            RefreshProductChoices();
            var choice = productChoices.FirstOrDefault(c => c.Product.Id == product.Id);
            if (choice != null)
                productList.SelectedItem = choice;
            if (item.ReferencePrice > 0m)
                salePriceBox.Text = item.ReferencePrice.ToString("0.00", CultureInfo.InvariantCulture);
            if (item.PackSize > 1)
                packageCountBox.Text = item.PackSize.ToString(CultureInfo.InvariantCulture);
            // Clearing the selection lets the same suggestion be picked again; the resulting
            // SelectionChanged exits early because the selected item is null.
            catalogList.SelectedItem = null;
            ClearCatalogSuggestions();
        }

        internal void ProductList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateOffers();

        internal void OfferList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplySelectedOffer();

        internal void SalePriceBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePiecePriceHint();

        internal void PackageCountBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePiecePriceHint();

        internal void LongTermExpiryButton_Checked(object sender, RoutedEventArgs e)
        {
            expiryBox.IsEnabled = false;
            expiryBox.Text = string.Empty;
            expiryBox.PlaceholderText = "Срок не требуется";
            validationText.Visibility = Visibility.Collapsed;
        }

        internal void LongTermExpiryButton_Unchecked(object sender, RoutedEventArgs e)
        {
            expiryBox.IsEnabled = true;
            expiryBox.PlaceholderText = "31/12/2028";
        }

        /// <summary>
        /// Writes the reformatted text back and moves the caret to the end; the flag prevents the
        /// write from reformatting again.
        /// </summary>
        internal void ExpiryBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formattingExpiryText)
                return;
            var formatted = FormatExpiryDateInput(expiryBox.Text);
            if (formatted == expiryBox.Text)
                return;
            formattingExpiryText = true;
            expiryBox.Text = formatted;
            expiryBox.Select(expiryBox.Text.Length, 0);
            formattingExpiryText = false;
        }

        internal void AddLineButton_Click(object sender, RoutedEventArgs e) => AddLine();

        internal void RemoveLineButton_Click(object sender, RoutedEventArgs e)
        {
            if (lineList.SelectedItem is InvoiceDraftLineRow line)
            {
                invoiceLines.Remove(line);
                UpdateTotal();
            }
        }

        /// <summary>
        /// The dialog cannot close with an empty invoice; individual lines are validated when they
        /// are added.
        /// </summary>
        internal void Dialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (invoiceLines.Count == 0)
            {
                args.Cancel = true;
                owner.ShowAction("Добавьте хотя бы одну строку накладной.");
            }
        }

        /// <summary>
        /// Keeps the previously selected product when it survives the filter, else selects the
        /// first of at most 80 matches sorted by name; an empty result leaves no selection.
        /// </summary>
        internal void RefreshProductChoices()
        {
            var selectedId = (productList.SelectedItem as InvoiceProductChoice)?.Product.Id;
            productChoices.Clear();
            foreach (var product in owner.products.Where(MatchesProductFilter).OrderBy(p => p.NameRu).Take(80))
                productChoices.Add(new InvoiceProductChoice(product));
            if (productChoices.Count > 0)
                productList.SelectedItem = productChoices.FirstOrDefault(c => c.Product.Id == selectedId) ?? productChoices[0];
        }

        /// <summary>
        /// A blank filter matches every product; otherwise a match in any of name, SKU, barcode,
        /// manufacturer or category is enough.
        /// </summary>
        internal bool MatchesProductFilter(Product product)
        {
            var filter = searchBox.Text;
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            return new[] { product.NameRu, product.Sku, product.Barcode, product.Manufacturer, product.Category }
                .Any(value => SearchMatches(value, filter));
        }

        /// <summary>
        /// Offers are listed cheapest first, and catalog items whose supplier is not loaded are
        /// skipped.
        /// </summary>
        internal void UpdateOffers()
        {
            offerChoices.Clear();
            if (productList.SelectedItem is not InvoiceProductChoice choice)
            {
                packageCountBox.Text = string.Empty;
                piecePriceHintBox.Text = string.Empty;
                return;
            }

            foreach (var item in owner.supplierItems.Where(x => x.ProductId == choice.Product.Id).OrderBy(x => x.PurchasePrice.Amount))
            {
                var supplier = owner.suppliers.FirstOrDefault(s => s.Id == item.SupplierId);
                if (supplier != null)
                    offerChoices.Add(new SupplierOfferChoice(supplier, item));
            }

            salePriceBox.Text = PrimarySellPrice(choice.Product).ToString("0.00", CultureInfo.InvariantCulture);
            packageCountBox.Text = GetPackageSize(choice.Product)?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Selecting the first offer raises OfferList_SelectionChanged, which fills the
            // supplier and purchase price; with no offers the purchase price resets to "0".
            if (offerChoices.Count > 0)
                offerList.SelectedIndex = 0;
            else
                purchasePriceBox.Text = "0";
            UpdatePiecePriceHint();
        }

        /// <summary>
        /// A cleared offer selection leaves the supplier and price boxes as they were.
        /// </summary>
        internal void ApplySelectedOffer()
        {
            if (offerList.SelectedItem is SupplierOfferChoice offer)
            {
                supplierBox.SelectedItem = owner.suppliers.FirstOrDefault(x => x.Id == offer.Supplier.Id);
                purchasePriceBox.Text = offer.Item.PurchasePrice.Amount.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The package count must parse as a whole number above 1; otherwise the product's stored
        /// package size is used and written back to the box. Example: typing "2.5" for a product
        /// packed by 10 replaces the text with "10".
        /// </summary>
        internal void UpdatePiecePriceHint()
        {
            if (productList.SelectedItem is not InvoiceProductChoice choice
                || !TryParseDecimalInput(salePriceBox.Text, out var salePrice))
            {
                SetAutoPiecePrice(string.Empty);
                return;
            }

            var packageSize = GetPackageSize(choice.Product);
            if (!TryParseDecimalInput(packageCountBox.Text, out var packageCount)
                || packageCount <= 1m
                || packageCount != decimal.Truncate(packageCount))
            {
                if (!packageSize.HasValue)
                {
                    SetAutoPiecePrice(string.Empty);
                    piecePriceHintBox.PlaceholderText = "Введите кол-во внутри упаковки";
                    return;
                }
                packageCount = packageSize.Value;
                packageCountBox.Text = packageSize.Value.ToString(CultureInfo.InvariantCulture);
            }

            // Guards the int cast below, which would overflow for counts beyond int.MaxValue.
            if (packageCount > int.MaxValue)
            {
                SetAutoPiecePrice(string.Empty);
                piecePriceHintBox.PlaceholderText = "Слишком большое кол-во внутри";
                return;
            }

            // With 10 pieces the placeholder reads "Рекомендовано … TJS за 1 из 10"; an empty
            // suggestion asks the user to enter a piece price instead.
            var pieces = (int)packageCount;
            var piecePrice = InvoicePriceSuggestion.FormatPiecePrice(InvoicePriceSuggestion.SuggestPiecePrice(salePrice, pieces));
            piecePriceHintBox.PlaceholderText = string.IsNullOrWhiteSpace(piecePrice)
                ? "Укажите цену за штуку"
                : $"Рекомендовано {piecePrice} TJS за 1 из {pieces}";
            SetAutoPiecePrice(piecePrice);
        }
    }
}

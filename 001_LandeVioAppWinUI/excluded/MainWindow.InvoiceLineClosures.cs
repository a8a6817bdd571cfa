/*
 * Validates and adds invoice draft lines, and keeps a running invoice total. It also defines small
 * holder classes whose fields are filled in before their predicate or handler methods run. Those
 * methods compare products, suppliers and catalog items by Id, or react to events from the
 * supplier picker, supplier payment, product comparison and import review dialogs. AddInvoiceLine
 * reads the form controls, turns package quantities and prices into base units, appends an
 * InvoiceDraftLineRow and then calls UpdateTotal. The dialog state classes share their fields with
 * the event handlers, so those fields must be assigned before the handlers are attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Catalog;
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class hk
    {
        /// <summary>
        /// Overwrites the hint box only when it is empty or still shows the last value set here, so
        /// a price the user typed survives. For example, with the last automatic value "2.50" and
        /// the box showing "2.50", a new value "3.00" replaces it. If the user had typed "4", the
        /// box keeps "4", but "3.00" is still recorded as the last automatic text.
        /// </summary>
        internal void UpdateAutoPiecePrice(string value)
        {
            if (string.IsNullOrWhiteSpace(this.piecePriceHintBox.Text) || string.Equals(this.piecePriceHintBox.Text, this.lastAutoPiecePriceText, StringComparison.Ordinal))
            {
                this.piecePriceHintBox.Text = value;
            }

            this.lastAutoPiecePriceText = value;
        }

        /// <summary>
        /// Prefers a package count parsed from the Russian product name and falls back to the
        /// product's sellable units. Returns null when neither gives a whole count above 1.
        /// </summary>
        internal int? DetectPackageCount(global::LandeVio.Domain.Inventory.Product product)
        {
            ParsedProductNameParts parts = this.byg.inventoryImportService.ParseProductNameParts(product.NameRu);
            // A null PackageCount fails this pattern, as does 1, so only real multi-piece counts
            // are returned here.
            if (parts.PackageCount is > 1)
            {
                return parts.PackageCount;
            }

            // Only the largest sellable factor in the range (1, 10000] is kept. With no matching
            // unit, FirstOrDefault yields 0, which the check below turns into null.
            decimal? factor = product.Units
                .Where(unit => unit.IsSellable && unit.FactorToBase > 1m && unit.FactorToBase <= 10000m)
                .Select(unit => unit.FactorToBase)
                .OrderByDescending(value => value)
                .FirstOrDefault();
            // The largest factor must also be whole. With factors 6 and 12.5, 12.5 is picked and
            // rejected, so the result is null and 6 is not tried.
            return factor is > 1m && factor == decimal.Truncate(factor.Value)
                ? (int)factor.Value
                : null;
        }

        /// <summary>
        /// Gathers every validation problem before deciding, so the user sees all of them in one
        /// message, and adds nothing while any remain.
        /// </summary>
        internal void AddInvoiceLine()
        {
            // The earlier error text is cleared first, so a successful add leaves no stale message
            // on screen.
            this.validationText.Visibility = Visibility.Collapsed;
            this.validationText.Text = string.Empty;
            List<string> issues = [];
            InvoiceProductChoice product = this.productList.SelectedItem as InvoiceProductChoice;
            if (product is null)
            {
                issues.Add("выберите товар из списка");
            }

            Supplier supplier = this.supplierBox.SelectedItem as Supplier;
            if (supplier is null)
            {
                issues.Add("выберите поставщика");
            }

            // Quantity and sale price must be above 0, while a purchase price of exactly 0 is
            // accepted.
            if (!MainWindow.TryParseDecimalInput(this.quantityBox.Text, out decimal incomingQuantity) || incomingQuantity <= 0m)
            {
                issues.Add("укажите количество больше 0");
            }

            if (!MainWindow.TryParseDecimalInput(this.purchasePriceBox.Text, out decimal incomingPrice) || incomingPrice < 0m)
            {
                issues.Add("укажите закупочную цену 0 или больше");
            }

            if (!MainWindow.TryParseDecimalInput(this.salePriceBox.Text, out decimal salePrice) || salePrice <= 0m)
            {
                issues.Add("укажите цену продажи в POS больше 0");
            }

            // When long-term expiry is checked, any text in the expiry box is ignored. An empty
            // box also leaves the expiration date null.
            bool longTermExpiry = this.longTermExpiryButton.IsChecked == true;
            DateOnly? expirationDate = null;
            if (!longTermExpiry && !string.IsNullOrWhiteSpace(this.expiryBox.Text))
            {
                if (!MainWindow.TryParseDisplayExpiryDate(this.expiryBox.Text, out DateOnly parsedExpiry))
                {
                    issues.Add("срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028");
                }
                else
                {
                    expirationDate = parsedExpiry;
                }
            }

            decimal? piecePrice = null;
            int? packageCount = null;
            // The package count is optional, but when given it must be a whole number above 1 that
            // fits in an int. "12" gives 12, while "1" or "2.5" adds an issue.
            if (!string.IsNullOrWhiteSpace(this.packageCountBox.Text))
            {
                if (!MainWindow.TryParseDecimalInput(this.packageCountBox.Text, out decimal parsedPackageCount) ||
                    parsedPackageCount <= 1m ||
                    parsedPackageCount != decimal.Truncate(parsedPackageCount) ||
                    parsedPackageCount > int.MaxValue)
                {
                    issues.Add("кол-во внутри упаковки должно быть целым числом больше 1");
                }
                else
                {
                    packageCount = (int)parsedPackageCount;
                }
            }

            // A piece price is accepted only together with a valid package count, and it is
            // rounded to 2 decimals.
            if (!string.IsNullOrWhiteSpace(this.piecePriceHintBox.Text))
            {
                if (!MainWindow.TryParseDecimalInput(this.piecePriceHintBox.Text, out decimal parsedPiecePrice) || parsedPiecePrice <= 0m)
                {
                    issues.Add("цена за 1 штуку внутри должна быть больше 0");
                }
                else if (!packageCount.HasValue)
                {
                    issues.Add("для цены за штуку сначала укажите кол-во внутри упаковки");
                }
                else
                {
                    piecePrice = decimal.Round(parsedPiecePrice, 2);
                }
            }

            // Shows the joined issues both inline and through the owner's ShowAction, then stops
            // without changing the line list.
            if (issues.Count > 0)
            {
                string message = $"Строка не добавлена: {string.Join("; ", issues)}.";
                this.validationText.Text = message;
                this.validationText.Visibility = Visibility.Visible;
                this.byg.ShowAction(message);
                return;
            }

            // Reached with a null product or supplier only if the issue list were empty, which the
            // checks above prevent.
            if (product is null || supplier is null)
            {
                return;
            }

            // The generated batch code combines the current month, day, hour and minute with the
            // number the new line will have.
            string batch = MainWindow.DefaultIfEmpty(this.batchBox.Text, $"INV-{DateTimeOffset.Now:MMddHHmm}-{this.invoiceLines.Count + 1}");
            // A line with no package count counts as one piece per package. For 3 packages of 12
            // at 60 each, this gives base quantity 36, package price 60 and base price 5.
            decimal packageQuantity = packageCount is > 1 ? packageCount.Value : 1m;
            decimal baseQuantity = decimal.Round(incomingQuantity * packageQuantity, 6);
            decimal packagePrice = decimal.Round(incomingPrice, 2);
            decimal basePrice = decimal.Round(incomingPrice / packageQuantity, 6);
            this.invoiceLines.Add(new InvoiceDraftLineRow(new InvoiceDraftLine(
                product.Product,
                supplier,
                incomingQuantity,
                baseQuantity,
                batch,
                expirationDate,
                Money.Somoni(packagePrice),
                Money.Somoni(basePrice),
                Money.Somoni(decimal.Round(salePrice, 2)),
                packageCount,
                piecePrice.HasValue ? Money.Somoni(piecePrice.Value) : null)));
            // Prepares the form for the next line: a fresh batch code, quantity 1 and a cleared
            // expiry. Product, supplier and prices stay as entered.
            this.batchBox.Text = $"INV-{DateTimeOffset.Now:MMddHHmm}-{this.invoiceLines.Count + 1}";
            this.quantityBox.Text = "1";
            this.expiryBox.Text = string.Empty;
            this.longTermExpiryButton.IsChecked = false;
            this.UpdateTotal();
            this.byg.ShowAction($"Добавлена строка накладной: {product.Product.NameRu} · {supplier.Name}.");
        }

        internal void UpdateTotal()
        {
            // The total multiplies each line's package quantity by its package purchase price, and
            // suppliers are counted once per distinct Id.
            decimal total = this.invoiceLines.Sum(x => x.Line.PackageQuantity * x.Line.PurchasePackagePrice.Amount);
            int suppliers = this.invoiceLines.Select(x => x.Line.Supplier.Id).Distinct().Count();
            this.totalText.Text = $"Итого: {total:0.00} TJS · строк {this.invoiceLines.Count} · поставщиков {suppliers}";
        }
    }

    /// <summary>
    /// Carries a precomputed normalized name and a product for use in lambda predicates. The
    /// normalized field must come from CatalogNormalization.Normalize, or equal names will not
    /// compare equal.
    /// </summary>
    private sealed class ProductNameMatchScope
    {
        public string normalized;
        public global::LandeVio.Domain.Inventory.Product product;
        public ProductNameMatchScope() { }
        internal bool MatchesNormalizedName(global::LandeVio.Domain.Inventory.Product p)
        {
            return CatalogNormalization.Normalize(p.NameRu) == this.normalized;
        }

        internal bool IsSameProduct(InvoiceProductChoice c)
        {
            // Products are matched by Id, not by reference, so a choice built from another copy of
            // the same product still matches.
            return c.Product.Id == this.product.Id;
        }
    }

    /// <summary>
    /// Shares one supplier between the predicates that need it, such as SupplierCatalogLineScope.
    /// </summary>
    private sealed class SupplierScope
    {
        public Supplier supplier;
        public SupplierScope() { }
    }

    private sealed class SupplierCatalogLineScope
    {
        public InvoiceDraftLine line;
        public MainWindow.SupplierScope supplierScope;

        public SupplierCatalogLineScope() { }

        /// <summary>
        /// Matches only on both supplier Id and product Id, so supplierScope and line must both be
        /// set before this is called.
        /// </summary>
        internal bool MatchesSupplierCatalogItem(SupplierCatalogItem x)
        {
            return x.SupplierId == this.supplierScope.supplier.Id && x.ProductId == this.line.Product.Id;
        }
    }

    private sealed class UpdatedProductScope
    {
        public Product updatedProduct;
        public UpdatedProductScope() { }
        /// <summary>
        /// Used as a mapping function that swaps in the updated product wherever the Id matches and
        /// passes every other product through unchanged.
        /// </summary>
        internal Product ReplaceUpdated(Product x)
        {
            return x.Id == this.updatedProduct.Id ? this.updatedProduct : x;
        }
    }

    private sealed class SelectedProductScope
    {
        public Guid? selectedId;
        public SelectedProductScope() { }
        /// <summary>
        /// With selectedId null, the comparison with a Guid is false, so no choice matches.
        /// </summary>
        internal bool IsSelected(InvoiceProductChoice x)
        {
            return x.Product.Id == this.selectedId;
        }
    }

    private sealed class ProductChoiceScope
    {
        public InvoiceProductChoice choice;

        public ProductChoiceScope() { }

        internal bool IsActiveItemForChoice(SupplierCatalogItem x)
        {
            // Inactive catalog items for the product are skipped.
            return x.ProductId == this.choice.Product.Id && x.IsActive;
        }
    }

    private sealed class SupplierCatalogItemScope
    {
        public SupplierCatalogItem item;
        public SupplierCatalogItemScope() { }
        internal bool IsItemSupplier(Supplier x)
        {
            return x.Id == this.item.SupplierId;
        }
    }

    /// <summary>
    /// Holds the supplier picker dialog's controls and an accepted flag. The flag is set either by
    /// the primary button or by pressing Enter in the list.
    /// </summary>
    private sealed class SupplierPickerDialogState
    {
        public MainWindow owner;
        public bool accepted;
        public ContentDialog dialog;
        public ListView list;
        public SupplierPickerDialogState() { }
        internal SupplierRow ToSupplierRow(Supplier x)
        {
            // The count beside each supplier is the number of its active catalog items in the
            // owner's supplierItems.
            return new(x, this.owner.supplierItems.Count(item => item.SupplierId == x.Id && item.IsActive));
        }

        internal void OnPrimaryButtonClick(ContentDialog a, ContentDialogButtonClickEventArgs b)
        {
            this.accepted = true;
        }

        internal void OnListKeyDown(object a, KeyRoutedEventArgs args)
        {
            // Enter is marked handled and the dialog is hidden here, because a key press in the
            // list does not fire the primary button event.
            if (args.Key == Windows.System.VirtualKey.Enter)
            {
                this.accepted = true;
                args.Handled = true;
                this.dialog.Hide();
            }
        }

        internal void FocusList()
        {
            this.list.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Holds the payment dialog's controls and the invoice total. The combo box indexes mean: 0
    /// nothing paid, 1 amount typed by the user, 2 fully paid.
    /// </summary>
    private sealed class SupplierPaymentDialogState
    {
        public Microsoft.UI.Xaml.Controls.TextBox paidBox;
        public Microsoft.UI.Xaml.Controls.ComboBox stateBox;
        public Money invoiceTotal;
        public Microsoft.UI.Xaml.Controls.TextBlock hint;
        public MainWindow owner;
        public Supplier supplier;
        public Microsoft.UI.Xaml.Controls.TextBox noteBox;
        public SupplierPaymentDialogState() { }
        internal void OnStateChanged(object a, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs b)
        {
            ((Control)this.paidBox).IsEnabled = this.stateBox.SelectedIndex == 1;
            // Only index 1 leaves the amount editable and keeps its text. Index 2 fills in the
            // total formatted with the invariant culture, so it parses back, and any other index
            // resets the amount to "0".
            paidBox.Text = this.stateBox.SelectedIndex switch { 1 => this.paidBox.Text, 2 => this.invoiceTotal.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), _ => "0" };
        }

        /// <summary>
        /// Parses the amount box in every state, so invalid text fails even when index 0 or 2 would
        /// ignore it. For a total of 100, a typed 40 gives remaining 60 and Partial, 100 gives
        /// Paid, and state 0 gives Unpaid. A total of 0 with no payment gives Paid, because
        /// remaining is not above 0.
        /// </summary>
        internal bool TryBuildPayable(out SupplierPayable payable, out string message)
        {
            payable = null;
            message = string.Empty;
            if (!MainWindow.TryParseDecimalInput(this.paidBox.Text, out decimal openingPayment) || openingPayment < 0m)
            {
                message = "Введите корректную сумму оплаты.";
                return false;
            }

            decimal payment = this.stateBox.SelectedIndex switch
            {
                0 => 0m,
                2 => this.invoiceTotal.Amount,
                _ => openingPayment
            };
            // Overpayment is checked before rounding, so 100.004 against a total of 100 is
            // rejected.
            if (payment > this.invoiceTotal.Amount)
            {
                message = "Оплата не может быть больше суммы накладной.";
                return false;
            }

            decimal remaining = decimal.Round(this.invoiceTotal.Amount - payment, 2);
            // Full status is decided by the rounded remainder, and Partial needs some payment
            // above 0.
            InvoicePaymentStatus status = remaining <= 0m
                ? InvoicePaymentStatus.Paid
                : payment > 0m ? InvoicePaymentStatus.Partial : InvoicePaymentStatus.Unpaid;
            payable = new SupplierPayable(
                Guid.NewGuid(),
                this.owner.storeId,
                this.supplier.Id,
                Guid.Empty,
                this.invoiceTotal,
                Money.Somoni(decimal.Round(payment, 2)),
                Money.Somoni(remaining),
                status,
                DateTimeOffset.UtcNow,
                MainWindow.NullIfWhiteSpace(this.noteBox.Text));
            return true;
        }

        /// <summary>
        /// Runs the same check on the primary button. A failure cancels closing and shows the
        /// message in red, while the payable built here is discarded.
        /// </summary>
        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (!this.TryBuildPayable(out _, out string message))
            {
                args.Cancel = true;
                this.hint.Text = message;
                this.hint.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73));
            }
        }
    }

    /// <summary>
    /// Drives two filtered product lists for comparison. The second list always leaves out the
    /// product currently selected in the first.
    /// </summary>
    private sealed class ProductCompareSelectorState
    {
        public ObservableCollection<Product> firstChoices;
        public Microsoft.UI.Xaml.Controls.ListView firstBox;
        public Microsoft.UI.Xaml.Controls.ListView secondBox;
        public MainWindow owner;
        public Microsoft.UI.Xaml.Controls.TextBox firstSearch;
        public ObservableCollection<Product> secondChoices;
        public Microsoft.UI.Xaml.Controls.TextBox secondSearch;
        public ProductCompareSelectorState() { }
        /// <summary>
        /// Remembers the selected product Id before Clear, since emptying the collection removes
        /// the ListView's selection. It then refills up to 80 products by NameRu that pass abq and
        /// differ from avoidId, and reselects the remembered product or else the first one. An
        /// empty result leaves nothing selected.
        /// </summary>
        internal void RefillChoices(ObservableCollection<Product> target, string filter, Guid? avoidId = default)
        {
            Product selected = (target == this.firstChoices ? this.firstBox : this.secondBox).SelectedItem as Product;
            Guid? selectedId = selected?.Id;
            target.Clear();
            foreach (Product product in this.owner.products.Where(product => product.Id != avoidId && MainWindow.abq(product, filter)).OrderBy(product => product.NameRu).Take(80))
            {
                target.Add(product);
            }

            ListView box = target == this.firstChoices ? this.firstBox : this.secondBox;
            if (target.Count > 0)
            {
                box.SelectedItem = target.FirstOrDefault(product => product.Id == selectedId) ?? target[0];
            }
        }

        internal void OnFirstSearchChanged(object a, TextChangedEventArgs b)
        {
            this.RefillChoices(this.firstChoices, this.firstSearch.Text);
        }

        internal void OnSecondSearchChanged(object a, TextChangedEventArgs b)
        {
            // Typing in the second search keeps the first list's selection excluded.
            this.RefillChoices(this.secondChoices, this.secondSearch.Text, (this.firstBox.SelectedItem as Product)?.Id);
        }

        internal void OnFirstSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            // Changing the first selection rebuilds the second list, so the same product cannot be
            // picked on both sides.
            this.RefillChoices(this.secondChoices, this.secondSearch.Text, (this.firstBox.SelectedItem as Product)?.Id);
        }
    }

    private sealed class ProductComparisonScope
    {
        public Product first;
        public Product second;
        public MainWindow owner;
        public ProductComparisonScope() { }
        internal bool IsFirstLot(InventoryLot x)
        {
            return x.ProductId == this.first.Id;
        }

        internal bool IsSecondLot(InventoryLot x)
        {
            return x.ProductId == this.second.Id;
        }

        /// <summary>
        /// Both bars are scaled against the larger absolute value of the two metrics. With 30 and
        /// -60, each is a percent of 60. When both are 0, both bars are 0 and Percent is not
        /// called.
        /// </summary>
        internal void AddMetricRow(string metric, string firstValue, string secondValue, decimal firstMetric, decimal secondMetric, string winner, string recommendation)
        {
            decimal maxMetric = Math.Max(Math.Abs(firstMetric), Math.Abs(secondMetric));
            this.owner.CompareMetricRows.Add(new ComparisonMetricRow(
                metric,
                MainWindow.ShortProductName(this.first.NameRu),
                MainWindow.ShortProductName(this.second.NameRu),
                firstValue,
                secondValue,
                $"Лучше: {winner}",
                maxMetric <= 0m ? 0 : MainWindow.Percent(Math.Abs(firstMetric), maxMetric),
                maxMetric <= 0m ? 0 : MainWindow.Percent(Math.Abs(secondMetric), maxMetric),
                recommendation));
        }
    }

    private sealed class DetectedColumnScope
    {
        public int? detectedColumn;
        public DetectedColumnScope() { }
        internal bool IsDetectedColumn(ImportColumnOption option)
        {
            return option.ColumnIndex == this.detectedColumn;
        }
    }

    private sealed partial class ii
    {
        public Microsoft.UI.Xaml.Controls.TextBlock summaryText;
        public ObservableCollection<ImportReviewRow> reviewRows;
        public IReadOnlyList<ImportWarning> warnings;
        /// <summary>
        /// These fields hold the import review dialog's list, rows, warnings and editor controls
        /// that the handlers below read and update.
        /// </summary>
        public Microsoft.UI.Xaml.Controls.ListView list;
        public bool requireIncomingSupply;
        public MainWindow cau;
        public Microsoft.UI.Xaml.Controls.TextBox nameBox;
        public Microsoft.UI.Xaml.Controls.TextBox salePriceBox;
        public Microsoft.UI.Xaml.Controls.TextBox purchasePriceBox;
        public Microsoft.UI.Xaml.Controls.TextBox amountBox;
        public Microsoft.UI.Xaml.Controls.TextBox expirationBox;
        public Microsoft.UI.Xaml.Controls.TextBox supplierBox;
        public Microsoft.UI.Xaml.Controls.TextBox measurementBox;
        public Microsoft.UI.Xaml.Controls.TextBox barcodeBox;
        public Microsoft.UI.Xaml.Controls.TextBox batchBox;
        public Microsoft.UI.Xaml.Controls.TextBox manufacturerBox;
        public Microsoft.UI.Xaml.Controls.ComboBox categoryBox;
        public Microsoft.UI.Xaml.Controls.TextBox characteristicsBox;
        public Microsoft.UI.Xaml.Controls.TextBox packageCountBox;
        public Supplier selectedSupplier;
        public Microsoft.UI.Xaml.Controls.CheckBox addToSupplierBox;
        public Microsoft.UI.Xaml.Controls.TextBlock supplierLinkText;
        public Microsoft.UI.Xaml.Controls.ComboBox matchBox;
        public List<ProductMatchChoice> matchChoices;

        internal void OnSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            this.cbc();
        }

        /// <summary>
        /// Runs cbd first, then rebuilds the summary from the current rows and warnings.
        /// </summary>
        internal void OnApplyClick(object a, RoutedEventArgs b)
        {
            this.cbd();
            summaryText.Text = MainWindow.BuildImportReviewSummary(reviewRows, this.warnings);
        }

        internal void OnRemoveClick(object a, RoutedEventArgs b)
        {
            if (this.list.SelectedItem is ImportReviewRow selected)
            {
                // Selects the row just above the removed one. Removing index 3 selects 2, and
                // removing index 0 keeps index 0, which is now the next row. The result is clamped
                // to the new last index.
                int index = Math.Max(0, this.list.SelectedIndex - 1);
                this.reviewRows.Remove(selected);
                if (this.reviewRows.Count > 0)
                {
                    ((Microsoft.UI.Xaml.Controls.Primitives.Selector)this.list).SelectedIndex = Math.Min(index, reviewRows.Count - 1);
                }

                summaryText.Text = MainWindow.BuildImportReviewSummary(reviewRows, this.warnings);
            }
        }

        internal void OnCheckClick(object a, RoutedEventArgs b)
        {
            // Moves the selection to the first row that is not ready, so the user lands on the
            // error, and gives a message that depends on whether an incoming supply is required.
            ImportReviewRow firstNotReady = reviewRows.FirstOrDefault(row => !row.IsReady);

            if (firstNotReady is not null)
            {
                this.list.SelectedItem = firstNotReady;
                this.summaryText.Text = "Выбрана строка с ошибкой. Исправьте ее или удалите.";
                return;
            }

            this.summaryText.Text = this.requireIncomingSupply
                ? "Ошибок нет. Можно импортировать приходную накладную."
                : "Ошибок нет. Можно добавлять товары в склад.";
        }

        /// <summary>
        /// Runs cbd before validating. Any row that is not ready cancels closing, selects the first
        /// such row and lists the reasons with the number of ready rows.
        /// </summary>
        internal void OnPrimaryButtonClick(ContentDialog a, ContentDialogButtonClickEventArgs args)
        {
            this.cbd();
            List<ImportReviewRow> notReady = reviewRows.Where(row => !row.IsReady).ToList();
            if (notReady.Count > 0)
            {
                args.Cancel = true;
                ((Microsoft.UI.Xaml.Controls.Primitives.Selector)this.list).SelectedItem = notReady[0];
                int readyCount = reviewRows.Count - notReady.Count;
                this.summaryText.Text = $"Не добавлено: исправьте или удалите {notReady.Count} строк(и) с ошибками. " +
                    $"Причины: {InventoryImportService.DescribeNotReadyRows(notReady)}. Готовых строк: {readyCount}.";
                return;
            }

            // When an incoming supply is required, at least one row must have a positive quantity,
            // or closing is cancelled.
            if (this.requireIncomingSupply && !reviewRows.Any(row => this.cau.inventoryImportService.HasPositiveQuantity(row)))
            {
                args.Cancel = true;
                this.summaryText.Text = "Для прихода на склад нужна хотя бы одна строка с количеством. Похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада.";
            }
        }

        internal bool HasPositiveQuantity(ImportReviewRow row)
        {
            // Delegates to the owner's import service so the dialog and the primary button use the
            // same quantity rule.
            return this.cau.inventoryImportService.HasPositiveQuantity(row);
        }
    }
}

using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Security.Authentication.Web;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using QRCoder;
using Microsoft.Win32;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class dd
    {
        public TextBox nameBox;

        public TextBlock errorText;

        public ComboBox typeCombo;

        public MainWindow bpj;

        public dd()
        {
        }

        internal async void bpk(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            sender.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                string name = (nameBox.Text ?? "").Trim();
                // With no type selected, the first sellable unit is used. If sellUnits is empty,
                // chosen stays null and the validation below stops the save.
                LandeVio.Domain.Inventory.ProductUnit chosen = (typeCombo.SelectedItem as LandeVio.Domain.Inventory.ProductUnit) ?? bpj.sellUnits.FirstOrDefault();
                if (name.Length == 0 || chosen == null)
                {
                    errorText.Text = "Заполните название и тип.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                else
                {
                    LandeVio.Domain.Inventory.Product product = await bpj.inventoryCatalogService.CreateProductAsync(name, chosen.Id);
                    // The full product list is reloaded so the filters and views include the new
                    // product with the values the repository stored.
                    bpj.products = (await bpj.productRepository.ListAsync()).ToList();
                    bpj.RebuildFilters();
                    bpj.cashierBoard.ClearSearch();
                    // During an open sale, the product is added to the cashier board. Otherwise
                    // the filters are reset, so the new product is not hidden by an old category
                    // or search.
                    if (bpj.cashierSaleId.HasValue)
                    {
                        bpj.cashierBoard.AddProduct(product);
                        bpj.cashierBoard.Load(bpj.products, bpj.cashFavorites, bpj.ItemQty);
                        bpj.cardsView.ItemsSource = bpj.cashierBoard.Cards;
                    }
                    else
                    {
                        bpj.activeProductCategory = "Все товары";
                        bpj.activeProductSearch = "";
                        bpj.searchBoxProducts.Text = "";
                        string productSearch2 = (bpj.productSearchBox.Text ?? "").Trim();
                        // Favourites are sorted first, because false sorts before true; then
                        // products are ordered by name. The filter uses the text of
                        // productSearchBox, not the search text that was just cleared.
                        bpj.productsView.ItemsSource = (from x in ((productSearch2.Length == 0) ? bpj.products : bpj.products.Where((LandeVio.Domain.Inventory.Product x) => SearchMatches(productSearch2, x.NameRu, x.Sku)))
                                                        orderby !x.IsFavorite, x.NameRu
                                                        select x).ToList();
                    }
                    bpj.Status("Добавлено новое успешно: " + name);
                }
            }
            catch (Exception exception2)
            {
                Exception exception = exception2;
                errorText.Text = exception.Message;
                errorText.Visibility = Visibility.Visible;
                // On any failure, the message is shown and the dialog stays open so the user can
                // correct the input and retry.
                args.Cancel = true;
            }
            finally
            {
                sender.IsPrimaryButtonEnabled = true;
            }
        }
    }

    private sealed class ct
    {
        public ObservableCollection<LandeVio.Application.Importing.ImportReviewRow> rows;

        public ListView list;

        public TextBox nameBox;

        public TextBox barcodeBox;

        public ComboBox categoryBox;

        public TextBox measurementBox;

        public TextBox amountBox;

        public TextBox expirationBox;

        public TextBox salePriceBox;

        public TextBox purchasePriceBox;

        public TextBox packageCountBox;

        public TextBlock photoLabel;

        public Dictionary<LandeVio.Application.Importing.ImportReviewRow, string> rowPhotos;

        public MainWindow bnz;

        public TextBlock summaryText;

        public ct()
        {
        }

        internal LandeVio.Application.Importing.ImportReviewRow boa()
        {
            // SourceRow is numbered from one, following the current row count, so with three rows
            // the new one gets 4. After deletions these numbers can repeat.
            return new LandeVio.Application.Importing.ImportReviewRow
            {
                SourceName = "Внести остатки",
                SourceRow = rows.Count + 1,
                SupplierName = "Внести остатки",
                Measurement = "Штука"
            };
        }

        internal void bob()
        {
            if (list.SelectedItem is LandeVio.Application.Importing.ImportReviewRow row)
            {
                nameBox.Text = row.Name;
                barcodeBox.Text = row.Barcode;
                categoryBox.Text = row.Category;
                measurementBox.Text = row.Measurement;
                amountBox.Text = row.AmountText;
                expirationBox.Text = row.ExpirationText;
                salePriceBox.Text = row.SalePriceText;
                purchasePriceBox.Text = row.PurchasePriceText;
                packageCountBox.Text = row.PackageCountText;
                if (rowPhotos.TryGetValue(row, out var photoPath))
                {
                    photoLabel.Text = Path.GetFileName(photoPath);
                }
                else
                {
                    photoLabel.Text = "Без фото";
                }
            }
        }

        internal void boc(LandeVio.Application.Importing.ImportReviewRow row)
        {
            row.Name = nameBox.Text.Trim();
            row.Barcode = barcodeBox.Text.Trim();
            row.Category = (categoryBox.Text ?? string.Empty).Trim();
            // An empty unit of measure falls back to "Штука", the same default that boa gives new
            // rows.
            row.Measurement = MainWindow.DefaultIfEmpty(measurementBox.Text, "Штука");
            row.AmountText = amountBox.Text.Trim();
            row.ExpirationText = expirationBox.Text.Trim();
            row.SalePriceText = salePriceBox.Text.Trim();
            row.PurchasePriceText = purchasePriceBox.Text.Trim();
            row.PackageCountText = packageCountBox.Text.Trim();
            row.SupplierName = "Внести остатки";
            // Any earlier product match is cleared because the row was edited by hand.
            // RefreshRowStatus then works out IsReady again from the new text against the current
            // product list.
            row.MatchedProductId = null;
            row.MatchKind = LandeVio.Application.Importing.ImportMatchKind.None;
            bnz.inventoryImportService.RefreshRowStatus(row, (System.Collections.Generic.IReadOnlyList<LandeVio.Domain.Inventory.Product>)bnz.products);
            summaryText.Text = $"Готовых строк: {rows.Count((LandeVio.Application.Importing.ImportReviewRow x) => x.IsReady)} из {rows.Count}.";
        }

        internal void bod()
        {
            if (list.SelectedItem is LandeVio.Application.Importing.ImportReviewRow row)
            {
                boc(row);
            }
        }

        internal void boe(object a, SelectionChangedEventArgs args)
        {
            // Edits from the boxes are written back to the row being left before the boxes reload
            // for the new selection. Without this, anything typed since the last save would be
            // dropped when the user switches rows.
            if (args.RemovedItems.Count > 0 && args.RemovedItems[0] is LandeVio.Application.Importing.ImportReviewRow row)
            {
                boc(row);
            }
            bob();
        }

        internal void bof(object a, RoutedEventArgs b)
        {
            // The current row is saved first, so its edits are kept before the new row takes the
            // selection.
            bod();
            LandeVio.Application.Importing.ImportReviewRow row2 = boa();
            rows.Add(row2);
            list.SelectedItem = row2;
        }

        internal void bog(object a, RoutedEventArgs b)
        {
            bod();
        }

        internal void boh(object a, RoutedEventArgs b)
        {
            if (list.SelectedItem is LandeVio.Application.Importing.ImportReviewRow selected)
            {
                // This remembers the position just above the removed row. After removal, the
                // selection is clamped to the last row, so deleting the first row selects the new
                // first row. If the list becomes empty, nothing is selected.
                int index = Math.Max(0, list.SelectedIndex - 1);
                // The photo entry is dropped together with the row. rowPhotos is keyed by the row
                // object, so a leftover entry would keep pointing at a removed row.
                rowPhotos.Remove(selected);
                rows.Remove(selected);
                if (rows.Count > 0)
                {
                    list.SelectedIndex = Math.Min(index, rows.Count - 1);
                }
            }
        }

        internal async void boi(object a, RoutedEventArgs b)
        {
            if (list.SelectedItem is not LandeVio.Application.Importing.ImportReviewRow selected)
            {
                return;
            }
            FileOpenPicker picker = new FileOpenPicker
            {
                FileTypeFilter = { ".png", ".jpg", ".jpeg" }
            };
            // A WinUI 3 desktop picker must be tied to the window handle before it is shown;
            // without this, PickSingleFileAsync fails.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(bnz));
            StorageFile file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled the picker, so any existing photo for the row
            // stays as it was.
            if (file != null)
            {
                rowPhotos[selected] = file.Path;
                photoLabel.Text = Path.GetFileName(file.Path);
            }
        }

        internal void boj(ContentDialog a, ContentDialogButtonClickEventArgs args)
        {
            // The selected row is saved first so its latest edits count in the readiness check. If
            // any rows are not ready, the dialog stays open and the first bad row is selected for
            // correction.
            bod();
            List<LandeVio.Application.Importing.ImportReviewRow> notReady = (from row in rows
                                                                               where !row.IsReady
                                                                               select row).ToList();
            if (notReady.Count > 0)
            {
                args.Cancel = true;
                list.SelectedItem = notReady[0];
                summaryText.Text = $"Исправьте или удалите {notReady.Count} строк(и) с ошибками. Причины: {LandeVio.Application.Importing.InventoryImportService.DescribeNotReadyRows(notReady)}. Готовых строк: {rows.Count - notReady.Count}.";
            }
        }
    }

    private sealed partial class ck
    {
        public static readonly ck amp = new ck();

        public ck()
        {
        }

        internal string bac(DiscoveredCamera f)
        {
            return f.Host + "  ·  " + f.Hint;
        }

        internal bool bad(MediaTrack x)
        {
            return x.TrackType == TrackType.Video;
        }

        internal Guid bae(LandeVio.Application.Chat.ChatThreadUnreadDto t)
        {
            return t.ThreadId;
        }

        internal int baf(LandeVio.Application.Chat.ChatThreadUnreadDto t)
        {
            return t.Unread;
        }

        internal int bag(LandeVio.Application.Chat.ChatThreadDto t)
        {
            return t.UnreadCount;
        }

        internal int bah(LandeVio.Application.Chat.ChatThreadDto t)
        {
            return t.UnreadCount;
        }

        internal bool bas(LandeVio.Application.Erp.ChainStoreSummaryDto s)
        {
            return IsWarehouse(s.Type);
        }

        internal bool bav((CheckBox Toggle, Guid ProductId, LandeVio.Application.Erp.ReplenishmentLineDto Line) x)
        {
            // A line is taken only when it is ticked and its suggested quantity is above zero.
            // Ticked lines with zero or negative quantity are skipped.
            return ((ToggleButton)x.Toggle).IsChecked.GetValueOrDefault() && x.Line.SuggestQtyBase > 0m;
        }

        internal LandeVio.Application.Erp.ApplyReplenishmentTransferLine baw((CheckBox Toggle, Guid ProductId, LandeVio.Application.Erp.ReplenishmentLineDto Line) x)
        {
            return new LandeVio.Application.Erp.ApplyReplenishmentTransferLine(x.ProductId, x.Line.ProductId, x.Line.SuggestQtyBase);
        }

        internal string bbe((Guid StoreId, string DisplayName) p)
        {
            return p.DisplayName;
        }

        internal Guid bbl(LandeVio.Domain.Security.UserAccount u)
        {
            return u.Id;
        }

        internal LandeVio.Domain.Security.UserAccount bbm(IGrouping<Guid, LandeVio.Domain.Security.UserAccount> g)
        {
            return g.First();
        }

        internal string bbn(LandeVio.Domain.Security.UserAccount u)
        {
            return u.DisplayName;
        }

        internal string bbo(LandeVio.Domain.Security.UserAccount u)
        {
            return u.DisplayName + " (" + RoleLabel(u.Role) + ")";
        }

        internal bool bbq(MarketplaceOfferEntry entry)
        {
            return entry.Quantity > 0m;
        }

        internal LandeVio.Application.Suppliers.MarketplaceOrderLineRequest bbr(MarketplaceOfferEntry entry)
        {
            return new LandeVio.Application.Suppliers.MarketplaceOrderLineRequest(entry.Offer.Id, entry.Quantity);
        }

        internal LandeVio.Application.Recommendations.ReorderSuggestion bee((CheckBox Select, LandeVio.Application.Recommendations.ReorderSuggestion Suggestion) x)
        {
            return x.Suggestion;
        }

        internal Guid bef(LandeVio.Application.Recommendations.ReorderSuggestion s)
        {
            // Value throws if SupplierId is null, so only suggestions that have a supplier may be
            // passed here.
            return s.SupplierId.Value;
        }

        internal LandeVio.Domain.Inventory.PurchaseInvoiceLine beg(LandeVio.Application.Recommendations.ReorderSuggestion s)
        {
            // The unit price is rounded to four decimals. The same Money value is used as both the
            // cost and the sale price, and the line has no batch, shown as "-", and a long-term
            // expiry date.
            LandeVio.Domain.Money cost = new LandeVio.Domain.Money(decimal.Round(s.UnitPrice, 4), "TJS");
            return new LandeVio.Domain.Inventory.PurchaseInvoiceLine(Guid.NewGuid(), s.ProductId, "-", LongTermExpirationDate, s.SuggestedQtyBase, cost, cost, null, null);
        }

        internal decimal beh(LandeVio.Domain.Inventory.PurchaseInvoiceLine l)
        {
            return l.QuantityBase * l.UnitCost.Amount;
        }

        internal IEnumerable<LandeVio.Domain.Inventory.InventoryMovement> bei(IReadOnlyList<LandeVio.Domain.Inventory.InventoryMovement> movements)
        {
            return movements;
        }

        internal Guid bek(LandeVio.Domain.Inventory.InventoryMovement movement)
        {
            // Value throws for a movement without a lot, so callers must filter out movements with
            // no LotId first.
            return movement.LotId.Value;
        }

        internal Guid bel(IGrouping<Guid, LandeVio.Domain.Inventory.InventoryMovement> group)
        {
            return group.Key;
        }

        internal decimal bem(IGrouping<Guid, LandeVio.Domain.Inventory.InventoryMovement> group)
        {
            return group.Sum((LandeVio.Domain.Inventory.InventoryMovement movement) => movement.QuantityBase);
        }

        internal LandeVio.Domain.Money ber(LandeVio.Domain.Money sum, LandeVio.Domain.Sales.SaleLine line)
        {
            return sum.Add(line.LineTotal);
        }

        internal DateOnly bfh(LandeVio.Domain.Inventory.InventoryLot lot)
        {
            DateOnly? expirationDate = lot.ExpirationDate;
            if (!expirationDate.HasValue)
            {
                // A lot with no expiry date sorts after every dated lot.
                return DateOnly.MaxValue;
            }
            return expirationDate.GetValueOrDefault();
        }

        internal bool bfi(ExpiryReminderRow? row)
        {
            return row != null;
        }

        internal ExpiryReminderRow? bfj(ExpiryReminderRow? row)
        {
            return row;
        }

        internal int bfk(ExpiryReminderRow row)
        {
            return row.DaysLeft;
        }

        internal string bfl(ExpiryReminderRow row)
        {
            return row.ProductName;
        }

        internal decimal bgu(LandeVio.Domain.Sales.SaleLine x)
        {
            return x.Quantity;
        }

        internal decimal bgv(LandeVio.Domain.Sales.SaleLine x)
        {
            return x.LineTotal.Amount;
        }

        internal decimal bhd(LandeVio.Domain.Sales.SaleTransaction x)
        {
            return x.Total.Amount;
        }

        internal LandeVio.Domain.Money bhp(LandeVio.Domain.Money sum, LandeVio.Domain.Sales.SaleLine line)
        {
            return sum.Add(line.LineTotal);
        }

        internal DateTimeOffset bhq(LandeVio.Domain.Sales.SaleTransaction sale)
        {
            return sale.CompletedAtUtc;
        }

        internal bool bhs(SaleHistoryRow row)
        {
            return row.RemainingQuantity > 0m;
        }

        internal LandeVio.Domain.Money bhx(LandeVio.Domain.Money sum, LandeVio.Domain.Sales.SaleLine line)
        {
            return sum.Add(line.LineTotal);
        }

        internal Guid bhz(LandeVio.Domain.Sales.SaleLine line)
        {
            // Value throws when SourceSaleLineId is null, so this applies only to lines that refer
            // to a source sale line.
            return line.SourceSaleLineId.Value;
        }

        internal IEnumerable<LandeVio.Domain.Sales.SaleLine> bia(LandeVio.Domain.Sales.SaleTransaction sale)
        {
            return sale.Lines;
        }

        internal decimal bib(LandeVio.Domain.Sales.SaleLine line)
        {
            return line.Quantity;
        }

        internal decimal bic(LandeVio.Domain.Sales.SaleLine line)
        {
            return line.Quantity;
        }

        internal LandeVio.Domain.Money big(LandeVio.Domain.Money sum, LandeVio.Domain.Sales.SaleLine line)
        {
            return sum.Add(line.LineTotal);
        }

        internal string bii(LandeVio.Domain.Customers.Customer x)
        {
            return x.Name;
        }

        internal CustomerPaymentChoice bij(LandeVio.Domain.Customers.Customer x)
        {
            return new CustomerPaymentChoice(x.Id, x.Name + " · " + (x.Phone ?? "без телефона"));
        }

        internal bool bio(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return x.IsSellable;
        }

        internal bool bip(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return !x.IsSellable;
        }

        internal LandeVio.Domain.UnitKind biq(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return x.Unit;
        }

        internal bool bir(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return !x.IsSellable;
        }

        internal bool biu(string c)
        {
            return c != "Все товары" && c != "Избранное";
        }

        internal string biw(LandeVio.Domain.Inventory.Product x)
        {
            return x.NameRu;
        }

        internal bool bix(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return x.IsSellable;
        }

        internal bool biy(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return x.IsSellable;
        }

        internal DateTimeOffset biz(LandeVio.Domain.Inventory.PurchaseInvoice x)
        {
            return x.CreatedAtUtc;
        }

        internal decimal bja(LandeVio.Domain.Inventory.PurchaseInvoice invoice)
        {
            return invoice.Lines.Sum((LandeVio.Domain.Inventory.PurchaseInvoiceLine line) => line.QuantityBase * line.UnitCost.Amount);
        }

        internal decimal bjc(LandeVio.Domain.Finance.SupplierPayable x)
        {
            return x.PaidAmount.Amount;
        }

        internal decimal bjd(LandeVio.Domain.Finance.SupplierPayable x)
        {
            return x.RemainingAmount.Amount;
        }

        internal bool bjh(SupplierPayableRow x)
        {
            return x.Payable.RemainingAmount.Amount > 0m;
        }

        internal Guid bjn(LandeVio.Domain.Inventory.SupplierCatalogItem x)
        {
            return x.ProductId;
        }

        internal bool bjo(SupplierReturnLotRow row)
        {
            return !((object)row.Product == null);
        }

        internal string bjp(SupplierReturnLotRow row)
        {
            return row.ProductName;
        }

        internal string bjq(SupplierReturnLotRow row)
        {
            return row.ExpiryText;
        }

        internal bool bjr(LandeVio.Application.Importing.ImportReviewRow row)
        {
            return !row.IsReady;
        }

        internal bool bjv(LandeVio.Domain.Inventory.ProductUnit x)
        {
            return x.IsSellable;
        }

        internal string bjx(LandeVio.Domain.Inventory.Supplier x)
        {
            return x.Name;
        }

        internal InvoiceDraftLine bjy(InvoiceDraftLineRow x)
        {
            return x.Line;
        }

        internal Guid bjz(InvoiceDraftLine x)
        {
            return x.Supplier.Id;
        }

        internal LandeVio.Domain.Inventory.PurchaseInvoiceLine bka(InvoiceDraftLine line)
        {
            return new LandeVio.Domain.Inventory.PurchaseInvoiceLine(Guid.NewGuid(), line.Product.Id, line.BatchNumber, line.ExpirationDate, line.QuantityBase, line.PurchaseUnitCost, line.SalePrice, null, null);
        }

        internal decimal bkb(LandeVio.Domain.Inventory.PurchaseInvoiceLine line)
        {
            return line.QuantityBase * line.UnitCost.Amount;
        }

        internal string bkc(LandeVio.Domain.Inventory.Product x)
        {
            return x.NameRu;
        }

        internal decimal bkd(LandeVio.Domain.Inventory.SupplierCatalogItem x)
        {
            return x.PurchasePrice.Amount;
        }

        internal string bkj(LandeVio.Domain.Inventory.Supplier x)
        {
            return x.Name;
        }

        internal ImportColumnOption bky(LandeVio.Application.Importing.ImportColumnChoice choice)
        {
            // Indexes are zero-based, but the label counts from one; index 0 is shown as "1.
            // Header — Preview".
            return new ImportColumnOption((int?)choice.Index, $"{choice.Index + 1}. {choice.Header} — {choice.Preview}");
        }

        internal bool bkz(LandeVio.Application.Importing.ImportColumnRole role)
        {
            return role != LandeVio.Application.Importing.ImportColumnRole.None;
        }

        internal LandeVio.Application.Importing.ImportColumnRole bla(LandeVio.Application.Importing.ImportColumnRole role)
        {
            return role;
        }

        internal int? blb(LandeVio.Application.Importing.ImportColumnRole role)
        {
            return null;
        }

        internal string blc(LandeVio.Domain.Inventory.Product x)
        {
            return x.NameRu;
        }

        internal ProductMatchChoice bld(LandeVio.Domain.Inventory.Product product)
        {
            return new ProductMatchChoice(product.Id, product.NameRu);
        }

        internal bool blf(LandeVio.Application.Importing.ImportReviewRow row)
        {
            return !row.IsReady;
        }

        internal Guid blg(LandeVio.Domain.Inventory.Product product)
        {
            return product.Id;
        }

        internal bool blh(LandeVio.Application.Importing.ImportReviewRow row)
        {
            return row.IsReady;
        }

        internal bool bli(LandeVio.Application.Importing.ImportReviewRow row)
        {
            return !row.IsReady;
        }

        internal bool blj(LandeVio.Application.Importing.ImportReviewRow row)
        {
            return !row.IsReady;
        }

        internal decimal blk(LandeVio.Domain.Inventory.PurchaseInvoiceLine line)
        {
            return line.QuantityBase * line.UnitCost.Amount;
        }

        internal DateOnly blz(LandeVio.Domain.Inventory.InventoryLot x)
        {
            DateOnly? expirationDate = x.ExpirationDate;
            if (!expirationDate.HasValue)
            {
                // A lot with no expiry date sorts after every dated lot.
                return DateOnly.MaxValue;
            }
            return expirationDate.GetValueOrDefault();
        }

        internal string bma(LandeVio.Domain.Security.UserAccount x)
        {
            return x.DisplayName;
        }

        internal string bmb(LandeVio.Domain.Security.UserAccount x)
        {
            return $"{x.DisplayName} · {x.UserName} · {RoleLabel(x.Role)} · {(x.IsActive ? "активен" : "выключен")}";
        }

        internal BackupChoice bmj(string path)
        {
            return new BackupChoice(path, BackupLabel(path));
        }

        internal string bmk(BackupChoice x)
        {
            return x.Label;
        }

        internal bool bmp(LandeVio.Domain.Sales.SaleLine l)
        {
            return l.Kind == LandeVio.Domain.SaleLineKind.Product;
        }

        internal IEnumerable<LandeVio.Domain.Sales.SaleLine> bmq(LandeVio.Domain.Sales.SaleTransaction sale)
        {
            return sale.Lines;
        }

        internal string bmx(LandeVio.Domain.Finance.CustomerDebtPayment payment)
        {
            return $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}";
        }

        internal bool bmy(CustomerDebtRow x)
        {
            return x.Debt.RemainingAmount.Amount > 0m;
        }

        internal string bna(LandeVio.Domain.Inventory.Product p)
        {
            return p.NameRu;
        }
    }
}

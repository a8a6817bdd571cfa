using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Timer = System.Threading.Timer;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ExportPdfReport_Click(object sender, RoutedEventArgs e)
    {
        // The PDF goes straight to the app's local folder with no picker. The empty quoted "" is
        // the window title for start, so the quoted path is taken as the file to open.
        var path = Path.Combine(ApplicationData.Current.LocalFolder.Path, $"LandeVio-отчет-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        WriteSimplePdfReport(path, BuildReportExportRows());
        PlaySuccessAnimation("PDF отчет готов");
        ShowAction($"PDF отчет сохранен: {path}");
        await LaunchProcessAsync("cmd.exe", $"/c start \"\" \"{path}\"");
    }

    private async void CreatePurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!CanMutateFromProductionScreen())
        {
            return;
        }

        if (ProductsGrid.ItemsSource is not IEnumerable<ProductCatalogRow> currentRows)
        {
            ShowAction("Нет открытого списка товаров для записи.");
            return;
        }

        // Checked rows win. The highlighted row is used only when nothing is checked.
        var selectedRows = currentRows.Where(x => x.IsSelected).ToArray();
        if (selectedRows.Length == 0 && ProductsGrid.SelectedItem is ProductCatalogRow currentRow)
        {
            selectedRows = [currentRow];
        }

        // Batch-tracked products are left out because their stock needs lot data this flow does
        // not collect.
        var buyableRows = selectedRows.Where(x => !x.BatchRequired).ToArray();
        if (buyableRows.Length == 0)
        {
            ShowAction("Выберите обычные товары для закупки. Партионные товары требуют отдельного учета партий.");
            return;
        }

        var supplier = await ShowSupplierPickerDialogAsync();
        if (supplier is null)
        {
            ShowAction("Закупка отменена: поставщик не выбран.");
            return;
        }

        var lines = new List<PurchaseInvoiceLine>();
        foreach (var row in buyableRows)
        {
            // Bad rows are skipped with a message while the remaining rows still go on the
            // invoice. Parsing uses the current culture.
            if (!decimal.TryParse(row.SelectionQuantity, out var quantity) || quantity <= 0)
            {
                ShowAction($"Пропущен товар \"{row.Name}\": укажите количество больше 0.");
                continue;
            }

            if (!decimal.TryParse(row.SelectionPurchasePrice, out var purchasePrice) || purchasePrice < 0)
            {
                ShowAction($"Пропущен товар \"{row.Name}\": проверьте цену закупки.");
                continue;
            }

            var product = products.FirstOrDefault(x => x.Id == row.ProductId);
            var matchingUnit = product?.Units.FirstOrDefault(x => string.Equals(x.DisplayNameRu, row.SelectionMeasurement, StringComparison.OrdinalIgnoreCase));
            var measurement = matchingUnit?.DisplayNameRu ?? row.SelectionMeasurement ?? UnitLabel(product?.BaseUnit ?? UnitKind.Tablet);
            // An unknown measurement counts as factor 1. Base quantity is quantity × factor, for
            // example 3 boxes of 10 gives 30.
            var factorToBase = matchingUnit?.FactorToBase ?? 1m;
            var baseQuantity = quantity * factorToBase;
            var saleFactorToBase = matchingUnit?.FactorToBase ?? 1m;
            // A sale price of 0 or less means "keep the current price". Fallback is the first
            // sellable unit, then BasePrice, then 0 TJS.
            var salePrice = row.SelectionSalePrice > 0
                ? new Money(row.SelectionSalePrice, "TJS")
                : product?.Units.FirstOrDefault(x => x.IsSellable)?.Price ?? product?.BasePrice ?? new Money(0m, "TJS");

            lines.Add(new PurchaseInvoiceLine(Guid.Empty, row.ProductId, quantity, new Money(purchasePrice, "TJS"), measurement, factorToBase, baseQuantity, saleFactorToBase, salePrice));
        }

        if (lines.Count == 0)
        {
            ShowAction("Накладная не создана: нет корректных строк закупки.");
            return;
        }

        var total = lines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        var paymentState = await ShowSupplierInvoicePaymentStateDialogAsync(supplier, total);
        if (paymentState is null)
        {
            ShowAction("Закупка отменена: не выбран способ оплаты поставщику.");
            return;
        }

        var invoice = new PurchaseInvoice(Guid.Empty, storeId, supplier.Id, NextDocumentNo("PUR", completedSales.Count, null, 1, null, "TJS"), DateOnly.FromDateTime(DateTime.Today), lines, currentUser.Id);
        // The invoice is stored before any product or lot changes. If the mutation save below
        // throws, the catch removes it again, so no invoice is left without its stock changes.
        await operationalStore.AddPurchaseInvoiceAsync(invoice, paymentState.Status == InvoicePaymentStatus.Paid);

        // Work on copies of the product map and lot list. The window's products and lots fields
        // are replaced only after the save succeeds, so a failed save leaves the in-memory catalog
        // untouched.
        var updatedProducts = products.ToDictionary(x => x.Id);
        var updatedLots = lots.Select(x => x).ToList();
        foreach (var line in lines)
        {
            var product = updatedProducts[line.ProductId];
            var matchingUnit = product.Units.FirstOrDefault(x => string.Equals(x.DisplayNameRu, line.Measurement, StringComparison.OrdinalIgnoreCase));
            var infraredVerification = PrepareInfraredRelabelIfNeeded(line.ProductId, Product.NormalizeBarcode(line.Barcode));
            if (infraredVerification is not null)
            {
                await SaveInfraredVerificationIfConfirmedAutomaticallyAsync(infraredVerification, $"Новая накладная {invoice.Number}");
            }

            var unitLabel = matchingUnit?.DisplayNameRu ?? line.Measurement;
            var unitBarcode = Product.NormalizeBarcode(line.Barcode)
                ?? matchingUnit?.Barcode
                ?? (line.FactorToBase == 1m ? product.Barcode : null);
            ProductUnit? priceUnit = null;
            // A measurement the product lacks becomes a new sellable unit. Any slot reassignment
            // made by ChooseMeasurementSlot is saved along with it.
            if (matchingUnit is null && !string.IsNullOrWhiteSpace(line.Measurement))
            {
                var units = product.Units.ToList();
                var unitType = ChooseMeasurementSlot(units, -1, line.Measurement, line.FactorToBase);
                var label = string.IsNullOrWhiteSpace(unitLabel) ? UnitLabel(unitType) : unitLabel;
                priceUnit = new ProductUnit(Guid.NewGuid(), product.Id, unitType, label, line.FactorToBase, true, line.SalePrice, unitBarcode);
                units.Add(priceUnit);
                updatedProducts[product.Id] = product with { Units = units };
            }
            else if (matchingUnit is not null)
            {
                priceUnit = matchingUnit with { Barcode = unitBarcode ?? matchingUnit.Barcode };
                var units = product.Units.Select(x => x.Id == matchingUnit.Id ? priceUnit : x).ToList();
                updatedProducts[product.Id] = product with { Units = units };
            }

            // The price is applied only when positive, so a blank sale price never wipes an
            // existing one.
            if (priceUnit is not null && line.SalePrice.Amount > 0m)
            {
                updatedProducts[product.Id] = updatedProducts[product.Id].WithUnitDataVersion(priceUnit with { Price = line.SalePrice, Barcode = unitBarcode ?? priceUnit.Barcode });
            }

            var changedProduct = updatedProducts[product.Id];
            if (changedProduct.Barcode is not null)
            {
                var primarySalePrice = changedProduct.Units.FirstOrDefault(x => x.IsSellable)?.Price ?? changedProduct.BasePrice;
                await operationalStore.ReleaseBarcodeFromOtherStockItemsAsync(changedProduct.Id, changedProduct.Barcode, primarySalePrice, CancellationToken.None);
            }

            // A factor-1 unit carrying its own barcode that is not the base unit is promoted to
            // base unit. The product takes over its barcode and price, with the primary sale price
            // as fallback when its price is 0.
            if (changedProduct.Barcode is not null && priceUnit?.Barcode is not null && priceUnit.FactorToBase == 1m && priceUnit.Unit != changedProduct.BaseUnit)
            {
                var primarySalePrice = changedProduct.Units.FirstOrDefault(x => x.IsSellable)?.Price ?? changedProduct.BasePrice;
                await operationalStore.ReleaseBarcodeFromOtherStockItemsAsync(changedProduct.Id, changedProduct.Barcode, primarySalePrice, CancellationToken.None);
                var promotedPrice = priceUnit.Price.Amount > 0m ? priceUnit.Price : primarySalePrice;
                changedProduct = changedProduct with
                {
                    Barcode = priceUnit.Barcode,
                    BaseUnit = priceUnit.Unit,
                    BasePrice = promotedPrice,
                    Units = changedProduct.Units.Select(x => x.Id == priceUnit.Id ? priceUnit : x).ToList()
                };
                updatedProducts[product.Id] = changedProduct;
            }

            // With a new sale price, look for another product already holding this barcode. Stock
            // and naming move to that owner.
            if (line.SalePrice.Amount > 0m)
            {
                var priceOwner = changedProduct.Barcode is not null
                    ? updatedProducts.Values.FirstOrDefault(x => x.Id != changedProduct.Id && string.Equals(x.Barcode, changedProduct.Barcode, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (priceOwner is not null)
                {
                    var ownerLots = updatedLots.Where(x => x.ProductId == priceOwner.Id).OrderByDescending(x => x.ReceivedAtUtc).ToList();
                    // Total is taken before the newest lot is reduced, and that pre-move figure is
                    // what the move receives.
                    var currentQuantity = ownerLots.Sum(x => x.QuantityBase);
                    var ownerLot = ownerLots.FirstOrDefault();
                    if (ownerLot is not null)
                    {
                        // Only the newest lot is reduced, clamped at 0. For example, a lot of 5
                        // with a line of 8 becomes 0, not −3.
                        updatedLots[updatedLots.FindIndex(x => x.Id == ownerLot.Id)] = ownerLot with { QuantityBase = Math.Max(0m, ownerLot.QuantityBase - line.BaseQuantity) };
                    }

                    await MoveInventoryByBarcodeOrDuplicateAsync(priceOwner, changedProduct.Barcode!, line.BaseQuantity, currentQuantity, CancellationToken.None);
                    var ownerSalePrice = priceOwner.Units.FirstOrDefault(x => x.IsSellable)?.Price ?? priceOwner.BasePrice;
                    if (ownerSalePrice.Amount > 0m)
                    {
                        var existingTarget = updatedProducts.Values
                            .FirstOrDefault(x => x.Id != priceOwner.Id && string.Equals(x.Barcode, changedProduct.Barcode, StringComparison.OrdinalIgnoreCase));
                        // The owner takes the barcode unless a third product already holds it.
                        // Empty descriptive fields are filled from the purchased product, and
                        // non-empty ones are kept.
                        updatedProducts[priceOwner.Id] = UpdatePrimarySellPrice(priceOwner with
                        {
                            Barcode = existingTarget is null
                                ? changedProduct.Barcode
                                : priceOwner.Barcode,
                            Name = string.IsNullOrWhiteSpace(priceOwner.Name) ? changedProduct.Name : priceOwner.Name,
                            NameRu = string.IsNullOrWhiteSpace(priceOwner.NameRu) ? changedProduct.NameRu : priceOwner.NameRu,
                            NameTg = string.IsNullOrWhiteSpace(priceOwner.NameTg) ? changedProduct.NameTg : priceOwner.NameTg,
                            Category = string.IsNullOrWhiteSpace(priceOwner.Category) ? changedProduct.Category : priceOwner.Category,
                            ExpectedMarginPercent = priceOwner.ExpectedMarginPercent ?? changedProduct.ExpectedMarginPercent,
                            ExpectedMarginMoney = priceOwner.ExpectedMarginMoney ?? changedProduct.ExpectedMarginMoney
                        }, ownerSalePrice).WithUnitDataVersion();
                        changedProduct = existingTarget ?? changedProduct;
                    }
                }

                updatedProducts[product.Id] = UpdatePrimarySellPrice(changedProduct, line.SalePrice)
                    .WithUnitDataVersion();
            }
        }

        // Distinct, so a product bought on several lines is saved once with its final state.
        var affectedProducts = lines.Select(x => x.ProductId).Distinct().Select(id => updatedProducts[id]).ToList();
        var affectedLots = updatedLots.Where(x => affectedProducts.Any(p => p.Id == x.ProductId)).ToList();
        try
        {
            // The supplier's payable balance always grows by the full invoice total. Money paid
            // now is recorded separately as a payment afterwards, not netted here.
            var affectedSupplier = supplier with { PayableBalance = supplier.PayableBalance.Add(total) };
            await operationalStore.SavePurchaseInvoiceMutationAsync(invoice, affectedProducts, affectedLots, affectedSupplier);
        }
        catch
        {
            // Undo the invoice added above, then rethrow so the caller still sees the failure.
            await operationalStore.RevertPurchaseInvoiceAsync(invoice.Id, CancellationToken.None);
            throw;
        }
        invoice = invoice with { SupplierId = supplier.Id, IsPaid = paymentState.Status == InvoicePaymentStatus.Paid };
        await PersistSupplierPayableWithInitialPaymentAsync(paymentState, supplier, $"Закупка {invoice.Number}");
        // Slots are normalised before the list replaces the in-memory catalog, then sorted by name
        // ignoring case.
        products = updatedProducts.Values.Select(NormalizeProductMeasurementSlots).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        lots = updatedLots;
        ResetCatalogFilterToAll();
        RefreshSupplierList();
        RefreshDashboardProductLists();
        await RefreshLocalDashboardDataAsync();
        var paymentLabel = paymentState.Status == InvoicePaymentStatus.Paid ? "оплачена" : "долг добавлен";
        ShowAction($"Накладная поставщику создана: {lines.Count} товаров, {total}, поставщик {supplier.Name}, {paymentLabel}.");
    }

    private async void CompareProducts_Click(object sender, RoutedEventArgs e)
    {
        if (allProducts.Count < 2)
        {
            ShowAction("Для сравнения нужны хотя бы два товара в базе.");
            return;
        }

        var selectedRows = ProductsGrid.ItemsSource is IEnumerable<ProductCatalogRow> currentRows
            ? currentRows.Where(x => x.IsSelected).ToArray()
            : [];
        // With two or more checked rows, the first two are compared. Otherwise the highlighted
        // row, or the first product, is the first item.
        var first = selectedRows.Length >= 2
            ? allProducts.FirstOrDefault(x => x.Id == selectedRows[0].ProductId)
            : ProductsGrid.SelectedItem is ProductCatalogRow { ProductId: var selectedId }
                ? allProducts.FirstOrDefault(x => x.Id == selectedId)
                : allProducts[0];

        // The default partner is the product whose sold quantity is closest to the first one's.
        var second = selectedRows.Length >= 2
            ? allProducts.FirstOrDefault(x => x.Id == selectedRows[1].ProductId)
            : allProducts.Where(x => x.Id != first?.Id).OrderBy(x => Math.Abs(ProductSoldQuantity(x.Id) - (first is null ? 0 : ProductSoldQuantity(first.Id)))).FirstOrDefault()
              ?? allProducts.FirstOrDefault(x => x.Id != first?.Id);

        if (first is null || second is null)
        {
            ShowAction("Выберите один товар в таблице, чтобы найти лучший аналог для сравнения.");
            return;
        }

        FillProductComparison(first, second);
        ShowView("compare");
        PlaySuccessAnimation("Быстрое сравнение готово");
        ShowAction($"Сравнение: {first.NameRu} и {second.NameRu}.");
    }

    /// <summary>
    /// Reopens the dialog after each validation message. Only Close (or Escape) returns null.
    /// </summary>
    private async Task<Supplier?> ShowSupplierPickerDialogAsync()
    {
        while (true)
        {
            var comboBox = new ComboBox
            {
                ItemsSource = suppliers,
                DisplayMemberPath = "Name",
                MinWidth = 360,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var newSupplierNameBox = new TextBox { PlaceholderText = "название нового поставщика или компании" };
            var newSupplierNotesBox = new TextBox { PlaceholderText = "телефон, условия поставки, комментарий" };
            var expander = new Expander
            {
                Header = "Добавить нового поставщика",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsExpanded = suppliers.Count == 0,
                Content = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = "Если компании нет в списке, заполните данные и нажмите “Создать”." , TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = "Название компании", FontSize = 12 },
                        newSupplierNameBox,
                        new TextBlock { Text = "Телефон / заметки", FontSize = 12 },
                        newSupplierNotesBox
                    }
                }
            };

            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "В какую компанию накладная?",
                PrimaryButtonText = "Выбрать",
                SecondaryButtonText = "Создать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = "Выберите существующего поставщика или сразу добавьте новый.", TextWrapping = TextWrapping.Wrap },
                        comboBox,
                        expander
                    }
                }
            };

            var dialogResult = await dialog.ShowAsync();

            if (dialogResult == ContentDialogResult.Primary)
            {
                if (comboBox.SelectedItem is not Supplier selected)
                {
                    ShowAction("Выберите компанию из списка или создайте нового поставщика.");
                    continue;
                }

                return selected;
            }

            if (dialogResult == ContentDialogResult.Secondary)
            {
                var name = newSupplierNameBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    ShowAction("Введите название новой компании.");
                    continue;
                }

                if (suppliers.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    ShowAction("Такая компания уже есть в списке поставщиков.");
                    continue;
                }

                var supplier = new Supplier(Guid.Empty, storeId, name) { Note = string.IsNullOrWhiteSpace(newSupplierNotesBox.Text) ? null : newSupplierNotesBox.Text.Trim() };
                await operationalStore.SaveSupplierAsync(supplier);
                // Reload and look the supplier up by name rather than returning the local
                // instance, which still carries Guid.Empty. This can be null if the reload lacks
                // it, and the caller treats null as cancelled.
                await LoadRuntimeProductionStateAsync();
                ResetCatalogFilterToAll();
                return suppliers.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }
    }

    private async Task<SupplierPayable?> ShowSupplierInvoicePaymentStateDialogAsync(Supplier supplier, Money invoiceTotal)
    {
        // Paid now is limited to 0 through the invoice total and defaults to full payment.
        var paidNowBox = new NumberBox
        {
            Header = "Сколько оплачено сейчас?",
            Value = (double)invoiceTotal.Amount,
            Minimum = 0,
            Maximum = (double)invoiceTotal.Amount,
            SmallChange = 1,
            LargeChange = 10,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            MinWidth = 220
        };
        var note = new TextBox { Header = "Комментарий или документ оплаты", PlaceholderText = "например: оплатил сегодня наличными / долг по накладной" };
        var status = new TextBlock { Foreground = new SolidColorBrush(Microsoft.UI.Colors.IndianRed), TextWrapping = TextWrapping.Wrap };

        void UpdateStatus() =>
            status.Text = paidNowBox.Value >= (double)invoiceTotal.Amount
                ? "Полная оплата сейчас: накладная пойдет в раздел «Оплачено»."
                : "Частичная/нулевая оплата: накладная сохранится как долг, остаток появится в долгах поставщика.";

        paidNowBox.ValueChanged += (_, _) => UpdateStatus();
        UpdateStatus();

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Оплата поставщику",
            PrimaryButtonText = "Сохранить оплату",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"Компания: {supplier.Name}. Сумма накладной: {invoiceTotal}", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "Укажите, оплачена ли накладная полностью сразу. Если нет, приложение добавит явный долг по накладной.", TextWrapping = TextWrapping.Wrap },
                    paidNowBox,
                    note,
                    status
                }
            }
        };

        // Paid only when paid now reaches the total. For example, total 500 and paid 200 gives
        // Unpaid with 300 owed. Cancel returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? new SupplierPayable(Guid.Empty, storeId, supplier.Id, Guid.Empty, "DEBT", invoiceTotal, new Money((decimal)paidNowBox.Value, invoiceTotal.Currency), DateTimeOffset.UtcNow, paidNowBox.Value >= (double)invoiceTotal.Amount ? InvoicePaymentStatus.Paid : InvoicePaymentStatus.Unpaid, string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim())
            : null;
    }
}

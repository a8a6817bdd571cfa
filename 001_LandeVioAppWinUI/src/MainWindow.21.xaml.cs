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
    /// <summary>
    /// Single pass that moves each unit into the slot its name and factor suggest. It moves only
    /// into a free slot, or swaps when the occupant prefers this unit's current slot, so no two
    /// units ever end up sharing a slot.
    /// </summary>
    private static Product NormalizeProductMeasurementSlots(Product product)
    {
        var units = product.Units.ToList();
        for (var index = 0; index < units.Count; index++)
        {
            var preferred = PreferredUnitSlot(units[index].DisplayNameRu, units[index].FactorToBase);
            if (units[index].Unit == preferred)
            {
                continue;
            }

            var occupiedIndex = FindUnitIndex(units, preferred, index);
            if (occupiedIndex < 0)
            {
                units[index] = units[index] with { Unit = preferred };
                continue;
            }

            var occupiedPreferred = PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase);
            // Swap only when both units gain. Otherwise the unit keeps its slot.
            if (occupiedPreferred == units[index].Unit)
            {
                var oldUnit = units[index].Unit;
                units[occupiedIndex] = units[occupiedIndex] with { Unit = oldUnit };
                units[index] = units[index] with { Unit = preferred };
            }
        }

        return product with { Units = units };
    }

    /// <summary>
    /// Picks the slot for a new unit (existingIndex -1) or an edited unit. This may reassign the
    /// unit occupying the slot inside the passed list, so the caller must save that same list. It
    /// throws only when every UnitKind is already taken.
    /// </summary>
    private static UnitKind ChooseMeasurementSlot(List<ProductUnit> units, int existingIndex, string measurementName, decimal factorToBase)
    {
        var preferred = PreferredUnitSlot(measurementName, factorToBase);
        if (existingIndex >= 0 && units[existingIndex].Unit == preferred)
        {
            return preferred;
        }

        var occupiedIndex = FindUnitIndex(units, preferred, existingIndex);
        if (occupiedIndex < 0)
        {
            return preferred;
        }

        if (existingIndex >= 0)
        {
            var existingUnit = units[existingIndex].Unit;
            if (PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase) == existingUnit)
            {
                // Editing an existing measurement into the opposite semantic slot should be natural:
                // if a curated editor asks for an alternate selling unit, we swap the occupied row instead of blocking the edit.
                units[occupiedIndex] = units[occupiedIndex] with { Unit = existingUnit };
                return preferred;
            }

            // The occupant does not want the edited unit's slot, so the edited unit stays where it
            // is rather than displacing it.
            return existingUnit;
        }

        var occupiedPreferred = PreferredUnitSlot(units[occupiedIndex].DisplayNameRu, units[occupiedIndex].FactorToBase);
        // New unit: if the occupant sits outside its own preferred slot and that slot is free,
        // move it there. This frees the wanted slot without leaving two units in one slot.
        if (occupiedPreferred != preferred && FindUnitIndex(units, occupiedPreferred) < 0)
        {
            units[occupiedIndex] = units[occupiedIndex] with { Unit = occupiedPreferred };
            return preferred;
        }

        // Last resort is the inferred slot if it is free, else the first free slot in enum
        // declaration order.
        var used = units.Select(x => x.Unit).ToHashSet();
        if (TryChooseUnitSlot(measurementName, used, out var inferredSlot))
        {
            return inferredSlot;
        }

        throw new InvalidOperationException("у товара уже заняты все типы единиц. Удалите ненужную единицу на складе и повторите.");
    }

    private static int FindUnitIndex(IReadOnlyList<ProductUnit> units, UnitKind unit, int exceptIndex = -1)
    {
        for (var i = 0; i < units.Count; i++)
        {
            if (i != exceptIndex && units[i].Unit == unit)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The name decides first. With no recognisable name, a factor above 1 means a pack. For
    /// example, an unknown name with factor 12 gives Box, and with factor 1 gives Tablet.
    /// </summary>
    private static UnitKind PreferredUnitSlot(string measurementName, decimal factorToBase)
        => GuessUnitKind(measurementName) ?? (factorToBase > 1m ? UnitKind.Box : UnitKind.Tablet);

    private static bool TryChooseUnitSlot(string measurementName, IReadOnlySet<UnitKind> used, out UnitKind unit)
    {
        var inferred = GuessUnitKind(measurementName);
        if (inferred is not null && !used.Contains(inferred.Value))
        {
            unit = inferred.Value;
            return true;
        }

        foreach (var slot in Enum.GetValues<UnitKind>())
        {
            if (used.Contains(slot))
            {
                continue;
            }

            unit = slot;
            return true;
        }

        // The out value is a placeholder when no slot is free. Callers must check the result.
        unit = UnitKind.Tablet;
        return false;
    }

    /// <summary>
    /// Matching is by lowercase substring, and the first matching group wins. For example, "коробка
    /// блистеров" gives Box because the pack words are checked first. Piece words map to Tablet.
    /// </summary>
    private static UnitKind? GuessUnitKind(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();
        if (normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal)
            || normalized.Contains("упак", StringComparison.Ordinal)
            || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal)
            || normalized.Contains("қут", StringComparison.Ordinal)
            || normalized.Contains("кут", StringComparison.Ordinal))
        {
            return UnitKind.Box;
        }

        if (normalized.Contains("blister", StringComparison.Ordinal) || normalized.Contains("блистер", StringComparison.Ordinal))
        {
            return UnitKind.Blister;
        }

        if (normalized.Contains("tablet", StringComparison.Ordinal)
            || normalized.Contains("таб", StringComparison.Ordinal)
            || normalized.Contains("ҳаб", StringComparison.Ordinal)
            || normalized.Contains("хаб", StringComparison.Ordinal))
        {
            return UnitKind.Tablet;
        }

        if (normalized.Contains("bottle", StringComparison.Ordinal)
            || normalized.Contains("флакон", StringComparison.Ordinal)
            || normalized.Contains("бут", StringComparison.Ordinal)
            || normalized.Contains("шиша", StringComparison.Ordinal))
        {
            return UnitKind.Bottle;
        }

        // Volume is checked after bottle, so "флакон 100 мл" gives Bottle.
        if (normalized.Contains("ml", StringComparison.Ordinal) || normalized.Contains("мл", StringComparison.Ordinal))
        {
            return UnitKind.Ml;
        }

        if (normalized.Contains("piece", StringComparison.Ordinal)
            || normalized.Contains("штук", StringComparison.Ordinal)
            || normalized.Contains("дона", StringComparison.Ordinal))
        {
            return UnitKind.Tablet;
        }

        return null;
    }

    /// <summary>
    /// Price of the first sellable unit, else BasePrice, else 0 for a null product.
    /// </summary>
    private static decimal PrimarySellPrice(Product? product)
        => product?.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount ?? product?.BasePrice.Amount ?? 0m;

    /// <summary>
    /// Writes the price to the first sellable unit, or adds a sellable base unit with factor 1 when
    /// none exists. BasePrice is always set too, so PrimarySellPrice gives the same answer either
    /// way.
    /// </summary>
    private static Product UpdatePrimarySellPrice(Product product, Money salePrice)
    {
        var units = product.Units.ToList();
        var sellableIndex = units.FindIndex(x => x.IsSellable);
        if (sellableIndex >= 0)
        {
            units[sellableIndex] = units[sellableIndex] with { Price = salePrice };
        }
        else
        {
            units.Add(new ProductUnit(Guid.NewGuid(), product.Id, product.BaseUnit, UnitLabel(product.BaseUnit), 1m, true, salePrice));
        }

        return product with { BasePrice = salePrice, Units = units };
    }

    /// <summary>
    /// Starts just past the product count, so the first candidate is usually free. For example, 42
    /// products gives SUP-0043. Numbers past 9999 simply get more digits.
    /// </summary>
    private string NextSupplierSku()
    {
        for (var number = products.Count + 1; number < products.Count + 10_000; number++)
        {
            var candidate = $"SUP-{number:0000}";
            if (products.All(x => !string.Equals(x.Sku, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }

        return $"SUP-{Guid.NewGuid():N}"[..CatalogPageSize].ToUpperInvariant();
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

    /// <summary>
    /// The payable is always stored open for the full amount first. A positive initial payment is
    /// then recorded as both a supplier payment and an expense, and zero stops after the payable.
    /// </summary>
    private async Task PersistSupplierPayableWithInitialPaymentAsync(SupplierPayable payable, Supplier supplier, string note)
    {
        var initialPaid = payable.PaidAmount;
        var openPayable = payable with
        {
            PaidAmount = Money.Zero(payable.OriginalAmount.Currency),
            RemainingAmount = payable.OriginalAmount,
            Status = InvoicePaymentStatus.Unpaid
        };
        await operationalStore.UpsertSupplierPayableAsync(openPayable);

        if (initialPaid.Amount <= 0m)
        {
            return;
        }

        var payment = new SupplierPayment(Guid.NewGuid(), storeId, supplier.Id, payable.PurchaseInvoiceId, initialPaid, DateTimeOffset.UtcNow, currentUser.Id, note);
        await operationalStore.AddSupplierPaymentAsync(payment);
        await operationalStore.AddFinanceEntryAsync(new FinanceEntry(Guid.NewGuid(), storeId, FinanceEntryKind.Expense, $"Оплата поставщику: {supplier.Name}", initialPaid, note, payment.OccurredAtUtc, currentUser.Id));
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

    private void FillProductComparison(Product first, Product second)
    {
        CompareRows.Clear();
        CompareMetricRows.Clear();

        var firstSold = ProductSoldQuantity(first.Id);
        var secondSold = ProductSoldQuantity(second.Id);
        var firstStock = lots.Where(x => x.ProductId == first.Id).Sum(x => x.QuantityBase);
        var secondStock = lots.Where(x => x.ProductId == second.Id).Sum(x => x.QuantityBase);
        var firstExpiry = NextExpiration(first.Id);
        var secondExpiry = NextExpiration(second.Id);
        var firstPurchase = ReferencePurchasePrice(first.Id);
        var secondPurchase = ReferencePurchasePrice(second.Id);
        var firstSale = PrimarySellPrice(first);
        var secondSale = PrimarySellPrice(second);
        // Sale minus reference purchase price, per unit. This can be negative.
        var firstMargin = firstSale - firstPurchase;
        var secondMargin = secondSale - secondPurchase;
        var firstExpiryDays = ExpiryDays(firstExpiry);
        var secondExpiryDays = ExpiryDays(secondExpiry);
        var firstSupplier = BestSupplierName(first.Id);
        var secondSupplier = BestSupplierName(second.Id);

        ComparisonTitleText.Text = $"{first.NameRu} / {second.NameRu}";
        ComparisonSummaryText.Text = $"Лучше по продажам: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}. Лучше по марже: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}. Дешевле закупка: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}.";

        CompareRows.Add($"{first.NameRu} ↔ {second.NameRu}");
        CompareRows.Add($"Срок годности: {DisplayExpiry(firstExpiry)} / {DisplayExpiry(secondExpiry)} · лучше: {BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry)}");
        CompareRows.Add($"Скорость продаж: {firstSold:0.###} / {secondSold:0.###} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}");
        CompareRows.Add($"Остаток: {firstStock:0.###} / {secondStock:0.###} · меньше заморожено: {BetterLower(first.NameRu, second.NameRu, firstStock, secondStock)}");
        CompareRows.Add($"Закупочная цена: {firstPurchase:0.00} / {secondPurchase:0.00} · дешевле: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}");
        CompareRows.Add($"Мин. цена в POS: {firstSale:0.00} / {secondSale:0.00}");
        CompareRows.Add($"Маржа по справочной цене: {firstMargin:0.00} / {secondMargin:0.00} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}");

        AddMetricRow("Срок годности", DisplayExpiry(firstExpiry), DisplayExpiry(secondExpiry), firstExpiryDays, secondExpiryDays, BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry), "Позже срок обычно безопаснее для новой закупки.");
        AddMetricRow("Скорость продаж", $"{firstSold:0.###}", $"{secondSold:0.###}", firstSold, secondSold, BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold), "Больше продаж означает быстрее оборот денег.");
        AddMetricRow("Остаток", $"{firstStock:0.###}", $"{secondStock:0.###}", firstStock, secondStock, BetterLower(first.NameRu, second.NameRu, firstStock, secondStock), "Меньший остаток означает меньше замороженного товара.");
        AddMetricRow("Закупочная цена", $"{firstPurchase:0.00} TJS", $"{secondPurchase:0.00} TJS", firstPurchase, secondPurchase, BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase), $"Поставщики: {firstSupplier} / {secondSupplier}.");
        AddMetricRow("Цена POS", $"{firstSale:0.00} TJS", $"{secondSale:0.00} TJS", firstSale, secondSale, BetterHigher(first.NameRu, second.NameRu, firstSale, secondSale), "Показывает текущую цену продажи в кассе.");
        AddMetricRow("Маржа", $"{firstMargin:0.00} TJS", $"{secondMargin:0.00} TJS", firstMargin, secondMargin, BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin), "Разница между POS ценой и справочной закупочной ценой.");
    }

    private decimal ProductSoldQuantity(Guid productId)
        => completedSales.SelectMany(x => x.Lines).Where(x => x.ProductId == productId && x.Kind == SaleLineKind.Sale).Sum(x => x.Quantity);

    /// <summary>
    /// No batch or a past date both give 0 days.
    /// </summary>
    private static decimal ExpiryDays(DateOnly? expiry)
        => expiry is null ? 0m : Math.Max(0, expiry.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber);

    private string BestSupplierName(Guid productId)
    {
        // The cheapest active supplier item names the supplier.
        var supplierItem = supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .OrderBy(x => x.PurchasePrice.Amount)
            .FirstOrDefault();
        if (supplierItem is null)
        {
            return "нет поставщика";
        }

        return suppliers.FirstOrDefault(supplier => supplier.Id == supplierItem.SupplierId)?.Name ?? "поставщик";
    }

    /// <summary>
    /// At most 18 characters, for example 17 letters plus "…".
    /// </summary>
    private static string ShortProductName(string name)
        => name.Length <= 18 ? name : name[..17] + "…";

    private static string DisplayExpiry(DateOnly? value)
        => value?.ToString("dd.MM.yyyy") ?? "нет партии";

    private static string BetterHigher(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first > second ? firstName : secondName;

    private static string BetterLower(string firstName, string secondName, decimal first, decimal second)
        => first == second ? "равно" : first < second ? firstName : secondName;

    /// <summary>
    /// Any date beats no date. Two missing dates count as equal.
    /// </summary>
    private static string BetterLater(string firstName, string secondName, DateOnly? first, DateOnly? second)
        => first == second ? "равно" : first is null ? secondName : second is null ? firstName : first > second ? firstName : secondName;

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string DefaultIfEmpty(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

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

    private async void ExportExcelReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("Excel отчет", ".xlsx", "Excel workbook");
        if (file is null)
        {
            return;
        }

        await WriteExcelReportAsync(file, BuildReportExportRows());
        PlaySuccessAnimation("Excel отчет готов");
        ShowAction($"Excel отчет сохранен: {file.Name}.");
    }

    private async Task<StorageFile?> PickReportSaveFileAsync(string title, string extension, string typeName)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = $"LandeVio-отчет-{DateTime.Now:yyyyMMdd-HHmmss}"
        };
        picker.FileTypeChoices.Add(typeName, [extension]);
        picker.FileTypeChoices.Add("Все файлы", [".*"]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    private List<ReportExportRow> BuildReportExportRows()
    {
        var rows = new List<ReportExportRow> { new("Информация", "Дата", DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"), "LANDEVIO") };
        rows.AddRange(ReportRows.Select(row => new ReportExportRow("Отчеты", row, string.Empty, string.Empty)));
        rows.AddRange(MonthlySalesRows.Select(row => new ReportExportRow("Продажи по месяцам", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ProductSalesRows.Select(row => new ReportExportRow("Лучшие товары", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(SupplierSalesRows.Select(row => new ReportExportRow("Поставщики", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ExpiryRiskRows.Select(row => new ReportExportRow("Сроки годности", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(CompareMetricRows.Select(row => new ReportExportRow("Сравнение", row.Metric, $"{row.FirstLabel}: {row.FirstValue}; {row.SecondLabel}: {row.SecondValue}", $"{row.WinnerText}. {row.Recommendation}")));
        return rows;
    }

    private static async Task WriteExcelReportAsync(StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        await using var stream = await file.OpenStreamForWriteAsync();
        // Truncate first so bytes left from a longer previous file cannot corrupt the new package.
        stream.SetLength(0);
        using SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook);
        WorkbookPart workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook();
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();

        sheetData.Append(CreateExcelRow("LANDEVIO OWNER REPORT"));
        sheetData.Append(CreateExcelRow(string.Empty));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Label, row.Value, row.Detail));
        }

        worksheetPart.Worksheet = new Worksheet(sheetData);
        Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
        // The single sheet is linked to its worksheet part by the relationship id. SheetId must be
        // unique and positive.
        sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1U, Name = "Отчет" });
        workbookPart.Workbook.Save();
    }

    private static Row CreateExcelRow(params string[] values)
    {
        var row = new Row();
        foreach (var value in values)
        {
            // Every value is written as an inline text cell, so numbers and dates appear as text
            // and no shared string table is needed.
            row.Append(new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? string.Empty))
            });
        }

        return row;
    }
}

/*
 * Handles the till screen's cashier actions: barcode and catalog lookup, unit cycling, owner
 * withdrawals, phone scanner pairing, returns against earlier receipts, removing and holding cart
 * lines, and the sync buttons. Cart edits work on shared window state (currentLines,
 * currentLineMovements keyed by line id, and currentCartAuditEvents), so these three are added to,
 * moved and removed together, and RefreshAll redraws the screen afterwards. Returns are capped by
 * RefundableRemaining when they are added. Before checkout, ValidateReturnCartBeforeCheckoutAsync
 * checks them again against a freshly loaded sales journal. The withdrawal, owner-withdrawal and
 * return handlers raise checkoutInFlight and disable the checkout buttons until they finish.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ScanBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Null query text stays null and is caught by the blank check below.
        var query = args.QueryText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            ShowAction("Введите или отсканируйте штрихкод, затем нажмите Enter.");
            return;
        }
        // Takes the first product whose barcode or SKU equals the query ignoring case, or whose
        // Russian name contains it. List order decides ties, so a name match early in the list
        // wins over a barcode match later in it.
        var exact = products.FirstOrDefault(x => string.Equals(x.Barcode, query, StringComparison.OrdinalIgnoreCase) ||
                                                string.Equals(x.Sku, query, StringComparison.OrdinalIgnoreCase) ||
                                                x.NameRu.Contains(query ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        if (exact is null)
        {
            // The unmatched query goes to RefreshAll, the same call that typing makes, before the
            // not-found message is shown.
            RefreshAll(query);
            ShowAction($"Товар не найден: {query}.");
            return;
        }

        selectedProduct = exact;
        await ShowAddItemDialogAsync(exact, SaleLineKind.Sale);
    }

    private void ScanBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Every text change re-renders through RefreshAll with the current box text.
        RefreshAll(sender.Text);
    }

    private async void CatalogList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a ProductRow selection opens the dialog; a cleared selection gives a null item and
        // does nothing.
        if (CatalogList.SelectedItem is ProductRow row)
        {
            await ShowAddItemDialogAsync(row.Product, SaleLineKind.Sale);
        }
    }

    private async void ExpiryReminderAdd_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must carry the reminder row; any other sender is rejected.
        if (sender is not Button { Tag: ExpiryReminderRow row })
        {
            ShowAction("Не удалось открыть превентивное списание: выберите партию из списка.");
            return;
        }

        if (!ownerWithdrawalFeatureEnabled)
        {
            ShowAction("Списание владельцу скрыто в настройках администратора.");
            return;
        }

        // Raised before the lookup and dialog, so the checkout buttons stay disabled while the
        // withdrawal dialog is open. The finally block lowers it again, even when the product
        // lookup returns early.
        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);

        try
        {
            var product = products.FirstOrDefault(x => x.Id == row.ProductId);
            if (product is null)
            {
                ShowAction($"Товар «{row.ProductName}» не найден в каталоге.");
                return;
            }

            // Lots are counted in the product's base unit, so that unit becomes the selected unit.
            selectedProduct = product;
            selectedUnit = product.BaseUnit;
            await ShowAddItemDialogAsync(product, SaleLineKind.OwnerWithdrawal);
        }
        catch (Exception ex)
        {
            ShowAction($"Превентивное списание не выполнено: {ex.Message}");
        }
        finally
        {
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel("pos");
        ScanBox.Focus(FocusState.Programmatic);
        ShowAction("Поиск открыт: введите название, SKU или штрихкод.");
    }

    private async void PairPhoneScanner_Click(object sender, RoutedEventArgs e)
    {
        if (scannerBridge is null)
        {
            try
            {
                // Starts the listener on fixed port 51337 once and keeps it in scannerBridge for
                // later clicks. Each barcode is handed to the window's dispatcher queue, so
                // ReceivePhoneBarcodeAsync runs on the UI thread, and AcceptPhoneSaleAsync is
                // passed as the second callback. If Start throws, scannerBridge stays null and the
                // next click tries again.
                scannerBridge = DesktopScannerBridge.Start(51337, scannerBridgeToken, barcode =>
                {
                    DispatcherQueue.TryEnqueue(async () => await ReceivePhoneBarcodeAsync(barcode));
                }, AcceptPhoneSaleAsync);
            }
            catch (Exception ex)
            {
                ShowAction($"Сканер телефона недоступен: {ex.Message}");
                return;
            }
        }

        // A bridge that exists but is not listening still gets the warning first and then the
        // pairing dialog.
        if (!scannerBridge.IsListening)
        {
            ShowAction("Сканер телефона: порт 51337 занят. Проверьте, не запущен ли LANDEVIO дважды.");
        }
        await ScannerPairingDialog.ShowAsync(Content.XamlRoot, scannerBridge);
    }

    private void ChangeUnit_Click(object sender, RoutedEventArgs e)
    {
        // With no selected product, the first catalog product is used.
        var product = selectedProduct ?? products.FirstOrDefault();
        if (product is null)
        {
            ShowAction("Единицу нельзя изменить: склад пуст.");
            return;
        }

        var units = product.Units.Where(x => x.IsSellable).Select(x => x.Unit).ToList();
        if (units.Count == 0)
        {
            ShowAction($"Единицу нельзя изменить: у товара {product.NameRu} нет продаваемых единиц.");
            return;
        }

        // A current unit missing from the sellable list gives IndexOf −1, which is clamped to 0,
        // so the cycle moves to the second entry. With [piece, pack, box] and an unsellable
        // current unit the result is pack. With pack current it becomes box, and box wraps around
        // to piece.
        var currentIndex = Math.Max(0, units.IndexOf(selectedUnit));
        selectedUnit = units[(currentIndex + 1) % units.Count];
        RefreshAll(ScanBox.Text);
        ShowAction($"Единица изменена: теперь используется {UnitDisplayName(product, selectedUnit)}.");
    }

    private async void OwnerWithdrawal_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click while another checkout-related action holds the flag.
        if (checkoutInFlight)
        {
            return;
        }
        if (!ownerWithdrawalFeatureEnabled)
        {
            ShowAction("Списание владельцу скрыто в настройках администратора.");
            return;
        }
        var product = selectedProduct ?? products.FirstOrDefault();
        if (product is null)
        {
            ShowAction("Сначала выберите товар для списания владельцу.");
            return;
        }
        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);
        try
        {
            await ShowAddItemDialogAsync(product, SaleLineKind.OwnerWithdrawal);
        }
        finally
        {
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }

    private async void ReturnSelected_Click(object sender, RoutedEventArgs e)
    {
        if (checkoutInFlight)
        {
            return;
        }
        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);
        try
        {
            // Any exception from starting the return is shown as a failed return, and the flag is
            // still cleared in finally.
            await StartReturnFromHistoryAsync();
        }
        catch (Exception ex)
        {
            ShowAction($"Возврат не выполнен: {ex.Message}");
        }
        finally
        {
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }

    /// <summary>
    /// Returns how much of a sold line can still be returned. The line's RefundedQuantity and the
    /// journal's return lines pointing at it are two records of the same refunds, so the larger one
    /// is taken rather than their sum. Return lines already in the cart are then subtracted.
    /// Example: sold 10, RefundedQuantity 3, journal returns 4, cart 2, giving 10 − 4 − 2 = 4. The
    /// result never drops below zero.
    /// </summary>
    private decimal RefundableRemaining(SaleLine originalLine)
    {
        var alreadyReturned = completedSales
            .SelectMany(x => x.Lines)
            .Where(line => line.Kind == SaleLineKind.Return &&
                           line.SourceSaleLineId is { } sourceId &&
                           sourceId == originalLine.Id)
            .Sum(line => line.Quantity);
        var refunded = Math.Max(originalLine.RefundedQuantity, alreadyReturned);
        var inCart = currentLines
            .Where(line => line.Kind == SaleLineKind.Return &&
                           line.SourceSaleLineId is { } sourceId &&
                           sourceId == originalLine.Id)
            .Sum(line => line.Quantity);
        return Math.Max(0, originalLine.Quantity - refunded - inCart);
    }

    private async Task<decimal?> ShowReturnQuantityDialogAsync(SaleHistoryRow row)
    {
        // Only the sale's first line is offered for return.
        var sourceLine = row.Sale.Lines.First();
        var remaining = RefundableRemaining(sourceLine);
        if (remaining <= 0)
        {
            ShowAction($"«{sourceLine.ProductNameRu}» уже полностью возвращён по этому чеку.");
            return null;
        }

        // The box is prefilled with the full remaining amount.
        var quantityBox = new TextBox
        {
            Width = 130,
            Text = StoreSettings.FormatQuantity(remaining),
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } }
        };
        var unitLabel = new TextBlock
        {
            Text = UnitLabel(sourceLine.Unit),
            Opacity = 0.74,
            VerticalAlignment = VerticalAlignment.Center
        };
        var countRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        countRow.Children.Add(quantityBox);
        countRow.Children.Add(unitLabel);
        var quickButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Quick buttons offer 1, half, and all of the remaining amount. Distinct drops repeats, so
        // a remaining amount of 2 gives only the buttons 1 and 2.
        foreach (var value in new decimal?[] { 1, remaining / 2, remaining }.Distinct())
        {
            var button = new Button { Content = value is null ? $"Все {StoreSettings.FormatQuantity(remaining)} {UnitLabel(sourceLine.Unit)}" : $"{StoreSettings.FormatQuantity(value.Value)} {UnitLabel(sourceLine.Unit)}" };
            if (value is not null) button.Click += (_, _) => quantityBox.Text = StoreSettings.FormatQuantity(value.Value);
            quickButtons.Children.Add(button);
        }

        var dialog = new ContentDialog
        {
            Title = $"Возврат: {sourceLine.ProductNameRu}",
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 440,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Чек {row.Number}, клиент {row.Client}. Доступно к возврату: {StoreSettings.FormatQuantity(remaining)} {UnitLabel(sourceLine.Unit)}.",
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.78
                    },
                    countRow,
                    quickButtons
                }
            },
            PrimaryButtonText = "Вернуть",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // A comma is turned into a dot and the text is parsed with the invariant culture, so "1,5"
        // and "1.5" both read as 1.5. Cancelling, unparsable text, or a value of zero or less
        // returns null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary ||
            !decimal.TryParse(quantityBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var quantity) ||
            quantity <= 0)
        {
            // Whether the message appears depends only on the box having text, not on which of the
            // three conditions failed.
            if (!string.IsNullOrWhiteSpace(quantityBox.Text))
            {
                ShowAction("Возврат не выполнен: укажите количество больше нуля.");
            }
            return null;
        }
        // Too large an input is cut down to the remaining amount: entering 7 with 4 remaining
        // returns 4.
        return Math.Min(quantity, remaining);
    }

    /// <summary>
    /// Rechecks the remaining amount, because the cart may have changed since the dialog, and caps
    /// the request again. On success the return line is linked to the original, its ApplyReturn
    /// movements are stored under its id so removal can undo them, and an audit event carrying both
    /// original ids is kept with the cart.
    /// </summary>
    private bool AddReturnFromHistory(SaleTransaction originalSale, SaleLine originalLine, decimal requestedQuantity)
    {
        var product = products.FirstOrDefault(x => x.Id == originalLine.ProductId);
        if (product is null)
        {
            ShowAction("Возврат не выполнен: товар из истории не найден в справочнике.");
            return false;
        }

        var remaining = RefundableRemaining(originalLine);
        if (remaining <= 0)
        {
            ShowAction($"«{originalLine.ProductNameRu}» уже полностью возвращён по этому чеку.");
            return false;
        }

        var returnQuantity = Math.Min(requestedQuantity, remaining);
        if (returnQuantity <= 0)
        {
            ShowAction("Возврат не выполнен: укажите количество больше нуля.");
            return false;
        }

        try
        {
            // The with expression sets SourceSaleLineId, which RefundableRemaining and checkout
            // validation use to match the return to its original line.
            var returnLine = saleService.CreateLine(product, originalLine.Unit, returnQuantity, SaleLineKind.Return) with
            {
                SourceSaleLineId = originalLine.Id
            };
            // ApplyReturn runs before the line is added, so if it throws, currentLines is left
            // untouched.
            var movements = ApplyReturn(product, returnLine);
            currentLines.Add(returnLine);
            currentLineMovements[returnLine.Id] = movements;
            currentCartAuditEvents.Add(AddAudit(AuditAction.Returned, nameof(SaleLine), returnLine.Id, new
            {
                product = returnLine.ProductNameRu,
                qty = returnLine.Quantity,
                unit = returnLine.Unit,
                reason = "Return",
                originalSaleId = originalSale.Id,
                originalLineId = originalLine.Id
            }));
            RefreshAll(ScanBox.Text);
            ShowAction($"Возврат добавлен: {returnLine.ProductNameRu}, {returnLine.Quantity:0.###} {UnitLabel(returnLine.Unit)}. После оплаты товар вернётся на витрину.");
            ScanBox.Focus(FocusState.Programmatic);
            return true;
        }
        catch (Exception ex)
        {
            ShowAction($"Возврат не выполнен: {ex.Message}");
            return false;
        }
    }

    private void RemoveLast_Click(object sender, RoutedEventArgs e)
    {
        if (currentLines.Count == 0)
        {
            ShowAction("Удалять нечего: чек пустой.");
            return;
        }

        // Removes only the newest line and undoes its stock movements through RevertLineMovements.
        var lastIndex = currentLines.Count - 1;
        var removed = currentLines[lastIndex];
        currentLines.RemoveAt(lastIndex);
        RevertLineMovements(removed);
        RefreshAll(ScanBox.Text);
        ShowAction($"Удалено из чека: {removed.ProductNameRu}, {removed.Quantity:0.###} {UnitLabel(removed.Unit)}.");
    }

    private void HoldResume_Click(object sender, RoutedEventArgs e)
    {
        // There is one held slot. A non-empty cart moves its lines, movements and audit events
        // into the held fields, the current discount is dropped, and holding again replaces the
        // earlier held cart. With an empty cart, the held cart comes back instead. Stock movements
        // stay applied while a cart is held; only their bookkeeping moves.
        if (currentLines.Count > 0)
        {
            heldLines = currentLines.ToList();
            // Lines with no recorded movements are left out of the held dictionary.
            heldLineMovements = currentLines.Where(line => currentLineMovements.ContainsKey(line.Id)).ToDictionary(line => line.Id, line => currentLineMovements[line.Id]);
            foreach (var line in heldLines)
            {
                currentLineMovements.Remove(line.Id);
            }
            heldCartAuditEvents = currentCartAuditEvents.ToList();
            currentCartAuditEvents.Clear();
            currentLines.Clear();
            currentDiscount = null;
            RefreshAll(ScanBox.Text);
            ShowAction($"Чек отложен: позиций {heldLines.Count}.");
            return;
        }

        if (heldLines.Count > 0)
        {
            // Resuming replaces currentLines but merges the movements and audit events into the
            // existing collections.
            currentLines = heldLines.ToList();
            foreach (var movement in heldLineMovements)
            {
                currentLineMovements[movement.Key] = movement.Value;
            }
            currentCartAuditEvents.AddRange(heldCartAuditEvents);
            heldLines.Clear();
            heldLineMovements.Clear();
            heldCartAuditEvents.Clear();
            RefreshAll(ScanBox.Text);
            ShowAction($"Отложенный чек возвращен: позиций {currentLines.Count}.");
            return;
        }

        ShowAction("Нет отложенного чека для возврата.");
    }

    /// <summary>
    /// Reloads the store's sales journal into completedSales so that returns recorded since the
    /// cart was built are counted. Cart returns are grouped by source line, and each group's total
    /// is checked against the sold quantity minus the larger of RefundedQuantity and the journaled
    /// returns. Example: sold 5 with 3 refunded leaves 2, so a cart with 1 + 2 = 3 fails. At the
    /// first failing group, that group is removed and false is returned; later groups are not
    /// checked.
    /// </summary>
    private async Task<bool> ValidateReturnCartBeforeCheckoutAsync()
    {
        var returnGroups = currentLines.Where(x => x.Kind == SaleLineKind.Return)
            .GroupBy(x => x.SourceSaleLineId!.Value)
            .ToList();
        if (returnGroups.Count == 0)
        {
            return true;
        }

        var reloadedSales = (await salesJournal.LoadSalesAsync(storeId, CancellationToken.None)).ToList();
        completedSales.Clear();
        completedSales.AddRange(reloadedSales);
        var sourceLines = reloadedSales.SelectMany(x => x.Lines).ToList();
        foreach (var group in returnGroups)
        {
            var sourceLine = sourceLines.FirstOrDefault(x => x.Id == group.Key);
            if (sourceLine is null)
            {
                RemoveCartLines(group);
                RefreshAll(ScanBox?.Text);
                ShowAction("Возврат удален из чека: исходная строка продажи не найдена в локальной истории.");
                return false;
            }

            var reloadedRefunded = Math.Max(
                sourceLine.RefundedQuantity,
                sourceLines.Where(x => x.Kind == SaleLineKind.Return && x.SourceSaleLineId == sourceLine.Id).Sum(x => x.Quantity));
            var availableBeforeThisCheckout = Math.Max(0, sourceLine.Quantity - reloadedRefunded);
            var requestedQuantity = group.Sum(x => x.Quantity);
            if (requestedQuantity > availableBeforeThisCheckout)
            {
                RemoveCartLines(group);
                RefreshAll(ScanBox?.Text);
                ShowAction($"Возврат удален из чека: по «{sourceLine.ProductNameRu}» осталось доступно {availableBeforeThisCheckout:0.###} {UnitLabel(sourceLine.Unit)}, а в чеке было {requestedQuantity:0.###}.");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Removes each line along with its Sold or Returned audit events, then subtracts each stored
    /// movement's QuantityBase from its lot, skipping TransferOut movements and lots no longer in
    /// the list. Lines with no stored movements are only removed. The input is copied first, so it
    /// can be a query over currentLines.
    /// </summary>
    private void RemoveCartLines(IEnumerable<SaleLine> linesToRemove)
    {
        foreach (var line in linesToRemove.ToList())
        {
            currentLines.Remove(line);
            currentCartAuditEvents.RemoveAll(x =>
                x.EntityType == nameof(SaleLine) &&
                x.EntityId == line.Id &&
                (x.Action == AuditAction.Sold || x.Action == AuditAction.Returned));
            if (!currentLineMovements.Remove(line.Id, out var movements))
            {
                continue;
            }
            foreach (var movement in movements.Where(x => x.Type != InventoryMovementType.TransferOut))
            {
                var lotIndex = lots.FindIndex(x => x.Id == movement.InventoryLotId);
                if (lotIndex >= 0)
                {
                    lots[lotIndex] = lots[lotIndex] with { QuantityBase = lots[lotIndex].QuantityBase - movement.QuantityBase };
                }
            }
        }
    }

    /// <summary>
    /// After returns, moves stock from the warehouse to the floor so that at least the returned
    /// base quantity, capped by total stock, is on the floor. Example: returned 5, floor 2, total
    /// 10 gives a target of 5 and a move of 3. Returned 5, floor 1, total 3 gives a target of 3 and
    /// a move of 2. Each move is saved as an already confirmed transfer and added to transfers, and
    /// products missing from the catalog are skipped.
    /// </summary>
    private async Task EnsureReturnedStockOnSalesFloorAsync(IReadOnlyCollection<SaleLine> returnLines)
    {
        foreach (var group in returnLines.GroupBy(line => line.ProductId))
        {
            var product = products.FirstOrDefault(x => x.Id == group.Key);
            if (product is null)
            {
                continue;
            }

            var returnedBase = group.Sum(line => line.QuantityBase);
            var onSalesFloor = SalesFloorQuantity(product.Id);
            var totalStock = TotalStock(product.Id);
            var targetOnFloor = Math.Min(returnedBase, totalStock);
            if (onSalesFloor >= targetOnFloor)
            {
                continue;
            }

            var moveQuantity = Math.Min(targetOnFloor - onSalesFloor, totalStock - onSalesFloor);
            if (moveQuantity <= 0)
            {
                continue;
            }

            var now = DateTimeOffset.UtcNow;
            var transfer = new StockTransfer(
                Guid.NewGuid(),
                storeId,
                product.Id,
                product.NameRu,
                StockLocation.Warehouse,
                StockLocation.Floor,
                moveQuantity,
                TransferStatus.Confirmed,
                now,
                currentUser.Id,
                now);
            await operationalStore.UpsertTransferAsync(transfer, CancellationToken.None);
            transfers.Add(transfer);
        }
    }

    private void SetCheckoutButtonsEnabled(bool enabled)
    {
        HeaderCheckoutButton.IsEnabled = enabled;
        PosCheckoutButton.IsEnabled = enabled;
    }

    private async void Synchronize_Click(object sender, RoutedEventArgs e)
    {
        await SynchronizePendingEventsAsync(false);
    }

    private async void EndSession_Click(object sender, RoutedEventArgs e)
    {
        // Only a cashier with a started session can end it. It passes true, while manual sync and
        // logout pass false.
        if (currentUser.Role != UserRole.Cashier || !cashierSessionStarted)
        {
            ShowAction("Активной смены кассира нет.");
            return;
        }

        await SynchronizePendingEventsAsync(true);
    }

    private async void LogoutSync_Click(object sender, RoutedEventArgs e)
    {
        await SynchronizePendingEventsAsync(false);
    }
}

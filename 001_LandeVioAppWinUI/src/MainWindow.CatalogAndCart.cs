/*
 * Drives the main window's catalog, cart, customer, finance and transfer panels: it rebuilds the
 * bound row collections from in-memory lists, writes changes through operationalStore, and keeps
 * stock in step with the open receipt. The lists products, lots, currentLines,
 * currentLineMovements and completedSales are shared by these handlers. Each cart line's stock
 * movements are stored under its id, so a change undoes the old movements before new ones are
 * applied. Handlers that save to the store do so before they change the local list, and then
 * rebuild the affected rows.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Application.Customers;
using LandeVio.Application.Finance;
using LandeVio.Application.Sales;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using SystemFontFamily = global::Microsoft.UI.Xaml.Media.FontFamily;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the catalog rows. An empty or whitespace filter shows every product; otherwise a
    /// product is shown if the filter matches its name, SKU or barcode. Rows are ordered by NameRu.
    /// Stock is the sum of QuantityBase over all lots of the product, for example lots of 5 and 3
    /// give 8, and a product with no lots shows 0.
    /// </summary>
    private void RefreshProductCatalog()
    {
        ProductCatalogRows.Clear();
        foreach (var product in products
            .Where(p => string.IsNullOrWhiteSpace(productCatalogFilter)
                || SearchMatches(p.NameRu, productCatalogFilter)
                || SearchMatches(p.Sku, productCatalogFilter)
                || SearchMatches(p.Barcode, productCatalogFilter))
            .OrderBy(p => p.NameRu))
        {
            var stock = lots.Where(l => l.ProductId == product.Id).Sum(l => l.QuantityBase);
            ProductCatalogRows.Add(ProductRow.From(product, stock));
        }
    }

    /// <summary>
    /// Each text change stores the filter and rebuilds the whole catalog.
    /// </summary>
    private void ProductSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        productCatalogFilter = sender.Text;
        RefreshProductCatalog();
    }

    private async void PickProductImage_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the catalog row; any other sender exits without a message.
        if ((sender as Button)?.Tag is not ProductRow row) return;
        try
        {
            var file = await PickSingleFileAsync([".png", ".jpg", ".jpeg", ".webp"]);
            // A null file means the picker was cancelled.
            if (file is null) return;
            var storedPath = CopyProductImage(row.Product.Id, file.Path);
            if (storedPath is null) { ShowAction("Не удалось подготовить изображение товара."); return; }
            // The store is saved first, so a failed save leaves the in-memory list unchanged.
            var updated = row.Product with { ImagePath = storedPath };
            await operationalStore.SaveProductAsync(updated, CancellationToken.None);
            var index = products.FindIndex(p => p.Id == updated.Id);
            if (index >= 0) products[index] = updated;
            RefreshProductCatalog();
            // The sales lookup is rebuilt too, so the new image shows there as well as in the
            // catalog.
            RefreshSalesLookup();
            ShowAction("Картинка товара обновлена.");
        }
        catch (Exception ex) { ShowAction("Картинка не сохранена: " + ex.Message); }
    }

    /// <summary>
    /// Copies the picked image into an "images" folder next to the local database file. The file is
    /// named by the product id in "N" form (32 hex digits, no hyphens) plus the source extension,
    /// and overwrite is on, so picking again for the same product and extension replaces the file.
    /// Any exception yields null, which the caller reports as a failure.
    /// </summary>
    private string? CopyProductImage(Guid productId, string sourcePath)
    {
        try
        {
            var dir = Path.Combine(Path.GetDirectoryName(localDbPath)!, "images");
            Directory.CreateDirectory(dir);
            var ext = Path.GetExtension(sourcePath);
            var dest = Path.Combine(dir, $"{productId:N}{ext}");
            File.Copy(sourcePath, dest, overwrite: true);
            return dest;
        }
        catch { return null; }
    }

    /// <summary>
    /// Products are not created here; the handler only switches to the suppliers panel and explains
    /// the route.
    /// </summary>
    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel("suppliers");
        ShowAction("Товары добавляются через поставщика: выберите поставщика и нажмите «Новый товар».");
    }

    private void RefreshSalesHistory()
    {
        SalesHistoryRows.Clear();
        // Only the newest 200 sales are listed, newest first.
        foreach (var sale in completedSales.OrderByDescending(s => s.CompletedAtUtc).Take(200))
            SalesHistoryRows.Add(new SaleSummaryRow(sale));
    }

    /// <summary>
    /// Only sends a return request to the store for the chosen sale; stock and the sale record are
    /// not touched here. A sale already marked Returned is refused before any prompt.
    /// </summary>
    private async void ReturnFromHistory_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not SaleSummaryRow row)
        {
            ShowAction("Выберите продажу для возврата.");
            return;
        }
        if (row.Status == SaleStatus.Returned) { ShowAction("Возврат по этой продаже уже оформлен."); return; }
        ShowAction("Отправляем запрос на возврат администратору…");
        try
        {
            var reason = await PromptTextAsync("Запрос на возврат", "Причина возврата (необязательно):", "Клиент вернул товар");
            // Null means the prompt was cancelled; blank text is replaced by a default reason, and
            // other text is trimmed.
            if (reason is null) return;
            await operationalStore.CreateReturnRequestAsync(storeId, currentUser.Id, row.Sale.Id,
                string.IsNullOrWhiteSpace(reason) ? "Возврат по чеку от кассира" : reason.Trim(), CancellationToken.None);
            ShowAction("Запрос на возврат отправлен администратору. " + row.TotalText);
        }
        catch (Exception ex) { ShowAction("Запрос на возврат не отправлен: " + ex.Message); }
    }

    private void NewReceipt_Click(object sender, RoutedEventArgs e)
    {
        ClearCartCore("Новый чек открыт.");
    }

    private void ClearCart_Click(object sender, RoutedEventArgs e)
    {
        ClearCartCore("Чек очищен.");
    }

    private void ClearCartCore(string message)
    {
        // The lines are removed with their stock movements undone, as RemoveCartLines does; the
        // discount and audit events belong to the open receipt and are dropped with them.
        RemoveCartLines(currentLines);
        currentDiscount = null;
        currentCartAuditEvents.Clear();
        RefreshAll();
        ShowAction(message);
        // Focus goes back to the scan box so the next scan lands in it; ScanBox may be null.
        ScanBox?.Focus(FocusState.Programmatic);
    }

    private void CatalogPrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The page index never goes below zero; paging keeps the current scan text as the search.
        if (catalogPage > 0) { catalogPage--; RefreshAll(ScanBox?.Text); }
    }

    private void CatalogNextPage_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here.
        catalogPage++;
        RefreshAll(ScanBox?.Text);
    }

    private void CartQtyPlus_Click(object sender, RoutedEventArgs e)
    {
        AdjustCartLine(sender, 1);
    }

    private void CartQtyMinus_Click(object sender, RoutedEventArgs e)
    {
        AdjustCartLine(sender, -1);
    }

    /// <summary>
    /// Adds delta (+1 or −1 from the buttons) to the line's quantity and rebuilds its stock effect.
    /// The line is found in currentLines by Id.
    /// </summary>
    private void AdjustCartLine(object sender, decimal delta)
    {
        if ((sender as FrameworkElement)?.Tag is not SaleLine line) return;
        var lineIndex = currentLines.FindIndex(l => l.Id == line.Id);
        if (lineIndex < 0) return;

        var newQty = line.Quantity + delta;
        // A result of zero or less removes the line and undoes its movements, for example 1 − 1 =
        // 0 or 0.5 − 1 = −0.5.
        if (newQty <= 0)
        {
            currentLines.RemoveAt(lineIndex);
            RevertLineMovements(line);
            RefreshAll();
            return;
        }

        var product = products.FirstOrDefault(p => p.Id == line.ProductId);
        if (product is null) return;

        try
        {
            // A return line may not grow past what the source sale line still allows: its current
            // quantity plus RefundableRemaining of that line. For example, a return of 2 with 1
            // remaining gives a maximum of 3, so going from 3 to 4 is refused.
            if (line.Kind == SaleLineKind.Return)
            {
                if (line.SourceSaleLineId is null)
                {
                    ShowAction("Нельзя изменить возврат: строка не связана с исходным чеком. Удалите её и добавьте возврат заново.");
                    return;
                }
                var sourceSaleLine = completedSales.SelectMany(sale => sale.Lines).FirstOrDefault(x => x.Id == line.SourceSaleLineId && x.Kind == SaleLineKind.Sale);
                if (sourceSaleLine is null)
                {
                    ShowAction("Нельзя изменить возврат: исходная продажа не найдена в истории.");
                    return;
                }
                var maxRefundable = line.Quantity + RefundableRemaining(sourceSaleLine);
                if (newQty > maxRefundable)
                {
                    ShowAction($"Нельзя увеличить возврат: по этому чеку доступно максимум {maxRefundable:0.###} {SaleLineUnitDisplay(line)}.");
                    return;
                }
            }

            // Snapshots of lots and of this line's movements let a failed rebuild be rolled back.
            // RevertLineMovements replaces list elements rather than changing them, so copying the
            // list is enough.
            var oldLots = lots.ToList();
            var oldMovements = currentLineMovements.TryGetValue(line.Id, out var om) ? om : [];
            try
            {
                // The old movements are undone first, and then the line is rebuilt at the new
                // quantity. It keeps its Id and SourceSaleLineId so the movement map and the
                // return link stay valid.
                RevertLineMovements(line);
                var updatedLine = saleService.CreateLine(product, line.Unit, newQty, line.Kind) with { Id = line.Id, SourceSaleLineId = line.SourceSaleLineId };
                var movements = ApplyCartLineInventory(product, updatedLine);
                currentLines[lineIndex] = updatedLine;
                currentLineMovements[updatedLine.Id] = movements;
            }
            catch
            {
                lots = oldLots;
                // The old movements are put back under the line id only if there were any.
                if (oldMovements.Count > 0) currentLineMovements[line.Id] = oldMovements;
                // The rethrow reaches the outer catch, which shows the error and skips RefreshAll.
                throw;
            }
            RefreshAll();
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось изменить количество: " + ex.Message);
        }
    }

    /// <summary>
    /// Return lines go to ApplyReturn. Sales and write-offs are taken from lots by FIFO, with
    /// reason Damage for a write-off and Sale otherwise. The updated lots replace the list, and the
    /// movements are returned so the caller can store them for the line.
    /// </summary>
    private IReadOnlyList<InventoryMovement> ApplyCartLineInventory(Product product, SaleLine line)
    {
        if (line.Kind == SaleLineKind.Return)
        {
            return ApplyReturn(product, line);
        }

        var deduction = inventoryService.DeductFifo(product, lots, line.Unit, line.Quantity,
            line.Kind == SaleLineKind.WriteOff ? InventoryMovementReason.Damage : InventoryMovementReason.Sale,
            null, currentUser.Id, DateTimeOffset.UtcNow, true);
        lots = deduction.UpdatedLots.ToList();
        return deduction.Movements;
    }

    private void RevertLineMovements(SaleLine line)
    {
        // Removing the entry means a second call for the same line does nothing. Every movement but
        // TransferOut is taken back off its lot, as RemoveCartLines does (a sale's deduction is
        // put back, a return's addition taken away), and a lot that is no longer in the list is
        // skipped.
        if (!currentLineMovements.Remove(line.Id, out var movements)) return;
        foreach (var movement in movements.Where(m => m.Type != InventoryMovementType.TransferOut))
        {
            var lotIndex = lots.FindIndex(l => l.Id == movement.LotId);
            if (lotIndex >= 0)
            {
                // Subtracting the movement's quantity reverses it: a deduction recorded as −3 on a
                // lot of 7 brings the lot back to 10.
                lots[lotIndex] = lots[lotIndex] with { QuantityBase = lots[lotIndex].QuantityBase - movement.QuantityBase };
            }
        }
    }

    /// <summary>
    /// A line no longer in the receipt is ignored without a message.
    /// </summary>
    private void CartRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SaleLine line) return;
        var lineIndex = currentLines.FindIndex(l => l.Id == line.Id);
        if (lineIndex >= 0)
        {
            currentLines.RemoveAt(lineIndex);
            RevertLineMovements(line);
            RefreshAll();
            ShowAction("Позиция удалена из чека.");
        }
    }

    /// <summary>
    /// Customers are loaded before debts so debt rows can find debtor names. If the debt call
    /// fails, the customer list is already replaced but the rows are not rebuilt.
    /// </summary>
    private async Task LoadCustomersAsync()
    {
        try
        {
            var loaded = await operationalStore.ListCustomersAsync(storeId, CancellationToken.None);
            customers = loaded.ToList();
            var debts = await operationalStore.ListCustomerDebtsAsync(storeId, CancellationToken.None);
            customerDebts = debts.ToList();
            RefreshCustomerRows();
        }
        catch (Exception ex)
        {
            ShowAction("Клиенты недоступны: " + ex.Message);
        }
    }

    /// <summary>
    /// The debt rows are rebuilt with the customer rows, so a customer change also updates the
    /// debtor names shown.
    /// </summary>
    private void RefreshCustomerRows()
    {
        CustomerRows.Clear();
        foreach (var row in CustomerService.Search(customers, customerFilter).Select(c => new CustomerRow(c)))
            CustomerRows.Add(row);
        RefreshCustomerDebtRows();
    }

    private void RefreshCustomerDebtRows()
    {
        CustomerDebtRows.Clear();
        // Largest remaining debt comes first, and equal amounts are ordered newest first. The name
        // is null when the customer is not in the local list, for example after it was removed.
        foreach (var debt in customerDebts.OrderByDescending(x => x.RemainingAmount.Amount).ThenByDescending(x => x.CreatedAtUtc))
        {
            var name = customers.FirstOrDefault(x => x.Id == debt.CustomerId)?.Name;
            CustomerDebtRows.Add(new CustomerDebtRow(debt, name));
        }
    }

    private void CustomerSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        customerFilter = sender.Text;
        RefreshCustomerRows();
    }

    private async void DeleteCustomer_Click(object sender, RoutedEventArgs e)
    {
        // The customer comes from the button's Tag, or else from the selected list row.
        var customer = (sender as Button)?.Tag as Customer ?? (CustomerList.SelectedItem as CustomerRow)?.Customer;
        if (customer is null) { ShowAction("Выберите клиента."); return; }
        var confirmed = await ConfirmAsync("Удалить клиента?", "Профиль клиента исчезнет из новых продаж. История документов останется.");
        if (!confirmed) return;
        await operationalStore.DeactivateCustomerAsync(storeId, customer.Id, CancellationToken.None);
        // The customer is removed locally only after the store deactivates it; its debts stay in
        // customerDebts.
        customers.RemoveAll(x => x.Id == customer.Id);
        RefreshCustomerRows();
        ShowAction("Клиент удален.");
    }

    private async Task LoadFinanceAsync()
    {
        try
        {
            // The period is the current month in the local offset: from the 1st at 00:00 to one
            // tick before the 1st of the next month. It is converted to UTC for the store and the
            // summary.
            var now = DateTimeOffset.Now;
            var from = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
            var to = from.AddMonths(1).AddTicks(-1);
            var entries = await operationalStore.ListFinanceEntriesAsync(storeId, from.ToUniversalTime(), to.ToUniversalTime(), CancellationToken.None);
            financeEntries = entries.ToList();
            var payables = await operationalStore.ListSupplierPayablesAsync(storeId, CancellationToken.None);
            supplierPayables = payables.ToList();
            RefreshFinanceRows(from.ToUniversalTime(), to.ToUniversalTime());
        }
        catch (Exception ex)
        {
            ShowAction("Финансы недоступны: " + ex.Message);
        }
    }

    /// <summary>
    /// The displayed net is Revenue − Cogs + Income − Expense, for example 1000 − 600 + 50 − 200 =
    /// 250. Unit costs come from the current lots, and the currency is fixed to TJS.
    /// </summary>
    private void RefreshFinanceRows(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        FinanceEntryRows.Clear();
        foreach (var entry in financeEntries.OrderByDescending(x => x.OccurredAtUtc))
            FinanceEntryRows.Add(new FinanceRow(entry));
        RefreshSupplierPayableRows();

        var unitCosts = FinanceService.UnitCostByProduct(lots);
        var summary = FinanceService.Summarize(completedSales, financeEntries, unitCosts, fromUtc, toUtc, "TJS");
        FinanceRevenueText.Text = $"{summary.Revenue.Amount:0.00} TJS";
        FinanceCostText.Text = $"{summary.Cogs.Amount:0.00} TJS";
        FinanceExpenseText.Text = $"{summary.Expense.Amount:0.00} TJS";
        FinanceNetText.Text = $"{summary.Revenue.Amount - summary.Cogs.Amount + summary.Income.Amount - summary.Expense.Amount:0.00} TJS";
    }

    private void RefreshSupplierPayableRows()
    {
        SupplierPayableRows.Clear();
        // With no supplier selected every payable is listed; otherwise only that supplier's
        // payables are listed.
        var selectedSupplierId = (SupplierList?.SelectedItem as SupplierRow)?.Supplier.Id;
        foreach (var payable in supplierPayables
            .Where(x => selectedSupplierId is null || x.SupplierId == selectedSupplierId)
            .OrderByDescending(x => x.RemainingAmount.Amount)
            .ThenByDescending(x => x.CreatedAtUtc))
        {
            var supplier = suppliers.FirstOrDefault(x => x.Id == payable.SupplierId)?.Name ?? "Поставщик";
            // Without a known invoice, the first 8 hex characters of the invoice id are shown.
            var invoice = purchaseInvoices.FirstOrDefault(x => x.Id == payable.PurchaseInvoiceId)?.Number ?? payable.PurchaseInvoiceId.ToString("N")[..8];
            SupplierPayableRows.Add(new SupplierPayableRow(payable, supplier, invoice));
        }
    }

    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not FinanceRow row)
        {
            ShowAction("Выберите запись.");
            return;
        }
        var confirmed = await ConfirmAsync("Удалить запись?", row.Entry.Category);
        if (!confirmed) return;
        // The entry is removed locally after the store deletes it, and the rows and totals are
        // recomputed for the current month without reloading.
        await operationalStore.DeleteFinanceEntryAsync(storeId, row.Entry.Id, CancellationToken.None);
        financeEntries.RemoveAll(x => x.Id == row.Entry.Id);
        var now = DateTimeOffset.Now;
        var from = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
        RefreshFinanceRows(from, from.AddMonths(1).AddTicks(-1));
        ShowAction("Запись удалена.");
    }

    private async void AcceptCustomerDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        // The selected debt may be null when nothing is selected.
        var selectedDebt = (CustomerDebtList.SelectedItem as CustomerDebtRow)?.Debt;
        await PayCustomerDebtAsync(selectedDebt);
    }

    private async void OpenCustomerDebtPaymentFromPos_Click(object sender, RoutedEventArgs e)
    {
        // The point-of-sale entry always passes null, so no debt is preselected.
        await PayCustomerDebtAsync(null);
    }

    private async void PaySupplierDebt_Click(object sender, RoutedEventArgs e)
    {
        // A payment needs a selected payable with a positive remaining amount.
        if (SupplierPayableList.SelectedItem is not SupplierPayableRow selected)
        {
            ShowAction("Выберите долг поставщику.");
            return;
        }
        if (selected.Payable.RemainingAmount.Amount <= 0)
        {
            ShowAction("Эта накладная уже оплачена.");
            return;
        }
        await PaySupplierPayableAsync(selected.Payable, selected.SupplierText, selected.InvoiceText);
    }

    private async Task PaySupplierPayableAsync(SupplierPayable payable, string supplierText, string invoiceText)
    {
        try
        {
            // The prompt is prefilled with the invoice's remaining amount in invariant format, for
            // example "1250.00"; spaces are dropped and a comma is read as the decimal point.
            var amountText = await PromptTextAsync("Оплата поставщику", "Сумма оплаты TJS" + Environment.NewLine + supplierText + Environment.NewLine + invoiceText, payable.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture));
            if (amountText is null) return;
            // Unparseable, zero or negative amounts are rejected with a message through the catch.
            if (!TryParseDecimalInput(amountText.Trim().Replace(" ", ""), out var amount) || amount <= 0)
                throw new InvalidOperationException("Сумма оплаты должна быть больше нуля.");
            // The amount is limited by this invoice's remaining debt.
            var remainingAmount = payable.RemainingAmount.Amount;
            // For example, with 1250.00 remaining, 1300 is refused and 1250 pays the invoice in
            // full.
            if (amount > remainingAmount)
                throw new InvalidOperationException($"Сумма больше остатка долга: {remainingAmount:0.00} TJS.");
            // The payment is kept for the supplier card (the store brings the invoice's payable down
            // with it) and booked as an expense.
            var payment = new SupplierPayment(Guid.NewGuid(), storeId, payable.SupplierId, payable.PurchaseInvoiceId, Money.Somoni(amount), DateTimeOffset.UtcNow, currentUser.Id, $"Оплата поставщику по нак. {invoiceText}");
            // The payment is stored before the expense entry, so if the expense save fails the
            // payment is already recorded and only the error is shown.
            await operationalStore.AddSupplierPaymentAsync(payment);
            await operationalStore.AddFinanceEntryAsync(new FinanceEntry(Guid.NewGuid(), storeId, FinanceEntryKind.Expense, $"Оплата поставщику: {supplierText}", payment.Amount, payment.Note, payment.OccurredAtUtc, currentUser.Id));
            // A full reload picks up the reduced payable and the new expense.
            await LoadFinanceAsync();
            ShowAction($"Оплата поставщику принята: {amount:0.00} TJS. {supplierText}; {invoiceText}.");
        }
        catch (Exception ex)
        {
            ShowAction("Оплата поставщику не проведена: " + ex.Message);
        }
    }

    /// <summary>
    /// Only debts with a positive remainder are offered, in the same order as the debt rows. The
    /// prompt is prefilled with the top debt's title.
    /// </summary>
    private async Task<CustomerDebtAccount?> PickCustomerDebtAsync()
    {
        var openDebts = customerDebts.Where(x => x.RemainingAmount.Amount > 0).OrderByDescending(x => x.RemainingAmount.Amount).ThenByDescending(x => x.CreatedAtUtc).ToList();
        if (openDebts.Count == 0)
        {
            ShowAction("Нет открытых долгов для оплаты.");
            return null;
        }
        var selected = (await PromptTextAsync("Оплата долга", "Выберите долг", openDebts.First().Title))?.Trim();
        // The answer picks the first open debt whose Id in "D" form, title or debtor name (case
        // ignored) it matches; no answer or no match cancels.
        return openDebts.FirstOrDefault(x => x.Id.ToString("D") == selected || string.Equals(x.Title, selected, StringComparison.OrdinalIgnoreCase) || string.Equals(x.DebtorName, selected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces the transfer list from the store and rebuilds its rows; on failure the old list
    /// stays and a message is shown.
    /// </summary>
    private async Task LoadTransfersAsync()
    {
        try
        {
            var loaded = await operationalStore.ListTransfersAsync(storeId, CancellationToken.None);
            transfers = loaded.ToList();
            RefreshTransferRows();
        }
        catch (Exception ex)
        {
            ShowAction("Перемещения недоступны: " + ex.Message);
        }
    }
}

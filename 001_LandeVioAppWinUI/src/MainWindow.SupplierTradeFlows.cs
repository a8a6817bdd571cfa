/*
 * Lets the user send stock from one inventory lot back to a supplier and, if chosen, offset the
 * return against an unpaid supplier debt. The method collects the products tied to the supplier,
 * lists lots that still hold stock, and builds a dialog whose quantity is checked live; every
 * input is checked again when the primary button is pressed. After confirmation it takes a local
 * backup and lowers the lot's base quantity in the shared lots list. It may then record a supplier
 * payment as the credit, writes an audit entry, persists the change, reloads payables and finance
 * data, and refreshes the window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    private async Task ShowSupplierReturnLotsAsync(Supplier supplier)
    {
        // Nothing is built or shown when RequireDirectInventoryEdit returns false.
        if (!RequireDirectInventoryEdit()) return;
        // The product set starts from the supplier's item links, and the loop below adds every
        // product from its purchase invoice lines; the HashSet keeps each product once.
        var supplierProductIds = supplierItems.Where(x => x.SupplierId == supplier.Id).Select(x => x.ProductId).ToHashSet();
        foreach (var invoice in purchaseInvoices.Where(x => x.SupplierId == supplier.Id))
        {
            foreach (var line in invoice.Lines) supplierProductIds.Add(line.ProductId);
        }
        var returnableLots = lots
            // Only lots with stock on hand whose product this supplier sells or delivered can be
            // returned.
            .Where(x => x.QuantityBase > 0m && supplierProductIds.Contains(x.ProductId))
            .Select(x => new SupplierReturnLotRow(x, products.FirstOrDefault(p => p.Id == x.ProductId)))
            .Where(x => x.Product is not null)
            .OrderBy(x => x.ProductName)
            .ThenBy(x => x.ExpiryText)
            .ToList();
        // With no returnable lot the method only shows a message and returns.
        if (returnableLots.Count == 0) { ShowAction($"Возврат поставщику невозможен: по {supplier.Name} нет доступных остатков."); return; }
        // Only this supplier's payables that still have a positive remaining amount and are not
        // marked Paid are offered for the credit.
        var payableRows = supplierPayables.Where(x => x.SupplierId == supplier.Id && x.RemainingAmount.Amount > 0 && x.Status != InvoicePaymentStatus.Paid)
            .Select(ToSupplierPayableRow).ToList();
        var list = new ListView { Header = "Что вернуть поставщику", ItemsSource = returnableLots, DisplayMemberPath = nameof(SupplierReturnLotRow.DisplayText), SelectionMode = ListViewSelectionMode.Single, SelectedIndex = 0, Height = 180 };
        var quantity = new TextBox { Header = "Количество в базовых единицах", Text = "1" };
        var date = CreateSlashDateBox("Дата возврата");
        var reason = new TextBox { Header = "Причина", PlaceholderText = "Брак, пересорт, договоренность с поставщиком" };
        // The offset box starts checked, and the debt picker enabled, only when at least one open
        // payable exists.
        var reduce = new CheckBox { Content = "Уменьшить долг поставщика этим возвратом", IsChecked = payableRows.Count > 0 };
        var payable = new ComboBox { Header = "Накладная / долг для зачета", ItemsSource = payableRows, DisplayMemberPath = nameof(SupplierPayableRow.DisplayText), SelectedIndex = payableRows.Count > 0 ? 0 : -1, IsEnabled = payableRows.Count > 0 };
        // The credit defaults to 0, so with the offset checked the user must type a positive
        // amount before the dialog will close.
        var creditAmount = new TextBox { Header = "Сумма зачета TJS", Text = "0" };
        var validation = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 212, 73, 73)), Visibility = Visibility.Collapsed };
        // Gives live feedback on the quantity only: it hides the message first, then shows the
        // first failing rule; the credit fields are checked only on submit.
        void RefreshState()
        {
            var selected = list.SelectedItem as SupplierReturnLotRow;
            validation.Visibility = Visibility.Collapsed;
            if (selected is null) return;
            if (!TryParseDecimalInput(quantity.Text, out var q) || q <= 0) { validation.Text = "Введите положительное количество."; validation.Visibility = Visibility.Visible; return; }
            // For example, with 10 base units in the lot, typing 12 shows the limit formatted by
            // FormatStockBreakdown.
            if (q > selected.Lot.QuantityBase) { validation.Text = $"Нельзя вернуть больше {FormatStockBreakdown(selected.Product!, selected.Lot.QuantityBase)}."; validation.Visibility = Visibility.Visible; return; }
        }
        // The final call checks the default quantity "1" against the first lot, which is selected
        // on open.
        list.SelectionChanged += (_, _) => RefreshState(); quantity.TextChanged += (_, _) => RefreshState(); reduce.Checked += (_, _) => RefreshState(); reduce.Unchecked += (_, _) => RefreshState(); RefreshState();
        var panel = new StackPanel { Spacing = 10, Width = 620 };
        panel.Children.Add(list); panel.Children.Add(quantity); panel.Children.Add(date); panel.Children.Add(reason); panel.Children.Add(reduce); panel.Children.Add(payable); panel.Children.Add(creditAmount); panel.Children.Add(validation);
        var dialog = new ContentDialog
        {
            Title = $"Возврат поставщику: {supplier.Name}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 640 },
            PrimaryButtonText = "Оформить возврат",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Setting args.Cancel keeps the dialog open so the input can be corrected; the checks run
        // in order: lot, quantity, then the credit only when the offset is checked.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (list.SelectedItem is not SupplierReturnLotRow selected || selected.Lot.QuantityBase <= 0) { validation.Text = "Выберите доступную партию."; validation.Visibility = Visibility.Visible; args.Cancel = true; return; }
            // The quantity must satisfy 0 < q ≤ the lot's base quantity.
            if (!TryParseDecimalInput(quantity.Text, out var q) || q <= 0 || q > selected.Lot.QuantityBase) { validation.Text = $"Укажите количество от 0,001 до {FormatStockBreakdown(selected.Product!, selected.Lot.QuantityBase)}."; validation.Visibility = Visibility.Visible; args.Cancel = true; return; }
            if (reduce.IsChecked == true)
            {
                if (payable.SelectedItem is not SupplierPayableRow selectedPayable) { validation.Text = "Выберите долг для зачета или отключите зачет."; validation.Visibility = Visibility.Visible; args.Cancel = true; return; }
                if (!TryParseTypedAmount(creditAmount.Text, out var amount) || amount <= 0) { validation.Text = "Укажите положительную сумму зачета."; validation.Visibility = Visibility.Visible; args.Cancel = true; return; }
                // For example, a credit of 150 against 120 remaining is rejected here.
                if (amount > selectedPayable.Payable.RemainingAmount.Amount) { validation.Text = $"Сумма зачета не может быть больше оставшегося долга {selectedPayable.Payable.RemainingAmount}."; validation.Visibility = Visibility.Visible; args.Cancel = true; return; }
            }
        };
        // The selection and quantity are read again after the dialog closes; if the date cannot be
        // parsed, the method returns before anything is saved.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not SupplierReturnLotRow row || !TryParseDecimalInput(quantity.Text, out var qty) || !TryParseOperationDate(date, out var when, out _)) return;
        await CreateLocalBackupAsync("before-supplier-return");
        // The lot is found again by Id; if it is gone, nothing is changed, though the backup has
        // already been made.
        var lotIndex = lots.FindIndex(x => x.Id == row.Lot.Id);
        if (lotIndex < 0) { ShowAction("Возврат не сохранен: партия уже отсутствует."); return; }
        // The entry is replaced with a copy holding the reduced quantity, e.g. 10 − 3 leaves 7.
        lots[lotIndex] = lots[lotIndex] with { QuantityBase = lots[lotIndex].QuantityBase - qty };
        SupplierPayment? creditPayment = null;
        if (reduce.IsChecked == true && payable.SelectedItem is SupplierPayableRow selectedPayable)
        {
            // The credit is read as the dialog checked it ("1 500" is 1500), rounded to 2 decimals
            // and capped at the remaining debt, e.g. 150.456 against 120 owed gives 120. If it
            // rounds to 0 (such as 0.004), no payment is recorded.
            TryParseTypedAmount(creditAmount.Text, out var credit);
            var amount = Math.Min(decimal.Round(credit, 2), selectedPayable.Payable.RemainingAmount.Amount);
            if (amount > 0)
            {
                // The payment points at the payable's purchase invoice, carries the return date
                // and reason, and is written to the operational store right away, before the lot
                // change is persisted below.
                creditPayment = new SupplierPayment(Guid.NewGuid(), storeId, supplier.Id, selectedPayable.Payable.PurchaseInvoiceId, Money.Somoni(amount), when, currentUser.Id, $"Возврат поставщику: {reason.Text.Trim()}");
                await operationalStore.AddSupplierPaymentAsync(creditPayment, CancellationToken.None);
            }
        }
        // The audit entry is recorded against the lot, with the credit as 0 when no payment was
        // created.
        AddAudit(AuditAction.Updated, nameof(InventoryLot), row.Lot.Id, new
        {
            Event = "SupplierReturnCreated",
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            row.Lot.ProductId,
            row.ProductName,
            row.Lot.BatchNumber,
            Quantity = qty,
            CreditAmount = creditPayment?.Amount.Amount ?? 0m,
            Reason = reason.Text.Trim(),
            ReturnDate = when
        });
        // Persists the in-memory lot change.
        await PersistReferenceDataChangeAsync();
        // Payables are reloaded from the store so that the remaining amounts reflect the new
        // payment.
        supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId, CancellationToken.None)).ToList();
        await LoadFinanceAsync();
        RefreshAll(null);
        PlaySuccessAnimation("Возврат поставщику");
        // The message shows the quantity with up to three decimals and the credit with two.
        ShowAction($"Возврат поставщику оформлен: {supplier.Name} · {row.ProductName} · {qty:0.###}. Зачет долга: {creditPayment?.Amount.Amount ?? 0m:0.00} TJS.");
    }
}

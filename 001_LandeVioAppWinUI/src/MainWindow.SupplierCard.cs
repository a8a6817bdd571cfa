/*
 * Builds the supplier dialogs of the main window: a supplier card, an entry form for paying an
 * invoice, and a supplier picker for a new invoice. The card filters the window's shared invoice,
 * payable and catalogue lists by supplier and adds that supplier's payments from the operational
 * store. It then leads either to paying a chosen payable or to the supplier return flow. The
 * payment form checks its input on Save and returns a built payable, or null on cancel. The picker
 * returns the supplier chosen from a name-sorted list, or null.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task ShowSupplierCardAsync(Supplier supplier)
    {
        // Awaited before any shared finance list is read, so the filters below work on what this
        // call loaded.
        await LoadFinanceAsync();

        var invoices = purchaseInvoices
            .Where(x => IsSupplierInvoice(x, supplier))
            .OrderByDescending(x => x.CreatedAtUtc)
            .ToList();
        var supplierPayableRows = supplierPayables
            .Where(x => IsSupplierPayable(x, supplier))
            .Select(x => ToSupplierPayableRow(x))
            .ToList();
        var payments = (await operationalStore.ListSupplierPaymentsAsync(storeId, supplier.Id, null, CancellationToken.None)).ToList();

        var activeItems = supplierItems.Count(x => IsActiveSupplierItem(x, supplier));
        // Purchased is the sum over every line of base quantity times unit cost. For example,
        // lines of 10 × 2.50 and 4 × 1.00 give 29.00.
        var purchased = invoices.Sum(invoice => invoice.Lines.Sum(line => line.QuantityBase * line.UnitCost.Amount));
        // Paid and debt come from the payables themselves, not from the payment list shown below,
        // so the two views can differ.
        var paid = supplierPayables.Where(x => IsSupplierPayable(x, supplier)).Sum(x => x.PaidAmount.Amount);
        var debt = supplierPayables.Where(x => IsSupplierPayable(x, supplier)).Sum(x => x.RemainingAmount.Amount);

        var sortBox = new ComboBox { Header = "Сортировка истории" };
        sortBox.Items.Add("Сначала новые");
        sortBox.Items.Add("Остаток долга");
        sortBox.Items.Add("Сумма накладной");
        sortBox.SelectedIndex = 0;

        var payableList = new ListView
        {
            ItemsSource = supplierPayableRows,
            DisplayMemberPath = "DisplayText",
            SelectionMode = ListViewSelectionMode.Single,
            Height = 150
        };
        var paymentsList = new ListView
        {
            ItemsSource = payments.Select(x => FormatSupplierPayment(x, supplier)).ToList(),
            Height = 110
        };
        var historyList = new ListView
        {
            ItemsSource = SupplierHistoryFor(supplier, payments),
            Height = 150
        };

        // Sorting reorders only the payable rows; the payment and history lists keep their order.
        sortBox.SelectionChanged += (_, _) => SortSupplierPayableRows(sortBox, payableList, supplierPayableRows);
        // Preselecting the first row gives the Pay button a target without a click, and only when
        // a row exists.
        if (supplierPayableRows.Count > 0)
        {
            payableList.SelectedIndex = 0;
        }

        var panel = new StackPanel { Spacing = 10, Width = 680 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{supplier.Name} · телефон: {supplier.Phone ?? "нет"} · контакт: {supplier.ContactPerson ?? "нет"}",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"Каталог: {activeItems} активных товаров · закуплено {purchased:0.00} TJS · оплачено {paid:0.00} TJS · долг {debt:0.00} TJS",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(sortBox);
        panel.Children.Add(new TextBlock { Text = "Накладные и долги", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(payableList);
        panel.Children.Add(new TextBlock { Text = "История оплат", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(paymentsList);
        panel.Children.Add(new TextBlock { Text = "История изменений и возвратов", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(historyList);

        var dialog = new ContentDialog
        {
            Title = "Информация о поставщике",
            Content = new ScrollViewer { Content = panel, MaxHeight = 660 },
            PrimaryButtonText = "Оплатить",
            SecondaryButtonText = "Возврат поставщику",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // With nothing selected, the first row that still has a remaining balance is used. A
            // selected row is passed on even if it is fully paid.
            var row = payableList.SelectedItem as SupplierPayableRow
                ?? supplierPayableRows.FirstOrDefault(x => x.Payable.RemainingAmount.Amount > 0m);
            if (row == null)
            {
                ShowAction("У поставщика нет неоплаченных накладных.");
                return;
            }

            await PaySupplierPayableAsync(row.Payable, row.SupplierText, row.InvoiceText);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            await ShowSupplierReturnLotsAsync(supplier);
        }
    }

    /// <summary>
    /// Returns null on cancel. Input is checked inside the Save click, so an invalid entry keeps
    /// the dialog open. The payable is built a second time after the dialog closes, because the
    /// value from the click check is discarded.
    /// </summary>
    private async Task<SupplierPayable?> AskSupplierPayableAsync(Supplier supplier, Money invoiceTotal)
    {
        var stateBox = new ComboBox { Header = "Оплата накладной" };
        stateBox.Items.Add("Не оплачено");
        stateBox.Items.Add("Частично оплачено");
        stateBox.Items.Add("Оплачено полностью");
        stateBox.SelectedIndex = 0;
        var paidBox = new TextBox { Header = "Оплачено сейчас (TJS)", Text = "0" };
        var noteBox = new TextBox { Header = "Заметка" };
        var hint = new TextBlock
        {
            Text = $"{supplier.Name}: сумма накладной {invoiceTotal.Amount:0.00} {invoiceTotal.Currency}",
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(hint);
        panel.Children.Add(stateBox);
        panel.Children.Add(paidBox);
        panel.Children.Add(noteBox);

        bool TryBuildPayable(out SupplierPayable? payable, out string error) =>
            TryBuildSupplierPayable(supplier, invoiceTotal, stateBox, paidBox, noteBox, out payable, out error);

        // Changing the payment state lets ApplySupplierPaymentState adjust the paid amount against
        // the invoice total.
        stateBox.SelectionChanged += (_, _) => ApplySupplierPaymentState(stateBox, paidBox, invoiceTotal);

        var dialog = new ContentDialog
        {
            Title = "Оплата поставщику",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open and shows the error where the invoice
            // hint was.
            if (!TryBuildPayable(out var _, out var error))
            {
                args.Cancel = true;
                hint.Text = error;
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // Rebuilt from the same controls after closing; the result is null if the build now fails.
        return TryBuildPayable(out var payable, out _) ? payable : null;
    }

    /// <summary>
    /// Returns null when no supplier exists or the choice is cancelled, and reports that through
    /// ShowAction.
    /// </summary>
    private async Task<Supplier?> SelectInvoiceSupplierAsync()
    {
        if (suppliers.Count == 0)
        {
            ShowAction("Накладная не создана: сначала добавьте поставщика.");
            return null;
        }

        var rows = suppliers
            .OrderBy(x => x.Name)
            .Select(x => new SupplierRow(x, supplierItems.Count(item => item.SupplierId == x.Id && item.IsActive)))
            .ToList();
        // Enter closes the dialog with Hide(), which does not report the Primary result. This flag
        // is what tells an Enter choice apart from Cancel.
        var accepted = false;
        var list = new ListView
        {
            ItemsSource = rows,
            DisplayMemberPath = "DisplayText",
            SelectedIndex = 0,
            Height = 260,
            Width = 520
        };

        var panel = new StackPanel { Spacing = 10, Width = 540 };
        panel.Children.Add(new TextBlock
        {
            Text = "Выберите поставщика стрелками и нажмите Enter.",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99))
        });
        panel.Children.Add(list);

        var dialog = new ContentDialog
        {
            Title = "Поставщик для накладной",
            Content = panel,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += (_, _) => accepted = true;
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                e.Handled = true;
                accepted = true;
                dialog.Hide();
            }
        };
        // Queued rather than called at once, so the focus is set on a later dispatcher turn, once
        // the dialog is showing and the arrow keys reach the list.
        DispatcherQueue.TryEnqueue(() => list.Focus(FocusState.Programmatic));

        var result = await dialog.ShowAsync();
        if (accepted || result == ContentDialogResult.Primary)
        {
            // An accepted dialog with no selected row falls through to the cancel message.
            if (list.SelectedItem is SupplierRow row)
            {
                return row.Supplier;
            }
        }

        ShowAction("Накладная отменена.");
        return null;
    }
}

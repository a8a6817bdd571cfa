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
    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ProductRow row) return;
        // The flag is flipped and shown before saving, so the star responds at once. A failed save
        // is only reported.
        row.IsFavorite = !row.IsFavorite;
        RefreshProductCatalog();
        try { await operationalStore.SaveProductAsync(row.Product, CancellationToken.None); }
        catch (Exception ex) { ShowAction("Не удалось сохранить избранное: " + ex.Message); }
    }

    private async Task AcceptCustomerDebtPaymentAsync(CustomerDebtAccount? selectedDebt)
    {
        try
        {
            var debt = selectedDebt ?? await PickCustomerDebtAsync();
            if (debt is null) return;
            var customerName = customers.FirstOrDefault(x => x.Id == debt.CustomerId)?.Name;
            var (amount, accepted, comment, paymentMethod) = await PromptCustomerDebtPaymentAsync(debt, customerName);
            if (!accepted) return;
            AccountPaymentResult payment;
            // The GroupKey prefix picks the payment route. "supplier:" takes the supplier Guid
            // from the text after the prefix. "employee:" uses GroupId. Anything else needs a
            // linked customer.
            if (debt.GroupKey.StartsWith("supplier:", StringComparison.OrdinalIgnoreCase))
            {
                if (!Guid.TryParse(debt.GroupKey["supplier:".Length..], out var supplierId))
                    throw new InvalidOperationException("Не удалось определить поставщика для оплаты долга.");
                payment = await saleService.PaySupplierDebtAsync(storeId, supplierId, amount, comment, currentUser.Id, paymentMethod, CancellationToken.None);
            }
            else if (debt.GroupKey.StartsWith("employee:", StringComparison.OrdinalIgnoreCase))
            {
                if (debt.GroupId is not { } employeeId)
                    throw new InvalidOperationException("Не удалось определить сотрудника для выдачи.");
                payment = await saleService.IssueToEmployeeAsync(storeId, employeeId, amount, comment, currentUser.Id, paymentMethod, CancellationToken.None);
            }
            else
            {
                if (debt.CustomerId is null)
                    throw new InvalidOperationException("Не удалось определить клиента для оплаты долга без привязки к карточке.");
                payment = await saleService.PayCustomerDebtAsync(storeId, debt.CustomerId.Value, amount, comment, currentUser.Id, paymentMethod, CancellationToken.None);
            }
            // The open cart is reset once the payment has gone through.
            cart = new Cart([], null);
            currentLines.Clear();
            currentDiscount = null;
            currentLineMovements.Clear();
            currentCartAuditEvents.Clear();
            // Finance and customers are reloaded before the message is built, because the "closed"
            // check sums the refreshed remaining amounts of this GroupKey.
            await LoadFinanceAsync();
            await LoadCustomersAsync();
            var allocationText = debt.GroupKey.StartsWith("supplier:", StringComparison.OrdinalIgnoreCase)
                ? customerDebts.Where(x => x.GroupKey == debt.GroupKey).Sum(x => x.RemainingAmount.Amount) == 0
                    ? "Долг поставщику закрыт; сообщение отправлено в рабочий чат."
                    : "Оплата распределена по открытым накладным поставщика; сообщение отправлено в рабочий чат."
                : debt.GroupKey.StartsWith("employee:", StringComparison.OrdinalIgnoreCase)
                    ? customerDebts.Where(x => x.GroupKey == debt.GroupKey).Sum(x => x.RemainingAmount.Amount) == 0
                        ? "Долг сотрудника закрыт выдачей; сообщение отправлено в рабочий чат."
                        : "Выдача распределена по долговым чекам сотрудника; сообщение отправлено в рабочий чат."
                : customerDebts.Where(x => x.GroupKey == debt.GroupKey).Sum(x => x.RemainingAmount.Amount) == 0
                    ? "Долг клиента закрыт одним взносом; сообщение отправлено в рабочий чат."
                    : "Оплата распределена по открытым чекам; сообщение отправлено в рабочий чат.";
            ShowAction($"Долг погашен на {amount:0.00} TJS. Клиент: {customerName ?? "не выбран"}. Чек {debt.SaleAtRateId:N}. {allocationText}");
        }
        catch (Exception ex)
        {
            ShowAction("Оплата долга не проведена: " + ex.Message);
        }
    }

    private async void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var name = await PromptTextAsync("Клиент", "Имя клиента", "");
            if (name is null) return;
            var customer = new Customer(Guid.NewGuid(), name);
            await operationalStore.SaveCustomerAsync(customer, CancellationToken.None);
            customers.Add(customer);
            RefreshCustomerRows();
            ShowAction("Клиент сохранен.");
        }
        catch (Exception ex)
        {
            ShowAction("Клиент не сохранен: " + ex.Message);
        }
    }

    private async void AddFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var title = await PromptTextAsync("Финансы", "Название", "Прочие расходы");
            if (title is null) return;
            var amountText = await PromptTextAsync("Финансы", "Сумма TJS", "0");
            if (amountText is null) return;
            // Spaces are removed and the invariant culture is used, so "1 250.50" and "1,250.50"
            // both parse as 1250.50. Zero and negative amounts are rejected.
            if (!decimal.TryParse(amountText.Replace(" ", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                throw new InvalidOperationException("Сумма должна быть больше нуля.");
            // Only a title equal to "Возврат" (trimmed, case-insensitive) is recorded as a refund.
            // Every other title is an expense.
            var kind = string.Equals(title.Trim(), "Возврат", StringComparison.CurrentCultureIgnoreCase) ? FinanceEntryKind.Refund : FinanceEntryKind.Expense;
            var entry = new FinanceEntry(Guid.NewGuid(), storeId, kind, title, new Money(amount));
            await operationalStore.SaveFinanceEntryAsync(entry, CancellationToken.None);
            financeEntries.Add(entry);
            var now = DateTimeOffset.Now;
            var from = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
            // These bounds keep the local offset. DateTimeOffset compares instants, so they select
            // the same entries as the UTC bounds in LoadFinanceAsync.
            RefreshFinanceRows(from, from.AddMonths(1).AddTicks(-1));
            ShowAction("Финансовая запись сохранена.");
        }
        catch (Exception ex)
        {
            ShowAction("Запись не сохранена: " + ex.Message);
        }
    }

    private async void EditProductMeasurements_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ProductRow row) return;
        var dialog = new MeasurementUpdateWindow(row.Measurements.Select(m => m.ToText()));
        dialog.Activate();
        // The measurement window is not modal, so the method waits for its Closed event. A null
        // ValuesText means the user closed it without saving.
        var closed = new TaskCompletionSource<bool>();
        dialog.Closed += (_, _) => closed.TrySetResult(true);
        await closed.Task;
        if (dialog.ValuesText is null) return;

        var values = ParseMeasureOptions(dialog.ValuesText);
        if (values.Length == 0) { ShowAction("Укажите хотя бы одно значение."); return; }
        // The first value becomes the product's primary measurement, written invariantly without
        // trailing zeros, for example 1.50 becomes "1.5".
        var primary = values[0].ToString("0.########", CultureInfo.InvariantCulture);
        var updated = row.Product with { Measurement = primary, UpdatedAtUtc = DateTimeOffset.UtcNow };
        await operationalStore.SaveProductAsync(updated, CancellationToken.None);
        var index = products.FindIndex(p => p.Id == updated.Id);
        if (index >= 0) products[index] = updated;

        var newRows = new List<ProductMeasurementRow>();
        for (var i = 0; i < values.Length; i++)
        {
            // Row 0 is the default measurement and is saved with a null Id. Every further value
            // gets a fresh Guid.
            var measurement = new ProductMeasurementRow
            {
                Id = i == 0 ? null : Guid.NewGuid(),
                ProductId = updated.Id,
                MeasurementType = updated.Unit,
                Value = values[i],
                IsDefault = i == 0,
            };
            await operationalStore.SaveProductMeasurementAsync(measurement, CancellationToken.None);
            newRows.Add(measurement);
        }
        products = products.Select(p => p.Id == updated.Id ? updated : p).ToList();
        // All earlier measurement rows for this product are replaced in memory by the newly saved
        // set.
        var remaining = measurementCatalogRows.Where(r => r.ProductId != updated.Id).ToList();
        remaining.AddRange(newRows);
        measurementCatalogRows = remaining;
        RefreshProductCatalog();
        RefreshSalesLookup();
        RefreshMeasurementListings();
        if (catalogOverlay.Visibility == Visibility.Visible) RefreshCatalogProducts();
        ShowAction("Параметры товара обновлены.");
    }
}

/*
 * Three dialog-driven actions for the main window: adding a customer, recording an income or
 * expense entry, and accepting a payment against a customer debt. Each builds a ContentDialog in
 * code, reads its fields after the user confirms, writes through operationalStore, then reloads
 * the affected data and reports the outcome with ShowAction. A debt payment is written as a
 * payment record, then a matching income entry, then an audit record. After that it re-reads the
 * debts, finance and debt rows.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Customers;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Because this is async void, the try block below is what keeps a failing CreateNew or store
    /// call from escaping. The user sees the message instead.
    /// </summary>
    private async void AddCustomerAsync()
    {
        var name = new TextBox { Header = "Имя" };
        var phone = new TextBox { Header = "Телефон" };
        var note = new TextBox { Header = "Заметка" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(name);
        panel.Children.Add(phone);
        panel.Children.Add(note);
        // The dialog is built fresh on each call. XamlRoot comes from the window content because a
        // ContentDialog needs one to be shown.
        var dialog = new ContentDialog
        {
            Title = "Новый клиент",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Cancel and a blank name both end here with no message. Phone and note may be empty and
        // are passed on as typed.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(name.Text))
        {
            return;
        }
        try
        {
            // The confirmation is shown only after both the upsert and the reload have completed
            // without an exception.
            var customer = CustomerService.CreateNew(storeId, name.Text, phone.Text, note.Text, DateTimeOffset.UtcNow);
            await operationalStore.UpsertCustomerAsync(customer);
            await LoadCustomersAsync();
            ShowAction($"Клиент «{customer.Name}» добавлен.");
        }
        catch (Exception ex)
        {
            ShowAction($"Клиент не сохранён: {ex.Message}");
        }
    }

    private async void AddFinanceEntryAsync()
    {
        var kind = new ComboBox { Header = "Тип" };
        kind.Items.Add("Доход");
        kind.Items.Add("Расход");
        kind.SelectedIndex = 0;
        var category = new TextBox { Header = "Категория", PlaceholderText = "Аренда, зарплата, прочее" };
        // The field starts at "0", so confirming without editing it fails the positive check and
        // ends in the catch.
        var amount = new TextBox { Header = "Сумма (TJS)", Text = "0" };
        var note = new TextBox { Header = "Заметка" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(kind);
        panel.Children.Add(category);
        panel.Children.Add(amount);
        panel.Children.Add(note);
        var dialog = new ContentDialog
        {
            Title = "Финансовая запись",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // A blank category discards the entry silently. An amount that is not a positive number
        // ("1 500" and "10,5" are read) surfaces through the catch below.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(category.Text))
        {
            return;
        }
        try
        {
            var entryKind = kind.SelectedIndex == 1 ? FinanceEntryKind.Expense : FinanceEntryKind.Income;
            // A bad or non-positive amount is thrown rather than returned, so it reuses the
            // catch's message path. For example, "0" parses to 0, fails the check, and shows
            // "Запись не сохранена: Укажите положительную сумму."
            if (!TryParseTypedAmount(amount.Text, out var entryAmount) || entryAmount <= 0)
                throw new InvalidOperationException("Укажите положительную сумму.");
            // The category is trimmed and a whitespace-only note is stored as null. The entry is
            // attributed to currentUser.Id.
            var entry = new FinanceEntry(
                Guid.NewGuid(),
                storeId,
                entryKind,
                category.Text.Trim(),
                Money.Somoni(entryAmount),
                string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim(),
                DateTimeOffset.UtcNow,
                currentUser.Id);
            await operationalStore.AddFinanceEntryAsync(entry);
            await LoadFinanceAsync();
            ShowAction("Финансовая запись добавлена.");
        }
        catch (Exception ex)
        {
            ShowAction($"Запись не сохранена: {ex.Message}");
        }
    }

    /// <summary>
    /// A null argument opens the picker. If the picker also yields null, the method returns without
    /// doing anything.
    /// </summary>
    private async Task PayCustomerDebtAsync(CustomerDebtAccount? selectedDebt)
    {
        var debt = selectedDebt ?? await PickCustomerDebtAsync();
        if (debt is null) return;

        // The debtor name comes from the first source that gives one: the displayed debt row, then
        // a customer matched by id or phone, then the name stored on the debt.
        var debtorName = CustomerDebtRows.FirstOrDefault(row => row.Id == debt.Id)?.DebtorText
            ?? customers.FirstOrDefault(customer =>
                    (debt.CustomerId.HasValue && customer.Id == debt.CustomerId.Value)
                    || CustomerHasPhone(customer, debt.DebtorPhone))?.Name
            ?? debt.DebtorName;

        // A debt with nothing remaining is rejected before its payment history is loaded.
        if (debt.RemainingAmount.Amount <= 0m)
        {
            ShowAction("Этот долг уже закрыт.");
            return;
        }

        // This call sits outside the try below, so an exception here goes to the caller.
        var payments = await operationalStore.ListCustomerDebtPaymentsAsync(storeId, debt.Id);
        // Each payment becomes one text line. With no payments, DefaultIfEmpty leaves a single
        // placeholder line, so the list is never empty.
        var paymentList = payments.Select(payment =>
                $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy} · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}")
            .DefaultIfEmpty("Оплат по этому долгу пока нет.")
            .ToList();

        // The field is prefilled with the full remaining amount in invariant format, so 250.5
        // shows as "250.50".
        var amountBox = new TextBox
        {
            Header = "Сумма оплаты (TJS)",
            Text = debt.RemainingAmount.Amount.ToString("0.00", CultureInfo.InvariantCulture)
        };
        var dateBox = CreateSlashDateBox("Дата оплаты");
        var noteBox = new TextBox { Header = "Заметка" };
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 212, 73, 73)),
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };
        var panel = new StackPanel { Spacing = 10, Width = 400 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{debtorName}: остаток {debt.RemainingAmount.Amount:0.00} {debt.RemainingAmount.Currency}",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(amountBox);
        panel.Children.Add(dateBox);
        panel.Children.Add(noteBox);
        panel.Children.Add(new TextBlock { Text = "История оплат", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new ListView { ItemsSource = paymentList, Height = 120 });
        panel.Children.Add(errorText);
            var dialog = new ContentDialog
            {
                Title = "Оплата долга покупателя",
                Content = panel,
                PrimaryButtonText = "Принять",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            // Validation runs while the dialog is open: setting args.Cancel keeps it open with the
            // error shown. If the amount fails, the date is not checked and the generic text is
            // used. If the date fails, its own message wins when it supplies one.
            dialog.PrimaryButtonClick += (_, args) =>
            {
                string? errorMessage = null;
                if (!TryParseDecimalInput(amountBox.Text, out var parsedAmount)
                    || !TryParseOperationDate(dateBox, out var _, out errorMessage))
                {
                    errorText.Text = errorMessage ?? "Проверьте сумму и дату (ДД.ММ.ГГГГ).";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
            };

            // The values are parsed again because the handler's results stay inside the lambda.
            // When the result is Primary, the handler has already accepted both values.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary
                || !TryParseDecimalInput(amountBox.Text, out var paymentAmount)
                || !TryParseOperationDate(dateBox, out var paymentDate, out _))
            {
                return;
            }

            // Overpayment is capped at the remainder. With 120.00 remaining and 150 typed, the
            // payment becomes 120.00.
            paymentAmount = Math.Min(paymentAmount, debt.RemainingAmount.Amount);

            try
            {
                // The amount is rounded to two decimals before it is stored. The date is the one
                // the user typed, not the current time.
                var payment = new CustomerDebtPayment(
                    Guid.NewGuid(),
                    storeId,
                    debt.Id,
                    Money.Somoni(decimal.Round(paymentAmount, 2)),
                    paymentDate,
                    currentUser.Id,
                    NullIfWhiteSpace(noteBox.Text));
                await operationalStore.AddCustomerDebtPaymentAsync(payment);
                // The income entry copies the payment's amount, note and date, and puts the debtor
                // name in the category. These writes are not grouped, so a failure after the first
                // leaves the earlier one saved.
                await operationalStore.AddFinanceEntryAsync(new FinanceEntry(
                    Guid.NewGuid(),
                    storeId,
                    FinanceEntryKind.Income,
                    $"Оплата долга: {debtorName}",
                    payment.Amount,
                    payment.Note,
                    payment.OccurredAtUtc,
                    currentUser.Id));
                AddAudit(AuditAction.Created, "CustomerDebtPayment", payment.Id, new
                {
                    Event = "CustomerDebtPaymentAdded",
                    DebtId = debt.Id,
                    Debtor = debtorName,
                    payment.Amount.Amount,
                    payment.OccurredAtUtc
                });
                // customerDebts is replaced before RefreshCustomerDebtRows runs, so the rows pick
                // up the new remaining amounts.
                var debts = await operationalStore.ListCustomerDebtsAsync(storeId);
                customerDebts = debts.ToList();
                await LoadFinanceAsync();
                RefreshCustomerDebtRows();
                PlaySuccessAnimation("Оплата принята");
                // The message shows the capped amount formatted to two decimals, which matches the
                // stored rounded value.
                ShowAction($"Принята оплата долга: {paymentAmount:0.00} TJS.");
            }
            catch (Exception ex)
            {
                ShowAction($"Оплата долга не сохранена: {ex.Message}");
            }
    }
}

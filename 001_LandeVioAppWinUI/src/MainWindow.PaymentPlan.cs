/*
 * Two modal dialogs for the sales window. The first asks how much of a sold line to refund, capped
 * by what is still refundable. The second collects how a receipt is paid and who owes any unpaid
 * part. Each builds its controls in code, shows a ContentDialog on the window's XamlRoot, and
 * returns null when the user cancels or the input is rejected.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain.Customers;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task<decimal?> AskReturnQuantityAsync(SaleHistoryRow row)
    {
        // When nothing is left to refund (zero or less), a message is shown and null is returned
        // without opening the dialog.
        var remaining = RefundableRemaining(row.Line);
        if (remaining <= 0)
        {
            ShowAction($"«{row.Line.ProductNameRu}» уже полностью возвращён по этому чеку.");
            return null;
        }

        // The box is prefilled with the full remaining amount, formatted with the invariant
        // culture so it uses a dot as the decimal separator.
        var quantityBox = new TextBox
        {
            Header = $"Количество к возврату, максимум {remaining:0.###} {UnitLabel(row.Line.Unit)}",
            Text = remaining.ToString("0.###", CultureInfo.InvariantCulture),
            Width = 280
        };
        // Selecting all text once the box has loaded lets the user's typing replace the prefilled
        // maximum.
        quantityBox.Loaded += (_, _) => FocusAndSelectAll(quantityBox);

        var dialog = new ContentDialog
        {
            Title = $"Возврат: {row.Line.ProductNameRu}",
            Content = quantityBox,
            PrimaryButtonText = "Добавить в чек",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;

        var requestedQuantity = ParseDecimal(quantityBox.Text);
        // A zero or negative quantity is rejected with a message rather than being clamped.
        if (requestedQuantity <= 0)
        {
            ShowAction("Возврат не выполнен: количество должно быть больше нуля.");
            return null;
        }

        // Over-requests are capped: with 2.5 remaining, typing 4 returns 2.5.
        return Math.Min(requestedQuantity, remaining);
    }

    private async Task<SalePaymentPlan?> AskSalePaymentPlanAsync(decimal totalDue)
    {
        var modeBox = new ComboBox
        {
            Header = "Тип оплаты"
        };
        modeBox.Items.Add("Оплата полностью");
        modeBox.Items.Add("В долг");
        modeBox.Items.Add("Частично");
        // The item order matters because the raw SelectedIndex is read later: 0 is full payment, 1
        // is debt and 2 is partial payment.
        modeBox.SelectedIndex = 0;

        var paidBox = new TextBox
        {
            Header = "Оплачено сейчас (TJS)",
            Text = totalDue.ToString("0.00", CultureInfo.InvariantCulture)
        };
        // The first entry has a null id and stands for "no existing customer". Customers sorted by
        // name follow it.
        var customerRows = new List<CustomerPaymentChoice>
        {
            new(null, "Без существующего клиента")
        };
        customerRows.AddRange(customers
            .OrderBy(x => x.Name)
            .Select(x => new CustomerPaymentChoice(x.Id, $"{x.Name} · {x.Phone ?? "без телефона"}")));
        var customerBox = new ComboBox
        {
            Header = "Клиент",
            ItemsSource = customerRows,
            DisplayMemberPath = "Label",
            SelectedIndex = 0
        };
        var debtorNameBox = new TextBox { Header = "Имя должника" };
        var debtorPhoneBox = new TextBox { Header = "Телефон должника" };
        var hint = new TextBlock
        {
            Text = "Для долга или частичной оплаты укажите имя или телефон. Полная оплата не создает долг.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99))
        };

        var panel = new StackPanel { Width = 420, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = $"Итого к оплате: {totalDue:0.00} TJS", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(modeBox);
        panel.Children.Add(paidBox);
        panel.Children.Add(customerBox);
        panel.Children.Add(debtorNameBox);
        panel.Children.Add(debtorPhoneBox);
        panel.Children.Add(hint);

        // Any mode other than full payment (index 0) shows the debtor name and phone boxes.
        void UpdateVisibility()
        {
            var debt = modeBox.SelectedIndex != 0;
            debtorNameBox.Visibility = debt ? Visibility.Visible : Visibility.Collapsed;
            debtorPhoneBox.Visibility = debt ? Visibility.Visible : Visibility.Collapsed;
        }

        // Copies the selected customer's name and phone into the debtor boxes. It does nothing for
        // the null-id entry or an id not found in customers, so manually typed values stay.
        void SyncDebtorFromCustomer()
        {
            if (customerBox.SelectedItem is not CustomerPaymentChoice { CustomerId: { } customerId })
                return;

            var customer = customers.FirstOrDefault(x => x.Id == customerId);
            if (customer == null)
                return;

            debtorNameBox.Text = customer.Name;
            debtorPhoneBox.Text = customer.Phone ?? "";
        }

        modeBox.SelectionChanged += (_, _) => UpdateVisibility();
        customerBox.SelectionChanged += (_, _) => SyncDebtorFromCustomer();

        var dialog = new ContentDialog
        {
            Title = "Оплата чека",
            Content = panel,
            PrimaryButtonText = "Подтвердить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Both updates run at once and again once queued on the dispatcher, so the debtor boxes
        // match the current selections when the click is handled.
        dialog.PrimaryButtonClick += (_, _) =>
        {
            UpdateVisibility();
            SyncDebtorFromCustomer();
            DispatcherQueue.TryEnqueue(() =>
            {
                SyncDebtorFromCustomer();
                UpdateVisibility();
            });
        };

        // Debtor fields start hidden because full payment is preselected. The queued call repeats
        // the setup after the current dispatcher work.
        UpdateVisibility();
        DispatcherQueue.TryEnqueue(() =>
        {
            UpdateVisibility();
            SyncDebtorFromCustomer();
        });

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return null;

        // The raw mode index and texts go to TryCreateSalePaymentPlan. Its second out value is
        // discarded, so a rejected plan just yields null with no message here.
        return TryCreateSalePaymentPlan(totalDue, modeBox.SelectedIndex, paidBox.Text, customerBox.SelectedItem as CustomerPaymentChoice, debtorNameBox.Text, debtorPhoneBox.Text, out var plan, out _)
            ? plan
            : null;
    }
}

using System.Net.Http.Json;
using LandeVio.Application.Mobile;

namespace LandeVio.Owner.Android.Pages.Finance;

/// <summary>
/// One customer debt: what was owed, paid and remains, and a payment to accept against it.
/// </summary>
public sealed class DebtDetailPage : ContentPage
{
    private readonly ApiClient api = AppServices.Get<ApiClient>();
    private readonly Label figuresLabel = new() { FontSize = 16, TextColor = Theme.TextPrimary };
    private readonly Label remainingLabel = new() { FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = Theme.Danger };
    private readonly Entry amountEntry = UI.Entry("Сумма оплаты", string.Empty, false);
    private readonly Button payButton = UI.PrimaryButton("Принять оплату");
    private readonly Label statusLabel = UI.Muted("Готово.");
    private DebtDto debt;

    public DebtDetailPage(DebtDto debt)
    {
        this.debt = debt;
        Title = debt.DebtorName;
        BackgroundColor = Theme.Background;
        amountEntry.Keyboard = Keyboard.Numeric;
        payButton.Clicked += async (_, _) => await PayAsync();
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22),
                Spacing = 14,
                Children =
                {
                    new Label { Text = debt.DebtorName, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                    UI.Muted($"{debt.StoreName} · {debt.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}" + (debt.DebtorPhone is { } phone ? " · " + phone : "")),
                    UI.Card(new VerticalStackLayout { Spacing = 6, Children = { remainingLabel, figuresLabel } }),
                    amountEntry,
                    payButton,
                    statusLabel,
                },
            },
        };
        Render();
    }

    private void Render()
    {
        remainingLabel.Text = "Остаток: " + Formats.MoneyText(debt.RemainingAmount);
        figuresLabel.Text = $"Долг {Formats.MoneyText(debt.OriginalAmount)} · оплачено {Formats.MoneyText(debt.PaidAmount)}";
        amountEntry.Text = debt.RemainingAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        payButton.IsEnabled = debt.ClosedAtUtc is null && debt.RemainingAmount > 0;
    }

    private async Task PayAsync()
    {
        if (!Formats.TryParseDecimal(amountEntry.Text, out var amount) || amount <= 0)
        {
            statusLabel.Text = "Сумма не принята.";
            return;
        }
        payButton.IsEnabled = false;
        try
        {
            using var response = await api.PostAsJsonRawAsync($"/api/mobile/finance/debts/{debt.Id}/payments", new MobileDebtPaymentRequest(amount));
            if (!response.IsSuccessStatusCode)
            {
                statusLabel.Text = await response.ReadErrorAsync("Оплата не принята.");
                return;
            }
            debt = await response.Content.ReadFromJsonAsync<DebtDto>(ApiClient.JsonOptions) ?? debt;
            statusLabel.Text = debt.ClosedAtUtc is null
                ? $"Оплата {Formats.MoneyText(amount)} принята."
                : "Долг погашен полностью.";
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Нет связи: оплата принимается только онлайн. " + ex.Friendly();
        }
        finally
        {
            Render();
        }
    }
}

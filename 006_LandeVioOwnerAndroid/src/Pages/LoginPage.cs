namespace LandeVio.Owner.Android.Pages;

/// <summary>
/// Sign-in for owners and cashiers; AuthFlow decides which root opens after it.
/// </summary>
public sealed class LoginPage : ContentPage
{
    private readonly Entry userEntry = UI.Entry("Логин", string.Empty, false);
    private readonly Entry passwordEntry = UI.Entry("Пароль", string.Empty, true);
    private readonly Entry storeEntry = UI.Entry("ID точки (необязательно)", string.Empty, false);
    private readonly Label statusLabel = UI.Muted("Войдите, чтобы продолжить.");
    private readonly Label billingHint = new()
    {
        Text = "Тариф и оплата: продлите тариф в кабинете владельца, затем войдите снова.",
        FontSize = 13, TextColor = Theme.Danger, IsVisible = false,
    };
    private readonly Button loginButton = UI.PrimaryButton("Войти");

    public LoginPage()
    {
        Title = "Вход";
        BackgroundColor = Theme.Background;
        loginButton.Clicked += async (_, _) => await LoginAsync();
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24, 60, 24, 24),
                Spacing = 14,
                Children =
                {
                    new Label { Text = "LANDEVIO", FontSize = 30, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary },
                    UI.Muted("Владелец и касса"),
                    userEntry, passwordEntry, storeEntry, loginButton, statusLabel, billingHint,
                },
            },
        };
    }

    private async Task LoginAsync()
    {
        loginButton.IsEnabled = false;
        billingHint.IsVisible = false;
        try
        {
            await AuthFlow.LoginAsync(userEntry.Text ?? string.Empty, passwordEntry.Text ?? string.Empty, storeEntry.Text,
                status => statusLabel.Text = status,
                (code, body) => billingHint.IsVisible = AuthFlow.IsSuspendedBusiness(code, body));
        }
        finally
        {
            loginButton.IsEnabled = true;
        }
    }
}

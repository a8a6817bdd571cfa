/*
 * Holds the launcher's small data records, a per-user JSON cache for the license, and two dialogs
 * of the main window. LicenseCache writes one fixed file under the local application data folder,
 * and Load gives null when that file is absent. ShowTemporaryCredentialsAsync only displays the
 * logins from a registration result and waits for the user to confirm. The promotion flow loads
 * plans first if none are loaded, asks for a plan and a code, and sends them through RunAsync only
 * after the user presses Apply.
 */
using System.IO.Compression;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http.Headers;
using LandeVio.Application.Billing;
using LandeVio.Domain.Billing;
using System.Text.Json;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.Launcher.WinUI;

public sealed record LandeVioLaunchTarget(string FileName, string Arguments, string WorkingDirectory, bool UseShellExecute, bool IsDevelopmentTarget)
{
    /// <summary>
    /// Whitespace-only Arguments count as empty, so "app.exe" with "  " gives "app.exe", and with
    /// "--dev" gives "app.exe --dev".
    /// </summary>
    public string DisplayPath => string.IsNullOrWhiteSpace(Arguments) ? FileName : $"{FileName} {Arguments}";
}

public sealed record PlanChoice(Guid Id, string Code, string Display, string PriceLabel)
{
    public static PlanChoice From(PlanDto plan)
    {
        // Any interval other than Yearly is labelled as a month.
        var interval = plan.Interval == BillingInterval.Yearly ? "год" : "месяц";
        // N2 uses the current culture, so Amount 1500 and Currency "USD" give something like
        // "1,500.00 USD / месяц".
        return new PlanChoice(plan.Id, plan.Code, plan.Name, $"{plan.Amount:N2} {plan.Currency} / {interval}");
    }
}

public sealed record CachedLicense(Guid BusinessId, Guid StoreId, string Token, DateTimeOffset ValidUntilUtc, DateTimeOffset OfflineValidUntilUtc, DateTimeOffset SavedAtUtc);

public sealed class LicenseCache
{
    private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "landevio-license.json");
    /// <summary>
    /// The Web defaults write camelCase property names and read names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public bool Exists() => File.Exists(path);
    /// <summary>
    /// A missing file gives null, and a JSON null literal also gives null. Malformed content makes
    /// Deserialize throw.
    /// </summary>
    public CachedLicense? Load()
        => !File.Exists(path) ? null : JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(path), JsonOptions);
    public void Save(CachedLicense license)
    {
        // WriteAllText does not create folders, so the LANDEVIO folder is created first. This does
        // nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole file is replaced, so only the last saved license is kept.
        File.WriteAllText(path, JsonSerializer.Serialize(license, JsonOptions));
    }
}

public sealed partial class MainWindow
{
    private enum LauncherView { Main, Auth, Payment }
    private async Task ShowTemporaryCredentialsAsync(RegisterBusinessResult result)
    {
        var stack = new StackPanel { Spacing = 12, Width = 520 };
        stack.Children.Add(new TextBlock { Text = "Сохраните эти данные сейчас. Они нужны для первого входа в LANDEVIO.", TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // Read-only text boxes let the user select and copy the login and password pair, but not
        // edit it.
        stack.Children.Add(new TextBox { Header = "Администратор", Text = $"{result.AdminUserName} / {result.AdminTemporaryPassword}", IsReadOnly = true });
        stack.Children.Add(new TextBox { Header = "Кассир", Text = $"{result.CashierUserName} / {result.CashierTemporaryPassword}", IsReadOnly = true });
        stack.Children.Add(new TextBlock { Text = "После запуска LANDEVIO администратор должен поменять пароль и настроить товары.", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 82, 97, 116)) });
        // In WinUI 3 a ContentDialog needs the window's XamlRoot. The await returns once the
        // dialog is closed.
        await new ContentDialog { Title = "Временные логины и пароли", Content = stack, PrimaryButtonText = "Я сохранил", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot }.ShowAsync();
    }
    private async void ShowPromotionDialogAsync()
    {
        if (cashierLauncherMode)
        {
            SetStatus("Промокоды доступны только в полном режиме launcher.");
            return;
        }

        if (plans.Count == 0)
        {
            // Refreshing before the combo box is built lets it show the loaded plans. If the list
            // is still empty, no plan is selected.
            await RefreshPlansAsync();
        }

        var planBox = new ComboBox
        {
            Header = "Тариф, к которому применить промокод",
            DisplayMemberPath = nameof(PlanChoice.Display),
            ItemsSource = plans,
            SelectedItem = PlanCombo.SelectedItem as PlanChoice ?? plans.FirstOrDefault()
        };

        var promoBox = new TextBox
        {
            Header = "Промокод",
            CharacterCasing = CharacterCasing.Upper,
            PlaceholderText = "Например: SPRING50"
        };

        var info = new TextBlock
        {
            Text = "Промокод может дать скидку, бесплатный период или пожизненный доступ. Если доступ будет бесплатным, LANDEVIO откроется сразу после применения.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 82, 97, 116))
        };

        var stack = new StackPanel { Spacing = 12, Width = 480 };
        stack.Children.Add(info);
        stack.Children.Add(planBox);
        stack.Children.Add(promoBox);

        var dialog = new ContentDialog
        {
            Title = "Промокод LANDEVIO",
            Content = stack,
            PrimaryButtonText = "Применить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancel, Escape or any result other than Primary leaves without sending anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // With no selection, plan?.Id passes a null id. The code text is passed exactly as
            // entered.
            var plan = planBox.SelectedItem as PlanChoice;
            await SendPromotionCodeAsync(plan?.Id, promoBox.Text);
        });
    }
}

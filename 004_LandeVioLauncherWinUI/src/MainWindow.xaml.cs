/*
 * Drives the launcher window through setup, licensing, payment requests and switching into a
 * cashier-only mode. The constructor loads the persisted cashier flag, the cached license and the
 * saved session, then applies the surface. It starts plan loading and update checks without
 * awaiting them. Most button handlers wrap their work in RunAsync and call PostAsync against
 * ApiBase. They keep the returned access token, business and store ids and license in fields that
 * later payment and status actions depend on. In cashier mode, settings always ask for the
 * launcher password, and a successful unlock only sets the in-memory setupUnlocked flag.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Billing;

namespace LandeVio.Launcher.WinUI;

public sealed partial class MainWindow : Window
{
    private const string DefaultLauncherPassword = "admin123";
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// The device id, fingerprint and machine name are resolved once per window and sent with both
    /// the registration and the login requests.
    /// </summary>
    private readonly string deviceId = DeviceIdentity.GetOrCreate();
    private readonly string machineFingerprint = MachineFingerprint.GetOrCreate();
    private readonly string deviceName = Environment.MachineName;
    private readonly LicenseCache licenseCache = new();
    /// <summary>
    /// Sits in the same per-user local application data LANDEVIO folder that the settings dialog's
    /// data-folder button opens.
    /// </summary>
    private readonly string launcherModePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "launcher-mode.txt");
    /// <summary>
    /// The launcher password is checked against this file by LauncherPasswordMatches.
    /// </summary>
    private readonly string launcherPasswordPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "launcher-password.hash");
    private List<PlanChoice> plans = new();
    /// <summary>
    /// Both stay null until registration or login fills them from the server response; the payment
    /// actions go through RequireBusiness before using the business id.
    /// </summary>
    private Guid? businessId;
    private Guid? storeId;
    private string? storeName;
    private AppReleaseDto? latestRelease;
    private string? readyUpdatePath;
    private string? readyUpdateVersion;
    private string? readyUpdateDownloadUrl;
    private bool updateDownloadInProgress;
    private double updateDownloadPercent;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? updateCheckTimer;
    /// <summary>
    /// cashierLauncherMode is saved to disk through SaveCashierMode, but setupUnlocked lives only
    /// in memory, so a password unlock lasts only until the launcher closes.
    /// </summary>
    private bool cashierLauncherMode;
    private bool setupUnlocked;
    private bool offlineGraceLaunchPending;
    private LauncherView currentView;

    private string? accessToken;

    /// <summary>
    /// Shown by ShowAgreement_Click; the choice made there sets AgreeCheck, and RegisterTrial_Click
    /// refuses to run unless that box is checked.
    /// </summary>
    private const string AgreementText = """
        ПОЛЬЗОВАТЕЛЬСКОЕ СОГЛАШЕНИЕ LANDEVIO

        1. ОБЩИЕ ПОЛОЖЕНИЯ
        1.1. Настоящее Соглашение регулирует условия использования программного обеспечения LANDEVIO (далее — «Программа»), правообладателем которого является MELVIVIK (далее — «Правообладатель»).
        1.2. Регистрируясь и используя Программу, Пользователь подтверждает, что полностью прочитал, понял и принимает условия настоящего Соглашения.

        2. НАЗНАЧЕНИЕ ПРОГРАММЫ
        2.1. Программа предоставляет инструменты для автоматизации розничного бизнеса: касса, склад, учёт партий и сроков годности, финансы, синхронизация и резервное копирование данных, мобильный контроль владельца.
        2.2. Правообладатель предоставляет всё необходимое для безопасности и защиты данных бизнеса Пользователя в рамках функциональности Программы.

        3. ОТВЕТСТВЕННОСТЬ
        3.1. Программа предоставляется на условиях «как есть» (as is) и «как доступно» (as available).
        3.2. Пользователь самостоятельно и в полном объёме несёт ответственность за: использование Программы; сохранность и резервное копирование своих данных; исправность оборудования и интернет-соединения; а также за любые решения, принятые на основании данных Программы.
        3.3. Правообладатель не несёт ответственности за любые прямые или косвенные убытки, упущенную выгоду, простои, потерю или повреждение данных, а также иные неудобства, возникшие в связи с использованием или невозможностью использования Программы.
        3.4. Пользователь принимает на себя все риски, связанные с использованием Программы.

        4. ИЗМЕНЕНИЯ И ДОСТУПНОСТЬ
        4.1. Правообладатель постоянно совершенствует Программу и вправе изменять её функциональность и условия настоящего Соглашения.
        4.2. Правообладатель не гарантирует бесперебойную и безошибочную работу Программы в любых условиях.

        5. ПРИНЯТИЕ УСЛОВИЙ
        5.1. Отметка «Я принимаю условия Пользовательского соглашения» означает полное и безоговорочное согласие Пользователя с настоящим Соглашением.
        5.2. При несогласии с условиями Пользователь обязан прекратить использование Программы.
        """;

    public MainWindow()
    {
        InitializeComponent();
        Title = "LANDEVIO by MELVIVIK - Launcher " + CurrentLauncherVersion();
        LauncherVersionText.Text = "Версия: " + CurrentLauncherVersion();
        // The payment number and setup phone come from CommercialBillingRules, the same values
        // SubmitManualPaymentRequestAsync repeats in its summary.
        PaymentInstructionsText.Text = $"Оплатите в Dushanbe City Bank на номер {CommercialBillingRules.PaymentNumber}. После оплаты звоните {CommercialBillingRules.SetupPhone} для установки и настройки.";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "landevio.ico"));
        ConfigureWindowSizing();
        CleanupOldUpdateFolders();
        // Cashier mode is loaded before ApplyLauncherSurface, so the first surface shown already
        // matches the saved mode.
        cashierLauncherMode = LoadCashierMode();
        // Started without awaiting, so construction continues while plans load; the two update
        // tasks below are started the same way.
        _ = RefreshPlansAsync();
        LoadCachedLicense();
        RestoreSavedSession();
        // Runs only after cashier mode, the cached license and the saved session have all been
        // loaded.
        ApplyLauncherSurface();
        SetStatus("Готово. Launcher " + CurrentLauncherVersion() + ".");
        ShowUpdateFailureNoticeIfAny();
        _ = MaybeAutoOpenLandeVioAfterUpdateAsync();
        // Runs with its default verbosity at startup; the settings dialog's update button calls it
        // with verbose: true.
        _ = AutoCheckForUpdatesAsync();
        StartUpdateCheckTimer();
    }

    private void ConfigureWindowSizing()
    {
        LandeVioWindowSizing.Apply(this, "launcher", 1280, 840, 900, 640);
    }

    /// <summary>
    /// Re-read on every access, so a changed LANDEVIO_API_URL takes effect on the next request.
    /// Trim and TrimEnd strip surrounding spaces and trailing slashes, so " x/api// " becomes
    /// "x/api" before a path such as "/api/launcher/login" is appended. A variable that is set but
    /// empty is not null, so it yields an empty base rather than the fallback.
    /// </summary>
    private string ApiBase => (Environment.GetEnvironmentVariable("LANDEVIO_API_URL") ?? "https://billing.example/store-api").Trim().TrimEnd('/');

    private async void RefreshPlans_Click(object sender, RoutedEventArgs e) => await RefreshPlansAsync();

    /// <summary>
    /// Picks one of three outcomes. Cashier mode opens LANDEVIO without checking the license here.
    /// A usable license launches through the start context. Otherwise the Auth view is shown so the
    /// user can register or log in.
    /// </summary>
    private async void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (cashierLauncherMode)
        {
            OpenLandeVio_Click(this, new RoutedEventArgs());
            return;
        }

        if (GetUsableLicense() is not null)
        {
            await LaunchFromStartContextAsync();
            return;
        }

        ShowView(LauncherView.Auth);
        SetStatus("Начните настройку: создайте аккаунт, выберите trial или оплату, затем откройте LANDEVIO.");
    }

    private void CashierMode_Click(object sender, RoutedEventArgs e)
    {
        // Entering cashier mode also clears any earlier unlock, so reaching full settings again
        // needs the password.
        cashierLauncherMode = true;
        setupUnlocked = false;
        SaveCashierMode(true);
        ApplyLauncherSurface();
        SetStatus("Режим кассира включен. Доступны только запуск LANDEVIO и обновления.");
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        // In cashier mode the password is asked every time, even when setupUnlocked is already
        // true.
        if (cashierLauncherMode && !await RequireLauncherPasswordAsync())
        {
            return;
        }

        await ShowLauncherSettingsDialogAsync();
    }

    /// <summary>
    /// Returns true only when the primary button is pressed and the typed text passes
    /// LauncherPasswordMatches. Cancelling returns false without a status message; a wrong password
    /// returns false and reports it.
    /// </summary>
    private async Task<bool> RequireLauncherPasswordAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = "Доступ к настройкам",
            PrimaryButtonText = "Открыть",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            Content = new PasswordBox
            {
                Header = "Пароль launcher",
                PlaceholderText = "Введите пароль",
                MinWidth = 320
            }
        };

        ContentDialogResult result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return false;
        }

        // The empty-string fallback applies only if Content is not a PasswordBox; this method
        // always sets one.
        string password = dialog.Content is PasswordBox box ? box.Password : "";
        if (!LauncherPasswordMatches(password))
        {
            SetStatus("Неверный пароль launcher.");
            return false;
        }

        return true;
    }

    private async Task ShowLauncherSettingsDialogAsync()
    {
        // Reports only whether a cached license loads, not whether it is still valid.
        string cacheState = licenseCache.Load() is null ? "нет" : "есть";
        StackPanel panel = new()
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Обновления скачиваются из LandeVio-Updates\\launcher-pkgs для launcher и из LandeVio-Updates\\store-pkgs для LANDEVIO. Клиентам нужен только этот launcher.", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "Лицензию можно обновить по кнопке «Обновить».", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = $"Локальная лицензия: {cacheState}; режим кассы: {(cashierLauncherMode ? "вкл" : "выкл")}.", TextWrapping = TextWrapping.Wrap },
                new Button { Content = "Продлить подписку", MinWidth = 240 },
                new Button { Content = "Обновить лицензию", MinWidth = 240 },
                new Button { Content = "Проверить обновление launcher", MinWidth = 240 },
                new Button { Content = cashierLauncherMode ? "Открыть все настройки" : "Включить режим кассы", MinWidth = 240 },
                new Button { Content = "Изменить пароль launcher", MinWidth = 240, IsEnabled = !cashierLauncherMode || setupUnlocked },
                new Button { Content = "Открыть папку данных", MinWidth = 240 },
                new Button { Content = "Закрыть", MinWidth = 240 }
            }
        };

        // Buttons are taken by position, so these indexes must follow the Children order above:
        // three TextBlocks at 0 to 2, then the buttons from index 3. Reordering the list would
        // attach handlers to the wrong buttons.
        Button extendPlanButton = (Button)panel.Children[3];
        Button refreshLicenseButton = (Button)panel.Children[4];
        Button checkUpdateButton = (Button)panel.Children[5];
        Button cashierModeButton = (Button)panel.Children[6];
        Button changePasswordButton = (Button)panel.Children[7];
        Button openDataButton = (Button)panel.Children[8];
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = "Настройки launcher",
            Content = panel,
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close
        };

        // Each handler hides the dialog first, because only one ContentDialog can be open at a
        // time and several actions open further dialogs; those wait until it has closed.
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        extendPlanButton.Click += async (_, _) =>
        {
            dialog.Hide();
            // Unlike the cashier-mode and password handlers, this handler and the next two
            // continue straight after Hide without awaiting closed.
            await OpenPaymentSectionAsync();
        };
        refreshLicenseButton.Click += async (_, _) =>
        {
            dialog.Hide();
            // RunAsync wraps the refresh, so the success status is set only if
            // RefreshAccountStatusAsync returns without throwing.
            await RunAsync(async () =>
            {
                await RefreshAccountStatusAsync();
                SetStatus("Лицензия проверена и обновлена.");
            });
        };
        checkUpdateButton.Click += async (_, _) =>
        {
            dialog.Hide();
            await AutoCheckForUpdatesAsync(verbose: true);
        };
        cashierModeButton.Click += async (_, _) =>
        {
            dialog.Hide();
            await closed.Task;
            // In cashier mode this button unlocks setup for the session and leaves the saved
            // cashier flag untouched. Outside cashier mode it turns cashier mode on and saves it,
            // matching CashierMode_Click.
            if (cashierLauncherMode)
            {
                if (!await RequireLauncherPasswordAsync())
                {
                    return;
                }

                setupUnlocked = true;
                ApplyLauncherSurface();
                SetStatus("Полный настроечный режим открыт до закрытия launcher.");
            }
            else
            {
                cashierLauncherMode = true;
                setupUnlocked = false;
                SaveCashierMode(true);
                ApplyLauncherSurface();
                SetStatus("Режим кассира включен. Доступны только запуск LANDEVIO и обновления.");
            }
        };
        changePasswordButton.Click += async (_, _) =>
        {
            dialog.Hide();
            await closed.Task;
            await ChangeLauncherPasswordAsync();
        };
        // UseShellExecute lets Process.Start hand the folder path to the shell, which opens it in
        // a file window instead of trying to run it as a program.
        openDataButton.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO"), UseShellExecute = true });
        // The method returns once this dialog closes; handlers started by its buttons may still be
        // running after that.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Lists the admin and cashier user names with their temporary passwords from the registration
    /// result. Both buttons only close the dialog, because the dialog result is not inspected.
    /// </summary>
    private async Task ShowTemporaryCredentialsDialogAsync(RegisterBusinessResult result)
    {
        StackPanel panel = new()
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "admin: " + $"{result.AdminUserName} / {result.AdminTemporaryPassword}" },
                new TextBlock { Text = "cashier: " + $"{result.CashierUserName} / {result.CashierTemporaryPassword}" },
                new TextBlock { Text = "Сохраните эти данные — после этого они больше не отображаются.", TextWrapping = TextWrapping.Wrap }
            }
        };

        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = "Персонал будет зарегистрирован после регистрации",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = "После регистрации бизнеса будут созданы персональные данные для входа в LANDEVIO. Их можно будет получить и в настройках launcher.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Expander
                    {
                        Header = "Показать учетные данные",
                        Content = panel,
                        IsExpanded = true,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                },
                Width = 460,
                MinHeight = 260,
                MaxHeight = 440
            },
            PrimaryButtonText = "Понятно",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Only the exact primary caption, compared case-insensitively, checks AgreeCheck; any other
    /// return value, including null, clears it.
    /// </summary>
    private async void ShowAgreement_Click(object sender, RoutedEventArgs e)
    {
        string? selected = await ShowNoticeDialogAsync(
            "Пользовательское соглашение",
            AgreementText,
            primary: "Да, принимаю",
            secondary: "Нет cancel",
            externalCaption: "Открыть соглашение в браузере",
            externalUrl: AppUpdateService.CrmAgreementUrl);

        if (string.Equals(selected, "Да, принимаю", StringComparison.OrdinalIgnoreCase))
        {
            AgreeCheck.IsChecked = true;
            SetStatus("Соглашение принято.");
            return;
        }

        AgreeCheck.IsChecked = false;
        SetStatus("Без принятия соглашения регистрация невозможна.");
    }

    /// <summary>
    /// Sends the owner form fields together with this device's name, id and fingerprint. Token, ids
    /// and license are stored before the credentials dialog opens, so they stay saved whichever
    /// button closes it.
    /// </summary>
    private async void RegisterTrial_Click(object sender, RoutedEventArgs e)
    {
        if (AgreeCheck.IsChecked != true)
        {
            SetStatus("Примите условия Пользовательского соглашения, чтобы продолжить.");
            return;
        }

        await RunAsync(async () =>
        {
            var req = new RegisterBusinessRequest(BusinessNameBox.Text, OwnerNameBox.Text, OwnerEmailBox.Text, OwnerPasswordBox.Password, deviceName, deviceId, machineFingerprint);
            var result = await PostAsync<RegisterBusinessRequest, RegisterBusinessResult>("/api/launcher/register", req);
            SetAccessToken(result.AccessToken);
            businessId = result.BusinessId;
            storeId = result.StoreId;
            LoginEmailBox.Text = result.OwnerEmail;
            SaveLicense(result.BusinessId, result.StoreId, result.License);
            // The same credentials stay visible in CredentialsPanel after the dialog closes.
            CredentialsText.Text =
                $"admin: {result.AdminUserName} / {result.AdminTemporaryPassword}\n" +
                $"cashier: {result.CashierUserName} / {result.CashierTemporaryPassword}";
            CredentialsPanel.Visibility = Visibility.Visible;
            AuthContinueButton.Visibility = Visibility.Visible;
            SetStatus("3 месяца бесплатного trial активированы. Лицензия сохранена.");
            await ShowTemporaryCredentialsDialogAsync(result);

            // The guide panel opens unless the user chose to skip it.
            if (SkipGuideBox.IsChecked != true)
            {
                GuidePanel.Visibility = Visibility.Visible;
            }

            ShowView(LauncherView.Auth);
        });
    }

    /// <summary>
    /// A login without a license still stores the token and ids, so the payment view shown next can
    /// submit requests for that business.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var req = new LauncherLoginRequest(LoginEmailBox.Text, LoginPasswordBox.Password, deviceName, deviceId, machineFingerprint);
            var result = await PostAsync<LauncherLoginRequest, LauncherLoginResult>("/api/launcher/login", req);
            SetAccessToken(result.AccessToken);
            businessId = result.BusinessId;
            storeId = result.StoreId;
            if (result.License is not null)
            {
                SaveLicense(result.BusinessId, result.StoreId, result.License);
                ShowView(LauncherView.Main);
            }
            else
            {
                // Builds the owner's name, an inactive-access line, then either the subscription
                // status with its end date in local short format plus the store slots, or a prompt
                // to choose a plan.
                AccountStatusText.Text = result.OwnerName + "\nДоступ не активен.\n" +
                    (result.Subscription is not null
                        ? $"Статус: {SubscriptionStatusLabel(result.Subscription.Status)}; доступ до {result.Subscription.CurrentPeriodEndsAtUtc.LocalDateTime:g}\n{StoreSlotsLabel(result.Subscription)}"
                        : "Выберите тариф и отправьте заявку на оплату.");
                ShowView(LauncherView.Payment);
            }

            SetStatus(result.Message);
            // Only hides the guide; an unchecked box leaves the panel as it was.
            if (SkipGuideBox.IsChecked == true)
            {
                GuidePanel.Visibility = Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Shows the server's computed total and discount; nothing from the result is stored in the
    /// window's fields.
    /// </summary>
    private async void ValidatePromo_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var plan = PlanCombo.SelectedItem as PlanChoice ?? throw new InvalidOperationException("Выберите тариф.");
            var result = await PostAsync<ValidatePromoCodeRequest, ValidatePromoCodeResult>("/api/promo/validate", new ValidatePromoCodeRequest(plan.Id, PromoCodeBox.Text));
            if (result.IsValid)
            {
                // The "0.##" format prints at most two decimals and drops trailing zeros, so
                // 150.50 shows as 150.5 and 150.00 as 150.
                FinalAmountText.Text = $"Итог: {result.FinalAmount:0.##} {result.Currency}. Скидка: {result.DiscountAmount:0.##}.";
                SetStatus(result.Message);
            }
            else
            {
                FinalAmountText.Text = "";
                SetStatus(result.Message);
            }
        });
    }

    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            // RequireBusiness runs before the plan selection is checked, so with no business the
            // user sees that error first.
            var id = RequireBusiness();
            var plan = PlanCombo.SelectedItem as PlanChoice ?? throw new InvalidOperationException("Выберите тариф.");
            await SubmitManualPaymentRequestAsync(id, plan, PayerNameBox.Text, PayerPhoneBox.Text, PaymentNoteBox.Text, 0);
        });
    }

    /// <summary>
    /// Uses the same manual payment request as checkout; only the "Продление: " prefix on the note
    /// marks it as an extension.
    /// </summary>
    private async void ExtendPlan_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var id = RequireBusiness();
        var plan = PlanCombo.SelectedItem as PlanChoice ?? throw new InvalidOperationException("Выберите тариф для продления.");
        await SubmitManualPaymentRequestAsync(id, plan, PayerNameBox.Text, PayerPhoneBox.Text, "Продление: " + PaymentNoteBox.Text, 0);
    });

    private async void AddStoreSlot_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var id = RequireBusiness();
        var plan = PlanCombo.SelectedItem as PlanChoice ?? throw new InvalidOperationException("Выберите активный тариф.");
        // A plan whose id is Guid.Empty is rejected here before any request is sent.
        if (plan.Id == Guid.Empty)
        {
            throw new InvalidOperationException("Добавить магазин нельзя без активной подписки.");
        }

        // Passing 1 as addStoreSlots marks the request as an extra-store purchase and switches the
        // summary wording.
        await SubmitManualPaymentRequestAsync(id, plan, PayerNameBox.Text, PayerPhoneBox.Text, "Дополнительный магазин: " + PaymentNoteBox.Text, 1);
    });

    /// <summary>
    /// Payer name and phone are checked locally before any request is sent. The server result
    /// supplies the amount, currency and status shown in the summary. With addStoreSlots set to 1,
    /// for example, the first summary line reports the store addition with +1.
    /// </summary>
    private async Task SubmitManualPaymentRequestAsync(Guid id, PlanChoice plan, string payerName, string payerPhone, string referenceNote, int addStoreSlots = 0)
    {
        if (string.IsNullOrWhiteSpace(payerName) || string.IsNullOrWhiteSpace(payerPhone))
        {
            throw new InvalidOperationException("Введите имя и телефон плательщика для ручного подтверждения.");
        }

        var result = await PostAsync<CreateManualPaymentRequest, ManualPaymentSubmitResult>(
            "/api/launcher/manual-payment",
            new CreateManualPaymentRequest(id, plan.Id, payerName, payerPhone, referenceNote, addStoreSlots));

        string action = addStoreSlots > 0
            ? $"Заявка на добавление магазина отправлена (+{addStoreSlots} к оплаченным магазинам)."
            : "Заявка на оплату отправлена.";

        AccountStatusText.Text = $"{action}\n" +
            $"Тариф: {plan.Display}\n" +
            $"Сумма: {result.Request.Amount:0.##} {result.Request.Currency}\n" +
            $"Статус: {ManualPaymentStatusLabel(result.Request.Status)}\n" +
            $"Оплата: Dushanbe City Bank {CommercialBillingRules.PaymentNumber}\n" +
            $"Установка: {CommercialBillingRules.SetupPhone}";

        SetStatus(result.Message);
    }

    /// <summary>
    /// Does the same as the settings dialog's refresh-license button, but without closing a dialog
    /// first.
    /// </summary>
    private async void Status_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await RefreshAccountStatusAsync();
        SetStatus("Лицензия проверена и обновлена.");
    });
}

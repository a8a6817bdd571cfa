using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// The window's layout, which MainWindow.xaml would hold: no XAML compiler runs for this project,
/// so InitializeComponent builds the named elements in code and wires their handlers. Three
/// views (main, account, plans and payment) share the full surface; cashier mode shows only its
/// own surface with the launch and update buttons.
/// </summary>
public sealed partial class MainWindow
{
#nullable disable
    private Grid RootGrid;
    private StackPanel FullSurfaceButtons, MainView, AuthView, PaymentView, CashierView;
    private StackPanel UpdateProgressPanel, CredentialsPanel, GuidePanel;
    private TextBlock StatusText, LauncherVersionText, PaymentInstructionsText, ReleaseText, AccountStatusText, UpdateProgressText, CredentialsText, FinalAmountText;
    private Button InstallUpdateButton, CashierInstallUpdateButton, AuthContinueButton;
    private ProgressRing UpdateProgressRing;
    private ProgressBar UpdateProgressBar;
    private ComboBox PlanCombo;
    private ListView PlansList;
    private TextBox PayerNameBox, PayerPhoneBox, PaymentNoteBox, BusinessNameBox, OwnerNameBox, OwnerEmailBox, LoginEmailBox, PromoCodeBox;
    private PasswordBox OwnerPasswordBox, LoginPasswordBox;
    private CheckBox AgreeCheck, SkipGuideBox;
#nullable restore

    private void InitializeComponent()
    {
        static Button Action(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text, MinWidth = 200 };
            button.Click += click;
            return button;
        }

        static StackPanel Column(params UIElement[] children)
        {
            var panel = new StackPanel { Spacing = 10 };
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        static StackPanel Row(params UIElement[] children)
        {
            var panel = Column(children);
            panel.Orientation = Orientation.Horizontal;
            return panel;
        }

        static TextBlock Heading(string text) => new() { Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold };
        static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };

        StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        LauncherVersionText = new TextBlock();
        PaymentInstructionsText = Note("");
        ReleaseText = Note("");
        AccountStatusText = Note("");
        UpdateProgressText = Note("");
        CredentialsText = new TextBlock { IsTextSelectionEnabled = true };
        FinalAmountText = new TextBlock();
        InstallUpdateButton = Action("Установить", InstallUpdate_Click);
        CashierInstallUpdateButton = Action("Скачать и установить", InstallUpdate_Click);
        AuthContinueButton = Action("Продолжить", (_, _) => ShowView(LauncherView.Main));
        AuthContinueButton.Visibility = Visibility.Collapsed;
        UpdateProgressRing = new ProgressRing { Width = 20, Height = 20 };
        UpdateProgressBar = new ProgressBar { Minimum = 0, Maximum = 100 };
        PlanCombo = new ComboBox { Header = "Тариф", DisplayMemberPath = nameof(PlanChoice.Display), MinWidth = 320 };
        PlansList = new ListView
        {
            MaxHeight = 240,
            SelectionMode = ListViewSelectionMode.None,
            ItemTemplate = (DataTemplate)XamlReader.Load(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel Padding=\"0,4\">" +
                "<TextBlock Text=\"{Binding Display}\" FontWeight=\"SemiBold\"/><TextBlock Text=\"{Binding PriceLabel}\"/></StackPanel></DataTemplate>")
        };
        PayerNameBox = new TextBox { Header = "Имя плательщика" };
        PayerPhoneBox = new TextBox { Header = "Телефон плательщика" };
        PaymentNoteBox = new TextBox { Header = "Комментарий / номер перевода" };
        BusinessNameBox = new TextBox { Header = "Название магазина" };
        OwnerNameBox = new TextBox { Header = "Имя владельца" };
        OwnerEmailBox = new TextBox { Header = "Email владельца" };
        OwnerPasswordBox = new PasswordBox { Header = "Пароль" };
        LoginEmailBox = new TextBox { Header = "Email" };
        LoginPasswordBox = new PasswordBox { Header = "Пароль" };
        PromoCodeBox = new TextBox { Header = "Промокод", CharacterCasing = CharacterCasing.Upper };
        AgreeCheck = new CheckBox { Content = "Я принимаю условия Пользовательского соглашения" };
        SkipGuideBox = new CheckBox { Content = "Не показывать инструкцию по началу работы" };
        CredentialsPanel = Column(Heading("Учетные данные сотрудников"), CredentialsText);
        CredentialsPanel.Visibility = Visibility.Collapsed;
        GuidePanel = Column(
            Heading("Как начать"),
            Note("1. Нажмите «Продолжить», затем «Открыть LANDEVIO».\n2. Войдите как admin с временным паролем и смените его.\n3. Добавьте товары и остатки.\n4. Передайте кассиру логин cashier и включите режим кассы в launcher."));
        GuidePanel.Visibility = Visibility.Collapsed;
        UpdateProgressPanel = Column(Row(UpdateProgressRing, UpdateProgressText), UpdateProgressBar);
        UpdateProgressPanel.Visibility = Visibility.Collapsed;

        MainView = Column(
            Heading("LANDEVIO"),
            Note("Касса, склад, сроки годности и финансы магазина. Launcher проверяет лицензию, обновляет программу и открывает LANDEVIO."),
            Row(Action("Открыть LANDEVIO", PrimaryAction_Click), Action("Продлить тариф", RenewPlan_Click), Action("Промокод", (_, _) => ShowPromotionDialogAsync())),
            Heading("Обновления"),
            ReleaseText,
            Row(Action("Проверить обновление", CheckUpdate_Click), InstallUpdateButton));
        var agreementLink = new HyperlinkButton { Content = "Прочитать соглашение" };
        agreementLink.Click += ShowAgreement_Click;
        var registration = Column(
            Heading("Новый аккаунт: 3 месяца бесплатно"),
            BusinessNameBox, OwnerNameBox, OwnerEmailBox, OwnerPasswordBox,
            Row(AgreeCheck, agreementLink),
            SkipGuideBox,
            Action("Создать аккаунт и начать trial", RegisterTrial_Click),
            CredentialsPanel, AuthContinueButton, GuidePanel);
        var login = Column(Heading("Вход владельца"), LoginEmailBox, LoginPasswordBox, Action("Войти", Login_Click));
        registration.Width = login.Width = 420;
        AuthView = Row(registration, login);
        AuthView.Spacing = 48;
        PaymentView = Column(
            Heading("Тарифы"),
            PlansList,
            Action("Обновить тарифы", RefreshPlans_Click),
            PlanCombo,
            Row(PromoCodeBox, Action("Проверить промокод", ValidatePromo_Click), Action("Применить промокод", (_, _) => ShowPromotionDialogAsync())),
            FinalAmountText,
            Heading("Оплата"),
            PaymentInstructionsText,
            PayerNameBox, PayerPhoneBox, PaymentNoteBox,
            Row(Action("Отправить заявку на оплату", Checkout_Click), Action("Продлить", ExtendPlan_Click), Action("Добавить магазин", AddStoreSlot_Click)),
            Heading("Аккаунт"),
            AccountStatusText,
            Action("Проверить статус", Status_Click));
        CashierView = Column(
            Heading("Режим кассира"),
            Note("Доступны только запуск LANDEVIO и обновления. Настройки открываются по паролю launcher."),
            Action("Открыть LANDEVIO", OpenLandeVio_Click),
            CashierInstallUpdateButton);

        FullSurfaceButtons = Row(
            Action("Главная", (_, _) => ShowView(LauncherView.Main)),
            Action("Аккаунт", (_, _) => ShowView(LauncherView.Auth)),
            Action("Тарифы и оплата", (_, _) => ShowView(LauncherView.Payment)),
            Action("Режим кассы", CashierMode_Click));
        foreach (Button button in FullSurfaceButtons.Children)
            button.MinWidth = 0;
        var settingsButton = Action("Настройки", Settings_Click);
        settingsButton.MinWidth = 0;
        var header = new Grid { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Column(new TextBlock { Text = "LANDEVIO by MELVIVIK", FontSize = 28, FontWeight = FontWeights.Bold }, LauncherVersionText));
        var headerButtons = Row(FullSurfaceButtons, settingsButton);
        headerButtons.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(headerButtons, 1);
        header.Children.Add(headerButtons);

        var views = new Grid();
        foreach (var view in new UIElement[] { MainView, AuthView, PaymentView, CashierView })
            views.Children.Add(view);
        RootGrid = new Grid { Padding = new Thickness(24), RowSpacing = 16 };
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = height });
        var body = new ScrollViewer { Content = views };
        Grid.SetRow(body, 1);
        Grid.SetRow(UpdateProgressPanel, 2);
        Grid.SetRow(StatusText, 3);
        RootGrid.Children.Add(header);
        RootGrid.Children.Add(body);
        RootGrid.Children.Add(UpdateProgressPanel);
        RootGrid.Children.Add(StatusText);
        Content = RootGrid;
    }

    /// <summary>
    /// The cashier surface wins while cashier mode is on and full settings are not unlocked; the
    /// chosen view is remembered and shown again when the full surface returns.
    /// </summary>
    private void ShowView(LauncherView view)
    {
        currentView = view;
        var cashierSurface = cashierLauncherMode && !setupUnlocked;
        CashierView.Visibility = cashierSurface ? Visibility.Visible : Visibility.Collapsed;
        FullSurfaceButtons.Visibility = cashierSurface ? Visibility.Collapsed : Visibility.Visible;
        MainView.Visibility = !cashierSurface && view == LauncherView.Main ? Visibility.Visible : Visibility.Collapsed;
        AuthView.Visibility = !cashierSurface && view == LauncherView.Auth ? Visibility.Visible : Visibility.Collapsed;
        PaymentView.Visibility = !cashierSurface && view == LauncherView.Payment ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyLauncherSurface() => ShowView(currentView);

    private void SetStatus(string text) => StatusText.Text = text;
}

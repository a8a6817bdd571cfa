using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace LandeVio.App.WinUI;

/// <summary>
/// The window's layout, built in code where the XAML compiler would have built it from
/// MainWindow.xaml: the login card and the shift gate, the sidebar, header and footer around the
/// content host, and every panel with the controls that MainWindow.LayoutElements and
/// MainWindow.BoundLists declare. Lists get their rows from the window's collections, and each
/// nameless action button sits in its panel.
/// </summary>
public sealed partial class MainWindow
{
    // Controls the code reads that no other file declares.
    private ListView SaleHistoryList = new();
    private ListView CustomerList = new();
    private FrameworkElement RootElement => RootGrid;

    private void InitializeComponent()
    {
        Title = "LANDEVIO";
        CreateBoundLists();
        ConnectLayoutElements();
        var actions = CreateActionButtons();
        ButtonBase A(int index, string label)
        {
            actions[index].Content = label;
            return actions[index];
        }

        // Вход и смена
        LoginUserNameBox.Header = "Логин";
        LoginPasswordBox.Header = "Пароль";
        LoginPasswordReveal.Header = "Пароль";
        LoginPasswordReveal.Visibility = Visibility.Collapsed;
        PasswordRevealIcon.Glyph = "\uE7B3";
        PasswordRevealButton.Content = PasswordRevealIcon;
        PasswordRevealButton.VerticalAlignment = VerticalAlignment.Bottom;
        RememberMeCheckBox.Content = "Запомнить меня";
        LoginErrorText.Foreground = Res("LandeVioDangerBrush");
        LoginErrorText.TextWrapping = TextWrapping.Wrap;
        LoginErrorText.Visibility = Visibility.Collapsed;
        LoginBusyRing.Visibility = Visibility.Collapsed;
        LoginGateButton.Content = "Войти и синхронизировать";
        var password = new Grid { ColumnSpacing = 8 };
        password.ColumnDefinitions.Add(new ColumnDefinition());
        password.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        password.Children.Add(LoginPasswordBox);
        password.Children.Add(LoginPasswordReveal);
        Grid.SetColumn(PasswordRevealButton, 1);
        password.Children.Add(PasswordRevealButton);
        var loginButton = A(0, "Войти");
        loginButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        LoginShellPanel.Children.Add(Card(
            Heading("LANDEVIO", 28), LoginRoleHintText, LoginUserNameBox, password, RememberMeCheckBox, LoginErrorText,
            Row(loginButton, LoginGateButton, LoginBusyRing), A(1, "Забыли пароль?")));
        StartSessionGateButton.Content = "Начать смену";
        SessionGateTitleText.FontSize = 24;
        SessionGateTitleText.FontWeight = FontWeights.SemiBold;
        SessionGateText.TextWrapping = TextWrapping.Wrap;
        SessionGatePanel.Children.Add(Card(SessionGateTitleText, SessionGateText, StartSessionGateButton));
        SessionGatePanel.Visibility = Visibility.Collapsed;

        // Боковая панель, шапка, подвал
        NavList.ItemsSource = NavItems;
        NavList.DisplayMemberPath = "Label";
        LogoutButton.Content = "Выйти";
        SidebarPanel.Background = Res("LandeVioSurfaceSoftBrush");
        SidebarPanel.Padding = new Thickness(12);
        SidebarPanel.Child = Stack(Heading("LANDEVIO", 22), SidebarRoleText, NavList, LogoutButton);
        PageTitleText.FontSize = 22;
        PageTitleText.FontWeight = FontWeights.SemiBold;
        PageSubtitleText.Foreground = Res("LandeVioMutedTextBrush");
        HeaderBar.Padding = new Thickness(16, 8, 16, 8);
        HeaderBar.Child = Stack(PageTitleText, PageSubtitleText);
        OnlinePill.Background = Res("LandeVioPillBrush");
        OnlinePill.CornerRadius = new CornerRadius(10);
        OnlinePill.Padding = new Thickness(10, 2, 10, 2);
        OnlinePill.Child = SessionText;
        NotificationBadge.Background = Res("LandeVioDangerBrush");
        NotificationBadge.CornerRadius = new CornerRadius(8);
        NotificationBadge.Padding = new Thickness(6, 0, 6, 0);
        NotificationBadge.Visibility = Visibility.Collapsed;
        NotificationBadge.Child = NotificationBadgeText;
        NotificationButton.Content = Row(new FontIcon { Glyph = "\uEA8F" }, NotificationBadge);
        HeaderLoginButton.Content = "Войти";
        HeaderStartSessionButton.Content = "Начать смену";
        HeaderSyncButton.Content = "Синхронизировать";
        HeaderEndSessionButton.Content = "Закрыть смену";
        HeaderCheckoutButton.Content = "Оплата";
        LastSyncText.Foreground = Res("LandeVioMutedTextBrush");
        var sessionBar = new Border
        {
            Padding = new Thickness(16, 6, 16, 6),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Row(StoreContextText, OnlinePill, LastSyncText, ClockText, HeaderUserText, HeaderRoleText, NotificationButton,
                HeaderLoginButton, HeaderStartSessionButton, HeaderSyncButton, HeaderEndSessionButton, HeaderCheckoutButton)
        };
        LicenseGraceBanner.Background = Res("LandeVioWarnBrush");
        LicenseGraceBanner.Padding = new Thickness(16, 8, 16, 8);
        LicenseGraceBannerText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        LicenseGraceBannerText.TextWrapping = TextWrapping.Wrap;
        LicenseGraceBanner.Child = LicenseGraceBannerText;
        LicenseGraceBanner.Visibility = Visibility.Collapsed;
        FooterUserText.Foreground = Res("LandeVioMutedTextBrush");
        var footer = new Border { Padding = new Thickness(16, 4, 16, 4), Child = FooterUserText };

        // Главная
        var metrics = new GridView { ItemsSource = DashboardMetrics, ItemTemplate = RowTemplate(Orientation.Vertical, "Title", "Value", "Detail") };
        DashboardPanel.Children.Add(Scroll(
            metrics,
            Row(A(34, "Новая продажа"), A(35, "Приход товара"), A(36, "Добавить товар"), A(37, "Отчёты"),
                A(38, "Перемещения"), A(39, "Резервные копии"), A(40, "Товары"), A(41, "Продажи")),
            Heading("Последние продажи"), RowList(DashboardRecentSales, "First", "Second", "Third", "Fourth"),
            Heading("Заканчивается на складе"), RowList(DashboardLowStock, "First", "Second", "Third", "Fourth")));

        // Касса
        ScanBox.PlaceholderText = "Штрихкод, название или SKU";
        CategoryList.ItemsSource = ProductCategories;
        CategoryList.Height = 48;
        CategoryList.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
            "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><ItemsStackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
        CatalogList.ItemsSource = CatalogRows;
        CatalogList.ItemTemplate = RowTemplate(Orientation.Vertical, "Name", "PriceText", "StockText", "LocationText");
        var favorite = A(26, "В избранное");
        FollowSelection(CatalogList, item => (item as ProductRow)?.Product, favorite);
        var expiryAdd = A(25, "Добавить в чек");
        var expiryList = RowList(ExpiringSoonRows, "ProductName", "ExpiryText", "QuantityText", "DaysText");
        FollowSelection(expiryList, item => item, expiryAdd);
        ExpiryReminderPanel.Visibility = Visibility.Collapsed;
        ExpiryReminderPanel.Child = Stack(Heading("Скоро истекает срок"), expiryList, expiryAdd);
        var catalog = Stack(ScanBox, CategoryList, CatalogList,
            Row(A(23, "‹"), CatalogPageText, A(24, "›"), favorite, A(27, "Поиск"), A(28, "Сканер телефона")),
            StatusText, ExpiryReminderPanel);
        var cart = RowList(CartRows, "Name", "QuantityText", "UnitPriceText", "TotalText");
        var cartRemove = A(19, "Удалить");
        var cartMinus = A(20, "−");
        var cartPlus = A(21, "+");
        FollowSelection(cart, item => (item as CartRow)?.Line, cartRemove, cartMinus, cartPlus);
        DiscountButton.Content = "Скидка";
        OwnerWithdrawalButton.Content = "Забрать себе";
        ReturnButton.Content = "Возврат";
        PosCheckoutButton.Content = "Оплата";
        PosDebtPaymentButton.Content = "Оплата долга";
        PosChatButtonText.Text = "Чат";
        PosChatButton.Content = Row(new FontIcon { Glyph = "\uE8BD" }, PosChatButtonText);
        TotalText.FontSize = 32;
        TotalText.FontWeight = FontWeights.Bold;
        ActionFeedbackText.TextWrapping = TextWrapping.Wrap;
        SaleHistoryList.MaxHeight = 160;
        PosPanel.ColumnSpacing = 16;
        PosPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        PosPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        PosPanel.Children.Add(Scroll(catalog));
        var till = Scroll(
            Heading("Чек"), cart, Row(cartPlus, cartMinus, cartRemove, A(22, "Очистить"), A(29, "Новый чек")),
            Row(DiscountButton, OwnerWithdrawalButton, ReturnButton, A(18, "Итог")),
            SummaryText, TotalText, Row(PosCheckoutButton, PosDebtPaymentButton, PosChatButton),
            Heading("Строки последнего чека"), SaleHistoryList, ActionFeedbackText);
        Grid.SetColumn(till, 1);
        PosPanel.Children.Add(till);

        // Продажи
        SalesHistoryList.ItemsSource = SalesHistoryRows;
        SalesHistoryList.ItemTemplate = RowTemplate(Orientation.Horizontal, "TimeText", "ItemsText", "CountText", "TotalText");
        var returnFromHistory = A(30, "Возврат по чеку");
        FollowSelection(SalesHistoryList, item => item, returnFromHistory);
        SalesPanel.Children.Add(Scroll(returnFromHistory, SalesHistoryList));

        // Товары
        ProductSearchBox.PlaceholderText = "Поиск товара";
        ProductCatalogList.ItemsSource = ProductCatalogRows;
        ProductCatalogList.ItemTemplate = RowTemplate(Orientation.Horizontal, "Name", "Category", "StockText", "PriceText");
        var productFavorite = A(31, "Избранное");
        var productImage = A(32, "Фото");
        var productMeasurements = A(33, "Единицы измерения");
        FollowSelection(ProductCatalogList, item => (item as ProductRow)?.Product, productFavorite);
        FollowSelection(ProductCatalogList, item => item, productImage);
        FollowSelection(ProductCatalogList, item => (item as ProductRow)?.Product, productMeasurements);
        ProductsPanel.Children.Add(Scroll(ProductSearchBox, Row(productFavorite, productImage, productMeasurements), ProductCatalogList));

        // Склад
        EnterStockButton.Content = "Внести остатки";
        CsvImportButton.Content = "Импорт Excel/CSV";
        InventoryCorrectionButton.Content = "Корректировка";
        InventoryMeasurementsButton.Content = "Единицы измерения";
        TransferAddButton.Content = "Перемещение";
        InventoryList.ItemsSource = InventoryRows;
        InventoryList.ItemTemplate = RowTemplate(Orientation.Horizontal, "ProductName", "Batch", "Expiration", "Quantity", "Measurements");
        StockLocationList.ItemsSource = StockLocationRows;
        StockLocationList.ItemTemplate = RowTemplate(Orientation.Horizontal, "NameText", "TotalText", "WarehouseText", "FloorText");
        TransferList.ItemsSource = TransferRows;
        TransferList.ItemTemplate = RowTemplate(Orientation.Horizontal, "DateText", "ProductName", "RouteText", "QuantityText", "StatusText");
        var moveToFloor = A(17, "В торговый зал");
        FollowSelection(StockLocationList, item => (item as StockLocationRow)?.Product, moveToFloor);
        InventoryPanel.Children.Add(Scroll(
            Row(EnterStockButton, CsvImportButton, InventoryCorrectionButton, InventoryMeasurementsButton, TransferAddButton, moveToFloor),
            Heading("Партии"), InventoryList, Heading("Склад и торговый зал"), StockLocationList, Heading("Перемещения"), TransferList));

        // Поставщики
        SupplierAddButton.Content = "Добавить поставщика";
        SupplierInfoButton.Content = "Карточка";
        MarketplaceButton.Content = "Маркетплейс LANDEVIO";
        SupplierItemSearchBox.PlaceholderText = "Поиск в прайсе";
        SupplierItemAddButton.Content = "Добавить товар";
        SupplierItemEditButton.Content = "Изменить";
        SupplierItemRemoveButton.Content = "Убрать";
        SupplierInvoiceImportButton.Content = "Импорт прайса";
        SupplierList.ItemsSource = SupplierRows;
        SupplierList.DisplayMemberPath = "DisplayText";
        SupplierItemList.ItemsSource = SupplierItemRows;
        SupplierItemList.DisplayMemberPath = "DisplayText";
        _supplierPayableDetailList.DisplayMemberPath = "DisplayText";
        SuppliersPanel.Children.Add(Scroll(
            Row(SupplierAddButton, SupplierInfoButton, MarketplaceButton), SupplierList,
            SupplierItemSearchBox, Row(SupplierItemAddButton, SupplierItemEditButton, SupplierItemRemoveButton, SupplierInvoiceImportButton),
            SupplierItemList, Heading("Долги поставщикам"), _supplierPayableDetailList, MarketplaceSuggestionsHost));

        // Поставки
        PurchaseInvoiceButton.Content = "Новая накладная";
        PurchaseInvoiceImportButton.Content = "Импорт накладной";
        SupplierPayableList.ItemsSource = SupplierPayableRows;
        SupplierPayableList.DisplayMemberPath = "DisplayText";
        PurchasesPanel.Children.Add(Scroll(
            PurchaseSummaryLabel, Row(PurchaseInvoiceButton, PurchaseInvoiceImportButton),
            RowList(PurchaseRows, "DateText", "NumberText", "SupplierText", "LinesText", "TotalText"),
            Heading("Долги поставщикам"), SupplierPayableList, A(16, "Оплатить долг")));

        // Аналитика и финансы
        _analyticsCardsList.ItemTemplate = RowTemplate(Orientation.Vertical, "Title", "Value", "Detail");
        foreach (var bars in new[] { _monthlySalesList, _productSalesList, _supplierSalesList, _expiryRiskList })
            bars.ItemTemplate = RowTemplate(Orientation.Horizontal, "Label", "ValueText", "DetailText");
        _compareMetricList.ItemTemplate = RowTemplate(Orientation.Horizontal, "Metric", "FirstValue", "SecondValue", "WinnerText", "Recommendation");
        _supplierPayableList.DisplayMemberPath = "DisplayText";
        FinanceAddButton.Content = "Добавить запись";
        FinanceList.ItemsSource = FinanceEntryRows;
        FinanceList.ItemTemplate = RowTemplate(Orientation.Horizontal, "DateText", "KindText", "Category", "AmountText");
        var deleteFinance = A(12, "Удалить запись");
        FollowSelection(FinanceList, item => item, deleteFinance);
        CustomerDebtList.ItemsSource = CustomerDebtRows;
        CustomerDebtList.DisplayMemberPath = "DisplayText";
        CustomerList.ItemsSource = CustomerRows;
        CustomerList.ItemTemplate = RowTemplate(Orientation.Horizontal, "Name", "DetailText", "LoyaltyText");
        var customerSearch = new AutoSuggestBox { PlaceholderText = "Поиск клиента" };
        customerSearch.TextChanged += CustomerSearch_TextChanged;
        var addCustomer = new Button { Content = "Добавить клиента" };
        addCustomer.Click += AddCustomer_Click;
        var deleteCustomer = new Button { Content = "Удалить клиента" };
        deleteCustomer.Click += DeleteCustomer_Click;
        AnalyticsPanel.Children.Add(Scroll(
            Row(A(14, "Отчёт PDF"), A(15, "Отчёт Excel"), A(13, "Сравнить товары"), A(10, "Обновить операции")),
            _analyticsCardsList, Heading("Отчёты"), RowList(ReportRows), RowList(AnalyticsRows),
            Heading("Продажи по месяцам"), _monthlySalesList, Heading("Товары"), _productSalesList,
            Heading("Поставщики"), _supplierSalesList, Heading("Риск по срокам"), _expiryRiskList,
            ComparisonTitleText, ComparisonSummaryText, _compareMetricList, RowList(CompareRows),
            Heading("Особые операции"), _analyticsSpecialOperationList,
            Heading("Финансы за месяц"), Row(FinanceRevenueText, FinanceCostText, FinanceExpenseText, FinanceNetText),
            Row(FinanceAddButton, deleteFinance), FinanceList,
            Heading("Долги клиентов"), CustomerDebtList, A(11, "Принять оплату долга"),
            Heading("Клиенты"), customerSearch, Row(addCustomer, deleteCustomer), CustomerList,
            Heading("Долги поставщикам"), _supplierPayableList));

        // Сотрудники
        CashierDaysBox.Header = "Дней";
        CashierDaysBox.Width = 120;
        CashierDaysBox.Text = "7";
        CashiersPanel.Children.Add(Scroll(
            Row(CashierDaysBox, A(9, "Обновить")),
            Heading("Активные кассиры"), _activeCashierList, Heading("Аналитика кассиров"), _cashierAnalyticsList,
            Heading("Особые операции"), _specialOperationList, Heading("Журнал действий"), _auditRowsList));

        // Настройки
        DiscountFeatureCheckBox.Content = "Скидки на кассе";
        OwnerWithdrawalFeatureCheckBox.Content = "Забор товара владельцем";
        ReturnFeatureCheckBox.Content = "Возвраты на кассе";
        LoanSalesFeatureCheckBox.Content = "Продажа в долг";
        ResetDatabaseButton.Content = "Сбросить локальную базу";
        ErpSettingsCard.Child = Stack(Heading("Сеть магазинов"), Row(A(4, "Мои магазины"), A(5, "Добавить магазин")));
        AdminPanel.Children.Add(Scroll(
            Heading("Касса"), DiscountFeatureCheckBox, OwnerWithdrawalFeatureCheckBox, ReturnFeatureCheckBox, LoanSalesFeatureCheckBox,
            Heading("Администрирование"), Row(A(8, "Пользователи"), A(2, "Сменить пароль администратора"), A(3, "Ключ для LANDEVIO AI")),
            Row(A(6, "Диагностика"), A(7, "Резервные копии"), ResetDatabaseButton), ErpSettingsCard));

        // Разделы, которые наполняют свои построители
        CamerasPanel.Children.Add(CamerasPanelHost);
        RecommendationsPanel.Children.Add(RecommendationsPanelHost);
        ErpPanel.Children.Add(ErpPanelHost);
        ChatPanel.Children.Add(ChatPanelHost);

        var panels = new[]
        {
            DashboardPanel, ProductsPanel, SalesPanel, PosPanel, InventoryPanel, SuppliersPanel, PurchasesPanel,
            AnalyticsPanel, CashiersPanel, AdminPanel, CamerasPanel, RecommendationsPanel, ErpPanel, ChatPanel
        };
        foreach (var panel in panels)
        {
            panel.Padding = new Thickness(16);
            panel.Visibility = panel == DashboardPanel ? Visibility.Visible : Visibility.Collapsed;
            ContentHost.Children.Add(panel);
        }

        AppShell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AppShell.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            AppShell.RowDefinitions.Add(new RowDefinition { Height = height });
        SidebarPanel.Width = 220;
        Grid.SetRowSpan(SidebarPanel, 5);
        AppShell.Children.Add(SidebarPanel);
        foreach (var (element, row) in new (FrameworkElement, int)[] { (sessionBar, 0), (HeaderBar, 1), (LicenseGraceBanner, 2), (ContentHost, 3), (footer, 4) })
        {
            Grid.SetColumn(element, 1);
            Grid.SetRow(element, row);
            AppShell.Children.Add(element);
        }

        AppShell.Visibility = Visibility.Collapsed;
        SuccessOverlayText.FontSize = 28;
        SuccessOverlayText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        SuccessOverlay.Background = Res("LandeVioSuccessBrush");
        SuccessOverlay.CornerRadius = new CornerRadius(16);
        SuccessOverlay.Padding = new Thickness(32, 20, 32, 20);
        SuccessOverlay.HorizontalAlignment = HorizontalAlignment.Center;
        SuccessOverlay.VerticalAlignment = VerticalAlignment.Center;
        SuccessOverlay.IsHitTestVisible = false;
        SuccessOverlay.RenderTransform = SuccessOverlayScale;
        SuccessOverlay.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        SuccessOverlay.Child = SuccessOverlayText;
        SuccessOverlay.Visibility = Visibility.Collapsed;
        RootGrid.Background = Res("LandeVioSurfaceBrush");
        RootGrid.Children.Add(AppShell);
        RootGrid.Children.Add(LoginShellPanel);
        RootGrid.Children.Add(SessionGatePanel);
        RootGrid.Children.Add(SuccessOverlay);
        Content = RootGrid;
    }

    private static TextBlock Heading(string text, double size = 16)
        => new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Row(params UIElement[] children)
    {
        var row = Stack(children);
        row.Orientation = Orientation.Horizontal;
        return row;
    }

    private static ScrollViewer Scroll(params UIElement[] children) => new() { Content = Stack(children) };

    private static Grid Card(params UIElement[] children)
    {
        var card = new Border
        {
            Width = 420,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(12),
            Background = Res("LandeVioSurfaceSoftBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Stack(children)
        };
        var host = new Grid();
        host.Children.Add(card);
        return host;
    }

    private static ListView RowList(object items, params string[] columns)
        => new() { ItemsSource = items, ItemTemplate = columns.Length == 0 ? null : RowTemplate(Orientation.Horizontal, columns) };

    /// <summary>
    /// One text per bound property of the row, side by side or stacked; built with XamlReader
    /// because a DataTemplate cannot be assembled from code.
    /// </summary>
    private static DataTemplate RowTemplate(Orientation orientation, params string[] paths)
        => (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"
            + $"<StackPanel Orientation='{orientation}' Spacing='16' Padding='4'>"
            + string.Concat(paths.Select(path => $"<TextBlock Text='{{Binding {path}}}' TextWrapping='Wrap'/>"))
            + "</StackPanel></DataTemplate>");

    /// <summary>
    /// The row buttons read their row from Tag, so each carries the list's current selection.
    /// </summary>
    private static void FollowSelection(Selector list, Func<object?, object?> tag, params ButtonBase[] buttons)
        => list.SelectionChanged += (_, _) =>
        {
            foreach (var button in buttons) button.Tag = tag(list.SelectedItem);
        };
}

/*
 * Holds the main window's controls as fields and attaches the window's event handlers to them.
 * Every field starts with its own new control from its initializer. ConnectLayoutElements wires
 * those named controls, so each handler reaches the exact instance stored in its field.
 * CreateActionButtons builds a separate set of unnamed buttons, each with one Click handler, and
 * returns them as a read-only list. Both methods attach handlers on every call, so a second call
 * would make each affected event run its handler twice.
 */
namespace LandeVio.App.WinUI;

using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

public sealed partial class MainWindow : Window
{
    // Kabuk ve oturum kapısı
    private Grid RootGrid = new();
    /// <summary>
    /// Field initializers run before any constructor body, so each of these fields already holds
    /// its own new control when ConnectLayoutElements runs. If a field is later given a different
    /// control, that new control carries none of the handlers attached in ConnectLayoutElements.
    /// </summary>
    private Grid AppShell = new();
    private Grid SessionGatePanel = new();
    private Grid LoginShellPanel = new();
    private Border SuccessOverlay = new();
    private ScaleTransform SuccessOverlayScale = new();
    private TextBlock SuccessOverlayText = new();

    // Giriş formu
    private TextBox LoginUserNameBox = new();
    private ProgressRing LoginBusyRing = new();
    private TextBlock LoginErrorText = new();
    private CheckBox RememberMeCheckBox = new();
    private PasswordBox LoginPasswordBox = new();
    private TextBox LoginPasswordReveal = new();
    private Button PasswordRevealButton = new();
    private FontIcon PasswordRevealIcon = new();
    private TextBlock LoginRoleHintText = new();
    private TextBlock SessionGateTitleText = new();
    private TextBlock SessionGateText = new();
    private Button LoginGateButton = new();
    private Button StartSessionGateButton = new();

    // Yerleşim
    private Border SidebarPanel = new();
    private Border HeaderBar = new();
    private Border LicenseGraceBanner = new();
    private Grid ContentHost = new();
    private TextBlock StoreContextText = new();
    private TextBlock FooterUserText = new();
    private TextBlock ClockText = new();

    // Sayfalar
    private Grid DashboardPanel = new();
    private Grid ProductsPanel = new();
    private Grid SalesPanel = new();
    private Grid PosPanel = new();
    private Grid InventoryPanel = new();
    private Grid SuppliersPanel = new();
    private Grid PurchasesPanel = new();
    private Grid AnalyticsPanel = new();
    private Grid CashiersPanel = new();
    private Grid AdminPanel = new();
    private Grid CamerasPanel = new();
    private Grid RecommendationsPanel = new();
    private Grid ErpPanel = new();
    private Grid ChatPanel = new();
    private Grid ChatPanelHost = new();
    private Grid ErpPanelHost = new();
    private Grid RecommendationsPanelHost = new();
    private Grid CamerasPanelHost = new();

    // Ayarlar
    private Border ErpSettingsCard = new();
    private Button ResetDatabaseButton = new();
    private CheckBox DiscountFeatureCheckBox = new();
    private CheckBox OwnerWithdrawalFeatureCheckBox = new();
    private CheckBox ReturnFeatureCheckBox = new();
    private CheckBox LoanSalesFeatureCheckBox = new();

    // Kasiyer yönetimi ve raporlar
    private TextBox CashierDaysBox = new();
    private TextBlock ComparisonTitleText = new();
    private TextBlock ComparisonSummaryText = new();

    // Finans
    private ListView CustomerDebtList = new();
    private ListView FinanceList = new();
    private TextBlock FinanceNetText = new();
    private TextBlock FinanceExpenseText = new();
    private TextBlock FinanceCostText = new();
    private TextBlock FinanceRevenueText = new();
    private Button FinanceAddButton = new();

    // Satın alma ve tedarikçiler
    private ListView SupplierPayableList = new();
    private Button PurchaseInvoiceButton = new();
    private Button PurchaseInvoiceImportButton = new();
    private TextBlock PurchaseSummaryLabel = new();
    private ContentPresenter MarketplaceSuggestionsHost = new();
    private AutoSuggestBox SupplierItemSearchBox = new();
    private ListView SupplierItemList = new();
    private Button SupplierItemAddButton = new();
    private Button SupplierInvoiceImportButton = new();
    private Button SupplierItemEditButton = new();
    private Button SupplierItemRemoveButton = new();
    private ListView SupplierList = new();
    private Button MarketplaceButton = new();
    private Button SupplierInfoButton = new();
    private Button SupplierAddButton = new();

    // Stok
    private ListView TransferList = new();
    private ListView InventoryList = new();
    private ListView StockLocationList = new();
    private Button EnterStockButton = new();
    private Button TransferAddButton = new();
    private Button CsvImportButton = new();
    private Button InventoryCorrectionButton = new();
    private Button InventoryMeasurementsButton = new();

    // Kasa
    private Button PosDebtPaymentButton = new();
    private Button PosCheckoutButton = new();
    private TextBlock TotalText = new();
    private TextBlock SummaryText = new();
    private TextBlock StatusText = new();
    private TextBlock ActionFeedbackText = new();
    private GridView CatalogList = new();
    private Border ExpiryReminderPanel = new();
    private Button DiscountButton = new();
    private Button OwnerWithdrawalButton = new();
    private Button ReturnButton = new();
    private TextBlock CatalogPageText = new();
    private AutoSuggestBox ScanBox = new();
    private Button PosChatButton = new();
    private TextBlock PosChatButtonText = new();
    private ListView CategoryList = new();

    // Satışlar ve ürünler
    private ListView SalesHistoryList = new();
    private ListView ProductCatalogList = new();
    private AutoSuggestBox ProductSearchBox = new();

    // Üst çubuk ve kenar çubuğu
    private TextBlock LicenseGraceBannerText = new();
    private Border OnlinePill = new();
    private TextBlock LastSyncText = new();
    private Button NotificationButton = new();
    private Button HeaderLoginButton = new();
    private Button HeaderStartSessionButton = new();
    private Button HeaderSyncButton = new();
    private Button HeaderEndSessionButton = new();
    private Button HeaderCheckoutButton = new();
    private TextBlock HeaderUserText = new();
    private TextBlock HeaderRoleText = new();
    private Border NotificationBadge = new();
    private TextBlock NotificationBadgeText = new();
    private TextBlock SessionText = new();
    private TextBlock PageTitleText = new();
    private TextBlock PageSubtitleText = new();
    private ListView NavList = new();
    private Button LogoutButton = new();
    private TextBlock SidebarRoleText = new();

    /// <summary>
    /// Adlı öğelerin olaylarını ilgili işleyicilere bağlar.
    /// </summary>
    private void ConnectLayoutElements()
    {
        // The user name box, the password box and the plain-text reveal box share one key handler.
        // A key press therefore reaches the same code whichever of the three has focus, including
        // while the password is shown as text.
        LoginUserNameBox.KeyDown += LoginInput_KeyDown;
        LoginPasswordBox.KeyDown += LoginInput_KeyDown;
        LoginPasswordReveal.KeyDown += LoginInput_KeyDown;
        PasswordRevealButton.Click += TogglePasswordReveal_Click;
        // The gate's login and start-session buttons use the same handlers as HeaderLoginButton
        // and HeaderStartSessionButton further down. Logging in or starting a session goes through
        // one path whether it begins from the gate or from the header.
        LoginGateButton.Click += Login_Click;
        StartSessionGateButton.Click += StartSession_Click;

        ResetDatabaseButton.Click += ClearRecordsButton_Click;
        // Checked and Unchecked are both wired because a CheckBox raises only one of them per
        // change. Without Unchecked, turning a feature off would never reach
        // PosFeatureSetting_Changed. All four feature boxes share this handler, so every box and
        // both toggle directions arrive as the same call, with only the sender differing.
        DiscountFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        DiscountFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        OwnerWithdrawalFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        OwnerWithdrawalFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        ReturnFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        ReturnFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;
        LoanSalesFeatureCheckBox.Checked += PosFeatureSetting_Changed;
        LoanSalesFeatureCheckBox.Unchecked += PosFeatureSetting_Changed;

        FinanceAddButton.Click += AddFinanceEntry_Click;

        // CreatePurchaseInvoiceAsync is called with no arguments, so it cannot be attached to
        // Click directly. The async lambda adapts it to the (sender, args) shape and awaits it.
        // CreateActionButtons wraps the same method the same way.
        PurchaseInvoiceButton.Click += async (_, _) => await CreatePurchaseInvoiceAsync();
        PurchaseInvoiceImportButton.Click += ImportIncomingPurchaseInvoice_Click;
        SupplierItemSearchBox.TextChanged += SupplierItemSearch_TextChanged;
        // AddSupplierProductAsync, AddSupplierAsync and AddTransferAsync are attached directly as
        // method groups, so unlike CreatePurchaseInvoiceAsync they accept the (sender, args) pair
        // that Click passes.
        SupplierItemAddButton.Click += AddSupplierProductAsync;
        SupplierInvoiceImportButton.Click += ImportSupplierInvoice_Click;
        SupplierItemEditButton.Click += EditSupplierItem_Click;
        SupplierItemRemoveButton.Click += RemoveSupplierItem_Click;
        SupplierList.SelectionChanged += SupplierList_SelectionChanged;
        MarketplaceButton.Click += OpenMarketplace_Click;
        SupplierInfoButton.Click += SupplierInfo_Click;
        SupplierAddButton.Click += AddSupplierAsync;

        InventoryList.SelectionChanged += InventoryList_SelectionChanged;
        EnterStockButton.Click += EnterStock_Click;
        TransferAddButton.Click += AddTransferAsync;
        CsvImportButton.Click += MigrateInventoryBrandButton_Click;
        InventoryCorrectionButton.Click += EditInventory_Click;
        InventoryMeasurementsButton.Click += EditInventoryMeasurements_Click;

        PosDebtPaymentButton.Click += OpenCustomerDebtPaymentFromPos_Click;
        // Checkout can start from the point-of-sale panel and from the header, because
        // PosCheckoutButton and HeaderCheckoutButton both run Checkout_Click.
        PosCheckoutButton.Click += Checkout_Click;
        CatalogList.SelectionChanged += CatalogList_SelectionChanged;
        DiscountButton.Click += ApplyDiscount_Click;
        OwnerWithdrawalButton.Click += OwnerWithdrawal_Click;
        ReturnButton.Click += ReturnSelected_Click;
        // QuerySubmitted fires when the user submits the box, for example with Enter or by
        // choosing a suggestion. TextChanged fires on every edit, so typing and submitting reach
        // different handlers.
        ScanBox.QuerySubmitted += ScanBox_QuerySubmitted;
        ScanBox.TextChanged += ScanBox_TextChanged;
        PosChatButton.Click += PosChat_Click;
        CategoryList.SelectionChanged += CategoryList_SelectionChanged;

        ProductSearchBox.TextChanged += ProductSearch_TextChanged;

        NotificationButton.Click += Notifications_Click;
        HeaderLoginButton.Click += Login_Click;
        HeaderStartSessionButton.Click += StartSession_Click;
        HeaderSyncButton.Click += Synchronize_Click;
        HeaderEndSessionButton.Click += EndSession_Click;
        HeaderCheckoutButton.Click += Checkout_Click;
        NavList.SelectionChanged += NavList_SelectionChanged;
        LogoutButton.Click += Logout_Click;
    }

    /// <summary>
    /// Adsız eylem düğmelerini oluşturur ve işleyicilerine bağlar.
    /// </summary>
    private IReadOnlyList<ButtonBase> CreateActionButtons()
    {
        // Because this helper is static, it cannot capture this or any locals, so all a button
        // needs arrives as the handler argument. Each call makes a new Button with exactly one
        // Click handler and nothing else set.
        static Button Action(RoutedEventHandler handler)
        {
            var button = new Button();
            button.Click += handler;
            return button;
        }

        // The forgot-password link is a HyperlinkButton, which derives from ButtonBase but not
        // from Button, so it cannot come from Action. This is also why the returned list is typed
        // as ButtonBase rather than Button.
        var forgotPassword = new HyperlinkButton();
        forgotPassword.Click += ForgotPassword_Click;

        // Each call builds a fresh array of new controls with their handlers already attached. The
        // buttons have no names, so each one is known only by its position in this list. The
        // lambda entries wrap ChangeAdminPassword, CompareProducts and CreatePurchaseInvoiceAsync,
        // which are called with no arguments. The array is returned as IReadOnlyList, which offers
        // no setter, though a caller could still cast it back to an array.
        return new ButtonBase[]
        {
            Action(LoginSubmit_Click),
            forgotPassword,
            Action((_, _) => ChangeAdminPassword()),
            Action(GenerateAiPairingKey_Click),
            Action(OpenErpNetwork_Click),
            Action(AddStoreFromSettings_Click),
            Action(Diagnostics_Click),
            Action(BackupRestore_Click),
            Action(OpenUsers),
            Action(RefreshCashierAdmin_Click),
            Action(RefreshCashierAdmin_Click),
            Action(AcceptCustomerDebtPayment_Click),
            Action(DeleteFinanceEntry_Click),
            Action((_, _) => CompareProducts()),
            Action(ExportPdfReport_Click),
            Action(ExportExcelReport_Click),
            Action(PaySupplierDebt_Click),
            Action(MoveToFloor_Click),
            Action(TransactionSummary_Click),
            Action(CartRemove_Click),
            Action(CartQtyMinus_Click),
            Action(CartQtyPlus_Click),
            Action(ClearCart_Click),
            Action(CatalogPrevPage_Click),
            Action(CatalogNextPage_Click),
            Action(ExpiryReminderAdd_Click),
            Action(ToggleFavorite_Click),
            Action(Search_Click),
            Action(PairPhoneScanner_Click),
            Action(NewReceipt_Click),
            Action(ReturnFromHistory_Click),
            Action(ToggleFavorite_Click),
            Action(PickProductImage_Click),
            Action(ShowMeasurements_Click),
            Action(NewSale_Click),
            Action(async (_, _) => await CreatePurchaseInvoiceAsync()),
            Action(AddProduct_Click),
            Action(GoToReports_Click),
            Action(GoToTransfers_Click),
            Action(BackupRestore_Click),
            Action(GoToProducts_Click),
            Action(GoToSales_Click)
        };
    }
}

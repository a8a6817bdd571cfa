/*
 * Holds the main window's shared state and its startup path. Small switch helpers map reorder
 * flags, reorder priorities and insight severities to Russian labels and brush resource keys. The
 * fields hold the in-memory catalog, sales, cart, camera, chat, ERP and face data, and get-only
 * observable collections feed the bound UI. The constructor opens the local SQLite stores and the
 * HTTP sync client, builds the window, starts the background bridges, and runs the first refresh
 * and role check before starting its timers. CreateLocalSnapshot and SnapshotUsers package the
 * in-memory lists into a ReferenceDataSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Net.NetworkInformation;
using LibVLCSharp.Shared;
using LandeVio.Application.Recommendations;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.Importing;
using LandeVio.Application.ProductPresentation;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Application.FaceRecognition;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using LandeVio.Launcher.WinUI;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{

    /// <summary>
    /// Returns a resource key name, not a brush object. LowStock and NormalStock share the warn
    /// key, and any value not listed falls back to the muted key.
    /// </summary>
    private static string FlagBrush(ReorderFlag flag) => flag switch
    {
        ReorderFlag.NearStockout => "LandeVioDangerBrush",
        ReorderFlag.SlowMoving => "LandeVioMutedTextBrush",
        ReorderFlag.LowStock => "LandeVioWarnBrush",
        ReorderFlag.FastMoving => "LandeVioAccentBrush",
        ReorderFlag.NormalStock => "LandeVioWarnBrush",
        _ => "LandeVioMutedTextBrush"
    };

    /// <summary>
    /// Any priority without a Russian label falls back to its enum name through ToString, so a
    /// value added later still shows readable text.
    /// </summary>
    private static string PriorityLabel(ReorderPriority priority) => priority switch
    {
        ReorderPriority.Critical => "Критично",
        ReorderPriority.High => "Высокий",
        ReorderPriority.Medium => "Средний",
        ReorderPriority.Low => "Низкий",
        _ => priority.ToString()
    };

    /// <summary>
    /// Keys follow the same order as the labels: Critical is danger, High is warn, Medium is accent
    /// and Low is muted, with muted as the fallback.
    /// </summary>
    private static string PriorityBrush(ReorderPriority priority) => priority switch
    {
        ReorderPriority.Critical => "LandeVioDangerBrush",
        ReorderPriority.High => "LandeVioWarnBrush",
        ReorderPriority.Medium => "LandeVioAccentBrush",
        ReorderPriority.Low => "LandeVioMutedTextBrush",
        _ => "LandeVioMutedTextBrush"
    };

    /// <summary>
    /// Same fallback as PriorityLabel: a severity missing from the switch shows its enum name.
    /// </summary>
    private static string SeverityLabel(InsightSeverity severity) => severity switch
    {
        InsightSeverity.Critical => "Критично",
        InsightSeverity.Warning => "Внимание",
        InsightSeverity.Advice => "Совет",
        InsightSeverity.Info => "Инфо",
        _ => severity.ToString()
    };

    /// <summary>
    /// Unlike the priority mapping, the lowest level, Info, gets its own info key; only values
    /// missing from the switch get the muted key.
    /// </summary>
    private static string SeverityBrush(InsightSeverity severity) => severity switch
    {
        InsightSeverity.Critical => "LandeVioDangerBrush",
        InsightSeverity.Warning => "LandeVioWarnBrush",
        InsightSeverity.Advice => "LandeVioAccentBrush",
        InsightSeverity.Info => "LandeVioInfoBrush",
        _ => "LandeVioMutedTextBrush"
    };

    /// <summary>
    /// lastVisitorFlushUtc starts at MinValue, which lies before any real time, so any elapsed-time
    /// check against it gives a span longer than any interval.
    /// </summary>
    private readonly object visitorHourGate = new();
    private DateTimeOffset lastVisitorFlushUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// volatile makes a newly assigned list reference visible across threads at once; it does not
    /// make reading or changing the list's contents thread-safe.
    /// </summary>
    private volatile List<StoreCamera> relayCameras = new();
    private readonly Dictionary<Guid, CameraRelaySession> cameraRelaySessions = new();
    private readonly List<CameraPoller> activeCameraPollers = new();
    private readonly Dictionary<Guid, Ellipse> cameraListDots = new();
    private List<StoreCamera> cameras = new();
    /// <summary>
    /// The camera grid opens at size 4; the toggle buttons that change the size are kept in
    /// cameraGridSizeButtons.
    /// </summary>
    private int cameraGridSize = 4;
    private readonly List<ToggleButton> cameraGridSizeButtons = new();
    private double videoZoom = 1d;
    private IReadOnlyList<ChatThreadDto> chatThreads = Array.Empty<ChatThreadDto>();
    /// <summary>
    /// A HashSet rejects repeated sequence numbers, because Add returns false for a value already
    /// present.
    /// </summary>
    private readonly HashSet<long> chatSeenSeqs = new();
    private ErpTab erpActiveTab = ErpTab.Network;
    private IReadOnlyList<StoreDto> erpDisabledStores = Array.Empty<StoreDto>();
    /// <summary>
    /// The ERP dashboard period starts at 7 days. Each period button is kept with its own day count
    /// in erpDashboardPeriodButtons.
    /// </summary>
    private int erpDashboardDays = 7;
    /// <summary>
    /// These tuple lists keep each generated control next to the store, line or product it stands
    /// for, so reading a checked box or a price box needs no extra lookup.
    /// </summary>
    private readonly List<(ToggleButton Button, int Days)> erpDashboardPeriodButtons = new();
    private readonly List<(CheckBox Check, Guid StoreId, ReplenishmentLineDto Line)> erpReplenishChecks = new();
    private readonly List<(Guid ProductId, string Name, TextBox PriceBox)> erpPriceItems = new();
    private readonly List<(CheckBox Check, Guid StoreId)> erpPriceStoreChecks = new();
    /// <summary>
    /// Starts true, so the face templates count as stale before any load. faceEnrolledCount starts
    /// at -1, which no real count, including zero, can equal.
    /// </summary>
    private volatile bool faceTemplatesDirty = true;
    private volatile IReadOnlyList<FaceTemplateRecord> enrolledFaceRecords = Array.Empty<FaceTemplateRecord>();
    private volatile IReadOnlyList<PersonTemplates> enrolledFaceTemplates = Array.Empty<PersonTemplates>();
    private volatile int faceEnrolledCount = -1;
    private readonly List<(CheckBox Check, ReorderSuggestion Item)> recoOrderChecks = new();
    private readonly Guid cashierId = Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa");
    /// <summary>
    /// A new id is made for each window instance, so each run of the window gets its own session.
    /// </summary>
    private readonly Guid sessionId = Guid.NewGuid();
    /// <summary>
    /// Each service gets its own UnitConversionService instance rather than a shared one.
    /// </summary>
    private readonly SaleService saleService = new(new UnitConversionService());
    private readonly InventoryService inventoryService = new(new UnitConversionService());
    private readonly InventoryImportService inventoryImportService = new();
    private readonly ReportService reportService = new();
    private readonly List<SaleTransaction> completedSales = new();
    private readonly List<AuditEvent> auditEvents = new();
    private readonly List<AuditEvent> currentCartAuditEvents = new();
    /// <summary>
    /// Ordinal comparison treats names that differ only in letter case as different entries.
    /// </summary>
    private readonly HashSet<string> submittedCatalogNames = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, IReadOnlyList<InventoryMovement>> currentLineMovements = new();
    /// <summary>
    /// Unlike the readonly current-cart collections above, the held-cart fields can be assigned
    /// whole new collections.
    /// </summary>
    private List<AuditEvent> heldCartAuditEvents = new();
    private Dictionary<Guid, IReadOnlyList<InventoryMovement>> heldLineMovements = new();
    private List<Product> products = new();
    private List<Supplier> suppliers = new();
    private List<SupplierCatalogItem> supplierItems = new();
    private List<PurchaseInvoice> purchaseInvoices = new();
    private List<InventoryLot> lots = new();
    private List<UserAccount> users = new();
    private List<SaleLine> currentLines = new();
    private List<SaleLine> heldLines = new();
    private decimal selectedQuantity = 1m;
    private string lastActionMessage = "Готово к работе: выберите товар, единицу и количество.";
    private bool returnFeatureEnabled = true;
    private string selectedCategory = "Все товары";
    /// <summary>
    /// Both due times start at MinValue, so a due-time check against the current time passes the
    /// first time it runs. The backoff starts at zero.
    /// </summary>
    private DateTimeOffset nextAutoFlushUtc = DateTimeOffset.MinValue;
    private TimeSpan autoFlushBackoff = TimeSpan.Zero;
    private DateTimeOffset nextReferencePullUtc = DateTimeOffset.MinValue;
    private List<Customer> customers = new();
    private List<FinanceEntry> financeEntries = new();
    private List<CustomerDebtAccount> customerDebts = new();
    private List<SupplierPayable> supplierPayables = new();
    private List<StockTransfer> transfers = new();
    private string activePanelTag = "dashboard";
    /// <summary>
    /// Runs as a field initializer, so the scanner token is loaded or created once per window,
    /// before the constructor body runs.
    /// </summary>
    private readonly string scannerBridgeToken = LoadOrCreateScannerToken();
    private readonly HashSet<Guid> processedPhoneSaleIds = new();
    /// <summary>
    /// Maps a phone sale id to the task that produces its acknowledgement. Dictionary and HashSet
    /// are not thread-safe by themselves.
    /// </summary>
    private readonly Dictionary<Guid, Task<PhoneSaleAck>> phoneSaleInFlight = new();
    private readonly object phoneSaleGate = new();

    /// <summary>
    /// The ObservableCollection constructor copies the service's categories in at construction
    /// time.
    /// </summary>
    public ObservableCollection<string> ProductCategories { get; } = new(ProductPresentationService.Categories);
    /// <summary>
    /// Each collection is get-only, so the instance bound in XAML is never replaced; adding or
    /// removing rows raises CollectionChanged, and that is how the view learns of updates.
    /// </summary>
    public ObservableCollection<DashboardMetricRow> DashboardMetrics { get; } = new();
    public ObservableCollection<DashboardTableRow> DashboardRecentSales { get; } = new();
    public ObservableCollection<DashboardTableRow> DashboardLowStock { get; } = new();
    public ObservableCollection<ProductRow> CatalogRows { get; } = new();
    public ObservableCollection<CartRow> CartRows { get; } = new();
    public ObservableCollection<InventoryRow> InventoryRows { get; } = new();
    public ObservableCollection<string> ReportRows { get; } = new();
    public ObservableCollection<string> AnalyticsRows { get; } = new();
    public ObservableCollection<string> CompareRows { get; } = new();
    public ObservableCollection<AnalyticsCardRow> AnalyticsCards { get; } = new();
    public ObservableCollection<MetricBarRow> MonthlySalesRows { get; } = new();
    public ObservableCollection<MetricBarRow> ProductSalesRows { get; } = new();
    public ObservableCollection<MetricBarRow> SupplierSalesRows { get; } = new();
    public ObservableCollection<MetricBarRow> ExpiryRiskRows { get; } = new();
    public ObservableCollection<ComparisonMetricRow> CompareMetricRows { get; } = new();
    public ObservableCollection<SupplierRow> SupplierRows { get; } = new();
    public ObservableCollection<SupplierItemRow> SupplierItemRows { get; } = new();
    public ObservableCollection<PurchaseRow> PurchaseRows { get; } = new();
    public ObservableCollection<string> AuditRows { get; } = new();
    public ObservableCollection<string> SpecialOperationRows { get; } = new();
    public ObservableCollection<string> CashierAnalyticsRows { get; } = new();
    public ObservableCollection<string> ActiveCashierRows { get; } = new();
    public ObservableCollection<NavItemRow> NavItems { get; } = new();
    public ObservableCollection<ProductRow> ProductCatalogRows { get; } = new();
    public ObservableCollection<SaleSummaryRow> SalesHistoryRows { get; } = new();
    public ObservableCollection<CustomerRow> CustomerRows { get; } = new();
    public ObservableCollection<FinanceRow> FinanceEntryRows { get; } = new();
    public ObservableCollection<CustomerDebtRow> CustomerDebtRows { get; } = new();
    public ObservableCollection<SupplierPayableRow> SupplierPayableRows { get; } = new();
    public ObservableCollection<TransferRow> TransferRows { get; } = new();
    public ObservableCollection<StockLocationRow> StockLocationRows { get; } = new();
    public ObservableCollection<ExpiryReminderRow> ExpiringSoonRows { get; } = new();

    /// <summary>
    /// licenseGraceUntilUtc is optional; a grace banner is shown only when a value is passed.
    /// </summary>
    public MainWindow(DateTimeOffset? licenseGraceUntilUtc = null)
    {
        // CreateDirectory does nothing if the LANDEVIO folder already exists, so each start can
        // call it without a check.
        var appDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO");
        Directory.CreateDirectory(appDataFolder);
        var context = RuntimeStoreContext.Load(appDataFolder);
        businessId = context.BusinessId;
        storeId = context.StoreId;
        localDbPath = context.LocalDatabasePath;
        deviceId = DeviceIdentity.GetOrCreate();
        // The journal, local store and operational store all get the same connection string, so
        // all three work on one SQLite file.
        var connectionString = "Data Source=" + localDbPath;
        localStore = new SqliteLocalLandeVioStore(connectionString);
        salesJournal = new SqliteSalesJournal(connectionString);
        operationalStore = new SqliteOperationalStore(connectionString);
        // The API address can be overridden through LANDEVIO_API_URL. Each sync request times out
        // after 30 seconds.
        syncClient = new HttpCentralSyncClient(new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("LANDEVIO_API_URL") ?? "https://backend.example/store-api"),
            Timeout = TimeSpan.FromSeconds(30)
        });
        // The default account is built before any UI exists, so code that reads currentUser always
        // finds an object.
        currentUser = new UserAccount(cashierId, storeId, "cashier", "Кассир", UserRole.Cashier, true, PasswordHasher.Hash("cashier123"));

        // InitializeComponent creates the named XAML elements, so the login boxes, CategoryList
        // and StoreContextText can only be used after this call.
        InitializeComponent();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "landevio.ico"));
        LandeVioWindowSizing.Apply(this, "pos", 1600d, 950d, 1100d, 700d);
        StartDesktopScannerBridge();
        StartCameraRelay();
        StartCameraAnalytics();
        StartFaceTracking();
        LoadPosFeatureSettings();
        LoginUserNameBox.Text = string.Empty;
        LoginPasswordBox.Password = string.Empty;
        CategoryList.SelectedIndex = 0;

        // A blank or missing name falls back to the store id in N format, which is 32 hex digits
        // with no hyphens.
        var storeName = LandeVio.Application.AlphaMode.IsEnabled
            ? LandeVio.Application.AlphaMode.StoreName
            : Environment.GetEnvironmentVariable("LANDEVIO_STORE_NAME");
        StoreContextText.Text = string.IsNullOrWhiteSpace(storeName) ? $"Магазин: {storeId:N}" : "Магазин: " + storeName;
        AppWindow.Closing += AppWindow_Closing;

        // RefreshAll fills the views first, and ApplyRoleAccess then sets what the current role
        // may use.
        RefreshAll(null);
        ApplyRoleAccess();
        if (licenseGraceUntilUtc is { } graceUntilUtc)
        {
            ShowLicenseGraceBanner(graceUntilUtc);
        }

        // DispatcherTimer ticks on the UI thread, so the clock text can be set directly. The
        // format shows day.month.year and 24-hour time.
        var clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clockTimer.Tick += (_, _) =>
        {
            ClockText.Text = DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm:ss");
        };
        clockTimer.Start();

        // Every 20 seconds the tick starts the pending-flush and reference-pull methods without
        // awaiting them. The license refresh runs only when LicenseGate.IsRequired is true.
        var syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        syncTimer.Tick += (_, _) =>
        {
            TryAutoFlushPendingAsync();
            if (LicenseGate.IsRequired)
            {
                LicenseGate.TryBackgroundLicenseRefresh();
            }

            TryPeriodicReferencePullAsync();
        };
        syncTimer.Start();

        // If Content is not a FrameworkElement, neither the startup handler nor the key handler is
        // attached.
        if (Content is FrameworkElement root)
        {
            root.Loaded += async (_, _) =>
            {
                // Loaded can fire more than once. The flag is set before the first await, so a
                // second Loaded that comes while startup is still running also returns early.
                if (startupInitialized)
                {
                    return;
                }

                startupInitialized = true;
                try
                {
                    await InitializeOfflineStoreAsync();
                    ScanBox.Focus(FocusState.Programmatic);
                    root.Focus(FocusState.Programmatic);
                }
                catch (Exception ex)
                {
                    // If offline startup throws, the window stays usable: it shows an offline
                    // session, reports the error message and applies role access again.
                    SessionText.Text = "Офлайн-сессия активна";
                    ShowAction("Стартовый вход пропущен: " + ex.Message);
                    ApplyRoleAccess();
                }
            };
            root.KeyDown += Root_KeyDown;
        }
    }

    /// <summary>
    /// Passes the in-memory lists as they are, except lots, which come through
    /// LotsWithOpenCartMovementsReverted, and users, which come through SnapshotUsers. The
    /// checkpoint reads UtcNow twice, so the two times can differ by a few ticks.
    /// </summary>
    private LandeVio.Application.ReferenceDataSnapshot CreateLocalSnapshot()
    {
        return new LandeVio.Application.ReferenceDataSnapshot(
            products,
            suppliers,
            supplierItems,
            purchaseInvoices,
            LotsWithOpenCartMovementsReverted(),
            SnapshotUsers(),
            new SyncCheckpoint(storeId, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
            transfers);
    }

    /// <summary>
    /// Keeps only users of this store and drops user names that repeat without regard to case,
    /// keeping the first in list order; for example, "Anna" and "anna" give one entry. If a user is
    /// logged in and no kept entry has the current user's Id, the current user is added. With no
    /// users at all, only the logged-in user remains.
    /// </summary>
    private IReadOnlyList<UserAccount> SnapshotUsers()
    {
        var snapshot = users
            .Where(x => x.StoreId == storeId)
            .GroupBy(x => x.UserName, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
        if (userLoggedIn && snapshot.All(x => x.Id != currentUser.Id))
        {
            snapshot.Add(currentUser);
        }

        return snapshot;
    }

}

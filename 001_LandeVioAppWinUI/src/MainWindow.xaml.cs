/*
 * Holds the main window's state as fields. These cover the tick and backoff constants,
 * cancellation sources and cross-thread flags of the camera analytics, camera relay and
 * face-tracking loops. They also hold nullable references to the controls of the camera, video,
 * chat, ERP, attendance and recommendation panels, with flags marking each panel as built or
 * loading. Alongside these sit the store, sales journal, sync client, identifiers and session
 * flags of the point of sale. The reset password is the only member that computes a value, and it
 * reads an environment variable on every access.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using Microsoft.Win32;
using Microsoft.Windows.Storage.Pickers;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Border = Microsoft.UI.Xaml.Controls.Border;
using UISize = Windows.Foundation.Size;
using LandeVio.Application.Analytics;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using System.Text.Json;
using System.Threading;
using WinRT.Interop;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using LibVlcMedia = LibVLCSharp.Shared.Media;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Timing is counted in ticks of 300 ms, so a backoff unit of 10 ticks spans 3 seconds, and the
    /// cap of 10 units spans 30 seconds.
    /// </summary>
    private const int CameraAnalyticsTickMs = 300;
    private const int CameraAnalyticsBackoffUnitTicks = 10;
    private const int CameraAnalyticsMaxBackoffSteps = 10;
    /// <summary>
    /// Analytics frames are 160×120, a 4:3 frame of 19,200 pixels, kept far smaller than the face
    /// frames.
    /// </summary>
    private const int AnalyticsFrameWidth = 160;
    private const int AnalyticsFrameHeight = 120;

    /// <summary>
    /// Marked volatile, so a read on one thread sees the latest write made on another instead of a
    /// stale cached value.
    /// </summary>
    private volatile StoreCamera? analyticsCamera;
    private volatile bool cameraAnalyticsReset;
    private CancellationTokenSource? cameraAnalyticsCts;
    /// <summary>
    /// The per-hour visitor tally keeps the bucket start, the running count and the part already
    /// flushed. A closed hour and its count are held apart from the current bucket.
    /// </summary>
    private DateTimeOffset visitorHourBucketUtc;
    private int visitorHourCount;
    private int visitorHourFlushedCount;
    private bool visitorHourSeedPending;
    private DateTimeOffset pendingClosedHourUtc;
    private int pendingClosedHourCount;
    private TextBlock? cameraVisitorsTodayText;

    /// <summary>
    /// Relay ticks are ten times longer than analytics ticks at 3000 ms each, so the cap of 10
    /// backoff ticks is 30 seconds.
    /// </summary>
    private const int CameraRelayTickMs = 3000;
    private const int CameraRelayMaxBackoffTicks = 10;

    /// <summary>
    /// These are volatile for the same cross-thread visibility as the analytics camera and reset
    /// flag.
    /// </summary>
    private volatile bool cameraRelayReset;
    private volatile bool relayRegistryPushed;
    private CancellationTokenSource? cameraRelayCts;

    /// <summary>
    /// Like every reference-typed field here, these control references are nullable and hold null
    /// until assigned, so any code that reads them must allow for null.
    /// </summary>
    private bool camerasPanelBuilt;
    private bool suppressCameraSelection;
    private bool cameraGridMode;
    private ListView? cameraListView;
    private ToggleButton? cameraGridToggle;
    private Grid? cameraViewHost;
    private TextBlock? cameraViewHeaderName;
    private Border? cameraHeaderBadge;
    private Ellipse? cameraHeaderDot;
    private TextBlock? cameraHeaderBadgeText;

    private bool vlcProbed;
    private bool vlcAvailable;
    /// <summary>
    /// The LibVLC instance, player, media and view are nullable and default to null, so any code
    /// that touches playback has to handle them being absent.
    /// </summary>
    private LibVLCSharp.Shared.LibVLC? libVlc;
    private LibVLCSharp.Shared.MediaPlayer? mediaPlayer;
    private LibVlcMedia? currentMedia;
    private LibVLCSharp.Platforms.Windows.VideoView? videoView;
    private StoreCamera? videoCamera;
    private bool videoIsPlaybackMode;
    private int videoGeneration;
    private Action<CameraStatus>? videoStatusRender;
    private Border? videoOverlay;
    private ProgressRing? videoOverlayRing;
    private TextBlock? videoOverlayText;
    private Border? videoRecordPanel;
    private CalendarDatePicker? videoDatePicker;
    private TimePicker? videoTimePicker;
    private ComboBox? videoDurationBox;
    private ToggleButton? videoLiveToggle;
    private ToggleButton? videoRecordToggle;
    private TextBlock? videoZoomLabel;

    /// <summary>
    /// Chat limits are a body length of 2000 and a page of at most 200 entries.
    /// </summary>
    private const int PosChatMaxBodyLength = 2000;
    private const int PosChatPageLimit = 200;

    private bool chatPanelBuilt;
    private bool chatThreadsLoading;
    private bool chatMessagesFetching;
    private bool chatThreadsLoadedOnce;
    private Guid? chatSelectedThreadId;
    /// <summary>
    /// This is a long, so sequence values beyond the int range still fit.
    /// </summary>
    private long chatMaxSeenSeq;

    private Button? chatBackButton;
    private TextBlock? chatThreadsStatus;
    private StackPanel? chatThreadsPanel;
    private TextBlock? chatHeaderTitle;
    private TextBlock? chatComposeError;
    private StackPanel? chatMessagesPanel;
    private ScrollViewer? chatMessagesScroll;
    private TextBox? chatMessageBox;
    private Button? chatSendButton;

    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread it was created on, so handlers run
    /// there and can touch the chat controls directly.
    /// </summary>
    private DispatcherTimer? chatUnreadTimer;
    private DispatcherTimer? chatThreadTimer;

    private bool erpPanelBuilt;
    private bool erpChainLoading;
    private LandeVio.Application.Erp.ChainSummaryDto? erpChain;
    private TextBlock? erpHeaderStats;
    private TextBlock? erpHeaderBest;

    /// <summary>
    /// Each of the six ERP tabs pairs a toggle button with a section grid of the same name:
    /// dashboard, network, replenish, search, prices and transfers.
    /// </summary>
    private ToggleButton? erpTabDashboardButton;
    private ToggleButton? erpTabNetworkButton;
    private ToggleButton? erpTabReplenishButton;
    private ToggleButton? erpTabSearchButton;
    private ToggleButton? erpTabPricesButton;
    private ToggleButton? erpTabTransfersButton;
    private Grid? erpDashboardSection;
    private Grid? erpNetworkSection;
    private Grid? erpReplenishSection;
    private Grid? erpSearchSection;
    private Grid? erpPricesSection;
    private Grid? erpTransfersSection;

    private bool erpTransfersLoading;
    private TextBlock? erpTransfersStatus;
    private StackPanel? erpTransfersList;

    private bool erpDashboardLoading;
    private LandeVio.Application.Erp.ErpAnalyticsSummaryDto? erpDashboardData;
    private Guid? erpDashboardSelectedStoreId;
    private TextBlock? erpDashboardStatus;
    private StackPanel? erpDashboardContent;

    private TextBlock? erpNetworkStatus;
    private VariableSizedWrapGrid? erpCardGrid;

    private ComboBox? erpWarehouseCombo;
    private TextBlock? erpReplenishStatus;
    private StackPanel? erpReplenishResults;
    private Button? erpReplenishApplyButton;

    private TextBox? erpSearchBox;
    private TextBlock? erpSearchStatus;
    private StackPanel? erpSearchResults;

    private TextBox? erpPriceSearchBox;
    private TextBlock? erpPriceStatus;
    private StackPanel? erpPriceLinesPanel;
    private StackPanel? erpPriceStoresPanel;

    /// <summary>
    /// Face tracking ticks every 500 ms, so its backoff unit of 6 ticks also spans 3 seconds,
    /// matching the analytics unit, and it is capped at 10 units.
    /// </summary>
    private const int FaceTrackingTickMs = 500;
    private const int FaceTrackingBackoffUnitTicks = 6;
    private const int FaceTrackingMaxBackoffSteps = 10;
    /// <summary>
    /// At 640×480 the face frame has four times the width and height of the analytics frame, which
    /// is sixteen times the pixels (307,200 against 19,200).
    /// </summary>
    private const int FaceFrameWidth = 640;
    private const int FaceFrameHeight = 480;
    /// <summary>
    /// This is a fraction, so 0.15 means 15 percent.
    /// </summary>
    private const double FaceCropPadding = 0.15;

    /// <summary>
    /// These are volatile like the analytics fields, so a camera or enrollment set on one thread is
    /// seen promptly by code reading it on another.
    /// </summary>
    private volatile StoreCamera? faceCamera;
    private volatile bool faceTrackingReset;
    private CancellationTokenSource? faceTrackingCts;
    private volatile FaceEnrollmentCapture? faceEnrollment;
    private SqliteFaceStore? faceStoreInstance;

    private Border? faceAttendanceCard;
    private StackPanel? faceAttendanceList;
    private TextBlock? faceAttendanceEmptyText;
    private TextBlock? faceCameraStatusLine;
    private ToggleButton? faceDayTodayButton;
    private ToggleButton? faceDayYesterdayButton;
    private bool faceShowYesterday;

    private bool marketplaceSuggestionsLoading;

    /// <summary>
    /// The recommendation look-back windows are counted in days: 90 for reorders and 30 for
    /// insights.
    /// </summary>
    private const int RecoReorderWindowDays = 90;
    private const int RecoInsightsWindowDays = 30;

    private bool recommendationsPanelBuilt;
    private bool recommendationsLoading;
    private TextBlock? recoStatusText;
    private Border? recoMainCard;
    private ToggleButton? recoOrderTabButton;
    private ToggleButton? recoInsightsTabButton;
    private StackPanel? recoOrderSection;
    private StackPanel? recoInsightsSection;
    private Border? recoOrderSummaryCard;
    private StackPanel? recoOrderGroupsPanel;
    private StackPanel? recoInsightsListPanel;
    private Button? recoCreateDraftButton;

    /// <summary>
    /// These fields are readonly, so the identifiers, database path, stores, journal and sync
    /// client can only be assigned at declaration or in a constructor. They then stay fixed for the
    /// window's lifetime.
    /// </summary>
    private readonly Guid businessId;
    private readonly Guid storeId;
    private readonly string localDbPath;
    private readonly SqliteLocalLandeVioStore localStore;
    private readonly SqliteSalesJournal salesJournal;
    private readonly HttpCentralSyncClient syncClient;
    private Product? selectedProduct;
    private UnitKind selectedUnit;
    private Discount? currentDiscount;
    private string? previousAuditHash;
    private bool startupInitialized;
    private bool discountFeatureEnabled;
    private bool ownerWithdrawalFeatureEnabled;
    private bool loanSalesEnabled;
    private bool updatingFeatureSettings;
    private int successAnimationVersion;
    private UserAccount? currentUser;
    private bool userLoggedIn;
    private bool cashierSessionStarted;
    private bool cashierSessionClosed;
    private bool closeConfirmed;
    private bool closePromptActive;
    private readonly string deviceId;
    private int lastKnownPendingSyncCount;
    private int outboxPushInFlight;
    private bool autoFlushBusy;
    private bool referencePullBusy;
    private readonly SqliteOperationalStore operationalStore;
    private bool suppressNavSelection;
    private UserRole? navBuiltForRole;
    private int catalogPage;
    /// <summary>
    /// The catalog is paged in groups of 12. Expiry warnings use a 90-day horizon.
    /// </summary>
    private const int CatalogPageSize = 12;
    private const int PosExpiryWarningDays = 90;
    private string productCatalogFilter = "";
    private string customerFilter = "";
    private string supplierItemFilter = "";
    private DesktopScannerBridge? scannerBridge;
    private bool checkoutInFlight;
    /// <summary>
    /// The reset password is set on this machine (LANDEVIO_RESET_PASSWORD). With none set, no typed
    /// password matches and the database is never cleared.
    /// </summary>
    private static string? ResetDatabasePassword => Environment.GetEnvironmentVariable("LANDEVIO_RESET_PASSWORD") is { Length: > 0 } password ? password : null;
}

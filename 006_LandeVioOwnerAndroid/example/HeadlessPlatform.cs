using System.Collections.Concurrent;
using System.Reflection;
using LandeVio.Owner.Android;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace LandeVio.Owner.Example;

/// <summary>
/// Stand-in for the Android host, on a plain .NET process with no screen: it provides what the
/// platform would (device, network, files, app version, the main thread, a dispatcher, a window
/// with handlers, and the system dialogs) and opens the app's window through MauiProgram and App.
/// Dialogs are answered from <see cref="Answers"/> in order (none left: cancel; alerts: OK), and
/// every dialog's title and message is written to <see cref="Dialogs"/>. Start it, and touch its
/// pages, on <see cref="MainLoop"/>'s thread, as the device does on its main thread.
/// </summary>
public sealed class HeadlessPlatform
{
    public Queue<string?> Answers { get; } = new();
    public List<string> Dialogs { get; } = [];
    public required HostConnectivity Network { get; init; }
    public required MauiApp MauiApp { get; init; }
    public required Window Window { get; init; }

    public static HeadlessPlatform Start(string dataDirectory, string appVersion = "1.0.0", NetworkAccess network = NetworkAccess.Internet)
    {
        DispatcherProvider.SetCurrent(new MainDispatcherProvider());
        var connectivity = new HostConnectivity { NetworkAccess = network };
        Provide(typeof(DeviceInfo), new HostDeviceInfo());
        Provide(typeof(Connectivity), connectivity);
        Provide(typeof(FileSystem), new HostFileSystem(dataDirectory));
        Provide(typeof(AppInfo), new HostAppInfo(appVersion));
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [(Func<bool>)(() => MainLoop.IsMainThread), (Action<Action>)(action => MainLoop.Enqueue(action))]);

        var mauiApp = MauiProgram.CreateMauiApp();
        var dialogs = new HostDialogs();
        var context = new MauiContext(new HostServices(mauiApp.Services, dialogs));
        var application = (Microsoft.Maui.Controls.Application)mauiApp.Services.GetRequiredService<IApplication>();
        // As on the device, the application has its handler before its window is made.
        var applicationHandler = new HostHandler<IApplication>();
        applicationHandler.SetMauiContext(context);
        ((IElement)application).Handler = applicationHandler;
        // A page the platform shows gets a handler; the window's own page gets one once the window has its.
        application.PageAppearing += (_, page) => { if (page.Parent is not Microsoft.Maui.Controls.Window) Attach(page, context); };
        var window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
        var windowHandler = new HostHandler<IWindow>();
        windowHandler.SetMauiContext(context);
        ((IElement)window).Handler = windowHandler;
        Attach(window.Page, context);
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) Attach(window.Page, context); };
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        var platform = new HeadlessPlatform { MauiApp = mauiApp, Window = window, Network = connectivity };
        dialogs.Platform = platform;
        return platform;
    }

    private static void Provide(Type essentials, object implementation) =>
        essentials.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);

    private static void Attach(Page? page, IMauiContext context)
    {
        if (page is null || page.Handler is not null) return;
        var handler = new HostHandler<IView>();
        handler.SetMauiContext(context);
        page.Handler = handler;
    }

    /// <summary>The page on top of whatever root the window shows now.</summary>
    public Page CurrentPage => Window.Page switch
    {
        Shell shell => shell.CurrentPage,
        NavigationPage navigation => navigation.CurrentPage,
        var page => page!,
    };

    /// <summary>The texts a user would see on the current page: labels, buttons and entries.</summary>
    public static IEnumerable<string> Texts(IVisualTreeElement root) =>
        root.GetVisualTreeDescendants().Select(e => e switch
        {
            Label { IsVisible: true } label => label.Text,
            Button button => "[" + button.Text + "]",
            Entry entry => "<" + (string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text) + ">",
            _ => null,
        }).Where(t => !string.IsNullOrWhiteSpace(t))!;

    private sealed class HostDialogs
    {
        public HeadlessPlatform? Platform;

        /// <summary>An alert is shown and taken with its accept button.</summary>
        public bool Alert(string title, string? message)
        {
            Platform!.Dialogs.Add(title + ": " + message);
            return true;
        }

        /// <summary>A prompt or a choice takes the next answer; with none left it is cancelled.</summary>
        public string? Answer(string title, string? message, string? cancel)
        {
            Platform!.Dialogs.Add(title + ": " + message);
            return Platform.Answers.Count > 0 ? Platform.Answers.Dequeue() : cancel;
        }
    }

    private sealed class HostServices(IServiceProvider app, HostDialogs dialogs) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>((_, a) =>
                Task.FromResult(dialogs.Alert(a.Title, a.Message))),
            "Microsoft.Maui.Controls.DisplayActionSheet" => new Func<Page, ActionSheetArguments, Task<string>>((_, a) =>
                Task.FromResult(dialogs.Answer(a.Title, string.Join(" | ", a.Buttons), a.Cancel)!)),
            "Microsoft.Maui.Controls.DisplayPrompt" => new Func<Page, PromptArguments, Task<string>>((_, a) =>
                Task.FromResult(dialogs.Answer(a.Title, a.Message, null)!)),
            _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType}.");
    }

    /// <summary>
    /// A handler with no native view; for a navigation page it reports each requested stack as shown.
    /// </summary>
    private sealed class HostHandler<T>() : ElementHandler<T, object>(new PropertyMapper<T, HostHandler<T>>(),
        new CommandMapper<T, HostHandler<T>>
        {
            [nameof(IStackNavigation.RequestNavigation)] = (_, view, request) =>
                ((IStackNavigation)view!).NavigationFinished(((NavigationRequest)request!).NavigationStack),
        }), IViewHandler where T : class, IElement
    {
        protected override object CreatePlatformElement() => new();
        public bool HasContainer { get; set; }
        public object? ContainerView => null;
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }

    private sealed class MainDispatcherProvider : IDispatcherProvider
    {
        private static readonly MainDispatcher Dispatcher = new();
        public IDispatcher GetForCurrentThread() => Dispatcher;
    }

    private sealed class MainDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => !MainLoop.IsMainThread;
        public bool Dispatch(Action action) { MainLoop.Enqueue(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
        public IDispatcherTimer CreateTimer() => new Timer(this);

        private sealed class Timer(MainDispatcher dispatcher) : IDispatcherTimer
        {
            private System.Threading.Timer? timer;
            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => timer is not null;
            public event EventHandler? Tick;
            public void Start() => timer ??= new System.Threading.Timer(_ => dispatcher.Dispatch(() => { Tick?.Invoke(this, EventArgs.Empty); if (!IsRepeating) Stop(); }),
                null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            public void Stop() { timer?.Dispose(); timer = null; }
        }
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "headless";
        public string Manufacturer => "LandeVio";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    private sealed class HostFileSystem(string appData) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(appData, "cache");
        public string AppDataDirectory => appData;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    private sealed class HostAppInfo(string version) : IAppInfo
    {
        public string PackageName => "tj.landevio.owner";
        public string Name => "LandeVio";
        public string VersionString => version;
        public Version Version => Version.Parse(version);
        public string BuildString => "1";
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}

/// <summary>The network as the platform reports it; set <see cref="NetworkAccess"/> to go offline.</summary>
public sealed class HostConnectivity : IConnectivity
{
    public NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>
/// The device's main thread: one thread runs every UI callback and every continuation posted to it.
/// </summary>
public sealed class MainLoop : SynchronizationContext
{
    private static readonly MainLoop Instance = new();
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    private readonly Thread thread;

    private MainLoop()
    {
        thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true, Name = "main" };
        thread.Start();
    }

    public static bool IsMainThread => Thread.CurrentThread == Instance.thread;

    public static void Enqueue(Action action) => Instance.Post(_ => action(), null);

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    /// <summary>Runs <paramref name="work"/> on the main thread; its awaits come back there.</summary>
    public static Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Instance.Post(async _ =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        return done.Task;
    }
}

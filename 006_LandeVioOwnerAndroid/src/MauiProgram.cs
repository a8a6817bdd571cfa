namespace LandeVio.Owner.Android;

/// <summary>
/// The app's start: builds the MAUI app with its services; the platform host calls this first.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            // The Android head bundles the icon font under this file name.
            .ConfigureFonts(fonts => fonts.AddFont("MaterialSymbolsOutlined.ttf", UI.IconFont));

        builder.Services.AddSingleton<IMobileLocalStore>(_ => new FileMobileLocalStore(Path.Combine(FileSystem.AppDataDirectory, "landevio")));
        builder.Services.AddSingleton<SessionState>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<SnapshotStore>();
        builder.Services.AddSingleton<OfflineQueue>();
        builder.Services.AddSingleton<AppUpdater>();
        builder.Services.AddSingleton<ChatUnreadPoller>();
        builder.Services.AddSingleton<CatalogAssist>();

        var app = builder.Build();
        AppServices.Init(app.Services);
        return app;
    }
}

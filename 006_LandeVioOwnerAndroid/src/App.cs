namespace LandeVio.Owner.Android;

/// <summary>
/// Opens the first screen: the last session's root when a token is saved (with its cached
/// snapshot, so it opens without a connection), else the login screen.
/// </summary>
public sealed class App : Microsoft.Maui.Controls.Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var session = AppServices.Get<SessionState>();
        // A store switch drops the cached screens, so one store's figures never show under another.
        SessionState.SharedStateReset = () => AppServices.Get<IMobileLocalStore>().ClearOwnerAnalyticsCache();
        if (string.IsNullOrWhiteSpace(session.AccessToken)) return new Window(AppRoot.Create(RootKind.Login));

        AppServices.Get<SnapshotStore>().TryLoadCached();
        return new Window(AppRoot.Create(session.LastMode == "pos" ? RootKind.Pos : RootKind.Owner));
    }
}

using LandeVio.Application.Billing;

namespace LandeVio.Owner.Android;

/// <summary>
/// Asks the cloud for the latest release of this app and compares it with the installed version.
/// </summary>
public sealed class AppUpdater(ApiClient api)
{
    public const string Channel = "android";

    public Task<AppReleaseDto?> CheckAsync() => api.GetAsync<AppReleaseDto>($"/api/mobile/releases/latest?channel={Channel}");

    public bool IsNewer(AppReleaseDto release) =>
        Version.TryParse(release.Version, out var latest)
        && Version.TryParse(AppInfo.Current.VersionString, out var installed)
        && latest > installed;
}

using System.Text.Json;
using LandeVio.Application.Billing;

namespace LandeVio.App.WinUI;

/// <summary>
/// The licence as the launcher caches it in %LOCALAPPDATA%\LANDEVIO\landevio-license.json (004's
/// LicenseCache.Save, web JSON); only the fields the gate reads.
/// </summary>
public sealed record CachedLicense(Guid BusinessId, Guid StoreId, DateTimeOffset ValidUntilUtc, DateTimeOffset OfflineValidUntilUtc);

/// <summary>
/// Allowed, or refused with the reason shown in LicenseBlockedWindow. GraceUntilUtc is set while
/// the window runs on the offline grace after an expiry.
/// </summary>
public sealed record LicenseDecision(bool Allowed, DateTimeOffset? GraceUntilUtc, string Message, CachedLicense? License);

/// <summary>
/// The POS window's licence gate. The launcher buys, refreshes and caches the licence; the window
/// decides from that cache the way the launcher does: usable while both expiries are ahead, then
/// through 002's offline grace, then refused.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// How often the background refresh reads the cache again while the window runs.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "landevio-license.json");
    private static DateTimeOffset checkedAtUtc;

    public static LicenseDecision? Current { get; private set; }

    /// <summary>
    /// Raised when a later check refuses the licence the window was opened with.
    /// </summary>
    public static event Action<string>? Refused;

    /// <summary>
    /// True once the start has been decided, so the running window keeps the licence in force.
    /// </summary>
    public static bool IsRequired => Current is not null;

    public static LicenseDecision Check()
    {
        checkedAtUtc = DateTimeOffset.UtcNow;
        return Current = Decide(Read(CachePath), checkedAtUtc);
    }

    public static LicenseDecision Decide(CachedLicense? license, DateTimeOffset nowUtc)
    {
        if (license is null)
            return new LicenseDecision(false, null, "Лицензия не найдена на этом компьютере. Откройте LANDEVIO через LANDEVIO Launcher и войдите под аккаунтом магазина.", null);
        if (nowUtc <= license.ValidUntilUtc && nowUtc <= license.OfflineValidUntilUtc)
            return new LicenseDecision(true, null, "Лицензия действует.", license);
        return LicenseOfflineGracePolicy.IsWithinGrace(license.ValidUntilUtc, license.OfflineValidUntilUtc, nowUtc, out var graceUntilUtc)
            ? new LicenseDecision(true, graceUntilUtc, $"Лицензия работает офлайн до {graceUntilUtc.LocalDateTime:g}.", license)
            : new LicenseDecision(false, null, $"Лицензия истекла, офлайн-период закончился {graceUntilUtc.LocalDateTime:g}. Подключитесь к интернету и обновите лицензию в LANDEVIO Launcher.", license);
    }

    /// <summary>
    /// A missing or damaged cache file counts as no licence.
    /// </summary>
    public static CachedLicense? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void TryBackgroundLicenseRefresh()
    {
        if (DateTimeOffset.UtcNow - checkedAtUtc >= RecheckInterval)
            Recheck();
    }

    /// <summary>
    /// A finished sync is a moment the launcher may have refreshed the cache, so it is read again
    /// at once.
    /// </summary>
    public static void RefreshValidationCacheAfterSync() => Recheck();

    private static void Recheck()
    {
        var decision = Check();
        if (!decision.Allowed)
            Refused?.Invoke(decision.Message);
    }
}

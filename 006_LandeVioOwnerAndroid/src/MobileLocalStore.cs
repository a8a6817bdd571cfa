/*
 * Declares the device-side storage contract. It covers plain key-value settings and whole-list
 * load and save for products, pending sales and pending scans. It also covers JSON cache entries
 * with their update time and a reset of the owner analytics cache, plus enums for app mode, root
 * screen, bridge link state and update progress.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using System.Net.Http;
using System.Net.Http.Json;

namespace LandeVio.Owner.Android;

public interface IMobileLocalStore
{
    string? GetValue(string key);
    void SetValue(string key, string value);
    void Remove(string key);
    List<ProductDto> LoadProducts();
    /// <summary>
    /// Save methods take the full list, so callers load, change and write back the whole
    /// collection.
    /// </summary>
    void SaveProducts(List<ProductDto> products);
    List<PendingMobileSale> LoadPendingSales();
    void SavePendingSales(List<PendingMobileSale> sales);
    List<PendingScan> LoadPendingScans();
    void SavePendingScans(List<PendingScan> scans);

    string? GetCache(string key);
    void SetCache(string key, string json);
    DateTimeOffset? GetCacheUpdatedAt(string key);

    void ClearOwnerAnalyticsCache();
}

public enum MobileMode
{
    Login,
    Owner,
    CashierPos
}

public enum RootKind
{
    Login,
    Owner,
    Pos
}

public static class SessionEventKind
{
    public const string Start = "start";
    public const string End = "end";
}

public enum BridgeLinkStatus
{
    Unchecked,
    Connected,
    Failed
}

public enum UpdateState
{
    Idle,
    Available,
    Downloading,
    ReadyToInstall,
    UpToDate,
    Failed
}

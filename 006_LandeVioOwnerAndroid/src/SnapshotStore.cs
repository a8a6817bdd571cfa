using System.Text.Json;
using LandeVio.Application;

namespace LandeVio.Owner.Android;

/// <summary>
/// The store's reference data (products, suppliers, lots) as the last login or refresh brought it,
/// kept on the device so the app can open without a connection.
/// </summary>
public sealed class SnapshotStore(ApiClient api, IMobileLocalStore localStore, SessionState session)
{
    private const string CacheKey = "reference_snapshot";

    private ReferenceDataSnapshot? current;

    public IEnumerable<SupplierDto> Suppliers => current?.Suppliers ?? [];
    public IEnumerable<ProductDto> Products => current?.Products ?? [];

    public void Apply(ReferenceDataSnapshot snapshot)
    {
        current = snapshot;
        localStore.SetCache(CacheKey, JsonSerializer.Serialize(snapshot, ApiClient.JsonOptions));
    }

    /// <summary>
    /// Loads the saved snapshot when none is held yet; false when there is none to load.
    /// </summary>
    public bool TryLoadCached()
    {
        if (current is not null) return true;
        var json = localStore.GetCache(CacheKey);
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            current = JsonSerializer.Deserialize<ReferenceDataSnapshot>(json, ApiClient.JsonOptions);
        }
        catch (JsonException)
        {
            return false;
        }
        return current is not null;
    }

    /// <summary>
    /// Fetches the store's snapshot again; without <paramref name="force"/> only when none is held.
    /// A refresh that fails keeps the snapshot already held.
    /// </summary>
    public async Task RefreshAsync(bool force)
    {
        if (!force && TryLoadCached()) return;
        try
        {
            var fresh = await api.GetAsync<ReferenceDataSnapshot>($"/api/mobile/snapshot?storeId={session.StoreId}");
            if (fresh is not null) Apply(fresh);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or JsonException)
        {
        }
    }
}

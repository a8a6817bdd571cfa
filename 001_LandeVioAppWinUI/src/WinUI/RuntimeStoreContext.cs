namespace LandeVio.App.WinUI;

/// <summary>
/// Which business and store this window serves, and where that store's local database lives.
/// The launcher (and OpenStorePos for another store) passes the ids in LANDEVIO_BUSINESS_ID and
/// LANDEVIO_STORE_ID; a window started without them serves the store of the cached licence. Each
/// store keeps its own database, so two stores' windows never share one file.
/// </summary>
public sealed record RuntimeStoreContext(Guid BusinessId, Guid StoreId, string LocalDatabasePath)
{
    public static RuntimeStoreContext Load(string appDataFolder)
    {
        var licence = LicenseGate.Current?.License;
        var businessId = Guid.TryParse(Environment.GetEnvironmentVariable("LANDEVIO_BUSINESS_ID"), out var business) ? business : licence?.BusinessId ?? Guid.Empty;
        var storeId = Guid.TryParse(Environment.GetEnvironmentVariable("LANDEVIO_STORE_ID"), out var store) ? store : licence?.StoreId ?? Guid.Empty;
        var storeFolder = Path.Combine(appDataFolder, "stores", storeId.ToString("N"));
        Directory.CreateDirectory(storeFolder);
        return new RuntimeStoreContext(businessId, storeId, Path.Combine(storeFolder, "landevio-local.db"));
    }
}

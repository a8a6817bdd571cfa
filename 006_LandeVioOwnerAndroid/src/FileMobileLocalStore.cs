using System.Text.Json;

namespace LandeVio.Owner.Android;

/// <summary>
/// <see cref="IMobileLocalStore"/> on plain files under one folder: a file per setting, a file per
/// cached answer (its write time is the cache's age) and a file per list.
/// </summary>
public sealed class FileMobileLocalStore : IMobileLocalStore
{
    private readonly string valuesDir;
    private readonly string cacheDir;
    private readonly string root;
    private readonly object gate = new();

    public FileMobileLocalStore(string root)
    {
        this.root = root;
        valuesDir = Path.Combine(root, "values");
        cacheDir = Path.Combine(root, "cache");
        Directory.CreateDirectory(valuesDir);
        Directory.CreateDirectory(cacheDir);
    }

    public string? GetValue(string key) => Read(Path.Combine(valuesDir, key));
    public void SetValue(string key, string value) => Write(Path.Combine(valuesDir, key), value);
    public void Remove(string key) { lock (gate) File.Delete(Path.Combine(valuesDir, key)); }

    public List<ProductDto> LoadProducts() => LoadList<ProductDto>("products.json");
    public void SaveProducts(List<ProductDto> products) => SaveList("products.json", products);
    public List<PendingMobileSale> LoadPendingSales() => LoadList<PendingMobileSale>("pending_sales.json");
    public void SavePendingSales(List<PendingMobileSale> sales) => SaveList("pending_sales.json", sales);
    public List<PendingScan> LoadPendingScans() => LoadList<PendingScan>("pending_scans.json");
    public void SavePendingScans(List<PendingScan> scans) => SaveList("pending_scans.json", scans);

    public string? GetCache(string key) => Read(Path.Combine(cacheDir, key + ".json"));
    public void SetCache(string key, string json) => Write(Path.Combine(cacheDir, key + ".json"), json);

    public DateTimeOffset? GetCacheUpdatedAt(string key)
    {
        var path = Path.Combine(cacheDir, key + ".json");
        return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero) : null;
    }

    public void ClearOwnerAnalyticsCache()
    {
        lock (gate)
        {
            foreach (var file in Directory.GetFiles(cacheDir)) File.Delete(file);
        }
    }

    private List<T> LoadList<T>(string name) =>
        Read(Path.Combine(root, name)) is { } json ? JsonSerializer.Deserialize<List<T>>(json, ApiClient.JsonOptions) ?? [] : [];

    private void SaveList<T>(string name, List<T> items) =>
        Write(Path.Combine(root, name), JsonSerializer.Serialize(items, ApiClient.JsonOptions));

    private string? Read(string path)
    {
        lock (gate) return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    private void Write(string path, string text)
    {
        lock (gate) File.WriteAllText(path, text);
    }
}

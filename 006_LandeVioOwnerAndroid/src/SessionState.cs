using System.Text.Json;
using LandeVio.Domain;

namespace LandeVio.Owner.Android;

/// <summary>
/// Who is signed in, to which business and store, and where the cloud API is. The token and the
/// session's names are kept in the local store, so a restart opens the last session.
/// </summary>
public sealed class SessionState
{
    private const string TokenKey = "access_token";
    private const string SessionKey = "session";
    private const string LastModeKey = "last_mode";
    private const string DeviceIdKey = "device_id";

    private readonly IMobileLocalStore store;
    private string lastMode;

    /// <summary>
    /// Set by whoever holds state shared across screens; called when a login switches the store.
    /// </summary>
    public static Action? SharedStateReset;

    public SessionState(IMobileLocalStore store)
    {
        this.store = store;
        AccessToken = store.GetValue(TokenKey);
        lastMode = store.GetValue(LastModeKey) ?? "owner";
        if (store.GetValue(SessionKey) is { } json && JsonSerializer.Deserialize<Saved>(json, ApiClient.JsonOptions) is { } saved)
        {
            (OwnerName, BusinessName, BusinessId, StoreId, StoreName, Role) =
                (saved.OwnerName, saved.BusinessName, saved.BusinessId, saved.StoreId, saved.StoreName, saved.Role);
        }
    }

    /// <summary>
    /// The cloud API's address, from LANDEVIO_API_URL.
    /// </summary>
    public string ApiUrl { get; set; } =
        (Environment.GetEnvironmentVariable("LANDEVIO_API_URL") ?? "https://central.example/store-api").Trim().TrimEnd('/');

    public string? AccessToken { get; private set; }
    public string OwnerName { get; set; } = string.Empty;
    public string BusinessName { get; set; } = string.Empty;
    public Guid BusinessId { get; set; }
    public Guid StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public IReadOnlyList<string> DisabledFeatures { get; set; } = [];

    /// <summary>"owner" or "pos": the root the next start opens.</summary>
    public string LastMode
    {
        get => lastMode;
        set { lastMode = value; store.SetValue(LastModeKey, value); }
    }

    /// <summary>
    /// A stable id for this installation, made on first use.
    /// </summary>
    public string DeviceId()
    {
        var id = store.GetValue(DeviceIdKey);
        if (string.IsNullOrWhiteSpace(id))
        {
            id = Guid.NewGuid().ToString("N");
            store.SetValue(DeviceIdKey, id);
        }
        return id;
    }

    public Task SaveTokenAsync(string token)
    {
        AccessToken = token;
        store.SetValue(TokenKey, token);
        store.SetValue(SessionKey, JsonSerializer.Serialize(
            new Saved(OwnerName, BusinessName, BusinessId, StoreId, StoreName, Role), ApiClient.JsonOptions));
        return Task.CompletedTask;
    }

    private sealed record Saved(string OwnerName, string BusinessName, Guid BusinessId, Guid StoreId, string StoreName, UserRole Role);
}

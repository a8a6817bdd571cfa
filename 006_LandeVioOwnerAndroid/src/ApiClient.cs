using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LandeVio.Owner.Android;

/// <summary>
/// Authenticated HTTP helper for any path. Path-agnostic by design.
/// </summary>
public sealed class ApiClient
{
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(90);
    // One static HttpClient per app process: HttpClient instances are long-lived and
    // share the connection pool (per-op `new HttpClient` exhausts sockets under several
    // ops/sec). Every read must go through Http.SendAsync,
    // never a new HttpClient instance.
    // Requests pass through ApiResilienceHandler before reaching the network.
    public static readonly HttpClient Http = new(new ApiResilienceHandler(new HttpClientHandler()));
    /// <summary>
    /// Web defaults use camelCase names; shared so reads and posts serialize alike.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    private readonly SessionState session;

    public ApiClient(SessionState session) => this.session = session;

    public HttpRequestMessage AuthorizedRequest(HttpMethod method, string path)
        => new(method, session.ApiUrl + path)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken) },
        };

    public async Task<T?> GetAsync<T>(string path)
    {
        using var req = AuthorizedRequest(HttpMethod.Get, path);
        using var res = await Http.SendAsync(req);
        // Any non-success status yields default (null for reference types), so callers cannot tell
        // a failed request from an empty body.
        if (!res.IsSuccessStatusCode) return default;
        return await res.Content.ReadFromJsonAsync<T>(JsonOptions);
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it; the request message is disposed
    /// on return, after the send has completed. Non-success statuses come back as-is rather than
    /// throwing.
    /// </summary>
    public async Task<HttpResponseMessage> PostAsJsonRawAsync<TReq>(string path, TReq req, TimeSpan? timeout = null)
    {
        using var r = AuthorizedRequest(HttpMethod.Post, path);
        r.Content = JsonContent.Create(req, options: JsonOptions);
        // A null timeout leaves the option unset, so the handler applies its own default.
        if (timeout is not null)
            r.Options.Set(ApiResilienceHandler.TimeoutOption, timeout.Value);   // per-request budget, not the global client one
        return await Http.SendAsync(r);
    }
    /// <summary>
    /// Sends no Authorization header, for calls made before sign-in.
    /// </summary>
    public Task<HttpResponseMessage> PostAsJsonNoAuthAsync<TReq>(string path, TReq req)
        => Http.PostAsJsonAsync(session.ApiUrl + path, req, JsonOptions);
}

namespace LandeVio.Owner.Android;

/// <summary>
/// Keyboard assist for the editable-name catalog:
/// debounced <c>GET /api/mobile/catalog/search</c> while the user types, plus
/// fire-and-forget <c>POST /api/mobile/catalog/submit</c> after a manual save.
/// </summary>
public sealed class CatalogAssist(ApiClient api)
{
    private const int DebounceMs = 300;

    private CancellationTokenSource? pendingSearch;

    /// <summary>
    /// Debounce <see cref="DebounceMs"/> ms after the last keystroke and skip queries
    /// shorter than 2 characters so every keystroke can't fire a request. Stale in-flight
    /// searches are cancelled when a new keystroke arrives, and after the delay
    /// <paramref name="onResult"/> runs on the main thread so callers can touch UI
    /// (a suggestion picker, a popup) directly. Any failure yields an empty list.
    /// </summary>
    public void SearchDebounced(
        string? query,
        Action<IReadOnlyList<CatalogSearchItemDto>> onResult,
        int limit = 8)
    {
        // Cancelling first means even a short query stops an earlier pending search from
        // delivering stale results.
        pendingSearch?.Cancel();

        var text = query?.Trim() ?? string.Empty;
        // Queries under 2 characters after trimming answer empty at once, with no request.
        if (text.Length < 2)
        {
            onResult([]);
            return;
        }

        var cts = new CancellationTokenSource();
        // Only the newest source is kept; older ones are cancelled, never disposed here.
        pendingSearch = cts;
        _ = RunSearchAsync(text, limit, cts, onResult);
    }

    async Task RunSearchAsync(
        string text,
        int limit,
        CancellationTokenSource cts,
        Action<IReadOnlyList<CatalogSearchItemDto>> onResult)
    {
        try
        {
            // Cancellation during the delay throws, so a superseded keystroke never reaches the
            // server.
            await Task.Delay(DebounceMs, cts.Token);
            var results = await api.GetAsync<List<CatalogSearchItemDto>>(
                $"/api/mobile/catalog/search?q={Uri.EscapeDataString(text)}&limit={limit}");

            // The HTTP call itself isn't given the token, so a superseded request can still
            // finish; this check drops its result.
            if (!cts.IsCancellationRequested)
            {
                MainThread.BeginInvokeOnMainThread(() => onResult(results ?? []));
            }
        }
        catch
        {
            // Cancelled searches stay silent here too, so only the current search can report an
            // empty list.
            if (!cts.IsCancellationRequested)
            {
                MainThread.BeginInvokeOnMainThread(() => onResult([]));
            }
        }
    }

    /// <summary>
    /// Fire-and-forget contribution that swallows any error: contribution must never
    /// interrupt the manual save it accompanies.
    /// </summary>
    public void SubmitBestEffort(string name, decimal referencePrice, int packSize = 1, string manufacturer = "")
    {
        // Task.Run keeps the post off the caller's thread, so the save returns without waiting for
        // the network.
        _ = Task.Run(async () =>
        {
            try
            {
                await api.PostAsJsonRawAsync(
                    "/api/mobile/catalog/submit",
                    new CatalogSubmitRequest(name, referencePrice, packSize, manufacturer));
            }
            catch
            {
            }
        });
    }
}

using System.Text.Json;

namespace LandeVio.Owner.Android;

/// <summary>
/// The device's outbox: work done without a connection waits here until the server takes it.
/// </summary>
public sealed class OfflineQueue(ApiClient api, IMobileLocalStore localStore)
{
    private const string ReceiptsKey = "pending_receipts";

    private readonly SemaphoreSlim flushing = new(1, 1);
    private readonly object gate = new();

    /// <summary>Raised with a line for the status bar whenever the queue changes or is sent.</summary>
    public event Action<string>? StatusChanged;

    public IReadOnlyList<PendingMobileSale> PendingSales => localStore.LoadPendingSales();

    public IReadOnlyList<PendingReceipt> PendingReceipts
    {
        get
        {
            lock (gate)
            {
                var json = localStore.GetValue(ReceiptsKey);
                return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<PendingReceipt>>(json, ApiClient.JsonOptions) ?? [];
            }
        }
    }

    /// <summary>
    /// Queues a receipt once: a receipt whose id is already queued replaces the queued copy.
    /// </summary>
    public void EnqueueReceipt(PendingReceipt receipt)
    {
        lock (gate)
        {
            var list = PendingReceipts.Where(x => x.Id != receipt.Id).Append(receipt).ToList();
            localStore.SetValue(ReceiptsKey, JsonSerializer.Serialize(list, ApiClient.JsonOptions));
        }
        StatusChanged?.Invoke($"В очереди приёмок: {PendingReceipts.Count}.");
    }

    private void RemoveReceipt(Guid id)
    {
        lock (gate)
        {
            var list = PendingReceipts.Where(x => x.Id != id).ToList();
            localStore.SetValue(ReceiptsKey, JsonSerializer.Serialize(list, ApiClient.JsonOptions));
        }
    }

    /// <summary>
    /// Sends the queued receipts in order, each with its own idempotency id, so a receipt the
    /// server already took is never recorded twice. Stops at the first one the server cannot take
    /// now (no connection, 5xx, sign-in needed) and keeps it and the rest for the next flush; a
    /// receipt the server refuses outright leaves the queue with the refusal reported.
    /// With <paramref name="quiet"/> nothing is reported when there was nothing to send.
    /// </summary>
    public async Task FlushQueuesAsync(bool quiet)
    {
        // One flush at a time; a second caller leaves the work to the running one.
        if (!await flushing.WaitAsync(0)) return;
        try
        {
            var sent = 0;
            foreach (var item in PendingReceipts)
            {
                using var response = await api.PostAsJsonRawAsync("/api/mobile/goods-receipt", item.Request);
                var code = (int)response.StatusCode;
                if (code >= 500 || code == 401 || code == 408 || code == 429) break;
                RemoveReceipt(item.Id);
                if (response.IsSuccessStatusCode) sent++;
                else StatusChanged?.Invoke(await Formats.ReadErrorAsync(response, "Приёмка из очереди отклонена."));
            }
            if (sent > 0 || !quiet)
                StatusChanged?.Invoke($"Отправлено из очереди: {sent}. Осталось: {PendingReceipts.Count + PendingSales.Count}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException)
        {
            if (!quiet) StatusChanged?.Invoke("Очередь не отправлена: " + Formats.Friendly(ex));
        }
        finally
        {
            flushing.Release();
        }
    }
}

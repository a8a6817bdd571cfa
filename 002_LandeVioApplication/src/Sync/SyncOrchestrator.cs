/*
 * Bridges the device's local store and the central sync service at session boundaries. Logging in
 * pulls a reference-data snapshot into local storage and records a login audit. Logging out pushes
 * the store's pending outbox events and records the outcome locally. Push outcomes, including
 * thrown exceptions, are returned as a SyncPushResult rather than propagated, so callers see one
 * result shape for both.
 */
using LandeVio.Domain;
using LandeVio.Domain.Security;

namespace LandeVio.Application.Sync;

public sealed class SyncOrchestrator
{
    private readonly ICentralSyncClient _central;
    private readonly ILocalLandeVioStore _local;
    private readonly IClock _clock;

    public SyncOrchestrator(ICentralSyncClient central, ILocalLandeVioStore local, IClock clock)
    {
        _central = central;
        _local = local;
        _clock = clock;
    }

    public async Task<LoginResult> LoginAndPullAsync(LoginRequest request, CancellationToken cancellationToken)
    {
        var result = await _central.LoginAsync(request, cancellationToken);
        // Local initialization and the snapshot save run only after the central login returns, so
        // a failed login throws before anything is written locally.
        await _local.InitializeAsync(cancellationToken);
        await _local.SaveReferenceDataAsync(result.Snapshot, cancellationToken);
        var login = AuditEvent.Create(
            request.StoreId,
            result.User.Id,
            null,
            AuditAction.Login,
            "UserAccount",
            result.User.Id,
            _clock.UtcNow,
            new { request.UserName, request.DeviceName },
            null);
        await _local.AddAuditEventAsync(login, cancellationToken);
        return result;
    }

    public async Task<SyncPushResult> LogoutAndPushAsync(Guid storeId, Guid sessionId, Guid userId, CancellationToken cancellationToken)
    {
        var pending = await _local.GetPendingOutboxEventsForStoreAsync(storeId, cancellationToken);
        var push = new SyncPushRequest(storeId, sessionId, pending);
        try
        {
            var result = await _central.PushLogoutAsync(push, cancellationToken);
            if (result.Success)
            {
                // Only the keys the server accepted are marked synced, stamped with the server's
                // clock; pending events outside that list are not marked synced here.
                await _local.MarkOutboxEventsSyncedAsync(result.AcceptedIdempotencyKeys, result.ServerTimeUtc, cancellationToken);
                var audit = AuditEvent.Create(storeId, userId, sessionId, AuditAction.Sync, nameof(Domain.Sync.SyncOutboxEvent), sessionId, _clock.UtcNow, new { PendingCount = pending.Count, AcceptedCount = result.AcceptedIdempotencyKeys.Count }, null);
                await _local.AddAuditEventAsync(audit, cancellationToken);
            }
            else
            {
                // A rejected push reports failure for the whole store, passing all server errors
                // joined by "; " as one message.
                await _local.MarkOutboxEventsFailedForStoreAsync(storeId, string.Join("; ", result.Errors), cancellationToken);
            }

            return result;
        }
        catch (Exception exception)
        {
            await _local.MarkOutboxEventsFailedForStoreAsync(storeId, exception.Message, cancellationToken);
            // Exceptions become a failed result stamped with local time and with no accepted keys,
            // after the store's events are marked failed with the exception message.
            return new SyncPushResult(false, _clock.UtcNow, [], [exception.Message]);
        }
    }
}

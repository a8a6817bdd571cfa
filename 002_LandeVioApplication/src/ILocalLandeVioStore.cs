using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.Application;

/// <summary>
/// Local persistence for reference data, the sync outbox and audit events.
/// </summary>
public interface ILocalLandeVioStore
{
    Task InitializeAsync(CancellationToken cancellationToken);

    Task SaveReferenceDataAsync(
        ReferenceDataSnapshot snapshot,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns null when no snapshot has been saved for this store.
    /// </summary>
    Task<ReferenceDataSnapshot?> LoadReferenceDataAsync(
        Guid storeId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Saves a changed snapshot as an outbox event so it is sent on the next sync.
    /// </summary>
    Task QueueReferenceDataChangedAsync(
        Guid storeId,
        Guid sessionId,
        ReferenceDataSnapshot snapshot,
        CancellationToken cancellationToken);

    Task<PendingSyncSummary> GetPendingSyncSummaryAsync(Guid storeId, CancellationToken cancellationToken);

    /// <summary>
    /// Only rows enqueued under this session; use the store variant to include other sessions.
    /// </summary>
    Task<IReadOnlyList<SyncOutboxEvent>> GetPendingOutboxEventsAsync(
        Guid sessionId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Outbox events for a store, regardless of which session generated the row.
    /// </summary>
    Task<IReadOnlyList<SyncOutboxEvent>> GetPendingOutboxEventsForStoreAsync(
        Guid storeId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Idempotency keys select the rows; keys that match nothing are simply not updated.
    /// </summary>
    Task MarkOutboxEventsSyncedAsync(
        IReadOnlyCollection<string> idempotencyKeys,
        DateTimeOffset syncedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Scoped to one session; rows from earlier sessions of the same store stay pending.
    /// </summary>
    Task MarkOutboxEventsFailedAsync(Guid sessionId, string error, CancellationToken cancellationToken);

    /// <summary>
    /// Marks all pending outbox events for a store as failed, regardless of the session that
    /// originally enqueued them.
    /// </summary>
    Task MarkOutboxEventsFailedForStoreAsync(Guid storeId, string error, CancellationToken cancellationToken);

    /// <summary>
    /// Audit events are written locally alongside the data they describe.
    /// </summary>
    Task AddAuditEventAsync(
        AuditEvent auditEvent,
        CancellationToken cancellationToken);
}

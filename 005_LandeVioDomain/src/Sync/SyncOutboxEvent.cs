namespace LandeVio.Domain.Sync;

/// <summary>A local change waiting to be pushed; IdempotencyKey lets the server accept it once.</summary>
public sealed record SyncOutboxEvent(
    Guid Id,
    Guid StoreId,
    Guid SessionId,
    SyncEventType Type,
    string AggregateType,
    Guid AggregateId,
    string PayloadJson,
    string IdempotencyKey,
    SyncEventStatus Status,
    DateTimeOffset CreatedAtUtc);

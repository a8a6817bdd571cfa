/*
 * Immutable records carry cashier session data: starting a session returns the session with a
 * reference data snapshot, while heartbeat and end requests report a session's pending event
 * count.
 */
namespace LandeVio.Application.Sessions;

public sealed record StartCashierSessionResult(CashierSessionDto Session, ReferenceDataSnapshot Snapshot);
public sealed record CashierSessionHeartbeatRequest(Guid SessionId, int PendingEventCount);
public sealed record EndCashierSessionRequest(Guid SessionId, int PendingEventCount, string? CloseError);

/// <summary>
/// ClosedAtUtc and CloseError are nullable, so either may be absent.
/// </summary>
public sealed record CashierSessionDto(
    Guid Id,
    Guid BusinessId,
    Guid StoreId,
    Guid CashierId,
    string CashierName,
    string DeviceId,
    string DeviceName,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset? ClosedAtUtc,
    CashierSessionStatus Status,
    long OpeningSnapshotVersion,
    int PendingEventCount,
    string? CloseError);

/*
 * Immutable request record with one store's sync status, timestamps, pending operation count and
 * optional alert.
 */
using LandeVio.Domain.Network;

namespace LandeVio.Application.Erp;

public sealed record UpdateSyncHealthRequest(
    Guid StoreId,
    DateTimeOffset? LastOnlineAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    int PendingOperationCount,
    SyncConnectionStatus Status,
    string? Alert);

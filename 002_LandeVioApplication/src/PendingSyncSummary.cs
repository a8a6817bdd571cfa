/*
 * Immutable per-store snapshot of pending and failed counts, the last sync time and the last
 * error.
 */
namespace LandeVio.Application;

using System;
using LandeVio.Domain;

public sealed record PendingSyncSummary(
    Guid StoreId,
    int PendingCount,
    int FailedCount,
    DateTimeOffset? LastSyncedAtUtc,
    string? LastError);

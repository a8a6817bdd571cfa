namespace LandeVio.Domain.Sync;

/// <summary>When a store last pulled reference data, by local and by server time.</summary>
public sealed record SyncCheckpoint(Guid StoreId, DateTimeOffset LastPulledAtUtc, DateTimeOffset ServerTimeUtc);

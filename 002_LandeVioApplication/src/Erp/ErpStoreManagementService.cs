/*
 * Immutable records for regions, cities and stores; a city always names a region, while a store
 * may name either, both or neither.
 */
using LandeVio.Domain.Network;

namespace LandeVio.Application.Erp;

public sealed record RegionDto(Guid Id, Guid BusinessId, string Name, bool IsActive);
public sealed record CityDto(Guid Id, Guid BusinessId, Guid RegionId, string Name, bool IsActive);
/// <summary>
/// Type defaults to "store" when the caller gives no value.
/// </summary>
public sealed record StoreDto(Guid Id, Guid BusinessId, Guid? RegionId, Guid? CityId, string Name, StoreNodeKind Kind, bool IsEnabled, DateTimeOffset CreatedAtUtc, string Type = "store");

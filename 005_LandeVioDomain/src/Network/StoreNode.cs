using System;

namespace LandeVio.Domain.Network;

/// <summary>
/// Узел коммерческой структуры: витрина (склад) или точка продаж. Расположение задаётся
/// <see cref="RegionId"/> и <see cref="CityId"/>.
/// </summary>
public sealed record StoreNode(
    Guid Id,
    Guid BusinessId,
    Guid? RegionId,
    Guid? CityId,
    string Name,
    StoreNodeKind Kind,
    bool IsEnabled,
    DateTimeOffset CreatedAtUtc);

namespace LandeVio.Domain.Network;

/// <summary>Город внутри региона.</summary>
public sealed record BusinessCity(
    Guid Id,
    Guid BusinessId,
    Guid RegionId,
    string Name,
    bool IsActive);

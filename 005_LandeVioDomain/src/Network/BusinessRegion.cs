namespace LandeVio.Domain.Network;

/// <summary>Регион внутри бизнеса.</summary>
public sealed record BusinessRegion(
    Guid Id,
    Guid BusinessId,
    string Name,
    bool IsActive);

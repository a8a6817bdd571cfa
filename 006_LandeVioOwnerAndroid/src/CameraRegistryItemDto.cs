/*
 * Positional record describing one registered camera by identifier, name, brand and channel.
 */
namespace LandeVio.Owner.Android;

public sealed record CameraRegistryItemDto(
    Guid CameraId,
    string Name,
    string Brand,
    int Channel);

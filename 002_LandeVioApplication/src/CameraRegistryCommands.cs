/*
 * Carries a store's camera list, each camera with a name, a brand and a channel number.
 */
namespace LandeVio.Application;

public sealed record CameraRegistryRequest(
    Guid StoreId,
    IReadOnlyList<CameraRegistryEntry> Cameras);

public sealed record CameraRegistryEntry(
    Guid CameraId,
    string Name,
    string Brand,
    int Channel);

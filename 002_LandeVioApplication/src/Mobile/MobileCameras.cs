/*
 * Records describing a store's camera entries sent together in one registry update.
 */
namespace LandeVio.Application.Mobile;

public sealed record CameraRegistryEntry(
    string CameraId,
    string Name,
    string Brand,
    int Channel);

public sealed record CameraRegistryUpdateRequest(
    Guid StoreId,
    IReadOnlyList<CameraRegistryEntry> Cameras);

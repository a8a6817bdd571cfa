/*
 * Carries the list of cameras registered for one store, keyed by its identifier.
 */
namespace LandeVio.Application.Mobile;

public sealed record CameraRegistryResponse(
    Guid StoreId,
    IReadOnlyList<CameraRegistryEntry> Cameras);

/*
 * Describes one saved camera, with its password kept in the DPAPI-protected form CameraStore
 * produces and reads.
 */
namespace LandeVio.App.WinUI;

public sealed record StoreCamera(
    Guid Id,
    string Name,
    string Host,
    int RtspPort,
    string Brand,
    int Channel,
    string UserName,
    string ProtectedPassword,
    bool RemoteEnabled = true,
    bool AnalyticsEnabled = false,
    bool FaceTrackingEnabled = false);

/*
 * Immutable records for a mobile device registration request and its push-configuration reply.
 */
namespace LandeVio.Application.Mobile;

public sealed record RegisterMobileDeviceRequest(
    string DeviceId,
    string? DeviceName,
    string? Platform,
    string? FcmToken);

public sealed record MobileDeviceRegistrationResult(
    bool PushConfigured,
    string Message);

namespace LandeVio.Application.Billing;

/// <summary>A Workspace's request for its license artifact.</summary>
/// <param name="BusinessId">The Business the Workspace belongs to.</param>
/// <param name="StoreId">The Workspace asking for its license.</param>
/// <param name="DeviceId">The requesting device, recorded on the license's activation set.</param>
/// <param name="Fingerprint">
/// The SHA-256 hex fingerprint produced by IDeviceIdentityProvider.GetFingerprint().
/// Optional; defaults to null.
/// </param>
public sealed record LicenseRequest(
    Guid BusinessId,
    Guid StoreId,
    string DeviceId,
    string? Fingerprint = null);

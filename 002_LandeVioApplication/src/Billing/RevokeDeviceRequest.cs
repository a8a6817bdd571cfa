/*
 * Request record carrying the identifier of the one device to revoke.
 */
namespace LandeVio.Application.Billing
{
    public sealed record RevokeDeviceRequest(string DeviceId);
}

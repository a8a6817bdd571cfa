/*
 * An immutable registration input; DeviceId and Fingerprint may be omitted and default to empty
 * strings.
 */
namespace LandeVio.Application.Billing;

public sealed record RegisterBusinessRequest(
    string BusinessName,
    string OwnerName,
    string OwnerEmail,
    string Password,
    string DeviceName,
    string DeviceId = "",
    string Fingerprint = "");

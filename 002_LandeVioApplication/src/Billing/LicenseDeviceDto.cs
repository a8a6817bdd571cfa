/*
 * Immutable record describing one device: its identifiers, first and last seen times, revoked flag
 * and display name.
 */
using System;

namespace LandeVio.Application.Billing
{
    public sealed record LicenseDeviceDto(
        string DeviceId,
        string Fingerprint,
        DateTimeOffset FirstSeenUtc,
        DateTimeOffset LastSeenUtc,
        bool Revoked,
        string DisplayName);
}

/*
 * Pairs a license token with its online and offline expiry times.
 */
using System;

namespace LandeVio.Application.Billing
{
    public sealed record LicenseResponse(string Token, DateTimeOffset ValidUntilUtc, DateTimeOffset OfflineValidUntilUtc);
}

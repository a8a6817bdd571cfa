/*
 * Validation outcome: a validity flag, an optional message, the scope identifiers and expiry
 * times; RefreshedToken defaults to null when omitted.
 */
using System;

namespace LandeVio.Application.Billing
{
    public sealed record ValidateLicenseResult(
        bool IsValid,
        string? Message,
        Guid? BusinessId,
        Guid? StoreId,
        DateTimeOffset? ValidUntilUtc,
        DateTimeOffset? OfflineValidUntilUtc,
        string? RefreshedToken = null);
}

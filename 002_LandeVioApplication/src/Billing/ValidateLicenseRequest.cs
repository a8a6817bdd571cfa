/*
 * Validation input whose token, business, store and device fields may each be null.
 */
using System;

namespace LandeVio.Application.Billing
{
    public sealed record ValidateLicenseRequest(string? Token, Guid? BusinessId, Guid? StoreId, string? DeviceId);
}

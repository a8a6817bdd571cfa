namespace LandeVio.Application.Billing;

/// <summary>
/// Everything a client needs to decide where a Business's account stands —
/// trial countdown, grace, suspension, active — in one read.
/// </summary>
public sealed record AccountStatusResult(
    BusinessDto Business,
    Guid StoreId,
    SubscriptionDto Subscription,
    LicenseResponse License);

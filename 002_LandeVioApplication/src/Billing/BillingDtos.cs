/*
 * Immutable records carrying billing plan data, the outcome of registering a business, and
 * launcher login requests and their results.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

public sealed record PlanDto(
    Guid Id,
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency,
    bool IsActive);

/// <summary>
/// Bundles the new business and store IDs with both generated accounts and their temporary
/// passwords, plus the issued license.
/// </summary>
public sealed record RegisterBusinessResult(
    Guid BusinessId,
    Guid StoreId,
    string OwnerEmail,
    string AdminUserName,
    string AdminTemporaryPassword,
    string CashierUserName,
    string CashierTemporaryPassword,
    LicenseResponse License,
    string AccessToken = "");
public sealed record LauncherLoginRequest(string OwnerEmail, string Password, string DeviceName, string DeviceId = "", string Fingerprint = "");
/// <summary>
/// License and Subscription are nullable, so a login result can come back without either.
/// </summary>
public sealed record LauncherLoginResult(Guid BusinessId, Guid StoreId, string OwnerName, LicenseResponse? License, SubscriptionDto? Subscription, string Message, string AccessToken = "");

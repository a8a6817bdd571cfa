/*
 * Declares two immutable data records with value equality and no behavior.
 */
namespace LandeVio.Application.Billing;

/// <summary>
/// Stores is exposed as a read-only list interface, so consumers cannot add or remove entries
/// through it.
/// </summary>
public sealed record LauncherStartContextResult(
    BusinessDto Business,
    Guid StoreId,
    SubscriptionDto Subscription,
    LicenseResponse License,
    string Route,
    int EnabledStoreCount,
    IReadOnlyList<LandeVio.Application.Erp.StoreDto> Stores,
    string Message);

public sealed record AppReleaseDto(
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    bool IsRequired,
    DateTimeOffset PublishedAtUtc);

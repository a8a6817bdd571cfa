/*
 * Immutable positional records carry data for the owner's mobile views: a push test outcome,
 * per-store and per-cashier status snapshots, and a supplier upsert request with its result, each
 * compared by value across all fields.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobilePushTestResult(
    bool Sent,
    int TargetDeviceCount,
    string Message);

public sealed record OwnerMobileStoreStatusDto(
    Guid StoreId,
    string StoreName,
    string Status,
    DateTimeOffset? LastOnlineAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    int PendingOperationCount,
    string? Alert);

public sealed record OwnerMobileStaffStatusDto(
    Guid StoreId,
    string StoreName,
    Guid CashierId,
    string CashierName,
    string? DeviceName,
    bool IsOnline,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    int PendingEventCount,
    string Status);

/// <summary>
/// SupplierId is nullable, so a request can be built without one.
/// </summary>
public sealed record MobileSupplierUpsertRequest(
    Guid StoreId,
    Guid? SupplierId,
    string Name,
    string? Phone,
    string? ContactPerson);

public sealed record MobileSupplierUpsertResult(
    Guid SupplierId,
    string Message);

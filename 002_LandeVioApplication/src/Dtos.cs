using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.Application;

/// <summary>
/// Parameters controlling which rows a <see cref="ReferenceDataSnapshot"/> carries.
/// Defaults to a full, unfiltered snapshot. The mobile-POS configuration is a slimmer
/// payload for handheld devices.
/// </summary>
/// <param name="IncludeDepletedLots">When false, depleted lots are left out of the snapshot.</param>
/// <param name="InvoiceWindowDays">When non-null and positive, limit the inline invoice list to rows issued within this many days. When null, every invoice is included.</param>
public sealed record ReferenceSnapshotOptions(
    bool IncludeDepletedLots = true,
    int? InvoiceWindowDays = null)
{
    /// <summary>Shared immutable instance for desktop, QA, and omitted overloads. Do not mutate.</summary>
    public static readonly ReferenceSnapshotOptions Unfiltered = new();

    /// <summary>Shared immutable instance for mobile POS hydrate. Do not mutate.</summary>
    public static readonly ReferenceSnapshotOptions MobilePos = new()
    {
        IncludeDepletedLots = false,
        InvoiceWindowDays = 120,
    };

    /// <summary>
    /// Converts the configured invoice window in days to an absolute UTC timestamp, or
    /// <see langword="null"/> when no window is in effect.
    /// </summary>
    public DateTimeOffset? InvoiceCutoffUtc(DateTimeOffset nowUtc) =>
        InvoiceWindowDays is { } days && days > 0 ? nowUtc.AddDays(-days) : null;
}

/// <summary>
/// Login request from a desktop or QA client.
/// </summary>
public sealed record LoginRequest(string UserName, string Password, Guid StoreId, string DeviceName)
{
    /// <summary>
    /// Replaces the compiler-generated member list so ToString and logging never print the
    /// password; the other members are appended in declaration order.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("UserName = ").Append(UserName);
        // A fixed mask rather than the value or its length, so nothing about the password leaks
        // into logs.
        builder.Append(", Password = ***");
        builder.Append(", StoreId = ").Append(StoreId);
        builder.Append(", DeviceName = ").Append(DeviceName);
        return true;
    }
}

/// <summary>
/// ERP username/password login against a business tenant.
/// </summary>
public sealed record ErpLoginRequest(Guid BusinessId, string UserName, string Password, string DeviceName)
{
    /// <summary>
    /// Same masking rule as LoginRequest: a new member must be appended here by hand or it
    /// disappears from ToString.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("BusinessId = ").Append(BusinessId);
        builder.Append(", UserName = ").Append(UserName);
        builder.Append(", Password = ***");
        builder.Append(", DeviceName = ").Append(DeviceName);
        return true;
    }
}

/// <summary>
/// Result of a successful login, carrying the reference data snapshot the device needs.
/// </summary>
public sealed record LoginResult(
    string AccessToken,
    UserAccount User,
    ReferenceDataSnapshot Snapshot,
    IReadOnlyList<string> DisabledFeatures = null)
{
    /// <summary>
    /// Masks the bearer token in ToString; User and Snapshot fall back to their own ToString
    /// output.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("AccessToken = ***");
        // The cast to object picks the StringBuilder Append(object) overload, which calls the
        // record's ToString.
        builder.Append(", User = ").Append((object)User);
        builder.Append(", Snapshot = ").Append((object)Snapshot);
        // DisabledFeatures may be null, since it defaults to null; appending a null object writes
        // nothing, leaving an empty value after the label.
        builder.Append(", DisabledFeatures = ").Append((object)DisabledFeatures);
        return true;
    }
}

/// <summary>
/// Outbox payload from a device.
/// </summary>
public sealed record SyncPushRequest(Guid StoreId, Guid SessionId, IReadOnlyList<SyncOutboxEvent> Events);

/// <summary>
/// Outcome of a push: the idempotency keys that were accepted and any errors.
/// </summary>
public sealed record SyncPushResult(
    bool Success,
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<string> AcceptedIdempotencyKeys,
    IReadOnlyList<string> Errors);

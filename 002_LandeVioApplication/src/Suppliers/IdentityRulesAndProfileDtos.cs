using LandeVio.Domain;

namespace LandeVio.Application.Suppliers;

/// <summary>
/// Auth token scope claim. Distinguishes the ordinary business login from the
/// supplier, consumer and hub channels.
/// </summary>
public static class AuthScopes
{
    public const string ClaimName = "scope";
    public const string Supplier = "supplier";
    public const string Business = "business";
    public const string Consumer = "consumer";
    public const string Hub = "hub";

    /// <summary>
    /// Trimmed and case-insensitive, so " Supplier " also matches.
    /// </summary>
    public static bool IsSupplierScope(string? scopeClaim)
        => !string.IsNullOrWhiteSpace(scopeClaim)
           && string.Equals(scopeClaim.Trim(), Supplier, StringComparison.OrdinalIgnoreCase);

    public static bool IsConsumerScope(string? scopeClaim)
        => !string.IsNullOrWhiteSpace(scopeClaim)
           && string.Equals(scopeClaim.Trim(), Consumer, StringComparison.OrdinalIgnoreCase);

    public static bool IsHubScope(string? scopeClaim)
        => !string.IsNullOrWhiteSpace(scopeClaim)
           && string.Equals(scopeClaim.Trim(), Hub, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the token may use the ordinary business tenant surface.</summary>
    public static bool AllowsBusiness(string? scopeClaim)
        => !IsSupplierScope(scopeClaim) && !IsConsumerScope(scopeClaim) && !IsHubScope(scopeClaim);

    /// <summary>True when the token may use the supplier surface.</summary>
    public static bool AllowsSupplier(string? scopeClaim)
        => IsSupplierScope(scopeClaim);

    public static bool AllowsConsumer(string? scopeClaim)
        => IsConsumerScope(scopeClaim);

    /// <summary>True when the token may use the hub surface.</summary>
    public static bool AllowsHub(string? scopeClaim)
        => IsHubScope(scopeClaim);
}

public static class SupplierLinkStatuses
{
    public const string PendingStore = "pending_store";
    public const string PendingSupplier = "pending_supplier";
    public const string Active = "active";
    public const string Revoked = "revoked";

    /// <summary>
    /// Ordinal and case-sensitive, unlike the scope checks, so only the exact lowercase value
    /// counts as active.
    /// </summary>
    public static bool IsActive(string status) => string.Equals(status, Active, StringComparison.Ordinal);
}

public static class DistributionOrderStatuses
{
    public const string Offered = "offered";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Ordinal and case-sensitive, so only the exact lowercase "offered" counts as pending.
    /// </summary>
    public static bool IsOffered(string status) => string.Equals(status, Offered, StringComparison.Ordinal);
}

/// <summary>Supplier↔store consent link.</summary>
public sealed record SupplierStoreLink(
    Guid Id,
    Guid? SupplierId,
    Guid BusinessId,
    Guid StoreId,
    string Status,
    string RequestedBy,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ActivatedAtUtc,
    DateTimeOffset? RevokedAtUtc);

/// <summary>Immutable supplier→store shipment header.</summary>
public sealed record DistributionOrder(
    Guid Id,
    Guid SupplierId,
    Guid LinkId,
    Guid BusinessId,
    Guid StoreId,
    string Status,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Authorization rules for the supplier channel, expressed as pure predicates.
/// </summary>
public static class SupplierLinkAuthorizer
{
    /// <summary>True when <paramref name="link"/> is an ACTIVE link to <paramref name="supplierId"/>.</summary>
    public static bool IsLinkUsableBySupplier(Guid supplierId, SupplierStoreLink? link)
        => supplierId != Guid.Empty
           && link is not null
           && link.SupplierId == supplierId
           && SupplierLinkStatuses.IsActive(link.Status);

    /// <summary>
    /// True when the supplier may distribute to the named store: there must be an
    /// ACTIVE consent link between the two.
    /// </summary>
    public static bool CanDistributeTo(
        Guid supplierId,
        Guid storeId,
        Func<Guid, Guid, SupplierStoreLink?> linkLookup)
    {
        // Empty ids are refused before the lookup is called.
        if (supplierId == Guid.Empty || storeId == Guid.Empty)
        {
            return false;
        }

        var link = linkLookup(supplierId, storeId);
        // The lookup result is checked again against both ids, so a lookup that returns a link for
        // another store is still refused; the null-forgiving operator holds because
        // IsLinkUsableBySupplier already rejected null.
        return IsLinkUsableBySupplier(supplierId, link) && link!.StoreId == storeId;
    }

    /// <summary>
    /// True when the store (business tenant) may resolve (accept/reject) the
    /// supplier's pending distribution. The business must own the destination
    /// store and the order must still be pending (offered).
    /// </summary>
    public static bool CanStoreResolve(
        Guid businessId,
        DistributionOrder? order,
        Func<Guid, SupplierStoreLink?> linkLookup)
    {
        if (businessId == Guid.Empty || order is null)
        {
            return false;
        }

        // The order must belong to this business and still be offered; accepted, rejected or
        // cancelled orders cannot be resolved again.
        if (order.BusinessId != businessId || !DistributionOrderStatuses.IsOffered(order.Status))
        {
            return false;
        }

        // The link is found by the order's LinkId, then every party on it must match the order, so
        // an order cannot point at a link for other parties; the link must also still be active.
        var link = linkLookup(order.LinkId);
        return link is not null
               && SupplierLinkStatuses.IsActive(link.Status)
               && link.SupplierId == order.SupplierId
               && link.StoreId == order.StoreId
               && link.BusinessId == order.BusinessId;
    }
}

public static class LinkedSupplierPassword
{
    /// <summary>
    /// Compared by exact ordinal match, so a differently cased value is not treated as the
    /// sentinel.
    /// </summary>
    public const string Sentinel = "linked$none";

    /// <summary>
    /// True when the stored password hash is the <c>linked$none</c> sentinel used by
    /// supplier accounts that have no real sign-in password.
    /// </summary>
    public static bool IsLinkedSentinel(string? passwordHash)
        => string.Equals(passwordHash, Sentinel, StringComparison.Ordinal);
}

/// <summary>
/// True when a business tenant role may run supplier capability (same unified person;
/// mode flag check is separate).
/// </summary>
public static class SupplierCapabilityRoles
{
    /// <summary>
    /// Only these three roles qualify; any other role is refused even when supplier mode is on.
    /// </summary>
    public static bool CanBusinessRoleActAsSupplier(UserRole role)
        => role is UserRole.StoreOwner or UserRole.Administrator or UserRole.Demo;
}

/// <summary>Status for the optional supplier mode on a business account.</summary>
public sealed record SupplierModeStatusDto(
    bool Enabled,
    bool SelfDisabled,
    bool Suspended,
    SupplierProfileDto? Profile);

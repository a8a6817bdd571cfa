/*
 * Immutable supplier link record with required business name and city; activation and revocation
 * times may be null.
 */
namespace LandeVio.Application.Suppliers;

public sealed record SupplierLinkDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string BusinessName,
    string City,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ActivatedAtUtc,
    DateTimeOffset? RevokedAtUtc
);

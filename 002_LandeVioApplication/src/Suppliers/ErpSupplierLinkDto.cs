/*
 * Immutable store-to-supplier link record with status text, timestamps, and supplier name, email
 * and phone that may be null.
 */
namespace LandeVio.Application.Suppliers;

public sealed record ErpSupplierLinkDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string? SupplierName,
    string? SupplierEmail,
    string? SupplierPhone,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ActivatedAtUtc,
    DateTimeOffset? RevokedAtUtc
);

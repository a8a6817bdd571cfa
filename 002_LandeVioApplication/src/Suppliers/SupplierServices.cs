/*
 * Immutable, value-compared records that carry supplier registration, login, profile updates and
 * catalog offers between callers and the services that use them.
 */
using System.Security.Cryptography;

namespace LandeVio.Application.Suppliers;

public sealed record SupplierRegisterRequest(
    string Name,
    string ContactEmail,
    string Password,
    string Phone,
    string Region);

public sealed record SupplierLoginRequest(
    string ContactEmail,
    string Password);

public sealed record SupplierAuthResult(
    string Token,
    SupplierProfileDto Supplier);

/// <summary>
/// MinOrderTotal defaults to null, so callers may omit it.
/// </summary>
public sealed record SupplierProfileUpdateRequest(
    string Name,
    string Phone,
    string Region,
    decimal? MinOrderTotal = null);

public sealed record SupplierCatalogOfferDto(
    Guid Id,
    string Name,
    string? Barcode,
    string? Manufacturer,
    decimal UnitPrice,
    int? PackSize,
    bool IsActive,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    decimal? Moq = null);

/// <summary>
/// Unlike the offer record above, IsActive is nullable here, so a request may leave it unset; Moq
/// likewise defaults to null.
/// </summary>
public sealed record SupplierCatalogOfferUpsertRequest(
    string Name,
    string? Barcode,
    string? Manufacturer,
    decimal UnitPrice,
    int? PackSize,
    bool? IsActive,
    decimal? Moq = null);

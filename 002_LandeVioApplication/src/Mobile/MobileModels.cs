/*
 * Immutable positional records with value-based equality that carry mobile data for sales, stock
 * movements, password changes and file imports; they hold no behavior.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobileRecentSaleLineDto(
    Guid ProductId,
    string ProductName,
    string Unit,
    decimal Quantity,
    decimal QuantityBase,
    decimal UnitPrice,
    string Kind);

public sealed record MobileMovementDto(
    Guid Id,
    Guid ProductId,
    string ProductName,
    Guid? LotId,
    decimal QuantityBase,
    string Reason,
    DateTimeOffset OccurredAtUtc,
    string? Note);

public sealed record MobileChangePasswordRequest(string CurrentPassword, string? NewPassword);

/// <summary>
/// The file arrives as Base64 text together with its name, tied to one store by StoreId.
/// </summary>
public sealed record MobileImportParseRequest(Guid StoreId, string FileName, string ContentBase64);

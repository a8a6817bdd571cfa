/*
 * Immutable records carry mobile point-of-sale sale lines, the owner login request, and product
 * create-or-update requests with their unit options and result.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobilePosSaleLineDto(
    Guid ProductId,
    string ProductName,
    string UnitName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Total,
    decimal QuantityBase = 0,
    string Kind = "Sale");

public sealed record OwnerMobileLoginRequest(string OwnerEmail, string Password, string DeviceName, string DeviceId = "");

/// <summary>
/// Callers may send only the store, name, barcode, category and price: the unit name falls back to
/// a fixed string, and the favorite flag and unit list default to null.
/// </summary>
public sealed record MobileProductUpsertRequest(
    Guid StoreId,
    Guid? ProductId,
    string NameRu,
    string Barcode,
    string Category,
    decimal Price,
    string UnitName = "Штука",
    bool? IsFavorite = null,
    IReadOnlyList<MobileProductUnitUpsertDto>? Units = null);

public sealed record MobileProductUnitUpsertDto(
    Guid? Id,
    string Name,
    decimal FactorToBase,
    decimal Price,
    bool IsSellable = true);

public sealed record MobileProductUpsertResult(Guid ProductId, string Message);

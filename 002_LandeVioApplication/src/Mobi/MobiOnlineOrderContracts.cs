/*
 * Immutable records for online ordering: a store's online-order switch with optional coordinates,
 * search hits pairing a product's price with its store's location, and order requests.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Mobi;

public sealed record StoreOnlineOrdersUpdateRequest(
    Guid StoreId,
    bool AcceptsOnlineOrders,
    double? Latitude,
    double? Longitude
);

/// <summary>
/// Store coordinates are non-nullable here, unlike the optional ones in the update request.
/// </summary>
public sealed record MobiSearchItemDto(
    Guid ProductId,
    string Name,
    string Unit,
    decimal Price,
    string Currency,
    Guid StoreId,
    string StoreName,
    string StoreAddress,
    string StorePhone,
    double StoreLatitude,
    double StoreLongitude,
    double DistanceKm
);

/// <summary>
/// Quantity is decimal, so fractional amounts fit.
/// </summary>
public sealed record MobiOrderLineRequest(
    Guid ProductId,
    decimal Quantity
);

public sealed record MobiCreateOrderRequest(
    Guid StoreId,
    IReadOnlyList<MobiOrderLineRequest> Lines,
    string? Comment
);

public sealed record OnlineOrderLineDto(
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice
);

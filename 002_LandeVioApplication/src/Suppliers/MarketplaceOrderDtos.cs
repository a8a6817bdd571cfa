/*
 * Immutable records that carry marketplace orders between a supplier and a store, along with the
 * order lines, store contact details, and request bodies for updating contact details or declining
 * an order.
 */
namespace LandeVio.Application.Suppliers;

/// <summary>
/// OfferId and Barcode are nullable, so a line can exist without either.
/// </summary>
public sealed record MarketplaceOrderLineDto(
    Guid Id,
    Guid? OfferId,
    string ProductName,
    string? Barcode,
    decimal QuantityBase,
    decimal UnitPrice);

/// <summary>
/// StoreAddress and StorePhone default to null, so positional constructions may leave them out.
/// </summary>
public sealed record MarketplaceOrderDto(
    Guid Id,
    Guid SupplierId,
    string SupplierName,
    Guid StoreId,
    string BusinessName,
    string StoreName,
    string Status,
    string? Note,
    string? DeclineReason,
    string Currency,
    decimal Total,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    Guid? DistributionOrderId,
    IReadOnlyList<MarketplaceOrderLineDto> Lines,
    string? StoreAddress = null,
    string? StorePhone = null);

/// <summary>Warehouses is free text listing the store's warehouse addresses.</summary>
public sealed record StoreContactDto(
    Guid StoreId,
    string? Address,
    string? Phone,
    string? Warehouses = null);

/// <summary>
/// Unlike StoreContactDto, this record carries no store id and no Warehouses text.
/// </summary>
public sealed record UpdateStoreContactRequest(
    string? Address,
    string? Phone);

public sealed record DeclineMarketplaceOrderRequest(string Reason);

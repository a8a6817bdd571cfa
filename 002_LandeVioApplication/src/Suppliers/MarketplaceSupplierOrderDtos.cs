namespace LandeVio.Application.Suppliers;

/// <summary>
/// One requested line when creating a marketplace order, identified by the supplier offer.
/// </summary>
public sealed record MarketplaceOrderLineRequest(Guid OfferId, decimal QuantityBase);

/// <summary>
/// Inputs for creating a marketplace order from a supplier for a store.
/// </summary>
public sealed record CreateMarketplaceOrderRequest(
    Guid SupplierId,
    Guid StoreId,
    string? Note,
    IReadOnlyList<MarketplaceOrderLineRequest> Lines);

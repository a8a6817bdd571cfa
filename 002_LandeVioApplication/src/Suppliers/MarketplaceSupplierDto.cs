namespace LandeVio.Application.Suppliers;

/// <summary>
/// Read model for the marketplace supplier list.
/// </summary>
public sealed record MarketplaceSupplierDto(
    Guid Id,
    string Name,
    string Region,
    int OfferCount,
    decimal? MinOrderTotal = null);

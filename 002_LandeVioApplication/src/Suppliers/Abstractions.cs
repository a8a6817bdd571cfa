/*
 * Immutable records carry distribution order data: a create request with a link id, optional note
 * and lines, plus line records for input and output.
 */
namespace LandeVio.Application.Suppliers;

public sealed record DistributionOrderLineRequest(
    Guid? GlobalCatalogId,
    string ProductName,
    string? Barcode,
    string? BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal? SalePrice);

public sealed record CreateDistributionOrderRequest(
    Guid LinkId,
    string? Note,
    IReadOnlyList<DistributionOrderLineRequest> Lines);

/// <summary>
/// Holds every field of DistributionOrderLineRequest in the same order, with an Id added first.
/// </summary>
public sealed record DistributionOrderLineDto(
    Guid Id,
    Guid? GlobalCatalogId,
    string ProductName,
    string? Barcode,
    string? BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal? SalePrice);

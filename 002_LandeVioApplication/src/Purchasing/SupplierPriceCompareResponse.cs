/*
 * Response shapes for comparing suppliers' purchase prices: each product lists, per supplier, the
 * last and average cost, invoice count and last date.
 */
namespace LandeVio.Application.Purchasing;

public sealed record SupplierPriceCompareResponse(
    IReadOnlyList<PriceCompareProductDto> Products);

public sealed record PriceCompareProductDto(
    string ProductName,
    string? Barcode,
    IReadOnlyList<PriceCompareSupplierDto> Suppliers);

public sealed record PriceCompareSupplierDto(
    string SupplierName,
    decimal LastCost,
    decimal AvgCost,
    int InvoiceCount,
    DateTimeOffset LastDateUtc);

/*
 * Read model for a distribution order, with its status, cost totals, resolution time, any received
 * purchase invoice and its line items.
 */
namespace LandeVio.Application.Suppliers;

public sealed record DistributionOrderDto(
    Guid Id,
    Guid LinkId,
    Guid StoreId,
    string BusinessName,
    string SupplierName,
    string Status,
    string? Note,
    string Currency,
    decimal TotalCost,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ResolvedAtUtc,
    Guid? ReceivedPurchaseInvoiceId,
    IReadOnlyList<DistributionOrderLineDto> Lines);

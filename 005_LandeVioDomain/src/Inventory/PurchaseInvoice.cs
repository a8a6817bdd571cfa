/*
 * Immutable record of a store's purchase invoice from a supplier, with its lines and optional
 * pricing totals such as discounts, transport, paid and debt amounts.
 */
namespace LandeVio.Domain.Inventory;

/// <summary>
/// Record equality compares Lines by list reference, not by the lines it contains.
/// </summary>
public sealed record PurchaseInvoice(
    Guid Id,
    Guid StoreId,
    Guid SupplierId,
    string Number,
    DateOnly InvoiceDate,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<PurchaseInvoiceLine> Lines,
    // طبقات تسعيرية اختيارية (null = غير محدد ضمن الفاتورة).
    decimal? ItemsTotal = null,
    decimal? SupplierDiscountPercent = null,
    decimal? SupplierDiscountAmount = null,
    decimal? TransportCost = null,
    decimal? ExtraCost = null,
    decimal? GrandTotal = null,
    decimal? PaidAmount = null,
    decimal? DebtAmount = null);

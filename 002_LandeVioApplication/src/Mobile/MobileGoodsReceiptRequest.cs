/*
 * Immutable records carry a mobile goods receipt: store, supplier and invoice details, product
 * lines, and optional costs and payment, with a separate result record.
 */
using LandeVio.Application.Purchasing;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Received defaults to false and ReceivedQuantity to null, so callers may leave out both; nothing
/// here checks quantity or price ranges.
/// </summary>
public sealed record MobileGoodsReceiptLine(
    Guid ProductId,
    string? BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    decimal UnitCost,
    decimal SalePrice,
    bool Received = false,
    decimal? ReceivedQuantity = null);

/// <summary>
/// Every field after Lines is optional, and FreightDistribution uses the nested Distribution type
/// from the imported Purchasing namespace.
/// </summary>
public sealed record MobileGoodsReceiptRequest(
    Guid StoreId,
    Guid SupplierId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    IReadOnlyList<MobileGoodsReceiptLine> Lines,
    bool CreatePayable = false,
    string? Note = null,
    Guid? ReceiptId = null,
    decimal? TransportCost = null,
    decimal? ExtraCost = null,
    decimal? SupplierDiscountPercent = null,
    decimal? PaidAmount = null,
    bool ApplyLandedCost = false,
    decimal? TotalFreight = null,
    decimal? TotalCustoms = null,
    decimal? TotalOtherCosts = null,
    PurchaseInvoiceLandedCost.Distribution? FreightDistribution = null);

public sealed record MobileGoodsReceiptResult(
    Guid InvoiceId,
    int LineCount,
    string Message);

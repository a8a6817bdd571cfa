namespace LandeVio.Application.Mobile;

/// <summary>
/// The snapshot after the receipt; TotalEstimatedSellingValue is set only when landed cost was
/// applied.
/// </summary>
public sealed record MobileGoodsReceiptResponse(
    ReferenceDataSnapshot Snapshot,
    Guid PurchaseInvoiceId,
    bool LandedCostApplied,
    decimal? TotalEstimatedSellingValue);

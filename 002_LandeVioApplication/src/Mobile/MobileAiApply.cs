
/*
 * Records pairing a reorder request for one store and supplier with the purchase-invoice result it
 * produces.
 */
namespace LandeVio.Application.Mobile;

public sealed record AiApplyReorderLine(Guid ProductId, decimal QuantityBase, decimal UnitPrice);

public sealed record AiApplyReorderRequest(
    Guid StoreId,
    Guid SupplierId,
    IReadOnlyList<AiApplyReorderLine> Lines);

public sealed record AiApplyReorderResult(Guid PurchaseInvoiceId, decimal TotalCost, int LineCount, string Message);

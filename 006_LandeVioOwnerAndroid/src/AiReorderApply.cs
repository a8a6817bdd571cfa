/*
 * Positional records describing a reorder request for a store, with optional supplier and priced
 * product lines, and the resulting purchase invoice summary.
 */
namespace LandeVio.Owner.Android;

public sealed record AiReorderApplyLine(
    Guid ProductId,
    decimal QuantityBase,
    decimal UnitPrice);

public sealed record AiReorderApplyRequest(
    Guid StoreId,
    Guid? SupplierId,
    List<AiReorderApplyLine> Lines);

public sealed record AiReorderApplyResult(
    Guid PurchaseInvoiceId,
    decimal TotalCost,
    int LineCount,
    string Message);

namespace LandeVio.Owner.Android;

/// <summary>
/// New sale prices for several points at once; every item goes to each listed store.
/// </summary>
public sealed record PricePushReq(List<Guid> StoreIds, List<PricePushItemReq> Items);

/// <summary>
/// A goods receipt kept on the device until the server has taken it; Id is the receipt's
/// idempotency id, so a resend can never record it twice.
/// </summary>
public sealed record PendingReceipt(Guid Id, GoodsReceiptRequest Request, DateTimeOffset QueuedAtUtc);

/// <summary>
/// A cashier sale made offline, kept until it is sent.
/// </summary>
public sealed record PendingMobileSale(Guid Id, LandeVio.Application.Mobile.MobilePosSaleDto Sale, DateTimeOffset QueuedAtUtc);

/// <summary>
/// A barcode scanned offline, kept until it is sent.
/// </summary>
public sealed record PendingScan(Guid Id, string Barcode, DateTimeOffset ScannedAtUtc);

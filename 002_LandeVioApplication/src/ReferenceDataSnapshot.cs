/*
 * Bundles the product, supplier, invoice, lot, user and stock transfer lists with a sync
 * checkpoint in one immutable record.
 */
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.Application;

/// <summary>
/// StockTransfers defaults to null, so readers must handle a missing list as well as an empty one.
/// </summary>
public sealed record ReferenceDataSnapshot(
    IReadOnlyList<Product> Products,
    IReadOnlyList<Supplier> Suppliers,
    IReadOnlyList<SupplierCatalogItem> SupplierItems,
    IReadOnlyList<PurchaseInvoice> PurchaseInvoices,
    IReadOnlyList<InventoryLot> Lots,
    IReadOnlyList<UserAccount> Users,
    SyncCheckpoint Checkpoint,
    IReadOnlyList<StockTransfer>? StockTransfers = null);

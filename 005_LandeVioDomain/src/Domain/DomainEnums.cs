namespace LandeVio.Domain;

/// <summary>
/// Roles of business users; stored by name. Admin and StoreAdmin are the window's names for
/// Administrator, StoreCourier its name for Delivery.
/// </summary>
public enum UserRole
{
    Owner,
    Management,
    OperationsManager,
    Warehouse,
    Driver,
    Delivery,
    Cashier,
    Manager,
    Master,
    Employee,
    StoreManager,
    StoreOwner,
    Administrator,
    Demo,
    SuperAdmin,
    Admin = Administrator,
    StoreAdmin = Administrator,
    StoreCourier = Delivery
}

/// <summary>Units a product is counted or sold in; Piece is the usual base unit.</summary>
public enum UnitKind { Piece, Box, Case, Jar, Pack, Bottle, Syrup, Tablet, Blister, Ml, Package, Kilogram, Gram, Liter, Milliliter, Meter, Pair, Set }

public enum SyncEventType { ProductUpsert, InventoryChanged }

public enum SyncEventStatus { Pending, Synced, Failed }

public enum InventoryMovementReason { Sale, CustomerReturn, OwnerWithdrawal, Damage }

public enum AuditAction
{
    Login,
    Sync,
    Create,
    Created,
    Updated,
    Delete,
    Checkout,
    Posted,
    Sold,
    Returned,
    ReturnAction,
    OwnerWithdrawalAdded,
    DiscountApplied,
    PriceChanged,
    SupplierCreated,
    Receive,
    Imported,
    PurchaseInvoice,
    DocumentSaved,
    Correction
}

/// <summary>
/// Sale lines take goods from stock and carry cost of goods (Stock is the same kind); Return
/// lines bring goods back; OwnerWithdrawal, WriteOff and Gift lines take goods without payment.
/// </summary>
public enum SaleLineKind { Sale, Return, OwnerWithdrawal, WriteOff, Gift, Stock = Sale }

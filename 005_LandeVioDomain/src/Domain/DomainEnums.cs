namespace LandeVio.Domain;

/// <summary>Roles of business users; stored by name.</summary>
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
    Demo
}

/// <summary>Units a product is counted or sold in; Piece is the usual base unit.</summary>
public enum UnitKind { Piece, Box, Case, Jar, Pack, Bottle, Syrup }

public enum SyncEventType { ProductUpsert, InventoryChanged }

public enum SyncEventStatus { Pending, Synced, Failed }

public enum InventoryMovementReason { Sale, CustomerReturn, OwnerWithdrawal }

public enum AuditAction { Login, Sync }

/// <summary>Only Stock lines draw on inventory and carry cost of goods.</summary>
public enum SaleLineKind { Stock }

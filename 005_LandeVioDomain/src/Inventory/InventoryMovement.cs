namespace LandeVio.Domain.Inventory;

/// <summary>A change of stock in base units: negative draws from a lot, positive returns to it.</summary>
public sealed record InventoryMovement(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase,
    InventoryMovementReason Reason,
    Guid? SaleId,
    Guid? UserId,
    DateTimeOffset OccurredAtUtc,
    string Note);

namespace LandeVio.Domain.Inventory;

/// <summary>Stock changes a lot's quantity; TransferOut sends stock out of the store.</summary>
public enum InventoryMovementType { Stock, TransferOut }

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
    string Note)
{
    public InventoryMovementType Type { get; init; }

    /// <summary>The signed change; the same value as QuantityBase.</summary>
    public decimal QuantityBaseDelta => QuantityBase;

    public Guid? InventoryLotId => LotId;

    /// <summary>The document (sale) the movement belongs to; the same value as SaleId.</summary>
    public Guid? DocumentId { get => SaleId; init => SaleId = value; }

    public Guid? ReferenceId { get => SaleId; init => SaleId = value; }
}

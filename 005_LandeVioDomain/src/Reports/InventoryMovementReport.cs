namespace LandeVio.Domain.Reports;

/// <summary>Строка отчёта по движениям.</summary>
public sealed record InventoryMovementReport(
    Guid ProductId,
    string ProductNameRu,
    decimal QuantityBase,
    InventoryMovementReason Reason);

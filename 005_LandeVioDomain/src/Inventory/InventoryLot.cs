namespace LandeVio.Domain.Inventory;

/// <summary>A received batch of one product, counted in base units.</summary>
public sealed record InventoryLot(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    string? BatchNumber,
    DateOnly? ExpirationDate,
    decimal QuantityBase,
    Money UnitCost,
    DateTimeOffset ReceivedAtUtc)
{
    /// <summary>A lot is still good on its expiration day and expired from the day after.</summary>
    public bool IsExpired(DateOnly today) => ExpirationDate is { } date && date < today;
}

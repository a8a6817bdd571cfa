namespace LandeVio.Domain.Network;

/// <summary>A move of stock between the warehouse and the sales floor of one store.</summary>
public sealed record StockTransfer(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    string ProductNameRu,
    StockLocation FromLocation,
    StockLocation ToLocation,
    decimal QuantityBase,
    TransferStatus Status,
    DateTimeOffset CreatedAtUtc,
    Guid? CreatedByUserId,
    DateTimeOffset? CompletedAtUtc);

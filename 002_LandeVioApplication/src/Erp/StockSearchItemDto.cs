using System;

namespace LandeVio.Application.Erp;

/// <summary>A search hit: one (product, store) stock position with nearest expiry.</summary>
public sealed record StockSearchItemDto(
    Guid ProductId, string Name,
    Guid StoreId, string StoreName, string StoreType,
    decimal QuantityBase, DateOnly? NearestExpiry);

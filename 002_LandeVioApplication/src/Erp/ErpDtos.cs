/*
 * Immutable positional records that carry ERP data: per-store sync health, inter-store transfers
 * with their product lines, and per-product stock thresholds. TransferDto holds its lines as a
 * read-only list of TransferLineDto, and none of the records contain logic.
 */
using LandeVio.Domain.Network;

namespace LandeVio.Application.Erp;

/// <summary>
/// RecentDiscrepancyCount defaults to zero, so construction may omit it, while the nullable
/// timestamps allow a store with no recorded time.
/// </summary>
public sealed record SyncHealthDto(
    Guid  StoreId,
    string StoreName,
    DateTimeOffset?   LastOnlineAtUtc,
    DateTimeOffset?   LastSyncAtUtc,
    int PendingOperationCount,
    SyncConnectionStatus Status,
    string? Alert,
    int RecentDiscrepancyCount = 0);

/// <summary>
/// AcceptedAtUtc and AcceptedByUserId are nullable, so a transfer can be represented without
/// acceptance data.
/// </summary>
public sealed record TransferDto(
    Guid Id,
    Guid BusinessId,
    Guid SourceStoreId,   string SourceStoreName,
    Guid DestinationStoreId, string DestinationStoreName,
    TransferStatus            Status,
    DateTimeOffset            RequestedAtUtc,
    Guid                      RequestedByUserId,
    DateTimeOffset?           AcceptedAtUtc,
    Guid?                     AcceptedByUserId,
    IReadOnlyList<TransferLineDto> Lines);

/// <summary>
/// LotId is nullable, so a line need not name a lot.
/// </summary>
public sealed record TransferLineDto(
    Guid    Id,
    Guid    ProductId,
    Guid?   LotId,
    decimal QuantityBase);

public sealed record StockThresholdDto(
    Guid    Id,
    Guid    StoreId,
    Guid    ProductId,
    decimal MinimumQuantityBase,
    decimal SuggestedReorderQuantityBase,
    bool    IsActive);

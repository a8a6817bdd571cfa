namespace LandeVio.Domain.Network;

/// <summary>
/// Offline is the zero value, so an unset or default status reads as Offline.
/// </summary>
public enum SyncConnectionStatus { Offline, Syncing, Healthy, ConflictReview }
/// <summary>
/// Confirmed is a done move inside a store; Draft and Pending ones wait, Received and Rejected close
/// a transfer between stores.
/// </summary>
public enum TransferStatus { Requested, Accepted, Completed, Cancelled, Confirmed, Draft, Pending, Received, Rejected }
public sealed record StoreSyncHealth(Guid StoreId, DateTimeOffset? LastOnlineAtUtc, DateTimeOffset? LastSyncAtUtc, int PendingOperationCount, SyncConnectionStatus Status, string? Alert);
public sealed record TransferLine(Guid ProductId, decimal QuantityBase, Guid? DestinationLotId);
/// <summary>
/// Record equality compares Lines by list reference, not by their contents.
/// </summary>
public sealed record TransferRequest(Guid Id, Guid BusinessId, Guid SourceStoreId, Guid DestinationStoreId, TransferStatus Status, DateTimeOffset RequestedAtUtc, Guid RequestedByUserId, DateTimeOffset? AcceptedAtUtc, Guid? AcceptedByUserId, IReadOnlyList<TransferLine> Lines);
public sealed record StockThreshold(Guid Id, Guid StoreId, Guid ProductId, decimal MinimumQuantityBase, decimal SuggestedReorderQuantityBase, bool IsActive);
public sealed record PlanLimitRule(string PlanCode, int IncludedStoreCount, int MaxStoreCount, Money ExtraStorePrice);

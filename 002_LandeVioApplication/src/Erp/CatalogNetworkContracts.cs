/*
 * Immutable request records that carry caller input for creating regions, cities, stores and
 * transfers between stores, toggling stores, accepting transfers and upserting stock thresholds;
 * they hold data only and do no validation.
 */
using LandeVio.Domain.Network;

namespace LandeVio.Application.Erp;

public sealed record CreateRegionRequest(string Name);

public sealed record CreateCityRequest(Guid RegionId, string Name);

/// <summary>
/// Region and city may both be left null here, and Type may be omitted, which makes it null.
/// </summary>
public sealed record CreateStoreRequest(
    Guid? RegionId,
    Guid? CityId,
    string Name,
    StoreNodeKind Kind,
    string? Type = null);

public sealed record SetStoreStateRequest(bool IsEnabled);

public sealed record CreateTransferRequest(
    Guid SourceStoreId,
    Guid DestinationStoreId,
    IReadOnlyList<CreateTransferLineRequest> Lines);

public sealed record CreateTransferLineRequest(
    Guid ProductId,
    Guid? LotId,
    decimal QuantityBase);

public sealed record AcceptTransferRequest(bool Accept);

public sealed record UpsertStockThresholdRequest(
    Guid StoreId,
    Guid ProductId,
    decimal MinimumQuantityBase,
    decimal SuggestedReorderQuantityBase,
    bool IsActive);

using LandeVio.Domain;

namespace LandeVio.Application;

/// <summary>
/// A pushed record's store, tenant and author values, checked against the token
/// (the pull-adoption ownership gate).
/// </summary>
public sealed record SyncPushAuthorization(Guid BusinessId, Guid CallerStoreId, UserRole CallerRole);

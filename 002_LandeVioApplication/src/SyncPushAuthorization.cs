using LandeVio.Domain;

namespace LandeVio.Application;

/// <summary>
/// A pushed record's store, tenant and author values, checked against the token
/// (FIELD-03, FIELD-04, FIELD-05, FIELD-06, FIELD-10, the pull-adoption ownership gate).
/// </summary>
public sealed record SyncPushAuthorization(Guid BusinessId, Guid CallerStoreId, UserRole CallerRole);

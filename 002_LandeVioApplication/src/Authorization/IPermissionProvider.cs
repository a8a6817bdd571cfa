namespace LandeVio.Application.Authorization;

/// <summary>Resolves the effective permission set for a user in a store — through role inheritance.</summary>
public interface IPermissionProvider
{
    /// <summary>
    /// Returns the permissions a user holds in a store, resolved through role
    /// inheritance. Empty if the user has no membership in the store at all.
    /// </summary>
    Task<IReadOnlySet<Permission>> GetUserPermissionsAsync(Guid userId, Guid storeId,
        CancellationToken cancellationToken = default);
}

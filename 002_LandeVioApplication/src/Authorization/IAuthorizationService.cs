namespace LandeVio.Application.Authorization;

/// <summary>
/// Resolves and enforces permissions for an acting user inside a Workspace.
/// <para>
/// Authorization resolves through role inheritance. Ownership lives on the
/// Business (a platform organization), never on a Workspace — Owner is the
/// owner, not one role among several.
/// </para>
/// </summary>
public interface IAuthorizationService
{
    /// <summary>Evaluates whether the user holds <paramref name="permission"/> in <paramref name="storeId"/>.</summary>
    Task<AuthorizationResult> AuthorizeAsync(Guid userId, Guid storeId, Permission permission,
        CancellationToken cancellationToken = default);
}

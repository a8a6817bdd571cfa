namespace LandeVio.Application.Authorization;

/// <summary>A named permission, such as "sales.create".</summary>
public sealed record Permission(string Code);

public sealed record AuthorizationResult(bool IsAllowed, string? Reason);

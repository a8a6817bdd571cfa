namespace LandeVio.Application.Erp;

/// <summary>A manager with the sidebar features disabled for them.</summary>
public sealed record ManagerFeaturesDto(Guid UserId, string DisplayName, IReadOnlyList<string> DisabledFeatures);

/// <summary>Replace a manager's disabled-features list.</summary>
public sealed record UpdateManagerFeaturesRequest(IReadOnlyList<string> DisabledFeatures);

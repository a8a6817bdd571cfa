namespace LandeVio.Application.Erp;

/// <summary>
/// Store-count limits for one subscription plan.
/// </summary>
public sealed record PlanLimitDto(
    string PlanCode,
    int IncludedStores,
    int MaxStores,
    decimal ExtraStorePrice,
    string Currency);

using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

/// <summary>
/// Read-model of a business's subscription. <see cref="PlanCode"/> is the plan's code.
/// <see cref="StoreSlots"/> is the number of store slots;
/// <see cref="ComplimentarySlots"/> is the number of slots granted free.
/// </summary>
public sealed record SubscriptionDto(
    Guid Id,
    Guid BusinessId,
    Guid PlanId,
    string PlanCode,
    SubscriptionStatus Status,
    DateTimeOffset TrialEndsAtUtc,
    DateTimeOffset CurrentPeriodEndsAtUtc,
    int StoreSlots = 1,
    int ComplimentarySlots = 0);

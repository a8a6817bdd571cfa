/*
 * Immutable record carrying the fields needed to define a new billing plan.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.Billing;

public sealed record CreatePlanRequest(
    string Code,
    string Name,
    BillingInterval Interval,
    decimal Amount,
    string Currency,
    string? StripePriceId,
    bool IsActive);

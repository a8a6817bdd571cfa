/*
 * Immutable record pairing an existing plan's Id with its new pricing and active flag.
 */
namespace LandeVio.Application.Billing;

public sealed record UpdatePlanRequest(
    Guid Id,
    decimal Amount,
    string Currency,
    string? StripePriceId,
    bool IsActive);

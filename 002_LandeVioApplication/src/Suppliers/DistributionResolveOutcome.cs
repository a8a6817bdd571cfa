/*
 * Result of resolving a distribution: not found, already resolved, inactive link, accepted or
 * rejected.
 */
namespace LandeVio.Application.Suppliers;

public enum DistributionResolveOutcome
{
    NotFound,
    AlreadyResolved,
    LinkInactive,
    Accepted,
    Rejected
}

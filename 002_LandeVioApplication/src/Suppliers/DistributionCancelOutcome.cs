/*
 * Result of cancelling a distribution: not found, not cancellable, or cancelled.
 */
namespace LandeVio.Application.Suppliers;

public enum DistributionCancelOutcome
{
    NotFound,
    NotCancellable,
    Cancelled
}

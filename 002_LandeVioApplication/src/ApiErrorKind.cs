/*
 * Classifies an API error as a plan or slot limit, a rule violation or a failed dependency.
 */
namespace LandeVio.Application;

public enum ApiErrorKind
{
    PlanLimit,
    SlotLimit,
    RuleViolation,
    DependencyFailure
}

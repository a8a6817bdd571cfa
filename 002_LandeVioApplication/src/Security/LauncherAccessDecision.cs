/*
 * Result of a launcher access check: allowed, not authenticated, or authenticated but forbidden.
 */
namespace LandeVio.Application.Security;

public enum LauncherAccessDecision
{
    Allowed,
    Unauthenticated,
    Forbidden
}

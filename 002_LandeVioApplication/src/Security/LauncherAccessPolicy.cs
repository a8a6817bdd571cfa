namespace LandeVio.Application.Security;

/// <summary>
/// Pure authorization rule for the ERP launch handoff. Authentication alone
/// is not enough: the launch must belong to the business the caller owns, otherwise one
/// valid token could open ERP for any business.
/// </summary>
public static class LauncherAccessPolicy
{
    /// <param name="isAuthenticated">Whether the bearer token authenticated at all.</param>
    /// <param name="businessClaim">Raw business_id claim value, null if absent.</param>
    /// <param name="requestedBusinessId">Business named by the launch request.</param>
    public static LauncherAccessDecision Evaluate(
        bool isAuthenticated,
        string? businessClaim,
        Guid requestedBusinessId)
    {
        if (!isAuthenticated)
        {
            return LauncherAccessDecision.Unauthenticated;
        }

        // A missing, malformed or Guid.Empty claim gives Forbidden, not Unauthenticated: the
        // caller is identified but has no business scope.
        if (!Guid.TryParse(businessClaim, out var tokenBusinessId) || tokenBusinessId == Guid.Empty)
        {
            return LauncherAccessDecision.Forbidden;
        }

        // Only an exact match with the requested business is allowed. Because authentication is
        // checked first, an unauthenticated caller never reaches claim parsing.
        if (tokenBusinessId != requestedBusinessId)
        {
            return LauncherAccessDecision.Forbidden;
        }

        return LauncherAccessDecision.Allowed;
    }
}

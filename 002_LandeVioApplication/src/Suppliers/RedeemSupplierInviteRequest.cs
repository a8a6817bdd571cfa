/*
 * Carries only the invite code submitted to redeem a supplier invite.
 */
namespace LandeVio.Application.Suppliers;

public sealed record RedeemSupplierInviteRequest(
    string InviteCode
);

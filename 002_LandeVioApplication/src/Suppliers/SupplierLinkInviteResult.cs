/*
 * Returns the link identifier, its store identifier and the invite code.
 */
namespace LandeVio.Application.Suppliers;

public sealed record SupplierLinkInviteResult(
    Guid LinkId,
    Guid StoreId,
    string InviteCode
);

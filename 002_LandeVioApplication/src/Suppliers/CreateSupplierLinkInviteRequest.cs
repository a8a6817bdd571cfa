/*
 * Carries the store identifier used to request a supplier link invite.
 */
namespace LandeVio.Application.Suppliers;

public sealed record CreateSupplierLinkInviteRequest(
    Guid StoreId
);

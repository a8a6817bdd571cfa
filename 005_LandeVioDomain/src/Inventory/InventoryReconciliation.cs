/*
 * Records one product's differing local and server base quantities in a store, with a reason.
 */
namespace LandeVio.Domain.Inventory;

public sealed record InventoryReconciliation(
    Guid Id,
    Guid StoreId,
    Guid ProductId,
    decimal LocalQuantityBase,
    decimal ServerQuantityBase,
    string Reason,
    DateTimeOffset CreatedAtUtc);

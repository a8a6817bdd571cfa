/*
 * Takes product stock out of inventory lots and builds the journal movements for it. DeductFifo
 * converts the sale quantity to base units through UnitConversionService and checks that usable
 * lots cover it. It then drains lots earliest expiry first and returns new lot records alongside
 * the movements. Reconcile records a mismatch between local and server quantities, and SaleStock
 * builds one sale movement without touching any lot.
 */
using LandeVio.Domain.Network;

namespace LandeVio.Domain.Inventory;

public sealed class InventoryService
{
    private readonly UnitConversionService _units;

    public InventoryService(UnitConversionService units)
    {
        _units = units;
    }

    /// <summary>
    /// UpdatedLots holds every input lot, including other products' lots unchanged, so the result
    /// can replace the whole set.
    /// </summary>
    public InventoryDeduction DeductFifo(
        Product product,
        IReadOnlyCollection<InventoryLot> lots,
        UnitKind saleUnit,
        decimal saleQuantity,
        InventoryMovementReason reason,
        Guid? saleId,
        Guid? userId,
        DateTimeOffset nowUtc,
        bool blockExpiredLots = false)
    {
        // A zero or negative sale quantity throws here, before any lot is read.
        var needed = _units.ToBase(product, saleUnit, saleQuantity);
        // Expiry is judged by the UTC calendar date, not the caller's local date.
        var today = DateOnly.FromDateTime(nowUtc.UtcDateTime);
        // With blocking off, every lot counts as usable, expired or not.
        bool IsUsable(InventoryLot lot) => !blockExpiredLots || !lot.IsExpired(today);

        var productLots = lots.Where(x => x.ProductId == product.Id).ToList();
        var available = productLots.Where(IsUsable).Sum(x => x.QuantityBase);
        if (available < needed)
        {
            // If expired lots would make up the shortfall, the sale is refused for expiry rather
            // than for quantity; for example, needing 5 with 2 fresh and 4 expired gives the
            // expiry error.
            if (blockExpiredLots && productLots.Sum(x => x.QuantityBase) >= needed)
            {
                throw new ExpiredInventoryException("Товар просрочен — продажа заблокирована: " + product.NameRu + ".");
            }

            throw new InsufficientInventoryException($"Insufficient inventory for {product.NameRu}. Required {needed}, available {available}.");
        }

        var remaining = needed;
        // Keyed by lot Id, so duplicate Ids in the input make ToDictionary throw.
        var updated = lots.ToDictionary(x => x.Id, x => x);
        var movements = new List<InventoryMovement>();
        // Lots without an expiration date sort last, and equal dates go oldest received first.
        // Example: needing 5 from A (3, earlier expiry) and B (4) leaves A at 0 and B at 2, with
        // movements of -3 and -2.
        var ordered = productLots.Where(x => x.QuantityBase > 0 && IsUsable(x)).OrderBy(x => x.ExpirationDate ?? DateOnly.MaxValue).ThenBy(x => x.ReceivedAtUtc).ToList();
        foreach (var lot in ordered)
        {
            // Stops once the need is met, so later lots keep their quantity and get no movement.
            if (remaining <= 0) break;
            var take = Math.Min(lot.QuantityBase, remaining);
            remaining -= take;
            // A copy replaces the lot in the dictionary; the input lot object is left as it was.
            updated[lot.Id] = lot with { QuantityBase = lot.QuantityBase - take };
            // Each movement is negative and tied to the lot it drew from.
            movements.Add(new InventoryMovement(
                Guid.NewGuid(),
                product.StoreId,
                product.Id,
                lot.Id,
                -take,
                reason,
                saleId,
                userId,
                nowUtc,
                reason == InventoryMovementReason.OwnerWithdrawal ? "Taken by owner" : "FIFO deduction"));
        }

        return new InventoryDeduction(updated.Values.ToList(), movements);
    }

    public InventoryReconciliation Reconcile(Guid storeId, Guid productId, decimal localQuantityBase, decimal serverQuantityBase, DateTimeOffset nowUtc)
    {
        // Equal quantities have nothing to reconcile, so they are rejected.
        if (localQuantityBase == serverQuantityBase)
        {
            throw new LandeVioDomainException("Reconciliation requires a quantity difference.");
        }

        // Only the two quantities are kept; the difference is not computed here.
        return new InventoryReconciliation(
            Guid.NewGuid(),
            storeId,
            productId,
            localQuantityBase,
            serverQuantityBase,
            "Server and local inventory differ after sync.",
            nowUtc);
    }

    /// <summary>
    /// The movement of one line of the till's sale, quantity of a product in the line's unit, out of
    /// one place of the store (sales floor or warehouse). Lots are not touched here, the cart has
    /// done that; the journal records the movement with its sale and line, on those lots, in base
    /// units, for the sale's store.
    /// </summary>
    public IReadOnlyList<InventoryMovement> SaleStock(Guid productId, decimal quantity, StockLocation location)
    {
        // Zero or negative quantities are rejected, so the movement below is always an outflow.
        if (quantity <= 0) throw new LandeVioDomainException("Quantity must be positive.");
        // One movement with no lot, sale or user and an empty store Id, stamped with the current
        // clock; its note names floor or warehouse.
        return
        [
            new InventoryMovement(
                Guid.NewGuid(),
                Guid.Empty,
                productId,
                null,
                -quantity,
                InventoryMovementReason.Sale,
                null,
                null,
                DateTimeOffset.UtcNow,
                location == StockLocation.Floor ? "Продажа с витрины" : "Продажа со склада")
        ];
    }
}

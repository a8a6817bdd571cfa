using LandeVio.Domain.Inventory;

namespace LandeVio.Domain.Sales;

/// <summary>Builds cart lines and closes a cart into a sale; stock is handled by InventoryService.</summary>
public sealed class SaleService
{
    private readonly UnitConversionService _units;

    public SaleService(UnitConversionService units)
    {
        _units = units;
    }

    /// <summary>
    /// A line for quantity of the product's sellable unit at that unit's price; a unit the product
    /// does not sell and a quantity of zero or less are refused.
    /// </summary>
    public SaleLine CreateLine(Product product, UnitKind unit, decimal quantity, SaleLineKind kind)
    {
        var quantityBase = _units.ToBase(product, unit, quantity);
        var price = product.GetSellableUnit(unit).Price;
        return new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, unit, quantity, quantityBase, price, kind);
    }

    /// <summary>
    /// Closes the cart: the discount is capped at the subtotal and only applies to a positive one,
    /// so Total is the subtotal less the discount (negative when returns outweigh sales). A payment
    /// below Total is refused unless allowDebt is set, in which case the rest is left as a debt.
    /// </summary>
    public SaleTransaction Checkout(
        Guid storeId,
        Guid cashierId,
        Guid sessionId,
        IReadOnlyList<SaleLine> lines,
        Discount? discount,
        Money paid,
        DateTimeOffset completedAtUtc,
        bool allowDebt = false)
    {
        if (lines.Count == 0) throw new LandeVioDomainException("Чек пустой.");
        if (paid.Amount < 0) throw new LandeVioDomainException("Оплата не может быть отрицательной.");
        var subtotal = lines.Aggregate(Money.Zero(paid.Currency), (sum, line) => sum + line.LineTotal);
        var discountAmount = discount is null ? 0m : Math.Clamp(discount.Amount, 0m, Math.Max(0m, subtotal.Amount));
        var appliedDiscount = discount is null ? null : discount with { Amount = discountAmount };
        var total = subtotal - new Money(discountAmount, subtotal.Currency);
        if (!allowDebt && paid.Amount < total.Amount)
            throw new LandeVioDomainException($"Оплачено {paid.Amount:0.00} из {total.Amount:0.00} {total.Currency}.");
        return new SaleTransaction(Guid.NewGuid(), storeId, cashierId, sessionId, completedAtUtc, lines.ToList(), subtotal, appliedDiscount, paid, total);
    }
}

/*
 * Converts product quantities between a sellable unit and the base unit, rounded to six decimals.
 */
namespace LandeVio.Domain.Inventory;

public sealed class UnitConversionService
{
    public decimal ToBase(Product product, UnitKind fromUnit, decimal quantity)
    {
        if (quantity <= 0) throw new LandeVioDomainException("Quantity must be positive.");
        var unit = product.GetSellableUnit(fromUnit);
        // Multiplies by the unit's factor; for example, 2.5 at factor 12 gives 30.
        return decimal.Round(quantity * unit.FactorToBase, 6);
    }

    public decimal FromBase(Product product, UnitKind toUnit, decimal baseQuantity)
    {
        if (baseQuantity < 0) throw new LandeVioDomainException("Base quantity cannot be negative.");
        var unit = product.GetSellableUnit(toUnit);
        // Divides back, and a zero base quantity is allowed; for example, 30 at factor 12 gives
        // 2.5.
        return decimal.Round(baseQuantity / unit.FactorToBase, 6);
    }
}

/*
 * Computes landed cost for a purchase receipt. Allocate validates the inputs and sums quantity ×
 * unit cost per line. It subtracts the supplier discount and adds transport and extra costs to get
 * the grand total. It then spreads that total across the lines in proportion to each line's raw
 * value and returns per-line and summary records. Money is rounded to kopecks, and the last line
 * takes the remainder, so line totals add up exactly to the grand total.
 */
using LandeVio.Domain;

namespace LandeVio.Application.Purchasing;

public sealed record LandedCostLineInput(decimal QuantityBase, decimal UnitCost);

public sealed record LandedCostLineResult(
    decimal LineValue,
    decimal CostShare,
    decimal FinalLineTotal,
    decimal FinalUnitCost);

public sealed record LandedCostResult(
    decimal ItemsTotal,
    decimal SupplierDiscountPercent,
    decimal SupplierDiscountAmount,
    decimal TransportCost,
    decimal ExtraCost,
    decimal GrandTotal,
    IReadOnlyList<LandedCostLineResult> Lines);

/// <summary>
/// Распределяет расходы по приходу (скидка, транспорт, прочее) по стоимости каждой
/// строки и пересчитывает финальную цену единицы товара.
/// Копейки сглаживает хвост: последняя строка получает остаток и сходится ровно.
/// </summary>
public static class LandedCostAllocator
{
    public static LandedCostResult Allocate(
        IReadOnlyList<LandedCostLineInput> lines,
        decimal supplierDiscountPercent,
        decimal transportCost,
        decimal extraCost)
    {
        if (lines is null || lines.Count == 0)
        {
            throw new LandeVioDomainException("Добавьте хотя бы одну позицию в приход.");
        }

        if (supplierDiscountPercent < 0 || supplierDiscountPercent > 100)
        {
            throw new LandeVioDomainException("Скидка поставщика должна быть от 0 до 100 процентов.");
        }

        if (transportCost < 0 || extraCost < 0)
        {
            throw new LandeVioDomainException("Транспортные и прочие расходы не могут быть отрицательными.");
        }

        foreach (var line in lines)
        {
            if (line.QuantityBase <= 0)
            {
                throw new LandeVioDomainException("Количество в строке прихода должно быть больше нуля.");
            }

            if (line.UnitCost < 0)
            {
                throw new LandeVioDomainException("Цены в строке прихода не могут быть отрицательными.");
            }
        }

        var transportRounded = decimal.Round(transportCost, 2);
        var extraRounded = decimal.Round(extraCost, 2);

        var rawValues = new decimal[lines.Count];
        var itemsTotal = 0m;

        for (var i = 0; i < lines.Count; i++)
        {
            rawValues[i] = lines[i].QuantityBase * lines[i].UnitCost;
            itemsTotal += rawValues[i];
        }

        var itemsRounded = decimal.Round(itemsTotal, 2);
        // The discount is taken from the already rounded items total, so 300 at 10% gives exactly
        // 30.
        var discountAmount = decimal.Round(itemsRounded * supplierDiscountPercent / 100m, 2);
        var grandTotal = itemsRounded - discountAmount + transportRounded + extraRounded;

        var results = new LandedCostLineResult[lines.Count];
        var allocatedTotal = 0m;

        for (var i = 0; i < lines.Count; i++)
        {
            var lineValueRounded = decimal.Round(rawValues[i], 2);

            decimal finalLineTotal;
            // The last line absorbs the rounding drift: three lines worth 100 each with a grand
            // total of 100 get 33.33, 33.33 and 33.34.
            if (i == lines.Count - 1)
            {
                finalLineTotal = grandTotal - allocatedTotal;
            }
            else if (itemsTotal > 0m)
            {
                finalLineTotal = decimal.Round(rawValues[i] * grandTotal / itemsTotal, 2);
            }
            else
            {
                // If every unit cost is zero, itemsTotal is zero, so the grand total (transport
                // plus extra) is split equally to avoid dividing by zero.
                finalLineTotal = decimal.Round(grandTotal / lines.Count, 2);
            }

            allocatedTotal += finalLineTotal;

            // CostShare is measured against the rounded line value and goes negative when the
            // discount outweighs the added costs.
            results[i] = new LandedCostLineResult(
                LineValue: lineValueRounded,
                CostShare: finalLineTotal - lineValueRounded,
                FinalLineTotal: finalLineTotal,
                FinalUnitCost: decimal.Round(finalLineTotal / lines[i].QuantityBase, 4));
        }

        return new LandedCostResult(
            ItemsTotal: itemsRounded,
            SupplierDiscountPercent: supplierDiscountPercent,
            SupplierDiscountAmount: discountAmount,
            TransportCost: transportRounded,
            ExtraCost: extraRounded,
            GrandTotal: grandTotal,
            Lines: results);
    }
}

/*
 * Computes period finance figures. Summarize totals revenue and cost of goods from sales, and
 * income and expense from finance entries, both over an inclusive [fromUtc, toUtc] window. Stock
 * lines are costed with per-product unit costs, which UnitCostByProduct derives from inventory
 * lots as a quantity-weighted average.
 */
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;

namespace LandeVio.Application.Finance;

public static class FinanceService
{
    public static FinanceSummary Summarize(
        IEnumerable<SaleTransaction> sales,
        IEnumerable<FinanceEntry> entries,
        IReadOnlyDictionary<Guid, decimal> unitCostByProduct,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc,
        string currency = "TJS")
    {
        decimal revenue = 0;
        decimal cogs = 0;
        foreach (var s in sales)
        {
            // Both window ends are inclusive, so a sale completed exactly at fromUtc or toUtc
            // counts.
            if (s.CompletedAtUtc < fromUtc || s.CompletedAtUtc > toUtc)
                continue;
            revenue += s.Total.Amount;
            foreach (var line in s.Lines)
            {
                if (line.Kind != SaleLineKind.Stock)
                    continue;
                // Non-stock lines add no cost, and products missing from the cost map add zero
                // cost.
                var unit = unitCostByProduct.TryGetValue(line.ProductId, out var c) ? c : 0m;
                cogs += line.QuantityBase * unit;
            }
        }

        decimal income = 0;
        decimal expense = 0;
        foreach (var e in entries)
        {
            if (e.OccurredAtUtc < fromUtc || e.OccurredAtUtc > toUtc)
                continue;
            // Any entry kind other than Income is counted as expense.
            if (e.Kind == FinanceEntryKind.Income)
                income += e.Amount.Amount;
            else
                expense += e.Amount.Amount;
        }

        // Sums stay unrounded until here, so each figure is rounded to 2 decimals once.
        return new FinanceSummary(
            new Money(decimal.Round(revenue, 2), currency),
            new Money(decimal.Round(cogs, 2), currency),
            new Money(decimal.Round(income, 2), currency),
            new Money(decimal.Round(expense, 2), currency));
    }

    public static IReadOnlyDictionary<Guid, decimal> UnitCostByProduct(IEnumerable<InventoryLot> lots)
        => lots.GroupBy(l => l.ProductId).ToDictionary(
            g => g.Key,
            g =>
            {
                var qty = g.Sum(l => l.QuantityBase);
                // When the lots' total quantity is not positive, the weighted formula would divide
                // by zero or less, so the plain mean of unit costs is used. Example: lots 2 at 10
                // and 3 at 20 give (20 + 60) / 5 = 16.
                return qty <= 0
                    ? g.Average(l => l.UnitCost.Amount)
                    : g.Sum(l => l.QuantityBase * l.UnitCost.Amount) / qty;
            });
}

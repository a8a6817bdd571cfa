/*
 * Topic areas under which an inventory or business insight can be filed.
 */
namespace LandeVio.Application.Recommendations;

public enum InsightCategory
{
    Expiry,
    DeadStock,
    Supplier,
    Pricing,
    Sales,
    Staff,
    Debt,
    LostSales,
    SlowMover,
    Concentration
}

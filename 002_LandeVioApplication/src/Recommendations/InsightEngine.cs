/*
 * Declares immutable records that carry data into and out of recommendations: one input bundle of
 * sales, stock, cashier, supplier, debt and traffic figures for a window ending on a date, and two
 * output shapes.
 */
namespace LandeVio.Application.Recommendations;

/// <summary>
/// The four trailing lists default to null rather than empty, so any reader must check them before
/// use.
/// </summary>
public sealed record InsightsInputs(
    DateOnly AsOf,
    int WindowDays,
    double TotalRevenue,
    double TotalCogs,
    IReadOnlyList<ProductAggregate> Products,
    IReadOnlyList<NearExpiryItem> NearExpiry,
    IReadOnlyList<DeadStockItem> DeadStock,
    IReadOnlyList<CashierBasket> Cashiers,
    IReadOnlyList<SupplierPriceDelta> SupplierDeltas,
    IReadOnlyList<WeekdayRevenue> Weekdays,
    double CustomerDebtTotal,
    IReadOnlyList<OverdueDebt> OverdueDebts,
    string Currency = "TJS",
    IReadOnlyList<StockoutItem>? Stockouts = null,
    IReadOnlyList<CategoryRevenue>? CategoryRevenues = null,
    IReadOnlyList<VisitorHourPoint>? VisitorHours = null,
    IReadOnlyList<ReceiptHourPoint>? ReceiptHours = null);

public sealed record InsightRecommendation(
    string Title,
    string Detail,
    double EstimatedImpactTjs,
    InsightSeverity Severity,
    InsightCategory Category);

/// <summary>
/// Unlike InsightRecommendation, this ranks by ReorderPriority and SummaryActionKind rather than
/// severity and category.
/// </summary>
public sealed record SummaryAction(
    string Title,
    string Detail,
    double ImpactTjs,
    ReorderPriority Priority,
    SummaryActionKind Kind);

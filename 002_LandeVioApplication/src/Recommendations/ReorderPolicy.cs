namespace LandeVio.Application.Recommendations;

/// <summary>
/// A lot's remaining quantity and printed expiry date, the quantity already converted to the unit
/// base; the expiry date may be unknown.
/// </summary>
public readonly record struct ReorderLotView(DateOnly? ExpirationDate, double QuantityBase);

/// <summary>
/// The reorder thresholds gathered in one shared policy object, so callers reference one
/// name instead of retyped literals; <see cref="Default"/> holds the default values.
/// </summary>
public sealed record ReorderPolicy(
    int DefaultLeadTimeDays = 7,
    int CoverHorizonDays = 30,
    double SafetyFactor = 1.5,
    int DefaultShelfLifeDays = 180,
    int NearExpiryDays = 60,
    int DeadStockDays = 60,
    double SafetyStockZ = 1.65,
    double MeaningfulQtyBase = 1.0,
    int MinObservedDaysForDeadJudgement = 30)
{
    /// <summary>
    /// Shared instance; the record is immutable, so callers wanting other values use a
    /// with-expression and leave Default unchanged.
    /// </summary>
    public static readonly ReorderPolicy Default = new();
}

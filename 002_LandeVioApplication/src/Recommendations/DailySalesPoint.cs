namespace LandeVio.Application.Recommendations;

/// <summary>One day's NET unit sales of one variant, ALREADY in its unit base (the engine does the conversion).</summary>
public readonly record struct DailySalesPoint(DateOnly Date, double UnitsBase);

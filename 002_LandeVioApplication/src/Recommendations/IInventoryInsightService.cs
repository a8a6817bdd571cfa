/*
 * Ordered scales for forecast confidence, from None to High, and trend direction, from Down to Up.
 */
namespace LandeVio.Application.Recommendations;

public enum ForecastConfidence
{
    None,
    Low,
    Medium,
    High
}

public enum TrendDirection
{
    Down,
    Flat,
    Up
}

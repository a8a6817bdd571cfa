/*
 * Severity levels in rising order; Advice is an alias that shares Suggestion's value.
 */
namespace LandeVio.Application.Recommendations;

public enum InsightSeverity
{
    Info,
    Suggestion,
    Warning,
    Critical,
    Advice = Suggestion
}

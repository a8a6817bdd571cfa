namespace LandeVio.Application.Admin;

/// <summary>
/// Retention policy for stored web events. Events older than the cutoff are
/// eligible for purge; a non-positive month count disables retention.
/// </summary>
public static class EventRetentionPolicy
{
    /// <summary>
    /// Twelve months of web events are kept unless configured otherwise.
    /// </summary>
    public const int DefaultMonths = 12;

    /// <summary>
    /// Zero or negative months means events are never purged.
    /// </summary>
    public static bool IsEnabled(int months) => months > 0;

    /// <summary>The cutoff time; events older than this are eligible for purge.</summary>
    public static DateTimeOffset CutoffUtc(DateTimeOffset nowUtc, int months) =>
        nowUtc.AddMonths(-months);
}

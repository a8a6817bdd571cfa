namespace LandeVio.Application.Billing;

/// <summary>Webhook deduplication, kept free of Stripe SDK types so it is testable: dedupe before
/// doing any work.</summary>
public static class StripeWebhookProcessor
{
    public const string Provider = "stripe";

    /// <summary>True when the caller should process the event. False means it was already claimed,
    /// and the caller must acknowledge it without acting again.</summary>
    public static async Task<bool> TryClaimEventAsync(IProcessedEventLog log, string eventId, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(log);
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // An empty id is never recorded, so such events are processed on every delivery.
            return true; // Nothing to deduplicate against; process it.
        }

        // The log decides uniqueness per provider and event id. Only the first caller gets true.
        return await log.TryBeginAsync(Provider, eventId, cancellationToken);
    }
}

using LandeVio.Domain;

namespace LandeVio.Application.Sync;

/// <summary>
/// Pure rules for how pushed sync events interact with idempotency and prior processing errors.
/// </summary>
public static class SyncEventProcessingPolicy
{
    /// <summary>Max characters persisted from a failed processing exception message.</summary>
    public const int MaxStoredErrorLength = 1000;

    /// <summary>
    /// Decide how to handle an inbound event. A row with a stored processing error is retried; only a row that
    /// processed cleanly is a true idempotency skip.
    /// </summary>
    public static SyncEventDisposition Decide(bool insertedNow, string? storedProcessingError)
    {
        if (insertedNow)
        {
            return SyncEventDisposition.ProcessNew;
        }

        // A whitespace-only error counts as no error, so that row is skipped rather than retried.
        if (!string.IsNullOrWhiteSpace(storedProcessingError))
        {
            return SyncEventDisposition.RetryFailed;
        }

        return SyncEventDisposition.SkipAlreadyProcessed;
    }

    /// <summary>
    /// Human-readable warning line for a failed event, including the event type and idempotency key.
    /// </summary>
    public static string DescribeFailure(string idempotencyKey, SyncEventType type, string message)
    {
        // The message is truncated here as well, so the warning never embeds more than
        // MaxStoredErrorLength characters of exception text.
        return $"event {idempotencyKey} ({type}) failed: {TruncateError(message)} — excluded from accepted keys; it stays pending on the device and is retried on the next push.";
    }

    /// <summary>Trims stored error text to a safe length.</summary>
    public static string TruncateError(string message)
    {
        // A null message becomes empty text. For example, a 1500-character message keeps its first
        // 1000 characters.
        var safe = message ?? string.Empty;
        return safe.Length <= MaxStoredErrorLength
            ? safe
            : safe[..MaxStoredErrorLength];
    }
}

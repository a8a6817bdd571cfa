namespace LandeVio.Application.Sync;

/// <summary>
/// Bounds how far a device or server clock may run ahead before event timestamps are treated
/// as implausible.
/// </summary>
public static class SyncClockSkewPolicy
{
    /// <summary>
    /// Maximum tolerated future drift between a peer timestamp and our UTC clock.
    /// </summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromHours(48);

    /// <summary>
    /// The bound is strict. With now at 12:00 on day 0, a timestamp of exactly 12:00 on day 2 is
    /// still allowed, and one tick later is beyond.
    /// </summary>
    public static bool IsBeyondFutureSkew(DateTimeOffset timestampUtc, DateTimeOffset nowUtc)
    {
        return timestampUtc > nowUtc + MaxFutureSkew;
    }

    /// <summary>
    /// Clamps an impossible future timestamp to <paramref name="nowUtc"/>.
    /// </summary>
    public static DateTimeOffset ClampToServerNow(DateTimeOffset timestampUtc, DateTimeOffset nowUtc)
    {
        // Past timestamps, however old, pass through unchanged. Only the future is bounded.
        return IsBeyondFutureSkew(timestampUtc, nowUtc) ? nowUtc : timestampUtc;
    }
}

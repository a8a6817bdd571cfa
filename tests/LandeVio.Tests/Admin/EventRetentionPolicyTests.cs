using LandeVio.Application.Admin;

namespace LandeVio.Tests.Admin;

public sealed class EventRetentionPolicyTests
{
    [Theory]
    [InlineData(EventRetentionPolicy.DefaultMonths, true, "2024-06-15T09:00Z")]
    [InlineData(0, false, null)]
    public void Web_events_older_than_the_retention_months_may_be_purged(int months, bool enabled, string? cutoff)
    {
        Assert.Equal(enabled, EventRetentionPolicy.IsEnabled(months));
        if (cutoff is not null) Assert.Equal(DateTimeOffset.Parse(cutoff), EventRetentionPolicy.CutoffUtc(T.Now, months));
    }
}

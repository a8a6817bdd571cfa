using LandeVio.Application;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.Tests.Sync;

public sealed class SyncTests
{
    private static readonly Guid Business = Guid.NewGuid(), Own = Guid.NewGuid(), Sister = Guid.NewGuid(), Foreign = Guid.NewGuid();

    private static Guid? BusinessOf(Guid store) => store == Foreign ? Guid.NewGuid() : store == Own || store == Sister ? Business : null;

    private static SyncOutboxEvent Event(Guid store, string payload)
        => new(Guid.NewGuid(), store, Guid.NewGuid(), SyncEventType.ProductUpsert, "Product", Guid.NewGuid(), payload, "key-" + payload.Length, SyncEventStatus.Pending, T.Now);

    [Fact]
    public void SyncPushAuthorizer_rejects_events_that_touch_a_store_of_another_business_or_no_store()
    {
        var events = new[]
        {
            Event(Own, $$"""{"storeid":"{{Sister}}"}"""),
            Event(Own, $$$"""{"Checkpoint":{"StoreId":"{{{Foreign}}}"}}"""),
            Event(Guid.Empty, "[1]"),
            Event(Sister, "not json"),
        };

        var rejected = SyncPushAuthorizer.FindUnauthorizedEvents(events, new SyncPushAuthorization(Business, Own, UserRole.Owner), BusinessOf);

        Assert.Equal([(events[1].Id, Foreign), (events[2].Id, Guid.Empty)], rejected.Select(r => (r.EventId, r.StoreId)));
        Assert.Equal(3, SyncPushAuthorizer.DistinctTargetStores(events).Count);
    }

    [Theory]
    [InlineData(UserRole.Employee, "own", false)]
    [InlineData(UserRole.Cashier, "own", true)]
    [InlineData(UserRole.Cashier, "sister", false)]
    [InlineData(UserRole.Owner, "sister", true)]
    [InlineData(UserRole.Owner, "foreign", false)]
    [InlineData(UserRole.Owner, "unknown", false)]
    [InlineData(UserRole.Owner, "empty", false)]
    public void SyncPushAuthorizer_lets_store_roles_push_their_own_store_and_others_their_business(UserRole role, string store, bool allowed)
    {
        var id = store switch { "own" => Own, "sister" => Sister, "foreign" => Foreign, "unknown" => Guid.NewGuid(), _ => Guid.Empty };

        Assert.Equal(allowed, SyncPushAuthorizer.IsStoreAllowed(id, new SyncPushAuthorization(Business, Own, role), BusinessOf));
    }

    [Theory]
    [InlineData(true, "boom", SyncEventDisposition.ProcessNew)]
    [InlineData(false, "boom", SyncEventDisposition.RetryFailed)]
    [InlineData(false, " ", SyncEventDisposition.SkipAlreadyProcessed)]
    public void SyncEventProcessingPolicy_retries_only_events_that_failed(bool insertedNow, string? error, SyncEventDisposition expected)
    {
        Assert.Equal(expected, SyncEventProcessingPolicy.Decide(insertedNow, error));
    }

    [Fact]
    public void SyncEventProcessingPolicy_keeps_failure_text_short()
    {
        var line = SyncEventProcessingPolicy.DescribeFailure("k1", SyncEventType.InventoryChanged, new string('ж', 1500));

        Assert.StartsWith("event k1 (InventoryChanged) failed: ", line);
        Assert.Equal(SyncEventProcessingPolicy.MaxStoredErrorLength, line.Count(c => c == 'ж'));
        Assert.Equal(string.Empty, SyncEventProcessingPolicy.TruncateError(null!));
    }

    [Theory]
    [InlineData(48, false)]
    [InlineData(48.001, true)]
    [InlineData(-1000, false)]
    public void SyncClockSkewPolicy_clamps_timestamps_too_far_in_the_future(double hoursAhead, bool clamped)
    {
        var stamp = T.Now.AddHours(hoursAhead);

        Assert.Equal(clamped, SyncClockSkewPolicy.IsBeyondFutureSkew(stamp, T.Now));
        Assert.Equal(clamped ? T.Now : stamp, SyncClockSkewPolicy.ClampToServerNow(stamp, T.Now));
    }

    [Fact]
    public void VisitorHourlySample_parses_a_camera_payload_into_its_utc_hour()
    {
        var store = Guid.NewGuid();

        Assert.True(VisitorHourlySample.TryParse($$"""{"storeId":"{{store}}","hourUtc":"2025-06-15T10:45:00+05:00","visitorsIn":12,"cameraId":"x"}""", out var sample));
        Assert.Equal(new VisitorHourlySample(store, DateTimeOffset.Parse("2025-06-15T05:00Z"), 12, null), sample);
        Assert.Equal(VisitorHourlySample.BuildEventId(store, sample!.HourUtc, 12), VisitorHourlySample.BuildEventId(store, DateTimeOffset.Parse("2025-06-15T05:59Z"), 12));
        Assert.NotEqual(VisitorHourlySample.BuildEventId(store, sample.HourUtc, 12), VisitorHourlySample.BuildEventId(store, sample.HourUtc, 13));
    }

    [Theory]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("""{"StoreId":"00000000-0000-0000-0000-000000000000","HourUtc":"2025-06-15T10:00Z","VisitorsIn":1}""")]
    [InlineData("""{"StoreId":"5a1e0000-0000-0000-0000-000000000001","HourUtc":"soon","VisitorsIn":1}""")]
    [InlineData("""{"StoreId":"5a1e0000-0000-0000-0000-000000000001","HourUtc":"2025-06-15T10:00Z","VisitorsIn":-1}""")]
    [InlineData("""{"StoreId":"5a1e0000-0000-0000-0000-000000000001","HourUtc":"2025-06-15T10:00Z","VisitorsIn":12.5}""")]
    [InlineData("{broken")]
    public void VisitorHourlySample_refuses_incomplete_payloads(string payload)
    {
        Assert.False(VisitorHourlySample.TryParse(payload, out var sample));
        Assert.Null(sample);
    }

    [Fact]
    public void AuditEvent_chains_each_event_to_the_previous_hash()
    {
        var user = Guid.NewGuid();
        var first = AuditEvent.Create(T.Store, user, null, AuditAction.Login, "UserAccount", user, T.Now, new { ok = true }, null);
        var second = AuditEvent.Create(T.Store, user, null, AuditAction.Sync, "Sync", T.Store, T.Now, new { pushed = 2 }, first.Hash);

        Assert.Equal(("{\"pushed\":2}", first.Hash), (second.PayloadJson, second.PreviousHash));
        Assert.Matches("^[0-9A-F]{64}$", second.Hash);
        Assert.NotEqual(first.Hash, second.Hash);
    }

    [Theory]
    [InlineData(null, null, 5000, 0)]
    [InlineData(0, -5, 1, 0)]
    [InlineData(9000, 40, 2000, 40)]
    public void ListPaging_clamps_limits_and_offsets(int? limit, int? offset, int clampedLimit, int clampedOffset)
    {
        Assert.Equal((clampedLimit, clampedOffset), (ListPaging.ClampLimit(limit), ListPaging.ClampOffset(offset)));
    }
}

// Changes the process's local zone, so it runs alone, after the parallel tests.
[CollectionDefinition(nameof(LocalZoneTests), DisableParallelization = true)]
[Collection(nameof(LocalZoneTests))]
public sealed class LocalZoneTests
{
    [Fact]
    public void VisitorHourlySample_reads_an_hour_without_offset_as_utc_in_any_local_zone()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Dushanbe");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.True(VisitorHourlySample.TryParse($$"""{"storeId":"{{Guid.NewGuid()}}","hourUtc":"2025-06-15T10:00:00","visitorsIn":1}""", out var sample));
            Assert.Equal(DateTimeOffset.Parse("2025-06-15T10:00Z"), sample!.HourUtc);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}

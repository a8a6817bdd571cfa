using System.Net;
using System.Text;
using System.Text.Json;
using LandeVio.Application;
using LandeVio.Application.Billing;
using LandeVio.Application.Erp;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Billing;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Http;

namespace LandeVio.Tests.Http;

public class HttpCentralSyncClientTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Answers each request through the test's function and keeps what was sent.</summary>
    private sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Line, string? Auth, string Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Sent.Add(($"{request.Method} {request.RequestUri!.PathAndQuery}", request.Headers.Authorization?.ToString(), body));
            return answer(request, body);
        }
    }

    private static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(JsonSerializer.Serialize(value, Web), Encoding.UTF8, "application/json") };

    private static (HttpCentralSyncClient Client, Handler Handler) Client(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        var handler = new Handler(answer);
        return (new HttpCentralSyncClient(new HttpClient(handler) { BaseAddress = new Uri("http://api.test/store-api") }), handler);
    }

    [Fact]
    public async Task Login_keeps_the_token_and_the_account_status_for_later_calls()
    {
        var user = new UserAccount(Guid.NewGuid(), T.Store, "kassa", "Касса", UserRole.Cashier, true, "");
        var subscription = new SubscriptionDto(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "pro", SubscriptionStatus.Active, T.Now, T.Now.AddDays(30));
        var (client, handler) = Client((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/store-api/api/auth/login" => Json(new LoginResult("tok-1", user, T.Snapshot())),
            "/store-api/api/account/status" => Json(new AccountStatusResult(new BusinessDto(Guid.NewGuid(), "Б", "В", "o@x", false, T.Now), T.Store, subscription, new LicenseResponse("l", T.Now, T.Now))),
            _ => Json(Array.Empty<StoreDto>())
        });
        Assert.False(client.IsAuthenticated);

        var result = await client.LoginAsync(new LoginRequest("kassa", "secret", T.Store, "PC"));
        await client.GetStoresAsync();

        Assert.Equal("kassa", result.User.UserName);
        Assert.True(client.IsAuthenticated);
        Assert.Equal(("Active", T.Now.AddDays(30)), (client.AccountStatus!.Status, client.AccountStatus.PaidUntilUtc));
        Assert.Equal("POST /store-api/api/auth/login", handler.Sent[0].Line);
        Assert.Null(handler.Sent[0].Auth);
        Assert.Equal("secret", JsonDocument.Parse(handler.Sent[0].Body).RootElement.GetProperty("password").GetString());
        Assert.Equal(("GET /store-api/api/erp/stores", "Bearer tok-1"), (handler.Sent[2].Line, handler.Sent[2].Auth));
    }

    [Fact]
    public async Task Outbox_push_sends_the_pending_events_and_reads_the_accepted_keys()
    {
        var session = Guid.NewGuid();
        var pending = new[] { "sale-1", "sale-2" }.Select(key => new SyncOutboxEvent(Guid.NewGuid(), T.Store, session, default, "Sale", Guid.NewGuid(), "{}", key, SyncEventStatus.Pending, T.Now)).ToList();
        var (client, handler) = Client((_, body) =>
        {
            var keys = JsonDocument.Parse(body).RootElement.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("idempotencyKey").GetString()!).ToList();
            return Json(new SyncPushResult(true, T.Now, keys.Take(1).ToList(), ["sale-2: дубль"]));
        });

        var result = await client.PushLogoutAsync(new SyncPushRequest(T.Store, session, pending));

        Assert.Equal("POST /store-api/api/sync/push", handler.Sent.Single().Line);
        Assert.Equal(["sale-1"], result.AcceptedIdempotencyKeys);
        Assert.Equal(["sale-2: дубль"], result.Errors);
    }

    [Theory]
    [InlineData(401, "{\"message\":\"bad token\"}", typeof(HttpRequestException), "401")]
    [InlineData(500, "boom", typeof(HttpRequestException), "500")]
    [InlineData(409, "{\"message\":\"Лимит магазинов исчерпан\"}", typeof(ApiRuleException), "Лимит магазинов исчерпан")]
    [InlineData(400, "", typeof(ApiRuleException), "HTTP 400")]
    public async Task Refusals_reach_the_caller_as_the_window_catches_them(int status, string body, Type expected, string messagePart)
    {
        var (client, _) = Client((_, _) => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });

        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.SetStoreStateAsync(T.Store, new SetStoreStateRequest(false)));

        Assert.IsType(expected, error);
        Assert.Contains(messagePart, error.Message);
        if (error is HttpRequestException http)
            Assert.Equal((HttpStatusCode)status, http.StatusCode);
    }

    [Fact]
    public async Task Replenishment_lines_go_to_their_store_and_the_applied_count_comes_back()
    {
        var store = Guid.NewGuid();
        var (client, handler) = Client((_, _) => Json(new ApplyReplenishmentResult(1, 2, [Guid.NewGuid()], "ok")));

        var applied = await client.ApplyReplenishmentAsync(store, [new ReplenishmentApplyLine { ProductId = Guid.NewGuid(), Quantity = 5m, ExpectedPrice = 12.5m }, new ReplenishmentApplyLine { Quantity = 1m }]);

        Assert.Equal(2, applied);
        Assert.Equal($"POST /store-api/api/erp/stores/{store}/replenishment", handler.Sent.Single().Line);
        var lines = JsonDocument.Parse(handler.Sent.Single().Body).RootElement;
        Assert.Equal((2, 12.5m), (lines.GetArrayLength(), lines[0].GetProperty("expectedPrice").GetDecimal()));
    }

    [Fact]
    public async Task Query_calls_escape_their_filters_and_an_empty_analytics_answer_is_null()
    {
        var (client, handler) = Client((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/analytics")
            ? new HttpResponseMessage(HttpStatusCode.NoContent)
            : Json(Array.Empty<object>()));
        var thread = Guid.NewGuid();

        await client.SearchCatalogAsync("сок & вода", 5);
        await client.ListChatMessagesAsync(thread, 41, 50);
        var analytics = await client.GetErpAnalyticsAsync(7);

        Assert.Null(analytics);
        Assert.Equal("GET /store-api/api/mobile/catalog/search?q=%D1%81%D0%BE%D0%BA%20%26%20%D0%B2%D0%BE%D0%B4%D0%B0&limit=5", handler.Sent[0].Line);
        Assert.Equal($"GET /store-api/api/chat/threads/{thread}/messages?afterSeq=41&limit=50", handler.Sent[1].Line);
    }

    [Fact]
    public async Task A_camera_frame_is_sent_as_jpeg_bytes()
    {
        byte[]? received = null;
        string? type = null;
        var (client, handler) = Client((request, _) =>
        {
            received = request.Content!.ReadAsByteArrayAsync().Result;
            type = request.Content.Headers.ContentType?.MediaType;
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        });
        var camera = Guid.NewGuid();

        await client.PushCameraFrameAsync(T.Store, camera, [0xFF, 0xD8, 0xFF], CancellationToken.None);

        Assert.Equal($"POST /store-api/api/stores/{T.Store}/cameras/{camera}/frame", handler.Sent.Single().Line);
        Assert.Equal("image/jpeg", type);
        Assert.Equal([0xFF, 0xD8, 0xFF], received);
    }
}

// Stand-in for the LandeVio cloud API: the endpoints the owner app and the POS window call, each answered from the
// in-memory CloudState and the request, with the Application library's own rules doing the work.
using System.Security.Cryptography;
using System.Text.Json;
using LandeVio.Application;
using LandeVio.Application.AiOnboarding;
using LandeVio.Application.Billing;
using LandeVio.Application.Catalog;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.Finance;
using LandeVio.Application.Mobile;
using LandeVio.Application.Recommendations;
using LandeVio.Application.Security;
using LandeVio.Application.Sessions;
using LandeVio.Application.Suppliers;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Billing;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;

namespace LandeVio.CloudApi.Stub;

public static class CloudApi
{
    /// <summary>The till's outbox payloads are its own PascalCase JSON.</summary>
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web);

    private sealed record SalePayload(Guid StoreId, SaleTransaction Sale, List<InventoryMovement> Movements);
    private sealed record AiPairingRequest(Guid StoreId);

    /// <summary>The request's bearer token, or "" without one.</summary>
    internal static string TokenOf(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var state = CloudState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        // One request at a time changes or reads the state; a domain rule's refusal is a 400 with its text.
        IResult Run(HttpContext http, Func<UserAccount, IResult> handler)
        {
            lock (state)
            {
                if (!state.Tokens.TryGetValue(TokenOf(http), out var userId)) return Results.Unauthorized();
                try { return handler(state.Users.First(u => u.Id == userId)); }
                catch (LandeVioDomainException ex) { return Results.Text(ex.Message, statusCode: 400); }
            }
        }

        app.MapPost("/api/mobile/auth/login", (MobileLoginRequest request) =>
        {
            lock (state)
            {
                var user = state.Users.FirstOrDefault(u => string.Equals(u.UserName, request.UserName, StringComparison.OrdinalIgnoreCase));
                if (user is null || !user.IsActive || !PasswordHasher.Verify(request.Password, user.PasswordHash))
                    return Results.Unauthorized();
                var business = state.BusinessOf(user);
                if (business.IsSuspended) return Results.Text("Business is suspended.", statusCode: 403);
                // A store asked for by the device is used when it belongs to the user's business.
                var store = state.Stores.FirstOrDefault(s => s.Id == request.StoreId && s.BusinessId == business.Id) ?? state.StoreOf(user);
                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = user.Id;
                return Results.Ok(new MobileLoginResult(token, business, store.Id, store.Name,
                    new UserManagementDto(user.Id, user.StoreId, user.UserName, user.DisplayName, user.Role, user.IsActive),
                    user.Role, user.Role == UserRole.Cashier ? "CashierPos" : "Owner", SnapshotFor(store.Id), "Вход выполнен.", []));
            }
        });

        ReferenceDataSnapshot SnapshotFor(Guid storeId)
        {
            var snapshot = state.Snapshots[storeId];
            // Password hashes stay on the server.
            return snapshot with { Users = state.Users.Where(u => u.StoreId == storeId).Select(u => u with { PasswordHash = "" }).ToList() };
        }

        app.MapGet("/api/mobile/snapshot", (HttpContext http, Guid? storeId) => Run(http, user =>
        {
            var business = state.BusinessOf(user);
            var store = state.Stores.FirstOrDefault(s => s.Id == storeId && s.BusinessId == business.Id) ?? state.StoreOf(user);
            return Results.Ok(SnapshotFor(store.Id));
        }));

        app.MapPost("/api/mobile/devices/register", (HttpContext http, RegisterMobileDeviceRequest request) => Run(http, _ =>
        {
            if (string.IsNullOrWhiteSpace(request.DeviceId)) return Results.Text("DeviceId is required.", statusCode: 400);
            state.Devices[request.DeviceId] = request;
            var push = !string.IsNullOrWhiteSpace(request.FcmToken);
            return Results.Ok(new MobileDeviceRegistrationResult(push, push ? "Устройство зарегистрировано." : "Устройство зарегистрировано без push-токена."));
        }));

        app.MapGet("/api/mobile/releases/latest", (string? channel) =>
        {
            lock (state)
            {
                var release = state.LatestRelease(channel ?? "android");
                return release is null ? Results.NotFound() : Results.Ok(release);
            }
        });

        app.MapGet("/api/mobile/catalog/search", (HttpContext http, string? q, int? limit) => Run(http, _ =>
            Results.Ok(state.Catalog.Where(c => c.Name.Contains(q?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Name).Take(Math.Clamp(limit ?? 8, 1, 50)).ToList())));

        app.MapPost("/api/mobile/catalog/submit", (HttpContext http, CatalogSubmitRequest request) => Run(http, _ =>
        {
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0) return Results.Text("Укажите название.", statusCode: 400);
            var existing = state.Catalog.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return Results.Ok(new CatalogSubmitResult(existing, false));
            var entry = new CatalogSearchItemDto(Guid.NewGuid(), name, request.ReferencePrice, Math.Max(1, request.PackSize), request.Manufacturer ?? "");
            state.Catalog.Add(entry);
            return Results.Ok(new CatalogSubmitResult(entry, true));
        }));

        ChatThreadDto ThreadDto(ChatThread t, UserAccount user)
        {
            var last = t.Messages.LastOrDefault();
            return new ChatThreadDto(t.Id, t.Title, t.CreatedAtUtc, last?.CreatedAtUtc,
                last is null ? null : ChatPolicy.BuildPreview(last.Body), last?.SenderName,
                ChatPolicy.ComputeUnread(last?.Seq ?? 0, t.ReadSeq.GetValueOrDefault(user.Id)));
        }
        ChatThread? ThreadOf(UserAccount user, Guid id) =>
            state.Threads.FirstOrDefault(t => t.Id == id && t.BusinessId == state.BusinessOf(user).Id);

        app.MapGet("/api/chat/threads", (HttpContext http) => Run(http, user =>
            Results.Ok(state.Threads.Where(t => t.BusinessId == state.BusinessOf(user).Id).Select(t => ThreadDto(t, user)).ToList())));

        app.MapPost("/api/chat/threads", (HttpContext http, CreateChatThreadRequest request) => Run(http, user =>
        {
            var thread = new ChatThread(Guid.NewGuid(), state.BusinessOf(user).Id, ChatPolicy.NormalizeTitle(request.Title), DateTimeOffset.UtcNow);
            state.Threads.Add(thread);
            return Results.Ok(ThreadDto(thread, user));
        }));

        app.MapGet("/api/chat/threads/{id:guid}/messages", (HttpContext http, Guid id, long? afterSeq, int? limit) => Run(http, user =>
            ThreadOf(user, id) is { } thread
                ? Results.Ok(thread.Messages.Where(m => m.Seq > (afterSeq ?? 0)).Take(ChatPolicy.ClampPageSize(limit)).ToList())
                : Results.NotFound()));

        app.MapPost("/api/chat/threads/{id:guid}/messages", (HttpContext http, Guid id, SendChatMessageRequest request) => Run(http, user =>
        {
            if (ThreadOf(user, id) is not { } thread) return Results.NotFound();
            var message = new ChatMessageDto(Guid.NewGuid(), id, thread.Messages.Count + 1, user.Id, user.DisplayName,
                ChatPolicy.NormalizeBody(request.Body), DateTimeOffset.UtcNow);
            thread.Messages.Add(message);
            // The sender has read his own message.
            thread.ReadSeq[user.Id] = message.Seq;
            return Results.Ok(message);
        }));

        app.MapPost("/api/chat/threads/{id:guid}/read", (HttpContext http, Guid id, MarkChatReadRequest request) => Run(http, user =>
        {
            if (ThreadOf(user, id) is not { } thread) return Results.NotFound();
            thread.ReadSeq[user.Id] = Math.Max(thread.ReadSeq.GetValueOrDefault(user.Id), Math.Min(ChatPolicy.ClampReadSeq(request.LastReadSeq), thread.Messages.Count));
            return Results.NoContent();
        }));

        app.MapGet("/api/chat/unread", (HttpContext http) => Run(http, user =>
        {
            var threads = state.Threads.Where(t => t.BusinessId == state.BusinessOf(user).Id)
                .Select(t => new ChatThreadUnreadDto(t.Id, ThreadDto(t, user).UnreadCount)).Where(t => t.Unread > 0).ToList();
            return Results.Ok(new ChatUnreadDto(threads.Sum(t => t.Unread), threads));
        }));

        app.MapGet("/api/erp/stores", (HttpContext http) => Run(http, user =>
            Results.Ok(state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id).ToList())));

        app.MapPost("/api/erp/price-push", (HttpContext http, PricePushRequest request) => Run(http, user =>
        {
            if (request.Items is not { Count: > 0 } || request.StoreIds is not { Count: > 0 })
                return Results.Text("Укажите точки и товары.", statusCode: 400);
            if (request.Items.Any(i => i.SalePrice <= 0)) return Results.Text("Цена должна быть больше нуля.", statusCode: 400);
            var results = new List<PricePushStoreResult>();
            foreach (var storeId in request.StoreIds.Distinct())
            {
                if (OwnStore(user, storeId) is null)
                    return Results.Text("Точка не найдена.", statusCode: 400);
                var snapshot = state.Snapshots[storeId];
                var applied = 0;
                var products = snapshot.Products.Select(p =>
                {
                    if (request.Items.LastOrDefault(i => i.ProductId == p.Id) is not { } item) return p;
                    applied++;
                    var price = Money.Somoni(item.SalePrice);
                    return p with { BasePrice = price, SalePrice = price, Units = p.Units.Select(u => u with { Price = price * u.FactorToBase }).ToList() };
                }).ToList();
                state.Snapshots[storeId] = snapshot with { Products = products };
                results.Add(new PricePushStoreResult(storeId, applied));
            }
            return Results.Ok(new PricePushResult(results.Sum(r => r.AppliedCount), results));
        }));

        // A store's reorder suggestions from its sales of the last days (seeded and pushed, one point a day).
        IReadOnlyList<ReorderSuggestion> Reorder(Guid storeId, int days)
        {
            var asOf = DateOnly.FromDateTime(DateTime.UtcNow);
            var from = asOf.AddDays(-Math.Clamp(days, 7, 365));
            var snapshot = state.Snapshots[storeId];
            var sales = state.Sales.Where(x => x.StoreId == storeId && x.Day >= from)
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<DailySalesPoint>)g.GroupBy(x => x.Day)
                    .Select(d => new DailySalesPoint(d.Key, d.Sum(x => x.Units))).OrderBy(p => p.Date).ToList());
            return ReorderEngine.Build(snapshot.Products, snapshot.Suppliers, snapshot.SupplierItems, snapshot.Lots, sales, ReorderPolicy.Default, asOf);
        }

        app.MapGet("/api/erp/replenishment", (HttpContext http, Guid warehouseId, int? days) => Run(http, user =>
        {
            var business = state.BusinessOf(user);
            if (OwnStore(user, warehouseId) is not { Kind: StoreNodeKind.Warehouse })
                return Results.Text("Склад не найден.", statusCode: 404);
            var inputs = state.Stores.Where(s => s.BusinessId == business.Id && s.Kind == StoreNodeKind.Store && s.IsEnabled)
                .Select(store => new StoreReplenishmentInput(store.Id, store.Name, Reorder(store.Id, days ?? 90))).ToList();
            var warehouseStock = state.Snapshots[warehouseId].Lots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityBase));
            return Results.Ok(ReplenishmentPlanner.Plan(warehouseId, inputs, warehouseStock));
        }));

        // Takes the lines from a store's lots, first to expire first (FefoDepletionPlanner), and answers each
        // line's goods as the lots they came from; null, with nothing taken, when the store lacks stock.
        List<InventoryLot>[]? TakeStock(Guid storeId, IReadOnlyList<(Guid ProductId, decimal Quantity)> lines)
        {
            var snapshot = state.Snapshots[storeId];
            var lineIds = lines.Select(_ => Guid.NewGuid()).ToList();
            var plan = FefoDepletionPlanner.Plan(
                lines.Select((t, i) => new FefoSaleLine(lineIds[i], t.ProductId, t.Quantity, false)),
                snapshot.Lots.Select(l => new FefoLotView(l.Id, l.ProductId, l.ExpirationDate, l.ReceivedAtUtc, l.QuantityBase)));
            if (plan.Shortfalls.Count > 0) return null;
            var lots = snapshot.Lots.ToList();
            var taken = lines.Select(_ => new List<InventoryLot>()).ToArray();
            foreach (var change in plan.Changes)
            {
                var index = lots.FindIndex(l => l.Id == change.LotId);
                taken[lineIds.IndexOf(change.LineId)].Add(lots[index] with { QuantityBase = Math.Abs(change.Delta) });
                lots[index] = lots[index] with { QuantityBase = lots[index].QuantityBase - Math.Abs(change.Delta) };
            }
            state.Snapshots[storeId] = snapshot with { Lots = lots.Where(l => l.QuantityBase > 0).ToList() };
            return taken;
        }

        // Goods arrive at a store as new lots of their batch, expiry and cost.
        void Arrive(Guid storeId, IEnumerable<InventoryLot> lots, DateTimeOffset now) =>
            state.Snapshots[storeId] = state.Snapshots[storeId] with
            {
                Lots = state.Snapshots[storeId].Lots.Concat(lots.Select(l => l with { Id = Guid.NewGuid(), StoreId = storeId, ReceivedAtUtc = now })).ToList()
            };

        IResult ApplyReplenishment(UserAccount user, ApplyReplenishmentRequest request)
        {
            var business = state.BusinessOf(user);
            if (OwnStore(user, request.WarehouseId) is not { Kind: StoreNodeKind.Warehouse })
                return Results.Text("Склад не найден.", statusCode: 404);
            var lines = request.Transfers?.Where(t => t.QuantityBase > 0).ToList() ?? [];
            if (lines.Count == 0) return Results.Text("Нет позиций для перемещения.", statusCode: 400);
            if (lines.Any(t => OwnStore(user, t.ToStoreId) is not { Kind: StoreNodeKind.Store }))
                return Results.Text("Магазин не найден.", statusCode: 400);
            // Earliest expiry leaves the warehouse first.
            if (TakeStock(request.WarehouseId, lines.Select(t => (t.ProductId, t.QuantityBase)).ToList()) is not { } taken)
                return Results.Text("Недостаточно товара на складе.", statusCode: 400);
            var now = DateTimeOffset.UtcNow;
            var transferIds = new List<Guid>();
            foreach (var group in lines.Select((t, i) => (t, i)).GroupBy(x => x.t.ToStoreId))
            {
                Arrive(group.Key, group.SelectMany(x => taken[x.i]), now);
                var transfer = new TransferRequest(Guid.NewGuid(), business.Id, request.WarehouseId, group.Key, TransferStatus.Completed, now, user.Id,
                    now, user.Id, group.Select(x => new TransferLine(x.t.ProductId, x.t.QuantityBase, null)).ToList());
                state.Transfers.Add(transfer);
                transferIds.Add(transfer.Id);
            }
            return Results.Ok(new ApplyReplenishmentResult(transferIds.Count, lines.Count, transferIds,
                $"Создано перемещений: {transferIds.Count}, позиций: {lines.Count}."));
        }

        app.MapPost("/api/erp/replenishment/apply", (HttpContext http, ApplyReplenishmentRequest request) => Run(http, user => ApplyReplenishment(user, request)));

        // The POS window's calls. The token remembers the store it signed in to, for the calls that name none.
        StoreDto LoginStore(HttpContext http, UserAccount user) =>
            state.Stores.FirstOrDefault(s => s.Id == state.TokenStores.GetValueOrDefault(TokenOf(http))) ?? state.StoreOf(user);
        StoreDto? OwnStore(UserAccount user, Guid storeId) =>
            state.Stores.FirstOrDefault(s => s.Id == storeId && s.BusinessId == state.BusinessOf(user).Id);
        IResult NoStore() => Results.Text("Точка не найдена.", statusCode: 404);
        string NameOf(Guid userId) => state.Users.FirstOrDefault(u => u.Id == userId)?.DisplayName ?? "Кассир";
        UserManagementDto UserDto(UserAccount u) => new(u.Id, u.StoreId, u.UserName, u.DisplayName, u.Role, u.IsActive);
        DateTimeOffset Since(int? days) => DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days ?? 30, 1, 365));
        List<CashierSessionDto> SessionsOf(Guid storeId, DateTimeOffset since) =>
            state.Sessions.Where(s => s.StoreId == storeId && (s.ClosedAtUtc ?? DateTimeOffset.UtcNow) >= since).ToList();
        List<SaleTransaction> SalesOf(Guid storeId, DateTimeOffset since) =>
            state.PushedSales.Where(s => s.StoreId == storeId && s.CompletedAtUtc >= since).ToList();

        app.MapPost("/api/auth/login", (LoginRequest request) =>
        {
            lock (state)
            {
                // The till signs in a user of its store's business.
                var store = state.Stores.FirstOrDefault(s => s.Id == request.StoreId);
                var user = state.Users.FirstOrDefault(u => state.StoreOf(u).BusinessId == store?.BusinessId
                    && string.Equals(u.UserName, request.UserName?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (store is null || user is null || !user.IsActive || !PasswordHasher.Verify(request.Password, user.PasswordHash))
                    return Results.Text("Неверное имя пользователя или пароль.", statusCode: 401);
                if (state.BusinessOf(user).IsSuspended) return Results.Text("Business is suspended.", statusCode: 403);
                if (LoginRules.PosLoginRefusal(user.Role) is { } refusal) return Results.Text(refusal, statusCode: 403);
                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = user.Id;
                state.TokenStores[token] = store.Id;
                return Results.Ok(new LoginResult(token, user with { PasswordHash = "" }, SnapshotFor(store.Id)));
            }
        });

        // Billing answers unpaid: no period was ever paid, so the subscription stands expired and no licence is issued.
        app.MapGet("/api/account/status", (HttpContext http) => Run(http, user =>
        {
            var business = state.BusinessOf(user);
            return Results.Ok(new AccountStatusResult(business, LoginStore(http, user).Id, new SubscriptionDto(Guid.Empty, business.Id, Guid.Empty, "",
                SubscriptionStatus.Expired, business.CreatedAtUtc, business.CreatedAtUtc), null!));
        }));

        app.MapPost("/api/sessions/start", (HttpContext http, StartCashierSessionRequest request) => Run(http, user =>
        {
            if (OwnStore(user, request.StoreId) is not { } store) return NoStore();
            if (LoginRules.PosLoginRefusal(user.Role) is { } refusal) return Results.Text(refusal, statusCode: 403);
            var now = DateTimeOffset.UtcNow;
            // The till keeps one session id while it runs: a repeated start is the same session, a start after its end opens it again.
            var index = state.Sessions.FindIndex(s => s.Id == request.SessionId);
            var session = index >= 0
                ? state.Sessions[index] with { LastSeenAtUtc = now, ClosedAtUtc = null, Status = CashierSessionStatus.Active, CloseError = null }
                : new CashierSessionDto(request.SessionId, store.BusinessId, store.Id, user.Id, user.DisplayName, request.DeviceId, request.DeviceName,
                    now, now, null, CashierSessionStatus.Active, state.Snapshots[store.Id].Checkpoint.ServerTimeUtc.ToUnixTimeSeconds(), 0, null);
            if (index >= 0) state.Sessions[index] = session;
            else state.Sessions.Add(session);
            return Results.Ok(new StartCashierSessionResult(session, SnapshotFor(store.Id)));
        }));

        app.MapPost("/api/sessions/end", (HttpContext http, EndCashierSessionRequest request) => Run(http, user =>
        {
            var index = state.Sessions.FindIndex(s => s.Id == request.SessionId && s.BusinessId == state.BusinessOf(user).Id);
            if (index < 0) return Results.NotFound();
            var now = DateTimeOffset.UtcNow;
            state.Sessions[index] = state.Sessions[index] with
            {
                LastSeenAtUtc = now, ClosedAtUtc = now, PendingEventCount = request.PendingEventCount, CloseError = request.CloseError,
                Status = request.CloseError is null ? CashierSessionStatus.Closed : CashierSessionStatus.FailedClose,
            };
            return Results.NoContent();
        }));

        // A till's sale moves the lots its movements name and joins the sales that analytics and replenishment read;
        // its reference snapshot becomes the store's snapshot.
        void ApplyEvent(SyncOutboxEvent evt, DateTimeOffset now)
        {
            switch (evt.AggregateType)
            {
                case nameof(SaleTransaction):
                    var payload = JsonSerializer.Deserialize<SalePayload>(evt.PayloadJson, PayloadJson)!;
                    var sale = payload.Sale with { StoreId = payload.StoreId, CompletedAtUtc = SyncClockSkewPolicy.ClampToServerNow(payload.Sale.CompletedAtUtc, now) };
                    var lots = state.Snapshots[sale.StoreId].Lots.ToList();
                    foreach (var movement in payload.Movements)
                        if (lots.FindIndex(l => l.Id == movement.LotId) is var index and >= 0)
                            lots[index] = lots[index] with { QuantityBase = lots[index].QuantityBase + movement.QuantityBase };
                    state.Snapshots[sale.StoreId] = state.Snapshots[sale.StoreId] with { Lots = lots };
                    state.PushedSales.Add(sale);
                    state.Sales.AddRange(sale.Lines.Where(l => l.Kind == SaleLineKind.Sale && l.IsNetworkCompatible)
                        .Select(l => (sale.StoreId, l.ProductId, DateOnly.FromDateTime(sale.CompletedAtUtc.UtcDateTime), (double)l.QuantityBase)));
                    break;
                case nameof(ReferenceDataSnapshot):
                    state.Snapshots[evt.StoreId] = JsonSerializer.Deserialize<ReferenceDataSnapshot>(evt.PayloadJson, PayloadJson)!;
                    break;
                default:
                    throw new LandeVioDomainException($"Неизвестное событие {evt.AggregateType}.");
            }
        }

        app.MapPost("/api/sync/push", (HttpContext http, SyncPushRequest request) => Run(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            var events = request.Events ?? [];
            var rejected = SyncPushAuthorizer.FindUnauthorizedEvents(events,
                new SyncPushAuthorization(state.BusinessOf(user).Id, LoginStore(http, user).Id, user.Role),
                id => state.Stores.FirstOrDefault(s => s.Id == id)?.BusinessId);
            var errors = rejected.Select(r => r.Describe()).ToList();
            var accepted = new List<string>();
            foreach (var evt in events.Where(e => rejected.All(r => r.EventId != e.Id)))
            {
                // An event applied once is accepted again and changes nothing; one that failed is tried again.
                var seen = state.SyncKeys.TryGetValue(evt.IdempotencyKey, out var storedError);
                try
                {
                    if (SyncEventProcessingPolicy.Decide(!seen, storedError) != SyncEventDisposition.SkipAlreadyProcessed) ApplyEvent(evt, now);
                    state.SyncKeys[evt.IdempotencyKey] = null;
                    accepted.Add(evt.IdempotencyKey);
                }
                catch (Exception ex) when (ex is LandeVioDomainException or JsonException)
                {
                    state.SyncKeys[evt.IdempotencyKey] = SyncEventProcessingPolicy.TruncateError(ex.Message);
                    errors.Add(SyncEventProcessingPolicy.DescribeFailure(evt.IdempotencyKey, evt.Type, ex.Message));
                }
            }
            return Results.Ok(new SyncPushResult(errors.Count == 0, now, accepted, errors));
        }));

        app.MapGet("/api/stores/{storeId:guid}/cashier-sessions", (HttpContext http, Guid storeId, int? days) => Run(http, user =>
            OwnStore(user, storeId) is null ? NoStore() : Results.Ok(SessionsOf(storeId, Since(days)).OrderByDescending(s => s.StartedAtUtc).ToList())));

        // The cloud's shift norm is not in this repository: the stand-in counts overtime and early closes against 8 hours.
        var shift = TimeSpan.FromHours(8);
        app.MapGet("/api/stores/{storeId:guid}/cashier-analytics", (HttpContext http, Guid storeId, int? days) => Run(http, user =>
        {
            if (OwnStore(user, storeId) is null) return NoStore();
            var now = DateTimeOffset.UtcNow;
            var since = Since(days);
            var sessions = SessionsOf(storeId, since);
            var sales = SalesOf(storeId, since);
            return Results.Ok(sessions.Select(s => s.CashierId).Concat(sales.Select(s => s.CashierId)).Distinct().Select(id =>
            {
                var own = sessions.Where(s => s.CashierId == id).ToList();
                var receipts = sales.Where(s => s.CashierId == id).ToList();
                var worked = own.Select(s => (s.ClosedAtUtc ?? now) - s.StartedAtUtc).ToList();
                var revenue = receipts.Sum(s => s.Total.Amount);
                decimal Lines(SaleLineKind kind) => receipts.SelectMany(s => s.Lines).Where(l => l.Kind == kind).Sum(l => l.UnitPrice.Amount * l.Quantity);
                return new CashierAnalyticsDto(id, NameOf(id), own.Count, own.Count(s => s.Status == CashierSessionStatus.Active),
                    worked.Aggregate(TimeSpan.Zero, (a, w) => a + w), worked.Where(w => w > shift).Aggregate(TimeSpan.Zero, (a, w) => a + w - shift),
                    own.Count(s => s.ClosedAtUtc - s.StartedAtUtc < shift), own.Count(s => s.Status == CashierSessionStatus.FailedClose),
                    receipts.Count, revenue, receipts.Sum(s => s.Discount?.Amount ?? 0m), Lines(SaleLineKind.Return), Lines(SaleLineKind.OwnerWithdrawal),
                    receipts.Count > 0 ? decimal.Round(revenue / receipts.Count, 2) : 0m,
                    own.Select(s => s.LastSeenAtUtc).Concat(receipts.Select(s => s.CompletedAtUtc)).Max());
            }).OrderByDescending(a => a.Revenue).ToList());
        }));

        app.MapGet("/api/stores/{storeId:guid}/special-operations", (HttpContext http, Guid storeId, int? days) => Run(http, user =>
            OwnStore(user, storeId) is null ? NoStore() : Results.Ok(SalesOf(storeId, Since(days)).SelectMany(s => s.Lines
                .Where(l => l.Kind != SaleLineKind.Sale)
                .Select(l => new SpecialOperationDto(s.CompletedAtUtc, s.CashierId, NameOf(s.CashierId), l.Kind switch
                {
                    SaleLineKind.Return => "Возврат",
                    SaleLineKind.OwnerWithdrawal => "Взятие владельцем",
                    SaleLineKind.WriteOff => "Списание",
                    _ => "Подарок",
                }, l.ProductNameRu, l.Quantity, l.UnitPrice.Amount * l.Quantity, "", s.SessionId, s.Id))
                .Concat(s.Discount is { } d
                    ? [new SpecialOperationDto(s.CompletedAtUtc, d.UserId, NameOf(d.UserId), "Скидка", "Чек", 1, d.Amount, d.Reason, s.SessionId, s.Id)]
                    : []))
                .OrderByDescending(o => o.OccurredAtUtc).ToList())));

        app.MapGet("/api/stores/{storeId:guid}/users", (HttpContext http, Guid storeId) => Run(http, user =>
            OwnStore(user, storeId) is null ? NoStore() : Results.Ok(state.Users.Where(u => u.StoreId == storeId).Select(UserDto).ToList())));

        app.MapPost("/api/stores/{storeId:guid}/users", (HttpContext http, Guid storeId, CreateStoreUserRequest request) => Run(http, user =>
        {
            if (OwnStore(user, storeId) is null) return NoStore();
            var name = request.UserName?.Trim() ?? "";
            if (name.Length == 0 || string.IsNullOrWhiteSpace(request.Password)) return Results.Text("Укажите логин и пароль.", statusCode: 400);
            // The phone signs in by user name alone, so a name is taken once across every business.
            if (state.Users.Any(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase)))
                return Results.Text($"Логин «{name}» уже занят.", statusCode: 400);
            var created = new UserAccount(Guid.NewGuid(), storeId, name, string.IsNullOrWhiteSpace(request.DisplayName) ? name : request.DisplayName.Trim(),
                request.Role, true, PasswordHasher.Hash(request.Password));
            state.Users.Add(created);
            return Results.Ok(UserDto(created));
        }));

        app.MapPut("/api/users/{userId:guid}", (HttpContext http, Guid userId, UpdateStoreUserRequest request) => Run(http, user =>
        {
            var index = state.Users.FindIndex(u => u.Id == userId && state.BusinessOf(u).Id == state.BusinessOf(user).Id);
            if (index < 0) return Results.NotFound();
            var target = state.Users[index];
            state.Users[index] = target with
            {
                IsActive = request.IsActive,
                PasswordHash = string.IsNullOrEmpty(request.NewPassword) ? target.PasswordHash : PasswordHasher.Hash(request.NewPassword),
            };
            return Results.Ok(UserDto(state.Users[index]));
        }));

        app.MapPost("/api/erp/stores", (HttpContext http, CreateStoreRequest request) => Run(http, user =>
        {
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0) return Results.Text("Введите название магазина.", statusCode: 400);
            var now = DateTimeOffset.UtcNow;
            var store = new StoreDto(Guid.NewGuid(), state.BusinessOf(user).Id, request.RegionId, request.CityId, name, request.Kind, true, now,
                request.Type ?? (request.Kind == StoreNodeKind.Warehouse ? "warehouse" : "store"));
            state.Stores.Add(store);
            state.Snapshots[store.Id] = new ReferenceDataSnapshot([], [], [], [], [], [], new SyncCheckpoint(store.Id, now, now), []);
            return Results.Ok(store);
        }));

        app.MapPost("/api/erp/stores/{storeId:guid}/state", (HttpContext http, Guid storeId, SetStoreStateRequest request) => Run(http, user =>
        {
            if (OwnStore(user, storeId) is not { } store) return NoStore();
            state.Stores[state.Stores.IndexOf(store)] = store with { IsEnabled = request.IsEnabled };
            return Results.NoContent();
        }));

        app.MapGet("/api/erp/chain-summary", (HttpContext http, int? days) => Run(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            var period = Math.Clamp(days ?? 30, 1, 365);
            var since = ErpAnalyticsBuilder.WindowStartUtc(now, period);
            var rows = state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id && s.IsEnabled).Select(store =>
            {
                var sales = SalesOf(store.Id, since);
                var flags = Reorder(store.Id, 90).SelectMany(r => r.Flags).ToList();
                return new ChainStoreSummaryDto(store.Id, store.Name, store.Type,
                    sales.Where(s => TajikistanTime.LocalDate(s.CompletedAtUtc) == TajikistanTime.LocalDate(now)).Sum(s => s.Total.Amount),
                    sales.Sum(s => s.Total.Amount), sales.Count, flags.Count(f => f == ReorderFlag.StockoutImminent), flags.Count(f => f == ReorderFlag.NearExpiry),
                    state.Users.Count(u => u.StoreId == store.Id && u.IsActive));
            }).ToList();
            return Results.Ok(ChainSummaryBuilder.Build(rows, period));
        }));

        app.MapGet("/api/erp/analytics", (HttpContext http, int? days) => Run(http, user =>
        {
            var now = DateTimeOffset.UtcNow;
            var span = ErpAnalyticsBuilder.ClampDays(days);
            var stores = state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id && s.IsEnabled).ToList();
            var all = state.PushedSales.Where(s => stores.Any(x => x.Id == s.StoreId)).ToList();
            var sales = all.Where(s => s.CompletedAtUtc >= ErpAnalyticsBuilder.WindowStartUtc(now, span)).ToList();
            return Results.Ok(ErpAnalyticsBuilder.Build(span, now, all.Count > 0 ? all.Min(s => s.CompletedAtUtc) : null,
                stores.Select(s => new ErpAnalyticsStoreRow(s.Id, s.Name, s.Type)).ToList(),
                sales.Select(s => new ErpAnalyticsSaleRow(s.StoreId, s.CashierId, s.CompletedAtUtc, s.Total.Amount)).ToList(),
                sales.SelectMany(s => s.Lines.Where(l => l.Kind == SaleLineKind.Sale).Select(l => (s.StoreId, Line: l)))
                    .GroupBy(x => (x.StoreId, x.Line.ProductId))
                    .Select(g => new ErpAnalyticsProductRow(g.Key.StoreId, g.Key.ProductId, g.First().Line.ProductNameRu,
                        g.Sum(x => x.Line.QuantityBase), g.Sum(x => x.Line.LineTotal.Amount))).ToList(),
                [], state.Users.ToDictionary(u => u.Id, u => u.DisplayName)));
        }));

        // The window names no warehouse: the business's warehouse sends the lines to the store, as the phone's apply does.
        app.MapPost("/api/erp/stores/{storeId:guid}/replenishment", (HttpContext http, Guid storeId, List<ReplenishmentApplyLine> lines) => Run(http, user =>
            state.Stores.FirstOrDefault(s => s.BusinessId == state.BusinessOf(user).Id && s.Kind == StoreNodeKind.Warehouse && s.IsEnabled) is { } warehouse
                ? ApplyReplenishment(user, new ApplyReplenishmentRequest(warehouse.Id,
                    lines.Select(l => new ApplyReplenishmentTransferLine(storeId, l.ProductId, l.Quantity)).ToList()))
                : Results.Text("Склад не найден.", statusCode: 404)));

        app.MapGet("/api/erp/stock/search", (HttpContext http, string? q, int? limit) => Run(http, user =>
            Results.Ok(CrossStoreStockSearch.Shape(state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id && s.IsEnabled).SelectMany(store =>
            {
                var lots = state.Snapshots[store.Id].Lots.Where(l => l.QuantityBase > 0).ToList();
                return state.Snapshots[store.Id].Products.Where(p => p.NameRu.Contains(q?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(p => new StockSearchItemDto(p.Id, p.NameRu, store.Id, store.Name, store.Type,
                        lots.Where(l => l.ProductId == p.Id).Sum(l => l.QuantityBase), lots.Where(l => l.ProductId == p.Id).Min(l => l.ExpirationDate)));
            }), CrossStoreStockSearch.NormalizeLimit(limit)))));

        app.MapGet("/api/erp/transfers", (HttpContext http) => Run(http, user =>
            Results.Ok(state.Transfers.Where(t => t.BusinessId == state.BusinessOf(user).Id).OrderByDescending(t => t.RequestedAtUtc).Select(t =>
                new TransferDto(t.Id, t.BusinessId, t.SourceStoreId, state.Stores.First(s => s.Id == t.SourceStoreId).Name,
                    t.DestinationStoreId, state.Stores.First(s => s.Id == t.DestinationStoreId).Name, t.Status, t.RequestedAtUtc, t.RequestedByUserId,
                    t.AcceptedAtUtc, t.AcceptedByUserId, t.Lines.Select(l => new TransferLineDto(Guid.NewGuid(), l.ProductId, l.DestinationLotId, l.QuantityBase)).ToList()))
                .ToList())));

        // The store the goods go to accepts or rejects a requested transfer; accepted goods leave the sender's lots for its own.
        app.MapPost("/api/erp/transfers/{transferId:guid}/resolve", (HttpContext http, Guid transferId, AcceptTransferRequest request) => Run(http, user =>
        {
            var index = state.Transfers.FindIndex(t => t.Id == transferId && t.DestinationStoreId == LoginStore(http, user).Id);
            if (index < 0) return Results.NotFound();
            var transfer = state.Transfers[index];
            if (transfer.Status != TransferStatus.Requested) return Results.Text("Перемещение уже обработано.", statusCode: 400);
            var now = DateTimeOffset.UtcNow;
            if (request.Accept)
            {
                if (TakeStock(transfer.SourceStoreId, transfer.Lines.Select(l => (l.ProductId, l.QuantityBase)).ToList()) is not { } taken)
                    return Results.Text("Недостаточно товара у отправителя.", statusCode: 400);
                Arrive(transfer.DestinationStoreId, taken.SelectMany(x => x), now);
            }
            state.Transfers[index] = transfer with
            {
                Status = request.Accept ? TransferStatus.Accepted : TransferStatus.Rejected, AcceptedAtUtc = now, AcceptedByUserId = user.Id,
            };
            return Results.NoContent();
        }));

        app.MapGet("/api/marketplace/suppliers", (HttpContext http) => Run(http, _ => Results.Ok(state.MarketplaceSuppliers)));

        app.MapGet("/api/marketplace/suppliers/{supplierId:guid}/offers", (HttpContext http, Guid supplierId) => Run(http, _ =>
            state.Offers.TryGetValue(supplierId, out var offers) ? Results.Ok(offers.Where(o => o.IsActive).ToList()) : Results.NotFound()));

        // An order is kept as requested, at the offers' prices of the moment.
        app.MapPost("/api/marketplace/orders", (HttpContext http, CreateMarketplaceOrderRequest request) => Run(http, user =>
        {
            if (OwnStore(user, request.StoreId) is not { } store) return NoStore();
            if (state.MarketplaceSuppliers.FirstOrDefault(s => s.Id == request.SupplierId) is not { } supplier)
                return Results.Text("Поставщик не найден.", statusCode: 404);
            MarketplaceOrderRules.ValidateLines(request.Lines);
            var lines = request.Lines.Select(line =>
            {
                var offer = state.Offers[supplier.Id].FirstOrDefault(o => o.Id == line.OfferId && o.IsActive)
                    ?? throw new LandeVioDomainException("Позиция каталога поставщика не найдена.");
                MarketplaceOrderRules.EnforceMoq(offer.Name, offer.Moq, line.QuantityBase);
                return new MarketplaceOrderLineDto(Guid.NewGuid(), offer.Id, offer.Name, offer.Barcode, line.QuantityBase, offer.UnitPrice);
            }).ToList();
            var total = lines.Sum(l => l.QuantityBase * l.UnitPrice);
            MarketplaceOrderRules.EnforceMinOrderTotal(supplier.MinOrderTotal, total);
            var contact = state.Contacts.GetValueOrDefault(store.Id);
            MarketplaceOrderRules.EnforceStoreContact(contact?.Address, contact?.Phone);
            var order = new MarketplaceOrderDto(Guid.NewGuid(), supplier.Id, supplier.Name, store.Id, state.BusinessOf(user).Name, store.Name,
                MarketplaceOrderStatuses.Requested, MarketplaceOrderRules.NormalizeNote(request.Note), null, "TJS", total, DateTimeOffset.UtcNow,
                null, null, lines, contact!.Address, contact.Phone);
            state.Orders.Add(order);
            return Results.Ok(order);
        }));

        app.MapGet("/api/marketplace/orders", (HttpContext http, int? limit) => Run(http, user =>
            Results.Ok(state.Orders.Where(o => o.StoreId == LoginStore(http, user).Id).OrderByDescending(o => o.CreatedAtUtc)
                .Take(Math.Clamp(limit ?? 50, 1, 200)).ToList())));

        app.MapPost("/api/marketplace/orders/{orderId:guid}/cancel", (HttpContext http, Guid orderId) => Run(http, user =>
        {
            var index = state.Orders.FindIndex(o => o.Id == orderId && o.StoreId == LoginStore(http, user).Id);
            if (index < 0) return Results.NotFound();
            if (!MarketplaceOrderStatuses.CanCancel(state.Orders[index].Status))
                return Results.Text("Заказ уже обработан поставщиком, отменить его нельзя.", statusCode: 400);
            state.Orders[index] = state.Orders[index] with { Status = MarketplaceOrderStatuses.Cancelled, ResolvedAtUtc = DateTimeOffset.UtcNow };
            return Results.NoContent();
        }));

        app.MapGet("/api/stores/{storeId:guid}/contact", (HttpContext http, Guid storeId) => Run(http, user =>
            OwnStore(user, storeId) is null ? NoStore() : Results.Ok(state.Contacts.GetValueOrDefault(storeId) ?? new StoreContactDto(storeId, null, null))));

        app.MapPut("/api/stores/{storeId:guid}/contact", (HttpContext http, Guid storeId, StoreContactDto contact) => Run(http, user =>
        {
            if (OwnStore(user, storeId) is null) return NoStore();
            MarketplaceOrderRules.EnforceStoreContact(contact.Address, contact.Phone);
            state.Contacts[storeId] = contact with { StoreId = storeId, Address = contact.Address!.Trim(), Phone = contact.Phone!.Trim() };
            return Results.NoContent();
        }));

        // A new single-use code per call, valid for 5 minutes; it replaces the store's last one.
        app.MapPost("/api/ai/pairing/generate", (HttpContext http, AiPairingRequest request) => Run(http, user =>
        {
            if (OwnStore(user, request.StoreId) is null) return NoStore();
            var code = new AiPairingGenerateResult(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), DateTimeOffset.UtcNow.AddMinutes(5));
            state.PairingCodes[request.StoreId] = code;
            return Results.Ok(code);
        }));

        app.MapPost("/api/stores/{storeId:guid}/cameras", (HttpContext http, Guid storeId, CameraRegistryRequest request) => Run(http, user =>
        {
            if (OwnStore(user, storeId) is null) return NoStore();
            if (request.Cameras is null) return Results.Text("Список камер не передан.", statusCode: 400);
            state.Cameras.SetRegistry(storeId, request.Cameras
                .Select(c => new LandeVio.Application.Mobile.CameraRegistryEntry(c.CameraId.ToString(), c.Name, c.Brand, c.Channel)).ToList());
            return Results.NoContent();
        }));

        app.MapPost("/api/stores/{storeId:guid}/cameras/{cameraId:guid}/frame", async (HttpContext http, Guid storeId, Guid cameraId) =>
        {
            using var jpeg = new MemoryStream();
            await http.Request.Body.CopyToAsync(jpeg);
            return Run(http, user => OwnStore(user, storeId) is null ? NoStore()
                : state.Cameras.SetFrame(storeId, cameraId.ToString(), jpeg.ToArray()) ? Results.NoContent()
                : Results.Text($"Кадр не принят: он пуст, больше {CameraRelayStore.MaxFrameBytes / 1048576} МБ или у точки уже {CameraRelayStore.MaxCamerasPerStore} камер.", statusCode: 400));
        });

        app.MapGet("/api/mobile/finance/debts", (HttpContext http) => Run(http, user =>
        {
            var stores = state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id).Select(s => s.Id).ToHashSet();
            return Results.Ok(state.Debts.Where(d => stores.Contains(d.StoreId)).ToList());
        }));

        app.MapPost("/api/mobile/finance/debts/{id:guid}/payments", (HttpContext http, Guid id, MobileDebtPaymentRequest request) => Run(http, user =>
        {
            var stores = state.Stores.Where(s => s.BusinessId == state.BusinessOf(user).Id).Select(s => s.Id).ToHashSet();
            var index = state.Debts.FindIndex(d => d.Id == id && stores.Contains(d.StoreId));
            if (index < 0) return Results.NotFound();
            var debt = state.Debts[index];
            var (paid, due, settled) = DebtLedger.ApplyPayment(debt.OriginalAmount, debt.PaidAmount, request.Amount, DateTimeOffset.UtcNow);
            state.Debts[index] = debt with { PaidAmount = paid, RemainingAmount = due, ClosedAtUtc = settled };
            return Results.Ok(state.Debts[index]);
        }));

        app.MapPost("/api/mobile/goods-receipt", (HttpContext http, MobileGoodsReceiptRequest request) => Run(http, user =>
        {
            // A resend of a receipt already recorded answers with the first result and changes nothing.
            if (request.ReceiptId is { } receiptId && state.Receipts.TryGetValue(receiptId, out var earlier)) return Results.Ok(earlier);
            if (OwnStore(user, request.StoreId) is null)
                return Results.Text("Точка не найдена.", statusCode: 400);
            var response = MobileSnapshotOperations.RecordGoodsReceipt(state.Snapshots[request.StoreId], request, DateTimeOffset.UtcNow);
            state.Snapshots[request.StoreId] = response.Snapshot;
            var result = new MobileGoodsReceiptResult(response.PurchaseInvoiceId, request.Lines.Count,
                $"Приёмка проведена: {request.Lines.Count} поз. на {request.Lines.Sum(l => l.QuantityBase * l.UnitCost):0.##} TJS.");
            if (request.ReceiptId is { } id) state.Receipts[id] = result;
            return Results.Ok(result);
        }));

        LauncherApi.Map(app, state);
        return app;
    }
}

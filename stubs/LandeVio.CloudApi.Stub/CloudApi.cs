// Stand-in for the LandeVio cloud API: the endpoints the owner app calls, each answered from the
// in-memory CloudState and the request, with the Application library's own rules doing the work.
using LandeVio.Application;
using LandeVio.Application.Catalog;
using LandeVio.Application.Chat;
using LandeVio.Application.Erp;
using LandeVio.Application.Finance;
using LandeVio.Application.Mobile;
using LandeVio.Application.Recommendations;
using LandeVio.Application.Security;
using LandeVio.Application.Sessions;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;

namespace LandeVio.CloudApi.Stub;

public static class CloudApi
{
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
                var header = http.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
                if (!state.Tokens.TryGetValue(token, out var userId)) return Results.Unauthorized();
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
                var release = state.Releases.Where(r => r.Channel == (channel ?? "android"))
                    .OrderByDescending(r => Version.TryParse(r.Version, out var v) ? v : new Version()).FirstOrDefault();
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
            var business = state.BusinessOf(user);
            if (request.Items is not { Count: > 0 } || request.StoreIds is not { Count: > 0 })
                return Results.Text("Укажите точки и товары.", statusCode: 400);
            if (request.Items.Any(i => i.SalePrice <= 0)) return Results.Text("Цена должна быть больше нуля.", statusCode: 400);
            var results = new List<PricePushStoreResult>();
            foreach (var storeId in request.StoreIds.Distinct())
            {
                if (state.Stores.FirstOrDefault(s => s.Id == storeId && s.BusinessId == business.Id) is null)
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

        app.MapGet("/api/erp/replenishment", (HttpContext http, Guid warehouseId, int? days) => Run(http, user =>
        {
            var business = state.BusinessOf(user);
            if (state.Stores.FirstOrDefault(s => s.Id == warehouseId && s.BusinessId == business.Id && s.Kind == StoreNodeKind.Warehouse) is null)
                return Results.Text("Склад не найден.", statusCode: 404);
            var asOf = DateOnly.FromDateTime(DateTime.UtcNow);
            var from = asOf.AddDays(-Math.Clamp(days ?? 90, 7, 365));
            var inputs = new List<StoreReplenishmentInput>();
            foreach (var store in state.Stores.Where(s => s.BusinessId == business.Id && s.Kind == StoreNodeKind.Store && s.IsEnabled))
            {
                var snapshot = state.Snapshots[store.Id];
                var sales = state.Sales.Where(x => x.StoreId == store.Id && x.Day >= from)
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(g => g.Key, g => (IReadOnlyList<DailySalesPoint>)g.Select(x => new DailySalesPoint(x.Day, x.Units)).OrderBy(p => p.Date).ToList());
                inputs.Add(new StoreReplenishmentInput(store.Id, store.Name, ReorderEngine.Build(snapshot.Products, snapshot.Suppliers,
                    snapshot.SupplierItems, snapshot.Lots, sales, ReorderPolicy.Default, asOf)));
            }
            var warehouseStock = state.Snapshots[warehouseId].Lots.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.QuantityBase));
            return Results.Ok(ReplenishmentPlanner.Plan(warehouseId, inputs, warehouseStock));
        }));

        app.MapPost("/api/erp/replenishment/apply", (HttpContext http, ApplyReplenishmentRequest request) => Run(http, user =>
        {
            var business = state.BusinessOf(user);
            if (state.Stores.FirstOrDefault(s => s.Id == request.WarehouseId && s.BusinessId == business.Id && s.Kind == StoreNodeKind.Warehouse) is null)
                return Results.Text("Склад не найден.", statusCode: 404);
            var lines = request.Transfers?.Where(t => t.QuantityBase > 0).ToList() ?? [];
            if (lines.Count == 0) return Results.Text("Нет позиций для перемещения.", statusCode: 400);
            if (lines.Any(t => state.Stores.FirstOrDefault(s => s.Id == t.ToStoreId && s.BusinessId == business.Id && s.Kind == StoreNodeKind.Store) is null))
                return Results.Text("Магазин не найден.", statusCode: 400);
            var warehouse = state.Snapshots[request.WarehouseId];
            // Earliest expiry leaves the warehouse first.
            var lineIds = lines.Select(_ => Guid.NewGuid()).ToList();
            var plan = FefoDepletionPlanner.Plan(
                lines.Select((t, i) => new FefoSaleLine(lineIds[i], t.ProductId, t.QuantityBase, false)),
                warehouse.Lots.Select(l => new FefoLotView(l.Id, l.ProductId, l.ExpirationDate, l.ReceivedAtUtc, l.QuantityBase)));
            if (plan.Shortfalls.Count > 0) return Results.Text("Недостаточно товара на складе.", statusCode: 400);
            var now = DateTimeOffset.UtcNow;
            var movedLots = new List<(int Line, InventoryLot Lot, decimal Qty)>();
            var warehouseLots = warehouse.Lots.ToList();
            foreach (var change in plan.Changes)
            {
                var index = warehouseLots.FindIndex(l => l.Id == change.LotId);
                var lot = warehouseLots[index];
                warehouseLots[index] = lot with { QuantityBase = lot.QuantityBase - Math.Abs(change.Delta) };
                movedLots.Add((lineIds.IndexOf(change.LineId), lot, Math.Abs(change.Delta)));
            }
            state.Snapshots[request.WarehouseId] = warehouse with { Lots = warehouseLots.Where(l => l.QuantityBase > 0).ToList() };
            var transferIds = new List<Guid>();
            foreach (var group in lines.Select((t, i) => (t, i)).GroupBy(x => x.t.ToStoreId))
            {
                var store = state.Snapshots[group.Key];
                var arrived = movedLots.Where(m => group.Any(x => x.i == m.Line))
                    .Select(m => m.Lot with { Id = Guid.NewGuid(), StoreId = group.Key, QuantityBase = m.Qty, ReceivedAtUtc = now });
                state.Snapshots[group.Key] = store with { Lots = store.Lots.Concat(arrived).ToList() };
                var transfer = new TransferRequest(Guid.NewGuid(), business.Id, request.WarehouseId, group.Key, TransferStatus.Completed, now, user.Id,
                    now, user.Id, group.Select(x => new TransferLine(x.t.ProductId, x.t.QuantityBase, null)).ToList());
                state.Transfers.Add(transfer);
                transferIds.Add(transfer.Id);
            }
            return Results.Ok(new ApplyReplenishmentResult(transferIds.Count, lines.Count, transferIds,
                $"Создано перемещений: {transferIds.Count}, позиций: {lines.Count}."));
        }));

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
            if (state.Stores.FirstOrDefault(s => s.Id == request.StoreId && s.BusinessId == state.BusinessOf(user).Id) is null)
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

using LandeVio.Application.Catalog;
using LandeVio.Owner.Example;
using LandeVio.Owner.Android;
using LandeVio.Owner.Android.Pages;
using LandeVio.Owner.Android.Pages.Chat;
using LandeVio.Owner.Android.Pages.Erp;
using LandeVio.Owner.Android.Pages.Finance;
using LandeVio.Owner.Android.Pages.Inventory;

namespace LandeVio.Owner.Tests;

/// <summary>
/// One test per job of the owner app, from its start through its own pages against the stand-in.
/// </summary>
public sealed class OwnerJobTests
{
    [Theory]
    [InlineData("owner", "owner123", typeof(ChatThreadsPage), "owner")]
    [InlineData("kassa", "kassa123", typeof(PosRootPage), "pos")]
    public Task Login_opens_the_owner_shell_or_the_cashier_pos(string user, string password, Type root, string mode) => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        Assert.IsType<LoginPage>(app.Current);

        await app.LoginAsync(user, password);

        Assert.IsType(root, app.Current);
        Assert.Equal(mode, AppServices.Get<SessionState>().LastMode);
        // The device is registered with the cloud right after sign-in.
        await OwnerHarness.Until(() => app.Cloud.Devices.ContainsKey(AppServices.Get<SessionState>().DeviceId()));
    });

    [Theory]
    [InlineData("owner", "wrong", "Неверный логин или пароль.", false)]
    [InlineData("lola", "lola123", "Аккаунт приостановлен", true)]
    [InlineData(" ", "x", "Введите логин и пароль.", false)]
    public Task Login_refusals_are_explained_on_the_login_page(string user, string password, string status, bool billingHint) => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();

        await app.LoginAsync(user, password);

        Assert.IsType<LoginPage>(app.Current);
        await app.UntilText(status);
        Assert.Equal(billingHint, app.Texts.Any(t => t.StartsWith("Тариф и оплата")));
    });

    [Fact]
    public Task A_restart_without_connection_opens_the_last_session_from_the_cache() => MainLoop.Run(async () =>
    {
        string data;
        await using (var first = await OwnerHarness.StartAsync())
        {
            await first.LoginAsync();
            await first.UntilText("Общий чат");
            data = first.DataDirectory;
        }

        await using var app = await OwnerHarness.StartAsync(dataDirectory: data, serverUp: false, network: NetworkAccess.None);

        Assert.IsType<ChatThreadsPage>(app.Current);
        await app.UntilText("Нет связи — показаны сохранённые данные");
        Assert.Contains("Общий чат", app.Texts);
        Assert.Contains("Нет сети — работаем с сохранёнными данными.", app.Texts);
        Assert.Equal(2, AppServices.Get<SnapshotStore>().Suppliers.Count());
    });

    [Fact]
    public Task An_older_version_stops_at_the_update_gate() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync(appVersion: "0.9.0");

        await app.LoginAsync();

        Assert.IsType<UpdateGatePage>(app.Current);
        Assert.Contains("Доступна версия 1.0.0", app.Texts);
        Assert.DoesNotContain("[Позже]", app.Texts);
    });

    [Fact]
    public Task An_expired_session_on_an_owner_screen_leads_back_to_login() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await app.UntilText("Данные обновлены.");
        await AppServices.Get<SessionState>().SaveTokenAsync("expired");
        AppServices.Get<IMobileLocalStore>().ClearOwnerAnalyticsCache();

        app.Find<Button>().First(b => b.Text == "\uE5D5").SendClicked();
        await app.UntilText("Требуется вход. Сессия истекла");
        app.Button("Войти").SendClicked();

        Assert.IsType<LoginPage>(app.Current);
    });

    [Fact]
    public Task Chat_topics_list_create_open_and_write() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await app.UntilText("Мадина Каримова: Спасибо!");
        Assert.Contains("3", app.Texts);

        app.Platform.Answers.Enqueue("Заказы");
        app.Find<Button>().First(b => b.Text == Icons.Add).SendClicked();
        await OwnerHarness.Until(() => app.Current is ChatMessagesPage { Title: "Заказы" });
        await app.UntilText("Сообщений пока нет");
        app.Find<Entry>()[0].Text = "Нужен сахар";
        app.Find<Button>().First(b => b.Text == Icons.Send).SendClicked();
        await app.UntilText("Сообщений: 1.");
        Assert.Contains("Нужен сахар", app.Texts);

        await app.Current.Navigation.PopAsync();
        await app.UntilText("Фарход Саидов: Нужен сахар");
        Assert.NotNull(AppServices.Get<ChatUnreadPoller>().Latest);
    });

    [Fact]
    public Task Price_push_sends_a_new_price_to_the_ticked_store() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await app.OpenTabAsync("prices");
        await app.UntilText("Магазин на Рудаки");

        app.Button("+ Товар и цена").SendClicked();
        await app.UntilPage<ProductPickerPage>();
        app.Platform.Answers.Enqueue("14,5");
        app.Tap("Молоко 1 л");
        await app.UntilPage<PricePushPage>();
        await app.UntilText("Магазин на Рудаки");
        await app.UntilText("Отправить (1)");
        app.Find<ListRow>().First(r => HeadlessPlatform.Texts(r).Contains("Магазин на Рудаки")).GetVisualTreeDescendants().OfType<CheckBox>().Single().IsChecked = true;
        app.Button("Отправить (1)").SendClicked();

        await app.UntilText("Цены обновлены: 1 позиций в 1 точках.");
        await AppServices.Get<SnapshotStore>().RefreshAsync(true);
        Assert.Equal(14.5m, Formats.PrimaryPrice(AppServices.Get<SnapshotStore>().Products.Single(p => p.NameRu == "Молоко 1 л")));
    });

    [Fact]
    public Task Replenishment_plan_is_shown_and_applied() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await app.OpenTabAsync("replenishment");
        await app.UntilText("Отправить выбранное");
        Assert.Contains(app.Texts, t => t.StartsWith("отправить") && t.Contains("в магазине 6 "));

        app.Button("Отправить выбранное").SendClicked();

        await OwnerHarness.Until(() => app.Platform.Dialogs.Any(d => d.StartsWith("Пополнение отправлено: Создано перемещений")));
        await app.UntilText("Данные обновлены.");
        Assert.DoesNotContain(app.Texts, t => t.Contains("в магазине 6 "));
    });

    [Fact]
    public Task Debts_list_and_a_payment_shrinks_the_debt() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await app.OpenTabAsync("debts");
        await app.UntilText("Алишер Рахимов");

        app.Tap("Алишер Рахимов");
        await app.UntilPage<DebtDetailPage>();
        Assert.Contains("Остаток: 130 TJS", app.Texts);
        app.Find<Entry>()[0].Text = "500";
        app.Button("Принять оплату").SendClicked();
        await app.UntilText("Сумма оплаты больше остатка долга.");
        app.Find<Entry>()[0].Text = "30";
        app.Button("Принять оплату").SendClicked();
        await app.UntilText("Остаток: 100 TJS");

        await app.Current.Navigation.PopAsync();
        await OwnerHarness.Until(() => app.Texts.Contains("100 TJS"));
    });

    [Fact]
    public Task Goods_receipt_raises_the_stock_the_next_plan_sees() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await FillReceiptAsync(app, "50");

        app.Button("Провести приёмку").SendClicked();

        await OwnerHarness.Until(() => app.Current is not GoodsReceiptPage);
        await app.OpenTabAsync("replenishment");
        await app.UntilText("Отправить выбранное");
        Assert.DoesNotContain(app.Texts, t => t.Contains("в магазине 6 "));
        Assert.Equal(56m, app.Cloud.StockOf(AppServices.Get<SessionState>().StoreId, app.Cloud.Snapshots.Values.First().Products.First(p => p.NameRu == "Молоко 1 л").Id));
    });

    [Fact]
    public Task An_offline_receipt_is_queued_and_the_flush_sends_it_once() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        await FillReceiptAsync(app, "10");
        app.Platform.Network.NetworkAccess = NetworkAccess.None;

        app.Button("Провести приёмку").SendClicked();

        await OwnerHarness.Until(() => app.Current is not GoodsReceiptPage);
        var queue = AppServices.Get<OfflineQueue>();
        Assert.Single(queue.PendingReceipts);
        Assert.Contains(app.Platform.Dialogs, d => d.StartsWith("Офлайн"));
        app.Platform.Network.NetworkAccess = NetworkAccess.Internet;
        var receipt = queue.PendingReceipts[0];
        // A copy of the same receipt (same id) and one the server refuses (unknown supplier).
        await queue.FlushQueuesAsync(false);
        queue.EnqueueReceipt(receipt);
        queue.EnqueueReceipt(receipt with { Id = Guid.NewGuid(), Request = receipt.Request with { SupplierId = Guid.NewGuid(), ReceiptId = Guid.NewGuid() } });
        await queue.FlushQueuesAsync(false);

        Assert.Empty(queue.PendingReceipts);
        Assert.Single(app.Cloud.Receipts);
        Assert.Equal(16m, app.Cloud.StockOf(receipt.Request.StoreId, receipt.Request.Lines[0].ProductId));
    });

    [Fact]
    public Task Catalog_suggests_names_and_takes_a_new_one() => MainLoop.Run(async () =>
    {
        await using var app = await OwnerHarness.StartAsync();
        await app.LoginAsync();
        var catalog = AppServices.Get<CatalogAssist>();
        async Task<IReadOnlyList<CatalogSearchItemDto>> SearchAsync(string text)
        {
            var found = new TaskCompletionSource<IReadOnlyList<CatalogSearchItemDto>>();
            catalog.SearchDebounced(text, items => found.TrySetResult(items));
            return await found.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        Assert.Equal(["Молоко 0,5 л", "Молоко 1 л"], (await SearchAsync("молоко")).Select(i => i.Name));
        Assert.Empty(await SearchAsync("м"));
        catalog.SubmitBestEffort("Молоко топлёное 1 л", 16m);
        await OwnerHarness.Until(() => app.Cloud.Catalog.Any(c => c.Name == "Молоко топлёное 1 л"));
        Assert.Equal(3, (await SearchAsync("молоко")).Count);
    });

    private static async Task FillReceiptAsync(OwnerHarness app, string quantity)
    {
        await app.OpenTabAsync("more");
        app.Button("Приёмка товара").SendClicked();
        await app.UntilPage<GoodsReceiptPage>();
        app.Platform.Answers.Enqueue("2. ООО «Шир»");
        app.Button("Выбрать поставщика").SendClicked();
        await OwnerHarness.Until(() => app.Texts.Contains("[ООО «Шир»]"));
        app.Button("+ Добавить строку").SendClicked();
        await app.UntilPage<ProductPickerPage>();
        foreach (var answer in new[] { "B-7", "", quantity, "9", "12.5" }) app.Platform.Answers.Enqueue(answer);
        app.Tap("Молоко 1 л");
        await app.UntilText("Строка добавлена: Молоко 1 л.");
    }
}

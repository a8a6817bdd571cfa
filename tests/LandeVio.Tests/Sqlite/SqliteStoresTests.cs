using LandeVio.Application;
using LandeVio.Application.Catalog;
using LandeVio.Application.Erp;
using LandeVio.Application.Recommendations;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace LandeVio.Tests.Sqlite;

/// <summary>The three stores the POS window opens on one database file, used the way the window uses them.</summary>
public sealed class SqliteStoresTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"landevio-{Guid.NewGuid():N}.db");
    private readonly SqliteLocalLandeVioStore _local;
    private readonly SqliteSalesJournal _journal;
    private readonly SqliteOperationalStore _ops;
    private static readonly Guid User = Guid.NewGuid(), Session = Guid.NewGuid();

    public SqliteStoresTests()
    {
        var cs = $"Data Source={_path}";
        (_local, _journal, _ops) = (new(cs), new(cs), new(cs));
        _local.InitializeAsync().GetAwaiter().GetResult();
        // The schema runs again on a database that already has it, as at every start.
        _local.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    private long Count(string table)
    {
        using var connection = new SqliteConnection($"Data Source={_path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"select count(*) from {table};";
        return (long)command.ExecuteScalar()!;
    }

    private static ReferenceDataSnapshot FullSnapshot(out Product milk, out InventoryLot lot)
    {
        milk = T.Product("Молоко", "4600001", 12m, (UnitKind.Box, 10m)) with { IsFavorite = true, Category = "Молочное", PurchasePrice = Money.Somoni(8m), SalePrice = Money.Somoni(12.5m), TargetMarkupPercent = 25m };
        lot = T.Lot(milk, 40m, T.Today.AddDays(5), 8m, batch: "B-1");
        var supplier = new Supplier(Guid.NewGuid(), T.Store, "Сомон", "+992900", "Али") { Note = "по вторникам" };
        var item = new SupplierCatalogItem(Guid.NewGuid(), T.Store, supplier.Id, milk.Id, milk.NameRu, Money.Somoni(8m), false);
        var invoice = new PurchaseInvoice(Guid.NewGuid(), T.Store, supplier.Id, "N-7", T.Today, T.Now,
            [new PurchaseInvoiceLine(Guid.NewGuid(), milk.Id, "B-1", T.Today.AddDays(5), 40m, Money.Somoni(8m), Money.Somoni(12m))]);
        var user = new UserAccount(User, T.Store, "kassa", "Касса 1", UserRole.Cashier, true, "hash");
        var transfer = new StockTransfer(Guid.NewGuid(), T.Store, milk.Id, milk.NameRu, StockLocation.Warehouse, StockLocation.Floor, 5m, TransferStatus.Pending, T.Now, User, null);
        return new ReferenceDataSnapshot([milk], [supplier], [item], [invoice], [lot], [user], new SyncCheckpoint(T.Store, T.Now, T.Now.AddMinutes(-1)), [transfer]);
    }

    private static SaleTransaction Sale(Product product, decimal quantity, Discount? discount = null, SaleLineKind kind = SaleLineKind.Sale, Guid? source = null)
    {
        var line = new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, UnitKind.Piece, quantity, quantity, Money.Somoni(12m), kind) { SourceSaleLineId = source, StockLocation = StockLocation.Warehouse };
        var subtotal = line.LineTotal;
        var total = subtotal - Money.Somoni(discount?.Amount ?? 0m);
        return new SaleTransaction(Guid.NewGuid(), T.Store, User, Session, T.Now, [line], subtotal, discount, total, total);
    }

    [Fact]
    public async Task Reference_snapshot_round_trips_and_a_later_save_replaces_the_lists()
    {
        var saved = FullSnapshot(out var milk, out var lot);
        ILocalLandeVioStore contract = _local;
        Assert.Null(await contract.LoadReferenceDataAsync(T.Store, default));
        Assert.Empty((await _local.LoadReferenceDataAsync(T.Store)).Products);

        await _local.SaveReferenceDataAsync(saved);
        var loaded = (await contract.LoadReferenceDataAsync(T.Store, default))!;

        var product = Assert.Single(loaded.Products);
        Assert.Equal(milk with { Units = product.Units }, product);
        Assert.Equal(milk.Units, product.Units);
        Assert.Equal(saved.Suppliers, loaded.Suppliers);
        Assert.Equal(saved.SupplierItems, loaded.SupplierItems);
        Assert.Equal(saved.PurchaseInvoices[0].Lines, loaded.PurchaseInvoices[0].Lines);
        Assert.Equal(saved.PurchaseInvoices[0] with { Lines = loaded.PurchaseInvoices[0].Lines }, loaded.PurchaseInvoices[0]);
        Assert.Equal([lot], loaded.Lots);
        Assert.Equal(saved.Users, loaded.Users);
        Assert.Equal(saved.StockTransfers, loaded.StockTransfers);
        Assert.Equal(saved.Checkpoint, loaded.Checkpoint);

        var bread = T.Product("Хлеб");
        await _local.SaveReferenceDataAsync(T.Snapshot([bread]));
        var replaced = await _local.LoadReferenceDataAsync(T.Store);
        Assert.Equal(bread.Id, Assert.Single(replaced.Products).Id);
        Assert.Empty(replaced.Suppliers);
        Assert.Empty(replaced.Lots);
        Assert.Equal(1, Count("product_units"));
    }

    [Fact]
    public async Task Product_edits_and_presentation_reach_the_reference_lists()
    {
        var milk = T.Product("Молоко");
        await _local.SaveReferenceDataAsync(T.Snapshot([milk]));
        await _ops.SaveProductAsync(milk with { NameRu = "Молоко 3,2%", Units = [milk.Units[0] with { Price = Money.Somoni(13m) }] });

        var loaded = await _local.LoadReferenceDataAsync(T.Store);
        var product = Assert.Single(loaded.Products);
        Assert.Equal(("Молоко 3,2%", 13m), (product.NameRu, Assert.Single(product.Units).Price.Amount));

        await _local.SetProductPresentationAsync(milk.Id, true, "C:/img/milk.png");
        product = Assert.Single((await _local.LoadReferenceDataAsync(T.Store)).Products);
        Assert.Equal((true, "C:/img/milk.png"), (product.IsFavorite, product.ImagePath));
    }

    [Fact]
    public async Task A_sale_is_journalled_with_its_lines_movements_audit_and_outbox_event_and_draws_from_its_lot()
    {
        var snapshot = FullSnapshot(out var milk, out var lot);
        await _local.SaveReferenceDataAsync(snapshot);
        var sale = Sale(milk, 3m, new Discount(2m, "Постоянный клиент", User));
        var movement = new InventoryMovement(Guid.NewGuid(), T.Store, milk.Id, lot.Id, -3m, InventoryMovementReason.Sale, sale.Id, User, T.Now, "Продажа");
        var audit = AuditEvent.Create(T.Store, User, Session, AuditAction.Checkout, "SaleTransaction", sale.Id, T.Now, new { total = 34m }, null);
        await _journal.RecordSaleAsync(sale, [movement], [audit]);
        var refund = Sale(milk, 1m, kind: SaleLineKind.Return, source: sale.Lines[0].Id);
        await _journal.RecordSaleAsync(refund, [movement with { Id = Guid.NewGuid(), QuantityBase = 1m, SaleId = refund.Id }], []);

        var sales = await _journal.LoadSalesAsync(T.Store);
        Assert.Equal(2, sales.Count);
        var loaded = sales.Single(x => x.Id == sale.Id);
        Assert.Equal(sale with { Lines = loaded.Lines }, loaded);
        Assert.Equal(sale.Lines, loaded.Lines);
        Assert.Equal(sale.Lines[0].Id, sales.Single(x => x.Id == refund.Id).Lines[0].SourceSaleLineId);
        Assert.Null(sales.Single(x => x.Id == refund.Id).Discount);
        Assert.Equal(38m, Assert.Single((await _local.LoadReferenceDataAsync(T.Store)).Lots).QuantityBase);
        Assert.Equal((2L, 1L), (Count("inventory_movements"), Count("audit_events")));
        Assert.Equal([sale.Id, refund.Id], (await _local.GetPendingOutboxEventsForStoreAsync(T.Store)).Select(e => e.AggregateId));

        // Nothing of a sale is written when one part fails: here its audit event repeats an id.
        await Assert.ThrowsAsync<SqliteException>(() => _journal.RecordSaleAsync(Sale(milk, 1m), [movement with { Id = Guid.NewGuid() }], [audit]));
        Assert.Equal(2, (await _journal.LoadSalesAsync(T.Store)).Count);
        Assert.Equal(38m, Assert.Single((await _local.LoadReferenceDataAsync(T.Store)).Lots).QuantityBase);
    }

    [Fact]
    public async Task A_till_sale_takes_the_cart_lots_in_base_units_and_its_return_puts_them_back()
    {
        var units = new UnitConversionService();
        var (sales, inventory) = (new SaleService(units), new InventoryService(units));
        var water = T.Product("Вода", null, 2m, (UnitKind.Box, 12m));
        var lot = T.Lot(water, 30m);
        await _local.SaveReferenceDataAsync(T.Snapshot([water], [lot]));
        // As HandleCheckout records the cart: one SaleStock movement per line, stamped with the sale.
        async Task<SaleTransaction> CheckoutAsync(SaleLine line)
        {
            var sale = sales.Checkout(T.Store, User, Session, [line], null, Money.Somoni(24m), T.Now);
            var movements = sale.Lines.Where(x => x.IsNetworkCompatible)
                .SelectMany(x => inventory.SaleStock(x.ProductId, x.Quantity, StockLocation.Floor))
                .Select(movement => movement with { DocumentId = sale.Id }).ToList();
            await _journal.RecordSaleAsync(sale, movements, []);
            return sale;
        }

        var shown = inventory.DeductFifo(water, [lot], UnitKind.Box, 1m, InventoryMovementReason.Sale, null, User, T.Now, true).UpdatedLots;
        var sale = await CheckoutAsync(sales.CreateLine(water, UnitKind.Box, 1m, SaleLineKind.Sale));
        Assert.Equal(shown, (await _local.LoadReferenceDataAsync(T.Store)).Lots);
        var movement = Assert.Single((await _local.GetPendingOutboxEventsForStoreAsync(T.Store)).Select(e => System.Text.Json.JsonDocument.Parse(e.PayloadJson).RootElement.GetProperty("Movements")).Single().EnumerateArray());
        Assert.Equal((T.Store, lot.Id, -12m, sale.Id), (movement.GetProperty("StoreId").GetGuid(), movement.GetProperty("LotId").GetGuid(), movement.GetProperty("QuantityBase").GetDecimal(), movement.GetProperty("SaleId").GetGuid()));
        Assert.Equal(1, Count($"inventory_movements where store_id = '{T.Store}' and lot_id = '{lot.Id}' and quantity_base = '-12' and sale_id = '{sale.Id}'"));

        await CheckoutAsync(sales.CreateLine(water, UnitKind.Box, 1m, SaleLineKind.Return) with { SourceSaleLineId = sale.Lines[0].Id });
        Assert.Equal(30m, Assert.Single((await _local.LoadReferenceDataAsync(T.Store)).Lots).QuantityBase);
        Assert.Equal(1, Count($"inventory_movements where lot_id = '{lot.Id}' and quantity_base = '12' and reason = 'CustomerReturn'"));
    }

    [Fact]
    public async Task Outbox_counts_pending_and_failed_events_marks_them_by_key_and_prunes_old_synced_ones()
    {
        var otherSession = Guid.NewGuid();
        await _local.QueueReferenceDataChangedAsync(T.Store, Session, T.Snapshot());
        await _local.QueueReferenceDataChangedAsync(T.Store, otherSession, T.Snapshot());
        await _journal.RecordSaleAsync(Sale(T.Product(), 1m), [], []);
        var pending = await _local.GetPendingOutboxEventsForStoreAsync(T.Store);
        Assert.Equal(3, pending.Count);
        Assert.Equal(2, (await _local.GetPendingOutboxEventsAsync(Session)).Count);
        Assert.Equal(T.Store, System.Text.Json.JsonDocument.Parse(pending[0].PayloadJson).RootElement.GetProperty("Checkpoint").GetProperty("StoreId").GetGuid());

        await _local.MarkOutboxEventsSyncedAsync([pending[0].IdempotencyKey, "unknown"], T.Now);
        await _local.MarkOutboxEventsFailedAsync(otherSession, "timeout");
        var summary = await _local.GetPendingSyncSummaryAsync(T.Store);
        Assert.Equal(new PendingSyncSummary(T.Store, 2, 1, T.Now, "timeout"), summary);

        await _local.MarkOutboxEventsFailedForStoreAsync(T.Store, "offline");
        Assert.Equal(SyncEventStatus.Failed, (await _local.GetPendingOutboxEventsForStoreAsync(T.Store)).Select(e => e.Status).Distinct().Single());
        await _journal.PruneSyncedOutboxAsync(T.Store, T.Now);
        Assert.Equal(3, Count("sync_outbox"));
        await _journal.PruneSyncedOutboxAsync(T.Store, T.Now.AddDays(1));
        Assert.Equal(2, Count("sync_outbox"));
    }

    [Fact]
    public async Task Customers_are_saved_updated_deactivated_and_deleted()
    {
        var ali = new Customer(Guid.NewGuid(), T.Store, "Али", "+992911", null, 0, T.Now);
        var bahrom = ali with { Id = Guid.NewGuid(), Name = "Бахром" };
        await _ops.UpsertCustomerAsync(ali);
        await _ops.UpsertCustomerAsync(bahrom);
        await _ops.UpsertCustomerAsync(ali with { Phone = "+992922", Note = "опт" });
        Assert.Equal([ali with { Phone = "+992922", Note = "опт" }, bahrom], await _ops.ListCustomersAsync(T.Store));

        await _ops.DeactivateCustomerAsync(T.Store, ali.Id);
        Assert.Equal([bahrom], await _ops.ListCustomersAsync(T.Store));
        await _ops.DeleteCustomerAsync(bahrom.Id);
        Assert.Empty(await _ops.ListCustomersAsync(T.Store));
        Assert.Equal(1, Count("customers"));
    }

    [Fact]
    public async Task A_debt_saved_with_its_first_payment_is_not_reduced_twice_and_later_payments_settle_it()
    {
        // Sold for 100, 30 paid at the till: the debt is saved already at 70, then the 30 is logged.
        var debt = new CustomerDebtAccount(Guid.NewGuid(), T.Store, Guid.NewGuid(), null, "Али", "+992911", Money.Somoni(100m), Money.Somoni(30m), Money.Somoni(70m), T.Now, null, User);
        await _ops.UpsertCustomerDebtAsync(debt);
        await _ops.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), T.Store, debt.Id, Money.Somoni(30m), T.Now, User, "Оплачено при частичной продаже"));
        Assert.Equal(debt, Assert.Single(await _ops.ListCustomerDebtsAsync(T.Store)));

        await _ops.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), T.Store, debt.Id, Money.Somoni(50m), T.Now.AddDays(1), User, null));
        Assert.Equal(20m, Assert.Single(await _ops.ListCustomerDebtsAsync(T.Store)).RemainingAmount.Amount);

        await Assert.ThrowsAsync<LandeVioDomainException>(() => _ops.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), T.Store, debt.Id, Money.Somoni(25m), T.Now, User, null)));
        var settledAt = T.Now.AddDays(2);
        await _ops.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), T.Store, debt.Id, Money.Somoni(20m), settledAt, User, null));
        Assert.Equal(debt with { PaidAmount = Money.Somoni(100m), RemainingAmount = Money.Somoni(0m), SettledAtUtc = settledAt }, Assert.Single(await _ops.ListCustomerDebtsAsync(T.Store)));
        Assert.Equal([30m, 50m, 20m], (await _ops.ListCustomerDebtPaymentsAsync(T.Store, debt.Id)).Select(p => p.Amount.Amount));
    }

    [Fact]
    public async Task Supplier_payments_reduce_the_invoices_payable_until_it_is_paid()
    {
        Guid supplier = Guid.NewGuid(), invoice = Guid.NewGuid();
        var payable = new SupplierPayable(Guid.NewGuid(), T.Store, supplier, invoice, Money.Somoni(73m), Money.Somoni(0m), Money.Somoni(73m), InvoicePaymentStatus.Unpaid, T.Now, "Накладная N-7");
        await _ops.UpsertSupplierPayableAsync(payable);
        await _ops.AddSupplierPaymentAsync(new SupplierPayment(Guid.NewGuid(), T.Store, supplier, invoice, Money.Somoni(23m), T.Now, User, "Накладная N-7"));
        Assert.Equal(payable with { PaidAmount = Money.Somoni(23m), RemainingAmount = Money.Somoni(50m), Status = InvoicePaymentStatus.Partial }, Assert.Single(await _ops.ListSupplierPayablesAsync(T.Store)));

        await _ops.AddSupplierPaymentAsync(new SupplierPayment(Guid.NewGuid(), T.Store, supplier, invoice, Money.Somoni(50m), T.Now.AddDays(1), User, "Возврат поставщику: брак"));
        await _ops.AddSupplierPaymentAsync(new SupplierPayment(Guid.NewGuid(), T.Store, supplier, Guid.NewGuid(), Money.Somoni(5m), T.Now, User, null));
        Assert.Equal(InvoicePaymentStatus.Paid, Assert.Single(await _ops.ListSupplierPayablesAsync(T.Store)).Status);
        Assert.Equal(3, (await _ops.ListSupplierPaymentsAsync(T.Store, supplier, null)).Count);
        Assert.Equal([50m, 23m], (await _ops.ListSupplierPaymentsAsync(T.Store, supplier, invoice)).Select(p => p.Amount.Amount));
    }

    [Fact]
    public async Task Finance_entries_transfers_visitor_hours_and_return_requests_are_kept()
    {
        var rent = new FinanceEntry(Guid.NewGuid(), T.Store, FinanceEntryKind.Expense, "Аренда", Money.Somoni(500m), null, T.Now, User);
        var oldIncome = rent with { Id = Guid.NewGuid(), Kind = FinanceEntryKind.Income, OccurredAtUtc = T.Now.AddMonths(-1) };
        await _ops.AddFinanceEntryAsync(rent);
        await _ops.AddFinanceEntryAsync(oldIncome);
        Assert.Equal([rent], await _ops.ListFinanceEntriesAsync(T.Store, T.Now.AddDays(-1), T.Now));
        await _ops.DeleteFinanceEntryAsync(T.Store, rent.Id);
        Assert.Empty(await _ops.ListFinanceEntriesAsync(T.Store, T.Now.AddDays(-1), T.Now.AddDays(1)));

        var transfer = new StockTransfer(Guid.NewGuid(), T.Store, Guid.NewGuid(), "Молоко", StockLocation.Warehouse, StockLocation.Floor, 5m, TransferStatus.Pending, T.Now, User, null);
        await _ops.UpsertTransferAsync(transfer);
        await _ops.UpsertTransferAsync(transfer with { Status = TransferStatus.Completed, CompletedAtUtc = T.Now });
        Assert.Equal([transfer with { Status = TransferStatus.Completed, CompletedAtUtc = T.Now }], await _ops.ListTransfersAsync(T.Store));

        await _ops.UpsertVisitorHourAsync(T.Store, T.Now.AddHours(-25), 4);
        await _ops.UpsertVisitorHourAsync(T.Store, T.Now, 7);
        await _ops.UpsertVisitorHourAsync(T.Store, T.Now, 9);
        Assert.Equal([new VisitorHourPoint(T.Now, 9)], await _ops.ListVisitorHoursAsync(T.Store, T.Now.AddHours(-24)));

        await _ops.CreateReturnRequestAsync(T.Store, User, Guid.NewGuid(), "Клиент вернул товар");
        Assert.Equal(1, Count("return_requests where status = 'Pending'"));
    }

    [Fact]
    public async Task Reset_empties_every_table()
    {
        await _local.SaveReferenceDataAsync(FullSnapshot(out var milk, out _));
        await _journal.RecordSaleAsync(Sale(milk, 1m), [], []);
        await _ops.UpsertCustomerAsync(new Customer(Guid.NewGuid(), T.Store, "Али", null, null, 0, T.Now));

        await _local.ResetAllAsync();
        await _local.InitializeAsync();

        Assert.Equal(0, Count("products") + Count("sales") + Count("customers") + Count("sync_outbox") + Count("sync_checkpoints"));
        Assert.Empty((await _local.LoadReferenceDataAsync(T.Store)).Users);
    }

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow => T.Now;
    }

    /// <summary>A central server double: it answers the login with a snapshot and accepts pushed keys it is told to.</summary>
    private sealed class CentralDouble(ReferenceDataSnapshot snapshot) : ICentralSyncClient
    {
        public Func<SyncPushRequest, SyncPushResult> Push { get; set; } = request => new(true, T.Now, request.Events.Select(e => e.IdempotencyKey).ToList(), []);

        public Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
            => Task.FromResult(new LoginResult("token", snapshot.Users[0], snapshot));

        public Task<SyncPushResult> PushLogoutAsync(SyncPushRequest request, CancellationToken cancellationToken) => Task.FromResult(Push(request));

        public Task<IReadOnlyList<CatalogSearchItemDto>> SearchCatalogAsync(string query, int limit, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CatalogSubmitResult> SubmitCatalogAsync(string name, decimal referencePrice, int packSize, string manufacturer, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task PushCameraRegistryAsync(Guid storeId, IReadOnlyList<CameraRegistryEntry> cameras, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task PushCameraFrameAsync(Guid storeId, Guid cameraId, byte[] jpeg, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<ErpAnalyticsSummaryDto?> GetErpAnalyticsAsync(int days, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    [Fact]
    public async Task SyncOrchestrator_logs_in_and_pulls_into_the_store_then_pushes_at_logout()
    {
        var snapshot = FullSnapshot(out var milk, out _);
        var central = new CentralDouble(snapshot);
        var sync = new SyncOrchestrator(central, _local, new FixedClock());

        await sync.LoginAndPullAsync(new LoginRequest("kassa", "secret", T.Store, "Касса 1"), default);
        Assert.Equal(milk.Id, Assert.Single((await _local.LoadReferenceDataAsync(T.Store)).Products).Id);
        Assert.Equal(1, Count("audit_events where action = 'Login'"));

        await _journal.RecordSaleAsync(Sale(milk, 1m), [], []);
        await _local.QueueReferenceDataChangedAsync(T.Store, Session, snapshot);
        central.Push = request => new(true, T.Now, [request.Events[0].IdempotencyKey], []);
        var pushed = await sync.LogoutAndPushAsync(T.Store, Session, User, default);
        Assert.True(pushed.Success);
        Assert.Equal(new PendingSyncSummary(T.Store, 1, 0, T.Now, null), await _local.GetPendingSyncSummaryAsync(T.Store));

        central.Push = _ => throw new HttpRequestException("сервер недоступен");
        Assert.False((await sync.LogoutAndPushAsync(T.Store, Session, User, default)).Success);
        Assert.Equal(new PendingSyncSummary(T.Store, 1, 1, T.Now, "сервер недоступен"), await _local.GetPendingSyncSummaryAsync(T.Store));
        Assert.Equal(1, Count("audit_events where action = 'Sync'"));
    }
}

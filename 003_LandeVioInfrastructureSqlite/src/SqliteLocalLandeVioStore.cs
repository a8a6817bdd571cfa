using System.Text.Json;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using Microsoft.Data.Sqlite;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// The local SQLite database of one till: reference data, the sync outbox and audit events.
/// </summary>
public sealed class SqliteLocalLandeVioStore : ILocalLandeVioStore
{
    private readonly string _connectionString;

    public SqliteLocalLandeVioStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Runs every schema statement in order. A column that an earlier statement already created
    /// makes its "alter table … add column" fail with "duplicate column name"; that failure means
    /// the change is in place and is skipped.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        foreach (var sql in SqliteSchema.Commands)
        {
            try
            {
                await connection.ExecuteAsync(sql, cancellationToken);
            }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
            }
        }
    }

    /// <summary>
    /// Replaces the store's reference lists wholesale (products with their units, suppliers and
    /// their prices, purchase invoices with their lines, lots, users) and its checkpoint; the
    /// snapshot's transfers are added to or replace the stored ones.
    /// </summary>
    public async Task SaveReferenceDataAsync(ReferenceDataSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var store = ("$store", (object?)snapshot.Checkpoint.StoreId);
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(
            """
            delete from product_units where product_id in (select id from products where store_id = $store);
            delete from products where store_id = $store;
            delete from suppliers where store_id = $store;
            delete from supplier_catalog_items where store_id = $store;
            delete from purchase_invoice_lines where invoice_id in (select id from purchase_invoices where store_id = $store);
            delete from purchase_invoices where store_id = $store;
            delete from inventory_lots where store_id = $store;
            delete from users where store_id = $store;
            """, cancellationToken, store);
        foreach (var product in snapshot.Products)
        {
            await SqliteOperationalStore.WriteProductAsync(connection, product, cancellationToken);
        }

        foreach (var supplier in snapshot.Suppliers)
        {
            await SqliteOperationalStore.WriteSupplierAsync(connection, supplier, cancellationToken);
        }

        foreach (var item in snapshot.SupplierItems)
        {
            await connection.ExecuteAsync(
                "insert or replace into supplier_catalog_items(id, store_id, supplier_id, product_id, product_name_ru, purchase_price, currency, is_active) values($id, $store, $supplier, $product, $name, $price, $currency, $active);",
                cancellationToken, ("$id", item.Id), ("$store", item.StoreId), ("$supplier", item.SupplierId), ("$product", item.ProductId), ("$name", item.ProductNameRu),
                ("$price", item.PurchasePrice.Amount), ("$currency", item.PurchasePrice.Currency), ("$active", item.IsActive));
        }

        foreach (var invoice in snapshot.PurchaseInvoices)
        {
            await connection.ExecuteAsync(
                "insert or replace into purchase_invoices(id, store_id, supplier_id, number, invoice_date, created_at_utc) values($id, $store, $supplier, $number, $date, $created);",
                cancellationToken, ("$id", invoice.Id), ("$store", invoice.StoreId), ("$supplier", invoice.SupplierId), ("$number", invoice.Number), ("$date", invoice.InvoiceDate), ("$created", invoice.CreatedAtUtc));
            foreach (var line in invoice.Lines)
            {
                await connection.ExecuteAsync(
                    """
                    insert or replace into purchase_invoice_lines(id, invoice_id, product_id, batch_number, expiration_date, quantity_base, unit_cost, unit_cost_currency, sale_price, sale_price_currency)
                    values($id, $invoice, $product, $batch, $expires, $quantity, $cost, $costCurrency, $price, $priceCurrency);
                    """,
                    cancellationToken, ("$id", line.Id), ("$invoice", invoice.Id), ("$product", line.ProductId), ("$batch", line.BatchNumber), ("$expires", line.ExpirationDate), ("$quantity", line.QuantityBase),
                    ("$cost", line.UnitCost.Amount), ("$costCurrency", line.UnitCost.Currency), ("$price", line.SalePrice.Amount), ("$priceCurrency", line.SalePrice.Currency));
            }
        }

        foreach (var lot in snapshot.Lots)
        {
            await connection.ExecuteAsync(
                """
                insert or replace into inventory_lots(id, store_id, product_id, batch_number, expiration_date, quantity_base, unit_cost, currency, received_at_utc)
                values($id, $store, $product, $batch, $expires, $quantity, $cost, $currency, $received);
                """,
                cancellationToken, ("$id", lot.Id), ("$store", lot.StoreId), ("$product", lot.ProductId), ("$batch", lot.BatchNumber), ("$expires", lot.ExpirationDate), ("$quantity", lot.QuantityBase),
                ("$cost", lot.UnitCost.Amount), ("$currency", lot.UnitCost.Currency), ("$received", lot.ReceivedAtUtc));
        }

        foreach (var user in snapshot.Users)
        {
            await connection.ExecuteAsync(
                "insert or replace into users(id, store_id, user_name, display_name, role, is_active, password_hash) values($id, $store, $name, $display, $role, $active, $hash);",
                cancellationToken, ("$id", user.Id), ("$store", user.StoreId), ("$name", user.UserName), ("$display", user.DisplayName), ("$role", user.Role), ("$active", user.IsActive), ("$hash", user.PasswordHash));
        }

        foreach (var transfer in snapshot.StockTransfers ?? [])
        {
            await SqliteOperationalStore.WriteTransferAsync(connection, transfer, cancellationToken);
        }

        await connection.ExecuteAsync(
            "insert or replace into sync_checkpoints(store_id, last_pulled_at_utc, server_time_utc) values($store, $pulled, $server);",
            cancellationToken, store, ("$pulled", snapshot.Checkpoint.LastPulledAtUtc), ("$server", snapshot.Checkpoint.ServerTimeUtc));
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The window reads the store's lists even before anything was saved: it gets empty lists
    /// then. Through the interface, a store with no saved snapshot answers null.
    /// </summary>
    public async Task<ReferenceDataSnapshot> LoadReferenceDataAsync(Guid storeId, CancellationToken cancellationToken = default)
        => (await LoadSnapshotAsync(storeId, cancellationToken)).Snapshot;

    async Task<ReferenceDataSnapshot?> ILocalLandeVioStore.LoadReferenceDataAsync(Guid storeId, CancellationToken cancellationToken)
        => await LoadSnapshotAsync(storeId, cancellationToken) is { Saved: true } loaded ? loaded.Snapshot : null;

    private async Task<(ReferenceDataSnapshot Snapshot, bool Saved)> LoadSnapshotAsync(Guid storeId, CancellationToken cancellationToken)
    {
        var store = ("$store", (object?)storeId);
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        var checkpoint = (await connection.QueryAsync(
            "select last_pulled_at_utc, server_time_utc from sync_checkpoints where store_id = $store;",
            r => new SyncCheckpoint(storeId, r.Time(0), r.Time(1)), cancellationToken, store)).SingleOrDefault();
        var products = await SqliteOperationalStore.ReadProductsAsync(connection, storeId, cancellationToken);
        var suppliers = await connection.QueryAsync(
            "select id, store_id, name, phone, contact_person, note from suppliers where store_id = $store order by name;",
            r => new Supplier(r.Id(0), r.Id(1), r.GetString(2), r.Text(3), r.Text(4)) { Note = r.Text(5) }, cancellationToken, store);
        var items = await connection.QueryAsync(
            "select id, store_id, supplier_id, product_id, product_name_ru, purchase_price, currency, is_active from supplier_catalog_items where store_id = $store;",
            r => new SupplierCatalogItem(r.Id(0), r.Id(1), r.Id(2), r.Id(3), r.GetString(4), r.Money(5, 6), r.Flag(7)), cancellationToken, store);
        var lines = (await connection.QueryAsync(
            """
            select l.invoice_id, l.id, l.product_id, l.batch_number, l.expiration_date, l.quantity_base, l.unit_cost, l.unit_cost_currency, l.sale_price, l.sale_price_currency
            from purchase_invoice_lines l join purchase_invoices i on i.id = l.invoice_id
            where i.store_id = $store order by l.rowid;
            """,
            r => (Invoice: r.Id(0), Line: new PurchaseInvoiceLine(r.Id(1), r.Id(2), r.Text(3) ?? "", r.Day(4), r.Amount(5), r.Money(6, 7), r.Money(8, 9))),
            cancellationToken, store)).ToLookup(x => x.Invoice, x => x.Line);
        var invoices = await connection.QueryAsync(
            "select id, store_id, supplier_id, number, invoice_date, created_at_utc from purchase_invoices where store_id = $store order by created_at_utc;",
            r => new PurchaseInvoice(r.Id(0), r.Id(1), r.Id(2), r.GetString(3), r.Day(4)!.Value, r.Time(5), lines[r.Id(0)].ToList()), cancellationToken, store);
        var lots = await connection.QueryAsync(
            "select id, store_id, product_id, batch_number, expiration_date, quantity_base, unit_cost, currency, received_at_utc from inventory_lots where store_id = $store order by received_at_utc;",
            r => new InventoryLot(r.Id(0), r.Id(1), r.Id(2), r.Text(3), r.Day(4), r.Amount(5), r.Money(6, 7), r.Time(8)), cancellationToken, store);
        var users = await connection.QueryAsync(
            "select id, store_id, user_name, display_name, role, is_active, password_hash from users where store_id = $store order by user_name;",
            r => new UserAccount(r.Id(0), r.Id(1), r.GetString(2), r.GetString(3), r.Kind<UserRole>(4), r.Flag(5), r.GetString(6)), cancellationToken, store);
        var transfers = await SqliteOperationalStore.ReadTransfersAsync(connection, storeId, cancellationToken);
        var snapshot = new ReferenceDataSnapshot(products, suppliers, items, invoices, lots, users, checkpoint ?? new SyncCheckpoint(storeId, default, default), transfers);
        return (snapshot, checkpoint is not null);
    }

    /// <summary>The whole snapshot goes to the outbox as one reference-data event of this session.</summary>
    public async Task QueueReferenceDataChangedAsync(Guid storeId, Guid sessionId, ReferenceDataSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var id = Guid.NewGuid();
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await InsertOutboxAsync(connection, new SyncOutboxEvent(
            id, storeId, sessionId, SyncEventType.ProductUpsert, nameof(ReferenceDataSnapshot), storeId,
            JsonSerializer.Serialize(snapshot), $"reference-{id:N}", SyncEventStatus.Pending, DateTimeOffset.UtcNow), cancellationToken);
    }

    /// <summary>Pending counts every event not yet synced, failed ones included.</summary>
    public async Task<PendingSyncSummary> GetPendingSyncSummaryAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        return (await connection.QueryAsync(
            """
            select coalesce(sum(status <> 'Synced'), 0), coalesce(sum(status = 'Failed'), 0), max(synced_at_utc),
                (select last_error from sync_outbox where store_id = $store and status = 'Failed' order by created_at_utc desc limit 1)
            from sync_outbox where store_id = $store;
            """,
            r => new PendingSyncSummary(storeId, r.GetInt32(0), r.GetInt32(1), r.NullableTime(2), r.Text(3)), cancellationToken, ("$store", storeId))).Single();
    }

    public Task<IReadOnlyList<SyncOutboxEvent>> GetPendingOutboxEventsAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => PendingOutboxAsync("session_id = $key", sessionId, cancellationToken);

    public Task<IReadOnlyList<SyncOutboxEvent>> GetPendingOutboxEventsForStoreAsync(Guid storeId, CancellationToken cancellationToken = default)
        => PendingOutboxAsync("store_id = $key", storeId, cancellationToken);

    private async Task<IReadOnlyList<SyncOutboxEvent>> PendingOutboxAsync(string filter, Guid key, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        return await connection.QueryAsync(
            $"select id, store_id, session_id, type, aggregate_type, aggregate_id, payload_json, idempotency_key, status, created_at_utc from sync_outbox where {filter} and status <> 'Synced' order by created_at_utc, rowid;",
            r => new SyncOutboxEvent(r.Id(0), r.Id(1), r.Id(2), r.Kind<SyncEventType>(3), r.GetString(4), r.Id(5), r.GetString(6), r.GetString(7), r.Kind<SyncEventStatus>(8), r.Time(9)),
            cancellationToken, ("$key", key));
    }

    public async Task MarkOutboxEventsSyncedAsync(IReadOnlyCollection<string> idempotencyKeys, DateTimeOffset syncedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        foreach (var key in idempotencyKeys)
        {
            await connection.ExecuteAsync(
                "update sync_outbox set status = 'Synced', synced_at_utc = $at, last_error = null where idempotency_key = $key;",
                cancellationToken, ("$at", syncedAtUtc), ("$key", key));
        }

        await transaction.CommitAsync(cancellationToken);
    }

    public Task MarkOutboxEventsFailedAsync(Guid sessionId, string error, CancellationToken cancellationToken = default)
        => MarkFailedAsync("session_id = $key", sessionId, error, cancellationToken);

    public Task MarkOutboxEventsFailedForStoreAsync(Guid storeId, string error, CancellationToken cancellationToken = default)
        => MarkFailedAsync("store_id = $key", storeId, error, cancellationToken);

    private async Task MarkFailedAsync(string filter, Guid key, string error, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await connection.ExecuteAsync(
            $"update sync_outbox set status = 'Failed', last_error = $error where {filter} and status <> 'Synced';",
            cancellationToken, ("$key", key), ("$error", error));
    }

    public async Task AddAuditEventAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await InsertAuditAsync(connection, auditEvent, cancellationToken);
    }

    /// <summary>The favourite mark and the picture are kept on the product row itself.</summary>
    public async Task SetProductPresentationAsync(Guid productId, bool isFavorite, string? imagePath, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await connection.ExecuteAsync(
            "update products set is_favorite = $favorite, image_path = $image where id = $id;",
            cancellationToken, ("$id", productId), ("$favorite", isFavorite), ("$image", imagePath));
    }

    /// <summary>Empties every table of the local database, the sync queue included.</summary>
    public async Task ResetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        var tables = await connection.QueryAsync(
            "select name from sqlite_master where type = 'table' and name not like 'sqlite%';", r => r.GetString(0), cancellationToken);
        await using var transaction = connection.BeginTransaction();
        foreach (var table in tables)
        {
            await connection.ExecuteAsync($"delete from \"{table}\";", cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }

    internal static Task InsertOutboxAsync(SqliteConnection connection, SyncOutboxEvent e, CancellationToken cancellationToken)
        => connection.ExecuteAsync(
            """
            insert into sync_outbox(id, store_id, session_id, type, aggregate_type, aggregate_id, payload_json, idempotency_key, status, created_at_utc)
            values($id, $store, $session, $type, $aggregateType, $aggregateId, $payload, $key, $status, $created);
            """,
            cancellationToken, ("$id", e.Id), ("$store", e.StoreId), ("$session", e.SessionId), ("$type", e.Type), ("$aggregateType", e.AggregateType), ("$aggregateId", e.AggregateId),
            ("$payload", e.PayloadJson), ("$key", e.IdempotencyKey), ("$status", e.Status), ("$created", e.CreatedAtUtc));

    internal static Task InsertAuditAsync(SqliteConnection connection, AuditEvent a, CancellationToken cancellationToken)
        => connection.ExecuteAsync(
            """
            insert into audit_events(id, store_id, user_id, session_id, action, entity_type, entity_id, occurred_at_utc, payload_json, previous_hash, hash)
            values($id, $store, $user, $session, $action, $entityType, $entityId, $at, $payload, $previous, $hash);
            """,
            cancellationToken, ("$id", a.Id), ("$store", a.StoreId), ("$user", a.UserId), ("$session", a.SessionId), ("$action", a.Action), ("$entityType", a.EntityType),
            ("$entityId", a.EntityId), ("$at", a.OccurredAtUtc), ("$payload", a.PayloadJson), ("$previous", a.PreviousHash), ("$hash", a.Hash));
}

using System.Text.Json;
using LandeVio.Application.Sales;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sync;
using Microsoft.Data.Sqlite;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// The till's sales in the local database, with the stock movements and audit events that came
/// with them, and the sync queue's clean-up.
/// </summary>
public sealed class SqliteSalesJournal : ILocalSalesJournal
{
    private readonly string _connectionString;

    public SqliteSalesJournal(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<IReadOnlyList<SaleTransaction>> LoadSalesAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        var store = ("$store", (object?)storeId);
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        var lines = (await connection.QueryAsync(
            """
            select l.sale_id, l.id, l.product_id, l.product_name_ru, l.unit, l.quantity, l.quantity_base, l.unit_price, s.currency, l.kind, l.source_sale_line_id, l.refunded_quantity, l.stock_location
            from sale_lines l join sales s on s.id = l.sale_id where s.store_id = $store order by l.rowid;
            """,
            r => (Sale: r.Id(0), Line: new SaleLine(r.Id(1), r.Id(2), r.GetString(3), r.Kind<UnitKind>(4), r.Amount(5), r.Amount(6), r.Money(7, 8), r.Kind<SaleLineKind>(9))
            {
                SourceSaleLineId = r.NullableId(10),
                RefundedQuantity = r.Amount(11),
                StockLocation = r.Kind<StockLocation>(12)
            }),
            cancellationToken, store)).ToLookup(x => x.Sale, x => x.Line);
        return await connection.QueryAsync(
            """
            select id, store_id, cashier_id, session_id, completed_at_utc, subtotal, discount, discount_reason, discount_user_id, paid, total, currency
            from sales where store_id = $store order by completed_at_utc;
            """,
            r => new SaleTransaction(r.Id(0), r.Id(1), r.Id(2), r.Id(3), r.Time(4), lines[r.Id(0)].ToList(), r.Money(5, 11),
                r.IsDBNull(7) ? null : new Discount(r.Amount(6), r.GetString(7), r.NullableId(8) ?? Guid.Empty), r.Money(9, 11), r.Money(10, 11)),
            cancellationToken, store);
    }

    /// <summary>
    /// One transaction: the sale with its lines, the movements (each one also changes its lot's
    /// quantity), the audit events, and the sale queued for the next sync.
    /// </summary>
    public async Task RecordSaleAsync(
        SaleTransaction sale,
        IReadOnlyCollection<InventoryMovement> movements,
        IReadOnlyCollection<AuditEvent> auditEvents,
        CancellationToken cancellationToken = default)
    {
        var currency = sale.Total.Currency;
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(
            """
            insert into sales(id, store_id, cashier_id, session_id, completed_at_utc, subtotal, discount, discount_reason, discount_user_id, paid, total, currency)
            values($id, $store, $cashier, $session, $completed, $subtotal, $discount, $reason, $discountUser, $paid, $total, $currency);
            """,
            cancellationToken, ("$id", sale.Id), ("$store", sale.StoreId), ("$cashier", sale.CashierId), ("$session", sale.SessionId), ("$completed", sale.CompletedAtUtc),
            ("$subtotal", sale.Subtotal.Amount), ("$discount", sale.Discount?.Amount ?? 0m), ("$reason", sale.Discount?.Reason), ("$discountUser", sale.Discount?.UserId),
            ("$paid", sale.Paid.Amount), ("$total", sale.Total.Amount), ("$currency", currency));
        foreach (var line in sale.Lines)
        {
            await connection.ExecuteAsync(
                """
                insert into sale_lines(id, sale_id, product_id, product_name_ru, unit, quantity, quantity_base, unit_price, kind, source_sale_line_id, refunded_quantity, stock_location)
                values($id, $sale, $product, $name, $unit, $quantity, $quantityBase, $price, $kind, $source, $refunded, $location);
                """,
                cancellationToken, ("$id", line.Id), ("$sale", sale.Id), ("$product", line.ProductId), ("$name", line.ProductNameRu), ("$unit", line.Unit), ("$quantity", line.Quantity),
                ("$quantityBase", line.QuantityBase), ("$price", line.UnitPrice.Amount), ("$kind", line.Kind), ("$source", line.SourceSaleLineId), ("$refunded", line.RefundedQuantity),
                ("$location", line.StockLocation));
        }

        movements = await LotMovementsAsync(connection, sale, movements, cancellationToken);
        foreach (var movement in movements)
        {
            await connection.ExecuteAsync(
                """
                insert into inventory_movements(id, store_id, product_id, lot_id, quantity_base, reason, sale_id, user_id, occurred_at_utc, note)
                values($id, $store, $product, $lot, $quantity, $reason, $sale, $user, $at, $note);
                """,
                cancellationToken, ("$id", movement.Id), ("$store", movement.StoreId), ("$product", movement.ProductId), ("$lot", movement.LotId), ("$quantity", movement.QuantityBase),
                ("$reason", movement.Reason), ("$sale", movement.SaleId), ("$user", movement.UserId), ("$at", movement.OccurredAtUtc), ("$note", movement.Note));
            foreach (var quantity in await connection.QueryAsync("select quantity_base from inventory_lots where id = $lot;", r => r.Amount(0), cancellationToken, ("$lot", movement.LotId)))
            {
                await connection.ExecuteAsync(
                    "update inventory_lots set quantity_base = $quantity where id = $lot;",
                    cancellationToken, ("$lot", movement.LotId), ("$quantity", quantity + movement.QuantityBase));
            }
        }

        foreach (var auditEvent in auditEvents)
        {
            await SqliteLocalLandeVioStore.InsertAuditAsync(connection, auditEvent, cancellationToken);
        }

        await SqliteLocalLandeVioStore.InsertOutboxAsync(connection, new SyncOutboxEvent(
            Guid.NewGuid(), sale.StoreId, sale.SessionId, SyncEventType.InventoryChanged, nameof(SaleTransaction), sale.Id,
            JsonSerializer.Serialize(new { sale.StoreId, Sale = sale, Movements = movements }), $"sale-{sale.Id:N}", SyncEventStatus.Pending, DateTimeOffset.UtcNow), cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The till's checkout hands one movement per line with no lot or store, in the line's unit
    /// (InventoryService.SaleStock). The cart has already taken that line from the product's lots
    /// first to expire, or put a return back into its latest lot; the same lots are taken here, in
    /// base units, for the sale's store. Movements that name their lot stay as they are.
    /// </summary>
    private static async Task<IReadOnlyCollection<InventoryMovement>> LotMovementsAsync(
        SqliteConnection connection, SaleTransaction sale, IReadOnlyCollection<InventoryMovement> movements, CancellationToken cancellationToken)
    {
        if (movements.All(movement => movement.LotId is not null)) return movements;
        var lots = await connection.QueryAsync(
            "select id, product_id, expiration_date, quantity_base, received_at_utc from inventory_lots where store_id = $store;",
            r => (Id: r.Id(0), ProductId: r.Id(1), Expires: r.Day(2), Quantity: r.Amount(3), Received: r.Time(4)), cancellationToken, ("$store", sale.StoreId));
        var left = lots.ToDictionary(lot => lot.Id, lot => lot.Quantity);
        var today = DateOnly.FromDateTime(sale.CompletedAtUtc.UtcDateTime);
        var lines = sale.Lines.Where(line => line.IsNetworkCompatible).ToList();
        var result = new List<InventoryMovement>();
        foreach (var movement in movements)
        {
            var line = movement.LotId is null ? lines.FirstOrDefault(x => x.ProductId == movement.ProductId) : null;
            if (line is null)
            {
                result.Add(movement);
                continue;
            }

            lines.Remove(line);
            var productLots = lots.Where(lot => lot.ProductId == line.ProductId).ToList();
            var taken = new List<(Guid Lot, decimal Quantity)>();
            if (line.Kind == SaleLineKind.Return)
            {
                taken.AddRange(productLots.OrderByDescending(lot => lot.Received).Take(1).Select(lot => (lot.Id, line.QuantityBase)));
            }
            else
            {
                var remaining = line.QuantityBase;
                foreach (var lot in productLots.Where(lot => left[lot.Id] > 0 && !(lot.Expires < today)).OrderBy(lot => lot.Expires ?? DateOnly.MaxValue).ThenBy(lot => lot.Received))
                {
                    if (remaining <= 0) break;
                    var take = Math.Min(left[lot.Id], remaining);
                    remaining -= take;
                    taken.Add((lot.Id, -take));
                }
            }

            foreach (var (lotId, quantity) in taken)
            {
                left[lotId] += quantity;
                result.Add(movement with
                {
                    Id = Guid.NewGuid(),
                    StoreId = sale.StoreId,
                    LotId = lotId,
                    QuantityBase = quantity,
                    Reason = line.Kind switch
                    {
                        SaleLineKind.Return => InventoryMovementReason.CustomerReturn,
                        SaleLineKind.OwnerWithdrawal => InventoryMovementReason.OwnerWithdrawal,
                        _ => movement.Reason
                    },
                    SaleId = sale.Id,
                    UserId = sale.CashierId,
                    Note = line.Kind == SaleLineKind.Return ? "Customer return" : movement.Note
                });
            }
        }

        return result;
    }

    /// <summary>Drops the store's synced outbox events that were synced before the given time.</summary>
    public async Task PruneSyncedOutboxAsync(Guid storeId, DateTimeOffset syncedBeforeUtc, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await connection.ExecuteAsync(
            "delete from sync_outbox where store_id = $store and status = 'Synced' and synced_at_utc < $before;",
            cancellationToken, ("$store", storeId), ("$before", syncedBeforeUtc));
    }
}

using LandeVio.Application.Finance;
using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using Microsoft.Data.Sqlite;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// The till's day-to-day records in the local database: customers and their debts, finance
/// entries, supplier payables, transfers, product edits, visitor counts and return requests.
/// </summary>
public sealed class SqliteOperationalStore
{
    private readonly string _connectionString;

    public SqliteOperationalStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await connection.ExecuteAsync(sql, cancellationToken, parameters);
    }

    private async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        return await connection.QueryAsync(sql, map, cancellationToken, parameters);
    }

    // Customers

    public Task UpsertCustomerAsync(Customer customer, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            """
            insert into customers(id, store_id, name, phone, note, loyalty_points, created_at_utc, is_active)
            values($id, $store, $name, $phone, $note, $points, $created, 1)
            on conflict(id) do update set name = excluded.name, phone = excluded.phone, note = excluded.note, loyalty_points = excluded.loyalty_points;
            """,
            cancellationToken, ("$id", customer.Id), ("$store", customer.StoreId), ("$name", customer.Name), ("$phone", customer.Phone), ("$note", customer.Note),
            ("$points", customer.LoyaltyPoints), ("$created", customer.CreatedAtUtc));

    /// <summary>Active customers only; a deactivated one keeps its row for the documents that name it.</summary>
    public Task<IReadOnlyList<Customer>> ListCustomersAsync(Guid storeId, CancellationToken cancellationToken = default)
        => QueryAsync(
            "select id, store_id, name, phone, note, loyalty_points, created_at_utc from customers where store_id = $store and is_active = 1 order by name;",
            r => new Customer(r.Id(0), r.Id(1), r.GetString(2), r.Text(3), r.Text(4), r.GetInt32(5), r.Time(6)), cancellationToken, ("$store", storeId));

    public Task DeactivateCustomerAsync(Guid storeId, Guid customerId, CancellationToken cancellationToken = default)
        => ExecuteAsync("update customers set is_active = 0 where store_id = $store and id = $id;", cancellationToken, ("$store", storeId), ("$id", customerId));

    public Task DeleteCustomerAsync(Guid customerId, CancellationToken cancellationToken = default)
        => ExecuteAsync("delete from customers where id = $id;", cancellationToken, ("$id", customerId));

    // Customer debts

    public Task UpsertCustomerDebtAsync(CustomerDebtAccount debt, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            """
            insert or replace into customer_debts(id, store_id, sale_id, customer_id, debtor_name, debtor_phone, original_amount, paid_amount, remaining_amount, currency, created_at_utc, closed_at_utc, created_by_user_id)
            values($id, $store, $sale, $customer, $name, $phone, $original, $paid, $remaining, $currency, $created, $closed, $user);
            """,
            cancellationToken, ("$id", debt.Id), ("$store", debt.StoreId), ("$sale", debt.SaleId), ("$customer", debt.CustomerId), ("$name", debt.DebtorName), ("$phone", debt.DebtorPhone),
            ("$original", debt.OriginalAmount.Amount), ("$paid", debt.PaidAmount.Amount), ("$remaining", debt.RemainingAmount.Amount), ("$currency", debt.OriginalAmount.Currency),
            ("$created", debt.CreatedAtUtc), ("$closed", debt.SettledAtUtc), ("$user", debt.UserId ?? Guid.Empty));

    public Task<IReadOnlyList<CustomerDebtAccount>> ListCustomerDebtsAsync(Guid storeId, CancellationToken cancellationToken = default)
        => QueryAsync(
            """
            select id, store_id, sale_id, customer_id, debtor_name, debtor_phone, original_amount, paid_amount, remaining_amount, currency, created_at_utc, closed_at_utc, created_by_user_id
            from customer_debts where store_id = $store order by created_at_utc desc;
            """,
            r => new CustomerDebtAccount(r.Id(0), r.Id(1), r.Id(2), r.NullableId(3), r.GetString(4), r.Text(5), r.Money(6, 9), r.Money(7, 9), r.Money(8, 9), r.Time(10), r.NullableTime(11),
                r.Id(12) is var user && user != Guid.Empty ? user : null),
            cancellationToken, ("$store", storeId));

    /// <summary>
    /// Records the payment and brings the debt up to date: what is paid is the sum of the debt's
    /// payments, so a debt saved with its first payment already counted is not reduced twice. A
    /// payment larger than what remains is refused, and then nothing is written.
    /// </summary>
    public async Task AddCustomerDebtPaymentAsync(CustomerDebtPayment payment, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var debts = await connection.QueryAsync(
            "select original_amount, (select group_concat(amount, ' ') from customer_debt_payments where debt_id = $id) from customer_debts where id = $id;",
            r => (Original: r.Amount(0), Paid: Sum(r.Text(1))), cancellationToken, ("$id", payment.DebtId));
        await connection.ExecuteAsync(
            "insert into customer_debt_payments(id, store_id, debt_id, amount, currency, occurred_at_utc, user_id, note) values($id, $store, $debt, $amount, $currency, $at, $user, $note);",
            cancellationToken, ("$id", payment.Id), ("$store", payment.StoreId), ("$debt", payment.DebtId), ("$amount", payment.Amount.Amount), ("$currency", payment.Amount.Currency),
            ("$at", payment.OccurredAtUtc), ("$user", payment.UserId), ("$note", payment.Note));
        foreach (var debt in debts)
        {
            var (paid, due, settled) = DebtLedger.ApplyPayment(debt.Original, debt.Paid, payment.Amount.Amount, payment.OccurredAtUtc);
            await connection.ExecuteAsync(
                "update customer_debts set paid_amount = $paid, remaining_amount = $due, closed_at_utc = $settled where id = $id;",
                cancellationToken, ("$id", payment.DebtId), ("$paid", paid), ("$due", due), ("$settled", settled));
        }

        await transaction.CommitAsync(cancellationToken);
    }

    public Task<IReadOnlyList<CustomerDebtPayment>> ListCustomerDebtPaymentsAsync(Guid storeId, Guid debtId, CancellationToken cancellationToken = default)
        => QueryAsync(
            "select id, store_id, debt_id, amount, currency, occurred_at_utc, user_id, note from customer_debt_payments where store_id = $store and debt_id = $debt order by occurred_at_utc;",
            r => new CustomerDebtPayment(r.Id(0), r.Id(1), r.Id(2), r.Money(3, 4), r.Time(5), r.NullableId(6) ?? Guid.Empty, r.Text(7)),
            cancellationToken, ("$store", storeId), ("$debt", debtId));

    // Finance entries

    public Task AddFinanceEntryAsync(FinanceEntry entry, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            "insert or replace into finance_entries(id, store_id, kind, category, amount, currency, note, occurred_at_utc, user_id) values($id, $store, $kind, $category, $amount, $currency, $note, $at, $user);",
            cancellationToken, ("$id", entry.Id), ("$store", entry.StoreId), ("$kind", entry.Kind), ("$category", entry.Category), ("$amount", entry.Amount.Amount),
            ("$currency", entry.Amount.Currency), ("$note", entry.Note), ("$at", entry.OccurredAtUtc), ("$user", entry.UserId));

    /// <summary>Entries from fromUtc to toUtc, both included.</summary>
    public Task<IReadOnlyList<FinanceEntry>> ListFinanceEntriesAsync(Guid storeId, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken cancellationToken = default)
        => QueryAsync(
            """
            select id, store_id, kind, category, amount, currency, note, occurred_at_utc, user_id from finance_entries
            where store_id = $store and occurred_at_utc >= $from and occurred_at_utc <= $to order by occurred_at_utc;
            """,
            r => new FinanceEntry(r.Id(0), r.Id(1), r.Kind<FinanceEntryKind>(2), r.GetString(3), r.Money(4, 5), r.Text(6), r.Time(7), r.NullableId(8)),
            cancellationToken, ("$store", storeId), ("$from", fromUtc), ("$to", toUtc));

    public Task DeleteFinanceEntryAsync(Guid storeId, Guid entryId, CancellationToken cancellationToken = default)
        => ExecuteAsync("delete from finance_entries where store_id = $store and id = $id;", cancellationToken, ("$store", storeId), ("$id", entryId));

    // Supplier payables and payments

    public Task UpsertSupplierPayableAsync(SupplierPayable payable, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            """
            insert or replace into supplier_payables(id, store_id, supplier_id, purchase_invoice_id, original_amount, paid_amount, remaining_amount, currency, status, created_at_utc, note)
            values($id, $store, $supplier, $invoice, $original, $paid, $remaining, $currency, $status, $created, $note);
            """,
            cancellationToken, ("$id", payable.Id), ("$store", payable.StoreId), ("$supplier", payable.SupplierId), ("$invoice", payable.PurchaseInvoiceId),
            ("$original", payable.OriginalAmount.Amount), ("$paid", payable.PaidAmount.Amount), ("$remaining", payable.RemainingAmount.Amount), ("$currency", payable.OriginalAmount.Currency),
            ("$status", payable.Status), ("$created", payable.CreatedAtUtc), ("$note", payable.Note));

    public Task<IReadOnlyList<SupplierPayable>> ListSupplierPayablesAsync(Guid storeId, CancellationToken cancellationToken = default)
        => QueryAsync(
            """
            select id, store_id, supplier_id, purchase_invoice_id, original_amount, paid_amount, remaining_amount, currency, status, created_at_utc, note
            from supplier_payables where store_id = $store order by created_at_utc desc;
            """,
            r => new SupplierPayable(r.Id(0), r.Id(1), r.Id(2), r.Id(3), r.Money(4, 7), r.Money(5, 7), r.Money(6, 7), r.Kind<InvoicePaymentStatus>(8), r.Time(9), r.Text(10)),
            cancellationToken, ("$store", storeId));

    /// <summary>
    /// Records the payment and brings the payable of the same supplier and invoice up to date, the
    /// same way as a customer debt: paid is the sum of that invoice's payments.
    /// </summary>
    public async Task AddSupplierPaymentAsync(SupplierPayment payment, CancellationToken cancellationToken = default)
    {
        var key = new (string, object?)[] { ("$store", payment.StoreId), ("$supplier", payment.SupplierId), ("$invoice", payment.PurchaseInvoiceId) };
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var payables = await connection.QueryAsync(
            """
            select id, original_amount, (select group_concat(amount, ' ') from supplier_payments
                where store_id = $store and supplier_id = $supplier and purchase_invoice_id = $invoice)
            from supplier_payables where store_id = $store and supplier_id = $supplier and purchase_invoice_id = $invoice order by created_at_utc limit 1;
            """,
            r => (Id: r.Id(0), Original: r.Amount(1), Paid: Sum(r.Text(2))), cancellationToken, key);
        await connection.ExecuteAsync(
            """
            insert into supplier_payments(id, store_id, supplier_id, purchase_invoice_id, amount, currency, occurred_at_utc, user_id, note)
            values($id, $store, $supplier, $invoice, $amount, $currency, $at, $user, $note);
            """,
            cancellationToken, [.. key, ("$id", payment.Id), ("$amount", payment.Amount.Amount), ("$currency", payment.Amount.Currency), ("$at", payment.OccurredAtUtc), ("$user", payment.UserId), ("$note", payment.Note)]);
        foreach (var payable in payables)
        {
            var (paid, due, _) = DebtLedger.ApplyPayment(payable.Original, payable.Paid, payment.Amount.Amount, payment.OccurredAtUtc);
            var status = due <= 0m ? InvoicePaymentStatus.Paid : InvoicePaymentStatus.Partial;
            await connection.ExecuteAsync(
                "update supplier_payables set paid_amount = $paid, remaining_amount = $due, status = $status where id = $id;",
                cancellationToken, ("$id", payable.Id), ("$paid", paid), ("$due", due), ("$status", status));
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>A supplier's payments, newest first; with an invoice id, only that invoice's.</summary>
    public Task<IReadOnlyList<SupplierPayment>> ListSupplierPaymentsAsync(Guid storeId, Guid supplierId, Guid? purchaseInvoiceId, CancellationToken cancellationToken = default)
        => QueryAsync(
            """
            select id, store_id, supplier_id, purchase_invoice_id, amount, currency, occurred_at_utc, user_id, note from supplier_payments
            where store_id = $store and supplier_id = $supplier and ($invoice is null or purchase_invoice_id = $invoice) order by occurred_at_utc desc;
            """,
            r => new SupplierPayment(r.Id(0), r.Id(1), r.Id(2), r.Id(3), r.Money(4, 5), r.Time(6), r.NullableId(7) ?? Guid.Empty, r.Text(8)),
            cancellationToken, ("$store", storeId), ("$supplier", supplierId), ("$invoice", purchaseInvoiceId));

    /// <summary>Amounts stored as text, joined by spaces, added up exactly.</summary>
    private static decimal Sum(string? amounts)
        => amounts is null ? 0m : amounts.Split(' ').Sum(x => decimal.Parse(x, System.Globalization.CultureInfo.InvariantCulture));

    // Stock transfers

    public async Task UpsertTransferAsync(StockTransfer transfer, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await WriteTransferAsync(connection, transfer, cancellationToken);
    }

    public async Task<IReadOnlyList<StockTransfer>> ListTransfersAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        return await ReadTransfersAsync(connection, storeId, cancellationToken);
    }

    internal static Task WriteTransferAsync(SqliteConnection connection, StockTransfer t, CancellationToken cancellationToken)
        => connection.ExecuteAsync(
            """
            insert or replace into stock_transfers(id, store_id, product_id, product_name_ru, from_location, to_location, quantity_base, status, created_at_utc, created_by_user_id, completed_at_utc)
            values($id, $store, $product, $name, $from, $to, $quantity, $status, $created, $user, $completed);
            """,
            cancellationToken, ("$id", t.Id), ("$store", t.StoreId), ("$product", t.ProductId), ("$name", t.ProductNameRu), ("$from", t.FromLocation), ("$to", t.ToLocation),
            ("$quantity", t.QuantityBase), ("$status", t.Status), ("$created", t.CreatedAtUtc), ("$user", t.CreatedByUserId), ("$completed", t.CompletedAtUtc));

    internal static async Task<IReadOnlyList<StockTransfer>> ReadTransfersAsync(SqliteConnection connection, Guid storeId, CancellationToken cancellationToken)
        => await connection.QueryAsync(
            """
            select id, store_id, product_id, product_name_ru, from_location, to_location, quantity_base, status, created_at_utc, created_by_user_id, completed_at_utc
            from stock_transfers where store_id = $store order by created_at_utc desc;
            """,
            r => new StockTransfer(r.Id(0), r.Id(1), r.Id(2), r.GetString(3), r.Kind<StockLocation>(4), r.Kind<StockLocation>(5), r.Amount(6), r.Kind<TransferStatus>(7), r.Time(8), r.NullableId(9), r.NullableTime(10)),
            cancellationToken, ("$store", storeId));

    // Products and suppliers

    public async Task SaveProductAsync(Product product, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteRows.OpenAsync(_connectionString, cancellationToken);
        await using var transaction = connection.BeginTransaction();
        await WriteProductAsync(connection, product, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    internal static Task WriteSupplierAsync(SqliteConnection connection, Supplier s, CancellationToken cancellationToken)
        => connection.ExecuteAsync(
            "insert or replace into suppliers(id, store_id, name, phone, contact_person, note) values($id, $store, $name, $phone, $contact, $note);",
            cancellationToken, ("$id", s.Id), ("$store", s.StoreId), ("$name", s.Name), ("$phone", s.Phone), ("$contact", s.ContactPerson), ("$note", s.Note));

    /// <summary>The product row and its units; the units stored before are replaced.</summary>
    internal static async Task WriteProductAsync(SqliteConnection connection, Product p, CancellationToken cancellationToken)
    {
        await connection.ExecuteAsync(
            """
            insert or replace into products(id, store_id, sku, name_ru, barcode, base_unit, base_price, currency, manufacturer, is_favorite, image_path, category,
                purchase_price, purchase_currency, sale_price, sale_currency, target_markup_percent)
            values($id, $store, $sku, $name, $barcode, $unit, $price, $currency, $manufacturer, $favorite, $image, $category,
                $purchase, $purchaseCurrency, $sale, $saleCurrency, $markup);
            delete from product_units where product_id = $id;
            """,
            cancellationToken, ("$id", p.Id), ("$store", p.StoreId), ("$sku", p.Sku), ("$name", p.NameRu), ("$barcode", p.Barcode), ("$unit", p.BaseUnit),
            ("$price", p.BasePrice.Amount), ("$currency", p.BasePrice.Currency), ("$manufacturer", p.Manufacturer ?? ""), ("$favorite", p.IsFavorite), ("$image", p.ImagePath),
            ("$category", p.Category), ("$purchase", p.PurchasePrice.Currency is null ? null : p.PurchasePrice.Amount), ("$purchaseCurrency", p.PurchasePrice.Currency),
            ("$sale", p.SalePrice?.Amount), ("$saleCurrency", p.SalePrice?.Currency), ("$markup", p.TargetMarkupPercent));
        foreach (var u in p.Units)
        {
            await connection.ExecuteAsync(
                """
                insert or replace into product_units(id, product_id, unit, display_name_ru, factor_to_base, is_sellable, unit_price, currency)
                values($id, $product, $unit, $name, $factor, $sellable, $price, $currency);
                """,
                cancellationToken, ("$id", u.Id), ("$product", p.Id), ("$unit", u.Unit), ("$name", u.DisplayNameRu), ("$factor", u.FactorToBase), ("$sellable", u.IsSellable),
                ("$price", u.Price.Amount), ("$currency", u.Price.Currency));
        }
    }

    internal static async Task<IReadOnlyList<Product>> ReadProductsAsync(SqliteConnection connection, Guid storeId, CancellationToken cancellationToken)
    {
        var store = ("$store", (object?)storeId);
        var units = (await connection.QueryAsync(
            """
            select u.id, u.product_id, u.unit, u.display_name_ru, u.factor_to_base, u.is_sellable, u.unit_price, u.currency
            from product_units u join products p on p.id = u.product_id where p.store_id = $store order by u.rowid;
            """,
            r => new ProductUnit(r.Id(0), r.Id(1), r.Kind<UnitKind>(2), r.GetString(3), r.Amount(4), r.Flag(5), r.Money(6, 7)), cancellationToken, store)).ToLookup(u => u.ProductId);
        return await connection.QueryAsync(
            """
            select id, store_id, sku, name_ru, barcode, base_unit, base_price, currency, manufacturer, is_favorite, image_path, category,
                purchase_price, purchase_currency, sale_price, sale_currency, target_markup_percent
            from products p where p.store_id = $store order by name_ru;
            """,
            r => new Product(r.Id(0), r.Id(1), r.GetString(2), r.GetString(3), r.Text(4), r.Kind<UnitKind>(5), r.Money(6, 7), r.GetString(8) is { Length: > 0 } maker ? maker : null, units[r.Id(0)].ToList())
            {
                IsFavorite = r.Flag(9),
                ImagePath = r.Text(10),
                Category = r.Text(11),
                PurchasePrice = r.IsDBNull(12) ? default : r.Money(12, 13),
                SalePrice = r.IsDBNull(14) ? null : r.Money(14, 15),
                TargetMarkupPercent = r.Amount(16)
            },
            cancellationToken, store);
    }

    // Visitor counts and return requests

    /// <summary>The row holds the hour's whole count, so writing it again replaces it.</summary>
    public Task UpsertVisitorHourAsync(Guid storeId, DateTimeOffset hourUtc, int visitorsIn, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            """
            insert into visitor_hourly(store_id, hour_utc, visitors_in, updated_at_utc) values($store, $hour, $visitors, $now)
            on conflict(store_id, hour_utc) do update set visitors_in = excluded.visitors_in, updated_at_utc = excluded.updated_at_utc;
            """,
            cancellationToken, ("$store", storeId), ("$hour", hourUtc), ("$visitors", visitorsIn), ("$now", DateTimeOffset.UtcNow));

    public Task<IReadOnlyList<VisitorHourPoint>> ListVisitorHoursAsync(Guid storeId, DateTimeOffset fromUtc, CancellationToken cancellationToken = default)
        => QueryAsync(
            "select hour_utc, visitors_in from visitor_hourly where store_id = $store and hour_utc >= $from order by hour_utc;",
            r => new VisitorHourPoint(r.Time(0), r.GetInt32(1)), cancellationToken, ("$store", storeId), ("$from", fromUtc));

    /// <summary>A cashier's request that an administrator return a sale; it waits as Pending.</summary>
    public Task CreateReturnRequestAsync(Guid storeId, Guid userId, Guid saleId, string reason, CancellationToken cancellationToken = default)
        => ExecuteAsync(
            "insert into return_requests(id, store_id, user_id, sale_id, reason, status, created_at_utc) values($id, $store, $user, $sale, $reason, 'Pending', $now);",
            cancellationToken, ("$id", Guid.NewGuid()), ("$store", storeId), ("$user", userId), ("$sale", saleId), ("$reason", reason), ("$now", DateTimeOffset.UtcNow));
}

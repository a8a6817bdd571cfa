/*
 * Defines the SQLite schema as one ordered list of SQL statements that must run in list order
 * against a store database. The first statement switches the journal to write-ahead logging. The
 * rest create each table with create table if not exists and widen tables with alter table add
 * column. Every table is keyed by a text id, except visitor_hourly, face_templates,
 * face_attendance and sync_checkpoints, which use their own keys. No foreign keys are declared, so
 * links such as product_id, sale_id or invoice_id are upheld only by the code that writes rows.
 * Amounts, prices, quantities and timestamps are text columns, while flags and counters are
 * integers.
 */
namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// Holds no state beyond the read-only statement list. Because create table if not exists leaves an
/// existing table untouched, a column written only into a create statement reaches new databases
/// alone. An existing database gets that column only from an alter statement placed after the
/// table's create. SQLite accepts a not null column added by alter only when it has a non-null
/// default. That is why columns such as unit_price, refunded_quantity, target_markup_percent and
/// stock_location carry defaults like '0', 'TJS' or 'Floor'. Existing rows take that default when
/// the column is added.
/// </summary>
public static class SqliteSchema
{

    /// <summary>
    /// Several alter statements repeat columns already in their table's create, and SQLite rejects
    /// adding a column that exists. On a new database, products is created with is_favorite, then
    /// the alter for is_favorite fails as a duplicate. On a database whose products table lacked
    /// is_favorite, the create is skipped and the alter adds it with every row set to 0. Alters
    /// such as purchase_price on products appear in no create, so they succeed once and fail on
    /// each later run. A runner must therefore go on past a failed alter, or later tables go
    /// uncreated. Inserts that repeat a sync_outbox idempotency_key are rejected. So are duplicate
    /// (store_id, hour_utc) or (user_id, day) pairs.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        """
        pragma journal_mode = wal;
        """,
        """
        create table if not exists products(
            id text primary key,
            store_id text not null,
            sku text not null,
            name_ru text not null,
            barcode text,
            base_unit text not null,
            base_price text not null,
            currency text not null,
            manufacturer text not null,
            is_favorite integer not null default 0,
            image_path text,
            category text
        );
        """,
        "alter table products add column is_favorite integer not null default 0;",
        "alter table products add column image_path text;",
        "alter table products add column category text;",

        """
        create table if not exists product_units(
            id text primary key,
            product_id text not null,
            unit text not null,
            display_name_ru text not null,
            factor_to_base text not null,
            is_sellable integer not null,
            unit_price text not null default '0',
            currency text not null default 'TJS'
        );
        """,
        "alter table product_units add column unit_price text not null default '0';",
        "alter table product_units add column currency text not null default 'TJS';",

        """
        create table if not exists suppliers(
            id text primary key,
            store_id text not null,
            name text not null,
            phone text,
            contact_person text
        );
        """,

        """
        create table if not exists supplier_catalog_items(
            id text primary key,
            store_id text not null,
            supplier_id text not null,
            product_id text not null,
            product_name_ru text not null,
            purchase_price text not null,
            currency text not null,
            is_active integer not null
        );
        """,

        """
        create table if not exists inventory_lots(
            id text primary key,
            store_id text not null,
            product_id text not null,
            batch_number text,
            expiration_date text,
            quantity_base text not null,
            unit_cost text not null,
            currency text not null,
            received_at_utc text not null
        );
        """,

        """
        create table if not exists purchase_invoices(
            id text primary key,
            store_id text not null,
            supplier_id text not null,
            number text not null,
            invoice_date text not null,
            created_at_utc text not null
        );
        """,

        """
        create table if not exists purchase_invoice_lines(
            id text primary key,
            invoice_id text not null,
            product_id text not null,
            batch_number text,
            expiration_date text,
            quantity_base text not null,
            unit_cost text not null,
            unit_cost_currency text not null,
            sale_price text not null default '0',
            sale_price_currency text not null default 'TJS'
        );
        """,
        "alter table purchase_invoice_lines add column sale_price text not null default '0';",
        "alter table purchase_invoice_lines add column sale_price_currency text not null default 'TJS';",

        """
        create table if not exists users(
            id text primary key,
            store_id text not null,
            user_name text not null,
            display_name text not null,
            role text not null,
            is_active integer not null,
            password_hash text not null
        );
        """,

        """
        create table if not exists audit_events(
            id text primary key,
            store_id text not null,
            user_id text,
            session_id text,
            action text not null,
            entity_type text not null,
            entity_id text,
            occurred_at_utc text not null,
            payload_json text not null,
            previous_hash text,
            hash text not null
        );
        """,

        """
        create table if not exists sync_outbox(
            id text primary key,
            store_id text not null,
            session_id text not null,
            type text not null,
            aggregate_type text not null,
            aggregate_id text not null,
            payload_json text not null,
            idempotency_key text not null unique,
            status text not null,
            created_at_utc text not null,
            synced_at_utc text,
            last_error text
        );
        """,

        """
        create table if not exists sales(
            id text primary key,
            store_id text not null,
            cashier_id text not null,
            session_id text not null,
            completed_at_utc text not null,
            subtotal text not null,
            discount text not null,
            discount_reason text,
            paid text not null,
            total text not null,
            currency text not null
        );
        """,

        """
        create table if not exists sale_lines(
            id text primary key,
            sale_id text not null,
            product_id text not null,
            product_name_ru text not null,
            unit text not null,
            quantity text not null,
            quantity_base text not null,
            unit_price text not null,
            kind text not null,
            source_sale_line_id text,
            refunded_quantity text not null default '0'
        );
        """,
        "alter table sale_lines add column source_sale_line_id text;",
        "alter table sale_lines add column refunded_quantity text not null default '0';",

        """
        create table if not exists inventory_movements(
            id text primary key,
            store_id text not null,
            product_id text not null,
            lot_id text,
            quantity_base text not null,
            reason text not null,
            sale_id text,
            user_id text,
            occurred_at_utc text not null,
            note text not null
        );
        """,

        """
        create table if not exists inventory_reconciliations(
            id text primary key,
            store_id text not null,
            product_id text not null,
            local_quantity_base text not null,
            server_quantity_base text not null,
            reason text not null,
            created_at_utc text not null
        );
        """,

        """
        create table if not exists customers(
            id text primary key,
            store_id text not null,
            name text not null,
            phone text,
            note text,
            loyalty_points integer not null default 0,
            created_at_utc text not null
        );
        """,

        """
        create table if not exists finance_entries(
            id text primary key,
            store_id text not null,
            kind text not null,
            category text not null,
            amount text not null,
            currency text not null,
            note text,
            occurred_at_utc text not null,
            user_id text
        );
        """,

        """
        create table if not exists customer_debts(
            id text primary key,
            store_id text not null,
            sale_id text not null,
            customer_id text,
            debtor_name text not null,
            debtor_phone text,
            original_amount text not null,
            paid_amount text not null,
            remaining_amount text not null,
            currency text not null,
            created_at_utc text not null,
            closed_at_utc text,
            created_by_user_id text not null
        );
        """,

        """
        create table if not exists customer_debt_payments(
            id text primary key,
            store_id text not null,
            debt_id text not null,
            amount text not null,
            currency text not null,
            occurred_at_utc text not null,
            user_id text,
            note text
        );
        """,

        """
        create table if not exists supplier_payables(
            id text primary key,
            store_id text not null,
            supplier_id text not null,
            purchase_invoice_id text not null,
            original_amount text not null,
            paid_amount text not null,
            remaining_amount text not null,
            currency text not null,
            status text not null,
            created_at_utc text not null,
            note text
        );
        """,

        """
        create table if not exists supplier_payments(
            id text primary key,
            store_id text not null,
            supplier_id text not null,
            purchase_invoice_id text not null,
            amount text not null,
            currency text not null,
            occurred_at_utc text not null,
            user_id text,
            note text
        );
        """,

        """
        create table if not exists stock_transfers(
            id text primary key,
            store_id text not null,
            product_id text not null,
            product_name_ru text not null,
            from_location text not null,
            to_location text not null,
            quantity_base text not null,
            status text not null,
            created_at_utc text not null,
            created_by_user_id text,
            completed_at_utc text
        );
        """,

        """
        create table if not exists visitor_hourly(
            store_id text not null,
            hour_utc text not null,
            visitors_in integer not null,
            updated_at_utc text not null,
            primary key(store_id, hour_utc)
        );
        """,

        """
        create table if not exists face_templates(
            user_id text primary key,
            display_name text not null,
            samples blob not null,
            updated_at_utc text not null
        );
        """,

        """
        create table if not exists face_attendance(
            user_id text not null,
            day text not null,
            first_seen_utc text not null,
            last_seen_utc text not null,
            sightings integer not null default 0,
            primary key(user_id, day)
        );
        """,

        "alter table products add column purchase_price text;",
        "alter table products add column purchase_currency text;",
        "alter table products add column sale_price text;",
        "alter table products add column sale_currency text;",
        "alter table products add column target_markup_percent text not null default '0';",
        "alter table suppliers add column note text;",
        "alter table customers add column is_active integer not null default 1;",
        "alter table sales add column discount_user_id text;",
        "alter table sale_lines add column stock_location text not null default 'Floor';",

        """
        create table if not exists sync_checkpoints(
            store_id text primary key,
            last_pulled_at_utc text not null,
            server_time_utc text not null
        );
        """,

        """
        create table if not exists return_requests(
            id text primary key,
            store_id text not null,
            user_id text not null,
            sale_id text not null,
            reason text not null,
            status text not null,
            created_at_utc text not null
        );
        """
    ];
}

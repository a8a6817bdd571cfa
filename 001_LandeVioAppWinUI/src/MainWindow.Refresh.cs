/*
 * Rebuilds the window's bound row collections from in-memory lists of products, lots, transfers,
 * completed sales, suppliers and audit events. RefreshAll is the central pass. It filters and
 * pages the catalog, then fills the inventory, stock-location, cart, totals and audit rows, and
 * calls the supplier, payable, report and dashboard refreshers. Stock is worked out again on each
 * call: TotalStock sums lot quantities, and SalesFloorQuantity nets confirmed transfers against
 * sales. The supplier refresh keeps the previous selection by id before rebuilding item rows, and
 * the search handler reruns the item refresh with the new filter text.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.ProductPresentation;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Reports;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A null or whitespace filter turns off text matching, but the selected category still
    /// applies.
    /// </summary>
    private void RefreshAll(string? filter = null)
    {
        // A product passes if its Russian name, barcode or SKU matches the filter and it is in the
        // selected category; results are ordered by name.
        var filtered = products
            .Where(x => string.IsNullOrWhiteSpace(filter) || SearchMatches(x.NameRu, filter) || SearchMatches(x.Barcode, filter) || SearchMatches(x.Sku, filter))
            .Where(ProductMatchesSelectedCategory)
            .OrderBy(x => x.NameRu)
            .ToList();
        var searching = !string.IsNullOrWhiteSpace(filter);

        var floorRows = new List<(Product Product, decimal Quantity)>();
        var reserveRows = new List<(Product Product, decimal Quantity)>();
        // Each product goes into at most one list. For example, a product with total 10 and floor
        // 3 becomes a floor row of 3, and its reserve of 7 is not listed. A product with floor 0
        // and total 4 becomes a reserve row of 4.
        foreach (var product in filtered)
        {
            var floor = SalesFloorQuantity(product.Id);
            var total = TotalStock(product.Id);
            var reserve = total - floor;
            if (floor > 0m) floorRows.Add((product, floor));
            else if (reserve > 0m) reserveRows.Add((product, reserve));
        }

        var catalogRows = new List<(Product Product, decimal Quantity, bool Warehouse)>();
        catalogRows.AddRange(floorRows.Select(x => (x.Product, x.Quantity, false)));
        // Warehouse rows are added only while searching, or when no filtered product has floor
        // stock. Otherwise the catalog shows floor items only.
        if (searching || floorRows.Count == 0) catalogRows.AddRange(reserveRows.Select(x => (x.Product, x.Quantity, true)));
        // There is always at least one page. For example, 25 rows with a page size of 12 give
        // ceil(2.08) = 3 pages, and 0 rows give 1 page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(catalogRows.Count / (double)CatalogPageSize));
        // Clamping keeps catalogPage valid after the list shrinks. With pageCount 3, page 5
        // becomes 2, and an empty list shows "1 / 1".
        if (catalogPage >= pageCount) catalogPage = pageCount - 1;
        if (catalogPage < 0) catalogPage = 0;
        CatalogRows.Clear();
        foreach (var row in catalogRows.Skip(catalogPage * CatalogPageSize).Take(CatalogPageSize))
            CatalogRows.Add(ProductRow.From(row.Product, row.Quantity, row.Warehouse));
        RefreshExpiryReminderRows();
        if (CatalogPageText != null)
            CatalogPageText.Text = $"{catalogPage + 1} / {pageCount}";
        RefreshProductCatalog();
        InventoryRows.Clear();
        // Lots without an expiration date sort after all dated lots because they are keyed as
        // DateOnly.MaxValue.
        foreach (var lot in lots.OrderBy(x => x.ExpirationDate ?? DateOnly.MaxValue))
        {
            // Single throws unless exactly one product has the lot's ProductId.
            var product = products.Single(x => x.Id == lot.ProductId);
            InventoryRows.Add(new InventoryRow(
                lot,
                product,
                lot.BatchNumber ?? "—",
                FormatExpirationDate(lot.ExpirationDate),
                FormatStockBreakdown(product, lot.QuantityBase),
                MeasurementSummary(product)));
        }

        StockLocationRows.Clear();
        // Only products with positive total stock get a row, and the reserve column is total minus
        // floor.
        foreach (var product in products.Where(p => TotalStock(p.Id) > 0m).OrderBy(p => p.NameRu))
        {
            var total = TotalStock(product.Id);
            var floor = SalesFloorQuantity(product.Id);
            StockLocationRows.Add(new StockLocationRow(product, total, total - floor, floor));
        }

        CartRows.Clear();
        foreach (var line in currentLines)
            CartRows.Add(CartRow.From(line, products.FirstOrDefault(product => product.Id == line.ProductId)));

        // The subtotal is accumulated as TJS Money, starting from Money.Zero.
        var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        var discount = currentDiscount?.Amount ?? 0m;
        var due = subtotal.Amount - discount;
        SummaryText.Text = $"Позиций: {currentLines.Count}   Скидка: {currentDiscount?.Amount ?? 0m:0.00} TJS";
        // The shown total never goes below zero. For example, a subtotal of 50 with a discount of
        // 60 displays 0.00.
        TotalText.Text = $"{Math.Max(0m, due):0.00}";
        // A selected product is set before UpdateMeasurementBar runs; it stays null only when
        // there are no products.
        selectedProduct ??= products.FirstOrDefault();
        UpdateMeasurementBar();
        ActionFeedbackText.Text = lastActionMessage;
        RefreshSupplierRows();
        RefreshPurchaseRows();
        RefreshCustomerDebtRows();
        RefreshSupplierPayableRows();
        RefreshReportsAndAnalytics();
        RefreshDashboardRows();
        AuditRows.Clear();
        // Shows the 50 newest audit events. The hash slice needs at least 10 characters.
        foreach (var audit in auditEvents.OrderByDescending(x => x.OccurredAtUtc).Take(50))
            AuditRows.Add($"{audit.OccurredAtUtc:HH:mm:ss} {audit.Action} {audit.EntityType} {audit.Hash[..10]}");
    }

    private bool ProductMatchesSelectedCategory(Product product)
        => ProductPresentationService.Matches(product, selectedCategory);

    private decimal TotalStock(Guid productId) =>
        lots.Where(l => l.ProductId == productId).Sum(l => l.QuantityBase);

    /// <summary>
    /// Sums Sale quantities and subtracts Return quantities. For example, sales of 5 and 3 with a
    /// return of 2 give 6.
    /// </summary>
    private decimal NetCustomerSoldBase(Guid productId)
    {
        decimal sold = 0m;
        foreach (var sale in completedSales)
        foreach (var line in sale.Lines)
        {
            if (line.ProductId != productId) continue;
            // Line kinds other than Sale and Return are ignored.
            if (line.Kind == SaleLineKind.Sale) sold += line.QuantityBase;
            else if (line.Kind == SaleLineKind.Return) sold -= line.QuantityBase;
        }
        return sold;
    }

    /// <summary>
    /// Supplies the net sales figure that SalesFloorQuantity subtracts from transferred stock.
    /// </summary>
    private decimal NetSold(Guid productId)
    {
        decimal sold = 0m;
        foreach (var sale in completedSales)
        foreach (var line in sale.Lines)
        {
            if (line.ProductId != productId) continue;
            // Every line kind except Return counts as sold here, whereas
            // NetCustomerSoldBase counts only Sale lines.
            sold += line.Kind == SaleLineKind.Return ? -line.QuantityBase : line.QuantityBase;
        }
        return sold;
    }

    private decimal SalesFloorQuantity(Guid productId)
    {
        decimal moved = 0m;
        foreach (var transfer in transfers)
        {
            // Only confirmed transfers of this product count. A transfer whose source and target
            // are both Floor adds and subtracts the same amount, so it changes nothing.
            if (transfer.Status != TransferStatus.Confirmed || transfer.ProductId != productId) continue;
            if (transfer.ToLocation == StockLocation.Floor) moved += transfer.QuantityBase;
            if (transfer.FromLocation == StockLocation.Floor) moved -= transfer.QuantityBase;
        }
        // Floor stock is confirmed transfers onto the sales floor minus those out of it, minus net
        // sales, clamped to 0..TotalStock: 10 in, 3 out, 4 sold gives 3; 10 in, 12 sold gives 0.
        // Math.Clamp throws if TotalStock is below zero.
        return Math.Clamp(moved - NetSold(productId), 0m, TotalStock(productId));
    }

    /// <summary>
    /// Every location other than Floor gets the warehouse label.
    /// </summary>
    private static string LocationName(StockLocation location) => location == StockLocation.Floor ? "Витрина" : "Склад";

    private void RefreshDashboardRows()
    {
        var now = DateTimeOffset.UtcNow;
        // "Today" is the UTC date, so the daily figures follow UTC day boundaries rather than
        // local ones.
        var today = DateOnly.FromDateTime(now.Date);
        var snapshot = reportService.DailySales(today, completedSales);
        // Counts only active cashier accounts that belong to this store.
        var cashierCount = users.Count(x => x.StoreId == storeId && x.IsActive && x.Role == UserRole.Cashier);
        // Zero and negative stock also count as low. The card counts every low product; the table
        // below shows the first 8.
        var lowStock = products
            .Select(product => new { Product = product, Stock = lots.Where(lot => lot.ProductId == product.Id).Sum(lot => lot.QuantityBase) })
            .Where(x => x.Stock <= 5m)
            .OrderBy(x => x.Stock)
            .ToList();

        DashboardMetrics.Clear();
        DashboardMetrics.Add(new DashboardMetricRow("Выручка сегодня", $"{snapshot.NetSales.Amount:0.00} TJS", "по оплаченным чекам", "Revenue"));
        DashboardMetrics.Add(new DashboardMetricRow("Продажи", snapshot.ReceiptCount.ToString(CultureInfo.InvariantCulture), "чеков сегодня", "Sales"));
        DashboardMetrics.Add(new DashboardMetricRow("Товары", products.Count.ToString(CultureInfo.InvariantCulture), "наименований", "Products"));
        DashboardMetrics.Add(new DashboardMetricRow("Низкий остаток", lowStock.Count.ToString(CultureInfo.InvariantCulture), "товаров до 5 баз. ед.", "LowStock"));
        DashboardMetrics.Add(new DashboardMetricRow("Кассиры", cashierCount.ToString(CultureInfo.InvariantCulture), "активных аккаунтов", "Cashiers"));
        // Shows the last stored pending-sync count; no sync query happens here.
        DashboardMetrics.Add(new DashboardMetricRow("Pending sync", lastKnownPendingSyncCount.ToString(CultureInfo.InvariantCulture), "ожидает отправки", "Sync"));

        DashboardRecentSales.Clear();
        // Lists the eight most recently completed sales. The time is shown in local time, and the
        // first line's product name is used, or a receipt label when the sale has no lines.
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(8))
        {
            var first = sale.Lines.FirstOrDefault()?.ProductNameRu ?? "Чек";
            var (amount, currency) = SafeSaleTotal(sale);
            DashboardRecentSales.Add(new DashboardTableRow(sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture), first, $"{sale.Lines.Count} поз.", $"{amount:0.00} {currency}"));
        }
        // A placeholder row keeps the table from being empty when there are no sales.
        if (DashboardRecentSales.Count == 0)
            DashboardRecentSales.Add(new DashboardTableRow("-", "Продаж пока нет", "0", "0.00 TJS"));

        DashboardLowStock.Clear();
        // Stock is formatted with up to three decimals. Products with no upcoming expiration get
        // the "no lot" label.
        foreach (var item in lowStock.Take(8))
            DashboardLowStock.Add(new DashboardTableRow(item.Product.Sku, item.Product.NameRu, $"{item.Stock:0.###}", NextExpiration(item.Product.Id)?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "нет партии"));
        if (DashboardLowStock.Count == 0)
            DashboardLowStock.Add(new DashboardTableRow("-", "Критичных остатков нет", "-", "-"));
    }

    private void RefreshSupplierRows()
    {
        // The selected supplier id is captured before Clear, because clearing the source
        // collection drops the list's selection.
        var selectedId = (SupplierList?.SelectedItem as SupplierRow)?.Supplier.Id;
        SupplierRows.Clear();
        foreach (var supplier in suppliers.OrderBy(x => x.Name))
            SupplierRows.Add(new SupplierRow(supplier, supplierItems.Count(x => x.SupplierId == supplier.Id && x.IsActive)));
        if (SupplierRows.Count > 0 && SupplierList != null)
            SupplierList.SelectedItem = SupplierRows.FirstOrDefault(x => x.Supplier.Id == selectedId) ?? SupplierRows[0];
        RefreshSupplierItemRows();
    }

    private void RefreshSupplierItemRows()
    {
        SupplierItemRows.Clear();
        // Falls back to the first supplier by name when the list control is missing or nothing is
        // selected.
        var supplier = (SupplierList?.SelectedItem as SupplierRow)?.Supplier ?? suppliers.OrderBy(x => x.Name).FirstOrDefault();
        // Payable rows are refreshed even when there are no suppliers.
        if (supplier is null) { RefreshSupplierPayableRows(); return; }
        foreach (var item in supplierItems.Where(x => x.SupplierId == supplier.Id && x.IsActive).Where(SupplierItemMatchesFilter).OrderBy(x => x.ProductNameRu))
            SupplierItemRows.Add(new SupplierItemRow(supplier, item));
        RefreshSupplierPayableRows();
    }

    private bool SupplierItemMatchesFilter(SupplierCatalogItem item)
    {
        // An empty or whitespace filter matches every item.
        if (string.IsNullOrWhiteSpace(supplierItemFilter)) return true;
        var product = products.FirstOrDefault(x => x.Id == item.ProductId);
        var supplier = suppliers.FirstOrDefault(x => x.Id == item.SupplierId);
        // Matching is a case-insensitive substring test over each field, and null fields are
        // skipped. The price uses invariant "0.##" formatting, so 12.50 becomes "12.5": the filter
        // "12.5" matches it, but "12.50" does not.
        return new[]
        {
            item.ProductNameRu,
            supplier?.Name,
            product?.NameRu,
            product?.Sku,
            product?.Barcode,
            product?.Manufacturer,
            product?.Category,
            item.PurchasePrice.Amount.ToString("0.##", CultureInfo.InvariantCulture)
        }.Any(value => !string.IsNullOrWhiteSpace(value) && value.Contains(supplierItemFilter, StringComparison.OrdinalIgnoreCase));
    }

    private void SupplierItemSearch_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Stores the box text as the filter and rebuilds only the supplier item rows.
        supplierItemFilter = sender.Text;
        RefreshSupplierItemRows();
    }
}

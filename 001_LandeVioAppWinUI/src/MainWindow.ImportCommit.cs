/*
 * Commits reviewed supplier import rows into the window's in-memory store collections and then
 * persists them. It also offers a dialog for comparing two products. The reference (price-list)
 * import only upserts supplier catalog prices. The invoice import goes further: for each row it
 * creates an invoice line and an inventory lot, and optionally a confirmed warehouse-to-floor
 * transfer; it then builds one purchase invoice and an unpaid supplier payable, and reloads
 * payables and finance data. Both imports take a local backup before changing anything and resolve
 * each row to a product through one ImportProductResolutionIndex built from the current products.
 * They also stamp the supplier onto each row first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns counts of distinct products resolved, distinct catalog items written, and skipped
    /// rows. Skipped covers not-ready rows across all rows plus selected rows with no positive
    /// purchase price.
    /// </summary>
    private async Task<SupplierCatalogImportCommitResult> CommitReferenceImportRowsAsync(
        Supplier supplier,
        IReadOnlyList<ImportReviewRow> rows,
        string sourceFileName)
    {
        var selectedRows = rows
            .Where(row => row.SelectedForImport)
            .ToList();
        if (selectedRows.Count == 0)
        {
            // With nothing selected, no backup is made and nothing is persisted; the result only
            // reports not-ready rows.
            return new SupplierCatalogImportCommitResult(0, 0, rows.Count(row => !row.IsReady));
        }

        await CreateLocalBackupAsync("before-supplier-price-import", false);
        var createdProductIds = new HashSet<Guid>();
        var importedSupplierItemIds = new HashSet<Guid>();
        var productIndex = new ImportProductResolutionIndex(products);
        var skippedRows = rows.Count(row => !row.IsReady);

        foreach (var row in selectedRows)
        {
            // The parse result is discarded, so only the sign of each parsed value decides what
            // follows.
            _ = inventoryImportService.TryParseImportDecimal(row.SalePriceText, out var salePrice);
            _ = inventoryImportService.TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            // A row with only a sale price is treated as a cost row. For example, sale 12.50 and
            // purchase 0 become purchase 12.50 and sale 0, so no sale price reaches product
            // resolution.
            if (purchasePrice <= 0 && salePrice > 0)
            {
                purchasePrice = salePrice;
                salePrice = 0;
            }
            // Rows still without a positive cost touch neither products nor catalog items.
            if (purchasePrice <= 0)
            {
                skippedRows++;
                continue;
            }

            // The row is changed before resolution so ResolveImportedProduct sees the supplier
            // name and a manufacturer that is never blank.
            row.SupplierName = supplier.Name;
            if (string.IsNullOrWhiteSpace(row.Manufacturer))
            {
                row.Manufacturer = supplier.Name;
            }

            var product = ResolveImportedProduct(row, salePrice, productIndex);
            // Despite its name, the set counts every distinct product resolved, whether it was
            // found or created.
            createdProductIds.Add(product.Id);
            // The cost is rounded to two decimals, e.g. 10.456 becomes 10.46.
            var cost = Money.Somoni(decimal.Round(purchasePrice, 2));
            // The upsert key is store, supplier and product. An existing entry keeps its Id and is
            // replaced in place, so a later row for the same product overwrites an earlier price
            // and the Id set counts it once.
            var existingSupplierItemIndex = supplierItems.FindIndex(item =>
                item.StoreId == storeId &&
                item.SupplierId == supplier.Id &&
                item.ProductId == product.Id);
            var supplierItem = new SupplierCatalogItem(
                existingSupplierItemIndex >= 0 ? supplierItems[existingSupplierItemIndex].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                product.NameRu,
                cost,
                true);
            if (existingSupplierItemIndex >= 0)
            {
                supplierItems[existingSupplierItemIndex] = supplierItem;
            }
            else
            {
                supplierItems.Add(supplierItem);
            }

            importedSupplierItemIds.Add(supplierItem.Id);
        }

        // The audit entry is written only when some price was imported, but persistence below runs
        // either way.
        if (importedSupplierItemIds.Count > 0)
        {
            AddAudit(AuditAction.Imported, nameof(SupplierCatalogItem), supplier.Id, new
            {
                Supplier = supplier.Name,
                File = sourceFileName,
                Kind = "supplier-price-list",
                Rows = rows.Count,
                Prices = importedSupplierItemIds.Count,
                Products = createdProductIds.Count,
                Skipped = skippedRows
            });
        }

        await PersistReferenceDataChangeAsync();
        return new SupplierCatalogImportCommitResult(createdProductIds.Count, importedSupplierItemIds.Count, skippedRows);
    }

    /// <summary>
    /// The result carries products touched, invoices created (1 here), catalog prices written,
    /// batches (one per processed row) and skipped rows, with InvoiceLines set separately.
    /// </summary>
    private async Task<SupplierInvoiceImportCommitResult> CommitInvoiceImportRowsAsync(
        Supplier supplier,
        IReadOnlyList<ImportReviewRow> rows,
        bool moveToSalesFloor,
        string sourceFileName)
    {
        // The commit plan gates the whole import: with no ready rows, nothing is changed.
        var plan = inventoryImportService.BuildImportCommitPlan(rows);
        if (plan.ReadyRows == 0)
        {
            return new SupplierInvoiceImportCommitResult(0, 0, 0, 0, plan.InvalidRows);
        }

        var invoiceLines = new List<PurchaseInvoiceLine>();
        var selectedRows = rows
            .Where(row => row.SelectedForImport)
            .ToList();
        // Skipped means invalid rows in the plan plus unselected rows. Unlike the reference
        // import, a row with no cost is not skipped here; its cost is clamped to zero below.
        var skippedRows = plan.InvalidRows + rows.Count(row => !row.SelectedForImport);
        if (selectedRows.Count == 0)
        {
            return new SupplierInvoiceImportCommitResult(0, 0, 0, 0, skippedRows);
        }

        await CreateLocalBackupAsync("before-supplier-invoice-import", false);
        var touchedProductIds = new HashSet<Guid>();
        var importedSupplierItemIds = new HashSet<Guid>();
        var productIndex = new ImportProductResolutionIndex(products);

        var invoiceLineIndex = 0;
        foreach (var row in selectedRows)
        {
            _ = inventoryImportService.TryParseImportDecimal(row.AmountText, out var quantity);
            _ = inventoryImportService.TryParseImportDecimal(row.SalePriceText, out var salePrice);
            _ = inventoryImportService.TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            var expiration = row.ExpirationValue;

            if (purchasePrice <= 0 && salePrice > 0)
            {
                purchasePrice = salePrice;
                salePrice = 0m;
            }
            row.SupplierName = supplier.Name;
            if (string.IsNullOrWhiteSpace(row.Manufacturer))
            {
                row.Manufacturer = supplier.Name;
            }

            var product = ResolveImportedProduct(row, salePrice, productIndex);
            touchedProductIds.Add(product.Id);
            // A negative cost becomes 0 before rounding to two decimals.
            var cost = Money.Somoni(decimal.Round(Math.Max(0m, purchasePrice), 2));
            // Without a row sale price, the product's primary sell price is used.
            var resolvedSalePrice = Money.Somoni(decimal.Round(salePrice > 0 ? salePrice : PrimarySellPrice(product), 2));
            var existingSupplierItemIndex = supplierItems.FindIndex(item =>
                item.StoreId == storeId &&
                item.SupplierId == supplier.Id &&
                item.ProductId == product.Id);
            // A catalog price is written only if the supplier already lists the product or the row
            // asks for it; an existing entry always gets the new cost.
            if (existingSupplierItemIndex >= 0 || row.ShouldAddToSupplierCatalog)
            {
                var supplierItem = new SupplierCatalogItem(
                    existingSupplierItemIndex >= 0 ? supplierItems[existingSupplierItemIndex].Id : Guid.NewGuid(),
                    storeId,
                    supplier.Id,
                    product.Id,
                    product.NameRu,
                    cost,
                    true);
                if (existingSupplierItemIndex >= 0)
                {
                    supplierItems[existingSupplierItemIndex] = supplierItem;
                }
                else
                {
                    supplierItems.Add(supplierItem);
                }

                importedSupplierItemIds.Add(supplierItem.Id);
            }

            // Without a batch number, one is made from the local month, day, hour and minute plus
            // the row's 1-based position among processed rows.
            var batchNumber = DefaultIfEmpty(row.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{invoiceLineIndex + 1}");
            // Quantity is in packages and is converted to retail units. For example, 2 packages
            // with a factor of 10 at cost 50 give 20 units, each at 5.000000 (rounded to six
            // places).
            var packageFactor = ImportPackageFactor(row);
            var retailUnits = quantity * packageFactor;
            var packageCost = Money.Somoni(decimal.Round(cost.Amount / packageFactor, 6));
            invoiceLines.Add(new PurchaseInvoiceLine(
                Guid.NewGuid(),
                product.Id,
                batchNumber,
                expiration,
                retailUnits,
                packageCost,
                resolvedSalePrice));
            // Each invoice line gets a matching lot with the same batch, expiration, unit count
            // and per-unit cost.
            lots.Add(new InventoryLot(
                Guid.NewGuid(),
                storeId,
                product.Id,
                batchNumber,
                expiration,
                retailUnits,
                packageCost,
                DateTimeOffset.UtcNow));

            // Transfers are written to the operational store immediately, row by row, before the
            // invoice and payable exist.
            if (moveToSalesFloor)
            {
                var transfer = new StockTransfer(
                    Guid.NewGuid(),
                    storeId,
                    product.Id,
                    product.NameRu,
                    StockLocation.Warehouse,
                    StockLocation.Floor,
                    retailUnits,
                    TransferStatus.Confirmed,
                    DateTimeOffset.UtcNow,
                    currentUser.Id,
                    DateTimeOffset.UtcNow);
                await operationalStore.UpsertTransferAsync(transfer, CancellationToken.None);
                transfers.Add(transfer);
            }

            invoiceLineIndex++;
        }

        if (invoiceLines.Count == 0)
        {
            return new SupplierInvoiceImportCommitResult(0, 0, 0, 0, skippedRows);
        }

        var invoice = new PurchaseInvoice(
            Guid.NewGuid(),
            storeId,
            supplier.Id,
            $"IMP-{purchaseInvoices.Count + 1:0000}",
            DateOnly.FromDateTime(DateTime.Today),
            DateTimeOffset.UtcNow,
            invoiceLines);
        purchaseInvoices.Add(invoice);

        // The total is retail units times per-unit cost summed over lines, e.g. 20 × 5 = 100.
        // Because of the six-place rounding, it can differ slightly from quantity times package
        // cost.
        var purchaseTotal = Money.Somoni(invoiceLines.Sum(line => line.QuantityBase * line.UnitCost.Amount));
        // The payable starts fully outstanding: nothing paid, the whole total remaining, status
        // Unpaid.
        var payable = new SupplierPayable(
            Guid.NewGuid(),
            storeId,
            supplier.Id,
            invoice.Id,
            purchaseTotal,
            Money.Zero(purchaseTotal.Currency),
            purchaseTotal,
            InvoicePaymentStatus.Unpaid,
            DateTimeOffset.UtcNow,
            $"Импорт накладной {invoice.Number}");

        await PersistSupplierPayableWithInitialPaymentAsync(payable, supplier, $"Импорт накладной {invoice.Number}");
        AddAudit(AuditAction.Created, nameof(PurchaseInvoice), invoice.Id, new
        {
            Supplier = supplier.Name,
            File = sourceFileName,
            Invoice = invoice.Number,
            Rows = rows.Count,
            Lines = invoiceLines.Count,
            Skipped = skippedRows,
            Products = touchedProductIds.Count,
            Prices = importedSupplierItemIds.Count,
            batches = invoiceLineIndex,
            total = purchaseTotal.Amount,
            MoveToSalesFloor = moveToSalesFloor
        });
        await PersistReferenceDataChangeAsync();
        // The payables list is replaced from the operational store after saving, so it matches
        // what was stored before finance data is reloaded.
        supplierPayables = (await operationalStore.ListSupplierPayablesAsync(storeId, CancellationToken.None)).ToList();
        await LoadFinanceAsync();

        return new SupplierInvoiceImportCommitResult(
            touchedProductIds.Count,
            1,
            importedSupplierItemIds.Count,
            invoiceLineIndex,
            skippedRows)
        {
            InvoiceLines = invoiceLines.Count
        };
    }

    /// <summary>
    /// Opens a dialog to pick two different products and, on confirmation, fills the comparison and
    /// switches to the analytics panel. It needs at least two products.
    /// </summary>
    private async void CompareProducts()
    {
        if (products.Count < 2)
        {
            ShowAction("Сравнение недоступно: нужно минимум два товара.");
            return;
        }

        var firstChoices = new ObservableCollection<Product>();
        var secondChoices = new ObservableCollection<Product>();
        var firstSearch = new TextBox
        {
            Header = "Первый товар",
            PlaceholderText = "Поиск: название, штрихкод, SKU, производитель"
        };
        var secondSearch = new TextBox
        {
            Header = "Второй товар",
            PlaceholderText = "Поиск: название, штрихкод, SKU, производитель"
        };
        var firstBox = new ListView
        {
            ItemsSource = firstChoices,
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedIndex = 0,
            Height = 190,
            Width = 460
        };
        var secondBox = new ListView
        {
            ItemsSource = secondChoices,
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedIndex = 0,
            Height = 190,
            Width = 460
        };
        // Refills one list from SearchProducts, leaving out the product selected in the other list
        // so the same product cannot be offered on both sides. It runs synchronously and returns a
        // completed task.
        Task RefreshCandidates(
            ObservableCollection<Product> target,
            string? search,
            Guid? selectedProductId)
        {
            target.Clear();
            foreach (var item in SearchProducts(search, include: candidate => selectedProductId is null || candidate.Id != selectedProductId.Value))
            {
                target.Add(item);
            }

            return Task.CompletedTask;
        }

        var dialogPanel = new StackPanel { Spacing = 10, Width = 480 };
        dialogPanel.Children.Add(firstSearch);
        dialogPanel.Children.Add(firstBox);
        dialogPanel.Children.Add(secondSearch);
        dialogPanel.Children.Add(secondBox);
        // Typing in either search box rebuilds that box's list without the other list's current
        // pick. Changing the first pick rebuilds the second list, but changing the second pick
        // leaves the first list as it is.
        firstSearch.TextChanged += (_, _) => _ = RefreshCandidates(firstChoices, firstSearch.Text, secondBox.SelectedItem is Product selectedSecond ? selectedSecond.Id : null);
        secondSearch.TextChanged += (_, _) => _ = RefreshCandidates(secondChoices, secondSearch.Text, firstBox.SelectedItem is Product selectedFirst ? selectedFirst.Id : null);
        firstBox.SelectionChanged += (_, _) => _ = RefreshCandidates(secondChoices, secondSearch.Text, firstBox.SelectedItem is Product selected ? selected.Id : null);
        _ = RefreshCandidates(firstChoices, string.Empty, null);
        // The second list leaves out whatever the first list has selected at this moment, if
        // anything.
        _ = RefreshCandidates(secondChoices, string.Empty, (firstBox.SelectedItem as Product)?.Id);

        var dialog = new ContentDialog
        {
            Title = "Сравнение товаров",
            Content = dialogPanel,
            PrimaryButtonText = "Сравнить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Cancelling, a missing selection or the same product chosen twice all end the dialog
        // without a comparison. The message appears whenever both lists hold a selection, so it
        // also shows when the user cancels with two products picked.
        if (result != ContentDialogResult.Primary ||
            firstBox.SelectedItem is not Product first ||
            secondBox.SelectedItem is not Product second ||
            first.Id == second.Id)
        {
            if (firstBox.SelectedItem is Product && secondBox.SelectedItem is Product)
            {
                ShowAction("Сравнение не выполнено: выберите два разных товара.");
            }
            return;
        }

        FillProductComparison(first, second);
        ShowPanel("analytics");
    }
}

/*
 * Runs checkout for the cashier's cart and commits reviewed import rows into inventory, both on
 * the window's shared in-memory collections. Checkout first checks the cart and any return lines,
 * caps the discount and picks a payment plan. It then records the sale, its stock movements and
 * its audit events together in the sales journal, clears the cart, and opens a debt account when
 * part of the total is left unpaid. The import path takes a backup first, then updates suppliers,
 * catalog items, lots and optional floor transfers row by row, and persists reference data once at
 * the end.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using LandeVio.Domain;
using LandeVio.Application.Finance;
using LandeVio.Application.Importing;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using InProductUnit = LandeVio.Domain.Inventory.ProductUnit;
using SaleRecord = LandeVio.Domain.Sales.SaleTransaction;
using Windows.System;
using Microsoft.UI;
namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// As an async void event handler, nothing can observe its exceptions, so every step after the
    /// guard runs inside the try block.
    /// </summary>
    private async void HandleCheckout(object sender, RoutedEventArgs e)
    {
        // The flag is set before the first await, so a second click during a pending await returns
        // here instead of starting a second sale.
        if (checkoutInFlight)
        {
            return;
        }

        // This check runs before the flag is set and the buttons are disabled, so an empty cart
        // leaves the button state untouched.
        if (currentLines.Count == 0)
        {
            ShowAction("Оплата не выполнена: чек пустой.");
            return;
        }

        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);
        try
        {
        // A failed validation returns through finally, which re-enables the buttons; the cart is
        // kept unchanged.
        if (!await ValidateReturnCartBeforeCheckoutAsync())
        {
            return;
        }

        var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum + line.LineTotal);
        // The discount is capped at the subtotal. For example, a subtotal of 80 with a discount of
        // 100 applies 80 and leaves 0 due; a subtotal of zero or less applies no discount.
        Discount? appliedDiscount = currentDiscount is null || subtotal.Amount <= 0
            ? null
            : currentDiscount with { Amount = Math.Min(currentDiscount.Amount, subtotal.Amount) };
        var dueAmount = Math.Max(0, subtotal.Amount - (appliedDiscount?.Amount ?? 0));
        // When loan sales are off, the full due amount counts as paid. A null plan from the dialog
        // means the cashier cancelled.
        var paymentPlan = loanSalesEnabled
            ? await AskSalePaymentPlanAsync(dueAmount)
            : SalePaymentPlan.Paid(Money.Somoni(dueAmount));
        if (paymentPlan is null)
        {
            ShowAction("Оплата отменена.");
            return;
        }

        // The last argument marks the sale as carrying debt whenever anything remains unpaid after
        // the amount paid now.
        var transaction = saleService.Checkout(
            storeId,
            currentUser.Id,
            sessionId,
            currentLines.ToList(),
            appliedDiscount,
            paymentPlan.PaidNow,
            DateTimeOffset.UtcNow,
            paymentPlan.RemainingDebt.Amount > 0);
        // Lines sold from the sales floor are captured here; they later trigger a reload of sales
        // and the floor-stock check.
        var movedLines = transaction.Lines.Where(line => line.StockLocation == StockLocation.Floor).ToList();
        // This reads currentLines, so it has to run before the cart is cleared below. Only
        // network-compatible lines produce movements, and each movement is tagged with the sale id
        // as its document.
        var movements = currentLines
            .Where(line => line.IsNetworkCompatible)
            .SelectMany(line => inventoryService.SaleStock(line.ProductId, line.Quantity, saleLocation))
            .Select(movement => movement with { DocumentId = transaction.Id } )
            .ToList();
        // The checkout audit event goes with the cart's earlier audit events, so the journal
        // stores them in one call with the sale.
        var auditEvent = AddAudit(AuditAction.Checkout, "SaleTransaction", transaction.Id, new { total = transaction.Total.Amount, lines = transaction.Lines.Count });
        var cartAuditEvents = currentCartAuditEvents.Append(auditEvent).ToList();
        await salesJournal.RecordSaleAsync(transaction, movements, cartAuditEvents);
        completedSales.Add(transaction);
        // Cart state is cleared as soon as the sale is recorded. If an earlier step throws, the
        // cart is kept so the cashier can retry; after this point a retry would record the sale
        // twice.
        currentLines.Clear();
        currentLineMovements.Clear();
        currentCartAuditEvents.Clear();
        currentDiscount = null;
        if (paymentPlan.RemainingDebt.Amount > 0)
        {
            // The account stores the sale total, the amount paid now and the remaining debt, and
            // it is linked to the sale by its id.
            var debt = new CustomerDebtAccount(
                Guid.NewGuid(),
                storeId,
                transaction.Id,
                paymentPlan.CustomerId,
                paymentPlan.DebtorName,
                paymentPlan.DebtorPhone,
                transaction.Total,
                paymentPlan.PaidNow,
                paymentPlan.RemainingDebt,
                DateTimeOffset.UtcNow,
                UserId: currentUser.Id);
            await operationalStore.UpsertCustomerDebtAsync(debt);
            customerDebts.Add(debt);
            // A payment record is written only when something was paid at the till. The debt list
            // is then reloaded from the store and replaces the local list, including the account
            // just added.
            if (paymentPlan.PaidNow.Amount > 0)
            {
                await operationalStore.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(
                    Guid.NewGuid(),
                    storeId,
                    debt.Id,
                    paymentPlan.PaidNow,
                    DateTimeOffset.UtcNow,
                    currentUser.Id,
                    "Оплачено при частичной продаже"));
                var refreshedDebts = await operationalStore.ListCustomerDebtsAsync(storeId);
                customerDebts = refreshedDebts.ToList();
            }
        }
        PlaySuccessAnimation(paymentPlan.RemainingDebt.Amount > 0 ? "Продано в долг" : "Оплачено");

        // The in-memory sales list is replaced with the journal's saved sales before floor stock
        // is checked for the sold lines.
        if (movedLines.Count > 0)
        {
            var savedSales = await salesJournal.LoadSalesAsync(storeId);
            completedSales.Clear();
            completedSales.AddRange(savedSales);
            await EnsureReturnedStockOnSalesFloorAsync(movedLines);
        }

        RefreshAll();
        ShowAction(paymentPlan.RemainingDebt.Amount > 0
            ? $"Чек сохранен: оплачено {paymentPlan.PaidNow.Amount:0.00} TJS, долг {paymentPlan.RemainingDebt.Amount:0.00} TJS · {paymentPlan.DebtorName}."
            : $"Чек оплачен: {transaction.Total.Amount:0.00} {transaction.Total.Currency}, позиций {transaction.Lines.Count}.");
        }
        catch (Exception ex)
        {
            // An emptied cart means the sale was recorded before the failure.
            ShowAction(currentLines.Count == 0 ? $"Чек сохранен, но не все шаги выполнены: {ex.Message}" : $"Оплата не выполнена: {ex.Message}");
        }
        finally
        {
            // Runs on success, early return and failure alike, so the cashier can always try
            // again.
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }
    /// <summary>
    /// When no row is ready, it returns only the invalid count and takes no backup.
    /// </summary>
    private async Task<FlexibleImportCommitResult> ApplyFlexibleRowsAsync(IReadOnlyList<ImportReviewRow> rows, bool moveToSalesFloor, string? sourceFileName)
    {
        var plan = inventoryImportService.BuildImportCommitPlan(rows);
        if (plan.ReadyRows == 0)
        {
            return new FlexibleImportCommitResult(0, 0, 0, plan.InvalidRows, 0, 0);
        }

        // The backup is taken before any collection is changed.
        await CreateLocalBackupAsync("before-import");

        var importedProducts = new HashSet<Guid>();
        var importedSuppliers = new HashSet<Guid>();
        // Product ids from before the import separate updated products from newly created ones.
        var productsBeforeImport = products.Select(product => product.Id).ToHashSet();
        var productResolution = new ImportProductResolutionIndex(products);
        var importedLots = 0;
        foreach (var row in rows.Where(row => row.IsReady))
        {
            inventoryImportService.TryParseImportDecimal(row.AmountText, out var amount);
            inventoryImportService.TryParseImportDecimal(row.SalePriceText, out var salePrice);
            inventoryImportService.TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            var expiration = row.ExpirationValue;
            var supplier = FindOrCreateSupplier(DefaultIfEmpty(row.SupplierName, "Excel импорт"));
            importedSuppliers.Add(supplier.Id);
            var product = ResolveImportedProduct(row, salePrice, productResolution);
            importedProducts.Add(product.Id);
            // An existing catalog item for the same supplier and product keeps its id and is
            // replaced in place. The purchase price is clamped at zero and rounded to 2 decimals.
            var supplierItem = new SupplierCatalogItem(
                supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id) is var supplierItemIndex && supplierItemIndex >= 0 ? supplierItems[supplierItemIndex].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                product.NameRu,
                Money.Somoni(decimal.Round(Math.Max(0, purchasePrice), 2)),
                true);
            if (supplierItemIndex >= 0)
            {
                supplierItems[supplierItemIndex] = supplierItem;
            }
            else
            {
                supplierItems.Add(supplierItem);
            }
            // The row amount is converted to base units by the package factor, and the package's
            // purchase price is divided by it for the lot's cost per base unit. A zero or negative
            // result adds no lot and no transfer.
            var incomingBase = amount * ImportPackageFactor(row);
            if (incomingBase > 0)
            {
                // For example, an amount of 3 with a factor of 12 gives 36 base units, and a
                // purchase price of 24 gives a cost of 2.00 per unit. An empty batch number
                // becomes IMP plus the local month, day, hour and minute, plus a running lot
                // count.
                lots.Add(new InventoryLot(Guid.NewGuid(), storeId, product.Id, DefaultIfEmpty(row.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{importedLots + 1}"), expiration, incomingBase, Money.Somoni(decimal.Round(Math.Max(0, purchasePrice) / ImportPackageFactor(row), 2)), DateTimeOffset.UtcNow));
                importedLots++;
                if (moveToSalesFloor)
                {
                    var now = DateTimeOffset.UtcNow;
                    // A pending warehouse-to-floor transfer is created for the whole incoming
                    // quantity. It is saved to the store before it is added to the local list.
                    var salesFloorTransfer = new StockTransfer(Guid.NewGuid(), storeId, product.Id, product.NameRu, StockLocation.Warehouse, StockLocation.Floor, incomingBase, TransferStatus.Pending, now, currentUser.Id, now);
                    await operationalStore.UpsertTransferAsync(salesFloorTransfer);
                    transfers.Add(salesFloorTransfer);
                }
            }
        }

        // For example, if 5 products were touched and 3 of them existed before, the result is 3
        // updated and 2 created.
        var updatedProducts = importedProducts.Count(productsBeforeImport.Contains);
        if (importedProducts.Count > 0)
        {
            // A single audit event covers the whole import and is keyed to the first product in
            // the set.
            AddAudit(AuditAction.PriceChanged, "Product", importedProducts.First(), new
            {
                sourceFileName,
                totalRows = rows.Count,
                readyRows = plan.ReadyRows,
                invalidRows = plan.InvalidRows,
                updatedProducts,
                createdProducts = importedProducts.Count - updatedProducts,
                products = importedProducts.Count,
                lots = importedLots,
                suppliers = importedSuppliers.Count
            });
        }

        // Transfers were saved row by row above, while the remaining reference data is saved here
        // in one step.
        await PersistReferenceDataChangeAsync();
        return new FlexibleImportCommitResult(importedProducts.Count, importedSuppliers.Count, importedLots, plan.InvalidRows, updatedProducts, importedProducts.Count - updatedProducts);
    }
}

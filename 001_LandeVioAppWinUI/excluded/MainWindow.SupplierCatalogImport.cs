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
    private async Task<SupplierCatalogImportCommitResult> ApplyFlexibleSupplierCatalogRowsAsync(LandeVio.Domain.Inventory.Supplier supplier, IReadOnlyList<ImportReviewRow> rows, string? sourceFileName)
    {
        var readyRows = rows.Where(row => row.IsReady).ToList();
        // Invalid rows are counted, not reported individually. When no row is ready, the method
        // returns before anything is persisted.
        var invalidRows = rows.Count - readyRows.Count;
        if (readyRows.Count == 0)
        {
            return new SupplierCatalogImportCommitResult(0, invalidRows, 0);
        }

        var importedProductIds = new HashSet<Guid>();
        var productsBeforeSupplierCatalogImport = products.Select(product => product.Id).ToHashSet();
        var createdProducts = 0;
        foreach (var row in readyRows)
        {
            inventoryImportService.TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            var created = false;
            // An existing product is preferred. A new one is created only when no match is found,
            // and the out flag tells which path was taken.
            var product = FindMatchingProductForCatalogImport(row) ?? CreateProductFromCatalogImportRow(row, supplier, out created);
            if (created)
            {
                createdProducts++;
            }
            importedProductIds.Add(product.Id);
            var normalizedPurchasePrice = Money.Somoni(decimal.Round(Math.Max(0, purchasePrice), 2));
            var isNewProduct = productsBeforeSupplierCatalogImport.Contains(product.Id);
            var existingIndex = supplierItems.FindIndex(item => item.SupplierId == supplier.Id && item.ProductId == product.Id);
            var supplierItem = new SupplierCatalogItem(
                existingIndex >= 0 ? supplierItems[existingIndex].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                PreferredText(row.SourceName, product.NameRu, fallback: product.NameTj),
                normalizedPurchasePrice);

            if (existingIndex >= 0)
            {
                supplierItems[existingIndex] = supplierItem;
            }
            else
            {
                supplierItems.Add(supplierItem);
            }

            // The conflict policy controls whether an existing price history may be overwritten.
            inventoryService.SetSupplierPrice(product.Id, normalizedPurchasePrice, isNewProduct ? CatalogConflictPolicy.OnlyIfNoHistory : CatalogConflictPolicy.AlwaysOverwrite);
        }

        AddAudit(AuditAction.PriceChanged, "SupplierCatalog", supplier.Id, new
        {
            sourceFileName,
            totalRows = rows.Count,
            readyRows = readyRows.Count,
            invalidRows,
            products = importedProductIds.Count,
            updatedProducts = importedProductIds.Count - createdProducts,
            createdProducts,
            items = importedProductIds.Count
        });
        await PersistReferenceDataChangeAsync();
        return new SupplierCatalogImportCommitResult(importedProductIds.Count, invalidRows, importedProductIds.Count - createdProducts);
    }
}

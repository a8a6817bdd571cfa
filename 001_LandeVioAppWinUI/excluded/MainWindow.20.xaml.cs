using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Windows.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Sync;
using LandeVio.Domain;
using DomainAuditAction = LandeVio.Domain.AuditAction;
using LandeVio.Application;
using LandeVio.Application.Importing;
using LandeVio.Application.Sessions;
using WinRT.Interop;
using Windows.Graphics;
using LibVLCSharp.Shared;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void EditSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        var row = SupplierItemList.SelectedItem as SupplierItemRow;
        if (row is null)
        {
            ShowAction("Выберите строку поставщика для редактирования.");
            return;
        }
        var index = supplierItems.FindIndex(x => x.Id == row.Item.Id);
        if (index < 0)
        {
            ShowAction("Строка была удалена, обновите список (F5).");
            return;
        }
        var dialog = new SupplierCatalogItemDialog(row.Supplier, products, row.Item, suppliers) { XamlRoot = Content.XamlRoot };
        DialogPolish.Apply(dialog, true);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Without a new choice the item stays on its currently linked product.
        var product = dialog.SelectedProduct ?? products.FirstOrDefault(x => x.Id == row.Item.ProductId);
        if (product is null)
        {
            ShowAction("Товар не сохранен: не выбран товар.");
            return;
        }
        // Write the supplier item fields back onto the chosen product, like
        // editing the product card directly. A blank measurement keeps its
        // current value.
        product = ApplySupplierItemToProduct(
            product,
            dialog.ProductName,
            dialog.Barcode,
            dialog.MeasurementName,
            Money(dialog.SalePrice),
            dialog.Manufacturer,
            dialog.LastPrice);
        var updated = row.Item with
        {
            ProductId = product.Id,
            ProductNameRu = product.NameRu,
            Barcode = dialog.Barcode,
            PurchaseUnit = dialog.MeasurementName,
            PackSize = dialog.PackSize,
            LastPrice = dialog.LastPrice,
            ManufacturerRu = dialog.Manufacturer,
            ManufacturerKind = ManufacturerAliasNormalizer.KindFor(row.Supplier.Name, dialog.Manufacturer),
            IsActive = dialog.IsActive
        };
        supplierItems[index] = updated;
        AddAudit(DomainAuditAction.Update, nameof(SupplierCatalogItem), updated.Id, new { Supplier = row.Supplier.Name, updated.ProductNameRu });
        await PersistReferenceDataChangeAsync();
        SubmitNewProductToCatalog(dialog.ProductName, dialog.SalePrice, dialog.PackSize, dialog.Manufacturer);
        RefreshAll();
        PlaySuccessAnimation("Изменения сохранены");
    }

    private async Task EditMeasurementsForProductAsync(Product product)
    {
        // Slots are normalized before the drafts are built, so the drafts and the row parse after
        // the dialog see the same units.
        product = NormalizeProductMeasurementSlots(product);
        // OrderBy on !IsSellable puts sellable units first (false sorts before true). The order
        // inside each group is kept, because LINQ OrderBy is stable.
        var measurements = product.Units
            .OrderBy(x => !x.IsSellable)
            .Select(x => MeasurementDraft.From(x, GetTopUpStatus(product.Id, x.Id)))
            .ToList();
        if (monitorReorderThresholds is not null)
        {
            // Editing the product's measurements (e.g. renaming "шт." to
            // "упак.") keeps its stable Id, so the threshold entered under the
            // old name travels to the new label instead of being lost.
            RemapMonitorReorderThreshold(product.Id, measurements);
        }
        PackSelector.ItemsSource = measurements;
        PackSelector.SelectedItem = measurements.FirstOrDefault(x => x.IsDefault) ?? measurements.FirstOrDefault();
        PackNameBox.Text = string.Empty;
        PackIdBox.Text = string.Empty;
        PackFromSupplierBox.Text = string.Empty;
        PackPriceBox.Text = product.BasePrice.Amount.ToString("0.00");
        PackProductPriceBox.Text = product.BasePrice.Amount.ToString("0.00");
        PackWholesalePriceBox.Text = "0.00";
        PackRetailPriceBox.Text = "0.00";
        PackRecommendedPriceBox.Text = "0 %";
        PackOperationQuantityBox.Text = TryGetJournalPurchaseQuantity(product, out var journalQuantity) ? FormatQuantity(journalQuantity) : "0";
        PackDiscountBox.Text = "сумма";
        PackDiscountValueBox.Text = "0";
        PackQuantityKindBox.Text = "Full";
        PackInputKindBox.Text = "PerPack";
        SetPackageEconomicsMode(product.Units.Any(x => !x.IsSellable));
        wholesaleIndependentPriceEdit = HasIndependentPackSideSellingPrices(product);
        retailIndependentPriceEdit = HasIndependentPackSideSellingPrices(product);
        PackDefaultSenseBox.IsChecked = false;
        packMeasurementsEditor.Set(product.Id, measurements);
        packMeasurementsEditor.SelectPreferredDraft(measurements.FirstOrDefault(x => x.IsDefault) ?? measurements.FirstOrDefault());
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Единицы и упаковки",
            CloseButtonText = "Закрыть",
            SecondaryButtonText = "Удалить",
            PrimaryButtonText = "Сохранить"
        };
        DialogPolish.Apply(dialog);
        var dialogResult = await dialog.ShowAsync();
        // Delete returns straight away, so other edits made in the dialog are not saved.
        if (dialogResult == ContentDialogResult.Secondary)
        {
            await DeleteCurrentPackAsync();
            return;
        }
        if (dialogResult != ContentDialogResult.Primary) return;

        var rows = packMeasurementsEditor.ParseRowsOrDefault(product, measurements);
        // The first sellable row becomes the product's base unit; with no sellable row the old
        // BaseUnit stays.
        var unit = rows.FirstOrDefault(x => x.IsSellable)?.Unit ?? product.BaseUnit;
        var salePrice = Money(decimal.Parse(PackPriceBox.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture));
        var updated = product with
        {
            BaseUnit = unit,
            BasePrice = salePrice,
            Units = rows
        };
        // The default flag comes from the draft with the same Id, not from the parsed row.
        bool isDefaultRow(ProductUnit row) => measurements.First(x => x.Id == row.Id).IsDefault;
        var defaultMeasurements = rows.Where(isDefaultRow).ToList();
        // Only the first row flagged as default keeps IsDefaultSense. With three defaults, the 2nd
        // and 3rd are cleared in place in rows.
        if (defaultMeasurements.Count > 1)
        {
            for (var i = 1; i < defaultMeasurements.Count; i++)
            {
                rows[rows.FindIndex(x => x.Id == defaultMeasurements[i].Id)] = defaultMeasurements[i] with { IsDefaultSense = false };
            }
            updated = updated with { Units = rows };
        }
        // An empty unit list is never saved. Removing units goes only through the Delete button.
        if (updated.Units.Count == 0)
        {
            ShowAction("Единицы товара не сохранены: удаление выполняется только кнопкой «Удалить» за подтверждением.");
            return;
        }
        var oldDefaultBase = product.Units.FirstOrDefault(x => x.IsSellable)?.FactorToBase ?? product.Units.FirstOrDefault()?.FactorToBase;
        var newDefaultBase = updated.Units.FirstOrDefault(x => x.IsSellable)?.FactorToBase ?? updated.Units.FirstOrDefault()?.FactorToBase;
        // Stock is rescaled only when it is non-zero, both factors are positive, and the factor of
        // the first sellable unit changed. For example, stock 5 with the factor going from 1 to 10
        // gives 5 × 10 / 1 = 50.
        if (product.StockQuantity != decimal.Zero && oldDefaultBase is > decimal.Zero && newDefaultBase is > decimal.Zero && oldDefaultBase != newDefaultBase)
        {
            var ratio = newDefaultBase.Value / oldDefaultBase.Value;
            var oldStock = product.StockQuantity;
            updated = updated with { StockQuantity = oldStock * ratio };
            ShowAction($"Остаток пересчитан: {oldStock:0.###} -> {updated.StockQuantity:0.###}.");
        }

        // The list, the lookup and the selection are replaced before persisting, so the UI shows
        // the new units even while the save is running.
        products = products.Select(x => x.Id == updated.Id ? updated : x).ToList();
        productsById[updated.Id] = updated;
        selectedProduct = updated;
        selectedUnit = updated.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? updated.BaseUnit;
        await PersistProductChangeAsync(updated);
        QueueSaleRefresh(RefreshProducts);
        ShowAction($"Единицы измерения сохранены: {updated.Units.Count}.");
        PlaySuccessAnimation("Упаковки сохранены");
    }
}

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
        var salePrice = Money(decimal.Parse(PackPriceBox.Text.Trim().Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture));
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

    private async void AddSupplier_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SupplierEditorDialog(null) { XamlRoot = Content.XamlRoot };
        DialogPolish.Apply(dialog, true);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var supplier = new Supplier(Guid.NewGuid(), storeId, dialog.SupplierName, dialog.Phone, dialog.Note, dialog.CreditLimit, dialog.ActualBalance, dialog.CreditLimitMonths, dialog.ActualBalancePaymentDay);
        suppliers.Insert(0, supplier);
        var opening = dialog.OpeningBalance;
        // The opening movement is recorded only when the actual balance is positive and the
        // opening amount is non-zero.
        if (dialog.ActualBalance > decimal.Zero && opening.Amount != decimal.Zero)
        {
            // Record the supplier's starting balance as a signed ledger movement.
            supplierDebtMovements.Add(new SupplierDebtMovement(Guid.NewGuid(), storeId, supplier.Id, currentUser.Id, opening));
        }
        AddAudit(DomainAuditAction.Create, nameof(Supplier), supplier.Id, new { NameRu = supplier.Name, supplier.ActualBalance, supplier.CreditLimit, OpeningBalance = opening });
        await PersistReferenceDataChangeAsync();
        SubmitSupplierToCatalog(supplier);
        PlaySuccessAnimation("Поставщик добавлен");
        RefreshAll(supplier);
    }

    private async void AddSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Товар не добавлен: выберите или создайте поставщика.");
            return;
        }
        var dialog = new SupplierCatalogItemDialog(supplier, products, null, suppliers) { XamlRoot = Content.XamlRoot };
        DialogPolish.Apply(dialog, true);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The product chosen in the dialog wins; otherwise one is matched by barcode or name, or
        // created.
        var product = dialog.SelectedProduct ?? FindOrCreateProductFromSupplierItem(dialog.ProductName, dialog.Barcode, dialog.MeasurementName, Money(dialog.SalePrice), dialog.Manufacturer);
        var item = new SupplierCatalogItem(Guid.NewGuid(), storeId, supplier.Id, product.Id, product.NameRu, dialog.Barcode, dialog.MeasurementName, dialog.PackSize, dialog.LastPrice, dialog.Manufacturer, dialog.IsActive);
        supplierItems.Insert(0, item);
        await PersistReferenceDataChangeAsync();
        // Submitted after the local save, so a catalog failure cannot block it.
        SubmitNewProductToCatalog(dialog.ProductName, dialog.SalePrice, dialog.PackSize, dialog.Manufacturer);
        AddAudit(DomainAuditAction.Create, nameof(SupplierCatalogItem), item.Id, new { supplier.Name, item.ProductNameRu });
        RefreshAll();
        PlaySuccessAnimation("Товар добавлен");
    }

    private async Task ShowSupplierInfoAsync(Supplier supplier)
    {
        var payments = supplierPayments.Where(x => x.StoreId == storeId && x.SupplierId == supplier.Id).ToList();
        var paid = payments.Sum(x => x.Amount.Amount);
        var creditLimit = supplier.CreditLimit.Amount;
        // Свой долг — частично оплаченная каталожная накладная (не кредит):
        // основной долг = остаток из базы (InvoiceBalanceTotals), детали и
        // срок — из учётных документов; старый синтетический документ
        // только для накладных, которых ни первой, ни второй ветке не видно.
        var invoiceBalanceTotals = _reportQueries?.InvoiceBalanceTotals ?? LandeVio.Application.Reporting.InvoiceBalanceTotals.Empty;
        var ownBalance = LandeVio.Application.Finance.SupplierLedger.ParseInvoiceBalance(supplier.Note);
        // Invoice ids from the note are used only when stored totals exist. Otherwise the set is
        // empty and every incoming document below is kept.
        var invoiceIds = invoiceBalanceTotals.HasData
            ? LandeVio.Application.Finance.SupplierLedger.ReferencedPartialInvoiceIds(supplier.Note)
            : new HashSet<Guid>();
        var highlighted = LandeVio.Application.Finance.SupplierLedger.NormalizeName(supplier.Name);
        // Only confirmed or split incoming documents count, and the partner name must equal the
        // supplier name exactly (ordinal comparison).
        var incomingDocs = stockMovements
            .Where(x => x.StoreId == storeId && x.SupplierOrClient == supplier.Name
                        && x.MovementKind == WarehouseMovementKind.Incoming
                        && x.DocumentStatus is WarehouseDocumentStatus.Confirmed or WarehouseDocumentStatus.Split)
            .ToList();
        var relevantDocs = invoiceIds.Count > 0
            ? incomingDocs.Where(x => LandeVio.Application.Finance.SupplierLedger
                .ReferencesInvoice(supplier.Note, x.Reason, x.DocumentNumber, invoiceIds, highlighted)).ToList()
            : incomingDocs;
        var restoredDocuments = LandeVio.Application.Finance.SupplierLedger.ToRestoredDocuments(relevantDocs);
        // The legacy balance is zero whenever the restored documents contain parseable invoices,
        // so the same debt is not counted twice.
        var legacyBalance = LandeVio.Application.Finance.SupplierLedger.HasParseableInvoices(restoredDocuments, supplier.Name)
            ? 0m
            : LandeVio.Application.Finance.SupplierLedger.OwnBalanceFromNote(supplier.Note);
        // Own debt precedence: the balance parsed from the note, then the stored invoice totals
        // for this supplier, then the legacy value.
        var ownDebt = ownBalance?.Amount ?? invoiceBalanceTotals.BalanceFor(supplier.Id) ?? legacyBalance;
        var baseDocumentsToLoad = new List<WarehouseDocument>();
        // Per document: with no stored basis, or with a basis restored as Selling for a document
        // that is not Selling, the document is used as is. With no restored basis, a debt-restore
        // replacement is tried and the original percents are carried over. Otherwise the restored
        // basis is used.
        foreach (var incomingDoc in restoredDocuments)
        {
            if (!await warehouseDocumentsService.HasPersistedBasisAsync(incomingDoc, CancellationToken.None))
            {
                baseDocumentsToLoad.Add(incomingDoc);
                continue;
            }
            var loaded = await warehouseDocumentsService.RestoreSignedDebtAsync(incomingDoc, CancellationToken.None);
            if (loaded is not null && loaded.WarehouseKind == WarehouseKind.Selling && incomingDoc.WarehouseKind != WarehouseKind.Selling)
            {
                baseDocumentsToLoad.Add(incomingDoc);
                continue;
            }
            if (loaded is null)
            {
                WarehouseDocument ApplyLegacyRestoreOptions(WarehouseDocument document)
                    => document with
                    {
                        ActualDebtPercent = incomingDoc.ActualDebtPercent,
                        RestorePercentFromNote = incomingDoc.RestorePercentFromNote,
                        DiscountPercent = incomingDoc.DiscountPercent
                    };
                var sellingDebt = await ReplacedByDebtRestoreAsync(incomingDoc);
                if (sellingDebt is not null)
                {
                    baseDocumentsToLoad.Add(ApplyLegacyRestoreOptions(sellingDebt));
                }
                else
                {
                    baseDocumentsToLoad.Add(ApplyLegacyRestoreOptions(incomingDoc));
                }
                continue;
            }
            baseDocumentsToLoad.Add(loaded);
        }
        // Task.WhenAll returns results in input order, so baseDocuments lines up with
        // baseDocumentsToLoad.
        var baseDocuments = await Task.WhenAll(baseDocumentsToLoad.Select(BuildSupplierBaseDocumentAsync));
        var syntheticDocument = await BuildSyntheticSupplierBaseDocumentAsync(supplier);
        RecordLoadedBaseDocuments(syntheticDocument is null ? baseDocuments.ToArray() : [.. baseDocuments, syntheticDocument]);
        // Base document Ids must be unique; ToDictionary throws on a duplicate key. With a
        // synthetic document the stored credit register is used, and the ledger is built only when
        // that returns null.
        var credit = syntheticDocument is null
            ? LandeVio.Application.Finance.SupplierLedger.FromRestoredDocuments(
                restoredDocuments,
                supplier.Name,
                supplier.CreditLimit.Amount,
                payments.Sum(x => x.Amount.Amount),
                null,
                isBaseDocument: baseDocuments.ToDictionary(x => x.Id, x => x.IsBaseDocument),
                signedDebtOverride: baseDocuments.ToDictionary(x => x.Id, x => x.SignedDebt),
                finalBalanceOverride: baseDocuments.ToDictionary(x => x.Id, x => x.FinalBalance),
                overdueDaysOverride: baseDocuments.ToDictionary(x => x.Id, x => x.OverdueDays))
            : await LoadSalesServiceOnLocalDatabaseAsync(() => debts.BuildCreditRegisterAsync(
                supplier.Id,
                restoredDocuments.Select(x => x.DocumentNumber)
                    .Concat(new[] { syntheticDocument.DocumentNumber })
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                supplier.Name,
                supplier.CreditLimit.Amount,
                payments.Sum(x => x.Amount.Amount))) ?? LandeVio.Application.Finance.SupplierLedger.FromRestoredDocuments(
                restoredDocuments,
                supplier.Name,
                supplier.CreditLimit.Amount,
                payments.Sum(x => x.Amount.Amount),
                syntheticDocument,
                isBaseDocument: baseDocuments.ToDictionary(x => x.Id, x => x.IsBaseDocument),
                signedDebtOverride: baseDocuments.ToDictionary(x => x.Id, x => x.SignedDebt),
                finalBalanceOverride: baseDocuments.ToDictionary(x => x.Id, x => x.FinalBalance),
                overdueDaysOverride: baseDocuments.ToDictionary(x => x.Id, x => x.OverdueDays));
        static string FormattedBaseDocument(BaseDocumentDetail document)
        {
            // These document amounts are held scaled by 1,000,000. For example, 2 500 000 000 / 1
            // 000 000 shows as 2500.00 тг.
            const decimal tenge = 1_000_000m;
            return document.DocumentKind switch
            {
                "Invoice" => $"{document.DisplayName} · закупка {document.TotalSum / tenge:0.00} тг · долг {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг",
                "Check" => $"{document.DisplayName} · продажа {document.TotalSum / tenge:0.00} тг · разница {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг",
                "Return" => $"{document.DisplayName} · возврат {document.TotalSum / tenge:0.00} тг · разница {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг",
                "PaperCheck" => $"{document.DisplayName} · бумажный чек {document.TotalSum / tenge:0.00} тг · разница {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг",
                "DebtRestore" => $"{document.DisplayName} · контрольный долг {document.TotalSum / tenge:0.00} тг · разница {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг",
                _ => $"{document.DisplayName} · документ {document.TotalSum / tenge:0.00} тг · разница {document.SignedDebt / tenge:0.00} тг · итого сальдо {document.FinalBalance / tenge:0.00} тг"
            };
        }
        var creditLines = credit.Documents.Select(document =>
        {
            var matchedBase = baseDocuments.FirstOrDefault(item => item.DocumentKey == document.DocumentKey);
            // A credit document with no matching base document is shown as a negative influence
            // with its final balance only.
            return matchedBase is null ? $"{document.DisplayName} · отрицательное влияние · итого сальдо {document.FinalBalance / 1_000_000m:0.00} тг" : FormattedBaseDocument(matchedBase);
        }).ToArray();
        var storedHistory = SupplierHistoryFor(supplier, payments);
        var freshHistory = await LoadSalesServiceOnLocalDatabaseAsync(() => loyaltyService.BuildSupplierHistoryAsync(supplier.Id, supplier.Name, LandeVio.Application.Finance.SupplierLedger.DocumentNumbers(credit)));
        var history = freshHistory is null ? storedHistory : freshHistory.Concat(storedHistory);
        var catalog = supplierItems
            .Where(x => x.StoreId == storeId && x.SupplierId == supplier.Id)
            .OrderBy(x => x.ProductNameRu)
            .Select(x => $"{x.ProductNameRu}{(string.IsNullOrWhiteSpace(x.Barcode) ? string.Empty : " · штрихкод " + x.Barcode)} · {x.LastPrice.Amount:0.00}")
            .ToList();

        var creditBoard = new Grid();
        CardMotion.ApplyDefault(creditBoard);
        creditBoard.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        creditBoard.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        creditBoard.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        creditBoard.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        creditBoard.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        creditBoard.ColumnDefinitions.Add(new() { Width = new GridLength(1.3, GridUnitType.Star) });
        creditBoard.RowDefinitions.Add(new() { Height = GridLength.Auto });
        creditBoard.RowDefinitions.Add(new() { Height = GridLength.Auto });
        creditBoard.Children.Add(InventoryNeutralDot(9));
        AddCreditBoardCell(creditBoard, 1, "Лимит", $"{creditLimit:0.00} тг");
        AddCreditBoardCell(creditBoard, 2, "Срок лимита", $"{credit.LimitMonths} мес. · до {credit.DueDate:dd.MM.yyyy}");
        AddCreditBoardCell(creditBoard, 3, "Оплачено", $"{paid:0.00} тг");
        AddCreditBoardCell(creditBoard, 4, "Разница", $"{credit.TotalSigned / 1_000_000m:0.00} тг");
        AddCreditBoardCell(creditBoard, 5, "Итого", $"{credit.TotalBalance / 1_000_000m:0.00} тг");
        AddCreditBoardCell(creditBoard, 6,
            $"Долг по диапазону · {credit.PeriodFrom:dd.MM.yyyy}–{credit.PeriodTo:dd.MM.yyyy} · {credit.OpeningBalance / 1_000_000m:0.00} + {credit.PeriodTotal / 1_000_000m:0.00}",
            $"{credit.ClosingBalance / 1_000_000m:0.00} тг");
        var creditOverdueDays = credit.OverdueDays;
        var selectedCreditHeader = creditOverdueDays > 0 ? $"Выбранные накладные · просрочка {creditOverdueDays} дн." : "Выбранные накладные · срок в норме";
        AddCreditBoardCell(creditBoard, 7, selectedCreditHeader, creditLines.Length == 0 ? "накладные не выбраны" : string.Join(Environment.NewLine, creditLines), 0, creditOverdueDays > 0 ? InventoryTone(ColorHelper.FromArgb(255, 209, 76, 76)) : InventoryNeutralDot(9));
        // The "current" debt document has a display name containing the normalized supplier name,
        // or a number that appears in the note. An empty normalized name never matches.
        var currentAsDebtDocument = credit.Documents.FirstOrDefault(x =>
            highlighted.Length > 0 &&
            ((LandeVio.Application.Finance.SupplierLedger.NormalizeName(x.DisplayName).Contains(highlighted, StringComparison.Ordinal) ||
              (!string.IsNullOrWhiteSpace(x.DocumentNumber) && supplier.Note.Contains(x.DocumentNumber, StringComparison.OrdinalIgnoreCase)))));
        if (supplier.ActualBalance > decimal.Zero || ownDebt != decimal.Zero || currentAsDebtDocument is not null)
        {
            var actualBalance = supplier.ActualBalance.Amount;
            // The remainder is Amount − Paid, floored at 0; with no document it is 0. For example,
            // 100 − 30 = 70, and 30 − 100 shows 0.
            var actualDocumentAmount = Math.Max(currentAsDebtDocument?.Amount - currentAsDebtDocument?.Paid ?? 0m, 0m);
            // The document remainder wins when positive. Otherwise the larger of own debt and the
            // supplier's actual balance is used.
            var fallbackAmount = actualDocumentAmount > 0 ? actualDocumentAmount : Math.Max(ownDebt, actualBalance);
            var actualDebtError = supplier.ValidateActualDebt();
            var actualHeader = ownDebt > actualBalance || actualDebtError is not null ? "фактический долг проверено по заметкам" : "фактический долг по заметкам";
            var actualPayload = currentAsDebtDocument is null
                ? LandeVio.Application.Finance.ActualBalanceAdvice.BuildPayload($"{(string.IsNullOrWhiteSpace(highlighted) ? supplier.Name : highlighted)} · факт. долг", fallbackAmount, supplier.ActualBalancePaymentDay)
                : LandeVio.Application.Finance.ActualBalanceAdvice.BuildPayload($"{currentAsDebtDocument.DisplayName} · факт. долг", Math.Max(currentAsDebtDocument.Amount - currentAsDebtDocument.Paid, 0m), supplier.ActualBalancePaymentDay);
            var actualText = currentAsDebtDocument is not null
                ? $"документ: {currentAsDebtDocument.DisplayName}{(string.IsNullOrWhiteSpace(currentAsDebtDocument.DocumentNumber) ? "" : " · " + currentAsDebtDocument.DocumentNumber)} · сумма {currentAsDebtDocument.Amount:0.00} тг · оплачено {currentAsDebtDocument.Paid:0.00} тг · остаток {actualDocumentAmount:0.00} тг"
                : "сверить фактический долг и срок лимита кредита по заметкам поставщика";
            var actualCell = AddCreditBoardCell(creditBoard, 8, actualHeader, actualText, actualDocumentAmount > 0 ? actualDocumentAmount : 0);
            actualCell.ContextFlyout = CreateSignalContextFlyout(new SearchHit("payment", "Фактический долг", actualPayload));
            // The cell turns red when own debt exceeds the actual balance or the actual-debt
            // validation reports an error.
            if (ownDebt > actualBalance || actualDebtError is not null)
            {
                actualCell.Background = InventoryTone(ColorHelper.FromArgb(255, 209, 76, 76));
                if (actualDebtError is not null)
                {
                    AddInfoRow(creditBoard, 9, "Проверка факт. долга", actualDebtError);
                }
            }
        }
        var hasPaper = credit.Documents.Contains(CreditDocumentKind.PaperCheck);
        var hasActual = credit.Documents.Contains(CreditDocumentKind.ActualCheck);
        if (hasPaper && hasActual)
        {
            AddPulsingWarning(creditBoard, "Есть бумажный чек и фактическая чековая лента", "документы считаются как один реальный чек; повторить команду синхронизации чеков не нужно");
        }
        else if (hasPaper)
        {
            AddPulsingWarning(creditBoard, "Долг есть только по бумажному чеку", "положительное изменение разобрано построчно; фактическая лента у поставщика не найдена в заметке");
        }

        var content = new StackPanel { Width = 1320, Spacing = 12 };
        ApplySettingsCardSurface(content);
        content.Children.Add(new TextBlock { Text = "Шапка поставщика", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        content.Children.Add(creditBoard);
        AddInfoRow(content, "Наименование", supplier.Name);
        AddInfoRow(content, "Телефон", string.IsNullOrWhiteSpace(supplier.Phone) ? "не указан" : supplier.Phone);
        AddInfoRow(content, "Кредитный лимит", $"{supplier.CreditLimit.Amount:0.00} {supplier.CreditLimit.Currency}");
        AddInfoRow(content, "Фактический долг", $"{supplier.ActualBalance.Amount:0.00} {supplier.ActualBalance.Currency}");
        AddInfoRow(content, "Текущее сальдо", $"{credit.FinalBalance / 1_000_000m:0.00} {supplier.ActualBalance.Currency}");
        AddInfoRow(content, "Долг выбранных документов", $"{credit.Balance / 1_000_000m:0.00} {supplier.ActualBalance.Currency}");
        AddInfoRow(content, "Лимит действует", $"{credit.LimitMonths} мес. · до {credit.DueDate:dd.MM.yyyy}");
        AddInfoRow(content, "Оплачено по счету", $"{paid:0.00} {supplier.ActualBalance.Currency}");
        AddInfoRow(content, "Заметка", string.IsNullOrWhiteSpace(supplier.Note) ? "нет" : supplier.Note);

        content.Children.Add(new TextBlock { Text = "История поставщика", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) });
        var historyList = new ListView { ItemsSource = history, Height = 130, SelectionMode = ListViewSelectionMode.None };
        historyList.ItemTemplate = (DataTemplate)XamlReader.Load(
            """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <TextBlock Text="{Binding}" MaxLines="2" TextWrapping="NoWrap" />
            </DataTemplate>
            """);
        content.Children.Add(historyList);

        if (catalog.Count > 0)
        {
            content.Children.Add(new TextBlock { Text = "Товары поставщика", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) });
            var catalogList = new ListView { ItemsSource = catalog, Height = 130, SelectionMode = ListViewSelectionMode.None };
            catalogList.ItemTemplate = (DataTemplate)XamlReader.Load(
                """
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
                  <Grid Padding="6" CornerRadius="4" Background="{ThemeResource SubtleFillColorSecondaryBrush}" Margin="0,0,0,4">
                    <TextBlock Text="{Binding}" MaxLines="2" TextWrapping="NoWrap" />
                  </Grid>
                </DataTemplate>
                """);
            content.Children.Add(catalogList);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = supplier.Name,
            CloseButtonText = "Закрыть",
            PrimaryButtonText = "По дате",
            SecondaryButtonText = "Добавить корректировку",
            Content = new ScrollViewer { Content = content, Width = 1040, Height = 660 }
        };
        DialogPolish.Apply(dialog);
        var dialogResult = await dialog.ShowAsync();
        // The primary button opens the supplier card page; the secondary button records a
        // credit-limit date adjustment on the local database.
        if (dialogResult == ContentDialogResult.Primary)
        {
            await ReturnToSupplierAsync(supplier);
        }
        else if (dialogResult == ContentDialogResult.Secondary)
        {
            var payment = new AddDateAdjustment(currentUser.Id, parsedSupplierHistory);
            payment.Initialize(supplier, credit.Balance, credit.Documents, credit.ClosingBalance);
            payment.XamlRoot = Content.XamlRoot;
            DialogPolish.Apply(payment);
            if (await payment.ShowAsync() == ContentDialogResult.Primary)
            {
                var occurredAt = payment.OccurredAt;
                var finance = new FinanceService(new ReturningFinanceRepository(new SqliteFinanceRepository(localDatabase)), currentUser);
                await LoadSalesServiceOnLocalDatabaseAsync(() => finance.ApplyCreditLimitDateAdjustmentAsync(supplier.Id, payment.PaymentAmount, occurredAt, currentUser.Id, payment.Note));
            }
        }
    }

    private async Task ReturnToSupplierAsync(Supplier supplier)
    {
        // With a blank note the ledger uses every stock movement for this supplier name. Otherwise
        // the note is split on '·' and trimmed, and pieces longer than one character are passed as
        // document numbers. A null register falls back to the ledger.
        var credit = String.IsNullOrWhiteSpace(supplier.Note)
            ? LandeVio.Application.Finance.SupplierLedger.FromRestoredDocuments(
                LandeVio.Application.Finance.SupplierLedger.ToRestoredDocuments(stockMovements.Where(x => x.StoreId == storeId && x.SupplierOrClient == supplier.Name)),
                supplier.Name,
                supplier.CreditLimit.Amount,
                supplierPayments.Where(x => x.StoreId == storeId && x.SupplierId == supplier.Id).Sum(x => x.Amount.Amount))
            : await LoadSalesServiceOnLocalDatabaseAsync(() => debts.BuildCreditRegisterAsync(supplier.Id,
                supplier.Note.Split('·').Select(x => x.Trim()).Where(x => !String.IsNullOrWhiteSpace(x) && x.Length > 1),
                supplier.Name,
                supplier.CreditLimit.Amount,
                supplierPayments.Where(x => x.StoreId == storeId && x.SupplierId == supplier.Id).Sum(x => x.Amount.Amount)))
                ?? LandeVio.Application.Finance.SupplierLedger.FromRestoredDocuments(
                    LandeVio.Application.Finance.SupplierLedger.ToRestoredDocuments(stockMovements.Where(x => x.StoreId == storeId && x.SupplierOrClient == supplier.Name)),
                    supplier.Name,
                    supplier.CreditLimit.Amount,
                    supplierPayments.Where(x => x.StoreId == storeId && x.SupplierId == supplier.Id).Sum(x => x.Amount.Amount));
        var detailedDocuments = new List<CreditDocument>();
        foreach (var document in credit.Documents)
        {
            // Each credit document is expanded into the matching confirmed or split incoming
            // movements, by number (case-insensitive) or by the reason containing its display
            // name. An unmatched document is kept as it is.
            var matching = stockMovements.Where(x =>
                x.StoreId == storeId &&
                x.SupplierOrClient == supplier.Name &&
                x.MovementKind == WarehouseMovementKind.Incoming &&
                x.DocumentStatus is WarehouseDocumentStatus.Confirmed or WarehouseDocumentStatus.Split &&
                (String.Equals(x.DocumentNumber, document.DocumentNumber, StringComparison.OrdinalIgnoreCase) ||
                 x.Reason.Contains(document.DisplayName, StringComparison.OrdinalIgnoreCase))).ToList();
            if (matching.Count > 0)
            {
                detailedDocuments.AddRange(LandeVio.Application.Finance.SupplierLedger.ToRestoredDocuments(matching));
            }
            else
            {
                detailedDocuments.Add(document);
            }
        }
        credit = credit with { Documents = detailedDocuments };
        var page = new SupplierCardPage();
        var baseDocuments = new List<BaseDocumentDetail>();
        foreach (var document in detailedDocuments)
        {
            if (await warehouseDocumentsService.HasPersistedBasisAsync(document, CancellationToken.None))
            {
                var loadedBasis = await warehouseDocumentsService.RestoreSignedDebtAsync(document, CancellationToken.None);
                if (loadedBasis is not null && loadedBasis.WarehouseKind == WarehouseKind.Selling && document.WarehouseKind != WarehouseKind.Selling)
                {
                    baseDocuments.Add(await BuildSupplierBaseDocumentAsync(document));
                    continue;
                }
                if (loadedBasis is null)
                {
                    baseDocuments.Add(await BuildSupplierBaseDocumentAsync(document));
                    continue;
                }
                baseDocuments.Add(await BuildSupplierBaseDocumentAsync(loadedBasis));
                continue;
            }

            var sellingDebt = await ReplacedByDebtRestoreAsync(document);
            baseDocuments.Add(await BuildSupplierBaseDocumentAsync(sellingDebt ?? document));
        }
        page.Initialize(supplier, supplierItems.ToList(), credit, baseDocuments,
            (supplierToSave, notes) =>
            {
                var updated = suppliers.FirstOrDefault(x => x.Id == supplierToSave.Id) ?? supplierToSave;
                updated = updated with { Note = notes };
                suppliers[Math.Max(0, suppliers.FindIndex(x => x.Id == updated.Id))] = updated;
                AddAudit(DomainAuditAction.Update, nameof(Supplier), updated.Id, new { updated.Name, NoteUpdated = true });
                QueueSaleRefresh(RefreshPartnersView);
                return updated;
            },
            (supplierItem, productName, measurement, sale, remark, packages, units, barcode) =>
            {
                var item = supplierItems.FirstOrDefault(x => x.Id == supplierItem.Id) ?? supplierItem;
                var index = supplierItems.FindIndex(x => x.Id == item.Id);
                supplierItems[index] = item with
                {
                    ProductNameRu = productName,
                    PurchaseUnit = string.IsNullOrWhiteSpace(measurement.DisplayNameRu) ? item.PurchaseUnit : measurement.DisplayNameRu,
                    LastPrice = Money(packages.FirstOrDefault(x => x.Option == FinalPriceOption.RecommendDefaultSell)?.RecommendedPrice ?? item.LastPrice.Amount),
                    Barcode = barcode
                };
                AddAudit(DomainAuditAction.Update, nameof(Product), item.ProductId, new { productName, measurement.DisplayNameRu, sale.Amount });
                QueueSaleRefresh(RefreshPartnersView);
                return item;
            },
            actionType =>
            {
                // Paid and write-off both open the payment dialog. Any other action except
                // change-date only shows a hint.
                if (actionType is "paid" or "writeoff")
                {
                    ShowPaymentDialog(supplier);
                    return;
                }
                if (actionType != "change-date")
                {
                    ShowAction("Выбрано: " + actionType + ". Для долга по чеку подходят оплата или списание.");
                    return;
                }
                ShowAction("Для накладной выберите строку документа и измените срок отдельно или посмотрите «История поставщика».");
            },
            (warehouseProduct, productUnit, documentNumber, warehouseKind) =>
            {
                ShowAction($"Открыт документ {documentNumber}, приход {warehouseProduct.NameRu}, {productUnit.DisplayNameRu}");
                // The dialog is queued on the page's dispatcher, so it opens after this callback
                // has returned its completed task.
                page.DispatcherQueue?.TryEnqueue(async () => await ShowWarehouseDocumentDialogAsync(documentNumber, warehouseKind, warehouseProduct.Id));
                return Task.CompletedTask;
            },
            async document =>
            {
                var changed = await RunSaleActionAsync(async () =>
                {
                    var restored = await warehouseDocumentsService.RestoreSignedDebtAsync(document);
                    var baseDocument = restored;
                    if (document.WarehouseKind == WarehouseKind.Incoming && baseDocument?.WarehouseKind == WarehouseKind.Selling)
                    {
                        var originalIncoming = await warehouseDocumentQueryService.ResolveGroupedDocumentAsync(
                            document.DocumentNumber,
                            WarehouseKind.Incoming,
                            document.PartnerId,
                            storeId,
                            document.OperationSign);
                        // An outbound debt-restore (Контроль долга) overrides the incoming invoice
                        // only in the same calendar moment. A debt-restore days ahead of the
                        // invoice is a plain superseded one and must not pin this invoice's date.
                        var editedDate = document.OccurredAtUtc;
                        // The restore's date is used only when it is an archive date and either
                        // the incoming invoice date is not, or the restore is earlier.
                        if (baseDocument is not null
                            && IsArchiveDate((DateTimeOffset?)baseDocument.OccurredAtUtc)
                            && (!IsArchiveDate(originalIncoming?.OccurredAtUtc) || baseDocument.OccurredAtUtc < (originalIncoming?.OccurredAtUtc ?? baseDocument.OccurredAtUtc)))
                        {
                            editedDate = baseDocument.OccurredAtUtc;
                        }
                        else if (originalIncoming is not null)
                        {
                        // The supplier card stores a signed credit movement; openers
                        // receive the editable incoming invoice. Keep the restored
                        // percents so the existing document is updated instead of
                        // creating a duplicate restore.
                        document = originalIncoming with
                        {
                            ActualDebtPercent = document.ActualDebtPercent,
                            RestorePercentFromNote = document.RestorePercentFromNote,
                            DiscountPercent = document.DiscountPercent
                        };
                        }
                        baseDocument = await ReplacedByDebtRestoreAsync(originalIncoming ?? document);
                        // With no replacement, or a replacement that is itself an Invoice or
                        // ControlDebt, an incoming base document is ensured at the edited date.
                        if (baseDocument is null or { DocumentKind: "Invoice" or "ControlDebt" })
                        {
                            var context = new InvoiceImportContext
                            {
                                SupplierName = supplier.Name,
                                PartnerId = supplier.Id,
                                WarehouseKind = WarehouseKind.Incoming,
                                OperationDateUtc = editedDate,
                                DiscountPercent = document.DiscountPercent
                            };
                            var baseIncomingDocument = await warehouseDocumentsService.EnsureSupplierDebtBaseDocumentAsync(
                                document with { DiscountPercent = document.DiscountPercent },
                                supplier.Name,
                                context);
                            baseDocument = baseIncomingDocument;
                        }
                        if (editedDate != document.OccurredAtUtc)
                        {
                            document = document with { OccurredAtUtc = editedDate };
                        }
                    }
                    // Fallback chain for the base: the resolved document, then the synthetic
                    // supplier document, then the document itself.
                    baseDocument ??= await BuildSyntheticSupplierBaseDocumentAsync(supplier);
                    if (baseDocument is null)
                    {
                        baseDocument = document;
                    }
                    // The displayed sign defaults to +1. The journal sign defaults to −1 for
                    // PaperCheck and ActualCheck and +1 otherwise. A non-zero JournalSign on the
                    // base document overrides it.
                    var displayedSign = supplierActions.RestoredSigns?.TryGetValue(document.DocumentKey, out var restoredSign) == true
                        ? restoredSign
                        : 1;
                    var displayedJournalSign = supplierActions.RestoredJournalSigns?.TryGetValue(document.DocumentKey, out var restoredJournalSign) == true
                        ? restoredJournalSign
                        : document.DocumentKind is "PaperCheck" or "ActualCheck" ? -1 : 1;
                    var journalSign = baseDocument.JournalSign != 0 ? baseDocument.JournalSign : displayedJournalSign;
                    if (!await supplierActions.ConfirmDebtAdjustmentAsync(supplier, document, action =>
                        {
                            // Accepting paper checks saves as Contract, writing off paper debt as
                            // WriteOff, and every other action as Selling.
                            var warehouseKind = action == SupplierAction.AcceptPaperChecks
                                ? WarehouseKind.Contract
                                : action == SupplierAction.WriteOffPaperDebt
                                    ? WarehouseKind.WriteOff
                                    : WarehouseKind.Selling;
                            var context = new InvoiceImportContext
                            {
                                SupplierName = supplier.Name,
                                PartnerId = supplier.Id,
                                WarehouseKind = warehouseKind,
                                OperationDateUtc = document.OccurredAtUtc,
                                DiscountPercent = baseDocument.DiscountPercent,
                                DocumentNumber = document.DocumentKind == "Invoice" ? document.DocumentNumber ?? string.Empty : string.Empty
                            };
                            return warehouseDocumentsService.SaveSupplierDebtRestoreWithResultAsync(document, supplier.Name, context, baseDocument.OperationSign, document.DocumentNumber, displayedSign, journalSign);
                        }, () => SelectedFinanceDate.AddDays(15)))
                    {
                        ShowAction("Действие не выбрано.");
                        return false;
                    }
                    // supplierActions already persisted the adjustment; applying it
                    // again would double-apply the payment.
                    await LoadAllDataAsync();
                    return true;
                });
            },
            () => Task.CompletedTask, async () =>
            {
                await LoadAllDataAsync();
                await ReturnToSupplierAsync(supplier);
            }, selectedCustomer, summary, alerts, customers, exchangeCourse);
        await DialogPolish.HideWhenPointerLeavesAsync(this, page);
    }
}

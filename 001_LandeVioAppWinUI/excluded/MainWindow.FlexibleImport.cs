using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application;
using LandeVio.Application.Importing;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void CsvImport_Click(object sender, RoutedEventArgs e)
    {
        // Staff without inventory rights leave before the file picker opens.
        if (!CanManageInventory()) return;
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".xlsx");
        picker.FileTypeFilter.Add(".csv");
        picker.FileTypeFilter.Add(".txt");
        picker.FileTypeFilter.Add(".tsv");
        picker.FileTypeFilter.Add(".vcard");
        picker.FileTypeFilter.Add(".vcf");
        // A desktop WinUI picker must be tied to the window handle, or it fails to show.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        // A null file means the picker was cancelled.
        if (file == null) return;

        try
        {
            var parseResult = await ReadFlexibleImportRowsAsync(file);
            var stars = ShowImportWarningStars(parseResult.Warnings);
            var rows = ShowImportWarningSquares(parseResult.Rows, ImportSourceKind.Inventory, stars.Stars, stars.Completed);
            // When warnings filter out every row, the error text depends on whether any star or
            // amount cells were flagged.
            if (!rows.Any())
            {
                ShowError("Excel не найден", stars.StarCells.Count == 0 && stars.AmountCells.Count == 0
                    ? "В файле не найдено строк для импорта. Заполните красные и желтые подсвеченные ячейки и попробуйте снова."
                    : "Ячейки с предупреждениями подсвечены звездочкой. Добавьте недостающие данные или нажмите еще раз без предупреждений.");
                return;
            }

            var detectedColumnMap = ShowDetectedColumnMap(parseResult);
            // Warnings are computed a second time from the rows that survived, so the review shows
            // only the issues still open.
            var reviewStars = ShowImportWarningStars(rows.Select(row => row.Source));
            var reviewRows = ShowImportWarningSquares(rows, ImportSourceKind.Inventory, reviewStars.Stars, reviewStars.Completed);
            var review = new ImportReviewWindow(BuildImportReviewSummary(reviewRows, Array.Empty<ImportWarning>()), detectedColumnMap, reviewRows)
            {
                Owner = this
            };
            review.Activate();
            // Anything other than Confirm, including closing the window, leaves the database
            // unchanged.
            if (await review.Result != ImportReviewResult.Confirm)
            {
                return;
            }

            // Only rows that passed review are committed; the file name is kept as source context.
            var result = await CommitFlexibleImportRowsAsync(reviewRows, file.Name);
            RemoveImportedWarningSquares(result.ImportedRows);
            UpdateImportWarningFrames();
            // Warning frames are refreshed and data is reloaded before the summary, so the view
            // matches what was saved.
            Reload();
            ShowInfo(
                "Файл импортирован",
                $"Импортированы строки: {result.ImportedRows.Count}. Заполнены и подсвечены ячейки предупреждений: {stars.WarningGroups}. Уже заполненные ячейки без предупреждений не менялись. Синие ячейки отсутствующих данных создавать строку не могут. Остались синие ячейки, которые нужно заполнить: {reviewStars.WarningGroups}. Новых товаров: {result.CreatedProducts}. Партии закупки: {result.PurchaseBatches}.");
        }
        catch (Exception ex)
        {
            // A failure during parsing or committing shows only the exception message. Rows
            // already saved before the failure stay saved.
            ShowError("Ошибка чтения Excel", ex.Message);
        }
    }

    private Task<DetectedColumnMap> ShowImportColumnMappingDialogAsync(InventoryImportParseResult parseResult)
    {
        // The detected map is the starting selection for each picker; candidates carry fill and
        // numeric counts to help the user choose.
        var source = parseResult.Columns;
        var candidates = parseResult.CandidateColumns.Select(column => new ImportColumnPickerOption(
                column.Index,
                column.HeaderName,
                $"{column.HeaderName} | колонка: {column.ColumnLetter} | товар: {column.FilledRows} | пример: {column.Example}",
                column.ExampleList,
                column.FilledRows,
                column.NumericRows))
            .ToList();
        var dialog = new ContentDialog
        {
            Title = "Проверьте поля перед импортом",
            PrimaryButtonText = "Проверить по этой таблице",
            CloseButtonText = "Выбрать в окне",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        var root = new Grid { MinWidth = 900, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } } };
        root.Children.Add(new TextBlock
        {
            Text = "Если столбец выбран неправильно, откройте поле и выберите другой мышкой, влево или вправо. Справа показан образец значений из найденного столбца.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12), ColumnSpacing = 18, RowSpacing = 12 };
        for (var i = 0; i < 3; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        var name = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Админификатсияи номгӯй / Название товара", "Товаре наименовании пешбаргашт", source.Name, candidates, 0, 0);
        var barcode = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Баркод / Штрихкод", "Баркод / Штрихкод", source.Barcode, candidates, 1, 0);
        var sale = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Нархи фурӯш / Цена продажи", "Нархи фурӯш / Цена продажи", source.SalePrice, candidates, 2, 0);
        // The purchase-price picker is created with 0 where the other pickers use AutoValue.
        var purchase = AddImportMappingPicker(grid, 0, "Нархи харид / Цена закупки", "Нархи харид / Цена закупки", source.PurchasePrice, candidates, 0, 1);
        var expiry = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Мӯҳлат / Срок годности", "Мӯҳлат / Срок годности", source.Expiration, candidates, 1, 1);
        var amount = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Миқдор (баҳисобгирӣ) / Количество учета", "Миқдор (баҳисобгирӣ) / Количество учета", source.Amount, candidates, 2, 1);
        var supplier = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Таъминкунанда / Поставщик", "Таъминкунанда / Поставщик", source.Supplier, candidates, 0, 2);
        var batch = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Рақами партия / Номер партии", "Рақами партия / Номер партии", source.Batch, candidates, 1, 2);
        var measurement = AddImportMappingPicker(grid, FlexibleImportColumns.AutoValue, "Чанак / Ед. измерения", "Чанак / Ед. измерения", source.Measurement, candidates, 2, 2);
        for (var i = 0; i < 3; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        root.Children.Add(grid);

        // The button resets every picker to AutoValue and then replaces itself with full column
        // selectors.
        var more = new Button { Content = "Показать все поля и выбрать вручную", Margin = new Thickness(0, 0, 0, 8) };
        more.Click += (_, _) =>
        {
            SetImportMappingValue(name, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(barcode, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(purchase, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(sale, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(expiry, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(amount, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(supplier, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(batch, FlexibleImportColumns.AutoValue);
            SetImportMappingValue(measurement, FlexibleImportColumns.AutoValue);
            root.Children.Remove(more);
            var columns = AddColumnSelector("Название товара", source.Name, parseResult.AllColumns);
            // The selector call comes before && so that every selector is added even after an
            // earlier one returns false.
            columns = AddColumnSelector("Штрих-код", source.Barcode, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Цена закупки", source.PurchasePrice, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Цена продажи", source.SalePrice, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Срок годности", source.Expiration, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Количество", source.Amount, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Поставщик", source.Supplier, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Номер партии", source.Batch, parseResult.AllColumns) && columns;
            columns = AddColumnSelector("Единица измерения", source.Measurement, parseResult.AllColumns) && columns;
            // If any field has no header match, a hint says the columns must be chosen manually.
            if (!columns)
            {
                root.Children.Add(new TextBlock { Text = "В файле не нашлись заголовки, поэтому для каждого поля нужно выбрать столбец вручную справа. Сообщение о том, что меняется в файле, будет перед предпросмотром.", TextWrapping = TextWrapping.Wrap, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AppTextSecondaryBrush"], Margin = new Thickness(0, 0, 0, 8) });
            }
            dialog.XamlRoot = Content.XamlRoot;
        };

        AppTheme.ApplyContentDialog(dialog);
        // Both buttons store the built map in Tag; Completed reads it from there. Null picker
        // values fall back to AutoValue.
        dialog.PrimaryButtonClick += (_, _) => dialog.Tag = BuildImportColumnMap(name.Value, parseResult.AllColumns, barcode.Value ?? FlexibleImportColumns.AutoValue, purchase.Value ?? FlexibleImportColumns.AutoValue, sale.Value ?? FlexibleImportColumns.AutoValue, expiry.Value ?? FlexibleImportColumns.AutoValue, amount.Value ?? FlexibleImportColumns.AutoValue, supplier.Value ?? FlexibleImportColumns.AutoValue, batch.Value ?? FlexibleImportColumns.AutoValue, measurement.Value ?? FlexibleImportColumns.AutoValue);
        dialog.CloseButtonClick += (_, _) => dialog.Tag = BuildImportColumnMap(name.Value, parseResult.AllColumns, barcode.Value ?? FlexibleImportColumns.AutoValue, purchase.Value ?? FlexibleImportColumns.AutoValue, sale.Value ?? FlexibleImportColumns.AutoValue, expiry.Value ?? FlexibleImportColumns.AutoValue, amount.Value ?? FlexibleImportColumns.AutoValue, supplier.Value ?? FlexibleImportColumns.AutoValue, batch.Value ?? FlexibleImportColumns.AutoValue, measurement.Value ?? FlexibleImportColumns.AutoValue);
        // The dialog is not awaited. The result comes through the Completed handlers that both
        // buttons trigger.
        dialog.ShowAsync();
        // Continuations run asynchronously, so the awaiting code does not resume inside the
        // dialog's click handler.
        var result = new TaskCompletionSource<DetectedColumnMap>(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Completed(object? sender, object args)
        {
            var columnMap = (DetectedColumnMap)(sender as ContentDialog)!.Tag;
            // If the chosen map matches the current columns, no re-read is needed and it is
            // returned as is.
            if (AreSameMapAssignments(columnMap, parseResult.AllColumns))
            {
                result.TrySetResult(columnMap);
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Нужно обновить таблицу просмотра",
                Content = "Вы выбрали другой столбец. Реальные строки должны быть перепрочитаны прямо сейчас. Пустые или не найденные поля появятся отдельной строкой после вашей проверки.",
                PrimaryButtonText = "Обновить Excel предпросмотр",
                CloseButtonText = "Оставить текущий",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            AppTheme.ApplyContentDialog(dialog);
            // Declining the refresh keeps the originally detected map and discards the user's
            // changes.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                result.TrySetResult(parseResult.Columns);
                return;
            }

            result.TrySetResult(columnMap);
        }

        dialog.PrimaryButtonClick += Completed;
        dialog.CloseButtonClick += Completed;
        return result.Task;
    }

    private Task<ImportReviewOutcome> ShowImportReviewDialogAsync(IReadOnlyList<ImportReviewRow> parsedRows, IReadOnlyList<ImportWarning> warnings, Supplier? selectedSupplier = null, bool requireIncomingSupply = false)
    {
        var result = new TaskCompletionSource<ImportReviewOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult lets whichever happens first, finish, continue or close, decide the
        // outcome; later calls are ignored.
        void Finish(ContentDialogButton button) => result.TrySetResult(new ImportReviewOutcome(button, true));
        void Continue(IReadOnlyList<ImportReviewRow> repairedRows, ImportReviewContext context)
        {
            result.TrySetResult(new ImportReviewOutcome(ContentDialogButton.Primary, true, repairedRows, context.ColumnMap, context.SupplierCatalogOption, context.IncomingSupplyOption));
        }
        var review = new ImportReviewWindow(BuildImportReviewSummary(parsedRows, warnings), rows: parsedRows, supplier: selectedSupplier, allowIncomingSupply: requireIncomingSupply)
        {
            Owner = this
        };
        review.SetFinishHandler(Finish, Continue);
        // Closing the window without finishing gives a Close outcome marked as not completed.
        review.Closed += (_, _) => result.TrySetResult(new ImportReviewOutcome(ContentDialogButton.Close, false));
        review.Activate();
        return result.Task;
    }

    // Save reviewed import rows as products and purchase batches.
    private async Task<FlexibleImportCommitResult> CommitFlexibleImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, string sourceFileName, bool moveToSalesFloor = false)
    {
        var createdProducts = 0;
        var purchaseBatches = 0;
        var importedRows = new List<ImportReviewRow>();
        // The resolution index is built once per commit and updated as products are created, so
        // duplicate rows map to one product.
        var resolutionIndex = importResolutionCache.Resolve(products);
        foreach (var row in rows)
        {
            // Rows that cannot be imported are skipped silently and are left out of importedRows.
            if (!CanImportReviewRow(row))
            {
                continue;
            }

            // Parsing helpers take a field label, which suggests invalid text fails with a named
            // field rather than defaulting.
            var quantity = GetPositiveDecimal(row.AmountText, "количество");
            var purchasePrice = GetMoney(row.PurchasePriceText, "закупочная цена");
            var salePrice = GetMoney(row.SalePriceText, "цена продажи");
            var product = ResolveImportedProduct(row, salePrice, resolutionIndex);
            // createdProducts counts distinct product ids added to importedProductIds, which is a
            // field, so ids added in earlier imports are not counted again.
            if (importedProductIds.Add(product.Id))
            {
                createdProducts++;
            }

            var supplier = EnsureSupplier(row.SupplierName);
            // Merge with an existing active lot of the same product, supplier and batch number.
            var existing = db.PurchaseBatches.FindMergeTarget(product.Id, supplier.Id, row.BatchNumber);
            if (existing is not null)
            {
                // Row quantities are multiplied by the package factor. For example, 3 rows of "10
                // per pack" become 30 units.
                var addedQty = quantity * ImportPackageFactor(row);
                var updated = existing.AddQuantity(addedQty);
                db.PurchaseBatches.Update(updated);
            }
            else
            {
                var entityId = Guid.NewGuid();
                var batch = new PurchaseBatch(
                    entityId,
                    product.Id,
                    supplier?.Id,
                    row.BatchNumber,
                    row.ExpirationDate,
                    Money.Somoni(Math.Round(purchasePrice, 2)),
                    quantity * ImportPackageFactor(row));
                db.PurchaseBatches.Add(batch);
            }
            // The counter goes up for merged and new batches alike.
            purchaseBatches = purchaseBatches + 1;
            if (moveToSalesFloor)
            {
                // When a new batch was added, its id is found again through the same merge lookup.
                Guid? batchId = existing?.Id ?? db.PurchaseBatches.FindMergeTarget(product.Id, supplier.Id, row.BatchNumber)?.Id;
                var receipt = new Receipt(Guid.NewGuid(), store, receiptCounter++);
                receipt = receipt.AddBatch(new BatchReceipt(Guid.NewGuid(), receipt.Id, product.Id, batchId, quantity * ImportPackageFactor(row), purchasePrice, salePrice, row.ExpirationText));
                var control = new PositionControl(
                    Guid.NewGuid(),
                    store.Id,
                    receipt.Id,
                    product.Id,
                    batchId,
                    quantity * ImportPackageFactor(row),
                    purchasePrice,
                    salePrice,
                    row.ExpirationDate,
                    $"Excel: {sourceFileName}");
                db.Receipts.Add(receipt);
                // The store snapshot is replaced by the one returned from ApplyReceipt; it is
                // saved before inventory is restored from it.
                store = store.ApplyReceipt(receipt);
                // Apply the movement to the durable ledger as well as the runtime store view.
                db.PositionControls.Add(control);
                db.Stores.Save(store);
                std.RestoreStoreInventory(store.Id);
                // saleReceivingId is set to the highest ReceivingId over both saved and pending
                // receipts.
                saleReceivingId = db.Receipts.GetAll().Concat(db.Receipts.GetPendingReceipts()).Max(x => x.ReceivingId);
            }
            else if (product.UnitPrice.Amount != salePrice)
            {
                var updated = product.WithUnitPrice(Money.Somoni(Math.Round(salePrice, 2)));
                products = products.Select(x => x.Id == product.Id ? updated : x).ToList();
                db.Products.SetUnitPrice(product.Id, Money.Somoni(Math.Round(salePrice, 2)));
            }
            importedRows.Add(row);

            if (!moveToSalesFloor)
            {
                var incoming = (await api.GetSupplyOrdersAsync(store.Id)).FirstOrDefault(order =>
                    !order.IsCancelled &&
                    (!supplier.Id.HasValue || order.SupplierId == supplier.Id) &&
                    string.Equals(order.SupplierName, supplier.Name, StringComparison.OrdinalIgnoreCase) &&
                    (!business.Counterparties.TryGetById(supplier.Id ?? Guid.Empty, out var counterparty) || SupplierMatchesNomenclature(product, counterparty)));
                if (incoming is not null)
                {
                    // If the product has no package size, a whole row counts as one box. For
                    // example, 24 units gives unitsPerBox 24 and 1 box.
                    var unitsPerBox = product.BaseUnit?.UnitsInPackage > 0 ? product.BaseUnit.UnitsInPackage : quantity * ImportPackageFactor(row);
                    var boxes = unitsPerBox > 0 ? quantity * ImportPackageFactor(row) / unitsPerBox : quantity;
                    await api.AddIncomingInvoiceAsync(store.Id, incoming.Id, product.Id, "Поставка", boxes, unitsPerBox, quantity * ImportPackageFactor(row), purchasePrice, salePrice, row.ExpirationText, row.BatchNumber);
                }
            }
        }

        return new FlexibleImportCommitResult(createdProducts, purchaseBatches, importedRows);
    }

    // Persist the document catalog and active discounts together with their line items.
    private async Task<SupplierCatalogImportCommitResult> CommitSupplierCatalogImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, Supplier supplier, string sourceFileName)
    {
        var createdProducts = 0;
        var updatedPrices = 0;
        int? catalogVersion = null;
        var now = DateTimeOffset.UtcNow;
        var catalogRows = new List<SupplierCatalogRow>();
        var importedRows = new List<ImportReviewRow>();
        var resolutionIndex = importResolutionCache.Resolve(products);
        foreach (var row in rows.Where(CanImportReviewRow))
        {
            if (MapStoredSupplierProduct(row) is not { } product)
            {
                continue;
            }

            var salePrice = GetMoney(row.SalePriceText, "цена продажи");
            var purchasePrice = GetMoney(row.PurchasePriceText, "цена закупки");
            var existingProduct = resolutionIndex.Resolve(row, matchedId => products.FirstOrDefault(item => item.Id == matchedId));
            var productId = existingProduct?.Id ?? LegacyCatalogProductId(supplier.Id, sourceFileName, row);
            // The catalog version is read once, on the first imported row, so all rows in this
            // import share one version number.
            catalogVersion ??= db.SupplierCatalogs.GetLatestVersion(supplier.Id) + 1;
            catalogRows.Add(SupplierCatalogRow.Normalize(new SupplierCatalogRow(
                Guid.NewGuid(), supplier.Id, row.SourceRow, row.Barcode, row.Article, row.Name, product.Measurement?.Name,
                Money.Somoni(purchasePrice), Money.Somoni(salePrice), product.Discount, product.DiscountStartsAt, product.DiscountEndsAt,
                sourceFileName, catalogVersion.Value, productId, now)));
            createdProducts = createdProducts + 1;
            updatedPrices = updatedPrices + 1;
            importedRows.Add(row);
        }

        if (catalogRows.Count > 0)
        {
            // The rows replace that catalog version as a whole; nothing is written when no row
            // qualified.
            db.SupplierCatalogs.ReplaceVersion(supplier.Id, catalogRows.Max(row => row.CatalogVersion), catalogRows);
        }

        return new SupplierCatalogImportCommitResult(createdProducts, updatedPrices, importedRows, products.Count);
    }

    // Store the supply document separately from the product catalog; every posted row becomes incoming stock.
    private async Task<SupplierInvoiceImportCommitResult> CommitSupplierInvoiceImportRowsAsync(IReadOnlyList<ImportReviewRow> rows, Supplier supplier, string sourceFileName, bool moveToSalesFloor = false)
    {
        var importGroupId = Guid.NewGuid();
        var createdProducts = 0;
        var legacyDocumentId = Guid.NewGuid();
        // Incoming stock attaches to the first open order matching the supplier by id or by name.
        var incomingOrder = (await api.GetSupplyOrdersAsync(store.Id)).FirstOrDefault(order =>
            !order.IsCancelled &&
            (order.SupplierId == supplier.Id || string.Equals(order.SupplierName, supplier.Name, StringComparison.OrdinalIgnoreCase)));
        var storedLineCount = 0;
        var legacyRows = new List<SupplierInvoiceRowRecord>();
        var importedRows = new List<ImportReviewRow>();
        var resolutionIndex = importResolutionCache.Resolve(products);
        foreach (var row in rows.Where(CanImportReviewRow))
        {
            if (MapStoredSupplierProduct(row) is not { } product)
            {
                continue;
            }

            var quantity = GetPositiveDecimal(row.AmountText, "количество");
            var purchasePrice = GetMoney(row.PurchasePriceText, "закупочная цена");
            var salePrice = GetMoney(row.SalePriceText, "цена продажи");
            var purchaseFactor = ImportPurchaseUnitFactor(row, product);
            var matchedProduct = ResolveImportedProduct(row, salePrice, resolutionIndex);
            // Keep only the parsed document context we actually need for each row.
            var contextSupplier = new Supplier(Guid.Empty, supplier.Name);
            var purchaseUnitQuantity = quantity * purchaseFactor;
            var unitsPerPurchaseUnit = matchedProduct.BaseUnit?.UnitsInPackage > 0
                ? matchedProduct.BaseUnit.UnitsInPackage
                : purchaseUnitQuantity;
            // Quantity in purchase units is divided by units per package. For example, 48 pieces
            // with 12 per box gives 4.
            var incomingQuantity = unitsPerPurchaseUnit > 0 ? purchaseUnitQuantity / unitsPerPurchaseUnit : purchaseUnitQuantity;

            var documentRow = SupplierInvoiceRowRecord.From(new SupplierInvoiceReviewRow(
                row,
                matchedProduct,
                contextSupplier,
                purchasePrice,
                salePrice,
                quantity > 0,
                matchedProduct is not null));
            // A document is stored only once; rows whose document already exists add no new line
            // to it.
            if (!db.SupplierInvoices.CompleteDocumentExists(documentRow.DocumentId))
            {
                var document = new SupplierInvoiceDocument(
                    documentRow.DocumentId,
                    store.Id,
                    $"{sourceFileName} — {documentRow.DocumentNumber}",
                    supplier.Name,
                    string.IsNullOrWhiteSpace(documentRow.Document) ? sourceFileName : documentRow.Document,
                    DateTimeOffset.UtcNow);
                db.SupplierInvoices.SaveCompleteDocument(document, [documentRow]);
                storedLineCount++;
            }

            if (incomingOrder is not null)
            {
                db.SupplierInvoices.AddIncomingInvoice(new IncomingInvoiceRecord(
                    Guid.NewGuid(),
                    store.Id,
                    incomingOrder.Id,
                    supplier.Id ?? incomingOrder.SupplierId,
                    incomingOrder.SupplierName,
                    documentRow.DocumentId,
                    documentRow.DocumentNumber,
                    documentRow.DocumentDate,
                    incomingOrder.IsUnplanned,
                    incomingOrder.UnplannedSupplierSuggestionConfirmed,
                    importGroupId,
                    matchedProduct.Id,
                    row.Name,
                    incomingQuantity,
                    unitsPerPurchaseUnit,
                    purchaseUnitQuantity,
                    purchasePrice,
                    salePrice,
                    row.ExpirationDate == default ? row.ExpirationText : row.ExpirationDate.ToString("dd.MM.yyyy"),
                    row.BatchNumber,
                    "Поступил",
                    DateTimeOffset.UtcNow));
                legacyRows.Add(new SupplierInvoiceRowRecord(
                    Guid.NewGuid(),
                    documentRow.DocumentId,
                    importGroupId,
                    row.SourceRow,
                    supplier.Id ?? incomingOrder.SupplierId,
                    incomingOrder.SupplierName,
                    documentRow.DocumentNumber,
                    documentRow.DocumentDate,
                    incomingOrder.IsUnplanned,
                    incomingOrder.UnplannedSupplierSuggestionConfirmed,
                    matchedProduct.Id,
                    row.Name,
                    incomingQuantity,
                    unitsPerPurchaseUnit,
                    purchaseUnitQuantity,
                    documentRow.Amount,
                    purchasePrice,
                    salePrice,
                    row.ExpirationDate,
                    row.BatchNumber,
                    "Поступил"));
                storedLineCount++;
            }

            // Stock is received right away only when requested and an incoming order exists.
            if (moveToSalesFloor && incomingOrder is not null)
            {
                var batch = new PurchaseBatch(
                    Guid.NewGuid(),
                    matchedProduct.Id,
                    supplier.Id,
                    row.BatchNumber,
                    row.ExpirationDate,
                    Money.Somoni(Math.Round(purchasePrice, 2)),
                    purchaseUnitQuantity);
                db.PurchaseBatches.Add(batch);
                db.SupplierInvoices.MarkReceived(incomingOrder.Id, matchedProduct.Id, incomingQuantity);
            }
            importedRows.Add(row);
        }

        // Optional: send the saved incoming invoice along the same auditable path as manual receiving.
        if (moveToSalesFloor && incomingOrder is not null)
        {
            // Posting runs once after all rows, for the single matched order.
            await PostIncomingOrdersAsync(store.Id, [incomingOrder.Id]);
        }
        
        return new SupplierInvoiceImportCommitResult(createdProducts, 0, storedLineCount, importGroupId, supplier.Name, incomingOrder is not null, moveToSalesFloor, importedRows);
    }

    private async Task<FlexibleImportParseResult> ReadFlexibleImportRowsAsync(StorageFile file)
    {
        using var stream = await file.OpenStreamForReadAsync();
        return file.FileType.Equals(".csv", StringComparison.OrdinalIgnoreCase) || file.FileType.Equals(".tsv", StringComparison.OrdinalIgnoreCase) || file.FileType.Equals(".txt", StringComparison.OrdinalIgnoreCase)
            ? ParseFlexibleDelimitedText(ReadTextStreamWithBestEncoding(stream), file.Name)
            : file.FileType.Equals(".vcard", StringComparison.OrdinalIgnoreCase) || file.FileType.Equals(".vcf", StringComparison.OrdinalIgnoreCase)
                ? ParseVcardContacts(ReadTextStreamWithBestEncoding(stream), file.Name)
                : ParseFlexibleExcel(stream, file.Name);
    }

    private FlexibleImportParseResult ParseFlexibleExcel(Stream stream, string fileName)
    {
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidOperationException("Excel файл не содержит книги.");
        var rows = new List<FlexibleImportReviewRow>();
        var warnings = new List<string>();
        foreach (var sheet in workbookPart.Workbook.Sheets?.Elements<Sheet>() ?? Array.Empty<Sheet>())
        {
            if (sheet.Id?.Value is null || workbookPart.GetPartById(sheet.Id.Value) is not WorksheetPart worksheetPart)
            {
                continue;
            }

            var grid = ReadWorksheetGrid(workbookPart, worksheetPart);
            var result = ParseFlexibleGridRows(grid, $"{fileName}: {sheet.Name}");
            rows.AddRange(result.Rows);
            warnings.AddRange(result.Warnings);
        }

        return new FlexibleImportParseResult(rows, warnings);
    }

    private static FlexibleImportParseResult ParseFlexibleGridRows(List<List<string>> grid, string sourceName)
    {
        var warnings = new List<string>();
        var rows = new List<FlexibleImportReviewRow>();
        if (grid.Count == 0)
        {
            warnings.Add($"{sourceName}: пустой лист.");
            return new FlexibleImportParseResult(rows, warnings);
        }

        var layout = DetectImportLayout(grid);
        if (layout.Columns.Name is null)
        {
            warnings.Add($"{sourceName}: не удалось найти колонку с названием товара.");
            return new FlexibleImportParseResult(rows, warnings);
        }

        for (var rowIndex = layout.FirstDataRow; rowIndex < grid.Count; rowIndex++)
        {
            var values = grid[rowIndex];
            var row = new FlexibleImportReviewRow
            {
                SourceRow = rowIndex + 1,
                Name = GridValue(values, layout.Columns.Name),
                Barcode = GridValue(values, layout.Columns.Barcode),
                Measurement = DefaultIfEmpty(GridValue(values, layout.Columns.Measurement), "Штука"),
                SalePriceText = GridValue(values, layout.Columns.SalePrice),
                PurchasePriceText = GridValue(values, layout.Columns.PurchasePrice),
                ExpirationText = GridValue(values, layout.Columns.Expiration),
                AmountText = GridValue(values, layout.Columns.Amount),
                SupplierName = DefaultIfEmpty(GridValue(values, layout.Columns.Supplier), "Excel импорт"),
                BatchNumber = GridValue(values, layout.Columns.Batch)
            };
            // A row is kept if any of name, amount, sale price or expiry is filled. Rows holding
            // only a barcode or supplier are dropped.
            if (!string.IsNullOrWhiteSpace(row.Name) || !string.IsNullOrWhiteSpace(row.AmountText) || !string.IsNullOrWhiteSpace(row.SalePriceText) || !string.IsNullOrWhiteSpace(row.ExpirationText))
            {
                row.Status = BuildImportRowStatus(row);
                rows.Add(row);
            }
        }

        if (rows.Count == 0)
        {
            warnings.Add($"{sourceName}: после заголовка не найдено товаров.");
        }

        return new FlexibleImportParseResult(rows, warnings);
    }

    private static FlexibleImportLayout DetectImportLayout(List<List<string>> grid)
    {
        FlexibleImportLayout? best = null;
        // Only the first ten rows are tried as a header; the first row with the highest score wins
        // ties.
        for (var i = 0; i < Math.Min(10, grid.Count); i++)
        {
            var headerColumns = DetectColumnsFromHeader(grid[i]);
            var score = HeaderScore(headerColumns);
            if (best is null || score > best.Score)
            {
                best = new FlexibleImportLayout(headerColumns, i + 1, score);
            }
        }

        // A header is accepted only with a score of at least 3 and a name column. Otherwise
        // columns are inferred from values and data starts at row 0.
        if (best is not null && best.Score >= 3 && best.Columns.Name is not null)
        {
            return best;
        }

        var columns = InferColumnsFromValues(grid);
        return new FlexibleImportLayout(columns, 0, HeaderScore(columns));
    }

    private static FlexibleImportColumns DetectColumnsFromHeader(IReadOnlyList<string> header)
    {
        int? name = null, barcode = null, sale = null, purchase = null, expiry = null, amount = null, supplier = null, batch = null, measurement = null;
        for (var i = 0; i < header.Count; i++)
        {
            var value = NormalizeHeader(header[i]);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // The tests run in order and each column takes the first field it matches. Supplier
            // and barcode come before price, so a header like "цена закупки" maps to purchase
            // before sale.
            if (supplier is null && HasAny(value, new[] { "supplier", "vendor", "поставщик", "таъминкунанда", "таъмин", "ширкат", "компания", "фирма" })) { supplier = i; }
            else if (barcode is null && HasAny(value, new[] { "barcode", "штрих", "баркод", "ean" })) { barcode = i; }
            else if (expiry is null && HasAny(value, new[] { "expiry", "expiration", "expire", "срок", "годн", "мухлат", "муҳлат", "эътибор", "сана" })) { expiry = i; }
            else if (amount is null && HasAny(value, new[] { "quantity", "qty", "amount", "stock", "count", "колич", "колво", "остат", "микдор", "миқдор", "адад", "дона", "шумора" })) { amount = i; }
            else if (batch is null && HasAny(value, new[] { "batch", "party", "lot", "серия", "партия" })) { batch = i; }
            else if (measurement is null && HasAny(value, new[] { "unit", "measure", "measurement", "единиц", "ед", "ченак", "андоза", "упаков" })) { measurement = i; }
            else if (purchase is null && HasAny(value, new[] { "purchase", "cost", "original", "закуп", "себест", "ориг", "покуп", "харид", "асл", "опт" })) { purchase = i; }
            else if (sale is null && HasAny(value, new[] { "saleprice", "sell", "sale", "price", "pos", "цена", "нарх", "рознич", "продаж", "фуруш", "фурӯш", "фурўш" })) { sale = i; }
            else if (name is null && HasAny(value, new[] { "name", "item", "product", "товар", "наимен", "назван", "продукт", "позиц", "ном", "дору", "махсулот", "маҳсулот" })) { name = i; }
        }

        return new FlexibleImportColumns(name, barcode, sale, purchase, expiry, amount, supplier, batch, measurement);
    }
}

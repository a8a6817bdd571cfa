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
    // Build a readable PDF report without external document dependencies.
    private static byte[] BuildPdfReport(IReadOnlyList<ReportExportRow> rows)
    {
        var lines = new List<string>
        {
            "LANDEVIO отчет",
            DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"),
            string.Empty
        };
        // Rows with a blank Detail omit the trailing separator, so every line has either three or
        // four fields.
        lines.AddRange(rows.Select(row => string.IsNullOrWhiteSpace(row.Detail)
            ? $"{row.Section} | {row.Metric} | {row.Value}"
            : $"{row.Section} | {row.Metric} | {row.Value} | {row.Detail}"));
        // Each page holds at most 38 lines. At 14 points leading from y=800 this ends about 282
        // points above the bottom of the A4 media box.
        var pages = lines.Chunk(38).ToList();
        // Objects 1, 3 and 4 are fixed and object 2 (the page tree) is added last, once all page
        // references are known; pages take numbers from 5 upward in pairs.
        var objects = new SortedDictionary<int, byte[]>
        {
            [1] = PdfAscii("<< /Type /Catalog /Pages 2 0 R >>"),
            [3] = PdfAscii("<< /Type /Font /Subtype /Type0 /BaseFont /ArialMT /Encoding /Identity-H /DescendantFonts [4 0 R] >>"),
            [4] = PdfAscii("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /ArialMT /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /DW 500 >>")
        };
        var pageReferences = new List<string>();
        var nextObject = 5;
        foreach (var page in pages)
        {
            // Every page uses two consecutive object numbers, content stream first, then the page.
            // For example, the second page gets objects 7 and 8.
            var contentObject = nextObject++;
            var pageObject = nextObject++;
            var content = BuildPdfPageContent(page);
            // The stream length is the byte count of the ASCII content. The newline before
            // "endstream" is not included in it.
            objects[contentObject] = PdfConcat(PdfAscii($"<< /Length {content.Length} >>\nstream\n"), content, PdfAscii("\nendstream"));
            // The MediaBox of 595 by 842 points is A4 portrait. Every page points back to the
            // Pages object 2 and uses font object 3 as /F1.
            objects[pageObject] = PdfAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObject} 0 R >>");
            pageReferences.Add($"{pageObject} 0 R");
        }
        // /Count must equal the number of Kids. With zero rows there are still three header lines,
        // so at least one page always exists.
        objects[2] = PdfAscii($"<< /Type /Pages /Kids [{string.Join(' ', pageReferences)}] /Count {pageReferences.Count} >>");
        return BuildPdfDocument(objects);
    }

    // Draw text operations for one PDF page using UTF-16 strings encoded as Unicode hex.
    private static byte[] BuildPdfPageContent(IEnumerable<string> lines)
    {
        var content = new StringBuilder();
        // The text block starts at x=50, y=800 with a 10-point font and a 14-point leading, so
        // each T* moves down by one line.
        content.Append("BT\n/F1 10 Tf\n50 800 Td\n14 TL\n");
        foreach (var line in lines)
        {
            // Lines longer than AnalyticsFrameHeight characters are cut to that length. The slice
            // counts UTF-16 code units, so it can split a surrogate pair.
            content.Append(ToPdfHex(line.Length > AnalyticsFrameHeight ? line[..AnalyticsFrameHeight] : line));
            // T* advances to the next line using the TL leading set above.
            content.Append(" Tj\nT*\n");
        }
        content.Append("ET\n");
        // Content is pure ASCII because every string has already gone through the hex encoding.
        return Encoding.ASCII.GetBytes(content.ToString());
    }

    // Assemble a complete PDF file and cross-reference table.
    private static byte[] BuildPdfDocument(SortedDictionary<int, byte[]> objects)
    {
        using var stream = new MemoryStream();
        // The second line is a comment of four bytes above 127, which flags the file as binary to
        // readers that sniff the header.
        WritePdfAscii(stream, "%PDF-1.7\n%âãÏÓ\n");
        var offsets = new Dictionary<int, long>();
        foreach (var item in objects)
        {
            // Offsets are taken before each object header is written; the xref table needs the
            // byte position of "N 0 obj" itself.
            offsets[item.Key] = stream.Position;
            WritePdfAscii(stream, $"{item.Key} 0 obj\n");
            stream.Write(item.Value);
            WritePdfAscii(stream, "\nendobj\n");
        }
        var xrefOffset = stream.Position;
        // The xref must list every object number from 0 to the highest key, so object numbers have
        // to be contiguous from 1; a gap would make offsets[i] throw KeyNotFoundException.
        var size = objects.Keys.Max() + 1;
        // Entry 0 is the fixed free-list head with generation 65535, as the PDF cross-reference
        // format requires.
        WritePdfAscii(stream, $"xref\n0 {size}\n0000000000 65535 f \n");
        for (var i = 1; i < size; i++)
        {
            // Each xref entry is exactly 20 bytes: a 10-digit zero-padded offset, a 5-digit
            // generation, "n", and a space plus newline.
            WritePdfAscii(stream, $"{offsets[i]:0000000000} 00000 n \n");
        }
        WritePdfAscii(stream, $"trailer\n<< /Size {size} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF");
        return stream.ToArray();
    }

    // Encode text for the embedded Unicode font.
    private static string ToPdfHex(string text)
    {
        // The Identity-H font takes two-byte codes, so the text is written as UTF-16 big-endian
        // behind a byte order mark. Carriage returns and newlines become spaces because a single
        // Tj call cannot break a line.
        var bytes = Encoding.BigEndianUnicode.GetBytes("\uFEFF" + text.Replace('\r', ' ').Replace('\n', ' '));
        return "<" + Convert.ToHexString(bytes) + ">";
    }

    // Convert a static ASCII string to ASCII bytes.
    private static byte[] PdfAscii(string value) => Encoding.ASCII.GetBytes(value);

    // Join PDF object fragments while preserving arbitrary binary content.
    private static byte[] PdfConcat(params byte[][] parts)
    {
        // The result size is the sum of all part lengths; each part is copied in order at a
        // running offset.
        var result = new byte[parts.Sum(x => x.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, result, offset, part.Length);
            offset += part.Length;
        }
        return result;
    }

    // Write syntax-only PDF ASCII to a stream for reliable offset tracking.
    private static void WritePdfAscii(Stream stream, string value)
    {
        // Only ASCII syntax goes through here, so the character count equals the byte count and
        // stream.Position stays accurate for the xref.
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }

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

    // Show a searchable column picker when automatic detection is uncertain.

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
    // Allow review and repair of parsed rows, then surface any rows still missing required fields.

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

    // Add presentation and pickers as left/right grid cells.
    private static void AddImportField(Grid grid, FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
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

    private Product ResolveImportedProduct(ImportReviewRow row, decimal salePrice, ImportProductResolutionIndex resolutionIndex)
    {
        var existingProduct = resolutionIndex.Resolve(row, matchedId => products.FirstOrDefault(product => product.Id == matchedId));
        // Preserve the operator-confirmed target without creating a parallel article.

        if (existingProduct is not null)
        {
            // A zero or negative sale price keeps the product's current primary price.
            var updatedPrice = salePrice > 0 ? salePrice : PrimarySellPrice(existingProduct);
            var purchaseFactor = ImportPackageFactor(row);
            var purchaseMeasurement = ImportMeasurementName(row, purchaseFactor);
            // The name is overwritten only for rows matched to an existing item, and a blank name
            // keeps the old one.
            var updatedBase = row.MatchKind != ImportMatchKind.NewProduct ? DefaultIfEmpty(row.Name, existingProduct.NameRu) : existingProduct.NameRu;
            var updatedProduct = existingProduct with
            {
                NameRu = updatedBase,
                Barcode = NullIfWhiteSpace(row.Barcode) ?? existingProduct.Barcode,
                Manufacturer = DefaultIfEmpty(row.Manufacturer, existingProduct.Manufacturer),
                Category = NullIfWhiteSpace(row.Category) ?? existingProduct.Category
            };
            products = products.Select(product => product.Id == updatedProduct.Id ? updatedProduct : product).ToList();
            var refreshedProduct = AddOrUpdateProductMeasurement(updatedProduct, purchaseMeasurement, Money.Somoni(Math.Round(updatedPrice, 2)), purchaseFactor);
            resolutionIndex.Register(refreshedProduct);
            return refreshedProduct;
        }

        var productId = Guid.NewGuid();
        var sellPrice = Money.Somoni(Math.Round(salePrice, 2));
        var quantityFactor = ImportPackageFactor(row);
        var measurementName = ImportMeasurementName(row, quantityFactor);
        var unitSlot = PreferredUnitSlot(measurementName, quantityFactor);
        var product = new Product(
            productId,
            storeId,
            NextSupplierSku(),
            row.Name.Trim(),
            NullIfWhiteSpace(row.Barcode),
            UnitKind.Piece,
            sellPrice,
            row.Manufacturer.Trim(),
            new[] { new ProductUnit(Guid.NewGuid(), productId, unitSlot, measurementName, quantityFactor, true, sellPrice) }) { Category = NullIfWhiteSpace(row.Category) };
        products.Add(product);
        // Register the new product so later rows resolve to it instead of creating another one.
        resolutionIndex.Register(product);
        return product;
    }

    // Excel row counts only become inventory quantities after the package multiplier is applied.

    private decimal ImportPackageFactor(ImportReviewRow row) => inventoryImportService.TryParsePackageCount(row.PackageCountText, out var count) && count > 1 ? count : 1m;

    // A supplier-provided package count is stronger evidence than the free-form unit word.
    private static string ImportMeasurementName(ImportReviewRow row, decimal packageFactor)
    {
        var measurementName = row.Measurement?.Trim();
        // Only whole factors above 1 rename the unit to a package name, and only when the unit
        // word does not already look like a package.
        if (packageFactor > 1 && packageFactor == decimal.Truncate(packageFactor) && (string.IsNullOrWhiteSpace(measurementName) || !LooksLikePackageMeasurement(measurementName)))
        {
            return PackageMeasurementName((int)packageFactor);
        }

        return DefaultIfEmpty(measurementName, "Штука");
    }

    private static bool LooksLikePackageMeasurement(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();
        return normalized.Contains("упак", StringComparison.Ordinal) || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal) || normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal) || System.Text.RegularExpressions.Regex.IsMatch(normalized, @"(^|\s)(n|no|#)\s*\d+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private bool HasPositiveImportQuantity(ImportReviewRow row) => inventoryImportService.HasPositiveQuantity(row);

    private static string BuildImportReviewSummary(IEnumerable<ImportReviewRow> rows, IReadOnlyList<ImportWarning> warnings)
    {
        var rowList = rows.ToList();
        var plan = new InventoryImportService().BuildImportCommitPlan(rowList);
        var summary = $"Найдено строк: {rowList.Count}. Готово: {plan.ReadyRows}. Нужно исправить: {plan.InvalidRows}. Новых: {plan.NewProducts}. Обновлений: {plan.ExistingProducts}.";
        if (warnings.Count > 0)
        {
            return summary + " Предупреждения: " + string.Join("; ", warnings.Take(4).Select(warning => $"{warning.Source}: {warning.Message}"));
        }

        return summary;
    }

    // Parse any tabular sheet by locating a plausible header row and separating identity from quantity columns.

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

    private static List<List<string>> ReadWorksheetGrid(WorkbookPart workbookPart, WorksheetPart worksheetPart)
    {
        var grid = new List<List<string>>();
        foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
        {
            var values = new List<string>();
            foreach (var cell in row.Elements<Cell>())
            {
                var index = CellColumnIndex(cell);
                while (values.Count <= index)
                {
                    values.Add(string.Empty);
                }

                values[index] = CellText(workbookPart, cell).Trim();
            }

            // Trailing blanks are removed and blank rows dropped, so SourceRow counts non-empty
            // rows, not worksheet rows.
            TrimTrailingEmpty(values);
            if (values.Any(value => !string.IsNullOrWhiteSpace(value)))
            {
                grid.Add(values);
            }
        }

        return grid;
    }

    private static string CellText(WorkbookPart workbookPart, Cell cell)
    {
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(cell.CellValue?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedStringIndex))
        {
            // The shared string index is positional. A bad index gives an empty string instead of
            // throwing.
            return workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().ElementAtOrDefault(sharedStringIndex)?.InnerText ?? string.Empty;
        }

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        return cell.CellValue?.Text ?? cell.InnerText ?? string.Empty;
    }

    // Convert the column letters of a cell reference such as "AB12" into a zero-based column index.
    private static int CellColumnIndex(Cell cell)
    {
        var reference = cell.CellReference?.Value ?? "A";
        var index = 0;
        foreach (var letter in reference.TakeWhile(char.IsLetter))
        {
            // Letters are read as base 26 with A=1. For example, "AB" gives 1*26+2=28, so index
            // 27.
            index = index * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
        }

        // A reference without letters gives 0, and Max keeps the result at column A.
        return Math.Max(0, index - 1);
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

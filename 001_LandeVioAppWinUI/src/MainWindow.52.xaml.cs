using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using QRCoder;
using LandeVio.Application.Importing;
using LandeVio.Application.ProductPresentation;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the user cancels. With no candidate columns the detected map is returned
    /// unchanged and no dialog is shown.
    /// </summary>
    private async Task<DetectedColumnMap?> ChooseImportColumnsAsync(InventoryImportParseResult parseResult)
    {
        var choices = parseResult.DetectedMap.Choices;
        // An empty choice list leaves nothing to offer in the combo boxes, so the detected map
        // stands as it is.
        if (choices.Count == 0) return parseResult.DetectedMap;

        var labels = new Dictionary<ImportColumnRole, string>
        {
            [ImportColumnRole.ProductName] = "Название товара",
            [ImportColumnRole.Barcode] = "Штрихкод",
            [ImportColumnRole.SalePrice] = "Цена продажи POS",
            [ImportColumnRole.PurchasePrice] = "Закупочная / оригинальная цена",
            [ImportColumnRole.ExpirationDate] = "Срок годности",
            [ImportColumnRole.Quantity] = "Количество",
            [ImportColumnRole.Supplier] = "Поставщик",
            [ImportColumnRole.Batch] = "Партия / серия",
            [ImportColumnRole.Measurement] = "Единица / измерение",
            [ImportColumnRole.Manufacturer] = "Производитель",
            [ImportColumnRole.Category] = "Категория"
        };
        var roles = new[]
        {
            ImportColumnRole.ProductName, ImportColumnRole.Quantity, ImportColumnRole.ExpirationDate,
            ImportColumnRole.SalePrice, ImportColumnRole.PurchasePrice, ImportColumnRole.Measurement,
            ImportColumnRole.Supplier, ImportColumnRole.Barcode, ImportColumnRole.Batch,
            ImportColumnRole.Manufacturer, ImportColumnRole.Category
        };
        // The first option has a null column index and means "do not import". It is also the
        // fallback selection for any role whose detected column is not among the choices.
        var options = new List<ImportColumnOption> { new(null, "Не импортировать") };
        // Labels number columns from 1 while ColumnIndex stays zero-based: the choice with Index 0
        // shows as "1. Header — preview" and still maps to column 0.
        options.AddRange(choices.Select(choice => new ImportColumnOption(choice.Index, $"{choice.Index + 1}. {choice.Header} — {choice.Preview}")));
        var comboBoxes = new Dictionary<ImportColumnRole, ComboBox>();
        var panel = new StackPanel { Spacing = 10, Width = 780 };
        panel.Children.Add(new TextBlock { Text = "LANDEVIO не уверен в колонках. Проверьте соответствие: обязательны название, количество и срок годности. Остальные поля можно оставить «Не импортировать».", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)) });
        foreach (var role in roles)
        {
            var box = new ComboBox
            {
                Header = labels[role],
                ItemsSource = options,
                DisplayMemberPath = nameof(ImportColumnOption.Label),
                Width = 740,
                SelectedItem = options.FirstOrDefault(option => option.ColumnIndex == parseResult.DetectedMap.Column(role)) ?? options[0]
            };
            comboBoxes[role] = box;
            panel.Children.Add(box);
        }
        var firstDataBox = new TextBox
        {
            Header = "Первая строка с товарами (номер строки Excel)",
            Text = Math.Max(1, parseResult.DetectedMap.FirstDataRow + 1).ToString(CultureInfo.InvariantCulture),
            Width = 220
        };
        panel.Children.Add(firstDataBox);
        var dialog = new ContentDialog
        {
            Title = "Настройка колонок импорта",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Продолжить проверку",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Columns is rebuilt from scratch with every role except Ignore set to null. A role that
        // has no combo box ends up unmapped instead of keeping its detected index.
        var columns = Enum.GetValues<ImportColumnRole>()
            .Where(role => role != ImportColumnRole.Ignore)
            .ToDictionary(role => role, _ => (int?)null);
        foreach (var (role, box) in comboBoxes)
        {
            columns[role] = (box.SelectedItem as ImportColumnOption)?.ColumnIndex;
        }
        // Converts the typed Excel row number back to zero-based, so "5" becomes 4. Zero or
        // negative input clamps to 0, and text that is not an integer keeps the detected row.
        var firstDataRow = int.TryParse(firstDataBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber)
            ? Math.Max(0, rowNumber - 1)
            : parseResult.DetectedMap.FirstDataRow;
        // The with-expression keeps every other field of the detected map. The user's choice is
        // stored with full confidence and no further mapping required.
        return parseResult.DetectedMap with
        {
            Columns = columns,
            FirstDataRow = firstDataRow,
            RequiresMapping = false,
            Confidence = 1m
        };
    }

    /// <summary>
    /// Returns null on cancel. The outcome's second value can be true only when
    /// requireIncomingSupply is set and the shelf checkbox is ticked.
    /// </summary>
    private async Task<ImportReviewOutcome?> ReviewImportBeforeCommitAsync(
        IReadOnlyList<ImportReviewRow> parsedRows,
        IReadOnlyList<ImportWarning> warnings,
        Supplier? selectedSupplier,
        bool requireIncomingSupply)
    {
        // An ObservableCollection lets the list refresh when a row is replaced through the
        // indexer. Rows are records and are swapped out, never mutated.
        var reviewRows = new ObservableCollection<ImportReviewRow>(parsedRows);
        // The first entry has a null ProductId and means "create new product". Rows with no match,
        // or with a match not in products, fall back to it.
        var matchChoices = new List<ProductMatchChoice> { new(null, "Создать новый товар") };
        matchChoices.AddRange(products.OrderBy(x => x.NameRu).Select(product => new ProductMatchChoice(product.Id, product.NameRu)));
        var summaryText = new TextBlock { Text = BuildImportReviewSummary(reviewRows, warnings), TextWrapping = TextWrapping.Wrap };
        var list = new ListView
        {
            ItemsSource = reviewRows,
            DisplayMemberPath = nameof(ImportReviewRow.DisplayText),
            SelectedIndex = 0,
            Height = 300,
            Width = 900
        };
        var nameBox = new TextBox { Header = "Название" };
        var matchBox = new ComboBox { Header = "Совпадение с существующим товаром", ItemsSource = matchChoices, DisplayMemberPath = nameof(ProductMatchChoice.Label), Width = 420 };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Закупочная / оригинальная цена TJS" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности" };
        var supplierBox = new TextBox { Header = "Поставщик" };
        var measurementBox = new TextBox { Header = "Единица" };
        var characteristicsBox = new TextBox { Header = "Характеристика / дозировка" };
        var packageCountBox = new TextBox { Header = "В упаковке, шт." };
        var supplierLinkText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)), Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible };
        var addToSupplierBox = new CheckBox { Content = "Добавить/обновить этот товар у выбранного поставщика", Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var manufacturerBox = new TextBox { Header = "Производитель" };
        var categoryBox = new ComboBox { Header = "Категория", ItemsSource = ProductPresentationService.Categories, IsEditable = true, Width = 260 };
        var saveButton = new Button { Content = "Сохранить строку" };
        var removeButton = new Button { Content = "Удалить строку" };
        var focusButton = new Button { Content = "К следующей ошибке" };

        var fields = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows 0–4 hold the fields and row 5 holds the buttons.
        for (var row = 0; row < 6; row++)
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        AddImportField(fields, nameBox, 0, 0);
        AddImportField(fields, matchBox, 0, 1);
        AddImportField(fields, barcodeBox, 0, 2);
        AddImportField(fields, salePriceBox, 1, 0);
        AddImportField(fields, purchasePriceBox, 1, 1);
        AddImportField(fields, amountBox, 1, 2);
        AddImportField(fields, expirationBox, 2, 0);
        AddImportField(fields, measurementBox, 2, 1);
        AddImportField(fields, batchBox, 2, 2);
        AddImportField(fields, supplierBox, 3, 0);
        AddImportField(fields, manufacturerBox, 3, 1);
        AddImportField(fields, categoryBox, 3, 2);
        AddImportField(fields, characteristicsBox, 4, 0);
        AddImportField(fields, packageCountBox, 4, 1);
        var supplierLinkPanel = new StackPanel { Spacing = 4 };
        supplierLinkPanel.Children.Add(supplierLinkText);
        supplierLinkPanel.Children.Add(addToSupplierBox);
        AddImportField(fields, supplierLinkPanel, 4, 2);

        var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonsPanel.Children.Add(saveButton);
        buttonsPanel.Children.Add(removeButton);
        buttonsPanel.Children.Add(focusButton);
        Grid.SetRow(buttonsPanel, 5);
        Grid.SetColumnSpan(buttonsPanel, 3);
        fields.Children.Add(buttonsPanel);

        // Unchecked by default, so imported goods stay in the warehouse unless the user opts in.
        var supplyStatusBox = new CheckBox
        {
            Content = "Сразу поставить на витрину (иначе останется на складе до перемещения)",
            IsChecked = false,
            Visibility = requireIncomingSupply ? Visibility.Visible : Visibility.Collapsed
        };

        var textPanel = new StackPanel { Spacing = 10, Width = 920 };
        textPanel.Children.Add(summaryText);
        textPanel.Children.Add(list);
        textPanel.Children.Add(fields);
        if (requireIncomingSupply) textPanel.Children.Add(supplyStatusBox);

        void ShowSelectedRow()
        {
            if (list.SelectedItem is not ImportReviewRow row) return;
            nameBox.Text = row.Name;
            // A MatchedProductId missing from products shows as "create new". Saving the row then
            // writes null, because the match is read back from this box.
            matchBox.SelectedItem = matchChoices.FirstOrDefault(choice => choice.ProductId == row.MatchedProductId) ?? matchChoices[0];
            salePriceBox.Text = row.SalePriceTjs.ToString(CultureInfo.InvariantCulture);
            purchasePriceBox.Text = row.PurchasePriceTjs.ToString(CultureInfo.InvariantCulture);
            amountBox.Text = row.Quantity.ToString(CultureInfo.InvariantCulture);
            expirationBox.Text = row.ExpirationDate.ToString("yyyy-MM-dd");
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.MeasurementUnit;
            characteristicsBox.Text = row.UnitCharacteristics;
            packageCountBox.Text = row.QuantityPerPackage?.ToString(CultureInfo.InvariantCulture) ?? "";
            // The checkbox is recomputed on every selection and is not read back from
            // row.AddToSupplier. It starts ticked only for a matched or grouped row while a
            // supplier is selected.
            addToSupplierBox.IsChecked = (row.MatchedProductId != null || row.SourceGroupIndex != null) && selectedSupplier != null;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.BatchNumber;
            manufacturerBox.Text = row.Manufacturer;
            categoryBox.Text = row.Category;
        }

        list.SelectionChanged += (_, _) => ShowSelectedRow();

        saveButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not ImportReviewRow row) return;
            // Parsing uses the invariant culture, so the decimal separator is '.'. The date
            // round-trips through the yyyy-MM-dd text written by ShowSelectedRow.
            if (!decimal.TryParse(salePriceBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var salePrice)
                || !decimal.TryParse(purchasePriceBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var purchasePrice)
                || !decimal.TryParse(amountBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity)
                || !DateOnly.TryParse(expirationBox.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expirationDate))
            {
                ShowMessage("Проверьте цены, количество и дату строки");
                return;
            }
            // Sale price and quantity must be strictly positive. A purchase price of 0 is allowed.
            if (salePrice <= 0 || purchasePrice < 0 || quantity <= 0)
            {
                ShowMessage("Цена продажи и количество должны быть положительными, закупочная цена не может быть отрицательной");
                return;
            }
            // Empty text or text that is not an integer becomes null without a message. Only a
            // parsed negative value is rejected below.
            var validatedPackageCount = packageCountBox.Text.Trim() is { Length: > 0 } packageCountText
                && int.TryParse(packageCountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPackageCount)
                    ? (int?)parsedPackageCount
                    : null;
            if (validatedPackageCount is < 0)
            {
                ShowMessage("В упаковке не может быть отрицательным");
                return;
            }
            var matchedProductId = (matchBox.SelectedItem as ProductMatchChoice)?.ProductId;
            var trimmedName = nameBox.Text.Trim();
            var matchedProduct = matchedProductId == null ? null : products.FirstOrDefault(product => product.Id == matchedProductId.Value);
            // The barcode used for the supplier lookup is the typed one when present, otherwise
            // the matched product's barcode, otherwise "".
            var supplierLinkBarcode = string.IsNullOrWhiteSpace(barcodeBox.Text) ? matchedProduct?.Barcode ?? "" : barcodeBox.Text.Trim();
            // Lookup order: an explicit match by id; with no barcode, a name match ignoring case
            // in the current culture; otherwise an ordinal, case-insensitive barcode match. When a
            // barcode is present the name is not tried, even if the barcode finds nothing.
            var supplierLinkedProduct = matchedProductId != null
                ? products.FirstOrDefault(x => x.Id == matchedProductId.Value)
                : supplierLinkBarcode == ""
                    ? products.FirstOrDefault(x => string.Equals(x.NameRu, trimmedName, StringComparison.CurrentCultureIgnoreCase))
                    : products.FirstOrDefault(x => string.Equals(x.Barcode, supplierLinkBarcode, StringComparison.OrdinalIgnoreCase));
            // Only a product that already exists can be linked to the selected supplier, so an
            // unresolved row blocks the save.
            if (addToSupplierBox.IsChecked == true && selectedSupplier != null && supplierLinkedProduct == null)
            {
                ShowMessage("Можно добавить поставщику только уже существующий в программе товар. Сначала выберите, к какому товару относится строка.");
                return;
            }
            // Accepts either the picked item or free text. A text equal to a known category,
            // ignoring case, takes the list's spelling, and an unknown text is kept as typed.
            var categoryText = (categoryBox.SelectedItem as string ?? categoryBox.Text).Trim();
            var category = ProductPresentationService.Categories.FirstOrDefault(x => string.Equals(x, categoryText, StringComparison.CurrentCultureIgnoreCase)) ?? categoryText;
            // The index is taken before replacing, because the updated record is a new instance
            // that IndexOf would not find.
            var index = reviewRows.IndexOf(row);
            // Fields not listed here, such as IsDuplicate, IsConflict and FieldIssues, carry over
            // from the old row.
            var updated = row with
            {
                Name = trimmedName,
                MatchedProductId = matchedProductId,
                SalePriceTjs = salePrice,
                PurchasePriceTjs = purchasePrice,
                Quantity = quantity,
                ExpirationDate = expirationDate,
                SupplierName = supplierBox.Text.Trim(),
                AddToSupplier = addToSupplierBox.IsChecked == true,
                SupplierLookupProductId = supplierLinkedProduct?.Id,
                Barcode = barcodeBox.Text.Trim(),
                BatchNumber = batchBox.Text.Trim(),
                MeasurementUnit = measurementBox.Text.Trim(),
                Manufacturer = manufacturerBox.Text.Trim(),
                UnitCharacteristics = characteristicsBox.Text.Trim(),
                QuantityPerPackage = validatedPackageCount,
                Category = category
            };
            reviewRows[index] = updated;
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        removeButton.Click += (_, _) =>
        {
            // At least one row is always kept. Removing the last remaining row does nothing.
            if (list.SelectedItem is not ImportReviewRow row || reviewRows.Count <= 1) return;
            reviewRows.Remove(row);
            list.SelectedIndex = 0;
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };
        focusButton.Click += (_, _) =>
        {
            // The search always starts from the top, not after the current row. Repeated clicks
            // stay on the same row until it is fixed, and with no matching row the selection is
            // left alone.
            var nextIndex = reviewRows.ToList().FindIndex(row => row.FieldIssues.Count > 0 || row.IsDuplicate || row.IsConflict);
            list.SelectedIndex = nextIndex < 0 ? list.SelectedIndex : nextIndex;
        };

        var dialog = new ContentDialog
        {
            Title = "Проверка импорта перед добавлением",
            Content = new ScrollViewer { Content = textPanel, MaxHeight = 720 },
            PrimaryButtonText = requireIncomingSupply ? "Добавить в склад" : "Добавить товары",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Validation runs in PrimaryButtonClick, and setting args.Cancel keeps the dialog open so
        // the user can correct rows.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Removal never empties the list, but the dialog can open with no parsed rows.
            if (reviewRows.Count == 0)
            {
                ShowMessage("В лист нет товаров для добавления");
                args.Cancel = true;
                return;
            }
            // Among rows with complete data, matched rows are grouped by product id in "N" form
            // (32 hex digits) and new rows by DuplicateKey. The prefixes keep the two key spaces
            // from colliding.
            var importableDuplicateKeys = reviewRows
                .Where(row => row.HasCompleteData)
                .GroupBy(row => row.MatchedProductId != null ? "product:" + row.MatchedProductId.Value.ToString("N") : "new:" + row.DuplicateKey)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToHashSet(StringComparer.Ordinal);
            // Every row whose key is shared is flagged, including incomplete rows with that key.
            // This loop only sets the flag and never clears an earlier true.
            for (var index = 0; index < reviewRows.Count; index++)
            {
                var row = reviewRows[index];
                var key = row.MatchedProductId != null ? "product:" + row.MatchedProductId.Value.ToString("N") : "new:" + row.DuplicateKey;
                if (importableDuplicateKeys.Contains(key))
                {
                    reviewRows[index] = row with { IsDuplicate = true };
                }
            }
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            // Duplicates alone do not block confirmation; only field issues and conflicts do.
            if (reviewRows.Any(row => row.FieldIssues.Count > 0 || row.IsConflict))
            {
                ShowMessage("Исправьте строки с ошибками и конфликтами перед добавлением");
                args.Cancel = true;
                return;
            }
        };

        // SelectedIndex 0 is set before SelectionChanged is subscribed, so the editors for the
        // first row have to be filled explicitly here.
        ShowSelectedRow();
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? new ImportReviewOutcome(reviewRows.ToList(), requireIncomingSupply && supplyStatusBox.IsChecked == true)
            : null;
    }

}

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
    /// Returns the edited rows, or null on cancel. Unlike the other review dialog, every value here
    /// is optional.
    /// </summary>
    private async Task<List<FlexibleImportReviewRow>?> ReviewFlexibleImportAsync(
        List<FlexibleImportReviewRow> parsedRows,
        IReadOnlyList<string> warnings)
    {
        var reviewRows = new ObservableCollection<FlexibleImportReviewRow>(parsedRows);
        var matchChoices = new List<ProductMatchChoice> { new(null, "Создать новый товар") };
        matchChoices.AddRange(products.OrderBy(product => product.NameRu).Select(product => new ProductMatchChoice(product.Id, product.NameRu)));
        // The first entry has a null SupplierId and means no supplier link. Rows whose supplier is
        // not in the list fall back to it.
        var supplierChoices = new List<SupplierMatchChoice> { new(null, "Без привязки к поставщику") };
        supplierChoices.AddRange(suppliers.OrderBy(supplier => supplier.Name).Select(supplier => new SupplierMatchChoice(supplier.Id, supplier.Name)));
        var summaryText = new TextBlock { Text = BuildFlexibleImportReviewSummary(reviewRows, warnings), TextWrapping = TextWrapping.Wrap };
        var list = new ListView
        {
            ItemsSource = reviewRows,
            DisplayMemberPath = nameof(FlexibleImportReviewRow.DisplayText),
            Height = 300,
            Width = 900
        };
        var nameBox = new TextBox { Header = "Название" };
        var matchBox = new ComboBox
        {
            Header = "Совпадение с существующим товаром",
            ItemsSource = matchChoices,
            DisplayMemberPath = nameof(ProductMatchChoice.Label),
            Width = 420
        };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Закупочная цена TJS" };
        var quantityBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности (дата)" };
        var supplierBox = new TextBox { Header = "Поставщик по файлу" };
        var measurementBox = new TextBox { Header = "Единица" };
        var batchBox = new TextBox { Header = "Партия" };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var inventoryCountBox = new TextBox { Header = "Количество в разделе" };
        var newInventoryCountBox = new TextBox { Header = "Новый остаток" };
        var diffBox = new TextBox { Header = "Расхождение" };
        var amountDueBox = new TextBox { Header = "Сумма долга для учета" };
        var totalAmountBox = new TextBox { Header = "Полная сумма строки" };
        var invoiceNumberBox = new TextBox { Header = "Номер накладной" };
        var invoiceDateBox = new TextBox { Header = "Дата накладной (ГГГГ-ММ-ДД)" };
        var supplierOriginalBox = new TextBox { Header = "Оригинал/Маркування" };
        var supplierEquivalentBox = new TextBox { Header = "Эквивалент/Назва виробника" };
        var supplierQuantityBox = new TextBox { Header = "Количество от поставщика" };
        var supplierPriceBox = new TextBox { Header = "Цена поставщика TJS" };
        var supplierMinOrderBox = new TextBox { Header = "Минимум к заказу" };
        var supplierLineAmountBox = new TextBox { Header = "Сумма строки поставщика TJS" };
        var orderColumnBox = new TextBox { Header = "Колонка заявки" };
        var orderQuantityBox = new TextBox { Header = "Количество в заявке" };
        var categoryBox = new TextBox { Header = "Категория" };
        var manufacturerBox = new TextBox { Header = "Производитель" };
        var characteristicsBox = new TextBox { Header = "Характеристика" };
        var addToSupplierBox = new CheckBox
        {
            Content = "Добавить товар поставщику: привязка, характеристики и цена",
            IsChecked = false
        };
        var noExpirationBox = new CheckBox { Content = "Не указывать срок годности", IsChecked = false };
        var applyOrderBox = new CheckBox
        {
            Content = "Закрыть выбранное количество из активной заявки",
            IsChecked = false
        };
        var supplierChoiceBox = new ComboBox
        {
            Header = "Поставщик",
            ItemsSource = supplierChoices,
            DisplayMemberPath = nameof(SupplierMatchChoice.Label),
            Width = 360
        };
        var documentTypeBox = new TextBox { Header = "Тип документа" };
        var documentNumberBox = new TextBox { Header = "Номер документа" };
        var documentDateBox = new TextBox { Header = "Дата документа (ГГГГ-ММ-ДД)" };

        var saveButton = new Button { Content = "Сохранить строку" };
        var resetMappingButton = new Button { Content = "Исправить соответствия колонок" };
        var removeButton = new Button { Content = "Удалить строку" };
        var focusButton = new Button { Content = "К следующей строке с проверкой" };

        var fields = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        for (var column = 0; column < 3; column++)
        {
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Rows 0–11 hold the fields and row 12 holds the buttons.
        for (var row = 0; row < 13; row++)
        {
            fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddImportField(fields, nameBox, 0, 0);
        AddImportField(fields, matchBox, 0, 1);
        AddImportField(fields, barcodeBox, 0, 2);
        AddImportField(fields, salePriceBox, 1, 0);
        AddImportField(fields, purchasePriceBox, 1, 1);
        AddImportField(fields, quantityBox, 1, 2);
        AddImportField(fields, expirationBox, 2, 0);
        AddImportField(fields, measurementBox, 2, 1);
        AddImportField(fields, batchBox, 2, 2);
        AddImportField(fields, inventoryCountBox, 3, 0);
        AddImportField(fields, newInventoryCountBox, 3, 1);
        AddImportField(fields, diffBox, 3, 2);
        AddImportField(fields, amountDueBox, 4, 0);
        AddImportField(fields, totalAmountBox, 4, 1);
        AddImportField(fields, supplierBox, 4, 2);
        AddImportField(fields, invoiceNumberBox, 5, 0);
        AddImportField(fields, invoiceDateBox, 5, 1);
        AddImportField(fields, supplierOriginalBox, 5, 2);
        AddImportField(fields, supplierEquivalentBox, 6, 0);
        AddImportField(fields, supplierQuantityBox, 6, 1);
        AddImportField(fields, supplierPriceBox, 6, 2);
        AddImportField(fields, supplierMinOrderBox, 7, 0);
        AddImportField(fields, supplierLineAmountBox, 7, 1);
        AddImportField(fields, orderColumnBox, 7, 2);
        AddImportField(fields, orderQuantityBox, 8, 0);
        AddImportField(fields, documentTypeBox, 8, 1);
        AddImportField(fields, documentNumberBox, 8, 2);
        AddImportField(fields, documentDateBox, 9, 0);
        AddImportField(fields, categoryBox, 9, 1);
        AddImportField(fields, manufacturerBox, 9, 2);
        AddImportField(fields, characteristicsBox, 10, 0);
        AddImportField(fields, supplierChoiceBox, 10, 1);
        AddImportField(fields, addToSupplierBox, 10, 2);
        AddImportField(fields, noExpirationBox, 11, 0);
        AddImportField(fields, applyOrderBox, 11, 1);

        var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonsPanel.Children.Add(saveButton);
        buttonsPanel.Children.Add(resetMappingButton);
        buttonsPanel.Children.Add(removeButton);
        buttonsPanel.Children.Add(focusButton);
        Grid.SetRow(buttonsPanel, 12);
        Grid.SetColumnSpan(buttonsPanel, 3);
        fields.Children.Add(buttonsPanel);

        var textPanel = new StackPanel { Spacing = 10, Width = 940 };
        textPanel.Children.Add(summaryText);
        textPanel.Children.Add(list);
        textPanel.Children.Add(fields);

        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row) return;
            nameBox.Text = row.Name;
            matchBox.SelectedItem = matchChoices.FirstOrDefault(choice => choice.ProductId == row.MatchedProductId) ?? matchChoices[0];
            salePriceBox.Text = row.SalePriceTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            purchasePriceBox.Text = row.PurchasePriceTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            quantityBox.Text = row.Quantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            expirationBox.Text = row.ExpirationDate?.ToString("yyyy-MM-dd") ?? "";
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.MeasurementUnit;
            batchBox.Text = row.BatchNumber;
            barcodeBox.Text = row.Barcode;
            inventoryCountBox.Text = row.InventoryCountQuantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            newInventoryCountBox.Text = row.CalculatedInventoryQuantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            diffBox.Text = row.InventoryDifferenceQuantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            amountDueBox.Text = row.AmountDueTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            totalAmountBox.Text = row.TotalAmountTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            invoiceNumberBox.Text = row.InvoiceNumber;
            invoiceDateBox.Text = row.InvoiceDate?.ToString("yyyy-MM-dd") ?? "";
            supplierOriginalBox.Text = row.SupplierOriginalArticle;
            supplierEquivalentBox.Text = row.SupplierEquivalentArticle;
            supplierQuantityBox.Text = row.SupplierOfferQuantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            supplierPriceBox.Text = row.SupplierUnitPriceTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            supplierMinOrderBox.Text = row.SupplierMinOrder?.ToString(CultureInfo.InvariantCulture) ?? "";
            supplierLineAmountBox.Text = row.SupplierLineAmountTjs?.ToString(CultureInfo.InvariantCulture) ?? "";
            orderColumnBox.Text = row.OrderQuantityColumn;
            orderQuantityBox.Text = row.OrderQuantity?.ToString(CultureInfo.InvariantCulture) ?? "";
            documentTypeBox.Text = row.DocumentType;
            documentNumberBox.Text = row.DocumentNumber;
            documentDateBox.Text = row.DocumentDate?.ToString("yyyy-MM-dd") ?? "";
            categoryBox.Text = row.Category;
            manufacturerBox.Text = row.Manufacturer;
            characteristicsBox.Text = row.UnitCharacteristics;
            addToSupplierBox.IsChecked = row.AddToSupplier;
            noExpirationBox.IsChecked = row.NoExpirationDate;
            applyOrderBox.IsChecked = row.ApplyToSelectedOrder;
            supplierChoiceBox.SelectedItem = supplierChoices.FirstOrDefault(choice => choice.SupplierId == row.SelectedSupplierId) ?? supplierChoices[0];
        };
        // The first row is selected once the handler is attached, so its editors are filled.
        list.SelectedIndex = 0;

        saveButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row) return;
            // Every numeric field is parsed before anything is written. One bad value aborts the
            // whole save and leaves the row unchanged.
            if (!TryParseOptionalDecimal(salePriceBox.Text, out var salePriceTjs)
                || !TryParseOptionalDecimal(purchasePriceBox.Text, out var purchasePriceTjs)
                || !TryParseOptionalDecimal(quantityBox.Text, out var quantity)
                || !TryParseOptionalDecimal(inventoryCountBox.Text, out var inventoryCountQuantity)
                || !TryParseOptionalDecimal(newInventoryCountBox.Text, out var calculatedInventoryQuantity)
                || !TryParseOptionalDecimal(diffBox.Text, out var inventoryDifferenceQuantity)
                || !TryParseOptionalDecimal(amountDueBox.Text, out var amountDueTjs)
                || !TryParseOptionalDecimal(totalAmountBox.Text, out var totalAmountTjs)
                || !TryParseOptionalDecimal(supplierQuantityBox.Text, out var supplierOfferQuantity)
                || !TryParseOptionalDecimal(supplierPriceBox.Text, out var supplierUnitPriceTjs)
                || !TryParseOptionalInt(supplierMinOrderBox.Text, out var supplierMinOrder)
                || !TryParseOptionalDecimal(supplierLineAmountBox.Text, out var supplierLineAmountTjs)
                || !TryParseOptionalDecimal(orderQuantityBox.Text, out var orderQuantity))
            {
                ShowMessage("В числовых полях можно ввести только число или оставить поле пустым");
                return;
            }

            if (!TryParseOptionalDate(expirationBox.Text, out var expirationDate)
                || !TryParseOptionalDate(invoiceDateBox.Text, out var invoiceDate)
                || !TryParseOptionalDate(documentDateBox.Text, out var documentDate))
            {
                ShowMessage("В датах нужно указать дату календаря (ГГГГ-ММ-ДД) или оставить поле пустым");
                return;
            }

            // The new inventory count and the difference are not checked, so they may be negative.
            if (salePriceTjs is < 0 || purchasePriceTjs is < 0 || quantity is < 0
                || inventoryCountQuantity is < 0 || amountDueTjs is < 0 || totalAmountTjs is < 0
                || supplierOfferQuantity is < 0 || supplierUnitPriceTjs is < 0
                || supplierMinOrder is < 0 || supplierLineAmountTjs is < 0 || orderQuantity is < 0)
            {
                ShowMessage("Цены, количества и суммы не могут быть отрицательными");
                return;
            }

            var matchedProductId = (matchBox.SelectedItem as ProductMatchChoice)?.ProductId;
            var selectedSupplierId = (supplierChoiceBox.SelectedItem as SupplierMatchChoice)?.SupplierId;
            var normalizedName = nameBox.Text.Trim();
            var categoryText = categoryBox.Text.Trim();
            // A category equal to a known one, ignoring case, takes the list's spelling. Unknown
            // text is kept as typed.
            var normalizedCategory = ProductPresentationService.Categories.FirstOrDefault(category =>
                string.Equals(category, categoryText, StringComparison.CurrentCultureIgnoreCase)) ?? categoryText;
            // IsConflict, IsDuplicate and FieldIssues carry over from the old row. Conflicts are
            // recomputed only when the user confirms.
            var updated = row with
            {
                Name = normalizedName,
                MatchedProductId = matchedProductId,
                SalePriceTjs = salePriceTjs,
                PurchasePriceTjs = purchasePriceTjs,
                Quantity = quantity,
                ExpirationDate = expirationDate,
                SupplierName = supplierBox.Text.Trim(),
                MeasurementUnit = measurementBox.Text.Trim(),
                BatchNumber = batchBox.Text.Trim(),
                Barcode = barcodeBox.Text.Trim(),
                InventoryCountQuantity = inventoryCountQuantity,
                CalculatedInventoryQuantity = calculatedInventoryQuantity,
                InventoryDifferenceQuantity = inventoryDifferenceQuantity,
                AmountDueTjs = amountDueTjs,
                TotalAmountTjs = totalAmountTjs,
                InvoiceNumber = invoiceNumberBox.Text.Trim(),
                InvoiceDate = invoiceDate,
                SupplierOriginalArticle = supplierOriginalBox.Text.Trim(),
                SupplierEquivalentArticle = supplierEquivalentBox.Text.Trim(),
                SupplierOfferQuantity = supplierOfferQuantity,
                SupplierUnitPriceTjs = supplierUnitPriceTjs,
                SupplierMinOrder = supplierMinOrder,
                SupplierLineAmountTjs = supplierLineAmountTjs,
                OrderQuantityColumn = orderColumnBox.Text.Trim(),
                OrderQuantity = orderQuantity,
                DocumentType = documentTypeBox.Text.Trim(),
                DocumentNumber = documentNumberBox.Text.Trim(),
                DocumentDate = documentDate,
                Category = normalizedCategory,
                Manufacturer = manufacturerBox.Text.Trim(),
                UnitCharacteristics = characteristicsBox.Text.Trim(),
                AddToSupplier = addToSupplierBox.IsChecked == true,
                NoExpirationDate = noExpirationBox.IsChecked == true,
                ApplyToSelectedOrder = applyOrderBox.IsChecked == true,
                SelectedSupplierId = selectedSupplierId
            };
            reviewRows[reviewRows.IndexOf(row)] = updated;
            summaryText.Text = BuildFlexibleImportReviewSummary(reviewRows, warnings);
        };

        resetMappingButton.Click += async (_, _) =>
        {
            // Remapping needs header labels on the original parsed rows. It always starts from
            // parsedRows, so edits and removals made in this dialog are replaced.
            if (parsedRows.Count == 0 || parsedRows[0].HeaderLabels.Count == 0)
            {
                ShowMessage("Для этого файла нечего переопределять: таблица уже разобрана");
                return;
            }

            var mappedRows = await ChooseFlexibleImportColumnsAsync(parsedRows);
            // An empty result leaves the current rows untouched.
            if (mappedRows.Count == 0) return;
            reviewRows.Clear();
            foreach (var row in mappedRows)
            {
                reviewRows.Add(row);
            }
            if (reviewRows.Count > 0) list.SelectedIndex = 0;
            summaryText.Text = BuildFlexibleImportReviewSummary(reviewRows, warnings);
        };

        // Unlike the other review dialog, the last row can be removed. Confirmation then refuses
        // an empty list.
        removeButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row) return;
            reviewRows.Remove(row);
            if (reviewRows.Count > 0)
            {
                list.SelectedIndex = 0;
            }
            summaryText.Text = BuildFlexibleImportReviewSummary(reviewRows, warnings);
        };

        focusButton.Click += (_, _) =>
        {
            // Besides issues, duplicates and conflicts, this also stops on rows lacking core table
            // data, the same rows that block confirmation.
            var nextIndex = reviewRows.ToList().FindIndex(row => row.FieldIssues.Count > 0 || row.IsDuplicate || row.IsConflict || !row.HasCoreTableData);
            list.SelectedIndex = nextIndex < 0 ? list.SelectedIndex : nextIndex;
        };

        var dialog = new ContentDialog
        {
            Title = "Проверка умного импорта перед добавлением",
            Content = new ScrollViewer { Content = textPanel, MaxHeight = 760 },
            PrimaryButtonText = "Проверить и добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (reviewRows.Count == 0)
            {
                ShowMessage("В листе нет строк для добавления");
                args.Cancel = true;
                return;
            }

            // Checks stop at the first offending row and name it in the message, so only one
            // problem is reported per attempt.
            foreach (var row in reviewRows)
            {
                if (row.AddToSupplier && row.SelectedSupplierId == null)
                {
                    ShowMessage($"Строка «{row.Name}»: укажите, какому поставщику добавить товар");
                    args.Cancel = true;
                    return;
                }

                // Linking to a supplier needs a specific existing product; a row set to "create
                // new" cannot be linked.
                if (row.AddToSupplier && row.MatchedProductId == null)
                {
                    ShowMessage($"Строка «{row.Name}»: для поставщика выберите конкретный существующий товар");
                    args.Cancel = true;
                    return;
                }

                if (row.ApplyToSelectedOrder && row.OrderQuantity == null)
                {
                    ShowMessage($"Строка «{row.Name}»: укажите, сколько позиций нужно закрыть в заявке");
                    args.Cancel = true;
                    return;
                }
            }

            // BuildConflictKeys yields row indexes. Every row's flag is overwritten here, so
            // conflicts resolved since the last attempt are cleared.
            var conflicts = FlexibleImportValidator.BuildConflictKeys(reviewRows);
            for (var index = 0; index < reviewRows.Count; index++)
            {
                reviewRows[index] = reviewRows[index] with { IsConflict = conflicts.Contains(index) };
            }

            summaryText.Text = BuildFlexibleImportReviewSummary(reviewRows, warnings);
            // Duplicates alone do not block, while rows missing core table data do.
            if (reviewRows.Any(row => row.FieldIssues.Count > 0 || row.IsConflict || !row.HasCoreTableData))
            {
                ShowMessage("Исправьте строки с ошибками, конфликтами или без названия перед добавлением");
                args.Cancel = true;
            }
        };

        // The enabled state is evaluated once when the dialog opens and is not updated after
        // edits.
        focusButton.IsEnabled = reviewRows.Any(row => row.FieldIssues.Count > 0 || row.IsDuplicate || row.IsConflict || !row.HasCoreTableData);
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? reviewRows.ToList()
            : null;
    }
}

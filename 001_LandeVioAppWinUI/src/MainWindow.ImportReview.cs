/*
 * Runs two dialogs of the spreadsheet inventory import inside the main window. In the first, the
 * user confirms which spreadsheet column feeds each import role and picks the first data row; it
 * returns an adjusted column map, or null on cancel. In the second, parsed rows appear in a list
 * with an editor panel. Saving writes the edited fields back into the selected row and recomputes
 * its status through the import service, then the supplier link state when a supplier is given.
 * The primary button stays blocked while any row is not ready, or, for incoming supply, while no
 * row has a positive quantity; on success it returns the rows and the shelf flag.
 */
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
    /// Builds one combo box per import role over the detected column choices, plus a one-based
    /// first-row box. The user's picks are turned back into a zero-based column map.
    /// </summary>
    private async Task<DetectedColumnMap?> ChooseImportColumnsAsync(InventoryImportParseResult parseResult)
    {
        var choices = parseResult.DetectedMap.Choices;
        // With no column choices the detected map is returned unchanged, without showing the
        // dialog.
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
        // This array sets the order of the combo boxes. Every role in it needs a key in labels, or
        // the indexer lookup below throws.
        var roles = new[]
        {
            ImportColumnRole.ProductName, ImportColumnRole.Quantity, ImportColumnRole.ExpirationDate,
            ImportColumnRole.SalePrice, ImportColumnRole.PurchasePrice, ImportColumnRole.Measurement,
            ImportColumnRole.Supplier, ImportColumnRole.Barcode, ImportColumnRole.Batch,
            ImportColumnRole.Manufacturer, ImportColumnRole.Category
        };
        // The first option has a null column index and means the role is not imported. The other
        // labels are one-based, so a choice with index 2 and header "Цена" shows as "3. Цена —
        // preview".
        var options = new List<ImportColumnOption> { new(null, "Не импортировать") };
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
        // Cancel or any other close returns null, so the caller gets no map at all rather than a
        // partial one.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // Columns is rebuilt from scratch with every role except Ignore set to null. A role that
        // has no combo box ends up unmapped instead of keeping its detected index.
        var columns = Enum.GetValues<ImportColumnRole>()
            .Where(role => role != ImportColumnRole.Ignore)
            .ToDictionary(role => role, _ => (int?)null);
        foreach (var (role, box) in comboBoxes)
        {
            // A selection that is not an ImportColumnOption leaves the role unmapped.
            columns[role] = (box.SelectedItem as ImportColumnOption)?.ColumnIndex;
        }
        // Converts the entered number back to zero-based: 4 gives 3, while 0 or a negative number
        // gives 0. Text that does not parse keeps the detected row.
        var firstDataRow = int.TryParse(firstDataBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowNumber)
            ? Math.Max(0, rowNumber - 1)
            : parseResult.DetectedMap.FirstDataRow;
        // Copies the detected map with the user's columns and row. It marks the mapping as
        // resolved with full confidence; all other properties are carried over.
        return parseResult.DetectedMap with
        {
            Columns = columns,
            FirstDataRow = firstDataRow,
            RequiresMapping = false,
            Confidence = 1m
        };
    }

    /// <summary>
    /// Lets the user edit, rematch or remove parsed rows before they are committed. It reads the
    /// window's product list for matching and status checks. It returns null on cancel; otherwise
    /// it returns every remaining row and, in incoming-supply mode only, whether the goods go
    /// straight to the shelf.
    /// </summary>
    private async Task<ImportReviewOutcome?> ReviewImportBeforeCommitAsync(
        IReadOnlyList<ImportReviewRow> parsedRows,
        IReadOnlyList<ImportWarning> warnings,
        Supplier? selectedSupplier,
        bool requireIncomingSupply)
    {
        // An ObservableCollection lets the list refresh when an edited row is put back in its
        // place.
        var reviewRows = new ObservableCollection<ImportReviewRow>(parsedRows);
        // The first entry has no product id and stands for creating a new product. The rest are
        // existing products sorted by Russian name.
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
        // The supplier hint and checkbox are only shown when a supplier was selected, and only
        // then are they updated below.
        var supplierLinkText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107)), Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible };
        var addToSupplierBox = new CheckBox { Content = "Добавить/обновить этот товар у выбранного поставщика", Visibility = selectedSupplier == null ? Visibility.Collapsed : Visibility.Visible };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var manufacturerBox = new TextBox { Header = "Производитель" };
        // The category box is editable, so a category outside the predefined list can be typed.
        var categoryBox = new ComboBox { Header = "Категория", ItemsSource = ProductPresentationService.Categories, IsEditable = true, Width = 260 };
        var saveButton = new Button { Content = "Сохранить строку" };
        var removeButton = new Button { Content = "Удалить строку" };
        var focusButton = new Button { Content = "К следующей ошибке" };

        var fields = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Six auto-height rows: five for the fields and one for the button bar placed in row 5.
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

        // Shown only for incoming supply; its value is ignored otherwise, because the result ANDs
        // it with requireIncomingSupply.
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

        // Copies the selected row into the editors. With no selection it returns early, and the
        // editors keep whatever they showed before.
        void ShowSelectedRow()
        {
            if (list.SelectedItem is not ImportReviewRow row) return;
            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePriceText;
            purchasePriceBox.Text = row.PurchasePriceText;
            amountBox.Text = row.AmountText;
            expirationBox.Text = row.ExpirationText;
            supplierBox.Text = row.SupplierName;
            measurementBox.Text = row.Measurement;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.BatchNumber;
            manufacturerBox.Text = row.Manufacturer;
            categoryBox.Text = row.Category;
            characteristicsBox.Text = row.Characteristics;
            packageCountBox.Text = row.PackageCountText;
            if (selectedSupplier != null)
            {
                addToSupplierBox.IsChecked = row.ShouldAddToSupplierCatalog;
                // Rows that are not ready cannot have their supplier-catalog choice changed from
                // the editor.
                addToSupplierBox.IsEnabled = row.IsReady;
                // Three cases: the product is already in this supplier's catalog, an existing
                // product is matched but not in the catalog, or a new product will be created.
                supplierLinkText.Text = row.IsLinkedToSelectedSupplier
                    ? "Товар уже есть у поставщика «" + selectedSupplier.Name + "». Можно обновить закупочную цену."
                    : row.MatchedProductId.HasValue && !row.ForceCreateNewProduct
                        ? "Товар найден в LANDEVIO, но не в каталоге «" + selectedSupplier.Name + "». Оставьте галочку, чтобы добавить его поставщику."
                        : "Новый товар будет добавлен поставщику «" + selectedSupplier.Name + "».";
            }
            // A row with no matched id, or an id absent from the choices, shows the "create new
            // product" entry.
            matchBox.SelectedItem = matchChoices.FirstOrDefault(choice => choice.ProductId == row.MatchedProductId) ?? matchChoices[0];
        }

        // Any selection change, including the programmatic ones in the button handlers and the
        // primary-button check, refreshes the editors.
        list.SelectionChanged += (_, _) => ShowSelectedRow();

        // Writes every editor back into the selected row, recomputes its status and redraws it.
        // Nothing changes in the row until this button is pressed.
        saveButton.Click += (_, _) =>
        {
            if (list.SelectedItem is not ImportReviewRow row) return;
            row.Name = nameBox.Text.Trim();
            row.SalePriceText = salePriceBox.Text.Trim();
            row.PurchasePriceText = purchasePriceBox.Text.Trim();
            row.AmountText = amountBox.Text.Trim();
            row.ExpirationText = expirationBox.Text.Trim();
            // Blank supplier and unit boxes are replaced with the fallback texts given here rather
            // than stored empty.
            row.SupplierName = DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            row.Measurement = DefaultIfEmpty(measurementBox.Text, "Штука");
            row.Barcode = barcodeBox.Text.Trim();
            row.BatchNumber = batchBox.Text.Trim();
            row.Manufacturer = manufacturerBox.Text.Trim();
            // A selected list item wins over typed text. Typed text that equals a known category
            // ignoring case is stored in the list's spelling, and any other text is kept as typed.
            var categoryText = (categoryBox.SelectedItem as string ?? categoryBox.Text ?? string.Empty).Trim();
            row.Category = ProductPresentationService.Categories.FirstOrDefault(x => string.Equals(x, categoryText, StringComparison.CurrentCultureIgnoreCase)) ?? categoryText;
            row.Characteristics = characteristicsBox.Text.Trim();
            row.PackageCountText = packageCountBox.Text.Trim();
            var choice = matchBox.SelectedItem as ProductMatchChoice;
            // A missing selection and the choice without a product id both force a new product.
            // Only a choice that carries an id keeps an existing match, so the id is null exactly
            // when a new product is forced.
            row.ForceCreateNewProduct = choice?.ProductId is null;
            row.MatchedProductId = choice?.ProductId;
            // A null choice also lands here, since its id is null.
            if (row.ForceCreateNewProduct)
            {
                row.MatchKind = ImportMatchKind.NewProduct;
                row.MatchText = "Новый товар";
            }
            else if (choice is not null)
            {
                row.MatchKind = ImportMatchKind.Manual;
                row.MatchText = "Выбран вручную: " + choice.Label;
            }
            // The row status is recomputed from the edited fields before the supplier state is
            // applied, so the supplier-specific state sees the row's current readiness.
            inventoryImportService.RefreshRowStatus(row, products);
            if (selectedSupplier != null)
            {
                // An unset checkbox counts as unchecked.
                row.ShouldAddToSupplierCatalog = addToSupplierBox.IsChecked.GetValueOrDefault();
                // The import mode passed here follows requireIncomingSupply: incoming supply or
                // catalog only.
                RefreshSupplierImportRowState(row, selectedSupplier, requireIncomingSupply ? SupplierImportMode.IncomingSupply : SupplierImportMode.CatalogOnly, false);
            }
            // Removing the row and inserting it back at the same index makes the list redraw it;
            // the selection is restored because removal drops it.
            var index = reviewRows.IndexOf(row);
            reviewRows.RemoveAt(index);
            reviewRows.Insert(index, row);
            list.SelectedIndex = index;
            // The summary is rebuilt after every save so its counts match the edited rows.
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };

        removeButton.Click += (_, _) =>
        {
            // The last remaining row cannot be removed, so this button never empties the list.
            // After removal the selection moves to the first row.
            if (list.SelectedItem is not ImportReviewRow row || reviewRows.Count <= 1) return;
            reviewRows.Remove(row);
            list.SelectedIndex = 0;
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        };
        focusButton.Click += (_, _) =>
        {
            // Picks the first row in list order that is not ready; selecting it fills the editors
            // through SelectionChanged.
            var firstNotReady = reviewRows.FirstOrDefault(row => !row.IsReady);
            if (firstNotReady is not null)
            {
                list.SelectedItem = firstNotReady;
                summaryText.Text = "Выбрана строка с ошибкой. Исправьте ее или удалите.";
                return;
            }
            summaryText.Text = requireIncomingSupply
                ? "Ошибок нет. Можно импортировать приходную накладную."
                : "Ошибок нет. Можно добавлять товары в склад.";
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
        // Validates on the primary button. Setting Cancel keeps the dialog open so the user can
        // fix rows instead of losing the edits.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var notReady = reviewRows.Where(row => !row.IsReady).ToList();
            if (notReady.Count > 0)
            {
                args.Cancel = true;
                list.SelectedItem = notReady[0];
                // For example, with 5 rows of which 2 are not ready, the text asks to fix 2 rows
                // and reports 3 ready rows, followed by the service's description of the reasons.
                summaryText.Text = $"Не добавлено: исправьте или удалите {notReady.Count} строк(и) с ошибками. " +
                    $"Причины: {InventoryImportService.DescribeNotReadyRows(notReady)}. Готовых строк: {reviewRows.Count - notReady.Count}.";
                return;
            }
            // Incoming supply needs at least one row with a positive quantity, checked through the
            // service's method passed as a predicate. Without one, the dialog stays open.
            if (requireIncomingSupply && !reviewRows.Any(inventoryImportService.HasPositiveQuantity))
            {
                args.Cancel = true;
                summaryText.Text = "Для прихода на склад нужна хотя бы одна строка с количеством. Похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада.";
            }
        };

        // The list's SelectedIndex was set before the SelectionChanged handler was attached, so
        // the editors are filled here for the initially selected row.
        ShowSelectedRow();
        // Returns a copy of the rows as they stand after editing and removal. The shelf flag is
        // true only in incoming-supply mode with the checkbox checked.
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? new ImportReviewOutcome(reviewRows.ToList(), requireIncomingSupply && supplyStatusBox.IsChecked == true)
            : null;
    }

}

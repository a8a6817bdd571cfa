/*
 * Two modal dialogs of the main window are built here entirely in code. The manual stock dialog
 * keeps an observable list of review rows, bound to a ListView, and one shared edit form.
 * Selecting a row copies its fields into the form; the save button and the primary button copy the
 * form back; the add and delete buttons change the list. Photo paths are kept in a side dictionary
 * keyed by row. Only after the dialog closes with the primary button are the rows applied to
 * stock, photos attached and the window refreshed. The face enrollment dialog first requires a
 * recognition camera, then builds an employee list and hands its button clicks to the window's
 * enrollment methods.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Importing;
using LandeVio.Application.ProductPresentation;
using LandeVio.Domain.Security;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Внесение остатков без поставщика: список строк, каждую можно поправить или удалить
    /// до сохранения; после подтверждения строки сохраняются на склад или сразу на витрину.
    /// </summary>
    private async Task OpenManualInventoryAsync()
    {
        // Starts with one row so the form has something selected when the dialog opens;
        // LoadSelected near the end fills the form from it.
        var rows = new ObservableCollection<ImportReviewRow>();
        rows.Add(NewRow());

        // Фото товара: строка → путь к выбранному файлу.
        var rowPhotos = new Dictionary<ImportReviewRow, string?>();

        // Shared status line: SaveToSelected writes the ready count here, and the primary button
        // writes validation errors here.
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // DisplayMemberPath shows each row's DisplayText, and SelectedIndex 0 selects the initial
        // row. Every later selection change reloads the form through LoadSelected.
        var list = new ListView
        {
            ItemsSource = rows,
            DisplayMemberPath = nameof(ImportReviewRow.DisplayText),
            SelectedIndex = 0,
            Height = 260,
            Width = 900
        };

        var nameBox = new TextBox { Header = "Название" };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        // Editable, so a category outside the preset list can be typed; SaveToSelected reads its
        // Text rather than its selected item.
        var categoryBox = new ComboBox
        {
            Header = "Категория",
            IsEditable = true,
            ItemsSource = ProductPresentationService.Categories,
            Width = 240
        };
        var measurementBox = new TextBox { Header = "Единица" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности (дд.мм.гггг)" };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        // Цены: покупка и количество в упаковке — для вычисления цены за единицу.
        var purchasePriceBox = new TextBox { Header = "Закупочная / оригинальная цена TJS" };
        var packageCountBox = new TextBox { Header = "В упаковке, шт. (для цены за единицу)" };
        var photoButton = new Button { Content = "Фото товара…" };
        var photoLabel = new TextBlock
        {
            Text = "Без фото",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220
        };
        var addButton = new Button { Content = "＋ Добавить строку" };
        var saveButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };

        // Three equal star columns and five auto-height rows. The first three rows hold the nine
        // fields, the fourth the photo picker, and the fifth the buttons spanning all three
        // columns.
        var form = new Grid { ColumnSpacing = 10, RowSpacing = 8 };
        for (var column = 0; column < 3; column++)
        {
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (var row = 0; row < 5; row++)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        AddImportField(form, nameBox, 0, 0);
        AddImportField(form, barcodeBox, 0, 1);
        AddImportField(form, categoryBox, 0, 2);
        AddImportField(form, measurementBox, 1, 0);
        AddImportField(form, amountBox, 1, 1);
        AddImportField(form, expirationBox, 1, 2);
        AddImportField(form, salePriceBox, 2, 0);
        AddImportField(form, purchasePriceBox, 2, 1);
        AddImportField(form, packageCountBox, 2, 2);

        var photoRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { photoButton, photoLabel }
        };
        AddImportField(form, photoRow, 3, 0);

        var rowButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { addButton, saveButton, deleteButton }
        };
        Grid.SetRow(rowButtons, 4);
        Grid.SetColumnSpan(rowButtons, 3);
        form.Children.Add(rowButtons);

        // Checked by default. Its value is read only after the dialog closes, and it decides both
        // the placeOnSale argument and the closing message.
        var placeOnSaleBox = new CheckBox
        {
            Content = "Сразу на витрину (иначе останется на складе до перемещения)",
            IsChecked = true
        };

        var content = new StackPanel
        {
            Width = 920,
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Внесите товары, которые есть в наличии, без поставщика. Каждую строку можно менять до сохранения.",
                    TextWrapping = TextWrapping.Wrap
                },
                list,
                form,
                placeOnSaleBox,
                summary
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Внести остатки",
            Content = new ScrollViewer { Content = content, MaxHeight = 720 },
            PrimaryButtonText = "Сохранить в склад",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Every row, including the first, comes from BuildInventoryRow with an empty argument, so
        // added rows start from the same values.
        ImportReviewRow NewRow() => BuildInventoryRow(string.Empty);

        // Подставить выбранную строку в форму (что видишь — то и сохранишь).
        void LoadSelected()
        {
            // With no selection the form is left as it is.
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }
            nameBox.Text = row.Name;
            barcodeBox.Text = row.Barcode;
            categoryBox.Text = row.Category;
            measurementBox.Text = row.Measurement;
            amountBox.Text = row.AmountText;
            expirationBox.Text = row.ExpirationText;
            salePriceBox.Text = row.SalePriceText;
            purchasePriceBox.Text = row.PurchasePriceText;
            packageCountBox.Text = row.PackageCountText;
            // Only the file name is shown; the full path stays in rowPhotos for the save step.
            photoLabel.Text = rowPhotos.TryGetValue(row, out var photoPath) && !string.IsNullOrWhiteSpace(photoPath)
                ? Path.GetFileName(photoPath)
                : "Без фото";
        }

        // Форма → выбранная строка (единица и срок распознаются повторно).
        void SaveToSelected()
        {
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }
            row.Name = nameBox.Text.Trim();
            row.Barcode = barcodeBox.Text.Trim();
            row.Category = (categoryBox.Text ?? string.Empty).Trim();
            // An empty unit of measure falls back to "Штука", the same default that new rows get.
            row.Measurement = DefaultIfEmpty(measurementBox.Text, "Штука");
            row.AmountText = amountBox.Text.Trim();
            row.ExpirationText = expirationBox.Text.Trim();
            row.SalePriceText = salePriceBox.Text.Trim();
            row.PurchasePriceText = purchasePriceBox.Text.Trim();
            row.PackageCountText = packageCountBox.Text.Trim();
            row.SupplierName = "Внести остатки";
            // Manual rows are treated as new products: any earlier match is cleared before
            // RefreshRowStatus recomputes the row's status against the loaded products.
            row.MatchedProductId = null;
            row.MatchKind = ImportMatchKind.NewProduct;
            inventoryImportService.RefreshRowStatus(row, products);
            // Example: with three rows, two of them ready, this shows "Готовых строк: 2 из 3."
            summary.Text = $"Готовых строк: {rows.Count(x => x.IsReady)} из {rows.Count}.";
        }

        // Used only when delete is pressed with one row left. That row stays in the list and only
        // the form is cleared, so this button never empties the list.
        void ResetForm()
        {
            nameBox.Text = string.Empty;
            barcodeBox.Text = string.Empty;
            categoryBox.Text = string.Empty;
            measurementBox.Text = "шт";
            amountBox.Text = "1";
            expirationBox.Text = string.Empty;
            salePriceBox.Text = string.Empty;
            purchasePriceBox.Text = string.Empty;
            packageCountBox.Text = string.Empty;
            photoLabel.Text = "Без фото";
        }

        // Runs before the dialog closes. The form is written back first so unsaved edits to the
        // selected row count, then every row is rechecked, not only the selected one.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            SaveToSelected();

            foreach (var row in rows)
            {
                inventoryImportService.RefreshRowStatus(row, products);
            }

            var ready = rows.Count(row => row.IsReady);
            var problem = rows.Count - ready;

            if (rows.Count == 0)
            {
                summary.Text = "Список пуст — добавьте хотя бы одну строку.";
                // Setting Cancel keeps the dialog open, so the code after ShowAsync that applies
                // the rows is not reached.
                args.Cancel = true;
                return;
            }
            if (problem > 0)
            {
                // Example: with 5 rows and 3 ready, problem is 2 and the plural message is shown.
                summary.Text = problem == 1
                    ? "1 строка с ошибкой: поправьте её или удалите, затем сохраните."
                    : $"{problem} строки с ошибками: поправьте или удалите, затем сохраните.";
                // Any row that is not ready blocks the whole save; ready rows are not saved on
                // their own.
                args.Cancel = true;
            }
        };

        list.SelectionChanged += (_, _) => LoadSelected();
        addButton.Click += (_, _) =>
        {
            // The new row is selected right away, which raises SelectionChanged and loads its
            // values into the form.
            var next = NewRow();
            rows.Add(next);
            list.SelectedItem = next;
        };
        // Writes the form into the selected row without closing the dialog.
        saveButton.Click += (_, _) => { SaveToSelected(); ShowAction("Строка сохранена."); };
        deleteButton.Click += (_, _) =>
        {
            if (rows.Count <= 1)
            {
                ResetForm();
            }
            else if (list.SelectedItem is ImportReviewRow row && rows.Remove(row))
            {
                // After a removal the selection moves to the first row, and the form is reloaded
                // explicitly.
                list.SelectedItem = rows.FirstOrDefault();
                LoadSelected();
            }
        };
        photoButton.Click += async (_, _) =>
        {
            // The photo is tied to the row selected when the button is pressed.
            if (list.SelectedItem is not ImportReviewRow row)
            {
                return;
            }
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".bmp");
            picker.FileTypeFilter.Add(".webp");
            // In a desktop WinUI app, FileOpenPicker needs the owner window handle before it can
            // be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker returns null and leaves any photo the row already had.
            if (file is not null)
            {
                rowPhotos[row] = file.Path;
                photoLabel.Text = file.Name;
            }
        };

        // Fills the form from the initially selected row before the dialog appears.
        LoadSelected();
        var dialogResult = await dialog.ShowAsync();
        if (dialogResult != ContentDialogResult.Primary)
        {
            ShowAction("Внесение остатков отменено.");
            return;
        }

        // One snapshot of the rows is passed to both the stock step and the photo step, so both
        // see the same rows in the same order.
        var toSave = rows.ToList();
        // An indeterminate checkbox counts as not placing the goods on sale.
        var placeOnSale = placeOnSaleBox.IsChecked ?? false;
        var commitResult = await ApplyFlexibleRowsAsync(toSave, placeOnSale, "Внести остатки");
        // Photos are attached after the rows are applied. The same row objects serve as keys into
        // rowPhotos.
        await AttachEnterStockPhotosAsync(toSave, rowPhotos);
        PlaySuccessAnimation("Остатки внесены");
        RefreshAll(null);
        // The note appended to the final message depends on where the goods were placed.
        var stockPointNote = placeOnSale
            ? " Товар сразу на витрине."
            : " Товар на складе — переместите на витрину, когда понадобится.";
        // Reports the totals that ApplyFlexibleRowsAsync returned: products touched, split into
        // new and updated, plus lots added.
        ShowAction(
            $"Остатки внесены: товаров {commitResult.ProductsTouched} (новых {commitResult.CreatedProducts}, обновлено {commitResult.UpdatedProducts}), партий {commitResult.LotsAdded}.{stockPointNote}");
    }

    /// <summary>
    /// Запись лица сотрудника для учёта на камере, назначенной для распознавания.
    /// </summary>
    private async Task OpenFaceEnrollmentAsync()
    {
        // Number of face samples. It sets the progress bar maximum and the initial "0/10" counter
        // text.
        const int sampleCount = 10;

        // Without a camera assigned to recognition, the dialog only explains how to assign one and
        // then returns.
        if (faceCamera is null)
        {
            var noCameraDialog = new ContentDialog
            {
                Title = "Нет камеры для распознавания",
                Content = new TextBlock
                {
                    Text = "Сначала назначьте камеру для учёта сотрудников: выберите камеру в списке, нажмите «Изменить» и отметьте «Учёт сотрудников — распознавать лица на этой камере».\n\nСовет: лучше всего работает камера на уровне лица — у входа или за прилавком.",
                    TextWrapping = TextWrapping.Wrap
                },
                CloseButtonText = "Понятно",
                XamlRoot = Content.XamlRoot
            };
            await noCameraDialog.ShowAsync();
            return;
        }

        // Keeps users allowed by CanEnrollFace, one per Id (the first occurrence wins), sorted by
        // display name ignoring case in the current culture.
        var employees = users
            .Where(user => CanEnrollFace(user))
            .GroupBy(user => user.Id)
            .Select(group => group.First())
            .OrderBy(user => user.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The current user is inserted at the top when absent, so they can always be chosen,
        // whatever CanEnrollFace returns for them.
        if (employees.All(user => user.Id != currentUser.Id))
        {
            employees.Insert(0, currentUser);
        }
        // Read once when the dialog opens; the state text for every selected employee is computed
        // from this value.
        var enrolledNow = enrolledFaceRecords;

        // Labels are built from employees in the same order, so SelectedIndex maps directly to an
        // index into employees.
        var employeeBox = new ComboBox
        {
            Header = "Сотрудник",
            ItemsSource = employees.Select(user => $"{user.DisplayName} ({RoleLabel(user.Role)})").ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var enrollmentState = new TextBlock
        {
            FontSize = 12,
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        var guidance = new TextBlock
        {
            Text = "Нажмите «Начать запись», встаньте перед камерой и смотрите в объектив.",
            TextWrapping = TextWrapping.Wrap
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = sampleCount,
            Value = 0
        };
        var progressText = new TextBlock
        {
            Text = $"0/{sampleCount}",
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var privacyNote = new TextBlock
        {
            Text = "Фото не сохраняются: LANDEVIO хранит только математический шаблон лица, восстановить по нему фотографию невозможно. Данные не покидают этот компьютер.",
            FontSize = 12,
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };

        var content = new StackPanel
        {
            Width = 400,
            Spacing = 10,
            Children = { employeeBox, enrollmentState, guidance, progressBar, progressText, privacyNote }
        };

        var dialog = new ContentDialog
        {
            Title = "Записать лицо",
            Content = content,
            PrimaryButtonText = "Начать запись",
            SecondaryButtonText = "Удалить данные лица",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Returns null when the index is out of range, for example -1 when nothing is selected.
        UserAccount? SelectedEmployee() =>
            employeeBox.SelectedIndex >= 0 && employeeBox.SelectedIndex < employees.Count
                ? employees[employeeBox.SelectedIndex]
                : null;

        void UpdateEnrollmentState() => ShowFaceEnrollmentState(SelectedEmployee(), enrolledNow, enrollmentState);

        employeeBox.SelectionChanged += (_, _) => UpdateEnrollmentState();
        // Called once up front so the state text matches the initially selected employee.
        UpdateEnrollmentState();
        // Both action buttons pass their click args and the employee selected at click time to the
        // window's enrollment methods.
        dialog.PrimaryButtonClick += (_, args) =>
            StartFaceEnrollment(dialog, args, SelectedEmployee(), guidance, progressBar, progressText, enrollmentState);
        dialog.SecondaryButtonClick += (_, args) =>
            DeleteFaceEnrollment(dialog, args, SelectedEmployee(), enrollmentState);
        // However the dialog is closed, enrollment is stopped.
        dialog.Closed += (_, _) => StopFaceEnrollment();

        await dialog.ShowAsync();
    }
}

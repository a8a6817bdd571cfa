using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Importing;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;

namespace LandeVio.App.WinUI;

/// <summary>
/// Владелец окна LANDEVIO: собирает WinUI-представление и связывает его с рабочими сервисами приложения.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Форма правки строк предпросмотра импорта товаров поставщика.
    /// </summary>
    private sealed partial class SupplierImportReviewEditor
    {
        /// <summary>
        /// Заполняет поля формы значениями выбранной строки.
        /// </summary>
        internal void LoadSelectedRow()
        {
            object selectedItem = list.SelectedItem;
            ImportReviewRow? importReviewRow = selectedItem as ImportReviewRow;
            if (importReviewRow is null)
            {
                return;
            }
            nameBox.Text = importReviewRow.Name;
            salePriceBox.Text = importReviewRow.SalePriceText;
            purchasePriceBox.Text = importReviewRow.PurchasePriceText;
            amountBox.Text = importReviewRow.AmountText;
            expirationBox.Text = importReviewRow.ExpirationText;
            supplierBox.Text = importReviewRow.SupplierName;
            measurementBox.Text = importReviewRow.Measurement;
            barcodeBox.Text = importReviewRow.Barcode;
            batchBox.Text = importReviewRow.BatchNumber;
            manufacturerBox.Text = importReviewRow.Manufacturer;
            categoryBox.Text = importReviewRow.Category;
            characteristicsBox.Text = importReviewRow.Characteristics;
            packageCountBox.Text = importReviewRow.PackageCountText;
            // The supplier checkbox and link text are only touched when a supplier is selected.
            // Without one, they keep whatever the previous row left there.
            if (selectedSupplier != null)
            {
                addToSupplierBox.IsChecked = importReviewRow.ShouldAddToSupplierCatalog;
                // The checkbox can only be changed on a ready row. Its checked state still mirrors
                // the row's stored flag either way.
                addToSupplierBox.IsEnabled = importReviewRow.IsReady;
                // There are three possible messages: the row is already linked to the supplier, an
                // existing product is not yet in this supplier's catalog, or a new product will be
                // created. A matched product with ForceCreateNewProduct set counts as a new
                // product, not as the existing one.
                supplierLinkText.Text = ((!importReviewRow.IsLinkedToSelectedSupplier) ? (importReviewRow.MatchedProductId.HasValue && !importReviewRow.ForceCreateNewProduct ? ("Товар найден в LANDEVIO, но не в каталоге «" + selectedSupplier.Name + "». Оставьте галочку, чтобы добавить его поставщику.") : ("Новый товар будет добавлен поставщику «" + selectedSupplier.Name + "».")) : ("Товар уже есть у поставщика «" + selectedSupplier.Name + "». Можно обновить закупочную цену."));
            }
            // A choice without a product id matches only a row without a matched product, and a
            // choice with an id matches only the same id. If nothing matches, the first choice is
            // used, so matchChoices must never be empty.
            matchBox.SelectedItem = matchChoices.FirstOrDefault((MainWindow.ProductMatchChoice choice) => choice.ProductId.HasValue == importReviewRow.MatchedProductId.HasValue && (!choice.ProductId.HasValue || choice.ProductId.GetValueOrDefault() == importReviewRow.MatchedProductId.GetValueOrDefault())) ?? matchChoices[0];
        }

        /// <summary>
        /// Сохраняет отредактированные вручную поля выбранной строки.
        /// </summary>
        internal void SaveSelectedRow()
        {
            ImportReviewRow? importReviewRow = list.SelectedItem as ImportReviewRow;
            if (importReviewRow is null)
            {
                return;
            }
            importReviewRow.Name = nameBox.Text.Trim();
            importReviewRow.SalePriceText = salePriceBox.Text.Trim();
            importReviewRow.PurchasePriceText = purchasePriceBox.Text.Trim();
            importReviewRow.AmountText = amountBox.Text.Trim();
            importReviewRow.ExpirationText = expirationBox.Text.Trim();
            // A blank supplier becomes the "Excel импорт" default and a blank unit becomes
            // "Штука", so these two fields are never stored empty.
            importReviewRow.SupplierName = MainWindow.DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            importReviewRow.Measurement = MainWindow.DefaultIfEmpty(measurementBox.Text, "Штука");
            importReviewRow.Barcode = barcodeBox.Text.Trim();
            importReviewRow.BatchNumber = batchBox.Text.Trim();
            importReviewRow.Manufacturer = manufacturerBox.Text.Trim();
            // Only the category text is guarded against null before trimming.
            importReviewRow.Category = (categoryBox.Text ?? string.Empty).Trim();
            importReviewRow.Characteristics = characteristicsBox.Text.Trim();
            importReviewRow.PackageCountText = packageCountBox.Text.Trim();
            MainWindow.ProductMatchChoice? productMatchChoice = matchBox.SelectedItem as MainWindow.ProductMatchChoice;
            // A missing selection and the choice without a product id both land here and force a
            // new product. Only a choice that carries an id keeps an existing match.
            importReviewRow.ForceCreateNewProduct = !(productMatchChoice?.ProductId).HasValue;
            // This is stored after ForceCreateNewProduct, so both fields always agree: the id is
            // null exactly when a new product is forced.
            importReviewRow.MatchedProductId = productMatchChoice?.ProductId;
            if (importReviewRow.ForceCreateNewProduct)
            {
                importReviewRow.MatchKind = ImportMatchKind.NewProduct;
                importReviewRow.MatchText = "Новый товар";
            }
            else if (productMatchChoice is not null)
            {
                importReviewRow.MatchKind = ImportMatchKind.Manual;
                importReviewRow.MatchText = "Выбран вручную: " + productMatchChoice.Label;
            }
            // The row status is recomputed from the edited fields and the product list before the
            // supplier state is applied. The supplier-specific state therefore sees the row's
            // current readiness.
            cau.inventoryImportService.RefreshRowStatus(importReviewRow, cau.products);
            if (selectedSupplier != null)
            {
                // The checkbox value is read only when a supplier is selected. An unset checkbox
                // counts as unchecked.
                importReviewRow.ShouldAddToSupplierCatalog = addToSupplierBox.IsChecked.GetValueOrDefault();
                // When an incoming supply is required, the row is treated as a purchase-price
                // update. Otherwise it is treated as adding goods.
                cau.RefreshSupplierImportRowState(importReviewRow, selectedSupplier, requireIncomingSupply ? SupplierImportMode.UpdatePurchasePrice : SupplierImportMode.AddGoods, false);
            }
            // The row is reinserted so the list shows the edited values. This also selects it
            // again.
            RefreshRow(importReviewRow);
        }

        /// <summary>
        /// Заменяет строку в списке, чтобы интерфейс отразил изменения.
        /// </summary>
        /// <param name="row">Строка, соответствие которой уже перестроено.</param>
        internal void RefreshRow(ImportReviewRow row)
        {
            // Removing the row and inserting it back at the same index raises collection change
            // notifications, so the ListView redraws that item. Restoring SelectedIndex reselects
            // it, because removal drops the selection. A row that is no longer in the collection
            // is ignored.
            int num = reviewRows.IndexOf(row);
            if (num >= 0)
            {
                reviewRows.RemoveAt(num);
                reviewRows.Insert(num, row);
                list.SelectedIndex = num;
            }
        }
    }

    /// <summary>
    /// Отбирает товары, которых не было в каталоге до импорта.
    /// </summary>
    private sealed class NewProductFilter
    {
        /// <summary>
        /// Набор идентификаторов товаров, известных каталогу до импорта.
        /// </summary>
        public HashSet<Guid> productsBeforeImport;

        /// <summary>
        /// Проверяет, что товар появился только в ходе этого импорта.
        /// </summary>
        /// <param name="id">Проверяемый идентификатор товара.</param>
        /// <returns>Признак, что товар не был в каталоге до этой операции импорта.</returns>
        internal bool IsNew(Guid id)
        {
            // An id counts as new only if it was absent from the set captured before the import.
            // Products created during the import are never in that set.
            return !productsBeforeImport.Contains(id);
        }
    }

    /// <summary>
    /// Ищет позицию каталога поставщика для заданного товара.
    /// </summary>
    private sealed class SupplierCatalogMatch
    {
        /// <summary>
        /// Поставщик, каталог которого обновляется.
        /// </summary>
        public Supplier supplier;

        /// <summary>
        /// Товар, который ищется в каталоге поставщика.
        /// </summary>
        public Product product;

        /// <summary>
        /// Проверяет совпадение поставщика и товара у позиции каталога.
        /// </summary>
        /// <param name="x">Проверяемая позиция из существующего каталога.</param>
        /// <returns>Результат проверки соответствия.</returns>
        internal bool Matches(SupplierCatalogItem x)
        {
            // A catalog item matches only when both the supplier id and the product id are equal.
            if (x.SupplierId == supplier.Id)
            {
                return x.ProductId == product.Id;
            }
            return false;
        }
    }

    /// <summary>
    /// Отбирает готовые строки импорта без положительного количества.
    /// </summary>
    private sealed class PriceOnlyRowFilter
    {
        /// <summary>
        /// Ссылка на окно для доступа к хелперам проверки полей ввода.
        /// </summary>
        public MainWindow owner;

        /// <summary>
        /// Поставщик, для которого выполняется импорт.
        /// </summary>
        public Supplier supplier;

        /// <summary>
        /// Признак, что строка готова к импорту, но не содержит положительного количества.
        /// </summary>
        /// <param name="row">Строка в предварительном Excel просмотре.</param>
        /// <returns>Признак готовности строки к сохранению без прихода.</returns>
        internal bool IsReadyWithoutQuantity(ImportReviewRow row)
        {
            // Only ready rows qualify. A ready row without a positive quantity updates prices and
            // does not create a receipt.
            if (row.IsReady)
            {
                return !owner.HasPositiveImportQuantity(row);
            }
            return false;
        }
    }

    /// <summary>
    /// Ищет позицию каталога поставщика для товара из строки без прихода.
    /// </summary>
    private sealed class PriceOnlyCatalogMatch
    {
        /// <summary>
        /// Товар, который ищется в каталоге поставщика.
        /// </summary>
        public Product product;

        /// <summary>
        /// Ссылка на фильтр для доступа к текущему поставщику.
        /// </summary>
        public MainWindow.PriceOnlyRowFilter filter;

        /// <summary>
        /// Проверяет совпадение поставщика и товара у позиции каталога.
        /// </summary>
        /// <param name="x">Проверяемая запись в существующей таблице каталога.</param>
        /// <returns>Результат проверки соответствия.</returns>
        internal bool Matches(SupplierCatalogItem x)
        {
            if (x.SupplierId == filter.supplier.Id)
            {
                return x.ProductId == product.Id;
            }
            return false;
        }
    }

    /// <summary>
    /// Делит готовые строки импорта на строки с приходом и строки только с ценой.
    /// </summary>
    private sealed class SupplierImportRowFilter
    {
        /// <summary>
        /// Ссылка на окно для доступа к хелперам проверки полей ввода.
        /// </summary>
        public MainWindow owner;

        /// <summary>
        /// Поставщик, для которого выполняется импорт.
        /// </summary>
        public Supplier supplier;

        /// <summary>
        /// Признак готовой строки с положительным количеством.
        /// </summary>
        /// <param name="row">Строка в предварительном Excel просмотре.</param>
        /// <returns>Признак готовности строки к сохранению с приходом.</returns>
        internal bool IsReadyWithQuantity(ImportReviewRow row)
        {
            // IsReadyWithQuantity and IsReadyWithoutQuantity split the ready rows with no overlap.
            // Rows that are not ready fall into neither group.
            if (row.IsReady)
            {
                return owner.HasPositiveImportQuantity(row);
            }
            return false;
        }

        /// <summary>
        /// Признак готовой строки без положительного количества, т.е. строки для обновления цены.
        /// </summary>
        /// <param name="row">Строка в предварительном Excel просмотре.</param>
        /// <returns>Признак готовности строки к сохранению без прихода.</returns>
        internal bool IsReadyWithoutQuantity(ImportReviewRow row)
        {
            if (row.IsReady)
            {
                return !owner.HasPositiveImportQuantity(row);
            }
            return false;
        }
    }

    /// <summary>
    /// Ищет позицию каталога поставщика для товара из разделённых строк импорта.
    /// </summary>
    private sealed class SupplierImportCatalogMatch
    {
        /// <summary>
        /// Товар, который ищется в каталоге поставщика.
        /// </summary>
        public Product product;

        /// <summary>
        /// Ссылка на фильтр для доступа к текущему поставщику.
        /// </summary>
        public MainWindow.SupplierImportRowFilter filter;

        /// <summary>
        /// Проверяет совпадение поставщика и товара у позиции каталога.
        /// </summary>
        /// <param name="x">Проверяемая запись в существующей таблице каталога.</param>
        /// <returns>Результат проверки соответствия.</returns>
        internal bool Matches(SupplierCatalogItem x)
        {
            if (x.SupplierId == filter.supplier.Id)
            {
                return x.ProductId == product.Id;
            }
            return false;
        }
    }

    /// <summary>
    /// Форма правки строк предпросмотра гибкого импорта.
    /// </summary>
    private sealed class FlexibleImportReviewEditor
    {
        /// <summary>
        /// Текст сводки предварительного просмотра.
        /// </summary>
        public TextBlock summaryText;

        /// <summary>
        /// Строки предварительного просмотра.
        /// </summary>
        public ObservableCollection<FlexibleImportReviewRow> reviewRows;

        /// <summary>
        /// Предупреждения анализа импорта, которые показываются в сводке.
        /// </summary>
        public IReadOnlyList<string> warnings;

        /// <summary>
        /// Список строк предварительного просмотра.
        /// </summary>
        public ListView list;

        /// <summary>
        /// Поле ввода наименования строки товаров.
        /// </summary>
        public TextBox nameBox;

        /// <summary>
        /// Текстовое поле отпускной стоимости выбранного товара.
        /// </summary>
        public TextBox salePriceBox;

        /// <summary>
        /// Поле ввода стоимости закупочной цены отдельного товара.
        /// </summary>
        public TextBox purchasePriceBox;

        /// <summary>
        /// Поле ввода количества строки.
        /// </summary>
        public TextBox amountBox;

        /// <summary>
        /// Поле ввода срока годности в формате дд.ММ.гггг.
        /// </summary>
        public TextBox expirationBox;

        /// <summary>
        /// Поле ввода названия выбранного поставщика.
        /// </summary>
        public TextBox supplierBox;

        /// <summary>
        /// Поле ввода единицы измерения выбранного товара.
        /// </summary>
        public TextBox measurementBox;

        /// <summary>
        /// Поле ввода штрихкода.
        /// </summary>
        public TextBox barcodeBox;

        /// <summary>
        /// Поле ввода номера партии.
        /// </summary>
        public TextBox batchBox;

        /// <summary>
        /// Заполняет форму при смене выбранной строки.
        /// </summary>
        /// <param name="a">Объект, вызвавший событие.</param>
        /// <param name="b">Аргументы события выбора.</param>
        internal void OnSelectionChanged(object? a, SelectionChangedEventArgs? b)
        {
            LoadSelectedRow();
        }

        /// <summary>
        /// Применяет введённые значения к выбранной строке и обновляет сводку.
        /// </summary>
        /// <param name="a">Объект, вызвавший событие.</param>
        /// <param name="b">Аргументы события.</param>
        internal void OnApplyClick(object? a, RoutedEventArgs? b)
        {
            SaveSelectedRow();
            // The summary is rebuilt after every apply, so its counts and warnings reflect the
            // edited row.
            summaryText.Text = MainWindow.BuildImportReviewSummary(reviewRows, warnings);
        }

        /// <summary>
        /// Удаляет выбранную строку из предварительного просмотра.
        /// </summary>
        /// <param name="a">Объект, вызвавший событие.</param>
        /// <param name="b">Аргументы события.</param>
        internal void OnRemoveClick(object? a, RoutedEventArgs? b)
        {
            if (list.SelectedItem is FlexibleImportReviewRow item)
            {
                // The index is taken before removal so the previous row can be selected next. For
                // example, removing the row at index 3 selects index 2. Removing index 0 keeps
                // index 0, which is now the former second row.
                int num = Math.Max(0, list.SelectedIndex - 1);
                reviewRows.Remove(item);
                if (reviewRows.Count > 0)
                {
                    // The index is clamped to the new last row. When the list becomes empty,
                    // nothing is selected.
                    list.SelectedIndex = Math.Min(num, reviewRows.Count - 1);
                }
                summaryText.Text = MainWindow.BuildImportReviewSummary(reviewRows, warnings);
            }
        }

        /// <summary>
        /// Сохраняет выбранную строку и не даёт начать импорт, пока есть строка с ошибкой.
        /// </summary>
        /// <param name="a">Текущий диалог импорта.</param>
        /// <param name="args">Аргументы нажатия кнопки, позволяющие отменить закрытие.</param>
        internal void OnPrimaryButtonClick(ContentDialog? a, ContentDialogButtonClickEventArgs args)
        {
            // The open row is saved first, so the readiness check sees the values currently in the
            // form.
            SaveSelectedRow();
            // The first row that is not ready blocks the import.
            FlexibleImportReviewRow? flexibleImportReviewRow = reviewRows.FirstOrDefault((FlexibleImportReviewRow row) => !MainWindow.IsImportRowReady(row));
            if (flexibleImportReviewRow != null)
            {
                // Cancelling keeps the dialog open. The faulty row is then selected so its fields
                // load into the form for correction.
                args.Cancel = true;
                list.SelectedItem = flexibleImportReviewRow;
                summaryText.Text = "Есть строка с ошибкой. Исправьте ее или удалите перед импортом.";
            }
        }

        /// <summary>
        /// Заполняет поля формы значениями выбранной строки.
        /// </summary>
        internal void LoadSelectedRow()
        {
            if (!(list.SelectedItem is FlexibleImportReviewRow flexibleImportReviewRow))
            {
                return;
            }
            nameBox.Text = flexibleImportReviewRow.Name;
            salePriceBox.Text = flexibleImportReviewRow.SalePriceText;
            purchasePriceBox.Text = flexibleImportReviewRow.PurchasePriceText;
            amountBox.Text = flexibleImportReviewRow.AmountText;
            expirationBox.Text = flexibleImportReviewRow.ExpirationText;
            supplierBox.Text = flexibleImportReviewRow.SupplierName;
            measurementBox.Text = flexibleImportReviewRow.Measurement;
            barcodeBox.Text = flexibleImportReviewRow.Barcode;
            batchBox.Text = flexibleImportReviewRow.BatchNumber;
        }

        /// <summary>
        /// Переносит отредактированные вручную значения из формы в выбранную строку.
        /// </summary>
        internal void SaveSelectedRow()
        {
            if (!(list.SelectedItem is FlexibleImportReviewRow flexibleImportReviewRow))
            {
                return;
            }
            flexibleImportReviewRow.Name = nameBox.Text.Trim();
            flexibleImportReviewRow.SalePriceText = salePriceBox.Text.Trim();
            flexibleImportReviewRow.PurchasePriceText = purchasePriceBox.Text.Trim();
            flexibleImportReviewRow.AmountText = amountBox.Text.Trim();
            flexibleImportReviewRow.ExpirationText = expirationBox.Text.Trim();
            flexibleImportReviewRow.SupplierName = MainWindow.DefaultIfEmpty(supplierBox.Text, "Excel импорт");
            flexibleImportReviewRow.Measurement = MainWindow.DefaultIfEmpty(measurementBox.Text, "Штука");
            flexibleImportReviewRow.Barcode = barcodeBox.Text.Trim();
            flexibleImportReviewRow.BatchNumber = batchBox.Text.Trim();
            // The status is rebuilt from the edited fields before the row is reinserted, so the
            // list shows the new status.
            flexibleImportReviewRow.Status = MainWindow.BuildImportRowStatus(flexibleImportReviewRow);
            RefreshRow(flexibleImportReviewRow);
        }

        /// <summary>
        /// Удаляет строку из списка и вставляет ее в то же положение для уведомления <c>ListView</c>.
        /// </summary>
        /// <param name="row">Строка предварительного просмотра, измененная в пользовательском интерфейсе.</param>
        internal void RefreshRow(FlexibleImportReviewRow row)
        {
            int num = reviewRows.IndexOf(row);
            if (num >= 0)
            {
                reviewRows.RemoveAt(num);
                reviewRows.Insert(num, row);
                list.SelectedIndex = num;
            }
        }
    }

    /// <summary>
    /// Контекст правки партии товара.
    /// </summary>
    private sealed class LotEditorContext
    {
        /// <summary>
        /// Выбранная партия.
        /// </summary>
        public InventoryLot lot;

        /// <summary>
        /// Признак активного автоформатирования текста поля даты.
        /// </summary>
        public bool formattingExpiryText;

        /// <summary>
        /// Поле ввода даты, чей текст исправляется.
        /// </summary>
        public TextBox expiryBox;

        /// <summary>
        /// Товар выбранной партии.
        /// </summary>
        public Product product;

        /// <summary>
        /// Проверяет, что товар относится к выбранной партии.
        /// </summary>
        /// <param name="x">Запись справочника товаров для проверки.</param>
        /// <returns>Признак совпадения идентификаторов.</returns>
        internal bool IsLotProduct(Product x)
        {
            return x.Id == lot.ProductId;
        }

        /// <summary>
        /// Форматирует введённую дату окончания срока годности и ставит курсор в конец.
        /// </summary>
        /// <param name="a">Поле ввода, вызвавшее событие.</param>
        /// <param name="b">Аргументы события.</param>
        internal void OnExpiryTextChanged(object? a, TextChangedEventArgs? b)
        {
            // Setting expiryBox.Text below raises TextChanged again. This flag makes that nested
            // call return without reformatting, which prevents endless recursion.
            if (!formattingExpiryText)
            {
                string text = MainWindow.FormatExpiryDateInput(expiryBox.Text);
                // The text is only rewritten when formatting changed it, so plain typing does not
                // move the caret.
                if (!(text == expiryBox.Text))
                {
                    formattingExpiryText = true;
                    expiryBox.Text = text;
                    // The caret goes to the end, because replacing the text would otherwise leave
                    // it at the start.
                    expiryBox.Select(expiryBox.Text.Length, 0);
                    formattingExpiryText = false;
                }
            }
        }

        /// <summary>
        /// Проверяет совпадение товара с товаром выбранной партии.
        /// </summary>
        /// <param name="x">Запись справочника товаров.</param>
        /// <returns>Признак совпадения идентификаторов.</returns>
        internal bool IsSelectedProduct(Product x)
        {
            return x.Id == product.Id;
        }

        /// <summary>
        /// Проверяет совпадение партии с выбранной партией.
        /// </summary>
        /// <param name="x">Проверяемая партия.</param>
        /// <returns>Признак совпадения идентификаторов.</returns>
        internal bool IsSelectedLot(InventoryLot x)
        {
            return x.Id == lot.Id;
        }
    }

    /// <summary>
    /// Ищет товар по идентификатору.
    /// </summary>
    private sealed class ProductMatch
    {
        /// <summary>
        /// Искомый товар.
        /// </summary>
        public Product product;

        /// <summary>
        /// Проверяет совпадение идентификатора товара.
        /// </summary>
        /// <param name="p">Запись справочника товаров.</param>
        /// <returns><see langword="true" /> при совпадении идентификаторов.</returns>
        internal bool Matches(Product p)
        {
            return p.Id == product.Id;
        }
    }

    /// <summary>
    /// Ищет товар по идентификатору при корректировке.
    /// </summary>
    private sealed class CorrectionProductMatch
    {
        /// <summary>
        /// Искомый товар.
        /// </summary>
        public Product product;

        /// <summary>
        /// Проверяет совпадение идентификатора товара.
        /// </summary>
        /// <param name="p">Запись справочника товаров.</param>
        /// <returns><see langword="true" /> при совпадении идентификаторов.</returns>
        internal bool Matches(Product p)
        {
            return p.Id == product.Id;
        }
    }

    /// <summary>
    /// Контекст корректировки строки продажи.
    /// </summary>
    private sealed class SaleLineCorrectionContext
    {
        /// <summary>
        /// Выбранная строка продажи.
        /// </summary>
        public SaleLine line;

        /// <summary>
        /// Проверяет, что строка совпадает с выбранной.
        /// </summary>
        /// <param name="l">Строка продажи, проверяемая на совпадение идентификаторов.</param>
        /// <returns>Признак, что строка имеет тот же <c>Id</c>.</returns>
        internal bool IsSameLine(SaleLine l)
        {
            return l.Id == line.Id;
        }

        /// <summary>
        /// Находит товар выбранной строки продажи.
        /// </summary>
        /// <param name="p">Запись каталога товаров.</param>
        /// <returns><see langword="true" /> для товара выбранной строки.</returns>
        internal bool IsLineProduct(Product p)
        {
            return p.Id == line.ProductId;
        }

        /// <summary>
        /// Находит основную строку, из которой получена выбранная строка.
        /// </summary>
        /// <param name="x">Проверяемая строка продажи.</param>
        /// <returns>Признак, что это основная исходная строка.</returns>
        internal bool IsSourceMainLine(SaleLine x)
        {
            Guid id = x.Id;
            Guid? sourceSaleLineId = line.SourceSaleLineId;
            // Only the Sale line that the selected line was derived from matches. A line without
            // SourceSaleLineId never matches anything.
            return sourceSaleLineId.HasValue && id == sourceSaleLineId.GetValueOrDefault() && x.Kind == LandeVio.Domain.SaleLineKind.Sale;
        }
    }

    /// <summary>
    /// Ищет партию, к которой относится движение.
    /// </summary>
    private sealed class MovementLotMatch
    {
        /// <summary>
        /// Выбранное движение для поиска связанной партии.
        /// </summary>
        public InventoryMovement movement;

        /// <summary>
        /// Сопоставляет партию с <see cref="P:LandeVio.Domain.Inventory.InventoryMovement.LotId" />.
        /// </summary>
        /// <param name="x">Проверяемая партия.</param>
        /// <returns><see langword="true" /> при совпадении идентификаторов партии.</returns>
        internal bool Matches(InventoryLot x)
        {
            Guid id = x.Id;
            Guid? nullable = movement.LotId;
            // A movement without a lot id never matches any lot.
            if (nullable.HasValue)
            {
                return id == nullable.GetValueOrDefault();
            }
            return false;
        }
    }

    /// <summary>
    /// Ищет строку продажи по идентификатору.
    /// </summary>
    private sealed class SaleLineMatch
    {
        /// <summary>
        /// Выбранная строка продажи.
        /// </summary>
        public SaleLine line;

        /// <summary>
        /// Проверяет, что строка совпадает с выбранной.
        /// </summary>
        /// <param name="l">Проверяемая строка продажи.</param>
        /// <returns>Признак совпадения <c>Id</c>.</returns>
        internal bool IsSameLine(SaleLine l)
        {
            return l.Id == line.Id;
        }
    }

    /// <summary>
    /// Контекст диалога оплаты долга покупателя.
    /// </summary>
    private sealed class DebtPaymentDialogContext
    {
        /// <summary>
        /// Выбранный долг покупателя.
        /// </summary>
        public CustomerDebtAccount debt;

        /// <summary>
        /// Поле ввода суммы оплаты.
        /// </summary>
        public TextBox amountBox;

        /// <summary>
        /// Поле даты или времени в диалоге операции.
        /// </summary>
        public TextBox dateBox;

        /// <summary>
        /// Текст ошибки проверки в диалоге.
        /// </summary>
        public TextBlock errorText;

        /// <summary>
        /// Находит строку списка, относящуюся к выбранному долгу.
        /// </summary>
        /// <param name="x">Строка списка долгов.</param>
        /// <returns>Признак совпадения долга.</returns>
        internal bool IsDebtRow(CustomerDebtRow x)
        {
            return x.Debt.Id == debt.Id;
        }

        /// <summary>
        /// Находит покупателя выбранного долга.
        /// </summary>
        /// <param name="x">Проверяемый покупатель.</param>
        /// <returns>Признак, что долг принадлежит этому покупателю.</returns>
        internal bool IsDebtCustomer(Customer x)
        {
            Guid id = x.Id;
            Guid? customerId = debt.CustomerId;
            if (customerId.HasValue)
            {
                // A debt without a customer id matches no customer.
                return id == customerId.GetValueOrDefault();
            }
            return false;
        }

        /// <summary>
        /// Проверяет сумму и дату оплаты и не закрывает диалог при ошибке.
        /// </summary>
        /// <param name="dialogSender">Диалог оплаты.</param>
        /// <param name="args">Аргументы нажатия кнопки, позволяющие отменить закрытие.</param>
        internal void OnPrimaryButtonClick(ContentDialog? dialogSender, ContentDialogButtonClickEventArgs args)
        {
            // All errors are collected so that a single message reports both the amount and the
            // date problems.
            List<string> list = new List<string>();
            // An amount that does not parse, is zero or is negative is rejected. For example, "0"
            // and "-5" both fail here.
            if (!MainWindow.TryParseDecimalInput(amountBox.Text, out var value) || value <= 0m)
            {
                list.Add("укажите сумму больше 0");
            }
            // The date error text comes from TryParseOperationDate and is added as is. The parsed
            // date is not used in this method.
            if (!MainWindow.TryParseOperationDate(dateBox, out var operationAt, out var validationError))
            {
                list.Add(validationError);
            }
            if (list.Count > 0)
            {
                // With both errors, the text reads "Оплата не сохранена: укажите сумму больше 0;
                // <date error>.".
                errorText.Text = "Оплата не сохранена: " + string.Join("; ", list) + ".";
                errorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                // Cancel keeps the dialog open. On success nothing is cancelled and the dialog
                // closes normally.
                args.Cancel = true;
            }
        }
    }

    /// <summary>
    /// Контекст поиска по списку долгов.
    /// </summary>
    private sealed class DebtSearchContext
    {
        /// <summary>
        /// Поле поиска.
        /// </summary>
        public AutoSuggestBox searchBox;

        /// <summary>
        /// Видимые строки.
        /// </summary>
        public ObservableCollection<CustomerDebtRow> visibleRows;

        /// <summary>
        /// Все строки, из которых отбираются видимые.
        /// </summary>
        public List<CustomerDebtRow> rows;

        /// <summary>
        /// Список долгов.
        /// </summary>
        public ListView list;

        /// <summary>
        /// Отбирает строки, подходящие под текст поиска, и выбирает первую.
        /// </summary>
        /// <param name="a">Поле поиска, вызвавшее событие.</param>
        /// <param name="b">Аргументы события изменения текста.</param>
        internal void OnSearchTextChanged(AutoSuggestBox a, AutoSuggestBoxTextChangedEventArgs b)
        {
            // The search text is read once, so every row is tested against the same value.
            string filter = searchBox.Text;
            // The visible rows are rebuilt from the full list on each keystroke, so clearing the
            // filter text can bring rows back.
            visibleRows.Clear();
            foreach (CustomerDebtRow item in rows.Where(delegate (CustomerDebtRow row)
            {
                // A row stays visible if the text matches the debtor, the remaining amount or the
                // creation date.
                if (!MainWindow.SearchMatches(row.DebtorText, filter) && !MainWindow.SearchMatches(row.RemainingText, filter))
                {
                    return MainWindow.SearchMatches(row.CreatedText, filter);
                }
                return true;
            }))
            {
                visibleRows.Add(item);
            }
            // The first match is selected. With no matches, the selection is left untouched.
            if (visibleRows.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        }
    }

    /// <summary>
    /// Контекст диалога ввода оплаты.
    /// </summary>
    private sealed class PaymentDialogContext
    {
        /// <summary>
        /// Поле ввода суммы оплаты.
        /// </summary>
        public TextBox amountBox;

        /// <summary>
        /// Поле даты или времени в диалоге операции.
        /// </summary>
        public TextBox dateBox;

        /// <summary>
        /// Текст ошибки проверки в диалоге.
        /// </summary>
        public TextBlock errorText;

        /// <summary>
        /// Проверяет сумму и дату оплаты и не закрывает диалог при ошибке.
        /// </summary>
        /// <param name="dialogSender">Диалог оплаты.</param>
        /// <param name="args">Аргументы нажатия кнопки, позволяющие отменить закрытие.</param>
        internal void OnPrimaryButtonClick(ContentDialog? dialogSender, ContentDialogButtonClickEventArgs args)
        {
            List<string> list = new List<string>();
            // The amount must parse and be greater than zero.
            if (!MainWindow.TryParseDecimalInput(amountBox.Text, out var value) || value <= 0m)
            {
                list.Add("укажите сумму больше 0");
            }
            // The operation date is validated, and its error message is shown alongside any amount
            // error.
            if (!MainWindow.TryParseOperationDate(dateBox, out var operationAt, out var validationError))
            {
                list.Add(validationError);
            }
            if (list.Count > 0)
            {
                errorText.Text = "Оплата не сохранена: " + string.Join("; ", list) + ".";
                errorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                // Cancelling stops the dialog from closing while any error is shown.
                args.Cancel = true;
            }
        }
    }
}

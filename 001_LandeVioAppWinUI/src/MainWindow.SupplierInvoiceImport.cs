/*
 * Imports a supplier spreadsheet or CSV into inventory, and creates a store or warehouse on the
 * server. For an import, the chosen file goes to the import service for parsing. If the detected
 * column map needs mapping, the user picks the columns and the loaded workbook is parsed again.
 * The rows are then annotated, reviewed, annotated again, and split into price-only (catalog) rows
 * and stock (warehouse) rows, which are committed separately before the UI is refreshed. Creating
 * a store needs ERP rights and a server login before the dialog opens. The chain is reloaded only
 * after a successful create.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Importing;
using LandeVio.Domain.Inventory;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
/// <summary>
/// In IncomingSupply mode the review gets the supplier, stock rows are required, and moving stock
/// to the sales floor is allowed. In any other mode the review gets a null supplier, and the
/// sales-floor move is forced off.
/// </summary>
private async Task ImportSupplierInvoiceAsync(SupplierImportMode mode, Supplier supplier)
{
var picker = new Windows.Storage.Pickers.FileOpenPicker
{
SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
};
picker.FileTypeFilter.Add(".xlsx");
picker.FileTypeFilter.Add(".xls");
picker.FileTypeFilter.Add(".csv");
// A desktop WinUI picker must be tied to the window handle before it is shown.
InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

var file = await picker.PickSingleFileAsync();
if (file == null)
{
ShowAction(mode == SupplierImportMode.IncomingSupply ? "Импорт поставки отменен." : "Импорт накладной отменен.");
return;
}

try
{
// The stream stays open until the whole try block ends, including the review dialog and both
// commits.
await using var stream = await file.OpenStreamForReadAsync();
var parseResult = await inventoryImportService.ParseSupplierInvoiceImportAsync(
stream,
file.Name,
products,
suppliers,
CancellationToken.None);

if (parseResult.DetectedMap.RequiresMapping)
{
var chosenMap = await ChooseImportColumnsAsync(parseResult);
if (chosenMap is null)
{
ShowAction("Импорт накладной отменен.");
return;
}

// Parsing again reuses the workbook already loaded, so the file is not read a second time.
parseResult = inventoryImportService.ParseWorkbook(parseResult.Workbook, chosenMap, products, suppliers);
}

AnnotateSupplierImportRows(parseResult.Rows, supplier, mode);
if (parseResult.Rows.Count == 0)
{
ShowAction("Импорт не выполнен: не найдено строк с товарами.");
return;
}

var reviewOutcome = await ReviewImportBeforeCommitAsync(
parseResult.Rows,
parseResult.Warnings,
mode == SupplierImportMode.IncomingSupply ? supplier : null,
requireIncomingSupply: mode == SupplierImportMode.IncomingSupply);
// A null outcome means the user cancelled the review. An empty row list is treated the same way.
if (reviewOutcome is null || reviewOutcome.Rows.Count == 0)
{
ShowAction("Импорт отменен.");
return;
}

var reviewedRows = reviewOutcome.Rows;
// Review can edit rows, so readiness and mode-specific flags are recomputed before partitioning;
// the annotation above reflects only the pre-review rows.
AnnotateSupplierImportRows(reviewedRows, supplier, mode);
var partition = inventoryImportService.PartitionSupplierImportRows(reviewedRows);
var readyRows = partition.Ready;
var warehouseRows = partition.Warehouse;
var catalogRows = partition.Catalog;
// This returns before any commit, so catalog rows in the same file are not saved either.
if (mode == SupplierImportMode.IncomingSupply && warehouseRows.Count == 0)
{
var extra = partition.HasNotReadyRows
? $" Не готово строк: {partition.NotReady.Count} — {InventoryImportService.DescribeNotReadyRows(partition.NotReady)}."
: string.Empty;
ShowAction($"Импорт поставки не выполнен: в файле нет количества. Это похоже на прайс поставщика — импортируйте его во вкладке «Поставщики», чтобы обновить цены без склада.{extra}");
return;
}

var moveToSalesFloor = mode == SupplierImportMode.IncomingSupply && reviewOutcome.MoveToSalesFloor;
// When a group is empty, a zero result stands in for it so the totals below still add up. For
// example, with 10 reviewed rows of which 7 are ready and no stock rows, the invoice result
// reports 3 skipped.
var catalogResult = catalogRows.Count > 0
? await CommitReferenceImportRowsAsync(supplier, catalogRows, file.Name)
: new SupplierCatalogImportCommitResult(0, 0, 0);
var result = warehouseRows.Count > 0
? await CommitInvoiceImportRowsAsync(supplier, warehouseRows, moveToSalesFloor, file.Name)
: new SupplierInvoiceImportCommitResult(0, 0, 0, 0, reviewedRows.Count - readyRows.Count);
PlaySuccessAnimation(warehouseRows.Count > 0 ? "Накладная импортирована" : "Прайс импортирован");
RefreshAll(null);
if (warehouseRows.Count == 0)
{
// With 1 catalog skip and 2 rows not ready, this reports 3 skipped.
ShowAction($"Прайс поставщика импортирован: {supplier.Name}, товаров {catalogResult.ProductsTouched}, цен {catalogResult.SupplierItemsTouched}. Остатки, накладная и долг не добавлены. Пропущено строк: {catalogResult.SkippedRows + reviewedRows.Count(r => !r.IsReady)}.");
}
else
{
var salesFloorSuffix = moveToSalesFloor ? " Товар сразу поставлен на витрину." : string.Empty;
var catalogSupplierPart = catalogResult.SupplierItemsTouched > 0
? $" Также обновлено цен поставщика без остатков: {catalogResult.SupplierItemsTouched}."
: string.Empty;
// The total combines skips from both commits with the rows the partition marked not ready.
var skipped = result.SkippedRows + catalogResult.SkippedRows + partition.NotReady.Count;
ShowAction($"Накладная импортирована: {supplier.Name}, строк {result.InvoiceLines}, партий {result.LotsAdded}, товаров {result.ProductsTouched}.{catalogSupplierPart}{salesFloorSuffix} Пропущено строк: {skipped}.");
}
}
catch (Exception ex)
{
ShowAction($"Импорт не выполнен: {ex.Message}");
}
}

private async Task AddStoreChainAsync()
{
if (!CanUseErp)
{
ShowAction("Добавление магазина доступно только владельцу или администратору.");
return;
}

if (!await EnsureErpAuthAsync()) { ShowAction("Нужен вход на сервер, чтобы создать магазин."); return; }

var nameBox = new TextBox { Header = "Название" };
var typeCombo = new ComboBox { Header = "Тип", HorizontalAlignment = HorizontalAlignment.Stretch };
typeCombo.Items.Add(new ComboBoxItem { Content = "Магазин", Tag = "store" });
typeCombo.Items.Add(new ComboBoxItem { Content = "Склад", Tag = "warehouse" });
typeCombo.SelectedIndex = 0;
var errorText = new TextBlock
{
Foreground = Res("LandeVioDangerBrush"),
TextWrapping = TextWrapping.Wrap,
Visibility = Visibility.Collapsed
};
var panel = new StackPanel { Spacing = 10 };
panel.Children.Add(nameBox);
panel.Children.Add(typeCombo);
panel.Children.Add(errorText);
var dialog = new ContentDialog
{
Title = "Новый магазин или склад",
Content = panel,
PrimaryButtonText = "Создать",
CloseButtonText = "Отмена",
DefaultButton = ContentDialogButton.Primary,
XamlRoot = Content.XamlRoot
};
// Cancelling the click keeps the dialog open when the name is blank, and the error text is shown
// instead.
dialog.PrimaryButtonClick += (_, e) =>
{
if (string.IsNullOrWhiteSpace(nameBox.Text))
{
e.Cancel = true;
Safe(() => errorText.Text = "Введите название магазина.");
Safe(() => errorText.Visibility = Visibility.Visible);
}
};
if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
// The store is created from the dialog's input; after that the chain is reloaded.
var typeTag = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "store";
try
{
// The trimmed name is sent. The node kind is mapped from the tag, and the raw tag is passed along
// as well.
var created = await syncClient.CreateStoreAsync(new LandeVio.Application.Erp.CreateStoreRequest(null, null, nameBox.Text.Trim(), typeTag == "warehouse" ? LandeVio.Domain.Network.StoreNodeKind.Warehouse : LandeVio.Domain.Network.StoreNodeKind.Store, typeTag), CancellationToken.None);
PlaySuccessAnimation(typeTag == "warehouse" ? "Склад создан" : "Магазин создан");
ShowAction($"Создано: {created.Name}. Обновляю сеть…");
}
catch (Exception ex)
{
ShowAction("Не удалось создать: " + ex.Message);
// Returning here skips reloading the chain after a failed create.
return;
}
// The reload sits outside the try, so its exceptions are not turned into a message.
await LoadChainAsync();
}
}

/*
 * Handles inventory actions of the main window: correcting one product and one of its lots through
 * a dialog, loading a server-computed replenishment plan for a chosen warehouse, building monthly
 * sales figures, and moving stock from the warehouse to the sales floor. The edit handlers first
 * call RequireDirectInventoryEdit and then change the in-memory products, lots or transfers lists.
 * They then call PersistReferenceDataChangeAsync and RefreshAll so that storage and screen follow
 * the change. Cancelled dialogs and invalid input end the handler early with a message through
 * ShowAction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Erp;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using System.Globalization;
using Windows.UI;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void EditInventory_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
            return;
        if (lots.Count == 0)
        {
            ShowAction("Коррекция не выполнена: на складе нет партий.");
            return;
        }

        var selected = InventoryList.SelectedItem as InventoryRow;
        // With no row selected, the lot with the earliest expiration is used, and lots without a
        // date sort last via DateOnly.MaxValue; given one lot expiring 31/12/2026 and one with no
        // date, the dated lot opens.
        var lot = selected?.Lot ?? lots.OrderBy(x => x.ExpirationDate ?? DateOnly.MaxValue).First();
        var product = products.FirstOrDefault(x => x.Id == lot.ProductId);
        if (product is null)
        {
            ShowAction("Коррекция не выполнена: товар для партии не найден.");
            return;
        }

        var nameBox = new TextBox { Header = "Название товара", Text = product.NameRu };
        var barcodeBox = new TextBox { Header = "Штрихкод", Text = product.Barcode ?? string.Empty };
        var manufacturerBox = new TextBox { Header = "Производитель", Text = product.Manufacturer };
        var categoryBox = new TextBox { Header = "Категория", Text = product.Category ?? string.Empty };
        var batchBox = new TextBox { Header = "Партия", Text = lot.BatchNumber ?? string.Empty };
        var expiryBox = new TextBox { Header = "Срок годности dd/mm/yyyy (пусто — без срока)", Text = lot.ExpirationDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? string.Empty };
        var quantityBox = new TextBox { Header = $"Количество ({UnitDisplayName(product, product.BaseUnit)})", Text = lot.QuantityBase.ToString("0.###", CultureInfo.InvariantCulture) };
        var purchaseBox = new TextBox { Header = "Закупочная цена за баз. ед. TJS", Text = lot.UnitCost.Amount.ToString("0.00", CultureInfo.InvariantCulture) };

        var root = new StackPanel { Width = 520, Spacing = 10 };
        root.Children.Add(new TextBlock
        {
            Text = selected is null
                ? "Строка не была выбрана, открыта ближайшая партия. Для точной коррекции выберите нужную партию в списке."
                : "Изменения сохранятся сразу в локальную базу и попадут в синхронизацию.",
            Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.WrapWholeWords
        });
        root.Children.Add(nameBox);
        root.Children.Add(barcodeBox);
        root.Children.Add(manufacturerBox);
        root.Children.Add(categoryBox);
        root.Children.Add(batchBox);
        root.Children.Add(expiryBox);
        root.Children.Add(quantityBox);
        root.Children.Add(purchaseBox);

        // Assigning expiryBox.Text inside TextChanged raises TextChanged again, so this flag makes
        // the nested call return at once and formatting runs once per edit; the caret is then
        // moved to the end because replacing the text moves it.
        var formattingExpiryText = false;
        expiryBox.TextChanged += (_, _) =>
        {
            if (formattingExpiryText)
                return;
            formattingExpiryText = true;
            expiryBox.Text = FormatExpiryDateInput(expiryBox.Text);
            expiryBox.SelectionStart = expiryBox.Text.Length;
            formattingExpiryText = false;
        };

        var dialog = new ContentDialog
        {
            Title = "Коррекция товара и партии",
            Content = new ScrollViewer
            {
                Content = root,
                MaxHeight = 680
            },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Коррекция отменена.");
            return;
        }

        // An empty expiry field saves the lot without an expiration date, while any other text
        // must parse or nothing is saved.
        DateOnly? expiry = null;
        if (!string.IsNullOrWhiteSpace(expiryBox.Text))
        {
            if (!TryParseDisplayExpiryDate(expiryBox.Text, out var parsedExpiry))
            {
                ShowAction("Коррекция не сохранена: срок годности должен быть в формате dd/mm/yyyy, например 31/12/2028, или оставьте поле пустым.");
                return;
            }
            expiry = parsedExpiry;
        }
        // Name must be non-blank and both numbers must parse and be non-negative; zero quantity or
        // zero price is accepted.
        if (string.IsNullOrWhiteSpace(nameBox.Text) || !TryParseDecimalInput(quantityBox.Text, out var quantity) || !TryParseDecimalInput(purchaseBox.Text, out var purchasePrice) || quantity < 0m || purchasePrice < 0m)
        {
            ShowAction("Коррекция не сохранена: проверьте название, количество и цену.");
            return;
        }

        // Positions are looked up again after the awaited dialog, since the lists may have changed
        // while it was open and the earlier records could be gone.
        var productIndex = products.FindIndex(x => x.Id == product.Id);
        if (productIndex < 0)
        {
            ShowAction("Коррекция не сохранена: товар уже отсутствует.");
            return;
        }

        var lotIndex = lots.FindIndex(x => x.Id == lot.Id);
        if (lotIndex < 0)
        {
            ShowAction("Коррекция не сохранена: партия уже отсутствует.");
            return;
        }

        // The records are replaced by `with` copies, leaving the original `lot` intact so the
        // audit entry below can report the before values.
        var updatedProduct = product with
        {
            NameRu = nameBox.Text.Trim(),
            Barcode = NullIfWhiteSpace(barcodeBox.Text),
            Manufacturer = manufacturerBox.Text.Trim(),
            Category = NullIfWhiteSpace(categoryBox.Text)
        };
        var originalQuantity = lot.QuantityBase;
        // Quantity is rounded to 3 decimals and cost to 2 using decimal.Round's default to-even
        // rule, so 12.34567 becomes 12.346 and 4.005 becomes 4.00.
        var updatedLot = lot with
        {
            BatchNumber = NullIfWhiteSpace(batchBox.Text),
            ExpirationDate = expiry,
            QuantityBase = decimal.Round(quantity, 3),
            UnitCost = Money.Somoni(decimal.Round(purchasePrice, 2))
        };

        products[productIndex] = updatedProduct;
        lots[lotIndex] = updatedLot;
        // selectedProduct is pointed at the new record so it does not keep the replaced one.
        selectedProduct = updatedProduct;
        AddAudit(AuditAction.Correction, nameof(InventoryLot), lot.Id, new
        {
            product_name = updatedProduct.NameRu,
            before_quantity = originalQuantity,
            after_quantity = updatedLot.QuantityBase,
            before_batch = lot.BatchNumber,
            after_batch = updatedLot.BatchNumber,
            before_expiration = lot.ExpirationDate,
            after_expiration = updatedLot.ExpirationDate,
            before_cost = lot.UnitCost.Amount,
            after_cost = updatedLot.UnitCost.Amount
        });
        // Persistence runs only after both lists and the audit log are updated, and the refresh
        // follows it.
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Коррекция сохранена");
        RefreshAll(null);
        ShowAction($"Коррекция сохранена: {updatedProduct.NameRu}, партия {updatedLot.BatchNumber ?? "—"}, остаток {updatedLot.QuantityBase:0.###}.");
    }

    private async Task LoadReplenishmentAsync()
    {
        // Returns silently while any of the replenishment controls is still null.
        if (erpReplenishStatus is null || erpReplenishResults is null || erpReplenishApplyButton is null || erpWarehouseCombo is null)
            return;

        Guid warehouseId;
        // The warehouse id comes from the selected combo item's Tag, and anything other than a
        // Guid stops with a warning.
        var tag = (erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag;
        if (tag is Guid selected) warehouseId = selected;
        else
        {
            erpReplenishStatus.Foreground = Res("LandeVioWarnBrush");
            erpReplenishStatus.Text = "Сначала выберите склад.";
            return;
        }

        // Earlier results and their check entries are cleared and the apply button disabled before
        // the request, so a failed request leaves no older plan on screen.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpReplenishStatus.Text = "Считаем рекомендации по пополнению…";
        try
        {
            // Calculation needs server authentication, and when EnsureErpAuthAsync returns false
            // only a warning is shown.
            if (!await EnsureErpAuthAsync())
            {
                erpReplenishStatus.Foreground = Res("LandeVioWarnBrush");
                erpReplenishStatus.Text = "Нужен вход на сервер, чтобы рассчитать пополнение.";
                return;
            }
            var plan = await syncClient.GetReplenishmentPlanAsync(warehouseId, 90);
            RenderReplenishment(plan);
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Foreground = Res("LandeVioDangerBrush");
            erpReplenishStatus.Text = "Не удалось рассчитать пополнение: " + ex.Message;
        }
    }

    /// <summary>
    /// Lazily yields one metric per month, oldest first, ending with the current UTC month; for
    /// months = 3 in May the labels are 03, 04 and 05 of that year, and months = 0 yields nothing.
    /// Sales match on the year and month components of CompletedAtUtc, and a month without sales
    /// gives zero totals and a count of 0. UtcNow is read when enumeration starts, so each
    /// enumeration can cover different months.
    /// </summary>
    private IEnumerable<MonthlySalesMetric> BuildMonthlySalesMetrics(int months)
    {
        var firstMonth = new DateTimeOffset(DateTimeOffset.UtcNow.Year, DateTimeOffset.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-(months - 1));
        for (var i = 0; i < months; i++)
        {
            var monthStart = firstMonth.AddMonths(i);
            var monthSales = completedSales.Where(x => x.CompletedAtUtc.Year == monthStart.Year && x.CompletedAtUtc.Month == monthStart.Month).ToList();
            yield return new MonthlySalesMetric(monthStart.ToString("MM.yyyy"), monthSales.Sum(x => x.Total.Amount), EstimateProfit(monthSales), monthSales.Count);
        }
    }

    private async void ToStoreShelf_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
            return;
        if ((sender as FrameworkElement)?.Tag is not Product product)
            return;
        // Warehouse stock is total stock minus the sales-floor quantity; for total 10 and floor 4
        // the dialog offers 6.
        var storeStock = TotalStock(product.Id) - SalesFloorQuantity(product.Id);
        if (storeStock <= 0m)
        {
            ShowAction($"«{product.NameRu}» уже на витрине.");
            return;
        }

        var box = new TextBox { Header = "Количество на витрину (баз. ед.)", Text = storeStock.ToString("0.###", CultureInfo.InvariantCulture) };
        var dialog = new ContentDialog
        {
            Title = $"На витрину: {product.NameRu}",
            Content = box,
            PrimaryButtonText = "Переместить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // The entered amount is capped at warehouse stock, so typing 8 when 6 are available moves
        // 6; a result of zero or less cancels the move.
        var moved = Math.Min(ParseDecimal(box.Text), storeStock);
        if (moved <= 0m)
        {
            ShowAction("Перемещение отменено: укажите положительное количество.");
            return;
        }

        try
        {
            var now = DateTimeOffset.UtcNow;
            // The transfer is created already Confirmed, with the same timestamp in both time
            // fields and the current user recorded.
            var transfer = new StockTransfer(
                Guid.NewGuid(),
                storeId,
                product.Id,
                product.NameRu,
                StockLocation.Warehouse,
                StockLocation.Floor,
                moved,
                TransferStatus.Confirmed,
                now,
                currentUser.Id,
                now);
            // The transfer is stored through operationalStore before it joins the in-memory list,
            // so a failed upsert leaves the list unchanged and only reports the error.
            await operationalStore.UpsertTransferAsync(transfer);
            transfers.Add(transfer);
            await PersistReferenceDataChangeAsync();
            // The refresh passes the current scan text, unlike the correction handler, which
            // passes null.
            RefreshAll(ScanBox?.Text);
            ShowAction($"«{product.NameRu}»: {moved:0.###} перемещено на витрину. Теперь доступно в кассе.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось переместить: {ex.Message}");
        }
    }
}

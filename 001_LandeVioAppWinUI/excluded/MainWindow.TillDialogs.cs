using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void EditQuantity_Click(object sender, RoutedEventArgs e)
    {
        if (currentLines.Count == 0)
        {
            ShowAction("Нет позиций для изменения количества.");
            return;
        }

        var cashierPin = TextValue(CashierPinBox, "0000");
        if (currentUser.RequiresPinChange || cashierPin.Length < 4)
        {
            ShowAction("У кассира не задан PIN. Добавьте его заранее, чтобы изменять количество в чеке.");
            return;
        }

        // Only the last cart line can have its quantity changed.
        var line = currentLines.Last();
        var (result, spinner, pinConfirm, adminPin) = ShowQuantityOverrideDialog(line.ProductNameRu, line.Quantity, UnitLabel(line.Unit), cashierPin);

        var dialogResult = await result;
        // The change needs the Primary button, a positive quantity and the cashier PIN typed
        // again. Only after that is admin authorization asked.
        if (dialogResult != ContentDialogResult.Primary ||
            !decimal.TryParse(spinner.Value.ToString(), out var quantity) ||
            quantity <= 0 ||
            !PinMatches(cashierPin, pinConfirm.Password))
        {
            ShowAction("Количество не изменено: введите корректный PIN и положительное количество.");
            return;
        }
        var authorized = await AdminActionsService.AuthorizePinOverrideAsync(operationalStore, user => IdentityService.VerifyPin(adminPin.Password, user.PinSalt, user.PinHash), currentUser, adminPin.Password, ownerOnly: false);
        if (!authorized.Success) { ShowAction($"Изменение отклонено: {authorized.Reason}."); return; }

        // Lines are records, so the edited copy has to be written back into the list.
        line = line with { Quantity = quantity };
        currentLines[^1] = line;
        RefreshAll(ScanBox.Text);
    }

    private async void ApplyDiscount_Click(object sender, RoutedEventArgs e)
    {
        var amountBox = new TextBox { Width = 100, Text = "20" };
        var amountType = new ComboBox();
        amountType.ItemsSource = new[] { "Процент (%)", "Сумма" };
        amountType.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Скидка на чек",
            PrimaryButtonText = "Применить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, Children = { amountType, amountBox } }
        };

        var result = await dialog.ShowAsync();

        // Unparsable input becomes 0, which passes the check below. Only negative values are
        // rejected.
        var discountValue = decimal.TryParse(amountBox.Text, out var inputValue) ? inputValue : 0;
        if (result != ContentDialogResult.Primary ||
            discountValue < 0)
        {
            ShowAction("Скидка не применена: проверьте сумму.");
            return;
        }

        currentDiscount = new Discount(
            Guid.Empty,
            "Скидка на чек",
            amountType.SelectedIndex == 0 ? DiscountType.Percentage : DiscountType.FixedAmount,
            discountValue,
            null,
            currentUser.Id,
            DateTimeOffset.UtcNow);
        RefreshAll(ScanBox.Text);
        ShowAction($"Скидка {currentDiscount.Type}: {currentDiscount.Value:0.##} применена к чеку.");
    }

    private async Task ReturnSelectedCoreAsync()
    {
        // With nothing selected, fall back to the most recent completed sale.
        var row = SaleHistoryList.SelectedItem as SaleHistoryRow;
        if (row is null)
        {
            var lastSale = completedSales.OrderByDescending(x => x.CompletedAt).FirstOrDefault();
            if (lastSale is null)
            {
                ShowAction("Возвращать нечего: продаж не было.");
                return;
            }

            row = new SaleHistoryRow(lastSale);
        }

        if (row.Sale.StoreId != storeId)
        {
            ShowAction("Этот чек относится к другой точке. Кассир в текущей смене может вернуть только чеки своей точки.");
            return;
        }

        if (row.Sale.CashierUserId != currentUser.Id)
        {
            ShowAction($"Этот чек продал {row.Sale.CashierDisplayName}. Кассир может вернуть только свой чек; возврат чужих продаж доступен владельцу/администратору с отдельной авторизацией.");
            return;
        }

        var originalSale = completedSales.FirstOrDefault(x => x.Id == row.Sale.Id) ?? row.Sale;
        var originalLines = originalSale.Lines.Where(x => x.Kind == SaleLineKind.Sale).ToList();
        // A history row tied to one source line indexes into the sale's Sale-kind lines only, so
        // the index must stay in that filtered order.
        if (row.TryGetSourceLine(out var sourceIndex) && sourceIndex >= 0 && sourceIndex < originalLines.Count)
        {
            // A single-line partial return is allowed only for simple payment. Ignoring loyalty
            // points and any method whose name starts with "Gift", exactly one payment must remain
            // and it must equal Due. An unpaid sale is refused as well.
            var allowedPayments = originalSale.Payments.Where(x => x.Method != PaymentMethod.LoyaltyPoints && !x.Method.ToString().StartsWith("Gift", StringComparison.Ordinal)).ToList();
            if (!originalSale.Payments.Any() || allowedPayments.Count != 1 || allowedPayments.First().Amount != originalSale.Due)
            {
                ShowAction("Возврат выполните в исходной активной смене: у этого чека сложная оплата. Закройте смену и сделайте возврат в окне истории предыдущей смены.");
                return;
            }

            var requestedQuantity = await ShowReturnQuantityDialogAsync(row);
            if (requestedQuantity is null)
            {
                return;
            }

            AddReturnFromHistory(originalSale, originalLines[sourceIndex], requestedQuantity.Value);
            return;
        }
        // Without a source-line index the row's first line is used, and all of its remaining
        // quantity is returned with no quantity dialog.
        var alreadyReturned = completedSales
            .SelectMany(x => x.Lines)
            .Where(x => x.Kind == SaleLineKind.Return &&
                        x.SourceSaleLineId is { } sourceId &&
                        sourceId == row.Sale.Lines.First().Id)
            .Sum(x => x.Quantity);
        var refundableRemaining = Math.Max(row.Sale.Lines.First().RefundedQuantity, alreadyReturned);
        var remaining = Math.Max(0, row.Sale.Lines.First().Quantity - refundableRemaining);
        if (remaining <= 0)
        {
            ShowAction($"«{row.Sale.Lines.First().ProductNameRu}» уже полностью возвращён по этому чеку.");
            return;
        }

        var sourceLine = row.Sale.Lines.First();
        await ReturnLineQuantityAsync(originalSale, sourceLine, remaining);
    }

    private async void TransactionSummary_Click(object sender, RoutedEventArgs e)
    {
        var selectedRow = SaleHistoryList.SelectedItem as SaleHistoryRow;
        // Preview the selected sale, or the newest one when nothing is selected. With no sales at
        // all, the current cart is shown.
        var sale = completedSales
            .Where(x => selectedRow is null || x.Id == selectedRow.Sale.Id)
            .OrderByDescending(x => x.CompletedAt)
            .FirstOrDefault();
        var previewLines = sale is null ? currentLines : sale.Lines;
        // A draft uses the cart's in-memory audit events, and a completed sale loads its saved
        // ones.
        var auditSource = sale is null ? currentCartAuditEvents : await LoadSaleAuditAsync(sale.Id);
        var cashier = sale?.CashierDisplayName ?? currentUser.DisplayName;
        var cashierUserId = sale?.CashierUserId ?? currentUser.Id;
        var authorType = sale is not null && cashierUserId != currentUser.Id ? "чужая продажа владельца/администратора" : "продажа кассира";
        var lines = previewLines.Select((line, index) => $"{index + 1}. {(line.ProductSku is { Length: > 0 } sku ? $"[{sku}] " : string.Empty)}{line.ProductNameRu}\n{line.Quantity:0.###} {UnitLabel(line.Unit)}  ×  {line.UnitPrice:C}\nСкидка: {line.Discount:C}   Сумма: {line.LineTotal:C}");
        var date = sale?.CompletedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        var resultLabel = sale is not null && sale.Lines.Any(x => x.Kind == SaleLineKind.Return) ? "ВОЗВРАТ" : sale is not null && sale.Lines.Any(x => x.Kind == SaleLineKind.OwnerWithdrawal) ? "СПИСАНИЕ ВЛАДЕЛЬЦУ" : "К ОПЛАТЕ";
        var payText = sale is not null ? $"{resultLabel}: СУММА {sale.Due:C}" : PayButton.Content?.ToString() ?? $"К ОПЛАТЕ: {SubtotalText.Text}";
        var toRound = sale?.RoundedDelta ?? 0;
        var transactionText = string.Join("\n", new[]
        {
            "TRANSACTION",
            $"№ чека: {sale?.Number ?? "черновик"}",
            $"Цена БЕЗ округления: {sale?.Subtotal.ToString("C") ?? SubtotalText.Text}",
            $"=== ТИП: {(sale?.Kind == SaleKind.Invoice ? "Счёт" : "Продажа")} ===",
            $"Система · Программист · {date}",
            $"Касса · {cashier} · {date}",
            $"Период · {date:dd.MM.yyyy}",
            $"Тип: {(sale?.Kind == SaleKind.Invoice ? "Счёт" : "Продажа")}",
            "Клиент: —",
            $"Кассир: {cashier}",
            $"UserId: {cashierUserId}",
            $"Автор: {authorType}",
            $"Действие: {resultLabel}",
            $"Точка: {StoreName}",
            $"Устройство: {HardwareName}",
            $"Создано: {currentUser.DisplayName}",
            $"Создан: {date}",
            $"Обновлён: {date}",
            $"Основание к приходу: {(sale?.Number is { } saleNumber ? $"{(sale.Kind == SaleKind.Invoice ? "Счёт" : "Продажа")} {saleNumber}" : "черновик")}",
            "Удаляет: —",
            new string('─', 37),
            "Цена БЕЗ округления:",
            sale?.Subtotal.ToString("C") ?? SubtotalText.Text,
            "Округление до ровного:",
            toRound.ToString("C"),
            new string('─', 37),
            payText,
            new string('─', 37),
            sale?.Kind == SaleKind.Sale ? "» Продать" : ActionStatusText.Text,
            new string('─', 37),
            $"Продавец: {sale?.CashierDisplayName ?? currentUser.DisplayName}",
            "Активность склада: Выкладка из магазина / Снижение остатка",
            string.Empty,
            string.Join("\n", lines)
        });
        var traceText = string.Join("\n", auditSource.OrderBy(x => x.OccurredAt).Select(FormatAuditEvent));
        var closedAt = sale?.CompletedAt ?? DateTimeOffset.UtcNow;
        var closeGroups = currentLines.GroupBy(x => (x.ProductId, x.NameSnapshot, x.Unit)).Select(g => $"Выкладка из магазина: Прем Буфетчица-официант/м/ {g.Key.NameSnapshot} - {g.Sum(x => x.Quantity)}/{ToBaseUnit(g.Key.Unit)} обнулить (set)").ToList();
        var closeText = string.Join("\n", new[]{
            "CLOSE",
            $"Дата и время: {closedAt:dd.MM.yyyy HH:mm}",
            "Кто закрыл документ: —",
            "Автор Buffetv2?",
            " —",
            "Дата закрытия: —",
            "Действие: Документ проведен",
            string.Empty,
            "Выкладка из магазина",
            $"{StoreName}   {closedAt:dd.MM.yyyy HH:mm}   Кассовый документ",
            string.Empty,
            "Склады",
            "Код   Наименование   Обнулять    Тара"
        }.Concat(closeGroups));
        var previewContent = string.Concat("РАСПИСАНИЕ\n", transactionText, "\n\nCLOSE\n", closeText, "\n\nРасписание с аудит-журналом\n", traceText);
        await ShowLongTextDialogAsync("Операционный предпросмотр", previewContent);
    }

    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard. The flag is set before the first await, so a double click cannot start a
        // second checkout.
        if (checkoutInFlight || currentLines.Count == 0)
        {
            return;
        }

        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);

        try
        {
            // Sale lines with zero or negative base quantity block the whole checkout. Return and
            // withdrawal lines are not checked here.
            if (currentLines.Any(x => x.QuantityBase <= 0 && x.Kind == SaleLineKind.Sale))
            {
                ShowAction("Нельзя продать позицию с нулевым локальным остатком.");
                return;
            }

            // Return quantities are validated before any PIN prompt, so a rejected return never
            // asks for the admin PIN.
            if (!await ValidateReturnCartBeforeCheckoutAsync())
            {
                return;
            }

            var cashierPin = TextValue(CashierPinBox, "0000");
            // The admin PIN prompt for a sale appears only when the cashier has a PIN of at least
            // 4 characters and no pending PIN change.
            if (!currentUser.RequiresPinChange && cashierPin.Length >= 4 && !await AdminActionsService.PromptAndRecordPinOverrideAsync(Content.XamlRoot, null, operationalStore, user => IdentityService.VerifyPin(TextValue(AdminPinBox, string.Empty), user.PinSalt, user.PinHash), currentUser.Id, AuditAction.Sold, nameof(SaleTransaction), Guid.Empty))
            { ShowAction("Продажа отменена: проверка PIN администратора не пройдена."); return; }
            var hasReturns = currentLines.Any(x => x.Kind == SaleLineKind.Return);
            var hasOwnerWithdrawal = currentLines.Any(x => x.Kind == SaleLineKind.OwnerWithdrawal);
            // A cart holding both returns and owner withdrawals gets only the Returned
            // authorization.
            if (hasReturns)
            {
                if (!await AdminActionsService.PromptAndRecordPinOverrideAsync(Content.XamlRoot, null, operationalStore, user => IdentityService.VerifyPin(TextValue(AdminPinBox, string.Empty), user.PinSalt, user.PinHash), currentUser.Id, AuditAction.Returned, nameof(SaleTransaction), Guid.NewGuid()))
                {
                    ShowAction("Возврат отменен: проверка PIN администратора не пройдена.");
                    return;
                }
            }
            else if (hasOwnerWithdrawal)
            {
                if (!await AdminActionsService.PromptAndRecordPinOverrideAsync(Content.XamlRoot, null, operationalStore, user => IdentityService.VerifyPin(TextValue(AdminPinBox, string.Empty), user.PinSalt, user.PinHash), currentUser.Id, AuditAction.Written, nameof(SaleTransaction), Guid.NewGuid()))
                {
                    ShowAction("Списание отменено: проверка PIN администратора не пройдена.");
                    return;
                }
            }
            var subtotal = currentLines.Sum(x => x.Subtotal);
            // Percentage discount example: subtotal 1000 at 10 % takes off 100. A fixed amount is
            // taken off as entered, and the Max below keeps the total from going under zero.
            var discountAmount = currentDiscount is null
                ? 0m
                : currentDiscount.Type == DiscountType.Percentage
                    ? subtotal * currentDiscount.Value / 100m
                    : currentDiscount.Value;
            var total = Math.Max(0, subtotal - discountAmount);
            // A round-up surcharge is added to the amount due unless the status text starts with
            // "Создание счёта".
            var paymentPlan = await ShowSalePaymentDialogAsync(total + (ActionStatusText.Text.StartsWith("Создание счёта", StringComparison.Ordinal) ? 0 : RoundUpValue(total) - total));
            if (paymentPlan is null)
            {
                return;
            }

            try
            {
                var sale = saleService.Checkout(
                    IdealSaleAutomation(),
                    storeId,
                    currentLines,
                    paymentPlan.Payments,
                    paymentPlan.ReceivedCash,
                    Guid.NewGuid(),
                    currentUser.Id,
                    currentUser.DisplayName,
                    LoyaltyCardBox.Text,
                    LoyaltyRate,
                    LoyaltyRedeemPerPoint,
                    currentDiscount,
                    ActionStatusText.Text.Contains("Счёт", StringComparison.Ordinal) ? SaleKind.Invoice : SaleKind.Sale,
                    activeAccountingDate);

                // Loyalty-point payments lower the card holder's balance, floored at zero. The
                // balance is left alone when the card number matches no client.
                foreach (var payment in paymentPlan.Payments.Where(x => x.Method == PaymentMethod.LoyaltyPoints))
                {
                    var client = LoyaltyLedger.FindClientByCard(clients, LoyaltyCardBox.Text);
                    if (client is null)
                    {
                        continue;
                    }

                    var index = clients.FindIndex(x => x.Id == client.Id);
                    clients[index] = clients[index] with { Balance = Math.Max(0, clients[index].Balance - payment.Amount), UpdatedAt = DateTimeOffset.UtcNow };
                }

                SetUnitCounter(sale.Number);
                if (sale.Lines.Any(x => x.Kind == SaleLineKind.Return))
                {
                    // Returned goods are put back on the sales floor before saving, so the saved
                    // data already includes the transfer.
                    await EnsureReturnedStockOnSalesFloorAsync(sale.Lines.Where(x => x.Kind == SaleLineKind.Return).ToList());
                }
                // Save local data before queueing the sync event so the event never refers to
                // unsaved state.
                await SaveCurrentDataAsync();
                await AddPendingEventAsync("Sale", sale);
                if (currentDiscount?.CustomerId is { } customerId && !currentDiscount.IsUsed)
                {
                    loyalty.MarkDiscountUsed(customerId);
                    // Usage of a discount with an empty id is marked only in memory. The manual
                    // check discount is created with Guid.Empty, so it is never written here.
                    if (currentDiscount.Id != Guid.Empty)
                    {
                        await operationalStore.UpsertLoyaltyDiscountAsync(currentDiscount, customerId, used: true);
                    }
                }

                // The cart is cleared only after a successful checkout. On an exception it stays
                // so payment can be tried again.
                currentLines.Clear();
                currentLineMovements.Clear();
                currentCartAuditEvents.Clear();
                currentDiscount = null;
                completedSales.Add(sale);
                RefreshAll(LoyaltySearchBox.Text);
                ShowAction($"Проведено: {sale.Number}. {sale.Kind}. Возможная сумма {sale.Due} ₽, вы внесли {sale.Received} ₽ наличными, получите {sale.Change} ₽ сдачи. Продавец: {sale.CashierDisplayName}.");
            }
            catch (Exception ex)
            {
                ShowAction($"Не проведено. Проверьте оплату и остатки: {ex.Message}.");
            }
        }
        finally
        {
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }

    private async Task<SalePaymentPlan> ShowSalePaymentDialogAsync(decimal totalDue)
    {
        // No loyalty balance is offered when the client combo is set to "Без клиента".
        var loyaltyBalance = Math.Max(0m, ComboValue(ClientCombo, "Все") == "Без клиента" ? 0m : selectedClient?.Balance ?? 0m);
        // Points can cover at most the total, and the rest has to be paid by other means.
        var maxLoyaltyPoints = Math.Min(loyaltyBalance, totalDue);
        var nonLoyalDue = Math.Max(0m, totalDue - maxLoyaltyPoints);
        var cardTerminalBalance = 0m;
        var giftBalanceA = 0m;
        var giftBalanceB = 0m;
        var bankTransferDue = 0m;
        var sbpDue = 0m;
        var creditDue = 0m;
        var editingAmounts = false;
        var cashDue = 0m;
        var cardDue = 0m;
        var cashReceived = 0m;
        var loyaltyDue = 0m;
        var loyaltyReceived = 0m;
        var changeDue = 0m;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = Content.XamlRoot is not null ? "Оплата по чеку" : null,
            PrimaryButtonText = "Проверка и печать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        var dueText = new TextBlock
        {
            Text = $"Итого по чеку: {totalDue:C}",
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold
        };
        var loyaltyText = new TextBlock
        {
            Text = $"Бонусов доступно: {loyaltyBalance:N2}",
            Opacity = 0.74
        };
        var cashText = new TextBlock
        {
            Text = $"Наличными нужно: {totalDue:C}",
            Opacity = 0.78
        };
        var changeText = new TextBlock
        {
            Text = "Сдача: 0,00 ₽",
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold
        };
        var c24CaptureButton = new Button { Content = "Снимок и номер заказа" };
        var c24ColourButton = new Button { Content = "Цвета Кассы 24" };
        var c24Summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.78 };
        var c24Panel = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed, Children = { new TextBlock { Text = "Доп. данные для счёта Kassa24", FontWeight = Microsoft.UI.Text.FontWeights.Bold }, c24CaptureButton, c24ColourButton, c24Summary } };
        var refs = DesktopHardwareIntegration.LoadRefs(operationalStore, storeId, deviceId);
        void RefreshC24Summary()
        {
            c24Summary.Text = refs.Kassa24Session is null ? "Анализ отсутствует." : $"Анализ №{refs.Kassa24Session.Number} / {refs.Kassa24Session.ScanMode}" + (refs.Kassa24Session.Status == "pass" ? "" : Environment.NewLine + refs.Kassa24Session.Message);
        }
        RefreshC24Summary();
        async void Capture(string scanMode)
        {
            var source = new TaskCompletionSource<bool>();
            // A session cost that does not parse falls back to 50.
            var sessionCost = decimal.TryParse(TextValue(PosKassa24CostBox, "50"), out var cost) ? cost : 50;
            var dialog = DesktopHardwareIntegration.CreateC24ScanDialog(operationalStore, Content.XamlRoot, storeId, deviceId, tenantId, StorePosKassa24ProfileBox.SelectedItem as HardwarePosKassaProfileSettings, StorePosRosTestSettings(), hardware[HardwareKind.PosKassa], activeAccountingDate, scanMode, async (kind, marker) =>
            { refs = DesktopHardwareIntegration.SaveRefs(operationalStore, storeId, deviceId, refs with { Kassa24Enabled = true }); return await ScanAndCaptureMarkerAsync<(PosReceiptScanSetting, Kassa24MarkerScanSetting)>(_settings.GetPosReceiptScanSetting(storeId, deviceId, tenantId), _settings.GetKassa24MarkerScanSetting(storeId, deviceId, tenantId), (kind, marker) => { refs = DesktopHardwareIntegration.SaveRefs(operationalStore, storeId, deviceId, DesktopHardwareIntegration.Enrich(refs, marker)); DesktopHardwareIntegration.AddKassa24Session(operationalStore, storeId, deviceId, refs, kind, marker!, sessionCost); RefreshC24Summary(); }); }, (_, __) => ShowAction("Снимок выбранной Кассы 24 сохранён с номером заказа."), source);
            await dialog.ShowAsync();
            // Wait for the capture callback only while the window still has a XamlRoot.
            if (Content.XamlRoot is not null) await source.Task;
        }
        c24CaptureButton.Click += (_, _) => Capture("auto");
        c24ColourButton.Click += (_, _) => Capture("colour");
        async void ApplyPaymentSplit()
        {
            // Cash covers what the other means leave of the total.
            cashDue = Math.Max(0m, totalDue - cardDue - loyaltyDue - bankTransferDue - sbpDue - creditDue);
            // Until a payment button is pressed, the split comes from PaymentSplitCalculator.
            // After that the hand-set amounts are used, each floored at zero.
            var split = !editingAmounts
                ? PaymentSplitCalculator.Calculate(
                    totalDue,
                    nonLoyalDue,
                    cardTerminalBalance,
                    supportsLoyalty: true)
                : new PaymentSplit(
                    Math.Max(0m, cashDue),
                    Math.Max(0m, cardDue),
                    Math.Max(0m, cashReceived),
                    Math.Max(0m, loyaltyDue),
                    Math.Max(0m, loyaltyReceived),
                    Math.Max(0m, changeDue));

            dueText.Text = $"Итого по чеку: {totalDue:C}";
            loyaltyText.Text = $"Бонусов доступно: {loyaltyBalance:N2}";
            cashText.Text = $"Наличными нужно: {split.CashDue:C}";
            changeText.Text = $"Сдача: {split.ChangeDue:C}";
            changeText.Foreground = split.ChangeDue > 0
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black);
        }

        var roundUpButton = new Button { Content = $"Округлить {RoundUpValue(totalDue)} ₽" };
        roundUpButton.Click += (_, _) =>
        {
            editingAmounts = true;
            cashReceived = RoundUpValue(totalDue);
            ApplyPaymentSplit();
        };

        var cashboxButton = new Button { Content = $"Тариф Кассы 24 · {StoreSettings.TinkoffQrRate}" };
        cashboxButton.Click += (_, _) =>
        {
            editingAmounts = true;
            cardDue = totalDue;
            ApplyPaymentSplit();
        };

        var cashPanelButtons = new Button { Content = "Выложить из кассы!" };
        cashPanelButtons.Click += async (_, _) =>
        {
            if (PosPaperModeBox.SelectedItem as string != PaperModeFiscal)
            {
                ShowAction("Выкладка недоступна на нефискальной кассе. Выберите фискальную кассу для наличного расчёта.");
                return;
            }
            var (result, __, ___, ____) = ShowDenominationDialog("Наличные на руки", cashDue);
            await result;
            // If the denomination summary does not parse, the cash received and change stay as
            // they were.
            if (decimal.TryParse(denomSummaryText!.Text, out var amount))
            {
                cashReceived = amount;
                // Change is what was handed over minus the cash due. Example: 1000 handed over on
                // 730 due gives 270.
                changeDue = amount - cashDue;
            }
            ApplyPaymentSplit();
        };
        var manualButton = new Button { Content = "Записать на карт-терминале" };
        manualButton.Click += (_, _) =>
        {
            editingAmounts = true;
            cardDue = totalDue;
            ApplyPaymentSplit();
        };

        var giftAButton = new Button { Content = $"Подарочный - {(giftBalanceA == 0 ? "продать на дату" : giftBalanceA + " ₽")}" };
        giftAButton.Click += (_, _) =>
        {
            editingAmounts = true;
            loyaltyDue = Math.Min(totalDue, giftBalanceA);
            ApplyPaymentSplit();
        };

        var giftBButton = new Button { Content = $"Подарочный (открытый) - {giftBalanceB} ₽" };
        giftBButton.Click += (_, _) =>
        {
            editingAmounts = true;
            loyaltyDue = Math.Min(totalDue, giftBalanceB);
            ApplyPaymentSplit();
        };

        var transferButton = new Button { Content = "Безнал (Перевод)" };
        transferButton.Click += (_, _) =>
        {
            editingAmounts = true;
            bankTransferDue = totalDue;
            ApplyPaymentSplit();
        };

        var sbpButton = new Button { Content = "Безнал (СБП)" };
        sbpButton.Click += (_, _) =>
        {
            editingAmounts = true;
            sbpDue = totalDue;
            ApplyPaymentSplit();
        };

        var creditButton = new Button { Content = "В долг" };
        creditButton.Click += (_, _) =>
        {
            editingAmounts = true;
            creditDue = totalDue;
            ApplyPaymentSplit();
        };

        void ResetPaymentSplit()
        {
            editingAmounts = false;
            cardDue = 0;
            cashReceived = 0;
            loyaltyDue = 0;
            loyaltyReceived = 0;
            changeDue = 0;
            bankTransferDue = 0;
            sbpDue = 0;
            creditDue = 0;
            ApplyPaymentSplit();
        }

        var resetButton = new Button { Content = "Очистить итоговую сумму" };
        resetButton.Click += (_, _) => ResetPaymentSplit();
        ApplyPaymentSplit();
        dialog.Content = new StackPanel
        {
            Width = 520,
            Spacing = 16,
            Children =
            {
                dueText,
                loyaltyText,
                cashText,
                c24Panel,
                changeText,
                new TextBlock
                {
                    Text = "Для счёта Kassa24 сначала выберите кассу в ViuR, затем нажмите «Цвета Кассы 24» или «Снимок и номер заказа». Если время, компания, справочник или НДС не совпали, касса останется доступной с пометкой «Данные с кассы Kassa24 не совпадают со справочником». Если у выбранной кассы нет обязательного эквайринга, продажа по карте будет остановлена.",
                    Opacity = 0.72,
                    TextWrapping = TextWrapping.Wrap
                },
                roundUpButton,
                cashboxButton,
                cashPanelButtons,
                manualButton,
                giftAButton,
                giftBButton,
                transferButton,
                sbpButton,
                creditButton,
                resetButton
            }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        // Credit can only go to a real selected client, not to the cash or seller placeholder
        // clients.
        if (creditDue > 0 && (selectedClient is null || selectedClient.Id == CashClientId || selectedClient.Id == SellerClientId))
        {
            ShowAction("Долг можно записать только на выбранного клиента.");
            return null;
        }

        var payments = new List<PaymentLine>();
        // Only positive amounts become payment lines. Each line's sequence number is its position
        // in the order they are added here.
        AddPayment(CashPaymentType.CashOnHand, cashDue);
        AddPayment(CashPaymentType.PaymentCard, cardDue);
        AddPayment(CashPaymentType.BonusPoint, loyaltyDue);
        AddPayment(CashPaymentType.BankTransfer, bankTransferDue);
        AddPayment(CashPaymentType.BankTransfer, sbpDue);
        AddPayment(CashPaymentType.Credit, creditDue);
        // With no positive amount the result is null, which the caller treats the same as cancel.
        return payments.Count == 0
            ? null
            : new SalePaymentPlan(cashReceived, payments);

        void AddPayment(CashPaymentType type, decimal due)
        {
            if (due <= 0)
            {
                return;
            }

            // The cash line records what the customer handed over, and every other line records
            // its own due as received.
            var received = type == CashPaymentType.CashOnHand ? cashReceived : due;
            payments.Add(new PaymentLine(
                Guid.Empty,
                LandeVio.Domain.Payments.PaymentValidator.MethodFor(type),
                due,
                null,
                type == CashPaymentType.BonusPoint ? LoyaltyCardBox.Text : null,
                payments.Count,
                type,
                type == CashPaymentType.CashOnHand ? "Наличные" : null,
                received));
        }
    }
}

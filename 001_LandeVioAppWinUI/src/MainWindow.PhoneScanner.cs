/*
 * Connects a phone barcode scanner and phone-submitted sales to the desktop point of sale, and
 * holds helpers for reference data, stock transfers, alpha-mode users and role-based screen
 * access. StartDesktopScannerBridge opens a listener on port 51337 secured by a persistent token.
 * Scanned barcodes are queued onto the UI dispatcher and handled by ReceivePhoneBarcodeAsync.
 * Phone sales go to AcceptPhoneSaleAsync, which uses phoneSaleGate, phoneSaleInFlight and
 * processedPhoneSaleIds so that each sale id is processed once. ApplySnapshot replaces the
 * in-memory lists from a reference-data snapshot and merges transfers, while ApplyRoleAccess
 * derives every shell, panel and button state from the current user, the login flag and the
 * cashier session flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using QRCoder;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using LandeVio.Application;
using LandeVio.Application.Finance;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs as async void, so every failure is caught here: a failed Start only shows a message,
    /// and later firewall or dispatch errors are swallowed while the bridge keeps running.
    /// </summary>
    private async void StartDesktopScannerBridge()
    {
        try
        {
            // The barcode callback is wrapped in DispatcherQueue.TryEnqueue so
            // ReceivePhoneBarcodeAsync runs on the window's UI queue, since it writes ScanBox and
            // opens a dialog. Sales go straight to AcceptPhoneSaleAsync, which does its own
            // dispatching.
            scannerBridge = DesktopScannerBridge.Start(
                51337,
                scannerBridgeToken,
                barcode => DispatcherQueue.TryEnqueue(async () => await ReceivePhoneBarcodeAsync(barcode)),
                AcceptPhoneSaleAsync);
        }
        catch (Exception ex)
        {
            ShowAction("Сканер телефона недоступен: " + ex.Message + ". Откройте «QR телефона» для диагностики.");
            return;
        }

        // Start can return a bridge that is not listening instead of throwing, and that case is
        // reported as the port being taken.
        if (!scannerBridge.IsListening)
        {
            ShowAction("Сканер телефона: порт 51337 занят (возможно, LANDEVIO уже запущен). Откройте «QR телефона» для диагностики.");
        }
        else
        {
            var firewallHint = string.Empty;
            try
            {
                // The firewall checks run on the thread pool to keep the UI thread free; any
                // exception inside yields an empty hint.
                firewallHint = await Task.Run(async () =>
                {
                    try
                    {
                        // Successful one-time provisioning needs no hint. Otherwise an existing
                        // rule or a silent add is enough, and the user is sent to the QR dialog
                        // only when both of those fail.
                        if (await FirewallHelper.EnsureProvisionedOnceAsync())
                        {
                            return string.Empty;
                        }

                        if (!FirewallHelper.RuleExists() && !FirewallHelper.TryAddRuleSilently())
                        {
                            return " Причина — блокировка брандмауэром Windows. Нажмите «QR телефона» → «Разрешить в брандмауэре».";
                        }
                    }
                    catch
                    {
                    }

                    return string.Empty;
                });

                // When DiscoveryEnabled is false (port 51338 unavailable), the phone can still
                // connect, but only through an address it has saved.
                var discoveryHint = scannerBridge.DiscoveryEnabled
                    ? string.Empty
                    : " Автопоиск в сети недоступен (порт 51338 занят) — телефон подключится по сохранённому адресу.";
                // The message is enqueued because the code after Task.Run is not guaranteed to be
                // back on the UI thread.
                DispatcherQueue.TryEnqueue(() => ShowAction($"Сканер телефона готов: порт 51337. Код связи: {scannerBridgeToken} (постоянный).{firewallHint}{discoveryHint}"));
            }
            catch
            {
            }
        }
    }

    /// <summary>Код связи с телефоном. ПОСТОЯННЫЙ: один раз создаётся и сохраняется в локальных данных
    /// приложения, при следующих запусках читается оттуда.</summary>
    private static string LoadOrCreateScannerToken()
    {
        // If any file-system step throws, a fresh token is returned without being saved, so the
        // code would change on the next launch.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO");
            Directory.CreateDirectory(folder);
            var tokenPath = Path.Combine(folder, "scanner-token.txt");
            if (File.Exists(tokenPath))
            {
                var existing = File.ReadAllText(tokenPath).Trim();
                // A stored token is kept only when it is at least 8 characters after trimming. An
                // empty or shorter file is regenerated and overwritten.
                if (existing.Length >= 8) return existing;
            }

            // The "N" format gives 32 hex digits with no dashes, and the first 12 of them become
            // the token.
            var token = Guid.NewGuid().ToString("N").Substring(0, 12);
            File.WriteAllText(tokenPath, token);
            return token;
        }
        catch
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }

    /// <summary>
    /// Runs on the UI thread via the bridge callback. Blank input is ignored and the trimmed
    /// barcode is used for every lookup.
    /// </summary>
    private async Task ReceivePhoneBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) return;
        ScanBox.Text = barcode.Trim();
        RefreshAll(ScanBox.Text);
        // An exact case-insensitive barcode match wins. Only if none exists does the first product
        // whose name or SKU passes SearchMatches get used, so a loose match can select an
        // unrelated product.
        var product = products.FirstOrDefault(x => string.Equals(x.Barcode, barcode.Trim(), StringComparison.OrdinalIgnoreCase))
                      ?? products.FirstOrDefault(x => SearchMatches(x.NameRu, barcode.Trim()) || SearchMatches(x.Sku, barcode.Trim()));
        if (product is null)
        {
            ShowAction("С телефона получен штрихкод, товар не найден: " + barcode);
            return;
        }
        selectedProduct = product;
        ShowAction("С телефона: " + product.NameRu + ". Выберите единицу и количество.");
        // The scan only selects the product and opens the add-item dialog as a sale line; unit and
        // quantity come from the user.
        await ShowAddItemDialogAsync(product, SaleLineKind.Sale);
    }

    private async Task<PhoneSaleAck> AcceptPhoneSaleAsync(PhoneSaleDto sale)
    {
        // TaskCompletionSource гарантирует, что телефон получит ответ только после обработки продажи.
        // Повтор заказа, который ещё выполняется, получает Duplicate (или Failed, если первый экземпляр не удался);
        // повтор уже обработанного заказа сразу получает Duplicate.
        TaskCompletionSource<PhoneSaleAck>? completion;
        var owner = false;
        Task<PhoneSaleAck> processing;
        lock (phoneSaleGate)
        {
            if (phoneSaleInFlight.TryGetValue(sale.Id, out var running))
            {
                processing = running;
            }
            else if (processedPhoneSaleIds.Contains(sale.Id))
            {
                return PhoneSaleAck.Duplicate;
            }
            else
            {
                // RunContinuationsAsynchronously stops awaiting callers, including duplicate
                // requests, from resuming inline on the UI thread when TrySetResult runs there.
                completion = new TaskCompletionSource<PhoneSaleAck>(TaskCreationOptions.RunContinuationsAsynchronously);
                // If the dispatcher rejects the work, nothing is registered for the id, so a later
                // retry from the phone is processed normally.
                if (!DispatcherQueue.TryEnqueue(async () => completion.TrySetResult(await ProcessPhoneSaleAsync(sale))))
                {
                    return PhoneSaleAck.Failed;
                }

                // Registration happens inside the lock, so a concurrent request with the same id
                // finds this task and waits on it instead of starting a second run.
                phoneSaleInFlight[sale.Id] = completion.Task;
                processing = completion.Task;
                owner = true;
            }
        }

        // ConfigureAwait(false) is enough here, because the rest of the method only touches the
        // lock-protected collections.
        var result = await processing.ConfigureAwait(false);
        if (!owner)
        {
            return result == PhoneSaleAck.Failed ? PhoneSaleAck.Failed : PhoneSaleAck.Duplicate;
        }

        // Only the request that started the work clears the in-flight entry. A Failed result is
        // not recorded as processed, so the phone can resend and have the sale processed again.
        lock (phoneSaleGate)
        {
            phoneSaleInFlight.Remove(sale.Id);
            if (result != PhoneSaleAck.Failed)
            {
                processedPhoneSaleIds.Add(sale.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Creates a debt only for the unpaid part of a phone sale. The customer name is the
    /// PaymentMethod text after its first five characters, with a default label when that text is
    /// blank.
    /// </summary>
    private async Task RecordPhoneDebtAsync(PhoneSaleDto sale, SaleTransaction transaction)
    {
        var name = sale.PaymentMethod[5..].Trim();
        if (name.Length == 0) name = "Клиент с телефона";
        // Paid is rounded to 2 decimals and clamped at zero. Example: total 100 and Paid 30.456
        // give paidNow 30.46 and remaining 69.54; Paid 120 gives remaining 0, so no debt is
        // written.
        var paidNow = Money.Somoni(Math.Max(0m, decimal.Round(sale.Paid, 2)));
        var remaining = Money.Somoni(Math.Max(0m, decimal.Round(transaction.Total.Amount - paidNow.Amount, 2)));
        if (remaining.Amount <= 0m) return;
        // A debt is linked to an existing customer only on an exact case-insensitive name match;
        // otherwise the customer id is null and only the name is stored.
        var matchingCustomer = customers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        var debt = new CustomerDebtAccount(Guid.NewGuid(), storeId, transaction.Id, matchingCustomer?.Id, name, null, transaction.Total, paidNow, remaining, DateTimeOffset.UtcNow, null, currentUser.Id);
        await operationalStore.UpsertCustomerDebtAsync(debt);
        customerDebts.Add(debt);
        // The amount paid at sale time is stored as a separate payment record. The debt list is
        // then replaced with what the store returns, so the locally added object does not stay in
        // memory.
        if (paidNow.Amount > 0m)
        {
            await operationalStore.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(Guid.NewGuid(), storeId, debt.Id, paidNow, DateTimeOffset.UtcNow, currentUser.Id, "Оплачено при частичной продаже (телефон)"));
            var reloadedDebts = await operationalStore.ListCustomerDebtsAsync(storeId);
            customerDebts = reloadedDebts.ToList();
        }
    }

    /// <summary>
    /// Resolution order is display name, then UnitLabel text, then the ratio of base quantity to
    /// quantity, and finally the product's base unit.
    /// </summary>
    private static UnitKind ResolvePhoneSaleUnit(Product product, PhoneSaleLineDto dto)
    {
        if (!string.IsNullOrWhiteSpace(dto.UnitName))
        {
            var unit = product.Units.FirstOrDefault(x => string.Equals(x.DisplayNameRu, dto.UnitName.Trim(), StringComparison.OrdinalIgnoreCase))
                       ?? product.Units.FirstOrDefault(x => string.Equals(UnitLabel(x.Unit), dto.UnitName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (unit is not null) return unit.Unit;
        }

        if (dto.Quantity > 0m && dto.QuantityBase > 0m)
        {
            // Example: Quantity 2 and QuantityBase 24 give factor 12, which matches a sellable
            // unit whose FactorToBase is within 0.0001 of 12.
            var factor = dto.QuantityBase / dto.Quantity;
            var unit = product.Units.Where(x => x.IsSellable).FirstOrDefault(x => Math.Abs(x.FactorToBase - factor) < 0.0001m);
            if (unit is not null) return unit.Unit;
        }

        return product.BaseUnit;
    }

    private static SaleLine? FindRefundableSourceLine(IReadOnlyList<SaleTransaction> sales, Guid productId, decimal quantity)
    {
        // This holds every line of every sale; it is filtered to Return lines pointing at the
        // candidate line inside the loop.
        var refunds = sales.SelectMany(x => x.Lines).ToList();
        // The newest sales are checked first, so the most recent sale line with enough unreturned
        // quantity is picked. The method returns null when no line has enough.
        foreach (var sale in sales.OrderByDescending(x => x.CompletedAtUtc))
        {
            foreach (var line in sale.Lines)
            {
                if (line.Kind != SaleLineKind.Sale || line.ProductId != productId) continue;
                // The larger of the stored RefundedQuantity and the summed return lines counts as
                // used. Example: quantity 5, RefundedQuantity 2 and returns totalling 3 leave 2
                // refundable, so a request for 2 matches and a request for 3 skips the line.
                var usedByRefunds = Math.Max(line.RefundedQuantity, refunds.Where(x => x.Kind == SaleLineKind.Return && x.SourceSaleLineId == line.Id).Sum(x => x.Quantity));
                if (line.Quantity - usedByRefunds >= quantity) return line;
            }
        }
        return null;
    }

    private async Task PersistReferenceDataChangeAsync()
    {
        // The same snapshot is saved locally first and then queued as a change tied to this store
        // and session.
        var snapshot = CreateLocalSnapshot();
        await localStore.SaveReferenceDataAsync(snapshot);
        await localStore.QueueReferenceDataChangedAsync(storeId, sessionId, snapshot);
    }

    private void ApplySnapshot(ReferenceDataSnapshot snapshot)
    {
        // Every list except transfers is replaced wholesale, and products pass through
        // NormalizeProductMeasurementSlots. RefreshAll runs only after all lists are assigned.
        products = snapshot.Products.Select(NormalizeProductMeasurementSlots).ToList();
        suppliers = snapshot.Suppliers.ToList();
        supplierItems = snapshot.SupplierItems.ToList();
        purchaseInvoices = snapshot.PurchaseInvoices.ToList();
        lots = snapshot.Lots.ToList();
        users = snapshot.Users.ToList();
        MergeIncomingTransfers(snapshot.StockTransfers);
        RefreshAll();
    }

    /// <summary>Объединяет входящие перемещения своего магазина с локальными: версия из снимка
    /// заменяет локальную с тем же идентификатором, остальные локальные сохраняются.</summary>
    private void MergeIncomingTransfers(IReadOnlyList<StockTransfer>? incoming)
    {
        if (incoming is null || incoming.Count == 0) return;
        // Keying by Id lets a snapshot transfer replace the local one with the same id, while
        // local-only transfers survive.
        var merged = transfers.ToDictionary(t => t.Id);
        foreach (var serverTransfer in incoming)
        {
            // Transfers belonging to other stores are ignored.
            if (serverTransfer.StoreId != storeId) continue;
            merged[serverTransfer.Id] = serverTransfer;
        }

        transfers = merged.Values.ToList();
    }

    private async Task PersistIncomingTransfersAsync(IReadOnlyList<StockTransfer>? incoming)
    {
        // Writes this store's transfers one by one. An exception stops the loop silently, and the
        // upserts already done are kept.
        if (incoming is null || incoming.Count == 0) return;
        try
        {
            foreach (var transfer in incoming)
            {
                if (transfer.StoreId != storeId) continue;
                await operationalStore!.UpsertTransferAsync(transfer);
            }
        }
        catch
        {
        }
    }


    private async Task EnsureAlphaLocalUsersAsync()
    {
        // Only runs in alpha mode. The non-short-circuit | makes sure both accounts are checked
        // even when the first one changes.
        if (!AlphaMode.IsEnabled) return;
        var changed = EnsureAlphaUser(Guid.Parse("22222222-2222-2222-2222-222222222222"), "admin", "Администратор", UserRole.Admin, "admin123")
                      | EnsureAlphaUser(cashierId, "cashier", "Кассир", UserRole.Cashier, "cashier123");
        // The snapshot is saved once, and only if at least one account was added or rewritten.
        if (changed) await localStore.SaveReferenceDataAsync(CreateLocalSnapshot());
    }

    private bool EnsureAlphaUser(Guid id, string userName, string displayName, UserRole role, string defaultPassword)
    {
        // An account matches by id or by case-insensitive user name within this store, so a
        // renamed or re-keyed entry is updated rather than duplicated.
        var index = users.FindIndex(x => x.StoreId == storeId && (x.Id == id || x.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)));
        if (index < 0)
        {
            users.Add(new UserAccount(id, storeId, userName, displayName, role, true, PasswordHasher.Hash(defaultPassword)));
            return true;
        }

        var user = users[index];
        // A user is rewritten only if the name, role or active flag differ, or the hash is legacy
        // or empty. A rewrite resets the password hash only when it is legacy or empty.
        if (user.UserName.Equals(userName, StringComparison.OrdinalIgnoreCase)
            && user.Role == role
            && user.IsActive
            && !PasswordHasher.NeedsRehash(user.PasswordHash)
            && !string.IsNullOrWhiteSpace(user.PasswordHash))
        {
            return false;
        }

        users[index] = user with
        {
            Id = user.Id == Guid.Empty ? id : user.Id,
            StoreId = storeId,
            UserName = userName,
            DisplayName = displayName,
            Role = role,
            IsActive = true,
            PasswordHash = PasswordHasher.NeedsRehash(user.PasswordHash)
                ? PasswordHasher.Hash(defaultPassword)
                : user.PasswordHash
        };
        return true;
    }

    private void ApplyRoleAccess()
    {
        // A logged-in cashier without an open session gets only the session gate. Example: cashier
        // logged in, no session → showLoginOnly is true, appReady is false, the gate and start
        // buttons show and AppShell is hidden; a logged-in manager → appReady is true with sidebar
        // and header visible.
        var visible = RoleAccess.VisibleModules(currentUser.Role);
        var isCashier = currentUser.Role == UserRole.Cashier;
        var showLoginOnly = userLoggedIn && isCashier && !cashierSessionStarted;
        var appReady = userLoggedIn && !showLoginOnly;

        LoginShellPanel.Visibility = userLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        AppShell.Visibility = appReady ? Visibility.Visible : Visibility.Collapsed;
        SessionGatePanel.Visibility = userLoggedIn && showLoginOnly ? Visibility.Visible : Visibility.Collapsed;
        SidebarPanel.Visibility = appReady && !isCashier ? Visibility.Visible : Visibility.Collapsed;
        HeaderBar.Visibility = appReady && !isCashier ? Visibility.Visible : Visibility.Collapsed;
        LoginGateButton.Visibility = userLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        HeaderLoginButton.Visibility = Visibility.Collapsed;
        StartSessionGateButton.Visibility = showLoginOnly ? Visibility.Visible : Visibility.Collapsed;
        HeaderStartSessionButton.Visibility = showLoginOnly ? Visibility.Visible : Visibility.Collapsed;
        HeaderEndSessionButton.Visibility = userLoggedIn && isCashier && cashierSessionStarted ? Visibility.Visible : Visibility.Collapsed;
        HeaderSyncButton.Visibility = userLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        HeaderCheckoutButton.Visibility = appReady && isCashier ? Visibility.Visible : Visibility.Collapsed;
        SessionGateTitleText.Text = userLoggedIn ? "Начните смену" : "Вход в LANDEVIO";
        SessionGateText.Text = userLoggedIn
            ? "Кассиру нужно подключиться к серверу, получить актуальный склад и открыть смену. После этого появятся касса и склад."
            : "Сначала войдите под своим аккаунтом. После входа LANDEVIO покажет только те разделы, которые разрешены вашей роли.";
        HeaderUserText.Text = currentUser.DisplayName;
        HeaderRoleText.Text = RoleLabel(currentUser.Role);
        SidebarRoleText.Text = RoleLabel(currentUser.Role);
        FooterUserText.Text = userLoggedIn ? "Пользователь: " + currentUser.DisplayName + " · Роль: " + RoleLabel(currentUser.Role) : string.Empty;
        if (appReady)
        {
            // Navigation is built only once the app is ready. Cashiers are forced to the POS panel
            // unless they are on chat, and other roles fall back to the dashboard when the current
            // panel is hidden or ERP is not allowed.
            BuildNavItems(visible, isCashier);
            if (isCashier)
            {
                ShowPanel(activePanelTag is "chat" ? "chat" : "pos");
            }
            else if (!PanelTagIsVisible(activePanelTag, visible) || (activePanelTag == "erp" && !CanUseErp))
            {
                ShowPanel("dashboard");
            }
            EnsureChatUnreadPolling();
        }
        ErpSettingsCard.Visibility = CanUseErp ? Visibility.Visible : Visibility.Collapsed;
        // Roles without direct inventory editing get these buttons disabled and dimmed to 0.45
        // opacity, not hidden.
        var canEditInventoryDirect = RoleAccess.CanEditInventoryDirectly(currentUser.Role);
        CsvImportButton.IsEnabled = canEditInventoryDirect;
        InventoryCorrectionButton.IsEnabled = canEditInventoryDirect;
        InventoryMeasurementsButton.IsEnabled = canEditInventoryDirect;
        SupplierAddButton.IsEnabled = canEditInventoryDirect;
        SupplierItemAddButton.IsEnabled = canEditInventoryDirect;
        SupplierInvoiceImportButton.IsEnabled = canEditInventoryDirect;
        SupplierItemRemoveButton.IsEnabled = canEditInventoryDirect;
        PurchaseInvoiceButton.IsEnabled = canEditInventoryDirect;
        PurchaseInvoiceImportButton.IsEnabled = canEditInventoryDirect;
        CsvImportButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        InventoryCorrectionButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        InventoryMeasurementsButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        SupplierAddButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        SupplierItemAddButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        SupplierInvoiceImportButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        SupplierItemRemoveButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        PurchaseInvoiceButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        PurchaseInvoiceImportButton.Opacity = canEditInventoryDirect ? 1 : 0.45;
        UpdateMarketplaceAccess();
        UpdateOptionalPosFeatureVisibility();
        // Status text follows the same three states: awaiting login, session not started, or
        // online.
        SessionText.Text = !userLoggedIn ? "Ожидает вход" : showLoginOnly ? "Смена не начата" : "Онлайн";
        LoginRoleHintText.Text = userLoggedIn ? currentUser.DisplayName + " · " + RoleLabel(currentUser.Role) : "Alpha 2.0 · один магазин · бесплатно";
    }

    private static string RoleLabel(UserRole role) => role switch
    {
        UserRole.Admin => "Администратор",
        UserRole.Owner => "Владелец",
        UserRole.Cashier => "Кассир",
        UserRole.Manager => "Менеджер",
        UserRole.Warehouse => "Склад",
        _ => role.ToString()
    };

    private string CashierLabel(Guid userId)
        => userId == currentUser.Id ? currentUser.DisplayName : users.FirstOrDefault(x => x.Id == userId)?.DisplayName ?? userId.ToString("N")[..8];

    /// <summary>
    /// Guard for inventory-changing actions: it returns false after showing the denial message, so
    /// callers are expected to stop.
    /// </summary>
    private bool RequireDirectInventoryEdit()
    {
        if (RoleAccess.CanEditInventoryDirectly(currentUser.Role)) return true;
        ShowAction("Доступ запрещен: кассир меняет остатки только через продажу или возврат.");
        return false;
    }
}

/*
 * Loads the point-of-sale window's state from the local store at startup and decides who may use
 * the window. The local reference data, sales journal and operational lists are read into window
 * fields. Sign-in goes to the sync server and falls back to local users when the server is
 * unreachable, or comes first in alpha mode. Every server snapshot passes through one gate that
 * keeps local data while unsent outbox events block or when the server returns nothing but the
 * device holds data. The userLoggedIn and cashierSessionStarted flags, shared by these methods,
 * feed ApplyRoleAccess, and a timed pull refreshes an idle cashier's reference data.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using QRCoder;
using Windows.Storage.Pickers;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using LandeVio.Application;
using LandeVio.Application.Finance;
using LandeVio.Application.Catalog;
using LandeVio.Application.Security;
using LandeVio.Application.Sales;
using LandeVio.Application.Sessions;
using LandeVio.Application.Analytics;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;
using Windows.Storage.Streams;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Startup order is fixed: the store is initialised before the backup and all reads, and the
    /// snapshot is applied before local users are ensured and the screens are refreshed. Any
    /// failure in the main steps leaves the window in the "local DB error" state with the exception
    /// text shown.
    /// </summary>
    private async Task InitializeOfflineStoreAsync()
    {
        try
        {
            await localStore.InitializeAsync();
            // The dailyOnly: true flag is passed along with the "startup-daily" label.
            await CreateLocalBackupAsync("startup-daily", dailyOnly: true);
            // Outbox cleanup is best effort: any exception is swallowed, so a pruning failure
            // never stops startup.
            try { await salesJournal.PruneSyncedOutboxAsync(storeId, DateTimeOffset.UtcNow.AddDays(-30)); } catch { }
            var snapshot = await localStore.LoadReferenceDataAsync(storeId);
            var sales = await salesJournal.LoadSalesAsync(storeId);

            ApplySnapshot(snapshot);
            await EnsureAlphaLocalUsersAsync();
            completedSales.Clear(); completedSales.AddRange(sales);
            // The three operational lists load as one unit: if any call throws, all three are
            // reset to empty. For example, transfers that loaded fine are dropped when the debt
            // list fails.
            try { var loaded = await operationalStore.ListTransfersAsync(storeId); transfers = loaded.ToList(); var loadedDebts = await operationalStore.ListCustomerDebtsAsync(storeId); customerDebts = loadedDebts.ToList(); var loadedPayables = await operationalStore.ListSupplierPayablesAsync(storeId); supplierPayables = loadedPayables.ToList(); } catch { transfers = []; customerDebts = []; supplierPayables = []; }
            RefreshAll();
            PlaySuccessAnimation("База готова");
            SessionText.Text = "Офлайн-сессия активна";

            var pending = await localStore.GetPendingSyncSummaryAsync(storeId);
            // The pending count is cached in a field after the screens are refreshed, and is then
            // used by the dashboard rows and the message below.
            lastKnownPendingSyncCount = pending.PendingCount;
            SetLastSyncIndicator(pending.LastSyncedAtUtc);
            RefreshDashboardRows();

            // Pending events take priority in the message: a store with unsent events gets the
            // sync hint even if it has no products, lots or sales.
            if (pending.PendingCount > 0)
            {
                ShowAction($"Локальные данные восстановлены: товаров {products.Count}, партий {lots.Count}, чеков {completedSales.Count}. Есть несинхронизированные события: {pending.PendingCount}. Нажмите «Синхронизировать», когда сервер доступен.");
            }
            else if (products.Count == 0 && lots.Count == 0 && completedSales.Count == 0)
            {
                ShowAction("Локальная база пустая. Войдите администратором и импортируйте Excel или добавьте товары вручную.");
            }
            else
            {
                ShowAction($"Локальная база загружена с диска: товаров {products.Count}, партий {lots.Count}, чеков {completedSales.Count}.");
            }
        }
        catch (Exception ex)
        {
            SessionText.Text = "Ошибка локальной БД";
            ShowAction("Локальная база не готова: " + ex.Message);
        }
    }

    /// <summary>
    /// Local changes that haven't reached the server AND are still young. Failed events older
    /// than <see cref="PoisonOutboxAge"/> no longer block the station.
    /// </summary>
    private async Task<bool> HasBlockingPendingOutboxAsync()
    {
        var pendingEvents = await localStore.GetPendingOutboxEventsForStoreAsync(storeId);
        var now = DateTimeOffset.UtcNow;
        // An event blocks unless it is Failed and older than PoisonOutboxAge. With an age limit of
        // 7 days, a Failed event from 2 days ago blocks, an 8-day-old Failed one does not, and a
        // non-Failed event blocks at any age.
        return pendingEvents.Any(e => e.Status != SyncEventStatus.Failed
                                      || e.CreatedAtUtc >= now - PoisonOutboxAge);
    }

    /// <summary>
    /// Returns true when unsent events block, or when the device has anything at all (products,
    /// suppliers, supplier items, invoices, lots, users or sales) while all six server collections
    /// are empty. Sales count only on the local side, so a device with 0 products but 5 sales still
    /// keeps its data against an empty server.
    /// </summary>
    private async Task<bool> ShouldKeepLocalSnapshotAsync(ReferenceDataSnapshot serverSnapshot)
    {
        if (await HasBlockingPendingOutboxAsync()) return true;

        var localSnapshot = await localStore.LoadReferenceDataAsync(storeId);
        var localSales = await salesJournal.LoadSalesAsync(storeId);
        bool hasLocalData = localSnapshot.Products.Count > 0 || localSnapshot.Suppliers.Count > 0 || localSnapshot.SupplierItems.Count > 0 || localSnapshot.PurchaseInvoices.Count > 0 || localSnapshot.Lots.Count > 0 || localSnapshot.Users.Count > 0 || localSales.Count > 0;
        bool serverEmpty = serverSnapshot.Products.Count == 0 && serverSnapshot.Suppliers.Count == 0 && serverSnapshot.SupplierItems.Count == 0 && serverSnapshot.PurchaseInvoices.Count == 0 && serverSnapshot.Lots.Count == 0 && serverSnapshot.Users.Count == 0;
        return hasLocalData && serverEmpty;
    }

    private async Task ApplyServerSnapshotSafelyAsync(ReferenceDataSnapshot snapshot)
    {
        // NEVER wipe the cashier's local stock with an empty snapshot.
        if (await ShouldKeepLocalSnapshotAsync(snapshot))
        {
            // The kept data is re-read from disk instead of trusting the in-memory lists, so the
            // screens match what is persisted.
            var localSnapshot = await localStore.LoadReferenceDataAsync(storeId);
            var localSales = await salesJournal.LoadSalesAsync(storeId);
            ApplySnapshot(localSnapshot);
            completedSales.Clear();
            completedSales.AddRange(localSales);
            RefreshAll();
            ShowAction($"Серверный снимок не заменил локальную базу: на устройстве есть данные или pending sync. Загружено локально: товаров {products.Count}, партий {lots.Count}, чеков {completedSales.Count}.");
            return;
        }

        // The server snapshot is written to disk before it is applied, so a restart loads the same
        // data the screen shows. Incoming transfers are stored afterwards.
        await localStore.SaveReferenceDataAsync(snapshot);
        ApplySnapshot(snapshot);
        await PersistIncomingTransfersAsync(snapshot.StockTransfers);
        await EnsureAlphaLocalUsersAsync();
    }

    private void ShowLicenseGraceBanner(DateTimeOffset graceUntilUtc)
    {
        // Remaining time is rounded up to whole days and never goes negative. For example, 1.2
        // days left shows 2, and a passed deadline shows 0.
        var remainingDays = Math.Max(0, (int)Math.Ceiling((graceUntilUtc - DateTimeOffset.UtcNow).TotalDays));
        LicenseGraceBannerText.Text = $"Лицензия работает офлайн — подключитесь к интернету в течение {remainingDays} дн., иначе касса будет заблокирована.";
        LicenseGraceBanner.Visibility = Visibility.Visible;
    }

    private void SetLastSyncIndicator(DateTimeOffset? lastSyncedAtUtc)
    {
        if (lastSyncedAtUtc.HasValue)
        {
            // The UTC time is converted to the machine's local time and shown as day.month
            // hour:minute, with no year. A null value hides the indicator.
            var local = lastSyncedAtUtc.Value.LocalDateTime;
            LastSyncText.Text = $"синхронизировано {local:dd.MM HH:mm}";
            LastSyncText.Visibility = Visibility.Visible;
        }
        else
        {
            LastSyncText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Авто-подтяжка свежего состава при работе: чтобы кассир не продавал старый список,
    /// пока другое устройство уже изменило товары/цены/остатки. Тихая, не блокирующая;
    /// пропускает тик, если сеть недоступна или идёт операция. После неё ждёт минимум
    /// ReferencePullInterval, чтобы не спамить при обрыве.
    /// </summary>
    private async Task TryPeriodicReferencePullAsync()
    {
        // The pull runs only for a signed-in cashier with an open shift and server authentication,
        // while no checkout is running, the cart and held lines are empty, and the next allowed
        // time has passed.
        if (referencePullBusy || !userLoggedIn || !syncClient.IsAuthenticated || !cashierSessionStarted || currentUser?.Role != UserRole.Cashier || checkoutInFlight || currentLines.Count > 0 || heldLines.Count > 0 || DateTimeOffset.UtcNow < nextReferencePullUtc)
        {
            return;
        }

        // The busy flag stops a second tick from starting while this one is suspended at an await.
        referencePullBusy = true;
        try
        {
            // Не затираем локальные продажи и расчёты серверным снимком,
            // пока на устройстве ещё есть неотправленный журнал.
            if (await HasBlockingPendingOutboxAsync())
            {
                nextReferencePullUtc = DateTimeOffset.UtcNow + ReferencePullInterval;
                return;
            }

            // Старт сессии кассира возвращает свежий серверный снимок.
            var startResult = await syncClient.StartSessionAsync(new StartCashierSessionRequest(storeId, sessionId, deviceId, Environment.MachineName));

            // Серверный снимок заменяет UI только если кассир не успел ничего
            // набрать за время сетевого вызова — иначе снимок затрёт выбранный
            // товар, количество в корзине или отложенный чек.
            if (checkoutInFlight || currentLines.Count > 0 || heldLines.Count > 0)
            {
                nextReferencePullUtc = DateTimeOffset.UtcNow + ReferencePullInterval;
                return;
            }
            await ApplyServerSnapshotSafelyAsync(startResult.Snapshot);
            nextReferencePullUtc = DateTimeOffset.UtcNow + ReferencePullInterval;
        }
        catch
        {
            // Тихо пропускаем, не дёргая пользователя.
            nextReferencePullUtc = DateTimeOffset.UtcNow + ReferencePullInterval;
        }
        finally
        {
            // The flag is cleared on every exit, including the early returns and the swallowed
            // exceptions.
            referencePullBusy = false;
        }
    }

    /// <summary>
    /// Empty input stops the attempt before any server call. In alpha mode a local account is tried
    /// first. Otherwise the server login runs, and only a failure that is not a rejection may fall
    /// back to local users.
    /// </summary>
    private async Task TryLoginWithCredentialsAsync(string userName, string password)
    {
        SetLoginError(null);
        SetLoginBusy(true);

        try
        {
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            {
                SetLoginError("Введите логин и пароль.");
                return;
            }

            // Локальный вход до обращения к серверу — только в АЛЬФА-режиме.
            if (AlphaMode.IsEnabled && await TryUseLocalUserAsync(userName, password))
                return;

            try
            {
                // Only the user name is trimmed; the password is sent exactly as typed.
                var loginResult = await syncClient.LoginAsync(new LoginRequest(userName.Trim(), password, storeId, Environment.MachineName));
                currentUser = loginResult.User;
                userLoggedIn = true;
                cashierSessionStarted = currentUser.Role != UserRole.Cashier; // admin can enter directly, cashier must start session
                ApplyRoleAccess();
                // Role access is applied before the snapshot, so the screens reflect the new role
                // even while the snapshot is being stored.
                await ApplyServerSnapshotSafelyAsync(loginResult.Snapshot);
                PlaySuccessAnimation("Вход выполнен");
                SessionText.Text = "Вход выполнен / локальные данные готовы";
                ShowAction(currentUser.Role == UserRole.Cashier ? "Вход выполнен: роль кассир. Нажмите «Начать смену», чтобы открыть кассу." : "Вход выполнен: администратору доступна вся система.");
            }
            catch (Exception ex)
            {
                // A server rejection is not retried against local users, so a password the server
                // refused cannot open the station through a local copy.
                if (!IsRejectedLogin(ex) && await TryUseLocalUserAsync(userName, password, reason: $"Сервер недоступен: {ex.Message}"))
                    return;

                SessionText.Text = "Офлайн-сессия активна";
                userLoggedIn = false;
                cashierSessionStarted = false;
                SetLoginError(DescribeLoginFailure(ex));
                ShowAction($"Вход не выполнен: {ex.Message}. Повторите вход, чтобы открыть систему.");
                ApplyRoleAccess();
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers failures outside the server call, such as in the local
            // fallback itself, and reports them only in the login error text.
            SetLoginError("Ошибка входа: " + ex.Message);
        }
        finally
        {
            // The busy ring is cleared even on the early returns for empty input or a local login.
            SetLoginBusy(false);
        }
    }

    private void SetLoginError(string? message)
    {
        // Null becomes an empty string, and whitespace-only text hides the label.
        LoginErrorText.Text = message ?? "";
        LoginErrorText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetLoginBusy(bool busy)
    {
        LoginBusyRing.IsActive = busy;
        LoginBusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks run in order: a server rejection first, then HTTP failures or cancellations
    /// (HttpClient reports timeouts as TaskCanceledException), and otherwise the raw exception
    /// message.
    /// </summary>
    private string DescribeLoginFailure(Exception ex)
    {
        var msg = ex.Message;
        if (IsRejectedLogin(ex))
            return "Неверный логин или пароль для этого магазина. Если аккаунт новый — запустите LANDEVIO через лаунчер, войдя в него под своим email владельца.";
        if (ex is HttpRequestException || ex is TaskCanceledException)
            return $"Нет связи с сервером ({syncClient.BaseAddressText}). Проверьте интернет и повторите.";
        return $"Вход не выполнен: {msg}";
    }

    /// <summary>The server answered the sign-in and refused the name or password.</summary>
    private static bool IsRejectedLogin(Exception ex) => ex is UnauthorizedAccessException || ex.Message.Contains("401");

    private async void LoginSubmit_Click(object sender, RoutedEventArgs e)
    {
        // Both the button and the Enter key go through the same login method, which handles its
        // own errors.
        await TryLoginWithCredentialsAsync(LoginUserNameBox.Text, CurrentLoginPassword);
    }

    private async void QuickAdminLogin_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes are filled before signing in, so the form shows the pair that was submitted.
        LoginUserNameBox.Text = "admin";
        LoginPasswordBox.Password = "admin123";
        await TryLoginWithCredentialsAsync("admin", "admin123");
    }

    private async void QuickCashierLogin_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the admin shortcut, using the cashier pair.
        LoginUserNameBox.Text = "cashier";
        LoginPasswordBox.Password = "cashier123";
        await TryLoginWithCredentialsAsync("cashier", "cashier123");
    }

    private async void LoginInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
            return;

        // Marking Enter as handled stops it from bubbling to parent key handlers such as the
        // window shortcuts.
        e.Handled = true;
        await TryLoginWithCredentialsAsync(LoginUserNameBox.Text, CurrentLoginPassword);
    }

    /// <summary>
    /// Matches the first active user of this store whose name equals the trimmed input, ignoring
    /// case, then checks the password against the stored hash. On any mismatch it returns false and
    /// leaves the session state unchanged.
    /// </summary>
    private async Task<bool> TryUseLocalUserAsync(string userName, string password, string? reason = null)
    {
        var normalized = userName.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        // Alpha local users are ensured before the lookup, so they can be found even on a fresh
        // database.
        await EnsureAlphaLocalUsersAsync();

        var user = users.FirstOrDefault(x => x.StoreId == storeId
            && x.IsActive
            && x.UserName.Equals(normalized, StringComparison.OrdinalIgnoreCase));

        if (user is null)
            return false;

        var passwordOk = PasswordHasher.Verify(password, user.PasswordHash);

        if (!passwordOk)
            return false;

        currentUser = user;
        userLoggedIn = true;
        // As with server login, admins enter directly while cashiers still need to start a shift.
        cashierSessionStarted = currentUser.Role != UserRole.Cashier;
        ApplyRoleAccess();
        PlaySuccessAnimation("Вход выполнен");
        SessionText.Text = currentUser.Role == UserRole.Cashier ? "Локальный вход кассира / нужна смена" : "Локальный вход / синхронизация позже";
        ShowAction(reason is null
            ? $"Локальный вход выполнен: {currentUser.DisplayName}."
            : $"Локальный вход выполнен: {currentUser.DisplayName}. {reason}");
        return true;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await TryLoginSyncAsync();
    }

    private async void StartSession_Click(object sender, RoutedEventArgs e)
    {
        // A press before sign-in runs the sync login instead of starting a shift.
        if (!userLoggedIn)
        {
            await TryLoginSyncAsync();
            return;
        }

        if (currentUser?.Role != UserRole.Cashier)
        {
            ShowAction("Смена нужна только кассиру. Администратору доступна вся система после входа.");
            return;
        }

        await StartCashierWorkSessionAsync();
    }

    private void StartLocalCashierSession(int pendingCount, string reason)
    {
        // Opening a shift also clears the closed flag, so a shift closed earlier can be reopened
        // locally.
        cashierSessionStarted = true;
        cashierSessionClosed = false;
        ApplyRoleAccess();
        PlaySuccessAnimation("Смена начата");
        var pendingText = pendingCount > 0 ? $" Есть несинхронизированные операции: {pendingCount}. Они сохранены на диске и будут отправлены при синхронизации." : string.Empty;
        ShowAction($"Локальная смена начата. Касса готова к работе. {reason}{pendingText}");
        // Focus goes to the scan box, so the next barcode scan lands in the sale.
        ScanBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Treats the push as unauthorized when any error text contains "401" or "unauthorized", in any
    /// letter case.
    /// </summary>
    private static bool IsUnauthorizedSyncError(SyncPushResult result)
    {
        return result.Errors.Any(error =>
            error.Contains("401", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("unauthorized", StringComparison.OrdinalIgnoreCase));
    }

}

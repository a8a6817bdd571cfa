/*
 * Provides the main window's navigation and its housekeeping actions: switching panels from the
 * side list or buttons, the admin cashier analytics refresh, guarded window closing, and local
 * SQLite backups with automatic pruning and restore. BuildNavItems fills NavItems for the current
 * role, NavList_SelectionChanged turns a selection into ShowPanel, and ShowPanel sets
 * activePanelTag and shows the matching panel. SelectNavByTag and BuildNavItems raise the shared
 * suppressNavSelection flag around their own selection changes, so programmatic selections do not
 * re-enter ShowPanel. CreateLocalBackupAsync writes each database copy with a JSON metadata file
 * of the same name; BackupLabel reads that file back and PruneLocalBackups deletes both files
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Application;
using LandeVio.Application.Erp;
using LandeVio.Application.Sales;
using LandeVio.Application.Sessions;
using LandeVio.Application.Sync;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fills three lists from the sync server for admins only. All three requests finish before any
    /// list is cleared, so a failed request leaves the previous rows on screen and only shows the
    /// error message.
    /// </summary>
    private async void RefreshCashierAdmin_Click(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role is not (UserRole.SuperAdmin or UserRole.StoreAdmin))
        {
            ShowAction("Аналитика кассиров доступна администратору.");
            return;
        }
        if (!await EnsureAuthenticatedForSyncAsync(false)) return;
        try
        {
            var days = RecoInsightsWindowDays;
            // A number typed in the days box overrides the default, clamped to 1..365 and written
            // back, so "500" becomes 365 and "0" becomes 1. Text that is not a number leaves the
            // box as it is and the default window is used.
            if (CashierDaysBox is not null && int.TryParse(CashierDaysBox.Text, out var input))
            {
                days = Math.Clamp(input, 1, 365);
                CashierDaysBox.Text = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var sessions = await syncClient.GetCashierSessionsAsync(storeId, days);
            var analytics = await syncClient.GetCashierAnalyticsAsync(storeId, days);
            var operations = await syncClient.GetSpecialOperationsAsync(storeId, days);
            ActiveCashierRows.Clear();
            // Only active sessions are listed, newest first; the duration is measured from now in
            // UTC.
            foreach (var s in sessions.Where(x => x.Status == CashierSessionStatus.Active).OrderByDescending(x => x.StartedAtUtc))
            {
                var duration = DateTimeOffset.UtcNow - s.StartedAtUtc;
                ActiveCashierRows.Add($"{s.CashierName} · {s.DeviceName} · с {s.StartedAtUtc.LocalDateTime:g} · {duration.TotalHours:0.0} ч · pending {s.PendingEventCount}");
            }
            // A placeholder row keeps each list from looking empty when the server returns
            // nothing.
            if (ActiveCashierRows.Count == 0) ActiveCashierRows.Add("Сейчас нет активных смен.");
            CashierAnalyticsRows.Clear();
            foreach (var a in analytics)
            {
                CashierAnalyticsRows.Add($"{a.CashierName} · смен {a.SessionCount}, активных {a.ActiveSessionCount}, чеков {a.SaleCount}, выручка {a.Revenue:0.00} TJS, средний чек {a.AverageReceipt:0.00} TJS, скидки {a.Discounts:0.00}, возвраты {a.Returns:0.00}, владелец {a.OwnerWithdrawals:0.00}, работал {a.WorkedTime.TotalHours:0.0} ч, переработка {a.Overtime.TotalHours:0.0} ч, ранних закрытий {a.EarlyCloseCount}, sync ошибок {a.FailedSyncCount}, последняя активность {a.LastActivityUtc?.LocalDateTime.ToString("g") ?? "нет"}");
            }
            if (CashierAnalyticsRows.Count == 0) CashierAnalyticsRows.Add($"Нет серверной аналитики кассиров за {days} дней.");
            SpecialOperationRows.Clear();
            // At most the first 100 operations in the order the server returned them are shown.
            foreach (var o in operations.Take(100))
            {
                SpecialOperationRows.Add($"{o.OccurredAtUtc.LocalDateTime:g} · {o.Operation} · {o.Item} · {o.Quantity:0.###} · {o.Amount:0.00} TJS · {o.CashierName} · {o.Reason}");
            }
            if (SpecialOperationRows.Count == 0) SpecialOperationRows.Add($"Сервер не нашел скидок, возвратов или списаний за {days} дней.");
            PlaySuccessAnimation("Аналитика обновлена");
            ShowAction($"Серверная аналитика кассиров обновлена за {days} дней.");
        }
        catch (Exception ex)
        {
            ShowAction("Аналитика кассиров не обновлена: " + ex.Message);
        }
    }

    /// <summary>
    /// The close is cancelled before any await, because the window decides whether to close as soon
    /// as this handler yields. Once the user confirms, closeConfirmed is set and Close() runs
    /// again, and that second pass returns at the first check and lets the window close.
    /// </summary>
    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (closeConfirmed) return;
        args.Cancel = true;
        // closePromptActive stops repeated close requests from stacking several confirmation
        // dialogs while one is still open.
        if (closePromptActive) return;
        closePromptActive = true;
        try
        {
            if (await ConfirmExitAsync())
            {
                // Releases the scanner, camera relay, camera analytics and face tracking before
                // the real close.
                if (scannerBridge is not null) await scannerBridge.DisposeAsync();
                StopCameraRelay();
                StopCameraAnalytics();
                StopFaceTracking();
                closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            closePromptActive = false;
        }
    }

    /// <summary>
    /// Copies the local database with the SQLite online backup API, so the copy is made through
    /// open connections rather than by copying the file. The file name is
    /// "yyyyMMdd-HHmmss-reason.db". Errors are shown to the user and not thrown.
    /// </summary>
    private async Task CreateLocalBackupAsync(string reason, bool dailyOnly = false)
    {
        try
        {
            if (!System.IO.File.Exists(localDbPath)) return;
            var backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANDEVIO", "backups");
            Directory.CreateDirectory(backupRoot);
            // With dailyOnly, an existing file for today's local date and the same reason skips
            // the backup, so at most one such backup is made per day.
            if (dailyOnly && Directory.EnumerateFiles(backupRoot, $"{DateTimeOffset.Now:yyyyMMdd}-*-{reason}.db").Any())
                return;
            var backupPath = Path.Combine(backupRoot, DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + reason + ".db");
            await using (var source = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + localDbPath))
            await using (var backup = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + backupPath))
            {
                source.Open();
                backup.Open();
                source.BackupDatabase(backup);
            }
            // The counts recorded here come from the in-memory lists, not from the copied file;
            // BackupLabel shows them in the restore list.
            var metadata = new
            {
                reason,
                storeId,
                createdAtUtc = DateTimeOffset.UtcNow,
                products = products.Count,
                lots = lots.Count,
                sales = completedSales.Count
            };
            var metaPath = Path.ChangeExtension(backupPath, ".json");
            await File.WriteAllTextAsync(metaPath,
                System.Text.Json.JsonSerializer.Serialize(metadata,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Pruning runs after every successful backup, so the folder is limited each time a new
            // copy is added.
            PruneLocalBackups(backupRoot);
        }
        catch (Exception ex)
        {
            ShowAction("Резервная копия не создана: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps the newest 7 backups whose reason is "startup-daily" and the newest 2 for every other
    /// reason, deleting the rest. It then deletes the oldest remaining files while their total size
    /// is over 2 GiB. Every error is swallowed, so pruning never fails a backup.
    /// </summary>
    private static void PruneLocalBackups(string backupRoot)
    {
        try
        {
            var backups = Directory.EnumerateFiles(backupRoot, "*.db")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();
            var keep = new List<FileInfo>();
            // Files are already sorted newest first, so index within a group is age rank; with
            // reason "manual" and three files, the oldest one (index 2) is deleted.
            foreach (var group in backups.GroupBy(file => ReasonOf(file), StringComparer.OrdinalIgnoreCase))
            {
                var keepCount = string.Equals(group.Key, "startup-daily", StringComparison.OrdinalIgnoreCase) ? 7 : 2;
                foreach (var item in group.Select((file, index) => (file, index)))
                    if (item.index < keepCount) keep.Add(item.file);
                    else DeleteBackup(item.file);
            }
            var ordered = keep.OrderByDescending(file => file.LastWriteTimeUtc).ToList();
            var total = ordered.Sum(file => file.Length);
            // The loop stops at index 0, so the newest backup is kept even when it alone exceeds
            // the size cap.
            for (var i = ordered.Count - 1; i > 0 && total > 2L * 1024 * 1024 * 1024; i--)
            {
                total -= ordered[i].Length;
                DeleteBackup(ordered[i]);
            }
        }
        catch { }

        // For names shaped "yyyyMMdd-HHmmss-reason", index 8 and 15 are the dashes and the reason
        // starts at 16. Any other name is its own group.
        static string ReasonOf(FileInfo file)
        {
            var name = Path.GetFileNameWithoutExtension(file.Name);
            return name.Length > 16 && name[8] == '-' && name[15] == '-' ? name[16..] : name;
        }

        // Deletes the .db file and its .json metadata together, ignoring a file that is locked or
        // already gone.
        static void DeleteBackup(FileInfo file)
        {
            try
            {
                file.Delete();
                var metadata = Path.ChangeExtension(file.FullName, ".json");
                if (File.Exists(metadata)) File.Delete(metadata);
            }
            catch { }
        }
    }

    /// <summary>
    /// Lets the user pick one of the 50 newest backups, copies the current database to a
    /// "before-restore" file, and only then overwrites the local database from the chosen file.
    /// </summary>
    private async void BackupRestore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var backupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANDEVIO", "backups");
            Directory.CreateDirectory(backupRoot);
            var backups = Directory.EnumerateFiles(backupRoot, "*.db")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(50)
                .ToList();
            if (backups.Count == 0)
            {
                ShowAction("Резервные копии не найдены.");
                return;
            }

            var box = new ComboBox { Width = 540 };
            foreach (var path in backups)
                box.Items.Add(new ComboBoxItem { Content = BackupLabel(path), Tag = path });
            box.SelectedIndex = 0;

            var confirmed = await ShowConfirmAsync(
                "Восстановить резервную копию?",
                "Текущая база будет сохранена отдельным файлом-страхователем. После восстановления приложение нужно будет перезапустить.",
                "Создать раньше, восстановить",
                "Отмена",
                extra: box);
            // Returns without changes if the dialog was cancelled or the selection does not carry
            // a file path in its Tag.
            if (!confirmed || box.SelectedItem is not ComboBoxItem selected || selected.Tag is not string backupPath) return;
            // This safety copy has the reason "before-restore", so pruning later keeps only the
            // two newest of them.
            var rollbackPath = Path.Combine(backupRoot,
                DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-before-restore.db");
            await using (var source = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + localDbPath))
            await using (var rollback = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + rollbackPath))
            {
                source.Open();
                rollback.Open();
                source.BackupDatabase(rollback);
            }
            // The chosen backup is written into the live database file through SQLite's backup
            // API; the running app still holds the old data in memory, which is why a restart is
            // requested.
            await using (var source = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + backupPath))
            await using (var target = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + localDbPath))
            {
                source.Open(); target.Open(); source.BackupDatabase(target);
            }
            await ShowConfirmAsync("Резервная копия восстановлена", "Перезапустите LANDEVIO. Текущая база сохранена как " + Path.GetFileName(rollbackPath) + ".", "Понятно", null);
        }
        catch (Exception ex)
        {
            ShowAction("Восстановление отменено: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the text for one restore entry. Without a metadata file it shows name and size, e.g.
    /// 2048 bytes gives "2.0 KB". Missing fields fall back to "backup", the file's creation time,
    /// or 0. A metadata file that cannot be read or parsed gives the file name with a note instead.
    /// </summary>
    private static string BackupLabel(string path)
    {
        var meta = Path.ChangeExtension(path, ".json");
        if (!File.Exists(meta)) return $"{Path.GetFileName(path)} · {new FileInfo(path).Length / 1024m:0.0} KB";
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(meta));
            var root = document.RootElement;
            var reason = root.TryGetProperty("reason", out var r) ? r.GetString() : "backup";
            var date = root.TryGetProperty("createdAtUtc", out var d) && d.TryGetDateTimeOffset(out var value)
                ? value.LocalDateTime.ToString("g")
                : File.GetCreationTime(path).ToString("g");
            var products = root.TryGetProperty("products", out var p) ? p.GetInt32() : 0;
            var lotCount = root.TryGetProperty("lots", out var l) ? l.GetInt32() : 0;
            var sales = root.TryGetProperty("sales", out var s) ? s.GetInt32() : 0;
            return $"{date} · {reason} · товаров {products}, партий {lotCount}, чеков {sales}";
        }
        catch { return Path.GetFileName(path) + " · metadata unreadable"; }
    }

    /// <summary>
    /// Collects paths, in-memory counts, the pending sync count and the server subscription status
    /// into one message dialog.
    /// </summary>
    private async void Diagnostics_Click(object? sender, RoutedEventArgs? e)
    {
        var lines = new List<string>
        {
            "LANDEVIO диагностика · локальная версия 49",
            $"Локальная база: {localDbPath}",
            $"Резервные копии: {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "backups")}",
            $"Товаров: {products.Count}; партий: {lots.Count}; продаж: {completedSales.Count}; поставщиков: {suppliers.Count}; ожидают отправки событий: {lastKnownPendingSyncCount}"
        };
        // When the server status has not been fetched, the status shows a placeholder and the date
        // part stays empty.
        lines.Add($"Подписка на сервере: {syncClient.AccountStatus?.Status??"не проверено"} · до {syncClient.AccountStatus?.PaidUntilUtc?.LocalDateTime:dd.MM.yyyy}");
        try
        {
            var info = new FileInfo(localDbPath);
            // Size is shown in MiB, e.g. 5,242,880 bytes gives "5.00".
            if (info.Exists) lines.Add($"Размер базы: {(info.Length / 1024m / 1024m):0.00} МБ");
        }
        catch { }
        await ShowConfirmAsync("Диагностика", string.Join("\n", lines), "Понятно", null);
    }

    /// <summary>
    /// Ignores changes made while suppressNavSelection is set, so code that selects rows itself
    /// does not trigger ShowPanel.
    /// </summary>
    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressNavSelection) return;
        if (NavList.SelectedItem is not NavItemRow row) return;
        // "backups" is an action item, not a panel: the list is put back on the current page and
        // the restore dialog opens.
        if (row.Tag == "backups")
        {
            SelectNavByTag(activePanelTag);     // keep the current page selected
            _ = BackupRestoreActionAsync();
            return;
        }
        ShowPanel(row.Tag);
    }

    private async Task BackupRestoreActionAsync()
    {
        // BackupRestore_Click reports its own errors; this catch only covers an exception thrown
        // before it first awaits.
        try { BackupRestore_Click(this, new RoutedEventArgs()); }
        catch (Exception ex) { ShowAction("Резервные копии недоступны: " + ex.Message); }
        await Task.CompletedTask;
    }

    /// <summary>
    /// A new category restarts paging at the first page and refilters with the current scan text,
    /// then puts focus back in the scan box.
    /// </summary>
    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryList.SelectedItem is string category)
        {
            selectedCategory = category;
            catalogPage = 0;
            RefreshAll(ScanBox?.Text);
            ScanBox?.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Rebuilds the navigation list from NavCatalog for the current role. Cashiers get an empty
    /// list. Other roles skip the rebuild when the list was already built for the same role and is
    /// not empty; Logout clears navBuiltForRole so the next build runs.
    /// </summary>
    private void BuildNavItems(IReadOnlySet<AppModule> visible, bool isCashier)
    {
        if (isCashier)
        {
            // Cashiers get no navigation list.
            suppressNavSelection = true;
            NavItems.Clear();
            NavList.SelectedItem = null;
            suppressNavSelection = false;
            navBuiltForRole = currentUser.Role;
            return;
        }
        if (navBuiltForRole == currentUser.Role && NavItems.Count > 0) return;
        suppressNavSelection = true;
        NavItems.Clear();
        foreach (var item in NavCatalog)
        {
            // The ERP entry also needs CanUseErp; entries with a module need that module in the
            // visible set; entries without a module are always shown.
            if (item.Tag == "erp" && !CanUseErp) continue;
            if (item.Module is not null && !visible.Contains(item.Module.Value)) continue;
            NavItems.Add(new NavItemRow(item.Tag, item.Label));
        }
        navBuiltForRole = currentUser.Role;
        suppressNavSelection = false;
        // Keeps the current page if it is still allowed for this role, otherwise falls back to the
        // dashboard.
        SelectNavByTag(PanelTagIsVisible(activePanelTag, visible) ? activePanelTag : "dashboard");
    }

    private bool PanelTagIsVisible(string tag, IReadOnlySet<AppModule> visible)
    {
        var entry = NavCatalog.FirstOrDefault(x => x.Tag == tag);
        // An entry with a null Tag counts as not visible; an entry without a module is visible to
        // every role.
        return entry.Tag is not null && (entry.Module is null || visible.Contains(entry.Module.Value));
    }

    /// <summary>
    /// Does nothing when the tag has no row or the row is already selected, so it can be called
    /// from ShowPanel without looping through SelectionChanged.
    /// </summary>
    private void SelectNavByTag(string tag)
    {
        var row = NavItems.FirstOrDefault(x => x.Tag == tag);
        if (row is null || NavList.SelectedItem == row) return;
        suppressNavSelection = true;
        NavList.SelectedItem = row;
        suppressNavSelection = false;
    }

    /// <summary>
    /// Shows exactly the panel that matches the tag and hides all others; an unknown tag hides
    /// every panel and shows the default title.
    /// </summary>
    private void ShowPanel(string tag)
    {
        activePanelTag = tag;
        DashboardPanel.Visibility = tag == "dashboard" ? Visibility.Visible : Visibility.Collapsed;
        ProductsPanel.Visibility = tag == "products" ? Visibility.Visible : Visibility.Collapsed;
        SalesPanel.Visibility = tag == "sales" ? Visibility.Visible : Visibility.Collapsed;
        PosPanel.Visibility = tag == "pos" ? Visibility.Visible : Visibility.Collapsed;
        PurchasesPanel.Visibility = tag == "purchases" ? Visibility.Visible : Visibility.Collapsed;
        InventoryPanel.Visibility = tag == "inventory" ? Visibility.Visible : Visibility.Collapsed;
        SuppliersPanel.Visibility = tag == "suppliers" ? Visibility.Visible : Visibility.Collapsed;
        CashiersPanel.Visibility = tag == "staff" ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsPanel.Visibility = tag == "analytics" ? Visibility.Visible : Visibility.Collapsed;
        AdminPanel.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        CamerasPanel.Visibility = tag == "cameras" ? Visibility.Visible : Visibility.Collapsed;
        RecommendationsPanel.Visibility = tag == "recommendations" ? Visibility.Visible : Visibility.Collapsed;
        ErpPanel.Visibility = tag == "erp" ? Visibility.Visible : Visibility.Collapsed;
        ChatPanel.Visibility = tag == "chat" ? Visibility.Visible : Visibility.Collapsed;
        // Camera polling stops whenever another page is shown, so pollers run only while the
        // camera panel is open.
        if (tag != "cameras") StopCameraPollers();

        var (title, subtitle) = tag switch
        {
            "dashboard" => ("Главная", "Операционная панель магазина"),
            "products" => ("Товары", "Каталог и presentation товаров"),
            "sales" => ("Продажи", "История чеков и возвраты"),
            "pos" => ("Касса", "Продажа товаров"),
            "purchases" => ("Поставки", "Приходные накладные"),
            "inventory" => ("Склад", "Размещение, партии, сроки и перемещения"),
            "suppliers" => ("Поставщики", "Поставщики и закупочные цены"),
            "staff" => ("Сотрудники", "Кассиры, смены и дисциплина"),
            "analytics" => ("Аналитика и финансы", "Динамика, прибыль и отчёты"),
            "settings" => ("Настройки", "Диагностика, аудит и касса"),
            "cameras" => ("Камеры", "IP-камеры магазины: Hikvision и Dahua"),
            "recommendations" => ("Рекомендации", "Умный заказ и советы на основе локальных данных"),
            "erp" => ("Мои магазины", "Сеть: выручка, остатки, пополнение и цены по всем магазинам"),
            "chat" => ("Чат", "Переписка сотрудников магазина"),
            _ => ("LANDEVIO", string.Empty)
        };
        PageTitleText.Text = title;
        PageSubtitleText.Text = subtitle;
        SelectNavByTag(tag);

        // Page-specific loading runs after the panel is visible. Async loads are started without
        // awaiting, so ShowPanel returns at once.
        switch (tag)
        {
            case "pos": ScanBox?.Focus(FocusState.Programmatic); _ = LoadCustomersAsync(); break;
            case "products": RefreshProductCatalog(); break;
            case "sales": RefreshSalesHistory(); break;
            case "inventory": _ = LoadTransfersAsync(); break;
            case "suppliers": _ = RefreshMarketplaceSuggestionsAsync(); break;
            case "analytics": _ = LoadFinanceAsync(); _ = LoadCustomersAsync(); break;
            case "cameras": InitCamerasPanel(); break;
            case "recommendations": InitRecommendationsPanel(); break;
            case "erp": InitErpPanel(); break;
            case "chat": InitChatPanel(); break;
        }
    }

    /// <summary>
    /// Shortcut buttons go through ShowPanel, which also syncs the navigation selection.
    /// </summary>
    private void GoToSales_Click(object sender, RoutedEventArgs e) => ShowPanel("sales");
    private void GoToProducts_Click(object sender, RoutedEventArgs e) => ShowPanel("products");
    private void GoToReports_Click(object sender, RoutedEventArgs e) => ShowPanel("analytics");
    private void GoToTransfers_Click(object sender, RoutedEventArgs e) => ShowPanel("inventory");
    private void NewSale_Click(object sender, RoutedEventArgs e) => ShowPanel("pos");

    private void Notifications_Click(object sender, RoutedEventArgs e)
    {
        // A product counts as low when the total base quantity of its lots is 5 or less, which
        // includes products with no lots (sum 0).
        var low = products.Count(p => lots.Where(l => l.ProductId == p.Id).Sum(l => l.QuantityBase) <= 5m);
        ShowAction($"Уведомления: низкий остаток у {low} товаров; несинхронизированных событий {lastKnownPendingSyncCount}.");
    }

    /// <summary>
    /// Clears the session and the open receipt and resets navigation to the dashboard.
    /// navBuiltForRole is set to null so the next login rebuilds the menu even for the same role.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        userLoggedIn = false;
        cashierSessionStarted = false;
        cashierSessionClosed = false;
        currentDiscount = null;
        currentLines.Clear();
        navBuiltForRole = null;
        activePanelTag = "dashboard";
        RefreshAll(null);
        ApplyRoleAccess();
        ShowAction("Вы вышли из системы. Войдите снова, чтобы продолжить.");
        await Task.CompletedTask;
    }
}

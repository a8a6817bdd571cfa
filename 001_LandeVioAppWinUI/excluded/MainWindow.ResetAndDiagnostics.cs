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
    private async void ResetDatabase_Click(object? sender, RoutedEventArgs? e)
    {
        try
        {
            var first = await ShowConfirmAsync("Полный сброс локальной базы", "Будут удалены все локальные товары, партии, чеки, перемещения, события, настройки Telegram и синхронизации. Сервер не очищается автоматически.", "Далее", "Отмена");
            if (!first) return;
            var second = await ShowConfirmAsync("Последнее подтверждение", "Перед удалением будет создана защитная резервная копия. Приложение закроется; запустите его заново для пустой базы. Продолжить?", "Полностью сбросить", "Отмена");
            if (!second) return;
            // The "before-reset" copy is taken first; if it fails only a message is shown and the
            // wipe still goes ahead.
            await CreateLocalBackupAsync("before-reset");
            await using (var clear = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + localDbPath))
            {
                clear.Open();
                var command = clear.CreateCommand();
                // Listed tables are emptied in one batch, then VACUUM shrinks the file. Only the
                // named secure settings rows are removed; other rows of that table remain.
                command.CommandText = """
                DELETE FROM products;DELETE FROM inventory_lots;DELETE FROM sales;DELETE FROM sale_items;
                DELETE FROM cash_register_shifts;DELETE FROM shift_statistics;
                DELETE FROM stock_transfers;DELETE FROM stock_transfer_items;DELETE FROM purchase_receipts;DELETE FROM purchase_receipt_items;DELETE FROM write_offs;DELETE FROM suppliers;DELETE FROM supplier_products;
                DELETE FROM store_event_outbox;DELETE FROM product_prices;DELETE FROM stock_movements;DELETE FROM exchange_rate_snapshots;DELETE FROM integration_settings;
                DELETE FROM telegram_order_recommendations;DELETE FROM telegram_recommendation_runs;
                DELETE FROM cashier_sessions;DELETE FROM daily_work_shifts;DELETE FROM ai_daily_checks;
                DELETE FROM local_secure_settings WHERE Name IN ('erp-owner-refresh-v1','telegram-bot-token','ai-plan-token','sync-access-token','sync-refresh-token','sync-device-token'); VACUUM;
                """;
                command.ExecuteNonQuery();
            }
            // In-memory caches and the cart are dropped so no wiped data stays visible before the
            // restart.
            CloseCameraPlayers();
            suppliersCache.Clear();
            attributesCache.Clear();
            productsCache.Clear();
            lotsCache.Clear();
            salesCache.Clear();
            cart.Clear();
            // A manual restart is still needed; this handler does not close the window itself.
            needsManualRestart = true;
            ShowAction("Локальная база очищена. Перезапустите приложение для чистого старта.");
        }
        catch (Exception ex)
        {
            ShowAction("Полный сброс не выполнен: " + ex.Message);
        }
    }

    private async void Diagnostics_Click(object? sender, RoutedEventArgs? e)
    {
        var lines = new List<string>
        {
            "LANDEVIO диагностика · локальная версия 49",
            $"Локальная база: {localDbPath}",
            $"Резервные копии: {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "backups")}",
            $"Товаров: {products.Count}; партий: {lots.Count}; продаж: {completedSales.Count}; поставщиков: {suppliersCache.Count}; ожидают отправки событий: {lastKnownPendingSyncCount}"
        };
        lines.Add($"Подписка на сервере: {syncClient.AccountStatus?.Status??"не проверено"} · до {syncClient.AccountStatus?.PaidUntilUtc?.LocalDateTime:dd.MM.yyyy}");
        for (var index = 0; index < Camera1CRows.Count; index++)
            lines.Add($"1C/Камера {index + 1}: {Camera1CRows[index]}");
        for (var index = 0; index < CameraHealthRows.Count; index++)
            lines.Add($"Статус камер {index + 1}: {CameraHealthRows[index]}");
        // The AI journal is listed with at most 200 rows; a failure there leaves it out without
        // blocking the rest of the report.
        try
        {
            foreach (var row in await faceRepository.ListPersonalDataAsync(200, CancellationToken.None))
                lines.Add($"Журнал ИИ: {row.RecordedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} {row.CameraName} · {row.Kind}: {row.Summary}");
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(lastScannerDiagnostics))
            lines.Add("Диагностика сканера: " + lastScannerDiagnostics);
        try
        {
            var info = new FileInfo(localDbPath);
            if (info.Exists) lines.Add($"Размер базы: {(info.Length / 1024m / 1024m):0.00} МБ");
        }
        catch { }
        await ShowConfirmAsync("Диагностика", string.Join("\n", lines), "Понятно", null);
    }

    // Returns true when the window may actually close.
    private async Task<bool> HandleSafeCloseAsync()
    {
        // A backup is taken before any prompt, so even a cancelled close leaves a "shutdown" copy;
        // CreateLocalBackupAsync reports its own failures and never throws.
        await CreateLocalBackupAsync("shutdown");
        var insights = await storeEventStore.GetLocalInsightsAsync(storeId, null, RecoInsightsWindowDays, CancellationToken.None);
        var dayOpen = status.Status == CurrentSaleStatus.Success
            && !userLoggedIn
            && (!requireCashierStart || cashierSessionResult is CashierSessionActionResult.Success);
        // Only the ended (non-active) server record of this device's session is passed to the
        // report; while the session is still active this stays null.
        var endedSession = currentCashierSessionId is null
            ? null
            : (await syncClient.GetCashierSessionsAsync(storeId, 1))
                .FirstOrDefault(x => x.Id == currentCashierSessionId.Value && x.Status != CashierSessionStatus.Active);
        var report = ShiftClosingReport.Build(
            ClosingAuthorityName ?? currentUser.DisplayName,
            currentUser.Role,
            cashierSession?.CashierName,
            currentCashierSessionId is null ? "OWNER-DAY" : currentCashierSessionId.Value[..8],
            dayOpen,
            endedSession,
            completedSales,
            insights,
            lastKnownPendingSyncCount,
            string.IsNullOrWhiteSpace(ErpError) ? 0 : 1);
        var confirmed = await ShowConfirmAsync(
            "Безопасное завершение: " + report.Title,
            report,
            "Завершить и закрыть",
            "Остаться",
            ShiftClosingReport.ThemeAccent(report.Theme));
        if (!confirmed) return false;
        // Closing is refused when the account status cannot be confirmed, so a shift is never
        // closed with an unknown license state.
        if (!await RefreshAccountAlertAsync())
        {
            ShowAction("Закрытие остановлено: статус лицензии не подтвержден. Проверьте сеть и не закрывайте смену с неизвестным статусом.");
            return false;
        }
        if (ErpAccessBlocked)
        {
            ShowAction("Закрытие остановлено: лицензия Владельца недоступна.");
            return false;
        }
        // Pending management alerts are drained here; a blocking one locks the store and stops the
        // close.
        if (DispatchManualAlert(await managementAlertClient.DrainAsync(CancellationToken.None))?.Blocking == true)
        {
            LockStoreAfterLicenseStop(ErpAlert);
            ShowAction("Закрытие остановлено: " + ErpAlert.Title);
            return false;
        }
        // With events still queued, one sync is attempted; if anything remains pending afterwards
        // the close is refused outright.
        if (await syncClient.GetPendingEventCountAsync() > 0)
        {
            if (!await EnsureAuthenticatedForSyncAsync(false)) return false;
            var sync = await syncClient.SyncOutboxAsync();
            // The catalog is reloaded only when the sync actually moved events in either
            // direction.
            if (sync.SentEvents > 0 || sync.PulledEvents > 0)
                await RefreshServerCatalogAsync("закрытие смены", clearSearch: false);
            if (await syncClient.GetPendingEventCountAsync() > 0)
            {
                ShowAction("Не закрыто: " + (sync.ErrorMessage ?? "есть несинхронизированные события"));
                return false;
            }
            // Reached only once the queue is empty; the operator still confirms on a copy of the
            // report marked NeedsAttention.
            var partial = report with { Status = ShiftClosingStatus.NeedsAttention };
            if (!await ShowConfirmAsync("Есть несинхронизированные данные", partial, "Закрыть без ожидания", "Отмена", Colors.DarkOrange))
                return false;
        }
        if (!await managementAlertClient.VerifyNoCriticalAlertAsync(CancellationToken.None))
        {
            LockStoreAfterLicenseStop(ErpAlert);
            ShowAction("Закрытие остановлено: " + ErpAlert.Title);
            return false;
        }
        // A final sync runs on every close path, including when nothing was pending before.
        if (!await EnsureAuthenticatedForSyncAsync(false)) return false;
        var finalSync = await syncClient.SyncOutboxAsync();
        // A sync conflict always blocks the close; the conflicted report stays on screen after the
        // dialog.
        if (finalSync.State == SyncState.Conflict)
        {
            var conflicted = report with { Status = ShiftClosingStatus.HasErrors };
            await ShowConfirmAsync("Синхронизация остановлена", conflicted, "Понятно", null);
            closePromptActive = false;
            overlayGate.TryClose(OverlayGate.Stage);
            ShowDecision(conflicted, "OK");
            return false;
        }
        // dailyOnly makes this a no-op when a "closed" backup already exists for today.
        await CreateLocalBackupAsync("closed", dailyOnly: true);
        return true;
    }
}

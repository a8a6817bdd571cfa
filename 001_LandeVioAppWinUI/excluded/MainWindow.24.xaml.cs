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
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    private async Task<FlexibleImportParseResult> ParseFlexibleExcelAsync(StorageFile file)
    {
        // The extension is lowercased, so ".XLSX" is accepted. Any other extension throws.
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (ext == ".xlsx")
        {
            await using (var stream = await file.OpenStreamForReadAsync())
                return ParseFlexibleExcel(stream, file.Name);
        }

        if (ext == ".csv")
        {
            var content = await FileIO.ReadTextAsync(file);
            return ParseFlexibleGridRows(ReadCsvGrid(content), file.Name);
        }

        throw new InvalidOperationException("Поддерживаются файлы .xlsx и .csv.");
    }

    /// <summary>
    /// False is returned only when the first listing fails. Later failures propagate to the caller.
    /// </summary>
    private async Task<bool> TryReloadMarketplaceOrderPanelAsync(StackPanel host)
    {
        IReadOnlyList<MarketplaceOrderDto> rows;
        try
        {
            rows = await _adminApi.ListMarketplaceOrdersAsync();
        }
        catch (Exception ex)
        {
            ShowAction($"Маркетплейс: {ex.Message}");
            return false;
        }

        // Every listed case is accepted before the auto-fulfil sync runs.
        foreach (var row in rows)
            AcceptMarketplaceCase(row.CaseId);

        await SyncMarketplaceAutoFulfillAsync(rows);

        // Orders are listed again so the counts reflect changes made by the sync.
        rows = await _adminApi.ListMarketplaceOrdersAsync();
        marketplaceOrders = rows;

        // Statuses other than the four shown below count only toward the total.
        var counts = rows.GroupBy(r => r.Status).ToDictionary(g => g.Key, g => g.Count());
        var strip = new SummaryStrip();
        strip.Compact = true;
        strip.StackOrientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
        strip.HorizontalAlignment = HorizontalAlignment.Left;
        strip.Margin = new Thickness(0, 0, 0, 8);
        strip.AddMetric(
            "Всего",
            rows.Count.ToString(CultureInfo.InvariantCulture),
            "Заказы с сайта, API-Uzum и API-Yandex Market.",
            "#235B84",
            MarkupFactory.SoftPanel());
        strip.AddMetric(
            "Новые",
            counts.GetValueOrDefault("new").ToString(CultureInfo.InvariantCulture),
            "Курьерская доставка",
            "#C05B00",
            MarkupFactory.SoftPanel());
        strip.AddMetric(
            "В упаковке",
            counts.GetValueOrDefault("in_pack").ToString(CultureInfo.InvariantCulture),
            "Самовывоз",
            "#27786A",
            MarkupFactory.SoftPanel());
        strip.AddMetric(
            "Готово к выдаче",
            counts.GetValueOrDefault("assembled").ToString(CultureInfo.InvariantCulture),
            "Собрано · ждёт выдачи",
            "#1A8A4A",
            MarkupFactory.SoftPanel());
        strip.AddMetric(
            "Выдано",
            counts.GetValueOrDefault("issued").ToString(CultureInfo.InvariantCulture),
            "В аренде",
            "#7A4A00",
            MarkupFactory.SoftPanel());
        host.Children.Add(strip);
        await AddMarketplaceUzumCabinetOrdersAsync(host);
        await AddMarketplaceYandexOrdersAsync(host);
        // Only the first 40 orders get cards. The total still counts all of them.
        foreach (var row in rows.Take(40))
            host.Children.Add(BuildMarketplaceOrderCard(row));
        return true;
    }
}

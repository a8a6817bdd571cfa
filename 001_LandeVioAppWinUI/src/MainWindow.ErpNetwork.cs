/*
 * Drives the ERP network screen of the main window: it switches between the ERP tab sections,
 * loads the store chain from the sync client, and fills a card grid with one card per store or
 * warehouse. LoadChainAsync checks auth, fetches the chain summary and the full store list, then
 * calls RenderChainHeader and RenderChainCards. Buttons on the cards lead to enabling or disabling
 * a store, opening its till or warehouse view, adding staff, or creating a store. Shared fields
 * include erpChain, erpDisabledStores, erpActiveTab and erpChainLoading; RenderChainCards reads
 * erpDisabledStores, so that list must be set before the cards are rendered.
 */
using System.Net.Http;
using System.Net.Http.Json;
using LandeVio.Application.Erp;
using LandeVio.Domain;
using LandeVio.Infrastructure.Http;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Management.Deployment;
using QRCoder;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using WinProcess = System.Diagnostics.Process;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows only the section for the chosen tab, sets each tab toggle button to checked only when
    /// it matches, and starts the tab's own data load where it has one.
    /// </summary>
    private void ShowErpTab(ErpTab tab)
    {
        // If any of the six sections is null, the method returns before changing anything,
        // including erpActiveTab.
        if (erpDashboardSection == null || erpNetworkSection == null || erpReplenishSection == null ||
            erpSearchSection == null || erpPricesSection == null || erpTransfersSection == null)
            return;
        // The active tab is stored first because LoadChainAsync later reads it to decide whether
        // to leave the Dashboard tab.
        erpActiveTab = tab;
        erpDashboardSection.Visibility = tab == ErpTab.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        erpNetworkSection.Visibility = tab == ErpTab.Network ? Visibility.Visible : Visibility.Collapsed;
        erpReplenishSection.Visibility = tab == ErpTab.Replenishment ? Visibility.Visible : Visibility.Collapsed;
        erpSearchSection.Visibility = tab == ErpTab.Search ? Visibility.Visible : Visibility.Collapsed;
        erpPricesSection.Visibility = tab == ErpTab.Prices ? Visibility.Visible : Visibility.Collapsed;
        erpTransfersSection.Visibility = tab == ErpTab.Transfers ? Visibility.Visible : Visibility.Collapsed;
        if (erpTabDashboardButton != null)
            erpTabDashboardButton.IsChecked = tab == ErpTab.Dashboard;
        if (erpTabNetworkButton != null)
            erpTabNetworkButton.IsChecked = tab == ErpTab.Network;
        if (erpTabReplenishButton != null)
            erpTabReplenishButton.IsChecked = tab == ErpTab.Replenishment;
        if (erpTabSearchButton != null)
            erpTabSearchButton.IsChecked = tab == ErpTab.Search;
        if (erpTabPricesButton != null)
            erpTabPricesButton.IsChecked = tab == ErpTab.Prices;
        if (erpTabTransfersButton != null)
            erpTabTransfersButton.IsChecked = tab == ErpTab.Transfers;
        switch (tab)
        {
            case ErpTab.Dashboard:
                // The dashboard loads only while erpDashboardData is still null, so returning to
                // the tab reuses the loaded data; the task is not awaited.
                if (erpDashboardData == null) _ = LoadErpDashboardAsync();
                break;
            case ErpTab.Replenishment:
                PopulateWarehouseCombo();
                break;
            case ErpTab.Prices:
                PopulatePriceStores();
                break;
            case ErpTab.Transfers:
                // Unlike the dashboard, transfers are reloaded every time this tab is shown.
                _ = LoadErpTransfersAsync();
                break;
        }
    }

    /// <summary>
    /// Loads the chain summary and the disabled stores, then redraws the header and cards. Status
    /// text shows progress, a sign-in prompt, or the error message.
    /// </summary>
    private async Task LoadChainAsync()
    {
        // The erpChainLoading flag blocks a second load while one is running; the finally block
        // clears it on every path, including the early return after failed auth.
        if (erpChainLoading || erpNetworkStatus is null || erpCardGrid is null || erpHeaderStats is null) return;
        erpChainLoading = true;
        erpNetworkStatus.Visibility = Visibility.Visible;
        erpNetworkStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpNetworkStatus.Text = "Загружаем магазины…";
        erpHeaderStats.Text = "Загружаем сводку по сети…";
        try
        {
            // When auth fails, the method returns with a warning, and the header keeps its loading
            // text.
            if (!await EnsureErpAuthAsync())
            {
                erpNetworkStatus.Foreground = Res("LandeVioWarnBrush");
                erpNetworkStatus.Text = "Нужен вход на сервер, чтобы показать сеть магазинов.";
                return;
            }
            var summary = await syncClient.GetChainSummaryAsync(30);
            // The summary is kept in erpChain so other code can reuse it without fetching it
            // again.
            erpChain = summary;
            // Disabled/hidden stores come from the full store list (ChainSummary only returns active ones).
            // Best-effort: if the list fails, we simply skip those cards.
            try
            {
                var all = await syncClient.GetStoresAsync();
                // Only disabled stores are kept from the full list; active ones already come in
                // the summary.
                erpDisabledStores = all.Where(p => !p.IsEnabled).ToList();
            }
            catch { erpDisabledStores = Array.Empty<StoreDto>(); }
            // The header is drawn before the cards. Both run only after erpDisabledStores is set,
            // so the faded cards match this load.
            RenderChainHeader(summary);
            RenderChainCards(summary);
            // With zero or one store the Dashboard tab button is hidden. For example, Stores.Count
            // of 1 gives hasMultiple false, and an active Dashboard tab switches to Network.
            var hasMultiple = summary.Stores.Count > 1;
            if (erpTabDashboardButton != null)
                erpTabDashboardButton.Visibility = hasMultiple ? Visibility.Visible : Visibility.Collapsed;
            if (!hasMultiple && erpActiveTab == ErpTab.Dashboard)
                ShowErpTab(ErpTab.Network);
            // Transfers are refreshed in the background and not awaited, so their errors do not
            // reach the catch below.
            _ = LoadErpTransfersAsync();
        }
        catch (Exception ex)
        {
            // Visibility is set again because RenderChainCards may already have collapsed the
            // status line before a later step threw.
            erpNetworkStatus.Visibility = Visibility.Visible;
            erpNetworkStatus.Foreground = Res("LandeVioDangerBrush");
            erpNetworkStatus.Text = "Не удалось загрузить сеть магазинов: " + ex.Message;
        }
        finally
        {
            erpChainLoading = false;
        }
    }

    /// <summary>
    /// Fills the one-line network totals and the best/worst store line from the summary. It does
    /// nothing if either header text block is missing.
    /// </summary>
    private void RenderChainHeader(ChainSummaryDto summary)
    {
        if (erpHeaderStats is null || erpHeaderBest is null) return;
        // Decimal-like money values are cast to double because FmtMoney is called with doubles
        // here.
        erpHeaderStats.Text =
            $"Магазинов и складов: {summary.StoreCount} · Выручка сегодня: {FmtMoney((double)summary.TotalRevenueToday)} · " +
            $"за {summary.PeriodDays} дн.: {FmtMoney((double)summary.TotalRevenuePeriod)} · Чеков: {summary.TotalReceipts} · Сотрудников: {summary.TotalStaff}";
        // The best/worst line appears if at least one name is present, and a missing side shows a
        // dash. For example, best "A" with no worst gives "Лучшая: A (…) · Худшая: —".
        if (!string.IsNullOrWhiteSpace(summary.BestStoreName) || !string.IsNullOrWhiteSpace(summary.WorstStoreName))
        {
            var best = string.IsNullOrWhiteSpace(summary.BestStoreName) ? "—" : $"{summary.BestStoreName} ({FmtMoney((double)summary.BestStoreRevenue)})";
            var worst = string.IsNullOrWhiteSpace(summary.WorstStoreName) ? "—" : $"{summary.WorstStoreName} ({FmtMoney((double)summary.WorstStoreRevenue)})";
            erpHeaderBest.Text = $"Лучшая: {best} · Худшая: {worst}";
            erpHeaderBest.Visibility = Visibility.Visible;
        }
        else
        {
            erpHeaderBest.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Rebuilds the card grid in this order: active cards sorted, then disabled cards, then the add
    /// card. The status line is shown only when there is nothing to list.
    /// </summary>
    private void RenderChainCards(ChainSummaryDto summary)
    {
        if (erpCardGrid is null || erpNetworkStatus is null) return;
        // The grid is cleared first, so repeated loads replace the cards instead of adding to
        // them.
        erpCardGrid.Children.Clear();
        // Stores sorted by revenue desc, then warehouses by revenue desc.
        foreach (var store in summary.Stores
            .OrderByDescending(s => IsWarehouse(s.Type) ? 0 : 1)
            .ThenByDescending(s => s.RevenuePeriod))
        {
            // The sort key is 1 for a store and 0 for a warehouse, so sorting descending puts
            // stores before warehouses. Within each group, a higher RevenuePeriod comes first.
            erpCardGrid.Children.Add(BuildStoreCard(store));
        }

        // Disabled/hidden stores — visible faded with an "Включить" button (data is kept).
        foreach (var store in erpDisabledStores)
        {
            erpCardGrid.Children.Add(BuildDisabledStoreCard(store));
        }

        // Always add a "+" card for creating a new store/warehouse.
        erpCardGrid.Children.Add(BuildAddStoreCard());

        // The "+" card is always in the grid, so emptiness is judged only by active and disabled
        // stores.
        var hasAny = summary.Stores.Count > 0 || erpDisabledStores.Count > 0;
        erpNetworkStatus.Visibility = hasAny ? Visibility.Collapsed : Visibility.Visible;
        if (!hasAny)
        {
            erpNetworkStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpNetworkStatus.Text = "Пока нет ни одного магазина. Нажмите «＋», чтобы добавить.";
        }
    }

    /// <summary>
    /// The comparison ignores case; null or any other value counts as a store.
    /// </summary>
    private static bool IsWarehouse(string? type) =>
        string.Equals(type, "warehouse", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds an active store card with a title row, revenue or a warehouse note, count badges, and
    /// action buttons. Warehouses get the info accent and a thicker border.
    /// </summary>
    private Border BuildStoreCard(ChainStoreSummaryDto store)
    {
        var warehouse = IsWarehouse(store.Type);
        var accentBrush = warehouse ? Res("LandeVioInfoBrush") : Res("LandeVioAccentBrush");
        var card = new StackPanel { Spacing = 8 };
        // Title row: store name (wraps, truncates) + type badge pinned top-right + "…" menu.
        var header = new Grid { ColumnSpacing = 6 };
        // Columns: the name takes the remaining width, and the type badge and menu button take
        // only what they need.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = store.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center
        });
        var typeBadge = MakeBadge(warehouse ? "Склад" : "Магазин", warehouse ? "LandeVioInfoBrush" : "LandeVioAccentBrush");
        typeBadge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(typeBadge, 1);
        header.Children.Add(typeBadge);
        var menuButton = new Button
        {
            Content = "⋯",
            Padding = new Thickness(6, 0, 6, 2),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Res("LandeVioSurfaceSoftBrush")
        };
        ToolTipService.SetToolTip(menuButton, "Действия с магазином");
        var flyout = new MenuFlyout();
        var disableItem = new MenuFlyoutItem { Text = "Отключить" };
        // The click captures this store's id and name. The state change runs without being
        // awaited, so the handler returns at once.
        disableItem.Click += (_, _) => _ = SetStoreStateAsync(false, store.StoreId, store.Name);
        flyout.Items.Add(disableItem);
        menuButton.Flyout = flyout;
        Grid.SetColumn(menuButton, 2);
        header.Children.Add(menuButton);
        card.Children.Add(header);
        // Warehouse cards show a description instead of revenue and receipt figures.
        if (warehouse)
        {
            card.Children.Add(new TextBlock
            {
                Text = "Снабжает магазины сети",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12
            });
        }
        else
        {
            card.Children.Add(new TextBlock
            {
                Text = FmtMoney((double)store.RevenueToday),
                FontWeight = FontWeights.Bold,
                FontSize = 22,
                Foreground = Res("LandeVioAccentDarkBrush")
            });
            card.Children.Add(new TextBlock
            {
                Text = $"Сегодня · чеков: {store.ReceiptsCount} · за 30 дн.: {FmtMoney((double)store.RevenuePeriod)}",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Low-stock and expiry badges appear only for positive counts; the staff badge is always
        // shown, even for zero.
        if (store.LowStockCount > 0)
            badges.Children.Add(MakeBadge($"Мало: {store.LowStockCount}", "LandeVioDangerBrush"));
        if (store.ExpiringSoonCount > 0)
            badges.Children.Add(MakeBadge($"Срок: {store.ExpiringSoonCount}", "LandeVioWarnBrush"));
        badges.Children.Add(MakeBadge($"Сотрудников: {store.StaffCount}", "LandeVioMutedTextBrush"));
        card.Children.Add(badges);

        // Action row: primary navigation + create-employee shortcut.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        var openButton = new Button
        {
            Content = warehouse ? "Остатки склада" : "Открыть кассу",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // The same button opens the warehouse view for a warehouse or the till for a store, chosen
        // by the flag computed at the top.
        openButton.Click += (_, _) =>
        {
            if (warehouse) OpenWarehouseView(store.StoreId);
            else OpenStorePos(store.StoreId, store.Name);
        };
        buttons.Children.Add(openButton);
        var createEmployeeButton = new Button
        {
            Content = "＋ Сотрудник",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // The warehouse flag is passed on, so the staff dialog knows which kind of location it is
        // for.
        createEmployeeButton.Click += (_, _) => ShowAddStaffDialogAsync(store.StoreId, store.Name, warehouse);
        buttons.Children.Add(createEmployeeButton);
        card.Children.Add(buttons);

        // All three card builders use width 236 and the same margin, so active, disabled and add
        // cards line up in the grid.
        var border = new Border
        {
            Child = card,
            Background = Res("LandeVioSurfaceBrush"),
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(warehouse ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236
        };
        return border;
    }

    /// <summary>
    /// Builds the always-present "+" tile. The button is wrapped in a Border, so it is returned as
    /// the same Border type as the other card builders.
    /// </summary>
    private Border BuildAddStoreCard()
    {
        var panel = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = "＋",
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = Res("LandeVioAccentBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Добавить магазин или склад",
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        var button = new Button
        {
            Content = panel,
            Background = Res("LandeVioSurfaceSoftBrush"),
            BorderBrush = Res("LandeVioAccentBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236,
            Height = 176,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Clicking the tile starts creating a store; the call's result is not awaited.
        button.Click += (_, _) => AddStoreChainAsync();
        return new Border { Child = button };
    }

    /// <summary>
    /// Builds a faded card for a disabled store from the full store list, identified by StoreDto.Id
    /// rather than a summary StoreId.
    /// </summary>
    private Border BuildDisabledStoreCard(StoreDto store)
    {
        var warehouse = IsWarehouse(store.Type);
        // Only this inner panel is faded to 0.55 opacity; the enable button is added beside it in
        // a separate panel, so it stays at full opacity.
        var card = new StackPanel { Spacing = 8, Opacity = 0.55 };
        var header = new Grid { ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = store.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            VerticalAlignment = VerticalAlignment.Center
        });
        var offBadge = MakeBadge("Выключена", "LandeVioMutedTextBrush");
        offBadge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(offBadge, 1);
        header.Children.Add(offBadge);
        card.Children.Add(header);

        var typeBadges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        typeBadges.Children.Add(MakeBadge(warehouse ? "Склад" : "Магазин", "LandeVioMutedTextBrush"));
        card.Children.Add(typeBadges);

        card.Children.Add(new TextBlock
        {
            Text = "Скрыта из сети — данные сохранены.",
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        var enableButton = new Button
        {
            Content = "Включить",
            Padding = new Thickness(8, 4, 8, 4)
        };
        // Enabling uses the same SetStoreStateAsync as disabling, with true and this store's Id.
        enableButton.Click += (_, _) => _ = SetStoreStateAsync(true, store.Id, store.Name);

        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(card);
        inner.Children.Add(enableButton);

        // The soft background and neutral border set disabled cards apart from the accent-bordered
        // active ones.
        return new Border
        {
            Child = inner,
            Background = Res("LandeVioSurfaceSoftBrush"),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 10, 10),
            Width = 236
        };
    }
}

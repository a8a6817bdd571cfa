/*
 * Builds the store-network panel entirely in code: a header card with network totals, a row of
 * toggle tabs with action buttons on the right, and a content area that holds the sub-sections.
 * BuildErpPanel calls the section builders. Each builder creates its controls, keeps the ones
 * later code must update in fields such as erpCardGrid or erpSearchResults, and returns a Grid
 * that BuildErpPanel places in one shared content cell. Button clicks and Enter in the search
 * boxes call the loader and apply methods, and tab clicks go through ShowErpTab. WrapScroll gives
 * each of the four sections built here the same vertical-only scrolling.
 */
#pragma warning disable CA1416 // this is a Windows-only app

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.System;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    private void BuildErpPanel()
    {
        // The first two rows are sized to their content and the star row takes all remaining
        // height, so only the section area grows with the window. RowSpacing puts 12 pixels
        // between the header, the tab strip and the sections.
        var root = new Microsoft.UI.Xaml.Controls.Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header card: total items in the network + the best store.
        var headerStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
        headerStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Сеть магазинов",
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 18,
            Foreground = Res("LandeVioTextBrush")
        });
        // Kept in a field so later code can replace the placeholder text with the network summary
        // once data arrives.
        erpHeaderStats = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Загружаем сводку по сети…",
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // Starts collapsed and has no text, so the header shows only the summary line until
        // something fills and reveals this block.
        erpHeaderBest = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed
        };
        headerStack.Children.Add(erpHeaderStats);
        headerStack.Children.Add(erpHeaderBest);
        var headerCard = WrapCard(headerStack);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(headerCard, 0);
        root.Children.Add(headerCard);

        // Tab strip: switch between the sub-sections.
        var tabStrip = new Microsoft.UI.Xaml.Controls.Grid();
        // The star column gives the tabs every bit of width that the auto column, sized to the
        // action buttons, does not use. This keeps the action buttons right-aligned at their
        // natural width.
        tabStrip.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tabStrip.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });

        var tabs = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        // The dashboard tab is created but collapsed, so it takes no space in the row until
        // something makes it visible.
        erpTabDashboardButton = new ToggleButton { Content = "Главный дашборд", MinWidth = 150, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        // This is the only tab checked at build time. That matches the network section being the
        // only one of the four built here that is not collapsed.
        erpTabNetworkButton = new ToggleButton { Content = "Сеть", IsChecked = true, MinWidth = 110 };
        erpTabReplenishButton = new ToggleButton { Content = "Пополнение", MinWidth = 130 };
        erpTabSearchButton = new ToggleButton { Content = "Поиск товара", MinWidth = 130 };
        erpTabPricesButton = new ToggleButton { Content = "Цены", MinWidth = 110 };
        erpTabTransfersButton = new ToggleButton { Content = "Перемещения сети", MinWidth = 160 };
        // Each tab only calls ShowErpTab with its own value. Setting IsChecked on the other
        // toggles is left to that method, because a ToggleButton does not uncheck its siblings on
        // its own.
        erpTabDashboardButton.Click += (_, _) => ShowErpTab(ErpTab.Dashboard);
        erpTabNetworkButton.Click += (_, _) => ShowErpTab(ErpTab.Network);
        erpTabReplenishButton.Click += (_, _) => ShowErpTab(ErpTab.Replenishment);
        erpTabSearchButton.Click += (_, _) => ShowErpTab(ErpTab.Search);
        erpTabPricesButton.Click += (_, _) => ShowErpTab(ErpTab.Prices);
        erpTabTransfersButton.Click += (_, _) => ShowErpTab(ErpTab.Transfers);
        tabs.Children.Add(erpTabDashboardButton);
        tabs.Children.Add(erpTabNetworkButton);
        tabs.Children.Add(erpTabReplenishButton);
        tabs.Children.Add(erpTabSearchButton);
        tabs.Children.Add(erpTabPricesButton);
        tabs.Children.Add(erpTabTransfersButton);
        tabStrip.Children.Add(tabs);

        // "Add store" + "Refresh" buttons sit on the right of the tab strip.
        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var addBtn = new Button { Content = "＋ Добавить магазин / склад" };
        // These handlers only start the operations; each lambda discards whatever the called
        // method returns.
        addBtn.Click += (_, _) => AddStoreChainAsync();
        actions.Children.Add(addBtn);
        var refreshBtn = new Button { Content = "Обновить" };
        refreshBtn.Click += (_, _) => LoadChainAsync();
        actions.Children.Add(refreshBtn);
        var erpAppBtn = new Button { Content = "LANDEVIO ERP" };
        erpAppBtn.Click += (_, _) => LaunchErpApp();
        actions.Children.Add(erpAppBtn);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(actions, 1);
        tabStrip.Children.Add(actions);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(tabStrip, 1);
        root.Children.Add(tabStrip);

        // Sections
        var content = new Microsoft.UI.Xaml.Controls.Grid();
        // All six sections go into the same single cell and lie on top of each other. Which one
        // the user sees depends only on each section's Visibility, not on its position.
        content.Children.Add(BuildDashboardSection());
        content.Children.Add(BuildNetworkSection());
        content.Children.Add(BuildReplenishSection());
        content.Children.Add(BuildSearchSection());
        content.Children.Add(BuildPricesSection());
        content.Children.Add(BuildTransfersSection());
        Microsoft.UI.Xaml.Controls.Grid.SetRow(content, 2);
        root.Children.Add(content);

        // Clearing first means a second call replaces the whole panel instead of stacking a copy.
        // The fields assigned during the build then point at the new controls.
        ErpPanelHost.Children.Clear();
        ErpPanelHost.Children.Add(root);
    }
    private Microsoft.UI.Xaml.FrameworkElement BuildNetworkSection()
    {
        // The bottom margin of 8 separates this status line from the card grid below it.
        erpNetworkStatus = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Загружаем магазины…", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        // Every card gets a fixed 258 by 240 slot, and cards wrap to a new row when the width runs
        // out. For example, a viewport 800 pixels wide fits three slots per row (774 pixels), and
        // a fourth card starts the next row.
        erpCardGrid = new Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 258,
            ItemHeight = 240
        };

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        stack.Children.Add(erpNetworkStatus);
        stack.Children.Add(erpCardGrid);

        // This is the only section built here without Collapsed, so it is the one shown when the
        // panel first appears.
        erpNetworkSection = new Microsoft.UI.Xaml.Controls.Grid();
        erpNetworkSection.Children.Add(WrapScroll(stack));
        return erpNetworkSection;
    }
    private Microsoft.UI.Xaml.FrameworkElement BuildReplenishSection()
    {
        // Controls row: warehouse picker + Calculate.
        var controls = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        controls.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Склад:", VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center, Foreground = Res("LandeVioTextBrush") });
        // The combo starts with no items; only its placeholder text is set here.
        erpWarehouseCombo = new Microsoft.UI.Xaml.Controls.ComboBox { MinWidth = 240, PlaceholderText = "Выберите склад" };
        controls.Children.Add(erpWarehouseCombo);
        var calcBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Рассчитать" };
        // Calculate reads whatever warehouse is selected at the time of the click; no selection is
        // checked at this point.
        calcBtn.Click += (_, _) => LoadReplenishmentAsync();
        controls.Children.Add(calcBtn);

        erpReplenishStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Выберите склад и нажмите «Рассчитать», чтобы увидеть, что и куда отправить.",
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpReplenishResults = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };

        // "Отправить" applies the already-shown plan (warehouse -> stores).
        erpReplenishApplyButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Отправить",
            Margin = new Thickness(0, 12, 0, 0),
            IsEnabled = false,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style
        };
        erpReplenishApplyButton.Click += (_, _) => ApplyReplenishmentAsync();

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        stack.Children.Add(controls);
        stack.Children.Add(erpReplenishStatus);
        stack.Children.Add(erpReplenishResults);
        stack.Children.Add(erpReplenishApplyButton);

        erpReplenishSection = new Microsoft.UI.Xaml.Controls.Grid { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        erpReplenishSection.Children.Add(WrapScroll(stack));
        return erpReplenishSection;
    }
    private Microsoft.UI.Xaml.FrameworkElement BuildSearchSection()
    {
        var searchBar = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpSearchBox = new Microsoft.UI.Xaml.Controls.TextBox { PlaceholderText = "Название товара…", MinWidth = 280 };
        // Enter runs the same search as the Find button. Other keys pass through to the text box
        // unchanged.
        erpSearchBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) SearchChainStockAsync(); };
        searchBar.Children.Add(erpSearchBox);
        var searchBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Найти" };
        searchBtn.Click += (_, _) => SearchChainStockAsync();
        searchBar.Children.Add(searchBtn);

        erpSearchStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Найдите товар, чтобы увидеть, в каком магазине он есть, сколько и до какого срока.",
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Results are stacked vertically with 8 pixels between them, under the status line that
        // explains what the search shows.
        erpSearchResults = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        stack.Children.Add(searchBar);
        stack.Children.Add(erpSearchStatus);
        stack.Children.Add(erpSearchResults);

        erpSearchSection = new Microsoft.UI.Xaml.Controls.Grid { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        erpSearchSection.Children.Add(WrapScroll(stack));
        return erpSearchSection;
    }
    private Microsoft.UI.Xaml.FrameworkElement BuildPricesSection()
    {
        var searchBar = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        erpPriceSearchBox = new Microsoft.UI.Xaml.Controls.TextBox { PlaceholderText = "Найти товар для цены…", MinWidth = 280 };
        // This box has its own Enter handler, separate from the stock search. Each search box
        // therefore triggers only its own search.
        erpPriceSearchBox.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) SearchPriceProductsAsync(); };
        searchBar.Children.Add(erpPriceSearchBox);
        var searchBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Найти товар" };
        searchBtn.Click += (_, _) => SearchPriceProductsAsync();
        searchBar.Children.Add(searchBtn);

        erpPriceStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Найдите товары, задайте новые цены и отметьте магазины — затем «Применить цены».",
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Product lines and the store checklist sit in separate panels, so either list can be
        // refilled without touching the other.
        erpPriceLinesPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        erpPriceStoresPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };

        // Unlike the replenishment Send button, this one is enabled from the start; any check for
        // empty lines or stores has to happen in ApplyPricePushAsync.
        var applyBtn = new Microsoft.UI.Xaml.Controls.Button { Content = "Применить цены", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style };
        applyBtn.Click += (_, _) => ApplyPricePushAsync();

        var stack = new Microsoft.UI.Xaml.Controls.StackPanel();
        stack.Children.Add(searchBar);
        stack.Children.Add(erpPriceStatus);
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Товары и новые цены", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        stack.Children.Add(erpPriceLinesPanel);
        stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Магазины", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush"), Margin = new Thickness(0, 4, 0, 4) });
        stack.Children.Add(erpPriceStoresPanel);
        stack.Children.Add(applyBtn);

        erpPricesSection = new Microsoft.UI.Xaml.Controls.Grid { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        erpPricesSection.Children.Add(WrapScroll(stack));
        return erpPricesSection;
    }
    /// <summary>
    /// With horizontal scrolling disabled, the ScrollViewer passes its own width down to the
    /// content. Wrapping TextBlocks and the card grid therefore wrap at the window edge instead of
    /// growing sideways, and only vertical scrolling appears when the content is taller than the
    /// view.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.ScrollViewer WrapScroll(Microsoft.UI.Xaml.FrameworkElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled };
}

/*
 * Builds the window's network analytics dashboard and fills it from a server summary.
 * BuildDashboardSection creates the period toggles, status line and content panel once and keeps
 * them in fields, so it must run before any load, because LoadErpDashboardAsync returns early
 * while those fields are null. A load first calls EnsureErpAuthAsync, then fetches a summary for
 * erpDashboardDays through syncClient, caches it in erpDashboardData and passes it to
 * RenderErpDashboard. Rendering clears the content and rebuilds it from that summary. Store chips
 * re-render from the cache without a new request.
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using LandeVio.Application.Erp;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the section collapsed. Each call clears erpDashboardPeriodButtons and replaces the
    /// status and content fields, so later loads and renders work only on the controls from the
    /// latest build.
    /// </summary>
    private FrameworkElement BuildDashboardSection()
    {
        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        periodRow.Children.Add(new TextBlock { Text = "Период:", VerticalAlignment = VerticalAlignment.Center, Foreground = Res("LandeVioTextBrush") });
        // Clearing keeps the list to this build's toggles, so SetDashboardPeriod never updates
        // buttons from an earlier build.
        erpDashboardPeriodButtons.Clear();
        foreach (var (label, days) in new[] { ("1 день", 1), ("7 дней", 7), ("30 дней", 30) })
        {
            // Only the toggle whose day count equals erpDashboardDays starts checked. If the field
            // holds any other value, for example 14, no toggle is checked.
            var btn = new ToggleButton { Content = label, MinWidth = 92, IsChecked = days == erpDashboardDays };
            var periodDays = days;
            btn.Click += (_, _) => SetDashboardPeriod(periodDays);
            erpDashboardPeriodButtons.Add((btn, days));
            periodRow.Children.Add(btn);
        }

        erpDashboardStatus = new TextBlock { Text = "Загружаем аналитику сети…", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        erpDashboardContent = new StackPanel { Spacing = 12 };

        var inner = new StackPanel();
        inner.Children.Add(periodRow);
        inner.Children.Add(erpDashboardStatus);
        inner.Children.Add(erpDashboardContent);

        erpDashboardSection = new Grid { Visibility = Visibility.Collapsed };
        erpDashboardSection.Children.Add(WrapScroll(inner));
        return erpDashboardSection;
    }

    /// <summary>
    /// Re-syncs every toggle because a ToggleButton flips its own IsChecked when clicked. Without
    /// this loop, clicking the already checked "7 дней" would leave it unchecked.
    /// </summary>
    private void SetDashboardPeriod(int days)
    {
        foreach (var pair in erpDashboardPeriodButtons)
        {
            pair.Button.IsChecked = pair.Days == days;
        }
        // If the period is unchanged and data is already cached, no request is made. When
        // erpDashboardData is null, for example after a failed first load, clicking the current
        // period retries the load.
        if (erpDashboardDays == days && erpDashboardData is not null)
        {
            return;
        }
        erpDashboardDays = days;
        // The task is not awaited. If a load is already running, this call returns at the guard,
        // and the running load's finally block picks up the new erpDashboardDays.
        _ = LoadErpDashboardAsync();
    }

    private async Task LoadErpDashboardAsync()
    {
        // This guard allows only one request in flight. It also covers calls made before
        // BuildDashboardSection has created the status and content controls.
        if (erpDashboardLoading || erpDashboardStatus is null || erpDashboardContent is null)
        {
            return;
        }

        erpDashboardLoading = true;
        erpDashboardStatus.Visibility = Visibility.Visible;
        erpDashboardStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpDashboardStatus.Text = "Загружаем аналитику сети…";
        // The period is captured so the finally block can tell whether it changed during the
        // awaits. For example, a 7-day load is running when the user picks 30. The 30-day call
        // stops at the guard. When the 7-day result arrives it is cached and rendered, then
        // finally sees 30 != 7 and starts a 30-day load.
        var requestedDays = erpDashboardDays;
        try
        {
            // An auth failure leaves erpDashboardData and the existing content untouched, so
            // earlier results stay visible under the warning.
            if (!await EnsureErpAuthAsync())
            {
                erpDashboardStatus.Foreground = Res("LandeVioWarnBrush");
                erpDashboardStatus.Text = "Нужен вход на сервер, чтобы показать главный дашборд.";
                return;
            }

            var data = await syncClient.GetErpAnalyticsAsync(requestedDays);
            erpDashboardData = data;
            RenderErpDashboard(data);
        }
        catch (Exception ex)
        {
            // The status is shown again because RenderErpDashboard collapses it before building
            // cards. An exception thrown during rendering would otherwise hide this error text.
            erpDashboardStatus.Visibility = Visibility.Visible;
            erpDashboardStatus.Foreground = Res("LandeVioDangerBrush");
            erpDashboardStatus.Text = "Не удалось загрузить аналитику: " + ex.Message;
        }
        finally
        {
            erpDashboardLoading = false;
            if (erpDashboardDays != requestedDays)
            {
                _ = LoadErpDashboardAsync();
            }
        }
    }

    /// <summary>
    /// Each call rebuilds the whole content panel, whether it comes from a fresh load or from a
    /// store chip click.
    /// </summary>
    private void RenderErpDashboard(ErpAnalyticsSummaryDto data)
    {
        if (erpDashboardStatus is null || erpDashboardContent is null)
        {
            return;
        }

        erpDashboardStatus.Visibility = Visibility.Collapsed;
        erpDashboardContent.Children.Clear();
        if (data.Collection is not null)
        {
            erpDashboardContent.Children.Add(BuildCollectingBanner(data.Collection));
        }
        erpDashboardContent.Children.Add(BuildDashboardTiles(data));
        // With no stores, the tiles still show network totals, but no per-store cards appear, and
        // erpDashboardSelectedStoreId keeps its previous value.
        if (data.Stores.Count == 0)
        {
            erpDashboardContent.Children.Add(new TextBlock { Text = "Пока нет данных по магазинам за выбранный период.", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            return;
        }

        // The store is chosen in order: the previously selected store if it is still listed, then
        // the store matching the window's storeId field, then the first entry. Saving the choice
        // keeps the same store across period changes and re-renders.
        var store = data.Stores.FirstOrDefault(s => s.StoreId == erpDashboardSelectedStoreId)
                    ?? data.Stores.FirstOrDefault(s => s.StoreId == storeId)
                    ?? data.Stores[0];
        erpDashboardSelectedStoreId = store.StoreId;
        // Chips appear only when there is more than one store to switch between.
        if (data.Stores.Count > 1)
        {
            erpDashboardContent.Children.Add(BuildDashboardStoreChips(data.Stores, store.StoreId));
        }
        erpDashboardContent.Children.Add(BuildRevenueByDayCard(store));
        erpDashboardContent.Children.Add(BuildHoursCard(store));
        erpDashboardContent.Children.Add(BuildTopProductsCard(store));
        erpDashboardContent.Children.Add(BuildStaffCard(store));
    }

    private Border BuildCollectingBanner(ErpAnalyticsCollectionDto collection)
    {
        var warn = Res("LandeVioWarnBrush");
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = $"Собираем данные: день {collection.DayN} из {collection.RequiredDays} — полная аналитика появится после недели наблюдений",
            FontWeight = FontWeights.SemiBold,
            Foreground = warn,
            TextWrapping = TextWrapping.Wrap,
        });
        var progress = new Grid { Height = 6 };
        // Clamping keeps both star weights non-negative and within RequiredDays. For example, DayN
        // 3 of 7 gives weights 3 and 4, so the filled bar spans 3/7 of the width. DayN 9 of 7
        // gives weights 7 and 0, which fills the whole bar.
        var doneDays = Math.Clamp(collection.DayN, 0, collection.RequiredDays);
        var restDays = Math.Max(0, collection.RequiredDays - doneDays);
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(doneDays, GridUnitType.Star) });
        progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(restDays, GridUnitType.Star) });
        var doneBar = new Border { Background = warn, CornerRadius = new CornerRadius(3) };
        progress.Children.Add(doneBar);
        var restBar = new Border { Background = WithAlpha(warn, 45), CornerRadius = new CornerRadius(3) };
        Grid.SetColumn(restBar, 1);
        progress.Children.Add(restBar);
        stack.Children.Add(progress);
        return new Border
        {
            Child = stack,
            Background = WithAlpha(warn, 26),
            BorderBrush = warn,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
        };
    }

    /// <summary>
    /// Lays out four equal star columns, one per tile. The fourth tile depends on whether any store
    /// reports Traffic.
    /// </summary>
    private Grid BuildDashboardTiles(ErpAnalyticsSummaryDto data)
    {
        var totals = data.Totals;
        var grid = new Grid { ColumnSpacing = 12 };
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Days 1 gives "за 1 день"; Days 30 gives "за 30 дн.".
        var periodLabel = data.Days == 1 ? "за 1 день" : $"за {data.Days} дн.";
        var hasCameraStore = data.Stores.Any(s => s.Traffic is not null);
        var tiles = new List<Border>
        {
            BuildMetricTile("Выручка", FmtMoney((double)totals.Revenue), periodLabel, valueBrushKey: "LandeVioAccentDarkBrush"),
            BuildMetricTile("Чеки", totals.Receipts.ToString(CultureInfo.InvariantCulture), periodLabel),
            BuildMetricTile("Средний чек", FmtMoney((double)totals.AvgReceipt), periodLabel),
        };
        if (hasCameraStore)
        {
            // The "0.#" invariant format turns 12.34 into "12.3" and 5.0 into "5". When
            // ConversionPct is null, the subtitle falls back to the period label in the muted
            // brush.
            var conv = totals.ConversionPct is { } cv ? "конверсия " + cv.ToString("0.#", CultureInfo.InvariantCulture) + "%" : periodLabel;
            tiles.Add(BuildMetricTile("Посетители", totals.Visitors.ToString(CultureInfo.InvariantCulture), conv,
                valueBrushKey: "LandeVioTextBrush",
                subtitleBrushKey: totals.ConversionPct is not null ? "LandeVioSuccessBrush" : "LandeVioMutedTextBrush"));
        }
        else
        {
            var empty = BuildMetricTile("Посетители", "—", "Нет камеры-счётчика");
            ToolTipService.SetToolTip(empty, "Назначьте одну камеру камерой-аналитикой в разделе Камеры");
            tiles.Add(empty);
        }

        // The list always holds four tiles here, three fixed plus one visitors tile, matching the
        // four columns.
        for (var i = 0; i < tiles.Count; i++)
        {
            Grid.SetColumn(tiles[i], i);
            grid.Children.Add(tiles[i]);
        }

        return grid;
    }

    /// <summary>
    /// The subtitle line is omitted when the subtitle is null, empty or whitespace.
    /// </summary>
    private Border BuildMetricTile(string caption, string value, string subtitle, string valueBrushKey = "LandeVioTextBrush", string subtitleBrushKey = "LandeVioMutedTextBrush")
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("LandeVioMutedTextBrush"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = Res(valueBrushKey),
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                Foreground = Res(subtitleBrushKey),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        return new Border
        {
            Child = stack,
            Background = Res("LandeVioSurfaceBrush"),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16, 18, 16),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
    }

    /// <summary>
    /// Warehouses get a "· склад" suffix. The row scrolls horizontally so that many stores stay on
    /// one line.
    /// </summary>
    private FrameworkElement BuildDashboardStoreChips(IReadOnlyList<ErpAnalyticsStoreDto> stores, Guid selectedId)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in stores)
        {
            var btn = new ToggleButton
            {
                Content = IsWarehouse(item.Type) ? item.Name + " · склад" : item.Name,
                IsChecked = item.StoreId == selectedId,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 6, 14, 6),
            };
            var sid = item.StoreId;
            // A click only changes the selection and re-renders from erpDashboardData.
            // RenderErpDashboard replaces every chip, so the clicked chip comes back checked even
            // if its own toggle had just unchecked it.
            btn.Click += (_, _) =>
            {
                erpDashboardSelectedStoreId = sid;
                if (erpDashboardData is not null)
                {
                    RenderErpDashboard(erpDashboardData);
                }
            };
            row.Children.Add(btn);
        }

        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
        };
    }

    /// <summary>
    /// Draws one bar per entry in RevenueByDay, in list order, with heights scaled to the period's
    /// highest revenue.
    /// </summary>
    private Border BuildRevenueByDayCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = "Выручка по дням", FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Res("LandeVioTextBrush") });
        var days = store.RevenueByDay;
        var max = days.Count == 0 ? 0m : days.Max(p => p.Revenue);
        if (max > 0)
        {
            var maxLabel = new TextBlock { Text = "макс. " + FmtMoney((double)max), Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(maxLabel, 1);
            header.Children.Add(maxLabel);
        }
        stack.Children.Add(header);

        // If every day is zero or negative, max is not positive, so the card shows the no-sales
        // text instead of bars. This also avoids dividing by zero when scaling.
        if (days.Count == 0 || max <= 0)
        {
            stack.Children.Add(new TextBlock { Text = "Нет продаж за период.", Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12 });
            return WrapCard(stack);
        }

        const double baseHeight = 140;
        var chart = new Grid();
        chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(baseHeight) });
        chart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var col = 0; col < days.Count; col++)
        {
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Sets date label density: up to 8 days labels every bar, 9 to 16 labels every second bar,
        // and more labels every fifth. With 30 days, indexes 0, 5, 10, 15, 20, 25 and 29 get
        // labels, because the last day is always labelled.
        var every = days.Count <= 8 ? 1 : days.Count <= 16 ? 2 : 5;
        // Narrower gaps for more than 16 days leave wider bars when many columns share the width.
        var gapPx = days.Count > 16 ? 1d : 3d;

        // Столбцы-дни.
        for (var i = 0; i < days.Count; i++)
        {
            var p = days[i];
            // Bar height is Revenue / max × 140 with a 2 px floor, so a zero day still shows a
            // sliver. For example, 5000 against a max of 20000 gives 35 px.
            var bar = new Border
            {
                Background = Res("LandeVioAccentBrush"),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Height = Math.Max(2, (double)(p.Revenue / max) * baseHeight),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(gapPx, 0, gapPx, 0),
            };
            ToolTipService.SetToolTip(bar, $"{p.Day:dd.MM}: {FmtMoney((double)p.Revenue)} · чеков: {p.Receipts}");
            Grid.SetColumn(bar, i);
            Grid.SetRow(bar, 0);
            chart.Children.Add(bar);

            // This condition always labels the last bar, even when its index is not a multiple of
            // the label step.
            if (i % every == 0 || i == days.Count - 1)
            {
                var tick = new TextBlock
                {
                    Text = p.Day.ToString("dd.MM", CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = Res("LandeVioMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                };
                Grid.SetColumn(tick, i);
                Grid.SetRow(tick, 1);
                chart.Children.Add(tick);
            }
        }

        stack.Children.Add(chart);

        return WrapCard(stack);
    }
}

/*
 * Builds the analytics cards for one store (peak hours, top products and staff) and opens a till
 * for another store. Each card builder stacks a heading and rows into a StackPanel and returns it
 * through WrapCard, showing a muted placeholder line when its data is empty. The hours chart
 * scales the receipt bars and the visitor bars each to its own maximum within a 120-pixel row. The
 * staff card sorts staff by revenue to mark a leader. Opening another store starts a second copy
 * of the running executable and passes the business id and store id through environment variables.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Erp;
using LandeVio.Domain;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Draws one column per hour. A column can hold a wide, faint visitor bar and a narrower
    /// receipt bar in front of it, and both bars share a tooltip that lists that hour's counts.
    /// </summary>
    private Border BuildHoursCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = "Часы пик",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioTextBrush")
        });

        var byHour = store.ReceiptsByHour;
        var visitorsByHour = store.VisitorsByHour;

        // The legend is added only when visitor counts exist; without them the chart has a single
        // bar series and needs no legend.
        if (visitorsByHour is not null)
        {
            var legend = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            legend.Children.Add(BuildLegendItem("Чеки", Res("LandeVioAccentBrush")));
            legend.Children.Add(BuildLegendItem("Посетители", WithAlpha(Res("LandeVioInfoBrush"), 90)));
            Grid.SetColumn(legend, 1);
            header.Children.Add(legend);
        }

        stack.Children.Add(header);

        // Each maximum is guarded by a count check because Enumerable.Max throws on an empty
        // sequence; an empty or missing series counts as 0.
        var maxRec = byHour.Count == 0 ? 0 : byHour.Max();
        var maxVis = visitorsByHour is not null && visitorsByHour.Count > 0 ? visitorsByHour.Max() : 0;

        // When both series are empty or all zero, a placeholder line replaces the chart.
        if (maxRec <= 0 && maxVis <= 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет данных по часам за период.",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12
            });
            return WrapCard(stack);
        }

        // The column count comes from the receipts list and is capped at 24. A shorter receipts
        // list gives fewer columns, and visitor counts beyond its length are never shown.
        var hourCount = Math.Min(24, byHour.Count);
        var chart = new Grid();
        chart.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
        chart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var h = 0; h < hourCount; h++)
        {
            chart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var h = 0; h < hourCount; h++)
        {
            // The visitor count is added to the tooltip only if that hour exists in the visitors
            // list, so a shorter visitors list is never indexed past its end.
            var tip = visitorsByHour is not null && h < visitorsByHour.Count
                ? $"{h:00}:00 — чеков: {byHour[h]} · посетителей: {visitorsByHour[h]}"
                : $"{h:00}:00 — чеков: {byHour[h]}";

            // Visitor bars are added to the cell before receipt bars, so the receipt bar, made
            // narrower by its 3-pixel side margins, sits in front of the wider visitor bar.
            if (visitorsByHour is not null && h < visitorsByHour.Count && maxVis > 0 && visitorsByHour[h] > 0)
            {
                // Height is scaled against the visitor maximum. With maxVis 200, an hour with 50
                // visitors gives 50/200*120 = 30 pixels, and Math.Max keeps any non-zero hour at
                // least 2 pixels tall.
                var visBar = new Border
                {
                    Background = WithAlpha(Res("LandeVioInfoBrush"), 90),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    Height = Math.Max(2, visitorsByHour[h] / (double)maxVis * 120),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(1, 0, 1, 0)
                };
                ToolTipService.SetToolTip(visBar, tip);
                Grid.SetColumn(visBar, h);
                Grid.SetRow(visBar, 0);
                chart.Children.Add(visBar);
            }

            // Receipts are scaled against their own maximum: 10 receipts with maxRec 40 gives
            // 10/40*120 = 30 pixels. Hours with zero receipts get no bar but keep their column, so
            // the spacing stays even.
            if (maxRec > 0 && byHour[h] > 0)
            {
                var recBar = new Border
                {
                    Background = Res("LandeVioAccentBrush"),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    Height = Math.Max(2, byHour[h] / (double)maxRec * 120),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3, 0, 3, 0)
                };
                ToolTipService.SetToolTip(recBar, tip);
                Grid.SetColumn(recBar, h);
                Grid.SetRow(recBar, 0);
                chart.Children.Add(recBar);
            }

            // Hour labels go in the second row under every third column, so a full day shows 0, 3,
            // 6 and so on up to 21.
            if (h % 3 == 0)
            {
                var label = new TextBlock
                {
                    Text = h.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = Res("LandeVioMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Grid.SetColumn(label, h);
                Grid.SetRow(label, 1);
                chart.Children.Add(label);
            }
        }

        stack.Children.Add(chart);
        return WrapCard(stack);
    }

    /// <summary>
    /// Builds one legend entry: a 10-pixel rounded swatch in the given brush followed by a small
    /// muted caption.
    /// </summary>
    private static StackPanel BuildLegendItem(string label, Brush brush)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = brush, VerticalAlignment = VerticalAlignment.Center });
        item.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Res("LandeVioMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        return item;
    }

    /// <summary>
    /// Ranks follow the order of store.TopProducts as supplied; this method does no sorting.
    /// </summary>
    private Border BuildTopProductsCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = "Топ товаров",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioTextBrush")
        });

        if (store.TopProducts.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет продаж за период.",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12
            });
            return WrapCard(stack);
        }

        var rank = 0;
        foreach (var p in store.TopProducts)
        {
            rank++;
            // There are four columns: badge, name, quantity and revenue. Only the name column
            // stretches and wraps, so a long product name makes the row taller instead of pushing
            // the numbers out.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The first rank gets a stronger accent tint (alpha 70) than the others (alpha 28),
            // which sets the leader apart.
            var rankBadge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = WithAlpha(Res("LandeVioAccentBrush"), rank == 1 ? (byte)70 : (byte)28),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = rank.ToString(CultureInfo.InvariantCulture),
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = Res("LandeVioAccentDarkBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            row.Children.Add(rankBadge);

            var nameText = new TextBlock
            {
                Text = p.Name,
                Foreground = Res("LandeVioTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            row.Children.Add(nameText);

            // Quantity and revenue are converted to double because FmtQty and FmtMoney take
            // double.
            var qtyText = new TextBlock
            {
                Text = FmtQty((double)p.Qty) + " ед",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(qtyText, 2);
            row.Children.Add(qtyText);

            var revText = new TextBlock
            {
                Text = FmtMoney((double)p.Revenue),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = Res("LandeVioAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(revText, 3);
            row.Children.Add(revText);

            stack.Children.Add(row);
        }

        return WrapCard(stack);
    }

    private Border BuildStaffCard(ErpAnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = "Сотрудники",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioTextBrush")
        });

        if (store.Staff.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет данных по сотрудникам за период.",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12
            });
            return WrapCard(stack);
        }

        // Staff are ordered by revenue, highest first, and equal revenue is broken by the higher
        // receipt count. The first row is therefore the leader.
        var ordered = store.Staff
            .OrderByDescending(s => s.Revenue)
            .ThenByDescending(s => s.Receipts)
            .ToList();

        for (var i = 0; i < ordered.Count; i++)
        {
            var s = ordered[i];
            // The leader highlight also needs revenue above zero, so when nobody sold anything no
            // row gets the «Лучший» badge or the green frame.
            var isTop = i == 0 && s.Revenue > 0;

            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameStack = new StackPanel { Spacing = 2 };
            var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            nameLine.Children.Add(new TextBlock
            {
                Text = s.Name,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Res("LandeVioTextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (isTop)
            {
                nameLine.Children.Add(MakeBadge("Лучший", "LandeVioSuccessBrush"));
            }
            nameStack.Children.Add(nameLine);

            var meta = $"чеков: {s.Receipts} · средний чек: {FmtMoney((double)s.AvgReceipt)}";
            // Receipts per visitor is optional and is appended only when a value is present. It
            // uses two decimals in invariant culture, so 1.5 shows as 1.50 whatever the system
            // locale.
            if (s.ReceiptsPerVisitor is decimal rpv)
            {
                meta += " · чеков/посетителя: " + rpv.ToString("0.00", CultureInfo.InvariantCulture);
            }
            nameStack.Children.Add(new TextBlock { Text = meta, Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(nameStack);

            var revText = new TextBlock
            {
                Text = FmtMoney((double)s.Revenue),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontSize = 16,
                Foreground = Res("LandeVioAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(revText, 1);
            row.Children.Add(revText);

            var rowBorder = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8)
            };
            // Besides its badge, the leader row gets a faint success-coloured background and a
            // 1-pixel border.
            if (isTop)
            {
                rowBorder.Background = WithAlpha(Res("LandeVioSuccessBrush"), 24);
                rowBorder.BorderBrush = Res("LandeVioSuccessBrush");
                rowBorder.BorderThickness = new Thickness(1);
            }

            stack.Children.Add(rowBorder);
        }

        return WrapCard(stack);
    }

    /// <summary>
    /// For the current store, this only switches to the pos panel. Any other store is opened in a
    /// separate process of the same application.
    /// </summary>
    private void OpenStorePos(Guid targetStoreId, string storeName)
    {
        if (targetStoreId == storeId)
        {
            ShowPanel("pos");
            ShowAction($"Это текущий магазин «{storeName}» — касса открыта.");
            return;
        }

        try
        {
            // The path of the running executable is reused to start the new instance. A blank
            // path, or one that does not exist on disk, stops the launch with a message.
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath) || !System.IO.File.Exists(exePath))
            {
                ShowAction("Не удалось определить путь к LANDEVIO для открытия магазина.");
                return;
            }

            // UseShellExecute must be false for the Environment entries set below to reach the
            // child process. The working directory falls back to the current one when the
            // executable's folder cannot be determined.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = false,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory
            };
            // The child receives the business id and store id as environment variables. The store
            // name is added only when it is not blank.
            startInfo.Environment["LANDEVIO_BUSINESS_ID"] = businessId.ToString();
            startInfo.Environment["LANDEVIO_STORE_ID"] = targetStoreId.ToString();
            if (!string.IsNullOrWhiteSpace(storeName))
            {
                startInfo.Environment["LANDEVIO_STORE_NAME"] = storeName;
            }

            // Process.Start does not wait for the new window, so the status message is shown while
            // the other instance is still starting.
            System.Diagnostics.Process.Start(startInfo);
            ShowAction($"Открываю магазин «{storeName}» в новом окне LANDEVIO…");
        }
        catch (Exception ex)
        {
            // Any failure to start is reported to the user with the exception message and not
            // rethrown.
            ShowAction($"Не удалось открыть магазин: {ex.Message}");
        }
    }
}

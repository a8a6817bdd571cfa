/*
 * Starts a return from already paid sales in two ways. ReturnFromSalesHistory_Click takes the
 * receipt selected in SalesHistoryList and opens a dialog with one quantity box per sale line.
 * StartReturnFromHistoryAsync lists refundable sale lines from every sale in completedSales,
 * newest first, and asks for a quantity for the one picked. Both check the return feature flag and
 * the user's role first. Both read RefundableRemaining to bound quantities and hand each accepted
 * line to AddReturnFromHistory, which adds it to the current check; the status message then
 * prompts the user to pay to complete the return.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Sales;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ReturnFromSalesHistory_Click(object sender, RoutedEventArgs e)
    {
        // The guards run in a fixed order: feature flag, role, selection, then line count. Each
        // one shows a status message and leaves the check untouched.
        if (!returnFeatureEnabled)
        {
            ShowAction("Возвраты скрыты в настройках администратора.");
            return;
        }

        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role))
        {
            ShowAction("Возврат недоступен для этой роли.");
            return;
        }

        if (SalesHistoryList.SelectedItem is not SaleSummaryRow summary)
        {
            ShowAction("Выберите чек в списке, чтобы оформить возврат.");
            return;
        }

        // Only lines of kind Sale are offered; lines of any other kind on the receipt are skipped.
        var lines = summary.Sale.Lines.Where(l => l.Kind == SaleLineKind.Sale).ToList();
        if (lines.Count == 0)
        {
            ShowAction("В этом чеке нет позиций для возврата.");
            return;
        }

        var panel = new StackPanel { Spacing = 10, Width = 480 };
        panel.Children.Add(new TextBlock
        {
            Text = "Укажите количество к возврату по каждой позиции (0 — не возвращать). Нельзя вернуть больше, чем осталось доступно.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 94, 113, 107))
        });

        var inputs = new List<(SaleLine Line, TextBox Box, decimal Remaining)>();
        foreach (var line in lines)
        {
            var remaining = RefundableRemaining(line);
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The label shows what was returned before: for example, 5 sold with 3 remaining shows
            // 2 already returned.
            var alreadyReturned = line.Quantity - remaining;
            var label = new TextBlock
            {
                Text = remaining > 0
                    ? $"{line.ProductNameRu} · продано {line.Quantity:0.###} {SaleLineUnitDisplay(line)} · доступно к возврату {remaining:0.###}" +
                      (alreadyReturned > 0 ? $" (уже возвращено {alreadyReturned:0.###})" : string.Empty)
                    : line.ProductNameRu + " · возвращено полностью",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.WrapWholeWords
            };
            // When nothing remains, the box is disabled and stays at "0", so the loop after the
            // dialog skips that line.
            var box = new TextBox { Text = "0", Width = 90, IsEnabled = remaining > 0 };
            Grid.SetColumn(box, 1);
            row.Children.Add(label);
            row.Children.Add(box);
            panel.Children.Add(row);
            inputs.Add((line, box, remaining));
        }

        var dialog = new ContentDialog
        {
            Title = $"Возврат по чеку от {summary.Sale.CompletedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm}",
            Content = new ScrollViewer { Content = panel, MaxHeight = 420 },
            PrimaryButtonText = "В чек возврата",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Closing or cancelling the dialog exits silently, with no status message.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var added = 0;
        var clamped = false;
        foreach (var (line, box, remaining) in inputs)
        {
            // Typed values are not checked while the dialog is open, so the bound is applied here.
            // Zero or negative input is skipped. A value above the remaining amount is cut down:
            // with 3 remaining, typing 5 adds 3 and sets clamped so the message can mention it.
            var quantity = ParseDecimal(box.Text);
            if (quantity <= 0 || remaining <= 0) continue;
            if (quantity > remaining)
            {
                quantity = remaining;
                clamped = true;
            }

            // Only lines that AddReturnFromHistory accepts are counted.
            if (AddReturnFromHistory(summary.Sale, line, quantity))
            {
                added++;
            }
        }

        // If nothing was added, the view stays on the history panel.
        if (added == 0)
        {
            ShowAction("Возврат не оформлен: не указано доступное количество ни по одной позиции.");
            return;
        }

        // Switches to the "pos" panel and refreshes so the new return lines are visible in the
        // check.
        ShowPanel("pos");
        RefreshAll(null);
        ShowAction($"В чек добавлено возвратов: {added}{(clamped ? " (количество ограничено доступным к возврату)" : string.Empty)}. Проведите оплату (Enter) для оформления.");
    }

    private async Task StartReturnFromHistoryAsync()
    {
        if (!returnFeatureEnabled)
        {
            ShowAction("Возвраты скрыты в настройках администратора.");
            return;
        }

        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role))
        {
            ShowAction("Возврат недоступен для этой роли.");
            return;
        }

        if (completedSales.Count == 0)
        {
            ShowAction("Возврат невозможен: в истории пока нет оплаченных чеков.");
            return;
        }

        // Takes sales newest first and flattens their Sale-kind lines into rows with the remaining
        // amount. Rows with nothing left are dropped, so the list only offers lines that can still
        // be returned.
        var rows = completedSales
            .OrderByDescending(sale => sale.CompletedAtUtc)
            .SelectMany(sale => sale.Lines
                .Where(line => line.Kind == SaleLineKind.Sale)
                .Select(line => new SaleHistoryRow(sale, line, RefundableRemaining(line))))
            .Where(row => row.RemainingQuantity > 0)
            .ToList();
        if (rows.Count == 0)
        {
            ShowAction("Возврат невозможен: в истории нет доступных к возврату строк продажи.");
            return;
        }

        var list = new ListView
        {
            ItemsSource = rows,
            SelectionMode = ListViewSelectionMode.Single,
            Height = 360,
            DisplayMemberPath = "DisplayText"
        };
        // Preselects the first row once the list has loaded, so the user can press the primary
        // button at once.
        list.Loaded += (_, _) => list.SelectedIndex = 0;

        var dialog = new ContentDialog
        {
            Title = "Выберите продажу для возврата",
            Content = list,
            PrimaryButtonText = "Возврат",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Возврат отменен.");
            return;
        }

        // If the selection is empty when the dialog closes, the first row is used.
        var selected = list.SelectedItem as SaleHistoryRow ?? rows.FirstOrDefault();
        if (selected is null)
        {
            ShowAction("Возврат отменен.");
            return;
        }

        // A null or non-positive quantity counts as a cancel. Unlike the click handler, this path
        // does not switch panels or refresh after adding.
        var quantity = await AskReturnQuantityAsync(selected);
        if (quantity.HasValue && quantity.Value > 0)
        {
            AddReturnFromHistory(selected.Sale, selected.Line, quantity.Value);
        }
        else
        {
            ShowAction("Возврат отменен.");
        }
    }
}

/*
 * Builds and drives the network panels of the main window: replenishment cards whose ticked lines
 * are sent to the server per store in batches, a chain-wide stock search shown as one card per
 * product name, and a single-price editor with a store list, a product picker and editable price
 * rows. The panels share state through lists of created controls (erpReplenishChecks,
 * erpPriceStoreChecks, erpPriceItems). Later steps read those lists instead of the visual tree.
 * Each network action awaits EnsureErpAuthAsync before calling syncClient. Failures from the sync
 * client are caught and shown in a status text or through ShowAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Erp;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one card per store, with one row per suggested line: a tick box, the name with an
    /// urgency badge and stock figures, and the suggested quantity. Each tick box is appended to
    /// erpReplenishChecks together with its store id and line. This method only appends to that
    /// list and never clears it.
    /// </summary>
    Border BuildReplenishStoreCard(ReplenishmentStoreDto store)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = store.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 15, Foreground = Res("LandeVioTextBrush") });

        foreach (var line in store.Lines)
        {
            var row = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Lines start ticked. Toggling any box recounts the selection so the send button's
            // label and enabled state stay current.
            var check = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Top, MinWidth = 0 };
            check.Checked += (_, _) => UpdateReplenishApplyState();
            check.Unchecked += (_, _) => UpdateReplenishApplyState();
            // The tuple ties the visual box to its store and line, so ApplyReplenishmentAsync can
            // rebuild the selection without walking the UI.
            erpReplenishChecks.Add((check, store.StoreId, line));
            Grid.SetColumn(check, 0);
            row.Children.Add(check);

            var names = new StackPanel { Spacing = 4 };
            names.Children.Add(new TextBlock { Text = line.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap });
            var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Both the badge text and its brush are derived from the same line.Priority.
            meta.Children.Add(MakeBadge(UrgencyLabel(line.Priority), UrgencyBrush(line.Priority)));
            // Stock values are decimals, cast to double only for FmtQty formatting.
            meta.Children.Add(new TextBlock { Text = "в магазине " + FmtQty((double)line.StoreStock) + " · на складе " + FmtQty((double)line.WarehouseStock), Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            names.Children.Add(meta);
            Grid.SetColumn(names, 1);
            row.Children.Add(names);

            var qty = new TextBlock { Text = FmtQty((double)line.SuggestQtyBase) + " ед", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res("LandeVioAccentDarkBrush"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            panel.Children.Add(row);
        }

        return WrapCard(panel);
    }

    /// <summary>
    /// Counts only lines that are ticked and have a positive suggested quantity. For example, three
    /// ticked lines with quantities 5, 0 and 2 give a count of 2 and the label "Отправить (2)".
    /// Ticked zero-quantity lines never enable the button.
    /// </summary>
    void UpdateReplenishApplyState()
    {
        if (erpReplenishApplyButton is null) return;
        int count = erpReplenishChecks.Count(x => x.Check.IsChecked == true && x.Line.SuggestQtyBase > 0m);
        erpReplenishApplyButton.IsEnabled = count > 0;
        erpReplenishApplyButton.Content = count > 0 ? $"Отправить ({count})" : "Отправить";
    }

    async Task ApplyReplenishmentAsync()
    {
        // Does nothing until the send button exists and chain data (erpChain) has been loaded.
        if (erpReplenishApplyButton is null || erpChain is null) return;

        // Не блокируем UI надолго: проверяем вход так же, как остальные действия со склада.
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Нужен вход на сервер. Проверьте Настройки — синхронизации.");
            return;
        }

        // Disabled for the whole send. The finally block re-enables it and then recounts, so it
        // can end up disabled again if nothing sendable remains ticked.
        erpReplenishApplyButton.IsEnabled = false;
        // Upper bound on lines per server call; each store's lines are split into chunks of this
        // size.
        const int batchSize = 200;
        try
        {
            // Группируем выбранные позиции по магазину и отправляем батчами
            var byStore = erpReplenishChecks
                .Where(x => x.Check.IsChecked == true && x.Line.SuggestQtyBase > 0m)
                .GroupBy(x => x.StoreId)
                .ToList();

            // The filter matches UpdateReplenishApplyState, so the number on the button equals the
            // number of lines considered here.
            if (byStore.Count == 0)
            {
                ShowAction("Выберите позиции к отправке.");
                return;
            }

            int total = 0;
            int applied = 0;
            foreach (var grp in byStore)
            {
                var storeId = grp.Key;
                // Each ticked line becomes an apply item carrying the suggested base quantity and
                // the line's price as ExpectedPrice.
                var items = grp.Select(x => new ReplenishmentApplyLine
                {
                    ProductId = x.Line.ProductId,
                    Quantity = x.Line.SuggestQtyBase,
                    ExpectedPrice = x.Line.Price
                }).ToArray();

                // total counts the lines selected for sending. applied sums the counts the server
                // returns per chunk. The two can differ, and the message reports both.
                total += items.Length;

                for (int i = 0; i < items.Length; i += batchSize)
                {
                    // Range slicing yields consecutive chunks. For example, 450 items give 0..200,
                    // 200..400 and 400..450. Chunks go out one after another; if one throws,
                    // earlier chunks are already sent and control jumps to the catch block.
                    var chunk = items[i..Math.Min(i + batchSize, items.Length)];
                    // Passed CancellationToken.None, so the send cannot be cancelled from here.
                    var count = await syncClient.ApplyReplenishmentAsync(storeId, chunk, CancellationToken.None);
                    applied += count;
                }
            }

            // A zero applied count, even when lines were sent, is reported as the cashiers already
            // being up to date.
            if (applied > 0)
            {
                ShowAction($"Отправлено: {applied} из {total}. Изменения применяются у кассиров в течение ~1–2 минут.");
            }
            else
            {
                ShowAction("Кассиры уже в актуальном состоянии.");
            }
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось отправить распределение: " + ex.Message);
        }
        finally
        {
            erpReplenishApplyButton.IsEnabled = true;
            UpdateReplenishApplyState();
        }
    }

    // ---------------- Сеть : поиск товаров по всей сети ----------------

    async Task SearchChainStockAsync()
    {
        // Searches stock for a product name across all stores of the chain and renders the
        // matches.
        if (erpSearchBox is null || erpSearchStatus is null || erpSearchResults is null) return;

        var query = erpSearchBox.Text?.Trim() ?? string.Empty;
        // Queries shorter than two characters after trimming only show a warning. Earlier results
        // stay on screen.
        if (query.Length < 2)
        {
            erpSearchStatus.Foreground = Res("LandeVioWarnBrush");
            erpSearchStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        // Old results are cleared before the auth check, so a failed login leaves the results area
        // empty.
        erpSearchResults.Children.Clear();
        erpSearchStatus.Visibility = Visibility.Visible;
        erpSearchStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpSearchStatus.Text = "Ищем по сети…";

        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpSearchStatus.Foreground = Res("LandeVioWarnBrush");
                erpSearchStatus.Text = "Нужен вход на сервер, чтобы искать по сети.";
                return;
            }

            // Asks the server for at most 60 matching stock rows.
            var results = await syncClient.SearchChainStockAsync(query, 60, CancellationToken.None);
            RenderStockSearch(results);
        }
        catch (Exception ex)
        {
            erpSearchStatus.Foreground = Res("LandeVioDangerBrush");
            erpSearchStatus.Text = "Не удалось выполнить поиск: " + ex.Message;
        }
    }

    /// <summary>
    /// Replaces the results area with one card per product name. Cards are sorted by name, and each
    /// card's rows are sorted by quantity, largest first.
    /// </summary>
    void RenderStockSearch(IReadOnlyList<StockSearchItemDto> results)
    {
        if (erpSearchResults is null || erpSearchStatus is null) return;
        erpSearchResults.Children.Clear();

        // With no rows, the status text carries the "nothing found" message. Otherwise the status
        // is hidden below.
        if (results.Count == 0)
        {
            erpSearchStatus.Visibility = Visibility.Visible;
            erpSearchStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpSearchStatus.Text = "Ничего не найдено по этому запросу.";
            return;
        }

        erpSearchStatus.Visibility = Visibility.Collapsed;

        // Группируем по товару, чтобы было видно, в каких магазинах он есть и сколько штук.
        foreach (var group in results.GroupBy(r => r.Name).OrderBy(g => g.Key))
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 15,
                Foreground = Res("LandeVioTextBrush")
            });

            foreach (var r in group.OrderByDescending(x => x.QuantityBase))
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var storeCell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                // IsWarehouse picks both the badge label and the resource key of its brush.
                storeCell.Children.Add(MakeBadge(IsWarehouse(r.StoreType) ? "Склад" : "Магазин", IsWarehouse(r.StoreType) ? "LandeVioInfoBrush" : "LandeVioAccentBrush"));
                storeCell.Children.Add(new TextBlock { Text = r.StoreName, Foreground = Res("LandeVioTextBrush"), VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(storeCell, 0);
                row.Children.Add(storeCell);

                var qty = new TextBlock
                {
                    Text = FmtQty((double)r.QuantityBase) + " ед",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = r.QuantityBase > 0m ? Res("LandeVioAccentDarkBrush") : Res("LandeVioMutedTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(qty, 1);
                row.Children.Add(qty);

                var exp = new TextBlock
                {
                    Text = r.NearestExpiry is null ? "—" : $"до {r.NearestExpiry.Value:dd.MM.yyyy}",
                    Foreground = Res("LandeVioMutedTextBrush"),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(exp, 2);
                row.Children.Add(exp);

                panel.Children.Add(row);
            }

            erpSearchResults.Children.Add(WrapCard(panel));
        }
    }

    // ---------------- Сеть : единая цена ----------------

    void PopulatePriceStores()
    {
        // Rebuilds the store tick list for the single-price editor from erpChain.Stores, keeping
        // earlier choices.
        if (erpPriceStoresPanel is null) return;

        // Сохраняем текущий выбор между обновлениями панели
        var selected = erpPriceStoreChecks.Where(x => x.Check.IsChecked == true).Select(x => x.StoreId).ToHashSet();
        var shown = erpPriceStoreChecks.Select(x => x.StoreId).ToHashSet();
        erpPriceStoresPanel.Children.Clear();
        erpPriceStoreChecks.Clear();

        // With no chain loaded, or no stores in it, only a hint text is shown and
        // erpPriceStoreChecks stays empty.
        var stores = erpChain?.Stores ?? Array.Empty<ChainStoreSummaryDto>();
        if (stores.Count == 0)
        {
            erpPriceStoresPanel.Children.Add(new TextBlock { Text = "Нет магазинов. Загрузите сеть на вкладке «Сеть».", Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12 });
            return;
        }

        foreach (var s in stores)
        {
            // A store shown before the rebuild keeps its tick, checked or unchecked; a new store
            // starts checked unless it is a warehouse.
            var check = new CheckBox { Content = s.Name + " (" + (IsWarehouse(s.Type) ? "склад" : "магазин") + ")", IsChecked = shown.Contains(s.StoreId) ? selected.Contains(s.StoreId) : !IsWarehouse(s.Type) };
            erpPriceStoreChecks.Add((check, s.StoreId));
            erpPriceStoresPanel.Children.Add(check);
        }
    }

    /// <summary>
    /// Finds products for the price list by reusing the chain stock search, then offers them in a
    /// picker.
    /// </summary>
    async Task SearchPriceProductsAsync()
    {
        if (erpPriceSearchBox is null || erpPriceStatus is null) return;

        var query = erpPriceSearchBox.Text?.Trim() ?? string.Empty;
        if (query.Length < 2)
        {
            erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
            erpPriceStatus.Text = "Введите хотя бы 2 символа названия товара.";
            return;
        }

        erpPriceStatus.Visibility = Visibility.Visible;
        erpPriceStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpPriceStatus.Text = "Ищем товары…";

        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы искать товары.";
                return;
            }

            // The stock search returns one row per store, so rows are collapsed by ProductId. The
            // name comes from the first row, and the list is capped at CatalogPageSize products.
            var results = await syncClient.SearchChainStockAsync(query, 40, CancellationToken.None);
            var products = results
                .GroupBy(r => r.ProductId)
                .Select(g => (g.Key, g.First().Name))
                .Take(CatalogPageSize)
                .ToList();

            if (products.Count == 0)
            {
                erpPriceStatus.Foreground = Res("LandeVioMutedTextBrush");
                erpPriceStatus.Text = "Ничего не найдено. Уточните запрос.";
                return;
            }

            erpPriceStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpPriceStatus.Text = "Нажмите на товар, чтобы добавить его в список цен.";
            ShowPriceProductPicker(products);
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = Res("LandeVioDangerBrush");
            erpPriceStatus.Text = "Не удалось найти товары: " + ex.Message;
        }
    }

    /// <summary>
    /// Although marked async, the only await is on an already completed task, so the method runs
    /// synchronously. Each call creates a new picker container.
    /// </summary>
    async void ShowPriceProductPicker(IReadOnlyList<(Guid ProductId, string Name)> products)
    {
        // Используем отдельную панель под списком цен как выпадающий список поиска.
        if (erpPriceStatus is null) return;

        var pickerBox = new ComboBox
        {
            PlaceholderText = "Выберите товар, чтобы добавить",
            DisplayMemberPath = "Name",
            ItemsSource = products.Select(p => new { p.ProductId, p.Name }).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var addButton = new Button { Content = "Добавить" };
        addButton.Click += (_, _) =>
        {
            // The pattern test binds before the comparison with false, so the handler returns when
            // nothing is selected.
            if (pickerBox.SelectedItem is { } item == false) return;
            // Резервный путь через reflection, т.к. anonymous type
            foreach (var p in products.Where(x => x.ProductId.ToString() == ((dynamic)pickerBox.SelectedItem).ProductId.ToString()))
            {
                AddPriceLine(p.ProductId, p.Name);
            }
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stack.Children.Add(pickerBox);
        stack.Children.Add(addButton);

        // Временный блок под списком — показываем рядом со статусом
        erpPriceStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpPriceStatus.Text = "Выбранный товар будет добавлен внизу списка цен.";

        var container = new StackPanel { Spacing = 8 };
        container.Children.Add(stack);

        // The picker is inserted only when the search box's parent is a StackPanel. If the status
        // text is not in that parent, IndexOf returns -1 and the picker lands at index 0.
        var parent = erpPriceSearchBox?.Parent as StackPanel;
        if (parent is not null)
        {
            // Кладём picker сразу под строкой поиска
            var idx = parent.Children.IndexOf(erpPriceStatus) + 1;
            parent.Children.Insert(idx, container);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Adds a price row with the product name, a 120-pixel price box and a remove button. A product
    /// already in erpPriceItems is refused with a message.
    /// </summary>
    void AddPriceLine(Guid productId, string name)
    {
        if (erpPriceLinesPanel is null) return;
        if (erpPriceItems.Any(x => x.ProductId == productId))
        {
            ShowAction($"«{name}» уже в списке цен.");
            return;
        }

        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new TextBlock { Text = name, Foreground = Res("LandeVioTextBrush"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

        var priceBox = new TextBox { PlaceholderText = "Цена, TJS", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(priceBox, 1);
        row.Children.Add(priceBox);

        var removeBtn = new Button { Content = "✕", Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(removeBtn, 2);
        row.Children.Add(removeBtn);

        // The list keeps the TextBox itself, so the typed price can be read later together with
        // its product id.
        erpPriceItems.Add((productId, name, priceBox));
        erpPriceLinesPanel.Children.Add(row);

        // Removing deletes the row from the panel and every list entry with this product id,
        // keeping the panel and the list in step.
        removeBtn.Click += (_, _) =>
        {
            erpPriceLinesPanel.Children.Remove(row);
            erpPriceItems.RemoveAll(x => x.ProductId == productId);
        };
    }

}

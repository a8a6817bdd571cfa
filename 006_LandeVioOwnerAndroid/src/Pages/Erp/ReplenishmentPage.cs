/*
 * Builds a screen that suggests stock transfers from a warehouse to stores and sends the lines the
 * user checks. LoadAsync starts the section and calls LoadWarehousesAsync. That method gets the
 * store list from cache and network, keeps the enabled warehouses and resolves which one is
 * selected. LoadPlanAsync then fetches that warehouse's plan and hands it to RenderPlan, which
 * builds a checkbox for every line and records it in lineRows. SendAsync reads those checkboxes,
 * posts the chosen lines and, on success, reloads the whole page.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls.Shapes;

namespace LandeVio.Owner.Android.Pages.Erp;

// Пополнение магазинов со склада: склад предлагает, что и куда отправить,
// продавец проверяет позиции и отправляет выбранные перемещениями.
public sealed class ReplenishmentPage : OwnerSectionPage
{
    /// <summary>
    /// Sent as the days query parameter of the plan request.
    /// </summary>
    private const int WindowDays = 90;

    private readonly VerticalStackLayout planHost = new() { Spacing = 10 };
    /// <summary>
    /// Holds the lines of the most recently rendered plan, each paired with its checkbox;
    /// RenderPlan refills it and SendAsync reads it.
    /// </summary>
    private readonly List<(Guid StoreId, Guid ProductId, decimal Qty, CheckBox Check)> lineRows = new();
    private List<StoreRow> warehouses = new();
    /// <summary>
    /// Null until the user picks a warehouse or the only warehouse is chosen automatically; it is
    /// kept across reloads, so the choice survives a refresh.
    /// </summary>
    private Guid? selectedWarehouseId;

    public ReplenishmentPage() : base("Пополнение со склада") { }

    /// <summary>
    /// An open bottom sheet is closed first; the page's normal back handling runs only if no sheet
    /// was dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Склад предложит, что и куда отправить");
        body.Children.Add(planHost);
        await LoadWarehousesAsync(useCacheFirst);
    }

    private async Task LoadWarehousesAsync(bool useCacheFirst)
    {
        planHost.Children.Clear();
        planHost.Children.Add(SkeletonView.SkeletonList(3));

        List<StoreRow>? stores = null;
        // With useCacheFirst the cached list is only a starting value; any non-null network result
        // replaces it.
        if (useCacheFirst) stores = TryReadCachedStores();
        try
        {
            var fresh = await api.GetAsync<List<StoreRow>>("/api/erp/stores");
            if (fresh is not null)
            {
                stores = fresh;
                // A successful fetch refreshes the cache used by later cache-first loads and by
                // the fallback below.
                localStore.SetCache("erp_stores", System.Text.Json.JsonSerializer.Serialize(fresh, ApiClient.JsonOptions));
            }
        }
        catch { }
        // Reached when the network failed or returned null; if the cache was skipped earlier it is
        // read now, and if that also fails stores stays null.
        stores ??= TryReadCachedStores();

        // Type is matched case-insensitively and disabled warehouses are dropped; a null store
        // list yields an empty list and the "not found" view.
        warehouses = stores?.Where(x => string.Equals(x.Type, "warehouse", StringComparison.OrdinalIgnoreCase) && x.IsEnabled).ToList() ?? new List<StoreRow>();
        planHost.Children.Clear();
        if (warehouses.Count == 0)
        {
            planHost.Children.Add(new EmptyStateView(Icons.LocalShipping, "Склад не найден. Добавьте склад в разделе «Магазины и склады».", null, null, Theme.AccentIndigo, Theme.AccentIndigoSoft));
            return;
        }

        // An existing selection is kept as is; otherwise one warehouse is selected automatically,
        // and with several the user must pick.
        selectedWarehouseId ??= warehouses.Count == 1 ? warehouses[0].Id : null;
        // The picker appears only when there is more than one warehouse to choose from.
        if (warehouses.Count > 1) planHost.Children.Add(WarehousePicker());

        if (selectedWarehouseId is { } wid) await LoadPlanAsync(wid, useCacheFirst);
        else planHost.Children.Add(UI.Muted("Выберите склад для расчёта пополнения."));
    }

    private List<StoreRow>? TryReadCachedStores()
    {
        var cached = localStore.GetCache("erp_stores");
        if (string.IsNullOrWhiteSpace(cached)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<List<StoreRow>>(cached, ApiClient.JsonOptions); }
        catch { return null; }
    }

    /// <summary>
    /// Builds a button for each warehouse and highlights the selected one. Clicking a different
    /// warehouse stores it and reloads everything from the network, while clicking the current one
    /// does nothing.
    /// </summary>
    private View WarehousePicker()
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var warehouse in warehouses)
        {
            var isSelected = warehouse.Id == selectedWarehouseId;
            var button = UI.SoftButton(warehouse.Name);
            button.HeightRequest = 44;
            button.FontSize = 13;
            if (isSelected)
            {
                button.BackgroundColor = Theme.Primary;
                button.TextColor = Colors.White;
            }
            button.Clicked += async (_, _) =>
            {
                if (selectedWarehouseId == warehouse.Id) return;
                selectedWarehouseId = warehouse.Id;
                await LoadWarehousesAsync(useCacheFirst: false);
            };
            row.Children.Add(button);
        }
        return new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = row };
    }

    private async Task LoadPlanAsync(Guid warehouseId, bool useCacheFirst)
    {
        var resultHost = new VerticalStackLayout { Spacing = 10 };
        // Added below the picker so the picker stays visible while this warehouse's plan loads.
        planHost.Children.Add(resultHost);

        // Each warehouse caches its own plan, keyed by its id.
        var cacheKey = $"erp_replenishment_{warehouseId}";
        resultHost.Children.Add(SkeletonView.SkeletonList(4));
        // Tracks whether any plan, cached or fresh, is on screen; it chooses the status wording
        // and decides whether the retry view is shown.
        var rendered = false;

        if (useCacheFirst)
        {
            var cached = localStore.GetCache(cacheKey);
            if (!string.IsNullOrWhiteSpace(cached))
            {
                try
                {
                    // A cached entry that fails to deserialize is ignored by the empty catch, and
                    // loading goes on to the network.
                    var cachedPlan = System.Text.Json.JsonSerializer.Deserialize<ReplenishmentPlanRow>(cached, ApiClient.JsonOptions);
                    if (cachedPlan is not null)
                    {
                        rendered = true;
                        RenderPlan(warehouseId, cachedPlan, resultHost);
                        SetStatus("Показаны сохранённые данные. Обновляем...");
                    }
                }
                catch { }
            }
        }

        try
        {
            // Built through api.AuthorizedRequest but sent with the shared ApiClient.Http client,
            // with the 90-day window in the query.
            using var request = api.AuthorizedRequest(HttpMethod.Get, $"/api/erp/replenishment?warehouseId={warehouseId}&days={WindowDays}");
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // The raw response text is cached before parsing, so the cache holds exactly what
                // the server returned.
                localStore.SetCache(cacheKey, json);
                var plan = System.Text.Json.JsonSerializer.Deserialize<ReplenishmentPlanRow>(json, ApiClient.JsonOptions);
                if (plan is not null)
                {
                    rendered = true;
                    RenderPlan(warehouseId, plan, resultHost);
                    SetStatus("Данные обновлены.");
                    // Returns early so the failure handling below is skipped.
                    return;
                }
            }
            else if (rendered) SetStatus("Не удалось обновить — показаны сохранённые данные.");
            else SetStatus(await Formats.ReadErrorAsync(response, "Не удалось загрузить пополнение."));
        }
        catch (Exception) { SetStatus(rendered ? "Нет связи — показаны сохранённые данные." : "Нет связи с сервером. Проверьте подключение."); }

        // Only when nothing was drawn is the skeleton replaced by a retry view, whose button
        // rebuilds the whole section without cache.
        if (!rendered)
        {
            resultHost.Children.Clear();
            resultHost.Children.Add(new EmptyStateView(Icons.Sync, "Не удалось загрузить пополнение. Проверьте подключение.", "Повторить", () => LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft));
        }
    }

    private void RenderPlan(Guid warehouseId, ReplenishmentPlanRow plan, VerticalStackLayout host)
    {
        // If the user switched warehouses while this request was running, the stale plan is
        // dropped so that it does not replace lineRows for the newly selected warehouse.
        if (warehouseId != selectedWarehouseId) return;
        // Clearing lineRows here stops a cached render followed by a fresh render from leaving
        // duplicate entries.
        lineRows.Clear();
        host.Children.Clear();

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        // The tiles show the server's summary counts, not counts recomputed from the lines.
        grid.Add(new MetricTile("Магазинов в плане", plan.Summary.StoreCount.ToString(), symbol: Icons.Store, accent: Theme.AccentTeal, softBack: Theme.AccentTealSoft), 0, 0);
        grid.Add(new MetricTile("Позиций", plan.Summary.LineCount.ToString(), symbol: Icons.Assignment, accent: Theme.AccentIndigo, softBack: Theme.AccentIndigoSoft), 1, 0);
        host.Children.Add(grid);

        // Stores without lines are skipped; if none remain, no send button is added.
        var storeGroups = plan.Stores.Where(p => p.Lines.Count > 0).ToList();
        if (storeGroups.Count == 0)
        {
            host.Children.Add(new EmptyStateView(Icons.CheckCircle, "Все магазины обеспечены — пополнение пока не требуется.", null, null, Theme.AccentEmerald, Theme.AccentEmeraldSoft));
            return;
        }

        foreach (var storeGroup in storeGroups)
        {
            host.Children.Add(BuildStoreGroup(storeGroup));
        }

        var send = UI.PrimaryButton("Отправить выбранное");
        // The handler captures this render's warehouseId; errors thrown by SendAsync outside its
        // own catch are reported here.
        send.Clicked += async (_, _) =>
        {
            try { await SendAsync(warehouseId, send); }
            catch (Exception ex) { SetStatus("Пополнение не отправлено: " + Formats.Friendly(ex)); }
        };
        host.Children.Add(send);
    }

    private View BuildStoreGroup(ReplenishmentStoreRow store)
    {
        var linesHost = new VerticalStackLayout { Spacing = 8 };
        foreach (var line in store.Lines)
        {
            // Critical and High lines start checked. A line whose suggested quantity is zero or
            // less is disabled but may still be checked, which SendAsync filters out.
            var check = new CheckBox
            {
                IsChecked = line.Priority is "Critical" or "High",
                IsEnabled = line.SuggestQtyBase > 0,
                Color = Theme.Primary,
            };
            // Entries are added in the same order as the rows shown on screen.
            lineRows.Add((store.StoreId, line.ProductId, line.SuggestQtyBase, check));
            linesHost.Children.Add(BuildLineRow(line, check));
        }

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        header.Add(UI.TitleWithIcon(Icons.Store, Theme.AccentTeal, Theme.AccentTealSoft, store.Name), 0, 0);
        // The count covers every line of the store, including disabled ones.
        var countBadge = Badge.Neutral($"{store.Lines.Count} поз.");
        countBadge.VerticalOptions = LayoutOptions.Center;
        header.Add(countBadge, 1, 0);

        return UI.Card(new VerticalStackLayout { Spacing = 10, Children = { header, linesHost } });
    }

    private static View BuildLineRow(ReplenishmentLineRow line, CheckBox check)
    {
        var textHost = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
        };
        var nameLabel = new Label { Text = line.Name, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation };
        nameLabel.VerticalOptions = LayoutOptions.Center;
        textHost.Add(nameLabel, 0, 0);
        textHost.Add(PriorityBadge(line.Priority), 1, 0);

        var column = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        column.Children.Add(textHost);
        column.Children.Add(new Label
        {
            Text = $"отправить {line.SuggestQtyBase:0.###} · в магазине {line.StoreStock:0.###} · на складе {line.WarehouseStock:0.###}",
            FontSize = 13,
            TextColor = Theme.TextSecondary,
            LineBreakMode = LineBreakMode.WordWrap,
        });

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
        };
        check.VerticalOptions = LayoutOptions.Center;
        grid.Add(check, 0, 0);
        grid.Add(column, 1, 0);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 56,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = grid,
        };
    }

    /// <summary>
    /// Priority strings are matched case-sensitively; any other value, null included, shows the
    /// low-priority badge.
    /// </summary>
    private static Badge PriorityBadge(string priority) => priority switch
    {
        "Critical" => Badge.Danger("Критично"),
        "High" => Badge.Warning("Важно"),
        "Medium" => Badge.Teal("Средне"),
        _ => Badge.Neutral("Низкий"),
    };

    private async Task SendAsync(Guid warehouseId, Button send)
    {
        // The Qty > 0 test drops checked lines with no quantity, such as a High-priority line
        // whose suggestion is zero.
        var selected = lineRows.Where(x => x.Check.IsChecked && x.Qty > 0)
            .Select(x => new ApplyReplenishmentTransferLineReq(x.StoreId, x.ProductId, x.Qty))
            .ToList();
        if (selected.Count == 0)
        {
            SetStatus("Выберите хотя бы одну позицию для отправки.");
            return;
        }

        // Disabled during the request to block repeat submits, and re-enabled in finally whatever
        // the outcome.
        send.IsEnabled = false;
        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/erp/replenishment/apply", new ApplyReplenishmentReq(warehouseId, selected));
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Пополнение не отправлено."));
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<ApplyReplenishmentRes>(ApiClient.JsonOptions);
            // The server's message is preferred; otherwise the transfer count is shown, and it
            // reads 0 when the body is empty.
            var message = !string.IsNullOrWhiteSpace(result?.Message) ? result!.Message : $"Создано перемещений: {result?.TransfersCreated ?? 0}.";
            SetStatus(message);
            await DisplayAlert("Пополнение отправлено", message, "Готово");
            // Reloads from the network so that the plan reflects the transfers just created.
            await LoadAsync(useCacheFirst: false);
        }
        catch (Exception ex) { SetStatus("Нет связи: пополнение доступно только онлайн. " + Formats.Friendly(ex)); }
        finally { send.IsEnabled = true; }
    }
}

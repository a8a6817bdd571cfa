/*
 * Lets the owner set new sale prices for chosen products and push them to several selected stores
 * in one request. LoadAsync builds a draft section and a store list, renders the draft, then loads
 * enabled stores, falling back to a cached list when the fresh fetch fails or returns null. Draft
 * items live in an in-memory list: adding goes through a product picker and a numeric prompt, and
 * every change re-renders the whole draft section. Sending needs at least one draft item and one
 * ticked store, and clears the draft only after a successful response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls;
using LandeVio.Owner.Android.Pages.Inventory;

namespace LandeVio.Owner.Android.Pages.Erp;

public sealed class PricePushPage : OwnerSectionPage
{
    /// <summary>
    /// Pairs each rendered store with its checkbox; LoadStoresAsync rebuilds it and SendAsync reads
    /// it to collect the ids of ticked stores.
    /// </summary>
    private readonly List<(StoreRow Store, CheckBox Check)> storeChecks = new();
    private readonly VerticalStackLayout draftHost;
    private readonly VerticalStackLayout storesHost;
    /// <summary>
    /// Holds at most one entry per product id, because AddDraftItemAsync removes any existing entry
    /// for that product before adding.
    /// </summary>
    private readonly List<DraftItem> draftItems = new();

    public PricePushPage() : base("Цены по сети")
    {
        draftHost = new VerticalStackLayout { Spacing = 8 };
        storesHost = new VerticalStackLayout { Spacing = 8 };
    }

    /// <summary>
    /// Back first closes an open bottom sheet; the page handles back normally only when nothing was
    /// dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed() =>
        BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Новая цена сразу в нескольких точках");
        body.Children.Add(draftHost);
        body.Children.Add(UI.TitleWithIcon(Icons.Store, Theme.AccentTeal, Theme.AccentTealSoft, "Куда отправить"));
        body.Children.Add(storesHost);

        RenderDraft();
        await LoadStoresAsync(useCacheFirst);
    }

    private async Task LoadStoresAsync(bool useCacheFirst)
    {
        // Clearing storeChecks together with the rows keeps checkboxes from an earlier load from
        // being sent.
        storesHost.Children.Clear();
        storeChecks.Clear();
        storesHost.Children.Add(SkeletonView.SkeletonList(3));

        List<StoreRow>? stores = null;

        // A malformed cache entry is ignored rather than failing the load.
        if (useCacheFirst)
        {
            var cached = localStore.GetCache("erp_stores");
            if (!string.IsNullOrWhiteSpace(cached))
            {
                try
                {
                    stores = JsonSerializer.Deserialize<List<StoreRow>>(cached, ApiClient.JsonOptions);
                }
                catch
                {
                    stores = null;
                }
            }
        }

        // Network errors are swallowed so any cached list still renders; a non-null response
        // replaces both the list and the cache.
        try
        {
            var fresh = await api.GetAsync<List<StoreRow>>("/api/erp/stores");
            if (fresh is not null)
            {
                stores = fresh;
                localStore.SetCache("erp_stores", JsonSerializer.Serialize(fresh, ApiClient.JsonOptions));
            }
        }
        catch
        {
        }

        storesHost.Children.Clear();
        // Disabled stores are dropped, so a null list and an all-disabled list both end in the
        // empty state with no checkboxes.
        var source = (stores ?? new List<StoreRow>()).Where(x => x.IsEnabled).ToList();
        if (source.Count == 0)
        {
            storesHost.Children.Add(new EmptyStateView(Icons.Store, "Точки не загружены. Проверьте подключение."));
            return;
        }

        foreach (var store in source)
        {
            var check = new CheckBox { IsChecked = false, Color = Theme.Primary };
            storeChecks.Add((store, check));
            // The type is compared case-insensitively; any other value, including null, is shown
            // as a shop.
            var warehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
            storesHost.Children.Add(new ListRow(store.Name, warehouse ? "Склад" : "Магазин",
                badge: check,
                trailing: new IconChip(warehouse ? Icons.LocalShipping : Icons.Store, warehouse ? Theme.AccentIndigo : Theme.AccentTeal,
                    warehouse ? Theme.AccentIndigoSoft : Theme.AccentTealSoft, iconFontSize: 18)));
        }
    }

    private void RenderDraft()
    {
        draftHost.Children.Clear();
        if (draftItems.Count == 0)
            draftHost.Children.Add(UI.Muted("Добавьте товары и новые цены."));
        else
            foreach (var item in draftItems)
            {
                var captured = item;
                var remove = UI.GhostCloseButton();
                // Removing deletes this exact record and rebuilds the section, which also
                // refreshes the count on the send button.
                remove.Clicked += (_, _) =>
                {
                    draftItems.Remove(captured);
                    RenderDraft();
                };
                draftHost.Children.Add(new ListRow(
                    captured.Name,
                    "Новая цена",
                    badge: new Avatar(captured.Name, 40),
                    trailing: new HorizontalStackLayout
                    {
                        Spacing = 4,
                        VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label
                            {
                                Text = Formats.MoneyText(captured.SalePrice),
                                FontAttributes = FontAttributes.Bold,
                                FontSize = 15,
                                TextColor = Theme.Primary,
                                VerticalOptions = LayoutOptions.Center,
                            },
                            remove,
                        },
                    }));
            }

        var add = UI.SoftButton("+ Товар и цена");
        // The picker callback starts AddDraftItemAsync without awaiting it; that method catches
        // its own errors and reports them through the status line.
        add.Clicked += (_, _) => Navigation.PushAsync(new ProductPickerPage(p => _ = AddDraftItemAsync(p)));
        draftHost.Children.Add(add);

        // The label shows the count when the section is rendered, for example "(2)" with two
        // items; every draft change calls RenderDraft, so it stays current.
        var send = UI.PrimaryButton($"Отправить ({draftItems.Count})");
        send.Clicked += async (_, _) =>
        {
            try
            {
                await SendAsync(send);
            }
            catch (Exception ex)
            {
                SetStatus("Цены не отправлены: " + Formats.Friendly(ex));
            }
        };
        draftHost.Children.Add(send);
    }

    private async Task AddDraftItemAsync(ProductDto product)
    {
        try
        {
            // The prompt is prefilled with the current price in invariant format, so 1250.5
            // becomes "1250.5" and 100 becomes "100".
            var current = Formats.PrimaryPrice(product);
            var input = await DisplayPromptAsync(
                "Новая цена",
                $"{product.NameRu}: укажите новую цену продажи (сейчас {Formats.MoneyText(current)}).",
                "Добавить", "Отмена", keyboard: Keyboard.Numeric,
                initialValue: current.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            // A null result means the prompt was cancelled, and the draft stays unchanged.
            if (input is null) return;

            // Unparsable, zero and negative prices are rejected.
            if (!Formats.TryParseDecimal(input, out var price) || price <= 0m)
            {
                SetStatus("Цена не принята.");
                return;
            }

            // Adding the same product again replaces its old price and moves it to the end of the
            // draft.
            draftItems.RemoveAll(x => x.ProductId == product.Id);
            draftItems.Add(new DraftItem(product.Id, product.NameRu, price));
            RenderDraft();
            SetStatus($"Добавлено: {product.NameRu} · {Formats.MoneyText(price)}.");
        }
        catch (Exception ex)
        {
            SetStatus("Товар не добавлен: " + Formats.Friendly(ex));
        }
    }

    private async Task SendAsync(Button send)
    {
        if (draftItems.Count == 0)
        {
            SetStatus("Добавьте хотя бы один товар с новой ценой.");
            return;
        }

        var targetStores = storeChecks.Where(x => x.Check.IsChecked).Select(x => x.Store.Id).ToList();
        if (targetStores.Count == 0)
        {
            SetStatus("Выберите хотя бы одну точку.");
            return;
        }

        // Disabling the button blocks a second send while the request runs; finally re-enables it
        // on every path.
        send.IsEnabled = false;
        try
        {
            var payload = new PricePushReq(
                targetStores,
                draftItems.Select(d => new PricePushItemReq(d.ProductId, d.SalePrice)).ToList()
            );

            using var response = await api.PostAsJsonRawAsync("/api/erp/price-push", payload);
            // On a non-success status the server's error text is shown and the draft is kept, so
            // the user can retry.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Цены не отправлены."));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<PricePushRes>(ApiClient.JsonOptions);
            // A missing result or total shows as 0; for example, a total of 6 with two ticked
            // stores reads "6 позиций в 2 точках".
            var msg = $"Цены обновлены: {result?.TotalApplied ?? 0} позиций в {targetStores.Count} точках.";
            SetStatus(msg);
            await DisplayAlert("Цены отправлены", msg, "Готово");
            // The draft is cleared only after the alert is dismissed.
            draftItems.Clear();
            RenderDraft();
        }
        catch (Exception ex)
        {
            SetStatus("Нет связи: цены доступны только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            send.IsEnabled = true;
        }
    }

    private sealed record DraftItem(Guid ProductId, string Name, decimal SalePrice);
}

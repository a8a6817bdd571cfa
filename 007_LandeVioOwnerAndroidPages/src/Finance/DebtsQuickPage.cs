/*
 * Shows the open customer debts, first from a locally cached JSON copy and then refreshed from the
 * server. Each time the page appears, LoadAsync runs the flow. It shows skeleton rows when nothing
 * is cached, draws the cached list, then fetches the list, saves the raw response under one cache
 * key and draws it again. The success and failure paths share TryRenderCache and RenderDebts. A
 * local flag records whether a list was drawn, and a retry view replaces the list only if none
 * was. Tapping a row opens the detail page for that debt.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Text.Json;
using LandeVio.Owner.Android;

namespace LandeVio.Owner.Android.Pages.Finance;

public sealed class DebtsQuickPage : ContentPage
{
    /// <summary>
    /// One cache slot is used throughout: it is read before the request, overwritten after a
    /// successful response and read again as the fallback.
    /// </summary>
    private const string DebtsCacheKey = "finance_debts";

    private readonly ApiClient api;
    private readonly IMobileLocalStore localStore;
    private readonly Label statusLabel;
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 };

    public DebtsQuickPage()
    {
        api = AppServices.Get<ApiClient>();
        localStore = AppServices.Get<IMobileLocalStore>();
        Title = "Долги клиентов"; BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        root.Add(new ScrollView { Content = new VerticalStackLayout { Padding = new Thickness(16, 22, 16, 24), Spacing = 14,
                    Children =
                    {
                        new VerticalStackLayout { Spacing = 2, Children =
                        {
                            new Label { Text = "Долги клиентов", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                            UI.Muted("Открытые долги. Нажмите на должника, чтобы принять оплату.")
                        } },
                        listHost
                    } } }, 0, 0);
        root.Add(new VerticalStackLayout { Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                    new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel }
                } }, 0, 1);
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Callers cannot await an async void method, so any exception escaping LoadAsync is caught
        // here and shown in the status bar.
        try { await LoadAsync(true); }
        catch (Exception ex) { SetStatus("Ошибка загрузки: " + ex.Friendly()); }
    }

    private async Task LoadAsync(bool useCacheFirst)
    {
        listHost.Children.Clear();
        // Skeleton rows appear only when no cache exists; otherwise a cached render replaces them.
        if (string.IsNullOrWhiteSpace(localStore.GetCache(DebtsCacheKey))) listHost.Children.Add(SkeletonView.SkeletonList(4));
        bool rendered = false;
        // The callback sets rendered only after the cached text deserializes, and it clears the
        // host first so skeleton rows or old rows do not remain.
        if (useCacheFirst && TryRenderCache(DebtsCacheKey, d => { rendered = true; listHost.Children.Clear(); RenderDebts(d); })) SetStatus("Показаны сохранённые данные. Обновляем...");
        try
        {
        using var request = api.AuthorizedRequest(HttpMethod.Get, "/api/mobile/finance/debts");
        using var response = await ApiClient.Http.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            // The response text is cached as received, before it is parsed.
            localStore.SetCache(DebtsCacheKey, json);
            var debts = JsonSerializer.Deserialize<List<DebtDto>>(json, ApiClient.JsonOptions);
            if (debts is not null)
            {
                rendered = true; listHost.Children.Clear(); RenderDebts(debts); SetStatus("Данные обновлены.");
            }
        }
        else
        {
            // A list already drawn from cache counts as shown. Otherwise the cache is tried now,
            // which covers the retry path where useCacheFirst is false.
            if (rendered || TryRenderCache(DebtsCacheKey, d => { rendered = true; listHost.Children.Clear(); RenderDebts(d); }))
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            else SetStatus(await response.ReadErrorAsync("Не удалось загрузить долги."));
        }
        }
        catch (Exception)
        {
            // Any exception from sending, reading or parsing lands here and gets the same cache
            // fallback.
            if (rendered || TryRenderCache(DebtsCacheKey, d => { rendered = true; listHost.Children.Clear(); RenderDebts(d); }))
                SetStatus("Нет связи — показаны сохранённые данные.");
            else SetStatus("Нет связи с сервером. Проверьте подключение.");
        }
        // Retry calls LoadAsync(false), so the cache is drawn only if the new request fails.
        if (!rendered) { listHost.Children.Clear(); listHost.Children.Add(new EmptyStateView(Icons.Sync, "Не удалось загрузить долги. Проверьте подключение.", "Повторить", () => LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft)); }
    }

    private bool TryRenderCache(string cacheKey, Action<List<DebtDto>> render)
    {
        var cached = localStore.GetCache(cacheKey); if (string.IsNullOrWhiteSpace(cached)) return false;
        // Unparseable cached text returns false instead of throwing, and the caller moves to its
        // next fallback.
        try { var data = JsonSerializer.Deserialize<List<DebtDto>>(cached, ApiClient.JsonOptions); if (data is null) return false; render(data); return true; }
        catch { return false; }
    }

    private void RenderDebts(List<DebtDto> debts)
    {
        // A debt counts as open only if it has no close time and a positive remainder. For
        // example, a remainder of 0 with no close time is hidden.
        var open = debts.Where(x => x.ClosedAtUtc is null && x.RemainingAmount > 0).ToList();
        if (open.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView(Icons.CheckCircle, "Открытых долгов нет.", null, null, Theme.AccentEmerald, Theme.AccentEmeraldSoft));
            return;
        }
        // Newest debts come first. Each foreach iteration has its own item, so every row's tap
        // opens its own debt.
        foreach (var item in open.OrderByDescending(x => x.CreatedAtUtc))
            listHost.Children.Add(new ListRow(item.DebtorName, $"{item.StoreName} · {item.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}", null, Formats.MoneyText(item.RemainingAmount), Theme.Danger, null, false,
                () => Navigation.PushAsync(new DebtDetailPage(item)), new Avatar(item.DebtorName, 40)));
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}

/*
 * Lists team chat threads under a header with a create button, loading them from /api/chat/threads
 * through the base page's skeleton loader. Each load rebuilds the header and hands the fetched
 * list to RenderThreads, which sorts and draws rows. Tapping a row opens the messages page, and
 * creating a thread posts its title, reloads from the server, then opens it. Failures appear as
 * status text.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using System.Net.Http;
using System.Net.Http.Json;

namespace LandeVio.Owner.Android.Pages.Chat;

public sealed class ChatThreadsPage : OwnerSectionPage
{
    /// <summary>
    /// Created once and re-attached to body on each load, so RenderThreads can redraw rows without
    /// rebuilding the header.
    /// </summary>
    readonly VerticalStackLayout listHost;

    public ChatThreadsPage() : base("Чат")
    {
        listHost = new VerticalStackLayout { Spacing = 8 };
    }

    protected override void OnAppearing()
    {
        // Starts the unread poller before the base appearing logic runs.
        AppServices.Get<ChatUnreadPoller>().EnsureStarted();
        base.OnAppearing();
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        // Clearing body also detaches listHost, which is added back after the new header.
        body.Children.Clear();

        var add = UI.IconButton(Icons.Add, Colors.White, Theme.Primary, 48, 22);
        add.Clicked += async (_, _) => {
            try { await CreateThreadAsync(); }
            catch (Exception apiError) { SetStatus("Чат не создан: " + Formats.Friendly(apiError)); }
        };
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        head.Add(new VerticalStackLayout
        {
            Spacing = 2, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = sectionTitle, FontSize = 26, FontAttributes = FontAttributes.Bold,
                    TextColor = Theme.TextPrimary },
                new Label { Text = "Общение команды — видно всем сотрудникам", FontSize = 13,
                    TextColor = Theme.TextSecondary }
            }
        }, 0, 0);
        add.VerticalOptions = LayoutOptions.Center;
        head.Add(add, 1, 0);
        body.Children.Add(head);

        body.Children.Add(listHost);
        listHost.Children.Clear();
        await LoadEndpointWithSkeletonAsync<List<ChatThreadDto>>("/api/chat/threads", "chat_threads", RenderThreads, useCacheFirst, 4);
    }

    void RenderThreads(List<ChatThreadDto> threads)
    {
        listHost.Children.Clear();
        if (threads.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView(Icons.Chat, "Чатов пока нет. Создайте первый — кнопка «+» сверху.",
                accent: Theme.AccentTeal, accentSoft: Theme.AccentTealSoft));
            return;
        }
        // Newest activity comes first, and a thread without messages sorts by its creation time. A
        // thread created at 10:00 with no messages therefore ranks above one whose last message
        // was at 09:30.
        foreach (var thread in threads.OrderByDescending(x => x.LastMessageAtUtc ?? x.CreatedAtUtc))
        {
            var preview = string.IsNullOrWhiteSpace(thread.LastMessagePreview)
                ? "Нет сообщений — напишите первым"
                : thread.LastSenderName + ": " + thread.LastMessagePreview;

            var trailing = new VerticalStackLayout { Spacing = 4 };
            trailing.Children.Add(new Label
            {
                Text = RelativeTime(thread.LastMessageAtUtc ?? thread.CreatedAtUtc),
                FontSize = 11,
                TextColor = Theme.TextSecondary,
                HorizontalOptions = LayoutOptions.End
            });
            // The badge appears only for a positive count; otherwise only the time shows.
            if (thread.UnreadCount > 0)
            {
                var badge = Badge.Counter(thread.UnreadCount);
                badge.HorizontalOptions = LayoutOptions.End;
                trailing.Children.Add(badge);
            }

            listHost.Children.Add(new ListRow(
                thread.Title,
                preview,
                onTap: () => OpenThreadAsync(thread.Id, thread.Title),
                leading: new Avatar(thread.Title, 44),
                trailing: trailing));
        }
    }

    async Task OpenThreadAsync(Guid threadId, string title)
    {
        try
        {
        // With an active Shell it navigates by route, passing threadId and title as parameters;
        // otherwise it pushes a ChatMessagesPage. Any navigation exception becomes status text.
        if (Shell.Current is not null)
            await Shell.Current.GoToAsync(
                "chatmessages",
                new Dictionary<string, object> { ["threadId"] = threadId, ["title"] = title });
        else
            await Navigation.PushAsync(new ChatMessagesPage(threadId, title));
        }
        catch (Exception openError) { SetStatus("Чат не открыт: " + Formats.Friendly(openError)); }
    }

    async Task CreateThreadAsync()
    {
        var raw = await DisplayPromptAsync(
            "Новый чат",
            "Название темы (например: «Заказы» или «Смена»).",
            "Создать", "Отмена",
            initialValue: "", maxLength: 120);
        // A cancelled prompt gives null and a blank entry trims to empty; both return without
        // calling the API.
        var title = raw?.Trim();
        if (string.IsNullOrWhiteSpace(title)) return;

        try
        {
            using var response = await api.PostAsJsonRawAsync("/api/chat/threads", new CreateChatThreadRequest(title));
            // A non-success status shows the error read from the response and skips the reload.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Чат не создан."));
                return;
            }
            var created = await response.Content.ReadFromJsonAsync<ChatThreadDto>(ApiClient.JsonOptions);
            SetStatus("Чат создан.");
            // The reload finishes before navigation, and navigation happens only if the body
            // parsed to a thread.
            await LoadAsync(useCacheFirst: false);
            if (created is not null)
                await OpenThreadAsync(created.Id, created.Title);
        }
        catch (Exception)
        {
            // Any exception from the post, the body read or the reload ends here.
            SetStatus("Нет связи — чат недоступен офлайн.");
        }
    }

    /// <summary>
    /// Converts to local time. Under a minute, including future moments, gives "сейчас", and under
    /// an hour gives whole minutes, so 59.9 minutes gives "59 мин". Otherwise it shows the clock
    /// time for today, "вчера" for yesterday, dd.MM for this year, or a full date.
    /// </summary>
    static string RelativeTime(DateTimeOffset moment)
    {
        var local = moment.LocalDateTime;
        var now = DateTime.Now;
        var elapsed = now - local;
        if (elapsed < TimeSpan.FromMinutes(1)) return "сейчас";
        if (elapsed < TimeSpan.FromHours(1)) return $"{(int)elapsed.TotalMinutes} мин";
        if (local.Date == now.Date) return local.ToString("HH:mm");
        if (local.Date == now.Date.AddDays(-1)) return "вчера";
        return local.ToString(local.Year == now.Year ? "dd.MM" : "dd.MM.yyyy");
    }
}

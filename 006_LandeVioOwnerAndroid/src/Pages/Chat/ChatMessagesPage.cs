namespace LandeVio.Owner.Android.Pages.Chat;

/// <summary>
/// One chat topic: its messages, oldest first, and a box to write a new one. Opening the topic
/// marks its messages read.
/// </summary>
public sealed class ChatMessagesPage : ContentPage, IQueryAttributable
{
    private const int PageLimit = 200;

    private readonly ApiClient api = AppServices.Get<ApiClient>();
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 };
    private readonly Entry messageEntry = UI.Entry("Сообщение", string.Empty, false);
    private readonly Label statusLabel = UI.Muted("Загрузка…");
    private Guid threadId;

    public ChatMessagesPage()
    {
        BackgroundColor = Theme.Background;
        var send = UI.IconButton(Icons.Send, Colors.White, Theme.Primary, 48, 22);
        send.Clicked += async (_, _) =>
        {
            try { await SendAsync(); }
            catch (Exception ex) { statusLabel.Text = "Сообщение не отправлено: " + ex.Friendly(); }
        };
        var composer = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        composer.Add(messageEntry, 0, 0);
        composer.Add(send, 1, 0);
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        root.Add(new ScrollView { Content = new VerticalStackLayout { Padding = new Thickness(16, 18), Children = { listHost } } }, 0, 0);
        root.Add(new VerticalStackLayout { Padding = new Thickness(12, 8), Spacing = 4, BackgroundColor = Colors.White, Children = { composer, statusLabel } }, 0, 1);
        Content = root;
    }

    public ChatMessagesPage(Guid threadId, string title) : this()
    {
        this.threadId = threadId;
        Title = title;
    }

    /// <summary>The "chatmessages" route hands the topic over as threadId and title.</summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("threadId", out var id) && id is Guid guid) threadId = guid;
        if (query.TryGetValue("title", out var title) && title is string text) Title = text;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { statusLabel.Text = "Нет связи — сообщения недоступны офлайн. " + ex.Friendly(); }
    }

    private async Task LoadAsync()
    {
        var messages = await api.GetAsync<List<ChatMessageDto>>($"/api/chat/threads/{threadId}/messages?afterSeq=0&limit={PageLimit}");
        if (messages is null)
        {
            statusLabel.Text = "Не удалось загрузить сообщения.";
            return;
        }
        listHost.Children.Clear();
        if (messages.Count == 0)
            listHost.Children.Add(new EmptyStateView(Icons.Chat, "Сообщений пока нет — напишите первым.", accent: Theme.AccentTeal, accentSoft: Theme.AccentTealSoft));
        foreach (var message in messages.OrderBy(m => m.Seq))
            listHost.Children.Add(new ListRow(message.SenderName, message.Body, value: message.CreatedAtUtc.LocalDateTime.ToString("dd.MM HH:mm"),
                valueColor: Theme.TextSecondary, leading: new Avatar(message.SenderName, 36)));
        statusLabel.Text = $"Сообщений: {messages.Count}.";
        if (messages.Count > 0)
        {
            using var read = await api.PostAsJsonRawAsync($"/api/chat/threads/{threadId}/read", new MarkChatReadRequest(messages.Max(m => m.Seq)));
        }
    }

    private async Task SendAsync()
    {
        var text = messageEntry.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        using var response = await api.PostAsJsonRawAsync($"/api/chat/threads/{threadId}/messages", new SendChatMessageRequest(text));
        if (!response.IsSuccessStatusCode)
        {
            statusLabel.Text = await response.ReadErrorAsync("Сообщение не отправлено.");
            return;
        }
        messageEntry.Text = string.Empty;
        await LoadAsync();
    }
}

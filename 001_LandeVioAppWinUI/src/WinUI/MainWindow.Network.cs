using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using LandeVio.Application;
using LandeVio.Application.Chat;
using LandeVio.Application.Sessions;
using LandeVio.Domain;

namespace LandeVio.App.WinUI;

/// <summary>
/// Chat, recommendations, AI pairing and the ERP staff dialog: the panel builders and helpers that
/// ShowPanel and the settings buttons reach.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Sign-in for server calls: an authenticated client passes at once, otherwise the sign-in
    /// dialog is shown.
    /// </summary>
    private Task<bool> EnsureAuthenticatedForSyncAsync(bool forcePrompt = false, bool silentIfConfigured = false)
        => EnsureAuthenticatedForServerAsync(forcePrompt);

    /// <summary>
    /// A message dialog with one or two buttons; true only when the primary button was pressed.
    /// The message is shown as text unless it is already an element; extra goes under it.
    /// </summary>
    private async Task<bool> ShowConfirmAsync(string title, object message, string primaryText, string? closeText, Windows.UI.Color? accent = null, UIElement? extra = null)
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 560 };
        panel.Children.Add(message as UIElement ?? new TextBlock { Text = message?.ToString() ?? string.Empty, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        if (extra is not null) panel.Children.Add(extra);
        var dialog = new ContentDialog
        {
            Title = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = accent is { } color ? new Microsoft.UI.Xaml.Media.SolidColorBrush(color) : Res("LandeVioTextBrush") },
            Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
            PrimaryButtonText = primaryText,
            CloseButtonText = closeText ?? string.Empty,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = ElementTheme.Light,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task<ContentDialogResult> ShowThemedContentDialogAsync(ContentDialog dialog)
    {
        dialog.RequestedTheme = ElementTheme.Light;
        return await dialog.ShowAsync();
    }

    /// <summary>
    /// Runs a small UI update; a failure in it must not break the dialog handler that asked for it.
    /// </summary>
    private static void Safe(Action action)
    {
        try { action(); }
        catch { }
    }

    /// <summary>
    /// The pairing dialog: the state object AiPairingDialogState makes the key, counts it down and
    /// makes a new one on "Новый ключ".
    /// </summary>
    private async void GenerateAiPairingKey_Click(object sender, RoutedEventArgs e)
    {
        var state = new AiPairingDialogState { owner = this };
        state.codeText = new TextBlock { Text = "…", FontSize = 44, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, IsTextSelectionEnabled = true };
        state.statusText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        state.countdown = DispatcherQueue.CreateTimer();
        state.countdown.Interval = TimeSpan.FromSeconds(1);
        state.countdown.Tick += state.OnCountdownTick;
        var panel = new StackPanel { Spacing = 14, Width = 420 };
        panel.Children.Add(state.codeText);
        panel.Children.Add(state.statusText);
        panel.Children.Add(new TextBlock { Text = "Введите этот ключ в LANDEVIO AI («Подключиться к магазину»).", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
        var dialog = new ContentDialog
        {
            Title = "LANDEVIO AI: ключ сопряжения",
            Content = panel,
            PrimaryButtonText = "Новый ключ",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        dialog.PrimaryButtonClick += state.OnPrimaryButtonClick;
        _ = state.GenerateKeyAsync();
        await dialog.ShowAsync();
        state.countdown.Stop();
    }

    // ---------- Рекомендации ----------

    private void InitRecommendationsPanel()
    {
        if (recoStatusText is null)
        {
            BuildRecommendationsPanel();
        }

        _ = LoadRecommendationsAsync();
    }

    private void BuildRecommendationsPanel()
    {
        recoStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        recoMainCard = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
        recoOrderTabButton = new ToggleButton { Content = "Что заказать", IsChecked = true, MinWidth = 140 };
        recoInsightsTabButton = new ToggleButton { Content = "Советы", MinWidth = 140 };
        recoOrderSummaryCard = new Border { Visibility = Visibility.Collapsed };
        recoOrderGroupsPanel = new StackPanel { Spacing = 12 };
        recoCreateDraftButton = new Button { Content = "Создать черновик заказа", IsEnabled = false, Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
        recoCreateDraftButton.Click += CreateReorderDraft_Click;
        recoInsightsListPanel = new StackPanel { Spacing = 12 };
        recoOrderSection = new StackPanel { Spacing = 12, Children = { recoOrderSummaryCard, recoOrderGroupsPanel, recoCreateDraftButton } };
        recoInsightsSection = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed, Children = { recoInsightsListPanel } };

        void ShowRecoTab(bool order)
        {
            recoOrderTabButton!.IsChecked = order;
            recoInsightsTabButton!.IsChecked = !order;
            recoOrderSection!.Visibility = order ? Visibility.Visible : Visibility.Collapsed;
            recoInsightsSection!.Visibility = order ? Visibility.Collapsed : Visibility.Visible;
        }
        recoOrderTabButton.Click += (_, _) => ShowRecoTab(true);
        recoInsightsTabButton.Click += (_, _) => ShowRecoTab(false);

        var refresh = new Button { Content = "Обновить" };
        refresh.Click += (_, _) => _ = LoadRecommendationsAsync();
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8), Children = { recoOrderTabButton, recoInsightsTabButton, refresh } };
        var stack = new StackPanel { Children = { recoStatusText, recoMainCard, tabs, recoOrderSection, recoInsightsSection } };
        RecommendationsPanelHost.Children.Clear();
        RecommendationsPanelHost.Children.Add(WrapScroll(stack));
    }

    /// <summary>
    /// One supplier's suggestions. Only rows with a known supplier can be ticked, since a draft
    /// purchase order needs one.
    /// </summary>
    private FrameworkElement BuildSupplierGroupCard(RecoOrderGroup group)
    {
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = group.SupplierName, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = Res("LandeVioTextBrush"), TextWrapping = TextWrapping.Wrap });
        var total = new TextBlock { Text = "≈ " + FmtMoney(group.TotalCost), FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioAccentDarkBrush") };
        Grid.SetColumn(total, 1);
        header.Children.Add(total);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(header);
        foreach (var item in group.Items)
        {
            stack.Children.Add(BuildSuggestionRow(item, group.SupplierId is not null));
        }

        return WrapCard(stack);
    }

    // ---------- Чат ----------

    private void InitChatPanel()
    {
        if (!chatPanelBuilt)
        {
            BuildChatPanel();
            chatPanelBuilt = true;
        }

        // The open thread is polled only while the chat panel is on screen.
        if (chatThreadTimer is null)
        {
            chatThreadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            chatThreadTimer.Tick += async (_, _) =>
            {
                if (ChatPanel.Visibility != Visibility.Visible)
                {
                    chatThreadTimer.Stop();
                    return;
                }

                await FetchChatMessagesAsync(markRead: true);
            };
        }

        chatThreadTimer.Start();
        _ = LoadChatThreadsAsync();
    }

    private void BuildChatPanel()
    {
        var root = new Grid { ColumnSpacing = 12 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var newThread = new Button { Content = "＋ Новый чат" };
        newThread.Click += async (_, _) => await ShowNewChatDialogAsync();
        chatBackButton = new Button { Content = "← К кассе" };
        chatBackButton.Click += (_, _) => ShowPanel("pos");
        chatThreadsStatus = new TextBlock { Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        chatThreadsPanel = new StackPanel { Spacing = 6 };
        var left = new Grid { RowSpacing = 8 };
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { chatBackButton, newThread } });
        Grid.SetRow(chatThreadsStatus, 1);
        left.Children.Add(chatThreadsStatus);
        var threadsScroll = WrapScroll(chatThreadsPanel);
        Grid.SetRow(threadsScroll, 2);
        left.Children.Add(threadsScroll);
        root.Children.Add(left);

        chatHeaderTitle = new TextBlock { Text = "Выберите чат слева", FontWeight = FontWeights.SemiBold, FontSize = 16, Foreground = Res("LandeVioTextBrush") };
        chatMessagesPanel = new StackPanel { Spacing = 8 };
        chatMessagesScroll = WrapScroll(chatMessagesPanel);
        chatComposeError = new TextBlock { Foreground = Res("LandeVioDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        chatMessageBox = new TextBox { PlaceholderText = "Сообщение…", IsEnabled = false, MaxLength = PosChatMaxBodyLength };
        chatMessageBox.KeyDown += ChatMessageBox_KeyDown;
        chatSendButton = new Button { Content = "Отправить", IsEnabled = false, Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
        chatSendButton.Click += async (_, _) => await SendChatMessageFromBoxAsync();
        var compose = new Grid { ColumnSpacing = 8 };
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compose.Children.Add(chatMessageBox);
        Grid.SetColumn(chatSendButton, 1);
        compose.Children.Add(chatSendButton);

        var right = new Grid { RowSpacing = 8 };
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.Children.Add(chatHeaderTitle);
        Grid.SetRow(chatMessagesScroll, 1);
        right.Children.Add(chatMessagesScroll);
        Grid.SetRow(chatComposeError, 2);
        right.Children.Add(chatComposeError);
        Grid.SetRow(compose, 3);
        right.Children.Add(compose);
        Grid.SetColumn(right, 1);
        root.Children.Add(right);

        ChatPanelHost.Children.Clear();
        ChatPanelHost.Children.Add(root);
    }

    private async Task LoadChatThreadsAsync()
    {
        if (chatThreadsLoading)
        {
            return;
        }

        if (!syncClient.IsAuthenticated)
        {
            if (chatThreadsStatus is not null)
            {
                chatThreadsStatus.Text = "Чат работает через сервер: войдите онлайн, чтобы увидеть переписку.";
            }

            return;
        }

        chatThreadsLoading = true;
        if (!chatThreadsLoadedOnce && chatThreadsStatus is not null)
        {
            chatThreadsStatus.Text = "Загружаем чаты…";
        }

        try
        {
            chatThreads = await syncClient.ListChatThreadsAsync(CancellationToken.None);
            chatThreadsLoadedOnce = true;
            RenderChatThreads();
        }
        catch (Exception ex)
        {
            if (chatThreadsStatus is not null)
            {
                chatThreadsStatus.Text = "Не удалось загрузить чаты: " + ex.Message;
            }
        }
        finally
        {
            chatThreadsLoading = false;
        }
    }

    private void RenderChatThreads()
    {
        var unread = chatThreads.Sum(t => t.UnreadCount);
        PosChatButtonText.Text = unread > 0 ? $"Чат ({unread})" : "Чат";
        if (chatThreadsPanel is null)
        {
            return;
        }

        chatThreadsPanel.Children.Clear();
        foreach (var thread in chatThreads)
        {
            chatThreadsPanel.Children.Add(BuildChatThreadRow(thread));
        }

        if (chatThreadsStatus is not null)
        {
            chatThreadsStatus.Text = chatThreads.Count == 0 ? "Чатов пока нет. Нажмите «＋ Новый чат»." : string.Empty;
        }
    }

    /// <summary>
    /// Started once the window is ready; every 30 s the unread counts are fetched and laid over the
    /// thread list, so the chat button shows new messages from any panel.
    /// </summary>
    private void EnsureChatUnreadPolling()
    {
        if (chatUnreadTimer is not null)
        {
            return;
        }

        chatUnreadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        chatUnreadTimer.Tick += async (_, _) => await PollChatUnreadAsync();
        chatUnreadTimer.Start();
    }

    private async Task PollChatUnreadAsync()
    {
        if (!syncClient.IsAuthenticated)
        {
            return;
        }

        try
        {
            var unread = await syncClient.GetChatUnreadAsync(CancellationToken.None);
            // A thread the list does not know yet is new: the list is reloaded to show it.
            if (unread.Threads.Any(u => chatThreads.All(t => t.Id != u.ThreadId)))
            {
                await LoadChatThreadsAsync();
            }

            var apply = new ChatUnreadState { owner = this, perThread = unread.Threads.ToDictionary(u => u.ThreadId, u => u.Unread) };
            chatThreads = chatThreads.Select(t => apply.WithUnreadCount(t)).ToList();
            RenderChatThreads();
        }
        catch
        {
            // The next tick tries again.
        }
    }

    /// <summary>
    /// Closure state of ShowAddStaffDialogAsync: the create button's handler makes the account on
    /// the server and keeps the dialog open with the message when that fails.
    /// </summary>
    private sealed class AddStaffDialogState
    {
        public MainWindow owner = null!;

        public Guid targetStoreId;

        public TextBox displayBox = null!;

        public TextBox loginBox = null!;

        public TextBox passwordBox = null!;

        public ComboBox roleCombo = null!;

        public TextBlock errorText = null!;

        public UserManagementDto? created;

        public string? createdPassword;

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            var login = loginBox.Text?.Trim() ?? string.Empty;
            var password = passwordBox.Text?.Trim() ?? string.Empty;
            if (login.Length == 0 || password.Length == 0)
            {
                errorText.Text = "Логин и пароль обязательны.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            var role = (roleCombo.SelectedItem as ComboBoxItem)?.Tag as UserRole? ?? UserRole.Cashier;
            var displayName = string.IsNullOrWhiteSpace(displayBox.Text) ? login : displayBox.Text.Trim();
            var deferral = args.GetDeferral();
            s.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                created = await owner.syncClient.CreateEmployeeAsync(new CreateStoreUserRequest(targetStoreId, login, displayName, password, role), CancellationToken.None);
                createdPassword = password;
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = "Не удалось создать сотрудника: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                s.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        }
    }
}

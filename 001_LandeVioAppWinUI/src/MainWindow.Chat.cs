/*
 * Builds and runs the chat section of the main window, plus the entry points for stock photo
 * import and the store-network (ERP) panel. A thread row click or a newly created thread leads to
 * OpenChatThreadAsync. That method resets the per-thread state (chatSelectedThreadId,
 * chatMaxSeenSeq, chatSeenSeqs), clears the thread's unread count locally and calls
 * FetchChatMessagesAsync. The fetch passes the highest sequence shown so far to the sync client
 * and appends only sequences not yet in chatSeenSeqs. Sending shares that same set, so a message
 * added by the send path and again by a fetch appears once. The chatThreads list is replaced
 * rather than edited in place, and RenderChatThreads is called after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using LandeVio.Application;
using LandeVio.Application.Chat;
using LandeVio.Application.Finance;
using LandeVio.Application.Importing;
using LandeVio.Application.Security;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.UI;

namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Builds one clickable row for the thread list: title and last-message preview on the
        /// left, time and unread badge on the right. Selection is read from chatSelectedThreadId,
        /// so rows must be rebuilt when it changes.
        /// </summary>
        private Border BuildChatThreadRow(ChatThreadDto thread)
        {
            var selected = chatSelectedThreadId == thread.Id;
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var column = new StackPanel { Spacing = 2 };
            column.Children.Add(new TextBlock { Text = thread.Title, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Res("LandeVioTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 });
            // Without a preview the row shows a placeholder. With a preview but a blank sender
            // name, only the preview is shown. Otherwise the sender name, a colon and the preview
            // are joined.
            var preview = string.IsNullOrEmpty(thread.LastMessagePreview) ? "Нет сообщений" : (string.IsNullOrWhiteSpace(thread.LastSenderName) ? thread.LastMessagePreview : thread.LastSenderName + ": " + thread.LastMessagePreview);
            column.Children.Add(new TextBlock { Text = preview, Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 });
            grid.Children.Add(column);

            var meta = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            // The time label is added only when the thread has a last message time, and the badge
            // only when the unread count is above zero. A thread with neither gets an empty right
            // column.
            if (thread.LastMessageAtUtc is { } when)
            {
                meta.Children.Add(new TextBlock { Text = ChatTimeLabel(when), Foreground = Res("LandeVioMutedTextBrush"), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right });
            }

            if (thread.UnreadCount > 0)
            {
                var badge = MakeBadge(thread.UnreadCount.ToString(), "LandeVioDangerBrush");
                badge.HorizontalAlignment = HorizontalAlignment.Right;
                meta.Children.Add(badge);
            }

            Grid.SetColumn(meta, 1);
            grid.Children.Add(meta);

            // A selected row gets the accent border and an accent-tinted background. Other rows
            // use the soft surface and normal border brushes.
            var border = new Border
            {
                Child = grid,
                Background = selected ? WithAlpha(Res("LandeVioAccentBrush"), 26) : Res("LandeVioSurfaceSoftBrush"),
                BorderBrush = selected ? Res("LandeVioAccentBrush") : Res("LandeVioBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
            };
            border.PointerPressed += (_, _) => OpenChatThreadAsync(thread);
            return border;
        }

        /// <summary>
        /// Asks for a thread title, creates the thread on the server, adds it to the local list and
        /// opens it. Cancelling the dialog or entering only whitespace does nothing.
        /// </summary>
        private async Task ShowCreateChatThreadDialogAsync()
        {
            var box = new TextBox { PlaceholderText = "Тема обсуждения", Text = string.Empty, Width = 320 };
            var dialog = new ContentDialog
            {
                Title = "Новый чат",
                Content = box,
                PrimaryButtonText = "Создать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootElement.XamlRoot,
                RequestedTheme = ElementTheme.Light,
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            var title = (box.Text ?? string.Empty).Trim();
            if (title.Length == 0)
            {
                return;
            }

            // Titles longer than ChatPolicy.MaxTitleLength are cut to that length rather than
            // rejected. For example, with a limit of 80, a 100-character title keeps its first 80
            // characters.
            if (title.Length > ChatPolicy.MaxTitleLength)
            {
                title = title[..ChatPolicy.MaxTitleLength];
            }

            try
            {
                var created = await syncClient.CreateChatThreadAsync(new CreateChatThreadRequest(title), CancellationToken.None);
                // The server's returned thread is appended to the local list before rendering and
                // opening, so its row exists when it becomes selected.
                chatThreads = chatThreads.Append(created).ToList();
                RenderChatThreads();
                await OpenChatThreadAsync(created);
            }
            catch (ApiRuleException ex)
            {
                // Rule violations reported by the API show their message as-is; any other failure
                // is prefixed with a generic "could not create" text.
                ShowAction(ex.Message);
            }
            catch (Exception ex)
            {
                ShowAction("Не удалось создать чат: " + ex.Message);
            }
        }

        private async Task OpenChatThreadAsync(ChatThreadDto thread)
        {
            // Resetting the cursor and the seen set makes the next fetch start from sequence zero,
            // so the new thread's history loads from the beginning into the cleared panel.
            chatSelectedThreadId = thread.Id;
            chatMaxSeenSeq = 0;
            chatSeenSeqs.Clear();
            chatMessagesPanel?.Children.Clear();
            if (chatHeaderTitle is not null)
            {
                chatHeaderTitle.Text = thread.Title;
            }

            if (chatMessageBox is not null)
            {
                chatMessageBox.IsEnabled = true;
            }

            if (chatSendButton is not null)
            {
                chatSendButton.IsEnabled = true;
            }

            // Optimistic unread reset.
            chatThreads = chatThreads.Select(t => t.Id == thread.Id ? t with { UnreadCount = 0 } : t).ToList();
            RenderChatThreads();
            // markRead is true here, so opening a thread that has messages also sends a read
            // marker for the newest one loaded.
            await FetchChatMessagesAsync(markRead: true);
        }

        /// <summary>
        /// Loads messages for the selected thread after chatMaxSeenSeq, limited by
        /// PosChatPageLimit, and appends the new ones as bubbles.
        /// </summary>
        private async Task FetchChatMessagesAsync(bool markRead)
        {
            // chatMessagesFetching keeps a second call from running while one is in flight.
            // Without a selected thread, panel or authentication, the call returns quietly.
            if (chatMessagesFetching || chatSelectedThreadId is not Guid threadId || chatMessagesPanel is null || !syncClient.IsAuthenticated)
            {
                return;
            }

            chatMessagesFetching = true;
            try
            {
                var messages = await syncClient.ListChatMessagesAsync(threadId, chatMaxSeenSeq, PosChatPageLimit, CancellationToken.None);
                if (chatSelectedThreadId != threadId)
                {
                    return; // Switched threads while the request was in flight; drop this response.
                }

                var appended = false;
                // Messages are sorted by Seq so bubbles appear in order, and chatSeenSeqs.Add
                // skips duplicates. For example, with seen {5, 6} and a response of 6 and 7, only
                // 7 is appended and chatMaxSeenSeq becomes 7.
                foreach (var message in messages.OrderBy(m => m.Seq))
                {
                    if (chatSeenSeqs.Add(message.Seq))
                    {
                        chatMessagesPanel.Children.Add(BuildChatBubble(message));
                        chatMaxSeenSeq = Math.Max(chatMaxSeenSeq, message.Seq);
                        appended = true;
                    }
                }

                // Scrolling and the read marker happen only when something new was appended. An
                // empty thread therefore never sends a read marker.
                if (appended)
                {
                    ScrollChatToBottom();
                    if (markRead && chatMaxSeenSeq > 0)
                    {
                        try
                        {
                            await syncClient.MarkChatReadAsync(threadId, new MarkChatReadRequest(chatMaxSeenSeq), CancellationToken.None);
                        }
                        catch
                        {
                            // Read-marker failure is non-fatal.
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors go to the compose error line under the message box, not to the
                // general action notice.
                ShowChatComposeError("Не удалось загрузить сообщения: " + ex.Message);
            }
            finally
            {
                // The finally block also runs on the early return for a switched thread, so the
                // in-flight flag is always cleared.
                chatMessagesFetching = false;
            }
        }

        /// <summary>
        /// Renders one message. The sender's own messages are right-aligned on the accent colour
        /// with only a time header; others are left-aligned and show the sender name before the
        /// time.
        /// </summary>
        private FrameworkElement BuildChatBubble(ChatMessageDto message)
        {
            var mine = message.SenderUserId == currentUser.Id;
            var column = new StackPanel { Spacing = 2 };
            var headerLabel = mine
                ? ChatTimeLabel(message.CreatedAtUtc)
                : message.SenderName + " · " + ChatTimeLabel(message.CreatedAtUtc);
            column.Children.Add(new TextBlock
            {
                Text = headerLabel,
                FontSize = 11,
                Foreground = mine
                    ? new SolidColorBrush(Color.FromArgb(204, 255, 255, 255))
                    : Res("LandeVioMutedTextBrush"),
            });
            column.Children.Add(new TextBlock
            {
                Text = message.Body,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontSize = 14,
                Foreground = mine ? new SolidColorBrush(Microsoft.UI.Colors.White) : Res("LandeVioTextBrush"),
            });

            return new Border
            {
                Child = column,
                MaxWidth = 560,
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = mine ? Res("LandeVioAccentBrush") : Res("LandeVioSurfaceSoftBrush"),
                BorderBrush = mine ? Res("LandeVioAccentDarkBrush") : Res("LandeVioBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8),
            };
        }

        private void ScrollChatToBottom()
        {
            if (chatMessagesScroll is null)
            {
                return;
            }

            // The scroll runs through the dispatcher queue, after the current code returns, so
            // newly added bubbles can be measured first. The extra 10000 overshoots the end, and
            // ChangeView clamps the offset to the last scrollable position.
            DispatcherQueue.TryEnqueue(() => chatMessagesScroll.ChangeView(null, chatMessagesScroll.ScrollableHeight + 10000, null, disableAnimation: true));
        }

        private void ChatMessageBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Marking the key handled keeps the TextBox from also handling the Enter.
                e.Handled = true;
                SendChatMessageFromBoxAsync();
            }
        }

        /// <summary>
        /// Sends the trimmed text of the message box to the selected thread and updates the panel
        /// and thread list with the server's stored message.
        /// </summary>
        private async Task SendChatMessageFromBoxAsync()
        {
            if (chatMessageBox is null || chatSendButton is null || chatSelectedThreadId is not Guid threadId)
            {
                return;
            }

            var body = (chatMessageBox.Text ?? string.Empty).Trim();
            if (body.Length == 0)
            {
                return;
            }

            // Unlike titles, over-long bodies are refused and left in the box so the user can
            // shorten them.
            if (body.Length > PosChatMaxBodyLength)
            {
                ShowChatComposeError($"Сообщение слишком длинное (максимум {PosChatMaxBodyLength} символов).");
                return;
            }

            // The send button stays disabled for the whole request, which blocks a second click
            // from sending twice. The finally block re-enables it and returns focus to the box.
            chatSendButton.IsEnabled = false;
            try
            {
                var sent = await syncClient.SendChatMessageAsync(threadId, new SendChatMessageRequest(body), CancellationToken.None);
                // The box is cleared only after the server accepts the message, so text from a
                // failed send stays for a retry.
                chatMessageBox.Text = string.Empty;
                HideChatComposeError();

                // The bubble is added only if the user is still on the same thread and the
                // sequence was not already shown by a concurrent poll. chatMaxSeenSeq is left to
                // the poll, so a colleague's message posted just before this one is still fetched.
                if (chatSelectedThreadId == threadId && chatSeenSeqs.Add(sent.Seq) && chatMessagesPanel is not null)
                {
                    chatMessagesPanel.Children.Add(BuildChatBubble(sent));
                    ScrollChatToBottom();
                }

                // The thread's summary is updated from the sent message without refetching the
                // thread list. LastSeq takes the larger value so an already newer sequence is
                // kept, and unread is zeroed.
                chatThreads = chatThreads.Select(t => t.Id == threadId
                    ? t with { LastSeq = Math.Max(t.LastSeq, sent.Seq), LastMessagePreview = ChatPolicy.BuildPreview(sent.Body), LastSenderName = sent.SenderName, LastMessageAtUtc = sent.CreatedAtUtc, UnreadCount = 0 }
                    : t).ToList();
                RenderChatThreads();
            }
            catch (ApiRuleException ex)
            {
                ShowChatComposeError(ex.Message);
            }
            catch (Exception ex)
            {
                ShowChatComposeError("Не удалось отправить: " + ex.Message);
            }
            finally
            {
                chatSendButton.IsEnabled = true;
                chatMessageBox.Focus(FocusState.Programmatic);
            }
        }

        private void ShowChatComposeError(string message)
        {
            if (chatComposeError is not null)
            {
                chatComposeError.Text = message;
                chatComposeError.Visibility = Visibility.Visible;
            }
        }

        private void HideChatComposeError()
        {
            if (chatComposeError is not null)
            {
                chatComposeError.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows hours and minutes for messages from today in local time. Older messages get a day
        /// and month prefix, for example "dd.MM HH:mm".
        /// </summary>
        private static string ChatTimeLabel(DateTimeOffset value)
        {
            var local = value.ToLocalTime();
            return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm") : local.ToString("dd.MM HH:mm");
        }

        /// <summary>
        /// Opens manual stock entry only when RequireDirectInventoryEdit allows it. Any exception
        /// is shown as a notice rather than escaping this async void handler.
        /// </summary>
        private async void EnterStock_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireDirectInventoryEdit())
            {
                return;
            }

            try
            {
                await OpenManualInventoryAsync();
            }
            catch (Exception ex)
            {
                ShowAction("Не удалось внести остатки: " + ex.Message);
            }
        }

        /// <summary>
        /// For each committed import row that has a photo, finds one product and copies the photo
        /// in as its image. The product is matched first by a unique case-insensitive barcode, then
        /// by a unique trimmed name. Rows with no match or with several matches are skipped.
        /// </summary>
        private async Task AttachEnterStockPhotosAsync(IReadOnlyList<ImportReviewRow> committed, IReadOnlyDictionary<ImportReviewRow, string> rowPhotos)
        {
            foreach (var committedRow in committed)
            {
                if (!rowPhotos.TryGetValue(committedRow, out var photo) || string.IsNullOrWhiteSpace(photo))
                {
                    continue;
                }

                var barcode = committedRow.Barcode?.Trim();
                var name = committedRow.Name?.Trim();
                Product? product = null;
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    var matches = products.Where(p => string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 1)
                    {
                        product = matches[0];
                    }
                }

                if (product is null && !string.IsNullOrWhiteSpace(name))
                {
                    var matches = products.Where(p => string.Equals(p.NameRu?.Trim(), name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 1)
                    {
                        product = matches[0];
                    }
                }

                if (product is null)
                {
                    continue;
                }

                var index = products.FindIndex(p => p.Id == product.Id);
                // CopyProductImage returning null skips the row, leaving the product's image
                // unchanged.
                var copied = CopyProductImage(product.Id, photo);
                if (copied is null)
                {
                    continue;
                }

                // The in-memory product is updated before saving. If the save fails, the error is
                // ignored and the list keeps the new path.
                products[index] = product with { ImagePath = copied };
                try
                {
                    await localStore.SetProductPresentationAsync(product.Id, product.IsFavorite, copied, CancellationToken.None);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Only the Owner and Admin roles may open the store-network panel.
        /// </summary>
        private bool CanUseErp => currentUser.Role is UserRole.Owner or UserRole.Admin;

        /// <summary>
        /// Other roles get a notice and are sent back to the dashboard. For allowed roles, the
        /// panel is built once, the Network tab is shown and the chain is loaded without awaiting.
        /// </summary>
        private void InitErpPanel()
        {
            if (!CanUseErp)
            {
                ShowAction("Раздел «Мои магазины» доступен только владельцу или администратору.");
                ShowPanel("dashboard");
                return;
            }

            if (!erpPanelBuilt)
            {
                BuildErpPanel();
                erpPanelBuilt = true;
            }

            ShowErpTab(ErpTab.Network);
            _ = LoadChainAsync();
        }

        /// <summary>
        /// Both this button and the settings button only switch to the store-network panel; the
        /// role check runs in InitErpPanel.
        /// </summary>
        private void OpenErpNetwork_Click(object sender, RoutedEventArgs e) => ShowPanel("erp");

        private void AddStoreFromSettings_Click(object sender, RoutedEventArgs e) => ShowPanel("erp");

        /// <summary>
        /// Returns true at once when already authenticated; otherwise it defers to
        /// EnsureAuthenticatedForSyncAsync without forcing a prompt.
        /// </summary>
        private async Task<bool> EnsureErpAuthAsync()
        {
            if (syncClient.IsAuthenticated)
            {
                return true;
            }

            return await EnsureAuthenticatedForSyncAsync(forcePrompt: false);
        }
    }
}

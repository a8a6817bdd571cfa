using System.Collections.ObjectModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Security.Authentication.Web;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using QRCoder;
using Microsoft.Win32;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{

    private sealed class AiPairingDialogState
    {
        public DateTimeOffset expiresAt;

        public TextBlock statusText;

        public TextBlock codeText;

        public MainWindow owner;

        public DispatcherQueueTimer countdown;

        public AiPairingDialogState()
        {
        }

        internal void OnCountdownTick(DispatcherQueueTimer sender, object? args)
        {
            TimeSpan left = expiresAt - DateTimeOffset.UtcNow;
            // The format covers minutes and seconds only, so a key valid for an hour or more would
            // show just the remainder; for example, 1 h 2 min 5 s shows as "02:05". Once the
            // expiry passes, the text switches to the expired message instead of a negative time.
            statusText.Text = ((left > TimeSpan.Zero) ? $"Действует ещё {left:mm\\:ss}" : "Ключ истёк — создайте новый.");
        }

        internal async Task GenerateKeyAsync()
        {
            try
            {
                codeText.Text = "…";
                statusText.Text = "Создаём ключ…";
                LandeVio.Application.AiOnboarding.AiPairingGenerateResult result = await owner.syncClient.GenerateAiPairingKeyAsync(owner.storeId);
                codeText.Text = result.Code;
                expiresAt = result.ExpiresAtUtc;
                // The countdown starts only after a key has arrived, so the status never counts
                // down to a stale expiry. If generation fails, the timer is left as it was.
                countdown.Start();
            }
            catch (Exception ex)
            {
                codeText.Text = "—";
                statusText.Text = "Не удалось создать ключ: " + ex.Message;
            }
        }

        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling keeps the dialog open, so the button makes a fresh key in place instead
            // of closing. The request runs without being awaited; GenerateKeyAsync catches its own
            // errors, so nothing is lost from the handler.
            args.Cancel = true;
            _ = GenerateKeyAsync();
        }
    }

    private sealed class ChatUnreadState
    {
        public MainWindow owner;

        public Dictionary<Guid, int> perThread;

        public ChatUnreadState()
        {
        }

        internal LandeVio.Application.Chat.ChatThreadDto WithUnreadCount(LandeVio.Application.Chat.ChatThreadDto t)
        {
            LandeVio.Application.Chat.ChatThreadDto copy = t with { };
            Guid id = t.Id;
            Guid? chatSelectedThreadId = owner.chatSelectedThreadId;
            // A copy is returned so the incoming thread list is left unchanged. The thread
            // currently open always shows zero unread, since its messages are on screen; any other
            // thread takes its count from perThread, and a thread missing from that map gets 0.
            copy.UnreadCount = ((!chatSelectedThreadId.HasValue || !(id == chatSelectedThreadId.GetValueOrDefault())) ? perThread.GetValueOrDefault(t.Id) : 0);
            return copy;
        }
    }

    private sealed class NewChatDialogState
    {
        public TextBlock errorText;

        public MainWindow owner;

        public TextBox titleBox;

        public LandeVio.Application.Chat.ChatThreadDto created;

        public NewChatDialogState()
        {
        }

        internal async void OnPrimaryButtonClick(ContentDialog s, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the dialog open until the awaited create call finishes, so
            // args.Cancel can still be set after the await. The outer finally completes it on
            // every path, including errors.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // The primary button is disabled during the request so a second click cannot
                // create a duplicate thread. The inner finally turns it back on whether the call
                // worked or failed.
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    LandeVio.Application.Chat.ChatThreadDto thread = await owner.syncClient.CreateChatThreadAsync(new LandeVio.Application.Chat.CreateChatThreadRequest(titleBox.Text ?? string.Empty));
                    // created is set only on success. When an error sets Cancel, the dialog stays
                    // open with the message and created keeps its earlier value.
                    created = thread;
                }
                catch (LandeVio.Application.ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                        errorText.Text = "Не удалось создать чат: " + ex.Message;
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                    }
                    finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

}

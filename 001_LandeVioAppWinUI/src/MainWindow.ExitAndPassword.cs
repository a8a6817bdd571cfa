/*
 * Handles three window actions: a password-recovery notice, creating a one-time LANDEVIO AI
 * pairing key for the store, and deciding whether the window may close. The pairing flow asks the
 * sync client for a code and shows it in a dialog with a one-second countdown timer. The dialog's
 * primary button fetches a fresh code without closing. ConfirmExitAsync reads the local
 * pending-sync summary and, depending on the cashier role and shift state, offers sync, exit
 * without sync, or cancel. It returns true only when closing is allowed, using the shared fields
 * currentUser, syncClient, localStore, storeId, userLoggedIn and cashierSessionStarted.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LandeVio.Application.Analytics;
using LandeVio.Application.Sales;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Only shows an informational dialog and changes no state.
    /// </summary>
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Восстановление пароля",
            Content = "Alpha 2.0 работает локально. Для сброса пароля обратитесь к администратору магазина — он может пересоздать пользователя в разделе «Сотрудники».",
            CloseButtonText = "Понятно",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }

    private async void LinkAiToStore_Click(object sender, RoutedEventArgs e)
    {
        // Role gate: only Owner or Admin continue, and every other role gets a status message and
        // no dialog.
        if (currentUser.Role is not (UserRole.Owner or UserRole.Admin))
        {
            ShowAction("Ключ сопряжения LANDEVIO AI может создать только администратор или владелец.");
            return;
        }

        // The key is created by the server, so an authenticated online session is required before
        // any dialog is built.
        if (!syncClient.IsAuthenticated)
        {
            ShowAction("Нужна связь с сервером: войдите онлайн (кнопка «Синхронизировать»), затем создайте ключ.");
            return;
        }

        var codeText = new TextBlock
        {
            Text = "…",
            FontSize = 44,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsTextSelectionEnabled = true
        };
        var statusText = new TextBlock
        {
            Text = "Создаём ключ…",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var hintText = new TextBlock
        {
            Text = "Введите этот ключ в LANDEVIO AI на ноутбуке инженера («Подключиться к магазину»). Ключ одноразовый и действует 5 минут.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        };

        var panel = new StackPanel { Spacing = 14, Width = 420 };
        panel.Children.Add(codeText);
        panel.Children.Add(statusText);
        panel.Children.Add(hintText);

        var pairingDialog = new ContentDialog
        {
            Title = "LANDEVIO AI: ключ сопряжения",
            Content = panel,
            PrimaryButtonText = "Новый ключ",
            CloseButtonText = "Закрыть",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        // Shared by the timer lambda and RequestPairingKey. It holds its default value until a
        // request succeeds, and the timer is only started after it is assigned.
        var expiresAt = default(DateTimeOffset);
        var countdown = DispatcherQueue.CreateTimer();
        countdown.Interval = TimeSpan.FromSeconds(1);
        countdown.Tick += (_, _) =>
        {
            // For example, with ExpiresAtUtc 4 min 30 s ahead, the first tick shows 04:30. When
            // remaining reaches zero or below, the timer stops itself.
            var remaining = expiresAt - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                countdown.Stop();
                statusText.Text = "Ключ истёк. Создайте новый.";
                return;
            }

            // The escaped colon is needed in a TimeSpan custom format, and mm shows only the
            // minutes component.
            statusText.Text = $"Действует ещё {remaining:mm\\:ss}";
        };
        pairingDialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open so the new key replaces the old one in
            // place.
            args.Cancel = true;
            RequestPairingKey();
        };

        // Started before ShowAsync and not awaited, so the request runs while the dialog is
        // opening.
        RequestPairingKey();
        await pairingDialog.ShowAsync();
        // Runs once the dialog closes by any button, so ticks stop updating the discarded text
        // blocks.
        countdown.Stop();

        async void RequestPairingKey()
        {
            // Stopping first prevents the previous key's expiry from overwriting the status while
            // a new key is being fetched.
            countdown.Stop();
            codeText.Text = "…";
            statusText.Text = "Создаём ключ…";
            try
            {
                var pairing = await syncClient.CreateAiPairingCodeAsync(storeId, CancellationToken.None);
                codeText.Text = pairing.Code;
                expiresAt = pairing.ExpiresAtUtc;
                countdown.Start();
            }
            catch (Exception ex)
            {
                // On failure the code stays as the placeholder and the timer stays stopped, and
                // only the error message is shown.
                statusText.Text = ex.Message;
            }
        }
    }

    /// <summary>
    /// Returns true when the window may close, false to keep it open.
    /// </summary>
    private async Task<bool> ConfirmExitAsync()
    {
        PendingSyncSummary pending;
        try
        {
            pending = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
        }
        catch
        {
            // If the summary cannot be read, exit is allowed without any prompt.
            return true;
        }

        // Cashier branch: applies when a logged-in cashier has an open shift or pending events.
        // There is no exit-without-sync option here.
        if (userLoggedIn && currentUser.Role == UserRole.Cashier && (cashierSessionStarted || pending.PendingCount > 0))
        {
            var shiftDialog = new ContentDialog
            {
                Title = "Закрытие смены кассира",
                Content = $"Перед выходом кассир должен отправить локальные операции и закрыть смену на сервере. Ожидает отправки: {pending.PendingCount}.",
                PrimaryButtonText = "Синхронизировать и закрыть",
                CloseButtonText = "Остаться в LANDEVIO",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await shiftDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                ShowAction("Выход отменен: кассир должен закрыть смену через синхронизацию.");
                return false;
            }

            await SynchronizePendingEventsAsync(true);
            // The summary is re-read after sync instead of relying on the sync call itself.
            var afterSync = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
            // Both conditions must hold. For example, 0 pending but cashierSessionStarted still
            // true keeps the window open.
            var canClose = afterSync.PendingCount == 0 && !cashierSessionStarted;
            if (!canClose)
            {
                ShowAction($"LANDEVIO остался открыт: смена или pending sync еще не закрыты. Ожидает отправки: {afterSync.PendingCount}.");
            }

            return canClose;
        }

        // A non-cashier with nothing pending exits immediately.
        if (pending.PendingCount <= 0)
        {
            return true;
        }

        var pendingDialog = new ContentDialog
        {
            Title = "Есть несинхронизированные данные",
            Content = $"На этом устройстве есть локальные операции, которых еще нет в центральной базе: {pending.PendingCount}. Лучше синхронизировать перед выходом.",
            PrimaryButtonText = "Синхронизировать",
            SecondaryButtonText = "Выйти без синхронизации",
            CloseButtonText = "Остаться",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await pendingDialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await SynchronizePendingEventsAsync(false);
            // Exit happens only if sync drained every pending event. Otherwise the window stays
            // open, and no message is shown in this branch.
            return (await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None)).PendingCount == 0;
        }

        // Close, including dismissing the dialog, counts as cancel.
        if (result != ContentDialogResult.Secondary)
        {
            ShowAction("Выход отменен. Данные остаются на этом устройстве и ждут синхронизации.");
            return false;
        }

        // The second confirmation defaults to Close, so pressing Enter does not exit without sync.
        var confirmDialog = new ContentDialog
        {
            Title = "Выйти без синхронизации?",
            Content = "LANDEVIO сохранит данные на этом компьютере, но центральная база, другие устройства и отчеты не увидят эти операции до следующей синхронизации.",
            PrimaryButtonText = "Понимаю, выйти",
            CloseButtonText = "Остаться и синхронизировать",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        if (await confirmDialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The count reported is the one read before the dialogs, not a fresh one.
            ShowAction($"Выход без синхронизации: {pending.PendingCount} событий сохранены локально и будут отправлены позже.");
            return true;
        }

        ShowAction("Выход отменен. Нажмите «Синхронизировать», когда сервер доступен.");
        return false;
    }
}

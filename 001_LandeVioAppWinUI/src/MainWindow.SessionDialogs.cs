/*
 * These MainWindow members build ContentDialogs in code and feed their results into shared window
 * state and the sync client. Changing store state and starting a cashier shift both pass a
 * permission check or a confirmation before calling syncClient, and then reload the chain or apply
 * the returned snapshot. The flags userLoggedIn, cashierSessionStarted and cashierSessionClosed
 * change here, and ApplyRoleAccess runs after them so the visible sections match. With AlphaMode
 * enabled, a shift can start locally when the server is not used or fails. Results and errors go
 * to the user through ShowAction.
 */
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;
using LandeVio.Application;
using LandeVio.Application.Erp;
using LandeVio.Application.Sessions;
using LandeVio.Domain.Inventory;
using LandeVio.Domain;
using LandeVio.Domain.Sales;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the new staff member's credentials once in a modal dialog. The status message written
    /// afterwards names only the login, so the password stays out of the action text.
    /// </summary>
    private async Task ShowStaffCredentialsDialogAsync(string displayName, string storeName, string userName, string password)
    {
        var credentialsPanel = new StackPanel { Spacing = 8 };
        credentialsPanel.Children.Add(new TextBlock { Text = $"Сотрудник «{displayName}» создан для «{storeName}». Передайте эти данные для входа — временный пароль показывается один раз.", TextWrapping = TextWrapping.Wrap });
        credentialsPanel.Children.Add(new TextBlock { Text = $"Логин: {userName}", FontWeight = FontWeights.SemiBold });
        credentialsPanel.Children.Add(new TextBlock { Text = $"Пароль: {password}", FontWeight = FontWeights.SemiBold });
        var credentialsDialog = new ContentDialog { Title = "Данные для входа", Content = credentialsPanel, CloseButtonText = "Готово", XamlRoot = Content.XamlRoot };
        await credentialsDialog.ShowAsync();
        ShowAction($"Сотрудник создан: {userName}. Временный пароль показан один раз.");
    }

    /// <summary>Включает или отключает магазин сети через API. Отключение мягкое.</summary>
    private async Task SetStoreStateAsync(bool enable, Guid targetStoreId, string storeName)
    {
        // The role check runs before any dialog or network call, so a user without rights never
        // sees the confirmation.
        if (!CanUseErp)
        {
            ShowAction("Управление магазинами доступно только владельцу или администратору.");
            return;
        }

        // Only disabling the store in storeId, where the app is working now, is refused. Enabling
        // it is still allowed.
        if (!enable && targetStoreId == storeId)
        {
            ShowAction($"Нельзя отключить «{storeName}» — вы сейчас работаете в этом магазине.");
            return;
        }

        if (!enable)
        {
            // Only disabling asks for confirmation. DefaultButton is Close, so pressing Enter
            // cancels.
            var confirmDialog = new ContentDialog
            {
                Title = "Отключить магазин?",
                Content = new TextBlock { Text = $"Отключить магазин «{storeName}»? Он скроется из сети, данные сохранятся.", TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "Отключить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            // Any result other than Primary, such as Close or Escape, aborts without a message.
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        try
        {
            // The API call is sent only after EnsureErpAuthAsync returns true.
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы изменить состояние магазина.");
                return;
            }

            await syncClient.SetStoreStateAsync(targetStoreId, new SetStoreStateRequest(enable), CancellationToken.None);
            ShowAction(enable ? $"«{storeName}» включена и снова видна в сети." : $"«{storeName}» отключена — данные сохранены.");
            // The chain is reloaded only after the call succeeds, so the list shows the new state.
            // A thrown exception skips the reload.
            await LoadChainAsync();
        }
        catch (ApiRuleException ex)
        {
            // Rule violations from the server are shown as their own message. Other exceptions are
            // shown after a generic prefix.
            ShowAction(ex.Message);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось изменить состояние магазина: {ex.Message}");
        }
    }

    private async void ShowSaleTotal_Click(object sender, RoutedEventArgs e)
    {
        // Line totals are summed as Money, starting from zero in TJS.
        var totalMoney = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        var total = totalMoney.Amount;
        var discount = currentDiscount?.Amount ?? 0m;
        // The amount due is clamped at zero. For lines of 120.00 and 30.00 with a 200.00 discount,
        // total is 150.00 and toPay is Math.Max(0, -50.00) = 0.00.
        var toPay = Math.Max(0, total - discount);

        // The dialog's discount row shows the raw discount even when it exceeds the sum, while the
        // amount due shows the clamped value.
        var content = new ContentDialog
        {
            Title = "Итог операции",
            Content = $"Позиций: {currentLines.Count}\nСумма: {total:0.00}\nСкидка: {currentDiscount?.Amount ?? 0m:0.00}\nК оплате: {Math.Max(0, toPay):0.00}",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        await content.ShowAsync();
        ShowAction($"Итог показан: к оплате {Math.Max(0, toPay):0.00} TJS.");
    }

    private async Task StartCashierWorkSessionAsync()
    {
        // The pending count is read before the dialog so the message can mention it and the local
        // fallback can receive it.
        var pendingSummaryData = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
        var alphaMode = AlphaMode.IsEnabled;
        // Three texts: alpha mode with unsynced operations, alpha mode with none, and the normal
        // mode that requires the server.
        var message = alphaMode
            ? pendingSummaryData.PendingCount > 0
                ? $"На устройстве есть несинхронизированные операции: {pendingSummaryData.PendingCount}. Они сохранены локально и не будут удалены. Можно начать смену и синхронизировать позже."
                : "Смена будет открыта на этом устройстве. Если сервер доступен, LANDEVIO также обновит склад перед началом работы."
            : "Для работы кассира нужно подключиться к серверу, получить актуальный склад и открыть смену.";

        var alphaCashierDialog = new ContentDialog
        {
            Title = "Начать смену",
            Content = message,
            PrimaryButtonText = "Начать смену",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Declining keeps the register hidden: the flag is cleared and access is reapplied.
        if (await alphaCashierDialog.ShowAsync() != ContentDialogResult.Primary)
        {
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Смена не начата. Касса скрыта до открытия смены.");
            return;
        }

        try
        {
            // In alpha mode an unauthenticated client skips the server entirely. In normal mode
            // the request is sent anyway, and its failure lands in the catch.
            if (!syncClient.IsAuthenticated && alphaMode)
            {
                StartLocalCashierSession(pendingSummaryData.PendingCount, "Серверная сессия не открывалась: вход выполнен локально.");
                return;
            }

            var startResult = await syncClient.StartSessionAsync(
                new StartCashierSessionRequest(storeId, sessionId, deviceId, Environment.MachineName),
                CancellationToken.None);

            // The flags are set before ApplyRoleAccess so the register opens. cashierSessionClosed
            // is reset so a previous close no longer applies.
            cashierSessionStarted = true;
            cashierSessionClosed = false;
            await ApplyServerSnapshotSafelyAsync(startResult.Snapshot);
            ApplyRoleAccess();
            PlaySuccessAnimation("Смена начата");
            ShowAction($"Смена начата: {startResult.Session.StartedAtUtc.LocalDateTime:g}. Касса готова к работе.");
            // Focus moves to the scan box so scanner input goes there right away.
            ScanBox.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // In alpha mode any exception in the try, including one from applying the snapshot,
            // falls back to a local session.
            if (alphaMode)
            {
                StartLocalCashierSession(pendingSummaryData.PendingCount, $"Сервер недоступен: {ex.Message}");
                return;
            }

            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction($"Смена не начата: {ex.Message}. Кассир не может работать без подключения.");
        }
    }

    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        // The product comes from the sender's Tag. Anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not Product product)
        {
            return;
        }

        // The entry is found by Id because list entries are replaced with `with` rather than
        // changed in place, so the Tag object may be an older copy.
        var index = products.FindIndex(p => p.Id == product.Id);
        if (index < 0)
        {
            return;
        }

        // Избранное — не удаление: только пометка, саму позицию она не трогает.
        products[index] = products[index] with { IsFavorite = !products[index].IsFavorite };
        var toggled = products[index];
        try
        {
            // If saving fails, the in-memory toggle is kept and the view is still refreshed.
            await localStore.SetProductPresentationAsync(toggled.Id, toggled.IsFavorite, toggled.ImagePath, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось сохранить избранное: {ex.Message}");
        }

        // The current scan text is passed back so the active filter survives the refresh.
        RefreshAll(ScanBox?.Text);
        ShowAction(toggled.IsFavorite ? $"«{toggled.NameRu}» добавлен в избранное." : $"«{toggled.NameRu}» убран из избранного.");
    }

    private async Task TryLoginSyncAsync()
    {
        var userBox = new TextBox { Header = "Пользователь" };
        var passwordBox = new PasswordBox { Header = "Пароль" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = AlphaMode.IsEnabled
                ? "Введите логин и пароль. Для beta используйте выданные вам учетные данные."
                : "Введите логин и пароль. LANDEVIO откроет разделы по роли пользователя.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(userBox);
        panel.Children.Add(passwordBox);

        var dialog = new ContentDialog
        {
            Title = "Вход в LANDEVIO",
            Content = panel,
            PrimaryButtonText = "Войти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Cancelling the login locks the system: both the login and shift flags are cleared before
        // access is reapplied.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            userLoggedIn = false;
            cashierSessionStarted = false;
            ApplyRoleAccess();
            ShowAction("Вход отменен. Система закрыта до входа пользователя.");
            return;
        }

        // The entered values are passed on unvalidated. Empty fields are left to
        // TryLoginWithCredentialsAsync.
        await TryLoginWithCredentialsAsync(userBox.Text, passwordBox.Password);
    }
}

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Sales;
using LandeVio.Application.Sessions;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.UI;

namespace LandeVio.App.WinUI;

using Application = Microsoft.UI.Xaml.Application;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Dialog for staff accounts, available only to roles that pass CanManageUsers. Each account
    /// has a server user, a Windows sign-in and a copy in the local database. The handlers below
    /// change these in a fixed order and undo the earlier steps when a later one fails.
    /// </summary>
    private async void Users_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageUsers(session.CurrentUser.Role)) { ShowMessage("Недостаточно прав", "Управлять пользователями может только владелец."); return; }
        var telegramPrompt = """
Отправь пользователю из Telegram-бота LandeVio:
/invite manager
/invite cashier
/invite stock_keeper
/invite inventory
/invite accountant

Бот создаст одноразовую ссылку. Сотрудник откроет её, скачает Setup.exe и поставит флажок «Присоединиться к существующему LandeVio». После установки откроется точная страница ввода кода, где нужно нажать «Вставить и войти».

Если нужен удалённый вход без Telegram — создайте временного пользователя на вкладке «На этом устройстве». Обрабатывать заказы в мобильном меню и на кухне могут все авторизованные сотрудники.
""";

        var localUserCombo = new ComboBox { Header = "Без удалённого входа", DisplayMemberPath = "DisplayLabel", MinWidth = 300 };
        void RefreshLocalUsers()
        {
            var ownerCanReset = string.Equals(session.CurrentUser.Role, "Owner", StringComparison.OrdinalIgnoreCase);
            localUserCombo.ItemsSource = users.Select(user => new
            {
                Model = user,
                DisplayLabel = user.UserName.Equals(WindowsLocalAccount.Name, StringComparison.OrdinalIgnoreCase)
                    ? $"{user.DisplayName} ({user.Role}) — нельзя изменить"
                    : $"{user.DisplayName} ({user.Role}){(user.IsActive ? string.Empty : " — отключён")}{(ownerCanReset ? string.Empty : " — пароль не менять")}"
            }).ToList();
            // The first user is selected automatically, so the editor fields are filled as soon as
            // the dialog opens.
            localUserCombo.SelectedIndex = users.Count > 0 ? 0 : -1;
        }
        RefreshLocalUsers();

        var localUserName = new TextBox { Header = "Логин", PlaceholderText = "например, cashier" };
        var localDisplayName = new TextBox { Header = "Отображаемое имя", PlaceholderText = "Кассир" };
        var localRole = new ComboBox
        {
            Header = "Эта же учётная запись для Windows-входа на этом компьютере",
            SelectedIndex = 3
        };
        localRole.Items.Add("Manager");
        localRole.Items.Add("StockKeeper");
        localRole.Items.Add("InventoryAssistant");
        localRole.Items.Add("Cashier");
        localRole.Items.Add("Accountant");
        var localPassword = new PasswordBox { Header = "Пароль" };
        var localActive = new ToggleSwitch { Header = "Сотрудник активен", IsOn = true };
        void SetLocalAccountEditorEnabled(bool isEnabled)
        {
            localUserName.IsEnabled = isEnabled;
            localDisplayName.IsEnabled = isEnabled;
            localRole.IsEnabled = isEnabled;
            localPassword.IsEnabled = isEnabled;
            localActive.IsEnabled = isEnabled;
        }
        localUserCombo.SelectionChanged += (_, _) =>
        {
            if (localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) is UserAccount selected)
            {
                var isOperationsAccount = selected.UserName.Equals(WindowsLocalAccount.OperationsName, StringComparison.OrdinalIgnoreCase);
                if (isOperationsAccount)
                {
                    localRole.SelectedItem = UserRole.Normalize(selected.Role) == LandeVio.Domain.Security.UserRole.Cashier ? "StockKeeper" : "Cashier";
                }
                localUserName.Text = selected.UserName;
                localDisplayName.Text = selected.DisplayName;
                localRole.SelectedItem = selected.Role;
                localActive.IsOn = selected.IsActive;
                // Protected accounts and the Operations account are shown but cannot be edited.
                SetLocalAccountEditorEnabled(CanManageUsers(session.CurrentUser.Role)
                    && !WindowsLocalAccount.IsProtected(selected.UserName)
                    && !isOperationsAccount);
            }
            else
            {
                SetLocalAccountEditorEnabled(true);
            }
        };

        var createLocalUser = new Button { Content = "Создать", IsEnabled = false };
        var updateLocalUser = new Button { Content = "Сохранить выбранного", IsEnabled = false };
        var ownerResetLocalPassword = new Button { Content = "Сбросить пароль владельца", IsEnabled = false };
        var deleteLocalUser = new Button { Content = "Удалить пользователя", IsEnabled = false };
        var registerManagedCard = new Button { Content = "Зарегистрировать карту", IsEnabled = false };
        var localStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.74 };
        createLocalUser.Click += async (_, args) =>
        {
            // All four buttons stay disabled while the operation runs, so a second click cannot
            // start another change on the same account in parallel.
            createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = false;
            // Becomes true only once the Windows account exists. If an exception is thrown after
            // that point, the catch block deletes that account, so no Windows sign-in is left
            // without a stored staff record.
            var passwordWasSet = false;
            try
            {
                var startupAccessAllowed = await UserDetailsReviewDialog.ConfirmStartupAccessAsync(Content.XamlRoot, WindowsLocalAccount.CanSignIn(localUserName.Text));
                if (!startupAccessAllowed)
                {
                    localStatus.Text = "Добавление пользователя отменено";
                    localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
                    return;
                }

                await InitializationAccessPolicy.EnsureLocalOwnerCredentialsAvailableAsync(access);
                var roleTag = localRole.SelectedItem as string ?? LandeVio.Domain.Security.UserRole.Cashier;
                var role = LandeVio.Domain.Security.UserRole.Normalize(roleTag);
                if (WindowsLocalAccount.IsOperationsCombinedAccount(localUserName.Text, roleTag))
                {
                    localStatus.Text = "Эта роль недоступна для учётной записи Operations";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }

                var passwordCheck = UserPasswordPolicy.ValidateNewPassword(localPassword.Password);
                if (!passwordCheck.IsValid)
                {
                    localStatus.Text = passwordCheck.Message;
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }
                var request = new CreateUserRequest(localUserName.Text, localDisplayName.Text, localPassword.Password, roleTag, localActive.IsOn);
                // The server user is created before the Windows account. If the server refuses,
                // nothing has been created on this computer.
                var remote = await api.CreateUserAsync(request);
                if (!remote.Success)
                {
                    ShowMessage("Не удалось создать сотрудника", FormatSyncMessage(remote.Error));
                    return;
                }
                var user = ToLocalUser(remote.Item!);
                // The Windows account gets a local PBKDF2 hash of the same password the server
                // received.
                var localPasswordHash = new Pbkdf2PasswordHasher().Hash(request.Password);
                var windowsResult = await WindowsLocalAccount.EnsureAccountAsync(user.UserName, password, user.Role, user.IsActive, localPasswordHash);
                if (!windowsResult.Success)
                {
                    // If the Windows step fails, the new server user is removed where the cleanup
                    // allows it. The message then says whether the user was removed or whether a
                    // full sync is needed.
                    await UnavailableWindowsAccountCleanup.DeleteIfSafeAsync(api, user.Id, windowsResult.Message);
                    if (UnavailableWindowsAccountCleanup.ShouldRemoveUnavailableStaffAccount(windowsResult.Message))
                    {
                        localStatus.Text = $"{windowsResult.Message} Неполная учётная запись удалена из каталога; для окончательного удаления оставьте это окно открытым, специалист выполнит HardDelete.bat и повторно синхронизацию с удалением входа на 127.0.0.1:5500.";
                        localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                        return;
                    }
                    localStatus.Text = $"{windowsResult.Message} Обе площадки использовали один пароль; для повторной проверки выполните «Синхронизировать всё» в этом же окне.";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }
                passwordWasSet = true;
                // dbLock serialises repository access with other tasks on this window. The users
                // list is reloaded inside the lock, so it matches the database.
                await dbLock.WaitAsync();
                try
                {
                    await repository.UpsertUserAsync(user);
                    users = (await repository.ListUsersAsync(storeId)).ToList();
                }
                finally { dbLock.Release(); }
                RefreshLocalUsers();
                UpdateDashboard();
                UpdateAdministration();
                lastUsersPullUtc = DateTimeOffset.UtcNow;
                await SaveSettingsAsync();
                var hostCount = await WriteProvisionScriptsAsync(role, user.Id);
                var wingetScriptCreated = await WingetZeroTouchInstaller.TryWriteInstallerScriptAsync();
                RegistrationStatus.Text = wingetScriptCreated
                    ? $"Скрипты Windows и WinGet созданы для {hostCount} рабочих мест"
                    : $"Скрипты созданы для {hostCount} рабочих мест";
                localStatus.Text = "Сотрудник создан: готов к удалённому и Windows-входу";
                localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
            }
            catch (Exception ex)
            {
                if (passwordWasSet)
                {
                    var rollback = await WindowsLocalAccount.DeleteAccountAsync(localUserName.Text);
                    localStatus.Text = rollback.Success
                        ? "Не удалось сохранить сотрудника в базе: временная учётная запись Windows удалена"
                        : "Не удалось сохранить сотрудника в базе и откатить Windows-входы";
                }
                else localStatus.Text = "Не удалось создать сотрудника";
                localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                ShowMessage("Не удалось создать сотрудника", FormatSyncMessage(ex.Message));
            }
            finally
            {
                // After create, update or delete, the buttons are re-enabled only when a user is
                // selected. The password-dependent rules in UpdateLocalUserButtons apply again on
                // the next change.
                updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = CanManageUsers(session.CurrentUser.Role) && localUserCombo.SelectedItem is not null;
            }
        };
        updateLocalUser.Click += async (_, args) =>
        {
            createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = false;
            try
            {
                var startupAccessAllowed = await UserDetailsReviewDialog.ConfirmStartupAccessAsync(Content.XamlRoot, WindowsLocalAccount.CanSignIn(localUserName.Text));
                if (!startupAccessAllowed)
                {
                    localStatus.Text = "Изменение пользователя отменено";
                    localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
                    return;
                }

                await InitializationAccessPolicy.EnsureLocalOwnerCredentialsAvailableAsync(access);
                if (localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) is not UserAccount selected)
                {
                    return;
                }
                var roleTag = localRole.SelectedItem as string ?? LandeVio.Domain.Security.UserRole.Cashier;
                var role = LandeVio.Domain.Security.UserRole.Normalize(roleTag);
                if (WindowsLocalAccount.IsOperationsCombinedAccount(localUserName.Text, roleTag))
                {
                    localStatus.Text = "Учётная запись Operations работает только на Cashier/StockKeeper";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }

                // The password is always changed when saving. A blank field means a random
                // temporary password is generated and sent, and Windows gets a local hash of it, so
                // that the Windows account and the server share the same credential.
                UserPasswordChangeResult? passwordUpdate = null;
                string localCredentialHash;
                if (!string.IsNullOrWhiteSpace(localPassword.Password))
                {
                    passwordUpdate = await api.ChangeUserPasswordAsync(selected.Id, new ChangeUserPasswordRequest(localPassword.Password));
                    if (!passwordUpdate.Success)
                    {
                        ShowMessage("Не удалось обновить пароль", FormatSyncMessage(passwordUpdate.Error));
                        return;
                    }
                    localCredentialHash = passwordUpdate.PasswordHash!;
                }
                else
                {
                    var temporaryPassword = WindowsLocalAccount.GeneratePassword();
                    var temporaryHash = new Pbkdf2PasswordHasher().Hash(temporaryPassword);
                    passwordUpdate = await api.ChangeUserPasswordAsync(selected.Id, new ChangeUserPasswordRequest(temporaryPassword));
                    if (!passwordUpdate.Success)
                    {
                        ShowMessage("Не удалось подготовить вход", FormatSyncMessage(passwordUpdate.Error));
                        return;
                    }
                    localCredentialHash = temporaryHash;
                }

                // The Windows step runs only after the server has accepted the new password, and
                // it uses the same hash.
                var windowsResult = await WindowsLocalAccount.EnsureAccountAsync(localUserName.Text, password, role, localActive.IsOn, localCredentialHash);
                if (!windowsResult.Success)
                {
                    // The employee already exists, so nothing is deleted. Where an old hash is
                    // stored here, the server gets it back, so both sign-ins keep the old password.
                    if (selected.PasswordHash != "server-managed")
                    {
                        await api.UpsertUserCredentialHashAsync(selected.Id, new UpsertUserCredentialHashRequest(selected.PasswordHash));
                    }
                    localStatus.Text = $"{windowsResult.Message} Сотрудник не удалён, профиль не изменён; для безопасного повтора синхронизируйте всё в этом же окне.";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }
                // The profile fields are saved last. If this fails after the password has changed,
                // the old hash is restored on the server and on Windows. Protected accounts and
                // accounts stored here with the "server-managed" mark instead of a hash are the
                // exception: their password is left as it now is.
                var remote = await api.UpdateUserAsync(selected.Id, new(localUserName.Text, localDisplayName.Text, roleTag, localActive.IsOn));
                if (!remote.Success && passwordUpdate is not null)
                {
                    if (WindowsLocalAccount.IsProtected(selected.UserName))
                    {
                        localStatus.Text = "Пароль Windows и открытых площадок синхронизирован, но защищённый профиль не был изменён";
                        localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                        return;
                    }
                    if (selected.PasswordHash == "server-managed")
                    {
                        ShowMessage("Изменения не сохранены", FormatSyncMessage(remote.Error));
                        return;
                    }
                    var rollback = await api.UpsertUserCredentialHashAsync(selected.Id, new UpsertUserCredentialHashRequest(selected.PasswordHash));
                    await WindowsLocalAccount.ResetPasswordAsync(selected.UserName, selected.PasswordHash);
                    if (!rollback.Success)
                    {
                        // If restoring the server hash fails as well, Windows is set back to the
                        // new hash, so both sign-ins still use the same password.
                        await WindowsLocalAccount.EnsureAccountAsync(selected.UserName, password, selected.Role, selected.IsActive, passwordUpdate.PasswordHash!);
                        localStatus.Text = "Не удалось сохранить данные на центральном ПК, Windows-пароль временно синхронизирован с удалённым входом";
                        localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                        return;
                    }
                    ShowMessage("Изменения не сохранены", FormatSyncMessage(remote.Error));
                    return;
                }
                // When the update fails and no password change is pending, the local database is
                // not updated, but the scripts and settings below still run.
                if (remote.Success)
                {
                    await dbLock.WaitAsync();
                    try
                    {
                        await repository.UpsertUserAsync(ToLocalUser(remote.Item!));
                        users = (await repository.ListUsersAsync(storeId)).ToList();
                    }
                    finally { dbLock.Release(); }
                }
                UpdateDashboard();
                UpdateAdministration();
                lastUsersPullUtc = DateTimeOffset.UtcNow;
                await SaveSettingsAsync();
                var hostCount = await WriteProvisionScriptsAsync(role);
                var wingetScriptCreated = await WingetZeroTouchInstaller.TryWriteInstallerScriptAsync();
                RegistrationStatus.Text = wingetScriptCreated
                    ? $"Скрипты Windows и WinGet обновлены для {hostCount} рабочих мест"
                    : $"Скрипты обновлены для {hostCount} рабочих мест";
                localStatus.Text = "Выбранный сотрудник сохранён вместе с входами";
                localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
            }
            catch (Exception ex)
            {
                localStatus.Text = "Не удалось сохранить изменения";
                localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                ShowMessage("Не удалось сохранить изменения", FormatSyncMessage(ex.Message));
            }
            finally
            {
                updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = CanManageUsers(session.CurrentUser.Role) && localUserCombo.SelectedItem is not null;
            }
        };
        ownerResetLocalPassword.Click += async (_, args) =>
        {
            createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = false;
            try
            {
                // Only the Owner may reset passwords, and never on protected accounts. Otherwise
                // the click does nothing.
                if (!string.Equals(session.CurrentUser.Role, "Owner", StringComparison.OrdinalIgnoreCase)
                    || localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) is not UserAccount selected
                    || WindowsLocalAccount.IsProtected(selected.UserName))
                {
                    return;
                }

                var newPassword = localPassword.Password;
                if (!UserPasswordPolicy.ValidateNewPassword(newPassword).IsValid)
                {
                    localStatus.Text = "Временный пароль должен содержать минимум 6 символов и может быть любой";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }

                createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = false;
                ownerResetLocalPassword.Content = "Сброс пароля...";

                var temporaryHash = new Pbkdf2PasswordHasher().Hash(newPassword!);
                // The Windows password is set before the server hash. If Windows refuses, the
                // server keeps the old password.
                var temporaryWindows = await WindowsLocalAccount.EnsureAccountAsync(selected.UserName, password, selected.Role, selected.IsActive, temporaryHash);
                if (!temporaryWindows.Success)
                {
                    localStatus.Text = temporaryWindows.Message;
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    return;
                }

                var remote = await api.UpsertUserCredentialHashAsync(selected.Id, new UpsertUserCredentialHashRequest(temporaryHash));
                if (!remote.Success) { ShowMessage("Не удалось записать пароль на ПК 10", FormatSyncMessage(remote.Error)); return; }
                // The local copy keeps the hash the server returned, not the one computed here.
                await repository.UpsertUserAsync(selected with { PasswordHash = remote.Item!.PasswordHash });
                lastUsersPullUtc = DateTimeOffset.UtcNow;
                await SaveSettingsAsync();
                localStatus.Text = "Пароль сброшен на обеих площадках";
                localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
            }
            finally
            {
                // Create is always enabled again here, even if the reset was skipped or failed.
                createLocalUser.IsEnabled = true;
                updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = CanManageUsers(session.CurrentUser.Role) && localUserCombo.SelectedItem is not null;
                ownerResetLocalPassword.Content = "Сбросить пароль владельца";
            }
        };
        // Deletes a staff member. The Windows sign-in is removed first. If the server delete then
        // fails, the Windows account is recreated with the original hash, so the user can still
        // sign in as before.
        deleteLocalUser.Click += async (_, args) =>
        {
            createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = false;
            try
            {
                var startupAccessAllowed = await UserDetailsReviewDialog.ConfirmStartupAccessAsync(Content.XamlRoot, WindowsLocalAccount.CanSignIn(localUserName.Text));
                if (!startupAccessAllowed)
                {
                    localStatus.Text = "Удаление пользователя отменено";
                    localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
                    return;
                }

                await InitializationAccessPolicy.EnsureLocalOwnerCredentialsAvailableAsync(access);
                if (localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) is not UserAccount selected)
                {
                    return;
                }
                // Removing the signed-in user or a protected account is refused before anything
                // changes.
                if (selected.Id == session.CurrentUser.Id)
                {
                    ShowMessage("Нельзя удалить себя", "Сначала войдите под другим владельцем.");
                    return;
                }
                if (WindowsLocalAccount.IsProtected(selected.UserName))
                {
                    ShowMessage("Нельзя удалить технологическую учётную запись", "Эта запись защищена.");
                    return;
                }

                var originalPasswordHash = selected.PasswordHash;
                var windowsResult = await WindowsLocalAccount.DeleteAccountAsync(selected.UserName);
                if (!windowsResult.Success)
                {
                    localStatus.Text = "Не удалось удалить локальный Windows-вход, сотрудник не удалён";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    ShowMessage("Не удалось удалить локальный вход", windowsResult.Message);
                    return;
                }

                var remote = await api.DeleteUserAsync(selected.Id);
                if (!remote.Success)
                {
                    windowsResult = await WindowsLocalAccount.EnsureAccountAsync(selected.UserName, password, selected.Role, selected.IsActive, originalPasswordHash);
                    localStatus.Text = windowsResult.Success
                        ? "Не удалось удалить SQL-аккаунт; Windows-вход восстановлен"
                        : "Не удалось удалить SQL-аккаунт и восстановить Windows-вход";
                    localStatus.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
                    ShowMessage("Не удалось удалить сотрудника", FormatSyncMessage(remote.Error));
                    return;
                }
                // Hosts registered to the deleted user are removed on a best-effort basis. If
                // listing the hosts fails, this step is skipped without an error.
                var hostCleanup = await api.ListHostsAsync();
                if (hostCleanup.Success)
                    foreach (var host in hostCleanup.Items.Where(x => x.UserId == selected.Id))
                        await api.DeleteHostAsync(host.Id);
                await dbLock.WaitAsync();
                try
                {
                    await repository.DeleteUserAsync(selected.Id);
                    users = (await repository.ListUsersAsync(storeId)).ToList();
                }
                finally { dbLock.Release(); }
                RefreshLocalUsers();
                UpdateDashboard();
                UpdateAdministration();
                lastUsersPullUtc = DateTimeOffset.UtcNow;
                await SaveSettingsAsync();
                var hostCount = await WriteProvisionScriptsAsync(session.CurrentUser.Role);
                var wingetScriptCreated = await WingetZeroTouchInstaller.TryWriteInstallerScriptAsync();
                RegistrationStatus.Text = wingetScriptCreated
                    ? $"Скрипты Windows и WinGet обновлены для {hostCount} рабочих мест"
                    : $"Скрипты обновлены для {hostCount} рабочих мест";
                localStatus.Text = "Сотрудник и его локальный Windows-вход удалены";
                localStatus.Foreground = (Brush)Application.Current.Resources["MelvivikLabelBrush"];
            }
            finally
            {
                createLocalUser.IsEnabled = updateLocalUser.IsEnabled = ownerResetLocalPassword.IsEnabled = deleteLocalUser.IsEnabled = CanManageUsers(session.CurrentUser.Role) && localUserCombo.SelectedItem is not null;
            }
        };
        // Recalculates which buttons are enabled whenever the name, role, password or selection
        // changes. Create, update and reset need a password that passes the policy. Delete does
        // not, but it excludes the current user.
        void UpdateLocalUserButtons()
        {
            var canManage = CanManageUsers(session.CurrentUser.Role);
            var isOwner = string.Equals(session.CurrentUser.Role, "Owner", StringComparison.OrdinalIgnoreCase);
            var selected = localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) as UserAccount;
            var isProtected = selected is not null && WindowsLocalAccount.IsProtected(selected.UserName);
            var passwordCheck = UserPasswordPolicy.ValidateNewPassword(localPassword.Password);
            var remoteTargetProtected = selected is not null
                && selected.Role.Equals(LandeVio.Domain.Security.UserRole.Owner, StringComparison.OrdinalIgnoreCase)
                && !isOwner;
            createLocalUser.IsEnabled = canManage && passwordCheck.IsValid;
            updateLocalUser.IsEnabled = canManage && selected is not null && !isProtected && passwordCheck.IsValid;
            ownerResetLocalPassword.IsEnabled = canManage && selected is not null && !isProtected && passwordCheck.IsValid;
            deleteLocalUser.IsEnabled = canManage && selected is not null && selected.Id != session.CurrentUser.Id && !isProtected;
            // Card registration needs an active user whose role can sell or run production, or a
            // pending registration import. Owner accounts are excluded unless the current user is
            // an Owner.
            registerManagedCard.IsEnabled = canManage
                && selected is not null
                && selected.IsActive
                && !remoteTargetProtected
                && (UserRole.CanCreateSale(selected.Role) || UserRole.CanManageProduction(selected.Role) || pendingRegistrationImport is not null);
            var localizedPasswordError = UserPasswordPolicy.FormatExplanation(passwordCheck.Message);
            // A message mentioning scripts is kept so the result of the last operation stays
            // visible. Otherwise the password explanation replaces the status text.
            localStatus.Text = localizedPasswordError is null || localStatus.Text.Contains("Скрипт", StringComparison.Ordinal)
                ? localStatus.Text
                : localizedPasswordError;
            localStatus.Foreground = localizedPasswordError is null
                ? (Brush)Application.Current.Resources["MelvivikLabelBrush"]
                : new SolidColorBrush(ColorHelper.FromArgb(255, 213, 0, 50));
        }
        localUserName.TextChanged += (_, _) => UpdateLocalUserButtons();
        localRole.SelectionChanged += (_, _) => UpdateLocalUserButtons();
        localPassword.PasswordChanged += (_, _) => UpdateLocalUserButtons();
        localUserCombo.SelectionChanged += (_, _) => UpdateLocalUserButtons();
        registerManagedCard.Click += (_, _) => OpenManagedRegistrationDialog(localUserCombo.SelectedItem?.GetType().GetProperty("Model")?.GetValue(localUserCombo.SelectedItem) as UserAccount);
        UpdateLocalUserButtons();

        var localUsersTab = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = Cr(8),
            BorderThickness = Th(1),
            Background = (Brush)Application.Current.Resources["MelvivikSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["MelvivikLineBrush"],
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Редактирование пользователя", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    localUserCombo,
                    localUserName, localDisplayName, localRole, localPassword, localActive,
                    new TextBlock { Text = "Для нового и обычного пользователя задайте любой пароль длиной minimum от 6 символов без обязательных букв или цифр.", TextWrapping = TextWrapping.Wrap, Opacity = 0.58 },
                    new StackPanel
                    {
                        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { createLocalUser, updateLocalUser, ownerResetLocalPassword, deleteLocalUser },
                    },
                    new TextBlock { Text = "Временные пароли и скрипты удалённого присоединения скрыты из главного окна. Выданные администратором Setup-файлы больше не требуют установки ZeroTouchBootstrap.cmd в GPO/автозагрузку: нормальные обновления делает invite-клиент, авторизованный этим же администратором. Сотрудники WinGet remove могут получить только внутреннюю точку ограниченного восстановления, которая передаёт в setup не больше sync; задачи и Windows-скрипты остаются только у владельца. Секретный installer остаётся только как резервный ручной вариант каждой стрелки; старые полные runner удаляются. Зарегистрированные рабочие места используют отдельный Windows-вход Operations: он видит только нужный экран и не может открыть аккаунты, ключи, компьютеры ZeroTouch или панель специалиста. Разделы продавца и склада закрываются без ещё одного окна ввода для владельца или администратора того рабочего места; подтверждение повторно пишет их собственный audit. Локальные ярлыки подхватывают обновления без переустановки MSI.", TextWrapping = TextWrapping.Wrap, Opacity = 0.58 },
                    localStatus
                }
            }
        };

        var remoteUserSearch = new TextBox { Header = "Поиск сотрудников на сервере", PlaceholderText = "Логин, имя или роль" };
        var refreshRemoteUsers = new Button { Content = "Обновить с сервера" };
        var remoteTemporaryPassword = new PasswordBox
        {
            Header = "Временный пароль для записи на ПК 10",
            MinWidth = 320
        };
        var remoteStatus = new TextBlock { Opacity = 0.76, TextWrapping = TextWrapping.Wrap };
        var remoteUserList = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 320 };
        List<UserManagementDto> remoteUsers = [];

        // Filters the server list by login, display name or normalised role, so searching
        // "Cashier" also finds users whose role is stored under another spelling.
        void RenderRemoteUsers()
        {
            var query = remoteUserSearch.Text.Trim();
            var matches = remoteUsers.Where(user =>
                string.IsNullOrWhiteSpace(query)
                || user.UserName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || user.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                || LandeVio.Domain.Security.UserRole.Normalize(user.Role).Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(user => new RemoteUserRow(
                    user.Id,
                    user.UserName,
                    user.DisplayName,
                    LandeVio.Domain.Security.UserRole.Normalize(user.Role),
                    user.IsActive,
                    string.IsNullOrWhiteSpace(user.PasswordHash)
                        ? "Этот пароль есть только в SQL Server; старое открытое исторгџ не используется. Создайте нового сотрудника с известным временным паролем."
                        : "Пароль известен серверу: временный только тем, кто вводил его в установщике",
                    user.IsActive && LandeVio.Domain.Security.UserRole.Normalize(user.Role).Equals(LandeVio.Domain.Security.UserRole.Cashier, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            remoteUserList.ItemsSource = matches;
            remoteStatus.Text = matches.Count == 0 ? "Пользователи не найдены" : $"Найдено пользователей: {matches.Count}";
        }

        // Reloads the server users. The refresh button is enabled again in finally, whatever the
        // result. Without the manage permission this does nothing.
        async Task LoadRemoteUsersAsync(bool verboseStatus)
        {
            if (!CanManageUsers(session.CurrentUser.Role)) return;
            refreshRemoteUsers.IsEnabled = false;
            try
            {
                var loaded = await api.ListUsersAsync();
                if (!loaded.Success)
                {
                    remoteStatus.Text = FormatSyncMessage(loaded.Error);
                    return;
                }

                remoteUsers = loaded.Items.ToList();
                RenderRemoteUsers();
                if (verboseStatus)
                    remoteStatus.Text = $"Обновлено: {DateTime.Now:dd.MM.yyyy HH:mm:ss}. Сотрудников: {remoteUsers.Count}";
            }
            finally { refreshRemoteUsers.IsEnabled = true; }
        }

        remoteUserSearch.TextChanged += (_, _) => RenderRemoteUsers();
        refreshRemoteUsers.Click += async (_, args) =>
        {
            await LoadRemoteUsersAsync(true);
        };
        var remoteTab = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = Cr(8),
            BorderThickness = Th(1),
            Background = (Brush)Application.Current.Resources["MelvivikSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["MelvivikLineBrush"],
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Пользователи на сервере", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    new TextBlock { Text = "Открытый поиск показывает сохранённое указанное администратором значение. Для сотрудников без этого значения назначьте новый временный пароль.", TextWrapping = TextWrapping.Wrap, Opacity = 0.62 },
                    remoteUserSearch,
                    new StackPanel
                    {
                        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Children = { refreshRemoteUsers, remoteTemporaryPassword }
                    },
                    remoteUserList,
                    remoteStatus
                }
            }
        };

        var accessTabs = new TabView
        {
            IsAddTabButtonVisible = false,
            TabWidthMode = TabViewWidthMode.SizeToContent,
            MinWidth = 660,
            SelectedIndex = 0,
        };
        accessTabs.TabItems.Add(new TabViewItem { Header = "Сотрудники и входы", Content = localUsersTab, IsClosable = false });
        accessTabs.TabItems.Add(new TabViewItem { Header = "Чтение с сервера", Content = remoteTab, IsClosable = false });

        void UpdateRemoteUserButtons()
        {
            refreshRemoteUsers.IsEnabled = CanManageUsers(session.CurrentUser.Role);
        }
        UpdateRemoteUserButtons();

        var accessDialog = CreateDialog("Учётные записи", accessTabs);
        await accessDialog.ShowAsync();
    }

    /// <summary>
    /// Changes the signed-in user's own password on the server. The two new entries are compared
    /// before any call is made. The cached password is replaced only after the server accepts the
    /// change, so on failure the old password is still used by the steps that depend on it.
    /// </summary>
    private async void ChangeAdminPassword_Click(object sender, RoutedEventArgs e)
    {
        var dialogContent = new UserDialogControls("Новый пароль", "Подтверждение нового пароля");
        var dialog = CreateDialog("Сменить пароль", dialogContent.Root);
        dialog.PrimaryButtonText = "Сохранить";
        dialog.CloseButtonText = "Отмена";
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;
        if (dialogContent.NewPassword.Password != dialogContent.ConfirmNewPassword.Password) { ShowMessage("Пароли не совпадают", "Повторите новый пароль."); return; }

        var remote = await api.ChangeOwnPasswordAsync(new ChangeOwnPasswordRequest(dialogContent.CurrentPassword.Password, dialogContent.NewPassword.Password));
        if (!remote.Success) { ShowMessage("Не удалось сменить пароль", remote.Error!); return; }
        password = dialogContent.NewPassword.Password;
        ShowMessage("Пароль изменён", "Новый пароль действует на всех активных удалённых сессиях; ярлык 10 обновится, когда нужный Windows-пользователь войдёт на керем.");
    }

    /// <summary>
    /// Guesses column roles from cell contents alone, for sheets whose headers cannot be matched.
    /// Only the first 40 rows are scored. Each non-blank cell counts toward exactly one kind,
    /// checked in this order: date, then number, then text longer than two characters.
    /// </summary>
    private static FlexibleImportColumns InferColumnsFromValues(List<List<string>> grid)
    {
        // A ragged grid is scored up to its widest row. An empty grid gives zero columns, and
        // every role then comes back null through MaxIndex.
        var maxColumns = Math.Max(grid.Select(x => x.Count).DefaultIfEmpty(0).Max(), 0);
        var sample = grid.Take(40).ToList();
        var nameScores = new decimal[maxColumns];
        var numericScores = new decimal[maxColumns];
        var expirationScores = new decimal[maxColumns];
        var fractionalScores = new decimal[maxColumns];

        for (var column = 0; column < maxColumns; column++)
        {
            foreach (var row in sample)
            {
                var value = GridValue(row, column);
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Dates are tested before numbers on purpose. Date serials parse as decimals too,
                // and without this order a date column would compete with the quantity and price
                // columns.
                if (TryParseImportDate(value, out _))
                {
                    expirationScores[column]++;
                }
                else if (TryParseImportDecimal(value, out var number))
                {
                    numericScores[column]++;
                    // A fractional value suggests a price rather than a count. This tally decides
                    // which numeric column is taken first below.
                    if (number != Math.Truncate(number)) fractionalScores[column]++;
                }
                else if (value.Length > 2)
                {
                    // Longer texts weigh double (more than 8 characters scores 2, 3 to 8 scores
                    // 1), so a column of product names beats a column of short codes or units.
                    nameScores[column] += value.Length > 8 ? 2 : 1;
                }
            }
        }

        var nameColumn = MaxIndex(nameScores);
        var expirationColumn = MaxIndex(expirationScores);
        // Numeric columns other than the chosen name and date columns, ordered by how many
        // fractional values they hold and then by position. For example, if column 2 has 30
        // fractional cells and column 4 has none, column 2 comes first.
        var numericColumns = Enumerable.Range(0, maxColumns)
            .Where(x => x != nameColumn && x != expirationColumn)
            .Where(x => numericScores[x] > 0)
            .OrderByDescending(x => fractionalScores[x])
            .ThenBy(x => x)
            .ToList();
        // Only name, date and the first two numeric columns are inferred. The other roles stay
        // null for the reviewer to fill in. When there are no numeric columns, ElementAtOrDefault
        // yields 0, not null.
        return new FlexibleImportColumns(
            nameColumn,
            null,
            numericColumns.ElementAtOrDefault(0),
            null,
            expirationColumn,
            numericColumns.Count > 1 ? numericColumns[1] : null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Ranks a candidate header mapping. The name column counts double because a row cannot be
    /// imported without a name. Each other recognised role adds 1, so the highest possible score is
    /// 7.
    /// </summary>
    private static int HeaderScore(FlexibleImportColumns columns)
    {
        var score = 0;
        if (columns.Name is not null) score += 2;
        if (columns.Amount is not null) score++;
        if (columns.SalePrice is not null) score++;
        if (columns.PurchasePrice is not null) score++;
        if (columns.Expiration is not null) score++;
        if (columns.Supplier is not null) score++;
        return score;
    }

    /// <summary>
    /// Shows the parsed rows for review before anything is written to stock. Returns the reviewed
    /// rows when the user confirms and null when they cancel. Blank supplier, unit and batch fields
    /// are filled with defaults, so the reviewer sees exactly what will be saved.
    /// </summary>
    private async Task<List<FlexibleImportReviewRow>?> ShowImportReviewDialogAsync(
        List<FlexibleImportReviewRow> parsedRows,
        IReadOnlyList<string> warnings)
    {
        // Records are copied with "with", so the caller's list is not changed. The ListView and
        // the summary both work on this copied list.
        var rows = parsedRows.Select(x => x with
        {
            SupplierName = string.IsNullOrWhiteSpace(x.SupplierName) ? "Excel импорт" : x.SupplierName,
            Measurement = string.IsNullOrWhiteSpace(x.Measurement) ? "Штука" : x.Measurement,
            BatchNumber = string.IsNullOrWhiteSpace(x.BatchNumber) ? $"IMP-{DateTimeOffset.Now:MMddHHmm}-{Guid.NewGuid().ToString("N")[..4].ToUpperInvariant()}" : x.BatchNumber
        }).ToList();
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            ItemsSource = rows,
            ItemTemplate = CreateImportReviewTemplate(),
            Height = 360
        };

        void RefreshSummary()
        {
            summary.Text = BuildImportReviewSummary(rows, warnings);
        }

        RefreshSummary();
        var dialog = CreateDialog("Проверка Excel импорта", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Проверьте сопоставленные колонки перед записью в склад.", Opacity = 0.76 },
                summary,
                list
            }
        }, 820, 540);
        dialog.PrimaryButtonText = "Записать";
        dialog.SecondaryButtonText = "Отмена";
        dialog.DefaultButton = ContentDialogButton.Primary;
        // While any row still fails validation, the click is cancelled so the dialog stays open,
        // and the summary is refreshed to show how many rows still need fixing.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (rows.Any(x => !IsImportRowReady(x)))
            {
                args.Cancel = true;
                RefreshSummary();
            }
        };

        return await dialog.ShowAsync() == ContentDialogResult.Primary ? rows : null;
    }

    /// <summary>
    /// Writes the reviewed rows into suppliers, products, supplier catalog items and inventory
    /// lots. Rows that are not ready are skipped silently. Every ready row adds exactly one new
    /// lot, even when its product already existed.
    /// </summary>
    private async Task<FlexibleImportCommitResult> CommitFlexibleImportRowsAsync(
        IReadOnlyList<FlexibleImportReviewRow> rows,
        string sourceFileName)
    {
        var touchedProducts = new HashSet<Guid>();
        var touchedSuppliers = new HashSet<Guid>();
        var addedLots = 0;

        foreach (var row in rows.Where(IsImportRowReady))
        {
            // For a ready row the amount always parses and is positive. Empty sale or purchase
            // prices leave these values at 0.
            TryParseImportDecimal(row.AmountText, out var amount);
            TryParseImportDecimal(row.SalePriceText, out var salePrice);
            TryParseImportDecimal(row.PurchasePriceText, out var purchasePrice);
            // A blank or unreadable expiry gives null, which the display treats as having no
            // expiry date.
            DateOnly? expiration = TryParseImportDate(row.ExpirationText, out var parsedExpiration) ? parsedExpiration : null;

            var supplier = FindOrCreateSupplier(DefaultIfEmpty(row.SupplierName, "Excel импорт"));
            touchedSuppliers.Add(supplier.Id);
            var existingProduct = FindProduct(row.Name, row.Barcode);
            // The catalog price comes from the first usable source: the sheet's sale price when it
            // is above 0, then, for a new product, the purchase price, and for an existing product
            // its current sell price. An existing product's price is never reset to 0 by an empty
            // cell.
            var catalogPrice = salePrice > 0 ? salePrice : existingProduct is null ? purchasePrice : PrimarySellPrice(existingProduct);
            var product = FindOrCreateProductFromSupplierItem(
                row.Name.Trim(),
                NullIfWhiteSpace(row.Barcode),
                DefaultIfEmpty(row.Measurement, "Штука"),
                Money.Somoni(decimal.Round(catalogPrice, 2)),
                supplier.Name);
            touchedProducts.Add(product.Id);

            // There is at most one catalog item per supplier and product pair. An existing item
            // keeps its Id and gets the latest purchase price, and a new pair is added.
            var itemIndex = supplierItems.FindIndex(x => x.SupplierId == supplier.Id && x.ProductId == product.Id);
            var item = new SupplierCatalogItem(
                itemIndex >= 0 ? supplierItems[itemIndex].Id : Guid.NewGuid(),
                storeId,
                supplier.Id,
                product.Id,
                product.NameRu,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                true);
            if (itemIndex >= 0) supplierItems[itemIndex] = item; else supplierItems.Add(item);

            lots.Add(new InventoryLot(
                Guid.NewGuid(),
                storeId,
                product.Id,
                DefaultIfEmpty(row.BatchNumber, $"IMP-{DateTimeOffset.Now:MMddHHmm}-{addedLots + 1}"),
                expiration,
                amount,
                Money.Somoni(decimal.Round(purchasePrice, 2)),
                DateTimeOffset.UtcNow));
            addedLots++;
        }

        // A single audit entry covers the whole import. It is attached to the first product
        // touched, and the counts are stored in its payload. An import that writes nothing leaves
        // no audit entry.
        if (touchedProducts.Count > 0)
        {
            AddAudit(AuditAction.ProductCostUpdated, "Product", touchedProducts.First(), new
            {
                SourceFile = sourceFileName,
                Products = touchedProducts.Count,
                Lots = addedLots,
                Suppliers = touchedSuppliers.Count
            });
        }

        // Changes are saved even when no row was ready. The last three result fields are always 0
        // in this path.
        await PersistReferenceDataChangeAsync();
        return new FlexibleImportCommitResult(touchedProducts.Count, touchedSuppliers.Count, addedLots, 0, 0, 0);
    }

    /// <summary>
    /// The summary shows at most three warnings to keep the dialog short.
    /// </summary>
    private static string BuildImportReviewSummary(IEnumerable<FlexibleImportReviewRow> rows, IReadOnlyList<string> warnings)
    {
        var list = rows.ToList();
        var ready = list.Count(IsImportRowReady);
        var problems = list.Count - ready;
        var summary = $"Найдено строк: {list.Count}. Готово: {ready}. Нужно исправить: {problems}.";
        if (warnings.Count > 0) summary += " Предупреждения: " + string.Join("; ", warnings.Take(3));
        return summary;
    }

    /// <summary>
    /// Name and a positive amount are required. Expiry and the two prices may be blank, but if they
    /// are filled in they must parse.
    /// </summary>
    private static string BuildImportRowStatus(FlexibleImportReviewRow row)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(row.Name)) problems.Add("нет названия");
        if (!TryParseImportDecimal(row.AmountText, out var amount) || amount <= 0) problems.Add("количество");
        if (!string.IsNullOrWhiteSpace(row.ExpirationText) && !TryParseImportDate(row.ExpirationText, out _)) problems.Add("срок");
        if (!string.IsNullOrWhiteSpace(row.SalePriceText) && !TryParseImportDecimal(row.SalePriceText, out _)) problems.Add("цена POS");
        if (!string.IsNullOrWhiteSpace(row.PurchasePriceText) && !TryParseImportDecimal(row.PurchasePriceText, out _)) problems.Add("ориг. цена");
        return problems.Count == 0 ? "Готово" : "Проверьте: " + string.Join(", ", problems);
    }

    /// <summary>
    /// Readiness is decided by the exact status text. If the "Готово" string in
    /// BuildImportRowStatus changes, this comparison must change with it.
    /// </summary>
    private static bool IsImportRowReady(FlexibleImportReviewRow row)
    {
        return string.Equals(BuildImportRowStatus(row), "Готово", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sets the counted stock of one product on the server. The server works out the adjustment
    /// itself. The product list is reloaded from the server first, and the dialog does not open if
    /// that fails, so the choice is never made from stale data.
    /// </summary>
    private async void InventoryCorrection_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeStock(session.CurrentUser.Role)) { ShowMessage("Недостаточно прав", "Корректировка остатков доступна только администратору и инвентаризатору."); return; }
        var remoteProducts = await api.ListProductsAsync();
        if (!remoteProducts.Success)
        {
            ShowMessage("Корректировка недоступна", FormatSyncMessage(remoteProducts.Error));
            return;
        }
        products = remoteProducts.Items.Select(ToLocalProduct).ToList();
        await InventorySyncController.MergeProductsAsync(products, remoteProducts.Items);
        await CachePullAsync();
        LoadReferenceData();
        var productSearch = new TextBox { Header = "Поиск товара", Text = searchBox.Text };
        var productList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 180,
            ItemsSource = products.Take(50).ToList(),
            ItemTemplate = CreateProductTemplate()
        };
        productSearch.TextChanged += (_, _) => productList.ItemsSource = SearchProducts(productSearch.Text).Take(50).ToList();
        var heading = new TextBlock { Text = "Выберите товар", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        var group = new StackPanel { Spacing = 10, Children = { productSearch, productList } };
        var productSection = CreateAccordion("Товар", "Начните вводить название, штрихкод или артикул", group, isExpanded: true);
        var amountSection = CreateAccordion("Текущий остаток", "In POS вычислит корректировку по партиям с ближайшими сроками");
        var dialog = CreateDialog("Корректировка остатка", new StackPanel
        {
            Width = 620,
            Spacing = 10,
            Children = { heading, productSection, amountSection }
        }, 660, 500);
        dialog.PrimaryButtonText = "Сохранить";
        dialog.CloseButtonText = "Отмена";

        string? selectedProductCode = null;
        productList.SelectionChanged += (_, _) =>
        {
            if (productList.SelectedItem is Product selectedProduct)
            {
                selectedProductCode = SelectableProductCode(selectedProduct);
                heading.Text = selectedProduct.NameRu;
                // The correction controls are created only after a product is selected. The Tag
                // read after the dialog closes exists only in that case, which the null check on
                // selectedProductCode below guarantees.
                amountSection.Content = CreateInventoryCorrectionControls();
                productSection.IsExpanded = false;
            }
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || selectedProductCode is null) return;

        var controls = (InventoryCorrectionControls)((StackPanel)amountSection.Content).Tag;
        // A NumberBox reports an empty field as NaN, not 0.
        if (double.IsNaN(controls.CountedBox.Value)) { ShowMessage("Некорректное количество", "Укажите фактический остаток."); return; }
        var counted = (decimal)controls.CountedBox.Value;

        var reason = controls.ReasonCombo.SelectedItem as ComboBoxItem;
        var note = controls.NoteBox.Text.Trim();
        // A note is required only for the "Other" reason. Any other tag, or no selection at all,
        // is sent as StockTaking or Other depending on its tag.
        if (reason?.Tag?.ToString() == "Other" && string.IsNullOrWhiteSpace(note))
        {
            ShowMessage("Нет примечания", "Для варианта «Другое» обязательно укажите примечание.");
            return;
        }

        var response = await api.AdjustInventoryAsync(new InventoryAdjustmentRequest(
            storeId,
            selectedProductCode,
            decimal.Round(counted, 3),
            reason?.Tag?.ToString() == "StockTaking" ? InventoryAdjustmentReason.StockTaking : InventoryAdjustmentReason.Other,
            string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            session.CurrentUser.Id,
            IsGuid(session.CurrentHostId) ? session.CurrentHostId : null));
        if (response.Success)
        {
            ShowMessage("Остаток обновлён", $"Новый остаток: {response.Item!.AvailableQuantity:0.###}. Изменение записано в общий журнал аудита.");
            await RefreshDataAsync();
            StockPage_Loaded(this, new RoutedEventArgs());
            return;
        }

        ShowMessage("Не удалось обновить остаток", FormatSyncMessage(response.Error));
    }
}

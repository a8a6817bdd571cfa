/*
 * Adds user management and report export to the main window. OpenUsers lets only an owner or admin
 * list the store's users, create a cashier, or change the selected user's active flag and
 * password. It goes through the sync server when the server list was loaded and otherwise edits
 * the local list, and in both cases it then upserts and persists the local copy.
 * ExportReportExcelAsync writes report rows into a fresh one-sheet Excel workbook. The two private
 * enums fix integer values for tab and supplier import choices, and CameraStatus pairs a
 * connection state with a message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application;
using LandeVio.Application.Security;
using LandeVio.Application.Sessions;
using LandeVio.Domain;
using LandeVio.Domain.Security;
using Windows.Storage;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Explicit values pin each member's integer, so casts between these enums and int stay stable
    /// if members are reordered.
    /// </summary>
    private enum ErpTab
    {
        Dashboard = 0,
        Network = 1,
        Replenishment = 2,
        Search = 3,
        Prices = 4,
        Transfers = 5
    }

    private enum SupplierImportMode
    {
        CatalogOnly = 0,
        IncomingSupply = 1
    }

    /// <summary>
    /// Shows a modal dialog. The primary button creates a cashier and the secondary button saves
    /// the selected row; closing, or saving with nothing selected, changes nothing.
    /// </summary>
    private async void OpenUsers(object sender, RoutedEventArgs e)
    {
        if (currentUser.Role is not (UserRole.Owner or UserRole.Admin))
        {
            ShowAction("Пользователи доступны только владельцу или администратору.");
            return;
        }

        bool loaded = false;
        var loadedUsers = new List<UserAccount>();
        // Outside alpha mode the server is always tried; in alpha mode it is tried only when the
        // client is already signed in.
        if (!AlphaMode.IsEnabled || syncClient.IsAuthenticated)
        {
            // Outside alpha mode a failed sign-in ends the method; alpha mode goes on to the local
            // list.
            if (await EnsureAuthenticatedForSyncAsync(silentIfConfigured: false) || AlphaMode.IsEnabled)
            {
                try
                {
                    if (syncClient.IsAuthenticated)
                    {
                        var remoteUsers = await syncClient.GetUsersAsync(storeId);
                        loadedUsers = remoteUsers.Select(ToLocalUser).ToList();
                        loaded = true;
                    }
                }
                catch (Exception exception) when (AlphaMode.IsEnabled)
                {
                    // The exception filter lets errors propagate outside alpha mode. In alpha mode
                    // the message is shown and loaded stays false, so later edits stay local.
                    ShowAction("Сервер пользователей недоступен, открыт локальный список: " + exception.Message);
                }
            }
            else
            {
                return;
            }
        }

        await EnsureAlphaLocalUsersAsync();
        // An empty list is replaced by this store's local users sorted by display name. This
        // covers a skipped or failed server call, and also a server that returned no users, in
        // which case loaded stays true.
        if (loadedUsers.Count == 0)
        {
            loadedUsers = users.Where(x => x.StoreId == storeId).OrderBy(x => x.DisplayName).ToList();
        }

        // Rows are built from loadedUsers in order, so SelectedIndex maps directly back into
        // loadedUsers when saving.
        var usersList = new ListView
        {
            ItemsSource = loadedUsers.Select(x => $"{x.DisplayName} · {x.UserName} · {RoleLabel(x.Role)} · {(x.IsActive ? "активен" : "выключен")}").ToList(),
            Height = 180
        };
        var userBox = new TextBox { Header = "Логин кассира" };
        var nameBox = new TextBox { Header = "Имя на экране" };
        var passwordBox = new PasswordBox { Header = "Временный пароль" };
        // Starts checked whatever row is selected, so saving without unchecking it marks the user
        // active.
        var activeBox = new CheckBox { Content = "Выбранный пользователь активен", IsChecked = true };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(usersList);
        panel.Children.Add(new TextBlock { Text = "Создание нового кассира" });
        panel.Children.Add(userBox);
        panel.Children.Add(nameBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(activeBox);
        var dialog = new ContentDialog
        {
            Title = "Управление пользователями",
            Content = panel,
            PrimaryButtonText = "Создать кассира",
            SecondaryButtonText = "Сохранить выбранного",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // A blank display name is allowed; the trimmed login is used in its place.
            if (string.IsNullOrWhiteSpace(userBox.Text) || string.IsNullOrWhiteSpace(passwordBox.Password))
            {
                ShowAction("Кассир не создан: логин и пароль обязательны.");
                return;
            }

            UserAccount localUser;
            if (loaded)
            {
                // The server creates the user, and its returned record is stored locally with
                // PasswordHash replaced by a hash computed here from the typed password.
                var created = await syncClient.CreateUserAsync(new CreateStoreUserRequest(
                    storeId,
                    userBox.Text.Trim(),
                    string.IsNullOrWhiteSpace(nameBox.Text) ? userBox.Text.Trim() : nameBox.Text.Trim(),
                    passwordBox.Password,
                    UserRole.Cashier));
                localUser = ToLocalUser(created) with { PasswordHash = PasswordHasher.Hash(passwordBox.Password) };
            }
            else
            {
                // Local-only creation gets a new Guid and is always an active cashier.
                localUser = new UserAccount(
                    Guid.NewGuid(),
                    storeId,
                    userBox.Text.Trim(),
                    string.IsNullOrWhiteSpace(nameBox.Text) ? userBox.Text.Trim() : nameBox.Text.Trim(),
                    UserRole.Cashier,
                    true,
                    PasswordHasher.Hash(passwordBox.Password));
            }
            UpsertLocalUser(localUser);
            await PersistReferenceDataChangeAsync();
            PlaySuccessAnimation("Кассир создан");
            ShowAction(loaded
                ? "Кассир создан и сохранен: " + userBox.Text.Trim() + "."
                : "Кассир создан локально: " + userBox.Text.Trim() + ". Выполните синхронизацию, чтобы сервер тоже знал этого кассира.");
        }
        else if (result == ContentDialogResult.Secondary && usersList.SelectedIndex >= 0)
        {
            var selected = loadedUsers[usersList.SelectedIndex];
            // A blank password becomes null, which keeps the existing hash locally and sends no
            // new password to the server.
            var updatedPassword = string.IsNullOrWhiteSpace(passwordBox.Password) ? null : passwordBox.Password;
            UserAccount updated;
            if (loaded)
            {
                var remoteUpdated = await syncClient.UpdateUserAsync(selected.Id, new UpdateStoreUserRequest(
                    activeBox.IsChecked == true,
                    NewPassword: updatedPassword));
                updated = ToLocalUser(remoteUpdated) with { PasswordHash = updatedPassword is null ? selected.PasswordHash : PasswordHasher.Hash(updatedPassword) };
            }
            else
            {
                updated = selected with { IsActive = activeBox.IsChecked == true, PasswordHash = updatedPassword is null ? selected.PasswordHash : PasswordHasher.Hash(updatedPassword) };
            }
            UpsertLocalUser(updated);
            await PersistReferenceDataChangeAsync();
            PlaySuccessAnimation("Пользователь сохранен");
            ShowAction(loaded
                ? "Пользователь обновлен: " + selected.UserName + "."
                : "Пользователь обновлен локально: " + selected.UserName + ". Выполните синхронизацию позже.");
        }
    }

    private static async Task ExportReportExcelAsync(StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        await using var stream = await file.OpenStreamForWriteAsync();
        // Truncates an existing file so bytes from a longer earlier export do not remain after the
        // new package.
        stream.SetLength(0);
        using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var bookPart = document.AddWorkbookPart();
        bookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
        var sheetPart = bookPart.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
        var sheetData = new DocumentFormat.OpenXml.Spreadsheet.SheetData();
        sheetPart.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(sheetData);
        var sheets = bookPart.Workbook.AppendChild(new DocumentFormat.OpenXml.Spreadsheet.Sheets());
        // The single sheet, with id 1, is tied to its worksheet part through the relationship id.
        sheets.Append(new DocumentFormat.OpenXml.Spreadsheet.Sheet { Id = bookPart.GetIdOfPart(sheetPart), SheetId = 1, Name = "LANDEVIO отчет" });

        // A header row comes first, then one four-column row per item; an empty rows list yields a
        // header-only sheet.
        sheetData.Append(CreateExcelRow("Раздел", "Показатель", "Значение", "Деталь"));
        foreach (var row in rows)
        {
            sheetData.Append(CreateExcelRow(row.Section, row.Metric, row.Value, row.Detail));
        }

        bookPart.Workbook.Save();
    }
}

/// <summary>
/// Immutable value pairing a camera connection state with the text shown for it.
/// </summary>
internal readonly record struct CameraStatus(CameraConnState State, string Message);

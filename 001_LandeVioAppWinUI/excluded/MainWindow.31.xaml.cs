using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using LandeVio.Application.Erp;
using LandeVio.Application.FaceRecognition;
using LandeVio.Application.Sessions;
using LandeVio.Application.Suppliers;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QRCoder;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs a fixed offer with a quantity that can be changed.
    /// </summary>
    private sealed class MarketplaceOfferEntry
    {
        public MarketplaceOfferDto Offer { get; }
        public decimal Quantity { get; set; }

        public MarketplaceOfferEntry(MarketplaceOfferDto offer, decimal quantity)
        {
            Offer = offer;
            Quantity = quantity;
        }
    }

    private async void CreateStore_Click(object sender, RoutedEventArgs e)
    {
        // Roles other than Franchisee always pass. A franchisee needs the StoreNetwork permission.
        var authority = currentUser.NetworkRole != NetworkRole.Franchisee
            || AccessPolicies.HasPermission(currentUser, CapabilityPermissions.StoreNetwork);
        if (!authority)
        {
            // On the denied path the method always returns, so the create dialog never opens.
            EnsureBranchAuthority(currentUser, "Создание магазинов и складов");
            return;
        }

        var nameBox = new TextBox { PlaceholderText = "Название (например, Магазин №2 ориентир)", MinWidth = 320 };
        var typeCombo = new ComboBox
        {
            Header = "Тип",
            Items =
            {
                new ComboBoxItem { Content = "Магазин", Tag = "store" },
                new ComboBoxItem { Content = "Склад", Tag = "warehouse" }
            },
            SelectedIndex = 0
        };
        var errorText = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerPrimaryBrush"],
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, Children = { nameBox, typeCombo, errorText } };
        var dialog = CreateMagicDialog(
            currentUser.NetworkRole == NetworkRole.Franchisee ? "Новый магазин или склад франчайзи" : "Создать магазин или склад",
            panel,
            p: "Создать",
            s: "Отмена");

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var name = nameBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                errorText.Text = "Укажите название.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // If nothing is selected, the value falls back to "store". The raw tag is sent along
            // with the mapped kind.
            var typeTag = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "store";
            var kind = typeTag == "warehouse" ? StoreNodeKind.Warehouse : StoreNodeKind.Store;

            // The deferral keeps the dialog waiting until the server call ends. Because of this,
            // args.Cancel set in the catch blocks still keeps the dialog open.
            var deferral = args.GetDeferral();
            // Disabling Create during the call stops a second request from a double click.
            dialog.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                var created = await syncClient.CreateStoreAsync(
                    new CreateStoreRequest(null, null, name, kind, typeTag),
                    CancellationToken.None);
                PlaySuccessAnimation(typeTag == "warehouse" ? "Склад создан" : "Магазин создан");
                ShowAction($"Создано: {created.Name}. Обновляю сеть…");
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                // Setting Cancel keeps the dialog open with the typed name so the user can correct
                // it and retry.
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось создать: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                // Create is re-enabled in finally so a retry works after either kind of failure.
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

    private async void CreateTeamUser_Click(object sender, RoutedEventArgs e)
    {
        // The default target is the current store. Only company admins are asked to choose
        // another.
        var targetStoreId = storeId;
        if (IsCompanyAdmin())
        {
            var choices = await syncClient.ListNetworkStoreChoicesAsync(CancellationToken.None);
            if (choices.Count == 0)
            {
                ShowAction("Нет доступных магазинов или складов для регистрации сотрудника.");
                return;
            }

            var storeBox = new ComboBox
            {
                Header = "Магазин или склад",
                ItemsSource = choices,
                DisplayMemberPath = "Caption",
                SelectedValuePath = "StoreId",
                SelectedValue = storeId,
                MinWidth = 320
            };
            var picker = new ContentDialog
            {
                Title = "Выберите точку",
                Content = storeBox,
                PrimaryButtonText = "Продолжить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = ActualTheme
            };

            if (await picker.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // SelectedValue can be null if the current storeId is not among the choices and the
            // user picked nothing.
            if (storeBox.SelectedValue is not Guid selected)
            {
                ShowAction("Выберите магазин или склад.");
                return;
            }

            targetStoreId = selected;
        }

        var loginBox = new TextBox { Header = "Логин", PlaceholderText = "login" };
        var passwordBox = new TextBox { Header = "Пароль" };
        var roleCombo = new ComboBox
        {
            Header = "Роль",
            Items =
            {
                new ComboBoxItem { Content = "Бариста", Tag = UserRole.Barista },
                new ComboBoxItem { Content = "Менеджер", Tag = UserRole.Manager },
                new ComboBoxItem { Content = "Уборщик", Tag = UserRole.Cleaner },
                new ComboBoxItem { Content = "Повар", Tag = UserRole.Cook },
                new ComboBoxItem { Content = "Повар-барменшик", Tag = UserRole.CookBarista },
                new ComboBoxItem { Content = "Официант", Tag = UserRole.Waiter },
                new ComboBoxItem { Content = "Сторож", Tag = UserRole.Guard },
                new ComboBoxItem { Content = "Уборщик-сторож", Tag = UserRole.CleanerGuard },
                new ComboBoxItem { Content = "Маркетолог", Tag = UserRole.Marketer },
                new ComboBoxItem { Content = "Водитель", Tag = UserRole.Driver },
                new ComboBoxItem { Content = "Финансист", Tag = UserRole.Financier },
                new ComboBoxItem { Content = "Бухгалтер", Tag = UserRole.Accountant },
                new ComboBoxItem { Content = "Фуллтайм", Tag = UserRole.FullTimeStaff },
                new ComboBoxItem { Content = "Промоутер", Tag = UserRole.Promoter }
            },
            SelectedIndex = 0
        };
        var displayBox = new TextBox { Header = "Отображаемое имя (необязательно)", PlaceholderText = "Иван Иванов" };
        var errorText = new TextBlock { Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerPrimaryBrush"], Visibility = Visibility.Collapsed };

        var stack = new StackPanel { Spacing = 10, Children = { loginBox, passwordBox, roleCombo, displayBox, errorText } };
        var dialog = CreateMagicDialog("Регистрация сотрудника", stack, p: "Создать", s: "Отмена");

        UserManagementDto? created = null;
        string? createdPassword = null;

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var login = loginBox.Text?.Trim() ?? string.Empty;
            // The password is trimmed, so leading and trailing spaces are never part of it.
            var password = passwordBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                errorText.Text = "Логин и пароль обязательны.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // The fallback is Barista, which matches SelectedIndex = 0.
            var role = (roleCombo.SelectedItem as ComboBoxItem)?.Tag as UserRole? ?? UserRole.Barista;
            // An empty display name falls back to the login. For example, login "ivan" gives
            // display name "ivan".
            var displayName = string.IsNullOrWhiteSpace(displayBox.Text) ? login : displayBox.Text.Trim();

            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                var dto = await syncClient.CreateEmployeeAsync(
                    new CreateStoreUserRequest(targetStoreId, login, displayName, password, role),
                    CancellationToken.None);
                created = dto;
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
                errorText.Text = $"Не удалось создать сотрудника: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }
}

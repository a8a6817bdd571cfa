using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using LandeVio.Application;
using LandeVio.Application.Erp;
using LandeVio.Domain.Network;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    async System.Threading.Tasks.Task ResolveErpTransferAsync(TransferDto transfer, bool accept, Button acceptButton, Button rejectButton)
    {
        // Buttons stay disabled after success because the reload rebuilds the cards; they are
        // re-enabled only on paths where the card stays on screen.
        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAlert("Нужен вход на сервер, чтобы обработать перемещение.");
                acceptButton.IsEnabled = true;
                rejectButton.IsEnabled = true;
                return;
            }
            if (accept)
                await syncClient.AcceptTransferAsync(transfer.Id, deviceId);
            else
                await syncClient.RejectTransferAsync(transfer.Id, deviceId);
            PlaySuccessAnimation(accept ? "Перемещение принято" : "Перемещение отклонено");
            // The list is reloaded so the resolved transfer loses its buttons and the tab badge
            // count drops.
            await LoadErpTransfersAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAlert(ex.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
        catch (System.Exception ex)
        {
            ShowAlert("Не удалось обработать перемещение: " + ex.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
    }

    async System.Threading.Tasks.Task ShowAddStoreDialogAsync()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = "Название магазина, например «SE-Store 3»", Foreground = Res("LandeVioMutedTextBrush") });
        var nameBox = new TextBox { PlaceholderText = "Название" };
        body.Children.Add(nameBox);
        var addressBox = new TextBox { PlaceholderText = "Адрес" };
        body.Children.Add(addressBox);
        body.Children.Add(new TextBlock
        {
            Text = "После создания появится сообщение с логином и временным паролем — передайте их сотруднику, он сможет сразу войти в POS.",
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        var result = await ShowThemedContentDialogAsync(new ContentDialog
        {
            Title = "Добавить магазин",
            Content = body,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content!.XamlRoot,
        });
        // Anything other than the primary button, including closing the dialog, cancels without a
        // server call.
        if (result != ContentDialogResult.Primary) return;
        var newStoreName = nameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(newStoreName))
        {
            ShowAlert("Введите название магазина.");
            return;
        }
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAlert("Нужен вход на сервер, чтобы создать магазин.");
                return;
            }
            // Only the business, name and address come from the form; the other fields are sent as
            // empty, zero or default values, with 24 as the last argument.
            var request = new StoreCreateRequest(
                businessId,
                newStoreName,
                addressBox.Text.Trim(),
                string.Empty,
                string.Empty,
                Guid.Empty,
                TaxMode.None,
                string.Empty,
                Array.Empty<string>(),
                Array.Empty<string>(),
                0m,
                Array.Empty<Guid>(),
                24);
            var created = await syncClient.CreateStoreAsync(request);
            // The initial password comes from the server response, unlike employee creation, where
            // it is generated locally.
            await ShowTempPasswordAsync(
                displayName: newStoreName,
                userName: "store.user",
                password: created.InitialPassword,
                storeName: newStoreName);
            // The store list is reloaded before the admin view is rebuilt so the new store appears
            // in it.
            await LoadMyStoresAsync();
            BuildAdmin();
            PlaySuccessAnimation("Магазин создан");
        }
        catch (ApiRuleException ex)
        {
            ShowAlert("Сервер ответил: " + ex.Message);
        }
        catch (System.Exception ex)
        {
            ShowAlert("Не удалось создать магазин: " + ex.Message);
        }
    }

    async System.Threading.Tasks.Task ShowCreateEmployeeDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        var displayBox = new TextBox { PlaceholderText = "Имя сотрудника (например: Мария Касир)" };
        var formPanel = new Grid { ColumnSpacing = 10 };
        formPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        formPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The cashier button is always disabled and only labels the column; the role is switched
        // with the second button.
        var cashierButton = new Button { Content = "Касса", HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false };
        var nextRoleButton = new Button { Content = "По умолчанию", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(cashierButton, 0);
        Grid.SetColumn(nextRoleButton, 1);
        formPanel.Children.Add(cashierButton);
        formPanel.Children.Add(nextRoleButton);

        var status = new TextBlock { Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 10, Width = 460 };
        body.Children.Add(status);

        // Captured by ApplyRoleTemplate; the role button toggles between cashier and store admin,
        // and this value decides the role sent on create.
        var asAdmin = false;
        void ApplyRoleTemplate(bool storeAdmin)
        {
            asAdmin = storeAdmin;
            nextRoleButton.Content = storeAdmin ? "Администратор магазина" : "Касса";
            status.Text = storeAdmin
                ? "Администратор магазина может управлять кассирами и сменами этого магазина."
                : (warehouse ? "Сотрудник склада будет создан с доступом к остаткам и этому магазину." : "Кассир сможет открыть продажу выбранного магазина.");
        }
        nextRoleButton.Click += (_, _) => ApplyRoleTemplate(!asAdmin);
        ApplyRoleTemplate(false);

        body.Children.Add(new TextBlock { Text = "Имя сотрудника", Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12 });
        body.Children.Add(displayBox);
        body.Children.Add(new TextBlock { Text = "Роль", Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12 });
        body.Children.Add(formPanel);

        var dialog = new ContentDialog
        {
            Title = "Новый сотрудник",
            Content = body,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content!.XamlRoot,
        };

        var result = await ShowThemedContentDialogAsync(dialog);
        if (result != ContentDialogResult.Primary) return;

        var displayName = displayBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(displayName))
        {
            ShowAlert("Введите имя сотрудника.");
            return;
        }

        // The password is created on this device and sent in the create request, so it is known
        // here to be shown once afterwards.
        var tempPassword = GenerateTempPassword();
        var role = asAdmin ? UserRole.StoreAdmin : UserRole.Cashier;
        // A store admin gets the same permissions for store and warehouse staff; only a cashier's
        // set depends on the warehouse flag.
        var permissions = role == UserRole.StoreAdmin
            ? new[] { "sale", "day_close", "cashier_manage" }
            : warehouse
                ? new[] { "inventory", "stock_adjust", "procurement", "reports" }
                : new[] { "sale", "day_close" };

        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAlert("Нужен вход на сервер — авторизация ERP не выполнена.");
                return;
            }

            await syncClient.CreateUserAsync(new CreateUserRequest(
                businessId,
                targetStoreId,
                displayName,
                role,
                tempPassword,
                permissions));

            // Always shows the "store.user" login, not a value returned by the server.
            await ShowTempPasswordAsync(displayName, "store.user", tempPassword, storeName);
            await LoadStaffAsync();
            PlaySuccessAnimation("Сотрудник создан");
        }
        catch (ApiRuleException ex)
        {
            ShowAlert("Сервер ответил: " + ex.Message);
        }
        catch (System.Exception ex)
        {
            ShowAlert("Не удалось создать сотрудника: " + ex.Message);
        }
    }
}

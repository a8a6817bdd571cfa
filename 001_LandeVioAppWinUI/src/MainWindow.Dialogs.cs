/*
 * Builds three modal dialogs for the main window: adding or editing a camera, creating a chat, and
 * adding a staff member. The camera dialog collects settings and tests the connection. It then
 * saves the camera through CameraStore and refreshes the camera list, the published camera data
 * and the visitor and attendance UI. The chat and staff dialogs first need a server sign-in. Each
 * keeps its controls and result on a small state object whose primary-button handler fills the
 * result, and the caller acts on it only after the dialog closes with Primary and a result
 * present.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using FileApp = System.IO.File;
using LandeVio.Application.Billing;
using LandeVio.Application.Catalog;
using LandeVio.Domain;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Process = System.Diagnostics.Process;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Gaming.Input;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the camera form, filled from existing when editing and from prefillHost (else empty)
    /// when adding. Cancel or an empty host stops before anything is saved. Otherwise the camera is
    /// probed, then saved whatever the probe result.
    /// </summary>
    private async Task ShowCameraDialogAsync(StoreCamera? existing, string? prefillHost)
    {
        var nameBox = new TextBox
        {
            Header = "Название",
            Text = existing?.Name ?? "Камера"
        };
        var hostBox = new TextBox
        {
            Header = "IP-адрес",
            Text = (existing?.Host ?? prefillHost ?? string.Empty)
        };
        var portBox = new NumberBox
        {
            Header = "RTSP-порт",
            Value = (double)(existing?.RtspPort ?? 554),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var brandBox = new ComboBox();
        brandBox.Header = "Марка";
        brandBox.ItemsSource = new string[] { "Hikvision", "Dahua", "Другая" };
        // Maps the stored brand to a list index; the stored value "Other" shows as the third
        // entry, and a null or unknown brand falls back to index 0 (Hikvision).
        brandBox.SelectedIndex = existing?.Brand switch
        {
            "Hikvision" => 0,
            "Dahua" => 1,
            "Other" => 2,
            _ => 0
        };
        var channelBox = new NumberBox
        {
            Header = "Канал",
            Value = (double)(existing?.Channel ?? 1),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var loginBox = new TextBox
        {
            Header = "Логин",
            Text = (existing?.UserName ?? "admin")
        };
        // When editing, the stored protected password is unprotected so the field shows it in
        // clear; on save it is protected again.
        var passwordBox = new PasswordBox
        {
            Header = "Пароль",
            Password = ((existing == null) ? string.Empty : CameraStore.UnprotectPassword(existing.ProtectedPassword))
        };
        var remoteCheck = new CheckBox
        {
            Content = "Удалённый доступ (смотреть вне магазина)",
            IsChecked = new bool?(existing?.RemoteEnabled ?? true)
        };
        var analyticsCheck = new CheckBox
        {
            Content = "Аналитика посетителей — считать входы по этой камере",
            IsChecked = new bool?(existing?.AnalyticsEnabled ?? false)
        };
        var faceTrackingCheck = new CheckBox
        {
            Content = "Учёт сотрудников — распознавать лица на этой камере",
            IsChecked = new bool?(existing?.FaceTrackingEnabled ?? false)
        };
        TextBlock textBlock = new TextBlock
        {
            Text = "LANDEVIO проверит подключение и сам определит марку камеры.",
            Foreground = MainWindow.Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 8.0,
            Width = 380.0
        };
        stackPanel.Children.Add(nameBox);
        stackPanel.Children.Add(hostBox);
        stackPanel.Children.Add(portBox);
        stackPanel.Children.Add(brandBox);
        stackPanel.Children.Add(channelBox);
        stackPanel.Children.Add(loginBox);
        stackPanel.Children.Add(passwordBox);
        stackPanel.Children.Add(remoteCheck);
        stackPanel.Children.Add(analyticsCheck);
        stackPanel.Children.Add(faceTrackingCheck);
        stackPanel.Children.Add(textBlock);
        ContentDialog contentDialog = new ContentDialog
        {
            Title = ((existing == null) ? "Новая камера" : "Изменить камеру"),
            Content = new ScrollViewer
            {
                Content = stackPanel,
                MaxHeight = 460.0
            },
            PrimaryButtonText = "Проверить и сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot
        };
        // Any result other than Primary, including Close, leaves the store untouched.
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The host is trimmed before the emptiness check, so a host of only spaces is rejected
        // with a message.
        string host = hostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            ShowAction("Укажите IP-адрес камеры.");
            return;
        }
        // Reverse of the earlier mapping; any index other than 1 or 2, including -1 for no
        // selection, saves as "Hikvision".
        string brand = brandBox.SelectedIndex switch
        {
            1 => "Dahua",
            2 => "Other",
            _ => "Hikvision"
        };
        // Values below 1 are raised to 1 and the cast truncates, so 0 gives channel 1 and 2.7
        // gives channel 2.
        int channel = (int)Math.Max(1.0, channelBox.Value);
        string userName = loginBox.Text.Trim();
        string password = passwordBox.Password;
        ShowAction("Проверяем подключение к камере...");
        // The probe runs with the form's values before anything is written, so its detected brand
        // can replace the chosen one.
        MainWindow.CameraProbeResult result = await MainWindow.ProbeCameraAsync(host, brand, channel, userName, password);
        // A detected brand wins only when the probe succeeded and returned one; otherwise the
        // user's choice is kept, e.g. a failed probe with "Dahua" selected saves "Dahua".
        string savedBrand = (result.Ok && result.Brand != null) ? result.Brand : brand;
        // Editing keeps the existing Id so Update hits the same record, and a new camera gets a
        // fresh Guid. A blank name falls back to the host, and the port gets the same floor of 1
        // as the channel. Unchecked or indeterminate boxes read as false.
        StoreCamera storeCamera = new StoreCamera(existing?.Id ?? Guid.NewGuid(), string.IsNullOrWhiteSpace(nameBox.Text) ? host : nameBox.Text.Trim(), host, (int)Math.Max(1.0, portBox.Value), savedBrand, channel, userName, CameraStore.ProtectPassword(password), remoteCheck.IsChecked.GetValueOrDefault(), analyticsCheck.IsChecked.GetValueOrDefault(), faceTrackingCheck.IsChecked.GetValueOrDefault());
        // Each store call returns the list that is assigned to cameras, so after the analytics and
        // face-tracking calls below the field holds the last list returned.
        cameras = ((existing == null) ? CameraStore.Add(storeCamera) : CameraStore.Update(storeCamera));
        // These flags are set after Add or Update, so the Id passed in is already in the store.
        if (storeCamera.AnalyticsEnabled)
        {
            cameras = CameraStore.SetAnalyticsCamera(storeCamera.Id);
        }
        if (storeCamera.FaceTrackingEnabled)
        {
            cameras = CameraStore.SetFaceTrackingCamera(storeCamera.Id);
        }
        // With the store updated, the list view, the published camera data and the dependent lines
        // are refreshed from it.
        RefreshCameraList();
        PublishRelayCameras();
        PublishAnalyticsCamera();
        PublishFaceTrackingCamera();
        UpdateVisitorsTodayLine();
        UpdateFaceAttendanceUi();
        // The message starts with the probe's own text, so it tells whether the check passed even
        // though the camera was saved either way.
        ShowAction(result.Message + ": " + storeCamera.Name + ".");
    }

    /// <summary>
    /// Needs server auth; if sign-in fails, no dialog is shown. The state object carries the title
    /// box, the error text and the created chat between this method and the button handler.
    /// </summary>
    private async Task ShowNewChatDialogAsync()
    {
        var state = new NewChatDialogState();
        state.owner = this;
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Чат работает через сервер: сначала выполните вход для синхронизации.");
            return;
        }
        state.titleBox = new TextBox
        {
            Header = "Название чата",
            MaxLength = LandeVio.Application.Chat.ChatPolicy.MaxTitleLength
        };
        state.errorText = new TextBlock
        {
            Foreground = MainWindow.Res("LandeVioDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 10.0,
            Width = 360.0
        };
        stackPanel.Children.Add(state.titleBox);
        stackPanel.Children.Add(state.errorText);
        ContentDialog contentDialog = new ContentDialog
        {
            Title = "Новый чат",
            Content = stackPanel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot
        };
        // created is cleared before showing, so only a chat set by the primary-click handler in
        // this session counts as success.
        state.created = null;
        // The handler runs while the dialog is still open, which lets it show errorText in the
        // dialog instead of closing it.
        contentDialog.PrimaryButtonClick += state.OnPrimaryButtonClick;
        // Primary with a null created means the handler did not produce a chat, and nothing
        // further happens.
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary || state.created == null)
        {
            return;
        }
        ShowAction("Чат «" + state.created.Title + "» создан.");
        // Threads are reloaded before the new chat is opened, so the list already holds it.
        await LoadChatThreadsAsync();
        await OpenChatThreadAsync(state.created);
    }

    /// <summary>
    /// The role check runs before EnsureErpAuthAsync, so a user without rights gets no sign-in
    /// request. targetStoreId goes on the state for the click handler to use.
    /// </summary>
    private async Task ShowAddStaffDialogAsync(Guid targetStoreId, string storeName, bool warehouse)
    {
        var state = new AddStaffDialogState();
        state.owner = this;
        state.targetStoreId = targetStoreId;
        if (!CanUseErp)
        {
            ShowAction("Создание сотрудников доступно только владельцу или администратору.");
            return;
        }
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Нужен вход на сервер, чтобы создать сотрудника.");
            return;
        }
        state.displayBox = new TextBox
        {
            Header = "Имя сотрудника"
        };
        state.loginBox = new TextBox
        {
            Header = "Логин"
        };
        // A plain TextBox, not a PasswordBox, so the generated temporary password is visible and
        // can be edited before creation.
        state.passwordBox = new TextBox
        {
            Header = "Временный пароль",
            Text = MainWindow.GenerateTempPassword()
        };
        state.roleCombo = new ComboBox
        {
            Header = "Роль",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Each role item carries its UserRole in Tag; the display text alone is in Russian.
        state.roleCombo.Items.Add(new ComboBoxItem
        {
            Content = "Кассир",
            Tag = UserRole.Cashier
        });
        state.roleCombo.Items.Add(new ComboBoxItem
        {
            Content = "Менеджер",
            Tag = UserRole.Manager
        });
        state.roleCombo.Items.Add(new ComboBoxItem
        {
            Content = "Склад",
            Tag = UserRole.Warehouse
        });
        state.roleCombo.Items.Add(new ComboBoxItem
        {
            Content = "Доставщик",
            Tag = UserRole.StoreCourier
        });
        // Index 2 is the warehouse role and index 0 the cashier role, matching the order the items
        // were added above.
        state.roleCombo.SelectedIndex = (warehouse ? 2 : 0);
        state.errorText = new TextBlock
        {
            Foreground = MainWindow.Res("LandeVioDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        StackPanel content = new StackPanel
        {
            Spacing = 10.0,
            Children =
            {
                new TextBlock
                {
                    Text = "Новый сотрудник для «" + storeName + "»",
                    Foreground = MainWindow.Res("LandeVioMutedTextBrush"),
                    TextWrapping = TextWrapping.Wrap
                },
                state.displayBox,
                state.loginBox,
                state.passwordBox,
                state.roleCombo,
                state.errorText
            }
        };
        ContentDialog contentDialog = new ContentDialog
        {
            Title = "Добавить сотрудника",
            Content = content,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot
        };
        // Both results are cleared before showing, and the follow-up below runs only if the
        // handler set both the created user and the password used.
        state.created = null;
        state.createdPassword = null;
        contentDialog.PrimaryButtonClick += state.OnPrimaryButtonClick;
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary || state.created == null || state.createdPassword == null)
        {
            return;
        }
        PlaySuccessAnimation("Сотрудник создан");
        // The temporary password is passed on to be shown with the user's display name, login and
        // store name, then the chain data is reloaded.
        await ShowTempPasswordAsync(state.created.DisplayName, state.created.UserName, state.createdPassword, storeName);
        await LoadChainAsync();
    }
}

using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using LandeVio.Application;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shared add/edit dialog: null existing creates a new camera, otherwise the given object is
    /// changed in place and then updated in the store. prefillHost is used only when there is no
    /// existing camera.
    /// </summary>
    private async Task ShowCameraEditorAsync(StoreCamera? existing, string? prefillHost = null)
    {
        var nameBox = new TextBox
        {
            Header = "Имя",
            PlaceholderText = "Например: Камера у входа",
            Text = existing?.Name ?? string.Empty
        };
        var hostBox = new TextBox
        {
            Header = "IP-адрес или имя устройства",
            PlaceholderText = "192.168.1.64",
            Text = existing?.Host ?? prefillHost ?? string.Empty
        };
        var httpPortBox = new NumberBox
        {
            Header = "HTTP-порт",
            Value = existing?.Port ?? 80,
            Minimum = 1,
            Maximum = 65535,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var rtspPortBox = new NumberBox
        {
            Header = "RTSP-порт",
            Value = existing?.RtspPort ?? 554,
            Minimum = 1,
            Maximum = 65535,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var channelBox = new NumberBox
        {
            Header = "Канал",
            Value = existing?.Channel ?? 1,
            Minimum = 1,
            Maximum = 128,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var userBox = new TextBox { Header = "Логин", Text = existing?.Username ?? "admin" };
        var passwordBox = new PasswordBox { Header = "Пароль", Password = existing?.Password ?? "" };
        var brandBox = new ComboBox { Header = "Марка (для пути потока)", ItemsSource = CameraStore.KnownBrands, IsEditable = true, Text = existing?.Brand ?? "hikvision", MinWidth = 220 };
        var probeStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Res("LandeVioMutedTextBrush") };

        var grid = new Grid { RowSpacing = 10, ColumnSpacing = 10 };
        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumnSpan(nameBox, 3); Grid.SetRow(nameBox, 0);
        Grid.SetColumnSpan(hostBox, 3); Grid.SetRow(hostBox, 1);
        Grid.SetColumn(httpPortBox, 0); Grid.SetRow(httpPortBox, 2);
        Grid.SetColumn(rtspPortBox, 1); Grid.SetRow(rtspPortBox, 2);
        Grid.SetColumn(channelBox, 2); Grid.SetRow(channelBox, 2);
        Grid.SetColumn(userBox, 0); Grid.SetRow(userBox, 3);
        Grid.SetColumn(passwordBox, 1); Grid.SetRow(passwordBox, 3);
        Grid.SetColumn(brandBox, 2); Grid.SetRow(brandBox, 3);
        Grid.SetColumnSpan(probeStatusText, 3); Grid.SetRow(probeStatusText, 4);
        grid.Children.Add(nameBox);
        grid.Children.Add(hostBox);
        grid.Children.Add(httpPortBox);
        grid.Children.Add(rtspPortBox);
        grid.Children.Add(channelBox);
        grid.Children.Add(userBox);
        grid.Children.Add(passwordBox);
        grid.Children.Add(brandBox);
        grid.Children.Add(probeStatusText);

        var dialog = new ContentDialog
        {
            Title = existing is null ? "Новая камера" : "Редактировать камеру",
            Content = grid,
            PrimaryButtonText = "Сохранить",
            SecondaryButtonText = "Проверить подключение",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.ApplyTheme();

        // Runs on the "check connection" button. The deferral keeps the dialog open while the
        // probe awaits, so the result can be shown in probeStatusText instead of closing the
        // dialog.
        async void TestRequested(ContentDialog _, ContentDialogButtonClickEventArgs args)
        {
            var guard = args.GetDeferral();
            try
            {
                var host = hostBox.Text.Trim();
                // An empty brand turns into an empty string, not "generic"; the null fallback
                // applies only when Text is null.
                var brand = (brandBox.Text?.Trim() ?? "generic").ToLowerInvariant();
                // NumberBox.Value is NaN when the box is cleared; NaN fails the pattern, so it
                // falls back to 1, as do zero and negatives.
                var channel = (int)(channelBox.Value is > 0 and < double.MaxValue ? channelBox.Value : 1);
                var user = string.IsNullOrWhiteSpace(userBox.Text) ? "admin" : userBox.Text;
                if (string.IsNullOrWhiteSpace(host))
                {
                    probeStatusText.Text = "Укажите IP-адрес, затем нажмите «Проверить подключение».";
                    return;
                }
                var probe = await ProbeCameraAsync(host, brand, channel, user, passwordBox.Password ?? string.Empty);
                probeStatusText.Text = probe.Ok
                    ? "Связь установлена. Потоки: " + probe.WorkingUrl
                    : "Проверка не удалась: " + probe.Message;
            }
            finally
            {
                guard.Complete();
            }
        }

        dialog.SecondaryButtonClick += TestRequested;
        var result = await dialog.ShowAsync();
        // Unsubscribed after the dialog closes so the local handler and its captured controls are
        // not kept alive by the dialog.
        dialog.SecondaryButtonClick -= TestRequested;
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Name falls back to the old name, or else to the host, so a saved camera is never left
        // without a name.
        if (string.IsNullOrWhiteSpace(nameBox.Text))
            nameBox.Text = existing?.Name ?? hostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(hostBox.Text))
        {
            ShowAction("Укажите IP-адрес камеры.");
            return;
        }
        if (string.IsNullOrWhiteSpace(userBox.Text))
            userBox.Text = "admin";

        var camera = existing ?? new StoreCamera();
        camera.Name = nameBox.Text.Trim();
        camera.Host = hostBox.Text.Trim().Replace("http://", "").Replace("rtsp://", "").TrimEnd('/');
        camera.Port = (int)(httpPortBox.Value is > 0 and < double.MaxValue ? httpPortBox.Value : 80);
        camera.RtspPort = (int)(rtspPortBox.Value is > 0 and < double.MaxValue ? rtspPortBox.Value : 554);
        camera.Channel = (int)(channelBox.Value is > 0 and < double.MaxValue ? channelBox.Value : 1);
        camera.Username = userBox.Text;
        camera.Password = passwordBox.Password;
        // Unlike the test path, a null brand is stored as "generic"; brands are kept lowercase to
        // match the probe.
        camera.Brand = (brandBox.Text ?? "generic").Trim().ToLowerInvariant();
        // Saving always re-enables the camera, including one that was edited.
        camera.Enabled = true;

        if (existing is null)
        {
            await cameraStore.CreateAsync(camera);
        }
        else
        {
            await cameraStore.UpdateAsync(camera);
        }
        // Reloads cameras from the store, which in turn rebuilds the list and view.
        await RefreshCamerasAsync();
    }

    private async void RemoveCamera_Click(object sender, RoutedEventArgs e)
    {
        var camera = SelectedCamera();
        if (camera is null)
        {
            ShowAction("Выберите камеру для удаления.");
            return;
        }

        var dialog = new ContentDialog
        {
            Title = "Удалить камеру?",
            Content = $"«{camera.Name}» будет убрана из списка.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        dialog.ApplyTheme();
        // Close is the default button, so pressing Enter cancels rather than deletes.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await cameraStore.RemoveAsync(camera.Id);
        await RefreshCamerasAsync();
    }
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;

namespace LandeVio.App.WinUI;

/// <summary>
/// «QR телефона»: the code the phone scans to pair with this till, the addresses and link code to
/// type in by hand, the bridge's state, and a button that opens the firewall for the phone.
/// </summary>
internal static class ScannerPairingDialog
{
    public static async Task ShowAsync(XamlRoot xamlRoot, DesktopScannerBridge bridge)
    {
        var addresses = DesktopScannerBridge.LocalAddresses();
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        if (addresses.Count > 0)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(bridge.PairingUri(addresses[0]), QRCodeGenerator.ECCLevel.M);
            var image = new BitmapImage();
            using var png = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
            await image.SetSourceAsync(png.AsRandomAccessStream());
            panel.Children.Add(new Image { Source = image, Width = 260, Height = 260, HorizontalAlignment = HorizontalAlignment.Center });
        }

        panel.Children.Add(new TextBlock
        {
            Text = addresses.Count == 0
                ? "Компьютер не подключён к сети: телефон не сможет найти кассу."
                : $"Адрес: {string.Join(", ", addresses.Select(x => $"{x}:{bridge.Port}"))}\nКод связи: {bridge.Token}",
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.78 };
        void ShowState(string? firewall = null) => state.Text = string.Join(" ", new[]
        {
            bridge.IsListening ? "Касса ждёт телефон." : $"Порт {bridge.Port} занят: сканер не работает.",
            bridge.DiscoveryEnabled ? string.Empty : "Автопоиск недоступен.",
            firewall ?? string.Empty
        }.Where(x => x.Length > 0));
        ShowState();
        var firewallButton = new Button { Content = "Разрешить в брандмауэре" };
        firewallButton.Click += async (_, _) =>
        {
            firewallButton.IsEnabled = false;
            ShowState(await FirewallHelper.AddRuleElevatedAsync()
                ? "Брандмауэр открыт для телефона."
                : "Правило брандмауэра не добавлено: нужны права администратора.");
            firewallButton.IsEnabled = true;
        };
        panel.Children.Add(state);
        panel.Children.Add(firewallButton);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Сканер телефона",
            Content = panel,
            CloseButtonText = "Закрыть"
        };
        await dialog.ShowAsync();
    }
}

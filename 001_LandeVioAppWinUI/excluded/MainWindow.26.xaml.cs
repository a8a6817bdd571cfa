using Microsoft.UI;
using System.Globalization;
using System.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using QRCoder;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Parol-ro farometi kor (Reset Password)",
            Content = "Admin-i dastgoh parol-ro har kas muqarrar mekunad. Ba admini siston murojie narsun ya dar fon-i siston settingsHost-ro kushta pas ba ajba'ekhon bingarsun (The application administrator or local database settings host administrator can override and reset your password account proxy files).",
            PrimaryButtonText = "Bastan (Close)",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}

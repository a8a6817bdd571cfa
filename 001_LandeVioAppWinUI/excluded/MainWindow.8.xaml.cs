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
}

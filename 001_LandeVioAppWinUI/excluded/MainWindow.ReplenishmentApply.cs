using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using LandeVio.Application;
using LandeVio.Application.Analytics;
using LandeVio.Application.Erp;
using LandeVio.Domain;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using System.IO;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Media.Capture;
using Windows.Media;
using WinRT.Interop;
using LibVLCSharp.Shared;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task ApplyReplenishmentAsync()
    {
        if (erpReplenishApplyButton is null || erpReplenishStatus is null || erpWarehouseCombo is null)
        {
            return;
        }

        // Without a selected warehouse there is nowhere to send from, so nothing happens.
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId)
        {
            return;
        }

        // Only rows that are both checked and have a positive suggested quantity are sent. A
        // checked row with zero is dropped.
        var lines = erpReplenishChecks
            .Where(x => x.Item1.IsChecked.GetValueOrDefault() && x.Item3.SuggestQtyBase > 0)
            .Select(x => new ApplyReplenishmentTransferLine(x.Item2, x.Item3.ProductId, x.Item3.SuggestQtyBase))
            .ToList();
        if (lines.Count == 0)
        {
            ShowAction("Отметьте хотя бы одну позицию для отправки.");
            return;
        }

        // Disabled while the request runs to prevent a double send. The failure paths restore it
        // through UpdateReplenishApplyState.
        erpReplenishApplyButton.IsEnabled = false;
        try
        {
            var result = await syncClient.ApplyReplenishmentAsync(new ApplyReplenishmentRequest(warehouseId, lines), CancellationToken.None);
            // Zero transfers counts as a failure even without an exception. Any server message is
            // appended to the fixed hint.
            if (result.TransfersCreated == 0)
            {
                erpReplenishStatus.Foreground = Res("LandeVioWarnBrush");
                erpReplenishStatus.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "Ничего не отправлено — проверьте выбранные позиции."
                    : "Ничего не отправлено — проверьте выбранные позиции. " + result.Message;
                UpdateReplenishApplyState();
                return;
            }

            var message = $"Отправлено (перемещений: {result.TransfersCreated}, позиций: {result.LinesCreated}). "
                + "Каждый магазин должен принять перемещение во вкладке \"Перемещения сети\" (или в мобильном приложении).";
            PlaySuccessAnimation("Отправлено со склада");
            ShowAction(message);
            LoadErpTransfersAsync();
            await LoadReplenishmentAsync();
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("LandeVioSuccessBrush");
            erpReplenishStatus.Text = message;
        }
        catch (ApiRuleException ex)
        {
            erpReplenishStatus.Foreground = Res("LandeVioDangerBrush");
            erpReplenishStatus.Text = ex.Message;
            UpdateReplenishApplyState();
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Foreground = Res("LandeVioDangerBrush");
            erpReplenishStatus.Text = "Не удалось отправить: " + ex.Message;
            UpdateReplenishApplyState();
        }
    }
}

/*
 * Three main-window actions that talk to the server or the local store: listing the user's
 * marketplace orders with a cancel button on pending ones, wiping the local database behind a
 * password-confirmed dialog, and accepting or rejecting an incoming stock transfer. Failures
 * inside their try blocks are caught and reported through ShowAction rather than thrown. A
 * cancelled order triggers a reload of both order lists. A resolved transfer triggers a reload of
 * the transfer list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage.Pickers;
using LandeVio.Application;
using LandeVio.Application.Customers;
using LandeVio.Application.Finance;
using LandeVio.Application.Erp;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Application.Suppliers;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using VirtualKey = Windows.System.VirtualKey;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passes 50 to ListMarketplaceOrdersAsync and rebuilds the host panel with one bordered card
    /// per returned order. Returns false when the fetch fails and true otherwise. Because the panel
    /// is cleared only after a successful fetch, a failed load leaves whatever the host showed
    /// before.
    /// </summary>
    private async Task<bool> LoadMyOrders(StackPanel host)
    {
        IReadOnlyList<MarketplaceOrderDto> orders;
        try
        {
            orders = await syncClient.ListMarketplaceOrdersAsync(50);
        }
        catch (ApiRuleException exception)
        {
            ShowAction(exception.Message);
            return false;
        }
        catch (Exception exception)
        {
            ShowAction("Не удалось загрузить заказы: " + exception.Message);
            return false;
        }

        // Clearing happens after the fetch, so a reload replaces the old cards instead of
        // appending to them.
        host.Children.Clear();
        // An empty result still counts as success: a single hint line replaces the list and true
        // is returned.
        if (orders.Count == 0)
        {
            host.Children.Add(new TextBlock
            {
                Text = "Заказов пока нет. Выберите поставщика в каталоге «Поставщики LANDEVIO» и отправьте первый заказ.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });
            return true;
        }

        foreach (MarketplaceOrderDto order in orders)
        {
            var info = new StackPanel { Spacing = 3 };
            info.Children.Add(new TextBlock
            {
                Text = $"{order.SupplierName} · {order.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}",
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            info.Children.Add(new TextBlock
            {
                Text = $"{order.Lines.Count} позиций · {order.Total:0.##} {order.Currency}",
                Foreground = MarketplaceMutedBrush
            });
            (string label, SolidColorBrush brush) = order.Status switch
            {
                "requested" => ("Ожидает подтверждения", MarketplaceMutedBrush),
                "confirmed" => ("Подтверждён — примите поставку в LANDEVIO ERP → Поставщики", MarketplaceOkBrush),
                "declined" => string.IsNullOrWhiteSpace(order.DeclineReason)
                    ? ("Отклонён", MarketplaceErrorBrush)
                    : ("Отклонён: " + order.DeclineReason, MarketplaceErrorBrush),
                "cancelled" => ("Отменён", MarketplaceMutedBrush),
                _ => (order.Status, MarketplaceMutedBrush)
            };
            // The label comes from the status switch above. An unrecognised status is shown as its
            // raw string in the muted colour. A decline with a blank reason shows just "declined",
            // without a trailing colon.
            info.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = brush,
                TextWrapping = TextWrapping.Wrap
            });

            // Two columns: the star column lets the order text take the remaining width and wrap,
            // and the auto column holds the cancel button when there is one.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(info);
            // Only orders still in the "requested" state get a cancel button, so confirmed,
            // declined or cancelled orders cannot be cancelled from this list.
            if (order.Status == "requested")
            {
                var cancelButton = new Button { Content = "Отменить", VerticalAlignment = VerticalAlignment.Center };
                // The handler captures this order and this host panel, so each button cancels its
                // own order and redraws the same panel.
                cancelButton.Click += async (_, _) =>
                {
                    try
                    {
                        await syncClient.CancelMarketplaceOrderAsync(order.Id);
                        ShowAction($"Заказ поставщику «{order.SupplierName}» отменён.");
                    }
                    catch (Exception exception)
                    {
                        ShowAction("Не удалось отменить заказ: " + exception.Message);
                    }

                    // Both lists are reloaded whether the cancel succeeded or failed, so the panel
                    // reflects the server's current state. The tasks are discarded, and
                    // LoadMyOrders reports its own load errors.
                    _ = LoadMyOrders(host);
                    _ = LoadOutgoingMarketplaceOrders();
                };
                Grid.SetColumn(cancelButton, 1);
                row.Children.Add(cancelButton);
            }

            host.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = row
            });
        }

        return true;
    }

    /// <summary>
    /// Gated first by RequireDirectInventoryEdit, then by a dialog whose default button is Cancel,
    /// so pressing Enter does not wipe the data. The typed password is compared with
    /// ResetDatabasePassword only after the primary button was chosen.
    /// </summary>
    private async void ClearRecordsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit())
        {
            return;
        }

        var passwordBox = new PasswordBox { Header = "Специальный пароль", PlaceholderText = "Введите пароль для очистки" };
        var content = new StackPanel { Spacing = 10, Width = 380 };
        content.Children.Add(new TextBlock
        {
            Text = "Это полностью очистит локальную базу (товары, остатки, продажи, возвраты, клиенты, финансы, журнал) и сбросит очередь синхронизации. Действие необратимо.",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(passwordBox);

        var dialog = new ContentDialog
        {
            Title = "Очистить базу и синхронизацию",
            Content = content,
            PrimaryButtonText = "Очистить всё",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // A wrong password aborts before anything is touched and only shows a message.
        if (passwordBox.Password != ResetDatabasePassword)
        {
            ShowAction("Очистка отменена: неверный пароль.");
            return;
        }

        try
        {
            // The store is reset before the in-memory collections. If ResetAllAsync throws, the
            // window's lists, cart and held lines are left as they were.
            await localStore.ResetAllAsync();
            products = new List<Product>();
            suppliers = new List<Supplier>();
            supplierItems = new List<SupplierCatalogItem>();
            purchaseInvoices = new List<PurchaseInvoice>();
            lots = new List<InventoryLot>();
            users = new List<UserAccount>();
            customers = new List<Customer>();
            financeEntries = new List<FinanceEntry>();
            transfers = new List<StockTransfer>();
            completedSales.Clear();
            auditEvents.Clear();
            currentLines.Clear();
            heldLines.Clear();
            currentLineMovements.Clear();
            currentCartAuditEvents.Clear();
            currentDiscount = null;
            // The remembered audit hash and pending-sync count are reset alongside the emptied
            // store.
            previousAuditHash = null;
            lastKnownPendingSyncCount = 0;
            // InitializeAsync and EnsureAlphaLocalUsersAsync run after the in-memory state is
            // already cleared. If either throws, the catch reports a failed wipe, but the cleared
            // collections stay cleared and RefreshAll is not called.
            await localStore.InitializeAsync();
            await EnsureAlphaLocalUsersAsync();
            RefreshAll();
            PlaySuccessAnimation("База очищена");
            SessionText.Text = "Онлайн";
            ShowAction("Локальная база и синхронизация очищены. Импортируйте товары или добавьте их через поставщика.");
        }
        catch (Exception exception)
        {
            ShowAction("Очистка не выполнена: " + exception.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation, then sends the decision to the server. Accepting defaults to the
    /// primary button, while rejecting defaults to Cancel. Both buttons are disabled during the
    /// call and re-enabled only in the catch blocks. After a successful resolution they stay
    /// disabled and the transfer list is reloaded. If EnsureErpAuthAsync returns false, the method
    /// returns with both buttons still disabled.
    /// </summary>
    private async Task ResolveErpTransferAsync(TransferDto transfer, bool accept, Button acceptButton, Button rejectButton)
    {
        var dialog = new ContentDialog
        {
            Title = accept ? "Принять перемещение?" : "Отклонить перемещение?",
            Content = new TextBlock
            {
                Text = accept
                    ? $"Принять {transfer.Lines.Count} позиций из «{transfer.SourceStoreName}»? Товар будет зачислен на остатки этого магазина."
                    : $"Отклонить перемещение из «{transfer.SourceStoreName}»? Товар останется у отправителя.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = accept ? "Принять" : "Отклонить",
            CloseButtonText = "Отмена",
            DefaultButton = accept ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                ShowAction("Нужен вход на сервер, чтобы обработать перемещение.");
                return;
            }

            // The boolean in AcceptTransferRequest carries the decision, so accept and reject use
            // the same call.
            await syncClient.ResolveTransferAsync(transfer.Id, new AcceptTransferRequest(accept));
            if (accept)
            {
                PlaySuccessAnimation("Перемещение принято");
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» принято: {transfer.Lines.Count} позиций зачислены на остатки.");
            }
            else
            {
                ShowAction($"Перемещение из «{transfer.SourceStoreName}» отклонено.");
            }
            // This reload sits inside the same try. If it throws, the failure message is shown and
            // the buttons are re-enabled even though the transfer was already resolved.
            await LoadErpTransfersAsync();
        }
        catch (ApiRuleException exception)
        {
            ShowAction(exception.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
        catch (Exception exception)
        {
            ShowAction("Не удалось обработать перемещение: " + exception.Message);
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }
    }
}

/*
 * Covers the ERP side of the main window: pushing new prices to chosen stores, listing and acting
 * on stock transfers within the network, showing and copying a new employee's temporary password,
 * mapping urgency strings to labels and brushes, and starting the separate ERP executable. Price
 * and transfer calls go through EnsureErpAuthAsync before using syncClient, and results are
 * written to status TextBlocks. BuildTransfersSection must run first. It creates the
 * erpTransfersStatus and erpTransfersList fields that LoadErpTransfersAsync and RenderErpTransfers
 * write into. Until then, those methods return without doing anything.
 */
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
    /// <summary>
    /// Reads every price box in erpPriceItems and checks it before any network call. The first bad
    /// value stops the whole push with a warning, so nothing is sent. Only when all prices parse
    /// and at least one store is ticked does it authenticate and send a single request.
    /// </summary>
    async Task ApplyPricePushAsync()
    {
        if (erpPriceStatus is null) return;
        var items = new List<PricePushItem>();
        foreach (var (productId, name, box) in erpPriceItems)
        {
            // Commas become dots so a box holding "12,50" parses under the invariant culture as
            // 12.50 instead of failing.
            var priceText = (box.Text ?? string.Empty).Trim().Replace(',', '.');
            // Zero, negative and unparsable text are all rejected, and the message names the
            // product. For example, "0" or "abc" ends the method here.
            if (!decimal.TryParse(priceText, NumberStyles.Any, CultureInfo.InvariantCulture, out var price) || price <= 0)
            {
                erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
                erpPriceStatus.Text = $"Укажите корректную цену для «{name}».";
                return;
            }
            items.Add(new PricePushItem(productId, price));
        }
        // This only triggers when erpPriceItems is empty, because any invalid entry has already
        // returned inside the loop.
        if (items.Count == 0)
        {
            erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
            erpPriceStatus.Text = "Добавьте хотя бы один товар с новой ценой.";
            return;
        }
        // IsChecked is a nullable bool, so comparing to true leaves out both unchecked and
        // indeterminate boxes.
        var storeIds = erpPriceStoreChecks.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList();
        if (storeIds.Count == 0)
        {
            erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
            erpPriceStatus.Text = "Отметьте хотя бы один магазин.";
            return;
        }
        erpPriceStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpPriceStatus.Text = "Применяем цены…";
        try
        {
            // A false result means no login is available, so the request is never sent.
            if (!await EnsureErpAuthAsync())
            {
                erpPriceStatus.Foreground = Res("LandeVioWarnBrush");
                erpPriceStatus.Text = "Нужен вход на сервер, чтобы применить цены.";
                return;
            }
            // The result reports the total number of prices applied and a per-store list, and both
            // go into the success text.
            var result = await syncClient.PushPricesAsync(new PricePushRequest(storeIds, items));
            erpPriceStatus.Foreground = Res("LandeVioSuccessBrush");
            erpPriceStatus.Text = $"Готово: применено цен {result.TotalApplied} в {result.Stores.Count} магазинах.";
            PlaySuccessAnimation("Цены обновлены");
        }
        catch (ApiRuleException ex)
        {
            // Rule violations reported by the API show their message unchanged. Any other
            // exception gets a generic prefix instead.
            erpPriceStatus.Foreground = Res("LandeVioDangerBrush");
            erpPriceStatus.Text = ex.Message;
        }
        catch (Exception ex)
        {
            erpPriceStatus.Foreground = Res("LandeVioDangerBrush");
            erpPriceStatus.Text = "Не удалось применить цены: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the transfers tab, which starts collapsed, with a refresh button, a status line and
    /// the list panel. It stores all three in fields that loading and rendering depend on.
    /// </summary>
    FrameworkElement BuildTransfersSection()
    {
        var refreshRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var refresh = new Button { Content = "Обновить список" };
        // The load task is discarded. Overlapping clicks are handled by the erpTransfersLoading
        // flag, not by awaiting here.
        refresh.Click += (_, _) => _ = LoadErpTransfersAsync();
        refreshRow.Children.Add(refresh);
        erpTransfersStatus = new TextBlock
        {
            Text = "Здесь появляются перемещения между складами и магазинами сети. Входящие в ваш магазин нужно принять, чтобы товар зачислился на остатки.",
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        erpTransfersList = new StackPanel { Spacing = 10 };
        var content = new StackPanel();
        content.Children.Add(refreshRow);
        content.Children.Add(erpTransfersStatus);
        content.Children.Add(erpTransfersList);
        erpTransfersSection = new Grid { Visibility = Visibility.Collapsed };
        erpTransfersSection.Children.Add(WrapScroll(content));
        return erpTransfersSection;
    }

    async Task LoadErpTransfersAsync()
    {
        // Acts as a re-entrancy guard. A refresh that arrives while a load is running is ignored,
        // and so is a load before the section has been built.
        if (erpTransfersLoading || erpTransfersStatus is null || erpTransfersList is null) return;
        erpTransfersLoading = true;
        erpTransfersStatus.Visibility = Visibility.Visible;
        erpTransfersStatus.Foreground = Res("LandeVioMutedTextBrush");
        erpTransfersStatus.Text = "Загружаем перемещения…";
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                erpTransfersStatus.Foreground = Res("LandeVioWarnBrush");
                erpTransfersStatus.Text = "Нужен вход на сервер, чтобы показать перемещения сети.";
                return;
            }
            var transfers = await syncClient.GetTransfersAsync();
            RenderErpTransfers(transfers);
        }
        catch (Exception ex)
        {
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = Res("LandeVioDangerBrush");
            erpTransfersStatus.Text = "Не удалось загрузить перемещения: " + ex.Message;
        }
        finally
        {
            // Clears the flag on every exit path, including an auth failure and an exception, so
            // later refreshes still work.
            erpTransfersLoading = false;
        }
    }

    /// <summary>
    /// Replaces the list contents with one card per transfer. Transfers waiting for this store's
    /// acceptance come first, because ordering by a bool descending puts true first. Within each
    /// group, the newest request comes first.
    /// </summary>
    void RenderErpTransfers(IReadOnlyList<TransferDto> items)
    {
        if (erpTransfersList is null || erpTransfersStatus is null) return;
        // The badge count is computed before the empty check, so an empty list resets the tab
        // label to its plain form.
        UpdateTransfersTabBadge(items.Count(IsAwaitingMyAcceptance));
        erpTransfersList.Children.Clear();
        if (items.Count == 0)
        {
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = Res("LandeVioMutedTextBrush");
            erpTransfersStatus.Text = "Перемещений пока нет. Они создаются на вкладке «Пополнение» или в мобильном приложении.";
            return;
        }
        erpTransfersStatus.Visibility = Visibility.Collapsed;
        foreach (var transfer in items
                     .OrderByDescending(IsAwaitingMyAcceptance)
                     .ThenByDescending(x => x.RequestedAtUtc))
            erpTransfersList.Children.Add(BuildTransferCard(transfer));
    }

    /// <summary>
    /// A transfer needs action here only if it is still Requested and its destination is this
    /// window's storeId.
    /// </summary>
    bool IsAwaitingMyAcceptance(TransferDto transfer)
        => transfer.Status == TransferStatus.Requested && transfer.DestinationStoreId == storeId;

    void UpdateTransfersTabBadge(int awaitingCount)
    {
        // Shows the count in the label only when it is above zero. For example, 3 gives
        // "Перемещения сети (3)".
        if (erpTabTransfersButton is not null)
            erpTabTransfersButton.Content = awaitingCount > 0
                ? $"Перемещения сети ({awaitingCount})"
                : "Перемещения сети";
    }

    /// <summary>
    /// Builds a card for one transfer. The top row shows the route and a status badge. Below it are
    /// the request time, one row per line with product name and quantity, and then either accept
    /// and reject buttons or a waiting note.
    /// </summary>
    Border BuildTransferCard(TransferDto transfer)
    {
        var content = new StackPanel { Spacing = 8 };

        var headRow = new Grid { ColumnSpacing = 8 };
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headRow.Children.Add(new TextBlock
        {
            Text = $"{transfer.SourceStoreName} → {transfer.DestinationStoreName}",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Res("LandeVioTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var badge = MakeBadge(TransferStatusLabel(transfer.Status), TransferStatusBrushKey(transfer.Status));
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        headRow.Children.Add(badge);
        content.Children.Add(headRow);

        content.Children.Add(new TextBlock
        {
            Text = $"Запрошено {transfer.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · позиций: {transfer.Lines.Count}",
            Foreground = Res("LandeVioMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        foreach (var line in transfer.Lines)
        {
            var lineRow = new Grid { ColumnSpacing = 10 };
            lineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            lineRow.Children.Add(new TextBlock
            {
                Text = TransferProductName(line.ProductId),
                Foreground = Res("LandeVioTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var qtyText = new TextBlock
            {
                Text = $"{FmtQty((double)line.QuantityBase)} ед",
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("LandeVioAccentDarkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(qtyText, 1);
            lineRow.Children.Add(qtyText);
            content.Children.Add(lineRow);
        }

        // Only the destination store gets the buttons. Both buttons are passed to
        // ResolveErpTransferAsync along with the transfer and the accept flag.
        if (IsAwaitingMyAcceptance(transfer))
        {
            var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            var accept = new Button { Content = "Принять" };
            accept.Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style;
            var reject = new Button { Content = "Отклонить" };
            accept.Click += (_, _) => ResolveErpTransferAsync(transfer, true, accept, reject);
            reject.Click += (_, _) => ResolveErpTransferAsync(transfer, false, accept, reject);
            actionsRow.Children.Add(accept);
            actionsRow.Children.Add(reject);
            content.Children.Add(actionsRow);
        }
        else if (transfer.Status == TransferStatus.Requested)
        {
            content.Children.Add(new TextBlock
            {
                Text = $"Ожидает подтверждения магазином «{transfer.DestinationStoreName}».",
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        return WrapCard(content);
    }

    /// <summary>
    /// Products not found in the local products list are labelled by the first 8 hex digits of
    /// their id. For example, 3f2a9c1b-... gives "Товар 3f2a9c1b".
    /// </summary>
    string TransferProductName(Guid productId)
        => products.FirstOrDefault(x => x.Id == productId)?.NameRu ?? $"Товар {productId.ToString("N")[..8]}";

    /// <summary>
    /// Any status not listed falls back to its enum name.
    /// </summary>
    static string TransferStatusLabel(TransferStatus status) => status switch
    {
        TransferStatus.Requested => "Запрошено",
        TransferStatus.Received => "Принято",
        TransferStatus.Rejected => "Отклонено",
        TransferStatus.Cancelled => "Отменено",
        TransferStatus.Draft => "Черновик",
        _ => status.ToString(),
    };

    /// <summary>
    /// Cancelled, Draft and any other status share the muted brush.
    /// </summary>
    static string TransferStatusBrushKey(TransferStatus status) => status switch
    {
        TransferStatus.Requested => "LandeVioWarnBrush",
        TransferStatus.Received => "LandeVioSuccessBrush",
        TransferStatus.Rejected => "LandeVioDangerBrush",
        _ => "LandeVioMutedTextBrush",
    };

    /// <summary>
    /// Shows the new login and temporary password in a dialog with selectable text. After the
    /// dialog closes, it copies the store, employee, login and password to the clipboard as one
    /// text block.
    /// </summary>
    async Task ShowTempPasswordAsync(string displayName, string userName, string password, string storeName)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = $"Магазин: {storeName}", Foreground = Res("LandeVioMutedTextBrush") });
        body.Children.Add(new TextBlock { Text = $"Логин: {userName}", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush") });
        body.Children.Add(new TextBlock { Text = $"Временный пароль: {password}", FontSize = 18, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), Foreground = Res("LandeVioAccentDarkBrush"), IsTextSelectionEnabled = true });
        body.Children.Add(new TextBlock { Text = "Пароль больше никто не увидит. Передайте сотруднику и напомните сменить его в настройках.", Foreground = Res("LandeVioMutedTextBrush"), TextWrapping = TextWrapping.Wrap });

        await ShowThemedContentDialogAsync(new ContentDialog
        {
            Title = "Сотрудник добавлен",
            Content = body,
            CloseButtonText = "Готово",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content!.XamlRoot,
        });

        // Clipboard errors are swallowed so that a failed copy does not surface after the dialog
        // has already been shown.
        try
        {
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText($"LANDEVIO\nМагазин: {storeName}\nСотрудник: {displayName}\nЛогин: {userName}\nВременный пароль: {password}");
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        }
        catch { }
    }

    /// <summary>
    /// Each of the 8 characters is drawn independently from a 32-character alphabet without I, O, 0
    /// or 1, using the cryptographic GetInt32. That gives 32^8, about 1.1 trillion, possible
    /// passwords.
    /// </summary>
    static string GenerateTempPassword()
    {
        return new string(Enumerable.Repeat("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8)
            .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
    }

    /// <summary>
    /// The match ignores case, so "HIGH" maps to "Высокий". Null or blank input gives a dash, and
    /// an unknown value is returned as given.
    /// </summary>
    static string UrgencyLabel(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "Критично",
        "high" => "Высокий",
        "medium" => "Средний",
        "low" => "Низкий",
        _ => string.IsNullOrWhiteSpace(priority) ? "—" : priority!,
    };

    /// <summary>
    /// Null and unknown priorities both fall to the muted brush.
    /// </summary>
    static string UrgencyBrush(string? priority) => priority?.ToLowerInvariant() switch
    {
        "critical" => "LandeVioDangerBrush",
        "high" => "LandeVioWarnBrush",
        "medium" => "LandeVioAccentBrush",
        "low" => "LandeVioMutedTextBrush",
        _ => "LandeVioMutedTextBrush",
    };

    /// <summary>
    /// Starts the ERP executable after checking the role and finding the file. The child process
    /// receives the API URL, device id and business id through environment variables.
    /// </summary>
    void LaunchErpApp()
    {
        if (!CanUseErp) { ShowAction("Раздел «Мои магазины» доступен только владельцу или администратору."); return; }
        var app = FindErpApp();
        if (app is null) { ShowAction("Приложение LANDEVIO ERP не найдено. Обновите LANDEVIO — ERP устанавливается рядом с POS."); return; }
        try
        {
            // The Environment settings on ProcessStartInfo only take effect when UseShellExecute
            // is false. The working directory is the executable's folder, or the current directory
            // if the path has none.
            var info = new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app) ?? Environment.CurrentDirectory };
            // Passes on this process's API URL if one is set, otherwise a built-in default.
            info.Environment["LANDEVIO_API_URL"] = Environment.GetEnvironmentVariable("LANDEVIO_API_URL") ?? "https://central.example/store-api";
            info.Environment["LANDEVIO_DEVICE_ID"] = deviceId;
            info.Environment["LANDEVIO_BUSINESS_ID"] = businessId.ToString();
            var currentStoreName = Environment.GetEnvironmentVariable("LANDEVIO_STORE_NAME");
            // The store name is passed only when this process has a non-blank value, so the child
            // never gets an empty one.
            if (!string.IsNullOrWhiteSpace(currentStoreName)) info.Environment["LANDEVIO_STORE_NAME"] = currentStoreName;
            // Process.Start can return null without throwing, so that case gets its own message.
            if (Process.Start(info) is null)
                ShowAction("Windows не вернул процесс LANDEVIO ERP.");
            else
                ShowAction("Открываю LANDEVIO ERP…");
        }
        catch (Exception ex) { ShowAction("Не удалось открыть LANDEVIO ERP: " + ex.Message); }
    }

    /// <summary>
    /// Takes the first candidate path that is non-blank and exists on disk. If none qualifies, it
    /// returns null.
    /// </summary>
    static string? FindErpApp() => ErpExecutableCandidates()
        .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
}

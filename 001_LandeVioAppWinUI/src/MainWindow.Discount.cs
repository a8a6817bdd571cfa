/*
 * Two handlers of the main window: one edits a manual discount on the open receipt, the other
 * lists, creates and restores local SQLite backups. The discount handler sums currentLines into a
 * TJS subtotal, asks for an amount and a reason, then stores the result in currentDiscount, logs
 * an audit event into currentCartAuditEvents and redraws through RefreshAll with the scan box
 * text. The backup handler is limited to Owner and Admin, reads *.db files from a backups folder
 * under local application data, newest first, and on restore saves a protective copy, clears
 * SQLite connection pools, overwrites localDbPath and reinitializes the offline store.
 */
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
    /// <summary>
    /// Every path ends with a ShowAction message; only a successful apply writes an audit event,
    /// while removal by button or by a zero amount just clears currentDiscount.
    /// </summary>
    private async void DiscountButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (!discountFeatureEnabled)
        {
            ShowAction("Скидка скрыта в настройках администратора.");
            return;
        }

        // The subtotal is taken when the button is clicked and becomes the upper bound for the
        // discount; an empty cart sums to Money.Zero("TJS").
        var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        if (subtotal.Amount <= 0)
        {
            ShowAction("Скидка не применена: чек пустой.");
            return;
        }

        var amountBox = new TextBox
        {
            Header = $"Сумма скидки, TJS (макс. {subtotal.Amount:0.00})",
            Text = (currentDiscount?.Amount ?? 0m).ToString("0.##", CultureInfo.InvariantCulture)
        };
        var reasonBox = new TextBox
        {
            Header = "Причина скидки",
            Text = currentDiscount?.Reason ?? string.Empty
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(amountBox);
        panel.Children.Add(reasonBox);

        var dialog = new ContentDialog
        {
            Title = "Ручная скидка",
            Content = panel,
            PrimaryButtonText = "Применить",
            SecondaryButtonText = "Убрать скидку",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // The remove button clears the discount whatever was typed into the boxes.
        if (result == ContentDialogResult.Secondary)
        {
            currentDiscount = null;
            RefreshAll(ScanBox.Text);
            ShowAction("Скидка убрана.");
            return;
        }
        // Any result other than Primary or Secondary, such as Cancel, leaves currentDiscount
        // untouched.
        if (result != ContentDialogResult.Primary)
        {
            ShowAction("Скидка не изменена.");
            return;
        }

        // A comma or a dot is the decimal separator, so the box's invariant prefill parses too.
        // The cap keeps the total from going below zero: with a 120.00 subtotal, 120 is accepted
        // and 120.01 is rejected.
        if (!TryParseDecimalInput(amountBox.Text, out var discountAmount)
            || discountAmount < 0
            || discountAmount > subtotal.Amount)
        {
            ShowAction($"Скидка не применена: введите сумму от 0 до {subtotal.Amount:0.00} TJS.");
            return;
        }

        // A zero amount is handled like the remove button, so a discount of 0 is never stored.
        if (discountAmount == 0)
        {
            currentDiscount = null;
            RefreshAll(ScanBox.Text);
            ShowAction("Скидка убрана.");
            return;
        }

        // The reason is only checked after the amount passes, and a blank or whitespace-only
        // reason rejects the whole discount.
        var reason = reasonBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            ShowAction("Скидка не применена: укажите причину.");
            return;
        }

        // Rounding happens after the cap check; decimal.Round defaults to round-half-to-even, so
        // 10.005 becomes 10.00 and 10.015 becomes 10.02.
        currentDiscount = new Discount(decimal.Round(discountAmount, 2), reason, currentUser.Id);
        // The audit payload carries the rounded amount and trimmed reason, attached to the
        // SaleTransaction entity type under the current sessionId.
        currentCartAuditEvents.Add(AddAudit(AuditAction.DiscountApplied, nameof(SaleTransaction), sessionId, new
        {
            currentDiscount.Amount,
            currentDiscount.Reason
        }));
        RefreshAll(ScanBox.Text);
        ShowAction($"Скидка применена вручную: {currentDiscount.Amount:0.00} TJS.");
    }

    private async void BackupManagerButton_Click(object sender, RoutedEventArgs e)
    {
        // Any role other than Owner or Admin is turned away before the backup folder is touched.
        if (currentUser.Role != UserRole.Owner && currentUser.Role != UserRole.Admin)
        {
            ShowAction("Резервные копии доступны только администратору или владельцу.");
            return;
        }

        var backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "backups");
        // Creating the folder first keeps the enumeration from throwing on a machine with no
        // backups yet; an existing folder is left as is.
        Directory.CreateDirectory(backupDir);
        var files = Directory.EnumerateFiles(backupDir, "*.db")
            .OrderByDescending(File.GetCreationTimeUtc)
            .ToList();
        // The ListView shows only labels, so its SelectedIndex indexes straight back into choices
        // to find the file path.
        var choices = files.Select(path => new BackupChoice(path, BackupLabel(path))).ToList();
        var list = new ListView
        {
            ItemsSource = choices.Select(x => x.Label).ToList(),
            Height = 260
        };
        var panel = new StackPanel { Width = 560, Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "LANDEVIO создает копии перед синхронизацией, после синхронизации и при запуске. Перед восстановлением будет создана еще одна защитная копия текущей базы.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(list);
        var dialog = new ContentDialog
        {
            Title = "Резервные копии SQLite",
            Content = panel,
            PrimaryButtonText = "Создать копию",
            SecondaryButtonText = "Восстановить выбранную",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // Creating a copy ignores any selection in the list.
        if (result == ContentDialogResult.Primary)
        {
            await CreateLocalBackupAsync("manual", false);
            PlaySuccessAnimation("Копия создана");
            ShowAction("Резервная копия локальной базы создана.");
        }
        else if (result == ContentDialogResult.Secondary && list.SelectedIndex >= 0 && list.SelectedIndex < choices.Count)
        {
            // Restore runs only with an in-range selection; pressing restore with nothing selected
            // closes the dialog without a message.
            var confirm = new ContentDialog
            {
                Title = "Восстановить локальную базу?",
                Content = "Текущая локальная база будет заменена выбранной копией. Перед заменой LANDEVIO сохранит текущую базу в backup.",
                PrimaryButtonText = "Восстановить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            // Close is the default button, so pressing Enter cancels instead of overwriting the
            // database.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // The current database is copied before anything is replaced, so its state is kept
                // even if the restore later fails.
                await CreateLocalBackupAsync("before-restore", false);
                // Pooled connections can keep the database file open, which would block
                // overwriting it.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Copy(choices[list.SelectedIndex].Path, localDbPath, true);
                // Reinitializing makes the app read from the restored file rather than state
                // loaded from the old one.
                await InitializeOfflineStoreAsync();
                PlaySuccessAnimation("База восстановлена");
                ShowAction($"Локальная база восстановлена из копии: {Path.GetFileName(choices[list.SelectedIndex].Path)}.");
            }
            catch (Exception ex)
            {
                // A failure in the protective backup, the copy or the reinitialization all end
                // here, and only the exception message is shown.
                ShowAction($"Восстановление не выполнено: {ex.Message}");
            }
        }
    }
}

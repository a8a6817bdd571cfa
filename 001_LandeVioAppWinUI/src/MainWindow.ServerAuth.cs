using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Media.FaceAnalysis;
using Windows.Graphics.Imaging;
using Windows.Storage;
using LandeVio.Application;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task<bool> EnsureAuthenticatedForServerAsync(bool force = false)
    {
        // With force set, the cached session is ignored and the user must sign in again.
        if (!force && syncClient.IsAuthenticated)
            return true;

        var usernameBox = new TextBox
        {
            Header = "Пользователь",
            Text = currentUser.UserName
        };
        var passwordBox = new PasswordBox
        {
            Header = "Пароль"
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = force
                ? "Сервер отклонил синхронизацию. Войдите еще раз и повторите отправку."
                : "Для отправки данных на сервер нужен вход."
        });
        panel.Children.Add(usernameBox);
        panel.Children.Add(passwordBox);

        var dialog = new ContentDialog
        {
            Title = force ? "Повторный вход для синхронизации" : "Вход для синхронизации",
            Content = panel,
            PrimaryButtonText = "Войти",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            SessionText.Text = "Синхронизация ожидает вход";
            ShowAction("Синхронизация не отправлена: сначала выполните вход.");
            return false;
        }

        try
        {
            var loginResult = await syncClient.LoginAsync(new LoginRequest(
                usernameBox.Text.Trim(),
                passwordBox.Password,
                storeId,
                Environment.MachineName));
            currentUser = loginResult.User;
            userLoggedIn = true;
            // Non-cashier roles count as having a started session; a cashier keeps the earlier
            // flag.
            cashierSessionStarted = currentUser.Role != UserRole.Cashier || cashierSessionStarted;
            // Role access is applied for the new user before the server snapshot is loaded.
            ApplyRoleAccess();
            await ApplyServerSnapshotSafelyAsync(loginResult.Snapshot);
            PlaySuccessAnimation("Вход выполнен");
            SessionText.Text = "Вход выполнен / синхронизация готова";
            ShowAction("Вход выполнен: можно отправить синхронизацию.");
            return true;
        }
        catch (Exception ex)
        {
            SessionText.Text = "Синхронизация ожидает вход";
            ShowAction($"Вход для синхронизации не выполнен: {ex.Message}");
            // Reapplied so the screen matches the user who is still signed in after a failed
            // login.
            ApplyRoleAccess();
            return false;
        }
    }

    private async Task<bool> EnsureSupplierStoreContactsAsync()
    {
        StoreContactDto contact;
        try
        {
            contact = await syncClient.GetStoreContactAsync(storeId);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return false;
        }
        catch
        {
            return true; // network/sync issues shouldn't block the marketplace flow
        }

        if (!string.IsNullOrWhiteSpace(contact.Address) && !string.IsNullOrWhiteSpace(contact.Phone))
            return true;

        var addressBox = new TextBox
        {
            Header = "Адрес магазина",
            PlaceholderText = "Город, улица, дом",
            Text = contact.Address ?? string.Empty
        };
        var phoneBox = new TextBox
        {
            Header = "Телефон",
            PlaceholderText = "+992 ...",
            Text = contact.Phone ?? string.Empty
        };
        var errorText = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = "Поставщику нужны контакты для доставки заказа. Укажите адрес и телефон магазина — они сохранятся в настройках и будут видны поставщику в заявке.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MarketplaceMutedBrush
        });
        panel.Children.Add(addressBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Адрес и телефон магазина",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        var saved = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var address = addressBox.Text?.Trim() ?? string.Empty;
            var phone = phoneBox.Text?.Trim() ?? string.Empty;
            // The deferral keeps the dialog open until the save ends, so a failure stays shown and
            // saved is set before ShowAsync returns.
            var deferral = args.GetDeferral();
            try
            {
                // Carries over the fetched warehouses value so saving the address and phone does
                // not clear it.
                await syncClient.SaveStoreContactAsync(new StoreContactDto(storeId, address, phone, contact.Warehouses ?? string.Empty));
                saved = true;
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось сохранить: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        // True only if the save call succeeded; closing with Cancel returns false.
        return saved;
    }

    private async void ProductCardClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Product product)
            return;

        selectedProduct = product;
        await ShowAddItemDialogAsync(product, SaleLineKind.Sale);
    }

    private async void ExportAsPdf(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("PDF отчет", ".pdf", "PDF");
        if (file is null) return;
        await FileIO.WriteBytesAsync(file, BuildPdfReport(BuildReportExportRows()));
        PlaySuccessAnimation("PDF отчет готов");
        ShowAction($"PDF отчет сохранен: {file.Name}.");
    }

    private async Task FaceTrackingLoopAsync(CancellationToken token)
    {
        // Reused for every frame: 640 * 480 = 307,200 bytes.
        var gray = new byte[FaceFrameWidth * FaceFrameHeight];
        var lastSeen = new Dictionary<Guid, DateTimeOffset>();
        CameraRelaySession? relaySession = null;
        Guid relayCameraId = Guid.Empty;
        FaceDetector? localDetector = null;
        var detectorAllocateBackoff = 0;
        var relayFailures = 0;
        var backoffTicks = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var useRelayTracking = false;
                try
                {
                    // A reset drops the relay session and clears both failure counters, so the
                    // next pass reconnects at once.
                    if (faceTrackingReset)
                    {
                        faceTrackingReset = false;
                        relaySession?.Dispose();
                        relaySession = null;
                        relayFailures = 0;
                        backoffTicks = 0;
                    }

                    await ReloadFaceTemplatesIfDirtyAsync(token);

                    // Read the camera and enrollment once per pass so the checks and the work
                    // below see the same values even if the fields change meanwhile.
                    var pinnedCamera = faceCamera;
                    var pinnedEnrollment = faceEnrollment;
                    // Tracking runs only with a camera, something to do (an enrollment or at least
                    // one enrolled template), and no pending backoff.
                    if (pinnedCamera is not null && (pinnedEnrollment is not null || enrolledFaceTemplates.Count > 0) && backoffTicks <= 0)
                    {
                        useRelayTracking = true;
                        // A new relay session is opened whenever the pinned camera changes, and
                        // the old one is disposed first.
                        if (relaySession is null || relayCameraId != pinnedCamera.Id)
                        {
                            relaySession?.Dispose();
                            relaySession = new CameraRelaySession();
                            relayCameraId = pinnedCamera.Id;
                        }

                        if (localDetector is null && detectorAllocateBackoff <= 0)
                        {
                            try { localDetector = await FaceDetector.CreateAsync(); }
                            catch { detectorAllocateBackoff = 120; }
                        }
                        if (detectorAllocateBackoff > 0) detectorAllocateBackoff--;

                        byte[]? jpeg = null;
                        // No grab is made without a detector, and the failure branch below also
                        // needs one, so a missing detector never counts as a camera failure.
                        if (localDetector is not null)
                            jpeg = await relaySession.GrabAsync(pinnedCamera, token);

                        if (jpeg is not null && jpeg.Length > 0)
                        {
                            // Any non-empty frame clears the failure count, even if decoding it
                            // fails below.
                            relayFailures = 0;
                            if (await DecodeGrayFrameAsync(jpeg, gray))
                            {
                                var faceBoxes = await DetectFacesAsync(localDetector!, gray);

                                // An enrollment in progress takes precedence; identification runs
                                // only when none is pinned and faces were found.
                                if (pinnedEnrollment is not null)
                                {
                                    await HandleEnrollmentFrameAsync(pinnedEnrollment, faceBoxes, gray, token);
                                }
                                else if (faceBoxes.Count > 0)
                                {
                                    await IdentifyAndRecordAsync(faceBoxes, gray, lastSeen, token);
                                }
                            }
                        }
                        else if (localDetector is not null)
                        {
                            relayFailures++;
                            // Backoff grows with consecutive empty grabs, capped at 10 failures: 3
                            // failures give 18 ticks, 10 or more give 60. Each tick is one loop
                            // pass with a 1000 ms delay while a camera is set, so 18 ticks is
                            // about 18 s.
                            backoffTicks = Math.Min(relayFailures, FaceTrackingMaxBackoffSteps) * FaceTrackingBackoffUnitTicks;
                            pinnedEnrollment?.ReportProgress("Камера не отвечает — проверьте подключение.");
                        }
                    }
                    else if (backoffTicks > 0)
                    {
                        backoffTicks--;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                }

                try
                {
                    await Task.Delay(useRelayTracking ? FaceTrackingTickMs : faceCamera is null ? 5000 : 1000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            // The relay session is disposed on every way out of the loop, including cancellation.
            relaySession?.Dispose();
        }
    }
}

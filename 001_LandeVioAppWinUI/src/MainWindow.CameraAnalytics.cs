/*
 * Runs the window's camera visitor-counting loop and its admin password change dialog. Each pass
 * of the loop grabs a frame from the selected camera through a relay session. It passes any
 * nonempty frame, with a reused buffer and a VisitorCounter, to Pack90PercentInPlaceAsync and adds
 * the returned count to visitorHourCount under visitorHourGate. The loop reads the window fields
 * cameraAnalyticsReset and analyticsCamera on every pass. The password change re-reads the user,
 * checks the entered passwords, then stores a rehashed copy, audits the change and persists it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Analytics;
using LandeVio.Application.Security;
using LandeVio.Domain;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Фоновый цикл: кадры с камеры магазина -> счётчик посетителей -> почасовая статистика.
    private async Task RunCameraAnalyticsLoopAsync(CancellationToken token)
    {
        var counter = new VisitorCounter(null);
        // Allocated once and reused for every frame, sized to the analytics frame width times
        // height.
        var frameBuffer = new byte[AnalyticsFrameWidth * AnalyticsFrameHeight];
        CameraRelaySession? session = null;
        var sessionCameraId = Guid.Empty;
        var failures = 0;
        var backoffTicks = 0;
        var resetPending = false;

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // An outside request to start over: the flag is cleared first, then the
                    // session, counter and backoff state are dropped, so the next grab opens a
                    // fresh session.
                    if (cameraAnalyticsReset)
                    {
                        cameraAnalyticsReset = false;
                        session?.Dispose();
                        session = null;
                        counter.Reset();
                        failures = 0;
                        backoffTicks = 0;
                    }

                    await MaintainVisitorHourAsync(token);

                    var camera = analyticsCamera;
                    if (camera is not null && backoffTicks <= 0)
                    {
                        // A changed camera Id gets a new session and a reset counter, so counts
                        // from the previous camera's frames do not carry over.
                        if (session is null || sessionCameraId != camera.Id)
                        {
                            session?.Dispose();
                            session = new CameraRelaySession();
                            sessionCameraId = camera.Id;
                            counter.Reset();
                        }

                        var frame = await session.GrabAsync(camera, token);
                        if (frame is { Length: > 0 })
                        {
                            // Set by an earlier failed grab, so counting after a gap starts from a
                            // reset counter and not from state left before the gap.
                            if (resetPending)
                            {
                                counter.Reset();
                                resetPending = false;
                            }
                            failures = 0;
                            var visitors = await Pack90PercentInPlaceAsync(frame, frameBuffer, counter);
                            if (visitors > 0)
                            {
                                // The increment is serialized with any other code that takes
                                // visitorHourGate.
                                lock (visitorHourGate)
                                {
                                    visitorHourCount += visitors;
                                }
                            }
                        }
                        else
                        {
                            // Камера не отдала кадр: пауза растёт с числом неудач.
                            failures++;
                            resetPending = true;
                            // The pause grows linearly with consecutive failures and stops growing
                            // at the maximum step count. For example, the third failure in a row
                            // sets min(3, max steps) units of ticks. Each later pass counts one
                            // tick down before another grab is tried.
                            backoffTicks = Math.Min(failures, CameraAnalyticsMaxBackoffSteps) * CameraAnalyticsBackoffUnitTicks;
                        }
                    }
                    else if (backoffTicks > 0)
                    {
                        backoffTicks--;
                    }

                    // Called with false on every pass, whether a frame was grabbed, the grab
                    // failed or the loop is waiting out a backoff.
                    await FlushVisitorHourAsync(false, token);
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
                    // The wait length depends on whether a camera is selected. Cancelling the
                    // token during the wait ends the loop.
                    await Task.Delay(analyticsCamera is null ? CameraRelayTickMs : CameraAnalyticsTickMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            session?.Dispose();
            try
            {
                // The final flush passes true and CancellationToken.None, so it still runs after
                // the loop's token is cancelled; an exception thrown here is dropped.
                await FlushVisitorHourAsync(true, CancellationToken.None);
            }
            catch
            {
            }
        }
    }

    private async void ChangeAdminPassword()
    {
        if (currentUser.Role is not (UserRole.Owner or UserRole.Administrator))
        {
            ShowAction("Пароль администратора может менять только владелец или администратор.");
            return;
        }

        await EnsureAlphaLocalUsersAsync();
        // Replaces currentUser with its stored record, matched by Id or by the same store and a
        // case-insensitive user name. The current password is then checked against the stored
        // hash.
        var stored = users.FirstOrDefault(x =>
            x.Id == currentUser.Id
            || x.StoreId == storeId && x.UserName.Equals(currentUser.UserName, StringComparison.OrdinalIgnoreCase));
        if (stored is not null)
        {
            currentUser = stored;
        }

        var currentBox = new PasswordBox { Header = "Текущий пароль" };
        var newBox = new PasswordBox { Header = "Новый пароль", PlaceholderText = "Минимум 6 символов" };
        var repeatBox = new PasswordBox { Header = "Повторите новый пароль" };
        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Пользователь: {currentUser.DisplayName} ({currentUser.UserName})",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(currentBox);
        panel.Children.Add(newBox);
        panel.Children.Add(repeatBox);

        var dialog = new ContentDialog
        {
            Title = "Сменить пароль администратора",
            Content = panel,
            PrimaryButtonText = "Сохранить пароль",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            ShowAction("Смена пароля отменена.");
            return;
        }

        // The checks run in order and stop at the first failure, so only one message is shown. The
        // order is: current password, length of at least 6, the repeat matching exactly, and the
        // new password differing from the current one.
        if (!PasswordHasher.Verify(currentBox.Password, currentUser.PasswordHash))
        {
            ShowAction("Пароль не изменен: текущий пароль указан неверно.");
            return;
        }
        if (newBox.Password.Length < 6)
        {
            ShowAction("Пароль не изменен: новый пароль должен быть не короче 6 символов.");
            return;
        }
        if (!string.Equals(newBox.Password, repeatBox.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новые пароли не совпадают.");
            return;
        }
        if (string.Equals(currentBox.Password, newBox.Password, StringComparison.Ordinal))
        {
            ShowAction("Пароль не изменен: новый пароль совпадает с текущим.");
            return;
        }

        // A record copy with only the hash replaced. It becomes currentUser and is written to the
        // local user list before the audit entry and the save.
        var account = currentUser with { PasswordHash = PasswordHasher.Hash(newBox.Password) };
        currentUser = account;
        UpsertLocalUser(account);
        AddAudit(AuditAction.Updated, "UserAccount", account.Id, new { account.UserName, Event = "AdminPasswordChanged" });
        await PersistReferenceDataChangeAsync();
        ApplyRoleAccess();
        PlaySuccessAnimation("Пароль сохранен");
        ShowAction("Пароль администратора изменен. При следующем входе используйте новый пароль.");
    }
}

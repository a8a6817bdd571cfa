using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Sqlite;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    private string FaceRecognitionStatusText() => faceEnrolledCount switch
    {
        < 0 => "Распознавание лиц: загрузка…",
        0 => "Распознавание лиц: нет записанных сотрудников — нажмите «Записать лицо»",
        var count => $"Распознавание лиц включено · записано сотрудников: {count}"
    };

    // Called from the tracking loop, so the line is updated on the UI thread.
    private void UpdateFaceRecognitionStatusLine() => DispatcherQueue.TryEnqueue(() =>
    {
        if (faceCameraStatusLine is not null) faceCameraStatusLine.Text = FaceRecognitionStatusText();
    });

    /// <summary>
    /// One employee's day: first and last sighting in local time; in today's list someone seen
    /// within FacePresenceWindow is shown as present.
    /// </summary>
    private Grid BuildFaceAttendanceRow(FaceAttendanceRecord record, bool isToday)
    {
        var present = isToday && DateTimeOffset.UtcNow - record.LastSeenUtc < FacePresenceWindow;
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = Res(present ? "LandeVioSuccessBrush" : "LandeVioMutedTextBrush")
        };
        var name = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(record.DisplayName) ? "Сотрудник" : record.DisplayName,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("LandeVioTextBrush")
        };
        var times = new TextBlock
        {
            Text = $"пришёл {record.FirstSeenUtc.ToLocalTime():HH:mm} · последний раз {record.LastSeenUtc.ToLocalTime():HH:mm}"
                   + (present ? " · на месте" : string.Empty),
            FontSize = 12,
            Foreground = Res("LandeVioMutedTextBrush")
        };
        var texts = new StackPanel { Spacing = 1, Children = { name, times } };
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(2, 4, 2, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(texts, 1);
        row.Children.Add(dot);
        row.Children.Add(texts);
        return row;
    }

    // Faces are recorded for the active accounts of this store.
    private bool CanEnrollFace(UserAccount user) => user.IsActive && user.StoreId == storeId;

    private static void ShowFaceEnrollmentState(UserAccount? user, IReadOnlyList<FaceTemplateRecord> enrolled, TextBlock target)
    {
        var record = user is null ? null : enrolled.FirstOrDefault(r => r.UserId == user.Id);
        target.Text = user is null
            ? string.Empty
            : record is null
                ? "Лицо ещё не записано."
                : $"Лицо записано {record.UpdatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} ({record.Templates.Descriptors.Count} образцов). Повторная запись заменит данные.";
    }

    /// <summary>
    /// "Начать запись": the dialog stays open and the tracking loop feeds the capture; progress
    /// arrives on the UI thread. A second click while a capture runs does nothing.
    /// </summary>
    private void StartFaceEnrollment(ContentDialog dialog, ContentDialogButtonClickEventArgs args, UserAccount? user, TextBlock guidance, ProgressBar progressBar, TextBlock progressText, TextBlock enrollmentState)
    {
        args.Cancel = true;
        if (user is null || faceEnrollment is not null) return;

        var target = FaceEnrollmentCapture.TargetSamples;
        var capture = new FaceEnrollmentCapture(user.Id, user.DisplayName, DispatcherQueue);
        capture.OnProgress = (captured, text) =>
        {
            progressBar.Value = captured;
            progressText.Text = $"{captured}/{target}";
            guidance.Text = text;
        };
        capture.OnCompleted = () =>
        {
            progressBar.Value = target;
            progressText.Text = $"{target}/{target}";
            guidance.Text = $"Готово! Лицо сотрудника «{capture.DisplayName}» записано.";
            enrollmentState.Text = $"Лицо записано {DateTime.Now:dd.MM.yyyy HH:mm} ({capture.Samples.Count} образцов). Повторная запись заменит данные.";
            dialog.IsPrimaryButtonEnabled = true;
            dialog.IsSecondaryButtonEnabled = true;
            ShowAction($"Лицо записано: {capture.DisplayName}.");
        };
        capture.OnFailed = message =>
        {
            guidance.Text = message;
            dialog.IsPrimaryButtonEnabled = true;
            dialog.IsSecondaryButtonEnabled = true;
        };

        progressBar.Value = 0;
        progressText.Text = $"0/{target}";
        guidance.Text = "Смотрите в камеру…";
        dialog.IsPrimaryButtonEnabled = false;
        dialog.IsSecondaryButtonEnabled = false;
        // Set last: the tracking loop starts sampling as soon as it sees the capture.
        faceEnrollment = capture;
    }

    private async void DeleteFaceEnrollment(ContentDialog dialog, ContentDialogButtonClickEventArgs args, UserAccount? user, TextBlock enrollmentState)
    {
        args.Cancel = true;
        if (user is null) return;
        try
        {
            await FaceStore.DeleteFaceTemplatesAsync(user.Id, CancellationToken.None);
            faceTemplatesDirty = true;
            enrollmentState.Text = "Лицо ещё не записано.";
            ShowAction($"Данные лица удалены: {user.DisplayName}.");
        }
        catch (Exception ex)
        {
            enrollmentState.Text = $"Не удалось удалить данные лица: {ex.Message}";
        }
    }

    // The dialog closed while recording: the capture stops, so no face is saved unconfirmed.
    private void StopFaceEnrollment()
    {
        var active = faceEnrollment;
        if (active is null) return;
        active.Cancelled = true;
        faceEnrollment = null;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using LandeVio.Application.FaceRecognition;
using LandeVio.Infrastructure.Sqlite;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Probes known ERP install locations to find the executable: the dev sibling
    /// folder, this app's own folder, %LOCALAPPDATA%\LANDEVIO\current, then dev
    /// build outputs found by walking up the directory tree.
    /// </summary>
    private static IEnumerable<string> ErpExecutableCandidates()
    {
        var processPath = Environment.ProcessPath;
        // Falls back to the app base directory when the process path is unavailable.
        var posDir = !string.IsNullOrWhiteSpace(processPath)
            ? Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory
            : AppContext.BaseDirectory;

        // Dev: sibling in src/ (same parent as this app)
        var srcDir = Directory.GetParent(posDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        if (srcDir is not null)
            yield return Path.Combine(srcDir, "LandeVio.Erp.WinUI", "LandeVio.Erp.WinUI.exe");

        // Dev: same bin folder
        yield return Path.Combine(posDir, "LandeVio.Erp.WinUI.exe");

        // Production: %LOCALAPPDATA%\LANDEVIO\current\
        {
            // The folder used is LANDEVIO under local app data, despite the heading above; both a
            // nested project folder and a flat layout are probed.
            var current = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANDEVIO", "current");
            yield return Path.Combine(current, "LandeVio.Erp.WinUI", "LandeVio.Erp.WinUI.exe");
            yield return Path.Combine(current, "LandeVio.Erp.WinUI.exe");
        }

        // Dev: walk up — find LandeVio.Erp project and check its bin folder
        var dir = new DirectoryInfo(posDir);
        // Walks every ancestor up to the drive root, yielding four build-output paths per level;
        // the caller must check each path for existence, since none is verified here.
        while (dir is not null)
        {
            // RID-specific output e.g. src/LandeVio.Erp.WinUI/bin/x64/Debug/net9.0-windows10.0.19041.0/win-x64/LandeVio.Erp.WinUI.exe
            yield return Path.Combine(dir.FullName,
                               "src", "LandeVio.Erp.WinUI", "bin", "x64",
                               "Debug", "net9.0-windows10.0.19041.0", "win-x64",
                               "LandeVio.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName,
                               "src", "LandeVio.Erp.WinUI", "bin", "x64",
                               "Release", "net9.0-windows10.0.19041.0", "win-x64",
                               "LandeVio.Erp.WinUI.exe");
            // Generic output e.g. src/LandeVio.Erp.WinUI/bin/Debug/net9.0-windows10.0.19041.0/win-x64/LandeVio.Erp.WinUI.exe 
            yield return Path.Combine(dir.FullName,
                               "src", "LandeVio.Erp.WinUI", "bin",
                               "Debug", "net9.0-windows10.0.19041.0", "win-x64",
                               "LandeVio.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName,
                               "src", "LandeVio.Erp.WinUI", "bin",
                               "Release", "net9.0-windows10.0.19041.0", "win-x64",
                               "LandeVio.Erp.WinUI.exe");
            dir = dir.Parent;
        }
    }

    /// <summary>
    /// The store is created on first use and reused after that; the connection string points at the
    /// local database file.
    /// </summary>
    private SqliteFaceStore FaceStore => faceStoreInstance ??= new SqliteFaceStore("Data Source=" + localDbPath);

    private void StartFaceTracking()
    {
        // A live token source means a loop is already running; starting again would run two loops
        // over the same camera. The source is not cleared by StopFaceTracking, so a later start
        // also returns here.
        if (faceTrackingCts is not null)
        {
            return;
        }

        var cameras = CameraStore.Load();
        // Only the first camera with face tracking enabled is used; null means no camera is
        // configured and the attendance card stays hidden.
        faceCamera = cameras.FirstOrDefault(c => c.FaceTrackingEnabled);
        faceTrackingCts = new CancellationTokenSource();
        var token = faceTrackingCts.Token;
        // The loop runs on the thread pool; its task is discarded, so errors must be handled
        // inside FaceTrackingLoopAsync.
        _ = Task.Run(() => FaceTrackingLoopAsync(token), token);
    }

    private void StopFaceTracking()
    {
        // Cancel can throw if the source was already disposed; stopping is best-effort and ignores
        // that.
        try { faceTrackingCts?.Cancel(); } catch { }
    }

    private void PublishFaceTrackingCamera()
    {
        faceCamera = cameras.FirstOrDefault(c => c.FaceTrackingEnabled);
        // Signals the running loop to pick up the newly selected camera instead of restarting the
        // loop.
        faceTrackingReset = true;
    }

    /// <summary>
    /// Reloads the enrolled face templates from the store when they were marked
    /// dirty (e.g. after an enrollment) and updates the recognition status line.
    /// </summary>
    private async Task ReloadFaceTemplatesIfDirtyAsync(CancellationToken token)
    {
        // Templates are reloaded only after something marks them dirty, such as a completed
        // enrollment, so idle frames avoid a store query.
        if (!faceTemplatesDirty)
        {
            return;
        }

        try
        {
            var records = await FaceStore.ListFaceTemplatesAsync(token);
            enrolledFaceRecords = records;
            enrolledFaceTemplates = records.Select(r => r.Templates).ToList();
            faceEnrolledCount = records.Count;
            // The flag is cleared only after all fields are updated; on a failed load it stays set
            // and the reload is retried on the next call.
            faceTemplatesDirty = false;
            UpdateFaceRecognitionStatusLine();
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>
    /// Identifies up to four detected faces against the enrolled templates and
    /// records a sighting for each matched employee, at most once per
    /// <see cref="FaceSightingThrottle"/> per employee.
    /// </summary>
    private async Task IdentifyAndRecordAsync(IReadOnlyList<BitmapBounds> faces, byte[] grayFrame, Dictionary<Guid, DateTimeOffset> lastSightingWriteUtc, CancellationToken token)
    {
        // The list reference is read once so a concurrent reload that swaps enrolledFaceTemplates
        // cannot change the set mid-loop.
        var enrolled = enrolledFaceTemplates;
        if (enrolled.Count == 0)
        {
            return;
        }

        var wroteSighting = false;
        // At most four faces are identified per frame, which bounds the descriptor and store work
        // done for a crowded frame.
        foreach (var box in faces.Take(4))
        {
            var descriptor = ComputeFaceDescriptor(grayFrame, box);
            if (descriptor is null)
            {
                continue;
            }

            var match = FaceIdentifier.Identify(descriptor, enrolled);
            if (match is not { } hit)
            {
                continue;
            }

            var nowUtc = DateTimeOffset.UtcNow;
            // A matched employee is written at most once per FaceSightingThrottle. The timestamp
            // is stored only after a successful write, so a failed write is retried on the next
            // matching frame.
            if (lastSightingWriteUtc.TryGetValue(hit.UserId, out var lastWriteUtc)
                && nowUtc - lastWriteUtc < FaceSightingThrottle)
            {
                continue;
            }

            try
            {
                await FaceStore.RecordSightingAsync(hit.UserId, nowUtc, token);
                // The map is owned by the caller and passed in, so throttling state outlives a
                // single call; recording here rather than before the write keeps failed attempts
                // from suppressing later ones.
                lastSightingWriteUtc[hit.UserId] = nowUtc;
                wroteSighting = true;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        if (wroteSighting)
        {
            RefreshFaceAttendancePanel();
        }
    }

    /// <summary>
    /// Advances an in-progress enrollment capture by one frame: collects spaced
    /// descriptors of a single visible face and, once enough are gathered, stores
    /// them as the employee's face templates.
    /// </summary>
    private async Task HandleEnrollmentFrameAsync(FaceEnrollmentCapture enrollment, IReadOnlyList<BitmapBounds> faces, byte[] grayFrame, CancellationToken token)
    {
        // A cancelled capture clears the shared slot so later frames go back to recognition.
        if (enrollment.Cancelled)
        {
            faceEnrollment = null;
            return;
        }

        if (faces.Count == 0)
        {
            enrollment.ReportProgress("Лицо не видно. Подойдите ближе и смотрите в камеру.");
            return;
        }

        // Enrollment accepts only frames with exactly one face so samples cannot mix two people.
        if (faces.Count > 1)
        {
            enrollment.ReportProgress("В кадре несколько лиц — в кадре должен быть только один сотрудник.");
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // Samples are spaced by SampleSpacing so the ten descriptors come from different head
        // poses rather than near-identical consecutive frames; with ten samples the capture takes
        // at least nine spacings.
        if (nowUtc - enrollment.LastSampleUtc < FaceEnrollmentCapture.SampleSpacing)
        {
            return;
        }

        var descriptor = ComputeFaceDescriptor(grayFrame, faces[0]);
        if (descriptor is null)
        {
            return;
        }

        enrollment.Samples.Add(descriptor);
        // The spacing clock advances only when a descriptor was actually taken, so a failed crop
        // does not delay the next attempt.
        enrollment.LastSampleUtc = nowUtc;
        if (enrollment.Samples.Count < FaceEnrollmentCapture.TargetSamples)
        {
            enrollment.ReportProgress("Смотрите в камеру, слегка поворачивайте голову…");
            return;
        }

        try
        {
            var templates = new PersonTemplates(enrollment.UserId, enrollment.Samples);
            await FaceStore.UpsertFaceTemplatesAsync(enrollment.UserId, enrollment.DisplayName, templates, token);
            faceEnrollment = null;
            // Marking templates dirty makes the recognition loop reload them and include the new
            // employee.
            faceTemplatesDirty = true;
            enrollment.ReportCompleted();
            RefreshFaceAttendancePanel();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // On a store failure the capture is dropped entirely; the user must start a new
            // enrollment.
            faceEnrollment = null;
            enrollment.ReportFailed("Не удалось сохранить шаблоны лица. Попробуйте ещё раз.");
        }
    }

    /// <summary>
    /// Runs the frame decode on a background thread-pool thread so the frame
    /// event thread is not blocked.
    /// </summary>
    private static async Task<bool> DecodeGrayFrameAsync(byte[] jpeg, byte[] grayFrame)
    {
        // Both the decode and detect wrappers await with ConfigureAwait(false), so their
        // continuations do not return to the caller's context.
        return await Task.Run(() =>
            DecodeJpegToGrayAsync(jpeg, grayFrame))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// WinRT FaceDetector call on a background thread-pool thread (see
    /// <see cref="DecodeGrayFrameAsync"/>).
    /// </summary>
    private static async Task<IReadOnlyList<BitmapBounds>> DetectFacesAsync(FaceDetector detector, byte[] grayFrame)
    {
        return await Task.Run(() => FaceCaptureService.DetectFacesAsync(detector, grayFrame))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Crops the face box (padded by <see cref="FaceCropPadding"/> on each side) out
    /// of the 640x480 grayscale frame, equalizes it and computes its descriptor, or
    /// returns null if that fails.
    /// </summary>
    private static float[]? ComputeFaceDescriptor(byte[] grayFrame, BitmapBounds box)
    {
        try
        {
            // Padding is a fraction of the box size on each side; e.g. a 100x120 box with a
            // padding of 0.2 gives padX 20, padY 24 and a 140x168 crop starting at X-20, Y-24. The
            // crop may extend past the frame edge, depending on how ExtractFace treats that.
            var padX = (int)Math.Round(box.Width * FaceCropPadding);
            var padY = (int)Math.Round(box.Height * FaceCropPadding);
            var croppedBytes = GrayFace.ExtractFace(
                grayFrame,
                FaceFrameWidth,
                FaceFrameHeight,
                (int)box.X - padX,
                (int)box.Y - padY,
                (int)box.Width + (padX * 2),
                (int)box.Height + (padY * 2));
            // Equalizing before the descriptor reduces the effect of lighting differences between
            // enrollment and recognition frames.
            GrayFace.EqualizeHistogram(croppedBytes);
            return LbphModel.ComputeDescriptor(croppedBytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the staff-attendance card (employee face enrollment + attendance
    /// list with a today/yesterday selector).
    /// </summary>
    private Border BuildFaceAttendanceCard()
    {
        var title = new TextBlock
        {
            Text = "Сотрудники (учёт рабочего времени)",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("LandeVioTextBrush"),
        };
        var subtitle = new TextBlock
        {
            Text = "Фото не сохраняются — только математический шаблон лица, и только на этом компьютере.",
            FontSize = 12,
            Foreground = Res("LandeVioMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        };
        var titleBlock = new StackPanel { Spacing = 2 };
        titleBlock.Children.Add(title);
        titleBlock.Children.Add(subtitle);

        // Today / Yesterday day selector -- flips which day the attendance list
        // below is showing, without touching the stored data.
        faceDayTodayButton = new ToggleButton { Content = "Сегодня", IsChecked = true, MinWidth = 84 };
        faceDayYesterdayButton = new ToggleButton { Content = "Вчера", MinWidth = 84 };
        // Each button sets the day directly rather than toggling, so repeated clicks on the same
        // button are harmless.
        faceDayTodayButton.Click += (_, _) => SetFaceAttendanceDay(false);
        faceDayYesterdayButton.Click += (_, _) => SetFaceAttendanceDay(true);
        var faceDayToggle = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        faceDayToggle.Children.Add(faceDayTodayButton);
        faceDayToggle.Children.Add(faceDayYesterdayButton);

        var enrollButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Записать лицо",
            VerticalAlignment = VerticalAlignment.Center,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style,
        };
        enrollButton.Click += async (_, _) =>
        {
            try { await OpenFaceEnrollmentAsync(); }
            catch (Exception ex) { ShowAction($"Не удалось открыть запись лица: {ex.Message}"); }
        };

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(titleBlock, 0);
        Grid.SetColumn(faceDayToggle, 1);
        Grid.SetColumn(enrollButton, 2);
        header.Children.Add(titleBlock);
        header.Children.Add(faceDayToggle);
        header.Children.Add(enrollButton);

        faceAttendanceList = new StackPanel { Spacing = 6 };
        faceAttendanceEmptyText = new TextBlock
        {
            Text = "Сегодня никто из записанных сотрудников ещё не замечен.",
            FontSize = 13,
            Foreground = Res("LandeVioMutedTextBrush"),
            Margin = new Microsoft.UI.Xaml.Thickness(2, 4, 2, 4),
        };
        var listScroll = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    faceAttendanceEmptyText,
                    faceAttendanceList,
                },
            },
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var panelStack = new StackPanel { Spacing = 10 };
        panelStack.Children.Add(header);
        panelStack.Children.Add(listScroll);

        faceAttendanceCard = new Border
        {
            Child = panelStack,
            Background = Res("LandeVioSurfaceBrush"),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Padding = new Microsoft.UI.Xaml.Thickness(14),
            // Hidden until a face-tracking camera is configured (see
            // UpdateFaceAttendanceUi).
            Visibility = Visibility.Collapsed,
        };

        return faceAttendanceCard;
    }

    /// <summary>
    /// Flips the attendance panel's day selector between today and yesterday and
    /// refreshes the list, keeping exactly one of the two toggle buttons checked.
    /// </summary>
    private void SetFaceAttendanceDay(bool showYesterday)
    {
        faceShowYesterday = showYesterday;
        // Both buttons are set explicitly because clicking a ToggleButton flips its own state;
        // this keeps exactly one checked even when the checked one is clicked again.
        if (faceDayTodayButton is not null) faceDayTodayButton.IsChecked = !showYesterday;
        if (faceDayYesterdayButton is not null) faceDayYesterdayButton.IsChecked = showYesterday;
        RefreshFaceAttendancePanel();
    }

    /// <summary>
    /// Shows the attendance panel only while a face-tracking camera is configured,
    /// and refreshes its list when it is shown.
    /// </summary>
    private void UpdateFaceAttendanceUi()
    {
        if (faceAttendanceCard is null) return;
        // The card is visible only while a face-tracking camera exists; the refresh below skips
        // collapsed cards, so it runs only when shown.
        faceAttendanceCard.Visibility = faceCamera is not null ? Visibility.Visible : Visibility.Collapsed;
        if (faceCamera is not null)
        {
            RefreshFaceAttendancePanel();
        }
    }

    /// <summary>
    /// Rebuilds the attendance list for the selected day from the face store.
    /// Safe to call from any thread; hops to the window's dispatcher itself
    /// before touching XAML.
    /// </summary>
    private void RefreshFaceAttendancePanel()
    {
        // All XAML access happens on the window's dispatcher, so this method can be called from
        // the tracking loop's background threads.
        DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Returns before querying when the card is not built or hidden, avoiding store
                // reads no one will see.
                if (faceAttendanceList is null || faceAttendanceCard is null || faceAttendanceCard.Visibility == Visibility.Collapsed)
                {
                    return;
                }

                var showYesterday = faceShowYesterday;
                // The day is based on local time, so "today" follows the PC's clock and time zone.
                var day = DateOnly.FromDateTime(DateTime.Now.Date).AddDays(showYesterday ? -1 : 0);
                var records = await FaceStore.ListAttendanceAsync(day, CancellationToken.None);
                // The day is captured before the await so a reply for the old day is dropped if
                // the selector flipped meanwhile; otherwise a slow query could overwrite the list
                // with the other day's rows.
                if (faceShowYesterday != showYesterday) return; // Day selector flipped while querying.

                faceAttendanceList.Children.Clear();
                if (faceAttendanceEmptyText is not null)
                {
                    faceAttendanceEmptyText.Visibility = records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    faceAttendanceEmptyText.Text = showYesterday
                        ? "Вчера никто из записанных сотрудников не был замечен."
                        : "Сегодня никто из записанных сотрудников ещё не замечен.";
                }

                foreach (var record in records)
                {
                    // The second argument is true only for today's list.
                    faceAttendanceList.Children.Add(BuildFaceAttendanceRow(record, !showYesterday));
                }
            }
            catch
            {
                // Best-effort UI refresh only.
            }
        });
    }
}

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using LibVLCSharp.Shared;
using LandeVio.Application;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the cameras panel once (list and buttons on the left, the view pane on the right, the
    /// staff attendance card below), then reloads the cameras on every visit.
    /// </summary>
    private void InitCamerasPanel()
    {
        if (!camerasPanelBuilt)
        {
            var title = new TextBlock { Text = "Камеры магазина", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Res("LandeVioTextBrush") };
            var discover = new Button { Content = "Найти камеры", Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style };
            discover.Click += DiscoverCameras_Click;
            var add = new Button { Content = "Добавить" };
            add.Click += AddCamera_Click;
            var edit = new Button { Content = "Изменить" };
            edit.Click += EditCamera_Click;
            var remove = new Button { Content = "Удалить" };
            remove.Click += (_, _) => RemoveSelectedCameraAsync();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { discover, add, edit, remove } };

            // The toggle's Checked/Unchecked (not Click) rebuild the view, so OpenFocusedFromGrid can
            // leave grid mode by unchecking it in code.
            cameraGridToggle = new ToggleButton { Content = "Все камеры" };
            cameraGridToggle.Checked += (_, _) => { cameraGridMode = true; ShowCameraView(); };
            cameraGridToggle.Unchecked += (_, _) => { cameraGridMode = false; ShowCameraView(); };
            var gridRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { cameraGridToggle } };
            foreach (var size in new[] { 1, 4, 9, 16 })
            {
                var sizeButton = new ToggleButton { Content = size.ToString(), MinWidth = 40, Tag = size, IsChecked = size == cameraGridSize };
                sizeButton.Click += (_, _) =>
                {
                    cameraGridSize = size;
                    foreach (var other in cameraGridSizeButtons)
                        other.IsChecked = other.Tag is int n && n == size;
                    if (cameraGridMode) ShowCameraView();
                };
                cameraGridSizeButtons.Add(sizeButton);
                gridRow.Children.Add(sizeButton);
            }

            cameraVisitorsTodayText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Res("LandeVioMutedTextBrush") };
            cameraListView = new ListView { SelectionMode = ListViewSelectionMode.Single };
            cameraListView.SelectionChanged += CameraList_SelectionChanged;

            var left = new Grid { RowSpacing = 10 };
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var top = new StackPanel { Spacing = 8, Children = { title, buttons, gridRow, cameraVisitorsTodayText } };
            Grid.SetRow(cameraListView, 1);
            left.Children.Add(top);
            left.Children.Add(cameraListView);
            var listCard = new Border
            {
                Child = left,
                Background = Res("LandeVioSurfaceBrush"),
                BorderBrush = Res("LandeVioBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14)
            };

            var root = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var pane = BuildCameraViewPane();
            Grid.SetColumn(pane, 1);
            var attendance = BuildFaceAttendanceCard();
            Grid.SetRow(attendance, 1);
            Grid.SetColumnSpan(attendance, 2);
            root.Children.Add(listCard);
            root.Children.Add(pane);
            root.Children.Add(attendance);

            CamerasPanelHost.Children.Clear();
            CamerasPanelHost.Children.Add(root);
            camerasPanelBuilt = true;
        }

        // The probe must come before the list is rebuilt, since ShowCameraView asks CanUseVideo.
        EnsureVlcProbed();
        cameras = CameraStore.Load();
        RefreshCameraList();
        UpdateVisitorsTodayLine();
        UpdateFaceAttendanceUi();
    }

    // Live and recorded video: both are RTSP addresses played by the same LibVLC player.
    private void PlayLive()
    {
        if (videoCamera is not null)
            PlayPlaybackUri(CameraStore.BuildRtspUri(videoCamera, substream: false));
    }

    private void PlayPlaybackUri(string uri)
    {
        if (libVlc is null || mediaPlayer is null) return;
        videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Connecting, "Подключение…"));
        var old = currentMedia;
        // TCP keeps RTSP working through routers that drop the UDP media ports.
        currentMedia = new LibVLCSharp.Shared.Media(libVlc, new Uri(uri), ":rtsp-tcp", ":network-caching=500");
        mediaPlayer.Play(currentMedia);
        old?.Dispose();
    }

    /// <summary>
    /// Zoom above 1 crops the centre of the picture (1/zoom of its width and height); the crop
    /// needs the video size, so it is applied again each time playback starts.
    /// </summary>
    private void ApplyZoom(double zoom)
    {
        videoZoom = zoom;
        if (videoZoomLabel is not null) videoZoomLabel.Text = $"{zoom * 100:0}%";
        if (mediaPlayer is null || currentMedia is null) return;
        if (zoom <= 1)
        {
            mediaPlayer.CropGeometry = null;
            return;
        }

        var track = currentMedia.Tracks.FirstOrDefault(x => x.TrackType == TrackType.Video);
        var width = track.Data.Video.Width;
        var height = track.Data.Video.Height;
        if (width == 0 || height == 0) return;
        var cropWidth = (uint)(width / zoom);
        var cropHeight = (uint)(height / zoom);
        mediaPlayer.CropGeometry = $"{cropWidth}x{cropHeight}+{(width - cropWidth) / 2}+{(height - cropHeight) / 2}";
    }

    // 100% to 400%.
    private void ChangeZoom(double step) => ApplyZoom(Math.Clamp(videoZoom + step, 1, 4));

    private void SetZoomLevel(int level) => ApplyZoom(level);

    private void CaptureSnapshot()
    {
        if (mediaPlayer is null || videoCamera is null || !mediaPlayer.IsPlaying)
        {
            ShowAction("Снимок можно сделать только во время показа видео.");
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LANDEVIO");
        Directory.CreateDirectory(folder);
        var name = string.Concat(videoCamera.Name.Split(Path.GetInvalidFileNameChars()));
        var file = Path.Combine(folder, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        // Width and height 0 keep the video's own size.
        ShowAction(mediaPlayer.TakeSnapshot(0, file, 0, 0)
            ? "Снимок сохранён: " + file
            : "Не удалось сохранить снимок.");
    }

    private void ShowNeutralOverlay(string text)
    {
        if (videoOverlay is null || videoOverlayText is null) return;
        videoOverlay.Visibility = Visibility.Visible;
        if (videoOverlayRing is not null) videoOverlayRing.IsActive = false;
        videoOverlayText.Text = text;
        videoOverlayText.Foreground = new SolidColorBrush(Colors.White);
    }

    // Live video failed: the same camera is shown from polled snapshots instead.
    private void FallbackToSnapshot(StoreCamera camera)
    {
        StopCameraVideo();
        if (cameraViewHost is null) return;
        cameraViewHost.Children.Clear();
        var (tile, image, render) = CreateSingleTile(camera);
        cameraViewHost.Children.Add(tile);
        StartPoller(camera, image, render);
    }

    /// <summary>
    /// Bumping videoGeneration makes every callback of the old player stale. Stopping an RTSP
    /// session can block, so the player is stopped and released off the UI thread.
    /// </summary>
    private void StopCameraVideo()
    {
        videoGeneration++;
        var player = mediaPlayer;
        var media = currentMedia;
        var vlc = libVlc;
        if (videoView is not null) videoView.MediaPlayer = null;
        videoView = null;
        mediaPlayer = null;
        currentMedia = null;
        libVlc = null;
        videoCamera = null;
        videoStatusRender = null;
        videoOverlay = null;
        videoOverlayRing = null;
        videoOverlayText = null;
        if (player is null && media is null && vlc is null) return;
        _ = Task.Run(() =>
        {
            try
            {
                player?.Stop();
                player?.Dispose();
                media?.Dispose();
                vlc?.Dispose();
            }
            catch { }
        });
    }

    // Cloud relay: the store's remote-enabled cameras are registered with the server, then one
    // snapshot per camera is pushed every tick for the owner's phone.
    private void StartCameraRelay()
    {
        if (cameraRelayCts is not null) return;
        relayCameras = CameraStore.Load().Where(c => c.RemoteEnabled).ToList();
        cameraRelayCts = new CancellationTokenSource();
        var token = cameraRelayCts.Token;
        _ = Task.Run(() => RunCameraRelayLoopAsync(token), token);
    }

    private void StopCameraRelay()
    {
        try { cameraRelayCts?.Cancel(); } catch { }
    }

    private void PublishRelayCameras()
    {
        relayCameras = cameras.Where(c => c.RemoteEnabled).ToList();
        relayRegistryPushed = false;
        cameraRelayReset = true;
    }

    private async Task RunCameraRelayLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (cameraRelayReset)
                    {
                        cameraRelayReset = false;
                        foreach (var stale in cameraRelaySessions.Values) stale.Dispose();
                        cameraRelaySessions.Clear();
                    }

                    var list = relayCameras;
                    // Nothing leaves the shop before this till is signed in to the server; the
                    // registry goes once per change of the list, before any frame.
                    if (syncClient.IsAuthenticated)
                    {
                        if (!relayRegistryPushed)
                        {
                            var entries = list.Select(c => new CameraRegistryEntry(c.Id, c.Name, c.Brand, c.Channel)).ToList();
                            await syncClient.PushCameraRegistryAsync(storeId, entries, token);
                            relayRegistryPushed = true;
                        }

                        foreach (var camera in list)
                        {
                            if (!cameraRelaySessions.TryGetValue(camera.Id, out var session))
                            {
                                session = new CameraRelaySession();
                                cameraRelaySessions[camera.Id] = session;
                            }
                            // A camera that keeps failing is skipped for up to
                            // CameraRelayMaxBackoffTicks ticks, so it does not slow the others.
                            if (session.SkipTicks > 0)
                            {
                                session.SkipTicks--;
                                continue;
                            }

                            var jpeg = await session.GrabAsync(camera, token);
                            if (jpeg is { Length: > 0 })
                            {
                                session.ConsecutiveFailures = 0;
                                await syncClient.PushCameraFrameAsync(storeId, camera.Id, jpeg, token);
                            }
                            else
                            {
                                session.ConsecutiveFailures++;
                                session.SkipTicks = Math.Min(session.ConsecutiveFailures, CameraRelayMaxBackoffTicks);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // A server or camera error costs this tick only.
                }

                try
                {
                    await Task.Delay(CameraRelayTickMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            foreach (var session in cameraRelaySessions.Values) session.Dispose();
            cameraRelaySessions.Clear();
        }
    }

    // Visitor counting on the one camera marked for analytics (loop: RunCameraAnalyticsLoopAsync).
    private void StartCameraAnalytics()
    {
        if (cameraAnalyticsCts is not null) return;
        analyticsCamera = CameraStore.Load().FirstOrDefault(c => c.AnalyticsEnabled);
        cameraAnalyticsCts = new CancellationTokenSource();
        var token = cameraAnalyticsCts.Token;
        _ = Task.Run(() => RunCameraAnalyticsLoopAsync(token), token);
    }

    private void StopCameraAnalytics()
    {
        try { cameraAnalyticsCts?.Cancel(); } catch { }
    }

    private void PublishAnalyticsCamera()
    {
        analyticsCamera = cameras.FirstOrDefault(c => c.AnalyticsEnabled);
        cameraAnalyticsReset = true;
    }

    /// <summary>
    /// Keeps the count on the current UTC hour. On the first pass the count is seeded from the row
    /// already stored for this hour (a restart continues it); when the hour turns, an unsaved final
    /// count of the old hour waits in pendingClosedHour* until FlushVisitorHourAsync writes it.
    /// </summary>
    private async Task MaintainVisitorHourAsync(CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
        lock (visitorHourGate)
        {
            if (visitorHourBucketUtc == default)
            {
                visitorHourBucketUtc = hour;
                visitorHourSeedPending = true;
            }
            else if (hour != visitorHourBucketUtc)
            {
                if (!visitorHourSeedPending && visitorHourCount != visitorHourFlushedCount)
                {
                    pendingClosedHourUtc = visitorHourBucketUtc;
                    pendingClosedHourCount = visitorHourCount;
                }
                visitorHourBucketUtc = hour;
                visitorHourCount = 0;
                visitorHourFlushedCount = 0;
                visitorHourSeedPending = false;
            }
        }

        if (!visitorHourSeedPending) return;
        // A failed read throws to the loop and is retried on the next tick.
        var stored = (await operationalStore.ListVisitorHoursAsync(storeId, hour, token))
            .Where(point => point.HourUtc == hour)
            .Sum(point => point.VisitorsIn);
        lock (visitorHourGate)
        {
            if (visitorHourBucketUtc == hour)
            {
                visitorHourCount += stored;
                visitorHourFlushedCount = stored;
            }
            visitorHourSeedPending = false;
        }
    }

    /// <summary>
    /// Writes at most once per VisitorFlushInterval unless forced or an old hour waits; the row
    /// holds the hour's whole count, so a repeated write is harmless. Hours with no new visitors
    /// write nothing.
    /// </summary>
    private async Task FlushVisitorHourAsync(bool force, CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && pendingClosedHourUtc == default && now - lastVisitorFlushUtc < VisitorFlushInterval) return;

        if (pendingClosedHourUtc != default)
        {
            await operationalStore.UpsertVisitorHourAsync(storeId, pendingClosedHourUtc, pendingClosedHourCount, token);
            pendingClosedHourUtc = default;
            pendingClosedHourCount = 0;
        }

        DateTimeOffset hour;
        int count;
        lock (visitorHourGate)
        {
            if (visitorHourSeedPending || visitorHourCount == visitorHourFlushedCount)
            {
                lastVisitorFlushUtc = now;
                return;
            }
            hour = visitorHourBucketUtc;
            count = visitorHourCount;
        }

        await operationalStore.UpsertVisitorHourAsync(storeId, hour, count, token);
        lock (visitorHourGate)
        {
            if (visitorHourBucketUtc == hour) visitorHourFlushedCount = count;
        }
        lastVisitorFlushUtc = now;
        UpdateVisitorsTodayLine();
    }

    /// <summary>
    /// Today's visitors: the stored hours since local midnight plus what the counter holds but has
    /// not written yet. Safe from any thread.
    /// </summary>
    private void UpdateVisitorsTodayLine()
    {
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (cameraVisitorsTodayText is null) return;
            var camera = analyticsCamera;
            if (camera is null)
            {
                cameraVisitorsTodayText.Text = "Подсчёт посетителей выключен: в настройках камеры у входа отметьте «Аналитика посетителей».";
                return;
            }

            try
            {
                var midnightUtc = new DateTimeOffset(DateTime.Today).ToUniversalTime();
                var stored = (await operationalStore.ListVisitorHoursAsync(storeId, midnightUtc, CancellationToken.None)).Sum(point => point.VisitorsIn);
                int unsaved;
                lock (visitorHourGate)
                {
                    unsaved = visitorHourSeedPending ? 0 : visitorHourCount - visitorHourFlushedCount;
                }
                cameraVisitorsTodayText.Text = $"Посетителей сегодня: {stored + unsaved} (камера «{camera.Name}»)";
            }
            catch
            {
                cameraVisitorsTodayText.Text = $"Посетители считаются по камере «{camera.Name}».";
            }
        });
    }
}

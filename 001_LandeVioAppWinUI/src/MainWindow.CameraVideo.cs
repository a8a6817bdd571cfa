/*
 * Builds the camera viewing area of the main window: status badges, centered connection overlays,
 * snapshot pollers and a LibVLC player for live and recorded video. MakeRender turns a set of
 * controls into a closure that redraws them for each CameraStatus, and both the pollers and the
 * video player report their state through such closures. Shared fields link the pieces:
 * videoGeneration lets callbacks from a replaced player ignore themselves, activeCameraPollers
 * tracks running pollers, and the video* control fields are filled by the builders and read later
 * by the mode and recording handlers. EnsureVlcProbed must run before CanUseVideo can return true,
 * and ShowFocusedVideo must build the controls before SetVideoMode or ViewRecording can find them.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using AppWord = DocumentFormat.OpenXml.Wordprocessing;


namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a closure that captures the given controls, so one set of widgets can be redrawn
        /// each time a new status arrives. Every call shows the badge. A state outside the three
        /// handled cases changes no colors or text but still syncs the list dot.
        /// </summary>
        private System.Action<CameraStatus> MakeRender(Guid cameraId, Ellipse dot, TextBlock badgeText, Border badge, Border overlay, ProgressRing ring, TextBlock overlayText)
        {
            return status =>
            {
                badge.Visibility = Visibility.Visible;
                switch (status.State)
                {
                    case CameraConnState.Connecting:
                        dot.Fill = Res("LandeVioMutedTextBrush");
                        badgeText.Text = "Подключение…";
                        overlay.Visibility = Visibility.Visible;
                        ring.IsActive = true;
                        overlayText.Text = "Подключение…";
                        // The text is reset to white here because the Error case below tints it,
                        // and a later reconnect must not keep that tint.
                        overlayText.Foreground = new SolidColorBrush(Colors.White);
                        break;
                    case CameraConnState.Online:
                        dot.Fill = Res("LandeVioSuccessBrush");
                        badgeText.Text = "В сети";
                        overlay.Visibility = Visibility.Collapsed;
                        ring.IsActive = false;
                        break;
                    case CameraConnState.Error:
                        dot.Fill = Res("LandeVioDangerBrush");
                        badgeText.Text = "Нет сигнала";
                        overlay.Visibility = Visibility.Visible;
                        ring.IsActive = false;
                        overlayText.Text = status.Message;
                        // Error messages use a tinted foreground so they stand apart from the
                        // white "connecting" text in the same overlay.
                        overlayText.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 196, 196));
                        break;
                }
                // The camera list dot copies whatever brush the badge dot now holds, so the list
                // mirrors the last rendered state. A camera with no list entry is skipped.
                if (cameraListDots.TryGetValue(cameraId, out var listDot))
                    listDot.Fill = dot.Fill;
            };
        }

        /// <summary>
        /// Makes a rounded, semi-transparent dark panel centered over the video, with the spinner
        /// above the message. The parts are returned separately so MakeRender can toggle the
        /// spinner, text and visibility on their own.
        /// </summary>
        private (Border overlay, ProgressRing ring, TextBlock text) CreateCenterOverlay()
        {
            var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28, Foreground = new SolidColorBrush(Colors.White) };
            var text = new TextBlock
            {
                Text = "Подключение…",
                Foreground = new SolidColorBrush(Colors.White),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 280,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            panel.Children.Add(ring);
            panel.Children.Add(text);
            var overlay = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(136, 0, 0, 0)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 16, 20, 16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = panel
            };
            return (overlay, ring, text);
        }

        /// <summary>
        /// overVideo picks white text on a translucent black background for drawing on top of
        /// video, and theme brushes otherwise. The initial muted dot and "connecting" text match
        /// the Connecting state before the first render.
        /// </summary>
        private (Border badge, Ellipse dot, TextBlock text) CreateStatusBadge(bool overVideo)
        {
            var dot = new Ellipse { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center };
            dot.Fill = Res("LandeVioMutedTextBrush");
            var text = new TextBlock
            {
                Text = "Подключение…",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = overVideo ? new SolidColorBrush(Colors.White) : Res("LandeVioTextBrush")
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(dot);
            row.Children.Add(text);
            var badge = new Border
            {
                Background = overVideo ? new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)) : Res("LandeVioPillBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = row
            };
            return (badge, dot, text);
        }

        private static TextBlock NewCameraHint(string text) => new()
        {
            Text = text,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360
        };

        /// <summary>
        /// The poller is added to activeCameraPollers before it starts, so StopCameraPollers can
        /// reach it. It is handed the window's DispatcherQueue along with the target image and
        /// render closure.
        /// </summary>
        private void StartPoller(StoreCamera camera, Image target, Action<CameraStatus> render)
        {
            var poller = new CameraPoller(camera, target, render, DispatcherQueue);
            activeCameraPollers.Add(poller);
            poller.Start();
        }

        /// <summary>
        /// Video is stopped first, then each poller. The list is cleared afterwards so the same
        /// pollers are not stopped again on the next call.
        /// </summary>
        private void StopCameraPollers()
        {
            StopCameraVideo();
            foreach (var poller in activeCameraPollers)
                poller.Stop();
            activeCameraPollers.Clear();
        }

        private static Brush Res(string key) =>
            (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

        /// <summary>
        /// Runs at most once: vlcProbed is set before the attempt, so a failed initialization is
        /// not retried and vlcAvailable stays false. If the bundled libvlc/win-x64 folder exists
        /// under the app directory, it is passed to Initialize; otherwise null is passed.
        /// </summary>
        private void EnsureVlcProbed()
        {
            if (vlcProbed) return;
            vlcProbed = true;
            try
            {
                var vlcPath = System.IO.Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
                LibVLCSharp.Shared.Core.Initialize(System.IO.Directory.Exists(vlcPath) ? vlcPath : null);
                vlcAvailable = true;
            }
            catch { vlcAvailable = false; }
        }

        /// <summary>
        /// Video needs a successful probe and a brand that is exactly "Hikvision" or "Dahua". The
        /// string comparison is case-sensitive.
        /// </summary>
        private bool CanUseVideo(StoreCamera camera) =>
            vlcAvailable && (camera.Brand == "Hikvision" || camera.Brand == "Dahua");

        // Plays the camera's live stream; falls back to snapshot polling if playback fails.
        private void ShowFocusedVideo(StoreCamera camera)
        {
            // Without a host panel nothing is built and the video fields keep their earlier
            // values.
            if (cameraViewHost is null) return;
            videoCamera = camera;
            videoZoom = 1;
            videoIsPlaybackMode = false;
            // Each call takes a new generation number, which the callbacks below capture. If
            // camera A opens as generation 1 and camera B then opens as generation 2, A's late
            // Playing or error events compare 1 with 2 and return without touching B's view.
            var generation = ++videoGeneration;
            // Children are layered in the order they are added: black video area at the bottom,
            // then the status overlay, then the controls bar on top.
            var stack = new Grid();

            var videoContainer = new Grid
            {
                Background = new SolidColorBrush(Colors.Black)
            };
            stack.Children.Add(videoContainer);

            var (overlay, ring, overlayText) = CreateCenterOverlay();
            videoOverlay = overlay;
            videoOverlayRing = ring;
            videoOverlayText = overlayText;
            stack.Children.Add(overlay);
            // The status closure drives the shared header badge together with this view's overlay.
            // It is called right away so the user sees "connecting" before LibVLC exists.
            videoStatusRender = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge, overlay, ring, overlayText);
            videoStatusRender(new CameraStatus(CameraConnState.Connecting, "Подключение…"));
            stack.Children.Add(BuildVideoControls(camera));
            cameraViewHost.Children.Add(stack);

            var view = new LibVLCSharp.Platforms.Windows.VideoView();
            videoView = view;
            // LibVLC needs the swap chain options that VideoView provides in Initialized, so the
            // LibVLC instance and media player are only created inside this handler.
            view.Initialized += (_, args) =>
            {
                if (generation != videoGeneration) return;
                try
                {
                    libVlc = new LibVLCSharp.Shared.LibVLC(enableDebugLogs: false, args.SwapChainOptions);
                    mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(libVlc);
                    // MediaPlayer events come from LibVLC's own threads, so their work is queued
                    // onto the UI dispatcher before any control is touched.
                    mediaPlayer.Playing += (_, _) => DispatcherQueue.TryEnqueue(() =>
                    {
                        if (generation != videoGeneration) return;
                        ApplyZoom(videoZoom);
                        videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Online, string.Empty));
                    });
                    // A playback error in recording mode is shown as "no recording found" and the
                    // player stays in place. In live mode the view switches to snapshot polling
                    // instead.
                    mediaPlayer.EncounteredError += (_, _) => DispatcherQueue.TryEnqueue(() =>
                    {
                        if (generation != videoGeneration) return;
                        if (videoIsPlaybackMode)
                            videoStatusRender?.Invoke(new CameraStatus(CameraConnState.Error, "Запись за выбранное время не найдена."));
                        else
                            FallbackToSnapshot(camera);
                    });
                    view.MediaPlayer = mediaPlayer;
                    PlayLive();
                }
                catch { FallbackToSnapshot(camera); }
            };
            // The Initialized handler is attached before the view is put into the visual tree, so
            // the handler is already in place when initialization happens.
            videoContainer.Children.Add(view);
        }

        /// <summary>
        /// Stores the mode toggles, zoom label and recording panel in fields that SetVideoMode, the
        /// zoom methods and ViewRecording read later. Zoom buttons change the level in steps of
        /// 0.5, and reset returns it to 1, which the label shows as 100%.
        /// </summary>
        private FrameworkElement BuildVideoControls(StoreCamera camera)
        {
            var modeGroup = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The opposite corner radii make the two toggles look like one segmented control. A
            // ToggleButton flips its own state on click, so SetVideoMode sets both IsChecked
            // values again. Without that, clicking the already active mode would uncheck it.
            var liveToggle = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = "Прямой эфир",
                IsChecked = true,
                CornerRadius = new CornerRadius(8, 0, 0, 8)
            };
            var recordToggle = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = "Запись",
                CornerRadius = new CornerRadius(0, 8, 8, 0)
            };
            videoLiveToggle = liveToggle;
            videoRecordToggle = recordToggle;
            liveToggle.Click += (_, _) => SetVideoMode(playback: false);
            recordToggle.Click += (_, _) => SetVideoMode(playback: true);
            modeGroup.Children.Add(liveToggle);
            modeGroup.Children.Add(recordToggle);

            var minus = new Button { Content = "−", MinWidth = 40 };
            var plus = new Button { Content = "+", MinWidth = 40 };
            var zoomReset = new Button { Content = "Сброс" };
            var zoomText = new TextBlock
            {
                Text = "100%",
                MinWidth = 46,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White)
            };
            videoZoomLabel = zoomText;
            var snapshot = new Button { Content = "Снимок" };
            minus.Click += (_, _) => ChangeZoom(-0.5);
            plus.Click += (_, _) => ChangeZoom(0.5);
            zoomReset.Click += (_, _) => SetZoomLevel(1);
            snapshot.Click += (_, _) => CaptureSnapshot();
            var controlsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            controlsRow.Children.Add(minus);
            controlsRow.Children.Add(zoomText);
            controlsRow.Children.Add(plus);
            controlsRow.Children.Add(zoomReset);
            controlsRow.Children.Add(snapshot);

            // The Auto column keeps the mode group at its natural width, and the star column takes
            // the rest, with the zoom and snapshot controls aligned right.
            var liveRow = new Grid { ColumnSpacing = 10 };
            liveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            liveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(modeGroup, 0);
            Grid.SetColumn(controlsRow, 1);
            liveRow.Children.Add(modeGroup);
            liveRow.Children.Add(controlsRow);

            // The recording panel starts collapsed and is shown only while playback mode is
            // active.
            videoRecordPanel = BuildRecordPanel(camera);

            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(liveRow);
            stack.Children.Add(videoRecordPanel);

            return new Border
            {
                Margin = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(180, 0, 0, 0)),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10, 12, 10),
                Child = stack
            };
        }

        /// <summary>
        /// Defaults give today's date, the current time and the second duration item, which is 10
        /// minutes. Each item's Tag holds its minute count as an int for ViewRecording.
        /// </summary>
        private Border BuildRecordPanel(StoreCamera camera)
        {
            var datePicker = new CalendarDatePicker
            {
                Date = DateTimeOffset.Now,
                MinWidth = 150,
                PlaceholderText = "Дата"
            };
            videoDatePicker = datePicker;

            var timePicker = new TimePicker
            {
                Time = DateTime.Now.TimeOfDay,
                ClockIdentifier = "24HourClock",
                MinWidth = 120
            };
            videoTimePicker = timePicker;

            var durationBox = new ComboBox { MinWidth = 110 };
            foreach (var item in new[] { ("5 мин", 5), ("10 мин", 10), ("15 мин", 15), ("30 мин", 30), ("60 мин", 60) })
                durationBox.Items.Add(new ComboBoxItem { Content = item.Item1, Tag = item.Item2 });
            durationBox.SelectedIndex = 1;
            videoDurationBox = durationBox;

            var viewButton = new Button
            {
                Content = "Смотреть запись",
                Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style
            };
            viewButton.Click += (_, _) => ViewRecording(camera);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(datePicker);
            row.Children.Add(timePicker);
            row.Children.Add(durationBox);
            row.Children.Add(viewButton);
            return new Border { Child = row, Visibility = Visibility.Collapsed };
        }

        /// <summary>
        /// Switching to live restarts the live stream at once. Switching to playback stops the
        /// player and shows a prompt, and nothing plays until the user presses the view button.
        /// </summary>
        private void SetVideoMode(bool playback)
        {
            videoIsPlaybackMode = playback;
            if (videoLiveToggle is not null) videoLiveToggle.IsChecked = !playback;
            if (videoRecordToggle is not null) videoRecordToggle.IsChecked = playback;
            if (videoRecordPanel is not null) videoRecordPanel.Visibility = playback ? Visibility.Visible : Visibility.Collapsed;
            if (!playback)
            {
                PlayLive();
                return;
            }
            mediaPlayer?.Stop();
            ShowNeutralOverlay("Выберите дату и время, затем нажмите «Смотреть запись».");
        }

        /// <summary>
        /// The picker date is reduced to midnight and the picked time is added to it. For example,
        /// 14:30 with the 15-minute item gives a start of 14:30 and an end of 14:45 on the chosen
        /// day. A missing picker falls back to today or the current time.
        /// </summary>
        private void ViewRecording(StoreCamera camera)
        {
            try
            {
                var date = videoDatePicker?.Date?.DateTime.Date ?? DateTime.Today;
                var time = videoTimePicker?.Time ?? DateTime.Now.TimeOfDay;
                var start = date + time;
                // A missing selection or a Tag that is not an int falls back to 10 minutes.
                var minutes = (videoDurationBox?.SelectedItem as ComboBoxItem)?.Tag is int m ? m : 10;
                var end = start.AddMinutes(minutes);
                var uri = CameraStore.BuildPlaybackUri(camera, start, end);
                // A null URI means no playback address can be built for this camera, so a message
                // is shown and the player is left as it is.
                if (uri is null)
                {
                    ShowAction("Для этой камеры просмотр записи по RTSP недоступен.");
                    return;
                }
                PlayPlaybackUri(uri);
            }
            catch (Exception ex)
            {
                // Any exception while building or starting playback is shown as a message rather
                // than passed up to the click handler.
                ShowAction("Не удалось открыть запись: " + ex.Message);
            }
        }
    }
}

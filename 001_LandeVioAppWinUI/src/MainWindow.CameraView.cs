/*
 * Builds and drives the window's camera pane: a header card (title, status badge, refresh button)
 * above a black host grid, plus the rows of the camera list. ShowCameraView is the central rebuild
 * step. It stops running pollers, clears the host and then shows one of three things: a hint, up
 * to cameraGridSize snapshot tiles in grid mode, or the selected camera as video or as a polled
 * snapshot. Each tile returns a render callback bound to its own badge and overlay, and
 * StartPoller receives that callback together with the tile's image. The suppressCameraSelection
 * flag wraps programmatic SelectedIndex changes so the list's SelectionChanged handler does not
 * rebuild the view in the middle of an update.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using LandeVio.Application;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out two rows, an auto-height header and a star-height view host. The header name, badge
    /// parts and cameraViewHost fields are assigned only here and stay null until this runs, which
    /// is why SetHeader and ShowCameraView check them for null.
    /// </summary>
    private Grid BuildCameraViewPane()
    {
        var pane = new Grid { RowSpacing = 12 };
        pane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header: camera name + status badge + refresh button
        var headerGrid = new Grid { ColumnSpacing = 10 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        cameraViewHeaderName = new TextBlock
        {
            Text = "Камеры",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("LandeVioTextBrush")
        };
        Grid.SetColumn(cameraViewHeaderName, 0);

        // The header badge starts collapsed and SetHeader shows it only while a single camera is
        // focused. CreateSingleTile reuses these header parts as the status target of the focused
        // view, so the single view has no badge of its own.
        var (badge, badgeDot, badgeText) = CreateStatusBadge(overVideo: false);
        cameraHeaderBadge = badge;
        cameraHeaderDot = badgeDot;
        cameraHeaderBadgeText = badgeText;
        cameraHeaderBadge.Visibility = Visibility.Collapsed;
        Grid.SetColumn(cameraHeaderBadge, 1);

        var refreshBtn = new Button { Content = "Обновить", VerticalAlignment = VerticalAlignment.Center };
        refreshBtn.Click += RefreshCameraView_Click;
        Grid.SetColumn(refreshBtn, 2);

        headerGrid.Children.Add(cameraViewHeaderName);
        headerGrid.Children.Add(cameraHeaderBadge);
        headerGrid.Children.Add(refreshBtn);

        var headerCard = new Border
        {
            Child = headerGrid,
            Background = Res("LandeVioSurfaceBrush"),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 12, 10)
        };
        Grid.SetRow(headerCard, 0);

        // Content area
        cameraViewHost = new Grid { Background = new SolidColorBrush(Colors.Black), CornerRadius = new CornerRadius(12), MinHeight = 420 };
        var contentBorder = new Border
        {
            Child = cameraViewHost,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Res("LandeVioBorderBrush"),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(contentBorder, 1);

        pane.Children.Add(headerCard);
        pane.Children.Add(contentBorder);
        return pane;
    }

    private void CameraList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // In grid mode every visible camera is already shown, so a change of list selection needs
        // no rebuild. Programmatic selection sets the flag so the caller can rebuild once by
        // itself.
        if (suppressCameraSelection || cameraGridMode)
        {
            return;
        }
        ShowCameraView();
    }

    private void RefreshCameraList()
    {
        if (cameraListView is null)
        {
            return;
        }

        // The selected Id is read before Items.Clear, because clearing the items drops the
        // selection and SelectedCamera would then return null.
        var selectedId = SelectedCamera()?.Id;
        // BuildCameraListRow refills the dot map and faceCameraStatusLine for the new rows, so
        // stale entries from the old rows are dropped first.
        cameraListDots.Clear();
        faceCameraStatusLine = null;
        cameraListView.Items.Clear();
        foreach (var camera in cameras)
        {
            cameraListView.Items.Add(BuildCameraListRow(camera));
        }

        suppressCameraSelection = true;
        if (cameras.Count > 0)
        {
            // Restores the previous selection by Id and falls back to the first row. Example: with
            // A, B, C and B selected, if B has been removed, FindIndex gives -1 and A is selected.
            var index = selectedId is { } id ? cameras.FindIndex(c => c.Id == id) : -1;
            cameraListView.SelectedIndex = index >= 0 ? index : 0;
        }
        // The flag is cleared before ShowCameraView, so the view is rebuilt exactly once here, not
        // once per SelectedIndex change.
        suppressCameraSelection = false;

        ShowCameraView();
    }

    /// <summary>
    /// The row's Tag holds the camera Id, which SelectedCamera reads to map a list item back to its
    /// camera. The dot is stored in cameraListDots by Id, so a duplicate Id overwrites the earlier
    /// entry. When several cameras track faces, faceCameraStatusLine ends up holding the line of
    /// the last one.
    /// </summary>
    private Grid BuildCameraListRow(StoreCamera camera)
    {
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Res("LandeVioMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center };
        cameraListDots[camera.Id] = dot;
        var name = new TextBlock
        {
            Text = camera.Name,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("LandeVioTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Example: a camera with host "cam1", analytics on and faces off reads "cam1  ·  <brand
        // label>  ·  Аналитика".
        var details = new TextBlock
        {
            Text = $"{camera.Host}  ·  {CameraStore.BrandLabel(camera.Brand)}"
                   + (camera.AnalyticsEnabled ? "  ·  Аналитика" : string.Empty)
                   + (camera.FaceTrackingEnabled ? "  ·  Лица" : string.Empty),
            FontSize = 12,
            Foreground = Res("LandeVioMutedTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(name);
        texts.Children.Add(details);
        if (camera.FaceTrackingEnabled)
        {
            var faceLine = new TextBlock
            {
                Text = FaceRecognitionStatusText(),
                FontSize = 12,
                Foreground = Res("LandeVioMutedTextBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            faceCameraStatusLine = faceLine;
            texts.Children.Add(faceLine);
        }

        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(2, 4, 2, 4), Tag = camera.Id };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(texts, 1);
        row.Children.Add(dot);
        row.Children.Add(texts);
        return row;
    }

    /// <summary>
    /// A dialog closed with any button other than Primary does nothing. A chosen host pre-fills the
    /// camera dialog; with no host, an empty dialog opens only when a manual entry was requested.
    /// </summary>
    private async void DiscoverCameras_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new DiscoverCamerasDialog();
        dlg.XamlRoot = Content.XamlRoot;
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        var host = dlg.SelectedHost;
        if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(host))
        {
            await ShowCameraDialogAsync(null, host);
            return;
        }
        if (dlg.ManualRequested)
        {
            await ShowCameraDialogAsync(null, null);
        }
    }

    /// <summary>
    /// Exceptions thrown from an async void handler would reach the dispatcher, so this handler
    /// catches them and reports the message through ShowAction.
    /// </summary>
    private async void AddCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCameraDialogAsync(null, null);
        }
        catch (Exception error)
        {
            ShowAction("Не удалось добавить камеру: " + error.Message);
        }
    }

    private async void EditCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null)
            {
                ShowAction("Выберите камеру для изменения.");
                return;
            }
            await ShowCameraDialogAsync(camera, null);
        }
        catch (Exception error)
        {
            ShowAction("Не удалось изменить камеру: " + error.Message);
        }
    }

    /// <summary>
    /// Rebuilding the view also stops and restarts the pollers, which is what fetches fresh images.
    /// </summary>
    private void RefreshCameraView_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowCameraView();
            ShowAction("Обновляем изображение с камер...");
        }
        catch (Exception error)
        {
            ShowAction("Не удалось обновить: " + error.Message);
        }
    }

    /// <summary>
    /// Tries each snapshot URL from CameraStore.SnapshotCandidates in order and returns success
    /// with the first URL that answers Ok. An Unauthorized answer is retried on the same URL with
    /// digest auth. Failed outcomes are folded into best with CameraPoller.Worse, starting from
    /// FetchResult.None, and the final message is chosen from best. Any other outcome, including an
    /// empty candidate list, reports that the camera does not respond. A null password becomes
    /// empty, and each request times out after four seconds.
    /// </summary>
    private static async Task<CameraProbeResult> ProbeCameraAsync(string host, string brand, int channel, string user, string password)
    {
        var pwd = password ?? string.Empty;
        using var handler = new HttpClientHandler { Credentials = new System.Net.NetworkCredential(user, pwd), PreAuthenticate = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };

        var best = FetchResult.None;
        foreach (var url in CameraStore.SnapshotCandidates(host, brand, channel))
        {
            var result = await CameraPoller.FetchAsync(http, url, user, pwd, useDigest: false, CancellationToken.None);
            if (result.Outcome == FetchOutcome.Ok)
            {
                return SuccessfulProbeResult(url);
            }
            if (result.Outcome == FetchOutcome.Unauthorized)
            {
                var digest = await CameraPoller.FetchAsync(http, url, user, pwd, useDigest: true, CancellationToken.None);
                if (digest.Outcome == FetchOutcome.Ok)
                {
                    return SuccessfulProbeResult(url);
                }
                // When digest also fails, both results for this URL are combined before they are
                // merged into best.
                result = CameraPoller.Worse(result, digest);
            }
            best = CameraPoller.Worse(best, result);
        }

        var message = best.Outcome switch
        {
            FetchOutcome.Unauthorized => "Неверный логин или пароль",
            FetchOutcome.NotFound => "Поток не найден — проверьте марку/канал",
            FetchOutcome.HttpError => $"Ошибка камеры: HTTP {best.StatusCode}",
            _ => "Камера не отвечает по адресу " + host
        };
        return new CameraProbeResult(false, null, message);
    }

    /// <summary>
    /// Returns null when the list is not built, nothing is selected, or the selected Id is no
    /// longer in cameras.
    /// </summary>
    private StoreCamera? SelectedCamera()
    {
        if (cameraListView?.SelectedItem is FrameworkElement item && item.Tag is Guid id)
        {
            return cameras.FirstOrDefault(c => c.Id == id);
        }
        return null;
    }

    private void ShowCameraView()
    {
        // Pollers are stopped before the null check and before clearing, so no poller keeps
        // writing into tiles that are being removed.
        StopCameraPollers();
        if (cameraViewHost is null)
        {
            return;
        }

        cameraViewHost.Children.Clear();
        cameraViewHost.RowDefinitions.Clear();
        cameraViewHost.ColumnDefinitions.Clear();

        if (cameras.Count == 0)
        {
            SetHeader("Камеры", null);
            cameraViewHost.Children.Add(NewCameraHint("Камеры не добавлены — нажмите «Найти камеры»"));
            return;
        }

        if (cameraGridMode)
        {
            SetHeader("Все камеры", null);
            // Example: size 9 gives 3 columns. An unlisted size such as 6 gives 2 columns, yet
            // Take(6) still takes six cameras, which fill 3 rows.
            var columns = cameraGridSize switch { 1 => 1, 4 => 2, 9 => 3, 16 => 4, _ => 2 };
            var visibleCameras = cameras.Take(cameraGridSize).ToList();

            for (var c = 0; c < columns; c++)
            {
                cameraViewHost.ColumnDefinitions.Add(new ColumnDefinition());
            }
            // Example: 5 cameras in 3 columns need ceil(5/3) = 2 rows. Math.Max keeps at least one
            // row when no camera is taken, for instance when the size is 0.
            var gridRows = (int)Math.Ceiling(visibleCameras.Count / (double)columns);
            for (var r = 0; r < Math.Max(1, gridRows); r++)
            {
                cameraViewHost.RowDefinitions.Add(new RowDefinition());
            }

            for (var i = 0; i < visibleCameras.Count; i++)
            {
                var (tile, image, render) = CreateGridTile(visibleCameras[i]);
                // Tiles fill row by row. With 3 columns, i = 4 lands in row 1, column 1.
                Grid.SetRow(tile, i / columns);
                Grid.SetColumn(tile, i % columns);
                // The camera is copied into a local because the lambda would otherwise capture the
                // loop variable i, which is shared across iterations and ends past the last index.
                var tileCamera = visibleCameras[i];
                tile.Tapped += (_, _) => OpenFocusedFromGrid(tileCamera);
                cameraViewHost.Children.Add(tile);
                StartPoller(visibleCameras[i], image, render);
            }
        }
        else
        {
            var camera = SelectedCamera();
            if (camera is null)
            {
                SetHeader("Камеры", null);
                cameraViewHost.Children.Add(NewCameraHint("Выберите камеру для просмотра."));
                return;
            }
            SetHeader(camera.Name, camera);

            // A camera that passes CanUseVideo is shown as video. Any other camera gets a snapshot
            // tile fed by a poller.
            if (CanUseVideo(camera))
            {
                ShowFocusedVideo(camera);
            }
            else
            {
                var (tile, image, render) = CreateSingleTile(camera);
                cameraViewHost.Children.Add(tile);
                StartPoller(camera, image, render);
            }
        }
    }

    /// <summary>
    /// Selects the tapped camera in the list and leaves grid mode. When the toggle is checked, the
    /// method unchecks it and returns, so ShowCameraView is called here only when the toggle is
    /// absent or already unchecked.
    /// </summary>
    private void OpenFocusedFromGrid(StoreCamera camera)
    {
        var index = cameras.FindIndex(c => c.Id == camera.Id);
        if (index >= 0 && cameraListView is not null)
        {
            // The flag keeps this programmatic selection from running the list's selection handler
            // as a rebuild.
            suppressCameraSelection = true;
            cameraListView.SelectedIndex = index;
            suppressCameraSelection = false;
        }
        cameraGridMode = false;
        if (cameraGridToggle is { IsChecked: true })
        {
            cameraGridToggle.IsChecked = false;
            return;
        }
        ShowCameraView();
    }

    private void SetHeader(string title, StoreCamera? camera)
    {
        if (cameraViewHeaderName is not null)
        {
            cameraViewHeaderName.Text = title;
        }
        if (cameraHeaderBadge is not null)
        {
            // A camera is passed only for the focused single view, so the grid and hint views hide
            // the badge.
            cameraHeaderBadge.Visibility = camera is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The overlay is added after the image, so it draws on top of it, for example a spinner or a
    /// message. The render callback updates the shared header badge, not a badge in the tile.
    /// </summary>
    private (Grid Tile, Image Image, Action<CameraStatus> Render) CreateSingleTile(StoreCamera camera)
    {
        var tile = new Grid();
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        tile.Children.Add(image);

        var (overlay, spinner, message) = CreateCenterOverlay();
        tile.Children.Add(overlay);

        var render = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge, overlay, spinner, message);
        return (tile, image, render);
    }

    /// <summary>
    /// Each grid tile has its own status badge in a top bar, next to the camera name. The 3 margin
    /// leaves a small black gap between neighbouring tiles.
    /// </summary>
    private (Grid Tile, Image Image, Action<CameraStatus> Render) CreateGridTile(StoreCamera camera)
    {
        var tile = new Grid
        {
            Background = new SolidColorBrush(Colors.Black),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(3)
        };

        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        tile.Children.Add(image);

        var (overlay, spinner, message) = CreateCenterOverlay();
        tile.Children.Add(overlay);

        var (badge, badgeDot, badgeText) = CreateStatusBadge(overVideo: true);

        // Camera name on dark overlay at the top (banner)
        var nameBanner = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = camera.Name,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        // The star column holds the name and the auto column holds the badge, so a long name is
        // trimmed with an ellipsis and does not push the badge out of view.
        var topBar = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 8, 8, 0),
            ColumnSpacing = 6
        };
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameBanner, 0);
        Grid.SetColumn(badge, 1);
        topBar.Children.Add(nameBanner);
        topBar.Children.Add(badge);
        tile.Children.Add(topBar);

        // This render is bound to the tile's own badge and overlay, so each grid tile's status
        // stays separate from the others and from the header.
        var render = MakeRender(camera.Id, badgeDot, badgeText, badge, overlay, spinner, message);
        return (tile, image, render);
    }
}

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace LandeVio.App.WinUI;

internal enum CameraConnState
{
    Connecting,
    Online,
    Error
}

/// <summary>
/// Polls one camera's HTTP snapshot (JPEG) about once a second into an Image. The first answering
/// snapshot path and its auth mode are remembered until a fetch fails; the render callback gets
/// Connecting, Online and Error on the UI thread.
/// </summary>
internal sealed partial class CameraPoller
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly StoreCamera camera;
    private readonly Image target;
    private readonly Action<CameraStatus> render;
    private readonly DispatcherQueue dispatcher;
    private CancellationTokenSource? cts;

    public CameraPoller(StoreCamera camera, Image target, Action<CameraStatus> render, DispatcherQueue dispatcher)
    {
        this.camera = camera;
        this.target = target;
        this.render = render;
        this.dispatcher = dispatcher;
    }

    public void Start()
    {
        if (cts is not null) return;
        cts = new CancellationTokenSource();
        render(new CameraStatus(CameraConnState.Connecting, "Подключение…"));
        var token = cts.Token;
        _ = Task.Run(() => RunAsync(token), token);
    }

    public void Stop()
    {
        try { cts?.Cancel(); } catch { }
    }

    private async Task RunAsync(CancellationToken token)
    {
        var password = CameraStore.UnprotectPassword(camera.ProtectedPassword);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        string? workingUrl = null;
        var useDigest = false;
        var online = false;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = FetchResult.None;
                if (workingUrl is not null)
                {
                    result = await FetchAsync(http, workingUrl, camera.UserName, password, useDigest, token);
                    if (result.Outcome != FetchOutcome.Ok) workingUrl = null;
                }
                else
                {
                    var worst = FetchResult.None;
                    foreach (var url in CameraStore.SnapshotCandidates(camera))
                    {
                        result = await FetchAsync(http, url, camera.UserName, password, false, token);
                        useDigest = false;
                        if (result.Outcome == FetchOutcome.Unauthorized)
                        {
                            var digest = await FetchAsync(http, url, camera.UserName, password, true, token);
                            useDigest = digest.Outcome == FetchOutcome.Ok;
                            result = useDigest ? digest : Worse(result, digest);
                        }
                        if (result.Outcome == FetchOutcome.Ok)
                        {
                            workingUrl = url;
                            break;
                        }
                        worst = Worse(worst, result);
                    }
                    if (result.Outcome != FetchOutcome.Ok) result = worst;
                }

                if (result.Outcome == FetchOutcome.Ok && result.Bytes is { Length: > 0 } jpeg)
                {
                    var shown = await ShowFrameAsync(jpeg);
                    if (shown && !online)
                    {
                        online = true;
                        dispatcher.TryEnqueue(() => render(new CameraStatus(CameraConnState.Online, string.Empty)));
                    }
                }
                else
                {
                    online = false;
                    var message = result.Outcome switch
                    {
                        FetchOutcome.Unauthorized => "Неверный логин или пароль",
                        FetchOutcome.NotFound => "Поток не найден — проверьте марку/канал",
                        FetchOutcome.HttpError => $"Ошибка камеры: HTTP {result.StatusCode}",
                        _ => "Камера не отвечает по адресу " + camera.Host
                    };
                    dispatcher.TryEnqueue(() => render(new CameraStatus(CameraConnState.Error, message)));
                }

                await Task.Delay(online ? Interval : Interval * 3, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // A failed frame costs one tick; the next one tries again.
            }
        }
    }

    // The JPEG is decoded on the UI thread, where the BitmapImage must live; a stopped poller no
    // longer writes to its Image.
    private Task<bool> ShowFrameAsync(byte[] jpeg)
    {
        var done = new TaskCompletionSource<bool>();
        var queued = dispatcher.TryEnqueue(async () =>
        {
            try
            {
                if (cts is null || cts.IsCancellationRequested)
                {
                    done.TrySetResult(false);
                    return;
                }
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(jpeg));
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                target.Source = bitmap;
                done.TrySetResult(true);
            }
            catch
            {
                done.TrySetResult(false);
            }
        });
        if (!queued) done.TrySetResult(false);
        return done.Task;
    }
}

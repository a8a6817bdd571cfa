using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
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
/// Ordered from least to most severe: CameraPoller.Worse keeps the later one, so None gives way
/// to any real outcome and a timeout is never hidden behind a 401.
/// </summary>
internal enum FetchOutcome
{
    None,
    Ok,
    Unauthorized,
    NotFound,
    HttpError,
    Unreachable
}

internal sealed record FetchResult(FetchOutcome Outcome, int StatusCode, byte[]? Bytes)
{
    public static readonly FetchResult None = new(FetchOutcome.None, 0, null);
}

/// <summary>
/// Polls one camera's HTTP snapshot (JPEG) about once a second into an Image. The first answering
/// snapshot path and its auth mode are remembered until a fetch fails; the render callback gets
/// Connecting, Online and Error on the UI thread.
/// </summary>
internal sealed class CameraPoller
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

    /// <summary>
    /// One GET of a snapshot URL. Without useDigest the credentials go as a Basic header on the
    /// first request; with it the request is sent bare and answered to the camera's Digest
    /// challenge (RFC 2617, MD5, qop "auth" when offered). Timeouts and network errors give
    /// Unreachable; only the caller's token cancels.
    /// </summary>
    public static async Task<FetchResult> FetchAsync(HttpClient http, string url, string user, string password, bool useDigest, CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!useDigest && !string.IsNullOrEmpty(user))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            }
            using var response = await http.SendAsync(request, token);
            if (useDigest && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var challenge = response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase));
                if (challenge?.Parameter is null)
                {
                    return new FetchResult(FetchOutcome.Unauthorized, 401, null);
                }
                using var retry = new HttpRequestMessage(HttpMethod.Get, url);
                retry.Headers.TryAddWithoutValidation("Authorization", DigestHeader(challenge.Parameter, new Uri(url).PathAndQuery, user, password));
                using var answered = await http.SendAsync(retry, token);
                return await ToResultAsync(answered, token);
            }
            return await ToResultAsync(response, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return new FetchResult(FetchOutcome.Unreachable, 0, null);
        }
    }

    private static async Task<FetchResult> ToResultAsync(HttpResponseMessage response, CancellationToken token)
    {
        var code = (int)response.StatusCode;
        return response.StatusCode switch
        {
            HttpStatusCode.OK => new FetchResult(FetchOutcome.Ok, code, await response.Content.ReadAsByteArrayAsync(token)),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new FetchResult(FetchOutcome.Unauthorized, code, null),
            HttpStatusCode.NotFound => new FetchResult(FetchOutcome.NotFound, code, null),
            _ => new FetchResult(FetchOutcome.HttpError, code, null)
        };
    }

    /// <summary>
    /// Builds the Authorization value for a Digest challenge such as
    /// realm="IP Camera", qop="auth", nonce="…", opaque="…".
    /// </summary>
    internal static string DigestHeader(string challenge, string uri, string user, string password)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(challenge, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
        {
            fields[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        }
        fields.TryGetValue("realm", out var realm);
        fields.TryGetValue("nonce", out var nonce);
        var auth = fields.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim() == "auth");
        static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

        var ha1 = Md5($"{user}:{realm}:{password}");
        var ha2 = Md5($"GET:{uri}");
        var header = new StringBuilder($"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", algorithm=MD5");
        if (auth)
        {
            var cnonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
            header.Append($", qop=auth, nc=00000001, cnonce=\"{cnonce}\", response=\"{Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\"");
        }
        else
        {
            header.Append($", response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"");
        }
        if (fields.TryGetValue("opaque", out var opaque)) header.Append($", opaque=\"{opaque}\"");
        return header.ToString();
    }

    public static FetchResult Worse(FetchResult a, FetchResult b) => b.Outcome > a.Outcome ? b : a;
}

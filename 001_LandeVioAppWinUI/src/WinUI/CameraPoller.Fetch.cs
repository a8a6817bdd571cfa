using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace LandeVio.App.WinUI;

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

// The HTTP side of the snapshot poller, shared by the probe and the relay sessions.
internal sealed partial class CameraPoller
{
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

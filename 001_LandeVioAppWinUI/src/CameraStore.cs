/*
 * Keeps the camera list in a JSON file under the user's local application data and builds the
 * live, playback and snapshot addresses for each camera. Each mutator reads the whole file,
 * changes the list in memory, writes it all back and returns the saved list. Passwords are kept in
 * DPAPI-protected Base64 form and are unwrapped only while an RTSP address is built. The brand
 * string picks every address format, and unknown brands fall back to generic or Hikvision-style
 * paths.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LandeVio.App.WinUI;

internal static class CameraStore
{
    public const string BrandHikvision = "Hikvision";
    public const string BrandDahua = "Dahua";
    public const string BrandOther = "Other";

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LANDEVIO",
        "cameras.json");

    /// <summary>
    /// Known brands show their own name; any other value, including BrandOther, gets one fixed
    /// label.
    /// </summary>
    public static string BrandLabel(string brand) => brand switch
    {
        BrandHikvision => BrandHikvision,
        BrandDahua => BrandDahua,
        _ => "Другая"
    };

    /// <summary>
    /// Any read or parse failure yields an empty list, so a corrupt file looks like no cameras and
    /// the next save overwrites it. The mutators' load lets a locked or unreadable file's error
    /// through instead, so they never save over cameras they could not read.
    /// </summary>
    public static List<StoreCamera> Load() => Load(rethrowIoErrors: false);

    private static List<StoreCamera> Load(bool rethrowIoErrors)
    {
        try
        {
            // A missing file is the normal first-run case and returns an empty list in both modes.
            if (!File.Exists(StorePath))
            {
                return new List<StoreCamera>();
            }

            var json = File.ReadAllText(StorePath);
            var list = JsonSerializer.Deserialize<List<StoreCamera>>(json) ?? new List<StoreCamera>();
            // Files written before RemoteEnabled existed get it turned on for every camera; the
            // test scans the whole text, so one mention anywhere turns the fill off for all.
            if (list.Count > 0 && !json.Contains("\"RemoteEnabled\"", StringComparison.OrdinalIgnoreCase))
            {
                list = list.Select(c => c with { RemoteEnabled = true }).ToList();
            }

            return list;
        }
        catch (Exception ex) when (!rethrowIoErrors || ex is not (IOException or UnauthorizedAccessException))
        {
            // With rethrowIoErrors true, only IOException and UnauthorizedAccessException escape;
            // a JSON parse error still lands here, so a mutator then saves over the unparsable
            // file.
            return new List<StoreCamera>();
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void Save(IReadOnlyList<StoreCamera> cameras)
    {
        var path = StorePath;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(cameras, JsonOptions));
    }

    public static List<StoreCamera> Add(StoreCamera camera)
    {
        // Appends without checking Id; Update is the call that replaces an entry with the same Id.
        var list = Load(rethrowIoErrors: true);
        list.Add(camera);
        Save(list);
        return list;
    }

    public static List<StoreCamera> Update(StoreCamera camera)
    {
        var list = Load(rethrowIoErrors: true);
        // Matches the first entry with this Id; an unknown Id is appended, so Update also creates.
        var index = list.FindIndex(c => c.Id == camera.Id);
        if (index >= 0)
        {
            list[index] = camera;
        }
        else
        {
            list.Add(camera);
        }

        Save(list);
        return list;
    }

    public static List<StoreCamera> Remove(Guid id)
    {
        var list = Load(rethrowIoErrors: true);
        // An Id not in the list leaves it unchanged, but the file is still rewritten.
        list.RemoveAll(c => c.Id == id);
        Save(list);
        return list;
    }

    public static List<StoreCamera> SetAnalyticsCamera(Guid id)
    {
        // Leaves at most one camera with analytics on; an Id not in the list turns it off for
        // every camera.
        var list = Load(rethrowIoErrors: true).Select(c => c with { AnalyticsEnabled = c.Id == id }).ToList();
        Save(list);
        return list;
    }

    public static List<StoreCamera> SetFaceTrackingCamera(Guid id)
    {
        // Same single-camera rule for face tracking; other flags carry through the copy.
        var list = Load(rethrowIoErrors: true).Select(c => c with { FaceTrackingEnabled = c.Id == id }).ToList();
        Save(list);
        return list;
    }

    public static string ProtectPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(password);
        // CurrentUser scope means only the same Windows account can unwrap the value later.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string UnprotectPassword(string protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword))
        {
            return string.Empty;
        }

        try
        {
            var bytes = Convert.FromBase64String(protectedPassword);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Bad Base64 or data protected under another account yields an empty password instead
            // of an error.
            return string.Empty;
        }
    }

    public static string BuildRtspUri(StoreCamera camera, bool substream)
    {
        var password = UnprotectPassword(camera.ProtectedPassword);
        return BuildRtspUri(camera.Host, camera.RtspPort, camera.Brand, camera.Channel, camera.UserName, password, substream);
    }

    public static string BuildRtspUri(string host, int port, string brand, int channel, string userName, string password, bool substream)
    {
        // Credentials are left out only when both parts are empty; each part is URI-escaped so ':'
        // or '@' in a password cannot split the address.
        var creds = string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(password)
            ? string.Empty
            : $"{Uri.EscapeDataString(userName)}:{Uri.EscapeDataString(password)}@";

        // Hikvision appends 01 (main) or 02 (substream) to the channel, so channel 3 gives 301 or
        // 302; Dahua uses subtype 0 or 1; other brands get the root path.
        return brand switch
        {
            BrandHikvision => $"rtsp://{creds}{host}:{port}/Streaming/Channels/{channel}0{(substream ? 2 : 1)}",
            BrandDahua => $"rtsp://{creds}{host}:{port}/cam/realmonitor?channel={channel}&subtype={(substream ? 1 : 0)}",
            _ => $"rtsp://{creds}{host}:{port}/"
        };
    }

    public static string BuildHikvisionPlaybackUri(string host, int port, int channel, string user, string pass, DateTime startUtc, DateTime endUtc)
    {
        // Unlike live addresses, credentials are always included, even when both are empty.
        var creds = $"{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass)}@";
        // Times are written as compact UTC with a trailing Z, so callers pass converted values;
        // the track is always the main stream.
        return $"rtsp://{creds}{host}:{port}/Streaming/tracks/{channel}01?starttime={startUtc:yyyyMMdd'T'HHmmss'Z'}&endtime={endUtc:yyyyMMdd'T'HHmmss'Z'}";
    }

    public static string BuildDahuaPlaybackUri(string host, int port, int channel, string user, string pass, DateTime startLocal, DateTime endLocal)
    {
        var creds = $"{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass)}@";
        return $"rtsp://{creds}{host}:{port}/cam/playback?channel={channel}&subtype=0&starttime={startLocal:yyyy_MM_dd_HH_mm_ss}&endtime={endLocal:yyyy_MM_dd_HH_mm_ss}";
    }

    public static string? BuildPlaybackUri(StoreCamera camera, DateTime start, DateTime end)
    {
        var pass = UnprotectPassword(camera.ProtectedPassword);
        // Only Hikvision times are converted to UTC; Dahua gets the values as given. Other brands
        // have no playback format and get null.
        return camera.Brand switch
        {
            BrandHikvision => BuildHikvisionPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName, pass, start.ToUniversalTime(), end.ToUniversalTime()),
            BrandDahua => BuildDahuaPlaybackUri(camera.Host, camera.RtspPort, camera.Channel, camera.UserName, pass, start, end),
            _ => null
        };
    }

    /// <summary>
    /// No port is included, so requests use HTTP's default port; unknown brands reuse the Hikvision
    /// path.
    /// </summary>
    public static string BuildSnapshotUri(StoreCamera camera) => camera.Brand switch
    {
        BrandHikvision => $"http://{camera.Host}/ISAPI/Streaming/channels/{camera.Channel}01/picture",
        BrandDahua => $"http://{camera.Host}/cgi-bin/snapshot.cgi?channel={camera.Channel}",
        _ => $"http://{camera.Host}/ISAPI/Streaming/channels/{camera.Channel}01/picture"
    };

    public static string BuildSnapshotUriForBrand(string host, string brand, int channel)
        => brand == BrandDahua
            ? $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}"
            : $"http://{host}/ISAPI/Streaming/channels/{channel}01/picture";

    /// <summary>
    /// Известные пути моментального снимка (JPEG) для камеры по её бренду.
    /// </summary>
    public static IEnumerable<string> SnapshotCandidates(StoreCamera camera)
        => SnapshotCandidates(camera.Host, camera.Brand, camera.Channel);

    /// <summary>
    /// Returns addresses in try order; unknown brands try all Hikvision forms before the Dahua
    /// ones.
    /// </summary>
    public static IEnumerable<string> SnapshotCandidates(string host, string brand, int channel)
    {
        var hikvision = new[]
        {
            $"http://{host}/ISAPI/Streaming/channels/{channel}01/picture",
            $"http://{host}/Streaming/Channels/{channel}01/picture",
            $"http://{host}/onvif-http/snapshot?Profile_1",
            $"http://{host}/ISAPI/Streaming/channels/{channel}/picture",
        };
        var dahua = new[]
        {
            $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}",
            $"http://{host}/cgi-bin/snapshot.cgi?channel={channel}&subtype=1",
        };

        return brand switch
        {
            BrandHikvision => hikvision,
            BrandDahua => dahua,
            _ => hikvision.Concat(dahua),
        };
    }

    public static string BrandFromSnapshotUrl(string url)
    {
        // Checked before the Hikvision patterns; the onvif-http candidate matches none of these
        // tests and maps to Other.
        if (url.Contains("snapshot.cgi", StringComparison.OrdinalIgnoreCase))
        {
            return BrandDahua;
        }

        if (url.Contains("ISAPI", StringComparison.OrdinalIgnoreCase)
            || url.Contains("/Streaming/", StringComparison.OrdinalIgnoreCase))
        {
            return BrandHikvision;
        }

        return BrandOther;
    }
}

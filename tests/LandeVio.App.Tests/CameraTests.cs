using System.Security.Cryptography;
using System.Text;
using LandeVio.App.WinUI;

namespace LandeVio.App.Tests;

/// <summary>The cameras panel: stream and recording addresses, Digest answers, ONVIF discovery replies.</summary>
public sealed class CameraTests
{
    [Theory]
    [InlineData("Hikvision", false, "rtsp://admin:p%40ss@cam.local:554/Streaming/Channels/301")]
    [InlineData("Hikvision", true, "rtsp://admin:p%40ss@cam.local:554/Streaming/Channels/302")]
    [InlineData("Dahua", true, "rtsp://admin:p%40ss@cam.local:554/cam/realmonitor?channel=3&subtype=1")]
    [InlineData("Other", false, "rtsp://admin:p%40ss@cam.local:554/")]
    public void Live_stream_address_follows_the_brand(string brand, bool substream, string expected)
    {
        Assert.Equal(expected, CameraStore.BuildRtspUri("cam.local", 554, brand, 3, "admin", "p@ss", substream));
    }

    [Fact]
    public void Recording_address_is_in_UTC_for_Hikvision_in_local_time_for_Dahua_and_missing_for_others()
    {
        var start = new DateTime(2024, 1, 5, 9, 30, 0, DateTimeKind.Local);
        var end = start.AddMinutes(10);
        StoreCamera Camera(string brand) => new(Guid.NewGuid(), "Вход", "cam.local", 554, brand, 1, "admin", string.Empty);

        var utc = start.ToUniversalTime();
        Assert.Equal($"rtsp://admin:@cam.local:554/Streaming/tracks/101?starttime={utc:yyyyMMdd'T'HHmmss'Z'}&endtime={utc.AddMinutes(10):yyyyMMdd'T'HHmmss'Z'}",
            CameraStore.BuildPlaybackUri(Camera(CameraStore.BrandHikvision), start, end));
        Assert.Equal("rtsp://admin:@cam.local:554/cam/playback?channel=1&subtype=0&starttime=2024_01_05_09_30_00&endtime=2024_01_05_09_40_00",
            CameraStore.BuildPlaybackUri(Camera(CameraStore.BrandDahua), start, end));
        Assert.Null(CameraStore.BuildPlaybackUri(Camera(CameraStore.BrandOther), start, end));
    }

    [Fact]
    public void Digest_answer_follows_RFC_2617_with_qop_auth_and_echoes_the_opaque()
    {
        var header = CameraPoller.DigestHeader(
            "realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"",
            "/dir/index.html", "Mufasa", "Circle Of Life");

        var cnonce = header.Split("cnonce=\"")[1].Split('"')[0];
        // HA1 and HA2 of the RFC's example.
        var expected = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(
            $"939e7578ed9e3c518a452acee763bce9:dcd98b7102dd2f0e8b11d0f600bfb0c093:00000001:{cnonce}:auth:39aff3a2bab6126f332b942af96d3366")));
        Assert.StartsWith("Digest username=\"Mufasa\", realm=\"testrealm@host.com\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", uri=\"/dir/index.html\"", header);
        Assert.Contains($"qop=auth, nc=00000001, cnonce=\"{cnonce}\", response=\"{expected}\"", header);
        Assert.EndsWith("opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"", header);
    }

    [Fact]
    public void Digest_answer_without_qop_is_the_RFC_2069_response()
    {
        var header = CameraPoller.DigestHeader("realm=\"testrealm@host.com\", nonce=dcd98b7102dd2f0e8b11d0f600bfb0c093", "/dir/index.html", "Mufasa", "Circle Of Life");

        Assert.EndsWith("response=\"670fd8c2df070c60b045671b8b24ff02\"", header);
    }

    [Fact]
    public void Discovery_reply_gives_the_IPv4_host_and_the_maker_and_model()
    {
        const string reply = """
            <?xml version="1.0" encoding="UTF-8"?>
            <env:Envelope xmlns:env="http://www.w3.org/2003/05/soap-envelope" xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery">
              <env:Body><d:ProbeMatches><d:ProbeMatch>
                <d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/HIKVISION%20DS-2CD2143 onvif://www.onvif.org/hardware/DS-2CD2143G0-I</d:Scopes>
                <d:XAddrs>http://[fe80::1]/onvif/device_service http://192.168.1.64/onvif/device_service</d:XAddrs>
              </d:ProbeMatch></d:ProbeMatches></env:Body>
            </env:Envelope>
            """;

        Assert.Equal(new DiscoveredCamera("192.168.1.64", "HIKVISION DS-2CD2143 · DS-2CD2143G0-I"), OnvifDiscovery.ParseProbeMatch(reply, "10.0.0.9"));
        // The probe itself, or anything else heard on the group, is no camera.
        var probe = OnvifDiscovery.BuildProbe(Guid.NewGuid());
        Assert.Contains("<d:Types>dn:NetworkVideoTransmitter</d:Types>", probe);
        Assert.Null(OnvifDiscovery.ParseProbeMatch(probe, "10.0.0.9"));
        Assert.Null(OnvifDiscovery.ParseProbeMatch("not xml", "10.0.0.9"));
    }
}

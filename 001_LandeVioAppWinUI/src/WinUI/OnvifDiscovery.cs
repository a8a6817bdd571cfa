using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace LandeVio.App.WinUI;

/// <summary>
/// A camera that answered the discovery probe; Hint is its maker and model from the ONVIF scopes.
/// </summary>
internal sealed record DiscoveredCamera(string Host, string Hint);

/// <summary>
/// ONVIF WS-Discovery: one Probe for NetworkVideoTransmitter devices is multicast to
/// 239.255.255.250:3702 from every active IPv4 interface, and the ProbeMatches that come back
/// within the timeout give the cameras' addresses.
/// </summary>
internal static class OnvifDiscovery
{
    private const int DiscoveryPort = 3702;
    private static readonly IPAddress MulticastGroup = IPAddress.Parse("239.255.255.250");

    public static async Task<IReadOnlyList<DiscoveredCamera>> ProbeAsync(TimeSpan timeout, CancellationToken token)
    {
        var found = new Dictionary<string, DiscoveredCamera>(StringComparer.OrdinalIgnoreCase);
        var probe = Encoding.UTF8.GetBytes(BuildProbe(Guid.NewGuid()));
        var clients = new List<UdpClient>();
        try
        {
            foreach (var address in LocalIPv4Addresses())
            {
                try
                {
                    var client = new UdpClient(new IPEndPoint(address, 0));
                    clients.Add(client);
                    await client.SendAsync(probe, probe.Length, new IPEndPoint(MulticastGroup, DiscoveryPort));
                }
                catch (SocketException)
                {
                    // An interface that cannot send multicast is skipped.
                }
            }

            using var window = CancellationTokenSource.CreateLinkedTokenSource(token);
            window.CancelAfter(timeout);
            await Task.WhenAll(clients.Select(client => ReceiveAsync(client, found, window.Token)));
        }
        finally
        {
            foreach (var client in clients) client.Dispose();
        }

        token.ThrowIfCancellationRequested();
        return found.Values.OrderBy(c => c.Host, StringComparer.Ordinal).ToList();
    }

    private static async Task ReceiveAsync(UdpClient client, Dictionary<string, DiscoveredCamera> found, CancellationToken token)
    {
        try
        {
            while (true)
            {
                var packet = await client.ReceiveAsync(token);
                var camera = ParseProbeMatch(Encoding.UTF8.GetString(packet.Buffer), packet.RemoteEndPoint.Address.ToString());
                if (camera is null) continue;
                lock (found) found.TryAdd(camera.Host, camera);
            }
        }
        catch (OperationCanceledException)
        {
            // The listening window is over.
        }
        catch (SocketException)
        {
        }
    }

    private static IEnumerable<IPAddress> LocalIPv4Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.SupportsMulticast)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork);

    public static string BuildProbe(Guid messageId) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
        + "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">"
        + "<e:Header><w:MessageID>uuid:" + messageId + "</w:MessageID>"
        + "<w:To e:mustUnderstand=\"true\">urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>"
        + "<w:Action e:mustUnderstand=\"true\">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>"
        + "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>";

    /// <summary>
    /// Reads one ProbeMatches answer. The host comes from the first IPv4 service address (XAddrs),
    /// else from the sender; the hint joins the "name" and "hardware" scopes. Anything that is not
    /// a ProbeMatch gives null.
    /// </summary>
    public static DiscoveredCamera? ParseProbeMatch(string xml, string senderHost)
    {
        XDocument document;
        try
        {
            document = XDocument.Parse(xml);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }

        var match = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProbeMatch");
        if (match is null) return null;

        var host = (match.Elements().FirstOrDefault(e => e.Name.LocalName == "XAddrs")?.Value ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => Uri.TryCreate(a, UriKind.Absolute, out var uri) ? uri : null)
            .Where(uri => uri is not null && uri.HostNameType == UriHostNameType.IPv4)
            .Select(uri => uri!.Host)
            .FirstOrDefault() ?? senderHost;

        var scopes = (match.Elements().FirstOrDefault(e => e.Name.LocalName == "Scopes")?.Value ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string? Scope(string kind) => scopes
            .Where(s => s.StartsWith("onvif://www.onvif.org/" + kind + "/", StringComparison.OrdinalIgnoreCase))
            .Select(s => Uri.UnescapeDataString(s[("onvif://www.onvif.org/" + kind + "/").Length..]))
            .FirstOrDefault();
        var hint = string.Join(" · ", new[] { Scope("name"), Scope("hardware") }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        return new DiscoveredCamera(host, hint.Length > 0 ? hint : "ONVIF");
    }
}

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LandeVio.App.WinUI;

/// <summary>
/// The phone scanner's bridge on the shop's network. The phone pairs by the QR code of the pairing
/// dialog (PairingUri: address, port and the permanent link code) and then speaks plain HTTP to the
/// port: GET /ping says who answers, POST /barcode {"barcode":"…"} types a barcode into the till,
/// POST /sale posts a PhoneSaleDto and gets its PhoneSaleAck back. Each request carries the link
/// code in the X-LandeVio-Token header or a token= query. A UDP datagram to the next port is
/// answered with the /ping reply, so the phone finds the till again after its address changes.
/// </summary>
internal sealed class DesktopScannerBridge : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int MaxBodyBytes = 1 << 20;
    private readonly TcpListener? listener;
    private readonly UdpClient? discovery;
    private readonly CancellationTokenSource stop = new();
    private readonly Action<string> onBarcode;
    private readonly Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale;
    private readonly List<Task> loops = new();

    private DesktopScannerBridge(int port, string token, Action<string> onBarcode, Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale)
    {
        Port = port;
        Token = token;
        this.onBarcode = onBarcode;
        this.onSale = onSale;
        try
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        catch (SocketException)
        {
            // The port is taken (the till runs twice, or another program holds it).
            listener = null;
        }

        try
        {
            discovery = new UdpClient(Port + 1) { EnableBroadcast = true };
        }
        catch (SocketException)
        {
            discovery = null;
        }
    }

    public int Port { get; }
    public string Token { get; }
    public bool IsListening => listener is not null;
    public bool DiscoveryEnabled => discovery is not null;

    /// <summary>Starts listening; a port that is taken gives a bridge that is not listening.</summary>
    public static DesktopScannerBridge Start(int port, string token, Action<string> onBarcode, Func<PhoneSaleDto, Task<PhoneSaleAck>> onSale)
    {
        var bridge = new DesktopScannerBridge(port, token, onBarcode, onSale);
        if (bridge.listener is not null) bridge.loops.Add(Task.Run(bridge.AcceptLoopAsync));
        if (bridge.discovery is not null) bridge.loops.Add(Task.Run(bridge.DiscoveryLoopAsync));
        return bridge;
    }

    /// <summary>What the pairing QR code holds for one address of this computer.</summary>
    public string PairingUri(string host) =>
        $"landevio-scanner://{host}:{Port}?token={Uri.EscapeDataString(Token)}&name={Uri.EscapeDataString(Environment.MachineName)}";

    /// <summary>The IPv4 addresses of the network adapters that are up, loopback left out.</summary>
    public static IReadOnlyList<string> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(x => x.Address.ToString())
            .Distinct()
            .ToList();

    private string PingJson() => JsonSerializer.Serialize(new { app = "LANDEVIO", machine = Environment.MachineName, port = Port }, Json);

    private async Task AcceptLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener!.AcceptTcpClientAsync(stop.Token);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task DiscoveryLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var probe = await discovery!.ReceiveAsync(stop.Token);
                var reply = Encoding.UTF8.GetBytes(PingJson());
                await discovery.SendAsync(reply, probe.RemoteEndPoint, stop.Token);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
            }
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                var (status, body) = await HandleAsync(stream, timeout.Token);
                var payload = Encoding.UTF8.GetBytes(body);
                var head = $"HTTP/1.1 {status} {ReasonPhrase(status)}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), timeout.Token);
                await stream.WriteAsync(payload, timeout.Token);
            }
            catch (Exception)
            {
                // A phone that drops the connection or sends garbage gets no answer.
            }
        }
    }

    private async Task<(int Status, string Body)> HandleAsync(NetworkStream stream, CancellationToken token)
    {
        var (method, target, headers, body) = await ReadRequestAsync(stream, token);
        try
        {
            return await RouteAsync(method, target, headers, body);
        }
        catch (JsonException)
        {
            return (400, "{\"error\":\"json\"}");
        }
    }

    private async Task<(int Status, string Body)> RouteAsync(string method, string target, Dictionary<string, string> headers, byte[] body)
    {
        var path = target.Split('?')[0].TrimEnd('/').ToLowerInvariant();
        var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : string.Empty;
        var given = headers.TryGetValue("x-landevio-token", out var header)
            ? header
            : query.Split('&').Select(x => x.Split('=', 2)).Where(x => x.Length == 2 && x[0] == "token").Select(x => Uri.UnescapeDataString(x[1])).FirstOrDefault();
        if (!string.Equals(given, Token, StringComparison.Ordinal))
        {
            return (401, "{\"error\":\"token\"}");
        }

        switch (method, path)
        {
            case ("GET", "/ping"):
                return (200, PingJson());
            case ("POST", "/barcode"):
                var barcode = JsonSerializer.Deserialize<BarcodeMessage>(body, Json)?.Barcode?.Trim();
                if (string.IsNullOrEmpty(barcode)) return (400, "{\"error\":\"barcode\"}");
                onBarcode(barcode);
                return (200, "{\"ok\":true}");
            case ("POST", "/sale"):
                var sale = JsonSerializer.Deserialize<PhoneSaleDto>(body, Json);
                if (sale is null || sale.Id == Guid.Empty) return (400, "{\"error\":\"sale\"}");
                var ack = await onSale(sale);
                var status = ack switch
                {
                    PhoneSaleAck.Reject => 422,
                    PhoneSaleAck.Failed => 503,
                    _ => 200
                };
                return (status, JsonSerializer.Serialize(new { status = ack.ToString() }, Json));
            default:
                return (404, "{\"error\":\"path\"}");
        }
    }

    /// <summary>Reads one request: the head, then a body of Content-Length bytes or in chunks.</summary>
    private static async Task<(string Method, string Target, Dictionary<string, string> Headers, byte[] Body)> ReadRequestAsync(NetworkStream stream, CancellationToken token)
    {
        var pending = new List<byte>();
        var chunk = new byte[4096];
        async Task More()
        {
            var read = await stream.ReadAsync(chunk, token);
            if (read == 0 || pending.Count > MaxBodyBytes) throw new IOException("Запрос оборван.");
            pending.AddRange(chunk.AsSpan(0, read).ToArray());
        }

        async Task<string> Line()
        {
            int end;
            while ((end = IndexOfLineEnd(pending)) < 0) await More();
            var line = Encoding.ASCII.GetString(pending.GetRange(0, end).ToArray());
            pending.RemoveRange(0, end + 2);
            return line;
        }

        async Task<byte[]> Take(int count)
        {
            while (pending.Count < count) await More();
            var bytes = pending.GetRange(0, count).ToArray();
            pending.RemoveRange(0, count);
            return bytes;
        }

        var start = (await Line()).Split(' ');
        var headers = new Dictionary<string, string>();
        for (var line = await Line(); line.Length > 0; line = await Line())
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2) headers.TryAdd(parts[0].Trim().ToLowerInvariant(), parts[1].Trim());
        }

        var body = new List<byte>();
        if (headers.TryGetValue("transfer-encoding", out var encoding) && encoding.Contains("chunked", StringComparison.OrdinalIgnoreCase))
        {
            for (var size = Convert.ToInt32((await Line()).Split(';')[0].Trim(), 16); size > 0; size = Convert.ToInt32((await Line()).Split(';')[0].Trim(), 16))
            {
                if (body.Count + size > MaxBodyBytes) throw new IOException("Слишком большой запрос.");
                body.AddRange(await Take(size));
                await Line();
            }
        }
        else
        {
            var length = headers.TryGetValue("content-length", out var text) && int.TryParse(text, out var parsed) ? parsed : 0;
            if (length < 0 || length > MaxBodyBytes) throw new IOException("Слишком большой запрос.");
            body.AddRange(await Take(length));
        }

        return (start[0].ToUpperInvariant(), start.Length > 1 ? start[1] : "/", headers, body.ToArray());
    }

    private static int IndexOfLineEnd(List<byte> buffer)
    {
        for (var i = 0; i + 1 < buffer.Count; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n') return i;
        }

        return -1;
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        401 => "Unauthorized",
        404 => "Not Found",
        422 => "Unprocessable Entity",
        _ => "Service Unavailable"
    };

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener?.Stop();
        discovery?.Dispose();
        try
        {
            await Task.WhenAll(loops);
        }
        catch (Exception)
        {
        }

        stop.Dispose();
    }

    private sealed record BarcodeMessage(string? Barcode);
}

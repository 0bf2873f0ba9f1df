using System.Collections.Concurrent;
using System.Net.Sockets;

namespace bianokxnew;

internal sealed record MetaTraderServer(string Company, string Name, string Host, int Port)
{
    public string Display => $"{Name}  ·  {(Host.Contains(':') ? $"[{Host}]" : Host)}:{Port}  ·  {Company}";
}

/// <summary>
/// A directory search result as the broker-server list shows it: the server and its measured
/// round-trip time, "待测速" until measured.
/// </summary>
internal sealed class MetaTraderServerRow(MetaTraderServer server) : System.ComponentModel.INotifyPropertyChanged
{
    public MetaTraderServer Server { get; } = server;
    public string Latency { get; private set; } = "待测速";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    internal void SetLatency(int? milliseconds)
    {
        Latency = milliseconds is { } value ? value + " ms" : "不可达";
        PropertyChanged?.Invoke(this, new(nameof(Latency)));
    }
}

internal sealed record MetaTraderServerProbe(int? Latency, string? Ip, string? Region);

/// <summary>
/// Finds MT4/MT5 trade servers by broker name in the broker directory service, and measures a
/// server by a TCP connect to its host and port. Both outside services are reached at the
/// addresses below, which a setting may point elsewhere.
/// </summary>
internal static class MetaTraderBrokerDirectory
{
    /// <summary>
    /// The broker directory service; its /search answers a JSON array of servers. Unset (no
    /// METATRADER_DIRECTORY setting) the search reports the directory as unavailable.
    /// </summary>
    internal static Uri? DirectoryAddress { get; set; } =
        Environment.GetEnvironmentVariable("METATRADER_DIRECTORY") is { Length: > 0 } address ? new(address) : null;

    /// <summary>
    /// The IP region service; /json/{ip} answers the address's country and region.
    /// </summary>
    internal static Uri RegionAddress { get; set; } = new("http://ip-api.com/");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    // One measurement per host and port while the program runs, so repeated searches do not
    // connect again.
    private static readonly ConcurrentDictionary<(string Host, int Port), (string? Ip, int? Latency)> Measured = new();

    internal static async Task<MetaTraderServer[]> SearchAsync(string platform, string query, CancellationToken token)
    {
        if (DirectoryAddress is not { } directory)
            throw new InvalidDataException("未配置券商目录地址。");
        var uri = new Uri(directory, "search?platform=" + Uri.EscapeDataString(platform) + "&query=" + Uri.EscapeDataString(query));
        using var response = await Http.GetAsync(uri, token);
        response.EnsureSuccessStatusCode();
        using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var servers = new List<MetaTraderServer>();
        foreach (var row in document.RootElement.EnumerateArray())
        {
            string Text(string name) => row.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            // Rows without a usable host or port cannot be connected to, so they are left out.
            if (Uri.CheckHostName(Text("host")) == UriHostNameType.Unknown
                || !row.TryGetProperty("port", out var port) || !port.TryGetInt32(out var number) || number is < 1 or > 65535)
                continue;
            servers.Add(new(Text("company"), Text("name"), Text("host"), number));
        }
        return servers.Distinct().ToArray();
    }

    /// <summary>
    /// The address connected to and the connect time in milliseconds; both null when the server
    /// cannot be reached.
    /// </summary>
    internal static async Task<(string? Ip, int? Latency)> MeasureLatencyAsync(MetaTraderServer server, CancellationToken token)
    {
        if (Measured.TryGetValue((server.Host, server.Port), out var known)) return known;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var addresses = await System.Net.Dns.GetHostAddressesAsync(server.Host, timeout.Token);
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            await socket.ConnectAsync(addresses, server.Port, timeout.Token);
            var remote = ((System.Net.IPEndPoint)socket.RemoteEndPoint!).Address;
            // The dual-mode socket reports an IPv4 server as a mapped IPv6 address.
            var result = ((remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString(), (int?)Math.Max(1, (int)watch.ElapsedMilliseconds));
            return Measured[(server.Host, server.Port)] = result;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !token.IsCancellationRequested)
        {
            return (null, null);
        }
    }

    internal static async Task<MetaTraderServerProbe> ProbeAsync(MetaTraderServer server, CancellationToken token)
    {
        Measured.TryRemove((server.Host, server.Port), out _);
        var (ip, latency) = await MeasureLatencyAsync(server, token);
        if (ip == null) return new(null, null, null);
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(
                await Http.GetStringAsync(new Uri(RegionAddress, "json/" + Uri.EscapeDataString(ip)), token));
            var root = document.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var value) ? value.GetString() : null;
            return new(latency, ip, string.Join(" ", new[] { Text("country"), Text("regionName"), Text("city") }.Where(part => !string.IsNullOrEmpty(part))));
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
            or OperationCanceledException && !token.IsCancellationRequested)
        {
            // The region is optional: the latency and address still show without it.
            return new(latency, ip, null);
        }
    }
}

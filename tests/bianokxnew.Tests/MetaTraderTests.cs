/*
 * Tests the MetaTrader pieces against local sockets. It covers profile parsing and its rejection
 * rules, the broker directory search, the latency probe, the venue's login error when nothing
 * answers, and the latency badge's connect timing. Ports come from FreePort, so the closed-port
 * cases rely on nothing listening there once that helper's listener is gone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace bianokxnew.Tests;

public class MetaTraderTests
{
    [Fact]
    public void ProfileRulesRejectWhatTheBrokerCannotTake()
    {
        // The fields are login, password, host, port, fee and a newline-separated asset-to-symbol
        // mapping, in that order.
        string[] Fields(string login, string mapping) => [login, "secret", "mt.example.com", "443", "2.5", mapping];
        var profile = MetaTraderProfile.Parse("MT5", Fields("3000000000", "btc=BTCUSD.a\nETH=ETHUSD"));
        // The fee field 2.5 is read as parts per ten thousand: 2.5 / 10000 = 0.00025.
        Assert.Equal(0.00025m, profile.FeeRate);
        // The asset key btc is upper-cased to BTC, while the broker symbol keeps its own case.
        Assert.Equal("BTCUSD.a", profile.Contracts["BTC"]);
        // The 3000000000 login that MT5 accepted is refused under MT4.
        Assert.Throws<ArgumentException>(() => MetaTraderProfile.Parse("MT4", Fields("3000000000", "BTC=BTCUSD")));
        // A login of 1 with two assets mapped to X and x is refused as well.
        Assert.Throws<ArgumentException>(() => MetaTraderProfile.Parse("MT5", Fields("1", "BTC=X\nETH=x")));
    }

    [Fact]
    public async Task DirectorySearchKeepsOnlyConnectableServers()
    {
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers exactly one request with two entries, the second having an empty
        // host and port 0, and hands back the query it received.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""[{"company":"Demo Ltd","name":"Demo-Live","host":"10.0.0.1","port":443},{"company":"Bad","name":"x","host":"","port":0}]""");
            context.Response.OutputStream.Write(body);
            context.Response.Close();
            return context.Request.Url!.Query;
        });
        // DirectoryAddress is static, so this points every later search in the process at the
        // local listener.
        MetaTraderBrokerDirectory.DirectoryAddress = new($"http://127.0.0.1:{port}/");

        var servers = await MetaTraderBrokerDirectory.SearchAsync("MT5", "Demo Ltd", CancellationToken.None);

        // Only the entry with a host and a port survives.
        Assert.Equal(new MetaTraderServer("Demo Ltd", "Demo-Live", "10.0.0.1", 443), Assert.Single(servers));
        // Platform and company go into the query, with the space escaped as %20.
        Assert.Equal("?platform=MT5&query=Demo%20Ltd", await served);
    }

    [Fact]
    public async Task LatencyIsMeasuredByConnectingAndIsNullOnAClosedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = new MetaTraderServer("Demo", "Open", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Latency is timed from a TCP connect; even on loopback it is reported as at least 1.
        var (ip, latency) = await MetaTraderBrokerDirectory.MeasureLatencyAsync(open, CancellationToken.None);
        Assert.Equal("127.0.0.1", ip);
        Assert.True(latency >= 1);

        var closed = new MetaTraderServer("Demo", "Closed", "127.0.0.1", FreePort());
        var probe = await MetaTraderBrokerDirectory.ProbeAsync(closed, CancellationToken.None);
        // On a port nobody listens on, every field of the probe comes back null.
        Assert.Equal(new MetaTraderServerProbe(null, null, null), probe);
    }

    [Fact]
    public async Task VenueReportsALoginFailureWhenNoBrokerAnswers()
    {
        // Nothing listens on the chosen port, so the login has no broker to reach.
        var profile = MetaTraderProfile.Parse("MT5", ["1001", "secret", "127.0.0.1", FreePort().ToString(), "0", "BTC=BTCUSD"]);
        var venue = new MetaTraderVenue("MT5", profile);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => venue.ReadListedContractsAsync(CancellationToken.None));
        Assert.Equal("MT5 券商登录失败，请核对账号、服务器地址、端口和密码。", error.Message);
        // Stop is called so the venue does not keep running after the test.
        venue.Stop();
    }

    [Fact]
    public async Task LatencyBadgeTimesTheConnectToTheBrokerServer()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var probe = new TimeOnlyProbeSocket();
        var open = new Uri($"tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/BTCUSD");
        Assert.True(await probe.MeasureMillisecondsAsync(open, null, CancellationToken.None) >= 0);
        // A refused connect is reported as -1 rather than thrown.
        Assert.Equal(-1, await probe.MeasureMillisecondsAsync(new Uri($"tcp://127.0.0.1:{FreePort()}/BTCUSD"), null, CancellationToken.None));
    }

    /// <summary>
    /// Binding port 0 lets the system pick a free port; disposing the listener releases it before
    /// the number is used.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace bianokxnew.Tests;

public class MetaTraderTests
{
    [Fact]
    public async Task DirectorySearchKeepsOnlyConnectableServers()
    {
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""[{"company":"Demo Ltd","name":"Demo-Live","host":"10.0.0.1","port":443},{"company":"Bad","name":"x","host":"","port":0}]""");
            context.Response.OutputStream.Write(body);
            context.Response.Close();
            return context.Request.Url!.Query;
        });
        MetaTraderBrokerDirectory.DirectoryAddress = new($"http://127.0.0.1:{port}/");

        var servers = await MetaTraderBrokerDirectory.SearchAsync("MT5", "Demo Ltd", CancellationToken.None);

        Assert.Equal(new MetaTraderServer("Demo Ltd", "Demo-Live", "10.0.0.1", 443), Assert.Single(servers));
        Assert.Equal("?platform=MT5&query=Demo%20Ltd", await served);
    }

    [Fact]
    public async Task LatencyIsMeasuredByConnectingAndIsNullOnAClosedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = new MetaTraderServer("Demo", "Open", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        var (ip, latency) = await MetaTraderBrokerDirectory.MeasureLatencyAsync(open, CancellationToken.None);
        Assert.Equal("127.0.0.1", ip);
        Assert.True(latency >= 1);

        var closed = new MetaTraderServer("Demo", "Closed", "127.0.0.1", FreePort());
        var probe = await MetaTraderBrokerDirectory.ProbeAsync(closed, CancellationToken.None);
        Assert.Equal(new MetaTraderServerProbe(null, null, null), probe);
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}

/*
 * Drives BingxMarketStream.ReadAsync against a local WebSocket server. The test checks that the
 * reader subscribes to the bookTicker channel, answers a gzip-compressed Ping with a plain-text
 * Pong, and passes the decompressed best bid, best ask and event time for the symbol to its
 * callback.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace bianokxnew.Tests;

public class BingxMarketStreamTests
{
    /// <summary>
    /// The reader is expected to gunzip binary frames, so every message the fake server sends goes
    /// through here.
    /// </summary>
    private static byte[] Gzip(string text)
    {
        using var packed = new MemoryStream();
        // The GZipStream is disposed inside the using block so its trailer is written before
        // ToArray reads the bytes.
        using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(Encoding.UTF8.GetBytes(text));
        return packed.ToArray();
    }

    [Fact]
    public async Task PublishesGzipBookAfterAnsweringPing()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        MarketBookSnapshot? published = null;
        // The callback cancels the token after the first book. That cancellation is what lets the
        // awaited reader return, and the ten-second timeout bounds the test if no book arrives.
        var reader = BingxMarketStream.ReadAsync(new Uri($"ws://127.0.0.1:{port}/"), ["BTC-USDT"],
            (symbol, book) => { if (symbol == "BTC-USDT") published = book; stop.Cancel(); }, stop.Token);
        using var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        var buffer = new byte[1024];

        var subscription = await socket.ReceiveAsync(buffer, stop.Token);
        Assert.Contains("\"reqType\":\"sub\",\"dataType\":\"BTC-USDT@bookTicker\"", Encoding.UTF8.GetString(buffer, 0, subscription.Count));
        await socket.SendAsync(Gzip("Ping"), WebSocketMessageType.Binary, true, stop.Token);
        var pong = await socket.ReceiveAsync(buffer, stop.Token);
        Assert.Equal("Pong", Encoding.UTF8.GetString(buffer, 0, pong.Count));
        await socket.SendAsync(Gzip("""{"code":0,"dataType":"BTC-USDT@bookTicker","data":{"s":"BTC-USDT","b":"60000.1","a":"60000.2","E":1700000000000}}"""),
            WebSocketMessageType.Binary, true, stop.Token);
        await reader;

        Assert.Equal(new MarketBookSnapshot(new PositionBook(60000.1m, 60000.2m),
            DateTimeOffset.FromUnixTimeMilliseconds(1700000000000)), published);
    }
}

using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>BingX USDT 永续最优买卖价推送（bookTicker）；服务器帧为 gzip 压缩文本。</summary>
internal static class BingxMarketStream
{
    private static readonly Uri Address = new("wss://open-api-swap.bingx.com/swap-market");

    /// <summary>
    /// Runs until the socket fails or the token is cancelled. Any failure ends the method with an
    /// exception, so the caller has to reconnect.
    /// </summary>
    internal static Task ReadAsync(string[] symbols, Action<string, MarketBookSnapshot> onBook,
        CancellationToken token) => ReadAsync(Address, symbols, onBook, token);

    internal static async Task ReadAsync(Uri address, string[] symbols, Action<string, MarketBookSnapshot> onBook,
        CancellationToken token)
    {
        using var socket = new ClientWebSocket();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15)); // 握手设置期限
        await socket.ConnectAsync(address, deadline.Token).ConfigureAwait(false);
        // Duplicate symbols make ToDictionary throw.
        var channels = symbols.ToDictionary(symbol => symbol + "@bookTicker", StringComparer.Ordinal);
        foreach (var channel in channels.Keys)
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id = channel, reqType = "sub", dataType = channel }),
                WebSocketMessageType.Text, true, deadline.Token).ConfigureAwait(false);
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (!token.IsCancellationRequested)
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(20)); // 每帧重置；任何入站帧证明流仍活
            var result = await socket.ReceiveAsync(buffer.AsMemory(), deadline.Token).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("BingX 已关闭行情连接。");
            // Caps one reassembled message at 128 KiB so the buffer cannot grow without limit.
            if (message.Length + result.Count > 131072) throw new InvalidDataException("BingX 行情消息超长。");
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            message.Position = 0;
            string text;
            using (var gzip = result.MessageType == WebSocketMessageType.Binary
                ? new GZipStream(message, CompressionMode.Decompress, true) : null)
            using (var reader = new StreamReader(gzip ?? (Stream)message, Encoding.UTF8, false, 1024, true))
                text = await reader.ReadToEndAsync(deadline.Token).ConfigureAwait(false);
            message.SetLength(0);
            // The server sends "Ping" and drops the connection unless "Pong" comes back.
            if (text == "Ping")
            {
                await socket.SendAsync("Pong"u8.ToArray(), WebSocketMessageType.Text, true, deadline.Token).ConfigureAwait(false);
                continue;
            }
            using var json = JsonDocument.Parse(text);
            var root = json.RootElement;
            if (root.TryGetProperty("code", out var code) && code.ToString() != "0")
                throw new InvalidDataException("BingX 拒绝订阅盘口。");
            if (root.TryGetProperty("dataType", out var type) && channels.TryGetValue(type.ToString(), out var symbol)
                && root.TryGetProperty("data", out var data) && ParseBook(data) is { } book)
                onBook(symbol, book);
        }
    }

    /// <summary>b/a are the best bid and ask, E the event time in milliseconds; an invalid book is null.</summary>
    private static MarketBookSnapshot? ParseBook(JsonElement data) =>
        data.ValueKind == JsonValueKind.Object &&
        data.TryGetProperty("b", out var b) && decimal.TryParse(b.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var bid) &&
        data.TryGetProperty("a", out var a) && decimal.TryParse(a.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ask) &&
        data.TryGetProperty("E", out var e) && e.TryGetInt64(out var time) && bid > 0 && ask >= bid && time > 0
            ? new MarketBookSnapshot(new PositionBook(bid, ask), DateTimeOffset.FromUnixTimeMilliseconds(time))
            : null;
}

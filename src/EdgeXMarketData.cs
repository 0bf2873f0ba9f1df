/*
 * Reads public edgeX market data over one websocket per call, either as a one-shot ticker snapshot
 * or as continuous depth streams for chosen symbols. Both paths go through ReadPublicAsync, which
 * connects, waits for the server's connected message before subscribing, answers pings and
 * reassembles fragmented frames. Every other message goes to a callback that returns true to stop.
 * The ticker reader stops at the first snapshot, while the book reader runs until cancellation or
 * an error, with each symbol group getting its own socket and EdgeXBookMessages state.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace bianokxnew;

static class EdgeXMarketData {
    internal const string Name = "edgeX";
    internal const string Api = "https://edgex-prod-v2.edgex.exchange";
    internal const string MetadataPath = "/api/v2/public/meta/getMetaData";
    private static readonly Uri WebSocketUrl = new("wss://edgex-quote-prod-v2.edgex.exchange/api/v1/public/ws");
    private const string TickerChannel = "ticker.all.1s";

    internal sealed record Contract(string Id, string Symbol, bool CanPair);

    internal static async Task<JsonElement> ReadTickerSnapshotAsync(CancellationToken token) {
        JsonElement snapshot = default;
        await ReadPublicAsync([TickerChannel], root => {
            if (Text(root, "type") != "quote-event" || Text(root, "channel") != TickerChannel ||
                !root.TryGetProperty("content", out var content) || Text(content, "dataType") != "Snapshot") return false;
            var data = content.GetProperty("data");
            if (data.ValueKind != JsonValueKind.Array)
                throw new System.IO.InvalidDataException("edgeX 行情快照不是列表。");
            // Clone detaches the array from the JsonDocument, which is disposed as soon as this
            // callback returns.
            snapshot = data.Clone();
            return true;
        }, token);
        return snapshot;
    }

    internal static async Task ReadBookStreamAsync(string[] symbols,
        System.Action<string, MarketBookSnapshot> publish, CancellationToken token) {
        // No symbols means no socket is opened at all.
        if (symbols.Length == 0) return;
        var requested = symbols.ToHashSet(System.StringComparer.Ordinal);
        // Requested symbols that are unknown or not CanPair are dropped silently; only an empty
        // result throws.
        var contracts = (await PublicFuturesMarkets.ReadEdgeXContractsAsync(token))
            .Where(row => row.CanPair && requested.Contains(row.Symbol))
            .ToDictionary(row => row.Symbol, System.StringComparer.Ordinal);
        if (contracts.Count == 0) throw new System.IO.InvalidDataException("edgeX 所选合约没有可用的 USDC 永续盘口。");
        await LinearMarketBookStream.ReadGroupsAsync([.. contracts.Keys], 35,
            (group, stopped) => {
                var definitions = group.Select(symbol => contracts[symbol]).ToArray();
                var books = new EdgeXBookMessages(definitions);
                return ReadPublicAsync(definitions.Select(contract => EdgeXBookMessages.Channel(contract.Id)).ToArray(), root => {
                    books.Publish(root, System.DateTimeOffset.UtcNow, publish);
                    return false;
                }, stopped);
            }, token);
    }

    private static async Task ReadPublicAsync(string[] channels, Func<JsonElement, bool> onMessage, CancellationToken token) {
        using var socket = new ClientWebSocket();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 12-second limit covers connecting and waiting for the connected message. Once
        // subscribed, each receive re-arms the same source for 60 seconds, so a silent stream is
        // cancelled.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        await socket.ConnectAsync(WebSocketUrl, deadline.Token);
        var subscribed = false;

        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true) {
            if (subscribed) deadline.CancelAfter(TimeSpan.FromSeconds(60));
            var received = await socket.ReceiveAsync(buffer.AsMemory(), deadline.Token);
            // A close or binary frame, or a message growing past 2 MiB across its fragments,
            // aborts the read.
            if (received.MessageType != WebSocketMessageType.Text ||
                message.Length + received.Count > 2_097_152)
                throw new System.IO.InvalidDataException("edgeX 行情连接返回了无效的消息。");
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;

            // The parsed document lives only for this iteration, so callbacks must copy anything
            // they keep.
            using var json = JsonDocument.Parse(message.GetBuffer().AsMemory(0, checked((int)message.Length)));
            var root = json.RootElement;
            switch (Text(root, "type")) {
                // A repeat connected message after subscribing falls through to the default
                // branch.
                case "connected" when !subscribed:
                    foreach (var channel in channels)
                        await SendAsync(new { type = "subscribe", channel }, socket, deadline.Token);
                    subscribed = true;
                    break;
                case "ping":
                    await SendAsync(new { type = "pong", time = Text(root, "time") }, socket, deadline.Token);
                    break;
                case "error":
                    throw new System.IO.InvalidDataException("edgeX 拒绝订阅行情。");
                default:
                    // Data that arrives before subscription is discarded.
                    if (subscribed && onMessage(root)) return;
                    break;
            }
            // The buffer is reset only after a whole message is handled, so fragments keep
            // accumulating until EndOfMessage.
            message.SetLength(0);
        }
    }

    private static ValueTask SendAsync(object message, ClientWebSocket socket, CancellationToken token)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message).AsMemory(),
            WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Numbers come back as their raw text and anything missing or of another kind as an empty
    /// string, so comparisons against expected values fail instead of throwing.
    /// </summary>
    internal static string Text(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

}

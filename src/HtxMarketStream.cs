/*
 * Opens a WebSocket to the HTX linear-swap market endpoint, subscribes to one .bbo channel per
 * symbol, and keeps reading until the caller's token is cancelled or an error is thrown. Frames
 * are collected into one buffer until the message ends, gunzipped when binary, and then parsed as
 * JSON. A server ping gets a pong, and an error status stops the read by throwing. A matching
 * channel tick is turned into a snapshot by HtxTradingVenue.ParseStreamBook and passed to onBook
 * with the caller's symbol. One linked deadline guards the handshake, the subscriptions and each
 * wait for data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew
{
    static class HtxMarketStream
    {
        private static readonly Uri Address = new("wss://api.hbdm.com/linear-swap-ws");

        internal static async Task ReadAsync(string[] symbols, Action<string, MarketBookSnapshot> onBook,
            CancellationToken token)
        {
            using var socket = new ClientWebSocket();
            // Linked to the caller's token, so cancelling that token also cancels a pending
            // connect, send, receive or parse.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(15)); // 握手设置期限
            await socket.ConnectAsync(Address, deadline.Token).ConfigureAwait(false);
            // Maps each channel name back to the symbol as it was passed in. Because keys compare
            // case-insensitively, two symbols that differ only in case collide and ToDictionary
            // throws.
            var channels = symbols.ToDictionary(symbol => $"market.{symbol}.bbo", StringComparer.OrdinalIgnoreCase);
            foreach (var channel in channels.Keys)
                await send(new { sub = channel, id = channel }, socket, deadline.Token).ConfigureAwait(false);
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (!token.IsCancellationRequested)
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(20)); // 每帧重置；任何入站帧证明流仍活
                var result = await socket.ReceiveAsync(buffer.AsMemory(), deadline.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) throw new IOException("HTX 已关闭行情连接。");
                // Caps the assembled message at 131072 bytes before decompression. The check runs
                // before the write, so the buffer never grows past the cap.
                if (message.Length + result.Count > 131072) throw new InvalidDataException("HTX 行情消息超长。");
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // Rewinds so the parser reads from the start. leaveOpen true on the gzip stream
                // keeps the buffer undisposed so it can be reused.
                message.Position = 0;
                using (var gzip = result.MessageType == WebSocketMessageType.Binary
                    ? new GZipStream(message, CompressionMode.Decompress, true) : null)
                {
                    using var json = await JsonDocument.ParseAsync(gzip ?? (Stream)message, cancellationToken: deadline.Token).ConfigureAwait(false);
                var root = json.RootElement;
                // The pong echoes the ping's number unchanged, so ping 42 is answered with pong
                // 42.
                if (root.TryGetProperty("ping", out var ping) && ping.TryGetInt64(out var time))
                    await send(new { pong = time }, socket, deadline.Token).ConfigureAwait(false);
                else if (root.TryGetProperty("status", out var status) && status.GetString() == "error")
                    throw new InvalidDataException("HTX 拒绝订阅盘口。");
                else if (root.TryGetProperty("ch", out var ch) && channels.TryGetValue(ch.GetString() ?? "", out var symbol)
                    && root.TryGetProperty("tick", out var tick))
                {
                    var book = HtxTradingVenue.ParseStreamBook(tick);
                    if (book is not null) onBook(symbol, book);
                }
                    // Empties the buffer after every handled message, pings and ticks alike, so
                    // the next frame starts a fresh message. A throw above skips this, but it also
                    // leaves the loop.
                    message.SetLength(0);
                }
            }
        }

        /// <summary>
        /// Serializes the payload to UTF-8 JSON and sends it as one complete text frame.
        /// </summary>
        private static ValueTask send<T>(T payload, ClientWebSocket socket, CancellationToken token)
            => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload).AsMemory(), WebSocketMessageType.Text, true, token);
    }
}

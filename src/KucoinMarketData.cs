/*
 * Reads KuCoin futures best bid and ask, either as a one-shot REST snapshot of all tickers or as a
 * live WebSocket stream. Each ticker row becomes a MarketBookSnapshot whose exchange timestamp is
 * adjusted by a clock offset derived from the HTTP Date header. The stream path posts for a public
 * connection token, connects, checks the welcome message and subscribes in batches. It then
 * receives in a loop while a Heartbeat pings on its own task. StreamBooks filters and orders
 * stream updates per symbol, and the Text and Number helpers read JSON leniently, returning "" or
 * 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal static class KucoinMarketData
{
    /// <summary>
    /// Shared by both REST calls, so the 10-second timeout bounds the ticker snapshot and the
    /// connection-token request alike.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Subscriptions append comma-joined symbols to this prefix, but StreamBooks accepts a message
    /// only when its topic is this prefix plus exactly one symbol.
    /// </summary>
    private const string Topic = "/contractMarket/tickerV2:";

    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadBooksAsync(CancellationToken token)
    {
        using var request = FreshRequest(HttpMethod.Get, "/api/v1/allTickers");
        // The send and receive times bracket the request and are passed with the Date header to
        // MarketExchangeClock.Offset.
        DateTimeOffset sent = DateTimeOffset.UtcNow;
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        TimeSpan offset = MarketExchangeClock.Offset(response.Headers.Date, sent, DateTimeOffset.UtcNow);
        using JsonDocument document = await ReadPublicResponseAsync(response, token);
        return ParseBooks(document.RootElement.GetProperty("data"), offset);
    }

    // The REST snapshot lists every contract the exchange offers, not only the ones
    // this engine supports, so an unsupported or malformed entry is skipped rather
    // than failing the whole read.
    internal static IReadOnlyDictionary<string, MarketBookSnapshot> ParseBooks(JsonElement rows, TimeSpan offset)
    {
        if (rows.ValueKind != JsonValueKind.Array) throw new InvalidDataException("KuCoin 合约行情列表无效。");
        var books = new Dictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        foreach (JsonElement row in rows.EnumerateArray())
        {
            string symbol = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument("KuCoin", symbol))) continue;
            MarketBookSnapshot? parsed = ParseBook(row, offset);
            // Only a positive bid is kept; if a symbol appears twice, the later-observed row wins
            // (ts 5 replaces ts 3), and on a tie the first row stays.
            if (parsed != null && parsed.Book.Bid > 0 &&
                (!books.TryGetValue(symbol, out MarketBookSnapshot? existing) || parsed.ObservedAt > existing.ObservedAt))
                books[symbol] = parsed;
        }
        return books;
    }

    internal static async Task ReadStreamAsync(string[] symbols, Action<string, MarketBookSnapshot> onBook, CancellationToken token)
    {
        using var walk = CancellationTokenSource.CreateLinkedTokenSource(token);
        walk.CancelAfter(TimeSpan.FromSeconds(12));
        Session session = await OpenSessionAsync(walk.Token);
        using var socket = new ClientWebSocket();
        // A handshake failure becomes IOException only when it was not caused by this timeout or
        // the caller's cancellation.
        try { await socket.ConnectAsync(session.Address, walk.Token); }
        catch (WebSocketException exception) when (!walk.IsCancellationRequested)
            { throw new IOException("KuCoin 行情 WebSocket 握手失败。", exception); }
        // The message stream and buffer are reused by every receive on this socket.
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        // The first frame must be a welcome echoing the connectId this session put in the URL
        // query.
        using (JsonDocument welcome = await ReceiveAsync(socket, message, buffer, walk.Token))
            if (Text(welcome.RootElement, "type") != "welcome" || Text(welcome.RootElement, "id") != session.ConnectId)
                throw new InvalidDataException("KuCoin 行情连接未收到欢迎消息。");
        // Symbols are subscribed 40 per message, so 95 symbols send three messages of 40, 40 and
        // 15.
        foreach (string[] chunk in symbols.Chunk(40))
            await SendAsync(socket, new { id = Guid.NewGuid().ToString("N"), type = "subscribe",
                topic = Topic + string.Join(',', chunk), response = true }, walk.Token);

        // Linked only to the caller's token, so a receive deadline on walk does not directly
        // cancel the heartbeat; it is cancelled explicitly after the loop ends.
        using var panel = CancellationTokenSource.CreateLinkedTokenSource(token);
        var heartbeat = new Heartbeat();
        // After subscribing, only the heartbeat sends while this loop receives, which keeps to one
        // concurrent send and one concurrent receive on the socket.
        Task heartbeatTask = heartbeat.RunAsync(socket, session.Interval, session.Timeout, panel.Token);
        var books = new StreamBooks(symbols, session.ClockOffset);
        Exception? caught = null;
        try
        {
            while (true)
            {
                // Each receive gets interval plus timeout plus 3 s; with 18000 ms and 10000 ms, 31
                // s without a frame cancels the receive.
                walk.CancelAfter(session.Interval + session.Timeout + TimeSpan.FromSeconds(3));
                using JsonDocument document = await ReceiveAsync(socket, message, buffer, walk.Token);
                JsonElement root = document.RootElement;
                if (Text(root, "type") == "pong") { heartbeat.Acknowledge(Text(root, "id")); continue; }
                (string Symbol, MarketBookSnapshot Snapshot)? update = books.Read(root);
                if (update != null) onBook(update.Value.Symbol, update.Value.Snapshot);
            }
        }
        catch (Exception exception) { caught = exception; }
        // The loop never exits normally, so the method ends only by exception; the heartbeat is
        // stopped and awaited before the socket is disposed.
        await panel.CancelAsync();
        // A heartbeat failure other than this requested cancellation is rethrown here, taking the
        // place of the receive error.
        try { await heartbeatTask; }
        catch (OperationCanceledException) when (panel.IsCancellationRequested) { }
        // Rethrows the receive-loop error with its original stack trace.
        if (caught != null) ExceptionDispatchInfo.Capture(caught).Throw();
    }

    private static async Task<Session> OpenSessionAsync(CancellationToken token)
    {
        using var request = FreshRequest(HttpMethod.Post, "/api/v1/bullet-public");
        DateTimeOffset sent = DateTimeOffset.UtcNow;
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        TimeSpan offset = MarketExchangeClock.Offset(response.Headers.Date, sent, DateTimeOffset.UtcNow);
        using JsonDocument document = await ReadPublicResponseAsync(response, token);
        JsonElement data = document.RootElement.GetProperty("data");
        string connectionToken = Text(data, "token");
        // The first server passing every check is used: wss scheme, the expected host, default
        // port, no user info or query, a ping interval of 3–120 s and a ping timeout of 1–60 s; an
        // empty token rejects all.
        foreach (JsonElement row in data.GetProperty("instanceServers").EnumerateArray())
        {
            if (connectionToken.Length > 0 && Uri.TryCreate(Text(row, "endpoint"), UriKind.Absolute, out Uri? endpoint) &&
                endpoint.Scheme == "wss" && endpoint.Host == "ws-api-futures.kucoin.com" && endpoint.IsDefaultPort &&
                endpoint.UserInfo.Length == 0 && endpoint.Query.Length == 0 &&
                int.TryParse(Text(row, "pingInterval"), out int interval) && interval is >= 3000 and <= 120000 &&
                int.TryParse(Text(row, "pingTimeout"), out int timeout) && timeout is >= 1000 and <= 60000)
            {
                string connectId = Guid.NewGuid().ToString("N");
                // The escaped token and a fresh connectId replace the query; the welcome message
                // must echo that connectId.
                var websocket = new UriBuilder(endpoint)
                    { Query = "token=" + Uri.EscapeDataString(connectionToken) + "&connectId=" + connectId };
                return new Session(websocket.Uri, connectId, offset,
                    TimeSpan.FromMilliseconds(interval), TimeSpan.FromMilliseconds(timeout));
            }
        }
        throw new InvalidDataException("KuCoin 未提供有效的合约行情连接参数。");
    }

    private static MarketBookSnapshot? ParseBook(JsonElement row, TimeSpan offset)
    {
        // ts is read as Unix nanoseconds; if it cannot be converted, the row yields no snapshot at
        // all.
        if (MarketExchangeClock.FromUnixNanoseconds(Text(row, "ts"), offset) is not DateTimeOffset observed) return null;
        decimal bestBid = Number(row, "bestBidPrice"), bestAsk = Number(row, "bestAskPrice");
        // A quote counts only when the bid is positive, the ask is not below it and both sizes are
        // positive; bid 100 with ask 99.5 gives the default book.
        PositionBook book = bestBid > 0 && bestAsk >= bestBid &&
            Number(row, "bestBidSize") > 0 && Number(row, "bestAskSize") > 0
            ? new PositionBook(bestBid, bestAsk) : default;
        return new MarketBookSnapshot(book, observed);
    }

    /// <summary>
    /// No-cache and no-store request headers ask intermediaries not to serve or keep a stored copy.
    /// </summary>
    private static HttpRequestMessage FreshRequest(HttpMethod method, string path) => new(method, "https://api-futures.kucoin.com" + path)
    {
        Headers = { CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true } }
    };

    private static async Task<JsonDocument> ReadPublicResponseAsync(HttpResponseMessage response, CancellationToken token)
    {
        response.EnsureSuccessStatusCode();
        // Any positive Age header marks a cached response and is rejected; an Age of zero passes.
        if (response.Headers.Age is { } age && age > TimeSpan.Zero)
            throw new InvalidDataException("KuCoin 返回了缓存的行情数据。");
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        // The document is disposed before throwing because the caller never receives it.
        if (Text(document.RootElement, "code") != "200000")
        {
            document.Dispose();
            throw new InvalidDataException("KuCoin 行情接口拒绝了请求。");
        }
        return document;
    }

    private sealed record Session(Uri Address, string ConnectId, TimeSpan ClockOffset, TimeSpan Interval, TimeSpan Timeout);

    /// <summary>
    /// Keeps at most one outstanding ping; each new ping replaces the pending one.
    /// </summary>
    private sealed class Heartbeat
    {
        private sealed record Ping(string Id, TaskCompletionSource Reply);
        private Ping? _pending;
        /// <summary>
        /// Runs on the receive loop while RunAsync writes _pending on its own task; a pong with a
        /// stale or unknown id is ignored.
        /// </summary>
        internal void Acknowledge(string id) { Ping? pending = Volatile.Read(ref _pending); if (pending?.Id == id) pending.Reply.TrySetResult(); }
        internal async Task RunAsync(ClientWebSocket socket, TimeSpan interval, TimeSpan timeout, CancellationToken token)
        {
            // Any failure not caused by cancellation aborts the socket, so the pending receive in
            // ReadStreamAsync fails too, and the error is rethrown.
            try
            {
                // Pings at three quarters of the server interval, e.g. every 13.5 s for 18000 ms.
                using var timer = new PeriodicTimer(interval * 0.75);
                while (await timer.WaitForNextTickAsync(token))
                {
                    // Asynchronous continuations keep the receive loop's TrySetResult from running
                    // the heartbeat's next step inline.
                    var ping = new Ping(Guid.NewGuid().ToString("N"), new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
                    Volatile.Write(ref _pending, ping);
                    await SendAsync(socket, new { id = ping.Id, type = "ping" }, token);
                    // Throws TimeoutException if no matching pong arrives within the server's ping
                    // timeout.
                    await ping.Reply.Task.WaitAsync(timeout, token);
                }
            }
            catch (Exception) when (!token.IsCancellationRequested) { socket.Abort(); throw; }
        }
    }

    internal sealed class StreamBooks(string[] symbols, TimeSpan offset)
    {
        private readonly HashSet<string> _symbols = new(symbols, StringComparer.Ordinal);
        /// <summary>
        /// Holds the last accepted sequence and observation time for each symbol.
        /// </summary>
        private readonly Dictionary<string, (long Sequence, DateTimeOffset ObservedAt)> _seen = new(StringComparer.Ordinal);

        internal (string Symbol, MarketBookSnapshot Snapshot)? Read(JsonElement root)
        {
            string type = Text(root, "type");
            // An error frame, such as a rejected subscription, throws and so ends the stream.
            if (type == "error") throw new InvalidDataException("KuCoin 行情订阅失败，错误码 " + Text(root, "code") + "。");
            if (type != "message" || Text(root, "subject") != "tickerV2" || !root.TryGetProperty("data", out JsonElement data)) return null;
            string symbol = Text(data, "symbol");
            // NumberStyles.None rejects signs, spaces and decimals in sequence, and sn must equal
            // the sequence text exactly.
            if (!_symbols.Contains(symbol) || Text(root, "topic") != Topic + symbol ||
                !long.TryParse(Text(data, "sequence"), NumberStyles.None, CultureInfo.InvariantCulture, out long sequence) || sequence <= 0 ||
                Text(root, "sn") != Text(data, "sequence") || ParseBook(data, offset) is not { } snapshot) return null;
            // With a previous sequence of 10, sequences 10 and 9 are dropped, and 11 is dropped
            // too if its timestamp is earlier; a symbol's first valid update is always accepted.
            if (_seen.TryGetValue(symbol, out var previous) && (sequence <= previous.Sequence || snapshot.ObservedAt < previous.ObservedAt)) return null;
            _seen[symbol] = (sequence, snapshot.ObservedAt);
            return (symbol, snapshot);
        }
    }

    private static async Task<JsonDocument> ReceiveAsync(ClientWebSocket socket, MemoryStream message, byte[] buffer, CancellationToken token)
    {
        // Clears earlier content while keeping the allocated capacity.
        message.SetLength(0);
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("KuCoin 已关闭盘口连接。");
            // Binary frames and messages over 131072 bytes in total are rejected.
            if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 131072)
                throw new InvalidDataException("KuCoin 盘口消息格式无效。");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // The document reads the stream's buffer directly without copying, so it must be disposed
        // before the next receive overwrites that buffer.
        return JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
    }

    /// <summary>
    /// Each payload is sent as a single complete text frame.
    /// </summary>
    private static ValueTask SendAsync(ClientWebSocket socket, object payload, CancellationToken token)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload).AsMemory(), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Numbers come back as their raw text; a missing, null or boolean value, or a non-object row,
    /// gives "".
    /// </summary>
    private static string Text(JsonElement row, string name)
        => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out JsonElement value) &&
           value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";

    /// <summary>
    /// A missing or unparseable value gives 0, which the positivity checks in ParseBook reject.
    /// </summary>
    private static decimal Number(JsonElement row, string name)
        => decimal.TryParse(Text(row, name), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ? value : 0;
}

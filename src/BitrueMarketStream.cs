/*
 * Streams public perpetual-futures market data over WebSocket connections, each carrying at most a
 * fixed number of symbol subscriptions, and passes each accepted update to a callback supplied by
 * the caller. ReadBooksAsync feeds top-of-book snapshots until cancelled, while ReadOverviewAsync
 * gathers one ticker row per catalog symbol within a bounded window. Both go through ReadAsync,
 * which splits the symbols into groups, and ReadWithRetryAsync reconnects a group after any
 * failure. ReadGroupAsync estimates the exchange clock offset, subscribes, answers pings, unpacks
 * binary frames and drops stale or out-of-order ticks before publishing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json;

namespace bianokxnew;

internal static class BitrueMarketStream
{
    /// <summary>
    /// Caps both the reassembled message and its decompressed form, so one oversized message fails
    /// the connection instead of growing memory.
    /// </summary>
    private const int FrameLimit = 128 * 1024;
    private const int SymbolsPerConnection = 70;
    private static readonly Uri Address = new("wss://fmarket-ws.bitrue.com/kline-api/ws");

    /// <summary>
    /// Runs until the token is cancelled, because each group keeps reconnecting. A crossed or empty
    /// book reaches the callback as a default PositionBook, stamped with the exchange time.
    /// </summary>
    internal static Task ReadBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish, CancellationToken token) =>
        ReadAsync(symbols, "depth_step0", (symbol, tick, observed) => publish(symbol, new MarketBookSnapshot(ParseBook(tick), observed)), token);

    /// <summary>
    /// Returns whatever rows arrived before the window closed. An empty catalog starts no
    /// connections and returns an empty array.
    /// </summary>
    internal static async Task<PublicFuturesRow[]> ReadOverviewAsync(CancellationToken token)
    {
        Dictionary<string, decimal> catalog = await PublicFuturesMarkets.ReadBitrueContractCatalogAsync(token);
        // Concurrent because callbacks from several connection groups can write at the same time.
        ConcurrentDictionary<string, PublicFuturesRow> rows = new(StringComparer.Ordinal);
        using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(token);
        window.CancelAfter(TimeSpan.FromSeconds(9));
        try
        {
            await ReadAsync(catalog.Keys.ToArray(), "ticker", (symbol, tick, _) =>
            {
                // A missing or unparseable close or volume fails these patterns, so the tick is
                // skipped.
                if (Number(Field(tick, "close")) is not > 0m || Number(Field(tick, "vol")) is not >= 0m)
                    return;
                decimal? high = Number(Field(tick, "high"));
                decimal? low = Number(Field(tick, "low"));
                // Comparisons with a null value are false, so high and low are reported only when
                // both parse, low is positive and they are not inverted.
                bool range = low > 0m && high >= low;
                // The last argument is volume × catalog value × close. For example, 10 × 0.01 ×
                // 50000 gives 500.
                rows[symbol] = new PublicFuturesRow("Bitrue", symbol, Number(Field(tick, "close"))!.Value,
                    range ? high : null, range ? low : null,
                    Number(Field(tick, "vol"))!.Value * catalog[symbol] * Number(Field(tick, "close"))!.Value);
                // Once every catalog symbol has a row, the window is cancelled early instead of
                // waiting out the timeout.
                if (rows.Count == catalog.Count)
                    window.Cancel();
            }, window.Token);
        }
        catch (OperationCanceledException) when (window.IsCancellationRequested && !token.IsCancellationRequested)
        {
        }
        // The filter above swallows only cancellation caused by the window. Cancellation of the
        // caller's token is re-raised here.
        token.ThrowIfCancellationRequested();
        if (rows.IsEmpty && catalog.Count > 0)
            throw new InvalidDataException("Bitrue 未收到任何永续行情快照。");
        return [.. rows.Values];
    }

    /// <summary>
    /// All groups run at once. A failure in one group never ends the task, because each group
    /// retries internally.
    /// </summary>
    private static Task ReadAsync(string[] symbols, string suffix,
        Action<string, JsonElement, DateTimeOffset> publish, CancellationToken token) =>
        Task.WhenAll(symbols.Chunk(SymbolsPerConnection).Select(group => ReadWithRetryAsync(group, suffix, publish, token)));

    private static async Task ReadWithRetryAsync(string[] symbols, string suffix,
        Action<string, JsonElement, DateTimeOffset> publish, CancellationToken token)
    {
        // Only cancellation ends the loop. Errors, including a subscription rejection, are logged
        // and followed by a one-second pause before reconnecting.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await ReadGroupAsync(symbols, suffix, publish, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                StartupLog.Event("bitrue_market_retry", new { suffix, symbols = symbols.Length, error = StartupLog.Safe(ex.Message) });
            }
            // If the token is cancelled during the pause, Task.Delay throws
            // OperationCanceledException, which leaves this method.
            if (!token.IsCancellationRequested)
                await Task.Delay(1_000, token).ConfigureAwait(false);
        }
    }

    private static async Task ReadGroupAsync(string[] symbols, string suffix, Action<string, JsonElement, DateTimeOffset> publish, CancellationToken token)
    {
        // Maps each channel name back to its symbol so incoming messages can be routed.
        Dictionary<string, string> channels = symbols.ToDictionary(symbol => Channel(symbol, suffix), StringComparer.Ordinal);
        // Latest accepted exchange time per symbol, used to drop ticks older than one already
        // published.
        Dictionary<string, DateTimeOffset> latest = new(StringComparer.Ordinal);
        using ClientWebSocket socket = new();
        socket.Options.CollectHttpResponseDetails = true;
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);

        ValueTask Send<T>(T payload) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload).AsMemory(), WebSocketMessageType.Text, true, deadline.Token);

        // This first deadline covers connecting and sending the subscriptions. It is pushed
        // forward before each receive.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        DateTimeOffset sent = DateTimeOffset.UtcNow;
        await socket.ConnectAsync(Address, deadline.Token).ConfigureAwait(false);
        DateTimeOffset received = DateTimeOffset.UtcNow;
        string? exchangeDate = socket.HttpResponseHeaders?.FirstOrDefault(header => header.Key.Equals("Date", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault();
        // The Date header is parsed as RFC 1123. It counts as a clock only when the handshake took
        // at most two seconds, which limits the error from round-trip time.
        bool hasClock = DateTimeOffset.TryParseExact(exchangeDate, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset serverTime) && received - sent <= TimeSpan.FromSeconds(2);
        TimeSpan offset = hasClock ? MarketExchangeClock.Offset(serverTime, sent, received) : TimeSpan.Zero;
        foreach (string channel in channels.Keys)
            await Send(new { @event = "sub", @params = new { channel, cb_id = "" } }).ConfigureAwait(false);
        byte[] buffer = new byte[8192];
        using MemoryStream frame = new();
        using MemoryStream unpacked = new();
        while (true)
        {
            frame.SetLength(0);
            ValueWebSocketReceiveResult result;
            do
            {
                // Resetting the timer on every read makes this an idle timeout: five seconds with
                // no data cancels the connection.
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                result = await socket.ReceiveAsync(buffer.AsMemory(), deadline.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new IOException("Bitrue 已关闭行情连接。");
                if (frame.Length + result.Count > FrameLimit)
                    throw new InvalidDataException("Bitrue 行情消息超长。");
                frame.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // Uses the stream's own buffer without copying. The view is valid only until the frame
            // is reset on the next pass.
            ReadOnlyMemory<byte> payload = frame.GetBuffer().AsMemory(0, (int)frame.Length);
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                frame.Position = 0;
                unpacked.SetLength(0);
                // Binary messages are gzip data. The frame stream is left open because it is
                // reused for the next message.
                using (GZipStream gzip = new(frame, CompressionMode.Decompress, true))
                {
                    int read;
                    while ((read = await gzip.ReadAsync(buffer.AsMemory(), deadline.Token).ConfigureAwait(false)) > 0)
                    {
                        if (unpacked.Length + read > FrameLimit)
                            throw new InvalidDataException("Bitrue 解压行情消息超长。");
                        unpacked.Write(buffer, 0, read);
                    }
                }
                payload = unpacked.GetBuffer().AsMemory(0, (int)unpacked.Length);
            }
            using JsonDocument frameDocument = JsonDocument.Parse(payload);
            JsonElement root = frameDocument.RootElement;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            JsonElement ping = Field(root, "ping");
            if (ping.ValueKind == JsonValueKind.Number && ping.TryGetInt64(out long pingMs))
            {
                await Send(new { pong = pingMs }).ConfigureAwait(false);
                // Used only when the header gave no clock. The bound keeps FromUnixTimeSeconds in
                // range. The value is read as Unix seconds plus half a second, and the difference
                // from now is accepted if it is within 30 seconds.
                if (!hasClock && pingMs > 0 && pingMs < DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                {
                    TimeSpan candidate = DateTimeOffset.FromUnixTimeSeconds(pingMs).AddMilliseconds(500) - now;
                    if (candidate.Duration() <= TimeSpan.FromSeconds(30))
                    {
                        offset = candidate;
                        hasClock = true;
                    }
                }
                continue;
            }
            // A rejection throws, so the retry loop logs it and resubscribes on a new connection.
            if (Field(root, "status").ToString() == "error")
                throw new InvalidDataException("Bitrue 拒绝订阅行情。");
            if (Field(root, "status").ToString() != "ok" ||
                !channels.TryGetValue(Field(root, "channel").ToString(), out string? symbol))
                continue;
            JsonElement tick = Field(root, "tick");
            if (tick.ValueKind != JsonValueKind.Object)
                continue;
            DateTimeOffset? timestamp = MarketExchangeClock.FromUnixMilliseconds(Field(root, "ts").ToString());
            if (timestamp is null)
                continue;
            // Removing the offset moves the exchange timestamp onto the local clock. Ticks more
            // than eight seconds old or two seconds ahead are dropped.
            DateTimeOffset exchangeTime = timestamp.Value - offset;
            if (exchangeTime < now.AddSeconds(-8) || exchangeTime > now.AddSeconds(2))
                continue;
            // Ticks with equal timestamps are still published. Only strictly older ones are
            // discarded.
            if (!latest.TryGetValue(symbol, out DateTimeOffset previous) || exchangeTime >= previous)
            {
                latest[symbol] = exchangeTime;
                publish(symbol, tick, exchangeTime);
            }
        }
    }

    /// <summary>
    /// Strips the leading "E-" and trailing "-USDT" and lowercases the middle. For example,
    /// E-BTC-USDT with suffix ticker gives market_e_btcusdt_ticker.
    /// </summary>
    internal static string Channel(string symbol, string suffix) =>
        $"market_e_{symbol["E-".Length..^"-USDT".Length].ToLowerInvariant()}usdt_{suffix}";

    /// <summary>
    /// Returns the default book when either side is empty, the bid is not positive, or the ask is
    /// below the bid.
    /// </summary>
    internal static PositionBook ParseBook(JsonElement tick, string bidField = "buys")
    {
        decimal bid = Level(Field(tick, bidField));
        decimal ask = Level(Field(tick, "asks"));
        return bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default;
    }

    /// <summary>
    /// Reads the price of the first level, shaped as [price, size]. It yields zero unless the size
    /// parses as positive. A price that fails to parse also gives zero.
    /// </summary>
    private static decimal Level(JsonElement side)
    {
        if (side.ValueKind != JsonValueKind.Array || side.GetArrayLength() == 0)
            return 0m;
        JsonElement first = side[0];
        if (first.ValueKind == JsonValueKind.Array && first.GetArrayLength() >= 2 && Number(first[1]) is > 0)
            return Number(first[0]) ?? 0m;
        return 0m;
    }

    /// <summary>
    /// Returns a default element for non-objects and missing names, which callers treat as absent.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out JsonElement value) ? value : default;

    /// <summary>
    /// Parses via text, so numbers sent as JSON strings and exponent forms are also accepted.
    /// </summary>
    private static decimal? Number(JsonElement value) =>
        decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal amount) ? amount : null;
}

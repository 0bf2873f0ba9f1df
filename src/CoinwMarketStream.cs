/*
 * Streams CoinW futures depth messages over WebSockets and publishes the best bid and ask per
 * symbol. ReadBooksAsync filters the symbols and passes them to
 * LinearMarketBookStream.ReadGroupsAsync, which runs ReadGroupAsync once for each group. Each
 * group opens its own socket, estimates the server clock offset from the handshake Date header,
 * and sends subscriptions in the background while the receive loop parses books. Subscription
 * sends from every group share a static gate and timestamp, so they are spaced at least 250 ms
 * apart across the process.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace bianokxnew;

internal static class CoinwMarketStream
{
    /// <summary>
    /// Stopwatch timestamp of the latest subscription send; it is read and written only while
    /// SubscriptionGate is held.
    /// </summary>
    private static long _lastSubscription;
    private static readonly Uri Address = new("wss://ws.futurescw.com/perpum");
    private static readonly SemaphoreSlim SubscriptionGate = new(1);
    private const string Suffix = "USDT";

    internal static Task ReadBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish, CancellationToken token)
        => ReadBooksAsync(symbols, publish, null, token);

    internal static Task ReadBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish, Action<int>? onSubscribed, CancellationToken token)
    {
        // Keeps symbols for which BaseAsset returns non-null, then drops the four-character
        // suffix, so "BTCUSDT" becomes "BTC"; duplicates collapse in the set.
        HashSet<string> assets = symbols
            .Where(symbol => PublicFuturesMarkets.BaseAsset(new PerpetualInstrument("CoinW", symbol)) != null)
            .Select(symbol => symbol[..^Suffix.Length])
            .ToHashSet(StringComparer.Ordinal);
        if (assets.Count == 0) throw new InvalidDataException("没有可订阅的 CoinW USDT 永续合约。");
        // Shared by all groups; Interlocked gives each completed subscription a distinct running
        // total, such as 1, 2, 3.
        int subscribed = 0;
        return LinearMarketBookStream.ReadGroupsAsync(assets.ToArray(), 45, (group, stop) => ReadGroupAsync(
                group, publish, () => onSubscribed?.Invoke(Interlocked.Increment(ref subscribed)), stop), token);
    }

    private static async Task ReadGroupAsync(string[] group, Action<string, MarketBookSnapshot> publish,
        Action onSubscribed, CancellationToken token)
    {
        HashSet<string> assets = group.ToHashSet(StringComparer.Ordinal);
        using ClientWebSocket socket = new();
        // Without this, HttpResponseHeaders stays empty and the Date-based offset falls back to
        // zero.
        socket.Options.CollectHttpResponseDetails = true;
        using CancellationTokenSource stopped = CancellationTokenSource.CreateLinkedTokenSource(token);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token);
        // The connect must finish within 8 seconds; the same source later serves as the receive
        // idle timer.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        DateTimeOffset requestedAt = DateTimeOffset.UtcNow;
        await socket.ConnectAsync(Address, deadline.Token);
        DateTimeOffset receivedAt = DateTimeOffset.UtcNow;
        string? dateHeader = socket.HttpResponseHeaders?.FirstOrDefault(
            header => header.Key.Equals("Date", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault();
        // Parses an RFC 1123 Date header; a missing or malformed header leaves the offset at zero.
        TimeSpan offset = DateTimeOffset.TryParseExact(
            dateHeader, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset serverTime)
            ? MarketExchangeClock.Offset(serverTime, requestedAt, receivedAt) : TimeSpan.Zero;
        // Not awaited here, so replies can be read while requests are still going out; a failed
        // send cancels stopped, which also ends the receive.
        Task subscriptions = SubscribeAsync(socket, group, onSubscribed, stopped);
        Dictionary<string, DateTimeOffset> seenAt = new(StringComparer.Ordinal);
        byte[] buffer = new byte[8 * 1024];
        using MemoryStream message = new();
        try
        {
            for (;;)
            {
                // The timer is re-armed only when a new message starts, so all fragments of one
                // message must arrive within 18 seconds.
                if (message.Length == 0) deadline.CancelAfter(TimeSpan.FromSeconds(18));
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), deadline.Token);
                if (result.MessageType == WebSocketMessageType.Close) throw new IOException("CoinW 已关闭盘口连接。");
                if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 128 * 1024)
                    throw new InvalidDataException("CoinW 盘口消息格式无效。");
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                using JsonDocument document = JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
                (string Symbol, MarketBookSnapshot Book)? parsed = ParseBook(document.RootElement, assets, DateTimeOffset.UtcNow, offset);
                // Publishes the first book for a symbol, or one no older than the last published;
                // equal times pass.
                if (parsed is { } item && (!seenAt.TryGetValue(item.Symbol, out DateTimeOffset observedAt)
                    || item.Book.ObservedAt >= observedAt)) { seenAt[item.Symbol] = item.Book.ObservedAt; publish(item.Symbol, item.Book); }
                message.SetLength(0);
            }
        }
        catch (Exception error)
        {
            // Stops the subscription task and waits for it before rethrowing the original error
            // with its stack trace; its expected cancellation is swallowed.
            await stopped.CancelAsync();
            try
            {
                await subscriptions;
            }
            catch (OperationCanceledException) when (stopped.IsCancellationRequested) { }
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    internal static (string Symbol, MarketBookSnapshot Book)? ParseBook(JsonElement root,
        IReadOnlySet<string> assets, DateTimeOffset now, TimeSpan offset)
    {
        if (Text(root, "biz") != "futures" || Text(root, "type") != "depth") return null;
        string pair = Text(root, "pairCode").ToUpperInvariant();
        JsonElement book = Field(root, "data"), bids = Field(book, "bids"), asks = Field(book, "asks");
        if (!assets.Contains(pair) || !string.Equals(Text(book, "n"), pair, StringComparison.OrdinalIgnoreCase)
            || bids.ValueKind != JsonValueKind.Array || asks.ValueKind != JsonValueKind.Array) return null;
        DateTimeOffset? exchangeTime = MarketExchangeClock.FromUnixMilliseconds(Text(book, "t"))
            ?? MarketExchangeClock.FromUnixMilliseconds(Text(root, "ts"));
        if (exchangeTime is not { } observedAt) return null;
        // Worked example: now 12:00:00, offset +1 s, exchange time 12:00:03 gives -2 s, which is
        // still accepted; the window is -2 s to 5 s inclusive.
        TimeSpan ageAndSkew = now + offset - observedAt;
        if (ageAndSkew > TimeSpan.FromSeconds(5) || ageAndSkew < TimeSpan.FromSeconds(-2)) return null;
        decimal bid = Best(bids, true), ask = Best(asks, false);
        // The time is moved onto the local clock by subtracting the offset; a zero bid or crossed
        // book yields a default PositionBook.
        var value = (pair + Suffix,
            new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default, observedAt - offset));
        return value;
    }

    /// <summary>
    /// Keeps the highest bid or lowest ask among levels whose "p" and "m" both parse as positive;
    /// returns 0 when no level qualifies.
    /// </summary>
    private static decimal Best(JsonElement levels, bool bid)
    {
        decimal best = 0m;
        foreach (JsonElement level in levels.EnumerateArray())
        {
            if (Decimal("p", out decimal price) && Decimal("m", out _) && (best == 0m || (bid ? price > best : price < best))) best = price;

            bool Decimal(string name, out decimal value)
                => decimal.TryParse(Text(level, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0m;
        }
        return best;
    }

    private static JsonElement Field(JsonElement source, string name)
        => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(name, out JsonElement value) ? value : default;

    private static string Text(JsonElement source, string name)
    {
        JsonElement value = Field(source, name);
        // Missing fields and other value kinds become "", so later comparisons and parses fail
        // quietly instead of throwing.
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
    }

    private static async Task SubscribeAsync(ClientWebSocket socket, string[] group, Action onSubscribed, CancellationTokenSource stopped)
    {
        try
        {
            foreach (string symbol in group)
            {
                byte[] request = JsonSerializer.SerializeToUtf8Bytes(new { action = "sub", data = new { biz = "futures", type = "depth", pairCode = symbol } });
                await SubscriptionGate.WaitAsync(stopped.Token);
                try
                {
                    // On the first call, the elapsed time since timestamp zero is large, so there
                    // is no delay.
                    TimeSpan wait = TimeSpan.FromMilliseconds(250) - Stopwatch.GetElapsedTime(_lastSubscription);
                    if (wait > TimeSpan.Zero) await Task.Delay(wait, stopped.Token);
                    await socket.SendAsync(request.AsMemory(), WebSocketMessageType.Text, true, stopped.Token);
                    // Taken after the send completes, so the 250 ms gap is measured from the end
                    // of the previous send.
                    _lastSubscription = Stopwatch.GetTimestamp();
                }
                finally { SubscriptionGate.Release(); }
                onSubscribed();
            }
        }
        catch
        {
            // Cancels the receive loop as well, so one failed send ends the whole group.
            await stopped.CancelAsync();
            throw;
        }
    }
}

/*
 * Opens WebSocket connections to perpetual-futures venues, subscribes to their best bid/ask feeds,
 * keeps each connection alive and passes every received message to BookMessages or a
 * venue-specific parser, which publish (symbol, MarketBookSnapshot) through a caller callback.
 * Each Read*Async entry point picks an address, a clock source and a Protocol, and may spread
 * symbols over several sockets with ReadGroupsAsync. RunAsync connects, measures the exchange
 * clock offset, sends the subscriptions, starts KeepAliveAsync and receives until an error, a
 * silence timeout or cancellation ends it by throwing. The scan helpers run a stream for a few
 * seconds, keep one snapshot per symbol and, for some venues, fill gaps over REST.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace bianokxnew;

internal static partial class LinearMarketBookStream
{
    /// <summary>
    /// Channel and topic names shared by the subscription builders below and the checks in
    /// BookMessages; if one side changes without the other, every update fails its topic check.
    /// </summary>
    private const string GateChannel = "futures.book_ticker";
    private const string TickerPrefix = "tickers.";
    private const string TapbitTickerPrefix = "usdt/ticker.";
    private const string CryptoComTickerPrefix = "ticker.";
    private const string BitmartBookPrefix = "futures/bookticker:";
    private const string ToobitBookTopic = "bookTicker";
    private const string BackpackBookPrefix = "bookTicker.";
    private const string OrderlyBooksTopic = "bbos";
    private const string OrderlyBookSuffix = "@bbo";
    private const string BitgetChannel = "books1";
    private const string BitgetProduct = "USDT-FUTURES";
    private const string BitunixChannel = "depth_book1";
    private const string XtDepthPrefix = "depth@";
    /// <summary>
    /// Subscriptions append ",100ms" after this, while the XT replies checked in ReadXt echo only
    /// depth@&lt;symbol&gt;,5.
    /// </summary>
    private const string XtDepthLevels = ",5";
    /// <summary>
    /// Base of the Extended stream; ReadExtendedAsync appends an optional market segment and
    /// depth=1.
    /// </summary>
    private const string ExtendedBookStream = "wss://api.starknet.extended.exchange/stream.extended.exchange/v1/orderbooks";

    /// <summary>
    /// Raw text ping for the venues that answer with a bare pong frame, which RunAsync matches
    /// before JSON parsing.
    /// </summary>
    private static readonly byte[] TextPing = "ping"u8.ToArray();

    /// <summary>
    /// Shared client for clock-offset requests, limited to 4 s per call.
    /// </summary>
    private static readonly HttpClient ClockClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };
    private static readonly Uri BybitSocket = new("wss://stream.bybit.com/v5/public/linear");
    private static readonly Uri ZoomexSocket = new("wss://stream.zoomex.com/v5/public/linear");
    private static readonly Uri GateSocket = new("wss://fx-ws.gateio.ws/v4/ws/usdt");
    private static readonly Uri BitgetSocket = new("wss://ws.bitget.com/v2/ws/public");
    private static readonly Uri MexcSocket = new("wss://contract.mexc.com/edge");
    private static readonly Uri BydfiSocket = new("wss://futures.bydfi.com/edge");
    private static readonly Uri BitunixSocket = new("wss://fapi.bitunix.com/public/");
    private static readonly Uri PhemexSocket = new("wss://ws.phemex.com");
    private static readonly Uri DeribitSocket = new("wss://www.deribit.com/ws/api/v2");
    private static readonly Uri KrakenSocket = new("wss://uws.kraken.com/v2/public");
    private static readonly Uri CryptoComSocket = new("wss://stream.crypto.com/exchange/v1/market");
    private static readonly Uri BitmartSocket = new("wss://openapi-ws-v2.bitmart.com/api?protocol=1.1");
    private static readonly Uri WhitebitSocket = new("wss://api.whitebit.com/ws");
    private static readonly Uri ToobitSocket = new("wss://stream.toobit.com/quote/ws/v1");
    private static readonly Uri XtSocket = new("wss://fstream.xt.com/ws/market");
    private static readonly Uri DeepcoinSocket = new("wss://stream.deepcoin.com/streamlet/trade/public/swap?platform=api");
    private static readonly Uri BackpackSocket = new("wss://ws.backpack.exchange/");
    private static readonly Uri OrderlySocket = new("wss://ws-evm.orderly.org/ws/stream/OqdphuyCtYWxwzhxyLLjOWNdFP7sQt8RPWzmb5xY");
    private static readonly Uri HyperliquidSocket = new("wss://api.hyperliquid.xyz/ws");
    private static readonly Uri PacificaSocket = new("wss://ws.pacifica.fi/ws");
    private static readonly Uri LBankSocket = new("wss://openapi.lbank.com/wss/openapi/public");
    private static readonly Uri TapbitSocket = new("wss://ws-openapi.tapbit.com/stream/ws");
    private static readonly Uri OrangexSocket = new("wss://api.orangex.com/ws/api/v1");
    /// <summary>
    /// Start times, in Stopwatch ticks, of recent OrangeX connections across the process, guarded
    /// by locking the queue itself; ReadOrangexAsync keeps at most 5 within any rolling minute.
    /// </summary>
    private static readonly Queue<long> OrangexConnections = [];
    private static readonly Uri BitfinexSocket = new("wss://api-pub.bitfinex.com/ws/2");
    private static readonly Uri LighterSocket = new("wss://mainnet.zklighter.elliot.ai/stream");
    private static readonly Uri ParadexSocket = new("wss://ws.api.prod.paradex.trade/v1?sbeSchemaId=1&sbeSchemaVersion=3");
    private static readonly Uri DydxSocket = new("wss://indexer.dydx.trade/v4/ws");

    /// <summary>
    /// Single-socket entry points pass a REST address whose Date header is used only when the
    /// WebSocket handshake gives no usable date.
    /// </summary>
    internal static Task ReadBybitAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(BybitSocket, "https://api.bybit.com/v5/market/time", Protocol.Bybit, symbols, publish, token);

    /// <summary>
    /// Zoomex uses the same message format as Bybit, so it runs as Protocol.Bybit.
    /// </summary>
    internal static Task ReadZoomexAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(ZoomexSocket, "https://openapi.zoomex.com/cloud/trade/v3/market/time", Protocol.Bybit, symbols, publish, token);

    internal static Task ReadGateAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(GateSocket, "https://api.gateio.ws/api/v4/spot/time", Protocol.Gate, symbols, publish, token);

    internal static Task ReadBitgetAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(BitgetSocket, "https://api.bitget.com/api/v2/public/time", Protocol.Bitget, symbols, publish, token);

    internal static Task ReadMexcAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(MexcSocket, "https://api.mexc.com/api/v1/contract/ping", Protocol.Mexc, symbols, publish, token);

    internal static Task ReadBydfiAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(BydfiSocket, "https://api.bydfi.com/api/v1/contract/ping", Protocol.Bydfi, symbols, publish, token);

    /// <summary>
    /// Up to 80 symbols share one socket. Their streams are named in the combined-stream address,
    /// so RunAsync sends no subscription for Aster.
    /// </summary>
    internal static Task ReadAsterAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 80, (group, stopped) =>
        {
            var streams = string.Join('/', group.Select(symbol => symbol.ToLowerInvariant() + "@bookTicker"));
            return RunAsync(new Uri("wss://fstream.asterdex.com/stream?streams=" + streams), "https://fapi.asterdex.com/fapi/v3/time", Protocol.Aster, group, publish, stopped);
        }, token);

    /// <summary>
    /// Up to 240 symbols per socket, all on the same address.
    /// </summary>
    internal static Task ReadBitunixAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 240, (group, stopped) =>
            RunAsync(BitunixSocket, "https://fapi.bitunix.com/api/v1/futures/market/tickers?symbols=BTCUSDT", Protocol.Bitunix, group, publish, stopped), token);

    internal static Task ReadPhemexAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(PhemexSocket, "https://api.phemex.com/public/time", Protocol.Phemex, symbols, publish, token);

    internal static Task ReadDeribitAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(DeribitSocket, "https://www.deribit.com/api/v2/public/get_time", Protocol.Deribit, symbols, publish, token);

    internal static Task ReadKrakenAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(KrakenSocket, "https://futures.kraken.com/derivatives/api/v3/tickers/PF_XBTUSD", Protocol.Kraken, symbols, publish, token);

    /// <summary>
    /// Up to 400 symbols per socket.
    /// </summary>
    internal static Task ReadCryptoComAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 400, (group, stopped) =>
            RunAsync(CryptoComSocket, "https://api.crypto.com/exchange/v1/public/get-tickers?instrument_name=BTCUSD-PERP", Protocol.CryptoCom, group, publish, stopped), token);

    /// <summary>
    /// No time URL: when the handshake gives no date, the offset falls back to zero.
    /// </summary>
    internal static Task ReadBitmartAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 80, (group, stopped) =>
            RunAsync(BitmartSocket, null, Protocol.Bitmart, group, publish, stopped), token);

    internal static Task ReadWhitebitAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(WhitebitSocket, "https://whitebit.com/api/v4/public/time", Protocol.Whitebit, symbols, publish, token);

    internal static Task ReadToobitAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(ToobitSocket, "https://api.toobit.com/api/v1/time", Protocol.Toobit, symbols, publish, token);

    /// <summary>
    /// No time URL here either, so the offset is taken from the handshake or left at zero.
    /// </summary>
    internal static Task ReadXtAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(XtSocket, null, Protocol.Xt, symbols, publish, token);

    /// <summary>
    /// Only symbols accepted by the pair configuration are subscribed; the others never reach the
    /// socket.
    /// </summary>
    internal static Task ReadDeepcoinAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(DeepcoinSocket, "https://api.deepcoin.com/deepcoin/market/time", Protocol.Deepcoin,
            [.. symbols.Where(symbol => PerpetualPairConfiguration.Supports(new PerpetualInstrument("Deepcoin", symbol)))], publish, token);

    internal static Task ReadBackpackAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(BackpackSocket, null, Protocol.Backpack, symbols, publish, token);

    internal static Task ReadOrderlyAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(OrderlySocket, null, Protocol.Orderly, symbols, publish, token);

    internal static Task ReadHyperliquidAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(HyperliquidSocket, null, Protocol.Hyperliquid, symbols, publish, token);

    /// <summary>
    /// Up to 30 symbols per socket, each subscribed by its own message.
    /// </summary>
    internal static Task ReadDydxAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 30, (group, stopped) =>
            RunAsync(DydxSocket, null, Protocol.Dydx, group, publish, stopped), token);

    /// <summary>
    /// Up to 90 symbols per socket, sent in subscription messages of 30.
    /// </summary>
    internal static Task ReadLBankAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 90, (group, stopped) =>
            RunAsync(LBankSocket, null, Protocol.LBank, group, publish, stopped), token);

    internal static Task ReadTapbitAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        RunAsync(TapbitSocket, null, Protocol.Tapbit, symbols, publish, token);

    /// <summary>
    /// Collects one current book per requested symbol by racing a REST ticker read against a
    /// 4-second all-symbols stream.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadTapbitScanBooksAsync(
        string[] symbols,
        CancellationToken token)
    {
        if (symbols.Length == 0)
            return new Dictionary<string, MarketBookSnapshot>();
        // The REST read has its own 4-second limit, separate from the stream's timeout.
        using var restTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        restTimeout.CancelAfter(TimeSpan.FromSeconds(4));
        // Both sources start at once and are awaited together below.
        var rest = ReadWithFallbackAsync(() => PublicFuturesMarkets.ReadTickerMarketBooksAsync("Tapbit", restTimeout.Token));
        var streamed = ReadWithFallbackAsync(() => ReadSnapshotAsync(
            symbols,
            (requested, publish, stop) => RunAsync(TapbitSocket, null, Protocol.Tapbit, requested, publish, stop, tapbitAll: true),
            token,
            TimeSpan.FromSeconds(4),
            includeEmpty: true));
        // A failed source gives null instead of throwing, so one failure still leaves the other's
        // books.
        await Task.WhenAll(rest, streamed);
        token.ThrowIfCancellationRequested();
        var requestedSymbols = symbols.ToHashSet(StringComparer.Ordinal);
        var now = DateTimeOffset.UtcNow;
        // Both sources are merged, limited to requested symbols observed from 5 s before to 2 s
        // after now, and the newest entry per symbol wins. Zero-bid books are removed only after
        // that choice, so a newer empty stream book hides an older REST quote.
        return (streamed.Result?.AsEnumerable() ?? Array.Empty<KeyValuePair<string, MarketBookSnapshot>>())
            .Concat(rest.Result?.AsEnumerable() ?? Array.Empty<KeyValuePair<string, MarketBookSnapshot>>())
            .Where(item => requestedSymbols.Contains(item.Key) && item.Value.ObservedAt >= now.AddSeconds(-5) && item.Value.ObservedAt <= now.AddSeconds(2))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .Select(group => group.MaxBy(item => item.Value.ObservedAt))
            .Where(item => item.Value.Book.Bid > 0)
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);

        // Any failure becomes null while the caller's token is not cancelled; once the caller has
        // cancelled, the exception propagates.
        async Task<IReadOnlyDictionary<string, MarketBookSnapshot>?> ReadWithFallbackAsync(
            Func<Task<IReadOnlyDictionary<string, MarketBookSnapshot>>> read)
        {
            try
            {
                return await read();
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Waits for a free OrangeX connection slot, then runs a normal connection.
    /// </summary>
    internal static async Task ReadOrangexAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token)
    {
        // Rolling window used for counting connection starts.
        var window = TimeSpan.FromMinutes(1);
        while (true)
        {
            TimeSpan delay;
            lock (OrangexConnections)
            {
                // Checked inside the loop so a waiting caller stops once cancelled.
                token.ThrowIfCancellationRequested();
                // Drops start times older than one minute, oldest first.
                while (OrangexConnections.TryPeek(out var opened) && Stopwatch.GetElapsedTime(opened) >= window)
                    OrangexConnections.Dequeue();
                // With fewer than 5 starts in the last minute, a slot is taken and the loop exits;
                // otherwise the caller waits until the oldest start leaves the window, e.g. 15 s
                // when it started 45 s ago.
                if (OrangexConnections.Count < 5)
                {
                    OrangexConnections.Enqueue(Stopwatch.GetTimestamp());
                    break;
                }

                delay = window - Stopwatch.GetElapsedTime(OrangexConnections.Peek());
            }
            // The wait happens outside the lock, and the count is checked again afterwards because
            // other callers may have taken the slot.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, token);
        }
        await RunAsync(OrangexSocket, null, Protocol.OrangeX, symbols, publish, token);
    }

    internal static Task ReadBitfinexAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 25, (group, stopped) =>
            RunAsync(BitfinexSocket, null, Protocol.Bitfinex, group, publish, stopped), token);

    /// <summary>
    /// Runs one socket for all symbols with a 22 s cap. It stops early once the callback has been
    /// called as many times as there are symbols, and each call counts, including repeats for one
    /// symbol.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadBitfinexScanBooksAsync(
        string[] symbols,
        CancellationToken token)
    {
        var books = new ConcurrentDictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        var remaining = symbols.Length;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        stop.CancelAfter(TimeSpan.FromSeconds(22));
        try
        {
            await RunAsync(BitfinexSocket, null, Protocol.Bitfinex, symbols, (symbol, snapshot) =>
            {
                // Later updates overwrite earlier ones, so the latest book per symbol is returned.
                books[symbol] = snapshot;
                if (Interlocked.Decrement(ref remaining) == 0)
                    stop.Cancel();
            }, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested && !token.IsCancellationRequested)
        {
        }
        // The cap or the early stop is absorbed by the catch above, while the caller's own
        // cancellation still throws here.
        token.ThrowIfCancellationRequested();
        // Books with a zero bid are left out of the result.
        return books.Where(pair => pair.Value.Book.Bid > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Resolves symbols to market ids before connecting, because both the subscriptions and
    /// ReadLighter use the ids.
    /// </summary>
    internal static async Task ReadLighterAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token)
    {
        if (symbols.Length == 0)
            return;
        // Only symbols present in the returned map are subscribed, 60 per socket; an empty map
        // throws before any socket opens.
        var markets = await PublicFuturesMarkets.ReadLighterBookMarketsAsync(
            symbols.ToHashSet(StringComparer.Ordinal), token);
        if (markets.Count == 0)
            throw new InvalidDataException("Lighter 所选合约没有可用的永续盘口。");
        await ReadGroupsAsync([.. markets.Keys], 60, (group, stopped) =>
            RunAsync(LighterSocket, null, Protocol.Lighter, group, publish, stopped, markets), token);
    }

    internal static Task ReadParadexAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 12, (group, stopped) =>
            RunAsync(ParadexSocket, null, Protocol.Paradex, group, publish, stopped), token);

    /// <summary>
    /// Opens one Extended stream at depth 1 for all requested symbols.
    /// </summary>
    internal static Task ReadExtendedAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token)
    {
        if (symbols.Length == 0)
            return Task.CompletedTask;
        // With exactly one symbol, its escaped name is added as a path segment; with more, the
        // unfiltered stream is opened and BookMessages drops the markets that were not requested.
        var market = symbols.Length == 1 ? "/" + Uri.EscapeDataString(symbols[0]) : "";
        return RunAsync(new Uri(ExtendedBookStream +
            market + "?depth=1"), null, Protocol.Extended, symbols, publish, token);
    }

    internal static Task ReadPacificaAsync(
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        ReadGroupsAsync(symbols, 20, (group, stopped) =>
            RunAsync(PacificaSocket, null, Protocol.Pacifica, group, publish, stopped), token);

    /// <summary>
    /// Streams for 4 s, then fetches at most 20 missing symbols over REST, 5 at a time.
    /// </summary>
    internal static Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadPacificaScanBooksAsync(
        string[] symbols,
        CancellationToken token) =>
        ReadSnapshotWithFallbackAsync(
            symbols,
            ReadPacificaAsync,
            PacificaTradingVenue.ReadPublicBookAsync,
            limit: 20,
            batchSize: 5,
            token);

    /// <summary>
    /// Streams for 4 s, then fetches at most 80 missing symbols over REST, 12 at a time.
    /// </summary>
    internal static Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadParadexScanBooksAsync(
        string[] symbols,
        CancellationToken token) =>
        ReadSnapshotWithFallbackAsync(symbols, ReadParadexAsync, ParadexTradingVenue.ReadPublicBookAsync, 80, 12, token);

    /// <summary>
    /// Streams for 4 s, then fetches at most 24 missing symbols over REST, 6 at a time.
    /// </summary>
    internal static Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadBitrueScanBooksAsync(
        string[] symbols,
        CancellationToken token) =>
        ReadSnapshotWithFallbackAsync(
            symbols,
            BitrueMarketStream.ReadBooksAsync,
            PublicFuturesMarkets.ReadBitruePublicBookAsync,
            24,
            6,
            token);

    /// <summary>
    /// Fills the gaps left by a short stream with per-symbol REST reads under one shared deadline.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadSnapshotWithFallbackAsync(
        string[] symbols,
        Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task> stream,
        Func<string, CancellationToken, Task<MarketBookSnapshot>> readSnapshot,
        int limit,
        int batchSize,
        CancellationToken token)
    {
        // ReadSnapshotAsync drops zero-bid books by default, so those symbols count as missing and
        // are tried over REST.
        var books = new Dictionary<string, MarketBookSnapshot>(await ReadSnapshotAsync(symbols, stream, token,
            TimeSpan.FromSeconds(4)), StringComparer.Ordinal);
        using var remaining = CancellationTokenSource.CreateLinkedTokenSource(token);
        // All REST reads share 3 s; once that passes, no new batch starts and calls still running
        // are cancelled.
        remaining.CancelAfter(TimeSpan.FromSeconds(3));
        // Only the first limit missing symbols, in input order, are tried.
        var selected = symbols.Where(symbol => !books.ContainsKey(symbol)).Take(limit).ToArray();
        foreach (var batch in selected.Chunk(batchSize))
        {
            if (remaining.IsCancellationRequested)
                break;
            // A batch runs in parallel. Request, data, JSON or cancellation failures give null for
            // that symbol instead of failing the scan; e.g. 14 missing with limit 12 and batch
            // size 12 run one batch of 12, and the last 2 are never tried.
            var rows = await Task.WhenAll(batch.Select(async symbol =>
            {
                try
                {
                    return (symbol, await readSnapshot(symbol, remaining.Token));
                }
                catch (Exception exception) when (
                    exception is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException)
                {
                    return (symbol, (MarketBookSnapshot?)null);
                }
            }));
            foreach (var (symbol, snapshot) in rows)
            {
                // REST results are added even when their bid is 0, unlike streamed ones.
                if (snapshot is not null)
                    books.Add(symbol, snapshot);
            }
        }
        // The caller's cancellation wins over any partial result.
        token.ThrowIfCancellationRequested();
        return books;
    }

    /// <summary>
    /// Runs a stream until every requested symbol has published once or the timeout passes, then
    /// returns the latest book per symbol.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadSnapshotAsync(
        string[] symbols,
        Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task> read,
        CancellationToken token,
        TimeSpan? timeout = null,
        bool includeEmpty = false)
    {
        if (symbols.Length == 0)
            return new Dictionary<string, MarketBookSnapshot>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The default limit is 6 s.
        stop.CancelAfter(timeout ?? TimeSpan.FromSeconds(6));
        var books = new ConcurrentDictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        var remaining = symbols.Length;
        try
        {
            // The first book for a symbol counts it, and once every symbol has been seen the
            // stream is cancelled; later books only overwrite. E.g. for A, B, C receiving A, B, A,
            // C, the count goes 3 to 2 to 1, stays at 1 on the second A, and reaches 0 on C.
            await read(symbols, (symbol, book) =>
            {
                if (books.TryAdd(symbol, book))
                {
                    if (Interlocked.Decrement(ref remaining) == 0)
                        stop.Cancel();
                    return;
                }
                books[symbol] = book;
            }, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested && !token.IsCancellationRequested)
        {
        }
        // Stopping by timeout or completion is absorbed above; the caller's own cancellation still
        // throws here.
        token.ThrowIfCancellationRequested();
        // Zero-bid books are kept only when includeEmpty is set.
        return books.Where(pair => includeEmpty || pair.Value.Book.Bid > 0)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs one read per chunk of groupSize symbols, each concurrently under one linked token. The
    /// first chunk to fail cancels all the others, and awaiting Task.WhenAll rethrows a failure, so
    /// the venue stops as a whole.
    /// </summary>
    internal static async Task ReadGroupsAsync(
        string[] symbols,
        int groupSize,
        Func<string[], CancellationToken, Task> read,
        CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        await Task.WhenAll(symbols.Chunk(groupSize).Select(async group =>
        {
            try
            {
                await read(group, stop.Token);
            }
            catch
            {
                await stop.CancelAsync();
                throw;
            }
        }));
    }

    /// <summary>
    /// Runs one connection until it fails. It never returns normally and ends by throwing the
    /// receive-loop exception, a keep-alive exception or a cancellation.
    /// </summary>
    private static async Task RunAsync(
        Uri address,
        string? timeUrl,
        Protocol protocol,
        string[] symbols,
        Action<string, MarketBookSnapshot> publish,
        CancellationToken token,
        IReadOnlyDictionary<string, int>? lighterMarkets = null,
        bool tapbitAll = false)
    {
        using var socket = new ClientWebSocket();
        // Needed so the handshake response headers, Date among them, can be read below.
        socket.Options.CollectHttpResponseDetails = true;
        // WebSocket-level keep-alive every 20 s, separate from the application pings sent by
        // KeepAliveAsync.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        if (protocol == Protocol.Extended)
            socket.Options.SetRequestHeader("User-Agent", "Bianokx/1.0");
        if (protocol == Protocol.Gate)
            socket.Options.SetRequestHeader("X-Gate-Size-Decimal", "1");
        // Per-message deflate for Xt and Dydx, without client context takeover.
        if (protocol is Protocol.Xt or Protocol.Dydx)
            socket.Options.DangerousDeflateOptions = new WebSocketDeflateOptions { ClientContextTakeover = false };
        // Limits the connect to 12 s; the same source later bounds the subscriptions and each
        // receive, because CancelAfter is called on it again.
        using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        connectTimeout.CancelAfter(TimeSpan.FromSeconds(12));
        var requestedAt = DateTimeOffset.UtcNow;
        await socket.ConnectAsync(address, connectTimeout.Token);
        var receivedAt = DateTimeOffset.UtcNow;
        var responseDate = socket.HttpResponseHeaders?.FirstOrDefault(
            item => item.Key.Equals("Date", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault();
        // The handshake Date (RFC 1123, whole seconds) is used only when the handshake took at
        // most 2 s; otherwise the REST time URL is asked, and with no URL the offset is zero.
        var observed = DateTimeOffset.TryParseExact(responseDate, "r", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var serverDate) && receivedAt - requestedAt <= TimeSpan.FromSeconds(2);
        var offset = observed
            ? MarketExchangeClock.Offset(serverDate, requestedAt, receivedAt)
            : timeUrl is null ? TimeSpan.Zero : await ReadClockOffsetAsync(timeUrl, connectTimeout.Token);
        // Flags that select the ping, heartbeat and parser handling for this connection.
        var usesPing = protocol is Protocol.Mexc or Protocol.Bydfi;
        var usesBitunixPing = protocol == Protocol.Bitunix;
        var usesAsterPing = protocol == Protocol.Aster;
        var usesPhemexPing = protocol == Protocol.Phemex;
        var usesDeribitPing = protocol == Protocol.Deribit;
        var usesCryptoComHeartbeat = protocol == Protocol.CryptoCom;
        var usesBackpackPing = protocol == Protocol.Backpack;
        var usesOrderlyPing = protocol == Protocol.Orderly;
        var usesDydxPing = protocol == Protocol.Dydx;
        var usesExtendedPing = protocol == Protocol.Extended;
        var usesParadexPing = protocol == Protocol.Paradex;
        var usesLighterPing = protocol == Protocol.Lighter;
        var usesBitfinexHeartbeat = protocol == Protocol.Bitfinex;
        var usesLBankPing = protocol == Protocol.LBank;
        // CryptoCom waits one second after connecting before subscribing.
        if (usesCryptoComHeartbeat)
            await Task.Delay(TimeSpan.FromSeconds(1), connectTimeout.Token);
        // Mexc and Bydfi send one subscription per symbol with 20 ms pauses, so the deadline grows
        // by 25 ms per symbol; e.g. 200 symbols give 12 s + 5 s = 17 s.
        if (usesPing)
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(12) + TimeSpan.FromMilliseconds(symbols.Length * 25L));
        // Each array becomes one subscription message. Aster and Extended name their streams in
        // the address and send none, while Whitebit over 40 and Orderly over 8 symbols send a
        // single message with an empty group. The listed venues subscribe one symbol per message,
        // and Phemex sends one symbol-less message only when at least one symbol is requested,
        // leaving PhemexBookMessages to filter the rows.
        IEnumerable<string[]> groups = protocol switch
        {
            Protocol.Aster or Protocol.Extended => Array.Empty<string[]>(),
            Protocol.Whitebit when symbols.Length > 40 => [Array.Empty<string>()],
            Protocol.Orderly when symbols.Length > 8 => [Array.Empty<string>()],
            Protocol.Whitebit or Protocol.Orderly or Protocol.Mexc or Protocol.Deepcoin or Protocol.Hyperliquid or Protocol.Dydx or Protocol.Pacifica or Protocol.Paradex or Protocol.Lighter or Protocol.Bitfinex or Protocol.Bydfi => symbols.Chunk(1),
            Protocol.Phemex => [.. symbols.Take(1).Chunk(1)],
            Protocol.LBank => symbols.Chunk(30),
            // Tapbit 沿用现有行情入口参数；只有全品种扫描显式请求时才订阅全部交易对。
            Protocol.Tapbit => tapbitAll
                ? [new[] { "all" }]
                : symbols.Chunk(40),
            _ => symbols.Chunk(40)
        };
        var openedAt = DateTimeOffset.UtcNow;
        // A ping and a conf message go out before any subscription.
        if (usesBitfinexHeartbeat)
        {
            await SendAsync(socket, new { @event = "ping", cid = 1 }, connectTimeout.Token);
            await SendAsync(socket, new { @event = "conf", flags = 98304 }, connectTimeout.Token);
        }
        // LBank starts with a ping stamped with the connection time in milliseconds.
        if (usesLBankPing)
            await SendAsync(socket, new { action = "ping", ping = openedAt.ToUnixTimeMilliseconds() }, connectTimeout.Token);
        // Request ids start at 1 and advance only in the arms that use them, once per message.
        var subscriptionId = 1;
        // Start of subscribing; it is handed to the parser as the Lighter calibration start when
        // the handshake gave no date.
        var subscriptionBatchStartedAt = DateTimeOffset.UtcNow;
        foreach (var group in groups)
        {
            // Builds one group's subscription as an anonymous object, which SendAsync serializes
            // with @event and @params written as event and params. Single-symbol shapes read
            // group[0] and so rely on the one-per-message grouping above. Deepcoin strips the
            // -USDT-SWAP suffix, e.g. ETH-USDT-SWAP gives DeepCoin_ETHUSDT, and Lighter takes the
            // market id from lighterMarkets.
            object message = protocol switch
            {
                Protocol.Gate => new
                {
                    time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    channel = GateChannel,
                    @event = "subscribe",
                    payload = group
                },
                Protocol.Bitget => new
                {
                    op = "subscribe",
                    args = group.Select(symbol => new
                    {
                        instType = BitgetProduct,
                        channel = BitgetChannel,
                        instId = symbol
                    }).ToArray()
                },
                Protocol.Mexc or Protocol.Bydfi => new
                {
                    method = "sub.ticker",
                    param = new { symbol = group[0] },
                    gzip = false
                },
                Protocol.Bitunix => new
                {
                    op = "subscribe",
                    args = group.Select(symbol => new { symbol, ch = BitunixChannel }).ToArray()
                },
                Protocol.Phemex => new
                {
                    id = 1,
                    method = "perp_market24h_pack_p.subscribe",
                    @params = Array.Empty<string>()
                },
                Protocol.Deribit => new
                {
                    jsonrpc = "2.0",
                    id = subscriptionId++,
                    method = "public/subscribe",
                    @params = new { channels = group.Select(symbol => "quote." + symbol).ToArray() }
                },
                Protocol.Kraken => new
                {
                    method = "subscribe",
                    req_id = subscriptionId++,
                    @params = new { channel = "ticker", @event_trigger = "derivatives", symbol = group }
                },
                Protocol.CryptoCom => new
                {
                    id = subscriptionId++,
                    method = "subscribe",
                    nonce = (DateTimeOffset.UtcNow + offset).ToUnixTimeMilliseconds(),
                    @params = new { channels = group.Select(symbol => CryptoComTickerPrefix + symbol).ToArray() }
                },
                Protocol.Bitmart => new
                {
                    action = "subscribe",
                    args = group.Select(symbol => BitmartBookPrefix + symbol).ToArray()
                },
                Protocol.Whitebit => new
                {
                    id = subscriptionId++,
                    method = "bookTicker_subscribe",
                    @params = group
                },
                Protocol.Toobit => new
                {
                    symbol = string.Join(',', group),
                    topic = ToobitBookTopic,
                    @event = "sub"
                },
                Protocol.Xt => new
                {
                    method = "SUBSCRIBE",
                    id = subscriptionId++.ToString(CultureInfo.InvariantCulture),
                    @params = group.Select(symbol => XtDepthPrefix + symbol.ToLowerInvariant() + XtDepthLevels + ",100ms").ToArray()
                },
                Protocol.Deepcoin => new
                {
                    SendTopicAction = new
                    {
                        Action = "1",
                        TopicID = "7",
                        LocalNo = subscriptionId++,
                        ResumeNo = -2,
                        FilterValue = "DeepCoin_" + group[0][..^"-USDT-SWAP".Length] + "USDT"
                    }
                },
                Protocol.Backpack => new
                {
                    method = "SUBSCRIBE",
                    id = subscriptionId++.ToString(CultureInfo.InvariantCulture),
                    @params = group.Select(symbol => BackpackBookPrefix + symbol).ToArray()
                },
                Protocol.Orderly => new
                {
                    id = subscriptionId++.ToString(CultureInfo.InvariantCulture),
                    @event = "subscribe",
                    topic = group.Length == 0 ? OrderlyBooksTopic : group[0] + OrderlyBookSuffix
                },
                Protocol.Hyperliquid => new
                {
                    method = "subscribe",
                    subscription = new { type = "bbo", coin = group[0] }
                },
                Protocol.Pacifica => new
                {
                    method = "subscribe",
                    @params = new { source = "bbo", symbol = group[0] }
                },
                Protocol.LBank => new
                {
                    action = "sub",
                    subscribe = new[]
                    {
                        new { method = "depth", type = "linear", data = new { instruments = group, depth = 25 } }
                    }
                },
                Protocol.Tapbit => new
                {
                    op = "subscribe",
                    args = group.Select(symbol => TapbitTickerPrefix + symbol).ToArray()
                },
                Protocol.OrangeX => new
                {
                    jsonrpc = "2.0",
                    id = subscriptionId++,
                    method = "/public/subscribe",
                    @params = new { channels = group.Select(symbol => CryptoComTickerPrefix + symbol + ".raw").ToArray() }
                },
                Protocol.Bitfinex => new
                {
                    @event = "subscribe",
                    channel = "book",
                    symbol = "t" + group[0],
                    prec = "P0",
                    freq = "F0",
                    len = "1"
                },
                Protocol.Lighter => new
                {
                    type = "subscribe",
                    channel = "ticker/" + lighterMarkets![group[0]]
                                            .ToString(CultureInfo.InvariantCulture)
                },
                Protocol.Paradex => new
                {
                    jsonrpc = "2.0",
                    method = "subscribe",
                    id = subscriptionId++,
                    @params = new { channel = "bbo." + group[0] }
                },
                Protocol.Dydx => new
                {
                    type = "subscribe",
                    channel = "v4_orderbook",
                    id = group[0],
                    batched = true
                },
                _ => new
                {
                    op = "subscribe",
                    args = group.Select(symbol => TickerPrefix + symbol).ToArray()
                }
            };
            await SendAsync(socket, message, connectTimeout.Token);
            // Pauses between subscription messages: Bitget 125 ms, Bitunix 260 ms, Mexc and Bydfi
            // 20 ms.
            if (protocol == Protocol.Bitget)
                await Task.Delay(125, connectTimeout.Token);
            if (usesBitunixPing)
                await Task.Delay(260, connectTimeout.Token);
            if (usesPing)
                await Task.Delay(20, connectTimeout.Token);
            // Paradex pauses 110 ms except after the last message. After the n-th send
            // subscriptionId is n + 1, so with 12 symbols the twelfth send leaves 13 and no wait
            // follows.
            if (usesParadexPing && subscriptionId <= symbols.Length)
                await Task.Delay(110, connectTimeout.Token);
        }
        // Separate token used only to stop the keep-alive task once receiving ends.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Stopwatch time of the last recognised pong; the receive loop writes it and
        // KeepAliveAsync reads it through Volatile.
        long lastPong = 0;
        // These venues run no KeepAliveAsync timer. Lighter, Orderly and CryptoCom answer server
        // pings inside the loop below, and all of them still face the receive timeout.
        var keepAlive = usesOrderlyPing || usesLighterPing || usesParadexPing || protocol == Protocol.Backpack || usesAsterPing ||
            usesCryptoComHeartbeat || usesDydxPing || usesExtendedPing || usesBitfinexHeartbeat || protocol == Protocol.Tapbit ? Task.CompletedTask
            : KeepAliveAsync(socket, protocol, () => Volatile.Read(ref lastPong), stop.Token);
        // Seconds of silence allowed per receive: Aster 660, Backpack 150, Lighter 180, Paradex
        // 90, Phemex 15, and 35 otherwise. A longer gap cancels the receive and ends the
        // connection.
        var pingInterval = usesAsterPing ? 660 : usesBackpackPing ? 150 : usesLighterPing ? 180
            : usesParadexPing ? 90 : usesPhemexPing ? 15 : 35;
        var receiveTimeout = TimeSpan.FromSeconds(pingInterval);
        // The Lighter calibration start is passed only when the handshake gave no usable date;
        // otherwise the measured offset stays in use.
        var parser = new BookMessages(symbols, protocol, offset, lighterMarkets,
            usesLighterPing && !observed ? subscriptionBatchStartedAt : null);
        // Venues with their own message classes get an instance here, and each instance is
        // non-null only for its own protocol.
        var phemexParser = usesPhemexPing ? new PhemexBookMessages(symbols, offset) : null;
        var dydxParser = usesDydxPing ? new DydxBookMessages(symbols) : null;
        var paradexParser = usesParadexPing ? new ParadexBookMessages(symbols, offset) : null;
        var bitfinexParser = usesBitfinexHeartbeat
            ? new BitfinexBookMessages(symbols, offset, openedAt) : null;
        var lbankParser = usesLBankPing ? new LBankBookMessages(symbols, offset, openedAt) : null;
        Exception? failure = null;
        try
        {
            // An 8 KiB receive buffer; frames are appended to payload until EndOfMessage.
            var buffer = new byte[8192];
            using var payload = new MemoryStream();
            while (true)
            {
                // Resets the deadline before every receive, so the timeout measures silence
                // between frames and not the whole connection.
                connectTimeout.CancelAfter(receiveTimeout);
                var result = await socket.ReceiveAsync(buffer.AsMemory(), connectTimeout.Token);
                // A close frame from the server ends the connection with an IOException.
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new IOException("交易所已关闭盘口连接。");
                // Only text frames are accepted, plus binary frames for Paradex; a message that
                // would exceed 256 KiB in total also throws.
                if ((result.MessageType != WebSocketMessageType.Text &&
                    !(protocol == Protocol.Paradex && result.MessageType == WebSocketMessageType.Binary)) ||
                    payload.Length + result.Count > 256 * 1024)
                    throw new InvalidDataException("交易所盘口消息格式无效。");
                payload.Write(buffer, 0, result.Count);
                // A partial message waits for its remaining frames before any parsing.
                if (!result.EndOfMessage)
                    continue;
                try
                {
                    // Parses straight from the stream's buffer without copying; only the first
                    // Length bytes are valid.
                    var data = payload.GetBuffer().AsMemory(0, (int)payload.Length);
                    // Binary frames go to the Paradex parser. A bare pong frame from Bitget, Xt or
                    // Deepcoin is not JSON, so it is matched byte for byte before parsing, and
                    // everything else is parsed as JSON.
                    if (paradexParser is not null && result.MessageType == WebSocketMessageType.Binary)
                    {
                        if (paradexParser.Read(data.Span) is { } paradexUpdate)
                            publish(paradexUpdate.Symbol, paradexUpdate.Snapshot);
                    }
                    else if (protocol is Protocol.Bitget or Protocol.Xt or Protocol.Deepcoin && data.Span.SequenceEqual("pong"u8))
                        Volatile.Write(ref lastPong, Stopwatch.GetTimestamp());
                    else
                    {
                        // Invalid JSON throws JsonException, which ends the connection.
                        using var document = JsonDocument.Parse(data);
                        // A recognised pong reply only refreshes lastPong and skips any further
                        // parsing.
                        if (((usesPing || protocol is Protocol.Hyperliquid or Protocol.Pacifica) && BookMessages.IsChannelPong(document.RootElement)) ||
                            (usesBitunixPing && BookMessages.IsBitunixPong(document.RootElement)) ||
                            (usesPhemexPing && PhemexTradingVenue.Text(document.RootElement, "result") == "pong") ||
                            (usesDeribitPing && BookMessages.IsDeribitPong(document.RootElement)) ||
                            (protocol == Protocol.Kraken && BookMessages.IsKrakenPong(document.RootElement)) ||
                            (protocol == Protocol.Bitmart && BookMessages.IsBitmartPong(document.RootElement)) ||
                            (protocol == Protocol.Whitebit && BookMessages.IsWhitebitPong(document.RootElement)) ||
                            (protocol == Protocol.OrangeX && BookMessages.IsOrangexPong(document.RootElement)) ||
                            protocol == Protocol.Toobit && BookMessages.IsToobitPong(document.RootElement))
                        {
                            Volatile.Write(ref lastPong, Stopwatch.GetTimestamp());
                            continue;
                        }
                        // A Lighter server ping is answered with a pong message.
                        if (usesLighterPing && BookMessages.IsLighterPing(document.RootElement))
                        {
                            await SendAsync(socket, new { type = "pong" }, connectTimeout.Token);
                            continue;
                        }
                        // From here each dedicated parser or Publish method takes the message and
                        // continues. Since only one of them applies to a protocol, at most one
                        // branch runs.
                        if (lbankParser is not null)
                        {
                            var now = DateTimeOffset.UtcNow;
                            if (LBankBookMessages.IsPong(document.RootElement))
                            {
                                // The pong is also passed to the LBank parser before lastPong is
                                // refreshed.
                                lbankParser.ObservePong(document.RootElement, now);
                                Volatile.Write(ref lastPong, Stopwatch.GetTimestamp());
                            }
                            else if (lbankParser.Read(document.RootElement, now) is { } lbankUpdate)
                                publish(lbankUpdate.Symbol, lbankUpdate.Snapshot);
                            continue;
                        }
                        if (bitfinexParser is not null)
                        {
                            if (bitfinexParser.Read(document.RootElement, DateTimeOffset.UtcNow) is { } bitfinexUpdate)
                                publish(bitfinexUpdate.Symbol, bitfinexUpdate.Snapshot);
                            continue;
                        }
                        if (phemexParser is not null)
                        {
                            phemexParser.Publish(document.RootElement, publish);
                            continue;
                        }
                        if (dydxParser is not null)
                        {
                            dydxParser.Publish(document.RootElement, DateTimeOffset.UtcNow, publish);
                            continue;
                        }
                        if (protocol == Protocol.Kraken)
                        {
                            parser.PublishKraken(document.RootElement, publish);
                            continue;
                        }
                        if (protocol == Protocol.Whitebit)
                        {
                            parser.PublishWhitebit(document.RootElement, publish);
                            continue;
                        }
                        if (protocol == Protocol.Deepcoin)
                        {
                            parser.PublishDeepcoin(document.RootElement, publish);
                            continue;
                        }
                        if (protocol == Protocol.Tapbit)
                        {
                            parser.PublishTapbit(document.RootElement, DateTimeOffset.UtcNow, publish);
                            continue;
                        }
                        if (usesOrderlyPing)
                        {
                            // Orderly server pings are answered with the local time in
                            // milliseconds; everything else is parsed as book data.
                            if (BookMessages.IsOrderlyPing(document.RootElement))
                                await SendAsync(socket, new { @event = "pong", ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, connectTimeout.Token);
                            else
                                parser.PublishOrderly(document.RootElement, publish);
                            continue;
                        }
                        if (usesCryptoComHeartbeat)
                        {
                            // A heartbeat is echoed with its own id; any other message is parsed
                            // as book data.
                            if (BookMessages.CryptoComHeartbeatId(document.RootElement) is { } heartbeatId)
                                await SendAsync(socket, new
                                {
                                    id = heartbeatId,
                                    method = "public/respond-heartbeat"
                                }, connectTimeout.Token);
                            else
                                parser.PublishCryptoCom(document.RootElement, publish);
                            continue;
                        }
                        // The remaining venues go through BookMessages.Read, which returns at most
                        // one update or throws on a rejection.
                        if (parser.Read(document.RootElement) is { } update)
                            publish(update.Symbol, update.Snapshot);
                    }
                }
                finally
                {
                    // Runs on every continue as well, so each message starts with an empty
                    // payload.
                    payload.SetLength(0);
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception, including receive timeouts and parse errors, is kept so the
            // keep-alive task can be stopped before it is rethrown.
            failure = exception;
        }
        // Ends the keep-alive timer, whose cancellation is absorbed just below.
        await stop.CancelAsync();
        try
        {
            // A keep-alive failure other than cancellation propagates from here instead of the
            // saved failure.
            await keepAlive;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        // Rethrows the saved failure with its original stack trace.
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Serializes the anonymous object with default System.Text.Json settings and sends it as one
    /// complete text frame.
    /// </summary>
    private static ValueTask SendAsync(ClientWebSocket socket, object message, CancellationToken token) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message).AsMemory(), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Sends a venue-specific ping on a fixed period and, for venues whose replies RunAsync
    /// recognises, fails the connection when a ping goes unanswered.
    /// </summary>
    private static async Task KeepAliveAsync(
        ClientWebSocket socket,
        Protocol protocol,
        Func<long> readPong,
        CancellationToken token)
    {
        try
        {
            // Ping period in seconds: Bitget 25, Phemex and OrangeX 5, Deepcoin 10, and 15
            // otherwise.
            var seconds = protocol switch
            {
                Protocol.Bitget => 25,
                Protocol.Phemex or Protocol.OrangeX => 5,
                Protocol.Deepcoin => 10,
                _ => 15
            };
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));
            // Stopwatch time of the ping still waiting for a pong; 0 before the first, so the
            // first tick always passes.
            long previousPing = 0;
            while (await timer.WaitForNextTickAsync(token))
            {
                if (protocol is Protocol.Bitget or Protocol.Mexc or Protocol.Bitunix or Protocol.Phemex or Protocol.Deribit or
                    Protocol.Kraken or Protocol.Bitmart or Protocol.Whitebit or Protocol.Toobit or Protocol.Xt or Protocol.Deepcoin or
                    Protocol.Hyperliquid or Protocol.Pacifica or Protocol.LBank or Protocol.OrangeX or Protocol.Bydfi)
                {
                    // When the last pong is not earlier than that ping, the ping was answered and
                    // a new one is recorded. Otherwise the connection fails at once, except for
                    // Phemex and OrangeX, which allow 10 s: with a 5 s period, a ping at t gets
                    // another tick at t+5 and fails at t+10 if still unanswered.
                    if (previousPing <= readPong())
                        previousPing = Stopwatch.GetTimestamp();
                    else if (protocol is not (Protocol.Phemex or Protocol.OrangeX) ||
                        Stopwatch.GetElapsedTime(previousPing) >= TimeSpan.FromSeconds(10))
                        throw new IOException("交易所盘口连接未响应心跳。");
                }
                // These three venues take the raw text ping and reply with a bare pong frame.
                if (protocol is Protocol.Bitget or Protocol.Xt or Protocol.Deepcoin)
                {
                    await socket.SendAsync(TextPing.AsMemory(), WebSocketMessageType.Text, true, token);
                }
                else
                {
                    // Gate and the default Bybit-style ping are sent without pong tracking, since
                    // they are not in the list above.
                    object message = protocol switch
                    {
                        Protocol.Gate => new { time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), channel = "futures.ping" },
                        Protocol.Mexc or Protocol.Hyperliquid or Protocol.Pacifica or Protocol.Bydfi => new { method = "ping" },
                        Protocol.Bitunix => new { op = "ping", ping = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                        Protocol.Phemex => new { id = 0, method = "server.ping", @params = Array.Empty<string>() },
                        Protocol.Deribit => new { jsonrpc = "2.0", id = 0, method = "public/test", @params = new { } },
                        Protocol.Kraken => new { method = "ping", req_id = 0 },
                        Protocol.Bitmart => new { action = "ping" },
                        Protocol.Whitebit => new { id = 0, method = "ping", @params = Array.Empty<string>() },
                        Protocol.Toobit => new { ping = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                        Protocol.LBank => new { action = "ping", ping = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                        Protocol.OrangeX => new { jsonrpc = "2.0", id = 0, method = "/public/ping", @params = new { } },
                        _ => new { op = "ping" }
                    };
                    await SendAsync(socket, message, token);
                }
            }
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            // Aborting the socket makes the pending receive in RunAsync fail, so the whole
            // connection ends; cancellation skips the abort.
            socket.Abort();
            throw;
        }
    }

    // 仅保存服务器 Date 与本机 Date 的差值，只读取响应头而不读取行情响应正文。
    private static async Task<TimeSpan> ReadClockOffsetAsync(string url, CancellationToken token)
    {
        // The time URL is requested with GET; only the response headers are used.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // No-cache and no-store ask for a fresh response, since a cached one carries an old Date.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        var start = DateTimeOffset.UtcNow;
        // Returns as soon as the headers arrive, so the timing bounds around the request stay
        // tight.
        using var response = await ClockClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token);
        // A non-success status throws HttpRequestException, which ends the connection attempt in
        // RunAsync.
        response.EnsureSuccessStatusCode();
        var end = DateTimeOffset.UtcNow;
        // A positive Age header marks a cached response whose Date is old, so the offset is set to
        // zero instead of being taken from it; otherwise the Date is compared with the request's
        // start and end times.
        return response.Headers.Age > TimeSpan.Zero ? TimeSpan.Zero
            : MarketExchangeClock.Offset(response.Headers.Date, start, end);
    }

    /// <summary>
    /// Selects the subscription, keep-alive and parsing branches in RunAsync, KeepAliveAsync and
    /// BookMessages, each member with an explicitly fixed value.
    /// </summary>
    internal enum Protocol
    {
        Bybit = 0,
        Gate = 1,
        Bitget = 2,
        Mexc = 3,
        Aster = 4,
        Bitunix = 5,
        Phemex = 6,
        Deribit = 7,
        Kraken = 8,
        CryptoCom = 9,
        Bitmart = 10,
        Whitebit = 11,
        Toobit = 12,
        Xt = 13,
        Deepcoin = 14,
        Backpack = 15,
        Orderly = 16,
        Hyperliquid = 17,
        Dydx = 18,
        Pacifica = 19,
        Extended = 20,
        Paradex = 21,
        Lighter = 22,
        Bitfinex = 23,
        LBank = 24,
        Tapbit = 25,
        OrangeX = 26,
        Bydfi = 27
    }
}

/*
 * Builds the public futures catalogue and public bid/ask snapshots from exchange market endpoints.
 * Each venue gets a Source, chosen in this order: a dedicated reader for payloads that need their
 * own handling, a CoinGecko derivatives read for venues with a data-provider id, or a generic read
 * driven by a Tickers field map. Requests made by this class go through GetAsync or PostAsync into
 * SendAsync on one shared HttpClient. Every row is kept only when BaseAsset recognises its symbol
 * as one of that venue's perpetuals. ProbeAsync turns a source read into a status for one refresh.
 * Books turns ticker rows into timed snapshots, and PollAsync republishes them once a second.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// The public futures catalogue: each ranked venue's USDT (or its own settlement) perpetuals with
/// last price, daily range and turnover, read from the exchanges' public market endpoints, and the
/// public books of the venues whose tickers carry the best bid and ask.
/// </summary>
internal static class PublicFuturesMarkets
{
    /// <summary>
    /// Read is handed the shared client, but the Hyperliquid and Bitrue sources ignore it and call
    /// their venue classes instead.
    /// </summary>
    internal sealed record Source(string Name, Func<HttpClient, CancellationToken, Task<PublicFuturesRow[]>> Read);

    /// <summary>
    /// Where a venue's public tickers are and what their fields are called; Rows is the dotted
    /// path of the row list ("" for a bare list). Turnover is in the quote asset, or volume in the
    /// base asset times the last price when BaseVolume is set.
    /// </summary>
    private sealed record Tickers(string Url, string Rows, string Symbol, string Last, string? High, string? Low,
        string Turnover, bool BaseVolume = false, string? Bid = null, string? Ask = null, string? Time = null,
        bool Upper = false);

    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails at EnsureSuccessStatusCode in SendAsync.
    /// The 12-second limit covers each request made through this client.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Base addresses that some reads append paths to: GRVT gets "all_instruments" or "ticker", and
    /// Lighter gets "orderBooks" or "orderBookDetails".
    /// </summary>
    private const string Bybit = "https://api.bybit.com/v5/market/tickers?category=linear";
    private const string Grvt = "https://market-data.grvt.io/full/v1/";
    private const string Lighter = "https://mainnet.zklighter.elliot.ai/api/v1/";

    /// <summary>
    /// Positional fields are Url, Rows, Symbol, Last, High, Low, Turnover, BaseVolume, Bid, Ask and
    /// Time. Only entries that set Bid can serve ticker books (HasTickerBooks). A null High or Low
    /// leaves the row without a daily range. OKX and Deepcoin report volume in the base asset, so
    /// their turnover is multiplied by the last price. XT symbols are upper-cased.
    /// </summary>
    private static readonly Dictionary<string, Tickers> TickerReads = new()
    {
        ["币安"] = new("https://fapi.binance.com/fapi/v1/ticker/24hr", "", "symbol", "lastPrice", "highPrice", "lowPrice", "quoteVolume"),
        ["OKX"] = new("https://www.okx.com/api/v5/market/tickers?instType=SWAP", "data", "instId", "last", "high24h", "low24h", "volCcy24h", true, "bidPx", "askPx", "ts"),
        ["MEXC"] = new("https://api.mexc.com/api/v1/contract/ticker", "data", "symbol", "lastPrice", "high24Price", "lower24Price", "amount24", false, "bid1", "ask1", "timestamp"),
        ["Gate"] = new("https://api.gateio.ws/api/v4/futures/usdt/tickers", "", "contract", "last", "high_24h", "low_24h", "volume_24h_quote", false, "highest_bid", "lowest_ask"),
        ["Bybit"] = new(Bybit, "result.list", "symbol", "lastPrice", "highPrice24h", "lowPrice24h", "turnover24h", false, "bid1Price", "ask1Price"),
        ["Zoomex"] = new("https://openapi.zoomex.com/cloud/trade/v3/market/tickers?category=linear", "result.list", "symbol", "lastPrice", "highPrice24h", "lowPrice24h", "turnover24h", false, "bid1Price", "ask1Price"),
        ["XT"] = new("https://fapi.xt.com/future/market/v1/public/q/tickers", "result", "s", "c", "h", "l", "v", Upper: true),
        ["WEEX"] = new("https://api-contract.weex.com/capi/v3/market/ticker/24hr", "", "symbol", "lastPrice", "highPrice", "lowPrice", "quoteVolume"),
        ["WhiteBIT"] = new("https://whitebit.com/api/v4/public/futures", "result", "ticker_id", "last_price", "high", "low", "money_volume", false, "bid", "ask"),
        ["Tapbit"] = new("https://openapi.tapbit.com/swap/api/usdt/ticker/list", "data", "symbol", "lastPrice", null, null, "turnover24h", false, "bestBidPrice", "bestAskPrice", "timestamp"),
        ["Bitget"] = new("https://api.bitget.com/api/v2/mix/market/tickers?productType=USDT-FUTURES", "data", "symbol", "lastPr", "high24h", "low24h", "quoteVolume", false, "bidPr", "askPr", "ts"),
        ["Toobit"] = new("https://api.toobit.com/quote/v1/ticker/24hr", "", "s", "c", "h", "l", "qv"),
        ["Deribit"] = new("https://www.deribit.com/api/v2/public/get_book_summary_by_currency?currency=USDC&kind=future", "result", "instrument_name", "last", "high", "low", "volume_usd", false, "bid_price", "ask_price", "creation_timestamp"),
        ["BingX"] = new("https://open-api.bingx.com/openApi/swap/v2/quote/ticker", "data", "symbol", "lastPrice", "highPrice", "lowPrice", "quoteVolume"),
        ["BYDFi"] = new("https://api.bydfi.com/api/v1/contract/ticker", "data", "symbol", "lastPrice", "high24Price", "lower24Price", "amount24", false, "bid1", "ask1", "timestamp"),
        ["Deepcoin"] = new("https://api.deepcoin.com/deepcoin/market/tickers?instType=SWAP", "data", "instId", "last", "high24h", "low24h", "volCcy24h", true, "bidPx", "askPx", "ts"),
        ["KuCoin"] = new("https://api-futures.kucoin.com/api/v1/contracts/active", "data", "symbol", "lastTradePrice", "highPrice", "lowPrice", "turnoverOf24h"),
        ["Phemex"] = new("https://api.phemex.com/md/v3/ticker/24hr/all", "result", "symbol", "lastRp", "highRp", "lowRp", "turnoverRv", false, "bidRp", "askRp"),
        ["Bitunix"] = new("https://fapi.bitunix.com/api/v1/futures/market/tickers", "data", "symbol", "lastPrice", "high", "low", "quoteVol"),
        ["Aster"] = new("https://fapi.asterdex.com/fapi/v1/ticker/24hr", "", "symbol", "lastPrice", "highPrice", "lowPrice", "quoteVolume"),
        ["BitMart"] = new("https://api-cloud-v2.bitmart.com/contract/public/details", "data.symbols", "symbol", "last_price", "high_24h", "low_24h", "turnover_24h"),
        ["Crypto.com"] = new("https://api.crypto.com/exchange/v1/public/get-tickers", "result.data", "i", "a", "h", "l", "vv", false, "b", "k", "t"),
        ["Kraken"] = new("https://futures.kraken.com/derivatives/api/v3/tickers", "tickers", "symbol", "last", "high24h", "low24h", "volumeQuote", false, "bid", "ask"),
        ["Backpack"] = new("https://api.backpack.exchange/api/v1/tickers", "", "symbol", "lastPrice", "high", "low", "quoteVolume"),
        ["Orderly"] = new("https://api.orderly.org/v1/public/futures", "data.rows", "symbol", "24h_close", "24h_high", "24h_low", "24h_amount"),
        ["Pacifica"] = new("https://api.pacifica.fi/api/v1/info/prices", "data", "symbol", "mark", null, null, "volume_24h"),
        ["Paradex"] = new("https://api.prod.paradex.trade/v1/markets/summary?market=ALL", "results", "symbol", "last_traded_price", null, null, "volume_24h", false, "bid", "ask", "created_at"),
        ["HTX"] = new(HtxTradingVenue.MarketOverviewUrl, "ticks", "contract_code", "close", "high", "low", "trade_turnover"),
    };

    /// <summary>
    /// Venues whose book tickers are read apart from their 24-hour tickers.
    /// </summary>
    private static readonly Tickers AsterBooks = new("https://fapi.asterdex.com/fapi/v1/ticker/bookTicker", "", "symbol", "", null, null, "", false, "bidPrice", "askPrice", "time");
    /// <summary>
    /// Book-only maps leave Last and Turnover empty because Books reads only Symbol, Bid, Ask and
    /// Time.
    /// </summary>
    private static readonly Tickers ToobitBooks = new("https://api.toobit.com/quote/v1/ticker/bookTicker", "", "s", "", null, null, "", false, "b", "a", "t");
    /// <summary>
    /// Upper is set here too, so XT book symbols come out upper-cased like the symbols from its
    /// 24-hour ticker rows.
    /// </summary>
    private static readonly Tickers XtBooks = new("https://fapi.xt.com/future/market/v1/public/q/agg-tickers", "result", "s", "", null, null, "", false, "bp", "ap", "t", true);
    private static readonly Tickers WeexBooks = new("https://api-contract.weex.com/capi/v3/market/ticker/bookTicker", "", "symbol", "", null, null, "", false, "bidPrice", "askPrice", "time");

    /// <summary>
    /// One source per listed venue that is not retired, in the ranked order; MetaTrader has no
    /// public catalogue.
    /// </summary>
    internal static readonly Source[] Sources = [.. RankedMarketVenues.All
        .Where(venue => !venue.IsRetired).Select(venue => SourceFor(venue.Name)).OfType<Source>()];

    /// <summary>
    /// Arm order decides the reader. The named venues come first. A venue that has both a
    /// data-provider id and a TickerReads entry is read from CoinGecko. A venue with neither yields
    /// null, and Sources drops it through OfType.
    /// </summary>
    private static Source? SourceFor(string name) => name switch
    {
        "Hyperliquid" => new(name, (_, token) => HyperliquidTradingVenue.ReadMarketOverviewAsync(token)),
        "Bitrue" => new(name, (_, token) => BitrueMarketStream.ReadOverviewAsync(token)),
        "LBank" => new(name, ReadLBankAsync),
        "Bitfinex" => new(name, ReadBitfinexAsync),
        "dYdX" => new(name, ReadDydxAsync),
        "Extended" => new(name, ReadExtendedAsync),
        "Lighter" => new(name, ReadLighterAsync),
        "edgeX" => new(name, ReadEdgeXAsync),
        "GRVT" => new(name, ReadGrvtAsync),
        _ when RankedMarketVenues.DataProviderId(name) is { } provider
            => new(name, async (http, token) => [.. (await ReadReportedAsync(http, name, provider, token)).Select(item => item.Row)]),
        _ when TickerReads.TryGetValue(name, out var tickers)
            => new(name, async (http, token) => Rows(name, tickers, await GetAsync(http, tickers.Url, token))),
        _ => null
    };

    /// <summary>
    /// A failing source gives its status and failure instead of throwing, so the other sources of
    /// one refresh still load.
    /// </summary>
    internal static async Task<PublicFuturesProbe> ProbeAsync(Source source, CancellationToken token)
    {
        // The elapsed time is measured from here in both outcomes, so a failed read still reports
        // how long it took.
        var started = Stopwatch.GetTimestamp();
        try
        {
            // Source readers all receive the one shared Client, whatever client the caller might
            // hold.
            var rows = await source.Read(Client, token);
            // An empty row set is not an error: it is reported as "无合约" rather than "正常".
            return new(source.Name, rows, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                rows.Length > 0 ? "正常" : "无合约", null);
        }
        catch (Exception exception)
        {
            // "超时" is given only when the caller's token was cancelled. Any other exception,
            // including the client's own 12-second timeout, gives "失败" with its message.
            return new(source.Name, [], (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                token.IsCancellationRequested ? "超时" : "失败", exception.Message);
        }
    }

    /// <summary>
    /// Unlike ProbeAsync, this passes any failure on to the caller.
    /// </summary>
    internal static Task<PublicFuturesRow[]> ReadAsync(Source source, CancellationToken token) => source.Read(Client, token);

    /// <summary>
    /// The other venues' pairable contracts of the same base asset (compared ignoring case),
    /// largest turnover first.
    /// </summary>
    internal static IEnumerable<PublicFuturesRow> MatchingContracts(PublicFuturesRow selected, IEnumerable<PublicFuturesRow> rows)
    {
        // When the selected symbol has no recognised base asset, the filter below rejects every
        // row and the result is empty.
        var asset = BaseAsset(selected.Instrument);
        // Rows from the selected venue itself are excluded. Ties in turnover are ordered by venue
        // name with ordinal comparison, so the order is stable between refreshes.
        return rows.Where(row => asset != null && row.CanPair && row.Exchange != selected.Exchange &&
                string.Equals(BaseAsset(row.Instrument), asset, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(row => row.Turnover)
            .ThenBy(row => row.Exchange, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The base asset of a venue's perpetual symbol, or null when the symbol is not one of that
    /// venue's perpetuals; KuCoin's and Kraken's XBT is BTC.
    /// </summary>
    internal static string? BaseAsset(PerpetualInstrument instrument)
    {
        // Venues whose symbols are not built from NativeFormats are stripped here by their own
        // suffix. All others fall through to PerpetualPairConfiguration.Find. For example, Paradex
        // "BTC-USD-PERP" gives "BTC".
        var symbol = instrument.Symbol;
        // Lighter and Pacifica use no prefix or suffix, so any non-empty letters-and-digits symbol
        // is its own asset.
        var asset = instrument.Exchange switch
        {
            "MT4" or "MT5" => MetaTraderAccounts.Asset(instrument.Exchange, symbol),
            "dYdX" or "Extended" => Between(symbol, "", "-USD"),
            "Paradex" => Between(symbol, "", "-USD-PERP"),
            "Backpack" => Between(symbol, "", "_USDC_PERP"),
            "edgeX" => Between(symbol, "", EdgeXTradingVenue.Quote),
            "GRVT" => Between(symbol, "", "_USDT_Perp"),
            "Tapbit" => Between(symbol, "", "-SWAP"),
            "KCEX" => Between(symbol, "", "USDT"),
            // The market tab writes BYDFi contracts with "_USDT", the exchange with "-USDT".
            "BYDFi" => Between(symbol, "", "_USDT") ?? Between(symbol, "", "-USDT"),
            "Lighter" or "Pacifica" => Between(symbol, "", ""),
            _ => PerpetualPairConfiguration.Find(instrument.Exchange, symbol)?.Mapping.Asset
        };
        // The "is" pattern binds before &&, so XBT becomes BTC only on KuCoin or Kraken. An XBT
        // symbol on any other venue keeps the asset "XBT".
        return asset == "XBT" && instrument.Exchange is "KuCoin" or "Kraken" ? "BTC" : asset;
    }

    /// <summary>
    /// The length check keeps the asset non-empty, and only ASCII letters and digits pass. With
    /// suffix "_USDC_PERP", "ETH_USDC_PERP" gives "ETH" and "1000PEPE_USDC_PERP" gives "1000PEPE".
    /// "BTC/X_USDC_PERP" gives null.
    /// </summary>
    private static string? Between(string symbol, string prefix, string suffix) =>
        symbol.Length > prefix.Length + suffix.Length && symbol.StartsWith(prefix, StringComparison.Ordinal) &&
        symbol.EndsWith(suffix, StringComparison.Ordinal) && symbol[prefix.Length..^suffix.Length].All(char.IsAsciiLetterOrDigit)
            ? symbol[prefix.Length..^suffix.Length]
            : null;

    /// <summary>
    /// False for Aster, Toobit, XT and WEEX, whose TickerReads entries set no Bid; their books come
    /// from the dedicated readers below.
    /// </summary>
    internal static bool HasTickerBooks(string exchange) =>
        TickerReads.TryGetValue(exchange, out var tickers) && tickers.Bid != null;

    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadTickerMarketBooksAsync(
        string exchange, CancellationToken token)
    {
        // Callers must check HasTickerBooks first; a venue without a Bid field is rejected here
        // before any request is sent.
        if (!TickerReads.TryGetValue(exchange, out var tickers) || tickers.Bid == null)
            throw new ArgumentException(exchange + " 没有公开盘口行情。");
        // The same 24-hour ticker endpoint used for the catalogue is parsed for bid, ask and time
        // instead of prices.
        return Books(exchange, tickers, await GetAsync(Client, tickers.Url, token));
    }

    /// <summary>
    /// Aster, Toobit, XT and WEEX books are read from a separate book-ticker endpoint with its own
    /// field map.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadAsterMarketBooksAsync(CancellationToken token) =>
        Books("Aster", AsterBooks, await GetAsync(Client, AsterBooks.Url, token));

    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadToobitMarketBooksAsync(CancellationToken token) =>
        Books("Toobit", ToobitBooks, await GetAsync(Client, ToobitBooks.Url, token));

    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadXtMarketBooksAsync(CancellationToken token) =>
        Books("XT", XtBooks, await GetAsync(Client, XtBooks.Url, token));

    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadWeexMarketBooksAsync(CancellationToken token) =>
        Books("WEEX", WeexBooks, await GetAsync(Client, WeexBooks.Url, token));

    /// <summary>
    /// WEEX has no public book stream here: its book tickers are read once a second and the
    /// requested symbols published, until the token stops the loop.
    /// </summary>
    internal static Task PollWeexMarketBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish,
        CancellationToken token) => PollAsync(symbols, publish, ReadWeexMarketBooksAsync, token);

    /// <summary>
    /// GRVT books come from its public tickers, one request per symbol, once a second.
    /// </summary>
    internal static Task StreamGrvtBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish,
        CancellationToken token) => PollAsync(symbols, publish, async stop =>
        {
            // One POST per symbol, all sent at once, and each round waits for every one of them. A
            // single failed request fails the whole round.
            var rows = await Task.WhenAll(symbols.Select(symbol => PostAsync(Client, Grvt + "ticker", new { instrument = symbol }, stop)));
            // A result without a parseable nanosecond event_time is dropped, so the non-null
            // assertion two lines down holds.
            return rows.Select(row => Field(row, "result"))
                .Where(row => MarketExchangeClock.FromUnixNanoseconds(Text(row, "event_time"), TimeSpan.Zero) != null)
                .ToDictionary(row => Text(row, "instrument"), row => new MarketBookSnapshot(
                    Book(Number(row, "best_bid_price"), Number(row, "best_ask_price")),
                    MarketExchangeClock.FromUnixNanoseconds(Text(row, "event_time"), TimeSpan.Zero)!.Value), StringComparer.Ordinal);
        }, token);

    /// <summary>
    /// Shared polling loop. Each round reads the books, publishes only requested symbols the read
    /// returned, then waits one second. The period is therefore the read time plus a second.
    /// </summary>
    private static async Task PollAsync(string[] symbols, Action<string, MarketBookSnapshot> publish,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, MarketBookSnapshot>>> read, CancellationToken token)
    {
        // The loop has no exit of its own. A read that throws ends it with that exception, and
        // cancellation ends it through read or Task.Delay.
        while (true)
        {
            var books = await read(token);
            foreach (var symbol in symbols)
            {
                // A symbol missing from one round is simply not published; its last published book
                // stays with the receiver.
                if (books.TryGetValue(symbol, out var book))
                    publish(symbol, book);
            }
            // The token makes Task.Delay throw when cancelled, which ends the loop as a cancelled
            // task.
            await Task.Delay(TimeSpan.FromSeconds(1), token);
        }
    }

    /// <summary>
    /// The market tab keeps BYDFi contracts as "BTC_USDT"; its stream names them "BTC-USDT".
    /// </summary>
    internal static Task ReadBydfiMonitorBooksAsync(string[] symbols, Action<string, MarketBookSnapshot> publish,
        CancellationToken token) =>
        LinearMarketBookStream.ReadBydfiAsync([.. symbols.Select(symbol => symbol.Replace('_', '-'))],
            (symbol, book) => publish(symbol.Replace('-', '_'), book), token);

    /// <summary>
    /// Active Bitrue USDT perpetuals with their contract multiplier (base units per contract).
    /// </summary>
    internal static async Task<Dictionary<string, decimal>> ReadBitrueContractCatalogAsync(CancellationToken token)
    {
        // The reply must be a bare JSON array; anything else is reported as an invalid contract
        // list.
        var rows = await GetAsync(Client, BitrueTradingVenue.Address + BitrueTradingVenue.ContractsPath, token);
        if (rows.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Bitrue 合约列表无效。");
        var catalog = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            // ActiveContract yields a symbol only for rows it accepts. TryAdd keeps the first
            // multiplier if a symbol appears twice.
            if (BitrueTradingVenue.ActiveContract(row) is { } symbol)
                catalog.TryAdd(symbol, BitrueTradingVenue.ContractMultiplier(row));
        }
        return catalog;
    }

    /// <summary>
    /// Symbols are sorted ordinally, so the list order does not depend on the reply.
    /// </summary>
    internal static async Task<string[]> ReadBitrueContractSymbolsAsync(CancellationToken token) =>
        [.. (await ReadBitrueContractCatalogAsync(token)).Keys.Order(StringComparer.Ordinal)];

    /// <summary>
    /// A missing, zero or negative last price gives null rather than a price.
    /// </summary>
    internal static async Task<decimal?> ReadBitrueLastAsync(string symbol, CancellationToken token) =>
        Number(await ReadBitrueTickerAsync(symbol, token), "last") is > 0m and var last ? last : null;

    /// <summary>
    /// One Bitrue contract's ticker as a public futures row; turnover is volume in contracts times
    /// the multiplier and the last price.
    /// </summary>
    internal static async Task<PublicFuturesRow?> ReadBitrueMarketAsync(string symbol, CancellationToken token)
    {
        // Both requests start before either is awaited, so the catalogue and the ticker load
        // concurrently.
        var catalog = ReadBitrueContractCatalogAsync(token);
        var ticker = ReadBitrueTickerAsync(symbol, token);
        await Task.WhenAll(catalog, ticker);
        // A symbol absent from the active catalogue is an error, while a listed symbol without a
        // positive last price gives null.
        if (!catalog.Result.TryGetValue(symbol, out var multiplier))
            throw new InvalidDataException(symbol + " 不是 Bitrue 可交易的 USDT 永续合约。");
        var last = Number(ticker.Result, "last");
        if (last is not > 0m)
            return null;
        // Example turnover: vol 2000 contracts, multiplier 0.01 and last 30000 give 2000 × 0.01 ×
        // 30000 = 600000. A missing vol gives 0.
        decimal? high = Number(ticker.Result, "high"), low = Number(ticker.Result, "low");
        var range = low > 0m && high >= low;
        return new PublicFuturesRow("Bitrue", symbol, last.Value, range ? high : null, range ? low : null,
            (Number(ticker.Result, "vol") ?? 0m) * multiplier * last.Value);
    }

    /// <summary>
    /// The contract name is URL-escaped because it is placed into the query string.
    /// </summary>
    private static Task<JsonElement> ReadBitrueTickerAsync(string symbol, CancellationToken token) =>
        GetAsync(Client, BitrueTradingVenue.Address + BitrueTradingVenue.TickerPath + "?contractName=" + Uri.EscapeDataString(symbol), token);

    internal static async Task<MarketBookSnapshot> ReadBitruePublicBookAsync(string symbol, CancellationToken token)
    {
        // Five levels are requested. A reply without a parseable millisecond time throws instead
        // of giving an undated book.
        var depth = await GetAsync(Client, BitrueTradingVenue.Address + "/fapi/v1/depth?limit=5&contractName=" + Uri.EscapeDataString(symbol), token);
        return new MarketBookSnapshot(BitrueMarketStream.ParseBook(depth, "bids"),
            MarketExchangeClock.FromUnixMilliseconds(Text(depth, "time")) ?? throw new InvalidDataException("Bitrue 盘口缺少时间。"));
    }

    internal static async Task<IEnumerable<EdgeXMarketData.Contract>> ReadEdgeXContractsAsync(CancellationToken token)
    {
        // Field returns an undefined element for a missing "data", so a malformed reply reaches
        // the array check below instead of throwing earlier.
        var metadata = Field(await GetAsync(Client, EdgeXMarketData.Api + EdgeXMarketData.MetadataPath, token), "data");
        if (Field(metadata, "contractList").ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("edgeX 合约列表无效。");
        // Every contract whose name IsSymbol accepts is listed. CanPair is true only when
        // enableTrade is JSON true and IsCryptoMarket accepts the row.
        return metadata.GetProperty("contractList").EnumerateArray()
            .Where(row => EdgeXTradingVenue.IsSymbol(Text(row, "contractName")))
            .Select(row => new EdgeXMarketData.Contract(Text(row, "contractId"), Text(row, "contractName"),
                Field(row, "enableTrade").ValueKind == JsonValueKind.True && EdgeXTradingVenue.IsCryptoMarket(row)))
            .ToArray();
    }

    /// <summary>
    /// Lighter's market ids of the requested symbols that are active perpetual books.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, int>> ReadLighterBookMarketsAsync(
        HashSet<string> symbols, CancellationToken token) =>
        LighterMarkets(await GetAsync(Client, Lighter + "orderBooks", token), "order_books")
            .Where(market => symbols.Contains(market.Symbol))
            .ToDictionary(market => market.Symbol, market => market.Id, StringComparer.Ordinal);

    /// <summary>
    /// A market passes only when it is active, its market_type is empty or "perp", its symbol has a
    /// base asset, and market_id is unsigned digits. NumberStyles.None rejects signs and spaces.
    /// The same id is parsed again for the result.
    /// </summary>
    private static IEnumerable<(string Symbol, int Id, JsonElement Row)> LighterMarkets(JsonElement root, string list)
    {
        if (Field(root, list).ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Lighter 市场列表无效。");
        return root.GetProperty(list).EnumerateArray()
            .Where(row => Text(row, "status") == "active" && Text(row, "market_type") is "" or "perp" &&
                BaseAsset(new("Lighter", Text(row, "symbol"))) != null &&
                int.TryParse(Text(row, "market_id"), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(row => (Text(row, "symbol"), int.Parse(Text(row, "market_id"), CultureInfo.InvariantCulture), row));
    }

    /// <summary>
    /// The venue's perpetuals as CoinGecko reports them, for venues without a public market API.
    /// </summary>
    internal static async Task<IReadOnlyList<ListedContract>> ReadReportedContractsAsync(string exchange, CancellationToken token) =>
        [.. (await ReadReportedAsync(Client, exchange, RankedMarketVenues.DataProviderId(exchange)
                ?? throw new ArgumentException(exchange + " 没有公开行情来源。"), token))
            .Select(item => new ListedContract(item.Asset, item.Row.Symbol))];

    /// <summary>
    /// Returns the CoinGecko base with each row so ReadReportedContractsAsync can build
    /// ListedContract values from it.
    /// </summary>
    private static async Task<(string Asset, PublicFuturesRow Row)[]> ReadReportedAsync(HttpClient http, string exchange,
        string provider, CancellationToken token)
    {
        // The provider id from RankedMarketVenues is placed into the path, and only unexpired
        // tickers are requested.
        var root = await GetAsync(http, "https://api.coingecko.com/api/v3/derivatives/exchanges/" + provider + "?include_tickers=unexpired", token);
        if (Field(root, "tickers").ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(exchange + " 参考行情无效。");
        // Only USDT perpetuals with a positive last price, a contract name from
        // PublicContractFromAsset and a base asset BaseAsset accepts are kept. Turnover is
        // converted_volume.usd, or 0 when absent. DistinctBy keeps the first row for each symbol.
        return [.. root.GetProperty("tickers").EnumerateArray()
            .Where(row => Text(row, "contract_type") == "perpetual" && Text(row, "target") == "USDT" &&
                Number(row, "last") is > 0m && RankedMarketVenues.PublicContractFromAsset(exchange, Text(row, "base")) is { } symbol &&
                BaseAsset(new(exchange, symbol)) != null)
            .Select(row => (Text(row, "base"), new PublicFuturesRow(exchange,
                RankedMarketVenues.PublicContractFromAsset(exchange, Text(row, "base"))!, Number(row, "last")!.Value, null, null,
                Number(Field(row, "converted_volume"), "usd") ?? 0m) { MarketHint = "CoinGecko 参考成交价。" }))
            .DistinctBy(item => item.Item2.Symbol, StringComparer.Ordinal)];
    }

    /// <summary>
    /// The turnover conversion of a scan: the USDT value of one unit of the venue's quote asset.
    /// </summary>
    internal static async Task<decimal?> ReadScanFundingAsync(string exchange, CancellationToken token) =>
        (await PerpetualQuoteConversion.ReadAsync(RankedMarketVenues.QuoteAsset(new PerpetualInstrument(exchange, "")), token)).Midpoint;

    /// <summary>
    /// The overview's client argument is unused. LBank.ReadMarketOverviewAsync supplies both the
    /// ticker payload and the set of tradable pairs.
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadLBankAsync(HttpClient http, CancellationToken token)
    {
        var overview = await LBankTradingVenue.ReadMarketOverviewAsync(token);
        // LBank rows are parsed with the Bybit field names, with the row list at the payload root.
        // Only symbols in overview.Pairs are kept.
        return [.. Rows("LBank", TickerReads["Bybit"] with { Rows = "" }, overview.Base).Where(row => overview.Pairs.Contains(row.Symbol))];
    }

    /// <summary>
    /// Bitfinex tickers are arrays: symbol, bid, bid size, ask, ask size, daily change, relative
    /// change, last, volume, high, low. The program writes its perpetuals without the leading "t".
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadBitfinexAsync(HttpClient http, CancellationToken token)
    {
        // The reply is an array of arrays, not objects, so the generic Rows path cannot read it.
        var rows = await GetAsync(http, "https://api-pub.bitfinex.com/v2/tickers?symbols=ALL", token);
        if (rows.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Bitfinex 公开行情响应格式无效。");
        // The list pattern accepts only strings beginning with 't' and binds the rest as the
        // symbol. At least 11 elements are required so indexes 7 to 10 exist. Turnover is volume ×
        // last.
        return [.. rows.EnumerateArray()
            .Where(row => row.ValueKind == JsonValueKind.Array && row.GetArrayLength() >= 11 &&
                row[0].GetString() is ['t', .. var symbol] && BaseAsset(new("Bitfinex", symbol)) != null &&
                Number(row[7]) is > 0m)
            .Select(row => Row("Bitfinex", row[0].GetString()![1..], Number(row[7])!.Value, Number(row[9]), Number(row[10]),
                (Number(row[8]) ?? 0m) * Number(row[7])!.Value))];
    }

    /// <summary>
    /// dYdX reports an oracle (index) price and no daily range; only active markets can pair.
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadDydxAsync(HttpClient http, CancellationToken token)
    {
        // Markets come as an object keyed by symbol, so EnumerateObject supplies the names.
        var markets = Field(await GetAsync(http, "https://indexer.dydx.trade/v4/perpetualMarkets", token), "markets");
        if (markets.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("dYdX 公开行情响应格式无效。");
        // The oracle price stands in for the last price and volume24H is taken as turnover
        // unchanged. Rows with other statuses are listed but cannot pair.
        return [.. markets.EnumerateObject()
            .Where(market => BaseAsset(new("dYdX", market.Name)) != null && Number(market.Value, "oraclePrice") is > 0m)
            .Select(market => Row("dYdX", market.Name, Number(market.Value, "oraclePrice")!.Value, null, null,
                Number(market.Value, "volume24H") ?? 0m) with { CanPair = Text(market.Value, "status") == "ACTIVE" })];
    }

    private static async Task<PublicFuturesRow[]> ReadExtendedAsync(HttpClient http, CancellationToken token)
    {
        // Prices and volumes sit in each row's marketStats object, while name and status are on
        // the row itself.
        var markets = Field(await GetAsync(http, "https://api.starknet.extended.exchange/api/v1/info/markets", token), "data");
        if (markets.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Extended 公开行情响应格式无效。");
        // Only markets whose status is ACTIVE get CanPair; the others still appear in the
        // catalogue.
        return [.. markets.EnumerateArray()
            .Select(row => (Row: row, Stats: Field(row, "marketStats")))
            .Where(item => BaseAsset(new("Extended", Text(item.Row, "name"))) != null && Number(item.Stats, "lastPrice") is > 0m)
            .Select(item => Row("Extended", Text(item.Row, "name"), Number(item.Stats, "lastPrice")!.Value,
                Number(item.Stats, "dailyHigh"), Number(item.Stats, "dailyLow"), Number(item.Stats, "dailyVolume") ?? 0m)
                with { CanPair = Text(item.Row, "status") == "ACTIVE" })];
    }

    /// <summary>
    /// Each row carries its Lighter market id in LighterMarketId, taken from the filter in
    /// LighterMarkets.
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadLighterAsync(HttpClient http, CancellationToken token) =>
        [.. LighterMarkets(await GetAsync(http, Lighter + "orderBookDetails", token), "order_book_details")
            .Where(market => Number(market.Row, "last_trade_price") is > 0m)
            .Select(market => Row("Lighter", market.Symbol, Number(market.Row, "last_trade_price")!.Value,
                Number(market.Row, "daily_price_high"), Number(market.Row, "daily_price_low"),
                Number(market.Row, "daily_quote_token_volume") ?? 0m) with { LighterMarketId = market.Id })];

    /// <summary>
    /// edgeX tickers come from its public ticker stream; contracts that are not tradable crypto
    /// markets are listed but cannot pair.
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadEdgeXAsync(HttpClient http, CancellationToken token)
    {
        // Contract metadata and the ticker snapshot are fetched concurrently. Only tickers whose
        // contractId is in the metadata become rows.
        var contracts = ReadEdgeXContractsAsync(token);
        var tickers = EdgeXMarketData.ReadTickerSnapshotAsync(token);
        await Task.WhenAll(contracts, tickers);
        // Tickers carry only contract ids, so this map supplies each row's symbol and its CanPair
        // flag.
        var byId = contracts.Result.ToDictionary(contract => contract.Id, StringComparer.Ordinal);
        return [.. tickers.Result.EnumerateArray()
            .Where(row => byId.ContainsKey(Text(row, "contractId")) && Number(row, "lastPrice") is > 0m)
            .Select(row => Row("edgeX", byId[Text(row, "contractId")].Symbol, Number(row, "lastPrice")!.Value,
                Number(row, "high"), Number(row, "low"), Number(row, "value") ?? 0m)
                with { CanPair = byId[Text(row, "contractId")].CanPair })];
    }

    /// <summary>
    /// All active instruments are listed first; only those BaseAsset recognises get a ticker
    /// request.
    /// </summary>
    private static async Task<PublicFuturesRow[]> ReadGrvtAsync(HttpClient http, CancellationToken token)
    {
        // The POST body is serialised to JSON, so is_active goes out as a boolean field.
        var instruments = Field(await PostAsync(http, Grvt + "all_instruments", new { is_active = true }, token), "result");
        if (instruments.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("GRVT 合约列表无效。");
        // These symbols drive both the per-symbol requests and the membership filter on the
        // replies.
        var symbols = instruments.EnumerateArray().Select(row => Text(row, "instrument"))
            .Where(symbol => BaseAsset(new("GRVT", symbol)) != null).ToArray();
        // One ticker POST per instrument, all in flight together; one failing request fails the
        // whole GRVT read.
        var tickers = await Task.WhenAll(symbols.Select(symbol => PostAsync(http, Grvt + "ticker", new { instrument = symbol }, token)));
        // Turnover is buy plus sell quote volume, with a missing side counted as 0.
        return [.. tickers.Select(ticker => Field(ticker, "result"))
            .Where(row => symbols.Contains(Text(row, "instrument")) && Number(row, "last_price") is > 0m)
            .Select(row => Row("GRVT", Text(row, "instrument"), Number(row, "last_price")!.Value, Number(row, "high_price"),
                Number(row, "low_price"), (Number(row, "buy_volume_24h_q") ?? 0m) + (Number(row, "sell_volume_24h_q") ?? 0m)))];
    }

    /// <summary>
    /// Rows of the venue's own perpetuals with a positive last price; the rest of the list
    /// (spot, dated futures, other quotes) is skipped.
    /// </summary>
    private static PublicFuturesRow[] Rows(string exchange, Tickers tickers, JsonElement root)
    {
        // An empty Rows path uses the root itself. A missing path yields an undefined element,
        // which fails the array check.
        var rows = Path(root, tickers.Rows);
        if (rows.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(exchange + " 公开行情响应格式无效。");
        // A row needs a recognised base asset and a positive last price. Example: OKX volCcy24h
        // 120 at last 50000 gives turnover 120 × 50000 = 6000000, and a missing turnover gives 0.
        // Duplicate symbols keep the first row.
        return [.. rows.EnumerateArray()
            .Select(row => (Row: row, Symbol: Symbol(row, tickers), Last: Number(row, tickers.Last)))
            .Where(item => BaseAsset(new(exchange, item.Symbol)) != null && item.Last is > 0m)
            .Select(item => Row(exchange, item.Symbol, item.Last!.Value,
                tickers.High == null ? null : Number(item.Row, tickers.High),
                tickers.Low == null ? null : Number(item.Row, tickers.Low),
                (Number(item.Row, tickers.Turnover) ?? 0m) * (tickers.BaseVolume ? item.Last!.Value : 1m)))
            .DistinctBy(row => row.Symbol, StringComparer.Ordinal)];
    }

    /// <summary>
    /// High and low are kept only as a consistent pair with a positive low.
    /// </summary>
    private static PublicFuturesRow Row(string exchange, string symbol, decimal last, decimal? high, decimal? low, decimal turnover)
    {
        // Comparisons with null are false, so a missing side drops the range. High 105 and low 100
        // are kept. Low 0, or high 99 with low 100, gives both null.
        var range = low > 0m && high >= low;
        return new(exchange, symbol, last, range ? high : null, range ? low : null, turnover);
    }

    /// <summary>
    /// Books of the venue's perpetuals; a row without a time is taken as seen now, and a crossed or
    /// empty book is left out.
    /// </summary>
    private static IReadOnlyDictionary<string, MarketBookSnapshot> Books(string exchange, Tickers tickers, JsonElement root)
    {
        // Same row lookup as in Rows, with its own error text for a book reply.
        var rows = Path(root, tickers.Rows);
        if (rows.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(exchange + " 公开盘口响应格式无效。");
        // One timestamp is read before the loop, so every row without a time field shares the same
        // observation time.
        var now = DateTimeOffset.UtcNow;
        var books = new Dictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            var symbol = Symbol(row, tickers);
            var book = Book(Number(row, tickers.Bid!), Number(row, tickers.Ask!));
            // When the map names a time field, a row whose time cannot be parsed gets null and is
            // skipped below.
            var observed = tickers.Time == null ? now : MarketExchangeClock.FromUnixMilliseconds(Text(row, tickers.Time));
            // Rows whose book has no positive bid are skipped. This covers any book that Book
            // rejected as crossed or missing.
            if (BaseAsset(new(exchange, symbol)) == null || book.Bid <= 0m || observed == null)
                continue;
            // When a symbol repeats, the newer observation wins. On an equal time the first row
            // stays.
            if (!books.TryGetValue(symbol, out var old) || observed > old.ObservedAt)
                books[symbol] = new MarketBookSnapshot(book, observed.Value);
        }
        return books;
    }

    /// <summary>
    /// A book needs a positive bid and an ask at or above it. Bid 10 with ask 10.5 is kept; ask 9,
    /// or a missing side, gives the default book.
    /// </summary>
    private static PositionBook Book(decimal? bid, decimal? ask) =>
        bid > 0m && ask >= bid ? new PositionBook(bid.Value, ask!.Value) : default;

    /// <summary>
    /// With Upper set, symbols are upper-cased with invariant rules so they match the stored
    /// symbols.
    /// </summary>
    private static string Symbol(JsonElement row, Tickers tickers) =>
        tickers.Upper ? Text(row, tickers.Symbol).ToUpperInvariant() : Text(row, tickers.Symbol);

    /// <summary>
    /// Each dotted segment is looked up through Field, so "result.list" reads root.result.list. A
    /// missing segment stops at an undefined element rather than throwing.
    /// </summary>
    private static JsonElement Path(JsonElement root, string path) =>
        path.Length == 0 ? root : path.Split('.').Aggregate(root, Field);

    /// <summary>
    /// The request is disposed after the reply is parsed, because SendAsync is awaited inside the
    /// using scope.
    /// </summary>
    private static async Task<JsonElement> GetAsync(HttpClient http, string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        return await SendAsync(http, request, token);
    }

    /// <summary>
    /// The body is any object serialised by System.Text.Json and sent as UTF-8 application/json.
    /// </summary>
    private static async Task<JsonElement> PostAsync(HttpClient http, string url, object body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        return await SendAsync(http, request, token);
    }

    /// <summary>
    /// The user agent is added to each request sent here, for both GET and POST.
    /// </summary>
    private static async Task<JsonElement> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
    {
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        using var response = await http.SendAsync(request, token);
        // Any non-2xx status throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        // The whole body is buffered and parsed as JSON, so a non-JSON reply throws JsonException.
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // Clone makes the element independent of the document, which is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns the default, undefined element when the value is not an object or lacks the
    /// property. Chained lookups on bad payloads therefore never throw.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : default;

    /// <summary>
    /// Strings give their value and numbers their raw text; any other kind, or a missing field,
    /// gives "".
    /// </summary>
    private static string Text(JsonElement row, string name) =>
        Field(row, name).ValueKind is JsonValueKind.String or JsonValueKind.Number ? Field(row, name).ToString() : "";

    private static decimal? Number(JsonElement row, string name) => Number(Field(row, name));

    /// <summary>
    /// Numbers may come as JSON numbers or strings and are parsed with invariant culture and
    /// exponent support, so "1.5e3" gives 1500. Null, booleans, objects or unparsable text give
    /// null.
    /// </summary>
    private static decimal? Number(JsonElement value) =>
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number &&
        decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
}

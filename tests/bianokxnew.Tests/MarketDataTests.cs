/*
 * Covers the market-data side: pairing quotes from two venues into ranked candidates, filling
 * their price gaps from book snapshots, reading a venue's public perpetual tickers, probing a
 * source that fails, and decoding streamed book messages from three venues. Exchange replies come
 * from JSON held in the tests and served by RecordingHandler. The stream tests feed their messages
 * in order, because each reader keeps per-symbol state between calls.
 */
using System.Text.Json;

namespace bianokxnew.Tests;

public class MarketDataTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document, so it can still be
    /// read after this returns.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Only the turnover varies. The base asset is the symbol's first three characters, so
    /// "BTCUSDT" and "BTC_USDT" both give "BTC" and pair up, while a symbol such as "E-BTC-USDT"
    /// needs its asset set by hand.
    /// </summary>
    private static MarketScanQuote Quote(string symbol, decimal turnover) =>
        new(symbol, 100m, 110m, 100m, 105m, turnover) { BaseAsset = symbol[..3] };

    [Fact]
    public void Scanner_pairs_shared_assets_ranks_by_shared_turnover_and_needs_fresh_books()
    {
        var now = DateTimeOffset.UtcNow;
        (string, MarketScanQuote)[] quotes =
        [
            ("Bybit", Quote("BTCUSDT", 5000m)), ("Bybit", Quote("ETHUSDT", 9000m)),
            ("Gate", Quote("BTC_USDT", 3000m)), ("Gate", Quote("ETH_USDT", 1000m)), ("Gate", Quote("SOL_USDT", 8000m))
        ];
        var books = new Dictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>>
        {
            ["Bybit"] = new Dictionary<string, MarketBookSnapshot>
            {
                ["BTCUSDT"] = new(new PositionBook(99.9m, 100m), now), ["ETHUSDT"] = new(new PositionBook(10m, 10.1m), now)
            },
            ["Gate"] = new Dictionary<string, MarketBookSnapshot>
            {
                ["BTC_USDT"] = new(new PositionBook(100.2m, 100.3m), now.AddSeconds(-1)),
                ["ETH_USDT"] = new(new PositionBook(10.2m, 10.3m), now.AddSeconds(-31))
            }
        };

        // SOL trades only on Gate, so just two pairs come back. BTC ranks first because its shared
        // turnover of 3000, the smaller of 5000 and 3000, beats ETH's 1000.
        var candidates = MarketScanner.Candidates(quotes, books, now, "Bybit", "Gate");

        Assert.Equal(["Bybit · BTCUSDT / Gate · BTC_USDT", "Bybit · ETHUSDT / Gate · ETH_USDT"],
            candidates.Select(candidate => candidate.Contract.First.Exchange + " · " + candidate.Contract.First.Symbol
                + " / " + candidate.Contract.Second.Exchange + " · " + candidate.Contract.Second.Symbol));
        Assert.Equal([1, 2], candidates.Select(candidate => candidate.Rank));
        Assert.Equal(3000m, candidates[0].SharedTurnover);
        Assert.True(candidates[0].HasQuotes);
        // Buying on Bybit at its ask of 100 and selling on Gate at its bid of 100.2 gives (100.2 -
        // 100) / 100 = 0.002, which is 20 basis points.
        Assert.Equal(20m, candidates[0].FirstLongGap);
        // The pair's book time is the older of its two books, which is Gate's from one second ago.
        Assert.Equal(now.AddSeconds(-1), candidates[0].BookObservedAt);
        // The Gate ETH book is 31 seconds old, so that pair has no gaps.
        Assert.False(candidates[1].HasQuotes);
    }

    [Fact]
    public async Task CoinUp_scan_compares_its_books_with_the_other_venue()
    {
        var now = DateTimeOffset.UtcNow;
        var ms = now.ToUnixTimeMilliseconds();
        var coinup = new RecordingHandler(("contractName=E-BTC-USDT", $$$"""
            {"code":"0","data":{"contractName":"E-BTC-USDT","time":{{{ms}}},"bids":[["100.2","1"]],"asks":[["100.3","1"]]}}
            """));
        var bitget = new RecordingHandler(("/api/v2/mix/market/tickers", $$$"""
            {"code":"00000","data":[{"symbol":"BTCUSDT","bidPr":"99.9","askPr":"100","ts":"{{{ms}}}"}]}
            """));
        // The book dictionary is empty, so these candidates start without quotes and only the scan
        // can fill them in.
        var candidates = MarketScanner.Candidates([("Bitget", Quote("BTCUSDT", 5000m)),
                ("CoinUp.io", Quote("E-BTC-USDT", 3000m) with { BaseAsset = "BTC" })],
            new Dictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>>(), now, "Bitget", "CoinUp.io");

        // CoinUp.io's depth is read through its client, Bitget's books come through the delegate,
        // and the rate lookup returns an empty set of conversions.
        var scan = await CoinupMarketData.ScanPairedBooksAsync(coinup.Client(), candidates, false,
            (_, token) => BitgetTradingVenue.ReadMarketBooksAsync(bitget.Client(), token),
            (_, _) => Task.FromResult<IReadOnlyDictionary<string, PerpetualQuoteConversion>>(
                new Dictionary<string, PerpetualQuoteConversion>()),
            (_, _) => { }, CancellationToken.None);

        Assert.Equal((false, false), (scan.Failed, scan.MissingRates));
        Assert.True(scan.Candidates.Single().HasQuotes);
        // Bitget's ask of 100 against CoinUp.io's bid of 100.2 is a 20 bp gap.
        Assert.Equal(20m, scan.Candidates[0].FirstLongGap);
    }

    [Fact]
    public async Task Public_source_reads_the_venue_perpetuals_and_matches_other_venues_by_asset()
    {
        var handler = new RecordingHandler(("/v5/market/tickers?category=linear", """
            {"retCode":0,"result":{"list":[
              {"symbol":"BTCUSDT","lastPrice":"105","highPrice24h":"110","lowPrice24h":"100","turnover24h":"5000000"},
              {"symbol":"ETHUSDT","lastPrice":"0","highPrice24h":"1","lowPrice24h":"1","turnover24h":"1"},
              {"symbol":"BTCPERP","lastPrice":"105","highPrice24h":"110","lowPrice24h":"100","turnover24h":"7"},
              {"symbol":"SOLUSDT","lastPrice":"20","highPrice24h":"19","lowPrice24h":"21","turnover24h":"9"}]}}
            """));
        // The Bybit source is taken from the published list, so the test also checks which host it
        // calls.
        var source = PublicFuturesMarkets.Sources.Single(item => item.Name == "Bybit");

        var rows = await source.Read(handler.Client(), CancellationToken.None);

        Assert.Equal("api.bybit.com", handler.Requests.Single().Request.RequestUri!.Host);
        // ETHUSDT has a last price of 0 and BTCPERP is also dropped, which leaves the two USDT
        // rows.
        Assert.Equal(["BTCUSDT", "SOLUSDT"], rows.Select(row => row.Symbol));
        // The range is measured against the low: (110 - 100) / 100 = 10 percent.
        Assert.Equal(10m, rows[0].RangePercent);
        // A low above the high is no range at all.
        Assert.Null(rows[1].High);
        PublicFuturesRow[] others =
        [
            new("KuCoin", "XBTUSDTM", 104m, null, null, 100m), new("KuCoin", "ETHUSDTM", 2m, null, null, 900m),
            new("Gate", "BTC_USDT", 105m, null, null, 50m) { CanPair = false }, rows[1]
        ];
        // KuCoin's XBT contract matches the BTC row. The KuCoin ETH contract and the SOL row are
        // other assets, and the Gate BTC row is barred by CanPair.
        Assert.Equal(["XBTUSDTM"], PublicFuturesMarkets.MatchingContracts(rows[0], others).Select(row => row.Symbol));
    }

    [Fact]
    public async Task Probe_reports_a_failing_source_instead_of_throwing()
    {
        // The reader throws at once, as a refused connection would.
        var source = new PublicFuturesMarkets.Source("Gate", (_, _) => throw new HttpRequestException("连接被拒绝"));

        // The probe turns the exception into a result with zero contracts, the failure status and
        // the exception's message.
        var probe = await PublicFuturesMarkets.ProbeAsync(source, CancellationToken.None);

        Assert.Equal(("Gate", 0, "失败", "连接被拒绝"), (probe.Exchange, probe.ContractCount, probe.Status, probe.Failure));
    }

    [Fact]
    public void Bybit_ticker_delta_keeps_the_side_it_does_not_carry()
    {
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The reader keeps the last book for each symbol, so a delta only has to carry the fields
        // that changed.
        var messages = new LinearMarketBookStream.BookMessages(["BTCUSDT"], LinearMarketBookStream.Protocol.Bybit, TimeSpan.Zero);

        var snapshot = messages.Read(Json($$$"""{"topic":"tickers.BTCUSDT","type":"snapshot","ts":{{{ms}}},"data":{"symbol":"BTCUSDT","bid1Price":"100","bid1Size":"1","ask1Price":"100.5","ask1Size":"2"}}"""));
        // Five milliseconds later only the bid moves, and the ask of 100.5 is kept from the
        // snapshot.
        var delta = messages.Read(Json($$$"""{"topic":"tickers.BTCUSDT","type":"delta","ts":{{{ms + 5}}},"data":{"symbol":"BTCUSDT","bid1Price":"100.1"}}"""));

        Assert.Equal(new PositionBook(100m, 100.5m), snapshot!.Value.Snapshot.Book);
        Assert.Equal(new PositionBook(100.1m, 100.5m), delta!.Value.Snapshot.Book);
    }

    [Fact]
    public void LBank_depth_is_read_once_and_its_pong_told_apart()
    {
        var now = DateTimeOffset.UtcNow;
        var messages = new LBankBookMessages(["BTCUSDT"], TimeSpan.Zero, now);
        var depth = Json($$$"""{"tps":{"ch":"linear","t":"depth"},"data":{"s":"BTCUSDT","l":"25","q":"7","t":{{{now.ToUnixTimeMilliseconds()}}},"b":[["100","1"]],"a":[["100.5","2"]]}}""");

        // The first read of a depth message yields its best bid and ask, and reading the identical
        // message again yields null.
        Assert.Equal(new PositionBook(100m, 100.5m), messages.Read(depth, now)!.Value.Snapshot.Book);
        Assert.Null(messages.Read(depth, now));
        // Pongs are told apart by their content, and a depth message is not mistaken for one.
        Assert.True(LBankBookMessages.IsPong(Json("""{"action":"pong","ts":1,"sts":2}""")));
        Assert.False(LBankBookMessages.IsPong(depth));
    }

    [Fact]
    public void Bitfinex_book_applies_snapshot_then_level_and_fails_on_a_sequence_gap()
    {
        var now = DateTimeOffset.UtcNow;
        var ms = now.ToUnixTimeMilliseconds();
        var messages = new BitfinexBookMessages(["BTCF0:USTF0"], TimeSpan.Zero, now);

        // The subscription reply yields no book but ties channel 5 to the symbol, because the
        // array messages that follow name only the channel id.
        Assert.Null(messages.Read(Json("""{"event":"subscribed","channel":"book","symbol":"tBTCF0:USTF0","chanId":5}"""), now));
        // Each level is price, count and amount. A positive amount is a bid and a negative one an
        // ask, so the book is 100 / 101; the trailing numbers are sequence 1 and a time in
        // milliseconds.
        var snapshot = messages.Read(Json($"[5,[[100,1,2],[101,1,-3]],1,{ms}]"), now);
        // A count of 0 removes the level at 100, and sequence 2 follows 1.
        var update = messages.Read(Json($"[5,[100,0,1],2,{ms}]"), now);

        Assert.Equal(("BTCF0:USTF0", new PositionBook(100m, 101m)), (snapshot!.Value.Symbol, snapshot.Value.Snapshot.Book));
        // The only bid was deleted, so the book is one-sided and shown empty.
        Assert.Equal(default, update!.Value.Snapshot.Book);
        // Sequence 4 after 2 skips 3, so the reader throws rather than keep a book that may have
        // missed an update.
        Assert.Throws<InvalidDataException>(() => messages.Read(Json($"[5,[99,1,1],4,{ms}]"), now));
    }
}

/*
 * Tests per-exchange trading venues and account classes through in-process HttpMessageHandlers,
 * with no network server. Most tests give a RecordingHandler canned replies by route and read a
 * trading snapshot. They then submit a market order and recompute the signature from the recorded
 * headers and body. StagedHandler wraps one recorder to stamp a Date header on every reply. It can
 * also hand all requests after a chosen route to a second recorder, so reads after an order see
 * the position gone or reduced. RpcHandler does the same job for a JSON-RPC endpoint, keyed by
 * method name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew.Tests;

/// <summary>
/// Market orders of Bitfinex, Deribit, Kraken, Crypto.com, Bitrue, Deepcoin, LBank, XT and Toobit
/// as the pair execution sends them (snapshot, then order), and the position closes of CoinW,
/// OrangeX and CoinUp as the one-key clear sends them, against replies shaped as each exchange
/// documents.
/// </summary>
public class ExchangeBVenueTests
{
    /// <summary>
    /// One client order id shared by submits and canned replies, so replies that echo it (label,
    /// cliOrdId, client_oid) match what was sent.
    /// </summary>
    private const string Cid = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Evaluated on every read, 300 ms in the past, so timestamps in canned replies look current.
    /// </summary>
    private static long Fresh => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 300;

    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
    /// <summary>
    /// The default key "secret" matches the secret passed to most venue constructors here, and the
    /// result is lowercase hex.
    /// </summary>
    private static string Hmac(string text, string secret = "secret") =>
        Hex(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text)));
    private static string Header(HttpRequestMessage request, string name) => request.Headers.GetValues(name).Single();
    /// <summary>
    /// Picks the last recorded request whose path and query contain the route, so a later retry to
    /// the same route is the one checked.
    /// </summary>
    private static (HttpRequestMessage Request, string Body) Sent(RecordingHandler handler, string route) =>
        handler.Requests.Last(sent => sent.Request.RequestUri!.PathAndQuery.Contains(route, StringComparison.Ordinal));
    /// <summary>
    /// Each call gets its own directory named with a fresh GUID, so tests never share a recovery
    /// file.
    /// </summary>
    private static PerpetualOrderRecovery Recovery() =>
        new(Path.Combine(Path.GetTempPath(), "exchb-" + Guid.NewGuid().ToString("N"), "pending.json"));

    /// <summary>
    /// Sends each request to `before` until one whose path ends in `switchRoute` has gone out, then
    /// to `after`; every reply carries the Date header that the venues read as server time.
    /// </summary>
    private sealed class StagedHandler(RecordingHandler before, RecordingHandler? after = null, string switchRoute = "")
        : HttpMessageHandler
    {
        /// <summary>
        /// Once set, it stays set for the handler's lifetime.
        /// </summary>
        private bool switched;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The target is chosen before switched is updated, so the request that matches
            // switchRoute still goes to `before`; only requests after it reach `after`. In the
            // CoinW test the DELETE gets the 9001 reply and the next positions read gets the empty
            // list.
            var target = switched && after != null ? after : before;
            // An empty switchRoute never switches, so the single-recorder form only adds the Date
            // header.
            switched |= switchRoute.Length > 0 && request.RequestUri!.AbsolutePath.EndsWith(switchRoute, StringComparison.Ordinal);
            // disposeHandler false keeps the shared recorder usable across requests.
            var response = await new HttpMessageInvoker(target, false).SendAsync(request, token);
            response.Headers.Date = DateTimeOffset.UtcNow;
            return response;
        }

        internal HttpClient Client() => new(this);
    }

    /// <summary>
    /// OrangeX's single JSON-RPC address: each call is answered by its method with the call's id,
    /// and with the method's second result once `switchMethod` has been called.
    /// </summary>
    private sealed class RpcHandler(string switchMethod, params (string Method, string Before, string After)[] results)
        : HttpMessageHandler
    {
        internal List<(HttpRequestMessage Request, JsonElement Call)> Calls { get; } = [];
        private bool switched;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var call = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token)).RootElement;
            Calls.Add((request, call));
            var method = call.GetProperty("method").GetString();
            // Single throws if the called method is not listed, or is listed more than once.
            var (_, before, after) = results.Single(result => result.Method == method);
            // The call's id is echoed, and the chosen result text is inserted as raw JSON.
            var reply = $$"""{"jsonrpc":"2.0","id":{{call.GetProperty("id")}},"result":{{(switched ? after : before)}}}""";
            // Updated after the reply is built, so the switch method's own call still gets its
            // Before result.
            switched |= method == switchMethod;
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(reply) };
        }
    }

    [Fact]
    public async Task BitfinexSellIsSignedWithSha384AndItsEchoIsChecked()
    {
        var handler = new RecordingHandler(
            ("pair:futures", """[[["BTCF0:USTF0",[null,null,null,"0.0002","100"]]]]"""),
            ("/r/positions", "[]"),
            ("/ticker/", "[65000,2,65001,3]"),
            ("/order/submit", """[1,"on-req",null,null,[[777,null,42,"tBTCF0:USTF0",1,1,-0.5,-0.5,"MARKET"]],null,"SUCCESS","ok"]"""));
        // Venues accept an injected HttpClient, so requests go to the recorder instead of the
        // network.
        var venue = new BitfinexTradingVenue("key", "secret", handler.Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCF0:USTF0", default);
        var receipt = await venue.SubmitMarketAsync("BTCF0:USTF0", "42", false, false, 0.5m, 65000m, default);

        // The ask is the third element of the ticker array (65001), and the minimum 0.0002 comes
        // from the pair-info row.
        Assert.Equal(("BTC", 0.0002m, 65001m), (snapshot.Quantity.BaseAsset, snapshot.Quantity.OrderUnits.Minimum, snapshot.Book.Ask));
        var (request, body) = Sent(handler, "/order/submit");
        // A sell is a negative amount (-0.5), the symbol gains a leading t, and the client id "42"
        // is sent as the number 42.
        Assert.Equal("""{"type":"MARKET","symbol":"tBTCF0:USTF0","amount":"-0.5","cid":42,"flags":0}""", body);
        // The signed text is the full API path, then the bfx-nonce header, then the exact body; it
        // is hashed with HMAC-SHA384 as lowercase hex.
        var signed = "/api/v2/auth/w/order/submit" + Header(request, "bfx-nonce") + body;
        Assert.Equal(Hex(HMACSHA384.HashData("secret"u8, Encoding.UTF8.GetBytes(signed))), Header(request, "bfx-signature"));
        // The order id 777 is read from the first order inside the reply's notification array, and
        // IsBuy follows the negative amount.
        Assert.Equal(("777", false), (receipt.OrderId, receipt.IsBuy));
    }

    [Fact]
    public async Task DeribitBuySignsTheQueryInTheAuthorizationHeader()
    {
        var handler = new RecordingHandler(
            ("/get_instrument?", """{"result":{"instrument_name":"BTC_USDC-PERPETUAL","base_currency":"BTC","kind":"future","instrument_type":"linear","settlement_period":"perpetual","underlying_type":"crypto","quote_currency":"USDC","settlement_currency":"USDC","min_trade_amount":0.0001,"taker_commission":0.0005,"is_active":true}}"""),
            ("/get_position?", """{"result":{"instrument_name":"BTC_USDC-PERPETUAL","kind":"future","size_currency":0,"direction":"zero"}}"""),
            ("/get_order_book?", $$$"""{"usOut":{{{Fresh * 1000}}},"result":{"instrument_name":"BTC_USDC-PERPETUAL","timestamp":{{{Fresh}}},"state":"open","best_bid_price":65000,"best_ask_price":65001}}"""),
            ("/private/buy?", $$$$"""{"result":{"order":{"order_id":"USDC-123","instrument_name":"BTC_USDC-PERPETUAL","label":"{{{{Cid}}}}","direction":"buy","amount":0.1,"reduce_only":false}}}"""));
        var venue = new DeribitTradingVenue("key", "secret", handler.Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_USDC-PERPETUAL", default);
        var receipt = await venue.SubmitMarketAsync("BTC_USDC-PERPETUAL", Cid, true, false, 0.1m, 65001m, default);

        Assert.Equal((0.0005m, "USDC"), (snapshot.TakerFee, snapshot.QuoteAsset));
        var request = Sent(handler, "/private/buy?").Request;
        // Deribit orders are GETs, so all order fields ride in the query string in this order.
        Assert.Contains("type=market&amount=0.1&label=" + Cid + "&reduce_only=false", request.RequestUri!.Query);
        // The Authorization parameter is a comma list of name=value pairs; each one is split at
        // its first '=' into ts, nonce and sig.
        var fields = request.Headers.Authorization!.Parameter!.Split(',').ToDictionary(part => part[..part.IndexOf('=')], part => part[(part.IndexOf('=') + 1)..]);
        // The signed text is ts, nonce, GET and path with query, each followed by a newline, and
        // then an empty body line, which gives the trailing "\n\n".
        Assert.Equal(Hmac($"{fields["ts"]}\n{fields["nonce"]}\nGET\n{request.RequestUri.PathAndQuery}\n\n"), fields["sig"]);
        Assert.Equal(("USDC-123", "USDC"), (receipt.OrderId, receipt.PnlAsset));
    }

    [Fact]
    public async Task KrakenOrderSignsTheExactQueryUnderTheDecodedSecret()
    {
        var recorded = new RecordingHandler(
            ("/instruments", """{"result":"success","instruments":[{"symbol":"PF_XBTUSD","type":"flexible_futures","base":"XBT","quote":"USD","contractValueTradePrecision":4,"contractSize":1,"maxPositionSize":1000000,"tradeable":true}]}"""),
            ("/openpositions", """{"result":"success","openPositions":[]}"""),
            ("/pnlpreferences", """{"result":"success","preferences":[{"symbol":"PF_XBTUSD","pnlCurrency":"USD"}]}"""),
            ("/tickers/PF_XBTUSD", $$$"""{"result":"success","serverTime":"{{{DateTimeOffset.UtcNow:O}}}","ticker":{"symbol":"PF_XBTUSD","tag":"perpetual","bid":65000,"ask":65001}}"""),
            ("/sendorder", $$$$"""{"result":"success","sendStatus":{"order_id":"179f9af8-e45e-469d-b3e9-2fd4675cb7d0","status":"placed","cliOrdId":"{{{{Cid}}}}"}}"""));
        // The secret goes in Base64-encoded; the check below uses the decoded bytes of "secret" as
        // the HMAC key.
        var venue = new KrakenTradingVenue("key", Convert.ToBase64String("secret"u8), new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("PF_XBTUSD", default);
        var receipt = await venue.SubmitMarketAsync("PF_XBTUSD", Cid, false, true, 0.25m, 65000m, default);

        // The instrument's base XBT is reported as BTC, and contractValueTradePrecision 4 gives a
        // step of 0.0001 (10^-4).
        Assert.Equal(("BTC", 0.0001m, 0m), (snapshot.Quantity.BaseAsset, snapshot.Quantity.OrderUnits.Step, snapshot.Quantity.MinimumNotional));
        var request = Sent(recorded, "/sendorder").Request;
        // Drops the leading '?', since the signature covers the query without it.
        var query = request.RequestUri!.Query[1..];
        Assert.StartsWith("orderType=mkt&symbol=PF_XBTUSD&side=sell&size=0.25&cliOrdId=" + Cid + "&reduceOnly=true", query);
        // The text is hashed with SHA-256 first: query, then the Nonce header, then the path from
        // /api/v3 on.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(query + Header(request, "Nonce") + "/api/v3/sendorder"));
        // HMAC-SHA512 is applied to that 32-byte hash under the decoded secret, and the result is
        // Base64.
        Assert.Equal(Convert.ToBase64String(HMACSHA512.HashData("secret"u8, hash)), Header(request, "Authent"));
        Assert.Equal(("179f9af8-e45e-469d-b3e9-2fd4675cb7d0", "合约单位"), (receipt.OrderId, receipt.QuantityUnit));
    }

    [Fact]
    public async Task CryptoComOrderSignsTheSortedParameters()
    {
        var recorded = new RecordingHandler(
            ("/public/get-instruments", """{"code":0,"result":{"data":[{"symbol":"BTCUSD-PERP","inst_type":"PERPETUAL_SWAP","base_ccy":"BTC","quote_ccy":"USD","product_type":"DIGITAL_CURRENCIES","expiry_timestamp_ms":0,"qty_tick_size":"0.0001","contract_size":"1","tradable":true}]}}"""),
            ("/private/get-positions", """{"code":0,"result":{"data":[]}}"""),
            ("/private/get-instrument-fee-rate", """{"code":0,"result":{"instrument_name":"BTCUSD-PERP","effective_taker_rate_bps":"5"}}"""),
            ("/private/user-balance", """{"code":0,"result":{"data":[{"instrument_name":"USD","position_limit":"65001","used_position_limit":"0","total_available_balance":"1000","is_liquidating":false}]}}"""),
            ("/public/get-book", $$$"""{"code":0,"result":{"instrument_name":"BTCUSD-PERP","data":[{"bids":[["65000","1","1"]],"asks":[["65001","1","1"]],"t":{{{Fresh}}}}]}}"""),
            ("/private/create-order", $$$$"""{"code":0,"result":{"order_id":"6530219466236720401","client_oid":"{{{{Cid}}}}"}}"""));
        var venue = new CryptoComTradingVenue("key", "secret", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSD-PERP", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSD-PERP", Cid, true, false, 0.01m, 65001m, default);

        // effective_taker_rate_bps 5 becomes the rate 0.0005 (5 / 10000); the USD position_limit
        // of 65001 equals the ask, and the expected market-open maximum is 1.
        Assert.Equal((0.0005m, 1m, true), (snapshot.TakerFee, snapshot.MarketOpenMaximum, snapshot.OpeningAllowed));
        using var sent = JsonDocument.Parse(Sent(recorded, "/private/create-order").Body);
        var root = sent.RootElement;
        // The signed text is method, id, api key, the params sorted by name and joined as
        // name+value with no separators, then the nonce.
        var signed = $"private/create-order{root.GetProperty("id")}keyclient_oid{Cid}instrument_nameBTCUSD-PERPquantity0.01sideBUYtypeMARKET{root.GetProperty("nonce")}";
        Assert.Equal(Hmac(signed), root.GetProperty("sig").GetString());
        Assert.Equal(("6530219466236720401", "USD"), (receipt.OrderId, receipt.PnlAsset));
    }

    [Fact]
    public async Task BitrueOpenIsSignedOnTheServerClock()
    {
        var recorded = new RecordingHandler(
            ("/fapi/v1/contracts", """[{"symbol":"E-BTC-USDT","status":"1","type":"E","side":"1","multiplierCoin":"BTC","multiplier":"0.0001","minOrderVolume":"1","minOrderMoney":"5","maxMarketVolume":"100000","maxMarketMoney":"1000000"}]"""),
            ("/fapi/v1/time", $$$"""{"serverTime":{{{Fresh}}}}"""),
            ("/fapi/v2/account", """{"code":"0","data":{"account":[{"marginCoin":"USDT","positionVos":[]}]}}"""),
            ("/fapi/v2/commissionRate", """{"code":"0","data":{"contractName":"E-BTC-USDT","openTakerFeeRate":"0.0006","closeTakerFeeRate":"0.0004"}}"""),
            ("/fapi/v1/depth", $$$"""{"bids":[["65000","5"]],"asks":[["65001","5"]],"time":{{{Fresh}}}}"""),
            ("/fapi/v1/order", """{"code":"0","data":{"orderId":"1690615676032452985"}}"""));
        var venue = new BitrueTradingVenue("key", "secret", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("E-BTC-USDT", default);
        var receipt = await venue.SubmitMarketAsync("E-BTC-USDT", "abc123", true, false, 3m, 65001m, default);

        // The fee is openTakerFeeRate (0.0006, not the close rate), flagged as estimated, and the
        // minimum notional comes from minOrderMoney.
        Assert.Equal((0.0006m, true, 5m), (snapshot.TakerFee, snapshot.TakerFeeEstimated, snapshot.Quantity.MinimumNotional));
        var (request, body) = Sent(recorded, "/fapi/v1/order");
        // origQty and openPrice are JSON numbers, and openPrice is the price passed to
        // SubmitMarketAsync.
        Assert.Equal("""{"contractName":"E-BTC-USDT","clientOrderId":"abc123","side":"BUY","type":"MARKET","positionType":1,"action":"OPEN","origQty":3,"openPrice":65001}""", body);
        // Signed as the X-CH-TS header, then method, path and exact body, in lowercase hex.
        Assert.Equal(Hmac(Header(request, "X-CH-TS") + "POST/fapi/v1/order" + body), Header(request, "X-CH-SIGN"));
        Assert.Equal(("1690615676032452985", "张"), (receipt.OrderId, receipt.QuantityUnit));
    }

    /// <summary>
    /// The order reply's data may be a single object or a one-element array; both must give the
    /// same receipt.
    /// </summary>
    [Theory]
    [InlineData("""{"ordId":"1000587866808715","clOrdId":"abc123","sCode":"0"}""")]
    [InlineData("""[{"ordId":"1000587866808715","clOrdId":"abc123","sCode":"0"}]""")]
    public async Task DeepcoinCloseOfAShortBuysOnTheMergedShortSide(string placed)
    {
        var recorded = new RecordingHandler(
            ("/deepcoin/market/instruments", """{"code":"0","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","baseCcy":"BTC","ctType":"linear","settleCcy":"USDT","quoteCcy":"USDT","productGroup":"SwapU","assetType":"crypto","state":"live","ctValCcy":"BTC","ctVal":"0.001","lotSz":"1","minSz":"1","maxMktSz":"100000"}]}"""),
            ("/deepcoin/account/trade-fee", """{"code":"0","data":[{"instType":"SWAP","takerU":"0.0005"}]}"""),
            ("/deepcoin/v2/account/positions", """{"code":"0","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","ccy":"USDT","mgnMode":"cross","mrgPosition":"merge","posSide":"short","pos":"7"}]}"""),
            ("/deepcoin/market/tickers", $$$"""{"code":"0","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","bidPx":"65000","askPx":"65001","ts":"{{{Fresh}}}"}]}"""),
            ("/deepcoin/market/time", $$$"""{"code":"0","data":{"ts":"{{{Fresh}}}"}}"""),
            ("/deepcoin/trade/order", $$"""{"code":"0","data":{{placed}}}"""));
        var venue = new DeepcoinTradingVenue("key", "secret", "phrase", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USDT-SWAP", default);
        // Buying with reduce-only set is how a short is closed; the quantity is the full 7 lots.
        var receipt = await venue.SubmitMarketAsync("BTC-USDT-SWAP", "abc123", true, true, 7m, 65001m, default);

        // Only the short side holds units, and each lot is ctVal 0.001 BTC.
        Assert.Equal((0m, 7m, 0.001m), (snapshot.LongOrderUnits, snapshot.ShortOrderUnits, snapshot.Quantity.BaseUnitsPerOrderUnit));
        var (request, body) = Sent(recorded, "/deepcoin/trade/order");
        // posSide stays "short" while side is "buy", and tdMode and mrgPosition are copied from
        // the position row.
        Assert.Equal("""{"instId":"BTC-USDT-SWAP","tdMode":"cross","ccy":"USDT","clOrdId":"abc123","side":"buy","posSide":"short","mrgPosition":"merge","ordType":"market","sz":"7","reduceOnly":true}""", body);
        var signed = Header(request, "DC-ACCESS-TIMESTAMP") + "POST/deepcoin/trade/order" + body;
        // Base64 HMAC-SHA256 over timestamp header, POST, path and body, in the same layout as
        // OKX.
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData("secret"u8, Encoding.UTF8.GetBytes(signed))), Header(request, "DC-ACCESS-SIGN"));
        Assert.Equal(("1000587866808715", "phrase"), (receipt.OrderId, Header(request, "DC-ACCESS-PASSPHRASE")));
    }

    [Fact]
    public async Task LBankHedgeCloseOfALongSellsOnPositionIndexOne()
    {
        var id = Guid.NewGuid().ToString("D");
        var recorded = new RecordingHandler(
            ("/market/symbols", """{"code":"200","data":{"list":[{"symbol":"BTCUSDT","baseCoin":"BTC","quoteCoin":"USDT","category":"linear","status":"online","state":"1","quantityPrecision":"0.001","minOrderQty":"0.001","maxOrderQty":"100","minOrderAmount":"5"}]}}"""),
            ("/position/list", """{"code":"200","data":{"cursor":"","perpetualPositions":[{"symbol":"BTCUSDT","category":"linear","positionMode":"3","side":"LONG","qty":"0.02","reduceOnly":false,"isAvailable":true,"positionStatus":"NORMAL"}]}}"""),
            ("/account/fee-rate", """{"code":"200","data":{"list":[{"symbol":"BTCUSDT","category":"linear","takerFeeRate":"0.0006"}]}}"""),
            ("/market/tickers", $$$"""{"code":"200","data":{"list":[{"symbol":"BTCUSDT","bid1Price":"65000","ask1Price":"65001","markPrice":"65000.5","ts":"{{{Fresh}}}"}]}}"""),
            ("/market/time", $$$"""{"code":"200","data":{"serverTime":"{{{Fresh}}}"}}"""),
            ("/order/create", $$$$"""{"code":"200","data":{"orderId":"1234567","orderLinkId":"{{{{id}}}}"}}"""));
        var venue = new LBankTradingVenue("key", "secret", "salt", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", id, false, true, 0.02m, 65000m, default);

        // MinimumNotionalPrice is the markPrice 65000.5, not the bid or the ask.
        Assert.Equal((0.02m, 65000.5m, 5m), (snapshot.LongOrderUnits, snapshot.MinimumNotionalPrice, snapshot.Quantity.MinimumNotional));
        var (request, body) = Sent(recorded, "/order/create");
        using var order = JsonDocument.Parse(body);
        // Selling with reduce-only on index 1 closes the long side of the hedge.
        Assert.Equal((1, "SELL", true), (order.RootElement.GetProperty("positionIdx").GetInt32(),
            order.RootElement.GetProperty("side").GetString(), order.RootElement.GetProperty("reduceOnly").GetBoolean()));
        // Six newline-joined parts: method, path, an empty query line, lowercase hex SHA-256 of
        // the body, then the ex-timestamp and ex-nonce headers.
        var signed = string.Join('\n', "POST", "/api/v3/order/create", "", Hex(SHA256.HashData(Encoding.UTF8.GetBytes(body))),
            Header(request, "ex-timestamp"), Header(request, "ex-nonce"));
        // The HMAC key is the secret followed by the salt from the constructor.
        Assert.Equal(Hmac(signed, "secretsalt"), Header(request, "ex-signature"));
        Assert.Equal(("1234567", "BTC"), (receipt.OrderId, receipt.QuantityUnit));
    }

    [Fact]
    public async Task XtOpenShortSignsTheBodyWithTheAppKeyAndPath()
    {
        var recorded = new RecordingHandler(
            ("/symbol/detail", """{"returnCode":0,"result":{"symbol":"btc_usdt","underlyingType":"U_BASED","contractType":"PERPETUAL","productType":"perpetual","quoteCoin":"usdt","baseCoin":"btc","isOpenApi":true,"tradeSwitch":true,"state":0,"inPreMarket":false,"supportOrderType":"LIMIT,MARKET","openSwitch":true,"contractSize":"0.0001","minQty":"1","maxMarketOrderQty":"100000","minNotional":"5","quantityPrecision":"0","takerFee":"0.0006"}}"""),
            ("/position/list", """{"returnCode":0,"result":[]}"""),
            ("/account/info", """{"returnCode":0,"result":{"allowTrade":true,"allowOpenPosition":true}}"""),
            ("/q/mark-price", $$$"""{"returnCode":0,"result":{"s":"btc_usdt","p":"65000.5","t":{{{Fresh}}}}}"""),
            ("/q/depth", $$$"""{"returnCode":0,"result":{"s":"btc_usdt","b":[["65000","10"]],"a":[["65001","10"]],"t":{{{Fresh}}}}}"""),
            ("/public/time", $$$"""{"returnCode":0,"result":{{{Fresh}}}}"""),
            ("/order/create", """{"returnCode":0,"result":"257894565"}"""));
        var venue = new XtTradingVenue("key", "secret", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_USDT", default);
        var receipt = await venue.SubmitMarketAsync("BTC_USDT", Cid, false, false, 12m, 65000m, default);

        // contractSize 0.0001 becomes BaseUnitsPerOrderUnit, and openSwitch with allowOpenPosition
        // leaves opening allowed.
        Assert.Equal(("BTC", 0.0001m, true), (snapshot.Quantity.BaseAsset, snapshot.Quantity.BaseUnitsPerOrderUnit, snapshot.OpeningAllowed));
        var (request, body) = Sent(recorded, "/order/create");
        // The symbol is lowercased in the body, and a non-reduce sell opens with positionSide
        // SHORT; origQty is a bare number.
        Assert.Equal($$"""{"symbol":"btc_usdt","clientOrderId":"{{Cid}}","orderSide":"SELL","positionSide":"SHORT","orderType":"MARKET","origQty":12}""", body);
        // The signed text is the header part (appkey and timestamp as a query string), then '#',
        // the path, '#' and the body.
        var signed = $"xt-validate-appkey=key&xt-validate-timestamp={Header(request, "xt-validate-timestamp")}#/future/trade/v1/order/create#{body}";
        Assert.Equal(Hmac(signed), Header(request, "xt-validate-signature"));
        // The receipt keeps the symbol as the caller passed it, not the lowercased body form.
        Assert.Equal(("257894565", "BTC_USDT"), (receipt.OrderId, receipt.Symbol));
    }

    [Fact]
    public async Task ToobitHedgeCloseOfALongSignsTheQuery()
    {
        var recorded = new RecordingHandler(
            ("/api/v1/exchangeInfo", """{"contracts":[{"symbol":"BTC-SWAP-USDT","underlying":"BTC","quoteAsset":"USDT","marginToken":"USDT","inverse":false,"status":"TRADING","contractMultiplier":"0.001","minTradePrecision":"1","filters":[{"filterType":"LOT_SIZE","minQty":"0.001","maxQty":"100","stepSize":"0.001"}]}]}"""),
            ("/futures/positions", """[{"symbol":"BTC-SWAP-USDT","side":"LONG","position":"4","available":"4","avgPrice":"65000","marginType":"CROSS"}]"""),
            ("/quote/v1/depth", $$$"""{"t":{{{Fresh}}},"b":[["65000","1"]],"a":[["65001","1"]]}"""),
            ("/api/v1/time", $$$"""{"serverTime":{{{Fresh}}}}"""),
            ("/api/v2/futures/order", $$$$"""{"code":200,"data":{"orderId":"1869","clientOrderId":"{{{{Cid}}}}","symbol":"BTC-SWAP-USDT","side":"SELL","positionSide":"LONG","origQty":"4"}}"""));
        var venue = new ToobitTradingVenue("key", "secret", new StagedHandler(recorded).Client());

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-SWAP-USDT", default);
        var receipt = await venue.SubmitMarketAsync("BTC-SWAP-USDT", Cid, false, true, 4m, 65000m, default);

        // The expected limits equal the LOT_SIZE values divided by contractMultiplier: 0.001 /
        // 0.001 = 1 and 100 / 0.001 = 100000 contracts.
        Assert.Equal((4m, 1m, 100000m), (snapshot.LongOrderUnits, snapshot.Quantity.OrderUnits.Minimum, snapshot.Quantity.OrderUnits.Maximum));
        var request = Sent(recorded, "/api/v2/futures/order").Request;
        var query = request.RequestUri!.Query[1..];
        // The signature is the last query parameter, and 11 is the length of "&signature=".
        var signature = query.IndexOf("&signature=", StringComparison.Ordinal);
        Assert.StartsWith($"symbol=BTC-SWAP-USDT&side=SELL&positionSide=LONG&type=MARKET&quantity=4&newClientOrderId={Cid}&category=USDT", query);
        // The HMAC covers every query parameter before the signature, in the order sent.
        Assert.Equal(Hmac(query[..signature]), query[(signature + 11)..]);
        Assert.Equal(("1869", "key"), (receipt.OrderId, Header(request, "X-BB-APIKEY")));
    }

    [Fact]
    public async Task CoinwCloseDeletesThePositionByIdAndConfirmsItIsGone()
    {
        const string position = """{"id":"2435521222631982507","instrument":"BTC","base":"btc","currentPiece":"3","direction":"long","positionModel":"1","openPrice":"65000","profitUnreal":"1.5","status":"open"}""";
        // Before the switch, the positions list holds one row and the DELETE reply carries value
        // 9001.
        var before = new RecordingHandler(("/positions/all", $$"""{"code":0,"data":[{{position}}]}"""), ("/v1/perpum/positions", """{"code":0,"data":{"value":"9001"}}"""));
        var after = new RecordingHandler(("/positions/all", """{"code":0,"data":[]}"""));
        // Requests go to `after` only once the DELETE on /v1/perpum/positions has gone out, so the
        // follow-up read finds no positions.
        var account = new CoinwAccount(new StagedHandler(before, after, "/v1/perpum/positions").Client(), "key", "secret");

        var target = (await account.ReadCloseTargetsAsync(default)).Single();
        // The recovery file comes from a fresh temp path, and the confirmation callback always
        // allows the close.
        var result = await account.ClosePositionAsync(target, Recovery(), () => true, default);

        // Instrument "BTC" becomes the symbol BTCUSDT, and positionModel "1" maps to the margin
        // label checked here.
        Assert.Equal(("BTCUSDT", "全仓"), (target.Holding.Symbol, target.Holding.Position.Margin));
        var (request, body) = Sent(before, "/v1/perpum/positions");
        // The close is an HTTP DELETE with a JSON body: piece is the position id, and marketPiece
        // is its 3 contracts.
        Assert.Equal((HttpMethod.Delete, """{"piece":"2435521222631982507","modelPrice":"execute","marketPiece":3}"""), (request.Method, body));
        var signed = Header(request, "timestamp") + "DELETE/v1/perpum/positions" + body;
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData("secret"u8, Encoding.UTF8.GetBytes(signed))), Header(request, "sign"));
        // The message contains the exchange order id 9001 from the DELETE reply, after the empty
        // re-read confirmed the close.
        Assert.Contains("复查确认该持仓已平。交易所单号 9001", result);
    }

    [Fact]
    public async Task OrangexOneWayCloseSellsReduceOnlyAndWaitsForTheFinalOrder()
    {
        const string position = """[{"instrument_name":"BTC-USDT-PERPETUAL","pos_id":"0","size":"2","direction":"buy","margin_type":"cross","average_price":"65000","floating_profit_loss":"1"}]""";
        // After the sell call, positions read as [] and the order-state query returns the filled
        // order 789.
        var handler = new RpcHandler("/private/sell",
            ("/public/auth", """{"access_token":"tok","scope":"account:read trade:read_write"}""", """{"access_token":"tok","scope":"account:read trade:read_write"}"""),
            ("/private/get_positions", position, "[]"),
            ("/private/sell", """{"order":{"order_id":"789"}}""", ""),
            ("/private/get_order_state", "", """{"order_id":"789","instrument_name":"BTC-USDT-PERPETUAL","direction":"sell","order_type":"market","reduce_only":true,"amount":"2","filled_amount":"2","order_state":"filled"}"""));
        // A plain HttpClient is used here, so replies carry no Date header.
        var account = new OrangexAccount("key", "secret", new HttpClient(handler));

        var target = (await account.ReadCloseTargetsAsync(default)).Single();
        var result = await account.ClosePositionAsync(target, Recovery(), () => true, default);

        static string Method(JsonElement call) => call.GetProperty("method").GetString()!;
        var (request, sell) = handler.Calls.Single(call => Method(call.Call) == "/private/sell");
        var order = sell.GetProperty("params");
        // In one-way mode the position id sent is "BOTH"; the bearer token is the access_token
        // returned by /public/auth.
        Assert.Equal(("BOTH", true, 2m, "tok"), (order.GetProperty("position_id").GetString(), order.GetProperty("reduce_only").GetBoolean(),
            order.GetProperty("amount").GetDecimal(), request.Headers.Authorization!.Parameter));
        // The custom order id must be a GUID in the 32-digit "N" format.
        Assert.True(Guid.TryParseExact(order.GetProperty("custom_order_id").GetString(), "N", out _));
        var auth = handler.Calls.First(call => Method(call.Call) == "/public/auth").Call.GetProperty("params");
        // The auth signature covers key, timestamp and nonce, each followed by a newline, in
        // lowercase hex.
        Assert.Equal(Hmac($"key\n{auth.GetProperty("timestamp")}\n{auth.GetProperty("nonce")}\n"), auth.GetProperty("signature").GetString());
        // The close ends by polling the order state, not by re-reading positions.
        Assert.Equal("/private/get_order_state", Method(handler.Calls[^1].Call));
        Assert.Contains("复查确认该持仓已平。交易所单号 789", result);
    }

    [Fact]
    public async Task CoinupCloseSendsTheMarginModeAndChecksTheFinalOrder()
    {
        const string position = """{"id":"123","side":"BUY","volume":"5","positionType":"1","status":"1","freezeLock":"0","pendingCloseVolume":"0","avgPrice":"65000","unRealizedAmount":"1"}""";
        const string order = """{"orderId":"456","contractName":"E-BTC-USDT","side":"SELL","action":"CLOSE","type":"MARKET","positionType":"1","origQty":"5","executedQty":"5","status":"FILLED"}""";
        var before = new RecordingHandler(("/fapi/v1/account", $$"""{"account":[{"marginCoin":"USDT","positionVos":[{"contractName":"E-BTC-USDT","positions":[{{position}}]}]}]}"""), ("/fapi/v1/order", order));
        var after = new RecordingHandler(("/fapi/v1/account", """{"account":[{"marginCoin":"USDT","positionVos":[]}]}"""), ("/fapi/v1/order", order));
        // The first order POST goes to `before`; the order lookup that follows it goes to `after`,
        // and so does the positions read if it comes later.
        var account = new CoinupAccount(new StagedHandler(before, after, "/fapi/v1/order").Client(), "key", "secret");

        var target = (await account.ReadCloseTargetsAsync(default)).Single();
        var result = await account.ClosePositionAsync(target, Recovery(), () => true, default);

        var (request, body) = Sent(before, "/fapi/v1/order");
        using var sent = JsonDocument.Parse(body);
        // The close sells with action CLOSE, copies positionType 1 from the position, and sends
        // all 5 of its volume.
        Assert.Equal(("SELL", "CLOSE", 1, 5m), (sent.RootElement.GetProperty("side").GetString(), sent.RootElement.GetProperty("action").GetString(),
            sent.RootElement.GetProperty("positionType").GetInt32(), sent.RootElement.GetProperty("volume").GetDecimal()));
        Assert.Equal(Hmac(Header(request, "X-CH-TS") + "POST/fapi/v1/order" + body), Header(request, "X-CH-SIGN"));
        // The last request to `after` looks the order up by clientOrderId, which must equal the
        // clientId sent in the body.
        Assert.Contains("clientOrderId=" + sent.RootElement.GetProperty("clientId").GetString(), after.Requests[^1].Request.RequestUri!.Query);
        Assert.Contains("复查确认该持仓已平。交易所单号 456", result);
    }

    [Fact]
    public async Task DeepcoinRecoveryOfAPartlyFilledCloseLeavesTheRemainderOnTheSameSide()
    {
        // Shared row prefix; the before and after rows differ only in pos (10, then 6) and uTime.
        const string row = """{"instType":"SWAP","instId":"BTC-USDT-SWAP","ccy":"USDT","posId":"5001","posSide":"long","mgnMode":"cross","mrgPosition":"merge","cTime":"1700000000000","avgPx":"65000",""";
        // The order asked for 10 but filled 4 before it was canceled, leaving 6 of the position
        // open on the long side.
        const string order = """{"code":"0","data":[{"ordId":"777","clOrdId":"abc123","instId":"BTC-USDT-SWAP","instType":"SWAP","tdMode":"cross","mrgPosition":"merge","side":"sell","posSide":"long","ordType":"market","reduceOnly":true,"sz":"10","accFillSz":"4","state":"canceled"}]}""";
        const string instruments = """{"code":"0","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","baseCcy":"BTC","ctType":"linear","settleCcy":"USDT","quoteCcy":"USDT","productGroup":"SwapU","assetType":"crypto","state":"live","ctValCcy":"BTC","ctVal":"0.001","lotSz":"1","minSz":"1","maxMktSz":"100000"}]}""";
        var before = new RecordingHandler(("/market/instruments", instruments),
            ("/account/positions", $$"""{"code":"0","data":[{{row}}"pos":"10","uTime":"1700000001000"}]}"""),
            ("/market/tickers", $$$"""{"code":"0","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","bidPx":"65000","askPx":"65001","ts":"{{{Fresh}}}"}]}"""),
            ("/market/time", $$$"""{"code":"0","data":{"ts":"{{{Fresh}}}"}}"""),
            ("/trade/order", order));
        var after = new RecordingHandler(("/trade/order", order), ("/account/positions", $$"""{"code":"0","data":[{{row}}"pos":"6","uTime":"1700000009000"}]}"""),
            ("/trade/fills", """{"code":"0","data":[{"tradeId":"31","billId":"41","ordId":"777","instId":"BTC-USDT-SWAP","instType":"SWAP","side":"sell","posSide":"long","fillSz":"4","fillPx":"65000","fee":"0.1","feeCcy":"usdt","ts":"1700000009000"}]}"""));
        // ClosePositionId 5001 matches the row's posId, so recovery follows that position.
        var venue = new DeepcoinTradingVenue("key", "secret", "phrase", new StagedHandler(before, after, "/trade/order").Client())
            { AccountClearOnly = true, ClosePositionId = 5001 };

        // Loads instrument and position state before DescribeClosePosition is called.
        await venue.ReadTradingSnapshotAsync("BTC-USDT-SWAP", default);
        var attempt = new PerpetualOrderAttempt("Deepcoin", "BTC-USDT-SWAP", "abc123", 10m)
            { ExchangeOrderId = "777", PositionBeforeClose = venue.DescribeClosePosition("BTC-USDT-SWAP", true) };

        // With the flag false, recovery gives no result.
        Assert.Null(await venue.RecoverClearAsync(attempt, false, default));
        // With it true, it returns order 777 and a remainder of 6, which is the 10 before the
        // close minus the 4 filled.
        Assert.Equal(("777", 6m), await venue.RecoverClearAsync(attempt, true, default));
    }

    [Fact]
    public async Task CryptoComRecoveryFindsTheLostCloseInTheOrderHistory()
    {
        // Two seconds before now, so the order's create_time (submitted + 100) falls after the
        // submit time.
        var submitted = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 2000;
        var handler = new RecordingHandler(
            ("/private/get-order-history", $$$"""{"code":0,"result":{"data":[{"order_id":"111","client_oid":"{{{Cid}}}","instrument_name":"BTCUSD-PERP","order_type":"MARKET","side":"SELL","exec_inst":["REDUCE_ONLY"],"quantity":"0.5","status":"FILLED","cumulative_quantity":"0.5","create_time":{{{submitted + 100}}}}]}}"""),
            ("/private/get-trades", $$$"""{"code":0,"result":{"data":[{"trade_id":"t1","order_id":"111","client_oid":"{{{Cid}}}","instrument_name":"BTCUSD-PERP","side":"SELL","traded_quantity":"0.5","create_time":{{{submitted + 150}}}}]}}"""),
            ("/private/get-positions", """{"code":0,"result":{"data":[]}}"""));
        var venue = new CryptoComTradingVenue("key", "secret", handler.Client()) { AccountClearOnly = true };
        var attempt = new PerpetualOrderAttempt("Crypto.com", "BTCUSD-PERP", Cid, 0.5m) { SubmittedAtMilliseconds = submitted };

        // The filled reduce-only order matching Cid is found in history, and the remaining
        // position is 0 since get-positions is empty.
        Assert.Equal(("111", 0m), await venue.RecoverClearAsync(attempt, true, default));
        using var query = JsonDocument.Parse(Sent(handler, "/private/get-order-history").Body);
        // The search window opens one minute before the submit, in nanoseconds: submitted
        // 1,700,000,000,000 ms gives start_time 1,699,999,940,000,000,000.
        Assert.Equal(((submitted - 60000) * 1000000).ToString(), query.RootElement.GetProperty("params").GetProperty("start_time").GetString());
    }

    [Fact]
    public async Task CoinupHistoryGroupsByContractAndReadsAShortPageAsComplete()
    {
        // Two trades, newest first: a close with realized 10, then the open it follows.
        var handler = new RecordingHandler(("/fapi/v1/myTrades", """[{"id":"9","orderId":"81","contractName":"E-BTC-USDT","orderSide":"SELL","openOrClose":"CLOSE","price":"66000","volume":"5","quoteAmt":"33","tradeFee":"0.02","realized":"10","time":1700000060000},{"id":"8","orderId":"80","contractName":"E-BTC-USDT","orderSide":"BUY","openOrClose":"OPEN","price":"65000","volume":"5","quoteAmt":"32.5","tradeFee":"0.02","realized":"0","time":1700000000000}]"""));
        var account = new CoinupAccount(handler.Client(), "key", "secret");

        var (fills, _, _, _, retried) = await account.ReadAllTradeHistoryAsync(["E-BTC-USDT"],
            DateTimeOffset.FromUnixTimeMilliseconds(1699999999000), DateTimeOffset.FromUnixTimeMilliseconds(1700000099000), default);

        // A single short page gave the whole range, so no retry was needed.
        Assert.False(retried);
        // Fills come out oldest first; the fee of 0.02 is stored as -0.02, and realized PnL is
        // kept as given (0 for the open, 10 for the close).
        Assert.Equal([("买", "多仓", 65000m, -0.02m, 0m, "8"), ("卖", "多仓", 66000m, -0.02m, 10m, "9")],
            fills.Select(fill => (fill.Side, fill.PositionSide, fill.Price, fill.Fee!.Value, fill.RealizedPnl!.Value, fill.TradeId)));
        // Exactly one request, filtered by contract name as the first query parameter.
        Assert.StartsWith("?contractName=E-BTC-USDT&", handler.Requests.Single().Request.RequestUri!.Query);
    }

    [Fact]
    public async Task CoinwOrderPagesStopAtTheFirstRowOlderThanTheRange()
    {
        // Builds one order row; orderId is "1" followed by the id, so row "2" has orderId "12".
        static string Order(string id, string time) => $$$"""{"id":"{{{id}}}","orderId":"1{{{id}}}","updatedDate":"{{{time}}}","instrument":"btc","status":"close","direction":"long","orderStatus":"finish","closePrice":"66000","closedPiece":"3","fee":"0.5","netProfit":"3"}""";
        // The second row's time (1600000000000) is before the range start 1700000000000.
        var handler = new RecordingHandler(("/orders/deals/history", $$$"""{"code":0,"data":{"rows":[{{{Order("2", "1700000060000")}}},{{{Order("1", "1600000000000")}}}]}}"""));
        var account = new CoinwAccount(handler.Client(), "key", "secret");

        var (orders, complete) = await account.ReadTradeOrdersAsync("BTCUSDT",
            DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), DateTimeOffset.FromUnixTimeMilliseconds(1700000099000), default);

        // Reaching a row older than the range marks the history complete without requesting page
        // 2.
        Assert.True(complete);
        // Only the in-range row is kept; its closedPiece 3 becomes Contracts, and netProfit 3
        // becomes NetProfit.
        Assert.Equal(("12", "平多", 3m, 3m), (orders.Single().OrderId, orders[0].Action, orders[0].Contracts, orders[0].NetProfit));
        // The symbol BTCUSDT is sent as instrument=BTC, with page 1 of size 100.
        Assert.EndsWith("?instrument=BTC&page=1&pageSize=100", handler.Requests.Single().Request.RequestUri!.PathAndQuery);
    }
}

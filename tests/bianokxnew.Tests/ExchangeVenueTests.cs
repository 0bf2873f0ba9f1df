/*
 * Exercises each venue's snapshot read and market-order submit against canned replies that a
 * RecordingHandler is built with, given as (path fragment, reply body) pairs. Each test then
 * inspects the one recorded POST to check the order fields, recomputes the venue's signature from
 * that request's own headers and body, and checks the receipt. Later tests cover three other
 * paths: recovery of a partly or fully filled clear, refusal before anything is sent, and
 * trade-history reading. Some of these replace an entry in the route array between calls so that a
 * later read sees a different reply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew.Tests;

/// <summary>
/// Market orders of the centralised USDT-perpetual venues as the pair execution sends them:
/// snapshot first, then the order, against replies shaped as each exchange's API documents.
/// </summary>
public class ExchangeVenueTests
{
    /// <summary>
    /// Client order id passed to most submits and echoed back in the order replies through
    /// raw-string interpolation. It is 32 lowercase hex characters. Two tests use their own id
    /// instead: one prefixed with "t-" and one that is all digits.
    /// </summary>
    private const string Cid = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Convert.ToHexString returns uppercase, so the result is lowered to match signature headers
    /// that are compared by plain string equality.
    /// </summary>
    private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
    /// <summary>
    /// Keys HMAC-SHA256 with the UTF-8 bytes of the secret over the UTF-8 bytes of the text.
    /// Callers then hex-encode or Base64-encode the raw hash, depending on the venue.
    /// </summary>
    private static byte[] Hmac256(string secret, string text) => HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// Single throws when the header is absent or repeated, so a missing signature header fails the
    /// test instead of being compared as empty.
    /// </summary>
    private static string Header(HttpRequestMessage request, string name) => request.Headers.GetValues(name).Single();
    /// <summary>
    /// Returns the request, its body and the parsed JSON root of the one POST whose path ends with
    /// the given suffix. Because it uses Single, it also asserts that exactly one such order was
    /// posted.
    /// </summary>
    private static (HttpRequestMessage Request, string Body, JsonElement Json) Posted(RecordingHandler handler, string path)
    {
        // The suffix is matched against AbsolutePath, so a query string does not stop the match.
        // The match is ordinal, and "/v5/trade/order" does not match a GET to
        // "/v5/trade/order/opens" because that request is filtered out by method.
        var (request, body) = handler.Requests.Single(sent => sent.Request.Method == HttpMethod.Post
            && sent.Request.RequestUri!.AbsolutePath.EndsWith(path, StringComparison.Ordinal));
        // A body of length zero yields a default JsonElement, whose kind is Undefined; calling
        // GetProperty on it would throw. Query-signed tests therefore read their fields from the
        // URI instead.
        return (request, body, body.Length == 0 ? default : JsonDocument.Parse(body).RootElement);
    }
    /// <summary>
    /// JsonElement.ToString returns the text of a string, the raw text of a number, and "True" or
    /// "False" for booleans. This is why the expected values use capitalised booleans, and why the
    /// helper cannot tell the number 3 from the string "3".
    /// </summary>
    private static string Field(JsonElement json, string name) => json.GetProperty(name).ToString();

    /// <summary>
    /// The position list has an empty index 1 and a 0.5 Sell on index 2. The snapshot must
    /// therefore report 0 long and 0.5 short, and a closing Buy of 0.5 must target index 2 with
    /// reduceOnly set.
    /// </summary>
    [Fact]
    public async Task BybitHedgeCloseUsesTheShortPositionIndex()
    {
        var handler = new RecordingHandler(
            ("/instruments-info", """{"retCode":0,"result":{"list":[{"symbol":"BTCUSDT","status":"Trading","contractType":"LinearPerpetual","baseCoin":"BTC","quoteCoin":"USDT","settleCoin":"USDT","lotSizeFilter":{"qtyStep":"0.001","minOrderQty":"0.001","maxMktOrderQty":"100","minNotionalValue":"5"}}]}}"""),
            ("/orderbook", """{"retCode":0,"result":{"s":"BTCUSDT","b":[["65000","1"]],"a":[["65001","1"]],"ts":1700000000000}}"""),
            ("/position/list", """{"retCode":0,"result":{"nextPageCursor":"","list":[{"symbol":"BTCUSDT","positionIdx":1,"side":"","size":"0"},{"symbol":"BTCUSDT","positionIdx":2,"side":"Sell","size":"0.5","positionStatus":"Normal"}]}}"""),
            ("/fee-rate", """{"retCode":0,"result":{"list":[{"symbol":"BTCUSDT","takerFeeRate":"0.00055"}]}}"""),
            ("/order/create", $$$"""{"retCode":0,"result":{"orderId":"1321003749386327552","orderLinkId":"{{{Cid}}}"}}"""));
        // The trailing false and 0.5m constructor arguments are passed through as they stand; this
        // test asserts nothing about them.
        var venue = new BybitTradingVenue(handler.Client(), "key", "secret", false, 0.5m);

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        // The snapshot is read before the submit, so the submit can use the position index and
        // sizes that the snapshot found.
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", Cid, true, true, 0.5m, 65001m, default);

        // The minimum notional of 5 comes from minNotionalValue in the instruments reply, and the
        // taker fee from takerFeeRate in the fee reply.
        Assert.Equal((0m, 0.5m, 0.00055m, 5m), (snapshot.LongOrderUnits, snapshot.ShortOrderUnits, snapshot.TakerFee, snapshot.Quantity.MinimumNotional));
        var (request, body, order) = Posted(handler, "/v5/order/create");
        Assert.Equal(("2", "Buy", "True", "0.5"), (Field(order, "positionIdx"), Field(order, "side"), Field(order, "reduceOnly"), Field(order, "qty")));
        // The signed text is the request's timestamp header, then the API key, then the literal
        // "5000", then the exact body bytes sent. Any reformatting of the body after signing would
        // break the match.
        Assert.Equal(Hex(Hmac256("secret", Header(request, "X-BAPI-TIMESTAMP") + "key5000" + body)), Header(request, "X-BAPI-SIGN"));
        // The order id from the create reply is kept as text, and IsClosing reflects the closing
        // flag passed to the submit.
        Assert.Equal(("1321003749386327552", true), (receipt.OrderId, receipt.IsClosing));
    }

    /// <summary>
    /// With the position in single mode and a size of 0, a sell open of 3 must be sent as size -3:
    /// the sign carries the direction, with price "0" and tif "ioc".
    /// </summary>
    [Fact]
    public async Task GateOpensAShortWithANegativeSize()
    {
        // This client id carries a "t-" prefix and is echoed back in the reply's text field.
        const string gateId = "t-0123456789abcdef0123456789ab";
        var handler = new RecordingHandler(
            ("/contracts/BTC_USDT", """{"name":"BTC_USDT","type":"direct","status":"trading","in_delisting":false,"quanto_multiplier":"0.0001","order_size_min":1,"order_size_max":1000000,"market_order_size_max":"500000","enable_decimal":false}"""),
            ("/fee?", """{"BTC_USDT":{"taker_fee":"0.00075","maker_fee":"0.00015"}}"""),
            ("/accounts", """{"currency":"USDT","position_mode":"single","in_dual_mode":false}"""),
            ("/positions/BTC_USDT", """{"contract":"BTC_USDT","size":0,"mode":"single"}"""),
            ("/order_book", """{"update":1700000000.1,"asks":[{"p":"65001","s":10}],"bids":[{"p":"65000","s":5}]}"""),
            ("/orders", $$$"""{"id":15675394,"contract":"BTC_USDT","text":"{{{gateId}}}","size":-3,"status":"open"}"""));
        var venue = new GateTradingVenue(handler.Client(), "key", "secret");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_USDT", default);
        var receipt = await venue.SubmitMarketAsync("BTC_USDT", gateId, false, false, 3m, 65000m, default);

        // BaseUnitsPerOrderUnit is taken from quanto_multiplier, so one order unit here is 0.0001
        // of the base asset.
        Assert.Equal((0.0001m, 0.00075m), (snapshot.Quantity.BaseUnitsPerOrderUnit, snapshot.TakerFee));
        var (request, body, order) = Posted(handler, "/api/v4/futures/usdt/orders");
        Assert.Equal(("-3", "0", "ioc", "False"), (Field(order, "size"), Field(order, "price"), Field(order, "tif"), Field(order, "reduce_only")));
        // The signed string joins five parts with newlines: the method, the path, an empty query
        // line, the lowercase hex SHA-512 of the body, and the Timestamp header. It is then keyed
        // with HMAC-SHA512, not SHA-256.
        var signed = $"POST\n/api/v4/futures/usdt/orders\n\n{Hex(SHA512.HashData(Encoding.UTF8.GetBytes(body)))}\n{Header(request, "Timestamp")}";
        Assert.Equal(Hex(HMACSHA512.HashData("secret"u8.ToArray(), Encoding.UTF8.GetBytes(signed))), Header(request, "SIGN"));
        // The receipt's QuantityUnit is compared against the expected literal label exactly as it
        // is written.
        Assert.Equal(("15675394", "张"), (receipt.OrderId, receipt.QuantityUnit));
    }

    /// <summary>
    /// Both leverage rows report openType 2 and leverage 20. The order must carry those same
    /// values, along with the position mode 1 from the mode reply and the client id as externalOid.
    /// </summary>
    [Fact]
    public async Task MexcOpensWithTheConfirmedMarginAndLeverage()
    {
        var handler = new RecordingHandler(
            ("/contract/detail/country", """{"success":true,"code":0,"data":{"symbol":"BTC_USDT","baseCoin":"BTC","quoteCoin":"USDT","settleCoin":"USDT","futureType":1,"state":0,"apiAllowed":true,"contractSize":0.0001,"volUnit":1,"minVol":1,"maxVol":1000000}}"""),
            ("/position/position_mode", """{"success":true,"code":0,"data":1}"""),
            ("/position/open_positions", """{"success":true,"code":0,"data":[]}"""),
            ("/position/leverage", """{"success":true,"code":0,"data":[{"symbol":"BTC_USDT","positionType":1,"openType":2,"leverage":20},{"symbol":"BTC_USDT","positionType":2,"openType":2,"leverage":20}]}"""),
            ("/tiered_fee_rate/v2", """{"success":true,"code":0,"data":{"feeRateMode":"NORMAL","realTakerFee":0.0002}}"""),
            ("/contract/ticker", """{"success":true,"code":0,"data":{"symbol":"BTC_USDT","bid1":65000,"ask1":65001,"timestamp":1700000000000}}"""),
            ("/order/create", """{"success":true,"code":0,"data":{"orderId":"739113577038255616"}}"""));
        var venue = new MexcTradingVenue(handler.Client(), "key", "secret", false);

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_USDT", default);
        // The submit uses the third and fourth arguments false and false, a sell that opens, for 5
        // units. The side and type codes expected below are asserted as they stand.
        var receipt = await venue.SubmitMarketAsync("BTC_USDT", Cid, false, false, 5m, 65000m, default);

        // OpeningAllowed is true here. The contract reply has apiAllowed true, and its state is 0.
        Assert.Equal((0.0002m, true), (snapshot.TakerFee, snapshot.OpeningAllowed));
        var (request, body, order) = Posted(handler, "/api/v1/private/order/create");
        Assert.Equal(("3", "5", "2", "20", "1", Cid), (Field(order, "side"), Field(order, "type"), Field(order, "openType"),
            Field(order, "leverage"), Field(order, "positionMode"), Field(order, "externalOid")));
        // The signed text is the API key, then the Request-Time header, then the body,
        // hex-encoded; no method or path is included.
        Assert.Equal(Hex(Hmac256("secret", "key" + Header(request, "Request-Time") + body)), Header(request, "Signature"));
        Assert.Equal("739113577038255616", receipt.OrderId);
    }

    /// <summary>
    /// The mode reply says dual-side is true, so the open of 0.01 names positionSide LONG and
    /// carries no reduceOnly parameter. All parameters travel in the query, not the body.
    /// </summary>
    [Fact]
    public async Task BingxHedgeOpenNamesTheLongSideAndSignsTheQuery()
    {
        var handler = new RecordingHandler(
            ("/v2/quote/contracts", """{"code":0,"data":[{"symbol":"BTC-USDT","asset":"BTC","currency":"USDT","quantityPrecision":4,"status":1,"apiStateOpen":"true","apiStateClose":"true","tradeMinQuantity":0.0001,"tradeMinUSDT":2}]}"""),
            ("/v1/tradingRules", """{"code":0,"data":{"minSizeCoin":"0.0001","minSizeUsd":"5"}}"""),
            ("/v1/positionSide/dual", """{"code":0,"data":{"dualSidePosition":"true"}}"""),
            ("/v2/user/commissionRate", """{"code":0,"data":{"commission":{"takerCommissionRate":0.0005,"makerCommissionRate":0.0002}}}"""),
            ("/v2/user/positions", """{"code":0,"data":[]}"""),
            ("/v2/quote/ticker", """{"code":0,"data":{"symbol":"BTC-USDT","bidPrice":"65000","bidQty":"3","askPrice":"65001","askQty":"2","closeTime":1700000000000}}"""),
            ("/v2/trade/order", $$$$"""{"code":0,"data":{"order":{"orderId":1735950529123455,"symbol":"BTC-USDT","clientOrderId":"{{{{Cid}}}}"}}}"""));
        var venue = new BingxTradingVenue(handler.Client(), "key", "secret");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USDT", default);
        var receipt = await venue.SubmitMarketAsync("BTC-USDT", Cid, true, false, 0.01m, 65001m, default);

        // The minimum notional is 5, taken from minSizeUsd in the trading-rules reply rather than
        // from tradeMinUSDT, which is 2, in the contracts reply.
        Assert.Equal((5m, 2m), (snapshot.Quantity.MinimumNotional, snapshot.Quantity.OrderUnits.Maximum));
        var (request, _, _) = Posted(handler, "/openApi/swap/v2/trade/order");
        // Query[1..] drops the leading '?', and unescaping lets the check compare readable
        // parameter text.
        var query = Uri.UnescapeDataString(request.RequestUri!.Query[1..]);
        Assert.Contains("positionSide=LONG&quantity=0.01", query);
        Assert.DoesNotContain("reduceOnly", query);
        // The signature covers the raw, still-escaped query up to "&signature=". It is hex
        // HMAC-SHA256 of that exact text and is appended as the final parameter.
        var signed = request.RequestUri.Query[1..request.RequestUri.Query.IndexOf("&signature=", StringComparison.Ordinal)];
        Assert.EndsWith("&signature=" + Hex(Hmac256("secret", signed)), request.RequestUri.Query);
        // The numeric order id 1735950529123455 comes back as the same digits in text form, with
        // no exponent or rounding.
        Assert.Equal(("key", "1735950529123455"), (Header(request, "X-BX-APIKEY"), receipt.OrderId));
    }

    /// <summary>
    /// The margin mode reply is CROSS and the cross-leverage reply is "5". The open must therefore
    /// send leverage 5 and marginMode CROSS, and positionSide BOTH because the position mode reply
    /// is "0".
    /// </summary>
    [Fact]
    public async Task KucoinCrossOpenSendsTheAccountLeverage()
    {
        var handler = new RecordingHandler(
            ("/api/v1/contracts/XBTUSDTM", """{"code":"200000","data":{"symbol":"XBTUSDTM","status":"Open","baseCurrency":"XBT","quoteCurrency":"USDT","settleCurrency":"USDT","isInverse":false,"expireDate":null,"multiplier":0.001,"lotSize":1,"marketMaxOrderQty":1000000,"maxLeverage":125}}"""),
            ("/getPositionMode", """{"code":"200000","data":{"positionMode":"0"}}"""),
            ("/getMarginMode", """{"code":"200000","data":{"symbol":"XBTUSDTM","marginMode":"CROSS"}}"""),
            ("/trade-fees", """{"code":"200000","data":{"symbol":"XBTUSDTM","takerFeeRate":0.0006}}"""),
            ("/getCrossUserLeverage", """{"code":"200000","data":{"symbol":"XBTUSDTM","leverage":"5"}}"""),
            ("/api/v2/position?", """{"code":"200000","data":[]}"""),
            ("/level2/depth20", """{"code":"200000","data":{"symbol":"XBTUSDTM","bids":[[65000,10]],"asks":[[65001,8]],"ts":1700000000000000000}}"""),
            ("/api/v1/orders", $$$"""{"code":"200000","data":{"orderId":"234125150956625920","clientOid":"{{{Cid}}}"}}"""));
        // The "2" and null constructor arguments are passed through as they stand; the test
        // asserts nothing about them.
        var venue = new KucoinTradingVenue(handler.Client(), "key", "secret", "pass", "2", null);

        var snapshot = await venue.ReadTradingSnapshotAsync("XBTUSDTM", default);
        var receipt = await venue.SubmitMarketAsync("XBTUSDTM", Cid, true, false, 2m, 65001m, default);

        // The contract reports its base currency as XBT, yet the snapshot must report BTC as the
        // base asset. Each lot is 0.001 of it, taken from multiplier.
        Assert.Equal(("BTC", 0.001m), (snapshot.Quantity.BaseAsset, snapshot.Quantity.BaseUnitsPerOrderUnit));
        var (request, body, order) = Posted(handler, "/api/v1/orders");
        Assert.Equal(("5", "CROSS", "BOTH", "2", "buy"), (Field(order, "leverage"), Field(order, "marginMode"),
            Field(order, "positionSide"), Field(order, "size"), Field(order, "side")));
        // The prehash is the timestamp header, then "POST", then the path, then the body, with no
        // separators. It is Base64-encoded rather than hex-encoded.
        var sign = Convert.ToBase64String(Hmac256("secret", Header(request, "KC-API-TIMESTAMP") + "POST/api/v1/orders" + body));
        // The passphrase header does not carry the plain passphrase; it carries the Base64
        // HMAC-SHA256 of it, keyed by the secret.
        Assert.Equal((sign, Convert.ToBase64String(Hmac256("secret", "pass"))), (Header(request, "KC-API-SIGN"), Header(request, "KC-API-PASSPHRASE")));
        Assert.Equal("234125150956625920", receipt.OrderId);
    }

    /// <summary>
    /// In dual-side mode a long open of 10 is sent with position_side long and reduce_only "0".
    /// Authentication is a signature placed in the query rather than in headers.
    /// </summary>
    [Fact]
    public async Task HtxHedgeOpenIsSignedOverTheQuery()
    {
        // This client id is all digits and is echoed back as client_order_id.
        const string htxId = "4200000007";
        var handler = new RecordingHandler(
            ("/swap_contract_info", """{"status":"ok","data":[{"symbol":"BTC","contract_code":"BTC-USDT","contract_size":0.001,"contract_status":1,"support_margin_mode":"all","business_type":"swap","trade_partition":"USDT"}]}"""),
            ("/v5/position/mode", """{"code":200,"data":{"position_mode":"dual_side"}}"""),
            ("/v5/position/lever", """{"code":200,"data":[{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"long","lever_rate":5},{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"short","lever_rate":5}]}"""),
            ("/v5/position/risk/limit", """{"code":200,"data":[{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"long","max_volume":"10000","volume_unit":"usdt"},{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"short","max_volume":"20","volume_unit":"cont"}]}"""),
            ("/v5/trade/position/opens", """{"code":200,"data":[]}"""),
            ("/market/bbo", """{"status":"ok","ticks":[{"contract_code":"BTC-USDT","business_type":"swap","trade_partition":"USDT","bid":[65000,1],"ask":[65001,2],"ts":1700000000000}]}"""),
            ("/v5/trade/order/opens", """{"code":200,"data":[]}"""),
            ("/v5/trade/order?", $$$"""{"code":200,"data":{"order_id":"1234567890","client_order_id":"{{{htxId}}}"}}"""));
        var venue = new HtxTradingVenue(handler.Client(), "key", "secret", true);

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USDT", default);
        var receipt = await venue.SubmitMarketAsync("BTC-USDT", htxId, true, false, 10m, 65001m, default);

        // The expected market-open cap of 20 is the risk-limit row given in contracts, whereas the
        // other row is given in USDT. No fee reply is configured, and the snapshot reports 0.0006
        // flagged as estimated.
        Assert.Equal((20m, 0.0006m, true), (snapshot.MarketOpenMaximum, snapshot.TakerFee, snapshot.TakerFeeEstimated));
        var (request, _, order) = Posted(handler, "/v5/trade/order");
        Assert.Equal(("long", "buy", "0", "10"), (Field(order, "position_side"), Field(order, "side"), Field(order, "reduce_only"), Field(order, "volume")));
        var query = request.RequestUri!.Query[1..];
        var at = query.IndexOf("&Signature=", StringComparison.Ordinal);
        // The signed text is "POST", the API host, the path and the query before the signature,
        // each followed by a newline except the query. It is Base64 HMAC-SHA256.
        var sign = Convert.ToBase64String(Hmac256("secret", "POST\napi.hbdm.com\n/v5/trade/order\n" + query[..at]));
        // The offset at + 11 skips the 11 characters of "&Signature=". The value is URL-escaped in
        // the query, so it is unescaped before the comparison.
        Assert.Equal(sign, Uri.UnescapeDataString(query[(at + 11)..]));
        Assert.Equal("1234567890", receipt.OrderId);
    }

    /// <summary>
    /// With AccountClearOnly set, two long positions on the same contract, one cross of 3 and one
    /// isolated of 2, must yield a long of 3. The isolated position is not counted.
    /// </summary>
    [Fact]
    public async Task HtxCrossClearLeavesTheIsolatedPositionOfTheSameContractAside()
    {
        // This is an unterminated JSON object prefix. Each position row below appends margin_mode,
        // volume and available, and then closes the object.
        const string row = """{"contract_code":"BTC-USDT","margin_currency":"USDT","position_side":"long","position_mode":"dual_side","lever_rate":5,"created_time":"1700000000000",""";
        var handler = new RecordingHandler(
            ("/swap_contract_info", """{"status":"ok","data":[{"symbol":"BTC","contract_code":"BTC-USDT","contract_size":0.001,"contract_status":1,"support_margin_mode":"all","business_type":"swap","trade_partition":"USDT"}]}"""),
            ("/v5/position/mode", """{"code":200,"data":{"position_mode":"dual_side"}}"""),
            ("/v5/position/lever", """{"code":200,"data":[{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"long","lever_rate":5},{"contract_code":"BTC-USDT","margin_mode":"cross","position_side":"short","lever_rate":5}]}"""),
            ("/v5/trade/position/opens", $$"""{"code":200,"data":[{{row}}"margin_mode":"cross","volume":"3","available":"3"},{{row}}"margin_mode":"isolated","volume":"2","available":"2"}]}"""),
            ("/market/bbo", """{"status":"ok","ticks":[{"contract_code":"BTC-USDT","business_type":"swap","trade_partition":"USDT","bid":[65000,1],"ask":[65001,2],"ts":1700000000000}]}"""));
        var venue = new HtxTradingVenue(handler.Client(), "key", "secret", true) { AccountClearOnly = true };

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USDT", default);

        // Short is 0 because both configured rows are long.
        Assert.Equal((3m, 0m), (snapshot.LongOrderUnits, snapshot.ShortOrderUnits));
    }

    /// <summary>
    /// In one-way mode ("both"), a position_amount of -4 is read as a short of 4. Closing it with a
    /// buy of 4 must send side code 2 and report IsClosing.
    /// </summary>
    [Fact]
    public async Task BitmartClosesAShortWithSideTwo()
    {
        var handler = new RecordingHandler(
            ("/contract/public/details", """{"code":1000,"data":{"symbols":[{"symbol":"BTCUSDT","product_type":1,"base_currency":"BTC","quote_currency":"USDT","status":"Trading","contract_size":"0.001","vol_precision":"1","min_volume":"1","market_max_volume":"500000"}]}}"""),
            ("/contract/public/depth", """{"code":1000,"data":{"symbol":"BTCUSDT","bids":[["65000","3"]],"asks":[["65001","2"]],"timestamp":1700000000000}}"""),
            ("/contract/private/position-v2", """{"code":1000,"data":[{"symbol":"BTCUSDT","account":"futures","position_side":"both","position_amount":"-4","open_type":"cross","open_timestamp":1699999999000}]}"""),
            ("/contract/private/trade-fee-rate", """{"code":1000,"data":{"symbol":"BTCUSDT","taker_fee_rate":"0.0006"}}"""),
            ("/contract/private/submit-order", """{"code":1000,"data":{"order_id":23131231312,"price":"market price"}}"""));
        var venue = new BitmartTradingVenue(handler.Client(), "key", "secret", "memo");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", Cid, true, true, 4m, 65001m, default);

        Assert.Equal((0m, 4m), (snapshot.LongOrderUnits, snapshot.ShortOrderUnits));
        var (request, body, order) = Posted(handler, "/contract/private/submit-order");
        Assert.Equal(("2", "4", "market", Cid), (Field(order, "side"), Field(order, "size"), Field(order, "type"), Field(order, "client_order_id")));
        // The signed text is the timestamp header, then "#", the memo given to the constructor,
        // "#", and then the body, hex-encoded.
        Assert.Equal(Hex(Hmac256("secret", Header(request, "X-BM-TIMESTAMP") + "#memo#" + body)), Header(request, "X-BM-SIGN"));
        Assert.Equal(("23131231312", true), (receipt.OrderId, receipt.IsClosing));
    }

    /// <summary>
    /// Both hedged positions are empty, so a sell open of 0.01 sends posSide Short and reduceOnly
    /// false. The quantity is sent in orderQtyRq as given.
    /// </summary>
    [Fact]
    public async Task PhemexHedgeOpenSendsPosSideAndSignsPathExpiryAndBody()
    {
        var handler = new RecordingHandler(
            ("/public/products", """{"code":0,"data":{"perpProductsV2":[{"symbol":"BTCUSDT","type":"PerpetualV2","status":"Listed","settleCurrency":"USDT","quoteCurrency":"USDT","baseCurrency":"BTC","qtyStepSize":"0.001","maxOrderQtyRq":"1000","minOrderValueRv":"1"}]}}"""),
            ("/md/v3/ticker/24hr", """{"error":null,"id":0,"result":{"symbol":"BTCUSDT","bidRp":"65000","askRp":"65001","markRp":"65000.5","timestamp":1700000000000000000}}"""),
            ("/g-accounts/accountPositions", """{"code":0,"data":{"account":{"currency":"USDT","accountBalanceRv":"1000"},"positions":[{"symbol":"BTCUSDT","currency":"USDT","posSide":"Long","posMode":"Hedged","side":"None","sizeRq":"0"},{"symbol":"BTCUSDT","currency":"USDT","posSide":"Short","posMode":"Hedged","side":"None","sizeRq":"0"}]}}"""),
            ("/api-data/futures/fee-rate", """{"code":0,"data":{"symbolFeeRates":[{"symbol":"BTCUSDT","takerFeeRateEr":60000,"makerFeeRateEr":10000}]}}"""),
            ("/g-orders", $$$"""{"code":0,"data":{"bizError":0,"orderID":"ab90a08c-b728-4b6b-97c4-36fa497335bf","clOrdID":"{{{Cid}}}","symbol":"BTCUSDT"}}"""));
        var venue = new PhemexTradingVenue(handler.Client(), "key", "secret");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", Cid, false, false, 0.01m, 65000m, default);

        // The fee arrives as takerFeeRateEr 60000 and must read as 0.0006, so 60000 is divided by
        // 100000000. The minimum notional of 1 comes from minOrderValueRv, and the price it is
        // checked against is markRp 65000.5, not the bid or ask.
        Assert.Equal((0.0006m, 1m, 65000.5m), (snapshot.TakerFee, snapshot.Quantity.MinimumNotional, snapshot.MinimumNotionalPrice));
        var (request, body, order) = Posted(handler, "/g-orders");
        Assert.Equal(("Short", "Sell", "0.01", "False"), (Field(order, "posSide"), Field(order, "side"), Field(order, "orderQtyRq"), Field(order, "reduceOnly")));
        // The signed text is the path, then the expiry header, then the body, with no method and
        // no query. It is hex HMAC-SHA256.
        Assert.Equal(Hex(Hmac256("secret", "/g-orders" + Header(request, "x-phemex-request-expiry") + body)), Header(request, "x-phemex-request-signature"));
        Assert.Equal("ab90a08c-b728-4b6b-97c4-36fa497335bf", receipt.OrderId);
    }

    /// <summary>
    /// hedgeMode is false, so the order body must have no positionSide property at all, rather than
    /// a null or empty one.
    /// </summary>
    [Fact]
    public async Task WhitebitOneWayOrderOmitsPositionSideAndSignsThePayload()
    {
        var handler = new RecordingHandler(
            ("/public/markets", """[{"name":"BTC_PERP","stock":"BTC","money":"USDT","type":"futures","isCollateral":true,"isTradFiFutures":false,"tradesEnabled":true,"stepSize":"0.001","minAmount":"0.001","minTotal":"5","maxTotal":"10000000"}]"""),
            ("/public/orderbook/BTC_PERP", """{"ticker_id":"BTC_PERP","timestamp":1700000000,"asks":[["65001","1"]],"bids":[["65000","1"]]}"""),
            ("/positions/open", "[]"),
            ("/hedge-mode", """{"hedgeMode":false}"""),
            ("/market/fee", """{"taker":"0.1","maker":"0.1","futures_taker":"0.05","futures_maker":"0.01"}"""),
            ("/order/collateral/market", $$$"""{"orderId":4180284841,"clientOrderId":"{{{Cid}}}","market":"BTC_PERP","side":"sell","amount":"0.01"}"""));
        var venue = new WhitebitTradingVenue(handler.Client(), "key", "secret");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_PERP", default);
        var receipt = await venue.SubmitMarketAsync("BTC_PERP", Cid, false, false, 0.01m, 65000m, default);

        // The futures_taker reply gives 0.05, which must become 0.0005, so the value is read as a
        // percentage and divided by 100. The minimum notional 5 comes from minTotal.
        Assert.Equal((0.0005m, 5m), (snapshot.TakerFee, snapshot.Quantity.MinimumNotional));
        var (request, body, order) = Posted(handler, "/api/v4/order/collateral/market");
        // The body repeats its own request path in a request field, alongside side and amount.
        Assert.Equal(("sell", "0.01", "/api/v4/order/collateral/market"), (Field(order, "side"), Field(order, "amount"), Field(order, "request")));
        Assert.False(order.TryGetProperty("positionSide", out _));
        // The payload header is the Base64 of the exact body bytes. The signature is hex
        // HMAC-SHA512 over the ASCII bytes of that Base64 text, not over the body itself.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
        Assert.Equal((payload, Hex(HMACSHA512.HashData("secret"u8.ToArray(), Encoding.ASCII.GetBytes(payload)))),
            (Header(request, "X-TXC-PAYLOAD"), Header(request, "X-TXC-SIGNATURE")));
        Assert.Equal("4180284841", receipt.OrderId);
    }

    /// <summary>
    /// In hedge mode the pending long of 0.5 has positionId 12345. Closing it must send tradeSide
    /// CLOSE with that positionId and the full 0.5.
    /// </summary>
    [Fact]
    public async Task BitunixHedgeCloseOfALongNamesThePosition()
    {
        var handler = new RecordingHandler(
            ("/market/trading_pairs", """{"code":0,"data":[{"symbol":"BTCUSDT","base":"BTC","quote":"USDT","basePrecision":3,"minTradeVolume":"0.001","maxMarketOrderVolume":"100","symbolStatus":"OPEN","isApiSupported":true}]}"""),
            ("/market/depth", """{"code":0,"data":{"bids":[["65000","1"]],"asks":[["65001","1"]]}}"""),
            ("/account/position_mode", """{"code":0,"data":{"positionMode":"HEDGE"}}"""),
            ("/position/get_pending_positions", """{"code":0,"data":[{"positionId":"12345","symbol":"BTCUSDT","qty":"0.5","side":"LONG","positionMode":"HEDGE","marginMode":"CROSS","ctime":1700000000000}]}"""),
            ("/trade/place_order", $$$"""{"code":0,"data":{"orderId":"11111","clientId":"{{{Cid}}}"}}"""));
        var venue = new BitunixTradingVenue(handler.Client(), "key", "secret");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", Cid, false, true, 0.5m, 65000m, default);

        // The minimum notional is 0 because the trading-pairs reply gives no notional floor, only
        // a minimum volume.
        Assert.Equal((0.5m, 0.001m, 0m), (snapshot.LongOrderUnits, snapshot.Quantity.OrderUnits.Step, snapshot.Quantity.MinimumNotional));
        var (request, body, order) = Posted(handler, "/trade/place_order");
        // With the arguments false and true, the expected side is "BUY" for closing this long, and
        // the test asserts it as it stands.
        Assert.Equal(("BUY", "CLOSE", "12345", "0.5"), (Field(order, "side"), Field(order, "tradeSide"), Field(order, "positionId"), Field(order, "qty")));
        string Sha(string text) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        // This is a two-stage digest: the hex SHA-256 of the nonce, the timestamp, the API key and
        // the body, and then the hex SHA-256 of that digest followed by the secret. No HMAC is
        // used.
        var digest = Sha(Header(request, "nonce") + Header(request, "timestamp") + "key" + body);
        Assert.Equal(Sha(digest + "secret"), Header(request, "sign"));
        Assert.Equal("11111", receipt.OrderId);
    }

    /// <summary>
    /// The market-open cap of 50 is taken from marketOpenLimitSize. Opening is allowed with the
    /// symbol listed as API-tradable and canTrade set. In dual-side mode a sell open names
    /// positionSide SHORT.
    /// </summary>
    [Fact]
    public async Task WeexHedgeOpenCarriesTheMarketOpenCap()
    {
        var handler = new RecordingHandler(
            ("/market/exchangeInfo", """{"symbols":[{"symbol":"BTCUSDT","baseAsset":"BTC","quoteAsset":"USDT","marginAsset":"USDT","contractType":"PERPETUAL","underlyingType":"COIN","forwardContractFlag":true,"quantityPrecision":3,"minOrderSize":"0.001","maxOrderSize":"100","marketOpenLimitSize":"50"}]}"""),
            ("/market/apiTradingSymbols", """["BTCUSDT"]"""),
            ("/ticker/bookTicker", """[{"symbol":"BTCUSDT","bidPrice":"65000","askPrice":"65001","time":1700000000000}]"""),
            ("/account/commissionRate", """{"symbol":"BTCUSDT","apiTakerCommissionRate":"0.0008"}"""),
            ("/account/accountConfig", """{"canTrade":true,"dualSidePosition":true}"""),
            ("/account/symbolConfig", """[{"symbol":"BTCUSDT","separatedType":"COMBINED"}]"""),
            ("/position/singlePosition", "[]"),
            ("/capi/v3/order", $$$"""{"success":true,"orderId":"702345922861826624","clientOrderId":"{{{Cid}}}"}"""));
        var venue = new WeexTradingVenue(handler.Client(), "key", "secret", "pass");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", Cid, false, false, 0.01m, 65000m, default);

        Assert.Equal((50m, 0.0008m, true), (snapshot.MarketOpenMaximum, snapshot.TakerFee, snapshot.OpeningAllowed));
        var (request, body, order) = Posted(handler, "/capi/v3/order");
        Assert.Equal(("SELL", "SHORT", "MARKET", "False"), (Field(order, "side"), Field(order, "positionSide"), Field(order, "type"), Field(order, "reduceOnly")));
        var sign = Convert.ToBase64String(Hmac256("secret", Header(request, "ACCESS-TIMESTAMP") + "POST/capi/v3/order" + body));
        // The signature is Base64 HMAC-SHA256 over the timestamp, "POST", the path and the body.
        // Unlike the earlier passphrase venue, the passphrase header here carries the plain text.
        Assert.Equal((sign, "pass"), (Header(request, "ACCESS-SIGN"), Header(request, "ACCESS-PASSPHRASE")));
        Assert.Equal("702345922861826624", receipt.OrderId);
    }

    /// <summary>
    /// The reduce-only IOC order of size -4 finished with left -1, so 4 - 1 = 3 units filled. The
    /// position read afterwards must match the size before the close minus that fill.
    /// </summary>
    [Fact]
    public async Task GateRecoveryAfterAPartialFillReturnsTheUnitsStillOpen()
    {
        const string gateId = "t-0123456789abcdef0123456789ab";
        var routes = new[]
        {
            ("/orders/15675394", $$$"""{"id":15675394,"contract":"BTC_USDT","text":"{{{gateId}}}","size":-4,"is_reduce_only":true,"price":"0","tif":"ioc","status":"finished","finish_as":"ioc","left":-1}"""),
            ("/accounts", """{"currency":"USDT","position_mode":"single"}"""),
            ("/positions/BTC_USDT", """{"contract":"BTC_USDT","size":7,"mode":"single","open_time":1700000000,"pos_margin_mode":"cross"}""")
        };
        // The routes array is kept in a variable so that the position reply can be replaced before
        // the second recovery call. No snapshot is read first; recovery works from the attempt
        // alone.
        var venue = new GateTradingVenue(new RecordingHandler(routes).Client(), "key", "secret") { AccountClearOnly = true };
        // The attempt records the requested 4 units and the exchange order id. Its
        // PositionBeforeClose carries 10m, the size the fill is subtracted from.
        var attempt = new PerpetualOrderAttempt("Gate", "BTC_USDT", gateId, 4m)
        {
            ExchangeOrderId = "15675394",
            PositionBeforeClose = new ClosePositionBefore(0, 2, 0, 10m, 1700000000000)
        };

        // The result pairs the order id with the units still open: 10 - 3 = 7, which matches the
        // reply's size 7.
        Assert.Equal(("15675394", 7m), await venue.RecoverClearAsync(attempt, true, default));
        // Three filled of ten must leave seven; six open means something else traded the position.
        routes[2] = ("/positions/BTC_USDT", """{"contract":"BTC_USDT","size":6,"mode":"single","open_time":1700000000,"pos_margin_mode":"cross"}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => venue.RecoverClearAsync(attempt, true, default));
    }

    /// <summary>
    /// The snapshot is read with dual-side true. Only the mode reply is then replaced with false,
    /// and the submit must throw ClearOrderNotSubmittedException without posting anything.
    /// </summary>
    [Fact]
    public async Task BingxRefusesToSendWhenTheHedgeModeChangedAfterTheSnapshot()
    {
        var routes = new[]
        {
            ("/v2/quote/contracts", """{"code":0,"data":[{"symbol":"BTC-USDT","asset":"BTC","currency":"USDT","quantityPrecision":4,"status":1,"apiStateOpen":"true","apiStateClose":"true","tradeMinQuantity":0.0001,"tradeMinUSDT":2}]}"""),
            ("/v1/tradingRules", """{"code":0,"data":{"minSizeCoin":"0.0001","minSizeUsd":"5"}}"""),
            ("/v1/positionSide/dual", """{"code":0,"data":{"dualSidePosition":"true"}}"""),
            ("/v2/user/commissionRate", """{"code":0,"data":{"commission":{"takerCommissionRate":0.0005}}}"""),
            ("/v2/user/positions", """{"code":0,"data":[]}"""),
            ("/v2/quote/ticker", """{"code":0,"data":{"symbol":"BTC-USDT","bidPrice":"65000","bidQty":"3","askPrice":"65001","askQty":"2","closeTime":1700000000000}}""")
        };
        var handler = new RecordingHandler(routes);
        var venue = new BingxTradingVenue(handler.Client(), "key", "secret");
        await venue.ReadTradingSnapshotAsync("BTC-USDT", default);

        // Index 2 is the position-mode entry; the other replies stay the same, so only the mode
        // differs between the snapshot and the submit.
        routes[2] = ("/v1/positionSide/dual", """{"code":0,"data":{"dualSidePosition":"false"}}""");

        await Assert.ThrowsAsync<ClearOrderNotSubmittedException>(() =>
            venue.SubmitMarketAsync("BTC-USDT", Cid, true, false, 0.01m, 65001m, default));
        // No POST in the recorded requests shows that the mode check ran before any order request
        // went out.
        Assert.DoesNotContain(handler.Requests, sent => sent.Request.Method == HttpMethod.Post);
    }

    /// <summary>
    /// The three rejected symbols are one with no underscore, one with an empty base before
    /// "_USDT", and one whose base contains a slash.
    /// </summary>
    [Theory]
    [InlineData("BTCUSDT")]
    [InlineData("_USDT")]
    [InlineData("BTC/X_USDT")]
    public async Task GateRefusesSymbolsOutsideItsUsdtFormatBeforeSending(string symbol)
    {
        var handler = new RecordingHandler();
        var venue = new GateTradingVenue(handler.Client(), "key", "secret");
        await Assert.ThrowsAsync<ArgumentException>(() => venue.ReadTradingSnapshotAsync(symbol, default));
        // An empty request log shows the symbol is checked before any HTTP call, even the contract
        // lookup.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// The execution row has an empty clientOrderId, so the position side is looked up from order
    /// 4180284841 in the order history.
    /// </summary>
    [Fact]
    public async Task WhitebitHistoryTakesThePositionSideFromTheOrder()
    {
        var handler = new RecordingHandler(
            ("/executed-history", """[{"id":149156519,"clientOrderId":"","time":1700000000.5,"side":"buy","amount":"0.01","price":"65000","fee":"0.325","feeAsset":"USDT","orderId":4180284841,"realizedPnl":"1.5"}]"""),
            ("/order/history", """[{"id":4180284841,"market":"BTC_PERP","side":"buy","type":"market","positionSide":"BOTH","reduceOnly":true}]"""));
        var venue = new WhitebitTradingVenue(handler.Client(), "key", "secret");

        var fills = await venue.ReadTradeHistoryAsync("BTC_PERP",
            DateTimeOffset.FromUnixTimeSeconds(1699999999), DateTimeOffset.FromUnixTimeSeconds(1700000001), default);

        var fill = Assert.Single(fills);
        // The fee 0.325 is reported as -0.325, a cost. The trade id is the execution's id, and the
        // numeric order id becomes text.
        Assert.Equal(("买", "空仓", 1.5m, -0.325m, "4180284841", "149156519"),
            (fill.Side, fill.PositionSide, fill.RealizedPnl, fill.Fee, fill.OrderId, fill.TradeId));
    }

    /// <summary>
    /// The order-history row shows a FILLED reduce-only sell whose dealStock equals its amount of
    /// 0.01. Its ctime of 1700000010.5 seconds is 10500 ms after the recorded position update at
    /// 1700000000000 ms. With no open positions, recovery must report 0 left.
    /// </summary>
    [Fact]
    public async Task WhitebitRecoveryConfirmsAFilledCloseSentAfterThePositionChanged()
    {
        var handler = new RecordingHandler(
            ("/trade-account/order/history", $$$"""[{"id":4180284841,"clientOrderId":"{{{Cid}}}","market":"BTC_PERP","side":"sell","type":"market","positionSide":"BOTH","reduceOnly":true,"amount":"0.01","dealStock":"0.01","status":"FILLED","ctime":1700000010.5}]"""),
            ("/hedge-mode", """{"hedgeMode":false}"""),
            ("/positions/open", "[]"));
        var venue = new WhitebitTradingVenue(handler.Client(), "key", "secret") { AccountClearOnly = true };
        // The PositionUpdatedAtMilliseconds named argument is what places this close after the
        // position's last change. The earlier positional values are asserted as they stand.
        var attempt = new PerpetualOrderAttempt("WhiteBIT", "BTC_PERP", Cid, 0.01m)
        {
            ExchangeOrderId = "4180284841",
            PositionBeforeClose = new(7, 1, 1, 0.01m, 1699990000000, PositionUpdatedAtMilliseconds: 1700000000000)
        };

        // The result is the recorded order id with nothing left open, even though the order time
        // is later than the position update.
        Assert.Equal(("4180284841", 0m), await venue.RecoverClearAsync(attempt, true, default));
    }

    /// <summary>
    /// With AccountClearOnly set, trade history is expected to read the order details twice and to
    /// keep trade 987 only once in the result.
    /// </summary>
    [Fact]
    public async Task HtxClearHistoryReadsBothMarginModesAndKeepsEachTradeOnce()
    {
        var handler = new RecordingHandler(
            ("/v5/trade/order/details", """{"code":200,"data":[{"id":"1","contract_code":"BTC-USDT","margin_mode":"cross","side":"sell","position_side":"long","trade_price":"65000","trade_volume":"2","trade_fee":"0.05","fee_currency":"USDT","profit":"3","order_id":"1234567890","trade_id":"987","created_time":1700000000000}]}"""),
            ("/v5/trade/order/history", """{"code":200,"data":[{"id":"5","contract_code":"BTC-USDT","margin_mode":"cross","order_id":"1234567890","reduce_only":"true","updated_time":1700000000000}]}"""));
        var venue = new HtxTradingVenue(handler.Client(), "key", "secret", true) { AccountClearOnly = true };

        var fills = await venue.ReadTradeHistoryAsync("BTC-USDT",
            DateTimeOffset.FromUnixTimeSeconds(1699999999), DateTimeOffset.FromUnixTimeSeconds(1700000001), default);

        // Exactly two GETs to the details path are expected; the test name ties them to the two
        // margin modes.
        Assert.Equal(2, handler.Requests.Count(sent => sent.Request.RequestUri!.AbsolutePath == "/v5/trade/order/details"));
        var fill = Assert.Single(fills);
        // The fee 0.05 turns into -0.05, the profit 3 becomes the realized PnL, and the side and
        // position-side labels are compared as the literals given.
        Assert.Equal(("卖", "多仓", 3m, -0.05m, "987"), (fill.Side, fill.PositionSide, fill.RealizedPnl, fill.Fee, fill.TradeId));
    }
}

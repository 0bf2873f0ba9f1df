/*
 * Places signed market orders on several perpetual venues against replies held in the tests. Most
 * tests read a trading snapshot, buy at its ask, then rebuild from the recorded request what the
 * venue would check and verify the signature with the public key. ExchangeServer sits in front of
 * RecordingHandler, which keeps each request and body it receives. Hyperliquid, Aster and GRVT are
 * checked by EIP-712 recovery; Orderly, Pacifica and Backpack with Ed25519; and Paradex and
 * Extended with a Stark-curve ECDSA check written here. Two hash tests compare Paradex's Pedersen
 * and StarkPoseidon with fixed outputs.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MessagePack;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace bianokxnew.Tests;

/// <summary>
/// Dates every reply as the exchanges' servers do; a request whose body the test answers itself
/// (an API taking every query on one path, or a reply that echoes the request) skips the recorder.
/// </summary>
internal sealed class ExchangeServer(RecordingHandler inner, Func<string, string?>? answer = null)
    : DelegatingHandler(inner)
{
    /// <summary>
    /// The body is read first because answer needs it. A non-null answer becomes the reply and the
    /// request never reaches the recorder; otherwise the request goes on to the inner handler.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // A request with no content gives an empty body, which both ByType and AnswerOrder pass
        // on.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(token);
        var reply = answer?.Invoke(body) is { } json
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }
            : await base.SendAsync(request, token);
        reply.Headers.Date = DateTimeOffset.UtcNow;
        return reply;
    }
}

public class SigningVenueTests
{
    /// <summary>
    /// The time is read again on each use, so every reply built from it looks current.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public async Task HyperliquidMarketOrderIsSignedByTheAgentOverTheBodySent()
    {
        var agent = EthECKey.GenerateKey();
        string user = EthECKey.GenerateKey().GetPublicAddress().ToLowerInvariant();
        // Only the order post to /exchange reaches the recorder, because ByType answers every info
        // query.
        var recorder = new RecordingHandler(("/exchange",
            """{"status":"ok","response":{"type":"order","data":{"statuses":[{"filled":{"totalSz":"0.001","avgPx":"60050","oid":777}}]}}}"""));
        // Hyperliquid's info queries share one path and differ only by the body's "type", so they
        // are routed on that field.
        var server = new ExchangeServer(recorder, ByType(
            ("metaAndAssetCtxs", """[{"universe":[{"name":"BTC","szDecimals":5,"maxLeverage":40}],"collateralToken":0},[{"markPx":"60000"}]]"""),
            ("clearinghouseState", """{"assetPositions":[]}"""),
            ("userFees", """{"userCrossRate":"0.00045"}"""),
            ("userRole", $$$"""{"role":"agent","data":{"user":"{{{user}}}"}}"""),
            ("l2Book", $$"""{"coin":"BTC","time":{{Now}},"levels":[[{"px":"59999","sz":"1","n":1}],[{"px":"60001","sz":"1","n":1}]]}"""),
            ("userFillsByTime", $$"""[{"coin":"BTC","px":"60050","sz":"0.001","side":"B","time":{{Now}},"oid":777,"tid":9,"fee":"0.027","feeToken":"USDC","closedPnl":"0"}]""")));
        // The venue signs with the agent key on behalf of user, and the userRole reply names user
        // as the agent's owner.
        IPerpetualTradingVenue venue = new HyperliquidTradingVenue(user, agent.GetPrivateKey(), new HttpClient(server));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC", default);
        var receipt = await venue.SubmitMarketAsync("BTC", venue.NewClientOrderId(), true, false, 0.001m,
            snapshot.Book.Ask, default);

        using var sent = JsonDocument.Parse(recorder.Requests.Single().Body);
        var root = sent.RootElement;
        var order = root.GetProperty("action").GetProperty("orders")[0];
        Assert.Equal("60061", order.GetProperty("p").GetString());   // 60001 + 0.1 %, whole dollars at 5 size decimals
        Assert.Equal("0.001", order.GetProperty("s").GetString());
        // The exchange hashes the msgpack of the action in the order its keys were sent.
        var packed = new ArrayBufferWriter<byte>();
        var writer = new MessagePackWriter(packed);
        Pack(ref writer, root.GetProperty("action"));
        writer.Flush();
        long nonce = root.GetProperty("nonce").GetInt64();
        // The tail is 18 bytes: the nonce big-endian in bytes 0 to 7, bytes 8 and 9 left zero, and
        // expiresAfter big-endian in bytes 10 to 17.
        var tail = new byte[18];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(tail, nonce);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(tail.AsSpan(10), root.GetProperty("expiresAfter").GetInt64());
        // The Keccak-256 of the packed action plus the tail, as lowercase hex, becomes the
        // connectionId of the Agent message below.
        string hash = Convert.ToHexString(Sha3Keccack.Current.CalculateHash([.. packed.WrittenSpan.ToArray(), .. tail])).ToLowerInvariant();
        string typed = """{"types":{"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},{"name":"chainId","type":"uint256"},{"name":"verifyingContract","type":"address"}],"Agent":[{"name":"source","type":"string"},{"name":"connectionId","type":"bytes32"}]},"primaryType":"Agent","domain":{"name":"Exchange","version":"1","chainId":1337,"verifyingContract":"0x0000000000000000000000000000000000000000"},"message":{"source":"a","connectionId":"0x"""
            + hash + "\"}}";
        var signature = root.GetProperty("signature");
        // r keeps its 0x prefix, s loses it, and v is appended as two hex digits, giving the
        // single r, s, v string that the recovery call takes.
        string rsv = signature.GetProperty("r").GetString() + signature.GetProperty("s").GetString()![2..]
            + signature.GetProperty("v").GetInt32().ToString("x2");
        // The recovered address must be the agent's, not the user's.
        Assert.Equal(agent.GetPublicAddress(), new Eip712TypedDataSigner().RecoverFromSignatureV4(typed, rsv), ignoreCase: true);

        Assert.Equal("777", receipt.OrderId);
        var fill = Assert.Single(await receipt.ReadFills(default));
        Assert.Equal((60050m, 0.001m, "多仓"), (fill.Price, fill.Quantity, fill.PositionSide));
    }

    [Fact]
    public async Task ParadexMarketOrderCarriesAStarkSignatureOfTheSentFields()
    {
        // The account and secret are random 31-byte values, which keeps the secret below the Stark
        // curve's order.
        string account = "0x" + Convert.ToHexString(RandomNumberGenerator.GetBytes(31)).ToLowerInvariant();
        var secret = new BigInteger(1, RandomNumberGenerator.GetBytes(31));
        string cid = Guid.NewGuid().ToString("N"), symbol = "BTC-USD-PERP";
        var recorder = new RecordingHandler(
            ("/auth/", """{"jwt_token":"eyJ.e30.sig"}"""),
            ("/markets?", """{"results":[{"symbol":"BTC-USD-PERP","asset_kind":"PERP","market_kind":"cross","base_currency":"BTC","quote_currency":"USD","settlement_currency":"USDC","expiry_at":0,"open_at":1,"order_size_increment":"0.001","price_tick_size":"0.1","position_limit":"100","max_order_size":"50","max_slippage":"0.05","min_notional":"10","trading_mode":"STANDARD","fee_config":{"api_fee":{"taker_fee":{"fee":"0.0003"}}}}]}"""),
            ("/bbo/", $$"""{"market":"BTC-USD-PERP","bid":"60000","ask":"60001","last_updated_at":{{Now}}}"""),
            ("/account/margin", $$"""{"account":"{{account}}","configs":[{"market":"BTC-USD-PERP","margin_type":"CROSS"}]}"""),
            ("/account", $$"""{"account":"{{account}}","settlement_asset":"USDC","status":"ACTIVE","free_collateral":"1000"}"""),
            ("/positions", """{"results":[]}"""),
            ("/fills?", $$"""{"results":[{"id":"f1","order_id":"o1","client_id":"{{cid}}","account":"{{account}}","market":"BTC-USD-PERP","side":"BUY","fill_type":"FILL","size":"0.01","price":"60100","created_at":{{Now}},"fee":"0.18","fee_currency":"USDC","realized_pnl":"0"}]}"""));
        // The order reply echoes the request as Paradex documents it: flags as a list, the
        // signature time as "timestamp".
        string? sentOrder = null;
        // Only the order post carries signature_timestamp, so this answers that body alone and
        // keeps it; every other request goes to the recorder.
        string? AnswerOrder(string body)
        {
            if (!body.Contains("signature_timestamp")) return null;
            sentOrder = body;
            long signed = JsonDocument.Parse(body).RootElement.GetProperty("signature_timestamp").GetInt64();
            // The exchange stamps the order on arrival, right after it was signed.
            return JsonSerializer.Serialize(new
            {
                id = "o1", account, client_id = cid, market = symbol, side = "BUY", instruction = "IOC", type = "LIMIT",
                size = "0.01", price = "60301", flags = Array.Empty<string>(), status = "NEW", created_at = signed,
                timestamp = signed
            });
        }
        IPerpetualTradingVenue venue = new ParadexTradingVenue(account, "0x" + secret.ToString(16),
            transport: new HttpClient(new ExchangeServer(recorder, AnswerOrder)));

        var snapshot = await venue.ReadTradingSnapshotAsync(symbol, default);
        var receipt = await venue.SubmitMarketAsync(symbol, cid, true, false, 0.01m, snapshot.Book.Ask, default);

        // Positions is a private call, so it must carry the JWT returned by /auth/.
        var positions = recorder.Requests.First(sent => sent.Request.RequestUri!.AbsolutePath.EndsWith("/positions")).Request;
        Assert.Equal("Bearer eyJ.e30.sig", positions.Headers.Authorization!.ToString());
        var order = JsonDocument.Parse(sentOrder!).RootElement;
        // The price 60301 is 300 above the snapshot ask of 60001, and the flags go out as an empty
        // list.
        Assert.Equal(("0.01", "60301", 0), (order.GetProperty("size").GetString(), order.GetProperty("price").GetString(),
            order.GetProperty("flags").GetArrayLength()));
        // The signature field is itself a JSON array holding r and s as strings.
        var rs = JsonDocument.Parse(order.GetProperty("signature").GetString()!).RootElement;
        // The hash is rebuilt from the values in the body, so the check fails if the body and the
        // signed values differ.
        var hash = new ParadexOrderSignature(account, "0x" + secret.ToString(16)).LimitHash(
            order.GetProperty("signature_timestamp").GetInt64(), symbol, true, 0.01m, 60301m);
        Assert.True(StarkVerifies(hash, new(rs[0].GetString()), new(rs[1].GetString()), secret));

        // Quantity is counted in BTC and profit in USDC, the base and settlement currencies in the
        // market reply.
        Assert.Equal(("o1", "BTC", "USDC"), (receipt.OrderId, receipt.QuantityUnit, receipt.PnlAsset));
        Assert.Equal(60100m, Assert.Single(await receipt.ReadFills(default)).Price);
    }

    [Fact]
    public async Task AsterMarketOrderFormIsSignedByTheAgent()
    {
        var agent = EthECKey.GenerateKey();
        string user = EthECKey.GenerateKey().GetPublicAddress(), cid = Guid.NewGuid().ToString("N");
        var recorder = new RecordingHandler(
            ("/exchangeInfo", """{"symbols":[{"symbol":"BTCUSDT","contractType":"PERPETUAL","underlyingType":"COIN","quoteAsset":"USDT","marginAsset":"USDT","baseAsset":"BTC","status":"TRADING","filters":[{"filterType":"MARKET_LOT_SIZE","stepSize":"0.001","minQty":"0.001","maxQty":"100"},{"filterType":"MIN_NOTIONAL","notional":"5"}]}]}"""),
            ("/bookTicker", $$"""{"symbol":"BTCUSDT","bidPrice":"59999","askPrice":"60001","time":{{Now}}}"""),
            ("/premiumIndex", """{"symbol":"BTCUSDT","markPrice":"60000"}"""),
            ("/commissionRate", """{"symbol":"BTCUSDT","takerCommissionRate":"0.0004"}"""),
            ("/positionSide/dual", """{"dualSidePosition":false}"""),
            ("/positionRisk", """[{"symbol":"BTCUSDT","positionSide":"BOTH","positionAmt":"0"}]"""),
            ("/fapi/v3/account", """{"canTrade":true}"""),
            ("/fapi/v3/order", $$"""{"orderId":123,"clientOrderId":"{{cid}}","symbol":"BTCUSDT","side":"BUY","positionSide":"BOTH","status":"NEW"}"""),
            ("/userTrades", $$"""[{"id":1,"orderId":123,"symbol":"BTCUSDT","side":"BUY","positionSide":"BOTH","price":"60010","qty":"0.01","commission":"0.24","commissionAsset":"USDT","realizedPnl":"0","time":{{Now}}}]"""));
        IPerpetualTradingVenue venue = new AsterTradingVenue(user, agent.GetPrivateKey(), new HttpClient(recorder));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", cid, true, false, 0.01m, snapshot.Book.Ask, default);

        // The order is the only POST, and its form is recorded as it was sent.
        string form = recorder.Requests.Single(sent => sent.Request.Method == HttpMethod.Post).Body;
        Assert.StartsWith($"symbol=BTCUSDT&side=BUY&positionSide=BOTH&type=MARKET&quantity=0.01&newClientOrderId={cid}&", form);
        // Everything before "&signature=" is the signed text, and skipping the 11 characters of
        // that marker reaches the signature.
        int cut = form.IndexOf("&signature=", StringComparison.Ordinal);
        // The EIP-712 message carries the form as one string field, and JsonSerializer adds the
        // quotes and escaping the typed-data JSON needs.
        string typed = """{"types":{"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},{"name":"chainId","type":"uint256"},{"name":"verifyingContract","type":"address"}],"Message":[{"name":"msg","type":"string"}]},"primaryType":"Message","domain":{"name":"AsterSignTransaction","version":"1","chainId":1666,"verifyingContract":"0x0000000000000000000000000000000000000000"},"message":{"msg":"""
            + JsonSerializer.Serialize(form[..cut]) + "}}";
        // The signature in the form is URL-escaped, so it is unescaped before recovery.
        Assert.Equal(agent.GetPublicAddress(), new Eip712TypedDataSigner().RecoverFromSignatureV4(typed,
            Uri.UnescapeDataString(form[(cut + 11)..])), ignoreCase: true);
        // The user address appears in the form escaped, followed by the signer field.
        Assert.Contains("&user=" + Uri.EscapeDataString(user) + "&signer=", form);

        Assert.Equal("123", receipt.OrderId);
        Assert.Equal(60010m, Assert.Single(await receipt.ReadFills(default)).Price);
    }

    [Fact]
    public async Task OrderlyMarketOrderCarriesAnEd25519SignatureOfTheRequest()
    {
        var keys = NewEd25519();
        // The raw private key is passed in Base58 after an "ed25519:" prefix.
        var secret = keys.Private.GetEncoded();
        string account = "0x" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        string cid = Guid.NewGuid().ToString("N");
        // Wraps a data payload in the success envelope these replies use.
        string ok(string data) => $$"""{"success":true,"data":{{data}}}""";
        var recorder = new RecordingHandler(
            ("/public/info/", ok("""{"symbol":"PERP_BTC_USDC","base_min":0.00001,"base_tick":0.00001,"base_max":20,"min_notional":10,"quote_tick":0.1,"quote_min":0,"quote_max":100000,"price_range":0.03,"broker_id":null,"is_pretge":false,"status":"ACTIVE"}""")),
            ("/public/futures/", ok("""{"symbol":"PERP_BTC_USDC","mark_price":60000}""")),
            ("/positions", ok("""{"free_collateral":1000,"rows":[]}""")),
            ("/orderbook/", ok($$"""{"asks":[{"price":60001,"quantity":1}],"bids":[{"price":59999,"quantity":1}],"timestamp":{{Now}}}""")),
            ("/client/info", ok($$"""{"account_id":"{{account}}","futures_taker_fee_rate":5}""")),
            ("/trades", ok($$"""{"rows":[{"id":5,"order_id":13,"symbol":"PERP_BTC_USDC","side":"BUY","fee_asset":"USDC","is_maker":0,"executed_price":60100,"executed_quantity":0.01,"executed_timestamp":{{Now}},"fee":0.3,"realized_pnl":0}]}""")),
            ("/order", ok($$"""{"order_id":13,"client_order_id":"{{cid}}","order_type":"IOC","order_price":60301,"order_quantity":0.01}""")));
        IPerpetualTradingVenue venue = new OrderlyTradingVenue(account, "ed25519:" + Ed25519Base58.Encode(secret),
            new HttpClient(new ExchangeServer(recorder)));

        var snapshot = await venue.ReadTradingSnapshotAsync("PERP_BTC_USDC", default);
        var receipt = await venue.SubmitMarketAsync("PERP_BTC_USDC", cid, true, false, 0.01m, snapshot.Book.Ask, default);

        // The order is the only POST, and checking its signature needs both its headers and its
        // body.
        var (request, body) = recorder.Requests.Single(sent => sent.Request.Method == HttpMethod.Post);
        Assert.Contains("\"order_price\":60301", body);
        string Header(string name) => request.Headers.GetValues(name).Single();
        Assert.Equal(account, Header("orderly-account-id"));
        var verifier = new Ed25519Signer();
        verifier.Init(false, keys.Public);
        // The signed text is the timestamp header, the method and path, and the body as sent,
        // joined with no separators.
        var canonical = Encoding.UTF8.GetBytes(Header("orderly-timestamp") + "POST/v1/order" + body);
        verifier.BlockUpdate(canonical, 0, canonical.Length);
        // The header is URL-safe base64 without padding. Swapping - and _ back and padding to 88
        // characters, the base64 length of a 64-byte signature, lets FromBase64String read it.
        Assert.True(verifier.VerifySignature(Convert.FromBase64String(
            Header("orderly-signature").Replace('-', '+').Replace('_', '/').PadRight(88, '='))));

        Assert.Equal("13", receipt.OrderId);
        Assert.Equal(60100m, Assert.Single(await receipt.ReadFills(default)).Price);
    }

    [Fact]
    public async Task PacificaMarketOrderSignsTheSortedOrderPayload()
    {
        var agent = NewEd25519();
        // The account is the public half of another key in Base58, and the agent key does the
        // signing.
        string account = Ed25519Base58.Encode(NewEd25519().Public.GetEncoded()), cid = Guid.NewGuid().ToString("N");
        string ok(string data) => $$"""{"success":true,"data":{{data}}}""";
        // The trade history gives the client order id as a hyphenated GUID, while cid is sent
        // without hyphens.
        var recorder = new RecordingHandler(
            ("/account?", ok("""{"taker_fee":"0.0004","available_to_spend":"1000","account_equity":"1000"}""")),
            ("/positions?", ok("[]")),
            ("/book?", ok($$"""{"s":"BTC","l":[[{"p":"59999","a":"1","n":1}],[{"p":"60001","a":"1","n":1}]],"t":{{Now}}}""")),
            ("/orders/create", """{"order_id":12345}"""),
            ("/trades/history", ok($$"""[{"history_id":19,"order_id":12345,"client_order_id":"{{Guid.Parse(cid)}}","symbol":"BTC","side":"open_long","event_type":"fulfill_taker","cause":"normal","amount":"0.001","price":"60100","created_at":{{Now}},"fee":"0.02","pnl":"0"}]""")),
            ("/info", ok("""[{"symbol":"BTC","instrument_type":"perpetual","base_asset":"BTC","execution_modes":["orderbook"],"tick_size":"1","lot_size":"0.00001","min_order_size":"10","max_order_size":"1000000","min_tick":"0","max_tick":"1000000"}]""")));
        // The agent secret is 64 bytes, private key then public key, in Base58.
        IPerpetualTradingVenue venue = new PacificaTradingVenue(account,
            Ed25519Base58.Encode([.. agent.Private.GetEncoded(), .. agent.Public.GetEncoded()]), new HttpClient(new ExchangeServer(recorder)));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC", default);
        var receipt = await venue.SubmitMarketAsync("BTC", cid, true, false, 0.001m, snapshot.Book.Ask, default);

        var sent = JsonDocument.Parse(recorder.Requests.Single(request => request.Request.Method == HttpMethod.Post).Body).RootElement;
        Assert.Equal(("60301", "0.001", account), (sent.GetProperty("price").GetString(), sent.GetProperty("amount").GetString(),
            sent.GetProperty("account").GetString()));
        // Pacifica verifies the order fields, sorted by key, under the signing header.
        string[] unsigned = ["account", "agent_wallet", "expiry_window", "signature", "timestamp"];
        // Ordinal comparison sorts keys by code point, and the SortedDictionary serializes them in
        // that order.
        var data = new SortedDictionary<string, JsonElement>(sent.EnumerateObject().Where(field => !unsigned.Contains(field.Name))
            .ToDictionary(field => field.Name, field => field.Value), StringComparer.Ordinal);
        // The wrapper's own keys are already in sorted order. The expiry window of 5000 and the
        // type are fixed here, and the timestamp is the one sent.
        var message = Encoding.UTF8.GetBytes($$"""{"data":{{JsonSerializer.Serialize(data)}},"expiry_window":5000,"timestamp":{{sent.GetProperty("timestamp")}},"type":"create_order"}""");
        var verifier = new Ed25519Signer();
        verifier.Init(false, agent.Public);
        verifier.BlockUpdate(message, 0, message.Length);
        // The signature is Base58 and decodes to its 64 bytes.
        Assert.True(verifier.VerifySignature(Ed25519Base58.Decode(sent.GetProperty("signature").GetString()!, 64)));

        Assert.Equal("12345", receipt.OrderId);
        // The realized result of the fill is its pnl less the fee paid.
        var fill = Assert.Single(await receipt.ReadFills(default));
        // A pnl of 0 less a fee of 0.02 gives -0.02.
        Assert.Equal((60100m, -0.02m), (fill.Price, fill.RealizedPnl));
    }

    [Fact]
    public async Task BackpackMarketOrderSignsTheInstructionWithTheSortedBody()
    {
        var key = NewEd25519();
        string apiKey = Convert.ToBase64String(key.Public.GetEncoded());
        var recorder = new RecordingHandler(
            ("/api/v1/markets", """[{"symbol":"BTC_USDC_PERP","baseSymbol":"BTC","quoteSymbol":"USDC","marketType":"PERP","rwaMarketType":null,"orderBookState":"Open","filters":{"price":{"tickSize":"0.1"},"quantity":{"stepSize":"0.0001","minQuantity":"0.0001","maxQuantity":"100"}}}]"""),
            ("/api/v1/depth", $$"""{"asks":[["60001","1"]],"bids":[["59999","1"]],"lastUpdateId":"1","timestamp":{{Now * 1000}}}"""),
            ("/api/v1/account", """{"futuresTakerFee":"0.0004","liquidating":false}"""),
            ("/api/v1/position", "[]"),
            ("/api/v1/order", """{"id":"1234","clientId":77,"symbol":"BTC_USDC_PERP","side":"Bid","quantity":"0.01","executedQuantity":"0.01","status":"Filled"}"""),
            ("/wapi/v1/history/fills", $$"""[{"tradeId":"55","orderId":"1234","clientId":"77","symbol":"BTC_USDC_PERP","side":"Bid","isMaker":false,"feeSymbol":"USDC","price":"60100","quantity":"0.01","fee":"0.3","timestamp":"{{DateTime.UtcNow:O}}"}]"""));
        IPerpetualTradingVenue venue = new BackpackTradingVenue(apiKey, Convert.ToBase64String(key.Private.GetEncoded()),
            new HttpClient(new ExchangeServer(recorder)));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC_USDC_PERP", default);
        // The client id "77" is numeric and matches clientId 77 in the replies.
        var receipt = await venue.SubmitMarketAsync("BTC_USDC_PERP", "77", true, false, 0.01m, snapshot.Book.Ask, default);

        var (request, body) = recorder.Requests.Single(sent => sent.Request.Method == HttpMethod.Post);
        var order = JsonDocument.Parse(body).RootElement;
        Assert.Equal("60301", order.GetProperty("price").GetString());
        string Header(string name) => request.Headers.GetValues(name).Single();
        // Backpack signs the instruction, the body's fields sorted by name, then time and window.
        string canonical = "instruction=orderExecute" + string.Concat(order.EnumerateObject().OrderBy(field => field.Name, StringComparer.Ordinal)
            .Select(field => $"&{field.Name}={(field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString() : field.Value.GetRawText())}"))
            + $"&timestamp={Header("X-Timestamp")}&window={Header("X-Window")}";
        var verifier = new Ed25519Signer();
        verifier.Init(false, key.Public);
        var bytes = Encoding.UTF8.GetBytes(canonical);
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        // The signature header is plain base64.
        Assert.True(verifier.VerifySignature(Convert.FromBase64String(Header("X-Signature"))));
        // The API key header is the public key in base64.
        Assert.Equal(apiKey, Header("X-API-Key"));

        Assert.Equal("1234", receipt.OrderId);
        Assert.Equal(60100m, Assert.Single(await receipt.ReadFills(default)).Price);
    }

    [Fact]
    public void GrvtOrderSignatureRecoversToTheKeyOverScaledAmounts()
    {
        var key = EthECKey.GenerateKey();
        // The expiration is in nanoseconds: five minutes ahead in milliseconds, times 1,000,000.
        long expiration = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeMilliseconds() * 1_000_000;
        // Builds the IOC order body directly, with no venue or HTTP. With the scale of 1e9 passed
        // in, 0.01 gives a contractSize of 10000000, and 60301.5 at 1e9 gives a limitPrice of
        // 60301500000000, as in the typed message.
        var order = GrvtOrderSignature.BuildIoc(key, 42, "BTC_USDT_Perp", "0x030501", 1_000_000_000m, 0.01m, 60301.5m,
            true, false, 1UL << 63 | 5, 7, expiration).GetProperty("order");
        var signature = order.GetProperty("signature");
        // Size at the instrument's scale, price at 1e9: the exchange rebuilds the signed message
        // from the body's size and price with these scales.
        string typed = """{"types":{"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},{"name":"chainId","type":"uint256"}],"Order":[{"name":"subAccountID","type":"uint64"},{"name":"isMarket","type":"bool"},{"name":"timeInForce","type":"uint8"},{"name":"postOnly","type":"bool"},{"name":"reduceOnly","type":"bool"},{"name":"legs","type":"OrderLeg[]"},{"name":"nonce","type":"uint32"},{"name":"expiration","type":"int64"}],"OrderLeg":[{"name":"assetID","type":"uint256"},{"name":"contractSize","type":"uint64"},{"name":"limitPrice","type":"uint64"},{"name":"isBuyingContract","type":"bool"}]},"primaryType":"Order","domain":{"name":"GRVT Exchange","version":"0","chainId":325},"message":{"subAccountID":42,"isMarket":false,"timeInForce":3,"postOnly":false,"reduceOnly":false,"legs":[{"assetID":"197889","contractSize":10000000,"limitPrice":60301500000000,"isBuyingContract":true}],"nonce":7,"expiration":"""
            + expiration + "}}";
        string rsv = signature.GetProperty("r").GetString() + signature.GetProperty("s").GetString()![2..]
            + signature.GetProperty("v").GetInt32().ToString("x2");
        Assert.Equal(key.GetPublicAddress(), new Eip712TypedDataSigner().RecoverFromSignatureV4(typed, rsv), ignoreCase: true);
        // The body carries size and price as plain decimals, and only the signed message uses the
        // scaled integers.
        Assert.Equal(("0.01", "60301.5"), (order.GetProperty("legs")[0].GetProperty("size").GetString(),
            order.GetProperty("legs")[0].GetProperty("limit_price").GetString()));
    }

    [Fact]
    public void ParadexPedersenHashMatchesStarkwaresTestVector()
    {
        // Pedersen is private and static, so it is reached by reflection and called with the two
        // fixed inputs.
        var pedersen = typeof(ParadexOrderSignature).GetMethod("Pedersen",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var hash = pedersen.Invoke(null, [new BigInteger("3d937c035c878245caf64531a5756109c53068da139362728feb561405371cb", 16),
            new BigInteger("208a0a10250e382e1e4bbe2880906c2791bf6275695e02fbbc6aeff9cd8b31a", 16)]);
        // ToString(16) gives lowercase hex with no leading zeros, the form of the expected string.
        Assert.Equal("30e480bed5fe53fa909cc0f8c4d99b8f9f2c016be4c41e13a4848797979c662",
            ((BigInteger)hash!).ToString(16));
    }

    [Fact]
    public async Task ExtendedMarketOrderSettlementIsSignedOverTheSentAmounts()
    {
        var secret = new BigInteger(1, RandomNumberGenerator.GetBytes(31));
        string key = "0x" + secret.ToString(16), cid = Guid.NewGuid().ToString("N");
        // The test keeps its own signer on the same key, so it can put the public key in the
        // account reply and re-sign the order later.
        var signer = new ExtendedOrderSignature(key);
        string ok(string data) => $$"""{"status":"OK","data":{{data}}}""";
        var recorder = new RecordingHandler(
            ("/user/account/info", ok($$"""{"accountId":"1001","l2Key":"{{signer.PublicKey}}","l2Vault":"10001","status":"ACTIVE"}""")),
            ("/orderbook", ok("""{"market":"BTC-USD","bid":[{"price":"59999","qty":"1"}],"ask":[{"price":"60001","qty":"1"}]}""")),
            ("/info/markets?", ok("""[{"name":"BTC-USD","assetName":"BTC","type":"PERPETUAL","category":"Crypto","collateralAssetName":"USD","isRfq":false,"tradingHours":"CONTINUOUS","isOffHours":false,"status":"ACTIVE","tradingConfig":{"minOrderSizeChange":"0.0001","minOrderSize":"0.0001","minPriceChange":"1","maxMarketOrderValue":"1000000"},"marketStats":{"markPrice":"60000"},"l2Config":{"syntheticResolution":"1000000","collateralResolution":"1000000","collateralId":"0x1","syntheticId":"0x4254432d3600000000000000000000"}}]""")),
            ("/user/positions", ok("[]")),
            ("/user/fees", ok("""[{"market":"BTC-USD","takerFeeRate":"0.00025"}]""")),
            ("/user/balance", ok("""{"collateralName":"USD","availableForTrade":"1000","equity":"1000"}""")),
            ("/user/order", ok($$"""{"id":"555","externalId":"{{cid}}"}""")),
            ("/user/trades", ok($$"""[{"id":"7","orderId":"555","accountId":"1001","market":"BTC-USD","side":"BUY","tradeType":"TRADE","price":"60100","qty":"0.001","fee":"0.015","createdTime":{{Now}}}]""")));
        // Only the API key goes in a header; the Stark key signs the settlement.
        IPerpetualTradingVenue venue = new ExtendedTradingVenue("api-key", key, transport: new HttpClient(new ExchangeServer(recorder)));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USD", default);
        var receipt = await venue.SubmitMarketAsync("BTC-USD", cid, true, false, 0.001m, snapshot.Book.Ask, default);

        var (request, body) = recorder.Requests.Single(sent => sent.Request.Method == HttpMethod.Post);
        Assert.Equal("api-key", request.Headers.GetValues("X-Api-Key").Single());
        var order = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("0.001", "60301", "0.00055"), (order.GetProperty("qty").GetString(), order.GetProperty("price").GetString(),
            order.GetProperty("fee").GetString()));
        // Signing again the amounts, fee, nonce and expiry that were sent gives the signature sent.
        var settlement = signer.Sign(10001, "0x4254432d3600000000000000000000", "0x1", 1_000_000m, 1_000_000m, true, 0.001m, 60301m,
            0.00055m, uint.Parse(order.GetProperty("nonce").GetString()!),
            DateTimeOffset.FromUnixTimeMilliseconds(order.GetProperty("expiryEpochMillis").GetInt64()));
        var signature = order.GetProperty("settlement").GetProperty("signature");
        Assert.Equal((settlement.R, settlement.S), (signature.GetProperty("r").GetString(), signature.GetProperty("s").GetString()));
        // Hash, r and s are 0x-prefixed hex, and [2..] strips the prefix before parsing.
        Assert.True(StarkVerifies(new(settlement.Hash[2..], 16), new(settlement.R[2..], 16), new(settlement.S[2..], 16), secret));

        Assert.Equal(("555", "BTC"), (receipt.OrderId, receipt.QuantityUnit));
        Assert.Equal(60100m, Assert.Single(await receipt.ReadFills(default)).Price);
    }

    /// <summary>
    /// Hashes 1, 2 and 3, then compares the result as lowercase hex with a fixed value.
    /// </summary>
    [Fact]
    public void StarkPoseidonMatchesTheStarknetHash() =>
        Assert.Equal("2f0d8840bcf3bc629598d8a6cc80cb7c0d9e52d93dab244bbf9cd0dca0ad082",
            StarkPoseidon.Hash(BigInteger.One, BigInteger.Two, BigInteger.Three).ToString(16));

    /// <summary>ECDSA on the Stark curve: r must equal x(z/s·G + r/s·Q) for the key's public point Q.</summary>
    static bool StarkVerifies(BigInteger hash, BigInteger r, BigInteger s, BigInteger secret)
    {
        // n is the curve order that every scalar is reduced by.
        var n = StarkOrderKey.Order;
        // This point serves as G in the check.
        var g = StarkOrderKey.Curve.CreatePoint(
            new("1ef15c18599971b7beced415a40f0c7deacfd9b0d1819e03d723d8bc943cfca", 16),
            new("5668060aa49730b7be4801df46ec62de53ecd11abe43a32873000c36e8dc1f", 16));
        // w is s⁻¹ mod n, so hash·w and r·w are the z/s and r/s of the check.
        var w = s.ModInverse(n);
        // The public point Q is rebuilt as secret·G, so the check needs the secret. Normalize puts
        // the sum in affine form before its x coordinate is read.
        var point = g.Multiply(hash.Multiply(w).Mod(n)).Add(g.Multiply(secret).Multiply(r.Multiply(w).Mod(n))).Normalize();
        // The signature is valid when r equals that x coordinate.
        return r.Equals(point.AffineXCoord.ToBigInteger());
    }

    static (Ed25519PrivateKeyParameters Private, Ed25519PublicKeyParameters Public) NewEd25519()
    {
        // Each call makes a new random key pair.
        var key = new Ed25519PrivateKeyParameters(new Org.BouncyCastle.Security.SecureRandom());
        return (key, key.GeneratePublicKey());
    }

    /// <summary>
    /// Picks the first route whose type appears in the body as "type":"name". With no match,
    /// FirstOrDefault gives a default tuple whose Json is null, so the request goes on to the
    /// recorder.
    /// </summary>
    static Func<string, string?> ByType(params (string Type, string Json)[] routes) =>
        body => routes.FirstOrDefault(route => body.Contains($"\"type\":\"{route.Type}\"")).Json;

    /// <summary>
    /// Writes a JsonElement as MessagePack, keeping the JSON's property order, because the bytes
    /// that are hashed depend on that order.
    /// </summary>
    static void Pack(ref MessagePackWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // EnumerateObject runs twice, once to count and once to write, and both passes
                // follow document order.
                writer.WriteMapHeader(value.EnumerateObject().Count());
                foreach (var property in value.EnumerateObject()) { writer.Write(property.Name); Pack(ref writer, property.Value); }
                break;
            case JsonValueKind.Array:
                writer.WriteArrayHeader(value.GetArrayLength());
                foreach (var item in value.EnumerateArray()) Pack(ref writer, item);
                break;
            case JsonValueKind.String: writer.Write(value.GetString()); break;
            // Numbers are written through GetInt64 as 64-bit integers.
            case JsonValueKind.Number: writer.Write(value.GetInt64()); break;
            // Any other kind is written as a boolean.
            default: writer.Write(value.GetBoolean()); break;
        }
    }
}

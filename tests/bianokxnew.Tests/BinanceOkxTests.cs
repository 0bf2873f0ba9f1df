using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Binance.Net.Objects.Options;
using bianokxnenw;
using OKX.Net.Objects.Options;

namespace bianokxnew.Tests;

/// <summary>
/// The legacy Binance and OKX jobs (market orders, balance, positions) against exchanges served on
/// 127.0.0.1: ibinance and iokxorder keep their own HttpClient, so the test moves their base address.
/// </summary>
public sealed class BinanceOkxTests
{
    private const string OkxInstrument = """{"code":"0","msg":"","data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","ctVal":"0.01","ctValCcy":"BTC","lotSz":"0.1","minSz":"0.1","maxMktSz":"5000","settleCcy":"USDT","ctType":"linear","state":"live","groupId":"1"}]}""";

    [Fact]
    public async Task BinanceMarketOrderIsSignedAndJournalled()
    {
        using var binance = new LocalExchange(
            ("/fapi/v1/exchangeInfo", """{"symbols":[{"symbol":"BTCUSDT","baseAsset":"BTC","quoteAsset":"USDT","contractType":"PERPETUAL","status":"TRADING","filters":[{"filterType":"MARKET_LOT_SIZE","stepSize":"0.001","minQty":"0.001","maxQty":"120"},{"filterType":"MIN_NOTIONAL","notional":"100"}]}]}"""),
            ("/fapi/v1/commissionRate", """{"symbol":"BTCUSDT","makerCommissionRate":"0.0002","takerCommissionRate":"0.0005"}"""),
            ("/fapi/v1/accountConfig", """{"dualSidePosition":true}"""),
            ("/fapi/v2/positionRisk", "[]"),
            ("/fapi/v1/premiumIndex", """{"symbol":"BTCUSDT","markPrice":"60000.00"}"""),
            ("/fapi/v1/ticker/bookTicker", """{"symbol":"BTCUSDT","bidPrice":"59999.9","askPrice":"60000.1","time":1700000000000}"""),
            ("/fapi/v1/order", """{"orderId":4242,"symbol":"BTCUSDT","status":"NEW","side":"BUY","positionSide":"LONG","type":"MARKET","origQty":"0.002"}"""));
        BinanceAddresses.UsdFuturesRest = binance.Address;
        ibinance.ConfigureSavedCredentials("binance-key", "binance-secret");
        var venue = new BinanceTradingVenue();

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", "c0ffee", true, false, 0.002m, 60000.1m, default);

        Assert.Equal((0.0005m, 59999.9m, 60000.1m, 100m), (snapshot.TakerFee, snapshot.Book.Bid, snapshot.Book.Ask, snapshot.Quantity.MinimumNotional));
        Assert.Equal(("4242", true, 0.002m, 60000.1m), (receipt.OrderId, receipt.IsBuy, receipt.RequestedQuantity, receipt.ReferencePrice));
        var order = binance.Handler.Requests.Single(item => item.Request.Method == HttpMethod.Post).Request;
        string query = order.RequestUri!.Query[1..];
        Assert.StartsWith("symbol=BTCUSDT&side=BUY&type=MARKET&quantity=0.002&positionSide=LONG&newClientOrderId=c0ffee&timestamp=", query);
        string signed = query[..query.IndexOf("&signature=")];
        Assert.EndsWith("&signature=" + Convert.ToHexStringLower(HMACSHA256.HashData("binance-secret"u8.ToArray(), Encoding.UTF8.GetBytes(signed))), query);
        Assert.Equal("binance-key", order.Headers.GetValues("X-MBX-APIKEY").Single());
    }

    [Fact]
    public async Task OkxMarketCloseIsSignedReduceOnlyInNetMode()
    {
        using var okx = new LocalExchange(
            ("/api/v5/public/instruments", OkxInstrument),
            ("/api/v5/account/positions", """{"code":"0","msg":"","data":[{"instId":"BTC-USDT-SWAP","posId":"307173036051017730","posSide":"net","pos":"3","mgnMode":"isolated","avgPx":"60000","upl":"1.5","ccy":"USDT"},{"instId":"BTC-USDT-SWAP","posId":"307173036051017731","posSide":"net","pos":"-7","mgnMode":"cross","avgPx":"60000","upl":"0","ccy":"USDT"}]}"""),
            ("/api/v5/account/config", """{"code":"0","msg":"","data":[{"posMode":"net_mode"}]}"""),
            ("/api/v5/account/trade-fee", """{"code":"0","msg":"","data":[{"instType":"SWAP","takerU":"-0.0005","makerU":"-0.0002","feeGroup":[{"groupId":"1","taker":"-0.0004","maker":"-0.0002"}]}]}"""),
            ("/api/v5/market/ticker", """{"code":"0","msg":"","data":[{"instId":"BTC-USDT-SWAP","last":"60000","bidPx":"59999.9","askPx":"60000.1","ts":"1700000000000"}]}"""),
            ("/api/v5/trade/order", """{"code":"0","msg":"","data":[{"ordId":"312269865356374016","clOrdId":"c0ffee","sCode":"0","sMsg":""}]}"""));
        UseOkx(okx);
        var venue = new OkxTradingVenue();

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USDT-SWAP", default);
        var receipt = await venue.SubmitMarketAsync("BTC-USDT-SWAP", "c0ffee", false, true, 3m, 59999.9m, default);

        // Only the isolated position counts; the fee comes from the instrument's fee group.
        Assert.Equal((3m, 0m, 0.0004m, 0.01m), (snapshot.LongOrderUnits, snapshot.ShortOrderUnits, snapshot.TakerFee, snapshot.Quantity.BaseUnitsPerOrderUnit));
        Assert.Equal(("312269865356374016", true, "张"), (receipt.OrderId, receipt.IsClosing, receipt.QuantityUnit));
        var (order, body) = okx.Handler.Requests.Single(item => item.Request.Method == HttpMethod.Post);
        Assert.Equal("""{"instId":"BTC-USDT-SWAP","tdMode":"isolated","side":"sell","ordType":"market","sz":"3","posSide":"net","reduceOnly":"true","clOrdId":"c0ffee"}""", body);
        AssertOkxSigned(order, body);
    }

    [Fact]
    public async Task OkxRefusedOrderIsNotReportedAccepted()
    {
        using var okx = new LocalExchange(
            ("/api/v5/account/config", """{"code":"0","msg":"","data":[{"posMode":"long_short_mode"}]}"""),
            ("/api/v5/trade/order", """{"code":"1","msg":"All operations failed","data":[{"ordId":"","sCode":"51008","sMsg":"Order failed. Insufficient USDT margin in account"}]}"""));
        UseOkx(okx);
        var journal = new List<OrderReceipt>();

        Assert.False(await iokxorder.SubmitMarketOrderAsync("BTC-USDT-SWAP", "USDT", "buy", 2m, true, null, journal));

        // A buy that closes in hedge mode names the short side and carries no reduce-only flag.
        Assert.Contains("\"side\":\"buy\",\"ordType\":\"market\",\"sz\":\"2\",\"posSide\":\"short\"}", okx.Handler.Requests[^1].Body);
        Assert.Empty(journal);
    }

    [Fact]
    public async Task OkxOneKeyClearClosesThePositionInItsOwnModeAndConfirmsIt()
    {
        using var okx = new LocalExchange(
            ("/api/v5/account/positions", """{"code":"0","msg":"","data":[{"instId":"BTC-USDT-SWAP","posId":"307173036051017730","posSide":"long","pos":"2","mgnMode":"cross","avgPx":"60000","upl":"1.5","ccy":"USDT"}]}"""),
            ("/api/v5/trade/order", """{"code":"0","msg":"","data":[{"ordId":"312269865356374017","sCode":"0","sMsg":""}]}"""))
        { AfterOrder = new RecordingHandler(("/api/v5/account/positions", """{"code":"0","msg":"","data":[]}""")) };
        UseOkx(okx);
        var recovery = new PerpetualOrderRecovery(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pending.json"))
            .ForClearAccount("OKX", "okx-key");
        var issues = new List<AccountClearIssue>();

        var (_, complete) = await iokxorder.ClearNativeAccountPositionsAsync(recovery, () => true, default, null, issues.Add);

        Assert.True(complete);
        Assert.Empty(issues);
        var (order, body) = okx.Handler.Requests.Single(item => item.Request.Method == HttpMethod.Post);
        Assert.Equal("""{"instId":"BTC-USDT-SWAP","tdMode":"cross","side":"sell","ordType":"market","sz":"2","posSide":"long"}""", body);
        AssertOkxSigned(order, body);
        Assert.Contains(okx.AfterOrder.Requests, item => item.Request.RequestUri!.Query.EndsWith("&posId=307173036051017730"));
        Assert.Empty(recovery.ReadUnconfirmedCloses("OKX", true));
    }

    [Fact]
    public async Task OkxBalanceAndPositionsAreRead()
    {
        using var okx = new LocalExchange(
            ("/api/v5/account/balance", """{"code":"0","msg":"","data":[{"totalEq":"1520.5","details":[{"ccy":"USDT","availBal":"812.25","eq":"1520.5"}]}]}"""),
            ("/api/v5/account/positions", """{"code":"0","msg":"","data":[{"instId":"ETH-USDT-SWAP","posSide":"short","pos":"4","mgnMode":"isolated","avgPx":"3000.5","upl":"-2.1"},{"instId":"BTC-USDT-SWAP","posSide":"long","pos":"0","mgnMode":"isolated","avgPx":"","upl":"0"}]}"""));
        UseOkx(okx);

        Assert.Equal(812.25m, await iokxorder.GetUsdtBalanceAsync());
        var position = Assert.Single((await iokxorder.GetOpenPositionsAsync(null, default, false))!);

        Assert.Equal(new DerivativesPosition("ETH-USDT-SWAP", false, 4m, 3000.5m, -2.1m, true), position);
        Assert.All(okx.Handler.Requests, request => AssertOkxSigned(request.Request, ""));
        Assert.EndsWith("/api/v5/account/balance?ccy=USDT", okx.Handler.Requests[0].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task BinanceBalanceAndPositionsAreRead()
    {
        using var binance = new LocalExchange(
            ("/fapi/v3/balance", """[{"asset":"BNB","availableBalance":"3"},{"asset":"USDT","availableBalance":"640.75"}]"""),
            ("/fapi/v2/positionRisk", """[{"symbol":"ETHUSDT","positionSide":"BOTH","positionAmt":"-0.5","entryPrice":"3000","unRealizedProfit":"4.2"},{"symbol":"BTCUSDT","positionSide":"BOTH","positionAmt":"0","entryPrice":"0","unRealizedProfit":"0"}]"""));
        BinanceAddresses.UsdFuturesRest = binance.Address;
        (gvar.binance_APIkey, gvar.binance_APIsecret) = ("binance-key", "binance-secret");
        ibinance.ConfigureSavedCredentials(gvar.binance_APIkey, gvar.binance_APIsecret);

        Assert.Equal(640.75m, await ibinance.GetUsdtFuturesBalanceAsync());
        var position = Assert.Single((await ibinance.GetOpenPositionsAsync(null, default))!);

        Assert.Equal(new DerivativesPosition("ETHUSDT", false, 0.5m, 3000m, 4.2m, true), position);
        Assert.All(binance.Handler.Requests, request => Assert.Contains("&signature=", request.Request.RequestUri!.Query));
    }

    private static void UseOkx(LocalExchange okx)
    {
        OKXAddresses.Rest = okx.Address;
        (gvar.okx_APIkey, gvar.okx_APIsecret, gvar.okx_passphrase) = ("okx-key", "okx-secret", "okx-pass");
    }

    /// <summary>OKX signs timestamp + method + path with query + body as Base64 HMAC-SHA256.</summary>
    private static void AssertOkxSigned(HttpRequestMessage request, string body)
    {
        string timestamp = request.Headers.GetValues("OK-ACCESS-TIMESTAMP").Single();
        string prehash = timestamp + request.Method.Method + request.RequestUri!.PathAndQuery + body;
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData("okx-secret"u8.ToArray(), Encoding.UTF8.GetBytes(prehash))),
            request.Headers.GetValues("OK-ACCESS-SIGN").Single());
        Assert.Equal(("okx-key", "okx-pass"), (request.Headers.GetValues("OK-ACCESS-KEY").Single(),
            request.Headers.GetValues("OK-ACCESS-PASSPHRASE").Single()));
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that hands every request to a RecordingHandler and sends back
    /// its answer; once an order has been posted, to AfterOrder when there is one.
    /// </summary>
    private sealed class LocalExchange : IDisposable
    {
        private readonly HttpListener listener = new();
        internal RecordingHandler Handler { get; }
        internal string Address { get; }
        internal RecordingHandler? AfterOrder { get; init; }

        internal LocalExchange(params (string Route, string Json)[] routes)
        {
            Handler = new RecordingHandler(routes);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), Address + context.Request.RawUrl);
                if (context.Request.HasEntityBody)
                    request.Content = new StringContent(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                foreach (string name in context.Request.Headers)
                    request.Headers.TryAddWithoutValidation(name, context.Request.Headers[name]);
                var handler = AfterOrder is not null && Handler.Requests.Any(item => item.Request.Method == HttpMethod.Post)
                    ? AfterOrder : Handler;
                using var response = await handler.Client().SendAsync(request);
                context.Response.StatusCode = (int)response.StatusCode;
                await context.Response.OutputStream.WriteAsync(await response.Content.ReadAsByteArrayAsync());
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}

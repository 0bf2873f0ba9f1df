/*
 * Tests the static Binance and OKX account helpers against a loopback HTTP server that replays
 * canned JSON by route. Each test builds a LocalExchange and points the library's global REST
 * address and the gvar credentials at it. It then calls the helpers and checks both the parsed
 * values and the recorded requests. LocalExchange turns each listener request into an
 * HttpRequestMessage, passes it to its RecordingHandler, and writes that handler's status and body
 * back. Address and credentials are static state, so every test sets them before its first call.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Binance.Net.Objects.Options;
using bianokxnenw;
using OKX.Net.Objects.Options;

namespace bianokxnew.Tests;

/// <summary>
/// The legacy Binance and OKX jobs (balance, positions) against exchanges served on
/// 127.0.0.1: ibinance and iokxorder keep their own HttpClient, so the test moves their base address.
/// </summary>
public sealed class BinanceOkxTests
{
    [Fact]
    public async Task OkxBalanceAndPositionsAreRead()
    {
        // The positions reply also holds a BTC row with pos 0 and an empty avgPx; the
        // Assert.Single below requires that row to be dropped rather than parsed.
        using var okx = new LocalExchange(
            ("/api/v5/account/balance", """{"code":"0","msg":"","data":[{"totalEq":"1520.5","details":[{"ccy":"USDT","availBal":"812.25","eq":"1520.5"}]}]}"""),
            ("/api/v5/account/positions", """{"code":"0","msg":"","data":[{"instId":"ETH-USDT-SWAP","posSide":"short","pos":"4","mgnMode":"isolated","avgPx":"3000.5","upl":"-2.1"},{"instId":"BTC-USDT-SWAP","posSide":"long","pos":"0","mgnMode":"isolated","avgPx":"","upl":"0"}]}"""));
        UseOkx(okx);

        // The balance is the USDT detail's availBal (812.25), not totalEq or eq (both 1520.5).
        Assert.Equal(812.25m, await iokxorder.GetUsdtBalanceAsync());
        var position = Assert.Single((await iokxorder.GetOpenPositionsAsync(null, default, false))!);

        // posSide "short" comes out as false in the second field, with pos 4, avgPx 3000.5 and upl
        // -2.1 copied through.
        Assert.Equal(new DerivativesPosition("ETH-USDT-SWAP", false, 4m, 3000.5m, -2.1m, true), position);
        // These reads carry no body, so the signature covers only timestamp, method and path with
        // query.
        Assert.All(okx.Handler.Requests, request => AssertOkxSigned(request.Request, ""));
        // The first request is the balance read, and its query string is part of what gets signed.
        Assert.EndsWith("/api/v5/account/balance?ccy=USDT", okx.Handler.Requests[0].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task OkxCloseOfABinanceLongPairTakesTheOkxShort()
    {
        using var okx = new LocalExchange(
            ("/api/v5/account/positions", """{"code":"0","data":[{"instId":"ETH-USDT-SWAP","posSide":"short","pos":"3","mgnMode":"isolated"}]}"""),
            ("/api/v5/account/config", """{"code":"0","data":[{"posMode":"long_short_mode"}]}"""),
            ("/api/v5/public/instruments", """{"code":"0","data":[{"instId":"ETH-USDT-SWAP","settleCcy":"USDT","ctType":"linear","state":"live","ctVal":"0.1","ctValCcy":"ETH","lotSz":"1","minSz":"1","maxMktSz":"100"}]}"""));
        UseOkx(okx);
        // Counts calls to the confirmation callback: the first returns true (1 < 2), the second
        // false (2 < 2).
        int checks = 0;

        // The window passes binanceLong as isShortPosition. The second check is the one just before
        // the order would go out; it refuses, since a sent order is logged through Logger.Log.
        Assert.False(await iokxorder.ClosePositionsAsync("ETH-USDT-SWAP", true, [], null, () => ++checks < 2));

        // Exactly two checks shows the close got as far as the final pre-order check and stopped
        // there.
        Assert.Equal(2, checks);
        Assert.DoesNotContain(okx.Handler.Requests, request => request.Request.RequestUri!.AbsolutePath == "/api/v5/trade/order");
    }

    [Fact]
    public async Task OkxLeverageIsSetToTheInstrumentMaximumOnBothSides()
    {
        using var okx = new LocalExchange(
            ("/api/v5/account/instruments?instType=SWAP&instId=ETH-USDT-SWAP", """{"code":"0","data":[{"instId":"ETH-USDT-SWAP","lever":"100"}]}"""),
            ("/api/v5/account/config", """{"code":"0","data":[{"posMode":"long_short_mode"}]}"""),
            ("/api/v5/account/set-leverage", """{"code":"0","data":[{"lever":"100"}]}"""));
        UseOkx(okx);

        // The instrument id is passed in lower case to GetMaxLeverageAsync, and the 100 it reads
        // is fed straight into SetLeverageAsync.
        Assert.True(await iokxorder.SetLeverageAsync("ETH-USDT-SWAP", await iokxorder.GetMaxLeverageAsync("eth-usdt-swap")));

        // Leverage is posted twice, once per side, long first and then short, each in isolated
        // margin mode with the same lever.
        Assert.Equal(new[] { "long", "short" }.Select(side => $$"""{"instId":"ETH-USDT-SWAP","lever":"100","mgnMode":"isolated","posSide":"{{side}}"}"""),
            okx.Handler.Requests.Where(request => request.Request.Method == HttpMethod.Post).Select(request => request.Body));
        // Unlike the GET reads, these POSTs must include the exact body in the signed text.
        Assert.All(okx.Handler.Requests, request => AssertOkxSigned(request.Request, request.Body));
    }

    [Fact]
    public async Task BinanceBalanceAndPositionsAreRead()
    {
        using var binance = new LocalExchange(
            ("/fapi/v3/balance", """[{"asset":"BNB","availableBalance":"3"},{"asset":"USDT","availableBalance":"640.75"}]"""),
            ("/fapi/v2/positionRisk", """[{"symbol":"ETHUSDT","positionSide":"BOTH","positionAmt":"-0.5","entryPrice":"3000","unRealizedProfit":"4.2"},{"symbol":"BTCUSDT","positionSide":"BOTH","positionAmt":"0","entryPrice":"0","unRealizedProfit":"0"}]"""));
        // Binance requests reach the local server only through this global address.
        BinanceAddresses.UsdFuturesRest = binance.Address;
        (gvar.binance_APIkey, gvar.binance_APIsecret) = ("binance-key", "binance-secret");
        ibinance.ConfigureSavedCredentials(gvar.binance_APIkey, gvar.binance_APIsecret);

        // Of the two assets, only the USDT row's availableBalance (640.75) counts; the BNB row is
        // ignored.
        Assert.Equal(640.75m, await ibinance.GetUsdtFuturesBalanceAsync());
        var position = Assert.Single((await ibinance.GetOpenPositionsAsync(null, default))!);

        // positionAmt -0.5 becomes size 0.5 with false in the second field, and the zero-amount
        // BTC row is dropped.
        Assert.Equal(new DerivativesPosition("ETHUSDT", false, 0.5m, 3000m, 4.2m, true), position);
        // Binance carries the signature as the last query parameter instead of in a header.
        Assert.All(binance.Handler.Requests, request => Assert.Contains("&signature=", request.Request.RequestUri!.Query));
    }

    private static void UseOkx(LocalExchange okx)
    {
        // Static state shared by every OKX call; the credentials here are the ones AssertOkxSigned
        // checks against.
        OKXAddresses.Rest = okx.Address;
        (gvar.okx_APIkey, gvar.okx_APIsecret, gvar.okx_passphrase) = ("okx-key", "okx-secret", "okx-pass");
    }

    /// <summary>OKX signs timestamp + method + path with query + body as Base64 HMAC-SHA256.</summary>
    private static void AssertOkxSigned(HttpRequestMessage request, string body)
    {
        string timestamp = request.Headers.GetValues("OK-ACCESS-TIMESTAMP").Single();
        // PathAndQuery keeps the query, so for the balance read the prehash holds
        // "/api/v5/account/balance?ccy=USDT".
        string prehash = timestamp + request.Method.Method + request.RequestUri!.PathAndQuery + body;
        Assert.Equal(Convert.ToBase64String(HMACSHA256.HashData("okx-secret"u8.ToArray(), Encoding.UTF8.GetBytes(prehash))),
            request.Headers.GetValues("OK-ACCESS-SIGN").Single());
        Assert.Equal(("okx-key", "okx-pass"), (request.Headers.GetValues("OK-ACCESS-KEY").Single(),
            request.Headers.GetValues("OK-ACCESS-PASSPHRASE").Single()));
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that hands every request to a RecordingHandler and sends back
    /// its answer.
    /// </summary>
    private sealed class LocalExchange : IDisposable
    {
        /// <summary>
        /// One listener per instance; closing it in Dispose is what ends ServeAsync.
        /// </summary>
        private readonly HttpListener listener = new();
        internal RecordingHandler Handler { get; }
        internal string Address { get; }

        internal LocalExchange(params (string Route, string Json)[] routes)
        {
            Handler = new RecordingHandler(routes);
            // Binds to port 0 so the OS picks a free loopback port, then releases it for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            // Runs without being awaited; it keeps serving until the listener is closed.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and the loop treats
                // that as the signal to stop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Rebuilding an absolute URI from Address and RawUrl lets route matching and
                // signature checks see the path and query exactly as sent.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), Address + context.Request.RawUrl);
                if (context.Request.HasEntityBody)
                    request.Content = new StringContent(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                foreach (string name in context.Request.Headers)
                    request.Headers.TryAddWithoutValidation(name, context.Request.Headers[name]);
                // The handler builds the reply and records the request, so Handler.Requests holds
                // every call in arrival order.
                using var response = await Handler.Client().SendAsync(request);
                context.Response.StatusCode = (int)response.StatusCode;
                await context.Response.OutputStream.WriteAsync(await response.Content.ReadAsByteArrayAsync());
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}

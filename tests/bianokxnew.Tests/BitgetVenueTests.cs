/*
 * Runs BitgetTradingVenue over a RecordingHandler with canned v2 mix replies. The tests check
 * snapshot parsing, request signing, the fields of market orders in one-way and hedge position
 * modes, and recovery of an interrupted close. Exchange builds the route table; between tests only
 * the account's position mode and the single-position rows change.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew.Tests;

public class BitgetVenueTests
{
    /// <summary>
    /// The same client id is echoed back by the canned place-order and order-detail replies.
    /// </summary>
    private const string ClientId = "0123456789abcdef0123456789abcdef";

    private static RecordingHandler Exchange(string mode, string positions) => new(
        ("/market/contracts", """{"code":"00000","data":[{"symbol":"BTCUSDT","baseCoin":"BTC","quoteCoin":"USDT","symbolType":"perpetual","symbolStatus":"normal","sizeMultiplier":"0.001","minTradeNum":"0.001","maxMarketOrderQty":"100","minTradeUSDT":"5","takerFeeRate":"0.0006"}]}"""),
        ("/market/ticker", """{"code":"00000","data":[{"symbol":"BTCUSDT","bidPr":"60000","askPr":"60001","ts":"1700000000000"}]}"""),
        ("/account/account", $$$"""{"code":"00000","data":{"posMode":"{{{mode}}}","marginMode":"crossed"}}"""),
        ("/position/single-position", $$"""{"code":"00000","data":[{{positions}}]}"""),
        ("/order/place-order", $$$"""{"code":"00000","data":{"orderId":"998877","clientOid":"{{{ClientId}}}"}}"""),
        ("/order/detail", $$$"""{"code":"00000","data":{"orderId":"998877","clientOid":"{{{ClientId}}}","symbol":"BTCUSDT","side":"buy","tradeSide":"close","orderType":"market","posMode":"hedge_mode","size":"0.01","state":"filled","baseVolume":"0.01"}}"""));

    [Fact]
    public async Task OpensOneWayLongWithSignedMarketOrder()
    {
        // In one-way mode with no position rows, the account holds nothing before the order.
        var handler = Exchange("one_way_mode", "");
        var venue = new BitgetTradingVenue(handler.Client(), "key", "secret", "phrase");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", CancellationToken.None);
        var receipt = await venue.SubmitMarketAsync("BTCUSDT", ClientId, true, false, 0.01m, 60001m, CancellationToken.None);

        Assert.Equal(new PositionBook(60000m, 60001m), snapshot.Book);
        // MinimumNotional comes from minTradeUSDT 5 in the contracts reply.
        Assert.Equal(5m, snapshot.Quantity.MinimumNotional);
        Assert.Equal("998877", receipt.OrderId);
        // The order is sent after the snapshot reads, so the last recorded request holds its path
        // and raw body.
        var (request, body) = handler.Requests.Last();
        Assert.Equal("/api/v2/mix/order/place-order", request.RequestUri!.AbsolutePath);
        var timestamp = request.Headers.GetValues("ACCESS-TIMESTAMP").Single();
        // The prehash is the timestamp, then POST, then the path, then the exact JSON body. It is
        // signed with HMAC-SHA256 using the secret and encoded as Base64.
        var expected = Convert.ToBase64String(HMACSHA256.HashData("secret"u8.ToArray(),
            Encoding.UTF8.GetBytes(timestamp + "POST/api/v2/mix/order/place-order" + body)));
        Assert.Equal(expected, request.Headers.GetValues("ACCESS-SIGN").Single());
        Assert.Equal("phrase", request.Headers.GetValues("ACCESS-PASSPHRASE").Single());
        var order = JsonDocument.Parse(body).RootElement;
        // In one-way mode the order carries reduceOnly "NO" and the account's crossed margin mode,
        // and the size is sent as text.
        Assert.Equal(("buy", "NO", "crossed", "0.01", "market"), (order.GetProperty("side").GetString(),
            order.GetProperty("reduceOnly").GetString(), order.GetProperty("marginMode").GetString(),
            order.GetProperty("size").GetString(), order.GetProperty("orderType").GetString()));
    }

    [Fact]
    public async Task HedgeCloseOfLongNamesTheLongSide()
    {
        // The snapshot reports the single hedge-mode long of 0.02 as LongOrderUnits.
        var handler = Exchange("hedge_mode",
            """{"symbol":"BTCUSDT","holdSide":"long","total":"0.02","posMode":"hedge_mode","marginMode":"crossed","cTime":"1700000000000"}""");
        var venue = new BitgetTradingVenue(handler.Client(), "key", "secret", "phrase");

        var snapshot = await venue.ReadTradingSnapshotAsync("BTCUSDT", CancellationToken.None);
        await venue.SubmitMarketAsync("BTCUSDT", ClientId, false, true, 0.02m, 60000m, CancellationToken.None);

        Assert.Equal(0.02m, snapshot.LongOrderUnits);
        var order = JsonDocument.Parse(handler.Requests.Last().Body).RootElement;
        // Bitget v2 hedge mode: closing a long is side "buy" with tradeSide "close".
        Assert.Equal("buy", order.GetProperty("side").GetString());
        Assert.Equal("close", order.GetProperty("tradeSide").GetString());
        // Hedge-mode closes are marked by tradeSide, so reduceOnly must be absent from the body.
        Assert.False(order.TryGetProperty("reduceOnly", out _));
    }

    [Fact]
    public async Task RecoveredPartialCloseReportsUnitsStillOpen()
    {
        var handler = Exchange("hedge_mode",
            """{"symbol":"BTCUSDT","holdSide":"long","total":"0.01","posMode":"hedge_mode","marginMode":"crossed","cTime":"1700000000000"}""");
        var venue = new BitgetTradingVenue(handler.Client(), "key", "secret", "phrase") { AccountClearOnly = true };
        // The attempt carries the exchange order id and the position recorded before the close,
        // with a size of 0.02. Recovery compares that with the current 0.01 long from the
        // single-position reply.
        var attempt = new PerpetualOrderAttempt("Bitget", "BTCUSDT", ClientId, 0.01m)
        {
            ExchangeOrderId = "998877",
            PositionBeforeClose = new ClosePositionBefore(0, 2, 1, 0.02m, 1700000000000)
        };

        // Half of a 0.02 long was closed, so 0.01 stays open on that side.
        Assert.Equal(("998877", 0.01m), await venue.RecoverClearAsync(attempt, true, CancellationToken.None));
    }
}

/*
 * Runs the automatic perpetual pair end to end against two in-memory accounts. Each FakeAccount is
 * the HttpMessageHandler behind one venue's HttpClient, and the Bitget and Bybit functions turn
 * each request path and JSON body into a reply in that venue's format. Placing an order moves the
 * fake position and records a fill at the account's current book, and the fill-history replies
 * report that fill back. The test opens while Bybit's bid sits above Bitget's ask, drops Bybit's
 * book once the open completes, and checks that the close leaves both positions flat at the
 * expected prices.
 */
using System.Net;
using System.Text.Json;

namespace bianokxnew.Tests;

/// <summary>
/// One venue's account in one-way mode: a net position in coins, a best book, and the orders it
/// filled at once at that book. Answer builds each reply in the venue's own format.
/// </summary>
internal sealed class FakeAccount(Func<FakeAccount, string, JsonElement, string> answer) : HttpMessageHandler
{
    /// <summary>
    /// Position is signed: positive is long and negative is short, in coins. Bid and Ask are the
    /// only prices a fill can take.
    /// </summary>
    internal decimal Position, Bid, Ask;
    /// <summary>
    /// Id is the 1-based order count as a string, so the first order is "1". Time is in Unix
    /// milliseconds.
    /// </summary>
    internal readonly List<(string Id, bool Buy, decimal Size, decimal Price, long Time)> Orders = [];

    /// <summary>
    /// A buy fills in full at Ask and a sell at Bid. For example, buying 0.01 with Ask 60001 adds
    /// 0.01 to Position, records price 60001 and returns the new id.
    /// </summary>
    internal string Fill(bool buy, decimal size)
    {
        Position += buy ? size : -size;
        Orders.Add(((Orders.Count + 1).ToString(), buy, size, buy ? Ask : Bid, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        return Orders[^1].Id;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // A request without content is answered as if its body were an empty object, so answer
        // always gets a JsonElement.
        var body = request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(token);
        // The lock keeps concurrent requests on one account from interleaving in Fill, where ids
        // come from Orders.Count.
        lock (this)
            return new(HttpStatusCode.OK) { Content = new StringContent(answer(this, request.RequestUri!.PathAndQuery, JsonDocument.Parse(body).RootElement)) };
    }
}

public class AutoPairTests
{
    private static string Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

    /// <summary>
    /// A flat position yields an empty list. The fill-history fallback matches
    /// "orderId=&lt;id&gt;&amp;", so id "1" is not found inside "10"; this only works when another
    /// query parameter follows the order id.
    /// </summary>
    private static string Bitget(FakeAccount venue, string path, JsonElement body) => "{\"code\":\"00000\",\"data\":" + path switch
    {
        _ when path.Contains("/market/contracts") => """[{"symbol":"BTCUSDT","baseCoin":"BTC","quoteCoin":"USDT","symbolType":"perpetual","symbolStatus":"normal","sizeMultiplier":"0.001","minTradeNum":"0.001","maxMarketOrderQty":"100","minTradeUSDT":"5","takerFeeRate":"0.0006"}]""",
        _ when path.Contains("/market/ticker") => $$"""[{"symbol":"BTCUSDT","bidPr":"{{venue.Bid}}","askPr":"{{venue.Ask}}"}]""",
        _ when path.Contains("/account/accounts") => """[{"marginCoin":"USDT","accountEquity":"1000"}]""",
        _ when path.Contains("/account/account") => """{"posMode":"one_way_mode","marginMode":"crossed"}""",
        _ when path.Contains("/single-position") => venue.Position == 0 ? "[]"
            : $$"""[{"symbol":"BTCUSDT","holdSide":"{{(venue.Position > 0 ? "long" : "short")}}","total":"{{Math.Abs(venue.Position)}}","posMode":"one_way_mode","marginMode":"crossed"}]""",
        _ when path.Contains("/place-order") => $$"""{"orderId":"{{venue.Fill(body.GetProperty("side").GetString() == "buy",
            decimal.Parse(body.GetProperty("size").GetString()!))}}","clientOid":"{{body.GetProperty("clientOid")}}"}""",
        _ => """{"endId":"","fillList":[""" + string.Join(",", venue.Orders.Where(order => path.Contains("orderId=" + order.Id + "&")).Select(order =>
            $$"""{"tradeId":"t{{order.Id}}","orderId":"{{order.Id}}","symbol":"BTCUSDT","side":"{{(order.Buy ? "buy" : "sell")}}","tradeSide":"{{(order.Buy ? "buy" : "sell")}}_single","baseVolume":"{{order.Size}}","price":"{{order.Price}}","cTime":"{{order.Time}}","feeDetail":[{"totalFee":"-0.36","feeCoin":"USDT"}]}""")) + "]}"
    } + "}";

    /// <summary>
    /// The position list always has one entry. When flat it reports side "Sell" with size 0.
    /// </summary>
    private static string Bybit(FakeAccount venue, string path, JsonElement body) => "{\"retCode\":0,\"result\":" + path switch
    {
        _ when path.Contains("/instruments-info") => """{"list":[{"symbol":"BTCUSDT","status":"Trading","contractType":"LinearPerpetual","baseCoin":"BTC","quoteCoin":"USDT","settleCoin":"USDT","lotSizeFilter":{"qtyStep":"0.001","minOrderQty":"0.001","maxMktOrderQty":"100","minNotionalValue":"5"}}]}""",
        _ when path.Contains("/orderbook") => $$"""{"s":"BTCUSDT","b":[["{{venue.Bid}}","1"]],"a":[["{{venue.Ask}}","1"]],"ts":{{Now}}}""",
        _ when path.Contains("/fee-rate") => """{"list":[{"symbol":"BTCUSDT","takerFeeRate":"0.00055"}]}""",
        _ when path.Contains("/wallet-balance") => """{"list":[{"accountType":"UNIFIED","coin":[{"coin":"USDT","equity":"1000"}]}]}""",
        _ when path.Contains("/position/list") => $$"""{"nextPageCursor":"","list":[{"symbol":"BTCUSDT","positionIdx":0,"side":"{{(venue.Position > 0 ? "Buy" : "Sell")}}","size":"{{Math.Abs(venue.Position)}}"}]}""",
        _ when path.Contains("/order/create") => $$"""{"orderId":"{{venue.Fill(body.GetProperty("side").GetString() == "Buy",
            decimal.Parse(body.GetProperty("qty").GetString()!))}}","orderLinkId":"{{body.GetProperty("orderLinkId")}}"}""",
        _ => """{"nextPageCursor":"","list":[""" + string.Join(",", venue.Orders.Where(order => path.Contains("orderId=" + order.Id + "&")).Select(order =>
            $$"""{"symbol":"BTCUSDT","orderId":"{{order.Id}}","side":"{{(order.Buy ? "Buy" : "Sell")}}","execType":"Trade","execId":"e{{order.Id}}","execTime":"{{order.Time}}","execPrice":"{{order.Price}}","execQty":"{{order.Size}}","execFee":"0.33","feeCurrency":"USDT"}""")) + "]}"
    } + "}";

    [Fact]
    public async Task AutoPairOpensThenClosesOnTheExitSpreadLeavingBothLegsFlat()
    {
        var bitget = new FakeAccount(Bitget) { Bid = 60000m, Ask = 60001m };
        var bybit = new FakeAccount(Bybit) { Bid = 60200m, Ask = 60201m };
        var plan = new PerpetualAutoPlan(
            new(new BitgetTradingVenue(new HttpClient(bitget), "key", "secret", "phrase"), "BTCUSDT"),
            new(new BybitTradingVenue(new HttpClient(bybit), "key", "secret", false, 0.5m), "BTCUSDT"),
            true, 0.01m, 100m, 0m, new AccountLossLimits(10m, null), TimeSpan.FromMilliseconds(10));
        // The 30-second limit ends the run if the close never arrives; otherwise the close
        // callback cancels it to stop RunAsync.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var results = new List<(bool Closing, PairExecutionState State)>();

        await new PerpetualAutoPair(new PerpetualPairExecution()).RunAsync(plan, () => true, _ => { },
            (closing, result) =>
            {
                results.Add((closing, result.State));
                // Once open, Bybit's ask falls under Bitget's bid: the pair's exit spread.
                if (!closing) (bybit.Bid, bybit.Ask) = (59900m, 59901m);
                else stop.Cancel();
            }, stop.Token);

        // The first callback reports the open and the second reports the close.
        Assert.Equal([(false, PairExecutionState.Completed), (true, PairExecutionState.Completed)], results);
        Assert.Equal((0m, 0m), (bitget.Position, bybit.Position));
        // Bitget bought at its ask 60001 to open and sold at its bid 60000 to close. Bybit sold at
        // 60200, then bought at the lowered ask 59901.
        Assert.Equal([(true, 60001m), (false, 60000m)], bitget.Orders.Select(order => (order.Buy, order.Price)));
        Assert.Equal([(false, 60200m), (true, 59901m)], bybit.Orders.Select(order => (order.Buy, order.Price)));
    }
}

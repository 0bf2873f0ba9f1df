/*
 * Checks that ihtxorder, given the Binance-style COINUSDT, asks HTX's bbo endpoint once for
 * contract COIN-USDT and returns the midpoint of bid 250.1 and ask 250.3, which is 250.2.
 */
namespace bianokxnew.Tests;

public class IhtxorderTests
{
    [Fact]
    public async Task ReadsHtxBookMidpointForBinanceStyleSymbol()
    {
        var handler = new RecordingHandler(("/linear-swap-ex/market/bbo?contract_code=COIN-USDT",
            """{"status":"ok","ticks":[{"contract_code":"COIN-USDT","business_type":"swap","trade_partition":"USDT","bid":[250.1,3],"ask":[250.3,5],"ts":1700000000000}]}"""));
        ihtxorder.Http = handler.Client();

        Assert.Equal(250.2m, await ihtxorder.GetOrderBookSnapshotAsync("COINUSDT", CancellationToken.None));
        Assert.Single(handler.Requests);
    }
}

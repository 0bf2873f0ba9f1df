/*
 * Checks the fee preview, the round-trip exit and the market scan with fixed books, rates and fake
 * fetchers, so each expected value can be traced by hand.
 */
namespace bianokxnew.Tests;

/// <summary>
/// The market tab's fee preview, the PnL exit and the market scan, through the classes the window
/// calls for them.
/// </summary>
public class WindowPathTests
{
    [Fact]
    public void FeePreviewPricesTheDearerDirection()
    {
        // The other direction, Binance long at 101 and OKX short at 100, costs (101 + 100) ×
        // 0.0005 = 0.1005, and the thresholds are 0.1015 times 1, 2 and 3.
        var (text, thresholds) = OpeningFeePreview.Calculate(1m, 1m, "BTC", 10m, 0.1m,
            new PositionBook(99m, 101m), new PositionBook(100m, 104m), 0.0005m, 0.0005m, new FeeMultipliers(1m, 2m, 3m));
        // Binance short / OKX long costs 99 × 0.0005 + 104 × 0.0005 = 0.1015, more than the other way.
        Assert.Equal(new FeeBasedTradeThresholds(0.1015m, 0.203m, 0.3045m), thresholds);
        Assert.Contains("OKX 10 张", text);
        // Without an OKX book, no thresholds are computed.
        Assert.Null(OpeningFeePreview.Calculate(1m, 1m, "BTC", 10m, 0.1m,
            new PositionBook(99m, 101m), null, 0.0005m, 0.0005m, new FeeMultipliers(1m, 2m, 3m)).Thresholds);
    }

    [Fact]
    public void PnlExitTakesProfitOnTheRoundTripNet()
    {
        var pair = new PairedPositionPnl("BTCUSDT", "BTC-USDT-SWAP", true, 1m, 10m, null, null, 100m, 102m);
        // Close +5 − 2, less closing fees 0.209 and opening fees 0.202.
        var net = PositionPnl.EstimateRoundTripNet(pair, new PositionBook(105m, 106m), new PositionBook(103m, 104m),
            0.1m, 0.001m, 0.001m);
        Assert.Equal(2.589m, net);
        // 2.589 clears a 2.5 take-profit level but not 3, which gives null.
        Assert.Equal("组合止盈", PositionPnl.ExitReason(net, "2.5", "1"));
        Assert.Null(PositionPnl.ExitReason(net, "3", "1"));
    }

    [Fact]
    public async Task ScanReadsEachListedSymbolOnceAndKeepsOpenQuotes()
    {
        var read = new List<string>();
        var quotes = await MarketScanner.ScanExchangeAsync(
            _ => Task.FromResult<IReadOnlyList<ListedContract>>(
                [new("BTC", "BTCUSDT"), new("XBT", "BTCUSDT"), new("ETH", "ETHUSDT")]),
            (symbol, _) =>
            {
                read.Add(symbol);
                // Only ETHUSDT gets null in the second field, and its quote is the one left out of
                // the result.
                return Task.FromResult<MarketScanQuote?>(new(symbol, symbol == "ETHUSDT" ? null : 100m, 110m, 90m, 105m, 1000m));
            },
            (_, _, _) => { }, CancellationToken.None);
        // BTCUSDT is read once even though it is listed twice, and sorting keeps the check
        // independent of the order of reads.
        Assert.Equal(["BTCUSDT", "ETHUSDT"], read.Order());
        // The kept quote carries BTC, not XBT.
        Assert.Equal("BTC", Assert.Single(quotes).BaseAsset);
    }
}

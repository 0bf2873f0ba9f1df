/*
 * Tests that fills pair into closed Binance/OKX hedge cycles, that merged histories drop repeats
 * and reject conflicting copies, and that open positions on both venues form one hedged pair with
 * an estimated close.
 */
namespace bianokxnew.Tests;

public class TradeHistoryTests
{
    private static readonly PerpetualInstrument Binance = new("币安", "BTCUSDT"), Okx = new("OKX", "BTC-USDT-SWAP");

    private static TradeFill Fill(int second, PerpetualInstrument leg, string side, string position, decimal quantity, decimal pnl = 0m) =>
        new(DateTimeOffset.UnixEpoch.AddSeconds(second), leg.Exchange, leg.Symbol, side, position, 100m, quantity, "",
            -0.1m, "USDT", pnl, "o" + second, second.ToString());

    [Fact]
    public void FillsPairIntoClosedCyclesWithTheirPnl()
    {
        TradeFill[] fills =
        [
            Fill(1, Binance, "买", "多仓", 1m), Fill(2, Okx, "卖", "空仓", 100m),
            Fill(3, Binance, "卖", "多仓", 1m, 5m), Fill(4, Okx, "买", "空仓", 60m, -2m), Fill(5, Okx, "买", "空仓", 40m, -1m)
        ];

        // Binance's long of 1 opens and closes with pnl 5, and OKX's short of 100 closes in 60 and
        // 40 with −2 and −1, so the five fills form one cycle.
        var pair = Assert.Single(TradePairHistory.MatchVenuePair(fills, Binance, Okx));

        Assert.True(pair.FirstLong);
        Assert.Equal(5, pair.FillCount);
        Assert.Equal((5m, -3m), (pair.FirstPnl, pair.SecondPnl));
        // 5 − 3 = 2, less the −0.1 given to each of the five fills, is 1.5.
        Assert.Equal(1.5m, pair.Net);
    }

    [Fact]
    public void APartialHistoryOrAnUnknownSideGivesNoPair()
    {
        // The opening of the OKX short lies before the history, so the cycle is incomplete.
        TradeFill[] partial = [Fill(1, Binance, "买", "多仓", 1m), Fill(3, Binance, "卖", "多仓", 1m), Fill(4, Okx, "买", "空仓", 100m)];
        Assert.Empty(TradePairHistory.MatchVenuePair(partial, Binance, Okx));

        TradeFill[] unknown = [Fill(1, Binance, "买", "多仓", 1m), Fill(2, Okx, "?", "空仓", 100m), Fill(3, Binance, "卖", "多仓", 1m)];
        // A side other than 买 or 卖 leaves the cycle unreadable, so no pair is returned even though
        // the Binance legs close.
        Assert.Empty(TradePairHistory.MatchVenuePair(unknown, Binance, Okx));
    }

    [Fact]
    public void MergeKeepsEachTradeOnceAndRefusesConflictingCopies()
    {
        var fill = Fill(2, Okx, "卖", "空仓", 100m);
        // The repeat is dropped, and the result is ordered by time.
        Assert.Equal([Fill(1, Okx, "买", "多仓", 1m), fill], TradeHistory.Merge([fill, Fill(1, Okx, "买", "多仓", 1m), fill]));
        // Same ids with a different quantity is a conflict, not a duplicate.
        Assert.Throws<InvalidDataException>(() => TradeHistory.Merge([fill, fill with { Quantity = 99m }]));
    }

    [Fact]
    public void HedgedPositionsPairAcrossVenuesAndEstimateTheClose()
    {
        DerivativesPosition[] binance = [new("BTCUSDT", true, 2m, 100m, 4m, true), new("BTCUSDT", true, 1m, 130m, 1m, true)];
        DerivativesPosition[] okx = [new("BTC-USDT-SWAP", false, 300m, 112m, -3m, true)];

        var pair = Assert.Single(PositionPnl.Match(binance, okx, []));
        // The two Binance longs combine: quantity 2 + 1 = 3, entry (200 + 130) / 3 = 110, pnl 4 +
        // 1 = 5.
        Assert.Equal((3m, 300m, 110m, 5m), (pair.BinanceQuantity, pair.OkxContracts, pair.BinanceEntry, pair.BinancePnl));

        var estimate = PositionPnl.EstimateClose(pair, new PositionBook(120m, 121m), new PositionBook(119m, 120m), 0.01m, 0m, 0m);
        // Long 3 at 110 sells at 120 (+30); short 3 at 112 buys back at 120 (-24).
        Assert.Equal((30m, -24m, 0m, 6m), estimate);
        // A mapping that sends BTCUSDT to two OKX symbols yields no pair.
        Assert.Empty(PositionPnl.Match(binance, okx, [("BTCUSDT", "BTC-USDT-SWAP"), ("BTCUSDT", "ETH-USDT-SWAP")]));
    }
}

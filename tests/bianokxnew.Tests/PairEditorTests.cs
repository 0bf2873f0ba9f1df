/*
 * Checks three things: how pair configurations are stored on disk and read back, which venue
 * symbols a pair accepts, and how fills from two venues are matched to configured pairs. The store
 * test works in a temporary folder that is deleted even when an assertion fails.
 */
namespace bianokxnew.Tests;

public class PairEditorTests
{
    /// <summary>
    /// Two legs, one instrument on each of two venues, shared by the tests.
    /// </summary>
    private static readonly PerpetualInstrument Binance = new("币安", "BTCUSDT"), Okx = new("OKX", "BTC-USDT-SWAP");

    [Fact]
    public void SavedPairsComeBackNewestFirstAndReplaceTheSameStrategy()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var store = new PerpetualPairConfigurationStore(Path.Combine(folder.FullName, "pairs.json"));
            var first = new PerpetualPairConfiguration(Binance, Okx, true, 0.5m, 12m, 3m, null, null)
                { ExitRules = new PerpetualExitRules(false, 5m, null) };
            var other = new PerpetualPairConfiguration(Okx, new("HTX", "BTC-USDT"), false, 1m, 8m, 0m, true, null);
            store.Save(first);
            store.Save(other);
            // These are the same legs with a new amount, so they count as the same strategy.
            // Saving replaces first instead of adding a third entry, and moves it to the front.
            var changed = first with { BaseAmount = 2m };

            Assert.Equal([changed, other], store.Save(changed));
            // A fresh store on the same file reads back the same order, so the list is persisted
            // in the file.
            Assert.Equal([changed, other], new PerpetualPairConfigurationStore(Path.Combine(folder.FullName, "pairs.json")).Read());
            // A pair changed since it was listed is not removed.
            Assert.Equal([changed, other], store.Remove(first));
            Assert.Equal([other], store.Remove(changed));
        }
        finally
        {
            // Passing true deletes the folder together with its file.
            folder.Delete(true);
        }
    }

    [Theory]
    [InlineData("币安")]
    [InlineData("OKX")]
    [InlineData("Bybit")]
    [InlineData("Hyperliquid")]
    public void PresetSymbolsAreTheVenuesOwn(string venue) =>
        Assert.True(PerpetualPairConfiguration.Supports(new(venue, "ETH" + PerpetualPairConfiguration.NativeSuffix(venue))));

    [Fact]
    public void HistoryPairsConfiguredInEitherOrderButNotAnInstrumentUsedTwice()
    {
        var eth = new PerpetualInstrument("OKX", "ETH-USDT-SWAP");
        TradeFill Fill(int second, PerpetualInstrument leg, string side, string position, decimal quantity) =>
            new(DateTimeOffset.UnixEpoch.AddSeconds(second), leg.Exchange, leg.Symbol, side, position, 100m, quantity, "",
                0m, "USDT", 0m, "o" + second, second.ToString());
        TradeFill[] fills = [Fill(1, Binance, "买", "多仓", 1m), Fill(2, Okx, "卖", "空仓", 100m),
            Fill(3, Binance, "卖", "多仓", 1m), Fill(4, Okx, "买", "空仓", 100m)];

        // The configured pair lists OKX first, yet the fills still match exactly one pair.
        Assert.Single(TradePairHistory.MatchVenuePairs(fills, "币安", "OKX", [(Okx, Binance)]));
        // With BTCUSDT on 币安 used in two configured pairs, no pair is matched.
        Assert.Empty(TradePairHistory.MatchVenuePairs(fills, "币安", "OKX", [(Binance, Okx), (Binance, eth)]));
    }
}

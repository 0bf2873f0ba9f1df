/*
 * Tests pair sizing across venues with different quantity units, the exit arithmetic of an entry,
 * and the pending-order journal. The journal checks cover per-account isolation and clearing an
 * entry once it has been reviewed.
 */
namespace bianokxnew.Tests;

public class PairTradingRulesTests
{
    /// <summary>
    /// A venue sized in coins, where one unit is one BTC; the step serves for both of the rule's
    /// first two values.
    /// </summary>
    private static PerpetualQuantityRule Coins(decimal step, decimal notional = 0m) =>
        new("BTC", 1m, new QuantityRule(step, step, 1000m), notional);

    /// <summary>
    /// A venue sized in whole contracts of contractValue coins each, with its asset written in
    /// lower case.
    /// </summary>
    private static PerpetualQuantityRule Contracts(decimal contractValue) =>
        new("btc", contractValue, new QuantityRule(1m, 1m, 100000m), 0m);

    [Fact]
    public void PairSizeRoundsDownToTheStepBothVenuesShare()
    {
        // A 0.001 coin step and a 0.01-coin contract share a 0.01 step, so 1.2345 rounds down to
        // 1.23 coins, or 123 contracts.
        var matched = PerpetualPairSizing.Match(1.2345m, Coins(0.001m), Contracts(0.01m));
        Assert.Equal(new MatchedPerpetualQuantity(1.23m, 1.23m, 123m), matched);
        // 0.005 rounds down to 0 at the 0.01 step, so there is no size.
        Assert.Null(PerpetualPairSizing.Match(0.005m, Coins(0.001m), Contracts(0.01m)));
        // With the contract venue on ETH the assets differ and no size is given; the
        // btc-against-BTC pairing above did still match.
        Assert.Null(PerpetualPairSizing.Match(1m, Coins(0.001m), Contracts(0.01m) with { BaseAsset = "ETH" }));
    }

    [Fact]
    public void MinimumPairSizeMeetsTheMinimumNotional()
    {
        // 5 USDT at 300 needs 0.01667 BTC: rounded up to the shared 0.01 step that is 0.02.
        var minimum = PerpetualPairSizing.Minimum(Coins(0.001m, 5m), Contracts(0.01m), 300m, 300m);
        Assert.Equal(0.02m, minimum?.BaseAmount);
        // Without the first venue's price, no minimum can be worked out.
        Assert.Null(PerpetualPairSizing.Minimum(Coins(0.001m, 5m), Contracts(0.01m), null, 300m));
    }

    [Fact]
    public void ExitPlanTakesTheStopLossFirstAndCountsOnlyTheSecondLegWhenAlone()
    {
        // The long leg enters at 100 and the short leg at 101, with -0.2 already booked.
        var entry = new PerpetualEntry(100m, 101m, -0.2m);
        var usdt = PerpetualQuoteConversion.Usdt;
        // Long 100 → 110 and short 101 → 110: +10 and -9 per coin, no closing fees.
        Assert.Equal(0.8m, entry.NetAtClose(true, 1m, 110m, 110m, 0m, 0m, usdt, usdt));
        // With SecondOnly set, only the short leg counts: -9 − 0.2 = -9.2.
        Assert.Equal(-9.2m, (entry with { SecondOnly = true }).NetAtClose(true, 1m, 110m, 110m, 0m, 0m, usdt, usdt));
        // With both limits at 1, a result of -5 hits the loss exit and +5 hits the profit exit.
        Assert.Equal("金额止损", entry.AmountExit(new PerpetualExitRules(Profit: 1m, Loss: 1m), -5m));
        Assert.Equal("金额止盈", entry.AmountExit(new PerpetualExitRules(Profit: 1m, Loss: 1m), 5m));
        // Rules built from false alone are not valid.
        Assert.False(new PerpetualExitRules(false).IsValid);
    }

    [Fact]
    public void PendingCloseIsFoundAgainOnlyByItsOwnAccount()
    {
        // A fresh folder under the temp path keeps this journal file apart from other runs.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pending.json");
        var journal = new PerpetualOrderRecovery(path);
        // The view is tied to the exchange and the API key, so other keys see nothing through it.
        var mine = journal.ForClearAccount("Gate", "key-a");
        var instrument = new PerpetualInstrument("Gate", "BTC_USDT");
        var attempt = new PerpetualOrderAttempt("Gate", "BTC_USDT", "c1", 3m)
        {
            PositionBeforeClose = new ClosePositionBefore(7, 2, 0, 3m, EntryPrice: 100m),
            SubmittedAtMilliseconds = 1_700_000_000_000
        };
        var id = Guid.NewGuid();
        mine.Save(id, new PerpetualPendingOperation(DateTimeOffset.UnixEpoch, instrument, instrument, true, true, [attempt]));

        // Position 7 matches the PositionBeforeClose recorded with the attempt.
        var found = mine.FindUnconfirmedClose(instrument, true, positionId: 7);
        Assert.Equal(attempt, found?.Operation.Attempts.Single());
        Assert.Null(mine.FindUnconfirmedClose(instrument, true, positionId: 8));
        Assert.Null(journal.ForClearAccount("Gate", "key-b").FindUnconfirmedClose(instrument, true));
        // Saving the same id under another key throws, because the id belongs to key-a.
        Assert.Throws<InvalidOperationException>(() => journal.ForClearAccount("Gate", "key-b").Save(id, found!.Operation));

        var changed = found! with { Operation = found.Operation with { Attempts = [attempt with { ExchangeOrderId = "9" }] } };
        // ClearReviewed clears an entry only while it still equals what was reviewed; a changed
        // order id makes it refuse.
        Assert.False(mine.ClearReviewed(changed));
        Assert.True(mine.ClearReviewed(found));
        // After the clear, the journal has nothing left to read.
        Assert.Null(mine.ReadOldest());
    }
}

/*
 * Bundles both legs' trading snapshots with their quote and PnL conversions to USDT. From these it
 * derives the checks used before opening: book freshness, conversion freshness, minimum matched
 * size, fee-based thresholds, and whether a spread clears both threshold and cost.
 * EstimateFeeThresholds returns null unless the freshness checks pass. A first leg on a
 * PerpetualReferenceVenue makes the pair SecondOnly, so the second snapshot's rules and prices
 * stand in for the first leg.
 */
using System;

namespace bianokxnew
{
    internal sealed record PerpetualPairInspection(
        PerpetualTradeLeg First,
        PerpetualTradeLeg Second,
        PerpetualTradingSnapshot FirstSnapshot,
        PerpetualTradingSnapshot SecondSnapshot)
    {
        /// <summary>
        /// Allows a snapshot to be stamped up to two seconds ahead of now, tolerating clock
        /// differences, and still count as fresh.
        /// </summary>
        internal static readonly TimeSpan MaximumFutureBookSkew = TimeSpan.FromSeconds(2);
        internal PerpetualQuoteConversion FirstFx { get; init; } = PerpetualQuoteConversion.Usdt;
        internal PerpetualQuoteConversion SecondFx { get; init; } = PerpetualQuoteConversion.Usdt;
        internal PerpetualQuoteConversion FirstPnlFx { get; init; } = PerpetualQuoteConversion.Usdt;
        internal PerpetualQuoteConversion SecondPnlFx { get; init; } = PerpetualQuoteConversion.Usdt;

        internal PairedTradeBook UsdtBooks => new(FirstFx.ConvertBook(FirstSnapshot.Book), SecondFx.ConvertBook(SecondSnapshot.Book));
        internal bool SecondOnly => First.Venue is PerpetualReferenceVenue;
        internal PerpetualQuantityRule FirstOpeningRule => SecondOnly ? SecondSnapshot.OpeningQuantity : FirstSnapshot.OpeningQuantity;
        internal bool AllowsOpening => (SecondOnly || FirstSnapshot.OpeningAllowed) && SecondSnapshot.OpeningAllowed;

        internal (decimal First, decimal Second) OpeningReferences(bool firstLong)
        {
            // Opening with the first leg long buys at the first ask and sells the second leg at
            // its bid; the sides swap when short.
            var longPrice = firstLong ? FirstSnapshot.Book.Ask : FirstSnapshot.Book.Bid;
            var shortPrice = firstLong ? SecondSnapshot.Book.Bid : SecondSnapshot.Book.Ask;
            return (FirstSnapshot.NotionalReference(longPrice), SecondSnapshot.NotionalReference(shortPrice));
        }

        internal MatchedPerpetualQuantity? MinimumOpeningSize(bool firstLong)
        {
            var references = OpeningReferences(firstLong);
            // When SecondOnly, both legs are sized against the second leg's reference price.
            return PerpetualPairSizing.Minimum(
                FirstOpeningRule,
                SecondSnapshot.OpeningQuantity,
                SecondOnly ? references.Second : references.First,
                references.Second,
                false);
        }

        internal bool HasFreshBooks(DateTimeOffset now, TimeSpan? maximumAge = null)
        {
            // The default age is three seconds. The skew allowed between the two snapshots is two
            // seconds, or maximumAge itself when one is given.
            var age = maximumAge ?? TimeSpan.FromSeconds(3);
            return IsFresh(FirstSnapshot, now, age) && IsFresh(SecondSnapshot, now, age) &&
                   (FirstSnapshot.ObservedAt - SecondSnapshot.ObservedAt).Duration() <= (maximumAge ?? TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Each conversion must be for exactly the asset its snapshot quotes or settles PnL in, and
        /// must be fresh at now.
        /// </summary>
        internal bool HasFreshConversion(DateTimeOffset now) =>
            FirstFx.Asset == FirstSnapshot.QuoteAsset && SecondFx.Asset == SecondSnapshot.QuoteAsset &&
            FirstFx.IsFresh(now) && SecondFx.IsFresh(now) &&
            FirstPnlFx.Asset == FirstSnapshot.PnlAsset && SecondPnlFx.Asset == SecondSnapshot.PnlAsset &&
            FirstPnlFx.IsFresh(now) && SecondPnlFx.IsFresh(now);

        internal FeeBasedTradeThresholds? EstimateFeeThresholds(decimal baseAmount, FeeMultipliers ratios, DateTimeOffset now, TimeSpan? bookMaximumAge = null)
        {
            if (!HasFreshBooks(now, bookMaximumAge) || !HasFreshConversion(now) ||
                FirstSnapshot.TakerFee < 0 || SecondSnapshot.TakerFee < 0) return null;

            // Taker fee times the PnL conversion ask gives a USDT fee per unit of price.
            var firstPnlRate = FirstSnapshot.TakerFee * FirstPnlFx.Ask;
            var secondPnlRate = SecondSnapshot.TakerFee * SecondPnlFx.Ask;
            var longCost = FirstSnapshot.Book.Ask * firstPnlRate + SecondSnapshot.Book.Bid * secondPnlRate;
            var shortCost = FirstSnapshot.Book.Bid * firstPnlRate + SecondSnapshot.Book.Ask * secondPnlRate;
            // Takes the costlier opening direction. For example, with first ask 100, second bid
            // 99, fees 0.0005 and rates 1, longCost is 0.05 + 0.0495 = 0.0995 per base unit.
            return FeeBasedTradeThresholds.FromOpeningCost(Math.Max(longCost, shortCost) * baseAmount, baseAmount, ratios);
        }

        internal bool CanOpen(bool firstLong, decimal threshold)
        {
            // The spread is negated for a first-long opening before comparison. The cost charges
            // each leg's fee on bid plus ask, covering both an entry and an exit.
            var spread = UsdtBooks.OpeningSpread(firstLong) * (firstLong ? -1m : 1m);
            var cost = (FirstSnapshot.Book.Bid + FirstSnapshot.Book.Ask) * FirstSnapshot.TakerFee * FirstPnlFx.Ask +
                       (SecondSnapshot.Book.Bid + SecondSnapshot.Book.Ask) * SecondSnapshot.TakerFee * SecondPnlFx.Ask;
            // A negative threshold never allows opening; the spread must be positive, reach the
            // threshold and exceed the fee cost.
            return threshold >= 0 && spread > 0 && spread >= threshold && spread > cost;
        }

        /// <summary>
        /// A snapshot is fresh only if it is no older than maximumAge, no further ahead than the
        /// skew allowance, and its book has a positive bid not above the ask.
        /// </summary>
        internal static bool IsFresh(PerpetualTradingSnapshot snapshot, DateTimeOffset now, TimeSpan maximumAge) =>
            now - snapshot.ObservedAt <= maximumAge && snapshot.ObservedAt - now <= MaximumFutureBookSkew &&
            snapshot.Book.Bid > 0 && snapshot.Book.Ask >= snapshot.Book.Bid;
    }
}

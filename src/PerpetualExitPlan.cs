/*
 * Records the averaged entry prices and signed opening fees of a two-leg perpetual position. It
 * computes the position's net USDT result at given closing prices. It then checks that result
 * against optional amount-based profit and loss limits held in PerpetualExitRules.
 */
using System.Windows;

namespace bianokxnew
{
    internal sealed record PerpetualEntry(decimal FirstAverage, decimal SecondAverage, decimal SignedOpeningFees)
    {
        internal bool SecondOnly { get; init; }
        internal decimal SecondTakerFee { get; init; }
        internal string SecondPnlAsset { get; init; } = "USDT";

        internal decimal NetAtClose(bool firstLong, decimal amount, decimal firstPrice, decimal secondPrice, decimal firstFeeRate, decimal secondFeeRate, PerpetualQuoteConversion firstFx, PerpetualQuoteConversion secondFx)
        {
            var firstSign = firstLong ? 1m : -1m;
            // With SecondOnly the first leg adds nothing; otherwise its price move is signed by
            // direction, less the closing fee. For example, long from 100 to 105 at fee 0.001
            // gives 5 − 0.105 = 4.895 per unit.
            var firstPnl = SecondOnly ? 0m : firstSign * (firstPrice - FirstAverage) - firstPrice * firstFeeRate;
            // The second leg always takes the opposite direction to the first, so its price move
            // carries the negated sign.
            var secondPnl = -firstSign * (secondPrice - SecondAverage) - secondPrice * secondFeeRate;
            // Each leg's per-unit result is converted to USDT and scaled by amount, then the
            // already signed opening fees are added unchanged.
            return amount * (firstFx.ToUsdt(firstPnl) + secondFx.ToUsdt(secondPnl)) + SignedOpeningFees;
        }

        internal string? AmountExit(PerpetualExitRules rules, decimal net)
        {
            // Loss is a positive magnitude, so a net at or below its negative triggers the
            // stop-loss label.
            if (rules.Loss is { } loss && net <= -loss) return "金额止损";
            if (rules.Profit is { } profit && net >= profit) return "金额止盈";
            return null;
        }
    }
    internal sealed record PerpetualExitRules(bool OnSpread = true, decimal? Profit = null, decimal? Loss = null)
    {
        /// <summary>
        /// Profit and Loss must each be null or positive, and at least one exit condition (spread,
        /// profit or loss) must be enabled.
        /// </summary>
        internal bool IsValid => Profit is not <= 0m && Loss is not <= 0m && (OnSpread || Profit is not null || Loss is not null);
        internal static readonly PerpetualExitRules SpreadOnly = new();
    }
}

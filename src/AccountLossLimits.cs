/*
 * Decides when an account's loss limit is hit, where the limit is a percent of a baseline, a fixed
 * amount, or both. When both are set, the smaller one applies.
 */
using System;

namespace bianokxnew
{
    /// <summary>
    /// 账户亏损限额：按基准额的百分比和／或固定金额。
    /// 两者都设置时取较小者。
    /// </summary>
    internal readonly record struct AccountLossLimits(
        decimal? Percent,
        decimal? Amount)
    {
        /// <summary>默认亏损百分比</summary>
        internal const decimal DefaultPercent = 10m;

        /// <summary>
        /// A percent-only limit; a percent outside (0, 100] becomes DefaultPercent.
        /// </summary>
        internal static AccountLossLimits Normalize(decimal percent) =>
            new(percent is > 0m and <= 100m ? percent : DefaultPercent, null);

        /// <summary>
        /// At least one limit must be set; a percent must be in (0, 100] and an amount must be
        /// positive.
        /// </summary>
        internal bool IsValid =>
            (Percent is not null || Amount is not null) &&
            (Percent is null or (> 0m and <= 100m)) &&
            (Amount is null or > 0m);

        /// <summary>
        /// Callers must check IsValid first: with both limits null, Amount!.Value throws. Example:
        /// baseline 1000, Percent 10 and Amount 50 give Min(50, 100) = 50.
        /// </summary>
        internal decimal GetLimit(decimal baseline) =>
            Percent is { } percent
                ? Math.Min(Amount ?? baseline * (percent / 100m),
                    baseline * (percent / 100m))
                : Amount!.Value;

        /// <summary>
        /// The loss is measured as the drop from the baseline. Example: baseline 1000, current 940,
        /// limit 50: the loss of 60 is at least 50, so this returns true.
        /// </summary>
        internal bool IsReached(decimal baseline, decimal current) =>
            baseline - current >= GetLimit(baseline);
    }
}

/*
 * Builds the text shown for order minimums and the fee preview before a paired Binance/OKX
 * position is opened. OrderMinimumDisplay turns each exchange's market rule into a minimum-size
 * label and adds the smallest paired quantity. OpeningFeePreview prices the fees of both pairing
 * directions from the order books and fee rates. It then passes the larger total to
 * FeeBasedTradeThresholds, which scales it by the caller's multipliers into open-spread,
 * take-profit and stop-loss values.
 */
namespace bianokxnew;

public sealed record OrderMinimumDisplay(string Binance, string Okx, string Pair)
{
    internal static OrderMinimumDisplay FromRules(BinanceMarketRule? binance, OkxMarketRule? okx, decimal? markPrice)
    {
        // The suffix appears only when Binance has a minimum notional. It shows whether a positive
        // mark price was available to turn that notional into a quantity.
        var marked = binance is { MinimumNotional: > 0m } && markPrice is > 0m;
        var suffix = binance is { MinimumNotional: > 0m } ? marked ? "（按标记价）" : "（待标记价）" : "";
        var binanceMinimum = binance?.MinimumQuantity(markPrice) ?? 0m;
        var binanceText = binance == null
            ? "未取得规则"
            : binanceMinimum > binance.Quantity.Maximum
                ? "超过市价上限"
                : QuantityRule.Format(binanceMinimum) + " " + binance.BaseAsset + suffix;
        // The OKX minimum is counted in contracts and rounded up to the step. The label also
        // converts it to base units through ContractValue.
        var okxMinimum = okx == null ? 0m : QuantityRule.RoundUp(okx.Quantity.Minimum, okx.Quantity.Step);
        var okxText = okx == null
            ? "未取得规则"
            : okxMinimum > okx.Quantity.Maximum
                ? "超过市价上限"
                : $"{QuantityRule.Format(okxMinimum)} 张 / {QuantityRule.Format(okxMinimum * okx.ContractValue)} {okx.BaseAsset}";
        decimal? pair = binance != null && okx != null ? PairedOrderQuantity.Minimum(binance, okx, markPrice) : null;
        // A null pair means there is no paired minimum. When both rules are present it reads as a
        // mismatch, and when either rule is missing it shows a dash.
        var pairText = pair is decimal value
            ? QuantityRule.Format(value) + " " + binance!.BaseAsset + suffix
            : binance != null && okx != null ? "无法匹配" : "—";
        return new OrderMinimumDisplay(binanceText, okxText, pairText);
    }

    internal string Describe() => $"币安最小 {Binance}，OKX 最小 {Okx}，配对最少填 {Pair}";
}

internal readonly record struct FeeMultipliers(decimal OpenSpread, decimal TakeProfit, decimal StopLoss);

internal readonly record struct FeeBasedTradeThresholds(decimal OpenSpread, decimal TakeProfit, decimal StopLoss)
{
    internal static FeeBasedTradeThresholds? FromOpeningCost(decimal cost, decimal baseQuantity, FeeMultipliers ratios)
    {
        if (cost <= 0m || baseQuantity <= 0m) return null;
        // Only the spread is per base unit; the profit and loss limits stay in cost units. For
        // cost 2, quantity 0.5 and multipliers (1.5, 2, 1), this gives 6, 4 and 2.
        var openSpread = cost / baseQuantity * ratios.OpenSpread;
        var takeProfit = cost * ratios.TakeProfit;
        var stopLoss = cost * ratios.StopLoss;
        // A zero or negative multiplier makes the whole result null.
        if (openSpread <= 0m || takeProfit <= 0m || stopLoss <= 0m) return null;
        return new FeeBasedTradeThresholds(openSpread, takeProfit, stopLoss);
    }
}

internal static class OpeningFeePreview
{
    internal static (string Text, FeeBasedTradeThresholds? Thresholds) Calculate(
        decimal requested,
        decimal baseQuantity,
        string asset,
        decimal contracts,
        decimal contractValue,
        PositionBook? binance,
        PositionBook? okx,
        decimal? binanceRate,
        decimal? okxRate,
        FeeMultipliers? multipliers)
    {
        var text = $"输入 {QuantityRule.Format(requested)} {asset} · 下单 币安 {QuantityRule.Format(baseQuantity)} {asset} / OKX {QuantityRule.Format(contracts)} 张";
        var okxBase = contracts * contractValue;
        var buyBinanceCost = binance == null || binanceRate == null ? default(decimal?) : baseQuantity * binance.Value.Ask * binanceRate.Value;
        var buyBinanceExit = binance == null || binanceRate == null ? default(decimal?) : baseQuantity * binance.Value.Bid * binanceRate.Value;
        var buyOkxCost = okx == null || okxRate == null ? default(decimal?) : okxBase * okx.Value.Ask * okxRate.Value;
        var buyOkxExit = okx == null || okxRate == null ? default(decimal?) : okxBase * okx.Value.Bid * okxRate.Value;
        // Each direction pairs an entry on one exchange with the opposite side on the other, so
        // Binance long uses the Binance ask and the OKX bid. Lifted decimal? addition makes a
        // total null when any price or rate is missing.
        var first = buyBinanceCost + buyOkxExit;
        var second = buyOkxCost + buyBinanceExit;
        var fee = $"{text}\n" +
            $"币安多 / OKX 空　币安 {Fee(buyBinanceCost, binanceRate)}　OKX {Fee(buyOkxExit, okxRate)}\n" +
            $"币安空 / OKX 多　币安 {Fee(buyBinanceExit, binanceRate)}　OKX {Fee(buyOkxCost, okxRate)}";
        FeeBasedTradeThresholds? thresholds = first is { } firstCost && second is { } secondCost && multipliers is { } values
            ? FeeBasedTradeThresholds.FromOpeningCost(Math.Max(firstCost, secondCost), baseQuantity, values)
            : null;
        return (fee, thresholds);

        // A null amount is reported as a missing rate when the rate is null, and as a missing
        // order book otherwise.
        static string Fee(decimal? amount, decimal? rate) => amount is decimal value ? $"{QuantityRule.Format(value)} USDT" : rate is null ? "费率未取得" : "盘口未取得";
    }
}

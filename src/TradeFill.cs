using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace bianokxnew;

/// <summary>
/// One trade as reported by an exchange API.
/// </summary>
internal sealed record TradeFill(
    DateTimeOffset Time,
    string Exchange,
    string Symbol,
    string Side,
    string PositionSide,
    decimal Price,
    decimal Quantity,
    string QuantityUnit,
    decimal? Fee,
    string FeeAsset,
    decimal? RealizedPnl,
    string OrderId,
    string TradeId)
{
    internal const int LimitPerExchange = 100;

    public string RealizedPnlAsset { get; init; } = "USDT";

    /// <summary>Trade time shown in UTC+8.</summary>
    public string TimeText => Time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// TrimEnd drops the trailing space when the unit is empty.
    /// </summary>
    public string QuantityText => $"{QuantityRule.Format(Quantity)} {QuantityUnit}".TrimEnd();
    public string FeeText => Fee is { } fee ? $"{QuantityRule.Format(fee)} {FeeAsset}".TrimEnd() : "—";
    public string RealizedPnlText => RealizedPnl is { } pnl ? $"{PositionPnl.Format(pnl)} {RealizedPnlAsset}" : "—";

    /// <summary>
    /// Adds a fill by its trade ID; a repeated ID must carry exactly the same data.
    /// </summary>
    internal static void AddUnique(Dictionary<string, TradeFill> fills, TradeFill fill)
    {
        // Record equality compares every positional and init member, so a repeated trade ID passes
        // only when all fields match; any difference means the exchange sent two versions of one
        // fill.
        if (!fills.TryAdd(fill.TradeId, fill) && fills[fill.TradeId] != fill)
        {
            throw new InvalidDataException($"{fill.Exchange} 返回了相互冲突的成交回报。");
        }
    }

    /// <summary>
    /// Summarises exchange-reported fees and USDT realised PnL, noting an incomplete query.
    /// </summary>
    internal static string SummarizeUsdt(IReadOnlyList<TradeFill> fills, bool queryFailed)
        => fills.Count == 0
            ? (queryFailed ? "合计已实现净盈亏 —（查询不完整）" : "所选范围没有成交。")
            : BuildSummary(TradeHistoryPnl.Calculate(fills), queryFailed);

    private static string BuildSummary(TradeHistoryPnl pnl, bool queryFailed)
    {
        string partial = queryFailed ? "（仅已查到的成交）" : "";
        // Both notes can be appended, partial query first.
        if (pnl.HasOtherPnlAsset) partial += "（含非 USDT 盈亏，见分笔明细）";
        string netLabel = pnl.HasOtherFee ? "USDT 净额（另有其他币种费用）" : "合计已实现净盈亏";
        return $"已实现盈亏 {TradeHistoryPnl.Usdt(pnl.Gross)}  ·  手续费／返佣 {pnl.FeeText}  ·  {netLabel} {TradeHistoryPnl.Usdt(pnl.Net)}{partial}";
    }
}

/// <summary>
/// Realised P&amp;L, fees and net result over a set of fills.
/// </summary>
internal sealed record TradeHistoryPnl(decimal? Gross, string FeeText, decimal? Net, bool HasOtherFee, bool HasOtherPnlAsset)
{
    internal static TradeHistoryPnl Calculate(IReadOnlyList<TradeFill> fills)
    {
        decimal? gross = SumRealized(fills);
        Dictionary<string, decimal> fees = fills
            .Where(fill => fill.Fee is not null && fill.FeeAsset.Length > 0)
            .GroupBy(fill => fill.FeeAsset, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(fill => fill.Fee!.Value), StringComparer.OrdinalIgnoreCase);
        // A zero fee counts as known even without an asset, so fills reporting 0 with a blank
        // asset do not blank out the net.
        bool feeKnown = fills.All(fill => fill.Fee is 0m || (fill.Fee is not null && fill.FeeAsset.Length > 0));
        string feeText = fees.Count > 0
            ? string.Join(" / ", fees.Select(fee => $"{PositionPnl.Format(fee.Value)} {fee.Key}"))
            : (feeKnown ? "0" : "—");
        // Fee assets whose sum nets to zero do not count as other-currency fees.
        bool hasOtherFee = fees.Any(fee => !fee.Key.Equals("USDT", StringComparison.OrdinalIgnoreCase) && fee.Value != 0m);
        bool hasOtherPnlAsset = fills.Any(fill => !fill.RealizedPnlAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase));
        // Net is only known when every fill has a fee with an asset; it adds just the USDT fees,
        // so gross −1.5 plus USDT fee −0.2 gives −1.7, and fees in other assets are left out.
        return new TradeHistoryPnl(gross, feeText, feeKnown ? gross + fees.GetValueOrDefault("USDT") : null, hasOtherFee, hasOtherPnlAsset);
    }

    internal static decimal? SumRealized(IEnumerable<TradeFill> fills)
    {
        decimal? total = 0m;
        foreach (TradeFill fill in fills)
        {
            // One non-USDT realised PnL makes the whole USDT sum unknown rather than mixing
            // currencies.
            if (!fill.RealizedPnlAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase)) return null;
            // A null RealizedPnl turns the running total null, and it stays null for the rest of
            // the loop.
            total += fill.RealizedPnl;
        }
        return total;
    }

    internal static string Usdt(decimal? amount) => amount is null ? "—" : $"{PositionPnl.Format(amount)} USDT";
}

internal static class TradeHistory
{
    /// <summary>
    /// One fill per symbol and trade id, newest first; a repeated trade must carry the same data.
    /// </summary>
    internal static IReadOnlyList<TradeFill> Merge(IEnumerable<TradeFill> fills)
    {
        var merged = new Dictionary<(string Symbol, string TradeId), TradeFill>();
        foreach (TradeFill fill in fills)
        {
            if (!merged.TryAdd((fill.Symbol, fill.TradeId), fill) && merged[(fill.Symbol, fill.TradeId)] != fill)
                throw new InvalidDataException($"{fill.Exchange} 返回了相互冲突的成交回报。");
        }
        return [.. merged.Values.OrderByDescending(fill => fill.Time)];
    }
}

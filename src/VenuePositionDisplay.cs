/*
 * Turns a venue-reported position into one display line, and adds leg PnL only when every leg
 * reports it in USDT. The paired record holds a Binance/OKX snapshot whose total exists only when
 * both legs' PnL were read.
 */
using System.Collections.Generic;

namespace bianokxnew;

/// <summary>一次读取到的真实仓位：本身就带方向与张数，加上交易所自己报的浮盈。
/// 计划的盈亏行从平台自报的数里取，不靠本地记账。
/// 各平台报的浮盈计价不一，因此带上 <see cref="PnlAsset"/>，显示时照平台原单位写，绝不把币量标成 USDT 去相加。
/// Margin 为空表示没读到逐仓保证金（读到则跟在显示后，例如 "10 USDT 逐仓"）。</summary>
internal sealed record VenuePositionDisplay(
    bool IsLong, decimal Quantity, string Unit,
    decimal? EntryPrice = null, decimal? UnrealizedPnl = null, string PnlAsset = null, string Margin = null)
{
    /// <summary>
    /// Builds the line piece by piece, appending margin, entry price and PnL only when present,
    /// e.g. "多仓 · 2 BTC · 均价 100".
    /// </summary>
    internal string Describe()
    {
        var text = $"{(IsLong ? "多仓" : "空仓")} · {QuantityRule.Format(Quantity)} {Unit}";
        if (!string.IsNullOrEmpty(Margin)) text += " · " + Margin;
        // An entry price of zero or below is left out rather than shown.
        if (EntryPrice is { } entry && entry > 0)
            text += " · 均价 " + QuantityRule.Format(entry);
        if (UnrealizedPnl is { } pnl)
            text += (" · 浮盈亏 " + PositionPnl.Format(pnl) + " " + PnlAsset).TrimEnd();
        return text;
    }

    /// <summary>各腿浮盈相加。凡一腿没有浮盈、或浮盈的结算资产不是
    /// USDT，总数不可信——返回 null（而非只加有的那几腿），让调用方把该层记成"无法确认
    /// 本次拨段贡献"，不凭一部分数宣称盈亏。</summary>
    internal static decimal? SumUsdt(IEnumerable<VenuePositionDisplay> positions)
    {
        decimal total = 0;
        foreach (var position in positions)
        {
            // The match is exact and case-sensitive, so "usdt" also yields null.
            if (position.UnrealizedPnl is not { } pnl || position.PnlAsset != "USDT") return null;
            total += pnl;
        }
        // An empty sequence returns 0, not null.
        return total;
    }
}

/// <summary>一组正在持有的币安/OKX 同币种反向仓位在"这一刻"的盈亏快照。
/// 跟调拨里一层的盈亏是两件事：这里算的是此刻平仓能实现的浮动数，数字会随行情
/// 变化而变化。这只是看板上的一个读数，不参与任何划转、平仓、
/// 加减仓的决策；界面上也照抄交易所自己报的浮盈字段，不掺手写公式。</summary>
internal sealed record PairedPositionPnl(
    string Binance, string Okx,
    bool BinanceLong, decimal BinanceQuantity, decimal OkxContracts,
    decimal? BinancePnl, decimal? OkxPnl,
    decimal? BinanceEntry, decimal? OkxEntry)
{
    public string Pair => $"{Binance} / {Okx}";
    public string Direction => BinanceLong ? "币安多 / OKX 空" : "币安空 / OKX 多";

    /// <summary>两腿浮盈之和；任一腿读取失败则整体不给，避免只显示一半造成误解。</summary>
    public decimal? Total => BinancePnl is { } binance && OkxPnl is { } okx ? binance + okx : null;

    public string TotalText => PositionPnl.Format(Total);
}

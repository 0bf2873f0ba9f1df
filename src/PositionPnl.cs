using System.Globalization;

namespace bianokxnew;

/// <summary>
/// Pairs hedged legs across the two venues and turns quotes into close, round-trip and exit
/// estimates.
/// </summary>
internal static class PositionPnl
{
    internal static IReadOnlyList<PairedPositionPnl> Match(
        IReadOnlyList<DerivativesPosition> binance,
        IReadOnlyList<DerivativesPosition> okx,
        IEnumerable<(string Binance, string Okx)> configured)
    {
        // Duplicate configured entries collapse here, so they don't trip the uniqueness check
        // below.
        var pairs = configured.Distinct().ToList();
        var okxLinear = okx.Where(position => position.IsUsdt).Select(position => position.Symbol).ToHashSet();
        foreach (var symbol in binance.Where(position => position.IsUsdt).Select(position => position.Symbol).Distinct())
        {
            // Inferred only for the default OKX linear naming: "BTCUSDT" drops its last four
            // characters and becomes "BTC-USDT-SWAP". Assumes the symbol is at least four
            // characters long.
            var inferred = symbol[..^4] + "-USDT-SWAP";
            // Configured pairs win: a symbol already claimed on either side is never paired again
            // by inference.
            if (okxLinear.Contains(inferred) && !pairs.Any(pair => pair.Binance == symbol || pair.Okx == inferred))
                pairs.Add((symbol, inferred));
        }
        var result = new List<PairedPositionPnl>();
        foreach (var pair in pairs)
        {
            // A pair whose Binance or OKX symbol also appears in another pair is ambiguous and
            // skipped entirely; the pair itself always counts once.
            if (pairs.Count(candidate => candidate.Binance == pair.Binance || candidate.Okx == pair.Okx) != 1)
                continue;
            // Each pair can yield two rows, one per Binance direction, each hedged by the opposite
            // OKX direction.
            foreach (var isLong in new[] { true, false })
            {
                var long_ = binance.Where(position => position.IsUsdt && position.Symbol == pair.Binance && position.IsLong == isLong).ToArray();
                var short_ = okx.Where(position => position.IsUsdt && position.Symbol == pair.Okx && position.IsLong != isLong).ToArray();
                if (long_.Length == 0 || short_.Length == 0) continue;
                result.Add(new PairedPositionPnl(pair.Binance, pair.Okx, isLong, long_.Sum(position => position.Quantity), short_.Sum(position => position.Quantity), SumPnl(long_), SumPnl(short_), WeightedEntry(long_), WeightedEntry(short_)));
            }
        }
        return result;
    }
    /// <summary>
    /// Quantity-weighted average: 2 at 100 and 1 at 130 give 110. Null if any entry price is
    /// missing or zero.
    /// </summary>
    private static decimal? WeightedEntry(IReadOnlyList<DerivativesPosition> positions) => positions.All(position => position.EntryPrice > 0) ? positions.Sum(position => position.EntryPrice * position.Quantity) / positions.Sum(position => position.Quantity) : null;

    // Estimates the PnL of closing one leg at the venue's current quote:
    // a long closes at the bid, a short closes at the ask.
    internal static decimal? OpponentPnl(bool isLong, decimal? entry, decimal? baseQuantity, PositionBook? book)
    {
        // A non-positive entry or quantity, or a missing quote, gives no estimate rather than a
        // misleading zero.
        if (!entry.HasValue || entry <= 0 || !baseQuantity.HasValue || baseQuantity <= 0 || book is not { } current)
            return null;
        var price = isLong ? current.Bid - entry : entry - current.Ask;
        return price * baseQuantity;
    }

    // Estimates one pair's PnL if both venues were closed at the quotes
    // currently in `bookA`/`bookB` (null when a venue has no quote yet):
    // `bookA` is the pair's binance venue, `bookB` the okx side.
    // `contractValue` converts the okx contracts to the base quantity;
    // `feeA`/`feeB` are the closing fees as fractions.
    internal static (decimal? BinancePnl, decimal? OkxPnl, decimal? ClosingFees, decimal? Net) EstimateClose(PairedPositionPnl pair, PositionBook? bookA, PositionBook? bookB, decimal? contractValue, decimal? feeA, decimal? feeB)
    {
        // OKX quantity is in contracts; a null contract value makes every OKX-side figure null.
        var okxBase = pair.OkxContracts * contractValue;
        var beforeFees = (
            OpponentPnl(pair.BinanceLong, pair.BinanceEntry, pair.BinanceQuantity, bookA),
            OpponentPnl(!pair.BinanceLong, pair.OkxEntry, okxBase, bookB));
        // Fees are charged at the closing price: the Binance long sells at the bid while the OKX
        // short buys back at the ask.
        var aClose = pair.BinanceLong ? bookA?.Bid : bookA?.Ask;
        var bClose = pair.BinanceLong ? bookB?.Ask : bookB?.Bid;
        var fees = aClose * pair.BinanceQuantity * feeA + bClose * okxBase * feeB;
        // Null if either leg or any fee input is unknown, since decimal? arithmetic propagates
        // null.
        var net = beforeFees.Item1 + beforeFees.Item2 - fees;
        return (beforeFees.Item1, beforeFees.Item2, fees, net);
    }

    // Estimates one pair's round-trip result: the closing estimate minus the
    // opening fees at each venue's entry price. Only defined when both legs
    // hold the same base quantity.
    internal static decimal? EstimateRoundTripNet(PairedPositionPnl pair, PositionBook? bookA, PositionBook? bookB, decimal? contractValue, decimal? feeA, decimal? feeB)
    {
        if (contractValue is null or <= 0) return null;
        var okxBase = pair.OkxContracts * contractValue;
        // Mismatched hedge sizes make the round trip undefined, so no partial estimate is given.
        if (okxBase != pair.BinanceQuantity) return null;
        var net = EstimateClose(pair, bookA, bookB, contractValue, feeA, feeB).Net;
        // Both opening fees use the Binance quantity, which the check above shows equals the OKX
        // base.
        var opening = pair.BinanceEntry * pair.BinanceQuantity * feeA + pair.OkxEntry * pair.BinanceQuantity * feeB;
        return net - opening;
    }
    /// <summary>
    /// Any leg without reported PnL makes the sum null rather than understating it.
    /// </summary>
    private static decimal? SumPnl(IReadOnlyList<DerivativesPosition> positions) => positions.All(position => position.UnrealizedPnl.HasValue) ? positions.Sum(position => position.UnrealizedPnl!.Value) : null;
    internal static bool TryGetPositive(string value, out decimal amount) => decimal.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out amount) && amount > 0;
    /// <summary>
    /// Take-profit is checked first; the stop-loss is entered as a positive loss size and compared
    /// as its negative, so 50 exits at -50 or below.
    /// </summary>
    internal static string? ExitReason(decimal? total, string takeProfit, string stopLoss) => total is null ? null : TryGetPositive(takeProfit, out var profit) && total >= profit ? "组合止盈" : TryGetPositive(stopLoss, out var loss) && total <= -loss ? "组合止损" : null;
    /// <summary>
    /// Always shows the sign, with up to eight decimals; a missing value shows a dash.
    /// </summary>
    internal static string Format(decimal? number) => number?.ToString("+0.########;-0.########;0", CultureInfo.InvariantCulture) ?? "—";
}

using System.ComponentModel;

namespace bianokxnew;

// One best book per paired exchange — no depth.
internal readonly record struct PositionBook(decimal Bid, decimal Ask)
{
    /// <summary>
    /// Rejects zero prices, crossed books and quotes received before `oldest`, so stale data yields
    /// no book.
    /// </summary>
    internal static PositionBook? FromQuote(decimal bid, decimal ask, DateTimeOffset receivedAt, DateTimeOffset oldest)
        => bid > 0 && ask >= bid && receivedAt >= oldest ? new(bid, ask) : null;
}

// Both venues' top-of-book quotes.
internal readonly record struct PairedTradeBook(PositionBook Binance, PositionBook Okx)
{
    // Spread of opening a trade: Binance's executable price minus OKX's
    // executable price in the chosen direction. A closing trade uses the
    // mirrored direction.
    internal decimal OpeningSpread(bool binanceLong)
        => binanceLong ? Binance.Ask - Okx.Bid : Binance.Bid - Okx.Ask;

    /// <summary>
    /// Closing a Binance long means selling Binance at the bid and buying OKX at the ask, as when
    /// opening a short.
    /// </summary>
    internal decimal ClosingSpread(bool binanceLong) => OpeningSpread(!binanceLong);

    internal bool? OpeningDirection(decimal threshold)
    {
        // The Binance-short direction is tried first, so it wins when both directions qualify.
        if (CanOpen(false, threshold, null, null)) return false;
        return CanOpen(true, threshold, null, null) ? true : null;
    }

    // A negative threshold is reached from above, a non-negative one from below.
    internal static bool SpreadExitReached(decimal spread, decimal threshold, bool firstLong)
    {
        // The spread is taken as seen by the first leg, so a short first leg flips its sign.
        var firstSpread = firstLong ? spread : -spread;
        return threshold < 0 ? firstSpread <= threshold : firstSpread >= threshold;
    }

    // Needs a non-negative threshold. When fees are given, a gap that
    // can't cover them never opens.
    internal bool CanOpen(bool binanceLong, decimal threshold, decimal? feeA = null, decimal? feeB = null)
    {
        // Sign is flipped for a Binance long so that a cheaper Binance ask gives a positive gap.
        var directed = OpeningSpread(binanceLong) * (binanceLong ? -1 : 1);
        // Adds bid and ask without halving, so this is about twice each venue's mid price times
        // its fee rate, covering both opening and closing.
        var feeRate = (Binance.Bid + Binance.Ask) * feeA + (Okx.Bid + Okx.Ask) * feeB;
        return threshold >= 0 && directed > 0 && directed >= threshold && (feeRate is null || directed > feeRate);
    }
}

// One paired row of the positions table. Raises PropertyChanged on every
// change, so a row's values update without rebuilding the table.
internal sealed class PairedPositionDisplay : INotifyPropertyChanged
{
    public PairedPositionDisplay(PairedPositionPnl position) => Position = position;

    internal PairedPositionPnl Position { get; private set; }
    public string Pair => Position.Pair;
    public string Direction => Position.Direction;

    public decimal? BinancePnl { get; private set; }
    public decimal? OkxPnl { get; private set; }
    public decimal? Total => BinancePnl is { } binance && OkxPnl is { } okx ? binance + okx : null;
    public string BinanceText => PositionPnl.Format(BinancePnl);
    public string OkxText => PositionPnl.Format(OkxPnl);
    public string TotalText => PositionPnl.Format(Total);

    // Estimated fees and net result of closing both venues at the current quotes.
    public decimal? ClosingFees { get; private set; }
    public decimal? Net { get; private set; }
    public string ClosingFeesText => PositionPnl.Format(ClosingFees);
    public string NetText => PositionPnl.Format(Net);

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void UpdatePosition(PairedPositionPnl updated)
    {
        // Unchanged input raises nothing, avoiding needless UI refreshes.
        if (Position == updated) return;
        Position = updated;
        // An empty property name tells WPF bindings that every property of the row changed.
        PropertyChanged?.Invoke(this, new(string.Empty));
    }

    internal void UpdateEstimate((decimal? BinancePnl, decimal? OkxPnl, decimal? ClosingFees, decimal? Net) estimate)
    {
        if (BinancePnl == estimate.BinancePnl && OkxPnl == estimate.OkxPnl && ClosingFees == estimate.ClosingFees && Net == estimate.Net) return;
        (BinancePnl, OkxPnl, ClosingFees, Net) = estimate;
        PropertyChanged?.Invoke(this, new(string.Empty));
    }
}

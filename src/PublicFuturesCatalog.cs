/*
 * Holds per-exchange ticker rows and the result of one exchange probe. A probe carries its rows,
 * elapsed time, status and optional failure; each row derives its range, label and turnover text
 * from its raw fields on every read.
 */
namespace bianokxnew;

internal sealed record PublicFuturesRow(string Exchange,
                                        string Symbol,
                                        decimal Last,
                                        decimal? High,
                                        decimal? Low,
                                        decimal Turnover)
{
    /// <summary>
    /// Null unless Low is positive, which avoids dividing by zero, and null when High is null
    /// through lifted arithmetic; e.g. High 110, Low 100 gives 10.
    /// </summary>
    public decimal? RangePercent => Low is > 0m
        ? (High - Low) / Low * 100m
        : null;

    public string ContractLabel => Exchange + " · " + Symbol;

    public bool TurnoverEstimated => Exchange is "OKX" or "Bitfinex" or "Bitrue";

    public bool CanPair { get; init; } = true;

    internal bool HasComparableTurnover { get; init; } = true;

    /// <summary>
    /// Only dYdX gets a fixed hint; other exchanges return MarketHint, which has no initializer and
    /// may be null.
    /// </summary>
    public string PriceHint => Exchange == "dYdX"
        ? "dYdX 指数参考价。"
        : MarketHint;

    internal string MarketHint { get; init; }

    internal MarketBookSnapshot? Book { get; init; }

    internal int? LighterMarketId { get; init; }

    public string TurnoverText
    {
        get
        {
            // Rows whose turnover can't be compared show a dash, not a number.
            if (!HasComparableTurnover) return "—";
            var num = Turnover.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            // Listed exchanges get a quote-unit suffix; any other exchange shows the bare number
            // in the current culture.
            return Exchange switch
            {
                "dYdX" or "Paradex" or "Extended" or "Pacifica" or "Crypto.com" or "Kraken" => num + " USD",
                "Lighter" or "edgeX" or "Backpack" or "Orderly" => num + " USDC",
                _ => num
            };
        }
    }

    /// <summary>
    /// A new instrument is built from Exchange and Symbol on every read.
    /// </summary>
    internal PerpetualInstrument Instrument => new(Exchange, Symbol);
}

internal sealed record PublicFuturesProbe(string Exchange,
                                          PublicFuturesRow[] Rows,
                                          long ElapsedMilliseconds,
                                          string Status,
                                          string? Failure)
{
    public int ContractCount => Rows.Length;
}

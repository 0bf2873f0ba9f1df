/*
 * Pairs a contract on one venue with a contract on another and carries the pair's rank, turnovers,
 * range and price gaps, which stay null until both order books are priced.
 */
namespace bianokxnew;

internal sealed record MarketScanPair(
    PerpetualInstrument First,
    PerpetualInstrument Second)
{
    public override string ToString() => $"{First} / {Second}";
}

internal sealed record MarketCandidate(
    int Rank,
    MarketScanPair Contract,
    decimal? FirstTurnover,
    decimal? SecondTurnover,
    decimal? Range,
    decimal? FirstLongGap,
    decimal? FirstShortGap)
{
    public string Pair => Contract.ToString();
    internal DateTimeOffset? BookObservedAt { get; init; }
    /// <summary>
    /// True only after a price comparison has filled both gaps; candidates whose books were
    /// missing, stale or unconvertible keep both gaps null.
    /// </summary>
    internal bool HasQuotes => FirstLongGap != null && FirstShortGap != null;
    /// <summary>
    /// The quote assets of an exchange's books, each once.
    /// </summary>
    internal static IEnumerable<string> Assets(string exchange, IReadOnlyDictionary<string, MarketBookSnapshot> books)
        => books.Keys.Select(symbol => RankedMarketVenues.QuoteAsset(new PerpetualInstrument(exchange, symbol))).Distinct();
    /// <summary>
    /// Shows the book time as a clock time at UTC+8, or null when no book time was set.
    /// </summary>
    public string? BookTime => BookObservedAt?.ToOffset(MarketScanner.BeijingOffset).ToString("HH:mm:ss");
    /// <summary>
    /// The smaller turnover of the two legs, so turnovers of 5,000,000 and 2,000,000 give
    /// 2,000,000; null if either side is missing.
    /// </summary>
    public decimal? SharedTurnover => FirstTurnover is null || SecondTurnover is null
        ? null
        : Math.Min(FirstTurnover.Value, SecondTurnover.Value);
}

namespace bianokxnew;

internal sealed record MarketScanQuote(
    string Symbol,
    decimal? Open,
    decimal? High,
    decimal? Low,
    decimal Last,
    decimal Turnover)
{
    internal string BaseAsset { get; init; } = "";
    internal bool HasComparableTurnover { get; init; } = true;

    /// <summary>
    /// Valid needs a positive Open on top of valid prices, so quotes without Open fail here.
    /// </summary>
    internal bool IsValid => Open > 0m && HasValidPrices;

    internal bool HasValidPrices => Low > 0m && High >= Low && Last > 0m && Turnover >= 0m;

    /// <summary>
    /// Range uses Open as the basis, falling back to Low when Open is null; e.g. High 110, Low 90,
    /// Open 100 gives 20.
    /// </summary>
    public decimal? Range => (Open ?? Low) is decimal basis && basis > 0m
        ? (High - Low) / basis * 100m
        : null;

    public decimal? Change => Open is > 0m ? (Last - Open.Value) / Open.Value * 100m : null;

    /// <summary>
    /// Turnover is hidden when it cannot be compared across exchanges.
    /// </summary>
    public decimal? DisplayTurnover => HasComparableTurnover ? Turnover : null;

    public decimal? DisplayLast => Last > 0m ? Last : null;

    /// <summary>
    /// A rolling 24-hour quote from a public futures row: no open, turnover converted to USDT by
    /// the rate read for the row's venue; without a rate the turnover is not comparable.
    /// </summary>
    internal static MarketScanQuote Rolling(string asset, PublicFuturesRow row, IReadOnlyDictionary<string, decimal?> rates)
    {
        var rate = rates.GetValueOrDefault(row.Exchange);
        return new(row.Symbol, null, row.High, row.Low, row.Last, row.Turnover * (rate ?? 1m))
        {
            BaseAsset = asset,
            HasComparableTurnover = row.HasComparableTurnover && rate is > 0m
        };
    }
}

internal sealed record MarketScanRow(
    int Rank,
    string Exchange,
    MarketScanQuote Quote)
{
    internal MarketScanPair[] Pairs { get; init; } = [];
    public bool CanAdd => Pairs.Length > 0;
}

internal sealed record MarketBookSnapshot(PositionBook Book, DateTimeOffset ObservedAt);

/// <summary>
/// One venue's book stream on the market tab: its reader, the symbols it streams, their latest
/// books, and the token that stops it; Stop is null while the stream is idle.
/// </summary>
internal sealed class MarketBookSubscription(
    Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task> read)
{
    internal Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task> Read { get; } = read;
    internal string[] Symbols { get; set; } = [];
    internal System.Collections.Concurrent.ConcurrentDictionary<string, MarketStreamQuote> Books { get; set; } = new();
    internal CancellationTokenSource? Stop { get; set; }
}

/// <summary>
/// A streamed book with the number of the connection that delivered it.
/// </summary>
internal sealed record MarketStreamQuote(MarketBookSnapshot Snapshot, long Connection);

internal static class MarketHealth
{
    /// <summary>
    /// Books older than this are neither traded on nor shown as current.
    /// </summary>
    internal static readonly TimeSpan MaxTradeBookAge = TimeSpan.FromSeconds(3);
}

/// <summary>单个交易所上市的合约，记录基础币种与交易代码。</summary>
internal sealed record ListedContract(string BaseAsset, string Symbol);

/// <summary>
/// A pair exists only for a base asset listed on both exchanges; an asset with two symbols on one
/// side yields one pair per combination.
/// </summary>
internal sealed record ContractPair(string BaseAsset, string Binance, string Okx)
{
    /// <summary>
    /// Join is case-insensitive on base asset; the result is sorted so the list order is stable
    /// across loads.
    /// </summary>
    internal static IReadOnlyList<ContractPair> Match(
        IEnumerable<ListedContract> binance, IEnumerable<ListedContract> okx) =>
        binance.Join(okx, item => item.BaseAsset, item => item.BaseAsset,
                (a, b) => new ContractPair(a.BaseAsset, a.Symbol, b.Symbol),
                StringComparer.OrdinalIgnoreCase)
            .Distinct()
            .OrderBy(pair => pair.BaseAsset, StringComparer.OrdinalIgnoreCase)
            .ThenBy(pair => pair.Binance, StringComparer.OrdinalIgnoreCase)
            .ThenBy(pair => pair.Okx, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    internal bool MatchesSearch(string search) =>
        BaseAsset.Contains(search, StringComparison.OrdinalIgnoreCase)
        || Binance.Contains(search, StringComparison.OrdinalIgnoreCase)
        || Okx.Contains(search, StringComparison.OrdinalIgnoreCase);
}


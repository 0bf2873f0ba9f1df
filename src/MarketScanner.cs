/*
 * Ranks quotes from single exchanges and builds cross-venue pairs of contracts that share a base
 * asset, then prices each pair from order book snapshots. ScanExchangeAsync produces the quotes by
 * listing contracts and reading them in paced batches. Rank orders those quotes, while Candidates
 * matches venueA quotes to venueB quotes and passes each pair through Compare. Compare adds long
 * and short gaps only when both books are fresh, close in time and share a quote asset or can be
 * converted to USDT. The asOf instant is the reference for every freshness check.
 */
namespace bianokxnew;

internal static class MarketScanner
{
    internal static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Midnight at UTC+8 of the UTC+8 calendar day, so 17:00 UTC maps to 01:00 on the next day and
    /// gives that next day's midnight.
    /// </summary>
    internal static DateTimeOffset StartOfDay(DateTimeOffset now)
        => new(now.ToOffset(BeijingOffset).Date, BeijingOffset);

    /// <summary>
    /// A null exchange keeps every venue. Null sort keys come last under descending order. Ordinal
    /// ties on symbol and then exchange make equal keys order the same way on every call, and ranks
    /// start at 1.
    /// </summary>
    internal static MarketScanRow[] Rank(
        IEnumerable<(string Exchange, MarketScanQuote Quote)> quotes,
        string? exchange,
        bool byTurnover)
    {
        return quotes
            .Where(item => exchange is null || item.Exchange == exchange)
            .OrderByDescending(item => byTurnover
                ? item.Quote.DisplayTurnover
                : item.Quote.Range)
            .ThenBy(item => item.Quote.Symbol, StringComparer.Ordinal)
            .ThenBy(item => item.Exchange, StringComparer.Ordinal)
            .Select((item, index) => new MarketScanRow(index + 1, item.Exchange, item.Quote))
            .ToArray();
    }

    internal static MarketCandidate[] Candidates(
        IEnumerable<(string Exchange, MarketScanQuote Quote)> quotes,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>> books,
        DateTimeOffset asOf,
        string venueA,
        string venueB,
        IReadOnlyDictionary<string, PerpetualQuoteConversion>? conversions = null)
    {
        // A venue cannot be paired with itself, so no candidates are produced.
        if (venueA == venueB)
            return [];

        // Quotes without a base asset cannot be matched, so they are dropped along with quotes
        // from other venues.
        var filtered = quotes
            .Where(item => item.Quote.BaseAsset.Length > 0
                && (item.Exchange == venueA || item.Exchange == venueB))
            .ToArray();

        // The lookup ignores case, so "btc" matches "BTC". A base asset absent on venueB yields an
        // empty group, so that venueA quote forms no pair, and several symbols with one base form
        // every combination.
        var contractsB = filtered
            .Where(item => item.Exchange == venueB)
            .ToLookup(item => item.Quote.BaseAsset, StringComparer.OrdinalIgnoreCase);
        var candidates = filtered
            .Where(first => first.Exchange == venueA)
            .SelectMany(first => contractsB[first.Quote.BaseAsset], (first, second) => (first, second))
            .Select(item =>
            {
                var first = item.first;
                var second = item.second;
                var contract = new PerpetualInstrument(venueA, first.Quote.Symbol);
                var peer = new PerpetualInstrument(venueB, second.Quote.Symbol);
                return (
                    contract,
                    peer,
                    candidate: new MarketCandidate(
                        0,
                        new MarketScanPair(contract, peer),
                        first.Quote.DisplayTurnover,
                        second.Quote.DisplayTurnover,
                        first.Quote.Range is { } firstRange && second.Quote.Range is { } secondRange
                            ? Math.Min(firstRange, secondRange) : null,
                        null,
                        null));
            })
            .Select(item => Compare(item.candidate, books, asOf, conversions))
            .OrderByDescending(item => item.SharedTurnover)
            .ThenByDescending(item => item.Range)
            .ThenBy(item => item.Pair, StringComparer.Ordinal);
        return candidates.Select((item, index) => item with { Rank = index + 1 }).ToArray();
    }

    /// <summary>
    /// Returns the candidate unchanged when either book is missing, fails the freshness check, is
    /// more than 10 seconds apart from the other, or cannot be put into a common quote asset.
    /// </summary>
    internal static MarketCandidate Compare(
        MarketCandidate candidate,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>> books,
        DateTimeOffset asOf,
        IReadOnlyDictionary<string, PerpetualQuoteConversion>? conversions)
    {
        var (contract, peer) = candidate.Contract;
        var contractBook = books.GetValueOrDefault(contract.Exchange)?.GetValueOrDefault(contract.Symbol);
        var peerBook = books.GetValueOrDefault(peer.Exchange)?.GetValueOrDefault(peer.Symbol);
        if (contractBook is null || peerBook is null ||
            !Fresh(contractBook) || !Fresh(peerBook) ||
            (contractBook.ObservedAt - peerBook.ObservedAt).Duration() is var skew &&
            skew > TimeSpan.FromSeconds(10))
        {
            return candidate;
        }

        var contractAsset = RankedMarketVenues.QuoteAsset(contract);
        var peerAsset = RankedMarketVenues.QuoteAsset(peer);
        // When both legs share a quote asset, the books are compared as they are, even if that
        // asset is not USDT. Otherwise each book is converted to USDT.
        var contractQuote = contractAsset == peerAsset
            ? contractBook.Book
            : Convert(contractAsset, contractBook.Book);
        var peerQuote = contractAsset == peerAsset
            ? peerBook.Book
            : Convert(peerAsset, peerBook.Book);
        if (contractQuote is not { } contractUsdt || peerQuote is not { } peerUsdt)
            return candidate;

        // FirstLongGap is by definition the primary contract taker ask over the
        // peer taker bid; FirstShortGap is the reciprocal.
        var firstLongGap = (peerUsdt.Bid / contractUsdt.Ask - 1) * 10000m;
        // Both gaps are in basis points. With a peer bid of 101 and a contract ask of 100, the
        // long gap is (1.01 − 1) × 10000 = 100. With a contract bid of 100 and a peer ask of
        // 100.5, the short gap is about −49.75.
        var firstShortGap = (contractUsdt.Bid / peerUsdt.Ask - 1) * 10000m;
        return candidate with
        {
            FirstLongGap = firstLongGap,
            FirstShortGap = firstShortGap,
            BookObservedAt = contractBook.ObservedAt < peerBook.ObservedAt
                ? contractBook.ObservedAt : peerBook.ObservedAt,
        };

        // USDT books pass through unchanged. Other assets need a conversion that is keyed by the
        // asset, names the same asset and is fresh at asOf. Otherwise the result is null, and
        // Compare keeps the unpriced candidate.
        PositionBook? Convert(string asset, PositionBook book)
        {
            if (asset == "USDT")
                return book;
            if (conversions?.GetValueOrDefault(asset) is not ({ } conversion)
                || conversion.Asset != asset
                || !conversion.IsFresh(asOf))
                return null;
            return conversion.ConvertBook(book);
        }

        // Needs a positive bid and an uncrossed book, observed no more than 30 seconds before asOf
        // and no more than 2 seconds after it.
        bool Fresh(MarketBookSnapshot book)
            => book.Book.Bid > 0m && book.Book.Ask >= book.Book.Bid &&
               book.ObservedAt >= asOf.AddSeconds(-30d) &&
               book.ObservedAt <= asOf.AddSeconds(2d);
    }

    /// <summary>
    /// Symbols are deduplicated and read eight at a time in parallel. The 550 ms delay starts
    /// before the reads, so each batch takes at least that long. Progress reports checked, total
    /// and kept counts, starting at zero. Cancellation ends the loop and returns the quotes
    /// gathered so far.
    /// </summary>
    internal static async Task<IReadOnlyList<MarketScanQuote>> ScanExchangeAsync(
        Func<CancellationToken, Task<IReadOnlyList<ListedContract>>> listSymbols,
        Func<string, CancellationToken, Task<MarketScanQuote?>> lookup,
        Action<int, int, int> progress,
        CancellationToken cancellationToken,
        bool requireOpen = true)
    {
        var symbols = await listSymbols(cancellationToken);
        var unique = symbols
            .DistinctBy(item => item.Symbol, StringComparer.Ordinal)
            .ToArray();
        var quotes = new List<MarketScanQuote>();
        var checkedCount = 0;
        progress(0, unique.Length, 0);
        foreach (var batch in unique.Chunk(8))
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            var minimumInterval = Task.Delay(550, cancellationToken);
            var results = await Task.WhenAll(batch.Select(contract =>
                TryReadAsync(contract, lookup, cancellationToken)));
            // When requireOpen is set, only quotes passing IsValid are kept; otherwise
            // HasValidPrices is enough.
            quotes.AddRange(results.OfType<MarketScanQuote>()
                .Where(quote => requireOpen ? quote.IsValid : quote.HasValidPrices));
            checkedCount += batch.Length;
            progress(checkedCount, unique.Length, quotes.Count);
            try { await minimumInterval; }
            catch (OperationCanceledException) { break; }
        }
        return quotes;
    }

    /// <summary>
    /// Any exception, cancellation included, becomes null, so one failed symbol does not fail its
    /// batch. The listing's base asset replaces the quote's.
    /// </summary>
    private static async Task<MarketScanQuote?> TryReadAsync(
        ListedContract contract,
        Func<string, CancellationToken, Task<MarketScanQuote?>> lookup,
        CancellationToken cancellationToken)
    {
        try
        {
            var quote = await lookup(contract.Symbol, cancellationToken);
            return quote is null ? null : quote with { BaseAsset = contract.BaseAsset };
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Pairs a user's perpetual-futures fills on two exchanges into closed hedge trades, and shows each
 * trade with display text for its times, direction and profit. MatchVenuePairs works out which
 * instrument on one exchange goes with which on the other, first from configuration and then by
 * shared base asset, and passes each unambiguous pair's fills to MatchVenuePair. That method
 * replays the fills in time order through two Cycle objects, one per hedge direction. It emits a
 * ClosedTradePair whenever a cycle in which both legs were open together returns to flat. Results
 * come back with the newest close first.
 */
namespace bianokxnew;

internal sealed record ClosedTradePair(
    PerpetualInstrument First,
    PerpetualInstrument Second,
    bool FirstLong,
    IReadOnlyList<TradeFill> Fills)
{
    /// <summary>
    /// Computed once from all fills when the record is built; Net, FeeText and NetText read from
    /// it.
    /// </summary>
    private TradeHistoryPnl Pnl { get; } = TradeHistoryPnl.Calculate(Fills);

    public string Pair => First.Symbol + " / " + Second.Symbol;
    /// <summary>
    /// The second exchange is always shown on the side opposite the first, because each leg of the
    /// hedge takes the other's direction.
    /// </summary>
    public string Direction => $"{First.Exchange}{(FirstLong ? "多" : "空")} / {Second.Exchange}{(FirstLong ? "空" : "多")}";
    /// <summary>
    /// OpenedAt and ClosedAt take the first and last fill, so Fills must be non-empty and in time
    /// order, which is how MatchVenuePair supplies them.
    /// </summary>
    public DateTimeOffset OpenedAt => Fills[0].Time;
    public DateTimeOffset ClosedAt => Fills[^1].Time;
    public string OpenedText => FormatTime(OpenedAt);
    public string ClosedText => FormatTime(ClosedAt);
    /// <summary>
    /// Splits realized profit by exchange only, not by symbol, which is enough because the fills
    /// all belong to the pair's two instruments.
    /// </summary>
    public decimal? FirstPnl { get; } = TradeHistoryPnl.SumRealized(Fills.Where(fill => fill.Exchange == First.Exchange));
    public decimal? SecondPnl { get; } = TradeHistoryPnl.SumRealized(Fills.Where(fill => fill.Exchange == Second.Exchange));
    public decimal? Net => Pnl.Net;
    public string FeeText => Pnl.FeeText;
    public string NetText => TradeHistoryPnl.Usdt(Net) + (Pnl.HasOtherPnlAsset ? "（含非 USDT 盈亏）" : Pnl.HasOtherFee ? "（另有非 USDT 费用）" : "");
    public int FillCount => Fills.Count;

    /// <summary>
    /// Shown at a fixed UTC+8 offset with milliseconds, so the text does not depend on the
    /// machine's culture or time zone.
    /// </summary>
    private static string FormatTime(DateTimeOffset time) =>
        time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
}

internal static partial class TradePairHistory
{
    internal static IReadOnlyList<ClosedTradePair> Match(IReadOnlyList<TradeFill> fills, IEnumerable<(string Binance, string OKX)> configured) =>
        MatchVenuePairs(fills, "币安", "OKX",
            configured.Select(pair => (new PerpetualInstrument("币安", pair.Binance), new PerpetualInstrument("OKX", pair.OKX))));

    internal static IReadOnlyList<ClosedTradePair> MatchVenuePairs(
        IReadOnlyList<TradeFill> fills,
        string firstExchange,
        string secondExchange,
        IEnumerable<(PerpetualInstrument First, PerpetualInstrument Second)> configured)
    {
        // MatchVenuePair tells the legs apart by exchange alone, so two legs on one exchange
        // cannot be matched.
        if (firstExchange == secondExchange)
        {
            return [];
        }

        var lookup = fills.ToLookup(fill => new PerpetualInstrument(fill.Exchange, fill.Symbol));
        // Reorients each configured pair so that First is on firstExchange, drops pairs that do
        // not span both exchanges or that have a blank symbol, and removes duplicates.
        var pairs = configured.Select(pair => pair.First.Exchange == secondExchange
            ? (First: pair.Second, Second: pair.First)
            : pair)
            .Where(pair => pair.First.Exchange == firstExchange && pair.Second.Exchange == secondExchange
                && !string.IsNullOrEmpty(pair.First.Symbol) && !string.IsNullOrEmpty(pair.Second.Symbol)).Distinct().ToList();

        var knownFirst = pairs.Select(pair => pair.First).ToHashSet();
        var knownSecond = pairs.Select(pair => pair.Second).ToHashSet();
        // Traded instruments that no configured pair covers, grouped by base asset for each
        // exchange.
        var firstBySymbol = MarketSymbols(lookup, firstExchange, knownFirst);
        var secondBySymbol = MarketSymbols(lookup, secondExchange, knownSecond);
        foreach (var item in firstBySymbol)
        {
            var left = item.ToArray();
            var right = secondBySymbol[item.Key].ToArray();
            // Auto-pairs only when a base asset maps to exactly one unconfigured instrument on
            // each side, so two unconfigured first-exchange contracts with one base stay unpaired.
            // A missing key in secondBySymbol yields an empty group, and then nothing is added.
            if (left.Length == 1 && right.Length == 1)
            {
                pairs.Add((left[0], right[0]));
            }
        }
        var firstUse = pairs.ToLookup(pair => pair.First);
        var secondUse = pairs.ToLookup(pair => pair.Second);
        var matched = new List<ClosedTradePair>();
        foreach (var pair in pairs)
        {
            // Skips pairs with no fills on either leg, and any pair whose instrument also appears
            // in another pair, so no fill is counted in two pairs.
            if (lookup.Contains(pair.First) && lookup.Contains(pair.Second)
                && firstUse[pair.First].Count() == 1 && secondUse[pair.Second].Count() == 1)
            {
                matched.AddRange(MatchVenuePair(lookup[pair.First].Concat(lookup[pair.Second]), pair.First, pair.Second));
            }
        }

        return matched.OrderByDescending(pair => pair.ClosedAt).ToArray();
    }

    internal static IReadOnlyList<ClosedTradePair> MatchVenuePair(
        IEnumerable<TradeFill> fills,
        PerpetualInstrument first,
        PerpetualInstrument second)
    {
        if (first.Exchange == second.Exchange)
        {
            return [];
        }

        // Ties on time fall back to the numeric trade id, and non-numeric ids sort as 0. OrderBy
        // is stable, so any remaining ties keep their input order.
        var ordered = fills
            .Where(fill => Matches(fill, first) || Matches(fill, second))
            .OrderBy(fill => fill.Time)
            .ThenBy(fill => long.TryParse(fill.TradeId, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : 0);
        var firstCycle = new Cycle();
        var secondCycle = new Cycle();
        var matched = new List<ClosedTradePair>();
        foreach (var fill in ordered)
        {
            // Fills with no quantity, or with an unknown side or position side, are ignored and
            // never enter a cycle.
            if (fill.Quantity <= 0 || fill.Side is not ("买" or "卖")
                || fill.PositionSide is not ("多仓" or "空仓"))
            {
                continue;
            }
            var firstLeg = fill.Exchange == first.Exchange;
            var firstLong = fill.PositionSide == "多仓";
            // Picks the hedge direction: a first-exchange long or a second-exchange short goes to
            // firstCycle (first long, second short), and the opposite cases go to secondCycle.
            var leftInstrument = firstLeg == firstLong;
            var cycle = leftInstrument ? firstCycle : secondCycle;
            // A fill opens when it buys a long or sells a short; any other fill reduces the
            // position.
            cycle.Apply(fill, firstLeg, fill.Side == "买" == firstLong);
            if (cycle.IsFlat)
            {
                // A flat but incomplete cycle is dropped, such as a close with no open before it
                // or a leg traded alone. Cycles still open at the end of the history are never
                // reported.
                if (cycle.IsComplete)
                {
                    matched.Add(new ClosedTradePair(first, second, leftInstrument, cycle.Fills));
                }
                // Only the finished direction's cycle restarts; the other cycle keeps its open
                // quantities.
                if (leftInstrument)
                {
                    firstCycle = new Cycle();
                }
                else
                {
                    secondCycle = new Cycle();
                }
            }
        }
        return matched.OrderByDescending(pair => pair.ClosedAt).ToArray();
    }

    private sealed partial class Cycle
    {
        /// <summary>
        /// Every applied fill in order, handed to ClosedTradePair when the cycle completes. A fresh
        /// Cycle then replaces this one, so the list is not changed afterwards.
        /// </summary>
        internal readonly List<TradeFill> Fills = [];
        private decimal _firstOpen, _secondOpen;
        /// <summary>
        /// _overlapped records that both legs were open at the same time at some point;
        /// _missingOpeningQuantity records that a reduction exceeded what was open.
        /// </summary>
        private bool _overlapped, _missingOpeningQuantity;
        internal bool IsFlat => _firstOpen == 0 && _secondOpen == 0;
        internal bool IsComplete => IsFlat && _overlapped && !_missingOpeningQuantity;
    }

    private sealed partial class Cycle
    {
        /// <summary>
        /// Adds the fill to its leg's open quantity when it opens and takes it off when it reduces;
        /// a reduction larger than what is open means the opening lies outside the history.
        /// </summary>
        internal void Apply(TradeFill fill, bool firstLeg, bool opening)
        {
            Fills.Add(fill);
            // A ref local lets one code path update whichever leg's field the fill belongs to.
            ref var open = ref firstLeg ? ref _firstOpen : ref _secondOpen;
            if (opening)
            {
                open += fill.Quantity;
            }
            else if (fill.Quantity > open)
            {
                // Clamps the leg to zero instead of letting it go negative, and marks the cycle
                // incomplete.
                _missingOpeningQuantity = true;
                open = 0;
            }
            else
            {
                open -= fill.Quantity;
            }
            // Once set, the flag stays set for the rest of the cycle. For example, first opens 1
            // and second opens 1, which sets it; when both then close, the cycle is flat and
            // complete.
            _overlapped |= _firstOpen > 0 && _secondOpen > 0;
        }
    }

    /// <summary>
    /// Instruments whose base asset is null are left out and so can never be auto-paired;
    /// base-asset keys compare ordinally.
    /// </summary>
    private static ILookup<string, PerpetualInstrument> MarketSymbols(ILookup<PerpetualInstrument, TradeFill> lookup, string exchange, HashSet<PerpetualInstrument> known) =>
        lookup.Select(group => group.Key).Where(instrument => instrument.Exchange == exchange && !known.Contains(instrument))
            .Select(instrument => (instrument, Base: PublicFuturesMarkets.BaseAsset(instrument)))
            .Where(pair => pair.Base is not null).ToLookup(pair => pair.Base!, pair => pair.instrument, StringComparer.Ordinal);

    private static bool Matches(TradeFill fill, PerpetualInstrument leg) =>
        fill.Exchange == leg.Exchange && fill.Symbol == leg.Symbol;
}

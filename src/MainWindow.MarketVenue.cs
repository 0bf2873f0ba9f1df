/*
 * Gathers the main window's per-row helpers for perpetual trading venues: reading a venue's USDT
 * equity or balance, building trade legs and cost previews, gating trades, and starting batches of
 * paired auto-trade sessions. Each helper class holds its inputs in fields that the caller fills
 * in, and its methods are then passed as delegates or filters. A price refresh gathers prices per
 * exchange, but only for legs that have no live price. These are order-book midpoints, or last
 * trades when no fresh book exists, and each expires after MarketVenuePriceSeconds. The
 * auto-session callbacks feed status, fills and equity into the session, the window labels and a
 * throttled waiting log. They can also set window._accountLossTripped, which every opening gate
 * here checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew
{
    public partial class MainWindow
    {
        private sealed partial class VenueEquityQuery
        {
            /// <summary>
            /// Returns an amount with null text or null with a message, never both; reads use the
            /// enclosing timeout token.
            /// </summary>
            internal async Task<(decimal?, string)> ReadEquityAsync(string exchange)
            {
                try
                {
                    // These two venues are read through dedicated available-balance calls instead
                    // of the equity interface used below.
                    if (exchange == "CoinW")
                    {
                        decimal balance = await window.ReadCoinwAccount().ReadUsdtAvailableBalanceAsync(timeout.Token);
                        return (balance, null);
                    }

                    if (exchange == "Bitfinex")
                    {
                        // A null available balance is reported as a message instead of being
                        // treated as zero.
                        decimal? available = await window.ReadBitfinexTradingVenue(false).ReadDerivativeAvailableBalanceAsync(timeout.Token);
                        if (available is decimal value)
                            return (value, null);
                        return (null, "Bitfinex · 未返回 USDt0 衍生品钱包可用余额。");
                    }

                    IPerpetualEquityVenue venue;
                    switch (exchange)
                    {
                        case "OrangeX":
                            venue = window.ReadOrangexAccount();
                            break;
                        case "CoinUp.io":
                            venue = window.ReadCoinupAccount();
                            break;
                        case "KuCoin":
                            venue = window.ReadKucoinTradingVenue(true, false);
                            break;
                        case "dYdX":
                            venue = window.ReadDydxTradingVenue(true, false);
                            break;
                        case "Pacifica":
                            venue = window.ReadPacificaTradingVenue(true, false);
                            break;
                        case "Extended":
                            venue = window.ReadExtendedTradingVenue(true, false);
                            break;
                        case "Paradex":
                            venue = window.ReadParadexTradingVenue(true, false);
                            break;
                        case "Lighter":
                            venue = window.ReadLighterTradingVenue(true, false);
                            break;
                        case "edgeX":
                            venue = window.ReadEdgeXTradingVenue(true, false);
                            break;
                        case "GRVT":
                            venue = window.ReadGrvtAccount(false, false);
                            break;
                        // Any other name gets a venue only if the ranked list allows trading and
                        // the returned venue implements IPerpetualEquityVenue; the `as` cast gives
                        // null otherwise, which reaches the unsupported message below.
                        default:
                            venue = RankedMarketVenues.CanTrade(exchange)
                                ? window.ReadPerpetualTradingVenue(exchange) as IPerpetualEquityVenue
                                : null;
                            break;
                    }

                    // The ranked list's access notice wins; the generic unsupported text is used
                    // only when that notice is null.
                    if (venue == null)
                        return (null, RankedMarketVenues.AccountAccessNotice(exchange) ?? exchange + " · 暂不支持 USDT 净值查询。");

                    decimal? equity = await venue.ReadUsdtEquityAsync(timeout.Token);
                    if (equity is decimal amount)
                        return (amount, null);
                    return (null, exchange + " · 未返回 USDT 净值。");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation, including the timeout, is excluded by the filter and reaches
                    // the caller; every other failure becomes text prefixed with the exchange
                    // name.
                    return (null, exchange + " · " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Chooses trade legs and cost previews so that HtxTradingVenue instruments carry this
        /// object's htxCross flag.
        /// </summary>
        private sealed class HtxLegOptions
        {
            public bool htxCross;

            internal PerpetualTradeLeg ReadLeg(PerpetualInstrument instrument, MainWindow window)
            {
                // Other exchanges use the window's normal leg; HTX gets a new venue on the shared
                // PairVenueHttp client with empty strings for its two string arguments.
                if (instrument.Exchange != "HTX")
                    return window.ReadMarketVenueLeg(instrument);
                return new PerpetualTradeLeg(new HtxTradingVenue(PairVenueHttp, "", "", htxCross), instrument.Symbol);
            }

            /// <summary>
            /// The two venue types with static preview readers use them; any other venue falls back
            /// to its own trading snapshot.
            /// </summary>
            internal Task<PerpetualTradingSnapshot> ReadCostPreviewAsync(PerpetualTradeLeg leg, CancellationToken token)
            {
                if (leg.Venue is HtxTradingVenue)
                    return HtxTradingVenue.ReadCostPreviewAsync(PairVenueHttp, leg.Symbol, htxCross, token);
                if (leg.Venue is BinanceTradingVenue)
                    return BinanceTradingVenue.ReadCostPreviewAsync(leg.Symbol, token);
                return leg.Venue.ReadTradingSnapshotAsync(leg.Symbol, token);
            }
        }

        /// <summary>
        /// Ties one price row to the window so row checks and reports can be passed as delegates.
        /// </summary>
        private sealed class MarketRowAction
        {
            public PriceRowData row;
            public MainWindow window;
            public bool closing;

            internal bool UsesRow(PerpetualAutoSession session)
            {
                // True when the session's plan uses either of the row's two instruments.
                return session.Plan.Uses(MarketInstrumentA(row)) || session.Plan.Uses(MarketInstrumentB(row));
            }

            internal void Report(string message)
            {
                window.ReportMarketVenueOperation(row, message);
            }

            internal bool CanTrade()
            {
                // Closing is still allowed after the account-loss trip, but opening is not;
                // because of short-circuiting, EnsureAuthorized is not called when the row
                // disallows trading.
                return row.允许交易 && window.EnsureAuthorized() && (closing || !window._accountLossTripped);
            }
        }

        /// <summary>
        /// Shared inputs for starting auto-trade sessions on every matching row of one exchange
        /// pair; all sessions share one equity cache and one waiting log.
        /// </summary>
        private sealed class PairBatchStart
        {
            public MainWindow window;
            public PositionPairTarget scope;
            public PerpetualAutoEquityCache sharedEquity;
            public PerpetualAutoBatchWaitingLog waitingLog;

            internal void ReportStartFailure(string message)
            {
                window.ReportAutoTradeStatus("启动失败：" + message, null);
            }

            internal bool MatchesScope(PriceRowData row)
            {
                // Order matters: the scope's first exchange must be the row's A side, so a row
                // with the pair reversed does not match.
                return row.MarketExchangeA == scope.First.Exchange
                    && row.交易所B == scope.Second.Exchange
                    && row.允许交易;
            }

            internal bool IsStillTradable((PriceRowData, PerpetualAutoPlan) item)
            {
                // Drops a row that was disabled or removed from _venueMarketRows after the batch
                // was planned.
                return item.Item1.允许交易 && window._venueMarketRows.Contains(item.Item1);
            }

            internal Task RunAsync((PriceRowData, PerpetualAutoPlan) item)
            {
                return RunRowAsync(item.Item1, item.Item2);
            }

            internal async Task RunRowAsync(PriceRowData row, PerpetualAutoPlan plan)
            {
                try
                {
                    row.MarketOperationStatus = "双向自动交易已启动。";
                    // Status messages and executions write back to the row; when the result has no
                    // executed direction, plan.FirstLong decides the position side.
                    await window.RunMultiPairSessionAsync(
                        plan,
                        message => row.MarketOperationStatus = message,
                        (closing, result) => UpdateMarketVenuePosition(row, closing, result.ExecutedFirstLong ?? plan.FirstLong, result),
                        sharedEquity,
                        waitingLog);
                }
                catch (Exception ex)
                {
                    // Every exception, cancellation included, is caught and reported against the
                    // row, so awaiting this task never throws.
                    window.ReportAutoTradeStatus("此品种自动交易已中止：" + ex.Message, row);
                }
            }
        }

        private sealed partial class MarketPriceRefresh
        {
            public MainWindow window;
            public CancellationTokenSource timeout;
            public PriceRowData[] activeRows;
            /// <summary>
            /// Per-symbol reader used for the last-trade venue; it pairs each symbol with its price
            /// and read time.
            /// </summary>
            public Func<string, Task<(string, decimal?, DateTimeOffset)>> readBitrueLast;

            internal async Task<(string, IReadOnlyDictionary<string, DisplayedMarketPrice>)> ReadExchangeAsync(string exchange)
            {
                // Returns the exchange with its prices so that the results of Task.WhenAll can be
                // keyed.
                return (exchange, await ReadExchangePricesAsync(exchange));
            }

            internal async Task<(string, PerpetualQuoteConversion)> ReadConversionAsync(string asset)
            {
                return (asset, await ReadQuoteConversionAsync(asset));
            }

            internal DisplayedMarketPrice ReadLegPrice(PerpetualInstrument leg, DateTimeOffset now, IReadOnlyDictionary<string, IReadOnlyDictionary<string, DisplayedMarketPrice>> markets)
            {
                DisplayedMarketPrice? live = window.ReadLiveMarketVenuePrice(leg, now);
                if (live.HasValue)
                    return live.Value;

                // A missing exchange or symbol yields the default price struct instead of
                // throwing.
                DisplayedMarketPrice quoted = markets.GetValueOrDefault(leg.Exchange)?.GetValueOrDefault(leg.Symbol) ?? default;
                DisplayedMarketPrice price = quoted.ActiveAt(now);
                PerpetualQuoteConversion rate = window.ReadMarketQuoteRate(leg, now);
                // The quoted price is converted with the quote rate's midpoint, for example 2.5 ×
                // 1.02 = 2.55; with no rate the value becomes 0 rather than an unconverted price.
                price.Value = rate is not null ? price.Value * rate.Midpoint : 0m;
                return price;
            }

            internal async Task<PerpetualQuoteConversion> ReadQuoteConversionAsync(string asset)
            {
                try
                {
                    // Every failure, cancellation included, is logged at an interval and turns
                    // into null, which ReadLegPrice above turns into a zero price.
                    return await PerpetualQuoteConversion.ReadAsync(asset, timeout.Token);
                }
                catch (Exception ex)
                {
                    Logger.LogInterval(asset + " 折算汇率失败：" + ex.Message);
                    return null;
                }
            }

            internal async Task<(string, decimal?, DateTimeOffset)> ReadBitrueLastAsync(string symbol)
            {
                try
                {
                    decimal? last = await PublicFuturesMarkets.ReadBitrueLastAsync(symbol, timeout.Token);
                    return (symbol, last, DateTimeOffset.UtcNow);
                }
                catch (Exception ex) when (ex is HttpRequestException
                    || ex is InvalidDataException
                    || ex is System.Text.Json.JsonException
                    || ex is OperationCanceledException)
                {
                    // Only network, format, JSON and cancellation errors give a null price with a
                    // default time; other exceptions propagate through Task.WhenAll to the catch
                    // in ReadExchangePricesAsync.
                    return (symbol, null, default);
                }
            }
        }

        private sealed class MissingLivePriceFilter
        {
            public string exchange;
            public MarketPriceRefresh refresh;

            internal bool Matches(PerpetualInstrument leg)
            {
                if (leg.Exchange == exchange)
                    return !refresh.window.ReadLiveMarketVenuePrice(leg, DateTimeOffset.UtcNow).HasValue;
                return false;
            }
        }

        private sealed class FreshBookFilter
        {
            public DateTimeOffset observed;

            internal bool IsFresh(KeyValuePair<string, MarketBookSnapshot> item)
            {
                // Accepts books observed from 8 seconds before to 2 seconds after the reference
                // time; with reference t, a book at t−9 or t+3 is rejected.
                return item.Value.ObservedAt >= observed.AddSeconds(-8)
                    && item.Value.ObservedAt <= observed.AddSeconds(2);
            }
        }

        private sealed class BookPriceProjection
        {
            public IReadOnlyDictionary<string, MarketBookSnapshot> nativeBooks;
            public DateTimeOffset received;
            public int maximumAge;
            public bool bydfi;

            internal DisplayedMarketPrice ToDisplayedPrice(PublicFuturesRow row)
            {
                // A native book for the symbol is preferred over the book carried by the public
                // row.
                MarketBookSnapshot book = nativeBooks?.GetValueOrDefault(row.Symbol) ?? row.Book;
                if (book == null
                    || book.ObservedAt < received.AddSeconds(-maximumAge)
                    || book.ObservedAt > received.AddSeconds(2))
                {
                    // A book that is missing, older than maximumAge or more than 2 seconds ahead
                    // falls back to the last trade; when the bydfi flag is set the value is 0
                    // instead. The price stays valid until the receive time plus maximumAge.
                    return new DisplayedMarketPrice(bydfi ? 0m : row.Last, DisplayedPriceSource.LastTrade, 0L, received.AddSeconds(maximumAge));
                }

                DisplayedMarketPrice price = MarketDisplayedMidpoint(book.Book.Bid, book.Book.Ask);
                // A midpoint expires maximumAge seconds after the book was observed, not after the
                // price was received.
                price.ValidUntil = book.ObservedAt.AddSeconds(maximumAge);
                return price;
            }
        }

        private sealed class PerpetualTradeGate
        {
            public MainWindow window;
            public bool closing;

            internal bool CanTrade()
            {
                // Uses the window-wide checkbox instead of a row's permission; the rules for
                // closing after the loss trip match MarketRowAction.CanTrade.
                return window.chkAllowPerpetualTrade.IsChecked == true
                    && window.EnsureAuthorized()
                    && (closing || !window._accountLossTripped);
            }
        }

        private sealed class OverlapFilter
        {
            public PerpetualAutoPlan requested;

            internal bool Overlaps(PerpetualAutoSession session)
            {
                return session.Plan.Overlaps(requested);
            }
        }

        /// <summary>
        /// Per-session callbacks; lastWaitingLog and lastWaitingReason throttle this session's
        /// waiting messages.
        /// </summary>
        private sealed class AutoSessionCallbacks
        {
            public PerpetualAutoBatchWaitingLog batchWaitingLog;
            public PerpetualAutoSession session;
            public PerpetualAutoPlan plan;
            public DateTimeOffset lastWaitingLog;
            public string lastWaitingReason;
            public Action<string> reportStatus;
            public Action<bool, PairExecutionResult> reportExecution;
            public MainWindow window;
            public PerpetualAutoEquityCache sharedEquity;

            internal void LogWaiting(PerpetualWaitReason reason, string detail, bool? closing = null)
            {
                // Routine threshold waits are never logged.
                if (PerpetualAutoBatchWaitingLog.IsRoutineThreshold(reason))
                    return;

                DateTimeOffset now = DateTimeOffset.UtcNow;
                string prefix = closing.HasValue ? (closing.Value ? "等待平仓 · " : "等待开仓 · ") : "";
                string text = prefix + detail;

                // When the session belongs to a batch, the batch log alone decides whether to log,
                // and the per-session throttle below is neither used nor updated.
                if (batchWaitingLog != null && reason != PerpetualWaitReason.None)
                {
                    if (batchWaitingLog.ShouldLog(reason, closing, now, session.Pair))
                    {
                        // Query failures are logged per pair; other reasons are logged per
                        // exchange pair, so sessions on the same venues share one line.
                        string scope = reason == PerpetualWaitReason.QueryFailure
                            ? session.Pair
                            : plan.First.Venue.Exchange + " / " + plan.Second.Venue.Exchange;
                        Logger.Log("【自动交易】" + scope + " · " + text);
                    }
                    return;
                }

                // The same text repeats at most every 60 seconds and new text at most every 10;
                // the first wait always logs because lastWaitingLog starts at its default. For
                // example, identical text at 0s and 30s logs once, and different text at 12s logs.
                if (now - lastWaitingLog < TimeSpan.FromSeconds(text == lastWaitingReason ? 60 : 10))
                    return;

                lastWaitingReason = text;
                lastWaitingLog = now;
                Logger.Log("【自动交易】" + session.Pair + " · " + text);
            }

            internal void ReportStatus(string status)
            {
                session.SetStatus(status);
                reportStatus?.Invoke(status);
            }

            internal void ReportExecution(bool closing, PairExecutionResult result)
            {
                // The fill is recorded in the session before status callbacks run, so callbacks
                // see the updated session.
                session.TrackSingleLegFill(closing, result);
                session.SetStatus(result.Message);
                reportStatus?.Invoke(result.Message);
                reportExecution?.Invoke(closing, result);
                if (result.State == PairExecutionState.Skipped)
                    LogWaiting(result.WaitReason, result.Message, closing);
                else
                    lastWaitingReason = null;
                window.ShowPairExecution(plan.First, plan.Second, closing, result, true);
            }

            internal void ReportEquity(PerpetualAutoEquity equity)
            {
                session.SetEquity(equity);

                // The loss label shows only for two-direction plans with shared equity and only
                // until the loss has tripped.
                if (plan.BothDirections && sharedEquity != null && !window._accountLossTripped)
                {
                    if (equity != null
                        && equity.Baseline is decimal baseline
                        && equity.Current is decimal current
                        && equity.Limit is decimal limit)
                    {
                        // Loss is clamped at zero: baseline 1000 with current 1020 shows 0.00, and
                        // current 950 shows 50.00.
                        window.lblAccountLoss.Text = $"基准 {baseline:F2} · 亏损 {Math.Max(0m, baseline - current):F2} / 限额 {limit:F2} USDT";
                    }
                    else
                    {
                        window.lblAccountLoss.Text = "等待两边最新净值 · 暂停开仓";
                    }
                }

                // Plans that use only the second leg never trip the account loss; other plans trip
                // it once equity reports an open lock with all three values.
                if (!plan.SecondOnly
                    && equity != null
                    && equity.OpenLocked
                    && equity.Baseline is decimal lockedBaseline
                    && equity.Current is decimal lockedCurrent
                    && equity.Limit is decimal lockedLimit)
                {
                    window.TripAccountLoss(session.Pair, lockedBaseline, lockedCurrent, lockedLimit);
                }
            }

            internal bool CanOpen()
            {
                return !window._accountLossTripped;
            }

            internal bool? ReadOpeningSignal()
            {
                return window.ReadMarketOpeningSignal(plan);
            }

            internal void LogWaitingReason(PerpetualWaitReason reason, string detail)
            {
                LogWaiting(reason, detail);
            }

            internal bool? ReadExitSignal()
            {
                return window.ReadSingleLegExitSignal(session);
            }

            /// <summary>
            /// True for an active session that uses only the second leg on the same second exchange
            /// as this plan.
            /// </summary>
            internal bool SharesSecondVenue(PerpetualAutoSession active)
            {
                return active.Plan.SecondOnly && active.Plan.Second.Venue.Exchange == plan.Second.Venue.Exchange;
            }
        }

        private sealed class PositionClearScope
        {
            public MainWindow window;
            public string first;
            public string second;

            internal void ShowMessage(string message)
            {
                MessageBox.Show(window, message, "一键清仓");
            }

            internal bool MatchesPair(PriceRowData row)
            {
                // Same A/B order rule as PairBatchStart.MatchesScope.
                return row.MarketExchangeA == first && row.交易所B == second;
            }
        }

        private sealed partial class PositionClearRun
        {
            public string[] exchanges;
            public bool clearingStarted;
            public CancellationToken clearToken;
            public PositionClearScope pair;

            internal bool Touches(PerpetualAutoSession session)
            {
                // A session is affected when either of its legs is on any listed exchange.
                return exchanges.Contains(session.Plan.First.Venue.Exchange)
                    || exchanges.Contains(session.Plan.Second.Venue.Exchange);
            }
        }
    
        private sealed partial class MarketPriceRefresh
        {
            /// <summary>
            /// Prices for this exchange's legs that have no live price: Bitrue by its last trade,
            /// the others by their public rows, where a fresh native book goes before the row's
            /// own book. A failed read gives no prices, so the legs expire as usual.
            /// </summary>
            internal async Task<IReadOnlyDictionary<string, DisplayedMarketPrice>> ReadExchangePricesAsync(string exchange)
            {
                var missing = new MissingLivePriceFilter { exchange = exchange, refresh = this };
                // Both legs of every active row are collected and deduplicated with ordinal
                // comparison, keeping only symbols on this exchange that have no live price.
                var symbols = activeRows.SelectMany(row => new[] { MarketInstrumentA(row), MarketInstrumentB(row) })
                    .Where(missing.Matches).Select(leg => leg.Symbol).ToHashSet(StringComparer.Ordinal);
                var prices = new Dictionary<string, DisplayedMarketPrice>(StringComparer.Ordinal);
                // With nothing missing, an empty map is returned and no network read is made.
                if (symbols.Count == 0)
                    return prices;
                try
                {
                    if (exchange == "Bitrue")
                    {
                        // All symbols are read at once; a symbol with no last price is left out,
                        // so its leg expires.
                        foreach (var (symbol, last, readAt) in await Task.WhenAll(symbols.Select(readBitrueLast)))
                            if (last is { } value)
                                prices[symbol] = new(value, DisplayedPriceSource.LastTrade, 0L,
                                    readAt.AddSeconds(MarketVenuePriceSeconds));
                        return prices;
                    }
                    // One timestamp is used both for the freshness filter and as the projection's
                    // receive time, so the two checks agree.
                    var fresh = new FreshBookFilter { observed = DateTimeOffset.UtcNow };
                    IReadOnlyDictionary<string, MarketBookSnapshot>? books = null;
                    // A venue without a native book reader is priced from its public rows alone.
                    try { books = await ReadMarketVenueBooksAsync(exchange, timeout.Token); }
                    catch (ArgumentException) { }
                    var projection = new BookPriceProjection
                    {
                        nativeBooks = books?.Where(fresh.IsFresh).ToDictionary(item => item.Key, item => item.Value),
                        received = fresh.observed,
                        maximumAge = MarketVenuePriceSeconds,
                        bydfi = exchange == "BYDFi"
                    };
                    // Rows outside the wanted set are ignored; wanted symbols that are absent from
                    // the overview stay unpriced.
                    foreach (var row in await ReadRankedOverviewAsync(exchange, timeout.Token))
                        if (symbols.Contains(row.Symbol))
                            prices[row.Symbol] = projection.ToDisplayedPrice(row);
                }
                catch (Exception ex) when (!timeout.IsCancellationRequested)
                {
                    // Prices filled before the failure are still returned; when the timeout has
                    // fired, the exception reaches the caller instead.
                    Logger.LogInterval($"{exchange} 行情刷新失败：{ex.Message}");
                }
                return prices;
            }
        }
    }
}

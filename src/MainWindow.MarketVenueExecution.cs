/*
 * Handles manual and automated paired perpetual trading for the market-venue rows of the price
 * table, and keeps their live book prices current. A cost preset fills a row's size, thresholds
 * and exit switches from a pair inspection. A manual open or close runs one row at a time, guarded
 * by _marketVenueAction. A batch start turns every tradable row into a plan, and all accepted
 * plans share one equity cache. Book subscriptions follow the active rows: native feeds serve 币安
 * and OKX, and per-exchange streams fill _marketBookStreams, which ReadLiveMarketVenuePrice reads
 * and converts into the displayed price.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using bianokxnenw;

namespace bianokxnew
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The midpoint is 0 when bid is not positive or the book is crossed (ask below bid). For
        /// example, bid 100 and ask 101 give 100.5, while bid 0 or bid 101 with ask 100 give 0. The
        /// result is tagged BookMidpoint with connection 0.
        /// </summary>
        private static DisplayedMarketPrice MarketDisplayedMidpoint(decimal bid, decimal ask) => new(
            bid > 0 && ask >= bid ? (bid + ask) / 2 : 0, DisplayedPriceSource.BookMidpoint, 0, null);

        /// <summary>
        /// The same midpoint from a live feed, tagged with the connection that delivered it.
        /// </summary>
        private static DisplayedMarketPrice MarketDisplayedMidpoint(decimal bid, decimal ask, long connection) =>
            MarketDisplayedMidpoint(bid, ask) with { Source = DisplayedPriceSource.LiveBookMidpoint, Connection = connection };

        /// <summary>
        /// Throws on the first failed check, so row fields change only after every check and the
        /// threshold estimate succeed.
        /// </summary>
        void ApplyMarketVenueFeePreset(PriceRowData row, PerpetualPairInspection inspection, FeeMultipliers ratios)
        {
            // ReadAutoQuoteAge yields null for an invalid setting. The same age bounds the book
            // freshness check here and the threshold estimate below.
            var maximumQuoteAge = ReadAutoQuoteAge()
                ?? throw new InvalidOperationException("请填写有效的盘口有效期。");
            if (!inspection.HasFreshBooks(DateTimeOffset.UtcNow, maximumQuoteAge))
            {
                throw new InvalidOperationException("两腿盘口过期或采样不同步，请等最新盘口后重试。");
            }
            if (!inspection.HasFreshConversion(DateTimeOffset.UtcNow))
            {
                throw new InvalidOperationException("换算汇率过期，无法计算预设。");
            }
            FeeBasedTradeThresholds thresholds;
            // A negative taker fee is treated as not returned by the exchange, and it is rejected
            // before any sizing is done.
            if (inspection.FirstSnapshot.TakerFee < 0 || inspection.SecondSnapshot.TakerFee < 0)
            {
                throw new InvalidOperationException("交易所未返回有效的吃单费率。");
            }
            // Each direction has its own minimum. The larger one is used, so the preset size can
            // open either way: minimums 0.01 and 0.02 give 0.02.
            var firstMinimum = inspection.MinimumOpeningSize(firstLong: true)?.BaseAmount;
            var secondMinimum = inspection.MinimumOpeningSize(firstLong: false)?.BaseAmount;
            if (firstMinimum == null || secondMinimum == null
                || !inspection.FirstSnapshot.OpeningAllowed || !inspection.SecondSnapshot.OpeningAllowed)
            {
                throw new InvalidOperationException("暂时无法计算此组合的可开仓最小币数。");
            }
            var minimumCoins = Math.Max(firstMinimum.Value, secondMinimum.Value);
            var hasSize = !string.IsNullOrWhiteSpace(row.交易量);
            // The default preset is twice the minimum, for example 0.02 → 0.04. When the user
            // typed a size, TryGetPositive overwrites presetCoins with it or the method throws.
            var presetCoins = minimumCoins * 2;
            if (hasSize && !PositionPnl.TryGetPositive(row.交易量, out presetCoins))
            {
                throw new ArgumentException("请输入有效的开仓币数。");
            }
            // Match fits the size to both legs' opening quantity rules and returns null when no
            // common size exists. Rounding can lower the size, so a result below the minimum is
            // rejected too.
            var size = PerpetualPairSizing.Match(presetCoins, inspection.FirstSnapshot.OpeningQuantity,
                inspection.SecondSnapshot.OpeningQuantity);
            if (size == null || size.Value.BaseAmount < minimumCoins)
            {
                throw new ArgumentException("开仓币数不符合两腿下单规则。");
            }
            // Thresholds are estimated for the matched size, not for the raw input.
            if (inspection.EstimateFeeThresholds(size.Value.BaseAmount, ratios,
                    DateTimeOffset.UtcNow, maximumQuoteAge) is { } estimatedThresholds)
            {
                thresholds = estimatedThresholds;
            }
            else
            {
                throw new InvalidOperationException("暂时无法取得两腿最新盘口和有效吃单费率。");
            }
            // Only an empty size field is filled; a size the user typed keeps its text.
            if (!hasSize)
            {
                row.交易量 = FormatTradeInput(size.Value.BaseAmount);
            }
            ApplyFeeThresholds(row, thresholds);
            // The preset sets the close spread to 0 and turns on all three exit conditions.
            row.设平仓价差 = "0";
            row.启用止盈 = row.启用止损 = row.启用价差平仓 = true;
            // The message flags estimated fees when either leg's fee is only an estimate.
            var estimated = inspection.FirstSnapshot.TakerFeeEstimated || inspection.SecondSnapshot.TakerFeeEstimated;
            ReportMarketVenueOperation(row, estimated
                ? "已按估算费率填入成本预设，平仓价差为 0。" : "已填入成本预设，平仓价差为 0。");
        }

        /// <summary>
        /// The shared label shows whichever row reported last, while each row keeps its own
        /// message.
        /// </summary>
        void ReportMarketVenueOperation(PriceRowData row, string message)
        {
            row.MarketOperationStatus = message;
            lblSymbolSaveStatus.Text = message;
        }
        /// <summary>
        /// A null firstLong means close; the direction then comes from the actual positions.
        /// </summary>
        async Task ExecuteMarketVenueRowAsync(PriceRowData row, bool? firstLong)
        {
            var closing = firstLong == null;
            // Manual trading is refused while any running automatic session uses this row.
            if (_multiPairSessions.Any(new MarketRowAction { row = row }.UsesRow))
            {
                ReportMarketVenueOperation(row, "请先停止使用此合约的自动组合，再手动操作。");
                return;
            }
            // Only one manual action can run in the window at a time. _marketVenueAction serves as
            // that lock.
            if (_marketVenueAction != null
                || !CanStartMultiPair(closing, true, row.允许交易,
                    message => ReportMarketVenueOperation(row, message), false))
            {
                return;
            }
            // Both flags are set before the try, so the finally block always clears them, even on
            // an early return.
            _marketVenueAction = row;
            _multiPairManualWorking = true;
            try
            {
                var (first, second) = ReadMarketVenueLegs(row);
                decimal size = 0;
                // Size only matters for opening; a close passes 0.
                if (!closing && !PositionPnl.TryGetPositive(row.交易量, out size))
                {
                    throw new ArgumentException("开仓币数须填正数。");
                }
                decimal spread = 0;
                if (closing)
                {
                    // Any decimal is accepted here, including 0 and negative values.
                    if (!decimal.TryParse(row.设平仓价差, out spread))
                    {
                        throw new ArgumentException("请填写有效的平仓价差。");
                    }
                    // The inspection gets its own 12-second limit, separate from the 45-second
                    // execution limit below.
                    using var inspectionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    var inspection = await PerpetualPairExecution.InspectAsync(first, second, inspectionTimeout.Token);
                    firstLong = ReadMarketCloseDirection(inspection);
                }
                // Not null here: the caller supplied it for an open, or the close branch just set
                // it.
                var direction = firstLong!.Value;
                // Only closing asks for confirmation. Returning from inside the try still releases
                // the lock in finally.
                if (closing && MessageBox.Show(this, $"{first.Instrument} / {second.Instrument}\n" +
                        $"价差阈值 {FormatTradeInput(spread)}。确认平仓？", "行情监控配对平仓",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                // The predicate passed in stays true only while this row is still the active
                // action.
                var result = closing
                    ? await _perpetualExecution.ExecuteAsync(first, second, direction, closing, size, spread,
                        timeout.Token, () => _marketVenueAction == row)
                    : await _perpetualExecution.OpenManuallyAsync(first, second, direction, size,
                        timeout.Token, () => _marketVenueAction == row);
                ShowPairExecution(first, second, closing, result, automated: false);
                UpdateMarketVenuePosition(row, closing, direction, result);
                ReportMarketVenueOperation(row, result.Message);
            }
            catch (Exception exception)
            {
                // Any failure, including a timeout cancellation, is reported on the row instead of
                // escaping.
                ReportMarketVenueOperation(row, $"配对操作中止：{exception.Message}");
            }
            finally
            {
                _multiPairManualWorking = false;
                _marketVenueAction = null;
                // Pending credential edits are saved only after the action lock is released.
                if (_editedVenueCredentials.Count > 0)
                {
                    QueueSettingsSave();
                }
            }
        }

        /// <summary>
        /// Returns true when the first leg holds only longs and the second only shorts, and false
        /// for the mirror case. Unit counts need not match: long 5 against short 3 still returns
        /// true. Flat legs, legs with both sides, or same-side legs throw.
        /// </summary>
        static bool ReadMarketCloseDirection(PerpetualPairInspection inspection)
        {
            var first = inspection.FirstSnapshot;
            var second = inspection.SecondSnapshot;
            if (first.LongOrderUnits > 0 && first.ShortOrderUnits == 0 && second.LongOrderUnits == 0 && second.ShortOrderUnits > 0)
            {
                return true;
            }
            if (first.LongOrderUnits == 0 && first.ShortOrderUnits > 0 && second.LongOrderUnits > 0 && second.ShortOrderUnits == 0)
            {
                return false;
            }
            throw new InvalidOperationException("两腿没有单一且相反的实际持仓，请先核对仓位。");
        }

        /// <summary>
        /// In the filled state, "多" and "空" describe the first leg's direction.
        /// </summary>
        static void UpdateMarketVenuePosition(PriceRowData row, bool closing, bool direction, PairExecutionResult result)
        {
            if (result.State == PairExecutionState.Completed)
            {
                // Only a full fill, opening or closing, sets a definite state; partial results are marked
                // for checking and other states leave the row as it was.
                row.持仓状态 = closing ? "无" : direction ? "多" : "空";
            }
            if (result.State == PairExecutionState.NeedsReview)
            {
                row.持仓状态 = "待核对";
            }
        }
        /// <summary>
        /// Validation and confirmation run under _startingMultiPair. Session start happens
        /// afterwards, outside that flag.
        /// </summary>
        async Task StartMarketVenueBatchAsync(PositionPairTarget scope)
        {
            if (!CanStartMultiPair(false, true, true, message => ReportAutoTradeStatus(message), false))
            {
                return;
            }
            // Uncommitted cell edits would otherwise be missed when row values are read.
            if (!CommitPriceEdits())
            {
                ReportAutoTradeStatus("启动失败：表格编辑尚未完成。");
                return;
            }
            if (!TryReadAccountLossLimits(out var accountLossLimits, reportError: true))
            {
                ReportAutoTradeStatus("启动失败：" + lblAccountLoss.Text);
                return;
            }
            TimeSpan bookMaximumAge;
            if (ReadAutoQuoteAge() is { } configuredAge)
            {
                bookMaximumAge = configuredAge;
            }
            else
            {
                ReportAutoTradeStatus("启动失败：盘口有效期请输入 0.001 到 3600 秒。");
                return;
            }
            // Rows without 允许交易 are not counted in the started or skipped totals.
            var rows = _venueMarketRows.Where(row => row.允许交易).ToArray();
            if (rows.Length == 0)
            {
                ReportAutoTradeStatus("启动失败：当前 A、B 平台组合没有勾选「允许交易」的品种。");
                return;
            }
            var plans = new List<(PriceRowData Row, PerpetualAutoPlan Plan)>();
            // Reset in finally, so every early return inside the try clears it.
            _startingMultiPair = true;
            try
            {
                foreach (var row in rows)
                {
                    // A row busy with a preset or manual action is skipped rather than doubled up.
                    if (_marketVenueAction == row)
                    {
                        ReportAutoTradeStatus("此品种正在执行预设或手动操作，本次跳过。", row);
                        continue;
                    }
                    // Each row's failure is reported on that row, and the loop moves on to the
                    // rest.
                    try
                    {
                        var (thresholdA, thresholdB, thresholdC, exitRules) = ReadMarketAutoParameters(row);
                        var (first, second) = ReadMarketVenueLegs(row);
                        EnsureLegacyLegsAvailable(first, second);
                        // Both legs must implement IPerpetualEquityVenue; the equity cache below
                        // is built from these plans.
                        if (first.Venue is not IPerpetualEquityVenue || second.Venue is not IPerpetualEquityVenue)
                        {
                            throw new InvalidOperationException("两腿须支持账户净值查询。");
                        }
                        // The interval is at least 3 seconds: a setting of 1 becomes 3, and 5
                        // stays 5.
                        var plan = new PerpetualAutoPlan(first, second, true, thresholdA, thresholdB,
                            thresholdC, accountLossLimits, TimeSpan.FromSeconds((double)Math.Max(3, gvar.操作间隔秒)))
                        {
                            ExitRules = exitRules,
                            BothDirections = true,
                            BookMaximumAge = bookMaximumAge
                        };
                        // Overlap is checked against running sessions and against plans accepted
                        // earlier in this loop. Of two rows sharing a contract, the first wins and
                        // the second is reported.
                        if (_multiPairSessions.Any(session => session.Plan.Overlaps(plan))
                            || plans.Any(existing => existing.Plan.Overlaps(plan)))
                        {
                            throw new InvalidOperationException("此组合与其他自动组合共用合约。");
                        }
                        plans.Add((row, plan));
                    }
                    catch (Exception exception)
                    {
                        ReportAutoTradeStatus($"此品种启动失败：{exception.Message}", row);
                    }
                }
                if (plans.Count == 0)
                {
                    ReportAutoTradeStatus("启动失败：当前组合没有可启动的品种，请查看各行日志。");
                    return;
                }
                // The skipped count includes every allowed row that failed validation: 5 rows with
                // 3 plans reports 2 skipped.
                var existingSummary = $"{scope.First.Exchange} / {scope.Second.Exchange} · " +
                    $"启动 {plans.Count} 个品种，跳过 {rows.Length - plans.Count} 个。";
                var confirmation = $"{existingSummary}\n" +
                    "每个品种同时监测 A 多 B 空和 B 多 A 空，按本行价差与预设条件开平仓。\n确认启动实盘自动交易？";
                if (MessageBox.Show(this, confirmation, "启动自动交易", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    ReportAutoTradeStatus("批量启动已取消。");
                    return;
                }
                // Checked again after the modal dialog, because loss protection or authorization
                // may have changed while it was open.
                if (_accountLossTripped || !EnsureAuthorized())
                {
                    ReportAutoTradeStatus("启动失败：总净值保护或授权状态已变化。");
                    return;
                }
                ReportAutoTradeStatus(existingSummary);
            }
            finally
            {
                _startingMultiPair = false;
            }
            // Filtered again, because a row unticked while the dialog was open must not start.
            var startablePlans = plans.Where(row => row.Row.允许交易).ToArray();
            if (startablePlans.Length == 0)
            {
                return;
            }
            // The cache stops when the global market-venue stop fires, and also once every start
            // task has completed.
            using var equityLifetime = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
            // One cache, created from the first plan, is handed to every session in the batch.
            var sharedEquity = new PerpetualAutoEquityCache(startablePlans[0].Plan, equityLifetime.Token);
            try
            {
                var waitingLog = new PerpetualAutoBatchWaitingLog();
                await Task.WhenAll(startablePlans.Select(item => StartMultiPairAutoAsync(item.Plan,
                    true, item.Row, useLatestSelection: false, sharedEquity: sharedEquity,
                    waitingLog: waitingLog)));
            }
            finally
            {
                equityLifetime.Cancel();
            }
        }

        /// <summary>
        /// Runs one row's plan as its own session. With checkRow the row must still allow trading
        /// and still be listed; with useLatestSelection it must also still belong to the A and B
        /// exchanges selected now.
        /// </summary>
        Task StartMultiPairAutoAsync(PerpetualAutoPlan plan, bool checkRow, PriceRowData row,
            bool useLatestSelection, PerpetualAutoEquityCache sharedEquity, PerpetualAutoBatchWaitingLog waitingLog)
        {
            // The toolbar pair is read now, so the useLatestSelection check compares against the
            // current selection.
            var start = new PairBatchStart
            {
                window = this, scope = ReadMarketToolbarPair(), sharedEquity = sharedEquity, waitingLog = waitingLog
            };
            // && binds tighter than ||, so either failed check alone reports a failure and skips
            // the start.
            if (checkRow && !start.IsStillTradable((row, plan))
                || useLatestSelection && (start.scope is null || !start.MatchesScope(row)))
            {
                start.ReportStartFailure($"{row.MarketContractA} / {row.MarketContractB} 已不在当前可交易的组合中。");
                return Task.CompletedTask;
            }
            return start.RunAsync((row, plan));
        }

        static (decimal Size, decimal Enter, decimal Close, PerpetualExitRules ExitRules)
            ReadMarketAutoParameters(PriceRowData row)
        {
            // Returns null when the exit is disabled and a positive amount when it is enabled. An
            // enabled exit with a bad amount throws.
            decimal? ReadExit(bool enabled, string input, string label)
            {
                if (!enabled)
                {
                    return null;
                }
                if (PositionPnl.TryGetPositive(input, out var value))
                {
                    return value;
                }
                throw new ArgumentException($"已启用{label}，请填写大于 0 的 USDT 金额。");
            }
            if (!PositionPnl.TryGetPositive(row.交易量, out var size))
            {
                throw new ArgumentException("请填写大于 0 的开仓币数，或先完成本行成本预设。");
            }
            if (!decimal.TryParse(row.设开仓价差, out var enter) || enter < 0)
            {
                throw new ArgumentException("请填写大于或等于 0 的开仓价差，或先完成本行成本预设。");
            }
            // A bad close spread only matters when the spread exit is enabled; otherwise TryParse
            // leaves close at 0.
            if (!decimal.TryParse(row.设平仓价差, out var close) && row.启用价差平仓)
            {
                throw new ArgumentException("请填写有效的平仓价差。");
            }
            var exitRules = new PerpetualExitRules(row.启用价差平仓,
                ReadExit(row.启用止盈, row.止盈金额, "止盈"),
                ReadExit(row.启用止损, row.止损金额, "止损"));
            // The plan is rejected whenever these exit rules report IsValid as false.
            if (!exitRules.IsValid)
            {
                throw new ArgumentException("请至少启用一种平仓条件。");
            }
            return (size, enter, close, exitRules);
        }

        /// <summary>
        /// Acts only on the selected row and stops just that row's session.
        /// </summary>
        void StopMarketVenueAuto_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedVenueMarketRow() is not PriceRowData row)
            {
                return;
            }
            if (FindMarketVenueSession(row) is PerpetualAutoSession session)
            {
                session.Stop();
            }
            else
            {
                ReportMarketVenueOperation(row, "此行暂无运行中的自动组合。");
            }
        }
        /// <summary>
        /// Builds the distinct instrument set from the active rows plus single-leg quote
        /// instruments. The native 币安 and OKX subscriptions are requested again on every refresh.
        /// </summary>
        void RefreshMarketVenueSubscriptions()
        {
            if (_marketVenueStop.IsCancellationRequested)
            {
                return;
            }
            var instruments = ReadActiveMarketVenueRows()
                .SelectMany(row => new[] { MarketInstrumentA(row), MarketInstrumentB(row) })
                .Concat(SingleLegQuoteInstruments())
                .Distinct()
                .ToArray();
            foreach (var instrument in instruments)
            {
                if (instrument.Exchange == "币安")
                {
                    ibinance.SubscribePriceAsync(instrument.Symbol);
                }
                if (instrument.Exchange == "OKX")
                {
                    iokx.SubscribeBestBookAsync(instrument.Symbol);
                }
            }
            foreach (var (exchange, subscription) in _marketBookStreams)
            {
                // The ordinal sort keeps the comparison stable, because the stored list was saved
                // already sorted.
                var symbols = instruments.Where(leg => leg.Exchange == exchange)
                    .Select(leg => leg.Symbol).Order(StringComparer.Ordinal).ToArray();
                if (symbols.SequenceEqual(subscription.Symbols))
                {
                    continue;
                }
                subscription.Symbols = symbols;
                // The old stream is cancelled before a fresh dictionary replaces Books. The old
                // loop therefore clears only its own dictionary when it exits.
                subscription.Stop?.Cancel();
                subscription.Stop?.Dispose();
                subscription.Books = new();
                // With no symbols, Stop stays null and no stream runs for that exchange.
                subscription.Stop = symbols.Length == 0
                    ? null : CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
                if (subscription.Stop is { Token: var token } stop)
                {
                    // The local copy pins this dictionary to the new task, even if
                    // subscription.Books is replaced later.
                    var books = subscription.Books;
                    _ = Task.Run(() => RunMarketBookStreamAsync(exchange, symbols,
                        books, subscription.Read, token));
                }
            }
        }

        /// <summary>
        /// With no toolbar pair, the result is empty. Retired venues are always excluded. A legacy
        /// selection keeps every other row, while a normal one keeps only rows matching A and B.
        /// </summary>
        IEnumerable<PriceRowData> ReadActiveMarketVenueRows()
        {
            if (ReadMarketToolbarPair() is not { } toolbar)
            {
                return Array.Empty<PriceRowData>();
            }
            var legacy = IsLegacyMarketSelection(toolbar.First.Exchange, toolbar.Second.Exchange);
            return _venueMarketRows.Where(row => !RankedMarketVenues.IsRetired(row.MarketExchangeA)
                && !RankedMarketVenues.IsRetired(row.交易所B)
                && (legacy || (row.MarketExchangeA == toolbar.First.Exchange
                && row.交易所B == toolbar.Second.Exchange)));
        }

        /// <summary>
        /// Only symbols that the overview marks CanPair are read, and the method throws when none
        /// remain.
        /// </summary>
        static async Task ReadExtendedMonitorBooksAsync(string[] symbols,
            Action<string, MarketBookSnapshot> publish, CancellationToken token)
        {
            var available = (await ReadRankedOverviewAsync("Extended", token)).Where(row => row.CanPair)
                .Select(row => row.Symbol).ToHashSet(StringComparer.Ordinal);
            var requested = symbols.Where(available.Contains).ToArray();
            if (requested.Length == 0)
            {
                throw new InvalidDataException("Extended 所选合约没有可用的连续撮合盘口。");
            }
            await LinearMarketBookStream.ReadExtendedAsync(requested, publish, token);
        }

        /// <summary>
        /// Each pass reconnects with a fresh connection id, taken from the shared counter with
        /// Interlocked so concurrent streams never reuse an id.
        /// </summary>
        async Task RunMarketBookStreamAsync(string exchange, string[] symbols,
            ConcurrentDictionary<string, MarketStreamQuote> books,
            Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task> read,
            CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var connection = Interlocked.Increment(ref _marketBookConnection);
                    var streaming = true;
                    try
                    {
                        await read(symbols, (symbol, book) =>
                        {
                            MarketBookSnapshot? previousSnapshot;
                            // The callback checks streaming under the same lock that finally uses
                            // to clear the books. A late push from a finished read therefore
                            // cannot refill the cleared dictionary.
                            lock (books)
                            {
                                if (!streaming || token.IsCancellationRequested)
                                {
                                    return;
                                }
                                previousSnapshot = books.GetValueOrDefault(symbol)?.Snapshot;
                                // An out-of-order push older than the stored snapshot is dropped.
                                if (previousSnapshot != null
                                    && previousSnapshot.ObservedAt > book.ObservedAt)
                                {
                                    return;
                                }
                                books[symbol] = new(book, connection);
                            }
                            // OnBookPushed fires only when the book differs or more than 2 seconds
                            // passed. An identical book 1.5 seconds later is stored silently.
                            if (previousSnapshot == null
                                || previousSnapshot.Book != book.Book
                                || book.ObservedAt - previousSnapshot.ObservedAt
                                    > TimeSpan.FromSeconds(2))
                            {
                                OnBookPushed(symbol);
                            }
                        }, token);
                    }
                    catch (Exception exception) when (!token.IsCancellationRequested)
                    {
                        Logger.LogInterval($"{exchange} 盘口连接中断，准备重连：{exception.Message}");
                    }
                    finally
                    {
                        string[] closed;
                        lock (books)
                        {
                            streaming = false;
                            closed = books.Keys.ToArray();
                            books.Clear();
                        }
                        // Dropped symbols are announced so their prices refresh, unless the global
                        // stop is already in progress.
                        if (!_marketVenueStop.IsCancellationRequested)
                        {
                            foreach (var symbol in closed)
                            {
                                OnBookPushed(symbol);
                            }
                        }
                    }
                    // Reconnects after 2 seconds. Cancelling during the wait throws and is
                    // swallowed by the outer catch.
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
            }
        }

        DisplayedMarketPrice? ReadLiveMarketVenuePrice(PerpetualInstrument instrument, DateTimeOffset now)
        {
            // A stamp counts as current from 5 seconds before now to 2 seconds after. With now at
            // 100 s, 96 and 102 pass, while 94 and 103 fail.
            bool IsCurrent(DateTimeOffset stamp, DateTimeOffset m) => stamp >= m.AddSeconds(-5) && stamp <= m.AddSeconds(2);

            // The native 币安 or OKX feed is preferred; the stream book is used only when it has
            // nothing current.
            var native = instrument.Exchange switch
            {
                "币安" => ibinance.GetPrice(instrument.Symbol) is { } price && IsCurrent(
                    price.ReceivedAt, now) ? MarketDisplayedMidpoint(price.Bid, price.Ask, price.Connection)
                    : (DisplayedMarketPrice?)null,
                "OKX" => iokx.GetBook(instrument.Symbol) is { } book && IsCurrent(
                    book.ReceivedAt, now) ? MarketDisplayedMidpoint(book.Bid, book.Ask, book.Connection)
                    : (DisplayedMarketPrice?)null,
                _ => null
            };
            var displayed = native ?? (ReadSubscribedMarketQuote(instrument) is
                { Snapshot: var snapshot } quote && IsCurrent(snapshot.ObservedAt, now)
                ? MarketDisplayedMidpoint(snapshot.Book.Bid, snapshot.Book.Ask, quote.Connection)
                : null);
            if (displayed is not { } nativePrice)
            {
                return null;
            }
            // A zero midpoint marks an unusable book and is returned without needing a rate.
            if (nativePrice.Value == 0)
            {
                return nativePrice;
            }
            // A missing or stale rate hides the price rather than showing it unconverted.
            if (ReadMarketQuoteRate(instrument, now) is not { } conversion)
            {
                return null;
            }
            // The native midpoint is scaled by the rate's midpoint: 100 × 1.0002 gives 100.02.
            return nativePrice with
            {
                Value = nativePrice.Value * conversion.Midpoint
            };
        }

        /// <summary>
        /// USDT needs no lookup. Any other asset needs a cached rate whose Asset matches and which
        /// is fresh at now.
        /// </summary>
        PerpetualQuoteConversion? ReadMarketQuoteRate(PerpetualInstrument instrument, DateTimeOffset now)
        {
            var asset = RankedMarketVenues.QuoteAsset(instrument);
            if (asset == "USDT")
            {
                return PerpetualQuoteConversion.Usdt;
            }
            return _marketQuoteRates.GetValueOrDefault(asset) is { Asset: var resolvedAsset } rate
                && resolvedAsset == asset && rate.IsFresh(now) ? rate : null;
        }

        /// <summary>
        /// Null when the exchange has no stream subscription or the symbol has no book yet.
        /// </summary>
        MarketStreamQuote? ReadSubscribedMarketQuote(PerpetualInstrument instrument)
            => _marketBookStreams.GetValueOrDefault(instrument.Exchange)
                is { Books: var books }
                ? books.GetValueOrDefault(instrument.Symbol) : null;
    }
}

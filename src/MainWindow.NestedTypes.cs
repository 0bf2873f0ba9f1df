/*
 * Holds the MainWindow helper objects that carry captured state into lambdas and async work: a
 * single-contract trade-history read, price-row pair filtering, per-leg position queries and their
 * display refresh, credential edit tracking, settings-file rewriting and a per-venue market scan.
 * The history read and the venue scan are written as explicit async state machines that keep their
 * locals and pending awaiters in struct fields between resumptions. PositionPairDisplay awaits
 * PositionPairQuery.ReadLegAsync for each leg and writes the combined text only while that query
 * is still the window's current one. SettingsUpdate first collects validated form values, then
 * ApplyTo merges them into the existing config lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

using System.Windows.Controls;

namespace bianokxnew
{
    public partial class MainWindow
    {
        /// <summary>
        /// What a single-contract history read captures from ReadPerpetualLegHistoryAsync.
        /// </summary>
        private sealed class LegHistoryScope
        {
            /// <summary>
            /// Window whose account reader the history read calls.
            /// </summary>
            public MainWindow window;
            /// <summary>
            /// Bounds of the history window, passed unchanged as the from and to arguments of the
            /// trade-history call.
            /// </summary>
            public System.DateTimeOffset from;
            public System.DateTimeOffset to;
            /// <summary>
            /// Its Token is what the history call observes, so cancelling this source stops the
            /// read.
            /// </summary>
            public System.Threading.CancellationTokenSource timeout;
        }

        /// <summary>
        /// The CoinUp.io single-contract history read; complete stays true for every other venue.
        /// </summary>
        private sealed partial class CoinupHistoryRead
        {
            /// <summary>
            /// Shared scope that supplies the window, the time range and the cancellation token.
            /// </summary>
            public LegHistoryScope historyScope;
            /// <summary>
            /// Only this leg's Symbol is sent to the history call.
            /// </summary>
            public PerpetualInstrument leg;
            /// <summary>
            /// Set to false only when a finished read reports that paging stopped early. A read
            /// that throws leaves the previous value in place.
            /// </summary>
            public bool complete = true;

            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(CoinupHistoryStateMachine))]
            internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TradeFill>> ReadCoinupTradeHistoryAsync()
            {
                // The machine starts as a default struct in state -1. builder.Start runs MoveNext
                // synchronously up to the first await that isn't already finished, so the returned
                // Task may already be complete.
                CoinupHistoryStateMachine stateMachine = default(CoinupHistoryStateMachine);
                stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Collections.Generic.IReadOnlyList<TradeFill>>.Create();
                stateMachine.read = this;
                stateMachine.machineState = -1;
                stateMachine.builder.Start(ref stateMachine);
                return stateMachine.builder.Task;
            }

            internal partial struct CoinupHistoryStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
            {
                /// <summary>
                /// -1 while running or before the first step, 0 while suspended on the history
                /// call, and -2 once the Task holds a result or an exception.
                /// </summary>
                public int machineState;

                public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Collections.Generic.IReadOnlyList<TradeFill>> builder;

                public CoinupHistoryRead read;

                /// <summary>
                /// Holds the pending awaiter across the suspension so that the resumed MoveNext can
                /// read its result.
                /// </summary>
                private System.Runtime.CompilerServices.TaskAwaiter<System.ValueTuple<System.Collections.Generic.IReadOnlyList<TradeFill>, bool>> historyAwaiter;

                void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
                {
                    int state = machineState;
                    CoinupHistoryRead scope = read;
                    System.Collections.Generic.IReadOnlyList<TradeFill> result;
                    try
                    {
                        System.Runtime.CompilerServices.TaskAwaiter<System.ValueTuple<System.Collections.Generic.IReadOnlyList<TradeFill>, bool>> awaiter;
                        // Any state other than 0 means a first entry, which issues the history
                        // request. State 0 means a resume after the awaited call finished.
                        if (state != 0)
                        {
                            awaiter = scope.historyScope.window.ReadCoinupAccount().ReadTradeHistoryAsync(scope.leg.Symbol, scope.historyScope.from, scope.historyScope.to, scope.historyScope.timeout.Token).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // The state is set and the awaiter stored before scheduling,
                                // because the continuation may run MoveNext again on another
                                // thread as soon as it is registered.
                                machineState = 0;
                                historyAwaiter = awaiter;
                                builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = historyAwaiter;
                            // Cleared so the machine no longer references the finished task. The
                            // state returns to -1 while the remaining steps run.
                            historyAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<System.ValueTuple<System.Collections.Generic.IReadOnlyList<TradeFill>, bool>>);
                            machineState = -1;
                        }
                        // GetResult rethrows any failure or cancellation from the history call,
                        // and the catch below passes it to the builder, which ends the Task
                        // faulted or canceled.
                        System.ValueTuple<System.Collections.Generic.IReadOnlyList<TradeFill>, bool> result2 = awaiter.GetResult();
                        // The second tuple item reports that paging stopped early, so the read is
                        // complete only without it; this is stored on the shared scope before the
                        // fill list is returned.
                        scope.complete = !result2.Item2;
                        result = result2.Item1;
                    }
                    catch (System.Exception exception)
                    {
                        machineState = -2;
                        builder.SetException(exception);
                        return;
                    }
                    machineState = -2;
                    builder.SetResult(result);
                }

                [System.Diagnostics.DebuggerHidden]
                void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                {
                    // Forwards to the builder, which keeps the boxed copy of this struct used for
                    // later resumptions.
                    builder.SetStateMachine(stateMachine);
                }
            }
        }

        /// <summary>
        /// Captures a venue pair and the previously selected row, so one instance can both filter
        /// price rows and find the prior selection among combo-box items.
        /// </summary>
        private sealed class PriceRowPairFilter
        {
            public string first;

            public string second;

            public PriceRowData previous;

            public System.Func<PriceRowData, bool> pairFilter;

            public PriceRowPairFilter()
            {
            }

            internal bool MatchesPair(PriceRowData row)
            {
                // Exchange names are compared with ordinal string equality, and rows missing
                // either coin name are excluded. For example, with first "X" and second "Y", a row
                // with MarketExchangeA "X", 交易所B "Y" and both coins filled is kept, but it is
                // dropped if 币种B is empty.
                if (row.MarketExchangeA == first && row.交易所B == second && row.币种A.Length > 0)
                {
                    return row.币种B.Length > 0;
                }
                return false;
            }

            internal bool IsPreviousItem(ComboBoxItem item)
            {
                if (previous != null)
                {
                    // Tag and previous compare as object references, so only the same PriceRowData
                    // instance matches, not an equal copy.
                    return item.Tag == previous;
                }
                return false;
            }
        }

        private sealed class PositionPairQuery
        {
            public MainWindow window;

            /// <summary>
            /// Shared by both legs. PositionPairDisplay also compares it with the window's
            /// _positionPairQuery to recognise the current query.
            /// </summary>
            public System.Threading.CancellationTokenSource timeout;

            public bool all;

            public PositionPairTarget target;

            public PositionPairTarget[] pairs;

            public PositionPairQuery()
            {
            }

            /// <summary>
            /// Returns a PositionLegResult instead of throwing: unsupported venues, timeouts and
            /// other errors become a null position list with a message. With all false it reads
            /// only the given instrument. With all true it makes one account-wide call where
            /// HasBulkPositions allows, and otherwise queries each distinct symbol in turn.
            /// </summary>
            internal async System.Threading.Tasks.Task<PositionLegResult> ReadLegAsync(PerpetualInstrument instrument, System.Collections.Generic.IEnumerable<string> symbols)
            {
                try
                {
                    if (!RankedMarketVenues.CanReadPositions(instrument.Exchange))
                    {
                        return new PositionLegResult(null, RankedMarketVenues.Note(instrument.Exchange) ?? "当前不支持查询持仓。");
                    }
                    if (!all)
                    {
                        // WaitAsync with the same token ends the await on timeout even if the read
                        // itself ignores the token.
                        VenuePositionDisplay[] positions = await window.ReadInstrumentPositionsAsync(instrument, timeout.Token).WaitAsync(timeout.Token);
                        return new PositionLegResult(positions.Select(position => new VenueContractPosition(instrument.Symbol, position)).ToArray());
                    }
                    if (HasBulkPositions(instrument.Exchange))
                    {
                        VenueContractPosition[] accountPositions = await window.ReadAccountPositionsAsync(instrument.Exchange, timeout.Token).WaitAsync(timeout.Token);
                        return new PositionLegResult(accountPositions);
                    }
                    System.Collections.Generic.List<VenueContractPosition> found = new System.Collections.Generic.List<VenueContractPosition>();
                    System.Collections.Generic.List<string> failed = new System.Collections.Generic.List<string>();
                    // Symbols are deduplicated case-insensitively, so "abc" and "ABC" are queried
                    // once and the first spelling is kept.
                    string[] distinctSymbols = symbols.Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
                    if (distinctSymbols.Length == 0)
                    {
                        return new PositionLegResult(null, "行情监控中没有配置可查询的合约。");
                    }
                    foreach (string symbol in distinctSymbols)
                    {
                        // After the timeout fires, the remaining symbols are marked failed without
                        // issuing requests.
                        if (timeout.IsCancellationRequested)
                        {
                            failed.Add(symbol);
                            continue;
                        }
                        try
                        {
                            VenuePositionDisplay[] positions = await window.ReadInstrumentPositionsAsync(new PerpetualInstrument(instrument.Exchange, symbol), timeout.Token).WaitAsync(timeout.Token);
                            found.AddRange(positions.Select(position => new VenueContractPosition(symbol, position)));
                        }
                        catch (System.Exception)
                        {
                            failed.Add(symbol);
                        }
                    }
                    // The note always states that the list covers only the monitored symbols. A
                    // failure count and the failed names are appended when any query failed.
                    string text = "仅显示行情监控中的品种。";
                    if (failed.Count > 0)
                    {
                        text += $" {failed.Count} 个品种查询失败：{string.Join("、", failed)}";
                    }
                    // The list is null only when every symbol failed. For example, 3 symbols with
                    // 1 failure give the other 2 symbols' positions, a note naming the failed one,
                    // and a case-insensitive set holding that symbol.
                    return new PositionLegResult(failed.Count == distinctSymbols.Length ? null : found.ToArray(), text, failed.ToHashSet(System.StringComparer.OrdinalIgnoreCase));
                }
                catch (System.OperationCanceledException)
                {
                    // Reached from the single-instrument and bulk paths, because the per-symbol
                    // loop catches its own cancellations.
                    return new PositionLegResult(null, "查询超时或已取消。");
                }
                catch (System.Exception ex)
                {
                    return new PositionLegResult(null, "查询失败。" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps the latest result for each leg, so whichever leg finishes second can render both.
        /// </summary>
        private sealed class PositionPairDisplay
        {
            public PositionLegResult first;

            public PositionLegResult second;

            public PositionPairQuery query;

            internal async System.Threading.Tasks.Task RefreshLegAsync(PerpetualInstrument instrument, System.Collections.Generic.IEnumerable<string> symbols, bool isFirst)
            {
                PositionLegResult result = await query.ReadLegAsync(instrument, symbols);
                // The result is dropped if the window is stopping, the positions tab is no longer
                // selected, or a newer query has replaced _positionPairQuery. This keeps a slow,
                // stale query from overwriting newer text.
                if (!query.window._marketVenueStop.IsCancellationRequested && query.window.positionsTab.IsSelected && query.window._positionPairQuery == query.timeout)
                {
                    if (isFirst)
                    {
                        first = result;
                    }
                    else
                    {
                        second = result;
                    }
                    // Both legs are redrawn every time, so a leg that hasn't finished is passed as
                    // its current field, which is null until its result arrives.
                    query.window.txtSelectedPositionA.Text = DescribeLeg(first);
                    query.window.txtSelectedPositionB.Text = DescribeLeg(second);
                    query.window.txtCombinedPositions.Text = (query.all ? DescribeAllPositions(query.target, query.pairs, first, second) : DescribeSpecificPositions(query.target, first, second));
                }
            }
        }

        /// <summary>
        /// Binds one venue name to change handlers. Both handlers mark that same venue, so editing
        /// either credential field flags the venue as changed.
        /// </summary>
        private sealed class CredentialEditScope
        {
            public string venue;
            public MainWindow window;
            public Action primaryChanged;
            public Action secondaryChanged;

            public CredentialEditScope()
            {
            }

            internal void OnPrimaryChanged()
            {
                window.MarkCredentialChanged(venue);
            }

            internal void OnSecondaryChanged()
            {
                window.MarkCredentialChanged(venue);
            }
        }

        private sealed class SettingsUpdate
        {
            /// <summary>
            /// Maps each setting key to its new text. Keys present here replace the matching
            /// existing lines.
            /// </summary>
            public Dictionary<string, string> values;

            /// <summary>
            /// When set, fee multiplier lines are added through WithFeeMultiplierSettings.
            /// </summary>
            public FeeMultipliers? ratios;

            /// <summary>
            /// The loss limits are written only when this is true.
            /// </summary>
            public bool validLoss;

            public AccountLossLimits limits;

            public Func<string, bool> keepLineFilter;

            public SettingsUpdate()
            {
            }

            internal System.Collections.Generic.IEnumerable<string> ApplyTo(System.Collections.Generic.IEnumerable<string> lines)
            {
                // The query is lazy: KeepsLine reads values only when the result is enumerated, so
                // changes made to values before then still take effect. Kept old lines come first,
                // followed by one key=value line per entry. For example, lines "a=1","b=2" with
                // values {b:"3"} give "a=1","b=3". Both delegates are cached on first use.
                System.Collections.Generic.IEnumerable<string> enumerable = lines.Where(keepLineFilter ?? (keepLineFilter = KeepsLine)).Concat(values.Select(SettingLine.CachedToConfigLine ?? (SettingLine.CachedToConfigLine = SettingLine.Instance.ToConfigLine)));
                FeeMultipliers? feeMultipliers = ratios;
                if (feeMultipliers.HasValue)
                {
                    // Applied to the merged sequence, after the plain values.
                    enumerable = WithFeeMultiplierSettings(enumerable, feeMultipliers.GetValueOrDefault());
                }
                if (validLoss)
                {
                    System.Collections.Generic.IEnumerable<string> lines2 = enumerable;
                    AccountLossLimits limits = this.limits;
                    return WithAccountLossSettings(lines2, limits);
                }
                return enumerable;
            }

            internal bool KeepsLine(string line)
            {
                // The key is the trimmed text before the first '=', and lines without '=' are
                // always kept. For example, " fee = 2" is dropped when values contains "fee".
                int num = line.IndexOf('=');
                if (num >= 0)
                {
                    return !values.ContainsKey(line.Substring(0, num).Trim());
                }
                return true;
            }

            internal void SetAllOrNone(params (string Key, System.Windows.Controls.TextBox Input)[] fields)
            {
                System.ValueTuple<string, string>[] array = fields.Select(field=> (field.Key, field.Input.Text.Trim())).ToArray();
                // Each input is trimmed, and values are written only when all fields are filled or
                // all are empty. A mixed set, such as a key entered without its partner field,
                // changes nothing. An all-empty set writes empty strings for every key.
                if (array.All(field=>field.Item2.Length > 0) || array.All(field=>field.Item2.Length == 0))
                {
                    System.ValueTuple<string, string>[] array2 = array;
                    for (int i = 0; i < array2.Length; i++)
                    {
                        System.ValueTuple<string, string> field = array2[i];
                        values[field.Item1] = field.Item2;
                    }
                }
            }

            internal void SetPositive(string key, System.Windows.Controls.TextBox input, bool allowZero = false)
            {
                // Parsing uses the current culture. Text that doesn't parse, negative numbers, and
                // zero (unless allowZero is set) are skipped, which leaves any existing value. The
                // trimmed original text is stored rather than the parsed number, so "1.50" stays
                // "1.50".
                if (decimal.TryParse(input.Text, out var result) && (result > 0m || (allowZero && result == 0m)))
                {
                    values[key] = input.Text.Trim();
                }
            }
        }

        /// <summary>
        /// SettingsUpdate's cached lambda: a setting back as its "key=value" config line.
        /// </summary>
        private sealed class SettingLine
        {
            /// <summary>
            /// One shared instance lets the config-line delegate be created once and kept in
            /// CachedToConfigLine.
            /// </summary>
            public static readonly SettingLine Instance = new SettingLine();

            public static Func<KeyValuePair<string, string>, string> CachedToConfigLine;

            internal string ToConfigLine(KeyValuePair<string, string> setting)
            {
                // Produces unspaced lines such as "fee=2", which KeepsLine can still match on a
                // later pass because it trims the key.
                return setting.Key + "=" + setting.Value;
            }
        }

        private sealed partial class MarketScanRun
        {
            /// <summary>
            /// Shared state for one scan run. Both legs read the time window and the cancellation
            /// source, and status holds the leg A and leg B texts that are shown together.
            /// </summary>
            public MainWindow window;
            public string scope;
            /// <summary>
            /// Index 0 is leg A and index 1 is leg B, so ShowStatus needs at least two entries.
            /// </summary>
            public string[] status;
            /// <summary>
            /// Venue names indexed by leg, which TagWithVenue uses to label quotes.
            /// </summary>
            public string[] venues;
            public bool rolling;
            public System.Threading.CancellationTokenSource cancellation;
            /// <summary>
            /// Start of the daily quote window. One day reader also passes now as the end of the
            /// window, while the others take only start.
            /// </summary>
            public System.DateTimeOffset start;
            public System.DateTimeOffset now;

            public MarketScanRun()
            {
            }

            internal void ShowStatus()
            {
                // Rewrites the whole label on each call, so updating one leg's status and calling
                // this shows the latest text for both legs.
                window.lblMarketScanStatus.Text = scope + " · A 腿 " + status[0] + " · B 腿 " + status[1];
            }

            internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MarketScanQuote>> ReadVenueQuotesAsync(string venue, int index)
            {
                return ScanVenueAsync(venue, index);
            }

            internal System.Collections.Generic.IEnumerable<System.ValueTuple<string, MarketScanQuote>> TagWithVenue(System.Collections.Generic.IReadOnlyList<MarketScanQuote> quotes, int index)
            {
                // Lazy: venues[index] is read during enumeration, pairing each quote with its
                // leg's venue name.
                return quotes.Select(quote=> (venues[index], quote));
            }

            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ScanVenueStateMachine))]
            internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<MarketScanQuote>> ScanVenueAsync(string venue, int index)
            {
                // Same start pattern as the history read: venue and index are copied into the
                // machine before Start runs its first step.
                ScanVenueStateMachine stateMachine = default(ScanVenueStateMachine);
                stateMachine.builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Collections.Generic.IReadOnlyList<MarketScanQuote>>.Create();
                stateMachine.scan = this;
                stateMachine.venue = venue;
                stateMachine.index = index;
                stateMachine.machineState = -1;
                stateMachine.builder.Start(ref stateMachine);
                return stateMachine.builder.Task;
            }

            internal System.Threading.Tasks.Task<MarketScanQuote> ReadBinanceDayAsync(string symbol, System.Threading.CancellationToken token)
            {
                return bianokxnenw.ibinance.ReadMarketDayAsync(symbol, start, now, token);
            }

            internal System.Threading.Tasks.Task<MarketScanQuote> ReadOkxDayAsync(string symbol, System.Threading.CancellationToken token)
            {
                return iokxorder.ReadMarketDayAsync(symbol, start, token);
            }

            internal System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ListedContract>> ReadBitgetContractsAsync(System.Threading.CancellationToken token)
            {
                // Contracts come from the window's shared reader, with the venue name fixed.
                return window.ReadMarketVenueContractsAsync("Bitget", token);
            }

            internal System.Threading.Tasks.Task<MarketScanQuote> ReadBitgetDayAsync(string symbol, System.Threading.CancellationToken token)
            {
                // Sends the request through PairVenueHttp and uses the run's start as the window.
                return BitgetTradingVenue.ReadMarketDayAsync(PairVenueHttp, symbol, start, token);
            }

            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
            internal partial struct ScanVenueStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
            {
                public int machineState;

                public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<System.Collections.Generic.IReadOnlyList<MarketScanQuote>> builder;

                public MarketScanRun scan;

                public string venue;

                public int index;

                /// <summary>
                /// These fields keep locals and pending awaiters alive across suspensions. Each
                /// awaiter field is typed to one awaited result, so the machine can resume at
                /// whichever await it was suspended on.
                /// </summary>
                private VenueScanScope venueScope;

                private ContractScanScope contractScope;

                private PublicFuturesProbe probe;

                private System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.IReadOnlyList<ListedContract>> contractsAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<(ListedContract[] Market, PublicFuturesRow[] Public)> marketAndPublicAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<PublicFuturesRow[]> publicRowsAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<MarketScanQuote[]> quoteArrayAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<ListedContract[]> contractArrayAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<PublicFuturesProbe> probeAwaiter;

                private System.Runtime.CompilerServices.TaskAwaiter<System.Collections.Generic.IReadOnlyList<MarketScanQuote>> quotesAwaiter;
            }
        }
    }
}

/*
 * Reads account equity and open positions from Binance and OKX, shows them on the window, and
 * drives the equity-based trade result and the automatic PnL exits. LoadEquityAsync reads both
 * venues in parallel under a 3-second limit and keeps the last complete sample in _latestEquity,
 * which PrepareOpenEquityAsync reuses as the opening equity while it is fresh. 刷新持仓 lets only one
 * LoadPositionSnapshotAsync run at a time. That method builds a PositionSnapshot, pairs opposite
 * legs, fills per-row PnL and checks pending closes in _tradeEquities. It then evaluates exits and
 * starts book subscriptions and pricing refreshes, which all feed RefreshPositionDisplay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using bianokxnenw;
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;
using Nethereum.Signer;
using Nethereum.Util;
using OKX;
using OKX.Net.Clients;
using OKX.Net.Enums;
using static System.Net.WebRequestMethods;
using File = System.IO.File;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null when _marketVenueStop fires, and returns a null sample when either leg
        /// yields no amount; each leg's failure is still logged and shown.
        /// </summary>
        private async Task<EquitySample> LoadEquityAsync(DateTimeOffset started)
        {
            // The selection version is read before any await, so ShowLegacyMarketEquity can drop
            // the result if the selection changed while the legs were being read.
            int selection = _marketEquitySelectionVersion;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
            // Both legs share one linked token, so each leg is cut off after 3 seconds or as soon
            // as _marketVenueStop is cancelled.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var binance = ReadEquityLegAsync(ibinance.GetTotalEquityAsync, timeout.Token);
            var okx = ReadEquityLegAsync(iokxorder.GetTotalEquityAsync, timeout.Token);
            await Task.WhenAll(binance, okx);
            // Only a venue stop abandons the result here; a plain timeout falls through so the
            // timed-out leg is logged and displayed.
            if (_marketVenueStop.IsCancellationRequested) return null;
            var (binanceTotal, binanceScope) = binance.Result;
            var (okxTotal, okxScope) = okx.Result;
            // A sample needs both totals: if either leg failed or returned null, no combined total
            // exists and _latestEquity keeps its earlier value.
            EquitySample sample = binanceTotal is decimal a && okxTotal is decimal b
                ? new EquitySample(started, DateTimeOffset.UtcNow, a, b)
                : null;
            // The query counts as manual while btnQueryTotalEquity is disabled, which forces both
            // logging and display below.
            bool manual = !btnQueryTotalEquity.IsEnabled;
            RecordMarketEquityFailure("币安", binanceScope, ref _binanceEquityFailure, manual);
            RecordMarketEquityFailure("OKX", okxScope, ref _okxEquityFailure, manual);
            ShowLegacyMarketEquity(selection, binance.Result, okx.Result, sample, manual);
            // ObserveAccountLoss only sees complete samples, the same ones stored for later reuse
            // as opening equity.
            if (sample is not null) { _latestEquity = sample; ObserveAccountLoss(sample); }
            return sample;
        }

        /// <summary>
        /// A failed or timed-out leg yields its message instead of an exception, so the other leg
        /// is still shown.
        /// </summary>
        private static async Task<(decimal? Amount, string? Failure)> ReadEquityLegAsync(
            Func<CancellationToken, Task<decimal?>> read, CancellationToken token)
        {
            // Any OperationCanceledException becomes the timeout message, including one raised by
            // a venue stop.
            try { return (await read(token), null); }
            catch (Exception ex) { return (null, ex is OperationCanceledException ? "净值查询超时。" : ex.Message); }
        }

        /// <summary>
        /// Like ShowMarketAccountLeg: a failure is logged on every manual query, otherwise once per
        /// distinct message.
        /// </summary>
        private static void RecordMarketEquityFailure(string exchange, string? failure, ref string? previous, bool manual)
        {
            if (failure != null && (manual || failure != previous))
                Logger.Log($"{exchange} 净值查询失败：{failure}");
            // The stored message is reset to null on success, so the sequence "A", success, "A"
            // logs "A" twice, while "A", "A" logs it only once outside manual queries.
            previous = failure;
        }

        private void ShowLegacyMarketEquity(
            int selection,
            (decimal? amount, string scope) binance,
            (decimal? amount, string scope) okx,
            EquitySample sample, bool manual)
        {
            // The display is skipped when a newer selection arrived, the market tab or legacy
            // cards are hidden, or there is neither a pending show request nor a manual query.
            if (selection != _marketEquitySelectionVersion || !marketTab.IsSelected ||
                legacyMarketEquityCards.Visibility != Visibility.Visible ||
                (!_showNextLegacyEquity && !manual)) return;
            // The flag is cleared only after the checks pass, so a skipped result leaves the next
            // one still pending display.
            _showNextLegacyEquity = false;
            var observed = DateTimeOffset.Now;
            string binanceHint = UnappliedLegacyCredentialHint("币安");
            string okxHint = UnappliedLegacyCredentialHint("OKX");
            // A venue whose credential hint is non-null keeps its label untouched rather than
            // showing a balance.
            if (binanceHint is null)
                ShowMarketAccountLeg(lblBinanceBal, "币安", binance,
                    observed, ref _marketEquityDisplayA, manual, false);
            if (okxHint is null)
                ShowMarketAccountLeg(lblOKXBal, "OKX", okx, observed,
                    ref _marketEquityDisplayB, manual, false);
            // A hint from either venue blocks the total, and the Binance hint is the one shown as
            // the tooltip when both exist.
            var blocking = binanceHint ?? okxHint;
            if (blocking is not null) {
                lblTotalEquity.Text = "— USDT";
                lblTotalEquity.ToolTip = blocking;
                return;
            }
            // The total is formatted with two decimals; with no sample the tooltip explains that
            // both legs must return equity first.
            lblTotalEquity.Text = sample is null ? "查询失败"
                : $"{sample.Total:F2} USDT";
            lblTotalEquity.ToolTip = sample is null ? "两腿均返回净值后才计算合计。"
                : $"净值查询时间 {sample.Observed.ToLocalTime():HH:mm:ss.fff}";
        }

        /// <summary>
        /// The cached sample is returned only when it passes IsUsableOpeningEquity; otherwise a new
        /// read is requested with _equityMayHaveChanged as its argument.
        /// </summary>
        private Task<EquitySample> PrepareOpenEquityAsync()
        {
            var latest = _latestEquity;
            return latest is not null && IsUsableOpeningEquity(latest)
                ? Task.FromResult(latest)
                : ReadEquityAsync(_equityMayHaveChanged);
        }
        /// <summary>
        /// Both conditions must hold: if _equityMayHaveChanged is 10:00:00.500, a sample started at
        /// 10:00:00.400 is rejected even if it was observed 1 second ago.
        /// </summary>
        private bool IsUsableOpeningEquity(EquitySample sample) =>
            sample.Started >= _equityMayHaveChanged &&
            DateTimeOffset.UtcNow - sample.Observed <= TimeSpan.FromSeconds(3);

        private void ExpirePendingTradeEquities(DateTimeOffset now)
        {
            // Pending entries whose close was accepted more than 15 seconds ago are dropped; if the
            // dropped entry is the most recently reported close, the label shows that both legs
            // were not confirmed closed in time.
            var oldest = now.AddSeconds(-15);
            // The matching entries are copied with ToArray first so they can be removed from
            // _tradeEquities inside the loop.
            foreach (var (key, equity) in _tradeEquities.Where(x => x.Value.CloseAcceptedAt < oldest).ToArray())
            {
                _tradeEquities.Remove(key);
                if (equity.CloseAcceptedAt == _lastReportedClose)
                    lblLastTradeEquityPnl.Text = "上笔盈亏 — 未及时确认两腿已平仓";
            }
        }

        // 净值法独立读取平仓前账户净值，仅由这里读取收尾后净值；两者之差即
        // 本笔账户盈亏。它不假设浮盈亏方向，也不依赖手续费规则反推成交价。
        private void CheckClosedTradeEquities(PositionSnapshot snapshot)
        {
            // A copy of the entries is enumerated because closed trades are removed during the
            // loop.
            foreach (var (key, equity) in _tradeEquities.ToArray())
            {
                // Entries without an accepted close are skipped, as are snapshots whose request
                // began before the close was accepted, since those could still show the closing
                // legs.
                if (equity.CloseAcceptedAt is not { } closed ||
                    snapshot.Time < closed) continue;
                // The OKX leg is held in the opposite direction, so a trade with a long Binance
                // leg still counts as open if Binance has that symbol long or OKX has its symbol
                // short.
                bool stillOpen = snapshot.Binance.Any(p => p.Symbol == key.Binance && p.IsLong == key.BinanceLong) ||
                    snapshot.Okx.Any(p => p.Symbol == key.Okx && p.IsLong != key.BinanceLong);
                if (stillOpen) continue;
                _tradeEquities.Remove(key);
                // A close older than the last reported one is removed silently, so the label only
                // moves forward to newer closes.
                if (closed < _lastReportedClose) continue;
                _lastReportedClose = closed;
                _ = ReportTradeEquityAsync(key.Binance + " / " + key.Okx, equity.Before, closed);
            }
        }
        private async Task ReportTradeEquityAsync(
            string pair, EquitySample before, DateTimeOffset closed)
        {
            // Without an opening sample no difference can be formed, so the label says the opening
            // equity is missing.
            if (before is null)
            {
                lblLastTradeEquityPnl.Text = "上笔盈亏 — 缺少开仓前净值"; return;
            }
            lblLastTradeEquityPnl.Text = "上笔盈亏 · 正在读取平仓后净值";
            var after = await ReadEquityAsync(DateTimeOffset.UtcNow);
            // A newer close reported during the await owns the label, so this older result is
            // discarded.
            if (closed != _lastReportedClose) return;
            // The closing sample must exist and be observed within 15 seconds of the accepted
            // close; a later reading could include other account activity.
            if (after is null || after.Observed - closed > TimeSpan.FromSeconds(15))
            {
                lblLastTradeEquityPnl.Text = "上笔盈亏 — 未取得及时的平仓后净值"; return;
            }
            // The result is the plain equity difference: 1000.00 before and 1002.35 after gives
            // 2.35 USDT, formatted by PositionPnl.Format.
            string value = PositionPnl.Format(after.Total - before.Total);
            lblLastTradeEquityPnl.Text = $"上笔盈亏 {value} USDT";
            Logger.Log($"【上笔盈亏】{pair}｜开仓前总净值 {QuantityRule.Format(before.Total)} USDT｜" +
                $"平仓后总净值 {QuantityRule.Format(after.Total)} USDT｜账户净值差 {value} USDT");
        }

        private async Task RefreshCurrentLeverageAsync()
        {
            try
            {
                var tasks = new List<Task>();
                foreach (var row in PriceRows)
                {
                    var r = row;
                    // Each row runs on its own task, so rows are read in parallel while a row's
                    // Binance and OKX reads run one after the other.
                    tasks.Add(Task.Run(async () =>
                    {
                        // A failure in either read skips the whole row, leaving both of its
                        // leverage cells with their previous values.
                        try
                        {
                            var bn = await ibinance.GetCurrentLeverageAsync(r.币种A);
                            string bnStr = bn is null ? "--" : $"{bn}x";
                            var ok = await iokxorder.GetCurrentLeverageAsync(r.币种B);
                            string okStr = ok ?? "--";
                            // The row properties are assigned through the Dispatcher because this
                            // code runs on a thread-pool thread.
                            Dispatcher.Invoke(() => { r.币安当前杠杆 = bnStr; r.OKX当前杠杆 = okStr; });
                        }
                        catch { }
                    }));
                }
                await Task.WhenAll(tasks);
                Logger.LogInterval("✅ 当前杠杆刷新完成");
            }
            catch (Exception ex) { Logger.LogInterval("❌ 刷新当前杠杆异常: " + ex.Message); }
        }

        private Task 刷新持仓()
        {
            var running = _positionsRefresh;
            // A refresh still running is shared with every caller, so repeated clicks and timers
            // never start overlapping snapshot loads.
            if (running is not null && !running.IsCompleted) return _positionsRefresh;
            return _positionsRefresh = LoadPositionSnapshotAsync();
        }

        private async Task LoadPositionSnapshotAsync()
        {
            // The start time is taken before the requests, and it is what freshness checks and
            // CheckClosedTradeEquities compare with close times.
            var started = DateTimeOffset.UtcNow;
            var binanceTask = ibinance.GetOpenPositionsAsync(
                cancellationToken: CancellationToken.None);
            var okxTask = iokxorder.GetOpenPositionsAsync(
                cancellationToken: CancellationToken.None);
            await Task.WhenAll(binanceTask, okxTask);
            var binance = await binanceTask;
            var okx = await okxTask;
            // The display arrays are sorted by symbol and become null for a failed venue;
            // RefreshPositionDisplay skips the null lists.
            _binanceDisplayPositions = binance?.OrderBy(position => position.Symbol).ToArray();
            _okxDisplayPositions = okx?.OrderBy(position => position.Symbol).ToArray();
            // A failed venue gets its failure line at once, because RefreshPositionDisplay only
            // redraws venues that returned positions.
            if (binance is null) ShowPositions(BinancePositions, null, true, started);
            if (okx is null) ShowPositions(OKXPositions, null, false, started);
            // Quote subscriptions are renewed even when one venue failed, for the positions the
            // other venue returned.
            if (positionsTab.IsSelected || marketTab.IsSelected || 自动交易)
                SubscribePositionBooks(started);
            if (binance is null || okx is null)
            {
                _positionSnapshot = null;
                // The 5-second retry delay is set unless automatic trading has a row with a PnL
                // exit, in which case the existing poll schedule is left unchanged.
                if (!(自动交易 &&
                    PriceRows.Any(UsesPnlExit)))
                    _nextPositionPoll = DateTimeOffset.UtcNow.AddSeconds(5);
                _pairedPositions.Clear();
                foreach (var row in PriceRows) row.实际浮盈亏 = null;
                lblPairPnlStatus.Text =
                    "有一边持仓查询失败，配对盈亏暂不可用。";
                RefreshPositionDisplay();
                if (positionsTab.IsSelected && (_pricingRefresh is null || _pricingRefresh.IsCompleted))
                    _pricingRefresh = RefreshPositionPricingAsync();
                return;
            }

            // Pair names come from the configured symbols and then the price rows, so a pair can
            // be matched even without a price row for it.
            var configuredNames = ReadConfiguredSymbols()
                .Select(row => (binance: row.Binance, okx: row.Okx))
                .Concat(PriceRows.Select(row => (binance: row.币种A, okx: row.币种B)));
            var pairs = PositionPnl.Match(
                binance, okx,
                configuredNames);
            _positionSnapshot = new PositionSnapshot(started, binance, okx, pairs);
            CheckClosedTradeEquities(_positionSnapshot);

            // Pairs are grouped by their symbol pair, so one row can collect several pairs, for
            // example both directions.
            ILookup<(string Binance, string Okx), PairedPositionPnl> pairsByConfiguredSymbol = pairs
                .ToLookup(pair => (pair.Binance, pair.Okx));
            foreach (var row in PriceRows)
            {
                var matching = pairsByConfiguredSymbol[(row.币种A, row.币种B)].ToArray();
                // A row's PnL is null when it has no pair, no trade book, or any pair whose
                // round-trip net is unknown; SumComplete keeps the total all-or-nothing.
                row.实际浮盈亏 = matching.Length == 0
                    ? null
                    : GetTradeBook(row) is { } book
                    ? SumComplete(matching, pair => GetRoundTripNet(pair, book))
                    : null;
            }
            UpdatePairedPositionDisplay(pairs);
            // A row leaves the pending-exit set once none of the current pairs uses its symbols,
            // which allows a new exit for a later position.
            _pnlExitPending.RemoveWhere(row => pairs.All(
                pair => pair.Binance != row.币种A || pair.Okx != row.币种B));

            var evaluationTime = DateTimeOffset.UtcNow;
            // Exits are evaluated at most every 2 seconds and only while the snapshot request
            // began within the last 6 seconds, so a slow load never triggers closes on stale data.
            if (自动交易 && !_closingAll &&
                evaluationTime >= _nextExitEvaluation &&
                evaluationTime - started <= TimeSpan.FromSeconds(6))
            {
                _nextExitEvaluation = evaluationTime.AddSeconds(2);
                EvaluatePnlExits(pairs);
            }

            // The && groups bind first, so pricing refreshes for the positions tab, for the market
            // tab when pairs exist, or for automatic trading with a PnL exit row, and never while
            // one is already running.
            if ((positionsTab.IsSelected || (marketTab.IsSelected && pairs.Count > 0 ||
                自动交易 && PriceRows.Any(UsesPnlExit))) &&
                (_pricingRefresh is null || _pricingRefresh.IsCompleted))
                _pricingRefresh = RefreshPositionPricingAsync();
        }

        /// <summary>
        /// A failed read shows one failure line. Opponent-price PnL uses only quotes newer than
        /// oldest; OKX sizes are contracts and count in coins through the cached contract value.
        /// </summary>
        private void ShowPositions(System.Collections.ObjectModel.ObservableCollection<string> display, DerivativesPosition[]? positions,
            bool isBinance, DateTimeOffset oldest)
        {
            // OKX quantities are contracts multiplied by the cached contract value; without a
            // cached rule the product is null and the PnL gets no quantity.
            string[] lines = positions is null ? [(isBinance ? "币安" : "OKX") + " 持仓查询失败"]
                : positions.Length == 0 ? ["无持仓"]
                : positions.Select(position => position.Describe(isBinance ? "币" : "张", PositionPnl.OpponentPnl(
                    position.IsLong, position.EntryPrice, isBinance ? position.Quantity
                        : position.Quantity * _positionRules.GetValueOrDefault(position.Symbol).Rule?.ContractValue,
                    GetPositionBook(position.Symbol, isBinance, oldest)))).ToArray();
            // Unchanged lines leave the bound collection alone, so repeated refreshes do not clear
            // and refill the list.
            if (display.SequenceEqual(lines)) return;
            display.Clear();
            foreach (var line in lines) display.Add(line);
        }

        /// <summary>
        /// A row uses a PnL exit when either 启用止盈 or 启用止损 is set.
        /// </summary>
        private static bool UsesPnlExit(PriceRowData row) => row.启用止盈 || row.启用止损;

        /// <summary>
        /// A row with a PnL exit opens only on a position snapshot as fresh as exit evaluation
        /// needs (6 seconds) that shows neither leg already holding a position.
        /// </summary>
        private bool PositionSnapshotAllowsOpen(PriceRowData row) =>
            _positionSnapshot is { } snapshot && DateTimeOffset.UtcNow - snapshot.Time <= TimeSpan.FromSeconds(6)
            && !snapshot.Binance.Any(position => position.Symbol == row.币种A)
            && !snapshot.Okx.Any(position => position.Symbol == row.币种B);

        /// <summary>
        /// Closes a row's pair once its take-profit or stop-loss is reached. _pnlExitPending keeps
        /// one exit per row until the pair is gone or the close was skipped before sending.
        /// </summary>
        private void EvaluatePnlExits(IReadOnlyList<PairedPositionPnl> pairs)
        {
            // Rows are copied first; a row is skipped while 允许交易 is off, its orders are paused, or
            // it already has an exit pending.
            foreach (var row in PriceRows.Where(UsesPnlExit).ToArray())
            {
                if (!row.允许交易 || row.IsOrderPaused || _pnlExitPending.Contains(row)) continue;
                foreach (var pair in pairs.Where(pair => pair.Binance == row.币种A && pair.Okx == row.币种B))
                {
                    var (reason, value, detail, spread) = ReadPnlExit(row, pair);
                    if (reason is null) continue;
                    _pnlExitPending.Add(row);
                    Logger.Log($"{row.币种A} / {row.币种B} {reason}｜{detail} {PositionPnl.Format(value)} USDT｜平仓价差 {PositionPnl.Format(spread)}");
                    _ = ClosePairedPositionAsync(pair.BinanceQuantity, row, true, pair);
                    // The break limits each row to one close per evaluation, even when several of
                    // its pairs have reached an exit.
                    break;
                }
            }
        }

        private void UpdatePairedPositionDisplay(
            IReadOnlyList<PairedPositionPnl> pairs)
        {
            // Keys are symbol pair plus Binance direction, so Match must not return two pairs with
            // the same key; ToDictionary throws on duplicate keys.
            var refreshed = pairs.ToDictionary(
                pair => (pair.Binance, pair.Okx, pair.BinanceLong));
            foreach (var existing in _pairedPositions.ToArray())
            {
                var position = existing.Position;
                // Existing display items are updated in place and removed from the dictionary, so
                // only pairs that are new this time remain afterwards.
                if (refreshed.Remove(
                    (position.Binance, position.Okx, position.BinanceLong),
                    out var latest))
                {
                    existing.UpdatePosition(latest);
                }
                else
                {
                    _pairedPositions.Remove(existing);
                }
            }
            // The remaining pairs had no display item yet and are appended after the surviving
            // ones.
            foreach (var pair in refreshed.Values)
                _pairedPositions.Add(new PairedPositionDisplay(pair));
            RefreshPositionDisplay();
        }

        private void SubscribePositionBooks(DateTimeOffset now)
        {
            // Only USDT positions are subscribed, through the Binance price stream or the OKX
            // best-book stream.
            var subscriptions = (_binanceDisplayPositions ?? [])
                .Where(position => position.IsUsdt)
                .Select(position => (Binance: true, Symbol: position.Symbol))
                .Concat((_okxDisplayPositions ?? [])
                    .Where(position => position.IsUsdt)
                    .Select(position => (Binance: false, Symbol: position.Symbol)));
            // Under automatic trading, every tradable row's OKX symbol is also watched, even when
            // nothing is held there.
            if (自动交易)
                subscriptions = subscriptions.Concat(PriceRows
                    .Where(row => row.允许交易)
                    .Select(row => (Binance: false, Symbol: row.币种B)));
            foreach (var subscription in subscriptions.Distinct())
            {
                // An unseen key yields the default time, which is never later than now; after
                // subscribing at 10:00:00, the same symbol is skipped until 10:00:15.
                if (_positionSubscriptions.GetValueOrDefault(subscription) > now) continue;
                _positionSubscriptions[subscription] = now.AddSeconds(15);
                if (!subscription.Binance)
                    _ = iokx.SubscribeBestBookAsync(subscription.Symbol);
                else _ = ibinance.SubscribePriceAsync(subscription.Symbol);
            }
        }

        private async Task RefreshPositionPricingAsync()
        {
            foreach (var symbol in (_okxDisplayPositions ?? [])
                .Where(position => position.IsUsdt)
                .Select(position => position.Symbol)
                .Distinct())
            {
                // The loop stops as soon as the window is unloaded or no view or automatic trading
                // needs the pricing.
                if (!IsLoaded || (!positionsTab.IsSelected && !marketTab.IsSelected && !自动交易)) return;
                var cached = _positionRules.GetValueOrDefault(symbol);
                // Symbols are loaded one at a time; a failed load keeps the previous rule and
                // retries after 30 seconds, while a loaded rule lasts 300 seconds.
                if (cached.Expires > DateTimeOffset.UtcNow) continue;
                var loaded = await iokxorder.GetMarketRuleAsync(symbol);
                _positionRules[symbol] = (loaded ?? cached.Rule,
                    DateTimeOffset.UtcNow.AddSeconds(loaded is null ? 30 : 300));
                RefreshPositionDisplay();
            }

            foreach (var pair in _pairedPositions
                .Select(item => (item.Position.Binance, item.Position.Okx))
                .Distinct().ToArray())
            {
                if (!IsLoaded || (!positionsTab.IsSelected && !marketTab.IsSelected && !自动交易)) return;
                // Fee reads are skipped for pairs whose cached pricing has not expired; the 450 ms
                // delay spaces out reads for the other pairs.
                if (_closePricing.GetValueOrDefault(pair).Expires > DateTimeOffset.UtcNow)
                    continue;
                await ReadTradeFeesAsync(pair, _positionRules
                    .GetValueOrDefault(pair.Okx).Rule?.FeeGroup);
                RefreshPositionDisplay();
                await Task.Delay(450);
            }
        }

        /// <summary>
        /// The quote's receive time and the oldest accepted time are both passed to
        /// PositionBook.FromQuote; a symbol with no quote gives null.
        /// </summary>
        private static PositionBook? GetPositionBook(
            string symbol, bool isBinance, DateTimeOffset oldest)
        {
            if (isBinance)
            {
                var price = ibinance.GetPrice(symbol);
                return price is null ? null : PositionBook.FromQuote(
                    price.Bid, price.Ask, price.ReceivedAt, oldest);
            }
            var book = iokx.GetBook(symbol);
            return book is null ? null : PositionBook.FromQuote(
                book.Bid, book.Ask, book.ReceivedAt, oldest);
        }

        private void RefreshPositionDisplay()
        {
            // One cutoff of now minus MaxQuoteAge is used for every quote in this redraw.
            var oldest = DateTimeOffset.UtcNow - MaxQuoteAge;
            if (_binanceDisplayPositions is not null) ShowPositions(
                BinancePositions, _binanceDisplayPositions, true,
                oldest);
            if (_okxDisplayPositions is not null) ShowPositions(
                OKXPositions, _okxDisplayPositions, false, oldest);
            foreach (var item in _pairedPositions)
            {
                var pair = item.Position;
                var rule = _positionRules.GetValueOrDefault(pair.Okx).Rule;
                var pricing = _closePricing.GetValueOrDefault(
                    (pair.Binance, pair.Okx));
                item.UpdateEstimate(PositionPnl.EstimateClose(pair,
                    GetPositionBook(pair.Binance, true, oldest),
                    GetPositionBook(pair.Okx, false, oldest),
                    rule?.ContractValue, pricing.Binance,
                    pricing.Okx));
            }
            // With no pairs, the status only changes when a snapshot exists, so the failure text
            // set by LoadPositionSnapshotAsync stays visible.
            if (_pairedPositions.Count == 0)
            {
                if (_positionSnapshot is not null)
                    lblPairPnlStatus.Text = "暂无可配对的相反方向持仓";
                return;
            }
            // Each total is null as soon as one pair lacks its value, rather than a partial sum.
            var net = SumComplete(_pairedPositions, item => item.Total);
            var fees = SumComplete(_pairedPositions, item => item.ClosingFees);
            var closeNet = SumComplete(_pairedPositions, item => item.Net);
            var status = $"已配对 {_pairedPositions.Count} 组 · 对手价浮盈亏合计 {PositionPnl.Format(net)} · " +
                $"预计平仓手续费 {PositionPnl.Format(fees)} · 估算净浮盈亏 {PositionPnl.Format(closeNet)}";
            // The status text is assigned only when it differs from the current text.
            if (lblPairPnlStatus.Text != status) lblPairPnlStatus.Text = status;
        }
        /// <summary>
        /// An empty sequence gives 0; [1.5, -0.5] gives 1.0, and [1.5, null] gives null.
        /// </summary>
        private static decimal? SumComplete<T>(
            IEnumerable<T> rows, Func<T, decimal?> amount)
        {
            decimal total = 0;
            foreach (T row in rows)
            {
                decimal? current = amount(row);
                if (current is not decimal value) return null;
                total += value;
            }
            return total;
        }

        private async void QueryPairedPositions_Click(object sender, RoutedEventArgs e)
        {
            btnQueryPairedPositions.IsEnabled = false;
            // The finally block turns the button back on even when the refresh throws.
            try { await RefreshPositionPairViewAsync(true); }
            finally { btnQueryPairedPositions.IsEnabled = true; }
        }
        /// <summary>
        /// Both venue buttons run the same shared refresh through 刷新持仓, which loads both venues
        /// together.
        /// </summary>
        private async void btnQueryBinancePos_Click(object sender, RoutedEventArgs e) => await 刷新持仓();
        private async void btnQueryOKXPos_Click(object sender, RoutedEventArgs e) => await 刷新持仓();
    }
}

/*
 * Guards automatic trading with an account-level loss limit and supports the trading tables around
 * it. Limits are read from config into checkboxes, validated from the UI and written back to
 * config. Each fresh combined equity sample is checked against a baseline taken from the first
 * valid sample of the run; reaching the limit stops automatic trading and locks new opens until a
 * manual reset. The rest of the file computes 7-day closed-pair profit from exchange fills, probes
 * each selected venue's latency in a loop, pauses or resumes rows that share a tradable contract,
 * and refreshes scan books when CoinUp.io is one leg.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IoFile = System.IO.File;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBox = System.Windows.MessageBox;
using WpfButtons = System.Windows.MessageBoxButton;
using WpfImages = System.Windows.MessageBoxImage;
using WpfResults = System.Windows.MessageBoxResult;
using bianokxnenw;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Turns the three stored keys into _savedAccountLossLimits and the UI controls, and
        /// ensures at least one condition is active. For example, flag "0", amount "50" and ratio
        /// "5" give limits (null, 50), with the percent box unchecked but showing 5. Empty config
        /// gives a 10 percent limit and no amount.
        /// </summary>
        private void LoadAccountLossSettings(Dictionary<string, string> config)
        {
            // A missing key yields null, which is not "0", so percent protection counts as on
            // unless the flag is exactly "0".
            bool oldPercentLimit = config.GetValueOrDefault("账户止损百分比") != "0"; // 升级前把 0 视为未启用。
            // Invariant culture with AllowDecimalPoint rejects signs and group separators, so
            // unparsable, zero or negative amounts all mean no amount limit.
            decimal? oldAmountLimit = decimal.TryParse(
                config.GetValueOrDefault("账户止损金额", ""),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal savedAmount)
                && savedAmount > 0m
                ? savedAmount : (decimal?)null;
            // Ratios outside (0, 100] fall back to 10, so the text box always has a usable value.
            decimal percentValue = decimal.TryParse(
                config.GetValueOrDefault("账户止损比例", ""),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal savedPercent)
                && savedPercent > 0m && savedPercent <= 100m
                ? savedPercent : 10m;
            // Percent is kept when its flag is on or when there is no amount, so the saved limits
            // never end up with both conditions null.
            _savedAccountLossLimits = new AccountLossLimits(
                oldPercentLimit || oldAmountLimit is null ? percentValue : null, oldAmountLimit);
            chkAccountLossPercent.IsChecked = _savedAccountLossLimits.Percent is not null;
            // The percent text is filled even when its checkbox is off, so re-checking it restores
            // the stored or default ratio.
            txtAccountLossPercent.Text = percentValue.ToString(CultureInfo.CurrentCulture);
            chkAccountLossAmount.IsChecked = oldAmountLimit is not null;
            txtAccountLossAmount.Text = oldAmountLimit?.ToString(CultureInfo.CurrentCulture) ?? "";
        }

        /// <summary>
        /// Leaves limits at default and returns false on the first failed check. The label message
        /// is shown only when reportError is true. For example, a checked percent of 150 fails here
        /// even if the amount is valid.
        /// </summary>
        private bool TryReadAccountLossLimits(out AccountLossLimits limits, bool reportError = true)
        {
            limits = default;
            decimal? percent = null;
            if (chkAccountLossPercent.IsChecked == true)
            {
                if (!PositionPnl.TryGetPositive(txtAccountLossPercent.Text, out decimal value) || value > 100m)
                {
                    if (reportError) lblAccountLoss.Text = "请输入大于 0 且不超过 100 的亏损比例。";
                    return false;
                }
                percent = value;
            }
            decimal? amount = null;
            if (chkAccountLossAmount.IsChecked == true)
            {
                if (!PositionPnl.TryGetPositive(txtAccountLossAmount.Text, out decimal value))
                {
                    if (reportError) lblAccountLoss.Text = "请输入大于 0 的止损金额。";
                    return false;
                }
                amount = value;
            }
            // Two unchecked boxes are rejected, matching the load rule that saved limits always
            // hold at least one condition.
            if (percent is null && amount is null)
            {
                if (reportError) lblAccountLoss.Text = "请至少勾选一个账户止损条件。";
                return false;
            }
            limits = new AccountLossLimits(percent, amount);
            return true;
        }

        /// <summary>
        /// Lazily copies every other config line, drops any old account-loss lines wherever they
        /// were, and appends the three keys at the end. Limits (null, 200) write flag 0, an empty
        /// ratio and amount 200. Loading that back gives (null, 200) with the default 10 in the
        /// percent box.
        /// </summary>
        private static IEnumerable<string> WithAccountLossSettings(
            IEnumerable<string> lines, AccountLossLimits limits)
        {
            foreach (string line in lines)
            {
                int index = line.IndexOf('=');
                // Lines without '=' or starting with '=' are passed through unchanged.
                if (index > 0)
                {
                    string key = line[..index].Trim();
                    if (key is "账户止损百分比" or "账户止损比例" or "账户止损金额")
                        continue;
                }
                yield return line;
            }

            yield return $"账户止损百分比={(limits.Percent is null ? 0 : 1)}";
            yield return "账户止损比例=" + (limits.Percent is { } percent ? QuantityRule.Format(percent) : "");
            yield return "账户止损金额=" + (limits.Amount is { } amount ? QuantityRule.Format(amount) : "");
        }

        /// <summary>
        /// Refused while 自动交易 or multi-pair work is active. It updates only
        /// _savedAccountLossLimits, while ObserveAccountLoss reads _accountLossLimits.
        /// </summary>
        private void SaveAccountLoss_Click(object sender, RoutedEventArgs e)
        {
            if (自动交易 || _multiPairWorking || !TryReadAccountLossLimits(out AccountLossLimits limits))
                return;
            try
            {
                // _savedAccountLossLimits changes only after RewriteConfig returns, so a failed
                // write keeps the previous saved limits.
                RewriteConfig(lines => WithAccountLossSettings(lines, limits));
                _savedAccountLossLimits = limits;
                // Saving never clears _accountLossTripped; only ResetAccountLoss_Click does.
                lblAccountLoss.Text = _accountLossTripped ? "风控已保存 · 开仓仍锁定" : "风控已保存";
            }
            catch (Exception ex)
            {
                lblAccountLoss.Text = "风控保存失败";
                Logger.Log("保存账户风控失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the shared sample once so both tests use the same object. The sample must be taken
        /// at or after the current run's start and be no older than MaxAccountEquityAge measured
        /// from now.
        /// </summary>
        private bool HasFreshAccountEquity(DateTimeOffset now)
        {
            EquitySample? sample = _latestEquity;
            return sample is not null && sample.Started >= _accountLossStarted
                && now - sample.Started <= MaxAccountEquityAge;
        }

        /// <summary>
        /// New automatic opens need all four: auto trading on, no trip, a recorded baseline and
        /// fresh equity.
        /// </summary>
        private bool CanAutomaticallyOpen()
        {
            return 自动交易 && !_accountLossTripped
                && _accountLossBaseline is not null
                && HasFreshAccountEquity(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Only reports the wait and asks for new balances. The trip decision is made in
        /// ObserveAccountLoss, not here.
        /// </summary>
        private void MonitorAccountLoss(DateTimeOffset now)
        {
            if (!自动交易) return;
            if (!_accountLossTripped && !HasFreshAccountEquity(now))
            {
                lblAccountLoss.Text = "等待两边最新净值 · 暂停开仓";
            }
            RefreshBalancesAsync();
        }

        /// <summary>只判断本轮已采集的同一份总净值快照；账户止损不会关闭行情监控。</summary>
        private void ObserveAccountLoss(EquitySample sample)
        {
            // Ignores samples from before this run and samples whose collection took longer than
            // MaxAccountEquityAge between start and observation.
            if (!自动交易 || _accountLossTripped
                || sample.Started < _accountLossStarted
                || sample.Observed - sample.Started > MaxAccountEquityAge)
            {
                return;
            }
            // The first accepted sample with a positive total becomes the baseline. A zero or
            // negative total leaves it null, so CanAutomaticallyOpen stays false.
            if (_accountLossBaseline is null)
            {
                if (sample.Total <= 0m)
                {
                    lblAccountLoss.Text = "合计净值须大于 0 · 暂停开仓";
                    return;
                }
                _accountLossBaseline = sample.Total;
                Logger.Log("【账户风控】已记录启动净值 " + QuantityRule.Format(sample.Total) + " USDT。");
            }
            decimal baseline = _accountLossBaseline.Value;
            // Gains are shown as zero loss. With baseline 1000, a total of 1030 shows 0 and a
            // total of 920 shows 80.
            decimal actualLoss = Math.Max(0m, baseline - sample.Total);
            decimal limit = _accountLossLimits.GetLimit(baseline);
            lblAccountLoss.Text = $"基准 {baseline:F2} · 亏损 {actualLoss:F2} / 限额 {QuantityRule.Format(limit)} USDT";
            // The displayed limit and the trip test both derive from the same baseline; returning
            // here keeps the label as progress only.
            if (!_accountLossLimits.IsReached(baseline, sample.Total))
                return;
            TripAccountLoss("币安 / OKX", baseline, sample.Total, limit);
        }

        /// <summary>
        /// Sets the flag before stopping anything, so any later call returns at its first line and
        /// the stop sequence runs once per trip.
        /// </summary>
        private void TripAccountLoss(string account, decimal baseline, decimal current, decimal limit)
        {
            if (_accountLossTripped) return;
            _accountLossTripped = true;
            if (自动交易) SetAutoTrade(false);            // 计划中的单轮交易不得绕过此边界。
            StopMultiPairAuto();
            // Not clamped like the monitor figure; this is reached only after IsReached returned
            // true.
            decimal loss = baseline - current;
            lblAccountLoss.Text = $"总净值保护已触发 · 亏损 {loss:F2} / 限额 {limit:F2} USDT";
            // The reset button becomes enabled only here and is disabled again by
            // ResetAccountLoss_Click.
            btnResetAccountLoss.IsEnabled = true;
            lblAutoBadge.Text = "风控已触发";
            lblAutoBadge.Foreground = (Brush)FindResource("WarnBrush");
            dotAuto.Fill = (Brush)FindResource("WarnBrush");
            Logger.Log($"【总净值保护】{account}｜基准 {baseline:F2} USDT｜当前 {current:F2} USDT｜"
                + $"亏损 {loss:F2} USDT｜限额 {limit:F2} USDT。所有自动交易已停止，禁止新开仓，已有仓位可手动平仓。");
        }

        /// <summary>
        /// Allowed only after a trip, with auto trading and multi-pair work stopped and no pending
        /// or legacy single orders left. It clears the flag and badge only and does not touch
        /// _accountLossBaseline.
        /// </summary>
        private void ResetAccountLoss_Click(object sender, RoutedEventArgs e)
        {
            if (!_accountLossTripped || 自动交易 || _multiPairWorking
                || _pendingTrades.Count > 0 || _legacySingleOrders > 0)
            {
                return;
            }
            // The default button is No, so dismissing the dialog keeps the lock.
            if (WpfMessageBox.Show(this, "确认解除开仓锁定？再次启动自动交易时会以新的总净值为基准。", "重置总净值保护",
                    WpfButtons.YesNo, WpfImages.Warning, WpfResults.No) != WpfResults.Yes)
            {
                return;
            }
            _accountLossTripped = false;
            btnResetAccountLoss.IsEnabled = false;
            lblAccountLoss.Text = "已重置 · 待启动";
            lblAutoBadge.Text = "自动交易:关";
            lblAutoBadge.Foreground = (Brush)FindResource("TextSecondaryBrush");
            dotAuto.Fill = new SolidColorBrush(Color.FromRgb(110, 118, 129));
            Logger.Log("【总净值保护】已手动解除开仓锁定。");
        }

        /// <summary>
        /// Fires the refresh without awaiting; RefreshCumulativePnlAsync catches its own
        /// exceptions.
        /// </summary>
        private void RefreshCumulativePnl_Click(object sender, RoutedEventArgs e)
        {
            if (!HasPositionCredentials)
            {
                lblCumulativePnlStatus.Text = "请先配置两边的交易所 API。";
                return;
            }
            _ = RefreshCumulativePnlAsync();
        }

        /// <summary>读取本软件各组合近 7 天的私有成交，只统计仍为完整 delta-neutral 的闭环。</summary>
        private async Task RefreshCumulativePnlAsync()
        {
            // A non-null _cumulativePnlRead means a query is running, so overlapping refreshes are
            // ignored.
            if (_cumulativePnlRead is not null) return;
            // The rows are snapshotted so ShowCumulativePnl can detect rows whose pairing changed
            // while the fills were being read.
            PriceRowData[] rows = PriceRows.ToArray();
            if (rows.Length == 0)
            {
                lblCumulativePnlStatus.Text = "行情表没有可统计的品种。";
                return;
            }

            // One 75-second budget covers the OKX read and every Binance read together.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75));
            _cumulativePnlRead = timeout;
            btnRefreshCumulativePnl.IsEnabled = false;
            lblCumulativePnlStatus.Text = "正在查询近 7 天累计净盈亏…";
            try
            {
                DateTimeOffset to = DateTimeOffset.UtcNow;
                // 最早边界不包含恰好 7 天前的时刻。
                DateTimeOffset from = to.AddDays(-7).AddMilliseconds(1);
                // Each row maps to its (Binance, OKX) key, which is later compared against the
                // table as it stands when results arrive.
                Dictionary<PriceRowData, (string Binance, string Okx)> requested =
                    rows.ToDictionary(row => row, CumulativePairKey);
                // The single OKX query for all symbols starts here and is awaited only after the
                // Binance loop, so both run at the same time.
                var readOkx = ReadHistoryAsync("OKX", "累计盈亏",
                    () => iokxorder.GetTradeFillsAsync(null, from, to, timeout.Token, retainOnCancellation: false));
                var binanceFills = new Dictionary<string, IReadOnlyList<TradeFill>>(StringComparer.Ordinal);
                // Binance is queried once per distinct symbol, in order, with 110 ms between
                // calls. Once the budget expires, no new symbols are started.
                foreach (string symbol in requested.Values.Select(key => key.Binance).Distinct(StringComparer.Ordinal))
                {
                    if (timeout.IsCancellationRequested) break;
                    (IReadOnlyList<TradeFill> fills, _, bool binanceFailed) = await ReadHistoryAsync("币安", symbol,
                        () => ibinance.GetTradeFillsAsync(symbol, from, to, timeout.Token, retainOnCancellation: false));
                    // Failed reads and empty symbols are not stored, so their rows later report an
                    // incomplete query.
                    if (!binanceFailed && symbol.Length > 0)
                        binanceFills[symbol] = fills;
                    if (!timeout.IsCancellationRequested)
                        await Task.Delay(110);
                }
                (IReadOnlyList<TradeFill> okxFills, _, bool okxFailed) = await readOkx;
                // If the window has closed, the results are dropped without touching the UI.
                if (!IsLoaded) return;
                ShowCumulativePnl(requested, binanceFills, okxFailed ? null : okxFills, timeout.IsCancellationRequested);
            }
            catch (Exception ex)
            {
                if (IsLoaded) lblCumulativePnlStatus.Text = "累计净盈亏查询失败，见交易日志。";
                Logger.Log("刷新累计净盈亏失败：" + ex.Message);
            }
            finally
            {
                // Runs on success, failure and early return alike, scheduling the next automatic
                // refresh two minutes out and releasing the guard.
                _nextCumulativeRefresh = DateTimeOffset.UtcNow.AddMinutes(2);
                _cumulativePnlRead = null;
                btnRefreshCumulativePnl.IsEnabled = true;
            }
        }

        /// <summary>
        /// The Binance symbol is used as stored; the OKX side is normalized so rows with
        /// differently written ids compare equal.
        /// </summary>
        private static (string Binance, string Okx) CumulativePairKey(PriceRowData row)
        {
            return (row.币种A, iokxorder.NormalizeInstId(row.币种B));
        }

        /// <summary>
        /// Rebuilds keys from the current table and checks each row. Rows added or re-paired since
        /// the request get a "changed" message, and rows with missing data get an "incomplete"
        /// message. Symbols used by more than one distinct pair are refused, because their fills
        /// cannot be attributed to one row.
        /// </summary>
        private void ShowCumulativePnl(IReadOnlyDictionary<PriceRowData, (string Binance, string Okx)> requested,
            IReadOnlyDictionary<string, IReadOnlyList<TradeFill>> binanceFills,
            IReadOnlyList<TradeFill>? okxFills, bool timedOut)
        {
            Dictionary<PriceRowData, (string Binance, string Okx)> current =
                PriceRows.ToDictionary(row => row, CumulativePairKey);
            (string Binance, string Okx)[] currentKeys = current.Values.Distinct().ToArray();
            // Built from distinct keys, so two rows with the identical pair count once and both
            // receive the same summary.
            ILookup<string, (string Binance, string Okx)> byBinance = currentKeys.ToLookup(key => key.Binance);
            ILookup<string, (string Binance, string Okx)> byOkx = currentKeys.ToLookup(key => key.Okx);
            ILookup<string, TradeFill>? okxBySymbol = okxFills?.ToLookup(fill => fill.Symbol, StringComparer.Ordinal);
            int completed = 0;
            foreach ((PriceRowData row, (string binance, string okx)) in current)
            {
                if (!requested.TryGetValue(row, out (string Binance, string Okx) expected)
                    || expected != (binance, okx))
                {
                    row.SetCumulativePnl(null, "组合已变更，等待下次刷新累计净盈亏。");
                    continue;
                }
                if (binance.Length == 0 || okx.Length == 0 || okxBySymbol is null
                    || !binanceFills.TryGetValue(binance, out IReadOnlyList<TradeFill>? binanceRows))
                {
                    row.SetCumulativePnl(null, "成交查询不完整，累计净盈亏暂不可用。");
                    continue;
                }
                // For example, rows pairing one Binance symbol with two different OKX ids give a
                // count of 2 for that symbol, and both rows are refused.
                if (byBinance[binance].Count() != 1 || byOkx[okx].Count() != 1)
                {
                    row.SetCumulativePnl(null, "交易品种被多组共用，无法可靠归属成交。");
                    continue;
                }

                (decimal? net, string text) = SummarizeCumulativePnl(binance, okx,
                    binanceRows.Concat(okxBySymbol[okx]).ToArray());
                // Rows that return 0 because they had no fills still count as completed.
                row.SetCumulativePnl(net, text);
                if (net is not null) completed++;
            }
            // The denominator is every current row, including changed and refused ones.
            lblCumulativePnlStatus.Text = $"近 7 天 · {completed}/{current.Count} 个品种可统计"
                + (timedOut ? " · 查询超时，已显示可核对的组合" : "");
        }

        /// <summary>只把本软件建立的完整闭环计入累计值；单边或跨期成交继续留在交易表审计。</summary>
        private static (decimal? Net, string Text) SummarizeCumulativePnl(string binance, string okx,
            IReadOnlyList<TradeFill> fills)
        {
            // No fills means a zero result with a message, not an unavailable one.
            if (fills.Count == 0)
                return (0m, "近 7 天没有成交。");

            // Only fills that TradePairHistory groups into closed pairs across the two instruments
            // enter the total.
            IReadOnlyList<ClosedTradePair> pairs = TradePairHistory.MatchVenuePair(
                fills, new PerpetualInstrument("币安", binance), new PerpetualInstrument("OKX", okx));
            if (pairs.Count == 0)
                return (0m, "近 7 天没有记录齐全的已平仓组合。");

            TradeFill[] completedFills = pairs.SelectMany(pair => pair.Fills).ToArray();
            TradeHistoryPnl pnl = TradeHistoryPnl.Calculate(completedFills);
            // Any non-USDT fee or missing profit data makes the whole row unavailable instead of
            // showing a partial sum.
            if (pnl.HasOtherFee || pnl.Net is null)
                return (null, "已平仓组合有非 USDT 费用或缺少盈亏数据，无法合计。");

            // For example, 10 fills of which 8 belong to closed pairs report 2 fills left out.
            int excluded = fills.Count - completedFills.Length;
            string text = $"近 7 天已平仓 {pairs.Count} 组 · "
                + $"已实现盈亏 {TradeHistoryPnl.Usdt(pnl.Gross)} · 手续费／返佣 {pnl.FeeText}";
            if (excluded > 0)
                text += $" · {excluded} 笔未归入已平仓组合";
            return (pnl.Net, text);
        }

        /// <summary>
        /// A non-null token source means the monitor is already running, so only one runs at a
        /// time.
        /// </summary>
        private void StartExchangeLatencyMonitoring()
        {
            if (_exchangeLatencyStop is not null) return;
            _exchangeLatencyStop = new CancellationTokenSource();
            _ = MonitorExchangeLatencyAsync(_exchangeLatencyStop);
        }

        /// <summary>
        /// Runs one probe loop per market venue selector. A cancellation is swallowed only when it
        /// came from this stop source. The field is cleared in finally, so
        /// StartExchangeLatencyMonitoring can start a new monitor afterwards.
        /// </summary>
        private async Task MonitorExchangeLatencyAsync(CancellationTokenSource stop)
        {
            try
            {
                await Task.WhenAll(
                    MonitorExchangeLatencyAsync(lblBinanceBadge, lblBinanceLatency,
                        () => SelectedPerpetualVenue(cmbMarketVenueA), stop.Token),
                    MonitorExchangeLatencyAsync(lblOKXBadge, lblOkxLatency,
                        () => SelectedPerpetualVenue(cmbMarketVenueB), stop.Token));
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            finally
            {
                _exchangeLatencyStop = null;
                stop.Dispose();
            }
        }

        private static async Task MonitorExchangeLatencyAsync(TextBlock badge, TextBlock label,
            Func<string?> readExchange, CancellationToken cancellationToken)
        {
            // Returns control to the caller before the first probe, so both loops start before
            // either blocks.
            await Task.Yield();
            string? exchange = null;
            Uri? endpoint = null;
            using var probe = new TimeOnlyProbeSocket();
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The selection is polled each pass, and the endpoint and badge are rebuilt
                    // only when it differs from the last one.
                    string? selected = readExchange();
                    if (selected != exchange)
                    {
                        exchange = selected;
                        // Prefers the kline URL, then a MetaTrader standard "BTC" symbol probe,
                        // then the venue's plain latency URL.
                        endpoint = exchange is null ? null : ExchangeRestEndpoints.Get(exchange).SupportsKlineProbe
                            ? new Uri(ExchangeRestEndpoints.Get(exchange).KlineUrl)
                            : MetaTraderConnector.SupportsStandardSymbolProbe(exchange!)
                                ? MetaTraderConnector.StandardSymbolProbeUri(exchange!, "BTC")
                                : new Uri(ExchangeRestEndpoints.Get(exchange!).LatencyProbeUrl);
                        UpdateVenueBadge(badge, label, exchange);
                    }

                    // With no venue selected, the loop rechecks the selection every second.
                    if (endpoint is null)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                        continue;
                    }

                    int milliseconds = await probe.MeasureMillisecondsAsync(
                        endpoint, exchange == "Extended" ? "extended.exchange" : null, cancellationToken);
                    // Stops without writing the label if cancelled during the probe.
                    if (cancellationToken.IsCancellationRequested) break;
                    // A negative result is shown as a failed probe ("--"). Times of 0 to 1000 ms
                    // get the success brush.
                    label.Text = milliseconds < 0 ? "--" : milliseconds + "ms";
                    label.Foreground = (Brush)WpfApplication.Current.FindResource(
                        milliseconds is >= 0 and <= 1000 ? "SuccessBrush" : "TextSecondaryBrush");

                    // Retries after 1 second on failure and waits 1 minute on success, so a
                    // changed selection can take up to a minute to show.
                    await Task.Delay(milliseconds < 0 ? TimeSpan.FromSeconds(1) : TimeSpan.FromMinutes(1), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static void UpdateVenueBadge(TextBlock badge, TextBlock label, string? exchange)
        {
            // Shows the venue's first character, or a bullet for no venue or "行情无对应". The latency
            // text is reset until the next probe.
            badge.Text = exchange is null or "行情无对应" ? "•" : exchange[..1];
            badge.Foreground = (Brush)WpfApplication.Current.FindResource(
                exchange is null or "行情无对应" ? "TextSecondaryBrush" : "TextPrimaryBrush");
            label.Text = "--";
            label.Foreground = (Brush)WpfApplication.Current.FindResource("TextSecondaryBrush");
        }

        /// <summary>
        /// Checks that a probe's JSON body is a real answer for that venue. For example, OKX needs
        /// code "0" and a non-empty data array. Unlisted venues always fail.
        /// </summary>
        private static bool IsLatencyResponse(string exchange, JsonElement json)
        {
            return exchange switch
            {
                "币安" => json.TryGetProperty("serverTime", out JsonElement time) && time.ValueKind == JsonValueKind.Number,
                "OKX" => json.TryGetProperty("code", out JsonElement code) && code.ValueEquals("0")
                    && json.TryGetProperty("data", out JsonElement data)
                    && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0,
                "HTX" => json.TryGetProperty("status", out JsonElement status) && status.ValueEquals("ok"),
                "Bitget" => json.TryGetProperty("code", out JsonElement code) && code.ValueEquals("00000"),
    _ => false
            };
        }

        private static bool SharesLegacyLeg(PriceRowData first, PriceRowData second)
        {
            // 这些交易所类型只保存一个可交易合约；有相同合约即属于同一腿。
            return string.Equals(first.币种A, second.币种A, StringComparison.OrdinalIgnoreCase)
                || string.Equals(iokxorder.NormalizeInstId(first.币种B), iokxorder.NormalizeInstId(second.币种B),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when any paused row uses this symbol on the given side, compared without regard to
        /// case.
        /// </summary>
        private bool IsLegacySymbolPaused(string symbol, bool binance) =>
            PriceRows.Any(row => row.IsOrderPaused && string.Equals(symbol,
                binance ? row.币种A : iokxorder.NormalizeInstId(row.币种B), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Throws on the first paused leg. Reference legs and exchanges other than these two are
        /// never blocked by this check.
        /// </summary>
        private void EnsureLegacyLegsAvailable(PerpetualTradeLeg first, PerpetualTradeLeg second)
        {
            foreach (PerpetualTradeLeg leg in new[] { first, second })
            {
                if (leg.Venue is PerpetualReferenceVenue) continue; // 参考价来自公共行情源，不属于可交易合约。
                PerpetualInstrument instrument = leg.Instrument;
                bool paused = instrument.Exchange switch
                {
                    "币安" => IsLegacySymbolPaused(instrument.Symbol, true),
                    "OKX" => IsLegacySymbolPaused(iokxorder.NormalizeInstId(instrument.Symbol), false),
                    _ => false
                };
                if (paused)
                    throw new InvalidOperationException($"{instrument} 已暂停，请核对订单和持仓后恢复对应品种。");
            }
        }

        /// <summary>
        /// Pauses the row and every row sharing a contract with it; Distinct keeps each row once.
        /// This reaches only direct neighbours: if X shares a Binance symbol with Y, and Y shares
        /// an OKX id with Z, pausing X leaves Z running.
        /// </summary>
        private void PauseLegacyPair(PriceRowData row, string reason)
        {
            foreach (PriceRowData pausedRow in PriceRows.Where(other => SharesLegacyLeg(row, other)).Append(row).Distinct())
                pausedRow.SetOrderPause(reason); // 独立品种仍可下单。
            lblSymbolSaveStatus.Text = row.币种A + " / " + row.币种B + " 已暂停，可手动平仓。";
            Logger.Log($"【品种已暂停】{row.币种A} / {row.币种B}｜{reason} 其他独立品种继续运行。");
        }

        /// <summary>
        /// Ignored unless the clicked row is paused and has no pending trade. Only this row is
        /// resumed; rows paused alongside it stay paused.
        /// </summary>
        private void ResumeLegacyPair_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: PriceRowData row }
                || !row.IsOrderPaused || _pendingTrades.Contains(row)) return;
            if (WpfMessageBox.Show(this, $"{row.币种A} / {row.币种B}\n{row.OrderPauseReason}\n\n确认已核对这两个合约的待成交订单和持仓，并恢复该品种自动交易？",
                    "恢复此品种", WpfButtons.YesNo, WpfImages.Warning, WpfResults.No) != WpfResults.Yes) return;
            // An empty reason is what clears the pause.
            row.SetOrderPause("");
            lblSymbolSaveStatus.Text = row.币种A + " / " + row.币种B + " 已解除品种暂停。";
            Logger.Log("【品种恢复】" + row.币种A + " / " + row.币种B);
        }

        /// <summary>
        /// Scans candidates where one leg is CoinUp.io, reading the other venue's books and
        /// conversion rates in parallel. Assets without a conversion are dropped, and progress
        /// reports are ignored. On success the candidates are replaced and re-ranked.
        /// </summary>
        private async Task RefreshCoinupScanBooksAsync(string first, string second, CancellationToken cancellation)
        {
            lblScanBookStatus.Text = "正在读取两腿盘口…";
            // When first is not CoinUp.io, first is taken as the opposite venue, which relies on
            // second being CoinUp.io.
            var opposite = first == "CoinUp.io" ? second : first;
            var scan = await CoinupMarketData.ScanPairedBooksAsync(PairVenueHttp,
                MarketScanner.Candidates(_marketScanQuotes,
                    new Dictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>>(), DateTimeOffset.UtcNow, first, second),
                first == "CoinUp.io", (symbols, token) => ReadScanBooksAsync(opposite, "CoinUp.io", token, symbols)!,
                async (assets, token) => (await Task.WhenAll(assets.Select(asset => ReadScanRateAsync(asset, token))))
                    .Where(item => item.Conversion != null).ToDictionary(item => item.Asset, item => item.Conversion!),
                (_, _) => { }, cancellation);
            // As in RefreshMarketScanBooksAsync, a cancelled user refresh keeps the earlier candidates.
            if (cancellation.IsCancellationRequested && _scanBookRefresh != null)
            {
                // The previous _marketCandidates stay in place.
                lblScanBookStatus.Text = "盘口刷新已取消 · 保留上一次扫描结果";
                return;
            }
            var now = DateTimeOffset.UtcNow;
            _marketCandidates = scan.Candidates;
            UpdateMarketScanRanking();
            var compared = _marketCandidates.Count(candidate => candidate.HasQuotes);
            lblScanBookStatus.Text = $"共 {_marketCandidates.Length} 组跨所候选 · 有可比较盘口 {compared} 组";
            lblScanBookStatus.Text += $" · 盘口快照 {now.ToOffset(MarketScanner.BeijingOffset):HH:mm:ss}（北京）";
            if (scan.Failed) lblScanBookStatus.Text += " · 部分盘口查询失败";
            if (scan.MissingRates) lblScanBookStatus.Text += " · 部分汇率缺失或过期";
        }

        private (string A, string B)? ReadScanVenues()
        {
            if (cmbMarketScanVenueA is null || cmbMarketScanVenueB is null) return null;
            string? venueA = SelectedPerpetualVenue(cmbMarketScanVenueA);
            string? venueB = SelectedPerpetualVenue(cmbMarketScanVenueB);
            // Both selectors must exist and name two different market venues; otherwise the result
            // is null.
            return venueA is not null && venueB is not null && venueA != venueB
                && IsMarketVenue(venueA) && IsMarketVenue(venueB)
                ? (venueA, venueB) : null;
        }

        private static bool SupportsTodayScan(string venue) =>
            venue == "币安" || venue == "OKX" || venue == "Bitget";

        /// <summary>
        /// Every venue that SupportsTodayScan accepts is also accepted here, plus MetaTrader
        /// accounts, the named venues and any venue with public ticker books.
        /// </summary>
        private static bool SupportsScanBooks(string venue) =>
            SupportsTodayScan(venue)
            || MetaTraderAccounts.IsMetaTrader(venue)
            || venue == "HTX"
            || venue == "Bitunix"
            || venue == "GRVT"
            || venue == "BitMart"
            || venue == "KuCoin"
            || venue == "Orderly"
            || venue == "Paradex"
            || venue == "Lighter"
            || venue == "WhiteBIT"
            || venue == "Backpack"
            || venue == "Aster"
            || venue == "Pacifica"
            || venue == "Extended"
            || venue == "WEEX"
            || venue == "dYdX"
            || venue == "Toobit"
            || venue == "Bitrue"
            || venue == "XT"
            || venue == "Hyperliquid"
            || venue == "edgeX"
            || venue == "CoinW"
            || venue == "OrangeX"
            || venue == "CoinUp.io"
            || PublicFuturesMarkets.HasTickerBooks(venue);
    }
}

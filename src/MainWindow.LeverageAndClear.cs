/*
 * Sets each table contract to its highest allowed leverage, starts a confirmed multi-venue
 * auto-trading session, and clears positions on a pair of exchanges. Leverage work groups the
 * table's contracts by exchange and runs the groups in parallel. Within a group, each contract is
 * read, written, checked and paced in turn. Clearing first stops the auto sessions touching either
 * exchange, then clears each venue in parallel once those sessions finish, and reports per venue.
 * The flags _settingMaxLeverage, _closingAll, _multiPairWorking and _startingMultiPair make these
 * actions hold each other back while one is running.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System.Windows.Media.Animation;
using bianokxnew;
using System.Security;
using System.Security.Cryptography;
namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        private async void SetMaxLeverageForAll_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to start while another leverage run, a clear or multi-pair work is active,
            // or when authorization fails.
            if (_settingMaxLeverage || _closingAll || _multiPairWorking || !EnsureAuthorized()) return;
            // Takes the A and B contracts whose row allows a leverage change, drops the nulls with
            // OfType, removes repeats by the type's equality, and groups by exchange so each
            // exchange gets one loop.
            var groups = DisplayedMarketRows
                .SelectMany(row => new[]
                {
                    row.CanSetMarketLeverageA ? MarketInstrumentA(row) : null,
                    row.CanSetMarketLeverageB ? MarketInstrumentB(row) : null
                })
                .OfType<PerpetualInstrument>().Distinct().GroupBy(instrument => instrument.Exchange).ToArray();
            if (groups.Length == 0)
            {
                lblSymbolSaveStatus.Text = "表格中没有可设置杠杆的合约。";
                return;
            }
            // _settingMaxLeverage holds back new opens and clears until every exchange is done.
            _settingMaxLeverage = true;
            btnMaxLeverage.IsEnabled = false;
            try
            {
                // Each group returns an "exchange updated/total" string; for example, groups of 3
                // and 2 with one failure give "X 3/3" and "Y 1/2", joined in the status.
                var results = await Task.WhenAll(groups.Select(ApplyInstrumentLeveragesAsync));
                lblSymbolSaveStatus.Text = "最大杠杆设置完成：" + string.Join("，", results);
                Logger.Log(lblSymbolSaveStatus.Text);
            }
            finally
            {
                // Runs even if a group throws, so the button and the flag never stay locked.
                _settingMaxLeverage = false;
                btnMaxLeverage.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds the margin label, allowed-leverage list, setter and current-leverage reader for
        /// one exchange. The first two venues wrap their single maximum in a one-element list. For
        /// the second venue, a null read becomes "", which never equals the expected "NNx". Any
        /// other exchange besides HTX throws, and the caller counts that as 0 updated.
        /// </summary>
        private MarketLeverageAccess ReadMarketLeverageAccess(string exchange)
        {
            if (exchange == "币安")
                return new("", async symbol => [await bianokxnenw.ibinance.GetMaxLeverageAsync(symbol)],
                    bianokxnenw.ibinance.SetLeverageAsync,
                    async symbol => await bianokxnenw.ibinance.GetCurrentLeverageAsync(symbol) + "x");
            if (exchange == "OKX")
                return new("逐仓", async symbol => [await iokxorder.GetMaxLeverageAsync(symbol)],
                    iokxorder.SetLeverageAsync, async symbol => await iokxorder.GetCurrentLeverageAsync(symbol) ?? "");
            if (exchange != "HTX") throw new InvalidOperationException("此交易所暂不支持一键设置杠杆。");
            var htx = ReadHtxTradingVenue();
            // The HTX delegates all use this one token, taken when the access is built, so
            // stopping market venues cancels their pending calls.
            var token = _marketVenueStop.Token;
            // The margin label is the cross-margin text only when the second combo entry is
            // selected; any other index gives the isolated label.
            return new(cmbPairHtxMargin.SelectedIndex == 1 ? "全仓" : "逐仓",
                symbol => htx.GetAvailableLeverageAsync(symbol, token),
                (symbol, leverage) => htx.SetLeverageAsync(symbol, leverage, token),
                symbol => htx.GetCurrentLeverageAsync(symbol, token));
        }

        /// <summary>
        /// Where the venue can read the leverage back, the write counts only once the read shows it.
        /// </summary>
        private static async Task<bool> ApplyMarketLeverageAsync(MarketLeverageAccess access,
            PerpetualInstrument instrument, int leverage) =>
            await access.Set(instrument.Symbol, leverage)
            && (access.ReadCurrent is null || await access.ReadCurrent(instrument.Symbol) == leverage + "x");

        /// <summary>
        /// Handles one exchange's contracts one at a time and returns "exchange confirmed/total". A
        /// contract counts only if the write succeeds and, where a reader exists, reads back as the
        /// same value.
        /// </summary>
        private async Task<string> ApplyInstrumentLeveragesAsync(IGrouping<string, PerpetualInstrument> instruments)
        {
            int updated = 0;
            MarketLeverageAccess access;
            try { access = ReadMarketLeverageAccess(instruments.Key); }
            catch (Exception ex) { Logger.LogInterval($"{instruments.Key} 杠杆设置失败：{ex.Message}"); return $"{instruments.Key} 0/{instruments.Count()}"; }
            foreach (var instrument in instruments)
            {
                // Stops the whole group once the window unloads, a clear starts or authorization
                // is lost.
                if (!IsLoaded || _closingAll || !EnsureAuthorized()) break;
                try
                {
                    var allowed = await access.Available(instrument.Symbol);
                    // Uses the highest allowed value. For example, [5, 10, 20] gives 20, and the
                    // read-back must then equal "20x". An empty list gives 0, which is logged as a
                    // failure.
                    var leverage = allowed.DefaultIfEmpty(0).Max();
                    if (leverage <= 0) throw new InvalidOperationException("未取得可用杠杆。");
                    // Checked again because the leverage query awaited, and a clear or sign-out
                    // may have begun in the meantime.
                    if (!IsLoaded || _closingAll || !EnsureAuthorized()) break;
                    if (await ApplyMarketLeverageAsync(access, instrument, leverage)) updated++;
                    else Logger.LogInterval($"{instrument} 未确认设为 {leverage}x。");
                }
                catch (Exception ex) { Logger.LogInterval($"{instrument} 杠杆设置失败：{ex.Message}"); }
                // The pause also follows a failed contract, so requests to one exchange stay at
                // least 230 ms apart.
                await Task.Delay(230);
            }
            // The total still counts contracts skipped by an early break, so those show as not
            // updated.
            return $"{instruments.Key} {updated}/{instruments.Count()}";
        }
        private async void AutoPerpetualPair_Click(object sender, RoutedEventArgs e)
        {
            if (!CanStartMultiPair(closing: false, allowConcurrent: true)) return;
            // reserved stays null unless every check and the confirmation pass, and only then does
            // a session start.
            _startingMultiPair = true; PerpetualAutoPlan reserved = null; SetPairButtons(false);
            try
            {
                var (first, second) = ReadConfiguredPerpetualLegs();
                // A reference first leg needs no equity protection of its own; only the second leg
                // must provide it.
                bool referenceTwoLeg = first.Venue is PerpetualReferenceVenue;
                if (first.Venue.Exchange == second.Venue.Exchange) throw new ArgumentException("两腿必须选择不同交易所。");
                EnsureLegacyLegsAvailable(first, second);
                if ((!referenceTwoLeg && !(first.Venue is IPerpetualEquityVenue)) || !(second.Venue is IPerpetualEquityVenue))
                    throw new InvalidOperationException("所选平台尚未全部接入 USDT 净值保护，可先手动配对。");
                // The coin limit must be positive and the open spread zero or more.
                if (!PositionPnl.TryGetPositive(txtPerpetualQuantity.Text, out var maxCoins)
                    || !decimal.TryParse(txtPerpetualOpenSpread.Text, out var openSpread) || openSpread < 0)
                    throw new ArgumentException("请输入有效的开仓币数和开仓价差。");
                var exits = ReadPerpetualExits(out var closeSpread);
                if (!TryReadAccountLossLimits(out var accountLimits, reportError: true))
                    throw new ArgumentException("请先在行情监控页设置账户亏损保护。");
                bool firstLong = cmbPerpetualDirection.SelectedIndex == 0;
                string direction = referenceTwoLeg ? "B 腿自动判断做多或做空" : (firstLong ? "第一腿多 / 第二腿空" : "第一腿空 / 第二腿多");
                // The operation interval has a floor of 3 seconds: a setting of 1 gives 3 s, and a
                // setting of 5 gives 5 s.
                PerpetualAutoPlan requested = new(first, second, firstLong, maxCoins, openSpread, closeSpread, accountLimits,
                    TimeSpan.FromSeconds((double)Math.Max(3m, gvar.操作间隔秒)))
                {
                    ExitRules = exits,
                    BookMaximumAge = referenceTwoLeg
                        ? (ReadAutoQuoteAge() is { } age ? age : throw new ArgumentException(AutoQuoteAgeRange))
                        : null
                };
                // Two sessions may not watch the same contract, since each opens and closes
                // positions on its own.
                if (_multiPairSessions.Any(session => session.Plan.Overlaps(requested))) throw new InvalidOperationException("有合约已由另一组自动交易监控。请先停止重叠组合。");
                if (MessageBox.Show(this, $"{first.Instrument} / {second.Instrument}\n{direction} · 开仓币数上限 {QuantityRule.Format(maxCoins)}" + "\n" +
                         $"开仓价差 {QuantityRule.Format(openSpread)} · 平仓价差 {(exits.OnSpread ? QuantityRule.Format(closeSpread) : "关闭")} · 止盈 {(exits.Profit is { } tp ? $"{QuantityRule.Format(tp)} USDT" : "关闭")} · 止损 {(exits.Loss is { } sl ? $"{QuantityRule.Format(sl)} USDT" : "关闭")}" + "\n" + "程序将在符合条件时持续开平本次自动交易建立的仓位。确认启动实盘自动交易？", "多所自动交易",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                    if (chkAllowPerpetualTrade.IsChecked == true && !_accountLossTripped && EnsureAuthorized()) reserved = requested;
            }
            catch (Exception ex) { txtPerpetualPairDetails.Text = "多所自动交易已中止。" + ex.Message; Logger.Log(txtPerpetualPairDetails.Text); }
            finally { _startingMultiPair = false; SetPairButtons(true); }
            // Runs after the finally block, so the starting flag and buttons are reset before the
            // long-running session is awaited.
            if (reserved != null) await RunMultiPairSessionAsync(reserved);
        }
        /// <summary>
        /// Waits for the stopped sessions on this exchange to finish, clears its positions, then
        /// adds the closes still waiting for a check.
        /// </summary>
        private async Task<string> ClearSingleVenueAsync(string exchange, string[] symbols, Func<bool> authorized,
            CancellationToken token)
        {
            var recovery = ReadAccountClearRecovery(exchange);
            // Picks the sessions that touch this exchange, whose completion the clear waits for,
            // and a clearer bound to this window and the clear token.
            var scope = new VenueClearSessions
            {
                sessions = _multiPairSessions.Where(new PositionClearRun { exchanges = [exchange] }.Touches).ToArray(),
                clear = new ExchangePositionClear { run = new PositionClearRun { window = this }, clearToken = token }
            };
            var result = await RunAccountClearAsync(exchange, scope.sessions.Select(session => session.Completion),
                () => authorized() ? scope.clear.ClearExchangePositionsAsync(exchange, symbols, recovery)
                    : Task.FromResult(exchange + " · 授权状态已变化，本次未发单。"),
                token, TimeSpan.FromSeconds(15));
            // The summary also lists closes in the recovery record that still need a check.
            return AppendPendingClearSummary(result, exchange, recovery);
        }

        private async Task ClearAccountsAsync(string first, string second)
        {
            void ShowClearMessage(string message) => MessageBox.Show(this, message, "一键清仓");
            // A refusal is shown through the clear dialog title.
            if (!CanStartMultiPair(true, true, true, ShowClearMessage, true)) return;
            var exchanges = new[] { first, second };
            var clearableRows = DisplayedMarketRows.Where(new PositionClearScope { window = this, first = first, second = second }.MatchesPair).ToArray();
            // Each side gets its own base list with case-insensitive duplicates removed, and
            // venues that cannot close positions are dropped.
            var venueQueries = new[]
                {
                    (Exchange: first, Bases: clearableRows.Select(row => row.币种A).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()),
                    (Exchange: second, Bases: clearableRows.Select(row => row.币种B).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()),
                }
                .Where(venue => RankedMarketVenues.CanClosePositions(venue.Exchange)).ToArray();
            var unavailable = exchanges.Where(exchange => !RankedMarketVenues.CanClosePositions(exchange))
                .Select(exchange => $"{exchange} · {RankedMarketVenues.AccountClearUnavailableReason(exchange)}").ToArray();
            // Nothing is clearable, so only the reasons are shown, before any flag is set.
            if (venueQueries.Length == 0)
            {
                ShowClearMessage(string.Join(Environment.NewLine, unavailable));
                return;
            }
            // The four venues in the first arm always clear all their USDT perpetual positions.
            // Any other venue clears every position if it supports bulk positions, or else only
            // the monitored contracts.
            var settlementLabels = venueQueries.Select(venue => venue.Exchange switch
            {
                "CoinW" or "OrangeX" or "CoinUp.io" or "BingX" => $"{venue.Exchange} 全部 USDT 永续持仓",
                _ => HasBulkPositions(venue.Exchange) ? $"{venue.Exchange} 全部合约持仓" : $"{venue.Exchange} 行情监控中的合约持仓",
            });
            string scope = string.Join("、", settlementLabels);
            using CancellationTokenSource clearCancellation = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
            // Publishing the scope lets other code cancel this clear while it runs.
            _accountClearScope = (first, second, clearCancellation);
            _closingAll = true;
            UpdateAccountClearButtons();
            string? report = null;
            var clearingStarted = false;
            try
            {
                var prompt = $"确认清理 {scope}？相关自动交易将停止。";
                if (unavailable.Length != 0) prompt += Environment.NewLine + string.Join(Environment.NewLine, unavailable);
                if (MessageBox.Show(this, prompt, "一键清仓", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Checked after the dialog because credentials may have changed while it was open.
                clearCancellation.Token.ThrowIfCancellationRequested();
                if (!EnsureAuthorized()) return;
                if (自动交易 && exchanges.Any(exchange => exchange is "币安" or "OKX"))
                    SetAutoTrade(false);
                var activeSessions = _multiPairSessions.Where(new PositionClearRun { exchanges = exchanges }.Touches).ToArray();
                // Sessions are stopped before clearing; ClearSingleVenueAsync then waits for them
                // to finish so they cannot reopen positions.
                foreach (var session in activeSessions)
                    session.Stop();
                Logger.Log($"【一键清仓】开始 · {scope}。");
                // From here on, orders may have been sent, which decides the wording of the
                // failure reports.
                clearingStarted = true;
                var results = await Task.WhenAll(venueQueries.Select(venue =>
                    ClearSingleVenueAsync(venue.Exchange, venue.Bases, authorized: EnsureAuthorized, token: clearCancellation.Token)));
                if (clearingStarted) 上次操作时间 = DateTime.Now;
                report = string.Join(Environment.NewLine, results.Concat(unavailable));
            }
            catch (Exception) when (_marketVenueStop.IsCancellationRequested) { return; }
            catch (Exception) when (clearCancellation.IsCancellationRequested)
            {
                report = clearingStarted ? "API 凭证已变更，已停止继续清仓。请核对已提交的委托及实际持仓。"
                    : "API 凭证已变更，本次清仓未发单。";
            }
            catch (Exception ex)
            {
                Logger.Log($"【一键清仓】{ex.Message}");
                report = clearingStarted ? "清仓复查未完成，请核对当前持仓与交易日志。" : "清仓准备未完成，本次未发单。";
            }
            finally { _accountClearScope = null; _closingAll = false; UpdateAccountClearButtons(); }
            // Positions are re-read only if a clear was attempted and venues are still running.
            if (clearingStarted && !_marketVenueStop.IsCancellationRequested)
            {
                CancelPositionPairRead();
                await RefreshPositionPairViewAsync(force: true);
            }
            // report stays null when the user declines, authorization fails or venues stop.
            if (report != null)
            {
                Logger.Log($"【一键清仓】{report.Replace(Environment.NewLine, "；")}");
                MessageBox.Show(this, report, "一键清仓");
            }
        }
    }
}

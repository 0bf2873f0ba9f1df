/*
 * Drives the perpetual-pair panel of the main window. It loads venue credentials into the editor
 * and invalidates the account, position and history views that depend on them. It runs
 * time-limited inspections that can prefill quantity and fee-based exit thresholds, and it submits
 * manual open or close orders. It also hosts automated sessions kept in _multiPairSessions. The
 * flags _multiPairManualWorking and _startingMultiPair, together with that session list, feed
 * _multiPairWorking and the CanStartMultiPair gate. Each session is added to the list before it
 * runs and removed in a finally block, and the shared displays are refreshed after every add or
 * remove.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes saved credentials, or blanks when credentials is null, into the chosen venue's
        /// inputs. A snapshot taken before the writes is compared with the inputs read afterwards,
        /// so dependent views are invalidated only when a field really changed.
        /// </summary>
        private void ApplyPerpetualVenueCredentials(string venue, PerpetualVenueCredentials credentials)
        {
            // Snapshot of the current inputs, taken before any field is overwritten, so the
            // comparison after the writes can detect a real change.
            PerpetualVenueCredentials before = ReadVenueCredentialInputs(venue);
            // The previous flag value is kept and restored, not reset to false, so a call made
            // inside another refresh leaves the outer refresh still marked as running.
            bool priorRefreshing = _refreshingRankedCredentialEditor;
            _refreshingRankedCredentialEditor = true;
            try
            {
                if (venue == "Bitget")
                {
                    // Bitget is the only venue here that uses plain text boxes. Every other venue
                    // goes through the PasswordBox tuple below.
                    txtPairBitgetKey.Text = credentials?.Key ?? "";
                    txtPairBitgetSecret.Text = credentials?.Secret ?? "";
                    txtPairBitgetPassphrase.Text = credentials?.Passphrase ?? "";
                }
                else
                {
                    // Not every venue has a passphrase or a version field, so those tuple items
                    // can be null and are checked before use.
                    var (key, secret, passphrase, version) = PerpetualCredentialFields(venue);
                    key.Password = credentials?.Key ?? "";
                    secret.Password = credentials?.Secret ?? "";
                    if (passphrase != null) passphrase.Password = credentials?.Passphrase ?? "";
                    // Only edgeX has the extra signer field, which is filled from TradingKey.
                    if (venue == "edgeX") txtPairEdgeXSigner.Password = credentials?.TradingKey ?? "";
                    if (version != null)
                    {
                        // A saved Version wins. Without one, each venue gets its own default: for
                        // example, dYdX gets "0", Lighter gets "3", GRVT and edgeX stay empty, and
                        // any other venue gets "2".
                        version.Text = credentials?.Version ?? venue switch
                        {
                            "dYdX" => "0",
                            "Lighter" => "3",
                            "GRVT" or "edgeX" => "",
                            _ => "2",
                        };
                    }
                }
            }
            finally
            {
                _refreshingRankedCredentialEditor = priorRefreshing;
            }
            // Re-reads the inputs after the writes and compares them with the snapshot, so
            // reloading identical credentials leaves the account views alone.
            if (ReadVenueCredentialInputs(venue) != before)
            {
                // The cached GRVT account is dropped so that it is looked up again with the new
                // credentials.
                if (venue == "GRVT") _grvtAccount = null;
                InvalidateVenueAccountViews(venue);
            }
        }

        /// <summary>
        /// Reacts to edits of the Binance/OKX key boxes. Trade history is invalidated and
        /// relabelled only if the open history context uses that exchange, and the equity cards are
        /// refreshed only if one of the two market venue selectors shows it.
        /// </summary>
        private void LegacyCredentialEdited(string exchange)
        {
            if (_historyContext is { } context
                && (context.First.Exchange == exchange || context.Second.Exchange == exchange))
            {
                InvalidateHistoryResults();
                UpdateHistoryVenueLabels();
            }

            if (SelectedPerpetualVenue(cmbMarketVenueA) == exchange
                || SelectedPerpetualVenue(cmbMarketVenueB) == exchange)
            {
                UpdateMarketVenueEquityCards();
            }
        }

        /// <summary>
        /// Compares the trimmed key boxes with the values held in gvar and returns a restart hint
        /// when they differ. Only the 币安 and OKX names are checked; any other exchange yields false
        /// and so null.
        /// </summary>
        private string? UnappliedLegacyCredentialHint(string exchange)
        {
            bool changed = exchange switch
            {
                "币安" => txtBinanceKey.Text.Trim() != gvar.binance_APIkey.Trim()
                    || txtBinanceSecret.Text.Trim() != gvar.binance_APIsecret.Trim(),
                "OKX" => txtOKXKey.Text.Trim() != gvar.okx_APIkey.Trim()
                    || txtOKXSecret.Text.Trim() != gvar.okx_APIsecret.Trim()
                    || txtOKXPassphrase.Text.Trim() != gvar.okx_passphrase.Trim(),
                _ => false,
            };
            return changed ? exchange + " API 凭证已编辑，保存并重启后可查询新账户。" : null;
        }

        /// <summary>
        /// Clears every view built from the old credentials of a venue. The early return skips all
        /// of this until settings persistence is ready.
        /// </summary>
        private void InvalidateVenueAccountViews(string venue)
        {
            if (!_settingsPersistenceReady) return;
            CancelAccountClearForCredentialChange(venue);
            if (SelectedPerpetualVenue(cmbMarketVenueA) == venue
                || SelectedPerpetualVenue(cmbMarketVenueB) == venue)
                UpdateMarketVenueEquityCards();
            // An in-flight position read for this venue is cancelled. Setting the next poll time
            // to DateTimeOffset.MinValue puts it before any real time, so the next poll is already
            // due, and the three position boxes show a pending text until then.
            if (_positionPairRequested is { } positionPair
                && (positionPair.First.Exchange == venue || positionPair.Second.Exchange == venue))
            {
                CancelPositionPairRead();
                _nextPositionPairPoll = DateTimeOffset.MinValue;
                txtSelectedPositionA.Text = txtSelectedPositionB.Text
                    = txtCombinedPositions.Text = "待查询…";
            }
            if (_historyContext is { } context
                && (context.First.Exchange == venue || context.Second.Exchange == venue))
            {
                InvalidateHistoryResults();
                lblHistoryStatus.Text = venue + " API 凭证已更新，请重新查询成交。";
            }
        }

        /// <summary>
        /// Counts as busy while a manual order runs, while a session is starting, or while any
        /// automated session is in the list.
        /// </summary>
        private bool _multiPairWorking => _multiPairManualWorking || _startingMultiPair || _multiPairSessions.Count > 0;

        /// <summary>
        /// Each of the three async void click handlers forwards to InspectPairAsync, which catches
        /// every exception itself, so none escapes into the dispatcher.
        /// </summary>
        private async void InspectPerpetualPair_Click(object sender, RoutedEventArgs e) =>
            await InspectPairAsync(PairInspectionAction.Inspect);

        private async void FillPerpetualPairSize_Click(object sender, RoutedEventArgs e) =>
            await InspectPairAsync(PairInspectionAction.FillQuantity);

        private async void FillPerpetualFeeThresholds_Click(object sender, RoutedEventArgs e) =>
            await InspectPairAsync(PairInspectionAction.FillFeeThresholds);

        /// <summary>
        /// Disables the pair buttons, reads both configured legs, and inspects them with a
        /// 12-second timeout. It then optionally fills the quantity or the fee thresholds. The
        /// buttons are re-enabled in finally whatever the outcome.
        /// </summary>
        private async Task InspectPairAsync(PairInspectionAction action)
        {
            SetPairButtons(false);
            txtPerpetualPairDetails.Text = TradeOnlySecondLeg
                ? "正在读取 A 腿参考行情和 B 腿账户…"
                : "正在核对两腿账户和盘口…";
            // The form revision is captured before the await so that a result computed from
            // parameters edited mid-query can be thrown away.
            long revision = _pairFormRevision;
            // Index 0 of the direction combo means the first leg goes long and the second goes
            // short.
            bool firstLong = cmbPerpetualDirection.SelectedIndex == 0;
            try
            {
                var (first, second) = ReadConfiguredPerpetualLegs();
                // A leg already used by a running session is refused. The first leg is skipped
                // when it is only a price reference (PerpetualReferenceVenue).
                if (_multiPairSessions.Any(session =>
                    (first.Venue is not PerpetualReferenceVenue && session.Plan.Uses(first.Instrument))
                    || session.Plan.Uses(second.Instrument)))
                    throw new InvalidOperationException("该合约已由自动交易监控，请查看运行列表。");
                PerpetualPairInspection inspection;
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                    inspection = await PerpetualPairExecution.InspectAsync(first, second, timeout.Token);
                // The form changed while the inspection was awaited, so the stale details are not
                // shown or applied.
                if (revision != _pairFormRevision)
                {
                    txtPerpetualPairDetails.Text = "查询期间组合参数已修改，请重新校验。";
                    return;
                }
                string details = DescribePerpetualInspection(inspection, firstLong);
                if (action == PairInspectionAction.FillQuantity)
                    details += Environment.NewLine + ApplyDefaultPerpetualSize(inspection, firstLong);
                if (action == PairInspectionAction.FillFeeThresholds)
                    details += Environment.NewLine + ApplyPerpetualFeeThresholds(inspection, firstLong);
                txtPerpetualPairDetails.Text = details;
            }
            catch (OperationCanceledException) { txtPerpetualPairDetails.Text = "校验超时，请检查交易所 API 连接后重试。"; }
            catch (Exception ex) { txtPerpetualPairDetails.Text = "校验未完成。" + ex.Message; }
            finally { SetPairButtons(true); }
        }

        /// <summary>
        /// Proposes twice the paired minimum opening size. It requires fresh books, opening to be
        /// allowed and a known minimum.
        /// </summary>
        private string ApplyDefaultPerpetualSize(PerpetualPairInspection inspection, bool firstLong)
        {
            if (!inspection.HasFreshBooks(DateTimeOffset.UtcNow)
                || !inspection.AllowsOpening
                || inspection.MinimumOpeningSize(firstLong) is not { } minimum)
                return "当前无法取得可开仓的配对最小币数。";

            // Example: a minimum of 0.01 requests 0.02. If the match can only produce 0.019, it is
            // rejected below, because the proposal must equal exactly twice the minimum.
            var requested = minimum.BaseAmount * 2m;
            // Fits the requested amount to both the first leg's opening rule and the second leg's
            // opening quantity limits.
            var matched = PerpetualPairSizing.Match(
                requested,
                inspection.FirstOpeningRule,
                inspection.SecondSnapshot.OpeningQuantity);
            if (matched is not { } size || size.BaseAmount != requested)
                return "两倍最小币数超过两腿可配对的下单范围。";

            // Allow-trade is cleared so that a prefilled size must be re-confirmed before any
            // order is sent.
            chkAllowPerpetualTrade.IsChecked = false;
            txtPerpetualQuantity.Text = size.BaseAmount.ToString(
                PlainDecimalFormat, System.Globalization.CultureInfo.CurrentCulture);
            return $"已填入两倍最小币数 {txtPerpetualQuantity.Text} {inspection.FirstSnapshot.Quantity.BaseAsset}。";
        }

        /// <summary>
        /// Sets open spread, take-profit and stop-loss from the estimated opening fee cost for a
        /// quantity. It uses the quantity typed by the user if there is one, otherwise twice the
        /// minimum. Conversion rates must be fresh as well as the books.
        /// </summary>
        private string ApplyPerpetualFeeThresholds(PerpetualPairInspection inspection, bool firstLong)
        {
            if (ReadFeeMultipliers() is not { } multipliers)
                return "请在行情监控页将三个手续费填充倍数填为正数。";
            var now = DateTimeOffset.UtcNow;
            if (!inspection.HasFreshBooks(now) || !inspection.HasFreshConversion(now))
                return "盘口或汇率已过期，请重新预设。";
            if (!inspection.AllowsOpening || inspection.MinimumOpeningSize(firstLong) is not { } minimum)
                return "当前无法取得可开仓的配对最小币数。";

            bool typedQuantity = !string.IsNullOrWhiteSpace(txtPerpetualQuantity.Text);
            var requested = minimum.BaseAmount * 2m;
            // When a quantity is typed, TryGetPositive overwrites requested, and a non-positive or
            // unparsable value returns an error.
            if (typedQuantity
                && !PositionPnl.TryGetPositive(txtPerpetualQuantity.Text, out requested))
            {
                return "请输入有效的开仓币数。";
            }

            var size = PerpetualPairSizing.Match(
                requested,
                inspection.FirstOpeningRule,
                inspection.SecondSnapshot.OpeningQuantity);
            // A typed amount may be adjusted by the match as long as it stays at or above the
            // minimum. The automatic 2×minimum amount must match exactly, as in the default-size
            // fill.
            if (size is not { } matchedSize || matchedSize.BaseAmount < minimum.BaseAmount
                || !typedQuantity && matchedSize.BaseAmount != requested)
                return "开仓币数不符合两腿配对下单范围。";
            decimal quantity = matchedSize.BaseAmount;
            if (inspection.EstimateFeeThresholds(quantity, multipliers, now) is not { } thresholds)
                return "无法取得有效的两腿开仓手续费成本。";
            chkAllowPerpetualTrade.IsChecked = false;
            // A typed quantity is left as written, even though the thresholds use the matched
            // amount.
            if (!typedQuantity) txtPerpetualQuantity.Text = FormatTradeInput(quantity);
            txtPerpetualOpenSpread.Text = FormatTradeInput(thresholds.OpenSpread);
            txtPerpetualCloseSpread.Text = "0";
            txtPerpetualProfitExit.Text = FormatTradeInput(thresholds.TakeProfit);
            txtPerpetualLossExit.Text = FormatTradeInput(thresholds.StopLoss);
            // Spread-based exit is only enabled when both legs trade. In B-leg-only mode only the
            // profit and loss exits are switched on.
            chkPerpetualSpreadExit.IsChecked = !inspection.SecondOnly;
            chkPerpetualLossExit.IsChecked = chkPerpetualProfitExit.IsChecked = true;
            return $"按 {FormatTradeInput(quantity)} {inspection.FirstSnapshot.Quantity.BaseAsset} 的{(inspection.SecondOnly ? "B 腿" : "两腿")}开仓手续费填入开仓价差、止盈和止损，平仓价差为 0。";
        }

        private async void OpenPerpetualPair_Click(object sender, RoutedEventArgs e) => await ExecutePerpetualPairAsync(false);
        private async void ClosePerpetualPair_Click(object sender, RoutedEventArgs e) => await ExecutePerpetualPairAsync(true);

        /// <summary>
        /// Submits one manual open or close. The order of steps is: gate check, busy flag, leg
        /// validation, input parsing, a confirmation for closes, then a 45-second execution. Any
        /// failure is shown and logged, and the busy flag is cleared in finally.
        /// </summary>
        private async Task ExecutePerpetualPairAsync(bool closing)
        {
            if (!CanStartMultiPair(closing)) return;
            _multiPairManualWorking = true;
            SetPairButtons(false);
            try
            {
                var (first, second) = ReadConfiguredPerpetualLegs();
                // A reference first leg means only the second leg places orders.
                bool second_only = first.Venue is PerpetualReferenceVenue;
                if (first.Venue.Exchange == second.Venue.Exchange)
                    throw new ArgumentException("两腿必须选择不同交易所。");
                bool firstLong = cmbPerpetualDirection.SelectedIndex == 0;
                // The quantity stays 0 when closing. It is parsed, and must be positive, only for
                // opening.
                decimal quantity = 0;
                if (!closing && !PositionPnl.TryGetPositive(txtPerpetualQuantity.Text, out quantity))
                    throw new ArgumentException("开仓币数须填正数。");
                decimal close = 0;
                string action = closing ? "平仓" : "开仓";
                if (closing)
                {
                    // The close spread is parsed only for a two-leg close, because a B-leg-only
                    // close has no spread condition.
                    if (!second_only && !decimal.TryParse(txtPerpetualCloseSpread.Text, out close))
                        throw new ArgumentException("请填写有效的平仓价差。");
                    string prompt = second_only
                    ? $"{second.Instrument} · B 腿{(firstLong ? "空" : "多")}仓\n确认提交实盘减仓订单？"
                    : $"{first.Instrument} / {second.Instrument}\n{(firstLong ? "第一腿多 / 第二腿空" : "第一腿空 / 第二腿多")}，平仓价差 {QuantityRule.Format(close)}。\n达到条件后将提交实盘减仓订单。确认平仓？";
                    // The dialog defaults to No, so dismissing it or pressing Enter cancels the
                    // close.
                    if (MessageBox.Show(this, prompt, "确认平仓", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                        return;
                }
                txtPerpetualPairDetails.Text = "正在校验并" + action + "…";
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                // There are three routes: B-leg-only close, two-leg close through ExecuteAsync, or
                // manual open. Each receives a callback that reads the allow-trade checkbox, so
                // the execution code can read its current state while it runs.
                var result = closing
                ? (second_only
                    ? await _perpetualExecution.CloseSecondManuallyAsync(first, second, firstLong, timeout.Token, () => chkAllowPerpetualTrade.IsChecked == true)
                    : await _perpetualExecution.ExecuteAsync(first, second, firstLong, true, quantity, close, timeout.Token, () => chkAllowPerpetualTrade.IsChecked == true))
                : await _perpetualExecution.OpenManuallyAsync(first, second, firstLong, quantity, timeout.Token, () => chkAllowPerpetualTrade.IsChecked == true);
                ShowPairExecution(first, second, closing, result, false);
            }
            catch (Exception ex)
            {
                txtPerpetualPairDetails.Text = "配对执行中止。" + ex.Message;
                Logger.Log(txtPerpetualPairDetails.Text);
            }
            finally
            {
                _multiPairManualWorking = false;
                SetPairButtons(true);
            }
        }

        /// <summary>
        /// Builds the automatic exit rules from the exit checkboxes and throws ArgumentException
        /// with a user message when a checked exit lacks a valid value or when no exit is enabled.
        /// </summary>
        private PerpetualExitRules ReadPerpetualExits(out decimal close)
        {
            // Returns null for an unchecked exit. A checked exit must hold a positive amount or it
            // throws.
            decimal? ReadAmount(CheckBox enabled, TextBox input, string label)
            {
                if (enabled.IsChecked != true) return null;
                return PositionPnl.TryGetPositive(input.Text, out decimal result) ? result
                    : throw new ArgumentException("已勾选" + label + "，请填写大于 0 的 USDT 金额。");
            }

            bool hasSpread = !TradeOnlySecondLeg && chkPerpetualSpreadExit.IsChecked == true;
            // close is always parsed but only required when the spread exit is on. On failure it
            // stays 0.
            if (!decimal.TryParse(txtPerpetualCloseSpread.Text, out close) && hasSpread)
                throw new ArgumentException("已勾选价差出场，请填写有效的平仓价差。");
            decimal? profit = ReadAmount(chkPerpetualProfitExit, txtPerpetualProfitExit, "止盈");
            decimal? loss = ReadAmount(chkPerpetualLossExit, txtPerpetualLossExit, "止损");
            var exits = new PerpetualExitRules(hasSpread, profit, loss);
            if (!exits.IsValid) throw new ArgumentException(TradeOnlySecondLeg
                ? "请设置 B 腿的止盈或止损金额。"
                : "请至少勾选一种自动平仓条件。");
            return exits;
        }

        /// <summary>
        /// Registers and runs one automated pair session until it stops or fails. Failures are
        /// recorded in the session status, not rethrown, and the session is always removed from the
        /// list and disposed.
        /// </summary>
        private async Task RunMultiPairSessionAsync(PerpetualAutoPlan plan,
            Action<string>? reportStatus = null,
            Action<bool, PairExecutionResult>? reportExecution = null,
            PerpetualAutoEquityCache? sharedEquity = null,
            PerpetualAutoBatchWaitingLog? batchWaitingLog = null)
        {
            var session = new PerpetualAutoSession(plan);
            try
            {
                _multiPairSessions.Add(session);
                // B-leg-only sessions on the same second exchange share one equity cache, which is
                // created with the market-venue stop token when none exists. In this case the
                // cache replaces any sharedEquity the caller passed in.
                if (plan.SecondOnly)
                {
                    if (!_singleLegEquities.TryGetValue(plan.Second.Venue.Exchange, out sharedEquity))
                        _singleLegEquities[plan.Second.Venue.Exchange] =
                            sharedEquity = new PerpetualAutoEquityCache(plan, _marketVenueStop.Token);
                    RefreshMarketVenueSubscriptions();
                }
                RefreshMultiPairAutoDisplay();
                // Account-loss settings stay locked while any session runs. They are unlocked in
                // the finally block below only when the list becomes empty.
                accountLossSettings.IsEnabled = false;
                chkAllowPerpetualTrade.IsChecked = false;
                txtPerpetualPairDetails.Text = session.Pair + " 已加入运行列表。";
                var callbacks = new AutoSessionCallbacks
                {
                    window = this, session = session, plan = plan, reportStatus = reportStatus,
                    reportExecution = reportExecution, sharedEquity = sharedEquity, batchWaitingLog = batchWaitingLog
                };
                try
                {
                    // Opening is timed in one of two ways. Plans that evaluate both directions get
                    // the opening-signal reader and waiter with no operation-interval check; other
                    // plans get 检查操作间隔 instead. Exit-signal callbacks are passed only for
                    // B-leg-only plans.
                    await new PerpetualAutoPair(_perpetualExecution).RunAsync(
                    plan,
                    EnsureAuthorized,
                    callbacks.ReportStatus,
                    callbacks.ReportExecution,
                    session.StopToken,
                    callbacks.ReportEquity,
                    callbacks.CanOpen,
                    plan.EvaluateBothDirections ? null : 检查操作间隔,
                    sharedEquity,
                    plan.EvaluateBothDirections ? callbacks.ReadOpeningSignal : null,
                    plan.EvaluateBothDirections ? session.WaitForOpeningSignalAsync : null,
                    callbacks.LogWaitingReason,
                    plan.SecondOnly ? callbacks.ReadExitSignal : null,
                    plan.SecondOnly ? session.WaitForExitSignalAsync : null);
                }
                catch (Exception executionError)
                {
                    session.SetStatus("多所自动交易已中止。" + executionError.Message);
                    reportStatus?.Invoke(session.Status);
                }
                finally
                {
                    // The equity label is only updated when the ended session belongs to the mode
                    // currently shown.
                    if (plan.SecondOnly == TradeOnlySecondLeg)
                        lblMultiPairEquity.Text = "最近结束 · " + session.Pair + " · " + session.Status;
                    Logger.Log("【多所自动交易】" + session.Pair + " · " + session.Status);
                    _multiPairSessions.Remove(session);
                    if (plan.SecondOnly)
                    {
                        // The shared cache for this exchange is dropped only after the last
                        // B-leg-only session on it ends.
                        if (!_multiPairSessions.Any(callbacks.SharesSecondVenue))
                            _singleLegEquities.Remove(plan.Second.Venue.Exchange);
                        RefreshMarketVenueSubscriptions();
                    }
                    RefreshMultiPairAutoDisplay();
                    // The account-loss label returns to its idle text when the last
                    // both-directions session ends, unless protection has tripped.
                    if (plan.BothDirections && !_accountLossTripped
                        && !_multiPairSessions.Any(active => active.Plan.BothDirections))
                        lblAccountLoss.Text = "待启动";
                    if (_multiPairSessions.Count == 0)
                        accountLossSettings.IsEnabled = true;
                    // Credential edits held back while sessions ran are saved now.
                    if (_editedVenueCredentials.Count > 0) QueueSettingsSave();
                }
            }
            finally
            {
                // Disposal is in the outer finally, so it happens even if registration or display
                // setup throws before the run starts.
                session.Dispose();
            }
        }

        /// <summary>
        /// Syncs the stop-all button, the auto-trade button and the status badge with the running
        /// sessions. The null checks let it run before the controls exist.
        /// </summary>
        private void RefreshMultiPairAutoDisplay()
        {
            if (btnStopAllPerpetualPairs != null)
                btnStopAllPerpetualPairs.IsEnabled = _multiPairSessions.Any(session =>
                    session.Plan.SecondOnly == TradeOnlySecondLeg);
            // While 自动交易 is set, the shared auto-trade button and badge are left alone.
            if (自动交易 || btnAutoTrade == null || dgPrices == null) return;
            bool active = _multiPairSessions.Count > 0;
            bool bothDirections = _multiPairSessions.Any(session => session.Plan.BothDirections);
            btnAutoTrade.Content = bothDirections ? "停止自动交易" : "启动自动交易";
            btnAutoTrade.Background = bothDirections ? System.Windows.Media.Brushes.DarkGreen
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(176, 136, 0));
            // A tripped account-loss state keeps its own badge text, so the badge and dot are not
            // overwritten.
            if (_accountLossTripped) return;
            lblAutoBadge.Text = active ? $"自动交易:开（{_multiPairSessions.Count} 组）" : "自动交易:关";
            lblAutoBadge.Foreground = (System.Windows.Media.Brush)FindResource(active
                ? "AccentCyanBrush" : "TextSecondaryBrush");
            dotAuto.Fill = active ? System.Windows.Media.Brushes.Green
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(110, 118, 129));
        }

        /// <summary>
        /// Reports one execution result. It writes receipts to the journal, starts the cooldown
        /// when orders were attempted, and shows and logs the outcome.
        /// </summary>
        private void ShowPairExecution(PerpetualTradeLeg first, PerpetualTradeLeg second, bool closing, PairExecutionResult result, bool automated)
        {
            string action = $"{(first.Venue is PerpetualReferenceVenue ? $"B 腿单独{(closing ? "平仓" : "开仓")}" : $"{(closing ? "平仓" : "开仓")}")} {(first.Venue is PerpetualReferenceVenue ? second.Instrument + "（参考 " + first.Instrument + "）" : first.Instrument + " / " + second.Instrument)}";
            ExecutionJournal.Report(result.Receipts, action, result.SignalSpread, first.Venue.Exchange, second.Venue.Exchange);
            // The stamp starts the cooldown that 检查操作间隔 compares against gvar.操作间隔秒.
            if (result.AttemptedClientIds.Count > 0) 上次操作时间 = DateTime.Now;
            // Detailed per-order identifiers are preferred. Without them the attempted client ids
            // are listed, and otherwise there is nothing to list.
            string[] attempts = result.OrderAttempts.Count > 0
                ? result.OrderAttempts.Select(attempt => $"{attempt.Exchange} {attempt.Symbol} · {attempt.DescribeIdentifiers()}").ToArray()
                : result.AttemptedClientIds.Count > 0
                    ? new[] { "客户端单号 " + string.Join(", ", result.AttemptedClientIds) }
                    : Array.Empty<string>();
            // Automated results only take over the details box when they need review. Manual
            // results are always shown.
            if (!automated || result.State == PairExecutionState.NeedsReview)
            {
                txtPerpetualPairDetails.Text = action + Environment.NewLine + result.Message;
                if (result.State == PairExecutionState.NeedsReview && attempts.Length > 0)
                    txtPerpetualPairDetails.Text += Environment.NewLine + string.Join(Environment.NewLine, attempts);
            }
            // Automated Skipped results are not logged.
            if (!automated || result.State != PairExecutionState.Skipped)
                Logger.Log($"{action} · {result.State} · {result.Message}" + (attempts.Length > 0 ? " · " + string.Join("；", attempts) : ""));
        }

        private void StopMultiPairAuto()
        {
            // A snapshot is iterated because the list can change while sessions stop.
            foreach (var session in _multiPairSessions.ToArray()) session.Stop();
        }

        private void StopPerpetualSession_Click(object sender, RoutedEventArgs e)
        {
            // The row's session comes from the clicked button's DataContext.
            if (sender is System.Windows.Controls.Button button
                && button.DataContext is PerpetualAutoSession session)
                session.Stop();
        }

        private void StopAllPerpetualPairs_Click(object sender, RoutedEventArgs e)
        {
            // Stops only the sessions of the mode currently shown, B-leg-only or two-leg.
            foreach (var session in _multiPairSessions
                .Where(session => session.Plan.SecondOnly == TradeOnlySecondLeg).ToArray())
                session.Stop();
        }

        private void PerpetualSessions_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, so the filtered view is created only the first time.
            if (dgPerpetualAutoSessions.ItemsSource is ListCollectionView) return;
            var view = new ListCollectionView(_multiPairSessions);
            // Shows only sessions whose mode matches TradeOnlySecondLeg.
            view.Filter = item => item is PerpetualAutoSession session
                && session.Plan.SecondOnly == TradeOnlySecondLeg;
            dgPerpetualAutoSessions.ItemsSource = view;
        }

        /// <summary>
        /// Checks, in a fixed order, every condition that blocks a new pair operation. Only the
        /// first failing reason is reported, through report or the details box by default, and the
        /// method returns false. When allowed is null, the allow-trade checkbox decides.
        /// </summary>
        private bool CanStartMultiPair(bool closing, bool allowConcurrent = false,
            bool? allowed = null, Action<string>? report = null, bool allowLegacyAuto = false)
        {
            report ??= message => txtPerpetualPairDetails.Text = message;
            if (_multiPairManualWorking || _startingMultiPair)
                report("请等待当前配对操作结束。");
            else if (!allowConcurrent && _multiPairSessions.Count > 0)
                report("请先停止运行中的多所组合，再进行手动发单。");
            else if (!(allowed ?? chkAllowPerpetualTrade.IsChecked == true))
                report("请先勾选此组合的「允许交易」。");
            else if (自动交易 && !allowLegacyAuto)
                report("请先停止正在运行的币安／OKX 全表自动交易。");
            else if (_closingAll || _settingMaxLeverage || _singleLeverageWrites > 0
                || _legacySingleOrders > 0 || _pendingTrades.Count > 0)
                report("请等待正在进行的订单、清仓或杠杆操作完成。");
            else if (!EnsureAuthorized()) report("请先在设置中验证授权。");
            else if (!closing && _accountLossTripped)
                report("总净值保护已触发。当前仅允许平仓，可在行情监控页手动重置保护。");
            else if (closing && !allowConcurrent && !检查操作间隔()) report("尚在下单冷却期。");
            else return true;
            // Reached only after one of the branches above has reported why the operation cannot
            // start.
            return false;
        }

        /// <summary>
        /// True once gvar.操作间隔秒 seconds have passed since the last close or clear.
        /// </summary>
        private bool 检查操作间隔() => (DateTime.Now - 上次操作时间).TotalSeconds >= (double)gvar.操作间隔秒;
    }
}

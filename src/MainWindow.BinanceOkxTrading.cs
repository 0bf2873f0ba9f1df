/*
 * Supports the trading side of the window. It builds an opening-fee preview for a price row and
 * can copy that preview's fee-based thresholds into the row's trade inputs. It also saves symbol
 * configuration, switches automatic trading on or off after a chain of start checks, sends manual
 * orders to either exchange, verifies the license, and reads balances and equity. Manual orders
 * and auto trading are gated by shared flags such as _accountLossTripped, _multiPairWorking and
 * _closingAll, and by EnsureAuthorized, which reads the license expiry that SetLicenseState
 * writes. Equity reads from several callers can share an in-flight request through _equityRead.
 */
using bianokxnenw;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;      // 解决TextBox和Button的歧义
using System.Windows.Media;         // 解决Colors和Brushes的引用问题
using System.Windows.Media.Animation;


namespace bianokxnew
{
public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the row's fee description from two order books and two taker fees, fetched
        /// together under one 6-second timeout. A failed read becomes null instead of an exception.
        /// Results are discarded if the row's 交易量 no longer equals the input captured when the menu
        /// opened.
        /// </summary>
        private async Task LoadOrderFeePreviewAsync(PriceRowData row, string input, decimal requested,
            (decimal Target, decimal Actual) size,
            BinanceMarketRule ruleA, OkxMarketRule ruleB, decimal? mark)
        {
            if (!HasPositionCredentials)
            {
                // Without credentials no exchange call is made, and only the instruction text is
                // shown.
                row.开仓手续费说明 = "请在设置页配置两家交易所的 API，保存并重启后再查询手续费。";
                return;
            }

            // The key pairs the Binance symbol with the normalized OKX instrument id.
            // _closePricing is both read and written with this key, so the two must stay in the
            // same form.
            var key = (row.币种A, iokxorder.NormalizeInstId(row.币种B));
            // A missing entry yields a default tuple whose expiry is not later than now, so
            // validFees is false and both fees are fetched.
            var pricing = _closePricing.GetValueOrDefault(key);
            var validFees = pricing.Item3 > DateTimeOffset.UtcNow;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // quoteFloor lets GetPositionBook skip books older than MaxQuoteAge. When it yields
            // null, ReadPreviewValueAsync reads the book from the exchange instead.
            var quoteFloor = DateTimeOffset.UtcNow - MaxQuoteAge;
            var quoteA = ReadPreviewValueAsync(
                GetPositionBook(key.Item1, true, quoteFloor), () => bianokxnenw.ibinance.ReadPositionBookAsync(key.Item1, timeout.Token));
            var quoteB = ReadPreviewValueAsync(
                GetPositionBook(key.Item2, false, quoteFloor), () => iokxorder.ReadPositionBookAsync(key.Item2, timeout.Token));
            // Cached fees are used only while their expiry is in the future; otherwise the fee is
            // requested from the exchange.
            var feeA = ReadPreviewValueAsync(validFees ? pricing.Item1 : null, () => bianokxnenw.ibinance.GetTakerFeeAsync(key.Item1, timeout.Token, false));
            var feeB = ReadPreviewValueAsync(validFees ? pricing.Item2 : null, () => iokxorder.GetTakerFeeAsync(key.Item2, ruleB.FeeGroup, timeout.Token));

            // All four reads run concurrently. ReadPreviewValueAsync turns failures into null, so
            // WhenAll does not throw and each Result can be read directly.
            await Task.WhenAll(quoteA, quoteB, feeA, feeB);
            // Fees are cached for five minutes only when both were freshly fetched. A partial
            // result is not stored, so the next preview fetches both again.
            if (feeA.Result.HasValue && feeB.Result.HasValue && !validFees)
                _closePricing[key] = (feeA.Result, feeB.Result, DateTimeOffset.UtcNow.AddMinutes(5));

            // The awaits above can take up to the 6-second timeout, and the user may edit the
            // quantity meanwhile. A changed value invalidates the whole preview.
            if (row.交易量 != input)
                row.开仓手续费说明 = "币数已变更，请重新打开菜单。";
            else { var multipliers = ReadFeeMultipliers(); var result = OpeningFeePreview.Calculate(
                        requested, size.Target, ruleA.BaseAsset, size.Actual, ruleB.ContractValue,
                        quoteA.Result, quoteB.Result, feeA.Result, feeB.Result, multipliers);
                row.开仓手续费说明 = result.Text;
                if (multipliers is null) row.开仓手续费说明 += "\n请在行情监控页将三个手续费填充倍数填为正数。";
                // When Binance has a minimum notional but no positive mark price, only a note is
                // added, and the stored thresholds and preview time keep their previous values.
                if (ruleA.MinimumNotional > 0 && mark is not > 0) row.开仓手续费说明 += "\n标记价暂缺，币安最小名义金额待核验。";
                else
                {
                    // FillTradeThresholdsFromOpeningFee_Click compares this time against
                    // MaxQuoteAge to reject stale thresholds.
                    row.手续费预览时间 = DateTimeOffset.UtcNow;
                    row.手续费填充阈值 = result.Thresholds;
                }
            }
        }

        /// <summary>
        /// Context-menu handler that copies the last preview's thresholds into the row. It does
        /// nothing unless the menu item's DataContext is a PriceRowData that already holds
        /// thresholds.
        /// </summary>
        private void FillTradeThresholdsFromOpeningFee_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { DataContext: PriceRowData row } || row.手续费填充阈值 is not { } thresholds) return;
            // Stale thresholds are cleared, not just refused, so the menu must be reopened to
            // produce a fresh preview.
            if (DateTimeOffset.UtcNow - row.手续费预览时间 > MaxQuoteAge)
            { row.手续费填充阈值 = null; MessageBox.Show(this, "盘口报价已过期，请重新打开币数右键菜单。", "交易参数", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            ApplyFeeThresholds(row, thresholds);
        }

        /// <summary>
        /// Overwrites the open spread, take-profit and stop-loss text fields with the computed
        /// values.
        /// </summary>
        private static void ApplyFeeThresholds(PriceRowData row, FeeBasedTradeThresholds thresholds)
        {
            row.设开仓价差 = FormatTradeInput(thresholds.OpenSpread);
            row.止盈金额 = FormatTradeInput(thresholds.TakeProfit);
            row.止损金额 = FormatTradeInput(thresholds.StopLoss);
        }

        /// <summary>
        /// Uses the current culture, so the decimal separator matches the one decimal.TryParse
        /// accepts elsewhere in this window.
        /// </summary>
        private static string FormatTradeInput(decimal value) => value.ToString(PlainDecimalFormat, CultureInfo.CurrentCulture);

        /// <summary>
        /// Returns the cached value without calling read when one exists. Any exception, including
        /// cancellation from the shared timeout, becomes null.
        /// </summary>
        private static async Task<T?> ReadPreviewValueAsync<T>(T? cached, Func<Task<T?>> read) where T : struct
        {
            try { return cached ?? await read(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Saves symbols and settings. It is skipped during a batch, needs valid fee multipliers,
        /// and needs committed grid edits. When the symbol text is unchanged since the last save,
        /// each line matching a grid row is regenerated from that row's current values before
        /// saving.
        /// </summary>
        private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            if (_multiPairWorking)
            {
                return;
            }

            // The message states that all three multipliers must be positive, and a null result
            // from ReadFeeMultipliers blocks the save.
            if (ReadFeeMultipliers() is not { } multipliers)
            {
                MessageBox.Show(this, "开仓价差、止盈和止损的手续费填充倍数都须为正数。",
                    "保存配置", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!CommitPriceEdits())
            {
                return;
            }

            // Keep the Binance/OKX orientation as defined by its display row.
            var symbolText = txtSymbols.Text;
            // If the user edited the symbols text box, that text is saved as typed, and grid
            // values do not overwrite it.
            if (symbolText == _savedSymbolsText)
            {
                // ToDictionary needs each (币种A, 币种B) pair to appear in PriceRows only once.
                var rowsByPair = PriceRows.ToDictionary(row => (row.币种A, row.币种B));
                // CRLF is folded to LF so splitting on '\n' leaves no trailing '\r'. The lines are
                // later rejoined with Environment.NewLine.
                var lines = symbolText.Replace("\r\n", "\n").Split('\n');
                for (var index = 0; index < lines.Length; index++)
                {
                    var configuration = SymbolConfiguration.ParseLine(lines[index]);
                    // Lines that do not parse, or that match no row, stay as they were. The lookup
                    // uses Binance then OKX order, matching the row's 币种A/币种B.
                    if (configuration is not null && rowsByPair.TryGetValue((configuration.Binance, configuration.Okx), out var row))
                        lines[index] = GetSymbolConfiguration(row).ToCsv();
                }
                symbolText = string.Join(Environment.NewLine, lines);
            }

            if (!TrySaveSymbols(symbolText, true))
            {
                return;
            }

            // The saved text becomes the new baseline, which the next save compares against to
            // decide whether to regenerate lines from the grid.
            txtSymbols.Text = symbolText;
            _savedSymbolsText = txtSymbols.Text;
            SaveConfig(multipliers);
            Logger.Log("已保存配置");
        }

        /// <summary>
        /// Commits the current cell, then the row. Because of &amp;&amp;, the row commit is not
        /// attempted when the cell commit fails, and either failure shows a warning and returns
        /// false.
        /// </summary>
        private bool CommitPriceEdits()
        {
            if (dgPrices.CommitEdit(DataGridEditingUnit.Cell, true)
                && dgPrices.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return true;
            }

            MessageBox.Show(this, "请先完成表格中的编辑。", "保存品种配置",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Argument order follows the SymbolConfiguration constructor, and the result's ToCsv
        /// supplies the saved line.
        /// </summary>
        private static SymbolConfiguration GetSymbolConfiguration(PriceRowData row) => new(
            row.币种A, row.币种B, row.设开仓价差, row.设平仓价差,
            row.交易量, row.止盈金额, row.止损金额, row.启用价差平仓, row.启用止盈, row.启用止损,
            row.允许交易);

        /// <summary>
        /// Toggle handler for automatic trading. If any both-direction batch session is running,
        /// the click only stops those sessions. Otherwise, starting runs every check below, while
        /// stopping skips them and goes straight to SetAutoTrade(false).
        /// </summary>
        private async void btnAutoTrade_Click(object sender, RoutedEventArgs e)
        {
            if (_multiPairSessions.Any(session => session.Plan.BothDirections))
            {
                // ToArray fixes the set of sessions before Stop is called on each one.
                foreach (var session in _multiPairSessions.Where(session => session.Plan.BothDirections).ToArray())
                    session.Stop();
                ReportAutoTradeStatus("已请求停止行情监控的批量自动交易。");
                return;
            }

            if (!自动交易)
            {
                var target = ReadMarketToolbarPair();
                if (target is null)
                {
                    ReportAutoTradeStatus("启动失败：请先选择两家不同的交易所。");
                    return;
                }
                // A non-legacy exchange pair starts a batch instead and returns without setting
                // 自动交易.
                if (!IsLegacyMarketSelection(target.First.Exchange, target.Second.Exchange))
                {
                    await StartMarketVenueBatchAsync(target);
                    return;
                }

                if (_multiPairWorking || _closingAll || _settingMaxLeverage)
                {
                    ReportAutoTradeStatus("启动失败：请先结束正在进行的配对交易、清仓或杠杆操作。");
                    return;
                }
                if (!EnsureAuthorized())
                {
                    ReportAutoTradeStatus("启动失败：请在设置页验证有效授权。");
                    return;
                }
                if (!PriceRows.Any(row => row.允许交易))
                {
                    ReportAutoTradeStatus("启动失败：请先勾选至少一行「允许交易」。");
                    return;
                }
                if (!TryReadAccountLossLimits(out var limits, reportError: true))
                {
                    ReportAutoTradeStatus("启动失败：" + lblAccountLoss.Text);
                    return;
                }
                if (!ReadAutoQuoteAge().HasValue)
                {
                    ReportAutoTradeStatus("启动失败：盘口有效期请输入 0.001 到 3600 秒。");
                    return;
                }
                if (_accountLossTripped)
                {
                    ReportAutoTradeStatus("启动失败：总净值保护已触发，请先手动重置保护。");
                    return;
                }
                // Rows whose parameters fail to parse are flagged, not fatal. For example, with
                // three allowed rows and one missing a spread, viable is 2 and trading starts.
                var viable = 0;
                foreach (var row in PriceRows.Where(row => row.允许交易))
                {
                    try { ReadMarketAutoParameters(row); viable++; }
                    catch (ArgumentException error) { FlagOpeningValidation(row, error.Message, retryAutomatically: false); }
                }
                if (viable == 0)
                {
                    ReportAutoTradeStatus("启动失败：没有参数完整的品种，请查看各行开仓校验和实时日志。");
                    return;
                }
                // The limits are stored only after every check has passed.
                _accountLossLimits = limits;
            }
            SetAutoTrade(!自动交易);
        }

        /// <summary>
        /// Shows the message in the row's status when a row is given, otherwise in the toolbar
        /// label. The log prefix uses the row's contracts, else the selected exchanges, else a
        /// generic label.
        /// </summary>
        private void ReportAutoTradeStatus(string message, PriceRowData? row = null)
        {
            if (row is not null) ReportMarketVenueOperation(row, message);
            else lblSymbolSaveStatus.Text = message;
            var selection = ReadMarketToolbarPair();
            var prefix = row is not null ? row.MarketContractA + " / " + row.MarketContractB
                : selection is not null
                    ? selection.First.Exchange + " / " + selection.Second.Exchange
                    : "当前交易所组合";
            Logger.Log("【自动交易】" + prefix + " · " + message);
        }

        /// <summary>
        /// Applies the on/off state to the UI and risk state. Loss settings are locked while
        /// running. The start time is passed to ReadEquityAsync as notBefore, so an equity read
        /// begun before start is not reused.
        /// </summary>
        private void SetAutoTrade(bool enabled)
        {
            自动交易 = enabled;
            accountLossSettings.IsEnabled = !enabled;
            // The baseline is cleared on both start and stop, so each run measures loss from its
            // own first equity reading.
            _accountLossBaseline = null;
            if (自动交易)
            {
                _accountLossStarted = DateTimeOffset.UtcNow;
                lblAccountLoss.Text = "等待启动净值 · 暂停开仓";
                btnAutoTrade.Content = "自动交易中";
                btnAutoTrade.Background = new SolidColorBrush(Color.FromRgb(0, 128, 0));
                btnAutoTrade.Foreground = Brushes.White;
                Logger.Log("✅ 自动交易已启动");
                dotAuto.Fill = Brushes.Green;
                lblAutoBadge.Text = "自动交易:开";
                lblAutoBadge.Foreground = (Brush)FindResource("AccentCyanBrush");
                _ = ReadEquityAsync(_accountLossStarted);
                _ = RefreshCurrentLeverageAsync();
                // Position polling is primed only when some row uses a PnL exit. The old snapshot
                // is dropped and the next poll is set two seconds ahead.
                if (PriceRows.Any(UsesPnlExit))
                {
                    _positionSnapshot = null;
                    _nextPositionPoll = DateTimeOffset.UtcNow.AddSeconds(2);
                    _ = 刷新持仓();
                }
            }
            else
            {
                // Keeps the protection message visible when the stop came from the tripped loss
                // guard.
                if (!_accountLossTripped)
                {
                    lblAccountLoss.Text = "待启动";
                }
                btnAutoTrade.Content = "启动自动交易";
                btnAutoTrade.Background = new SolidColorBrush(Color.FromRgb(47, 79, 79));
                btnAutoTrade.Foreground = Brushes.White;
                Logger.Log("🛑 自动交易已停止");
                dotAuto.Fill = new SolidColorBrush(Color.FromRgb(110, 118, 129));
                lblAutoBadge.Text = _accountLossTripped ? "风控已触发" : "自动交易:关";
                lblAutoBadge.Foreground = (Brush)FindResource("TextSecondaryBrush");
            }
        }

        /// <summary>
        /// Manual Binance buy for the symbol in the text box. It is refused while loss protection,
        /// a batch or a close-all is active, when unauthorized, when the symbol is paused, or when
        /// no allowed row holds that symbol.
        /// </summary>
        private async void btnBinanceOrder_Click(object sender, RoutedEventArgs e)
        {
            if (_accountLossTripped || _multiPairWorking || _closingAll || !EnsureAuthorized())
            {
                return;
            }
            var symbol = txtBinanceOrderSymbol.Text.Trim().ToUpperInvariant();
            if (IsLegacySymbolPaused(symbol, binance: true) ||
                !CheckManualSymbolPermission(symbol, binance: true))
            {
                return;
            }
            Logger.Log("下单币安");
            // decimal.TryParse uses the current culture, and zero or negative quantities are
            // rejected.
            if (decimal.TryParse(txtBinanceOrderQty.Text, out var quantity) && quantity > 0)
            {
                // _legacySingleOrders counts manual orders in progress. The finally block
                // decrements it even when the order throws.
                _legacySingleOrders++;
                try
                {
                    // The callback repeats the entry checks and adds _settingMaxLeverage, which
                    // the entry guard does not test.
                    await bianokxnenw.ibinance.OpenFutureOrder(symbol, Binance.Net.Enums.OrderSide.Buy, quantity,
                        () => !_accountLossTripped && !_closingAll && !_settingMaxLeverage
                            && !IsLegacySymbolPaused(symbol, binance: true)
                            && CheckManualSymbolPermission(symbol, binance: true));
                }
                finally { _legacySingleOrders--; }
            }
            else
            {
                Logger.Log("❌ 无效的交易量，请重新输入！");
                MessageBox.Show("请输入有效的交易量（正数）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// OKX counterpart of the Binance order. The instrument id is normalized before the pause
        /// and permission checks.
        /// </summary>
        private async void btnOKXOrder_Click(object sender, RoutedEventArgs e)
        {
            if (_accountLossTripped || _multiPairWorking || _closingAll || !EnsureAuthorized())
            {
                return;
            }
            var symbol = iokxorder.NormalizeInstId(txtOKXOrderSymbol.Text.Trim());
            if (IsLegacySymbolPaused(symbol, binance: false) ||
                !CheckManualSymbolPermission(symbol, binance: false))
            {
                return;
            }
            Logger.Log("下单okx");
            if (decimal.TryParse(txtOKXOrderQty.Text, out var quantity) && quantity > 0)
            {
                _legacySingleOrders++;
                try
                {
                    await iokxorder.PlaceFutureOrderAsync(
                        symbol, "USDT", "buy", quantity,
                        () => !_accountLossTripped && !_closingAll && !_settingMaxLeverage
                            && !IsLegacySymbolPaused(symbol, binance: false)
                            && CheckManualSymbolPermission(symbol, binance: false));
                }
                finally { _legacySingleOrders--; }
            }
            else
            {
                Logger.Log("❌ 数量格式错误或小于等于0");
                MessageBox.Show("请输入有效的交易量（正数）", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Closes every OKX position on the typed instrument after a confirmation. Null side, size
        /// and multiplier are passed to ClosePositionsAsync together with a continueWhile callback.
        /// </summary>
        private async void btnOKXClose_Click(object sender, RoutedEventArgs e)
        {
            if (_multiPairWorking || _closingAll || !EnsureAuthorized())
            {
                return;
            }
            var instId = iokxorder.NormalizeInstId(txtOKXOrderSymbol.Text.Trim());
            if (!CheckManualSymbolPermission(instId, binance: false))
                return;
            // Authorization is checked again after the modal dialog, because license state can
            // change while it is open.
            if (MessageBox.Show($"确认平掉 OKX {instId} 的所有方向仓位？", "OKX 品种全平",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes
                || !EnsureAuthorized())
                return;
            // Do not start a single-symbol closing call if a batch began while the dialog was open.
            if (_multiPairWorking)
                return;
            // The positions refresh is awaited after the finally block, so it is skipped when
            // ClosePositionsAsync throws.
            _legacySingleOrders++;
            try { await iokxorder.ClosePositionsAsync(instId,
                    isShortPosition: null, maxSize: null, multiplier: null,
                    continueWhile: () => !_closingAll && CheckManualSymbolPermission(instId, binance: false)); }
            finally { _legacySingleOrders--; }
            await 刷新持仓();
        }

        /// <summary>
        /// A symbol is permitted only if an allowed row holds it: 币种A for Binance, or the
        /// normalized 币种B for OKX, compared case-insensitively.
        /// </summary>
        private bool CheckManualSymbolPermission(string symbol, bool binance)
        {
            if (PriceRows.Any(row => row.允许交易
                && string.Equals(symbol, binance ? row.币种A : iokxorder.NormalizeInstId(row.币种B),
                    StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            Logger.Log(symbol + " 未在行情表中勾选「允许交易」，没有发单。");
            return false;
        }

        /// <summary>
        /// Only text that parses updates gvar, so invalid input leaves the previous interval in
        /// place.
        /// </summary>
        private void txtOpInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (decimal.TryParse(txtOpInterval.Text, out var value))
            {
                gvar.操作间隔秒 = value;
            }
        }

        /// <summary>
        /// Same rule as the interval: unparsable text keeps the previous multiplier.
        /// </summary>
        private void txtOKXCloseMultiplier_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (decimal.TryParse(txtOKXCloseMultiplier.Text, out var value))
            {
                gvar.okx平仓倍数 = value;
            }
        }

        private void btnConnectOKX_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log("连接Okx交易");
            bianokxnenw.iokx.InitClient(txtOKXKey.Text, txtOKXSecret.Text, txtOKXPassphrase.Text);
        }

        /// <summary>
        /// The button stays disabled during the request. A rate of 0.0005 displays as 0.0500% in
        /// en-US, and a null result restores the button's original label.
        /// </summary>
        private async void btnFetchFee_Click(object sender, RoutedEventArgs e)
        {
            btnFetchFee.IsEnabled = false;
            btnFetchFee.Content = "获取中...";
            Logger.Log("🔍 正在从OKX API获取手续费费率...");
            var rate = await iokxorder.FetchFeeRateAsync();
            btnFetchFee.IsEnabled = true;
            btnFetchFee.Content = rate.HasValue ? $"费率:{rate.Value:P4}" : "获取费率";
        }

        /// <summary>
        /// Shared by the verify and bind buttons. bindDevice is true only when the sender is
        /// btnBindAuth.
        /// </summary>
        private async void btnAuth_Click(object sender, RoutedEventArgs e)
        {
            await VerifyLicenseAsync(txtLicenseEmail.Text.Trim(), txtLicenseCode.Password.Trim(),
                bindDevice: sender == btnBindAuth, automatic: false);
        }

        /// <summary>
        /// Setting _licenseVerificationRequested first makes the delayed startup check stand down.
        /// Any failure clears _licenseExpiresOn, so EnsureAuthorized fails even when only the
        /// status label changes.
        /// </summary>
        private async Task VerifyLicenseAsync(string email, string code, bool bindDevice, bool automatic)
        {
            _licenseVerificationRequested = true;
            SetLicenseState(bindDevice ? "正在提交设备授权申请…" : "正在验证授权码…");
            var result = await Licensing.LicenseClient.Instance().VerifyAsync(email, code, bindDevice, _marketVenueStop.Token);
            if (result.Success)
            {
                SetLicenseState(result.Message, result.ExpiresOn);
                return;
            }

            _licenseExpiresOn = null;
            if (Enum.TryParse<Licensing.LicenseClient.Failure>(result.Status, out var failure) && Licensing.LicenseClient.Instance().ShouldForgetCredentials(failure))
                Licensing.LicenseClient.Instance().DeleteCredentials();
            // An automatic network failure updates only the label. SetLicenseState is not called,
            // so the badge stays as it was.
            if (automatic && failure is Licensing.LicenseClient.Failure.Network)
                lblAuthStatus.Text = "授权服务暂时无法连接；如程序一直保持开启，仍会继续尝试。";
            else SetLicenseState(result.Message);
        }

        /// <summary>
        /// Restores saved credentials into the boxes and schedules a check ten seconds later. A
        /// load error shows a re-entry message, and null credentials leave the boxes as they are.
        /// </summary>
        private void LoadLicenseCredentials()
        {
            try
            {
                var credentials = Licensing.LicenseClient.Instance().LoadCredentials();
                if (credentials is null) return;
                txtLicenseEmail.Text = credentials.Email;
                txtLicenseCode.Password = credentials.Code;
                lblAuthStatus.Text = "已载入授权信息，启动 10 秒后自动验证。";
                _ = VerifySavedLicenseAfterStartupAsync(credentials);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
            {
                lblAuthStatus.Text = "无法读取本机保存的授权信息，请重新输入。";
            }
            catch (System.Text.Json.JsonException)
            {
                lblAuthStatus.Text = "无法读取本机保存的授权信息，请重新输入。";
            }
            catch (NotSupportedException)
            {
                lblAuthStatus.Text = "无法读取本机保存的授权信息，请重新输入。";
            }
        }

        /// <summary>
        /// Waits ten seconds, cancellable through _marketVenueStop. It gives up if the window is
        /// unloaded, stopping has been requested, or a verification has already been requested.
        /// </summary>
        private async Task VerifySavedLicenseAfterStartupAsync(Licensing.LicenseClient.Credentials credentials)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), _marketVenueStop.Token);
            }
            catch (OperationCanceledException) when (_marketVenueStop.IsCancellationRequested)
            {
                return;
            }
            if (!IsLoaded || _marketVenueStop.IsCancellationRequested || _licenseVerificationRequested)
                return;
            // The timer observes the boxes when it fires; never authorize stale values.
            if (txtLicenseEmail.Text.Trim() != credentials.Email || txtLicenseCode.Password.Trim() != credentials.Code)
            { lblAuthStatus.Text = "授权信息已修改，请验证新的授权。"; return; }
            await VerifyLicenseAsync(credentials.Email, credentials.Code, bindDevice: false, automatic: true);
        }

        /// <summary>
        /// Sets the expiry and refreshes the badge and status. A missing expiry also stops running
        /// automatic trading.
        /// </summary>
        private void SetLicenseState(string message, DateOnly? expiresOn = null)
        {
            _licenseExpiresOn = expiresOn;
            lblAuthStatus.Text = message;
            lblAuthBadge.Text = expiresOn.HasValue ? "已授权" : "未授权";
            dotAuth.Fill = expiresOn.HasValue ? Brushes.Green : (Brush)FindResource("TextSecondaryBrush");
            lblAuthBadge.Foreground = (Brush)FindResource(expiresOn.HasValue ? "AccentCyanBrush" : "TextSecondaryBrush");
            Logger.Log(message);
            if (!expiresOn.HasValue && 自动交易) SetAutoTrade(false);
        }

        /// <summary>
        /// The expiry day itself is still valid because of &lt;=. On the next day the expired state
        /// is recorded, which also stops auto trading.
        /// </summary>
        private bool EnsureAuthorized()
        {
            if (_licenseExpiresOn is { } expiresOn)
            {
                if (Licensing.LicenseClock.Today() <= expiresOn) return true;
                SetLicenseState("授权已到期，请在设置页重新验证。");
            }
            else Logger.Log("未授权，请先在设置页验证授权。");
            return false;
        }

        private async void btnQueryOKXBal_Click(object sender, RoutedEventArgs e)
        {
            await QueryAvailableBalanceAsync((Button)sender, "OKX", lblOkxAvailable, iokxorder.GetUsdtBalanceAsync);
        }

        private async void btnQueryBinanceBal_Click(object sender, RoutedEventArgs e)
        {
            await QueryAvailableBalanceAsync((Button)sender, "币安", lblBinanceAvailable,
                ibinance.GetUsdtFuturesBalanceAsync);
        }

        /// <summary>
        /// Shows an exchange's available balance. The result is displayed only if
        /// _marketEquitySelectionVersion is still the captured value, but it is always logged. A
        /// pending credential hint replaces the query entirely.
        /// </summary>
        private async Task QueryAvailableBalanceAsync(Button button, string exchange, TextBlock display,
            Func<Task<decimal>> read)
        {
            var selection = _marketEquitySelectionVersion;
            display.Visibility = Visibility.Visible;
            if (UnappliedLegacyCredentialHint(exchange) is { } pendingHint)
            {
                ShowUnappliedEquityCredential(display, pendingHint);
                return;
            }
            button.IsEnabled = false;
            display.Text = "正在查询可用余额…";
            display.ToolTip = null;
            try
            {
                var available = await read();
                if (CurrentEquitySelectionMatches(selection))
                    display.Text = $"可用余额 {available:F2} USDT";
                Logger.Log($"{exchange}可用余额：{available:F2} USDT");
            }
            catch (Exception error)
            {
                if (CurrentEquitySelectionMatches(selection))
                { display.Text = "可用余额查询失败"; display.ToolTip = error.Message; }
                Logger.Log(exchange + "余额查询失败：" + error.Message);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private bool CurrentEquitySelectionMatches(int selection) => selection == _marketEquitySelectionVersion;

        /// <summary>
        /// Moves the next automatic equity read one interval ahead. It passes the last
        /// selection-change time so a read begun before that change is not reused.
        /// </summary>
        private async void btnQueryTotalEquity_Click(object sender, RoutedEventArgs e)
        {
            _nextMarketEquity = DateTimeOffset.UtcNow + MarketEquityInterval;
            btnQueryTotalEquity.IsEnabled = false;
            btnQueryTotalEquity.Content = "查询中...";
            try
            {
                await ReadEquityAsync(_marketEquitySelectionChangedAt);
            }
            finally
            {
                btnQueryTotalEquity.IsEnabled = true;
                btnQueryTotalEquity.Content = "查询";
            }
        }

        /// <summary>
        /// The default notBefore accepts any in-flight read.
        /// </summary>
        private Task RefreshBalancesAsync() => ReadEquityAsync();

        // Concurrent automatic, risk and manual callers share one exchange request.
        // A caller may reject a read that started before its significant event.
        private async Task<EquitySample> ReadEquityAsync(DateTimeOffset notBefore = default)
        {
            // Shares an unfinished read when it began at or after notBefore. Otherwise it waits
            // for that read to finish and checks again. For example, if a read started at 5 s and
            // the caller needs 7 s, the caller waits, then starts its own read.
            while (true)
            {
                var current = _equityRead;
                if (current is null || current.IsCompleted) break;
                if (_equityReadStarted >= notBefore)
                    return await current;
                await current;
            }
            // The start time is recorded before LoadEquityAsync runs, so later callers can compare
            // against it while the read is in flight.
            _equityReadStarted = DateTimeOffset.UtcNow;
            return await (_equityRead = LoadEquityAsync(_equityReadStarted));
        }
    }
}

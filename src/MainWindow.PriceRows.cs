/*
 * Keeps each Binance/OKX pair row's displayed prices current and drives opening and closing of
 * paired positions from those quotes. Push callbacks on feed threads record changed symbols in two
 * dirty sets under one lock and schedule at most one pending UI-thread flush. The flush refreshes
 * the affected rows and visible positions, then runs HandleAutoTrade, which scans every row and
 * starts opens or spread-based closes without awaiting them. 开仓 places a row in _pendingTrades for
 * the whole attempt, so no second open starts for that row. It submits the Binance leg first and
 * sends the OKX leg only after Binance accepts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Authentication;
using bianokxnenw;

namespace bianokxnew
    {
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens one paired position: Binance on binanceSide and OKX on the opposite side. It loads
        /// both venues' rules and position modes, validates the size, submits both legs and records
        /// a pre-order equity baseline. When automated is true, the caller is HandleAutoTrade.
        /// </summary>
        private async Task 开仓(PriceRowData row, OrderSide binanceSide, decimal quantity, bool automated = false)
        {
            // Global and row gates are checked before any await, so a blocked call returns without
            // touching _pendingTrades.
            if (_accountLossTripped || _multiPairWorking || !row.允许交易 || !EnsureAuthorized() || _closingAll || _settingMaxLeverage)
                return;
            if (automated && !CanAutomaticallyOpen())
                return;
            // This snapshot is compared again after the awaits. A loss session that restarted in
            // the meantime then stops an automated open.
            var accountLossSession = _accountLossStarted;
            // Automated opens need a fresh quote age and a usable trade book now. preparedBook is
            // only tested for presence; the real signal is read again later.
            if (automated && (row.IsOrderPaused || ReadAutoQuoteAge() is not { } freshAge ||
                GetTradeBook(row, freshAge) is not { } preparedBook))
            {
                Logger.Log($"{row.币种A} / {row.币种B} 正在等待两边行情，本次未开仓。");
                return;
            }
            // A false result means this row already has an open in flight. The try/finally below
            // starts only after a successful Add, so only the call that added the row removes it.
            if (!_pendingTrades.Add(row)) return;

            // The quantity text is captured here so that an edit made during the awaits cancels
            // this attempt at the later rechecks.
            string openingInput = row.交易量;
            // This flag tells the catch block whether an order may already have gone out. After
            // submission an exception pauses the pair; before submission it only schedules a
            // retry.
            var submitting = false;
            try
            {
                var symbol = row.币种A.Trim().ToUpperInvariant();
                // The equity read starts now but is awaited later with a 750 ms limit, so it
                // overlaps the rule and mode lookups.
                var openingEquity = PrepareOpenEquityAsync();
                var binanceRulesTask = ibinance.GetMarketRuleAsync(symbol);
                var okxRulesTask = iokxorder.GetMarketRuleAsync(row.币种B);
                var binanceMode = ibinance.GetHedgeModeAsync();
                var okxMode = iokxorder.GetHedgeModeAsync();
                await Task.WhenAll(binanceRulesTask, okxRulesTask, binanceMode, okxMode);
                // A null mode means the venue's position mode is unknown. The row is flagged for
                // an automatic retry about 15 s later.
                if (!binanceMode.Result.HasValue || !okxMode.Result.HasValue)
                {
                    FlagOpeningValidation(row, "未能确认双方持仓模式，本次没有发送开仓订单。", retryAutomatically: true);
                    return;
                }
                var binanceRules = binanceRulesTask.Result;
                var okxRules = okxRulesTask.Result;
                if (binanceRules is null || okxRules is null)
                {
                    FlagOpeningValidation(row, "未能读取双方交易数量规则，本次没有发送开仓订单。", retryAutomatically: true);
                    return;
                }
                // The mark price is fetched only when Binance enforces a minimum notional, because
                // ValidatePairedOpeningSize needs it only then.
                var mark = binanceRules.MinimumNotional > 0m
                    ? await ibinance.GetMarkPriceAsync(symbol) : null;
                // This recheck runs after the network awaits. The user may have disabled the row,
                // turned auto trading off or edited the quantity in the meantime.
                if (!row.允许交易 || (automated && !自动交易) || row.交易量 != openingInput || !EnsureAuthorized()) return;
                var pairedSize = ValidatePairedOpeningSize(row, quantity, binanceRules, okxRules, mark);
                if (pairedSize is not { } paired) return;
                // baseQuantity is the Binance order size in the base asset and contracts is the
                // OKX order size. They can differ from the input after step matching.
                var (baseQuantity, contracts) = paired;

                var okxKey = (symbol, iokxorder.NormalizeInstId(row.币种B));
                var binanceLong = binanceSide == OrderSide.Buy;
                var okxSide = binanceLong ? "sell" : "buy";
                EquitySample? before = null;
                // On timeout, before stays null and the baseline is stored without equity. Other
                // exceptions from the equity task are not caught here.
                try { before = await openingEquity.WaitAsync(TimeSpan.FromMilliseconds(750)); }
                catch (TimeoutException) { }
                // The && binds inside the parentheses, so the paused, can-open and session checks
                // apply only to automated opens. The other checks apply to both kinds.
                if (_accountLossTripped || !row.允许交易 || automated &&
                    (row.IsOrderPaused || !CanAutomaticallyOpen() ||
                    accountLossSession != _accountLossStarted) || row.交易量 != openingInput ||
                    !EnsureAuthorized()) return;
                decimal? signalSpread = null;
                if (automated)
                {
                    // 信号检查发生在开仓资料页准备之后。下单还需要确认缓存仍新鲜，
                    // 而不是复用准备前读到的旧价差。
                    if (ReadAutoQuoteAge() is not { } decisionAge ||
                        GetTradeBook(row, decisionAge) is not { } book ||
                        !decimal.TryParse(row.设开仓价差, out var openThreshold) ||
                        !book.CanOpen(binanceLong, openThreshold)) return;
                    // The opening spread from the book is logged and passed to the execution
                    // report.
                    signalSpread = book.OpeningSpread(binanceLong);
                    Logger.Log($"{symbol} / {row.币种B} 盘口开仓价差 {PositionPnl.Format(signalSpread)}，达到本行开仓阈值。");
                }
                else if (GetPairedQuote(row) is { } currentQuote)
                    signalSpread = currentQuote.Binance - currentQuote.Okx;
                if (before is not null && !IsUsableOpeningEquity(before)) before = null;
                // Every open that reaches this point marks the time equity may have changed, even
                // if submission later fails.
                _equityMayHaveChanged = DateTimeOffset.UtcNow;
                Logger.Log($"配对开仓数量，输入 {quantity} {binanceRules.BaseAsset}，币安 {baseQuantity} {binanceRules.BaseAsset}，OKX {contracts} 张。");

                // Receipts from both legs go into one journal, so a single report covers the pair.
                var journal = new List<OrderReceipt>();
                int? binanceError = null;
                // The flag is set before the first submission. An exception thrown inside a submit
                // call therefore already counts as a possible partial order.
                submitting = true;
                var accepted = await ibinance.SubmitMarketFutureAsync(symbol, binanceSide, baseQuantity, false, binanceMode.Result,
                    journal, reportErrorCode: code => binanceError = code);
                var firstAccepted = accepted;
                // The OKX leg is attempted only after Binance accepts. Example: binanceSide Buy
                // gives okxSide "sell", hedging the Binance long.
                if (accepted) accepted = await iokxorder.SubmitMarketOrderAsync(row.币种B, "USDT", okxSide, contracts, false,
                    okxMode.Result, journal);
                ExecutionJournal.Report(journal, $"开仓 {symbol} / {row.币种B}", signalSpread,
                    "币安", "OKX");
                // Any failed leg pauses the pair. The message depends on whether Binance accepted
                // and whether the Binance error code was -2027.
                if (!accepted)
                {
                    PauseLegacyPair(row, binanceError == -2027
                        ? "币安 -2027：超过当前杠杆允许的最大持仓，OKX 腿未提交。请核对当前持仓与下单量。"
                        : firstAccepted ? "币安已受理，OKX 腿未确认。请核对两边订单与实际持仓。"
                        : "币安腿未确认受理，OKX 腿未提交。请核对订单与实际持仓。");
                    // For -2027 no position is refreshed, since the message states the OKX leg was
                    // not sent. Other failures refresh positions so the display shows what was
                    // actually filled.
                    if (binanceError != -2027) await 刷新持仓();
                    return;
                }

                // Keep an existing pre-order baseline for this pair and side and do
                // not let a later order reset it.
                var tradeKey = (okxKey.Item1, okxKey.Item2, binanceLong);
                // A stored baseline that already has CloseAcceptedAt belongs to a cycle that was
                // closing. This open starts a new cycle and replaces it.
                if (!_tradeEquities.TryGetValue(tradeKey, out var openingBaseline) ||
                    openingBaseline.CloseAcceptedAt.HasValue)
                {
                    _tradeEquities[tradeKey] = new TradeEquity(before,
                        CloseAcceptedAt: null);
                }
                // The row state becomes "多" or "空", which moves HandleAutoTrade from the opening
                // branch to the closing branch for this row.
                row.持仓状态 = binanceSide == OrderSide.Buy ? "多" : "空";
                await 刷新持仓();

            }
            catch (Exception ex) when (automated)
            {
                // The exception filter catches only automated calls; manual opens let exceptions
                // propagate after the finally runs.
                if (submitting) PauseLegacyPair(row, "开仓处理异常，请核对两边订单和持仓。" + ex.Message);
                else FlagOpeningValidation(row, "开仓查询异常。" + ex.Message, retryAutomatically: true);
            }
            finally
            {
                _pendingTrades.Remove(row);
            }
        }


        /// <summary>
        /// Returns the Binance quantity and OKX contract count for a size both venues accept. On
        /// failure it returns null after flagging the row with the reason.
        /// </summary>
        private static (decimal Quantity, decimal Contracts)? ValidatePairedOpeningSize(
            PriceRowData row, decimal quantity, BinanceMarketRule binance,
            OkxMarketRule okx, decimal? mark)
        {
            // The minimum-order display is set first so that every failure message below can
            // describe it.
            row.最小下单量 = OrderMinimumDisplay.FromRules(binance, okx, mark);
            var paired = PairedOrderQuantity.Match(quantity, binance, okx);
            if (paired is not { } plan)
            {
                FlagOpeningValidation(row,
                    "币数 " + QuantityRule.Format(quantity) +
                    " 无法按两边的市价步长和数量限制配对。" +
                    row.最小下单量.Describe());
                return null;
            }
            if (binance.MinimumNotional > 0m)
            {
                // The pattern "not > 0m" is true for both a null mark and a non-positive mark.
                // Both cases schedule an automatic retry instead of a hard block.
                if (mark is not > 0m)
                {
                    FlagOpeningValidation(row,
                        "暂时无法获取币安标记价来校验下单金额，稍后自动重试。",
                        retryAutomatically: true);
                    return null;
                }
                // Notional is the Binance base quantity times the mark. Example: 0.01 × 3000 = 30
                // USDT passes a 20 USDT minimum but fails a 50 USDT one.
                var notional = plan.BinanceQuantity * mark.Value;
                if (notional < binance.MinimumNotional)
                {
                    FlagOpeningValidation(row, $"币安名义金额约 {notional:F4} USDT，低于最低 {
                        QuantityRule.Format(binance.MinimumNotional)} USDT。{row.最小下单量.Describe()}");
                    return null;
                }
            }

            // A size that passes clears any earlier opening flag, so the row can open again.
            row.ClearOpeningValidation();
            return plan;
        }

        private static void FlagOpeningValidation(
            PriceRowData row, string message, bool retryAutomatically = false)
        {
            // Retryable flags get retryAt = now + 15 s. The others get DateTimeOffset.MaxValue,
            // and their message tells the user to edit the quantity or re-tick trading.
            var notice = retryAutomatically
                ? message
                : message + "。修改币数或重新勾选「允许交易」可重试。";
            var retryAt = retryAutomatically
                ? DateTimeOffset.UtcNow.AddSeconds(15)
                : DateTimeOffset.MaxValue;
            // The log line is written only when SetOpeningValidation returns true.
            if (row.SetOpeningValidation(notice, retryAt))
            {
                Logger.Log(
                    $"【本组开仓受限】{row.币种A} / {row.币种B}｜" +
                    $"{notice} 本次未发开仓订单，其他组继续运行。");
            }
        }

        private void UpdatePrices()
        {
            for (int i = 0; i < PriceRows.Count; i++) RefreshRow(PriceRows[i]);
        }

        /// <summary>
        /// A stale quote comes back as default, and the pair counts only when both values are
        /// positive; otherwise the result is null.
        /// </summary>
        private static (decimal Binance, decimal Okx)? GetPairedQuote(PriceRowData row)
        {
            var quotes = ReadLegacyDisplayedQuotes(row);
            var binance = quotes.Binance;
            var okx = quotes.Okx;
            return binance.Value > 0m && okx.Value > 0m ? (binance.Value, okx.Value) : null;
        }

        private static (DisplayedMarketPrice Binance, DisplayedMarketPrice Okx) ReadLegacyDisplayedQuotes(PriceRowData row)
        {
            var binance = ibinance.GetPrice(row.币种A);
            var okx = iokx.GetPrice(row.币种B);
            // Quotes received before now minus MaxQuoteAge are treated as absent. The Binance
            // value is labelled a book midpoint and the OKX value a last trade.
            var expiresBefore = DateTimeOffset.UtcNow - MaxQuoteAge;
            var binanceQuote = binance is { Last: > 0m } &&
                binance.ReceivedAt >= expiresBefore
                    ? new DisplayedMarketPrice(
                        binance.Last, DisplayedPriceSource.LiveBookMidpoint,
                        binance.Connection)
                    : default;
            var okxQuote = okx is { Last: > 0m } &&
                okx.ReceivedAt >= expiresBefore
                    ? new DisplayedMarketPrice(
                        okx.Last, DisplayedPriceSource.LastTrade,
                        okx.Connection)
                    : default;
            return (binanceQuote, okxQuote);
        }

        /// <summary>
        /// Both venues' quotes, stale ones included as default, are written to the row before the
        /// venue spread is recomputed.
        /// </summary>
        private void RefreshRow(PriceRowData row)
        {
            var quotes = ReadLegacyDisplayedQuotes(row);
            row.UpdateDisplayedPrice(true,
                quotes.Binance.Value, quotes.Binance.Source, quotes.Binance.Connection);
            row.UpdateDisplayedPrice(false,
                quotes.Okx.Value, quotes.Okx.Source, quotes.Okx.Connection);
            UpdateMarketVenueSpread(row);
        }

        // 增量刷新：推送线程只登记 symbol，UI 线程批量更新受影响的行
        private void OnPricePushed(string symbol) => ScheduleQuoteUpdate(symbol, _dirtySymbols);
        private void OnBookPushed(string symbol) => ScheduleQuoteUpdate(symbol, _dirtyBooks);

        /// <summary>
        /// This runs on the push threads. The lock on _dirtySymbols guards both sets and
        /// _flushScheduled, so only the first push of a batch queues FlushDirtyRows.
        /// </summary>
        private void ScheduleQuoteUpdate(string symbol, HashSet<string> pending)
        {
            bool scheduled;
            lock (_dirtySymbols) { pending.Add(symbol); scheduled = !_flushScheduled; _flushScheduled = true; }
            if (scheduled) Dispatcher.InvokeAsync(FlushDirtyRows);
        }

        private void FlushDirtyRows()
        {
            HashSet<string> batch, books;
            // The sets are copied, cleared and the flag reset in one lock. A push that arrives
            // during the flush then schedules a fresh flush.
            lock (_dirtySymbols) { batch = new(_dirtySymbols); _dirtySymbols.Clear(); books = new(_dirtyBooks); _dirtyBooks.Clear(); _flushScheduled = false; }
            var priceChanged = false;
            // A row counts as changed when either of its leg symbols appears in the price batch.
            foreach (var row in PriceRows)
                if (batch.Contains(row.币种A) || batch.Contains(row.币种B))
                {
                    priceChanged = true;
                    RefreshRow(row);
                }
            RefreshMarketVenuePushQuotes(batch, books);
            // Positions are redrawn only while their tab is selected. Binance positions are
            // matched against price pushes and OKX positions against book pushes.
            if (positionsTab.IsSelected &&
                ((_binanceDisplayPositions?.Any(position => batch.Contains(position.Symbol)) == true) ||
                (_okxDisplayPositions?.Any(position => books.Contains(position.Symbol)) == true)))
                RefreshPositionDisplay();
            // Auto trading runs after a row price change or after a book push for any row's OKX
            // symbol.
            if (priceChanged || PriceRows.Any(row => books.Contains(row.币种B))) HandleAutoTrade();
        }

        private void HandleAutoTrade()
        {
            // The quote age is read once and shared by every row checked in this scan.
            if (!自动交易 || _closingAll || !EnsureAuthorized() || ReadAutoQuoteAge() is not { } autoQuoteAge) return;
            // 显示杠杆独立刷新，避免把交易信号阻塞在账户 HTTP 请求后面。
            if ((DateTime.Now - _lastLeverageRefresh).TotalSeconds >= 30)
            {
                // The timestamp is set before the unawaited refresh starts, so a slow or failing
                // refresh is not started again for 30 s.
                _lastLeverageRefresh = DateTime.Now;
                RefreshCurrentLeverageAsync();
            }
            for (int i = 0; i < PriceRows.Count; i++)
            {
                var row = PriceRows[i];
                // 自动交易 is rechecked per row because opens started earlier in this loop may have
                // changed state. Rows with an open in flight are skipped.
                if (!自动交易 || row.IsOrderPaused || !row.允许交易 || _pendingTrades.Contains(row)) continue;
                if (GetTradeBook(row, autoQuoteAge) is not { } book) continue;

                var 状态 = row.持仓状态 ?? "无";
                if (!decimal.TryParse(row.交易量, out var 数量) || 数量 <= 0)
                {
                    // The invalid-quantity warning is logged once per row index until that row's
                    // quantity parses again.
                    if (_已警告无效量行.Add(i))
                        Logger.Log($"[第{i + 1}行] ❌ 无效的交易量，跳过");
                    continue;
                }

                _已警告无效量行.Remove(i);

                // A null state is treated as "无", meaning no position.
                if (状态 == "无")
                {
                    if (CanAutomaticallyOpen()
                        && row.CanRetryOpening(DateTimeOffset.UtcNow)
                        && decimal.TryParse(row.设开仓价差, out var openThreshold)
                        && (!UsesPnlExit(row) || PositionSnapshotAllowsOpen(row)))
                    {
                        // This enforces a cooldown after a legacy close; a negative interval is
                        // clamped to zero. Example: with 操作间隔秒 = 5 and a close 3 s ago, the row is
                        // skipped.
                        if (_lastLegacyClose.TryGetValue(row, out var legacyClosedAt) &&
                            DateTimeOffset.UtcNow - legacyClosedAt <
                                TimeSpan.FromSeconds((double)Math.Max(0m, gvar.操作间隔秒)))
                            continue;
                        // A null direction means neither side reaches the threshold. true opens
                        // Binance long and false opens Binance short.
                        var direction = book.OpeningDirection(openThreshold);
                        if (direction.HasValue)
                        {
                            var binanceLong = direction.Value;
                            // The open is not awaited. 开仓 adds the row to _pendingTrades before
                            // its first await, so the next scan already sees it.
                            _ = 开仓(row, binanceLong ? OrderSide.Buy : OrderSide.Sell, 数量, true);
                        }
                    }
                }
                else
                {
                    // Spread exits apply only to rows whose state is "多" or "空" and whose
                    // spread-exit option is enabled.
                    var priceExitEnabled = row.启用价差平仓 &&
                        (状态 == "多" || 状态 == "空");
                    if (priceExitEnabled && decimal.TryParse(row.设平仓价差, out var threshold))
                    {
                        var bullish = 状态 == "多";
                        var spread = book.ClosingSpread(bullish);
                        if (PairedTradeBook.SpreadExitReached(spread, threshold, bullish))
                        {
                            // A negative threshold is logged as a reverse exit. Example: a short
                            // row with threshold −2 gives reverse = true and bullish = false, so
                            // the log shows "≥ 2".
                            var reverse = threshold < 0m;
                            var storedThreshold = bullish ? threshold : -threshold;
                            var thresholdGate = bullish != reverse ? "≥" : "≤";
                            Logger.Log($"[第{i + 1}行] {(reverse ? "反向价差" : "价差")} 平{状态}｜币安−OKX {
                                spread} {thresholdGate} {storedThreshold}");
                            // The close uses the row's current quantity text and is not awaited.
                            _ = ClosePairedPositionAsync(数量, row, true, null);
                        }
                    }

                    // 价差平仓规则关闭时，有持仓也不自动平仓。
                }
            }
        }

        /// <summary>
        /// Returns false for a pair that already exists with identical symbol strings. A new row
        /// inherits the pause reason of any paused row that shares one of its legs.
        /// </summary>
        private bool AddPriceRow(SymbolConfiguration configuration)
        {
            if (PriceRows.Any(existing => existing.币种A == configuration.Binance && existing.币种B == configuration.Okx))
                return false;
            var row = CreatePriceRow(configuration);
            var pausedRow = PriceRows.FirstOrDefault(other => other.IsOrderPaused && SharesLegacyLeg(row, other));
            if (pausedRow != null) row.SetOrderPause(pausedRow.OrderPauseReason);
            PriceRows.Add(row);
            // The handler is subscribed after the row is added, so that later edits to the row are
            // tracked as settings changes.
            row.PropertyChanged += LegacyMarketRowSettingsChanged;
            MarkLegacyRowSettingsChanged(row);
            RefreshRow(row);
            return true;
        }

        /// <summary>
        /// Binance is always leg A and OKX leg B. Every other field is copied from the
        /// configuration without parsing.
        /// </summary>
        private static PriceRowData CreatePriceRow(SymbolConfiguration configuration)
        {
            return new PriceRowData
            {
                交易所A = "Binance",
                币种A = configuration.Binance,
                交易所B = "OKX",
                币种B = configuration.Okx,
                设开仓价差 = configuration.OpenThreshold,
                设平仓价差 = configuration.CloseThreshold,
                交易量 = configuration.Quantity,
                止盈金额 = configuration.TakeProfit,
                止损金额 = configuration.StopLoss,
                启用价差平仓 = configuration.CloseOnSpread,
                启用止盈 = configuration.CloseOnProfit,
                启用止损 = configuration.CloseOnLoss,
                允许交易 = configuration.TradingAllowed
            };
        }

        /// <summary>
        /// Clears both the full log and the recent-log collection.
        /// </summary>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            Logger.Logs.Clear();
            Logger.RecentLogs.Clear();
        }
        private void btnClearIntervalLog_Click(object sender, RoutedEventArgs e)
        {
            Logger.IntervalLogs.Clear();
        }
        private void btnVisitWebsite_Click(object sender, RoutedEventArgs e)
        {
            Logger.Log("访问官网 official-site.example");
            // Shell execution opens the link with the system's default handler. A failure is only
            // logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://official-site.example/", UseShellExecute = true }); }
            catch (Exception ex) { Logger.Log("打开浏览器失败: " + ex.Message); }
        }
        private void btnToggleTheme_Click(object sender, RoutedEventArgs e) => ApplyTheme(!_isDark);
        private void ApplyTheme(bool dark)
        {
            try
            {
                // The pack URI is built from the chosen theme name, and the theme replaces the
                // first merged dictionary. _isDark, the button text and the saved settings change
                // only after that replacement succeeds.
                var rd = new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/" + (dark ? "Dark" : "Light") + "Theme.xaml") };
                Application.Current.Resources.MergedDictionaries[0] = rd;
                _isDark = dark;
                btnToggleTheme.Content = _isDark ? "🌙 深色" : "☀️ 浅色";
                Logger.Log("切换为" + (_isDark ? "深色" : "浅色") + "主题");
                MarkUiSettingsChanged();
            }
            catch (Exception ex) { Logger.Log("主题切换失败: " + ex.Message); }
        }
    }

}

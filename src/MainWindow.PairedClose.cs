/*
 * Closes one row's hedged pair: the Binance position in 币种A and the opposite OKX position in 币种B.
 * It first checks the pause, authorization and busy flags, then reads the Binance positions and
 * settles which Binance side to close. That side comes from a PnL exit, the row's 持仓状态, the single
 * open position or a prompt, and quantities are checked against market rules. OKX is closed first,
 * then Binance, with both legs' receipts collected in one journal before positions are refreshed.
 * The row stays in _pendingTrades for the whole call and is removed in finally.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        private enum PairInspectionAction
        {
            Inspect = 0,
            FillQuantity = 1,
            FillFeeThresholds = 2,
        }

        /// <summary>
        /// quantity is what Binance is asked to close. A non-null pnlExit fixes the side and
        /// demands exact quantity agreement between the legs.
        /// </summary>
        private async Task ClosePairedPositionAsync(decimal quantity, PriceRowData row, bool automated,
            PairedPositionPnl? pnlExit)
        {
            // _pendingTrades.Add is evaluated last, so the row is registered only when every other
            // check passes. A false result from Add makes a second call for the same row return
            // here.
            if ((automated && row.IsOrderPaused) || _multiPairWorking || !row.允许交易 ||
                !EnsureAuthorized() || _closingAll || !_pendingTrades.Add(row))
                return;
            (decimal Spot, decimal Futures)? quote = GetPairedQuote(row);
            try
            {
                List<DerivativesPosition>? positions =
                    await bianokxnenw.ibinance.GetOpenPositionsAsync(row.币种A);
                // A null list means the positions could not be read, and the row is paused. An
                // empty list is handled further down.
                if (positions == null)
                {
                    PauseLegacyPair(row, "无法读取币安实际持仓，本次没有发送配对平仓订单。");
                    return;
                }

                bool? binanceLong = pnlExit != null
                    ? pnlExit.BinanceLong
                    : row.持仓状态 switch { "多" => true, "空" => false, _ => (bool?)null };
                if (!binanceLong.HasValue)
                {
                    if (positions.Count == 0)
                    {
                        Logger.Log("币安没有该品种的持仓，无法自动确认配对平仓方向。");
                        return;
                    }
                    // With exactly one open position its direction is taken. With several, the
                    // user must type 多 or 空, and any other answer cancels the call.
                    if (positions.Count == 1)
                    {
                        binanceLong = positions[0].IsLong;
                    }
                    else
                    {
                        string? answer = Prompt("选择平仓方向", "币安有多仓和空仓。请输入「多」或「空」，OKX 将平相反方向。", "", null, "确定")?.Trim();
                        binanceLong = answer switch { "多" => true, "空" => false, _ => (bool?)null };
                    }
                    if (!binanceLong.HasValue)
                        return;
                }

                List<DerivativesPosition> closing = positions
                    .Where(p => p.IsLong == binanceLong.Value)
                    .ToList();

                if (pnlExit != null)
                {
                    // A PnL exit proceeds only if exactly one Binance position is on that side and
                    // its size equals the recorded BinanceQuantity; otherwise it returns without
                    // pausing.
                    if (closing.Count != 1 || closing[0].Quantity != pnlExit.BinanceQuantity)
                        return;
                    OkxMarketRule? okxRule = await iokxorder.GetMarketRuleAsync(row.币种B);
                    string binanceSymbol = pnlExit.Binance;
                    // The last four characters of the Binance symbol are dropped to get its base
                    // asset, e.g. "BTCUSDT" gives "BTC". OKX contracts times contract value must
                    // equal the Binance quantity, e.g. 3 × 0.01 = 0.03.
                    if (okxRule == null ||
                        !string.Equals(okxRule.BaseAsset, binanceSymbol.Substring(0, binanceSymbol.Length - 4),
                            StringComparison.OrdinalIgnoreCase) ||
                        pnlExit.OkxContracts * okxRule.ContractValue != pnlExit.BinanceQuantity)
                    {
                        PauseLegacyPair(row, "两腿标的数量不匹配或合约规则不可用，组合出场未发单。");
                        return;
                    }
                }

                if (closing.Count > 0)
                {
                    BinanceMarketRule? rule = await bianokxnenw.ibinance.GetMarketRuleAsync(row.币种A);
                    // Each position must be a multiple of the quantity step and no larger than the
                    // maximum, so one market order can close it. With step 0.001, a size of 0.0125
                    // fails.
                    if (rule == null || closing.Any(p =>
                            p.Quantity % rule.Quantity.Step != 0m || p.Quantity > rule.Quantity.Maximum))
                    {
                        PauseLegacyPair(row, "币安 " + row.币种A + " 的该侧持仓无法按当前数量和市价规则一次平完，本次未发送配对平仓订单。");
                        return;
                    }
                }

                // These conditions are checked again because the awaits above give the flags time
                // to change.
                if (!row.允许交易 || (automated && (!自动交易 || row.IsOrderPaused)) || !EnsureAuthorized())
                    return;

                var journal = new List<OrderReceipt>();
                bool skippedBeforeSubmit = false;
                decimal? signalSpread = quote?.Spot - quote?.Futures;
                _equityMayHaveChanged = DateTimeOffset.UtcNow;
                // The callback runs just before the OKX order is submitted. Returning false skips
                // the submit and sets skippedBeforeSubmit.
                bool okxClosed = await iokxorder.ClosePositionsAsync(row.币种B, binanceLong.Value, journal,
                    pnlExit?.OkxContracts, () =>
                    {
                        if (!row.允许交易 || (automated && !自动交易))
                        {
                            skippedBeforeSubmit = true;
                            return false;
                        }
                        return true;
                    });
                // The call aborts when the callback skipped, or when trading was switched off and
                // no receipt was recorded. The pending PnL exit is then cleared so it can be
                // re-evaluated.
                if (skippedBeforeSubmit || ((!row.允许交易 || (automated && !自动交易)) && journal.Count == 0))
                {
                    _pnlExitPending.Remove(row);
                    return;
                }
                // For a PnL exit, Binance is never sent unless OKX confirmed its close.
                if (pnlExit != null && !okxClosed)
                {
                    PauseLegacyPair(row, "组合出场未确认 OKX 平仓，请核对两边实际持仓和订单。");
                    await 刷新持仓();
                    return;
                }

                bool binanceClosed = await bianokxnenw.ibinance.ClosePositionsAsync(closing, quantity, journal);
                ExecutionJournal.Report(journal, "平仓 " + row.币种A + " / " + row.币种B, signalSpread, "币安", "OKX");
                上次操作时间 = DateTime.Now;
                _lastLegacyClose[row] = DateTimeOffset.UtcNow;
                DateTimeOffset? closedAt = null;
                // The row is marked flat only when both legs succeeded and quantity covers every
                // closed Binance position.
                if (okxClosed && binanceClosed && closing.All(p => quantity >= p.Quantity))
                {
                    row.持仓状态 = "无";
                    if (closing.Count > 0)
                    {
                        closedAt = DateTimeOffset.UtcNow;
                        var key = (row.币种A, iokxorder.NormalizeInstId(row.币种B), binanceLong.Value);
                        _tradeEquities.TryGetValue(key, out TradeEquity? previous);
                        // The earlier Before equity is kept and the close time is recorded against
                        // this symbol pair and side.
                        _tradeEquities[key] = new TradeEquity(previous?.Before, closedAt);
                        // The label is updated only for the newest close, so an older close
                        // finishing late does not overwrite it.
                        if (closedAt >= _lastReportedClose)
                        {
                            _lastReportedClose = closedAt.Value;
                            lblLastTradeEquityPnl.Text = "上笔盈亏 · 等待两腿平仓确认";
                        }
                    }
                }
                else
                {
                    PauseLegacyPair(row, "平仓请求失败或仍有剩余量，请核对两边仓位。");
                }

                await 刷新持仓();
                // A second refresh runs when the snapshot still predates the close, so the
                // displayed positions reflect it.
                if (closedAt.HasValue && (_positionSnapshot == null || _positionSnapshot.Time < closedAt.Value))
                    await 刷新持仓();
            }
            finally
            {
                _pendingTrades.Remove(row);
            }
        }
    }
}

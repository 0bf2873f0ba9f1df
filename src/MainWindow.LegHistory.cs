/*
 * Reads one perpetual leg's trade history for a time window, for a single symbol or across all
 * symbols, and returns fills, a status line, an incomplete flag and any CoinW orders. Toobit,
 * MEXC, BYDFi, Bitrue and CoinUp.io take their own all-symbol paths, and CoinW returns order
 * summaries instead of fills. Every other read goes through a venue switch wrapped by
 * ReadHistoryAsync, which turns paging limits, cancellation and errors into status text. After the
 * read, a fired timeout, a known gap in a venue's all-symbol scope or an unfinished CoinUp.io read
 * adjusts the status and the flag. Sweep progress reaches the shared sweepProgress dictionary and
 * the history label only while the read still matches the window's current read and context
 * version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using bianokxnenw;
using Binance.Net;
using Nethereum.Signer;
using Nethereum.Util;
using OKX.Net.Clients;
using OKX.Net.Objects.Account;
using OKX.Net.Objects.Funding;

namespace bianokxnew;

public partial class MainWindow
{
    /// <summary>
    /// Every path returns a status instead of throwing. The only exception is an
    /// OperationCanceledException not caught by a filter, which flows into the general catches.
    /// Fills and CoinW orders are never both non-empty in one result.
    /// </summary>
    private async Task<(IReadOnlyList<TradeFill> Fills, string? Problem, bool Incomplete, CoinwTradeOrder[] CoinwSearchedOrders)>
        ReadPerpetualLegHistoryAsync(PerpetualInstrument leg, DateTimeOffset from, DateTimeOffset to,
            bool all, CancellationTokenSource timeout, string[] binanceSymbols, CancellationTokenSource stopped,
            CancellationTokenSource historyRead, int contextVersion,
            Dictionary<string, string> sweepProgress, string scope)
    {
        // A single-symbol read with an empty symbol has nothing to query, so it returns an empty,
        // complete result with no status.
        if (!all && leg.Symbol.Length == 0)
            return (Array.Empty<TradeFill>(), null, false, Array.Empty<CoinwTradeOrder>());

        // A pending legacy-credential hint blocks the read. The hint becomes the status and the
        // result is marked incomplete.
        string? legacyHint = UnappliedLegacyCredentialHint(leg.Exchange);
        if (legacyHint is not null)
            return (Array.Empty<TradeFill>(), legacyHint, true, Array.Empty<CoinwTradeOrder>());

        // An account-access notice from the venue ranking also blocks the read and is returned as
        // an incomplete status.
        if (RankedMarketVenues.AccountAccessNotice(leg.Exchange) is string accountNotice)
            return (Array.Empty<TradeFill>(), accountNotice, true, Array.Empty<CoinwTradeOrder>());

        // Pattern combinators bind tighter than &&, so this reads as "all and the exchange is one
        // of the four". Single-symbol reads for these venues fall through to the switch below.
        if (all && leg.Exchange is "Toobit" or "MEXC" or "BYDFi" or "Bitrue")
        {
            try
            {
                using CancellationTokenSource sweepTimeout = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token);
                // The timer is linked to stopped, not to the caller's timeout, so these sweeps get
                // their own budget: 8 minutes for MEXC and Bitrue, 6 for Toobit and BYDFi.
                sweepTimeout.CancelAfter(TimeSpan.FromMinutes(leg.Exchange is "MEXC" or "Bitrue" ? 8 : 6));
                // Progress<T> posts each report to the synchronization context captured here.
                // PublishTokenSweepProgress therefore runs on the thread that created it, which is
                // the thread that owns lblHistoryStatus.
                Progress<(int Done, int Total)> progress = new(p => PublishTokenSweepProgress(
                    leg.Exchange, $"已查齐 {p.Done}/{p.Total} 个合约"));
                // Symbols already saved for this exchange are passed along, so the sweep can also
                // cover them.
                string[] knownSymbols = KnownHistorySymbols(leg.Exchange).ToArray();
                // BYDFi reuses the MEXC reader, selected by passing true.
                ContractTradeHistory history = leg.Exchange switch
                {
                    "Toobit" => await ReadToobitTradingVenue().ReadAllTradeHistoryAsync(
                        knownSymbols, from, to, sweepTimeout.Token, progress),
                    "Bitrue" => await ReadBitrueTradingVenue().ReadAllTradeHistoryAsync(
                        knownSymbols, from, to, sweepTimeout.Token, progress),
                    _ => await ReadMexcTradingVenue(leg.Exchange == "BYDFi")
                        .ReadAllTradeHistoryAsync(knownSymbols, from, to, sweepTimeout.Token, progress)
                };
                // Example: 12 fills after checking 40 of 42 contracts gives "Toobit 12 笔成交 · 查齐
                // 40/42 个合约", followed by any catalog or problem notes.
                string scopeStatus = $"{leg.Exchange} {history.Fills.Count} 笔成交 · 查齐 {history.Checked}/{history.Total} 个合约";
                if (!history.OfficialCatalog) scopeStatus += " · 仅查询已保存品种";
                if (history.Problem is not null) scopeStatus += " · 查询不完整 · " + history.Problem;
                // Only a reported problem marks the sweep incomplete. A non-official catalog adds
                // a note but leaves the flag false.
                return (history.Fills, scopeStatus, history.Problem is not null, Array.Empty<CoinwTradeOrder>());
            }
            catch (OperationCanceledException) when (stopped.IsCancellationRequested)
            {
                // Only a user stop lands here. When the sweep's own timer fires, stopped is not
                // cancelled, so the exception falls to the next catch and is reported as a
                // failure.
                return SweepCancellationResult(leg);
            }
            catch (Exception ex)
            {
                // The failure is logged and also returned as the status, with the result marked
                // incomplete.
                Logger.Log(leg.Exchange + " 全品种成交历史查询失败：" + ex.Message);
                return (Array.Empty<TradeFill>(), leg.Exchange + " 全品种查询失败 · " + ex.Message, true, Array.Empty<CoinwTradeOrder>());
            }
        }
        if (all && leg.Exchange == "CoinUp.io")
        {
            try
            {
                // This sweep uses the caller's timeout token directly, with no linked timer of its
                // own. If that token fires, the cancellation is reported through the general
                // catch.
                var (fills, complete, checkedCount, totalCount, officialCatalog) =
                    await ReadCoinupAccount().ReadAllTradeHistoryAsync(
                        KnownHistorySymbols(leg.Exchange), from, to, timeout.Token);
                string status = $"CoinUp.io {fills.Count} 笔成交 · 查齐 {checkedCount}/{totalCount} 个目录及已保存品种";
                if (!officialCatalog) status += " · 官方目录不可用，使用参考目录及已保存品种";
                // Here only the complete flag sets Incomplete. A non-official catalog just changes
                // the wording.
                if (!complete) status += " · 查询不完整";
                return (fills, status, !complete, Array.Empty<CoinwTradeOrder>());
            }
            catch (OperationCanceledException) when (stopped.IsCancellationRequested)
            {
                return SweepCancellationResult(leg);
            }
            catch (Exception ex)
            {
                Logger.Log("CoinUp.io 全品种成交历史查询失败：" + ex.Message);
                return (Array.Empty<TradeFill>(), "CoinUp.io 全品种查询失败 · " + ex.Message, true,
                    Array.Empty<CoinwTradeOrder>());
            }
        }
        // CoinW is handled for both scopes before the generic switch, and its fills list is always
        // empty. Results come back as order summaries in the fourth element.
        if (leg.Exchange == "CoinW")
        {
            string coinwScope = all ? "全部 USDT 永续" : leg.Symbol;
            try
            {
                CoinwAccount account = ReadCoinwAccount();
                if (all)
                {
                    using var coinwCancel = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token);
                    // The all-symbol order scan gets a 3-minute budget linked to stopped.
                    coinwCancel.CancelAfter(TimeSpan.FromMinutes(3));
                    Progress<(int Done, int Total)> progress = new(p => PublishTokenSweepProgress(leg.Exchange, $"已核对 {p.Done}/{p.Total} 条订单详情"));
                    var (orders, complete, detailsChecked) = await account.ReadRecentTradeOrdersWithDetailsAsync(
                        from, to, coinwCancel.Token, progress);
                    // Details still unchecked add a note but do not set Incomplete. Only an
                    // unfinished order query does.
                    string orderStatus = $"CoinW {coinwScope} {orders.Length} 条订单成交汇总 · 已核对 {detailsChecked}/{orders.Length} 条详情";
                    if (!complete) orderStatus += " · 订单查询不完整";
                    if (detailsChecked < orders.Length) orderStatus += " · 部分订单详情待核对";
                    return (Array.Empty<TradeFill>(), orderStatus, !complete, orders);
                }
                // The single-symbol read runs under the caller's timeout with no progress
                // reporting.
                var (single, singleComplete) = await account.ReadTradeOrdersAsync(
                    leg.Symbol, from, to, timeout.Token);
                string singleStatus = $"CoinW {coinwScope} {single.Length} 条订单成交汇总";
                if (!singleComplete) singleStatus += " · 查询不完整";
                return (Array.Empty<TradeFill>(), singleStatus, !singleComplete, single);
            }
            catch (OperationCanceledException) when (stopped.IsCancellationRequested)
            {
                return SweepCancellationResult(leg);
            }
            catch (Exception ex)
            {
                return (Array.Empty<TradeFill>(), $"CoinW {coinwScope} 查询失败 · " + ex.Message, true, Array.Empty<CoinwTradeOrder>());
            }
        }
        // The object is built before the switch so the final return can read its complete field
        // after the CoinUp.io case has run.
        var coinup = new CoinupHistoryRead { historyScope = new LegHistoryScope { window = this, from = from, to = to, timeout = timeout }, leg = leg };
        (IReadOnlyList<TradeFill> historyFills, string historyStatus, bool incomplete) =
            await ReadHistoryAsync(leg.Exchange, all ? "全部品种" : leg.Symbol,
            async () =>
            {
                // Exceptions thrown by any case, including the default, are caught by
                // ReadHistoryAsync and turned into a status.
                switch (leg.Exchange)
                {
                    case "币安":
                        // ReadBinanceTradingVenue is called on its own line before ibinance is
                        // used. The all-symbol read takes binanceSymbols as its list, while the
                        // single read keeps fills gathered before a cancellation.
                        ReadBinanceTradingVenue();
                        return all
                            ? await ibinance.GetAllTradeFillsAsync(
                                binanceSymbols, from, to, timeout.Token)
                            : await ibinance.GetTradeFillsAsync(leg.Symbol, from, to, timeout.Token,
                                retainOnCancellation: true);
                    case "OKX":
                        ReadOkxTradingVenue();
                        // For OKX and most venues below, a null symbol asks for every symbol.
                        return await iokxorder.GetTradeFillsAsync(all ? null : leg.Symbol, from, to,
                            timeout.Token, retainOnCancellation: true);
                    case "HTX":
                        return await ReadHtxTradingVenue().ReadTradeHistoryAsync(all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Bitget":
                        return await ReadBitgetTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Bybit":
                        return await ReadBybitTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Zoomex":
                        return await ReadZoomexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Phemex":
                        return await ReadPhemexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Bitunix":
                        return await ReadBitunixTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Aster":
                        return await ReadAsterTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "CoinEx":
                        return await ReadCoinexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "BitMart":
                        return await ReadBitmartTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "LBank":
                        return await ReadLBankTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    // An all-symbol Bitrue read returns earlier, so here all is false and
                    // leg.Symbol is the only symbol.
                    case "Bitrue":
                        return await ReadBitrueTradingVenue().ReadTradeHistoryAsync(
                            leg.Symbol, from, to, timeout.Token);
                    case "Crypto.com":
                        return await ReadCryptoComTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Kraken":
                        return await ReadKrakenTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Backpack":
                        return await ReadBackpackTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Orderly":
                        return await ReadOrderlyTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Bitfinex":
                        return await ReadBitfinexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "dYdX":
                        return await ReadDydxTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Pacifica":
                        return await ReadPacificaTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Extended":
                        return await ReadExtendedTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Paradex":
                        return await ReadParadexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Lighter":
                        return await ReadLighterTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "edgeX":
                        return await ReadEdgeXTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "GRVT":
                        // GRVT alone is called with soleSourceWithoutHistory set.
                        return await ReadGrvtAccount().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token,
                            soleSourceWithoutHistory: true);
                    case "Gate":
                        return await ReadGateTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "BYDFi":
                    case "MEXC":
                        // As with Bitrue, all-symbol reads for MEXC and BYDFi return earlier, so
                        // only the single symbol reaches this case.
                        return await ReadMexcTradingVenue(leg.Exchange == "BYDFi")
                            .ReadTradeHistoryAsync(leg.Symbol, from, to, timeout.Token);
                    case "BingX":
                        return await ReadBingxTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Hyperliquid":
                        return await ReadHyperliquidTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "XT":
                        return await ReadXtTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Toobit":
                        // Toobit also reaches this case only for a single symbol.
                        return await ReadToobitTradingVenue().ReadTradeHistoryAsync(leg.Symbol, from, to, timeout.Token);
                    case "WEEX":
                        return await ReadWeexTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "WhiteBIT":
                        return await ReadWhitebitTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Deepcoin":
                        return await ReadDeepcoinTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "Deribit":
                        return await ReadDeribitTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "OrangeX":
                        return await ReadOrangexAccount().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    case "CoinUp.io":
                        // Only single-symbol CoinUp.io reads get here. The object carries the
                        // window, range and timeout, and records in complete whether older fills
                        // were read in full.
                        return await coinup.ReadCoinupTradeHistoryAsync();
                    case "KuCoin":
                        return await ReadKucoinTradingVenue().ReadTradeHistoryAsync(
                            all ? null : leg.Symbol, from, to, timeout.Token);
                    default:
                        // An exchange without a case ends here. ReadHistoryAsync logs the failure
                        // and returns it as an incomplete status.
                        throw new InvalidOperationException(leg.Exchange + " 的成交历史接口尚未接入。");
                }
            }, stopped.Token);
        // A venue can return normally after the timeout fires, for example when fills read before
        // cancellation are retained. The flag and status are then forced to incomplete.
        if (timeout.IsCancellationRequested && !incomplete)
            return (historyFills, historyStatus + " · 查询不完整", true, Array.Empty<CoinwTradeOrder>());
        // For these three venues, an all-symbol read appends a note naming where the contract list
        // came from. The result stays complete.
        if (all && !incomplete)
        {
            string? missingScope = leg.Exchange switch
            {
                "Aster" => "账户订单和资金流水",
                "CoinEx" => "当前持仓和历史持仓",
                "LBank" => "当前订单、历史订单和持仓",
                _ => null
            };
            if (missingScope is not null)
                return (historyFills, historyStatus + " · 合约来自" + missingScope, false, Array.Empty<CoinwTradeOrder>());
        }
        // If CoinUp.io reports that it could not reach the older fills, a note is appended and the
        // result is marked incomplete.
        return coinup.complete
            ? (historyFills, historyStatus, incomplete, Array.Empty<CoinwTradeOrder>())
            : (historyFills, historyStatus + " · 较早的成交未能查全", true, Array.Empty<CoinwTradeOrder>());

        // Progress can arrive after the user stops the read or starts a new one. Those stale
        // reports are dropped by comparing the read token source and the context version with the
        // window's current values.
        void PublishTokenSweepProgress(string exchange, string status)
        {
            if (_historyRead != historyRead || stopped.IsCancellationRequested || _historyContextVersion != contextVersion)
                return;
            // Entries are keyed by exchange, so each venue's newest report replaces its previous
            // one. The label shows every venue's latest report side by side.
            sweepProgress[exchange] = exchange + " " + status;
            lblHistoryStatus.Text = "正在查询 " + scope + "… · " + string.Join(" · ", sweepProgress.Values);
        }
    }

    /// <summary>
    /// Shared by the sweep paths for a user stop: no fills, a cancelled status and Incomplete set.
    /// </summary>
    private static (IReadOnlyList<TradeFill> Fills, string? Problem, bool Incomplete, CoinwTradeOrder[] CoinwSearchedOrders)
        SweepCancellationResult(PerpetualInstrument leg) =>
        (Array.Empty<TradeFill>(), leg.Exchange + " 查询已取消", true, Array.Empty<CoinwTradeOrder>());

    /// <summary>
    /// Runs one venue's history read and returns its fills, a status line and whether the list may
    /// be missing fills. A paging limit keeps the fills read before it.
    /// </summary>
    private static async Task<(IReadOnlyList<TradeFill> Fills, string Status, bool Incomplete)> ReadHistoryAsync(
        string exchange, string scope, Func<Task<IReadOnlyList<TradeFill>>> read, CancellationToken stopped = default)
    {
        try
        {
            // The count in the status is the number of fills the venue returned, for example "OKX
            // 全部品种 37 笔成交".
            var fills = await read();
            return (fills, $"{exchange} {scope} {fills.Count} 笔成交", false);
        }
        catch (HistoryPaginationException ex)
        {
            // A paging limit is not treated as a failure. The fills gathered before the limit are
            // returned with the exception's message, and the result is flagged incomplete.
            return (ex.PartialFills, $"{exchange} {scope} {ex.PartialFills.Length} 笔成交 · {ex.Message}", true);
        }
        catch (OperationCanceledException) when (stopped.IsCancellationRequested)
        {
            // Only cancellation through stopped counts as a user stop. A cancellation from the
            // caller's separate timeout token fails this filter and is logged as a failure below.
            return (Array.Empty<TradeFill>(), $"{exchange} {scope} 查询已取消", true);
        }
        catch (Exception ex)
        {
            // Every other exception is logged and returned as a failed status with no fills.
            Logger.Log($"{exchange} {scope} 成交历史查询失败：{ex.Message}");
            return (Array.Empty<TradeFill>(), $"{exchange} {scope} 查询失败 · {ex.Message}", true);
        }
    }
}

/*
 * Builds exchange clients from the credential fields on the window, formats the text for a
 * perpetual pair check, and runs the one-click account clear. Each client reader validates its
 * inputs and throws InvalidOperationException with a user-facing message before any client is
 * built, and passes the clear-only flag through when it has one. For a clear, two different venues
 * must be selected. RunAccountClearAsync waits for related automatic sessions before calling the
 * clear delegate, and VerifyAccountClearAsync rereads positions after short delays.
 * VerifyFlatPendingClosesAsync retires stored pending close records whose position has gone, and
 * AppendPendingClearSummary lists the ones still unconfirmed.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Nethereum.Signer;
using OKX.Net.Objects.Options;

namespace bianokxnew;

public partial class MainWindow : Window
{
    /// <summary>
    /// Key and secret are trimmed before the emptiness check, so input that is only whitespace
    /// throws. The remaining constructor arguments are fixed here rather than read from the window.
    /// </summary>
    private BybitTradingVenue ReadBybitTradingVenue(bool accountClearOnly = false)
    {
        var key = txtPairBybitKey.Password.Trim();
        var secret = txtPairBybitSecret.Password.Trim();
        if (key.Length == 0 || secret.Length == 0)
            throw new InvalidOperationException("请填写 Bybit API Key 和 Secret。");
        return new BybitTradingVenue(PairVenueHttp, key, secret, false, 0.5m, false)
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private BitgetTradingVenue ReadBitgetTradingVenue(bool accountClearOnly = false)
    {
        // Reads through the shared credential helper rather than dedicated password boxes. All
        // three values must be non-blank, or the method throws before constructing the client.
        var credentials = ReadVenueCredentialInputs("Bitget");
        var key = credentials.Key;
        var secret = credentials.Secret;
        var passphrase = credentials.Passphrase;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(passphrase))
            throw new InvalidOperationException("请填写 Bitget API Key、Secret 和口令。");
        return new BitgetTradingVenue(PairVenueHttp, key, secret, passphrase)
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private GateTradingVenue ReadGateTradingVenue(bool accountClearOnly = false)
    {
        var key = txtPairGateKey.Password;
        var secret = txtPairGateSecret.Password;
        // Unlike the first reader, these values are not trimmed, so surrounding whitespace reaches
        // the client unchanged; only blank input is rejected.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("请填写 Gate API Key 和 Secret。");
        return new GateTradingVenue(PairVenueHttp, key, secret)
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private MexcTradingVenue ReadMexcTradingVenue(bool bydfi = false, bool accountClearOnly = false)
    {
        // The flag switches the exchange label. That label drives both the credential lookup and
        // the error text, while the same client type is built with the flag passed on.
        var exchange = bydfi ? "BYDFi" : "MEXC";
        var credentials = ReadVenueCredentialInputs(exchange);
        if (!credentials.IsValidFor(exchange))
            throw new InvalidOperationException("请填写 " + exchange + " API Key 和 Secret。");
        return new MexcTradingVenue(PairVenueHttp, credentials.Key, credentials.Secret, bydfi)
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private BingxTradingVenue ReadBingxTradingVenue()
    {
        var key = txtPairBingxKey.Password;
        var secret = txtPairBingxSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("请填写 BingX API Key 和 Secret。");
        // This reader takes no clear-only parameter, so the client is returned without that
        // property set here.
        return new BingxTradingVenue(PairVenueHttp, key, secret);
    }

    /// <summary>
    /// There is no blank check, so empty address or secret boxes are passed to the constructor as
    /// they are.
    /// </summary>
    private HyperliquidTradingVenue ReadHyperliquidTradingVenue(bool accountClearOnly = false)
        => new(txtPairHyperliquidAddress.Password, txtPairHyperliquidSecret.Password)
        {
            AccountClearOnly = accountClearOnly,
        };

    private KucoinTradingVenue ReadKucoinTradingVenue(bool readOnly = false, bool accountClearOnly = false)
    {
        var key = txtPairKucoinKey.Password;
        var secret = txtPairKucoinSecret.Password;
        var passphrase = txtPairKucoinPassphrase.Password;
        var keyVersion = txtPairKucoinKeyVersion.Text.Trim();
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret) ||
            string.IsNullOrWhiteSpace(passphrase))
            throw new InvalidOperationException("请填写 KuCoin API Key、Secret 和口令。");
        // After trimming, the version must be exactly "2" or "3"; any other text, including an
        // empty field, throws.
        if (keyVersion is not ("2" or "3"))
            throw new InvalidOperationException("KuCoin API 密钥版本须填 2 或 3。");
        return new KucoinTradingVenue(PairVenueHttp, key, secret, passphrase, keyVersion,
            readOnly || accountClearOnly ? null : ReadKucoinIsolatedLeverage())
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private int? ReadKucoinIsolatedLeverage()
    {
        // A blank box means no leverage and returns null. Any other value must parse to a positive
        // int: "5" gives 5, while "0" or "abc" throws.
        if (string.IsNullOrWhiteSpace(txtPairKucoinLeverage.Text))
            return null;
        if (!int.TryParse(txtPairKucoinLeverage.Text, out var leverage) || leverage <= 0)
            throw new InvalidOperationException("KuCoin 逐仓开仓杠杆须填写正整数。");
        return leverage;
    }

    private HtxTradingVenue ReadHtxTradingVenue(bool? cross = null, bool accountClearOnly = false)
    {
        var key = txtPairHtxKey.Password;
        var secret = txtPairHtxSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
            throw new InvalidOperationException("请填写 HTX API Key 和 Secret。");
        return new HtxTradingVenue(PairVenueHttp, key, secret,
            cross ?? cmbPairHtxMargin.SelectedIndex == 1)
        {
            AccountClearOnly = accountClearOnly,
        };
    }

    private static string DescribePerpetualInspection(PerpetualPairInspection inspection, bool firstLong)
    {
        var first = inspection.FirstSnapshot;
        var second = inspection.SecondSnapshot;
        // The pair minimum is null when the two legs cannot be matched, and then a hint to check
        // the legs replaces the amount.
        var available = inspection.MinimumOpeningSize(firstLong) is { } pairMinimum
            ? $"{QuantityRule.Format(pairMinimum.BaseAmount)} {first.Quantity.BaseAsset}" +
              $"（第一腿 {QuantityRule.Format(pairMinimum.FirstOrderAmount)}、" +
              $"第二腿 {QuantityRule.Format(pairMinimum.SecondOrderAmount)}）"
            : "无法匹配，请检查两腿标的和数量规则";
        // Taking the time once means book freshness and conversion freshness are judged against
        // the same instant.
        var now = DateTimeOffset.UtcNow;
        var uploadTime = inspection.HasFreshBooks(now) ? "两腿盘口时间有效" : "盘口过期或两腿采样时间差过大";
        // The suffix is empty only when the quote and PnL assets of both legs all equal the one
        // asset tested. Otherwise the suffix reports whether the cross-asset conversion is fresh
        // at the same instant.
        var valueAssets = first.QuoteAsset == "USDT" && second.QuoteAsset == "USDT" &&
                          first.PnlAsset == "USDT" && second.PnlAsset == "USDT"
            ? string.Empty
            : inspection.HasFreshConversion(now) ? " · 价差及盈亏按 USDT 比较" : " · 跨币种汇率无效或过期";
        // Item1 is the reference price for the first leg and Item2 for the second, chosen for the
        // requested direction.
        var referencePrices = inspection.OpeningReferences(firstLong);
        // In second-only mode the first leg appears as a bare reference quote, and the pair
        // minimum line is left out.
        if (inspection.SecondOnly)
            return string.Join(Environment.NewLine, new[]
            {
                $"A 腿参考 · {inspection.First.Instrument} · 买一 {QuantityRule.Format(first.Book.Bid)} / 卖一 {QuantityRule.Format(first.Book.Ask)} {first.QuoteAsset}",
                DescribeLeg(inspection.Second, second),
                DescribeLegMinimum(second.OpeningQuantity, referencePrices.Item2),
                "校验状态 · " + uploadTime + valueAssets,
            });
        return string.Join(Environment.NewLine, new[]
        {
            DescribeLeg(inspection.First, first),
            DescribeLegMinimum(first.OpeningQuantity, referencePrices.Item1),
            DescribeLeg(inspection.Second, second),
            DescribeLegMinimum(second.OpeningQuantity, referencePrices.Item2),
            "校验状态 · " + uploadTime + valueAssets,
            "预计配对最小币数 · " + available,
        });
    }

    private static string DescribeLegMinimum(PerpetualQuantityRule rule, decimal reference)
    {
        // The minimum is unavailable when the rule is invalid, or when a notional minimum exists
        // but there is no positive reference price to convert it with.
        if (!rule.IsValid || rule.MinimumNotional > 0m && reference <= 0m)
            return "  最小下单量暂不可用";
        // Converts the minimum base amount at the reference price into order units, then rounds to
        // the order-unit step. For example, 0.0013 base at 0.001 base per unit is 1.3 units before
        // rounding.
        var orderMinimum = QuantityRule.RoundUp(rule.MinimumBaseAmount(reference) / rule.BaseUnitsPerOrderUnit,
            rule.OrderUnits.Step);
        // If even the rounded minimum is above the market-order maximum, that is reported instead
        // of an amount.
        if (orderMinimum > rule.OrderUnits.Maximum)
            return "  当前最小下单量超过市价委托上限";
        return $"  最小下单量 {QuantityRule.Format(orderMinimum)} 委托单位 / " +
               $"{QuantityRule.Format(orderMinimum * rule.BaseUnitsPerOrderUnit)} {rule.BaseAsset}";
    }

    /// <summary>
    /// The settlement suffix appears only when the PnL asset differs from the quote asset. The fee
    /// uses P4, so 0.0005 shows as about 0.0500%. Each trailing flag adds text only in its unusual
    /// state.
    /// </summary>
    private static string DescribeLeg(PerpetualTradeLeg leg, PerpetualTradingSnapshot data)
        => $"{leg.Instrument} · 买一 {QuantityRule.Format(data.Book.Bid)} / 卖一 {QuantityRule.Format(data.Book.Ask)} {data.QuoteAsset}" +
           (data.PnlAsset == data.QuoteAsset ? "" : " · " + data.PnlAsset + " 结算") +
           $" · 多 {QuantityRule.Format(data.LongOrderUnits)} / 空 {QuantityRule.Format(data.ShortOrderUnits)}（委托单位）" +
           $" · 吃单费率 {data.TakerFee:P4}" +
           (data.TakerFeeEstimated ? "（标准费率估算）" : "") +
           (data.OpeningAllowed ? "" : " · 暂停开仓") +
           (data.ClosingAllowed ? "" : " · 暂停 API 平仓");

    private void CancelAccountClearForCredentialChange(string exchange)
    {
        // The scope tuple holds the two exchanges of a running clear and its cancellation source.
        // A credential change on either side cancels that clear.
        if (_accountClearScope is { } scope && (scope.Item1 == exchange || scope.Item2 == exchange))
            scope.Item3.Cancel();
    }

    /// <summary>
    /// These three exchanges also need a matching exchange position id before a stored close counts
    /// as still open in VerifyFlatPendingClosesAsync.
    /// </summary>
    private static bool UsesPositionIdScope(string exchange) =>
        exchange is "Bitrue" or "Deepcoin" or "Crypto.com";

    private async void AccountClear_Click(object sender, RoutedEventArgs e)
    {
        // When no valid pair is selected, the click does nothing.
        if (ReadAccountClearSelection() is { } selection)
            await ClearAccountsAsync(selection.first, selection.second);
    }
    private (string first, string second)? ReadAccountClearSelection()
    {
        var first = SelectedPerpetualVenue(cmbMarketVenueA);
        var second = SelectedPerpetualVenue(cmbMarketVenueB);
        // Returns null unless both combo boxes resolve to a venue and they differ; picking the
        // same venue twice counts as no selection.
        return first is not null && second is not null && first != second ? (first, second) : null;
    }
    private void UpdateAccountClearButtons()
    {
        // Returns early while any of the four controls is still null.
        if (btnCloseAll is null || btnCloseScopedPositions is null || cmbMarketVenueA is null || cmbMarketVenueB is null)
            return;
        var selection = ReadAccountClearSelection();
        // Both buttons share one state: they are enabled only when no close-all is running and the
        // selection is valid.
        btnCloseAll.IsEnabled = btnCloseScopedPositions.IsEnabled = !_closingAll && selection is not null;
        var tooltip = selection is { } current
            ? $"清理 {current.first} 和 {current.second} 的持仓，提交前确认范围。"
            : "请在行情监控选择两家不同的交易所。";
        btnCloseScopedPositions.ToolTip = btnCloseAll.ToolTip = tooltip;
    }

    /// <summary>
    /// Picks the recovery store scope for an exchange. Two exchanges are keyed by globally stored
    /// API keys. Exchanges the credential store does not support get the unscoped store. The rest
    /// are keyed from the credential inputs.
    /// </summary>
    private PerpetualOrderRecovery ReadAccountClearRecovery(string exchange) =>
        exchange switch
        {
            "币安" => PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange, gvar.binance_APIkey),
            "OKX" => PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange, gvar.okx_APIkey),
            _ when !PerpetualVenueCredentialStore.Supports(exchange) =>
                PerpetualOrderRecovery.ForCurrentUser,
            _ => ReadVenueCredentialInputs(exchange) is var credentials
                ? exchange switch
                {
                    "dYdX" => PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange, credentials.Key,
                        credentials.Version),
                    "edgeX" or "GRVT" when !string.IsNullOrWhiteSpace(credentials.Version) =>
                        PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange, credentials.Version),
                    "Aster" or "Hyperliquid" or "Paradex" =>
                        PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange,
                            credentials.Key.ToLowerInvariant()),
                    _ => PerpetualOrderRecovery.ForCurrentUser.ForClearAccount(exchange, credentials.Key),
                }
                : PerpetualOrderRecovery.ForCurrentUser,
        };

    /// <summary>等待正在执行的自动交易结束后再清仓；超时或无法确认时本次不发单。</summary>
    internal static async Task<string> RunAccountClearAsync(
        string exchange,
        IEnumerable<Task> sessions,
        Func<Task<string>> clear,
        CancellationToken token,
        TimeSpan waitTimeout)
    {
        // An empty session list completes at once, so the clear proceeds without waiting.
        var completion = Task.WhenAll(sessions);
        // A timeout while the sessions are still healthy returns a not-submitted message. A
        // session fault, or a timeout after one, goes to the second catch. In both cases clear is
        // never called. When the token is cancelled, both filters are false and the exception
        // propagates.
        try { await completion.WaitAsync(waitTimeout, token); }
        catch (TimeoutException) when (!token.IsCancellationRequested && !completion.IsFaulted)
        {
            return exchange + " · 相关自动交易仍有订单在处理，本次未发单。";
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            Logger.Log($"【一键清仓】{exchange} · 自动交易停止状态待核对 · {ex.Message}");
            return exchange + " · 未能确认相关自动交易已结束，本次未发单。";
        }
        // Checked again after waiting, so a cancellation that arrives as the sessions finish still
        // stops the call before clear runs.
        token.ThrowIfCancellationRequested();
        try
        {
            var result = await clear();
            // Cancellation while clear was running turns a finished result into
            // OperationCanceledException. Other failures are logged and become a check-the-result
            // message rather than being rethrown.
            token.ThrowIfCancellationRequested();
            return result;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            Logger.Log($"【一键清仓】{exchange} · 清仓结果待核对 · {ex.Message}");
            return exchange + " · 清仓结果待核对，请查看该交易所的持仓及日志。";
        }
    }

    /// <summary>范围复查已无对应持仓后退役永久清仓条目；无持仓且无法复查时不写入 Confirmed。</summary>
    internal static async Task<(int confirmed, int unresolved)> VerifyFlatPendingClosesAsync(
        string exchange,
        IReadOnlyList<VenueContractPosition> positions,
        Func<string?, IRecoverableAccountCloseVenue> getVenue,
        PerpetualOrderRecovery recovery,
        CancellationToken token,
        Func<long, IPositionScopedAccountCloseVenue>? getScopedVenue = null)
    {
        var confirmed = 0;
        var unresolved = 0;
        // Each pending record increments at most one of the two counters. Records whose position
        // still exists increment neither.
        foreach (var pending in recovery.ReadUnconfirmedCloses(exchange, false).ToArray())
        {
            token.ThrowIfCancellationRequested();
            var operation = pending.Operation;
            // Single requires exactly one attempt per operation. It sits outside the try, so a
            // record with zero or several attempts throws and ends the whole verification.
            var attempt = operation.Attempts.Single();
            // A still-open matching row means the close is not yet due for review. The row must
            // have the same symbol and side. For id-scoped exchanges, both ids must match when
            // both are known. For one exchange a separated row counts only if the attempt recorded
            // a margin. Margins must match when both are known.
            if (positions.Any(row => row.Symbol == operation.First.Symbol &&
                                     row.Position.IsLong == operation.FirstLong &&
                                     (!UsesPositionIdScope(exchange) || attempt.PositionBeforeClose is not { Id: > 0 } previous ||
                                      PositionIdClose.ParseId(row.ExchangePositionId) is not { } id || id == previous.Id) &&
                                     (exchange != "Crypto.com" || attempt.CloseMargin is not null ||
                                      !row.IsSeparated) &&
                                     (attempt.CloseMargin is null ||
                                      HtxMargin(row.Position.Margin) is not { } margin || margin == attempt.CloseMargin)))
                continue;
            // Used only in the failure log below.
            var order = attempt.ExchangeOrderId ?? attempt.ClientOrderId;
            // The same leg is passed as both sides of the pair. A null lease means the pair could
            // not be taken, so the record is counted as unresolved. Disposing a null resource in
            // using is allowed.
            using (var lease = recovery.TryAcquirePair(operation.First, operation.First))
            {
                // Automatic checking needs the lease, recovery permission, and either a stored
                // pre-close position or an exchange in the legacy list.
                if (lease is not null && recovery.CanAutomaticallyVerifyClear(operation) &&
                    (attempt.PositionBeforeClose is not null || SupportsLegacyFlatRecovery(exchange)))
                {
                    try
                    {
                        // The linked source caps each recovery at 12 seconds without cancelling
                        // the outer token. A timeout is caught below and counted as unresolved,
                        // while outer cancellation propagates.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(12));
                        var requested = WithClearSubmissionTime(attempt, operation.StartedAt);
                        var previous = attempt.PositionBeforeClose;
                        // A stored positive position id selects a position-scoped venue when that
                        // factory was supplied; otherwise the venue is chosen by the attempt's
                        // margin.
                        IRecoverableAccountCloseVenue venue = previous is { Id: > 0 } && getScopedVenue is not null
                            ? getScopedVenue(previous.Id)
                            : getVenue(attempt.CloseMargin);
                        var recovered = await venue.RecoverClearAsync(requested, operation.FirstLong, timeout.Token);
                        token.ThrowIfCancellationRequested();
                        // A record is confirmed only when recovery returns a result whose second
                        // item is exactly zero and the store accepts the review. A null result or
                        // any other value falls through to unresolved.
                        if (recovered is { } result && result.Item2 == decimal.Zero && recovery.ClearReviewed(pending))
                        {
                            confirmed++;
                            Logger.Log($"【一键清仓】{operation.First} · 原委托 {result.Item1} 已核对，此方向无持仓。");
                            continue;
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        Logger.Log($"【一键清仓】{operation.First} · 核对原委托 {order} 未完成 · {ex.Message}");
                    }
                }
                unresolved++;
            }
        }
        return (confirmed, unresolved);
    }
    /// <summary>
    /// Maps the two display margin labels to the values compared with CloseMargin. Any other text
    /// gives null, which the match above treats as compatible.
    /// </summary>
    private static string? HtxMargin(string display) => display switch
    {
        "全仓" => "cross",
        "逐仓" => "isolated",
        _ => null,
    };
    /// <summary>
    /// These fourteen exchanges may be checked without a stored pre-close position and get their
    /// submission time backfilled.
    /// </summary>
    private static bool SupportsLegacyFlatRecovery(string exchange) => exchange is "Kraken" or "Deribit" or
        "Orderly" or "Paradex" or "Lighter" or "Crypto.com" or "Hyperliquid" or "Aster" or
        "edgeX" or "Bitfinex" or "Pacifica" or "Extended" or "dYdX" or "GRVT";
    /// <summary>只为入库早于提交时间字段的旧清仓记录补足提交时间。</summary>
    private static PerpetualOrderAttempt WithClearSubmissionTime(
        PerpetualOrderAttempt attempt, DateTimeOffset startedAt)
    {
        // The attempt is returned unchanged when it already has a time or its exchange is not
        // listed. Otherwise `with` copies it using the operation start, so a start 1.5 s after the
        // Unix epoch gives 1500.
        if (attempt.SubmittedAtMilliseconds is not null || !SupportsLegacyFlatRecovery(attempt.Exchange))
            return attempt;
        return attempt with { SubmittedAtMilliseconds = startedAt.ToUnixTimeMilliseconds() };
    }
    /// <summary>
    /// 等待交易所撮合与快照更新后再读持仓，避免把清仓请求刚发出时的旧快照当成残留。
    /// </summary>
    internal static async Task<string> VerifyAccountClearAsync(
        string exchange,
        Func<Task<(VenueContractPosition[] positions, int problems)>> read,
        CancellationToken token,
        IReadOnlyList<AccountClearIssue>? issues = null)
    {
        token.ThrowIfCancellationRequested();
        var after = await read();
        VenueContractPosition[]? previousComplete = null;
        // The loop rereads at most twice more, and only while the last read was clean and still
        // showed positions. For example, read 1 shows two positions and read 2 shows none, so the
        // loop stops with a confirmed result.
        var delays = new[] { 350, 850 };
        foreach (var delay in delays)
        {
            if (after.problems > 0 || after.positions.Length == 0) break;
            // The last clean non-empty read is kept, so a final read that had problems and came
            // back empty can still report what was last seen.
            previousComplete = after.positions;
            await Task.Delay(delay, token);
            after = await read();
        }
        token.ThrowIfCancellationRequested();

        // Remaining positions take precedence, then a clean empty read, and only then the
        // incomplete-check text.
        var verified = after.positions.Length != 0 ? $"剩余 {after.positions.Length} 笔持仓"
            : after.problems == 0 ? "复查确认当前范围无持仓"
            : "未能完整复查持仓";
        if (after.problems > 0) verified += $"，有 {after.problems} 项未能核实";
        if (after.positions.Length > 0)
            verified += $"（{Position(after.positions, "复查仍有持仓")}）";
        else if (after.problems > 0 && previousComplete is { Length: > 0 })
            verified += $"。上次查询有 {previousComplete.Length} 笔持仓（{Position(previousComplete, "")}）";
        var summary = $"{exchange} · {verified}。";
        if (issues is null || issues.Count == 0) return summary;
        // Skipped or untested issues are dropped, so only real attempts reach the summary. The
        // first three attempts are shown, with any trailing full stop trimmed from each reason.
        var attempted = issues.Where(issue => !AccountClearIssue.IsSkippedOrUntested(issue.Reason)).ToArray();
        if (attempted.Length == 0) return summary;
        var shown = attempted.Take(3).Select(issue =>
            $"{issue.Position.Symbol} {(issue.Position.Position.IsLong ? "多仓" : "空仓")} " +
            $"{(string.IsNullOrEmpty(issue.Position.Position.Margin) ? "" : issue.Position.Position.Margin + " ")}" +
            issue.Reason.TrimEnd('。'));
        return summary + " " + string.Join("；", shown) + (attempted.Length > 3 ? "，其余见日志。" : "。");
    }

    /// <summary>
    /// Lists up to three positions and counts the rest; a non-empty label goes in front.
    /// </summary>
    private static string Position(VenueContractPosition[] positions, string label)
    {
        var shown = string.Join("；", positions.Take(3).Select(row => row.Symbol + " " + row.Position.Describe()));
        // The count is the total, not the remainder: five positions show three names followed by a
        // count of 5.
        if (positions.Length > 3) shown += $" 等 {positions.Length} 笔";
        return label.Length == 0 ? shown : label + "：" + shown;
    }

    internal static string AppendPendingClearSummary(string summary, string exchange, PerpetualOrderRecovery recovery,
        IReadOnlyCollection<string>? symbols = null)
    {
        try
        {
            // Pending records are optionally filtered by symbol, ignoring case, and sorted newest
            // first, so the three shown are the latest.
            var pending = recovery.ReadUnconfirmedCloses(exchange, null)
                .Where(record => symbols is null ||
                                 symbols.Contains(record.Operation.First.Symbol, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(record => record.Operation.StartedAt)
                .ToArray();
            if (pending.Length == 0) return summary;
            var described = pending.Select(record =>
            {
                var attempt = record.Operation.Attempts[0];
                var direction = record.Operation.FirstLong ? "多仓" : "空仓";
                var ownership = recovery.CanAutomaticallyVerifyClear(record.Operation) ? "" : "（账户归属待核对）";
                // The most specific reference wins: exchange order id, then transaction hash, then
                // client order id, then position id, and otherwise a to-be-confirmed placeholder.
                var reference = !string.IsNullOrWhiteSpace(attempt.ExchangeOrderId)
                    ? "交易所单号 " + attempt.ExchangeOrderId
                    : !string.IsNullOrEmpty(attempt.TransactionHash)
                        ? "交易哈希 " + attempt.TransactionHash
                        : !string.IsNullOrWhiteSpace(attempt.ClientOrderId)
                            ? "客户端单号 " + attempt.ClientOrderId
                            : !string.IsNullOrEmpty(attempt.ExchangePositionId)
                                ? "持仓编号 " + attempt.ExchangePositionId
                                : "单号待确认";
                return $"{attempt.Symbol} {direction} {reference}{ownership}";
            }).ToArray();
            // Every line goes to the log only when there are more than three, because the summary
            // itself shows just three.
            if (described.Length > 3)
                foreach (var line in described)
                    Logger.Log("【一键清仓】" + exchange + " · 待核对 · " + line);
            return summary + $" 另有 {pending.Length} 笔清仓待核对（{string.Join("；", described.Take(3))}" +
                   (described.Length > 3 ? "，其余见日志）。" : "）。");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            Logger.Log("【一键清仓】" + exchange + " · 待核对记录读取未完成 · " + ex.Message);
            return summary + " 未能读取待核对的清仓记录。";
        }
    }

    /// <summary>
    /// A not-submitted exception keeps its own message. Any cancellation, including
    /// TaskCanceledException, is reported as a timeout with the result still to be checked.
    /// </summary>
    internal static string DescribeAccountClearError(Exception ex) => ex switch
    {
        ClearOrderNotSubmittedException => ex.Message,
        OperationCanceledException => "清仓请求超时，结果待核对。",
        _ => "处理未完成，具体原因见交易日志。",
    };

    private static bool CanContinueClosing(string exchange, ClosePositionBefore previous, ClosePositionBefore current)
    {
        // Any difference in open type or mode breaks continuity. An id, venue position id or open
        // time also breaks it when the previous snapshot had one and the current value differs.
        if (previous.OpenType != current.OpenType || previous.Mode != current.Mode ||
            previous.Id > 0 && previous.Id != current.Id ||
            !string.IsNullOrEmpty(previous.VenuePositionId) && previous.VenuePositionId != current.VenuePositionId ||
            previous.OpenedAtMilliseconds is > 0 && previous.OpenedAtMilliseconds != current.OpenedAtMilliseconds)
            return false;
        // For the two exchanges named here, the position sequence must also be unchanged.
        if (exchange is "dYdX" or "edgeX" && previous.PositionSequence != current.PositionSequence)
            return false;
        // Without an id or open time, and outside the one excluded exchange, a positive entry
        // price must match exactly. For example, 100 against 100.5 returns false.
        if (previous.Id <= 0 && previous.OpenedAtMilliseconds is not > 0 && exchange != "Crypto.com" &&
            previous.EntryPrice is > 0m)
            return previous.EntryPrice == current.EntryPrice;
        return true;
    }

    /// <summary>
    /// Append yields a new sequence, so the separately held row is added to the output without
    /// changing _publicFuturesRows.
    /// </summary>
    private IEnumerable<PublicFuturesRow> VisiblePublicFuturesRows() =>
        _bitruePublicRow is { } bitrueRow ? _publicFuturesRows.Append(bitrueRow) : _publicFuturesRows;
}

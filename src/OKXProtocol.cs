/*
 * Closes perpetual-contract positions one at a time by their exchange position id, and reconciles
 * close orders whose outcome was left unconfirmed. ExecuteAsync takes the recovery store's lease
 * on the instrument and settles any earlier close for the same id. It then re-reads the position
 * to confirm it is unchanged, records the attempt before submitting, and polls until the position
 * is gone or the order is terminal. VerifyMissingClosesAsync walks the store's unconfirmed closes
 * for an exchange and, for those whose position no longer appears among the venue's targets, asks
 * the venue to confirm and clears them. Venues plug in through IPositionIdCloseVenue.
 */
using Binance.Net.Clients;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal sealed record PositionCloseTarget(string Id, VenueContractPosition Holding);

/// <summary>
/// Venue side of id-based closing: it lists closable positions, confirms that a recorded close left
/// nothing behind, and submits a close.
/// </summary>
internal interface IPositionIdCloseVenue
{
    Task<PositionCloseTarget[]> ReadCloseTargetsAsync(CancellationToken token);
    Task<bool> VerifyMissingCloseAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token);
    Task<string> ClosePositionAsync(PositionCloseTarget planned, PerpetualOrderRecovery recovery, Func<bool> authorized,
        CancellationToken token, Action<string>? reportIssue = null);

    /// <summary>
    /// When true, one id can name both a long and a short position, so matching must also compare
    /// the side; the default keeps side out of the match.
    /// </summary>
    bool ReusesPositionIdAcrossSides(string id) => false;
}

internal static class PositionIdClose
{
    /// <summary>
    /// ClosePositionBefore.OpenType and Mode of a position closed by its id: 1 isolated, 2 cross;
    /// 1 for a merged position (one per side and margin mode), 2 for a split one.
    /// </summary>
    internal const int IsolatedOpenType = 1, CrossOpenType = 2, MergeMode = 1, SplitMode = 2;

    /// <summary>
    /// Accepts only plain digits forming a positive long: "42" gives 42, while "0", "-5" or " 42"
    /// give null, since NumberStyles.None allows no sign or whitespace.
    /// </summary>
    internal static long? ParseId(this string value) =>
        long.TryParse(value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    /// <summary>
    /// Reads a trade's "side|quote amount|price|volume|OPEN or CLOSE" key as the side of the
    /// position it traded, or null when a field is unknown or not a positive number.
    /// </summary>
    internal static string? ParsePositionKey(string key) =>
        key.Split('|') is [var side and ("BUY" or "SELL"), var quote, var price, var volume, var action and ("OPEN" or "CLOSE")] &&
        new[] { quote, price, volume }.All(value => decimal.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number) && number > 0)
            ? (side == "BUY") == (action == "OPEN") ? "多仓" : "空仓"
            : null;

    /// <summary>
    /// Returns how many unconfirmed closes were verified and cleared. An entry is skipped when it
    /// has no position id, its position is still listed, it cannot be verified automatically, or
    /// the instrument's lease is held elsewhere.
    /// </summary>
    internal static async Task<int> VerifyMissingClosesAsync(
        string exchange, IPositionIdCloseVenue venue, IReadOnlyList<PositionCloseTarget> positions,
        PerpetualOrderRecovery recovery, CancellationToken token)
    {
        // Side is part of the key only for venues that reuse ids across sides; otherwise it is
        // null both here and in the lookup below, so matching is by symbol and id alone.
        var visible = positions.Select(row => (
                row.Holding.Symbol,
                row.Id,
                Side: venue.ReusesPositionIdAcrossSides(row.Id)
                    ? ((bool?)row.Holding.Position.IsLong) : null))
            .ToHashSet();

        var confirmed = 0;
        foreach (var pending in recovery.ReadUnconfirmedCloses(exchange, true).ToArray())
        {
            token.ThrowIfCancellationRequested();
            var first = pending.Operation.First;
            // Each recorded close is expected to hold exactly one attempt; Single throws
            // otherwise, and it sits outside the try below.
            var attempt = pending.Operation.Attempts.Single();
            if (attempt.ExchangePositionId is not { } id) continue;
            bool? side = venue.ReusesPositionIdAcrossSides(id) ? pending.Operation.FirstLong : null;
            if (visible.Contains((first.Symbol, id, side)) ||
                !recovery.CanAutomaticallyVerifyClear(pending.Operation)) continue;
            // Holds the same pair lease ExecuteAsync takes, so verification doesn't run alongside
            // a close on this contract.
            using var quoteLease = recovery.TryAcquirePair(first, first);
            if (quoteLease == null) continue;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each venue check gets at most 12 seconds. A timeout fires only the linked token,
                // so the caller's token stays uncancelled and the catch below logs the entry and
                // moves on.
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                // The count rises only when the venue confirms and the store accepts the clear.
                if (!await venue.VerifyMissingCloseAsync(attempt, pending.Operation.FirstLong,
                        timeout.Token) || !recovery.ClearReviewed(pending)) continue;
                confirmed++;
                // Names the former side only when the venue reuses ids, because only then was the
                // side used to match.
                var label = side is { } closingSide
                    ? closingSide ? "原多仓" : "原空仓" : "原持仓";
                Logger.Log($"【一键清仓】{first} · 复查确认编号 {id} 的{label}已不存在。");
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Errors are logged and the loop continues; once the caller's token is cancelled
                // the filter no longer matches and the exception propagates.
                Logger.Log($"【一键清仓】{first} · 持仓编号 {id} 待核对。{ex.Message}");
            }
        }

        return confirmed;
    }

    /// <summary>
    /// Returns a message for the user, and every returned message except a confirmed-gone position
    /// also goes through reportIssue. Not-submitted and unknown outcomes are thrown instead.
    /// </summary>
    internal static async Task<string> ExecuteAsync(
        string exchange, PositionCloseTarget planned, PerpetualOrderRecovery recovery, Func<bool> authorized,
        Func<CancellationToken, Task<PositionCloseTarget?>> read,
        Func<CancellationToken, Task<string>> submit, CancellationToken token,
        string clientOrderId = "",
        Func<PerpetualOrderAttempt, bool, CancellationToken, Task<bool>>? isTerminal = null,
        Action? validateSubmission = null, Func<string, bool>? usesContractAndSide = null,
        bool reusesPositionSlot = false,
        string? closeMargin = null,
        Action<string>? reportIssue = null)
    {
        string Report(string reason)
        {
            reportIssue?.Invoke(reason);
            return reason;
        }

        // Identity is id, symbol, side and margin; quantity and entry price are compared
        // separately.
        static bool Same(PositionCloseTarget other, PositionCloseTarget target) =>
            other.Id == target.Id && other.Holding.Symbol == target.Holding.Symbol &&
            other.Holding.Position.IsLong == target.Holding.Position.IsLong &&
            other.Holding.Position.Margin == target.Holding.Position.Margin;

        var holding = planned.Holding;
        var instrument = new PerpetualInstrument(exchange, holding.Symbol);
        // Throws before anything is sent when the instrument's lease is taken, so this close
        // doesn't overlap another operation holding it.
        using var lease = recovery.TryAcquirePair(instrument, instrument) ?? throw new ClearOrderNotSubmittedException(
            "该合约有另一笔订单正在处理，本笔未发单。");
        if (recovery.FindUnconfirmedPairLeg(instrument) is { } pairPending)
            return Report($"该合约的配对委托仍待核对，本笔未发单。{pairPending.DescribeIdentifiers()}。");
        // With this flag, a vanished position isn't enough: the earlier order must also be shown
        // terminal before its record is cleared.
        var requireTerminal = usesContractAndSide?.Invoke(planned.Id) == true;
        var current = await read(token);
        var pending = recovery.FindPositionAttempt(instrument, planned.Id);
        if (pending != null && !recovery.CanAutomaticallyVerifyClear(pending.Operation))
            return Report($"持仓编号 {planned.Id} 的上笔清仓记录缺少可核对的账户归属，请在原账户核对。");
        // An earlier close for this id whose position is gone is settled at once, unless the
        // terminal check is required.
        if (pending != null && current is null && !requireTerminal)
        {
            recovery.ClearReviewed(pending);
            return $"复查确认该持仓已不存在。";
        }

        if (pending != null)
        {
            // Captured before the record is cleared because a flat position ends the call, while a
            // live one is re-read so later checks use fresh data.
            var wasFlat = current is null;
            var previous = pending.Operation.Attempts.Single(item => item.ExchangePositionId == planned.Id);
            if (isTerminal == null || !await isTerminal(previous, pending.Operation.FirstLong, token))
                return Report($"持仓编号 {planned.Id} 的上笔清仓待核对。");
            // Requires the clear to succeed and no further attempt for this id to remain.
            if (!recovery.ClearReviewed(pending) || recovery.FindPositionAttempt(instrument, planned.Id) != null)
                return Report($"持仓编号 {planned.Id} 的上笔清仓待核对。");
            if (wasFlat) return $"复查确认该持仓已不存在。";
            current = await read(token);
        }

        if (current is null) return $"复查确认该持仓已不存在。";
        // Blocks a new close while another unconfirmed close on the same contract and side, under
        // a different id, is open. Margins count as matching when equal or when either is null. So
        // a pending "cross" close doesn't block an "isolated" one, but a pending close with no
        // margin blocks any.
        if (usesContractAndSide != null && recovery.ReadUnconfirmedCloses(exchange, true).Any(
                record => record.Operation.First == instrument &&
                    record.Operation.FirstLong == holding.Position.IsLong &&
                    record.Operation.Attempts[0] is { ExchangePositionId: { } id, CloseMargin: var margin } && id != planned.Id &&
                    (requireTerminal || usesContractAndSide(id)) &&
                    (closeMargin == null || margin == null || margin == closeMargin)))
            return Report($"该合约同方向的上笔清仓待核对。");
        // Quantity must match the planned one exactly; where the slot is reused, a changed entry
        // price is read as a different position.
        if (!Same(current, planned) || current.Holding.Position.Quantity != holding.Position.Quantity ||
            reusesPositionSlot && current.Holding.Position.EntryPrice != holding.Position.EntryPrice)
            return Report($"复查发现持仓身份或数量已变化，本笔未发单。");
        token.ThrowIfCancellationRequested();
        if (!authorized()) throw new ClearOrderNotSubmittedException("授权状态已变化，未提交清仓委托。");
        validateSubmission?.Invoke();
        var operationId = Guid.NewGuid();
        var attempt = new PerpetualOrderAttempt(
            exchange, holding.Symbol, clientOrderId, holding.Position.Quantity)
        {
            ExchangePositionId = planned.Id,
            CloseMargin = closeMargin
        };
        var record = new PerpetualPendingOperation(
            DateTimeOffset.UtcNow, instrument, instrument, holding.Position.IsLong, true,
            [attempt]);
        // Saved before submitting so that, if the result is never learned, the record stays for
        // later review. Only the not-submitted catch and the confirmed outcomes below remove it.
        recovery.Save(operationId, record);
        var dispatchReturned = false;
        try
        {
            if (!authorized()) throw new ClearOrderNotSubmittedException(
                "授权状态已变化，未提交清仓委托。");
            if (token.IsCancellationRequested) throw new ClearOrderNotSubmittedException(
                "清仓已在发单前取消，本笔未发单。");
            var orderId = await submit(token);
            // After the exchange call returns, a failure no longer means nothing was sent, so the
            // catch below keeps the record.
            dispatchReturned = true;
            // An order id that isn't a positive number can't be looked up later, so it is treated
            // as an unknown outcome.
            if (ParseId(orderId) is null) throw new InvalidDataException("交易所未返回可核对的平仓单号。");
            var accepted = attempt with { ExchangeOrderId = orderId };
            // The stored attempt now carries the order id that later terminal checks use.
            recovery.Save(operationId, record with { Attempts = [accepted] });
            // Polls for about 4.45 seconds in total (250 + 600 + 1200 + 2400 ms), reading the
            // position after each wait.
            foreach (var delay in new[] { 250, 600, 1_200, 2_400 })
            {
                await Task.Delay(delay, token);
                current = await read(token);
                if (current != null && !Same(current, planned))
                    throw new InvalidDataException("平仓后持仓身份发生变化。");
                // Where the slot is reused, a remaining position may be a new one, so it still
                // goes to the terminal check.
                if (current is null || reusesPositionSlot)
                {
                    // Keeps polling while a needed terminal check fails: always when a position
                    // remains, and for a gone position only if requireTerminal. With the position
                    // gone and requireTerminal false, the record is cleared at once.
                    if ((requireTerminal || current is not null) && (isTerminal == null ||
                            !await isTerminal(accepted, holding.Position.IsLong, token)))
                        continue;
                    recovery.Clear(operationId);
                    return current is null
                        ? $"复查确认该持仓已平。交易所单号 {orderId}。"
                        : Report($"清仓委托已终结，复查仍有同方向持仓。如需清理当前仓位，请再次点击一键清仓。交易所单号 {orderId}。");
                }
            }

            // After the last poll the record is kept, and the message says what is unresolved.
            return Report(current is null
                ? $"当前未查到该持仓，原委托终态待核对。交易所单号 {orderId}。"
                : $"交易所已受理，仍有 {QuantityRule.Format(current.Holding.Position.Quantity)} {holding.Position.Unit}待核对。交易所单号 {orderId}。");
        }
        catch (ClearOrderNotSubmittedException) when (!dispatchReturned)
        {
            // Nothing reached the exchange, so the record saved above is dropped before
            // rethrowing.
            recovery.Clear(operationId);
            throw;
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Any other failure becomes an unknown-outcome error naming the position id, and the
            // saved record stays. This includes ClearOrderNotSubmittedException once dispatch has
            // returned. On caller cancellation the original exception propagates unwrapped.
            throw new InvalidOperationException($"持仓编号 {planned.Id} 的平仓结果待核对。{ex.Message}", ex);
        }
    }
}

internal sealed record DerivativesPosition(
    string Symbol,
    bool IsLong,
    decimal Quantity,
    decimal EntryPrice,
    decimal? UnrealizedPnl,
    bool IsUsdt)
{
    /// <summary>
    /// USDT-settled positions show the supplied opponent-price P&amp;L labelled USDT; others show
    /// the exchange's own unrealized P&amp;L.
    /// </summary>
    internal string Describe(string unit, decimal? opponentPnl) =>
        $"{Symbol} | {(IsLong ? "多仓" : "空仓")} | 仓位 {QuantityRule.Format(Quantity)} {unit} | " +
        $"均价 {QuantityRule.Format(EntryPrice)} | " +
        (IsUsdt ? $"对手价浮盈亏 {PositionPnl.Format(opponentPnl)} USDT"
            : $"交易所浮盈亏 {PositionPnl.Format(UnrealizedPnl)}");
}

internal sealed record VenueContractPosition(string Symbol, VenuePositionDisplay Position)
{
    internal string? ExchangePositionId { get; init; }
    internal bool IsSeparated { get; init; }
}

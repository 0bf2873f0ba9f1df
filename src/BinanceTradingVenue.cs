/*
 * Wraps the static ibinance helper behind neutral venue interfaces for reading equity, building
 * trading snapshots, preflighting and submitting market orders, and recovering interrupted close
 * orders. A snapshot read records the symbol's hedge mode. In account-clear mode it also records
 * the parsed long and short positions. SubmitMarketAsync refuses to send until a snapshot has
 * stored that mode, and in clear mode it then rechecks the mode and positions against the stored
 * values. RecoverClearAsync reconciles an earlier attempt with its fills and the current position,
 * and stores what it settled on so the next snapshot can confirm nothing moved since.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using bianokxnenw;

namespace bianokxnew;

/// <summary>
/// Adapts Binance Futures to the neutral perpetual venue contract without making
/// either caller depend on Binance-specific types.
/// </summary>
internal sealed class BinanceTradingVenue :
    IRecoverableAccountCloseVenue,
    IPerpetualTradingVenue,
    IPerpetualEquityVenue,
    IPerpetualOrderPreflight
{
    /// <summary>
    /// Hedge-mode flag per symbol from the latest successful snapshot; SubmitMarketAsync throws
    /// before any exchange call for a symbol missing here, so a snapshot must come first.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hedgeModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Account-clear data per symbol, replaced by each clear-mode snapshot and read by preflight,
    /// submission and DescribeClosePosition.
    /// </summary>
    private readonly Dictionary<string, ClearState> _clearStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Hedge mode under which a clear order was last submitted or recovered; a later snapshot that
    /// sees a different mode throws instead of trusting the new positions.
    /// </summary>
    private readonly Dictionary<string, bool> _submittedModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Position recorded by RecoverClearAsync per symbol and side, where null means fully closed;
    /// every snapshot must read back an equal position until a submission on that side removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), ibinance.ClearPosition?> _recoveredPositions = [];

    public string Exchange => "币安";

    public bool AccountClearOnly { get; init; }

    public Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken) =>
        ibinance.GetTotalEquityAsync(cancellationToken);

    /// <summary>
    /// Reads rule, taker fee and mark price in parallel, then the book; it touches no instance
    /// state and reports zero units on both sides.
    /// </summary>
    internal static async Task<PerpetualTradingSnapshot> ReadCostPreviewAsync(
        string symbol,
        CancellationToken token)
    {
        var ruleTask = ibinance.GetMarketRuleAsync(symbol);
        var feeTask = ibinance.GetTakerFeeAsync(symbol, token, reportFailure: true);
        var markTask = ibinance.GetMarkPriceAsync(symbol);
        // WaitAsync lets cancellation end the wait even though the rule and mark-price calls take
        // no token.
        await Task.WhenAll(ruleTask, feeTask, markTask).WaitAsync(token).ConfigureAwait(false);
        var book = await ibinance.ReadTradeBookAsync(symbol, token, reportFailure: true)
            .ConfigureAwait(false);
        var rule = ruleTask.Result;
        // The fee check rejects both null and negative fees; the mark price is required only when
        // a positive minimum notional must be checked, e.g. MinimumNotional 5 with a null mark
        // throws, while MinimumNotional 0 accepts it.
        if (rule is null || feeTask.Result is not >= 0m || book is null ||
            (rule.MinimumNotional > 0m && markTask.Result is not > 0m))
        {
            throw new InvalidOperationException("币安未返回完整的合约规则、吃单费率或盘口，请检查 API 设置。");
        }
        return new PerpetualTradingSnapshot(
            PairedOrderQuantity.AsPerpetual(rule),
            book.Book,
            book.ObservedAt,
            feeTask.Result!.Value,
            0m,
            0m,
            markTask.Result,
            OpeningAllowed: true,
            ClosingAllowed: true);
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol,
        CancellationToken cancellationToken)
    {
        var ruleTask = ibinance.GetMarketRuleAsync(symbol);
        // Only one of the two position reads is started: clear mode reads signed clear positions,
        // fixes the fee at 0 and leaves the mark null, so the mark check below is skipped.
        var positions = AccountClearOnly
            ? null
            : ibinance.GetOpenPositionsAsync(symbol, cancellationToken);
        var clearPositions = AccountClearOnly
            ? ibinance.ReadClearPositionsAsync(symbol, cancellationToken)
            : null;
        var feeTask = AccountClearOnly
            ? Task.FromResult<decimal?>(0m)
            : ibinance.GetTakerFeeAsync(symbol, cancellationToken, reportFailure: false);
        var modeTask = ibinance.GetHedgeModeAsync();
        var markTask = AccountClearOnly
            ? Task.FromResult<decimal?>(null)
            : ibinance.GetMarkPriceAsync(symbol);
        // The null-coalescing expression waits on whichever position task was started.
        await Task.WhenAll(ruleTask, clearPositions ?? (Task)positions!, feeTask, modeTask, markTask)
            .WaitAsync(cancellationToken).ConfigureAwait(false);
        var book = await ibinance.ReadTradeBookAsync(
            symbol,
            cancellationToken,
            reportFailure: false).ConfigureAwait(false);
        var rule = ruleTask.Result;
        if (rule is null || (positions is not null && positions.Result is null) || feeTask.Result is not >= 0m ||
            modeTask.Result is not { } hedge || book is null ||
            (!AccountClearOnly && rule.MinimumNotional > 0m && markTask.Result is not > 0m))
        {
            throw new InvalidOperationException("币安未返回完整的交易规则、持仓、手续费、持仓模式或报价。");
        }
        // Stored before the clear-mode checks, so the mode stays recorded even if one of them
        // throws.
        _hedgeModes[symbol] = hedge;
        decimal longUnits;
        decimal shortUnits;
        if (clearPositions is not null)
        {
            // Blocks the snapshot when the mode changed since a clear order was submitted or
            // recovered.
            if (_submittedModes.TryGetValue(symbol, out var submittedHedge) && submittedHedge != hedge)
            {
                throw new InvalidOperationException("币安持仓模式已变化，请核对当前持仓。");
            }
            // Clear quantities are signed, long positive and short negative, which is why the
            // short size is taken as an absolute value.
            var (clearLong, clearShort) = ParseClosePositions(clearPositions.Result!, hedge);
            VerifyRecoveredPosition(symbol, true, clearLong);
            VerifyRecoveredPosition(symbol, false, clearShort);
            _clearStates[symbol] = new ClearState(hedge, rule.Quantity, clearLong, clearShort);
            longUnits = clearLong?.Quantity ?? 0m;
            shortUnits = Math.Abs(clearShort?.Quantity ?? 0m);
        }
        else
        {
            // Outside clear mode the units are summed over all open positions on each side.
            longUnits = positions!.Result!.Where(position => position.IsLong).Sum(position => position.Quantity);
            shortUnits = positions.Result!.Where(position => !position.IsLong).Sum(position => position.Quantity);
        }
        // Opening is refused in clear mode, and only clear mode allows closing in batches.
        return new PerpetualTradingSnapshot(
            PairedOrderQuantity.AsPerpetual(rule),
            book.Book,
            book.ObservedAt,
            feeTask.Result!.Value,
            longUnits,
            shortUnits,
            markTask.Result,
            OpeningAllowed: !AccountClearOnly,
            ClosingAllowed: true)
        {
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Gates only clear mode: the order must be reduce-only, clear state must exist, the quantity
    /// rule must accept the size, and the size may not exceed the opposite stored side, since a buy
    /// closes the short and a sell the long, e.g. short -3 lets buy 2 pass but buy 4 throws.
    /// </summary>
    public Task PreflightMarketAsync(
        string symbol,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (AccountClearOnly &&
            !(reduceOnly &&
              _clearStates.TryGetValue(symbol, out var state) &&
              state.Quantity.Accepts(orderUnits) &&
              orderUnits <= Math.Abs((isBuy ? state.Short : state.Long)?.Quantity ?? 0m)))
        {
            throw new ClearOrderNotSubmittedException("币安目标方向的可平数量未确认，本笔未发单。");
        }
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol,
        string clientOrderId,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        decimal referencePrice,
        CancellationToken cancellationToken)
    {
        // The expected mode comes from the last snapshot, not from the exchange.
        if (!_hedgeModes.TryGetValue(symbol, out var expected))
        {
            throw new ClearOrderNotSubmittedException("币安持仓模式有变化或未确认，本笔未发单。");
        }
        // Checks in this callback run before sending; each throws ClearOrderNotSubmittedException,
        // marking that nothing reached the exchange.
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(
            Exchange,
            cancellationToken,
            async () =>
            {
                if (await ibinance.GetHedgeModeAsync().WaitAsync(cancellationToken).ConfigureAwait(false) != expected)
                {
                    throw new ClearOrderNotSubmittedException("币安持仓模式有变化或未确认，本笔未发单。");
                }
                if (AccountClearOnly)
                {
                    await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, cancellationToken)
                        .ConfigureAwait(false);
                    // Preflight just succeeded, so the state for this symbol exists.
                    var expectedState = _clearStates[symbol];
                    var (longPosition, shortPosition) = ParseClosePositions(
                        await ibinance.ReadClearPositionsAsync(symbol, cancellationToken)
                            .ConfigureAwait(false),
                        expected);
                    var targetPosition = isBuy ? shortPosition : longPosition;
                    // Any difference from the snapshot's stored target position, as judged by the
                    // type's != operator, blocks the order.
                    if (targetPosition != (isBuy ? expectedState.Short : expectedState.Long) ||
                        expectedState.Hedge != expected)
                    {
                        throw new ClearOrderNotSubmittedException("币安目标仓位已变化或无法复查，本笔未发单。");
                    }
                    // A sell targets the long key and a buy the short key, so !isBuy clears the
                    // recovered expectation for the side about to change.
                    _submittedModes[symbol] = expected;
                    _recoveredPositions.Remove((symbol, !isBuy));
                }
            }).ConfigureAwait(false);
        // The helper must both report success and leave exactly one receipt, or the order cannot
        // be confirmed.
        var receipts = new List<OrderReceipt>(1);
        if (!await ibinance.SubmitMarketFutureAsync(
                symbol,
                isBuy ? Binance.Net.Enums.OrderSide.Buy : Binance.Net.Enums.OrderSide.Sell,
                orderUnits,
                reduceOnly,
                expected,
                receipts,
                clientOrderId: clientOrderId,
                referencePrice: referencePrice,
                cancellationToken: cancellationToken).ConfigureAwait(false) ||
            receipts.Count != 1)
        {
            throw new InvalidOperationException("币安未返回确认所需的订单编号。");
        }
        var receipt = receipts[0];
        // Clear-mode receipts carry a callback that reads this order's final state with the same
        // side, mode and quantity.
        return !AccountClearOnly
            ? receipt
            : receipt with
            {
                ReadFinalCloseOrder = token => ibinance.ReadFinalClearOrderAsync(
                    symbol,
                    receipt.OrderId,
                    clientOrderId,
                    isBuy ? Binance.Net.Enums.OrderSide.Buy : Binance.Net.Enums.OrderSide.Sell,
                    expected,
                    orderUnits,
                    token)
            };
    }

    /// <summary>
    /// Works only in clear mode after a snapshot stored a position for that side; the mode field is
    /// 1 for hedge and 0 otherwise, which RecoverClearAsync reads back, and units are absolute.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_clearStates.TryGetValue(symbol, out var state) ||
            (isLong ? state.Long : state.Short) is not { } position)
        {
            throw new InvalidOperationException("币安尚未确认清仓目标。");
        }
        return new ClosePositionBefore(
            0,
            0,
            state.Hedge ? 1 : 0,
            Math.Abs(position.Quantity),
            null,
            null,
            position.UpdatedAtMilliseconds,
            null,
            position.EntryPrice);
    }

    /// <summary>
    /// Returns null when the attempt is not a clear-mode attempt of this venue, the client id is
    /// not a GUID in "N" format, the mode or units are out of range, or the order cannot be read or
    /// parsed; throws when the order ended but the position does not match.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token)
    {
        if (!AccountClearOnly || attempt.Exchange != Exchange ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.PositionBeforeClose is not { Mode: 0 or 1 } target ||
            attempt.OrderUnits <= 0m || attempt.OrderUnits > target.Units)
        {
            return null;
        }
        var original = await ibinance.ReadClearOrderAsync(
            attempt.Symbol,
            attempt.ExchangeOrderId,
            attempt.ClientOrderId,
            token);
        if (original is null)
        {
            return null;
        }
        var side = isLong
            ? Binance.Net.Enums.OrderSide.Sell
            : Binance.Net.Enums.OrderSide.Buy;
        var hedge = target.Mode == 1;
        var submitted = ibinance.ParseFinalClearOrder(
            original,
            attempt.Symbol,
            original.Id,
            attempt.ClientOrderId,
            side,
            hedge,
            attempt.OrderUnits);
        if (submitted is null)
        {
            return null;
        }
        // E.g. a 5-unit target with 2 filled leaves 3 remaining.
        var remaining = target.Units - submitted.FilledUnits;
        var lastUpdate = target.PositionUpdatedAtMilliseconds;
        // After a partial fill, the expected update time becomes the last trade's time so it can
        // be matched against the position's update time.
        if (remaining > 0m && submitted.FilledUnits > 0m)
        {
            lastUpdate = await ibinance.ReadLastClearTradeAsync(
                attempt.Symbol,
                original.Id,
                side,
                hedge,
                submitted.FilledUnits,
                token);
        }
        if (await ibinance.GetHedgeModeAsync().WaitAsync(token) != hedge)
        {
            throw new InvalidOperationException("币安持仓模式已变化或无法核对。");
        }
        var (longPosition, shortPosition) = ParseClosePositions(
            await ibinance.ReadClearPositionsAsync(attempt.Symbol, token),
            hedge);
        var current = isLong ? longPosition : shortPosition;
        // Settled means fully filled with no position left, or a position of exactly the remaining
        // size updated at the expected time; with no fill, lastUpdate keeps the target's
        // timestamp, so the position must be untouched.
        var settled = (remaining == 0m && current is null) ||
            (lastUpdate is > 0 &&
             current is not null &&
             Math.Abs(current.Quantity) == remaining &&
             current.UpdatedAtMilliseconds == lastUpdate);
        if (!settled)
        {
            throw new InvalidOperationException("币安原委托已终结，当前仓位与成交后余量不符或缺少核对数据。");
        }
        // These values let the next snapshot confirm, through VerifyRecoveredPosition, that the
        // mode and position have not moved.
        _submittedModes[attempt.Symbol] = hedge;
        _recoveredPositions[(attempt.Symbol, isLong)] = current;
        return (original.Id.ToString(CultureInfo.InvariantCulture), remaining);
    }

    /// <summary>
    /// Does nothing when no recovery was recorded for this symbol and side.
    /// </summary>
    private void VerifyRecoveredPosition(
        string symbol,
        bool isLong,
        ibinance.ClearPosition? position)
    {
        if (_recoveredPositions.TryGetValue((symbol, isLong), out var expected) &&
            position != expected)
        {
            throw new InvalidOperationException("币安复查时目标仓位已变化，请核对当前持仓。");
        }
    }

    /// <summary>
    /// Rejects lists longer than the mode allows, duplicate sides, or side labels that disagree
    /// with the mode, namely Long or Short by quantity sign in hedge mode and Both otherwise; it
    /// then splits by sign, and a zero quantity counts as neither side.
    /// </summary>
    private static (ibinance.ClearPosition? Long, ibinance.ClearPosition? Short) ParseClosePositions(
        IReadOnlyList<ibinance.ClearPosition> positions,
        bool hedge)
    {
        if (positions.Count > (hedge ? 2 : 1) ||
            positions.GroupBy(position => position.Side).Any(group => group.Count() > 1) ||
            positions.Any(position => position.Side != (hedge
                ? position.Quantity > 0m
                    ? Binance.Net.Enums.PositionSide.Long
                    : Binance.Net.Enums.PositionSide.Short
                : Binance.Net.Enums.PositionSide.Both)))
        {
            throw new InvalidOperationException("币安返回的仓位与当前持仓模式不符。");
        }
        return (
            positions.SingleOrDefault(position => position.Quantity > 0m),
            positions.SingleOrDefault(position => position.Quantity < 0m));
    }

    /// <summary>
    /// Clear-mode data from one snapshot: the mode, the quantity rule and the signed position on
    /// each side, or null where none exists.
    /// </summary>
    private sealed record ClearState(
        bool Hedge,
        QuantityRule Quantity,
        ibinance.ClearPosition? Long,
        ibinance.ClearPosition? Short);
}

/*
 * Runs an automatic perpetual-pair monitor that loops until stopped or unauthorized. Each round it
 * reads USDT equity across the legs, fixes a baseline from the first fresh positive reading and
 * checks a loss guard that stays tripped once reached. It then waits, or asks the pair execution
 * to open or close. managedAmount decides the direction of each round: it holds the confirmed
 * filled size while a position is open and is cleared by a completed close. Entry, side and size
 * from each completed execution feed the next one, and ReadEquityAsync supplies equity when no
 * shared cache is given.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace bianokxnew;

internal sealed class PerpetualAutoPair(PerpetualPairExecution execution)
{
    private PerpetualPairExecution pairExecution = execution;
    internal const string WaitingForOpeningSpread = "两个方向的对手价均未达到设置的开仓价差。";
    /// <summary>
    /// Freshness is measured from when the read was requested, so an older snapshot neither counts
    /// as valid equity nor lets an opening order proceed.
    /// </summary>
    private static readonly TimeSpan EquityMaximumAge = TimeSpan.FromSeconds(5);

    internal async Task RunAsync(
        PerpetualAutoPlan plan,
        Func<bool> authorized,
        Action<string> reportStatus,
        Action<bool, PairExecutionResult> reportExecution,
        CancellationToken stop,
        Action<PerpetualAutoEquity> reportEquity = null,
        Func<bool> openingsAllowed = null,
        Func<bool> canBeginOperation = null,
        PerpetualAutoEquityCache sharedEquity = null,
        Func<bool?> openingSignal = null,
        Func<TimeSpan, CancellationToken, Task<bool>> waitForOpeningSignal = null,
        Action<PerpetualWaitReason, string> reportWarning = null,
        Func<bool?> exitSignal = null,
        Func<TimeSpan, CancellationToken, Task<bool>> waitForExitSignal = null)
    {
        // Outside second-only mode both venues must report equity; in second-only mode the first
        // venue may lack it, and ReadEquityAsync then counts it as zero.
        var first = plan.First.Venue as IPerpetualEquityVenue;
        if ((!plan.SecondOnly && first == null)
            || plan.Second.Venue is not IPerpetualEquityVenue second)
        {
            throw new InvalidOperationException("两腿都须支持 USDT 净值查询才能启动自动交易。");
        }
        // Second-only plans cannot exit on spread and need at least one profit or loss rule,
        // because their close waits on exitSignal instead.
        if (plan.BaseAmount <= 0 || plan.OpenSpread < 0 || plan.Interval <= TimeSpan.Zero
            || !plan.ExitRules.IsValid || !plan.LossLimits.IsValid
            || (plan.SecondOnly && (plan.ExitRules.OnSpread
                || (plan.ExitRules.Profit == null && plan.ExitRules.Loss == null))))
            throw new ArgumentException("自动交易的币数、开仓价差、间隔或账户止损无效。");

        string StoppedPositionWarning()
        {
            if (!plan.SecondOnly) return "仍有配对持仓，请核对两腿。";
            return "B 腿仍有持仓，请核对。";
        }
        // baseline is set once, from the first fresh positive equity, and then stays fixed; a
        // non-null managedAmount means a position is open and the next execution closes it.
        decimal? baseline = null;
        decimal? managedAmount = null;
        var firstLong = plan.FirstLong;
        PerpetualEntry entry = null;
        var lossTripped = false;
        try
        {
            while (!stop.IsCancellationRequested && authorized())
            {
                var closing = managedAmount != null;
                // A shared cache supplies its own timestamp and pending read; otherwise a fresh
                // read starts here, stamped with the current time.
                var equityReader = sharedEquity?.Read() ?? (DateTimeOffset.UtcNow, ReadEquityAsync(first, second, plan, stop));
                var equityRequested = equityReader.Item1;
                // The execution re-checks this before acting. Closes need only stop, authorization
                // and canBeginOperation, while opens also need openings allowed and equity
                // requested at most five seconds earlier, so a read requested at t lets an open
                // act until t+5 s.
                bool BookMayAct() => !stop.IsCancellationRequested && authorized()
                    && (canBeginOperation?.Invoke() ?? true)
                    && (closing || ((openingsAllowed?.Invoke() ?? true)
                        && DateTimeOffset.UtcNow - equityRequested <= EquityMaximumAge));
                // Cancelling stop here propagates to the outer catch and ends the session.
                var (equity, equityError) = await equityReader.Item2.WaitAsync(stop);
                var validEquity = equity != null && DateTimeOffset.UtcNow - equityRequested <= EquityMaximumAge;
                if (validEquity && baseline == null && equity > 0) baseline = equity;
                // Once tripped, lossTripped never resets, so the check below ends the session even
                // if equity later recovers.
                if (validEquity && baseline != null && plan.LossLimits.IsReached(baseline.Value, equity.Value))
                    lossTripped = true;
                reportEquity?.Invoke(new(baseline, validEquity ? equity : null,
                    baseline == null ? null : plan.LossLimits.GetLimit(baseline.Value), lossTripped));

                // The session returns here even with a position open; the status then adds the
                // warning that exposure may remain.
                if (lossTripped || openingsAllowed?.Invoke() == false)
                {
                    reportStatus(closing ? "总净值保护已停止自动交易，" + StoppedPositionWarning() : "总净值保护已停止自动交易。");
                    return;
                }
                var waitingForSpread = false;
                var waitingForExit = false;

                // Only opening needs fresh equity and a baseline; a close still proceeds when the
                // equity read failed.
                if (!closing && (!validEquity || baseline == null))
                {
                    var gateMessage = (equityError ?? (!validEquity ? "账户净值已过期" : (plan.SecondOnly ? "B 腿" : "两腿合计") + " USDT 净值须大于 0 才能建立启动基准")) + "，暂停开仓。";
                    reportStatus(gateMessage);
                    reportWarning?.Invoke(PerpetualWaitReason.Equity, gateMessage);
                }
                else if (!closing && openingSignal?.Invoke() == false)
                {
                    waitingForSpread = true;
                    reportStatus(WaitingForOpeningSpread);
                }
                else if (closing && plan.SecondOnly && exitSignal?.Invoke() == false)
                {
                    waitingForExit = true;
                    reportStatus("等待 B 腿达到止盈或止损。");
                }
                else if (!stop.IsCancellationRequested)
                {
                    PairExecutionResult result;
                    // Each attempt gets its own 45-second token, separate from stop; stop reaches
                    // the execution only through BookMayAct.
                    using (var transaction = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                    {
                        result = null;
                        try
                        {
                            result = await pairExecution.ExecuteAsync(
                                plan.First, plan.Second, firstLong, closing, plan.BaseAmount,
                                closing ? plan.CloseSpread : plan.OpenSpread, transaction.Token, BookMayAct, managedAmount,
                                plan.ExitRules, entry, plan.EvaluateBothDirections, plan.BookMaximumAge);
                        }
                        // Never let a book/projection failure kill the whole session (which would
                        // orphan any open exposure) — log it and try the next round.
                        catch (Exception exception)
                        {
                            var message = "本轮查询失败 · " + exception.Message;
                            reportStatus(message);
                            reportWarning?.Invoke(PerpetualWaitReason.QueryFailure, message);
                        }
                        if (result != null)
                        {
                            if (result.State == PairExecutionState.Completed)
                            {
                                // A completed open must report a filled size, otherwise the
                                // exception escapes RunAsync; a completed close clears
                                // managedAmount so the next round opens again.
                                managedAmount = closing ? null
                                    : result.FilledBaseAmount ?? throw new InvalidOperationException("缺少确认成交量，自动交易已停止。");
                                entry = result.Entry;
                                // The executed side replaces firstLong so the close uses the side
                                // actually opened, which can differ when both directions are
                                // evaluated.
                                firstLong = result.ExecutedFirstLong ?? firstLong;
                            }
                            reportExecution(closing, result);
                            // A position conflict always ends the session; NeedsReview ends it
                            // only for both-direction or second-only plans, and otherwise the loop
                            // retries.
                            if (result.State == PairExecutionState.PositionConflict ||
                                ((plan.BothDirections || plan.SecondOnly)
                                    && result.State == PairExecutionState.NeedsReview))
                                return;
                        }
                    }
                }

                // Right after a second-only open completes, the wait is skipped so exit monitoring
                // starts on the next round at once.
                if (!(plan.SecondOnly && !closing && managedAmount != null))
                {
                    // The signal waits return early when woken and otherwise after plan.Interval.
                    if (waitingForExit && waitForExitSignal != null)
                        await waitForExitSignal(plan.Interval, stop);
                    else if (waitingForSpread && waitForOpeningSignal != null)
                        await waitForOpeningSignal(plan.Interval, stop);
                    else await Task.Delay(plan.Interval, stop);
                }
            }
            reportStatus(managedAmount == null ? "自动交易已停止。" : "自动交易已停止，" + StoppedPositionWarning());
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            reportStatus(managedAmount == null ? "自动交易已停止。" : "自动交易已停止，" + StoppedPositionWarning());
        }
    }

    internal static async Task<(decimal? Total, string Error)> ReadEquityAsync(
        IPerpetualEquityVenue first, IPerpetualEquityVenue second, PerpetualAutoPlan plan, CancellationToken stop)
    {
        // The linked source cancels on stop or after five seconds, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        async Task<decimal?> ReadAsync(IPerpetualEquityVenue venue) => await venue.ReadUsdtEquityAsync(timeout.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // A missing first venue counts as zero, so the total equals the second leg's equity.
        var firstRead = first == null
            ? Task.FromResult<decimal?>(0m)
            : ReadAsync(first);
        var secondRead = ReadAsync(second);
        try
        {
            // All leg reads share the same monitor cancellation and five-second
            // deadline; awaiting each task sequentially would multiply the timeout.
            var values = await Task.WhenAll(firstRead, secondRead).WaitAsync(timeout.Token);
            var missing = new[] { (Value: values[0], Leg: plan.First), (Value: values[1], Leg: plan.Second) }
                .Where(leg => leg.Value == null)
                .Select(leg => $"{leg.Leg.Venue.Exchange} 未返回 USDT 净值");
            // Adding nullable decimals gives null if either leg returned null, and the error then
            // names the exchange of each such leg.
            return (values[0] + values[1], values[0] == null || values[1] == null ? string.Join("、", missing) : null);
        }
        catch (Exception) when (!stop.IsCancellationRequested)
        {
            var failures = new[] { (Read: firstRead, Leg: plan.First), (Read: secondRead, Leg: plan.Second) }
                .Where(leg => !leg.Read.IsCompletedSuccessfully)
                .Select(leg => leg.Read.Exception?.GetBaseException() is BinanceEquityException equity
                    ? equity.Message
                    : leg.Leg.Venue.Exchange + " USDT 净值" + (leg.Read.IsFaulted ? "查询失败" : "查询超时"));
            var error = string.Join("、", failures);
            // The generic timeout message covers the case where no single leg read is recorded as
            // unsuccessful.
            return (null, error.Length > 0 ? error : "USDT 净值查询超时");
        }
    }
}

/*
 * Holds the state one automatic monitor shares with its view: a stop token, bindable status, quote
 * and equity texts, and two single-permit semaphores. The semaphores wake RunAsync early when the
 * opening or exit threshold is first reached. The Observe methods take threshold readings, and the
 * matching wait methods are handed to RunAsync as its signal waits. Dispose releases the resources
 * and then completes Completion.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace bianokxnew;

/// <summary>
/// Tracks one automatic monitor's status, stop request and wake-up signals.
/// </summary>
internal sealed class PerpetualAutoSession : INotifyPropertyChanged, IDisposable
{
    private readonly CancellationTokenSource stop;
    private readonly SemaphoreSlim openingSignal;
    private readonly SemaphoreSlim exitSignal;
    private readonly TaskCompletionSource completion;
    /// <summary>
    /// These hold the previous reading, so a permit is released only on a change from not reached
    /// to reached.
    /// </summary>
    private bool atOpeningThreshold;
    private bool atExitThreshold;

    public PerpetualAutoSession(PerpetualAutoPlan plan)
    {
        Plan = plan;
        stop = new();
        openingSignal = new(0, 1);
        exitSignal = new(0, 1);
        // Don't run session-disposal continuations inline.
        completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Status = "正在读取账户净值…";
        QuoteText = "—";
        EquityText = "—";
    }

    internal PerpetualAutoPlan Plan { get; }
    internal CancellationToken StopToken => stop.Token;
    internal Task Completion => completion.Task;
    public string Pair => $"{Plan.First.Instrument} / {Plan.Second.Instrument}";
    public string Direction => Plan.SecondOnly
        ? "B 腿双向"
        : Plan.BothDirections
            ? "双向价差"
            : Plan.FirstLong
                ? "第一腿多 / 第二腿空"
                : "第一腿空 / 第二腿多";
    public string Status { get; private set; }
    public string QuoteText { get; private set; }
    public string EquityText { get; private set; }
    public bool CanStop => !stop.IsCancellationRequested;
    /// <summary>
    /// Set only for second-only plans after a completed open, and cleared by a completed close.
    /// </summary>
    internal (bool FirstLong, decimal Amount, PerpetualEntry Entry)? ExitState { get; private set; }
    internal string SecondPnlAsset => ExitState?.Entry.SecondPnlAsset ?? "USDT";

    public event PropertyChangedEventHandler PropertyChanged;

    internal void SetStatus(string status)
    {
        if (Status == status) return;
        Status = status;
        PropertyChanged?.Invoke(this, new(nameof(Status)));
    }

    internal void SetQuoteText(string text)
    {
        if (QuoteText == text) return;
        QuoteText = text;
        PropertyChanged?.Invoke(this, new(nameof(QuoteText)));
    }

    /// <summary>
    /// Unlike the other setters this always raises the notification; it shows current, baseline and
    /// limit to two decimals, with a dash for any missing value.
    /// </summary>
    internal void SetEquity(PerpetualAutoEquity equity)
    {
        EquityText = $"{equity.Current?.ToString("F2") ?? "—"} / {equity.Baseline?.ToString("F2") ?? "—"} / {equity.Limit?.ToString("F2") ?? "—"}";
        if (equity.OpenLocked) EquityText += " · 已触发止损";
        PropertyChanged?.Invoke(this, new(nameof(EquityText)));
    }

    /// <summary>
    /// Only the first call cancels the token and raises the Status and CanStop changes; later calls
    /// do nothing.
    /// </summary>
    internal void Stop()
    {
        if (!CanStop) return;
        stop.Cancel();
        SetStatus(Plan.SecondOnly ? "正在停止，等待当前检查或 B 腿订单完成。" : "正在停止，等待当前检查或双腿订单完成。");
        PropertyChanged?.Invoke(this, new(nameof(CanStop)));
    }

    internal void ObserveOpeningSignal(bool reached)
    {
        // Signal only on a transition into the configured threshold. One permit is
        // enough: the monitor always re-reads both venues once awakened.
        if (reached && !atOpeningThreshold && openingSignal.CurrentCount == 0)
            openingSignal.Release();
        atOpeningThreshold = reached;
    }

    /// <summary>
    /// Completes with true when a permit was taken, or with false once interval passes without a
    /// signal.
    /// </summary>
    internal Task<bool> WaitForOpeningSignalAsync(TimeSpan interval, CancellationToken token)
        => openingSignal.WaitAsync(interval, token);

    internal void TrackSingleLegFill(bool closing, PairExecutionResult result)
    {
        // Fills from two-leg plans and results that did not complete leave ExitState unchanged.
        if (!Plan.SecondOnly || result.State != PairExecutionState.Completed) return;
        ExitState = !closing && result is { State: PairExecutionState.Completed, Entry: not null }
            && result.FilledBaseAmount is { } filled
            && result.ExecutedFirstLong is { } executed ? (executed, filled, result.Entry) : null;
        // Clearing the threshold flag lets the next reached reading signal again for the new
        // position; a permit already queued is not drained.
        ObserveExitSignal(false);
    }

    internal void ObserveExitSignal(bool reached)
    {
        if (reached && !atExitThreshold && exitSignal.CurrentCount == 0)
            exitSignal.Release();
        atExitThreshold = reached;
    }

    internal Task<bool> WaitForExitSignalAsync(TimeSpan interval, CancellationToken token)
        => exitSignal.WaitAsync(interval, token);

    /// <summary>
    /// Completion is finished only after the semaphores and token source are disposed, so its
    /// awaiters run after the resources are released.
    /// </summary>
    public void Dispose()
    {
        openingSignal.Dispose();
        exitSignal.Dispose();
        stop.Dispose();
        completion.TrySetResult();
    }
}

internal sealed class ClearOrderSizeRejectedException : InvalidOperationException;

internal sealed class ClearOrderNotSubmittedException(string message, Exception innerException = null)
    : InvalidOperationException(message, innerException);

internal sealed class ClearOrderOutcomeUnknownException(string message, Exception innerException)
    : InvalidOperationException(message, innerException);

/// <summary>
/// ReadEquityAsync shows this exception's message unchanged as the leg's equity error.
/// </summary>
internal sealed class BinanceEquityException(string message) : InvalidOperationException(message);

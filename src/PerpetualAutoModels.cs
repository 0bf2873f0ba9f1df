/*
 * Models and helpers for running automated trading on a pair of perpetual instruments. A plan
 * record holds both legs, spreads, loss limits and options. A log throttle holds back repeat
 * waiting messages. An equity cache hands the same running equity read to every caller, and starts
 * a new one only once the last has finished and is at least two seconds old.
 */
namespace bianokxnew;

using System.Collections.Generic;

internal sealed record PerpetualAutoPlan(
    PerpetualTradeLeg First,
    PerpetualTradeLeg Second,
    bool FirstLong,
    decimal BaseAmount,
    decimal OpenSpread,
    decimal CloseSpread,
    AccountLossLimits LossLimits,
    TimeSpan Interval)
{
    internal PerpetualExitRules ExitRules { get; init; } = PerpetualExitRules.SpreadOnly;
    internal bool BothDirections { get; init; }
    internal TimeSpan? BookMaximumAge { get; init; }
    /// <summary>
    /// When the first leg's venue is a reference venue, only the second leg counts as traded, and
    /// both directions are always evaluated.
    /// </summary>
    internal bool SecondOnly => First.Venue is PerpetualReferenceVenue;
    internal bool EvaluateBothDirections => BothDirections || SecondOnly;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the other plan's second instrument is always
    /// checked, but its first only when that plan is not second-only.
    /// </summary>
    internal bool Overlaps(PerpetualAutoPlan other) =>
        !other.SecondOnly && Uses(other.First.Instrument) || Uses(other.Second.Instrument);
    internal bool Uses(PerpetualInstrument instrument) =>
        !SecondOnly && SameInstrument(First.Instrument, instrument) || SameInstrument(Second.Instrument, instrument);
    private static bool SameInstrument(PerpetualInstrument first, PerpetualInstrument second) =>
        string.Equals(first.Exchange, second.Exchange, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(first.Symbol, second.Symbol, StringComparison.OrdinalIgnoreCase);
}

internal sealed record PerpetualAutoEquity(decimal? Baseline, decimal? Current, decimal? Limit, bool OpenLocked);

internal sealed class PerpetualAutoBatchWaitingLog
{
    internal static bool IsRoutineThreshold(PerpetualWaitReason reason) =>
        reason is PerpetualWaitReason.OpeningThreshold or PerpetualWaitReason.ClosingThreshold;

    internal bool ShouldLog(PerpetualWaitReason reason, bool? closing, DateTimeOffset now,
        string? pair = null)
    {
        // The pair joins the key only for query failures, so other reasons share one throttle
        // across all pairs.
        var key = (reason, closing, reason == PerpetualWaitReason.QueryFailure ? pair : null);
        lock (_last)
        {
            // A key logged at time t is held back until t plus 60 seconds, when it logs again and
            // the window restarts.
            if (_last.TryGetValue(key, out var previous) && now - previous < TimeSpan.FromMinutes(1))
                return false;
            _last[key] = now;
            return true;
        }
    }

    private readonly Dictionary<(PerpetualWaitReason Reason, bool? Closing, string? Pair), DateTimeOffset>
        _last = new();
}

internal sealed class PerpetualAutoEquityCache(
    PerpetualAutoPlan scope, System.Threading.CancellationToken lifetime)
{
    internal (DateTimeOffset Started, Task<(decimal? Equity, string Note)> Reading) Read()
    {
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            // A read still running is reused at any age, so concurrent callers share one task and
            // its start time.
            if (_reading is null || _reading.IsCompleted && now - _started >= TimeSpan.FromSeconds(2))
            {
                _started = now;
                // The first venue may become null, while the second must be an equity venue or the
                // cast throws.
                _reading = PerpetualAutoPair.ReadEquityAsync(
                    scope.First.Venue as IPerpetualEquityVenue,
                    (IPerpetualEquityVenue)scope.Second.Venue,
                    scope, lifetime);
            }
            return (_started, _reading);
        }
    }

    private readonly object _sync = new();
    private DateTimeOffset _started;
    private Task<(decimal? Equity, string Note)>? _reading;
}

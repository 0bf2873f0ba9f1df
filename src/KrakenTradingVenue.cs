/*
 * Connects the trading app to the futures exchange's REST API for USD linear perpetuals. It reads
 * instruments, tickers, open positions and account equity, sends signed market orders, and reads
 * fills and trade history. All traffic goes through GetAsync and SendAsync, which build the URL,
 * sign private calls with a process-wide increasing nonce, parse the JSON and reject error
 * results. In AccountClearOnly mode, ReadTradingSnapshotAsync must run first: it stores a
 * per-symbol holding snapshot, and SubmitMarketAsync checks every order against it before sending.
 * Later, VerifyClearAsync can rebuild the outcome of such a close order from order status, history
 * events, executions and position changes, and accepts it only if they all agree.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Serves three venue interfaces from one instance: position closing with recovery, perpetual
/// trading, and equity reading. Per-instance state is the credentials, the optional injected
/// transport and quote reader, and the clear-only snapshots.
/// </summary>
internal sealed class KrakenTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Keyed by the symbol as passed in. Each value holds the holding seen at snapshot time (null
    /// when flat), the quantity rule, and whether the instrument allowed trading. Only
    /// ReadTradingSnapshotAsync writes it, and only in AccountClearOnly mode; DescribeClosePosition
    /// and CheckClearTargetAsync refuse to act without an entry.
    /// </summary>
    private readonly Dictionary<string, (ClearHolding, QuantityRule, bool)> _clearSnapshots;
    private string _key;
    private string _secret;
    /// <summary>
    /// When null, SendAsync falls back to the shared static Client.
    /// </summary>
    private HttpClient? _transport;
    /// <summary>
    /// When null, ReadUsdtEquityAsync uses PerpetualQuoteConversion.ReadAsync for the USD rate.
    /// </summary>
    private Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? _quoteReader;

    internal const string Name = "Kraken";
    internal const string ApiBase = "https://futures.kraken.com/derivatives/api/v3";
    internal const string Asset = "USD";

    private const string Host = "https://futures.kraken.com";
    private const string DerivativesPath = "/derivatives";
    private const string VersionPath = "/api/v3";
    /// <summary>
    /// A fixed 0.05% rate reported in every snapshot, flagged there as estimated; it is not read
    /// from the account.
    /// </summary>
    private const decimal StandardTakerFee = .0005M;

    /// <summary>
    /// Static, so every instance in the process draws from one strictly increasing sequence, even
    /// when several instances share a key.
    /// </summary>
    private static long _lastNonce;
    private static readonly HttpClient Client;

    /// <summary>
    /// When set, snapshots record holdings, opening is reported as disallowed, orders must match
    /// the snapshot, and recovery of interrupted close orders is enabled.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Turns one open-position row into a ClearHolding. An absent row or a zero size both mean flat
    /// and give null. Size is unsigned and direction comes from "side", so a negative size, an
    /// unknown side or a non-positive entry price throws. Margin is 2 when maxFixedLeverage is
    /// present and positive, otherwise 1. The currency may be empty.
    /// </summary>
    private static ClearHolding? ReadClearHolding(JsonElement row)
    {
        if (row.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        var units = Amount(row, "size");
        if (units == 0)
        {
            return null;
        }

        var side = Text(row, "side");
        var currency = Text(row, "pnlCurrency").ToUpperInvariant();
        var entry = Amount(row, "price");
        if (units < 0 ||
            side is not ("long" or "short") ||
            entry <= 0)
        {
            throw new InvalidDataException("Kraken 返回的清仓目标无效。");
        }

        return new ClearHolding(
            side == "long",
            units,
            (Number(row, "maxFixedLeverage") ?? 0) > 0 ? 2 : 1,
            entry,
            currency);
    }

    /// <summary>
    /// SingleOrDefault throws when two rows carry the symbol; when none does, it yields an
    /// Undefined element, which ReadClearHolding maps to null.
    /// </summary>
    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token)
    {
        var root = await GetAsync("/openpositions", token, true);
        return ReadClearHolding(root.GetProperty("openPositions")
            .EnumerateArray()
            .SingleOrDefault(row => HasSymbol(row, symbol)));
    }

    /// <summary>
    /// Succeeds only when a clear-only snapshot for the symbol exists, trading was allowed, a
    /// holding was seen, and its direction matches isLong. Otherwise it throws rather than
    /// describing a guess.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly ||
            !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            !snapshot.Item3 ||
            snapshot.Item1 is not { } holding ||
            holding.IsLong != isLong)
        {
            throw new InvalidOperationException("Kraken 尚未确认清仓目标。");
        }

        return holding.Describe();
    }

    /// <summary>
    /// A clear order passes only if it is reduce-only and on the opposite side of the snapshot
    /// holding (a buy closes a short). Its units must not exceed the holding and must satisfy the
    /// snapshot's quantity rule. The live position is then re-read and must equal the snapshot.
    /// Example: snapshot long 3 at entry 100, sell 2 reduce-only; if the live position has since
    /// become long 1, the records differ and the order is refused before sending.
    /// </summary>
    private async Task<ClearHolding?> CheckClearTargetAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal units, CancellationToken token)
    {
        ClearHolding? position = null;
        if (reduceOnly &&
            _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
            snapshot.Item3 &&
            snapshot.Item1 is { } holding &&
            holding.IsLong != isBuy &&
            units <= holding.Units &&
            snapshot.Item2.Accepts(units))
        {
            position = holding;
        }
        // Record inequality compares side, units, margin, entry and currency by value, so any
        // change in one of them refuses the order.
        if (position is null || await ReadClearHoldingAsync(symbol, token) != position)
        {
            throw new ClearOrderNotSubmittedException("Kraken 清仓仓位或数量已变化，本笔未发单。");
        }

        return position;
    }

    /// <summary>
    /// Exposes the verified outcome as the exchange order id plus the units still held afterwards;
    /// null whenever the evidence is missing or inconsistent.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (await VerifyClearAsync(attempt, isLong, token) is var (order, remainingUnits))
        {
            return (order.Id.ToString(), remainingUnits);
        }

        return null;
    }

    /// <summary>
    /// Maps a verified clear into a FinalCloseOrder. The second flag is true only when the order
    /// filled partly and some position remains.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token)
    {
        if (await VerifyClearAsync(attempt, isLong, token) is var (order, remainingUnits))
        {
            return new FinalCloseOrder(order.Filled,
                order.Filled > 0 && remainingUnits > 0, false);
        }

        return null;
    }

    /// <summary>
    /// Rebuilds what a clear-only close order did, using only data re-read from the exchange. Any
    /// invalid attempt field, ambiguous order, or mismatch between order, executions, position
    /// events and the live position gives null instead of a result.
    /// </summary>
    private async Task<(ClearOrder Order, decimal RemainingUnits)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token)
    {
        // The submit time must be above 60000 because the history window starts 60 s earlier, and
        // at most 5 s ahead of the local clock. Client ids must be 32-digit "N" Guids, as
        // SubmitMarketAsync requires.
        if (!AccountClearOnly ||
            attempt.Exchange != Name ||
            !IsSupportedSymbol(attempt.Symbol) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.ExchangeOrderId is not null &&
            !Guid.TryParse(attempt.ExchangeOrderId, out _) ||
            attempt.OrderUnits <= 0 ||
            attempt.SubmittedAtMilliseconds is not { } submitted ||
            submitted <= 60000 ||
            submitted > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000)
        {
            return null;
        }
        // A target that is present must have a positive entry, a margin type of 1 or 2, and at
        // least as many units as the order.
        var target = attempt.PositionBeforeClose;
        if (target is not null &&
            (target.EntryPrice is not > 0 ||
             target.OpenType is not (1 or 2) ||
             attempt.OrderUnits > target.Units))
        {
            return null;
        }
        // Without a target, the order units stand in as the prior size. The check below then
        // demands a full fill, so the expected remainder is zero.
        var before = target?.Units ?? attempt.OrderUnits;
        // The history window opens 60 s before submission and is read oldest first, up to 1000
        // rows per page.
        var range = FormattableString.Invariant(
            $"tradeable={attempt.Symbol}&since={attempt.SubmittedAtMilliseconds.Value - 60000}&sort=asc&count=1000");
        var order = await ReadTerminalClearAsync(attempt, isLong, range, token);
        if (order is null ||
            target is null && order.Filled != before ||
            !await VerifyPositionChangesAsync(attempt, order, before, isLong, range, token))
        {
            return null;
        }

        // Example: before 5, filled 2 leaves remaining 3. The live position must then be on the
        // same side with exactly 3 units, the same margin type and the same entry price. When
        // remaining is 0, the position must be gone.
        var remaining = before - order.Filled;
        var observed = await ReadClearHoldingAsync(attempt.Symbol, token);
        if (remaining == 0
            ? observed is not null
            : target is null || observed is not { } holding ||
            holding.IsLong != isLong || holding.Units != remaining ||
            holding.Margin != target.OpenType || holding.Entry != target.EntryPrice)
        {
            return null;
        }

        return (order, remaining);
    }

    /// <summary>
    /// Finds the one order the attempt refers to. The status endpoint is tried first. One matching
    /// row counts only in a terminal state; a live order gives null. Two matches also give null,
    /// which is why Take(2) is enough.
    /// </summary>
    private async Task<ClearOrder?> ReadTerminalClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        string range,
        CancellationToken token)
    {
        var statusQuery = attempt.ExchangeOrderId is not null
            ? "orderIds=" + attempt.ExchangeOrderId
            : "cliOrdIds=" + attempt.ClientOrderId;
        var status = await SendAsync(HttpMethod.Post, DerivativesPath, "/api/v3/orders/status",
            statusQuery, true, token);
        var rows = status.GetProperty("orders").EnumerateArray()
            .Where(row =>
            {
                var order = Property(row, "order");
                return MatchesClearOrder(order, attempt, isLong, false);
            })
            .Take(2)
            .ToArray();
        if (rows.Length > 0)
        {
            if (rows.Length != 1)
            {
                return null;
            }
            var state = Text(rows[0], "status");
            return state is "FULLY_EXECUTED" or "CANCELLED" or "REJECTED"
                ? ParseTerminal(Property(rows[0], "order"), attempt.OrderUnits,
                    state == "FULLY_EXECUTED", false)
                : null;
        }

        // When status knows nothing, closed-order history is searched. Fully executed updates and
        // cancelled or rejected events are preferred. A bare placement event is used only if none
        // of those match, and it is then recorded as filled for the full requested units.
        var history = await ReadHistoryRowsAsync("/orders", range + "&opened=false&closed=true", token);
        var recovered = new List<ClearOrder>();
        var accepted = new List<ClearOrder>();
        foreach (var row in history)
        {
            var rowEvent = Property(row, "event");
            var placed = Property(Property(rowEvent, "OrderPlaced"), "order");
            if (MatchesClearOrder(placed, attempt, isLong, true))
            {
                accepted.Add(new ClearOrder(Guid.Parse(Text(placed, "uid")), attempt.OrderUnits,
                    ReadTime(placed, "timestamp")));
            }

            var updated = Property(Property(rowEvent, "OrderUpdated"), "newOrder");
            if (MatchesClearOrder(updated, attempt, isLong, true) &&
                ParseTerminal(updated, attempt.OrderUnits, true, true) is { } fullyExecuted)
            {
                recovered.Add(fullyExecuted);
            }

            foreach (var name in new[] { "OrderCancelled", "OrderRejected" })
            {
                var terminal = Property(Property(rowEvent, name), "order");
                if (MatchesClearOrder(terminal, attempt, isLong, true) &&
                    ParseTerminal(terminal, attempt.OrderUnits, false, true) is { } partial)
                {
                    recovered.Add(partial);
                }
            }
        }

        // Records compare by value, so repeated events for the same order collapse. Exactly one
        // distinct candidate is required.
        var candidates = (recovered.Count > 0 ? recovered : accepted).Distinct().Take(2).ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Status rows and history rows name the same fields differently, so the history flag picks the
    /// field names. The id must parse as a Guid and, when an exchange id is known, equal it. The
    /// client id must match as a Guid, or be empty when the exchange id already identifies the
    /// order. The quantity must equal the attempt's units.
    /// </summary>
    private static bool MatchesClearOrder(
        JsonElement row,
        PerpetualOrderAttempt attempt,
        bool isLong,
        bool history)
    {
        var clientIdField = history ? "clientId" : "cliOrdId";
        var identifier = Text(row, history ? "uid" : "orderId");
        var clientId = Text(row, clientIdField);
        if (!Guid.TryParse(identifier, out var orderGuid) ||
            attempt.ExchangeOrderId is not null && orderGuid != Guid.Parse(attempt.ExchangeOrderId) ||
            !(attempt.ExchangeOrderId is not null && clientId.Length == 0 ||
              SameId(clientId, attempt.ClientOrderId)) ||
            !MatchesClearDirection(row, attempt.Symbol, isLong, history))
        {
            return false;
        }

        return Number(row, "quantity") == attempt.OrderUnits;
    }

    /// <summary>
    /// A closing order must be reduce-only, on the same symbol (case-insensitive), and on the side
    /// opposite the position: sell closes a long, buy closes a short.
    /// </summary>
    private static bool MatchesClearDirection(
        JsonElement row,
        string symbol,
        bool isLong,
        bool history)
    {
        var symbolField = history ? "tradeable" : "symbol";
        var sideField = history ? "direction" : "side";
        if (!Flag(row, "reduceOnly") ||
            !string.Equals(Text(row, symbolField), symbol, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var side = Text(row, sideField);
        return string.Equals(side, isLong ? "sell" : "buy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the filled amount, which must lie between 0 and the requested units. A fully executed
    /// state also demands filled == requested; for example, requested 4 with filled 3 is rejected
    /// as FULLY_EXECUTED but accepted as a cancel.
    /// </summary>
    private static ClearOrder? ParseTerminal(
        JsonElement row,
        decimal requested,
        bool fullyExecuted,
        bool history)
    {
        var filled = Number(row, "filled");
        if (filled is null || filled < 0 || filled > requested ||
            fullyExecuted && filled != requested)
        {
            return null;
        }

        // Guid.Parse follows MatchesClearOrder in each caller, which has already checked that this
        // id parses.
        return new ClearOrder(Guid.Parse(Text(row, history ? "uid" : "orderId")),
            filled.Value, ReadTime(row, "timestamp"));
    }

    /// <summary>
    /// Checks the claimed fill against independent records. Executions of the order must add up to
    /// order.Filled. Each execution must have exactly one position event. No other event after the
    /// order started may move the position. Replaying the trades must walk the position down from
    /// before to before minus filled.
    /// </summary>
    private async Task<bool> VerifyPositionChangesAsync(
        PerpetualOrderAttempt attempt,
        ClearOrder order,
        decimal before,
        bool isLong,
        string range,
        CancellationToken token)
    {
        var fills = new Dictionary<Guid, decimal>();
        if (order.Filled > 0)
        {
            var executions = await ReadHistoryRowsAsync("/executions", range, token);
            foreach (var row in executions)
            {
                // Executions arrive nested two "execution" levels deep under "event"; Property
                // returns Undefined on any missing level, so such rows fail the Guid parse and are
                // skipped.
                var execution = Property(Property(Property(row, "event"), "execution"), "execution");
                var trigger = Property(execution, "order");
                if (!Guid.TryParse(Text(trigger, "uid"), out var triggerId) || triggerId != order.Id)
                {
                    continue;
                }

                var reducesPosition = MatchesClearDirection(trigger,
                    attempt.Symbol, isLong, true);
                var traceId = Text(execution, "uid");
                var filled = Number(execution, "quantity");
                // The same execution may appear more than once across pages; that is tolerated
                // only when every copy reports the same quantity.
                if (!reducesPosition ||
                    !Guid.TryParse(traceId, out var executionId) ||
                    filled is not > 0 ||
                    fills.TryGetValue(executionId, out var previous) && previous != filled)
                {
                    return false;
                }
                fills[executionId] = filled.Value;
            }

            // Example: order.Filled 3 with executions of 1 and 2 passes; an execution missing from
            // the pages makes the sum 1 and fails.
            if (fills.Values.Sum() != order.Filled)
            {
                return false;
            }
        }

        // Position events of every kind are requested, not only trades, so settlements or
        // unrelated trades that moved the position can be detected below. Rows without an
        // executionUid get Guid.Empty and never match a fill.
        var changes = (await ReadHistoryRowsAsync("/positions",
                range + "&trades=true&settlement=true&opened=true&closed=true" +
                "&increased=true&decreased=true&reversed=true", token))
            .Select(UnwrapPositionEvent)
            .Where(row => string.Equals(Text(row, "tradeable"), attempt.Symbol, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(row => row.GetRawText())
            .Select(row => (Row: row,
                Time: ReadTime(row, "timestamp") ?? ReadTime(row, "fillTime"),
                Id: Guid.TryParse(Text(row, "executionUid"), out var identifier) ? identifier : Guid.Empty))
            .ToArray();
        // Every event needs a time, from "timestamp" or "fillTime"; without one, events cannot be
        // placed relative to the order.
        if (changes.Any(change => change.Time is null))
        {
            return false;
        }

        // Each execution must map to exactly one position event.
        var trades = changes.Where(change => fills.ContainsKey(change.Id)).ToArray();
        if (trades.Length != fills.Count || trades.Select(change => change.Id).Distinct().Count() != fills.Count)
        {
            return false;
        }

        // From the order's creation time (or the earliest fill time) on, any event that is not one
        // of this order's fills must leave oldPosition equal to newPosition.
        var start = order.CreatedAt ?? trades.Min(change => change.Time);
        if (start is null || changes.Any(change => change.Time >= start &&
            !fills.ContainsKey(change.Id) &&
            (Number(change.Row, "oldPosition") is not { } old ||
             Number(change.Row, "newPosition") != old)))
        {
            return false;
        }

        // Positions are signed: long positive, short negative. Fills are replayed in time order,
        // larger absolute old position first on ties. Example: short, before 5, fills 2 then 3;
        // the first event must read old -5 and new -3, the second old -3 and new 0.
        var sign = isLong ? 1M : -1M;
        foreach (var change in trades.OrderBy(change => change.Time)
            .ThenByDescending(change => sign * Number(change.Row, "oldPosition")))
        {
            var expected = before - fills[change.Id];
            if (expected < 0 || Text(change.Row, "updateReason") != "trade" ||
                Number(change.Row, "oldPosition") != before * sign ||
                Number(change.Row, "newPosition") != expected * sign)
            {
                return false;
            }
            before = expected;
        }
        return true;
    }

    /// <summary>
    /// Comparing as Guids ignores hyphen and case formatting, and both sides must parse.
    /// </summary>
    private static bool SameId(string left, string right) =>
        Guid.TryParse(left, out var a) && Guid.TryParse(right, out var b) && a == b;

    /// <summary>
    /// A plain digit string is read as Unix milliseconds; anything else as a date string, taken as
    /// UTC when no offset is given; null if neither parses.
    /// </summary>
    private static long? ReadTime(JsonElement row, string field)
    {
        var text = Text(row, field);
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds))
        {
            return milliseconds;
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var timestamp)
            ? timestamp.ToUnixTimeMilliseconds()
            : null;
    }

    /// <summary>
    /// Snapshots start empty, so in clear-only mode no close can be described or sent until
    /// ReadTradingSnapshotAsync has run for that symbol.
    /// </summary>
    public KrakenTradingVenue(string key, string secret, HttpClient? transport = null,
        Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null)
    {
        _key = key;
        _secret = secret;
        _transport = transport;
        _quoteReader = quoteReader;
        _clearSnapshots = new();
    }

    public string Exchange => Name;

    /// <summary>
    /// Accepts only PF_ flexible futures quoted in USD that are neither tradfi nor expired.
    /// Snapshots require this, and position displays filter by it.
    /// </summary>
    internal static bool IsLinearUsd(JsonElement row) =>
        Text(row, "symbol").StartsWith("PF_", StringComparison.Ordinal) &&
        Text(row, "type") == "flexible_futures" &&
        Text(row, "quote") == Asset &&
        !Flag(row, "tradfi") &&
        !Flag(row, "isExpired");

    /// <summary>
    /// The account and the USD quote are fetched in parallel. The flex portfolio value is converted
    /// to USDT only when the account is multi-collateral, the rate is for USD and still fresh, and
    /// the value parses; any other case gives null. A response without accounts.flex throws from
    /// GetProperty.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var accountTask = GetAsync("/accounts", token, true);
        var rateTask = (_quoteReader ?? PerpetualQuoteConversion.ReadAsync)(Asset, token);
        await Task.WhenAll(accountTask, rateTask);
        var flex = accountTask.Result.GetProperty("accounts").GetProperty("flex");
        return Text(flex, "type") == "multiCollateralMarginAccount" &&
               rateTask.Result.Asset == Asset &&
               rateTask.Result.IsFresh(DateTimeOffset.UtcNow) &&
               Number(flex, "portfolioValue") is { } amount
            ? rateTask.Result.ToUsdt(amount)
            : null;
    }

    /// <summary>
    /// Returns open positions on supported symbols, optionally one symbol. Instruments are fetched
    /// only when positions exist, and only linear USD ones are kept. Zero-size rows are skipped and
    /// malformed ones throw. A missing PnL currency defaults to USD, and the margin label appears
    /// only when maxFixedLeverage is positive.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol is not null)
        {
            RequireSymbol(symbol);
        }
        var positions = await GetAsync("/openpositions", token, true);
        var rows = positions.GetProperty("openPositions").EnumerateArray().Where(row =>
            IsSupportedSymbol(Text(row, "symbol")) &&
            (symbol is null || HasSymbol(row, symbol)))
            .ToArray();
        if (rows.Length == 0)
        {
            return [];
        }

        var instruments = await GetAsync(
            symbol is null ? "/instruments" : "/instruments?symbol=" + symbol, token);
        var linear = instruments.GetProperty("instruments").EnumerateArray()
            .Where(IsLinearUsd)
            .Select(row => Text(row, "symbol"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<VenueContractPosition> result = [];
        foreach (var row in rows)
        {
            var instrument = Text(row, "symbol").ToUpperInvariant();
            if (!linear.Contains(instrument))
            {
                continue;
            }
            var side = Text(row, "side");
            var units = Amount(row, "size");
            if (units == 0)
            {
                continue;
            }
            if (units < 0 || side is not ("long" or "short"))
            {
                throw new InvalidDataException("Kraken 返回的持仓方向或数量无效。");
            }

            var currency = Text(row, "pnlCurrency").ToUpperInvariant();
            result.Add(new VenueContractPosition(instrument,
                new VenuePositionDisplay(side == "long", units, "合约单位",
                    Number(row, "price"), Number(row, "unrealizedPnl"),
                    currency.Length == 0 ? Asset : currency,
                    (Number(row, "maxFixedLeverage") ?? 0) > 0 ? "逐仓" : null)));
        }

        return [.. result];
    }

    /// <summary>
    /// Instrument, position and PnL-preference requests run in parallel; in clear-only mode
    /// preferences are not fetched, and the default element left in their place is never read.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var instrumentTask = GetAsync("/instruments?symbol=" + symbol, token);
        var positionTask = GetAsync("/openpositions", token, true);
        var prefTask = AccountClearOnly ? Task.FromResult(default(JsonElement)) : GetAsync("/pnlpreferences", token, true);
        await Task.WhenAll(instrumentTask, positionTask, prefTask);

        var info = instrumentTask.Result.GetProperty("instruments").EnumerateArray()
            .Single(item => HasSymbol(item, symbol));
        if (!IsLinearUsd(info))
        {
            throw new InvalidDataException("Kraken 合约与所选 USD 线性永续不符。");
        }

        // The contract lists bitcoin as XBT; it is renamed so the base currency matches the name
        // used elsewhere.
        var baseCurrency = Text(info, "base");
        if (baseCurrency == "XBT")
        {
            baseCurrency = "BTC";
        }

        if (baseCurrency.Length == 0 ||
            !int.TryParse(Text(info, "contractValueTradePrecision"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var precision) ||
            precision is < 0 or > 18)
        {
            throw new InvalidDataException("Kraken 合约标的或数量精度无效。");
        }

        // The step is 10 to the minus precision; precision 3 gives 0.001. The 0..18 limit keeps
        // the division exact in decimal.
        var step = 1M;
        for (var index = 0; index < precision; index++)
        {
            step /= 10;
        }

        var contractSize = Amount(info, "contractSize");
        var maxPosition = Amount(info, "maxPositionSize");
        // A maximum position smaller than one step would leave no valid order size.
        if (contractSize <= 0 || maxPosition < step)
        {
            throw new InvalidDataException("Kraken 合约乘数或持仓上限无效。");
        }

        // With no position row the element is Undefined, giving size 0 and an empty side; the
        // check below then passes.
        var position = positionTask.Result.GetProperty("openPositions").EnumerateArray()
            .SingleOrDefault(item => HasSymbol(item, symbol));
        var side = Text(position, "side");
        var positionSize = position.ValueKind == JsonValueKind.Undefined ? 0M : Amount(position, "size");
        if (positionSize < 0 || positionSize > 0 && side is not ("long" or "short"))
        {
            throw new InvalidDataException("Kraken 返回的持仓方向或数量无效。");
        }

        // Outside clear-only mode, the symbol's own PnL currency preference, or the account-wide
        // one when the symbol has none, must be USD. The open position's currency must also be USD
        // or empty, so realized PnL from fills is in USD.
        if (!AccountClearOnly)
        {
            var preference = prefTask.Result.GetProperty("preferences").EnumerateArray()
                .SingleOrDefault(item => HasSymbol(item, symbol));
            if ((preference.ValueKind == JsonValueKind.Undefined
                    ? Text(prefTask.Result, "accountWidePnlCurrency")
                    : Text(preference, "pnlCurrency")) != Asset ||
                Text(position, "pnlCurrency") is not ("" or Asset))
            {
                throw new InvalidDataException("Kraken 组合要求该合约的盈亏结算偏好设为 USD。");
            }
        }

        // Taken before the ticker request, so the snapshot's quote age is measured from before the
        // quote was fetched.
        var requested = DateTimeOffset.UtcNow;
        var tickerResponse = await GetAsync("/tickers/" + symbol, token);
        var ticker = tickerResponse.GetProperty("ticker");
        // The ticker must echo the symbol and be tagged perpetual, and SendAsync has already
        // checked its freshness.
        if (!HasSymbol(ticker, symbol) || Text(ticker, "tag") != "perpetual")
        {
            throw new InvalidDataException("Kraken 盘口与所选永续合约不符。");
        }

        // Trading needs the instrument to be tradeable, and neither the instrument nor the ticker
        // may be suspended or post-only.
        var allowsTrading = Flag(info, "tradeable") &&
                           !Flag(info, "suspended") &&
                           !Flag(info, "postOnly") &&
                           !Flag(ticker, "suspended") &&
                           !Flag(ticker, "postOnly");
        var quantityRule = new QuantityRule(step, step, maxPosition);
        if (AccountClearOnly)
        {
            // Overwrites any earlier snapshot for the symbol; the holding is null when flat, and
            // CheckClearTargetAsync then refuses every order.
            _clearSnapshots[symbol] = (ReadClearHolding(position), quantityRule, allowsTrading);
        }

        // The first trading flag is false throughout clear-only mode; the second follows the
        // instrument state alone.
        return new PerpetualTradingSnapshot(
            new PerpetualQuantityRule(baseCurrency, contractSize, quantityRule, 0m),
            new PositionBook(Amount(ticker, "bid"), Amount(ticker, "ask")),
            requested,
            StandardTakerFee,
            side == "long" ? positionSize : 0,
            side == "short" ? positionSize : 0,
            null,
            allowsTrading && !AccountClearOnly,
            allowsTrading)
        { QuoteAsset = Asset, TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
    }

    /// <summary>
    /// Sends one signed market order and returns a receipt whose fills, and for clear orders the
    /// final close outcome, are read later on demand. In clear-only mode the snapshot check runs
    /// before anything is sent.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId,
        bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        if (!Guid.TryParseExact(clientOrderId, "N", out _) || orderUnits <= 0 || referencePrice <= 0)
        {
            throw new ArgumentException("Kraken 市价委托参数无效。");
        }

        var target = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, isBuy, reduceOnly, orderUnits, token)
            : null;
        var side = isBuy ? "buy" : "sell";
        var sent = DateTimeOffset.UtcNow;
        // The exchange is asked not to process the order more than 10 s after it was sent; the
        // ISO-8601 time is URL-escaped because of its colons and plus sign.
        var processBefore = Uri.EscapeDataString(sent.AddSeconds(10)
            .UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        var query = $"orderType=mkt&symbol={symbol}&side={side}" +
                    $"&size={QuantityRule.Format(orderUnits)}&cliOrdId={clientOrderId}" +
                    $"&reduceOnly={(reduceOnly ? "true" : "false")}&processBefore={processBefore}";
        var timer = Stopwatch.StartNew();
        var response = await SendAsync(HttpMethod.Post, DerivativesPath, "/api/v3/sendorder", query, true, token);
        var status = response.GetProperty("sendStatus");
        var id = Text(status, "order_id");
        var echoedId = Text(status, "cliOrdId");
        var state = Text(status, "status");
        // In clear-only mode, cancelled, non-executing and would-not-reduce results still yield a
        // receipt, because ReadFinalClearAsync later establishes from exchange records what
        // actually filled.
        var acceptedStatus = state is "placed" or "partiallyFilled" or "filled" ||
            AccountClearOnly && state is "cancelled" or "iocWouldNotExecute" or "wouldNotReducePosition";
        if (!Guid.TryParse(id, out _) || !acceptedStatus ||
            echoedId.Length > 0 && echoedId != clientOrderId)
        {
            throw new InvalidDataException("Kraken 未确认委托受理（" + state + "）。");
        }
        // In clear-only mode this is the holding's PnL currency, which may be empty or not USD;
        // realized PnL is then left out of the fills.
        var pnlAsset = target?.Currency ?? Asset;
        // Records what VerifyClearAsync needs to recover this order: both ids, the prior holding
        // and the send time.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = id,
            PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds()
        };
        // timer.Elapsed covers only the sendorder round trip. The final close reader passes !isBuy
        // as the position side, since a sell closes a long.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits,
            "合约单位", pnlAsset, id, referencePrice, sent, timer.Elapsed, token =>
                ReadFillsAsync(symbol, id, clientOrderId, side, reduceOnly, sent, token,
                    pnlAsset == Asset))
        { ReadFinalCloseOrder = target is null ? null :
            token => ReadFinalClearAsync(attempt, !isBuy, token) };
    }

    /// <summary>
    /// Collects the fills of one order, validated against the order's symbol, side and client id.
    /// Fees come from position events when they arrive within one second. Repeated fill ids must be
    /// identical and are merged.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id,
        string clientId, string side, bool closing, DateTimeOffset sent,
        CancellationToken token, bool reportUsdPnl)
    {
        var response = await GetAsync("/fills", token, true);
        var rows = response.GetProperty("fills").EnumerateArray()
            .Where(item => Text(item, "order_id") == id)
            .ToArray();
        if (rows.Length == 0)
        {
            return [];
        }

        // Fee details get a one-second budget linked to the caller's token; only that budget
        // running out is swallowed, caller cancellation still propagates.
        using var detailsTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        detailsTimeout.CancelAfter(TimeSpan.FromSeconds(1));
        var events = await TryReadPositionEventsAsync(symbol, sent, detailsTimeout.Token, token);
        var bySource = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var fillId = Text(row, "fill_id");
            var echoedId = Text(row, "cliOrdId");
            var filled = Amount(row, "size");
            var price = Amount(row, "price");
            if (fillId.Length == 0 ||
                !HasSymbol(row, symbol) ||
                Text(row, "side") != side ||
                filled <= 0 ||
                price <= 0 ||
                echoedId.Length > 0 && echoedId != clientId ||
                !DateTimeOffset.TryParse(Text(row, "fillTime"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var time))
            {
                throw new InvalidDataException("Kraken 分笔成交与委托不符。");
            }

            var details = events.TryGetValue(fillId, out var change);
            var feeCurrency = details
                ? Text(change, "feeCurrency").ToUpperInvariant()
                : "";
            // The position label comes from side == "buy" != closing: a buy that opens is long, a
            // buy that closes is short. Fees are negated so a charge becomes negative. Realized
            // PnL is 0 when opening, and null when closing in a non-USD currency.
            var fill = new TradeFill(time, Exchange, symbol, side == "buy" ? "买" : "卖",
                side == "buy" != closing ? "多仓" : "空仓", price, filled, "合约单位",
                details ? Number(change, "fee") is { } fee ? -fee : null : null, feeCurrency,
                closing ? reportUsdPnl ? Number(row, "realized_pnl") : null : 0, id, fillId)
            {
                RealizedPnlAsset = reportUsdPnl ? Asset : ""
            };
            if (bySource.TryGetValue(fillId, out var previous) && previous != fill)
            {
                throw new InvalidDataException("Kraken 返回了冲突的分笔成交。");
            }
            bySource[fillId] = fill;
        }

        return [.. bySource.Values];
    }

    /// <summary>
    /// Reads up to the 50 newest trade position events from 1 ms before sending to 60 s after,
    /// keyed by executionUid. Ids seen more than once are dropped as ambiguous. A timeout on the
    /// optional token alone yields an empty map, so fills just lack fees.
    /// </summary>
    private async Task<Dictionary<string, JsonElement>> TryReadPositionEventsAsync(
        string symbol, DateTimeOffset sent, CancellationToken optional, CancellationToken orderToken)
    {
        try
        {
            var query = string.Format(CultureInfo.InvariantCulture,
                "tradeable={0}&since={1}&before={2}&sort=desc&count=50&trades=true",
                symbol, sent.ToUnixTimeMilliseconds() - 1,
                sent.ToUnixTimeMilliseconds() + 60000);
            var response = await SendAsync(HttpMethod.Get, "", "/api/history/v3/positions",
                query, true, optional);
            return response.GetProperty("elements").EnumerateArray()
                .Select(UnwrapPositionEvent)
                .Where(row => string.Equals(Text(row, "tradeable"), symbol, StringComparison.OrdinalIgnoreCase) &&
                              Text(row, "updateReason") == "trade" &&
                              Text(row, "executionUid").Length > 0)
                .GroupBy(row => Text(row, "executionUid"), StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        }
        catch (OperationCanceledException) when (optional.IsCancellationRequested && !orderToken.IsCancellationRequested)
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Builds a fill list for a time range, optionally one symbol, from executions. Fees and
    /// position sides are then added from position events where each maps to exactly one event.
    /// Results are newest first.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null)
        {
            RequireSymbol(symbol);
        }
        if (from > to)
        {
            return [];
        }

        // The query bounds are widened by 1 ms on each side; rows are then filtered again to the
        // inclusive from..to range below.
        var query = FormattableString.Invariant(
            $"since={from.ToUnixTimeMilliseconds() - 1}&before={to.ToUnixTimeMilliseconds() + 1}&sort=desc&count=1000");
        if (symbol is not null)
        {
            query += "&tradeable=" + symbol;
        }

        var executions = await ReadHistoryRowsAsync("/executions", query, token, true);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in executions)
        {
            var execution = Property(Property(Property(row, "event"), "execution"), "execution");
            var order = Property(execution, "order");
            var instrument = Text(order, "tradeable").ToUpperInvariant();
            if (!IsSupportedSymbol(instrument) || symbol is not null && instrument != symbol)
            {
                continue;
            }

            var fillUid = Text(execution, "uid");
            var tradeUid = Text(order, "uid");
            var direction = Text(order, "direction");
            if (fillUid.Length == 0 || tradeUid.Length == 0 ||
                direction is not ("Buy" or "Sell") ||
                !long.TryParse(Text(execution, "timestamp"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var milliseconds))
            {
                throw new InvalidDataException("Kraken 成交记录缺少方向、时间或订单编号。");
            }

            var traded = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
            if (traded < from || traded > to)
            {
                continue;
            }

            var price = Amount(execution, "price");
            var filled = Amount(execution, "quantity");
            if (price <= 0M || filled <= 0M)
            {
                throw new InvalidDataException("Kraken 成交价或数量无效。");
            }

            // Reduce-only orders reveal the closed side (a buy closes a short); other orders get
            // the unconfirmed label until a position event settles it.
            var positionSide = Flag(order, "reduceOnly")
                ? direction == "Buy" ? "空仓" : "多仓" : "未确认";
            var fill = new TradeFill(traded, Exchange, instrument,
                direction == "Buy" ? "买" : "卖", positionSide, price, filled,
                "合约单位", null, "", null, tradeUid, fillUid);
            if (fills.TryGetValue(fillUid, out var previous) && previous != fill)
            {
                throw new InvalidDataException("Kraken 返回了冲突的历史成交。");
            }
            fills[fillUid] = fill;
        }
        if (fills.Count == 0)
        {
            return [];
        }

        // History paging may have stopped early on cancellation; in that case the executions read
        // so far are returned without fee enrichment.
        if (token.IsCancellationRequested)
        {
            return [.. fills.Values
                .OrderByDescending(fill => fill.Time)];
        }

        var positionRows = await ReadHistoryRowsAsync("/positions", query + "&trades=true",
            token, true);
        foreach (var group in positionRows
            .Select(UnwrapPositionEvent)
            .Where(row => Text(row, "updateReason") == "trade")
            .GroupBy(row => Text(row, "executionUid"), StringComparer.Ordinal))
        {
            if (!fills.TryGetValue(group.Key, out var fill))
            {
                continue;
            }

            var matches = group
                .Where(row => string.Equals(Text(row, "tradeable"), fill.Symbol, StringComparison.OrdinalIgnoreCase))
                .DistinctBy(row => row.GetRawText())
                .Take(2)
                .ToArray();
            if (matches.Length != 1)
            {
                continue;
            }

            var change = matches[0];
            var feeCurrency = Text(change, "feeCurrency").ToUpperInvariant();
            string afterSide;
            // The side comes from the signed old and new positions. Examples: old 2, new 1 is
            // long; old 0, new -1 is short; old 2, new -1 or old -1, new 1 is a reversal.
            if (Number(change, "oldPosition") is { } oldPosition &&
                Number(change, "newPosition") is { } newPosition)
            {
                afterSide = oldPosition >= 0
                    ? newPosition >= 0 ? "多仓" : oldPosition <= 0 ? "空仓" : "反手"
                    : newPosition <= 0 ? "空仓" : "反手";
            }
            else
            {
                afterSide = fill.PositionSide;
            }
            fills[group.Key] = fill with
            {
                PositionSide = afterSide,
                Fee = feeCurrency.Length == 0 ? null : Number(change, "fee") is { } fee ? -fee : null,
                FeeAsset = feeCurrency
            };
        }

        return [.. fills.Values.OrderByDescending(fill => fill.Time)];
    }

    /// <summary>
    /// Follows continuation tokens until none remain, preferring the response header over the body
    /// field. A token seen twice throws instead of looping. With retainOnCancellation, cancellation
    /// ends paging and the pages already read are returned.
    /// </summary>
    private async Task<List<JsonElement>> ReadHistoryRowsAsync(
        string suffix, string query, CancellationToken token, bool retainOnCancellation = false)
    {
        var rows = new List<JsonElement>();
        var seenTokens = new HashSet<string>(StringComparer.Ordinal);
        var continuation = "";
        do
        {
            var nextHeader = "";
            var pageQuery = continuation.Length == 0
                ? query
                : query + "&continuation_token=" + Uri.EscapeDataString(continuation);
            JsonElement response;
            try
            {
                response = await SendAsync(HttpMethod.Get, "", "/api/history/v3" + suffix,
                    pageQuery, true, token, value => nextHeader = value);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            rows.AddRange(response.GetProperty("elements").EnumerateArray());
            continuation = nextHeader.Length == 0
                ? Text(response, "continuationToken")
                : nextHeader;
            if (continuation.Length > 0 && !seenTokens.Add(continuation))
            {
                throw new InvalidDataException("Kraken 成交历史分页令牌重复，查询不完整。");
            }
        } while (continuation.Length > 0);

        return rows;
    }

    /// <summary>
    /// History position rows wrap their data in event.PositionUpdate; rows already in the unwrapped
    /// shape pass through unchanged.
    /// </summary>
    private static JsonElement UnwrapPositionEvent(JsonElement row)
    {
        var update = Property(Property(row, "event"), "PositionUpdate");
        return update.ValueKind == JsonValueKind.Object ? update : row;
    }

    /// <summary>
    /// Splits an embedded query string off the suffix so SendAsync can sign path and query
    /// separately; derivative endpoints get the /derivatives and /api/v3 prefixes.
    /// </summary>
    private Task<JsonElement> GetAsync(string suffix, CancellationToken token, bool signed = false)
    {
        var query = suffix.IndexOf('?');
        return SendAsync(HttpMethod.Get, DerivativesPath, VersionPath +
            (query < 0 ? suffix : suffix[..query]), query < 0 ? "" : suffix[(query + 1)..], signed, token);
    }

    /// <summary>
    /// Signed requests carry the API key, the nonce, and an Authent header. That header is
    /// HMAC-SHA512, keyed with the base64-decoded secret, over SHA-256 of query + nonce + path. The
    /// path excludes the /derivatives prefix, while the URL includes it.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string prefix, string path, string query,
        bool signed, CancellationToken token, Action<string>? readContinuation = null)
    {
        using var request = new HttpRequestMessage(method, Host + prefix + path +
            (query.Length == 0 ? "" : "?" + query));
        // Signed responses are marked no-store as well as no-cache.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = signed };
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        if (signed)
        {
            var nonce = NextNonce().ToString(CultureInfo.InvariantCulture);
            byte[] secret;
            try
            {
                secret = Convert.FromBase64String(_secret);
            }
            catch (FormatException)
            {
                throw new ArgumentException("Kraken API Secret 不是有效的 Base64。");
            }
            try
            {
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(query + nonce + path));
                request.Headers.Add("APIKey", _key);
                request.Headers.Add("Nonce", nonce);
                request.Headers.Add("Authent", Convert.ToBase64String(HMACSHA512.HashData(secret, hash)));
            }
            finally
            {
                // The decoded secret bytes are wiped even when hashing or adding headers throws.
                CryptographicOperations.ZeroMemory(secret);
            }
        }

        using var response = await (_transport ?? Client).SendAsync(request, token);
        // Any non-2xx status throws here, including 3xx, since the shared client does not follow
        // redirects.
        response.EnsureSuccessStatusCode();
        if (readContinuation is not null &&
            response.Headers.TryGetValues("Next-Continuation-Token", out var tokens))
        {
            // Single throws if the header is repeated, so a conflicting continuation token is
            // never chosen silently.
            readContinuation(tokens.Single());
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = document.RootElement;
        // Only derivative endpoints wrap replies in a result field; history endpoints, sent with
        // an empty prefix, skip this check.
        if (prefix == DerivativesPath && Text(root, "result") != "success")
        {
            throw new InvalidDataException("Kraken 接口返回错误（" + Text(root, "error") + "）。");
        }

        if (path.StartsWith("/api/v3/tickers/", StringComparison.Ordinal) &&
            !IsFreshTickerResponse(response, root))
        {
            throw new InvalidDataException("Kraken 盘口响应时间无效或已过期。");
        }
        // Cloned because the JsonDocument is disposed when this method returns.
        return root.Clone();
    }

    /// <summary>
    /// Rejects responses served from a cache (positive Age) and those missing a Date header or
    /// serverTime. serverTime must lie between 2 s before and 1 s after the Date header: with Date
    /// 12:00:10, 12:00:08 passes and 12:00:07.9 fails.
    /// </summary>
    internal static bool IsFreshTickerResponse(HttpResponseMessage response, JsonElement root)
    {
        if (response.Headers.Age > TimeSpan.Zero || response.Headers.Date is not { } date ||
            !DateTimeOffset.TryParse(Text(root, "serverTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var serverTime))
        {
            return false;
        }

        return serverTime >= date.AddSeconds(-2) && serverTime <= date.AddSeconds(1);
    }

    /// <summary>
    /// Uses wall-clock milliseconds but never repeats or goes backwards. If the clock value does
    /// not exceed the last nonce, it takes last + 1. The compare-exchange retries when another
    /// thread updated the counter in between.
    /// </summary>
    private static long NextNonce()
    {
        var candidate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        while (true)
        {
            var previous = Interlocked.Read(ref _lastNonce);
            var next = Math.Max(candidate, previous + 1);
            if (Interlocked.CompareExchange(ref _lastNonce, next, previous) == previous)
            {
                return next;
            }
        }
    }

    private static void RequireSymbol(string symbol)
    {
        if (!IsSupportedSymbol(symbol))
        {
            throw new ArgumentException("Kraken USD 永续合约代码无效。", nameof(symbol));
        }
    }

    /// <summary>
    /// Symbol support comes from PerpetualPairConfiguration, checked with the symbol uppercased.
    /// </summary>
    private static bool IsSupportedSymbol(string symbol) => PerpetualPairConfiguration.Supports(
        new PerpetualInstrument(Name, symbol.ToUpperInvariant()));

    private static bool HasSymbol(JsonElement row, string symbol) =>
        string.Equals(Text(row, "symbol"), symbol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an Undefined element for non-objects or missing fields, so lookups can chain through
    /// absent levels without throwing.
    /// </summary>
    private static JsonElement Property(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value)
            ? value
            : default;

    private static bool Flag(JsonElement row, string field) =>
        Property(row, field).ValueKind == JsonValueKind.True;

    /// <summary>
    /// Both string and numeric JSON values come back as text, so numbers keep their raw form for
    /// decimal parsing; anything else becomes empty.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// NumberStyles.Float accepts signs, decimal points and exponents but not thousands separators;
    /// empty or non-numeric text gives null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// For fields that must be present; a missing or unparsable value throws with the field name.
    /// </summary>
    private static decimal Amount(JsonElement row, string field)
    {
        var value = Number(row, field);
        if (value is null)
        {
            throw new InvalidDataException("Kraken 响应缺少数值字段 " + field + "。");
        }

        return value.Value;
    }

    /// <summary>
    /// Value equality across all five fields is what lets CheckClearTargetAsync detect any change
    /// in the position.
    /// </summary>
    private sealed record ClearHolding(bool IsLong, decimal Units, int Margin, decimal Entry, string Currency)
    {
        /// <summary>
        /// Margin becomes the open type that VerifyClearAsync later requires to be 1 or 2 and
        /// compares with the live position; Units and Entry carry over unchanged.
        /// </summary>
        internal ClosePositionBefore Describe() =>
            new(0, Margin, 0, Units, EntryPrice: Entry);
    }

    /// <summary>
    /// CreatedAt is Unix milliseconds, or null when the event had no readable timestamp; value
    /// equality lets Distinct merge duplicate events.
    /// </summary>
    private sealed record ClearOrder(Guid Id, decimal Filled, long? CreatedAt);

    /// <summary>
    /// The shared client follows no redirects, decompresses every supported encoding, and gives
    /// each request 8 seconds.
    /// </summary>
    static KrakenTradingVenue() =>
        Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All
        }) { Timeout = TimeSpan.FromSeconds(8) };
}

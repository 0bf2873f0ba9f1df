/*
 * Connects the program to Hyperliquid's perpetual futures through JSON POSTs to its info and
 * exchange endpoints. It reads equity, positions, fill history and market overviews, and it
 * submits signed IOC limit orders that act as market orders. ReadTradingSnapshotAsync must run for
 * a symbol before SubmitMarketAsync can use it, because it caches that symbol's contract rules,
 * clock offset and observation time in _contracts. In account-clear mode it also caches the
 * current holding and quantity rule in _clearSnapshots. Clear orders re-check the live position
 * before they are sent. Afterwards they are proven through order status, a reconstructed chain of
 * fills and a final position read.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Nethereum.Signer;

namespace bianokxnew;

/// <summary>
/// Serves the regular trading interfaces and the recovery of account-clear closes through one
/// instance that is bound to one main wallet and one agent key.
/// </summary>
internal sealed class HyperliquidTradingVenue :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Used as the exchange identifier on receipts and fills, and VerifyClearAsync checks it
    /// against the recorded attempt.
    /// </summary>
    internal const string Name = "Hyperliquid";
    internal const string BaseAddress = "https://api.hyperliquid.xyz";
    /// <summary>
    /// USDC is reported as the settlement, realized PnL and equity source asset.
    /// ReadUsdtEquityAsync converts it to USDT through _quote.
    /// </summary>
    private const string Settlement = "USDC";
    private static readonly decimal SlippageLimit = 0.001m;
    /// <summary>
    /// Static, so every instance in the process shares it. Only NextNonce updates it, through
    /// Interlocked operations.
    /// </summary>
    private static long _lastNonce;
    private readonly HttpClient _client;
    /// <summary>
    /// Returns the conversion quote for an asset. The default is
    /// PerpetualQuoteConversion.ReadAsync, and tests can inject another reader.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<PerpetualQuoteConversion>> _quote;
    private readonly string _user;
    /// <summary>
    /// Signs orders on behalf of _user. Its lowercased address is used for the userRole permission
    /// check in ReadTradingSnapshotAsync.
    /// </summary>
    private readonly EthECKey _agent;
    private readonly string _agentAddress;
    /// <summary>
    /// When set, the snapshot disallows opening, records clear targets and allows closing in
    /// batches. Submissions must then be reduce-only closes of the recorded holding.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Returns null when no row was found (Undefined from SingleOrDefault) or when szi is zero.
    /// Example: szi "-0.5", entryPx "30000", leverage type "isolated" gives ClearHolding(-0.5,
    /// 30000, 2).
    /// </summary>
    private static ClearHolding? ParseClearHolding(JsonElement row)
    {
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        var position = row.GetProperty("position");
        var net = Amount(position, "szi");
        if (net == 0m) return null;
        var entry = Amount(position, "entryPx");
        // The margin code 1 means cross and 2 means isolated. Any other type maps to 0 and is
        // rejected below.
        var margin = Text(position.GetProperty("leverage"), "type") switch
        {
            "cross" => 1,
            "isolated" => 2,
            _ => 0
        };
        if (Text(row, "type") != "oneWay" || margin == 0 || entry <= 0m)
            throw new InvalidDataException("Hyperliquid 清仓仓位模式或开仓均价无效。");
        return new ClearHolding(net, entry, margin);
    }

    /// <summary>
    /// Selects the assetPositions row for the symbol. If no row exists, SingleOrDefault yields an
    /// Undefined element, which ParseClearHolding turns into null.
    /// </summary>
    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token)
    {
        var state = await ReadInfoAsync(new
        {
            type = "clearinghouseState",
            user = _user
        }, token);
        return ParseClearHolding(state.GetProperty("assetPositions").EnumerateArray()
            .SingleOrDefault(item => Text(item.GetProperty("position"), "coin") == symbol));
    }

    /// <summary>
    /// Succeeds only in clear mode after a snapshot found a holding for the symbol. A positive Net
    /// must match isLong, and a negative Net must match a short.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            snapshot.Holding is not { } holding || holding.Net > 0m != isLong)
            throw new InvalidOperationException("Hyperliquid 尚未确认清仓目标。");
        return holding.Describe();
    }

    /// <summary>
    /// Closing a long needs a sell, so the order side must be opposite to the sign of Net. Units
    /// may not exceed the held size and must fit the snapshot's rule. The live position is then
    /// re-read, and record equality on Net, Entry and Margin must hold. Every refusal, including a
    /// failed re-read, raises ClearOrderNotSubmittedException so that callers know nothing reached
    /// the exchange.
    /// </summary>
    private async Task<ClearHolding?> CheckClearTargetAsync(
        string symbol, bool isBuy, bool reduceOnly, decimal units, CancellationToken token)
    {
        if (!reduceOnly || !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            snapshot.Holding is not { } target || target.Net > 0m == isBuy ||
            units > Math.Abs(target.Net) || !snapshot.Rule.Accepts(units))
            throw new ClearOrderNotSubmittedException("Hyperliquid 清仓仓位或数量无效，本笔未发单。");
        ClearHolding? current;
        try
        {
            current = await ReadClearHoldingAsync(symbol, token);
        }
        catch (Exception error) when (error is HttpRequestException or
            InvalidDataException or JsonException or KeyNotFoundException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException(
                "Hyperliquid 本笔未发单，无法复查仓位。" + error.Message);
        }
        if (current != target)
            throw new ClearOrderNotSubmittedException("Hyperliquid 清仓仓位已变化，本笔未发单。");
        return target;
    }

    /// <summary>
    /// Runs the same proof as the final close check but without an acknowledged fill. It yields the
    /// exchange order id and the units still open.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token) =>
        await VerifyClearAsync(attempt, isLong, null, token) is var proof && proof.HasValue
            ? (proof.Value.OrderId, proof.Value.Remainder)
            : null;

    /// <summary>
    /// The second FinalCloseOrder flag marks a partial close: something filled but a remainder is
    /// still open.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, decimal? acknowledgedFill,
        CancellationToken token) =>
        await VerifyClearAsync(attempt, isLong, acknowledgedFill, token) is var proof && proof.HasValue
            ? new FinalCloseOrder(proof.Value.Filled,
                proof.Value.Filled > 0m && proof.Value.Remainder > 0m, false)
            : null;

    /// <summary>
    /// Proves what a clear order did using only exchange data. Up to three checks run in turn: the
    /// terminal order must match the attempt, the fills must form an unbroken chain from the prior
    /// position size, and the live position must equal what is left. Any mismatch returns null
    /// rather than throwing.
    /// </summary>
    private async Task<(string OrderId, decimal Filled, decimal Remainder)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, decimal? acknowledgedFill,
        CancellationToken token)
    {
        var before = attempt.PositionBeforeClose;
        // Without a recorded prior position, the order size itself is treated as the whole
        // position.
        var units = before?.Units ?? attempt.OrderUnits;
        // The attempt must be plausible before any request is made. The client id must be 32 hex
        // digits, the order size must lie between zero and the position size, and the prior
        // position needs a positive entry and a margin code of 1 or 2. The submit time must lie
        // after the first minute of the epoch and no more than a minute ahead of the local clock.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !PerpetualPairConfiguration.Supports(new(Name, attempt.Symbol)) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.OrderUnits <= 0m || attempt.OrderUnits > units ||
            before is not null && (before.EntryPrice is not > 0m || before.OpenType is not (1 or 2)) ||
            attempt.SubmittedAtMilliseconds is not { } submitted || submitted <= 60000 ||
            submitted > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000)
            return null;
        // Closing a long sells (side "A"), and closing a short buys (side "B").
        string side = isLong ? "A" : "B";
        var order = await ReadTerminalClearAsync(attempt, side, token);
        if (order is null) return null;
        var filled = await VerifyCloseFillsAsync(
            attempt.Symbol, order, side, units, token);
        // Rejects a fill total that is above the order size, that differs from the size the
        // exchange acknowledged, or that is zero on a "filled" order. Without a prior position the
        // whole size must have filled. A zero fill is only accepted when the reported remainder
        // equals the order size, or when the state is one of the two listed rejections.
        if (filled is not { } observed || observed > attempt.OrderUnits ||
            acknowledgedFill is { } acknowledged && acknowledged != observed ||
            order.State == "filled" && observed == 0m ||
            before is null && observed != units ||
            observed == 0m && order.ReportedRemainder != attempt.OrderUnits &&
            order.State is not ("iocCancelRejected" or "marketOrderNoLiquidityRejected"))
            return null;
        // Example: a long of 2 with 1.5 filled leaves 0.5. The live position must then be +0.5
        // with the same margin type and entry price. A full close requires that no position is
        // left.
        var remaining = units - observed;
        var current = await ReadClearHoldingAsync(attempt.Symbol, token);
        bool stable = remaining == 0m
            ? current is null
            : before is not null && current is { } currentHolding &&
              currentHolding.Net == (isLong ? remaining : -remaining) &&
              currentHolding.Margin == before.OpenType &&
              currentHolding.Entry == before.EntryPrice;
        return stable ? (order.Id, observed, remaining) : null;
    }

    /// <summary>
    /// Queries by the numeric exchange oid when one is stored, otherwise by cloid. A stored id that
    /// is not numeric gives null. An "unknownOid" answer falls back to historicalOrders. There,
    /// Take(2) makes an ambiguous double match return null instead of picking one.
    /// </summary>
    private async Task<ClearOrder?> ReadTerminalClearAsync(
        PerpetualOrderAttempt attempt, string side, CancellationToken token)
    {
        string cloid = "0x" + attempt.ClientOrderId;
        object oid = cloid;
        if (attempt.ExchangeOrderId is not null)
        {
            if (!ulong.TryParse(attempt.ExchangeOrderId,
                NumberStyles.None, CultureInfo.InvariantCulture, out var numeric))
                return null;
            oid = numeric;
        }
        var status = await ReadInfoAsync(new { type = "orderStatus", user = _user, oid }, token);
        if (Text(status, "status") == "order")
            return ParseTerminal(status.GetProperty("order"), attempt, side, cloid);
        if (Text(status, "status") != "unknownOid") return null;
        var history = await ReadInfoAsync(new { type = "historicalOrders", user = _user }, token);
        var matches = history.EnumerateArray().Where(row =>
        {
            var order = row.GetProperty("order");
            return Text(order, "cloid").Equals(cloid, StringComparison.OrdinalIgnoreCase) ||
                   attempt.ExchangeOrderId is not null && Text(order, "oid") == attempt.ExchangeOrderId;
        }).Take(2).ToArray();
        return matches.Length == 1 ? ParseTerminal(matches[0], attempt, side, cloid) : null;
    }

    /// <summary>
    /// Accepts only a terminal state whose order matches the attempt field by field: numeric oid,
    /// cloid, coin, side, IOC, reduce-only, not a trigger, and original size. The remaining size
    /// must lie in 0..orderUnits. Both timestamps must be positive, with finished not before
    /// created. Creation must lie within a minute of the recorded submit time.
    /// </summary>
    private static ClearOrder? ParseTerminal(
        JsonElement status, PerpetualOrderAttempt attempt, string side, string cloid)
    {
        var order = status.GetProperty("order");
        var state = Text(status, "status");
        var id = Text(order, "oid");
        bool terminal = state is "filled" or "canceled" or "rejected" or "marginCanceled" or
            "oracleRejected" or "openInterestCapCanceled" or "selfTradeCanceled" or
            "iocCancelRejected" or "reduceOnlyCanceled" or "reduceOnlyRejected" or
            "liquidatedCanceled" or "delistedCanceled" or "scheduledCancel" or
            "tickRejected" or "minTradeNtlRejected" or "marketOrderNoLiquidityRejected";
        if (!terminal || !ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _) ||
            attempt.ExchangeOrderId is not null && id != attempt.ExchangeOrderId ||
            !Text(order, "cloid").Equals(cloid, StringComparison.OrdinalIgnoreCase) ||
            Text(order, "coin") != attempt.Symbol || Text(order, "side") != side ||
            Text(order, "tif") != "Ioc" || !Flag(order, "reduceOnly") || Flag(order, "isTrigger") ||
            Number(order, "origSz") != attempt.OrderUnits ||
            Number(order, "sz") is not { } remainder || remainder is < 0m || remainder > attempt.OrderUnits ||
            !TryMilliseconds(order, "timestamp", out long created) ||
            !TryMilliseconds(status, "statusTimestamp", out long finished) ||
            finished < created ||
            Math.Abs(created - attempt.SubmittedAtMilliseconds.GetValueOrDefault()) > 60_000)
            return null;
        return new ClearOrder(id, state, created, finished, remainder);
    }

    /// <summary>
    /// Collects the order's fills and checks that each one continues the position left by the
    /// previous one. It returns the total closed, or null. Any fill on the same coin that does not
    /// belong to this order, with this side and close direction, voids the whole check.
    /// </summary>
    private async Task<decimal?> VerifyCloseFillsAsync(
        string symbol, ClearOrder order, string side,
        decimal units, CancellationToken token)
    {
        var latest = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A finish time more than a minute ahead of the local clock is not trusted.
        if (order.Finished > latest + 60000) return null;
        var fills = new Dictionary<string, CloseFill>(StringComparer.Ordinal);
        // The window runs from order creation to the later of one second after now and the finish
        // time.
        await foreach (var fill in ReadFillRowsAsync(
            order.Created, Math.Max(latest + 1000, order.Finished), token))
        {
            if (Text(fill, "coin") != symbol) continue;
            if (Text(fill, "oid") != order.Id ||
                Text(fill, "side") != side ||
                Text(fill, "dir") != (side == "A" ? "Close Long" : "Close Short") ||
                Text(fill, "tid") is not { Length: > 0 } id ||
                Number(fill, "startPosition") is not { } start ||
                Number(fill, "sz") is not { } value || value <= 0m ||
                !TryMilliseconds(fill, "time", out var time) || time > order.Finished)
                return null;
            var parsed = new CloseFill(start, value, time);
            // The same trade id may repeat across pages only with identical content. A conflicting
            // copy fails the check.
            if (!fills.TryAdd(id, parsed) && fills[id] != parsed) return null;
        }
        decimal sign = side == "A" ? 1m : -1m;
        decimal expected = units;
        // Sorted by time, and for equal times from the largest remaining position down. Example,
        // long of 2: fills (start 2, size 1.5) then (start 0.5, size 0.5) take expected from 2 to
        // 0.5 to 0, so 2 is returned. For a short, sign -1 makes the starts -2 and -0.5.
        foreach (var fill in fills.Values.OrderBy(fill => fill.Time)
            .ThenByDescending(fill => fill.Start * sign))
        {
            if (fill.Start != expected * sign || fill.Units > expected) return null;
            expected -= fill.Units;
        }
        return units - expected;
    }

    /// <summary>
    /// Treats 500 rows as a full page and splits such a window in half, depth first. The upper half
    /// is pushed first, so the lower half is read first. Example: 0..1000 becomes 0..500, then
    /// 501..1000. With retainOnCancellation, cancellation ends the sequence quietly and keeps the
    /// rows already yielded.
    /// </summary>
    private async IAsyncEnumerable<JsonElement> ReadFillRowsAsync(
        long from, long to, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token,
        bool retainOnCancellation = false)
    {
        if (from > to) yield break;
        var ranges = new Stack<(long Start, long End)>();
        ranges.Push((from, to));
        while (ranges.TryPop(out var range))
        {
            JsonElement rows;
            try
            {
                rows = await ReadInfoAsync(new
                {
                    type = "userFillsByTime",
                    user = _user,
                    startTime = range.Start,
                    endTime = range.End,
                    aggregateByTime = false
                }, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                yield break;
            }
            if (rows.GetArrayLength() >= 500)
            {
                // A one-millisecond window cannot be split further, so a full page there cannot be
                // completed.
                if (range.Start == range.End)
                    throw new InvalidDataException("Hyperliquid 同一毫秒的成交达到分页上限。");
                long middle = range.Start + (range.End - range.Start) / 2;
                ranges.Push((middle + 1, range.End));
                ranges.Push((range.Start, middle));
                continue;
            }
            foreach (var fill in rows.EnumerateArray())
            {
                long time = fill.GetProperty("time").GetInt64();
                // Rows outside the requested window are dropped, so adjacent halves never yield
                // the same fill twice.
                if (time < range.Start || time > range.End) continue;
                yield return fill;
            }
        }
    }

    /// <summary>
    /// Allows digits only, so signs, decimals and empty text fail. Zero is rejected as well.
    /// </summary>
    private static bool TryMilliseconds(JsonElement row, string field, out long milliseconds) =>
        long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out milliseconds) &&
        milliseconds > 0;

    /// <summary>
    /// Net is signed, with positive meaning long. Describe carries |Net|, Margin and Entry, which
    /// VerifyClearAsync later compares as Units, OpenType and EntryPrice.
    /// </summary>
    private sealed record ClearHolding(decimal Net, decimal Entry, int Margin)
    {
        internal ClosePositionBefore Describe() => new(0, Margin, 0, Math.Abs(Net),
            null, null, null, null, Entry, null);
    }

    /// <summary>
    /// ReportedRemainder is the unfilled size ("sz") the exchange reports for the terminal order.
    /// </summary>
    private sealed record ClearOrder(
        string Id, string State, long Created, long Finished, decimal ReportedRemainder);

    /// <summary>
    /// Value equality lets VerifyCloseFillsAsync tell a harmless duplicate from a conflicting one.
    /// </summary>
    private sealed record CloseFill(decimal Start, decimal Units, long Time);

    /// <summary>
    /// Index is the asset's position in the meta universe and is sent as the order's asset.
    /// ObservedAt and ServerOffset are filled in by ReadTradingSnapshotAsync.
    /// </summary>
    private sealed record Contract(
        int Index, int Decimals, decimal Step, decimal MaxOrderNotional, bool Delisted,
        DateTimeOffset ObservedAt = default, TimeSpan ServerOffset = default);
    /// <summary>
    /// Written only by ReadTradingSnapshotAsync in clear mode, and overwritten on each snapshot. It
    /// pairs the holding seen then with the quantity rule issued with it.
    /// </summary>
    private readonly ConcurrentDictionary<string,
        (ClearHolding? Holding, QuantityRule Rule)> _clearSnapshots =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Contract> _contracts = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by every instance without an injected transport and by the static market overview.
    /// Redirects are refused and each request times out after 8 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All
    })
    { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// The agent key may carry an optional 0x prefix. Parse failures are turned into
    /// ArgumentException. The agent must differ from the main wallet, which is stored lowercased so
    /// later string comparisons match.
    /// </summary>
    internal HyperliquidTradingVenue(
        string user, string agentKey, HttpClient? transport = null,
        Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null)
    {
        if (!AsterTradingVenue.HasCredentialFormat(user, agentKey))
            throw new ArgumentException("请填写 Hyperliquid 主钱包地址和代理钱包私钥。");
        _user = user.Trim().ToLowerInvariant();
        string key = agentKey.Trim();
        if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) key = key[2..];
        try
        {
            _agent = new EthECKey(key);
            _agentAddress = _agent.GetPublicAddress().ToLowerInvariant();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or FormatException)
        {
            throw new ArgumentException("Hyperliquid 代理钱包私钥无效。");
        }
        if (_agentAddress == _user)
            throw new ArgumentException("Hyperliquid 需要与主钱包不同的代理钱包。");
        _client = transport ?? Client;
        _quote = quoteReader ?? PerpetualQuoteConversion.ReadAsync;
    }

    public string Exchange => Name;

    /// <summary>
    /// HYPE and PURR are quoted in the settlement asset, and every other symbol in USDT.
    /// </summary>
    internal static string QuoteAsset(string symbol) =>
        symbol is "HYPE" or "PURR" ? Settlement : "USDT";

    /// <summary>
    /// Runs three requests in parallel. The result is null unless userAbstraction reads "disabled",
    /// the quote is for USDC and still fresh, and accountValue parses. Only then is the account
    /// value converted to USDT.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var account = ReadInfoAsync(new { type = "clearinghouseState", user = _user }, token);
        var mode = ReadInfoAsync(new { type = "userAbstraction", user = _user }, token);
        var rate = _quote(Settlement, token);
        await Task.WhenAll(account, mode, rate);
        return mode.Result.GetString() == "disabled" && rate.Result.Asset == Settlement &&
            rate.Result.IsFresh(DateTimeOffset.UtcNow) &&
            Number(account.Result.GetProperty("marginSummary"), "accountValue") is { } total
                ? rate.Result.ToUsdt(total)
                : null;
    }
    /// <summary>
    /// Skips unsupported coins, other symbols when a filter is given, and zero positions. A mode
    /// other than oneWay throws. A missing or unknown leverage type leaves the margin label null.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        var state = await ReadInfoAsync(new { type = "clearinghouseState", user = _user }, token);
        var rows = new List<VenueContractPosition>();
        foreach (var assetRow in state.GetProperty("assetPositions").EnumerateArray())
        {
            var row = assetRow.GetProperty("position");
            string coin = Text(row, "coin");
            if (!PerpetualPairConfiguration.Supports(new(Name, coin)) ||
                symbol is not null && coin != symbol) continue;
            if (Text(assetRow, "type") != "oneWay")
                throw new InvalidDataException("Hyperliquid 返回了无法识别的持仓模式。");
            decimal net = Amount(row, "szi");
            if (net == 0m) continue;
            string? margin = row.TryGetProperty("leverage", out var leverageRow)
                ? Text(leverageRow, "type") switch
                {
                    "isolated" => "逐仓", "cross" => "全仓", _ => null
                } : null;
            rows.Add(new VenueContractPosition(coin, new(
                net > 0m, Math.Abs(net), "币", Number(row, "entryPx"),
                Number(row, "unrealizedPnl"), Settlement, margin)));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Keys fills by coin and trade id, so overlapping pages replace rather than duplicate.
    /// Cancellation returns what was read so far. The fee is negated, and the list is returned
    /// newest first.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        var fills = new Dictionary<(string Symbol, string Id), TradeFill>();
        await foreach (var fill in ReadFillRowsAsync(from.ToUnixTimeMilliseconds(),
            to.ToUnixTimeMilliseconds(), token, retainOnCancellation: true))
        {
            string coin = Text(fill, "coin");
            if (!PerpetualPairConfiguration.Supports(new(Name, coin)) ||
                symbol is not null && coin != symbol) continue;
            string side = Text(fill, "side");
            string order = Text(fill, "oid");
            string id = Text(fill, "tid");
            decimal amount = Amount(fill, "sz");
            decimal price = Amount(fill, "px");
            if (side is not ("B" or "A") ||
                order.Length == 0 || id.Length == 0 || amount <= 0m || price <= 0m)
                throw new InvalidDataException("Hyperliquid 返回了无法识别的历史成交。");
            // A direction is labelled long or short only when it agrees with the side. Any other
            // combination falls back to the one-way label.
            string direction = Text(fill, "dir") switch
            {
                "Open Long" when side == "B" => "多仓",

                "Close Long" when side == "A" => "多仓",
                "Open Short" when side == "A" => "空仓",
                "Close Short" when side == "B" => "空仓",
                _ => "单向"
            };
            var record = new TradeFill(
                DateTimeOffset.FromUnixTimeMilliseconds(fill.GetProperty("time").GetInt64()), Exchange, coin,
                side == "B" ? "买" : "卖", direction, price, amount, "币",
                Number(fill, "fee") is { } commission ? -commission : null,
                Text(fill, "feeToken").Trim(), Number(fill, "closedPnl"), order, id)
            { RealizedPnlAsset = Settlement };
            fills[(coin, id)] = record;
        }
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Sends four requests in parallel, then confirms that the agent is authorised for _user. It
    /// validates mark price and taker fee, reads the signed net position, and then fetches the
    /// order book on its own so that its timing can set the server clock offset. It caches the
    /// contract for SubmitMarketAsync and, in clear mode, the holding and rule for the clear
    /// checks.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var overview = ReadInfoAsync(new { type = "metaAndAssetCtxs" }, token);
        var account = ReadInfoAsync(new { type = "clearinghouseState", user = _user }, token);
        var fees = ReadInfoAsync(new { type = "userFees", user = _user }, token);
        var permission = ReadInfoAsync(new { type = "userRole", user = _agentAddress }, token);
        await Task.WhenAll(overview, account, fees, permission);
        if (Text(permission.Result, "role") != "agent" ||
            !string.Equals(Text(permission.Result.GetProperty("data"), "user"), _user,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Hyperliquid 代理钱包尚未获得所填主钱包的授权。");
        var row = MarketRows(overview.Result).Single(item => Text(item.Meta, "name") == symbol);
        var contract = ReadContract(row.Meta, row.Index);
        decimal mark = Amount(row.Context, "markPx"), taker = Amount(fees.Result, "userCrossRate");
        // The taker rate must be a fraction in 0..1. A mark at or below zero is rejected.
        if (mark <= 0m || taker < 0m || taker >= 1m)
            throw new InvalidDataException("Hyperliquid 标记价或账户吃单费率无效。");
        var position = account.Result.GetProperty("assetPositions").EnumerateArray()
            .SingleOrDefault(item => Text(item.GetProperty("position"), "coin") == symbol);
        if (position.ValueKind != JsonValueKind.Undefined && Text(position, "type") != "oneWay")
            throw new InvalidDataException("Hyperliquid 返回了无法识别的持仓模式。");
        decimal net = position.ValueKind == JsonValueKind.Undefined
            ? 0m
            : Amount(position.GetProperty("position"), "szi");

        var book = await PostAsync(_client, "/info", new { type = "l2Book", coin = symbol }, token);
        // ServerTime is null when the response lacks a Date header or carries a positive Age (see
        // PostAsync).
        if (Text(book.Body, "coin") != symbol || book.ServerTime is not { } requested)
            throw new InvalidDataException("Hyperliquid 盘口与品种不符或缺少服务器时间。");
        var levels = book.Body.GetProperty("levels");
        // Takes the first bid level and the first ask level. The check below rejects a zero bid or
        // a crossed book.
        decimal bid = Amount(levels[0][0], "px"), ask = Amount(levels[1][0], "px");
        if (bid <= 0m || ask < bid) throw new InvalidDataException("Hyperliquid 买卖报价无效。");
        long exchange = book.Body.GetProperty("time").GetInt64();
        var observed = MarketObservation.LocalTime(
            DateTimeOffset.FromUnixTimeMilliseconds(exchange), requested, book.RequestedAt);
        // ServerOffset is the server Date minus the local send time. SubmitMarketAsync adds it to
        // build nonces.
        contract = contract with
        {
            ServerOffset = requested - book.RequestedAt,
            ObservedAt = observed
        };
        _contracts[symbol] = contract;
        // Example: a 2,000,000 cap, mark 50,000, ask 50,010 and step 0.00001. The buy limit is
        // 50,060, so 2,000,000/50,060 rounds down to 39.95205.
        decimal openMaximum = QuantityRule.RoundDown(contract.MaxOrderNotional /
            Math.Max(mark, IocLimit(ask, true, contract.Decimals)), contract.Step);
        // A short closes by buying at the ask, and anything else sells at the bid.
        decimal closeLimit = net < 0m
            ? IocLimit(ask, true, contract.Decimals)
            : IocLimit(bid, false, contract.Decimals);
        // Outside clear mode, -1 is passed as the rule's third argument.
        decimal closeMaximum = AccountClearOnly
            ? QuantityRule.RoundDown(contract.MaxOrderNotional / Math.Max(mark, closeLimit), contract.Step)
            : -1m;
        var rule = new QuantityRule(contract.Step, contract.Step, closeMaximum);
        var instrument = new PerpetualQuantityRule(symbol, 1m, rule, 10m);
        if (AccountClearOnly)
            _clearSnapshots[symbol] = (
                ParseClearHolding(position), rule);
        // The signed net is split into long and short sizes. Opening is allowed only outside clear
        // mode, on a listed contract, and when at least one step fits the open maximum.
        return new(instrument, new PositionBook(bid, ask), observed, taker,
            Math.Max(net, 0m), Math.Max(-net, 0m), mark,
            !AccountClearOnly && !contract.Delisted && openMaximum >= contract.Step,
            !contract.Delisted)
        {
            QuoteAsset = QuoteAsset(symbol),
            SettlementAsset = Settlement,
            MarketOpenMaximum = openMaximum,
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Requires a prior snapshot, and the size must be a whole multiple of Step. In clear mode the
    /// live holding is re-checked first. The limit price is the reference price moved 0.1% toward
    /// crossing. The nonce is shifted onto the server clock and expires six seconds later. The
    /// receipt reads fills lazily and, for clear orders, carries a final close proof.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        if (!Guid.TryParseExact(clientOrderId, "N", out _) || referencePrice <= 0m ||
            !_contracts.TryGetValue(symbol, out var contract) || contract.Delisted ||
            orderUnits <= 0m || orderUnits % contract.Step != 0m)
            throw new ArgumentException("Hyperliquid 市价委托参数无效或尚未核对规则。");
        ClearHolding? target = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, isBuy, reduceOnly, orderUnits, token)
            : null;
        var sent = DateTimeOffset.UtcNow;
        // The book is stale after 8 seconds. In clear mode the failure type tells callers the
        // order was never sent.
        if (sent - contract.ObservedAt > TimeSpan.FromSeconds(8))
            throw AccountClearOnly
                ? new ClearOrderNotSubmittedException("Hyperliquid 下单参考盘口已过期，本笔未发单。")
                : new InvalidDataException("Hyperliquid 下单参考盘口已过期。");
        decimal limit = IocLimit(referencePrice, isBuy, contract.Decimals);
        // The notional cap only binds orders that can open, so reduce-only orders skip it.
        if (limit <= 0m || !reduceOnly && limit * orderUnits > contract.MaxOrderNotional)
            throw new InvalidDataException("Hyperliquid 委托价格无效或超过开仓金额上限。");
        string cloid = "0x" + clientOrderId;
        var wire = new HyperliquidOrderWire(
            contract.Index, isBuy, QuantityRule.Format(limit), QuantityRule.Format(orderUnits),
            reduceOnly, new(new("Ioc")), cloid);
        long nonce = NextNonce(
            (sent + contract.ServerOffset).ToUnixTimeMilliseconds());
        long expires = nonce + 6_000;
        var signature = HyperliquidOrderSignature.Sign(_agent, wire, nonce, expires);
        var request = new
        {
            action = new { type = "order", orders = new[] { wire }, grouping = "na" },
            nonce,
            signature,
            vaultAddress = (string?)null,
            expiresAfter = expires
        };
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var response = await PostAsync(_client, "/exchange", request, token);
        if (Text(response.Body, "status") != "ok")
            throw new InvalidDataException("Hyperliquid 未确认委托受理。");
        var status = response.Body.GetProperty("response").GetProperty("data")
            .GetProperty("statuses").EnumerateArray().Single();
        // In clear mode an exchange-side rejection still counts as not submitted.
        if (AccountClearOnly && Text(status, "error") is { Length: > 0 } message)
            throw new ClearOrderNotSubmittedException("Hyperliquid 拒绝本笔市价清仓。" + message);
        // An IOC order without a fill is accepted only in clear mode, and only when the status
        // holds a "resting" entry whose oid can be read.
        bool hasFill = status.TryGetProperty("filled", out var filled) &&
            Number(filled, "totalSz") is > 0m;
        if (!hasFill)
        {
            if (!AccountClearOnly || !status.TryGetProperty("resting", out filled))
                throw new InvalidDataException("Hyperliquid 未确认 IOC 成交，请核对交易所订单。");
        }
        string id = Text(filled, "oid");
        if (id.Length == 0 || !id.All(char.IsAsciiDigit)) throw new InvalidDataException("Hyperliquid 未返回订单编号。");
        var attempt = new PerpetualOrderAttempt(
            Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = id, PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = nonce
        };
        // The size the exchange acknowledged. ReadFinalClearAsync requires the proven fills to
        // equal it.
        var acknowledged = hasFill
            ? Number(filled, "totalSz")
            : null;
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", Settlement,
            id, referencePrice, sent, timer.Elapsed,
            token => ReadFillsAsync(symbol, id, isBuy, reduceOnly, sent, token))
        {
            ReadFinalCloseOrder = target is null ? null : token =>
                ReadFinalClearAsync(attempt, !isBuy, acknowledged, token),
            RequiresFinalCloseProof = target is not null
        };
    }

    /// <summary>
    /// Reads fills from one minute before sending and keeps only this order's oid. Each fill must
    /// match symbol and side. A buy that opens or a sell that closes is labelled long. Closed PnL
    /// is taken only for closing orders. Conflicting duplicates of a trade id throw.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string id, bool isBuy, bool closing, DateTimeOffset sent,
        CancellationToken token)
    {
        var rows = await ReadInfoAsync(new { type = "userFillsByTime", user = _user,
            startTime = sent.AddMinutes(-1).ToUnixTimeMilliseconds(), aggregateByTime = false }, token);
        var fillsById = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var fill in rows.EnumerateArray().Where(item => Text(item, "oid") == id))
        {
            string tradeId = Text(fill, "tid");
            decimal value = Amount(fill, "sz"), price = Amount(fill, "px");
            if (tradeId.Length == 0 || Text(fill, "coin") != symbol || Text(fill, "side") != (isBuy ? "B" : "A") ||
                value <= 0m || price <= 0m) throw new InvalidDataException("Hyperliquid 分笔成交与委托不符。");
            var record = new TradeFill(DateTimeOffset.FromUnixTimeMilliseconds(
                fill.GetProperty("time").GetInt64()), Exchange, symbol,
                isBuy ? "买" : "卖", isBuy != closing ? "多仓" : "空仓", price, value, "币",
                Number(fill, "fee") is { } commission ? -commission : null,
                Text(fill, "feeToken"), closing ? Number(fill, "closedPnl") : 0m, id, tradeId);
            if (fillsById.TryGetValue(tradeId, out var existing) && existing != record)
                throw new InvalidDataException("Hyperliquid 返回了冲突的分笔成交。");
            fillsById[tradeId] = record;
        }
        var fills = fillsById.Values.ToArray();
        return fills;
    }

    /// <summary>
    /// Moves the reference 0.1% toward crossing, then limits the price to five significant digits
    /// and to at most 6 minus sizeDecimals decimals. Buys round down and sells round up. Example:
    /// reference 1.2345, sell, sizeDecimals 2 gives 1.2332655, which has 4 decimals allowed and
    /// becomes 1.2333.
    /// </summary>
    internal static decimal IocLimit(decimal reference, bool isBuy, int sizeDecimals)
    {
        decimal value = reference * (isBuy ? 1.001m : 0.999m);
        int integerDigits = 5;
        // Each integer digit uses up one of the five significant digits.
        for (decimal remaining = value; remaining >= 1m; remaining /= 10m) integerDigits--;
        int decimals = integerDigits;
        // Leading zeros after the point add decimals. Example: a buy at 0.01234 gives 0.01235234,
        // with 6 decimals and a result of 0.012352.
        for (decimal small = value; small < 0.1m && decimals < 6; decimals++)
            small *= 10m;
        decimals = Math.Clamp(decimals, 0, 6 - sizeDecimals);
        decimal step = 1m;
        for (int digit = 0; digit < decimals; digit++) step /= 10m;
        return isBuy ? QuantityRule.RoundDown(value, step) : QuantityRule.RoundUp(value, step);
    }

    /// <summary>
    /// Static, so it uses the shared client. It drops delisted or unsupported contracts and those
    /// with no positive mid price or with negative volume. The 12 contracts with the highest day
    /// notional volume get today's high and low. The others keep a null range.
    /// </summary>
    internal static async Task<PublicFuturesRow[]> ReadMarketOverviewAsync(CancellationToken token)
    {
        var response = await PostAsync(Client, "/info", new { type = "metaAndAssetCtxs" }, token);
        var rows = MarketRows(response.Body)
            .Where(row => !Flag(row.Meta, "isDelisted"))
            .Select(row => (Symbol: Text(row.Meta, "name"), Last: Number(row.Context, "midPx"),
                Turnover: Number(row.Context, "dayNtlVlm")))
            .Where(row => PerpetualPairConfiguration.Supports(new(Name, row.Symbol)) &&
                row.Last is > 0m && row.Turnover is >= 0m)
            .Select(row => new PublicFuturesRow(Name, row.Symbol, row.Last!.Value, null, null,
                Turnover: row.Turnover!.Value))
            .ToArray();
        var displayed = rows.OrderByDescending(row => row.Turnover).Take(12).ToArray();
        long end = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ranges = await Task.WhenAll(displayed.Select(row => ReadDailyRangeAsync(row, end, token)));
        var bySymbol = ranges.ToDictionary(row => row.Symbol, StringComparer.Ordinal);
        return rows.Select(row => bySymbol.GetValueOrDefault(row.Symbol, row)).ToArray();
    }
    /// <summary>
    /// Requests 48 hours of daily candles and keeps only bars starting from today's UTC midnight.
    /// Its own three-second timeout returns the row unchanged, while cancellation by the caller
    /// still propagates.
    /// </summary>
    private static async Task<PublicFuturesRow> ReadDailyRangeAsync(
        PublicFuturesRow row, long end, CancellationToken token)
    {
        var body = new
        {
            type = "candleSnapshot",
            req = new { coin = row.Symbol, interval = "1d", startTime = end - 172_800_000, endTime = end }
        };
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var bars = (await PostAsync(Client, "/info", body, linked.Token)).Body;
            long start = new DateTimeOffset(DateTime.UtcNow.Date).ToUnixTimeMilliseconds();
            var today = bars.EnumerateArray().Where(bar =>
                Text(bar, "s") == row.Symbol && bar.GetProperty("t").GetInt64() >= start).ToArray();
            return today.Length == 0
                ? row
                : row with { High = today.Max(bar => Amount(bar, "h")),
                    Low = today.Min(bar => Amount(bar, "l")) };
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !token.IsCancellationRequested)
        {
            return row;
        }
    }

    /// <summary>
    /// The response is a two-element array of meta and asset contexts. The meta must name
    /// collateralToken 0 and both lists must have the same length, so that the index pairs each
    /// meta row with its context and its asset number.
    /// </summary>
    private static IEnumerable<(JsonElement Meta, JsonElement Context, int Index)> MarketRows(JsonElement result)
    {
        var universe = result[0].GetProperty("universe");
        var contexts = result[1];
        if (result[0].GetProperty("collateralToken").GetInt32() != 0 ||
            universe.GetArrayLength() != contexts.GetArrayLength())
            throw new InvalidDataException("Hyperliquid 返回的合约列表或结算资产无效。");
        return universe.EnumerateArray().Select((row, index) => (row, contexts[index], index));
    }

    /// <summary>
    /// The step is 10^-szDecimals. Example: 3 decimals gives 0.001. The maximum order notional is
    /// tiered by maxLeverage, so 20 gives 5,000,000.
    /// </summary>
    private static Contract ReadContract(JsonElement meta, int index)
    {
        int decimals = meta.GetProperty("szDecimals").GetInt32();
        int leverage = meta.GetProperty("maxLeverage").GetInt32();
        if (decimals is < 0 or > 6 || leverage <= 0)
            throw new InvalidDataException("Hyperliquid 数量精度或杠杆无效。");
        decimal step = 1m;
        for (int i = 0; i < decimals; i++) step /= 10m;
        decimal maximum = leverage switch
        {
            >= 25 => 15_000_000m,
            >= 20 => 5_000_000m,
            >= 10 => 2_000_000m,
            _ => 500_000m
        };
        return new(index, decimals, step, maximum, Flag(meta, "isDelisted"));
    }

    private async Task<JsonElement> ReadInfoAsync(object body, CancellationToken token) =>
        (await PostAsync(_client, "/info", body, token)).Body;

    /// <summary>
    /// Records the local send time before sending, and any non-success status throws. The root is
    /// cloned so that it outlives the disposed document.
    /// </summary>
    private static async Task<(JsonElement Body, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime)> PostAsync(
        HttpClient client, string path, object body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseAddress + path);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        request.Content = new StringContent(
            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var requested = DateTimeOffset.UtcNow;
        using var response = await client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // A positive Age marks a cached response whose Date may be old. A missing Age leaves the
        // comparison false, so the Date is used.
        var serverTime = response.Headers.Age > TimeSpan.Zero ? null : response.Headers.Date;
        return (document.RootElement.Clone(), requested, serverTime);
    }

    /// <summary>
    /// The compare-exchange loop keeps nonces strictly increasing across all instances. Example: if
    /// the last nonce was 1000 and the server time is 1000, the result is 1001.
    /// </summary>
    private static long NextNonce(long serverTime)
    {
        while (true)
        {
            long last = Interlocked.Read(ref _lastNonce);
            long candidate = Math.Max(serverTime, last + 1);
            if (Interlocked.CompareExchange(ref _lastNonce, candidate, last) == last)
                return candidate;
        }
    }

    private static void RequireSymbol(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new(Name, symbol)))
            throw new ArgumentException("Hyperliquid 标准永续合约代码无效。", nameof(symbol));
    }

    /// <summary>
    /// Only a JSON true counts. A missing field, false, or text such as "true" gives false.
    /// </summary>
    private static bool Flag(JsonElement row, string field) =>
        row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Numbers come back as their raw JSON text. A row that is not an object, or a field that is
    /// missing or of another kind, yields an empty string.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// Parses invariant text with exponents allowed. An empty or unparsable field gives null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// The required form of Number: a missing or unparsable field throws and names the field.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException($"Hyperliquid 响应缺少数值字段 {field}。");
}

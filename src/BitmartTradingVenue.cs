/*
 * Wraps the BitMart USDT futures REST API for a trading host: USDT equity, position displays,
 * trade history, per-symbol trading snapshots and market orders. ReadTradingSnapshotAsync caches
 * each symbol's parsed positions and quantity rule in _states. PreflightMarketAsync,
 * SubmitMarketAsync and DescribeClosePosition read that cache, so a snapshot must be taken for a
 * symbol before a close can pass them. In account-clear mode only reduce-only orders pass
 * preflight, and before each one the live position is re-read and compared with the cache. The
 * close target is stored in _closeTargets, where later snapshots and RecoverClearAsync check it.
 * Every request goes through SendAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http;

namespace bianokxnew;

internal sealed class BitmartTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue,
    IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    private HttpClient _client;
    private string _key;
    private string _secret;
    /// <summary>
    /// Used only inside the signed text of POST requests, between the timestamp and the body; it is
    /// never sent as a header.
    /// </summary>
    private string _memo;
    internal const string Name = "BitMart";
    internal const string BaseAddress = "https://api-cloud-v2.bitmart.com";
    internal const string DetailsPath = "/contract/public/details";

    public BitmartTradingVenue(HttpClient client, string key, string secret, string memo)
    {
        _client = client;
        _key = key;
        _secret = secret;
        _memo = memo;
        // Ordinal comparison, so symbol keys must match exactly, including case.
        _states = new(StringComparer.Ordinal);
        _closeTargets = [];
    }
    /// <summary>
    /// Per-symbol cache that each successful snapshot replaces as a whole; a snapshot that throws
    /// leaves the previous entry in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingState> _states;
    /// <summary>
    /// Close targets recorded just before a clear order is sent or when an earlier attempt is
    /// recovered, keyed by symbol and side. Snapshots compare live holdings against them with Units
    /// ignored, because a partial close changes only the size.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), ClosePositionBefore> _closeTargets;
    /// <summary>
    /// Stopwatch timestamp of the last clear submission; zero means none yet, which skips the 750
    /// ms pacing.
    /// </summary>
    private long _lastClearSubmission;

    public string Exchange => Name;
    /// <summary>
    /// When set, the snapshot skips the fee request and reports a zero taker rate, preflight
    /// accepts only reduce-only closes, and submissions are re-verified against live positions.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Takes the equity of the single USDT asset row. With no such row, SingleOrDefault yields a
    /// default element whose fields read as empty, giving null; two USDT rows make SingleOrDefault
    /// throw.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        JsonElement data = await SendAsync(
            "/contract/private/assets-detail",
            "",
            cancellationToken,
            true);
        return OptionalDecimal(
            data.EnumerateArray().SingleOrDefault(item =>
                Text(item, "currency") == "USDT"),
            "equity");
    }

    /// <summary>
    /// Builds display rows for non-zero futures positions, optionally for one symbol, with at most
    /// one entry per symbol and direction.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol,
        CancellationToken token)
    {
        var data = await SendAsync(
            "/contract/private/position-v2",
            AccountQuery(symbol),
            token,
            true);
        var positions = new Dictionary<(string Symbol, bool Long), VenueContractPosition>();
        foreach (var row in data.EnumerateArray())
        {
            var instrumentSymbol = Text(row, "symbol");
            // Skips non-futures rows, pairs that PerpetualPairConfiguration does not support, and
            // other symbols when one was asked for.
            if (Text(row, "account") != "futures" ||
                !PerpetualPairConfiguration.Supports(
                    new PerpetualInstrument(Name, instrumentSymbol)) ||
                symbol != null && instrumentSymbol != symbol)
            {
                continue;
            }
            var (side, amount) = ReadPositionSide(row);
            if (amount == decimal.Zero)
            {
                continue;
            }
            // A one-way ("both") row carries its direction in the sign, so an amount of -5 becomes
            // a short of 5 contracts after Math.Abs.
            var isLong = side == "long" || side == "both" && amount > decimal.Zero;
            // Unknown open_type values give a null margin label rather than an error.
            var margin = Text(row, "open_type") switch
            {
                "cross" => "全仓",
                "isolated" => "逐仓",
                _ => null,
            };
            var position = new VenueContractPosition(
                instrumentSymbol,
                new VenuePositionDisplay(
                    isLong,
                    Math.Abs(amount),
                    "张",
                    OptionalDecimal(row, "entry_price"),
                    OptionalDecimal(row, "unrealized_pnl"),
                    "USDT",
                    margin));
            // Two rows for the same symbol and direction would make the display ambiguous, so they
            // fail the whole read.
            if (!positions.TryAdd((instrumentSymbol, isLong), position))
            {
                throw new InvalidDataException("BitMart 返回了重复的持仓方向。");
            }
        }
        return [.. positions.Values];
    }

    /// <summary>
    /// Reads fills between from and to in windows of at most seven days. Each window is split
    /// further when the reply may be truncated. Results are deduplicated by symbol and trade id and
    /// returned newest first.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token)
    {
        if (from > to)
        {
            return [];
        }

        var scope = AccountQuery(symbol);
        // Keyed by symbol and trade id because adjacent windows and split halves overlap and can
        // return the same fill twice.
        var fills = new Dictionary<(string Symbol, string Id), TradeFill>();
        var fillsRead = false;
        // The query is widened by one second on each side. Fills outside [from, to] are dropped
        // later by their exact millisecond timestamps.
        var end = to.ToUnixTimeSeconds() + 1;
        var startBoundary = from.ToUnixTimeSeconds() - 1;
        while (startBoundary < end)
        {
            // Example: a ten-day span gives a window of 604800 seconds, then a second window
            // starting one second before the first one's stop.
            var stop = Math.Min(startBoundary + 7 * 24 * 60 * 60, end);
            try
            {
                await ReadRangeAsync(startBoundary, stop);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }

            if (stop == end)
            {
                break;
            }
            startBoundary = stop - 1;
        }
        return [.. fills.Values.OrderByDescending(fill => fill.Time)];

        async Task ReadRangeAsync(long start, long stop)
        {
            // Waits 420 ms before every request except the first, split halves included.
            if (fillsRead)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(420), token);
            }
            fillsRead = true;
            var rangeQuery = scope + FormattableString.Invariant(
                $"&start_time={start}&end_time={stop}");
            var data = await SendAsync(
                "/contract/private/trades",
                rangeQuery,
                token,
                true);
            // A reply of 200 or more rows is treated as possibly cut off, so the range is halved
            // with one shared second. Example: start 100, stop 110 gives middle 105, then [100,
            // 106] and [105, 110].
            if (data.GetArrayLength() >= 200)
            {
                // A span of two seconds or less cannot be narrowed usefully, so a full reply there
                // fails the read.
                if (stop - start <= 2)
                {
                    throw new InvalidDataException(
                        "BitMart 成交过于密集，接口上限导致所选范围无法查全。");
                }
                var middle = start + (stop - start) / 2;
                await ReadRangeAsync(start, middle + 1);
                await ReadRangeAsync(middle, stop);
                return;
            }
            foreach (var row in data.EnumerateArray())
            {
                var instrumentSymbol = Text(row, "symbol");
                if (Text(row, "account") != "futures" ||
                    !PerpetualPairConfiguration.Supports(
                        new PerpetualInstrument(Name, instrumentSymbol)) ||
                    symbol != null && instrumentSymbol != symbol)
                {
                    continue;
                }
                var time = Timestamp(row, "create_time");
                // Enforces the caller's exact bounds, which the widened second-based query does
                // not.
                if (time < from || time > to)
                {
                    continue;
                }
                var side = ReadTradeSide(row);
                // Sides 2 and 3 close a short and a long. Sides 1 and 4 open, and their direction
                // comes from position_mode: side 1 in hedge mode is long, any other side in hedge
                // mode is short, one-way mode gets its own label, and anything else is marked
                // unconfirmed.
                var direction = side switch
                {
                    2 => "空仓",
                    3 => "多仓",
                    _ => Text(row, "position_mode") switch
                    {
                        "hedge_mode" => side == 1 ? "多仓" : "空仓",
                        "one_way_mode" => "单向",
                        _ => "未确认",
                    },
                };
                var fill = CreateFill(row, instrumentSymbol, side, direction,
                    OptionalDecimal(row, "realised_profit"));
                var key = (instrumentSymbol, fill.TradeId);
                // An identical repeat is simply overwritten; a repeat that compares unequal to the
                // stored fill throws.
                if (fills.TryGetValue(key, out var existingFill) && existingFill != fill)
                {
                    throw new InvalidDataException("BitMart 返回了冲突的成交数据。");
                }
                fills[key] = fill;
            }
        }
    }

    /// <summary>
    /// Starts the contract details, order book, position and optional fee requests together, then
    /// awaits them all. It validates that every reply belongs to the symbol, builds the quantity
    /// rule and positions, and caches them for the order methods.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol,
        CancellationToken cancellationToken)
    {
        var query = SymbolQuery(symbol);
        var details = SendAsync(DetailsPath, query, cancellationToken);
        var depth = SendAsync("/contract/public/depth", query, cancellationToken);
        var accountQuery = AccountQuery(symbol);
        var positions = SendAsync(
            "/contract/private/position-v2",
            accountQuery,
            cancellationToken,
            keyed: true);
        // The fee rate is not fetched in account-clear mode; the snapshot then reports a zero
        // taker rate.
        Task<JsonElement>? feeReading = AccountClearOnly
            ? null
            : SendAsync(
                "/contract/private/trade-fee-rate",
                query,
                cancellationToken,
                keyed: true);
        if (feeReading is null)
        {
            await Task.WhenAll(details, depth, positions);
        }
        else
        {
            await Task.WhenAll(details, depth, positions, feeReading);
        }
        var symbols = details.Result.GetProperty("symbols");
        // Single throws when the symbol is missing from the details or listed twice.
        var row = symbols.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        if (!IsUsdtPerpetual(row) ||
            Text(depth.Result, "symbol") != symbol ||
            feeReading is not null && Text(feeReading.Result, "symbol") != symbol)
        {
            throw new InvalidDataException("BitMart 合约、盘口或费率与所选品种不符。");
        }
        var numericQuantityPrecision = OptionalDecimal(row, "vol_precision");
        // vol_precision is preferred, with volume_precision as the fallback when the first is
        // missing or unparsable.
        var quantityPrecision = numericQuantityPrecision
            ?? RequiredDecimal(row, "volume_precision");
        var rule = new PerpetualQuantityRule(
            Text(row, "base_currency"),
            RequiredDecimal(row, "contract_size"),
            new QuantityRule(
                quantityPrecision,
                RequiredDecimal(row, "min_volume"),
                RequiredDecimal(row, "market_max_volume")),
            decimal.Zero);
        // Rejects a fractional quantity precision, since SubmitMarketAsync only sends whole
        // contract counts.
        if (quantityPrecision != decimal.Truncate(quantityPrecision))
        {
            throw new InvalidDataException("BitMart 市价委托需要整数张数。");
        }
        var holdings = ReadPositions(positions.Result, symbol);
        // In clear mode, each side that has both a holding and a recorded target must still match
        // that target in everything but size.
        if (AccountClearOnly)
        {
            CheckTarget(true);
            CheckTarget(false);
        }
        void CheckTarget(bool isLong)
        {
            var current = holdings.Get(isLong);
            if (current is not null &&
                _closeTargets.TryGetValue((symbol, isLong), out var target) &&
                current.Describe(holdings.Hedge) != target with { Units = current.Units })
            {
                throw new InvalidDataException(
                    "BitMart 仓位开仓时间或模式已变化，请核对当前持仓。");
            }
        }
        // Best bid is the highest positive bid and best ask the lowest positive ask; an empty side
        // gives zero.
        var book = new PositionBook(
            BestPrice(depth.Result, "bids", true),
            BestPrice(depth.Result, "asks", false));
        var takerRate = feeReading is null
            ? decimal.Zero
            : RequiredDecimal(feeReading.Result, "taker_fee_rate");
        // A zero rate is accepted; only a negative one is rejected.
        if (takerRate < 0)
        {
            throw new InvalidDataException("BitMart 吃单费率无效。");
        }
        // Written only after every check has passed, so the order methods never see a
        // half-validated snapshot.
        _states[symbol] = new(holdings, rule);
        return new(
            rule
        ,
            book
        ,
            Timestamp(depth.Result, "timestamp"),
            takerRate,
            holdings.Long?.Units ?? decimal.Zero,
            holdings.Short?.Units ?? decimal.Zero,
            null,
            !AccountClearOnly,
            true)
        { AllowsCloseInBatches = AccountClearOnly };
    }

    /// <summary>
    /// A contract counts only when its product type is "1", its quote currency is USDT and its
    /// status is Trading.
    /// </summary>
    internal static bool IsUsdtPerpetual(JsonElement row) =>
        Text(row, "product_type") == "1" &&
        Text(row, "quote_currency") == "USDT" &&
        Text(row, "status") == "Trading";

    /// <summary>
    /// Returns only the long and short unit counts, with zero for an absent side. It throws in the
    /// same cases as ReadPositions.
    /// </summary>
    internal static (decimal Long, decimal Short) ParsePositions(
        JsonElement data,
        string symbol)
    {
        var holdings = ReadPositions(data, symbol);
        return (holdings.Long?.Units ?? decimal.Zero,
            holdings.Short?.Units ?? decimal.Zero);
    }

    /// <summary>
    /// Groups the symbol's futures rows by position_side and accepts exactly two shapes: a single
    /// "both" row for one-way mode, or one "long" row plus one "short" row for hedge mode.
    /// </summary>
    private static Positions ReadPositions(JsonElement data, string symbol)
    {
        var rows = new Dictionary<string, (decimal Amount, Holding Holding)>(StringComparer.Ordinal);
        foreach (var row in data.EnumerateArray().Where(row =>
            Text(row, "symbol") == symbol &&
            Text(row, "account") == "futures"))
        {
            var (side, amount) = ReadPositionSide(row);
            // A missing, unparsable or non-positive open time becomes null instead of failing the
            // read.
            if (!long.TryParse(Text(row, "open_timestamp"),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var openedAt) ||
                openedAt <= 0)
            {
                openedAt = default;
            }
            // A second row for the same side is rejected.
            if (!rows.TryAdd(side, (
                    amount,
                    new(Math.Abs(amount),
                        openedAt == default ? null : openedAt,
                        Text(row, "open_type")))))
            {
                throw new InvalidDataException("BitMart 返回了无法识别的持仓。");
            }
        }
        // One-way mode: the sign picks the side, and a zero amount leaves both sides null.
        if (rows.Count == 1 && rows.TryGetValue("both", out var one))
        {
            return new(false, one.Amount > decimal.Zero ? one.Holding : null,
                one.Amount < decimal.Zero ? one.Holding : null);
        }
        // Hedge mode: each side is present only when its amount is positive.
        if (rows.Count == 2 &&
            rows.TryGetValue("long", out var longRow) &&
            rows.TryGetValue("short", out var shortRow))
        {
            return new(true,
                longRow.Amount > decimal.Zero ? longRow.Holding : null,
                shortRow.Amount > decimal.Zero ? shortRow.Holding : null);
        }
        // Any other shape, including no rows at all, is rejected.
        throw new InvalidDataException("BitMart 未返回完整的单向或双向持仓。");
    }

    /// <summary>
    /// Records compare by value, so two holdings are equal only when units, open time and margin
    /// type all match.
    /// </summary>
    private sealed record Holding(decimal Units, long? OpenedAt, string? Margin)
    {
        /// <summary>
        /// Encodes margin type as 1 for isolated, 2 for cross and 0 otherwise, and mode as 1 for
        /// hedge and 0 for one-way. ParseFinalClose reads these codes back as OpenType and Mode.
        /// </summary>
        internal ClosePositionBefore Describe(bool hedge) => new(
            0,
            Margin switch
            {
                "isolated" => 1,
                "cross" => 2,
                _ => 0,
            },
            hedge ? 1 : 0,
            Units,
            OpenedAt,
            default,
            default);
    }

    private sealed record Positions(bool Hedge, Holding? Long, Holding? Short)
    {
        internal Holding? Get(bool isLong) => isLong ? Long : Short;
    }

    private sealed record TradingState(Positions Positions, PerpetualQuantityRule Rule);

    /// <summary>
    /// Outside clear mode this only checks for cancellation. In clear mode it requires a
    /// reduce-only order, a cached valid rule that accepts the size, and a size no larger than the
    /// cached opposite holding (a buy closes the short).
    /// </summary>
    public Task PreflightMarketAsync(
        string symbol,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (AccountClearOnly && !(reduceOnly && _states.TryGetValue(symbol, out var state) &&
            state.Rule.IsValid &&
            state.Rule.OrderUnits.Accepts(orderUnits) &&
            orderUnits <= (state.Positions.Get(!isBuy)?.Units ?? decimal.Zero)))
        {
            throw new ClearOrderNotSubmittedException(
                "BitMart 目标仓位的可平数量未确认，本笔未发单。");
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
        var query = SymbolQuery(symbol);
        // Sizes must be whole and fit in an int because the body sends them as (int)orderUnits.
        // The client id must be 32 hex digits without dashes.
        if (orderUnits <= decimal.Zero || orderUnits > int.MaxValue ||
            orderUnits != decimal.Truncate(orderUnits) ||
            referencePrice <= decimal.Zero ||
            !Guid.TryParseExact(clientOrderId, "N", out _))
        {
            throw new ClearOrderNotSubmittedException(
                "BitMart 市价委托参数无效，本笔未发单。");
        }
        // With no cached state, a reduce-only order of any positive size exceeds the zero fallback
        // and is refused.
        _states.TryGetValue(symbol, out var state);
        var target = state?.Positions.Get(!isBuy);
        if (reduceOnly)
        {
            if (orderUnits > (target?.Units ?? decimal.Zero))
            {
                throw new ClearOrderNotSubmittedException(
                    "BitMart 平仓数量超过最近核对的对应方向持仓，本笔未发单。");
            }
        }
        if (AccountClearOnly)
        {
            // The delegate repeats preflight, spaces clear orders at least 750 ms apart, and
            // re-reads live positions. The order is refused unless mode and holding equal the
            // cached snapshot exactly. The described target is then recorded for later checks.
            await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(
                Exchange,
                cancellationToken,
                async () =>
                {
                    await PreflightMarketAsync(symbol, isBuy, reduceOnly,
                        orderUnits, cancellationToken);
                    if (_lastClearSubmission != 0)
                    {
                        var pause = TimeSpan.FromMilliseconds(750) -
                            Stopwatch.GetElapsedTime(_lastClearSubmission);
                        if (pause > TimeSpan.Zero)
                        {
                            await Task.Delay(pause, cancellationToken);
                        }
                    }
                    var current = await ReadActualPositionsAsync(symbol, cancellationToken);
                    if (state is null || target is null ||
                        current.Hedge != state.Positions.Hedge ||
                        current.Get(!isBuy) != target)
                    {
                        throw new ClearOrderNotSubmittedException(
                            "BitMart 目标仓位数量或模式已变化，本笔未发单。");
                    }
                    _closeTargets[(symbol, !isBuy)] = target.Describe(current.Hedge);
                });
        }
        // Side codes: 1 buy to open, 2 buy to close a short, 3 sell to close a long, 4 sell to
        // open.
        var side = isBuy
            ? reduceOnly ? 2 : 1
            : reduceOnly ? 3 : 4;
        var body = JsonSerializer.Serialize(new
        {
            symbol,
            client_order_id = clientOrderId,
            type = "market",
            side,
            size = (int)orderUnits,
        });
        var submitted = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        if (AccountClearOnly)
        {
            // Set before the request is sent, so a failed send still delays the next clear order.
            _lastClearSubmission = Stopwatch.GetTimestamp();
        }
        var response = await SendAsync(
            "/contract/private/submit-order",
            "",
            cancellationToken,
            true,
            body);
        var orderId = Text(response, "order_id");
        // An all-digit id also lets ReadFillsAsync append it to a query without escaping.
        if (orderId.Length == 0 || !orderId.All(char.IsAsciiDigit))
        {
            throw new InvalidDataException("BitMart 未返回有效订单编号。");
        }
        // The receipt reads fills lazily by order id. In clear mode with a cached target, it can
        // also read the final close state against the target described from the cached hedge mode.
        return new(
            Exchange,
            symbol,
            isBuy,
            reduceOnly,
            orderUnits,
            "张",
            "USDT",
            orderId,
            referencePrice,
            submitted,
            timer.Elapsed,
            token => ReadFillsAsync(symbol, query, orderId, side, token))
        {
            ReadFinalCloseOrder = AccountClearOnly && target is not null && state is not null
                ? token => ReadFinalCloseAsync(
                    symbol,
                    orderId,
                    clientOrderId,
                    side,
                    target.Describe(state.Positions.Hedge),
                    orderUnits,
                    token)
                : null,
        };
    }
    /// <summary>
    /// Gives the close target for a cached side in clear mode and throws in every other case.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly ||
            !_states.TryGetValue(symbol, out var state) ||
            state.Positions.Get(isLong) is not { } current)
        {
            throw new InvalidOperationException("BitMart 尚未确认清仓目标。");
        }
        return current.Describe(state.Positions.Hedge);
    }
    /// <summary>
    /// Rebuilds the outcome of an earlier clear attempt. It returns the order id and the units
    /// still open when the order is final and live positions agree, null when the attempt is not
    /// eligible or not yet resolved, and throws when the order or position contradicts it.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token)
    {
        // Attempts from other exchanges or modes, or with malformed ids, unknown position modes or
        // sizes outside (0, target units], are not recovered here.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.PositionBeforeClose is not { Mode: 0 or 1 } target ||
            attempt.OrderUnits <= decimal.Zero || attempt.OrderUnits > target.Units)
        {
            return null;
        }
        Task<JsonElement> reading;
        // With a known exchange id the order is read directly; otherwise order history is searched
        // by client id.
        if (attempt.ExchangeOrderId is { } id)
        {
            reading = ReadCloseOrderAsync(attempt.Symbol, id, token);
        }
        else
        {
            var history = await SendAsync(
                "/contract/private/order-history",
                AccountQuery(attempt.Symbol) + "&client_order_id=" +
                Uri.EscapeDataString(attempt.ClientOrderId),
                token,
                true);
            var rows = history.EnumerateArray()
                .Where(row => Text(row, "client_order_id") == attempt.ClientOrderId)
                .ToArray();
            // No match or several matches leave the outcome undetermined.
            if (rows.Length != 1)
            {
                return null;
            }
            reading = Task.FromResult(rows[0]);
        }
        var order = await reading;
        // Closing a long is side 3 and closing a short is side 2, matching SubmitMarketAsync.
        var close = ParseFinalClose(order, attempt.Symbol, attempt.ExchangeOrderId,
            attempt.ClientOrderId, isLong ? 3 : 2, target, attempt.OrderUnits);
        if (close is null)
        {
            return null;
        }
        // Example: a 10-contract target with 4 filled leaves 6.
        var remaining = target.Units - close.FilledUnits;
        var current = await ReadActualPositionsAsync(attempt.Symbol, token);
        var holding = current.Get(isLong);
        // Full fill: the side must now be empty. Partial fill: the target needs a known open time,
        // and the live holding must equal the target resized to the remainder.
        var matchesRemainder = remaining == decimal.Zero
            ? holding is null
            : target.OpenedAtMilliseconds is > 0 &&
                holding?.Describe(current.Hedge) == target with
                {
                    Units = remaining,
                };
        if (current.Hedge != (target.Mode == 1) || !matchesRemainder)
        {
            throw new InvalidDataException(
                "BitMart 原委托已终结，当前仓位与成交后的余量不一致或缺少开仓时间。");
        }
        // Recording the target makes later snapshots check this position's open time and mode.
        _closeTargets[(attempt.Symbol, isLong)] = target;
        return (Text(order, "order_id"), remaining);
    }
    private async Task<Positions> ReadActualPositionsAsync(string symbol, CancellationToken token)
    {
        var data = await SendAsync("/contract/private/position-v2",
            AccountQuery(symbol), token, true);
        return ReadPositions(data, symbol);
    }
    private Task<JsonElement> ReadCloseOrderAsync(
        string symbol,
        string id,
        CancellationToken token) => SendAsync(
            "/contract/private/order",
            AccountQuery(symbol) + "&order_id=" + Uri.EscapeDataString(id),
            token,
            true);
    private async Task<FinalCloseOrder?> ReadFinalCloseAsync(
        string symbol,
        string id,
        string clientId,
        int side,
        ClosePositionBefore target,
        decimal quantity,
        CancellationToken token)
    {
        var order = await ReadCloseOrderAsync(symbol, id, token);
        return ParseFinalClose(order, symbol, id, clientId, side, target, quantity);
    }
    /// <summary>
    /// Checks that the order reply matches the original clear order in every identifying field. It
    /// returns null while the order is not final and the filled contract count once it is.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClose(
        JsonElement order,
        string symbol,
        string? id,
        string clientId,
        int side,
        ClosePositionBefore target,
        decimal quantity)
    {
        var returnedId = Text(order, "order_id");
        // A null id skips the id comparison, used when the order was found by client id. OpenType
        // 0 skips the margin check.
        if (returnedId.Length == 0 || !returnedId.All(char.IsAsciiDigit) ||
            id is not null && returnedId != id ||
            Text(order, "client_order_id") != clientId ||
            Text(order, "symbol") != symbol ||
            Text(order, "account") != "futures" ||
            Text(order, "type") != "market" ||
            ReadTradeSide(order) != side ||
            Text(order, "position_mode") != (target.Mode == 1 ? "hedge_mode" : "one_way_mode") ||
            target.OpenType != 0 &&
                Text(order, "open_type") != (target.OpenType == 2 ? "cross" : "isolated") ||
            RequiredDecimal(order, "size") != quantity)
        {
            throw new InvalidDataException("BitMart 订单查询结果与原清仓委托不符。");
        }
        // Only state "4" is treated as final; any other state returns null so the caller can ask
        // again.
        if (Text(order, "state") != "4")
        {
            return null;
        }
        var filled = RequiredDecimal(order, "deal_size");
        // The filled count must be whole and lie between zero and the order size.
        if (filled < decimal.Zero || filled > quantity || filled != decimal.Truncate(filled))
        {
            throw new InvalidDataException("BitMart 清仓累计成交数量无效。");
        }
        return new(filled, false, false);
    }
    /// <summary>
    /// Collects one order's fills, deduplicated by trade id, and rejects any fill whose side
    /// differs from the order's.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol,
        string query,
        string orderId,
        int side,
        CancellationToken cancellationToken)
    {
        var rows = await SendAsync(
            "/contract/private/trades",
            query + "&account=futures&order_id=" + orderId,
            cancellationToken,
            true);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            if (Text(row, "symbol") != symbol ||
                Text(row, "order_id") != orderId ||
                Text(row, "account") != "futures")
            {
                continue;
            }
            var actualSide = ReadTradeSide(row);
            if (actualSide != side)
            {
                throw new InvalidDataException("BitMart 分笔成交与委托不符。");
            }
            // Sides 1 and 3 act on the long position. Realised profit is read only for closing
            // sides 2 and 3 and is zero for opening fills.
            var fill = CreateFill(
                row,
                symbol,
                side,
                side is 1 or 3 ? "多仓" : "空仓",
                side is 2 or 3
                    ? OptionalDecimal(row, "realised_profit")
                    : decimal.Zero);
            if (fills.TryGetValue(fill.TradeId, out var existingFill) && existingFill != fill)
            {
                throw new InvalidDataException("BitMart 返回了冲突的成交数据。");
            }
            fills[fill.TradeId] = fill;
        }
        return [.. fills.Values];
    }

    /// <summary>
    /// Accepts only the three known sides with a whole amount; only "both" may be negative.
    /// </summary>
    private static (string Side, decimal Amount) ReadPositionSide(JsonElement row)
    {
        var side = Text(row, "position_side");
        var amount = RequiredDecimal(row, "position_amount");
        if (side is not "both" and not "long" and not "short" ||
            amount != decimal.Truncate(amount) ||
            side != "both" && amount < decimal.Zero)
        {
            throw new InvalidDataException("BitMart 返回了无法识别的持仓。");
        }
        return (side, amount);
    }
    /// <summary>
    /// Accepts digits-only values from 1 to 4.
    /// </summary>
    private static int ReadTradeSide(JsonElement row)
    {
        if (!int.TryParse(Text(row, "side"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var side) || side < 1 || side > 4)
        {
            throw new InvalidDataException("BitMart 返回了无法识别的成交方向。");
        }
        return side;
    }
    /// <summary>
    /// Requires non-empty trade and order ids and a positive price and volume.
    /// </summary>
    private TradeFill CreateFill(
        JsonElement row,
        string symbol,
        int side,
        string direction,
        decimal? pnl)
    {
        var tradeId = Text(row, "trade_id");
        var orderId = Text(row, "order_id");
        var price = RequiredDecimal(row, "price");
        var quantity = RequiredDecimal(row, "vol");
        if (tradeId.Length == 0 || orderId.Length == 0 || price <= decimal.Zero ||
            quantity <= decimal.Zero)
        {
            throw new InvalidDataException("BitMart 返回了无法识别的分笔成交。");
        }
        var feeCurrency = Text(row, "fee_currency");
        // Paid fees are stored negated as a cost. An empty fee currency defaults to USDT, and
        // sides 1 and 2 are buys.
        return new(
            Timestamp(row, "create_time"),
            Exchange,
            symbol,
            side <= 2 ? "买" : "卖",
            direction,
            price,
            quantity,
            "张",
            OptionalDecimal(row, "paid_fees") is { } fee ? -fee : null,
            feeCurrency.Length == 0 ? "USDT" : feeCurrency,
            pnl,
            orderId,
            tradeId);
    }
    /// <summary>
    /// A null symbol queries the whole futures account.
    /// </summary>
    private static string AccountQuery(string? symbol) =>
        symbol is null ? "account=futures" : $"{SymbolQuery(symbol)}&account=futures";

    /// <summary>
    /// Sends GET without a body and POST with one. The key header is added only when keyed is set,
    /// and only POST bodies are timestamped and signed. Any HTTP failure status or a reply code
    /// other than "1000" throws; otherwise the data element is returned.
    /// </summary>
    private async Task<JsonElement> SendAsync(
        string path,
        string query,
        CancellationToken cancellationToken,
        bool keyed = false,
        string? body = null)
    {
        using var request = new HttpRequestMessage(
            body is null ? HttpMethod.Get : HttpMethod.Post,
            BaseAddress + path + (query.Length == 0 ? "" : "?" + query));
        if (keyed)
        {
            request.Headers.Add("X-BM-KEY", _key);
        }
        if (body is not null)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                .ToString(CultureInfo.InvariantCulture);
            request.Headers.Add("X-BM-TIMESTAMP", timestamp);
            request.Headers.Add("X-BM-SIGN", ComputeSignature(
                timestamp, _memo, body, _secret));
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        using var response = await _client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsByteArrayAsync(cancellationToken));
        var code = Text(document.RootElement, "code");
        if (code != "1000")
        {
            throw new InvalidDataException($"BitMart {path} 返回错误码 {code}。");
        }
        // Cloned because the document is disposed when the method returns.
        return document.RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// Hex-encoded HMAC-SHA256, lowercased, computed with the secret over timestamp, memo and body
    /// joined by '#'.
    /// </summary>
    internal static string ComputeSignature(
        string timestamp,
        string memo,
        string body,
        string secret) => Convert.ToHexString(
            HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(secret),
                Encoding.UTF8.GetBytes($"{timestamp}#{memo}#{body}")))
        .ToLowerInvariant();

    /// <summary>
    /// The symbol is inserted into queries unescaped, so it is checked against the supported pairs
    /// first.
    /// </summary>
    private static string SymbolQuery(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
        {
            throw new ArgumentException("BitMart 合约代码无效。", nameof(symbol));
        }
        return "symbol=" + symbol;
    }

    /// <summary>
    /// Reads the first entry of each level as the price and drops unparsable or non-positive ones.
    /// </summary>
    private static decimal BestPrice(JsonElement book, string side, bool bid)
    {
        var prices = book.GetProperty(side).EnumerateArray()
            .Select(level => ParseDecimal(level[0].ToString()) ?? decimal.Zero)
            .Where(price => price > decimal.Zero);
        return bid ? prices.DefaultIfEmpty().Max() : prices.DefaultIfEmpty().Min();
    }
    /// <summary>
    /// Returns the raw text of string or number fields and an empty string for anything else,
    /// including non-object rows.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";
    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent, but no thousands
    /// separators.
    /// </summary>
    private static decimal? ParseDecimal(string value) => decimal.TryParse(
        value,
        NumberStyles.Float,
        CultureInfo.InvariantCulture,
        out var parsed)
            ? parsed
            : null;
    private static decimal? OptionalDecimal(JsonElement row, string field) =>
        ParseDecimal(Text(row, field));
    /// <summary>
    /// Turns a missing or unparsable field into InvalidDataException naming the field.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement row, string field) =>
        OptionalDecimal(row, field) ??
        throw new InvalidDataException($"BitMart 缺少 {field}。");
    /// <summary>
    /// Expects unsigned Unix milliseconds; an empty or signed value makes long.Parse throw.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement row, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(
            Text(row, field),
            NumberStyles.None,
            CultureInfo.InvariantCulture));
}

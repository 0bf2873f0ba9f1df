/*
 * Wraps the exchange's USDT-margined perpetual futures REST API as a trading venue. It reads
 * equity, positions and trade history, takes a per-symbol snapshot of contract rules, top of book
 * and positions, and places IOC market orders with recovery of interrupted close orders. Every
 * request goes through SendAsync/ReadApiAsync, which build the URL, sign authenticated calls and
 * parse the JSON body. ReadTradingSnapshotAsync must run for a symbol before preflight, submission
 * or DescribeClosePosition, because those read the TradingState it stores in _rules. In clear-only
 * mode, _clearTargets remembers each closed side's open time and margin mode, so later snapshots
 * and recoveries reject a position that changed in between.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Every request uses the client. apiKey and secret are read only when a call is authenticated.
/// </summary>
internal sealed class GateTradingVenue(
    HttpClient client,
    string apiKey,
    string secret
) : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    internal const string BaseAddress = "https://api.gateio.ws";
    /// <summary>
    /// Prepended to every endpoint. The prefixed path, without host or query, is also the path that
    /// gets signed.
    /// </summary>
    private const string Prefix = "/api/v4/futures/usdt";
    /// <summary>
    /// Latest snapshot state per symbol, replaced on each ReadTradingSnapshotAsync and read by
    /// preflight, submission and DescribeClosePosition. Keys compare ordinally, so symbol case must
    /// match exactly.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingState> _rules = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by symbol and the side being closed. Holds the hedge flag, open time and margin mode
    /// of a position confirmed as a clear target. Written only in clear-only paths: submission and
    /// recovery.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), (
        bool Hedge,
        long? OpenedAtMilliseconds,
        string Margin
    )> _clearTargets = [];
    public string Exchange => "Gate";
    /// <summary>
    /// When set, only reduce-only orders pass, fees are not fetched, snapshots allow closing in
    /// batches, and positions with working orders are tolerated rather than rejected.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// "t-" plus the first 28 hex digits of a GUID gives 30 characters, exactly the shape
    /// IsValidClientOrderId accepts.
    /// </summary>
    public string NewClientOrderId() =>
        "t-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[0..28];

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        // Equity is total plus unrealised PnL. Any currency other than USDT, or a margin_mode
        // other than empty or "0", throws instead of returning null.
        var account = await SendAsync("/accounts", "", null, true, cancellationToken);
        if (
            Text(account, "currency") != "USDT"
            || Text(account, "margin_mode") is not ("" or "0")
        )
            throw new InvalidDataException("Gate 账户模式无法按经典 USDT 合约净值计算。");
        return Decimal(account, "total") + Decimal(account, "unrealised_pnl");
    }

    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol,
        CancellationToken token
    )
    {
        // The symbol is only a client-side filter. The request always lists every held position,
        // and rows for other contracts are skipped below.
        if (symbol is not null)
            ValidateSymbol(symbol);
        var positions = await SendAsync(
            "/positions",
            "holding=true",
            null,
            true,
            token
        );
        List<VenueContractPosition> values = [];
        foreach (var element in positions.EnumerateArray())
        {
            var contract = Text(element, "contract");
            if (symbol is not null && contract != symbol)
                continue;
            var size = Decimal(element, "size");
            if (size == 0)
                continue;
            ValidateSymbol(contract);
            // In single mode the side comes from the sign of size, for example -5 becomes a short
            // of 5. In dual modes the side comes from the mode itself.
            var isLong = Text(element, "mode") switch
            {
                "single" => size > 0,
                "dual_long" => true,
                "dual_short" => false,
                _ => throw new InvalidDataException("Gate 返回了无法识别的持仓方向。"),
            };
            // Unrecognised margin modes give a null label instead of failing.
            var margin = Text(element, "pos_margin_mode") switch
            {
                "isolated" => "逐仓",
                "cross" => "全仓",
                _ => null,
            };
            values.Add(
                new VenueContractPosition(
                    contract,
                    new VenuePositionDisplay(
                        isLong,
                        Math.Abs(size),
                        "张",
                        ParseDecimal(Text(element, "entry_price")),
                        ParseDecimal(Text(element, "unrealised_pnl")),
                        "USDT",
                        margin
                    )
                )
            );
        }
        return [.. values];
    }

    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token
    )
    {
        if (symbol is not null)
            ValidateSymbol(symbol);
        HashSet<(string Symbol, string TradeId)> seen = [];
        List<TradeFill> fills = [];
        // The trailing "&" lets the from= parameter follow directly when a contract filter is
        // present.
        var contractQuery = symbol is null ? "" : "contract=" + symbol + "&";
        // The request window is widened to whole seconds. from is truncated, and to is rounded up
        // when it has a fraction, so 1000.4 s requests up to 1001 s. Exact bounds are applied per
        // row below.
        var fromSeconds = from.ToUnixTimeSeconds();
        var toSeconds = to.ToUnixTimeSeconds();
        if (DateTimeOffset.FromUnixTimeSeconds(toSeconds) < to)
            ++toSeconds;
        // Offset paging in pages of 100, continuing until a short page arrives.
        var offset = 0;
        while (true)
        {
            var query = FormattableString.Invariant(
                $"{contractQuery}from={fromSeconds}&to={toSeconds}&limit={100}&offset={offset}"
            );
            JsonElement rows;
            try
            {
                rows = await SendAsync("/my_trades_timerange", query, null, true, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only the caller's own cancellation stops paging, and fills collected so far are
                // still returned. Other cancellations, such as HTTP timeouts, propagate.
                break;
            }
            // Remembers how many trades were known before this page, to detect a full page that
            // adds nothing new.
            var start = seen.Count;
            foreach (var row in rows.EnumerateArray())
            {
                var contract = Text(row, "contract");
                var tradeId = Text(row, "trade_id");
                var orderId = Text(row, "order_id");
                ValidateSymbol(contract);
                // A trade missing its trade or order id, or one for another contract while
                // filtering, fails the whole read rather than being skipped.
                if (
                    tradeId.Length == 0
                    || orderId.Length == 0
                    || (symbol is not null && contract != symbol)
                )
                    throw new InvalidDataException("Gate 返回了未关联订单或品种不符的成交。");
                // Duplicates across overlapping pages are dropped before the time filter, so each
                // trade id counts once.
                if (!seen.Add((contract, tradeId)))
                    continue;
                var time = UnixSeconds(row, "create_time");
                if (time < from || time > to)
                    continue;
                var quantity = Decimal(row, "size");
                var price = Decimal(row, "price");
                if (quantity == 0 || price <= 0)
                    throw new InvalidDataException("Gate 成交数量或价格无效。");
                var close = ParseDecimal(Text(row, "close_size"));
                var isBuy = quantity > 0;
                // close_size 0 marks an opening fill, labelled by its own side. close_size with
                // the same sign and at least the fill's size marks a closing fill, labelled by the
                // opposite side: size -3 with close_size -3 is a sell closing a long. A partial or
                // missing close_size gets the one-way label.
                var position =
                    close is 0
                        ? isBuy ? "多仓" : "空仓"
                        : close is { } value && Math.Sign(value) == Math.Sign(quantity)
                            && Math.Abs(value) >= Math.Abs(quantity)
                            ? isBuy ? "空仓" : "多仓"
                            : "单向";
                var tradeFee = ReadUsdtTradeFee(row);
                fills.Add(new TradeFill(
                    time,
                    Exchange,
                    contract,
                    isBuy ? "买" : "卖",
                    position,
                    price,
                    Math.Abs(quantity),
                    "张",
                    tradeFee,
                    tradeFee is null ? "" : "USDT",
                    close is 0 ? 0 : null,
                    orderId,
                    tradeId
                ));
            }
            if (rows.GetArrayLength() < 100)
                break;
            // A full page that added no new trade ids throws, so paging cannot loop forever on
            // repeated data.
            if (seen.Count == start)
                throw new InvalidDataException("Gate 成交分页没有返回新记录。");
            offset += 100;
        }
        // History is returned newest first.
        return [.. fills.OrderByDescending(fill => fill.Time)];
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol,
        CancellationToken cancellationToken
    )
    {
        ValidateSymbol(symbol);
        // The contract and fee requests start without being awaited. The position request has to
        // wait for the mode because its endpoint depends on the hedge flag.
        var contract = SendAsync("/contracts/" + symbol, "", null, false, cancellationToken);
        var fee = AccountClearOnly
            ? null
            : SendAsync("/fee", "contract=" + symbol, null, true, cancellationToken);
        var hedge = await ReadModeAsync(cancellationToken);
        var positions = ReadPositionsAsync(
            symbol,
            hedge,
            cancellationToken
        );
        // WhenAll makes a fault in any of the concurrent requests surface before .Result is read
        // below.
        if (fee is null)
            await Task.WhenAll(contract, positions);
        else
            await Task.WhenAll(contract, fee, positions);
        var info = contract.Result;
        // Only a USDT-settled ("direct") contract that is trading, not delisting and not
        // pre-market, is accepted.
        if (
            Text(info, "name") != symbol
            || Text(info, "type") != "direct"
            || Text(info, "status") != "trading"
            || IsTrue(info, "in_delisting")
            || IsTrue(info, "is_pre_market")
        )
            throw new InvalidDataException("Gate 品种不是交易中的线性 USDT 永续。");
        var minimum = Decimal(info, "order_size_min");
        // The size cap is order_size_max, lowered to market_order_size_max when that value is
        // positive. For example, 1,000,000 and 50,000 give 50,000, while a missing or zero market
        // cap leaves 1,000,000.
        var maximum = ParseDecimal(Text(info, "market_order_size_max")) ?? 0m;
        var ordinaryMaximum = Decimal(info, "order_size_max");
        if (maximum > 0)
            ordinaryMaximum = Math.Min(ordinaryMaximum, maximum);
        // symbol[..^5] drops the "_USDT" suffix that ValidateSymbol guarantees. The first
        // QuantityRule value is the minimum size when decimal sizes are enabled, and 1 otherwise.
        var rule = new PerpetualQuantityRule(
            symbol[..^5],
            Decimal(info, "quanto_multiplier"),
            new QuantityRule(
                IsTrue(info, "enable_decimal") ? minimum : 1m,
                minimum,
                ordinaryMaximum
            ),
            0m
        );
        if (!rule.IsValid)
            throw new InvalidDataException("Gate 数量规则无效。");
        // In clear-only mode no fee is fetched, so the taker fee is reported as 0.
        var takerFee = fee is null ? 0m : Decimal(fee.Result.GetProperty(symbol), "taker_fee");
        // ReadApiAsync is called directly here because only order-book responses carry the clock
        // offset.
        var (order, offset) = await ReadApiAsync(
            "/order_book",
            "contract=" + symbol + "&limit=1",
            null,
            false,
            cancellationToken
        );
        // With limit=1 each side holds at most one level. An empty side makes the indexer below
        // throw.
        var bids = order.GetProperty("bids");
        var asks = order.GetProperty("asks");
        var book = new PositionBook(
            Decimal(bids[0], "p"),
            Decimal(asks[0], "p")
        );
        // The book's update time is shifted by the measured offset between the exchange clock and
        // the local clock.
        var timestamp = UnixSeconds(order, "update") - offset;
        var (longPosition, shortPosition) = positions.Result;
        // In clear-only mode, each side that has a remembered clear target must still match its
        // hedge flag, open time and margin mode.
        if (AccountClearOnly)
        {
            Apply(true, longPosition);
            Apply(false, shortPosition);
        }
        // Overwrites any earlier state for the symbol. Later preflight and submission compare
        // against this.
        _rules[symbol] = new TradingState(hedge, rule, longPosition, shortPosition);
        return new PerpetualTradingSnapshot(
            rule,
            book,
            timestamp,
            takerFee,
            longPosition?.Units ?? 0,
            shortPosition?.Units ?? 0,
            null,
            !AccountClearOnly,
            true
        )
        {
            AllowsCloseInBatches = AccountClearOnly,
        };

        // A side with no position, or with no remembered target, passes. Only a surviving but
        // altered position throws.
        void Apply(bool isLong, OpenPosition? position)
        {
            if (
                position is not null
                && _clearTargets.TryGetValue((symbol, isLong), out var expected)
                && expected != (hedge, position.OpenedAtMilliseconds, position.Margin)
            )
                throw new InvalidDataException(
                    "Gate 仓位开仓时间或保证金模式已变化，请核对当前持仓。"
                );
        }
    }

    public Task PreflightMarketAsync(
        string symbol,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        CancellationToken token
    )
    {
        // No network call is made here. The check runs entirely against the last snapshot.
        token.ThrowIfCancellationRequested();
        // In clear-only mode, a buy must close the stored short and a sell the stored long. That
        // position must have no working order and hold at least orderUnits. Outside clear-only
        // mode nothing is checked.
        if (
            AccountClearOnly
            && (
                !reduceOnly
                || !_rules.TryGetValue(symbol, out var state)
                || (isBuy ? state.Short : state.Long) is not { } target
                || target.WorkingOrder
                || orderUnits > target.Units
            )
        )
            throw new InvalidOperationException("Gate 清仓方向有未结委托或可平数量不足。");
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol,
        string clientOrderId,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        decimal referencePrice,
        CancellationToken cancellationToken
    )
    {
        ValidateSymbol(symbol);
        // Everything checked here happens before any request, so ClearOrderNotSubmittedException
        // tells the caller that no order exists.
        if (
            (AccountClearOnly && !reduceOnly)
            || referencePrice <= 0
            || !IsValidClientOrderId(clientOrderId)
            || !_rules.TryGetValue(symbol, out var expected)
            || !expected.Rule.OrderUnits.Accepts(orderUnits)
        )
            throw new ClearOrderNotSubmittedException(
                "Gate 委托参数或持仓模式尚未确认，本笔未发单。"
            );
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken, async () =>
        {
            // The mode is re-read from the exchange, and a switch since the snapshot aborts before
            // sending.
            if (await ReadModeAsync(cancellationToken) != expected.Hedge)
                throw new InvalidOperationException("Gate 持仓模式已变化。");
            if (reduceOnly)
            {
                var (long_, short_) = await ReadPositionsAsync(
                    symbol,
                    expected.Hedge,
                    cancellationToken
                );
                var target = isBuy ? short_ : long_;
                var expectedTarget = isBuy ? expected.Short : expected.Long;
                // In clear-only mode the position must equal the snapshot record exactly and may
                // be partly closed. Otherwise the order must close the whole position.
                if (
                    target is null
                    || AccountClearOnly && (target != expectedTarget || target.WorkingOrder || orderUnits > target.Units)
                    || !AccountClearOnly && orderUnits != target.Units
                )
                    throw new InvalidOperationException("Gate 可减仓数量已变化。");
                // The entry is stored under the side being closed, which is the long side for a
                // sell, for use by later snapshots and recovery.
                if (AccountClearOnly)
                    _clearTargets[(symbol, !isBuy)] = (expected.Hedge, target.OpenedAtMilliseconds, target.Margin);
            }
        });
        var body = JsonSerializer.Serialize(
            new
            {
                contract = symbol,
                size = QuantityRule.Format(isBuy ? orderUnits : -orderUnits),
                price = "0",
                tif = "ioc",
                text = clientOrderId,
                reduce_only = reduceOnly,
                price_protection = "0.005",
            }
        );
        // Both the wall-clock time and the stopwatch are started just before sending, so the
        // receipt carries submission time and round-trip latency.
        var submitted = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var order = await SendAsync("/orders", "", body, true, cancellationToken);
        var orderId = Text(order, "id");
        // The response must echo the contract and client id, and must carry an exchange id, before
        // a receipt is issued.
        if (
            orderId.Length == 0
            || Text(order, "contract") != symbol
            || Text(order, "text") != clientOrderId
        )
            throw new InvalidDataException("Gate 返回了不匹配的委托或未返回订单编号。");
        return new OrderReceipt(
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
            token => ReadFillsAsync(symbol, orderId, isBuy, reduceOnly, token)
        )
        { ReadFinalCloseOrder = reduceOnly
            ? token => ReadFinalCloseOrderAsync(symbol, orderId, clientOrderId, isBuy, orderUnits, token)
        : null };
    }

    private async Task<FinalCloseOrder?> ReadFinalCloseOrderAsync(
        string symbol,
        string orderId,
        string clientId,
        bool buy,
        decimal quantity,
        CancellationToken token
    )
    {
        // The lookup uses the exchange order id, escaped for the path, and the result is checked
        // by ParseFinalCloseOrder.
        var order = await SendAsync(
            "/orders/" + Uri.EscapeDataString(orderId),
            "",
            null,
            true,
            token
        );
        return ParseFinalCloseOrder(order, symbol, orderId, clientId, buy, quantity);
    }

    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        // Requires clear-only mode and a snapshot that holds a position on the requested side.
        if (
            !AccountClearOnly
            || !_rules.TryGetValue(symbol, out var state)
            || (isLong ? state.Long : state.Short) is not { } target
        )
            throw new InvalidOperationException("Gate 尚未确认清仓目标。");
        return target.Describe(state.Hedge);
    }

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token
    )
    {
        ClosePositionBefore target;
        // Returns null without any request when the attempt is not a clear-only close from this
        // venue, has a malformed client id or an unsupported recorded mode, or asks for more units
        // than were recorded. The last condition also assigns target.
        if (
            !AccountClearOnly
            || attempt.Exchange != Exchange
            || !IsValidClientOrderId(attempt.ClientOrderId)
            || attempt.PositionBeforeClose is not { Mode: 0 or 1 } target_
            || attempt.OrderUnits <= 0
            || attempt.OrderUnits > (target = target_).Units
        )
            return null;
        ValidateSymbol(attempt.Symbol);
        // The order is looked up by exchange id when known, and otherwise by client id.
        var query = attempt.ExchangeOrderId ?? attempt.ClientOrderId;
        var order = await SendAsync(
            "/orders/" + Uri.EscapeDataString(query),
            "",
            null,
            true,
            token
        );
        var orderId = Text(order, "id");
        // The exchange id must be all ASCII digits, and must equal any id recorded earlier.
        if (
            orderId.Length == 0
            || orderId.Any(character => !char.IsAsciiDigit(character))
            || attempt.ExchangeOrderId is not null && attempt.ExchangeOrderId != orderId
        )
            throw new InvalidDataException("Gate 返回的交易所单号不符。");
        // Closing a long is a sell, so buy is !isLong.
        var final = ParseFinalCloseOrder(
            order,
            attempt.Symbol,
            orderId,
            attempt.ClientOrderId,
            !isLong,
            attempt.OrderUnits
        );
        // Null means the order has not reached a terminal state, so there is nothing to recover
        // yet.
        if (final is null)
            return null;
        var hedge = await ReadModeAsync(token);
        // Recorded Mode 1 means hedge mode, and it must still hold.
        if (hedge != (target.Mode == 1))
            throw new InvalidDataException("Gate 持仓模式已变化。");
        var (longPosition, shortPosition) = await ReadPositionsAsync(
            attempt.Symbol,
            hedge,
            token
        );
        var current = isLong ? longPosition : shortPosition;
        // Example: a recorded 10 units with 4 filled leaves 6. The live position must then
        // describe as the recorded one with Units 6, have a known open time and no working order.
        // When nothing remains, the position must be gone.
        var remaining = target.Units - final.FilledUnits;
        if (
            remaining == 0
                ? current is not null
                : target is not { OpenedAtMilliseconds: > 0 } || current is not { WorkingOrder: false }
                    || current.Describe(hedge) != target with { Units = remaining }
        )
            throw new InvalidDataException(
                "Gate 原委托已终结，无法确认当前仓位与原委托的余量一致。"
            );
        // The surviving position becomes the remembered target for the next snapshot and retries.
        if (current is not null)
            _clearTargets[(attempt.Symbol, isLong)] = (
                hedge,
                current.OpenedAtMilliseconds,
                current.Margin
            );
        return (orderId, remaining);
    }

    /// <summary>
    /// Accepts exactly the shape NewClientOrderId produces: "t-" followed by 28 hex digits.
    /// </summary>
    private static bool IsValidClientOrderId(string id) =>
        id.Length == 30
        && id.StartsWith("t-", StringComparison.Ordinal)
        && id[2..].All(char.IsAsciiHexDigit);
    private static FinalCloseOrder? ParseFinalCloseOrder(
        JsonElement order,
        string symbol,
        string orderId,
        string clientId,
        bool buy,
        decimal quantity
    )
    {
        // Any mismatch with the order that was sent throws: id, contract, client text, signed
        // size, reduce-only, zero price or IOC.
        if (
            Text(order, "id") != orderId
            || Text(order, "contract") != symbol
            || Text(order, "text") != clientId
            || Decimal(order, "size") != (buy ? quantity : -quantity)
            || !IsTrue(order, "is_reduce_only")
            || Decimal(order, "price") != 0
            || Text(order, "tif") != "ioc"
        )
            throw new InvalidDataException("Gate 订单查询结果与清仓委托不符。");
        var finish = Text(order, "finish_as");
        // Returns null unless the order finished as filled, ioc or cancelled.
        if (
            Text(order, "status") != "finished"
            || finish is not ("filled" or "ioc" or "cancelled")
        )
            return null;
        var signedLeft = Decimal(order, "left");
        var left = signedLeft;
        // A buy must not report a negative remainder. For either side, the remainder cannot exceed
        // the order, and it is zero exactly when finish_as is "filled".
        if (
            (buy && left < 0)
            || Math.Abs(left) > quantity
            || (left == 0) != (finish == "filled")
        )
            throw new InvalidDataException("Gate 订单终态与剩余数量不符。");
        // Filled units are the order minus the remainder: 10 with left -3 gives 7. The flag is
        // true only when the order ended as "ioc".
        return new FinalCloseOrder(quantity - Math.Abs(left), finish == "ioc", false);
    }

    private async Task<bool> ReadModeAsync(CancellationToken cancellationToken)
    {
        JsonElement account = await SendAsync(
            "/accounts",
            "",
            null,
            true,
            cancellationToken
        );
        if (Text(account, "currency") != "USDT")
            throw new InvalidDataException("Gate 返回的结算币种不是 USDT。");
        var mode = Text(account, "position_mode");
        // Returns true for hedge (dual) mode. An empty position_mode falls back to a boolean
        // in_dual_mode, and "dual_plus" is refused.
        return mode switch
        {
            "single" => false,
            "dual" => true,
            "" when account.TryGetProperty("in_dual_mode", out var legacy)
                && legacy.ValueKind is JsonValueKind.True or JsonValueKind.False => legacy.GetBoolean(),
            "dual_plus" => throw new InvalidOperationException(
                "Gate 拆分仓位模式需要单独指定保证金仓位，当前无法下单。"
            ),
            _ => throw new InvalidDataException("Gate 返回未知的持仓模式。"),
        };
    }

    private async Task<(OpenPosition? Long, OpenPosition? Short)> ReadPositionsAsync(
        string symbol,
        bool hedge,
        CancellationToken cancellationToken
    )
    {
        // In hedge mode the exchange returns an array of per-side rows, and otherwise a single
        // object.
        var endpoint = (hedge ? "/dual_comp/positions/" : "/positions/") + symbol;
        var body = await SendAsync(
            endpoint,
            "",
            null,
            true,
            cancellationToken,
            true
        );
        // POSITION_NOT_FOUND yields an undefined element, which means no position on either side.
        if (body.ValueKind == JsonValueKind.Undefined)
            return default;
        JsonElement[] rows = hedge ? [.. body.EnumerateArray()] : [body];
        var positions = new Dictionary<bool, OpenPosition>();
        foreach (var row in rows)
        {
            var mode = Text(row, "mode");
            var contract = Text(row, "contract");
            var size = Decimal(row, "size");
            // A working order is either a close_order object or a positive pending_orders count.
            var hasOrder =
                row.TryGetProperty("close_order", out var order)
                    && order.ValueKind == JsonValueKind.Object
                || ParseDecimal(Text(row, "pending_orders")) is > 0;
            // Outside clear-only mode, a position with any working order throws. In clear-only
            // mode it is kept and flagged instead.
            if (
                contract != symbol
                || (hedge ? mode is not ("dual_long" or "dual_short") : mode != "single")
                || !AccountClearOnly && hasOrder
            )
                throw new InvalidDataException("Gate 持仓与当前合约或模式不符，或已有未结委托。");
            if (size == 0)
                continue;
            var isLong = mode == "dual_long" || mode == "single" && size > 0;
            // open_time is whole seconds. The upper bound is long.MaxValue / 1000, so multiplying
            // by 1,000 cannot overflow: "1700000000" becomes 1,700,000,000,000 ms. A missing,
            // non-positive or unparsable value gives null.
            var millis = long.TryParse(
                Text(row, "open_time"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var seconds
            ) && seconds is > 0 and <= 9_223_372_036_854_775
                ? seconds * 1_000
                : (long?)null;
            // Two rows for the same side throw, so each side maps to at most one position.
            if (
                !positions.TryAdd(
                    isLong,
                    new OpenPosition(
                        Math.Abs(size),
                        hasOrder,
                        millis,
                        Text(row, "pos_margin_mode")
                    )
                )
            )
                throw new InvalidDataException("Gate 返回了无法唯一识别的持仓。");
        }
        return (
            positions.GetValueOrDefault(true),
            positions.GetValueOrDefault(false)
        );
    }

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol,
        string orderId,
        bool isBuy,
        bool closing,
        CancellationToken cancellationToken
    )
    {
        // Keyed by trade id, with ordinal comparison.
        Dictionary<string, TradeFill> fills = new(StringComparer.Ordinal);
        var offset = 0;
        while (true)
        {
            var query = FormattableString.Invariant(
                $"contract={symbol}&order={Uri.EscapeDataString(orderId)}&limit={100}&offset={offset}"
            );
            var rows = await SendAsync(
                "/my_trades",
                query,
                null,
                true,
                cancellationToken
            );
            var start = fills.Count;
            foreach (var row in rows.EnumerateArray())
            {
                // Rows for a different contract or order are skipped rather than failing.
                if (
                    Text(row, "contract") != symbol
                    || Text(row, "order_id") != orderId
                )
                    continue;
                var signedQuantity = Decimal(row, "size");
                var quantity = signedQuantity;
                var price = Decimal(row, "price");
                var id = Text(row, "id");
                // Every fill must have an id, a nonzero size whose sign matches the order side,
                // and a positive price.
                if (
                    id.Length == 0
                    || quantity == 0
                    || quantity > 0 != isBuy
                    || price <= 0
                )
                    throw new InvalidDataException("Gate 成交方向、价格或编号无效。");
                var tradeFee = ReadUsdtTradeFee(row);
                TradeFill.AddUnique(fills, new TradeFill(
                        UnixSeconds(row, "create_time"),
                        Exchange,
                        symbol,
                        isBuy ? "买" : "卖",
                        isBuy != closing ? "多仓" : "空仓",
                        price,
                        Math.Abs(quantity),
                        "张",
                        tradeFee,
                        tradeFee is null ? "" : "USDT",
                        closing ? null : 0,
                        orderId,
                        id
                    ));
            }
            if (rows.GetArrayLength() < 100)
                break;
            // A full page with no new trades throws, which ends otherwise endless paging.
            if (fills.Count == start)
                throw new InvalidDataException("Gate 成交分页没有返回新记录。");
            offset += 100;
        }
        // Order fills are returned oldest first, unlike the trade history.
        return [.. fills.Values.OrderBy(fill => fill.Time)];
    }

    private static decimal? ReadUsdtTradeFee(JsonElement row) =>
        ParseDecimal(Text(row, "point_fee")) is not (null or 0)
            ? null
            : ParseDecimal(Text(row, "fee")) is { } settled ? -settled : null;

    /// <summary>
    /// Same as ReadApiAsync but drops the clock offset.
    /// </summary>
    private async Task<JsonElement> SendAsync(
        string endpoint,
        string query,
        string? body,
        bool authenticated,
        CancellationToken cancellationToken,
        bool allowMissingPosition = false
    ) =>
        (
            await ReadApiAsync(
                endpoint,
                query,
                body,
                authenticated,
                cancellationToken,
                allowMissingPosition
            )
        ).Item1;

    private async Task<(JsonElement Body, TimeSpan Offset)> ReadApiAsync(
        string endpoint,
        string query,
        string? body,
        bool authenticated,
        CancellationToken cancellationToken,
        bool allowMissingPosition = false
    )
    {
        var path = Prefix + endpoint;
        using var request = new HttpRequestMessage(
            body is null ? HttpMethod.Get : HttpMethod.Post,
            BaseAddress + path + (query.Length == 0 ? "" : "?" + query)
        );
        // Sent on every request, signed or not.
        request.Headers.Add("X-Gate-Size-Decimal", "1");
        if (body is not null)
            request.Content = new StringContent(
                body,
                Encoding.UTF8,
                "application/json"
            );
        if (authenticated)
        {
            // The signed payload joins the method, prefixed path, raw query, lowercase hex SHA-512
            // of the body (of "" for GET) and a Unix-seconds timestamp with newlines. The query
            // must be byte-identical to the one in the URL.
            var timestamp = DateTimeOffset
                .UtcNow.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            var bodyHash = Convert.ToHexString(
                    SHA512.HashData(Encoding.UTF8.GetBytes(body ?? ""))
                )
                .ToLowerInvariant();
            var payload = string.Join(
                "\n",
                request.Method.Method,
                path,
                query,
                bodyHash,
                timestamp
            );
            var signature = HMACSHA512.HashData(
                Encoding.UTF8.GetBytes(secret),
                Encoding.UTF8.GetBytes(payload)
            );
            request.Headers.Add("KEY", apiKey);
            request.Headers.Add("Timestamp", timestamp);
            request.Headers.Add(
                "SIGN",
                Convert.ToHexString(signature).ToLowerInvariant()
            );
        }
        // Order-book requests ask for no cache, and a response with a positive Age header is
        // rejected below.
        var orderBook = endpoint == "/order_book";
        if (orderBook)
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
        // sent and received bracket the call so MarketExchangeClock can estimate the offset from
        // the Date header.
        var sent = DateTimeOffset.UtcNow;
        using var response = await client.SendAsync(request, cancellationToken);
        var received = DateTimeOffset.UtcNow;
        // The body is parsed before the status check so an error label can be read. A non-JSON
        // body throws here.
        using var document = JsonDocument.Parse(
            await response.Content.ReadAsStringAsync(cancellationToken)
        );
        if (!response.IsSuccessStatusCode)
        {
            var label = Text(document.RootElement, "label");
            // Only callers that opt in get a missing position back as a default, undefined
            // element. Every other failure throws with the status and label.
            if (allowMissingPosition && label == "POSITION_NOT_FOUND")
                return default;
            throw new InvalidOperationException(
                $"Gate {endpoint} 返回 HTTP {(int)response.StatusCode} {label}。"
            );
        }
        if (orderBook && response.Headers.Age is { } age && age > TimeSpan.Zero)
            throw new InvalidDataException("Gate 接口返回了缓存盘口。");
        return (
            document.RootElement.Clone(),
            orderBook
                ? MarketExchangeClock.Offset(response.Headers.Date, sent, received)
                : TimeSpan.Zero
        );
    }

    private static void ValidateSymbol(string symbol)
    {
        // "BTC_USDT" passes. "_USDT" is too short, and "BTC-X_USDT" fails because of the hyphen.
        if (
            symbol.Length <= 5
            || !symbol.EndsWith("_USDT", StringComparison.Ordinal)
            || symbol[..^5].Any(character => !char.IsAsciiLetterOrDigit(character))
        )
            throw new ArgumentException("请输入 Gate USDT 永续合约代码，例如 BTC_USDT。", nameof(symbol));
    }

    /// <summary>
    /// Only a JSON true counts. The string "true" does not.
    /// </summary>
    private static bool IsTrue(JsonElement element, string field) =>
        element.TryGetProperty(field, out var value)
        && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Gives "" for a non-object element or a missing field. Numbers come back as their raw JSON
    /// text.
    /// </summary>
    private static string Text(JsonElement element, string field) =>
        element.ValueKind != JsonValueKind.Object
        || !element.TryGetProperty(field, out var value)
            ? ""
            : value.ToString();

    /// <summary>
    /// Fractional seconds keep millisecond precision: 1700000000.123 becomes ...123 ms.
    /// </summary>
    private static DateTimeOffset UnixSeconds(JsonElement element, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            decimal.ToInt64(Decimal(element, field) * 1_000)
        );

    /// <summary>
    /// Throws when the field is missing or not numeric, so required numbers never default to zero.
    /// </summary>
    private static decimal Decimal(JsonElement element, string field) =>
        ParseDecimal(Text(element, field))
        ?? throw new InvalidDataException("Gate 数值字段 " + field + " 缺失。");

    /// <summary>
    /// Float style allows a sign, a decimal point and an exponent, but not thousands separators.
    /// Empty text gives null.
    /// </summary>
    private static decimal? ParseDecimal(string text) =>
        decimal.TryParse(
            text,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value
        )
            ? value
            : null;

    private sealed record OpenPosition(
        decimal Units,
        bool WorkingOrder,
        long? OpenedAtMilliseconds,
        string Margin
    )
    {
        /// <summary>
        /// Margin "isolated" maps to 1, "cross" to 2 and anything else to 0. Hedge maps to mode 1.
        /// Record equality on the result is what recovery compares.
        /// </summary>
        internal ClosePositionBefore Describe(bool hedge) => new(
            0,
            Margin is "isolated" ? 1 : Margin is "cross" ? 2 : 0,
            hedge ? 1 : 0,
            Units,
            OpenedAtMilliseconds,
            null,
            null,
            null,
            null,
            null
        );
    }

    /// <summary>
    /// What a snapshot confirmed for a symbol: hedge flag, quantity rule, and each side's position
    /// or null.
    /// </summary>
    private sealed record TradingState(
        bool Hedge,
        PerpetualQuantityRule Rule,
        OpenPosition? Long,
        OpenPosition? Short
    );
}

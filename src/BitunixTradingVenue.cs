/*
 * Wraps a futures exchange's signed REST API for USDT perpetual contracts. It reads account
 * equity, position displays, trading snapshots and trade history, and it submits market orders.
 * ReadTradingSnapshotAsync caches each symbol's positions, quantity rule and tradability in
 * _states, and PreflightMarketAsync and SubmitMarketAsync depend on that cache, so a snapshot must
 * be read for a symbol before it is ordered. In account-clear mode, submissions are spaced out
 * through _lastClearSubmission and re-checked against freshly read positions. The checked target
 * is recorded in _clearTargets, so later snapshots and RecoverClearAsync can confirm the
 * position's identity. Every HTTP call goes through SendAsync, which signs the request and returns
 * the response's data element.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>Bitunix USDT 永续客户端。报价币与手续费均为 USDT；合约数量是币数，只提交市价单。</summary>
internal sealed class BitunixTradingVenue(HttpClient client, string key, string secret) :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    internal const string Name = "Bitunix";
    internal const string BaseAddress = "https://fapi.bitunix.com/api/v1/futures";
    internal const string PairsPath = "/market/trading_pairs";
    /// <summary>
    /// Per-symbol cache written only by ReadTradingSnapshotAsync, with ordinal keys. Each new
    /// snapshot replaces the previous entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingState> _states =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Position descriptions keyed by symbol and side. They are recorded when a clear order is
    /// verified or recovered, and ConfirmClearTarget reads them. This is a plain Dictionary, unlike
    /// _states.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), ClosePositionBefore> _clearTargets = [];
    /// <summary>
    /// Stopwatch timestamp of the last clear-mode submission. Zero means nothing has been sent yet,
    /// and then the spacing wait is skipped.
    /// </summary>
    private long _lastClearSubmission;

    public string Exchange => Name;
    /// <summary>
    /// When set, snapshots forbid opening and allow closing in batches. Orders must then be
    /// reduce-only and must match the cached position.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>账户 USDT 权益。</summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var assets = await SendAsync(
            "/account",
            token,
            signed: true,
            parameters: [("marginCoin", "USDT")]);
        // SingleOrDefault throws if more than one USDT row exists. If there is none, the default
        // element makes Text return "", so each Number is null.
        var usdt = assets.EnumerateArray().SingleOrDefault(item => Text(item, "marginCoin") == "USDT");
        // Lifted decimal addition makes the whole equity null if any one of the five fields is
        // missing or cannot be parsed.
        return Number(usdt, "available") + Number(usdt, "frozen") + Number(usdt, "margin") +
               Number(usdt, "crossUnrealizedPNL") + Number(usdt, "isolationUnrealizedPNL");
    }

    /// <summary>读取持仓的展示信息。</summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol,
        CancellationToken token)
    {
        // The symbol is validated only when a filter is given; null reads every symbol.
        if (symbol != null) Validate(symbol);
        var positions = await ReadPendingPositionsAsync(symbol, token);
        var displays = new Dictionary<(string Symbol, bool IsLong), VenueContractPosition>();
        foreach (var row in positions.EnumerateArray())
        {
            var currentSymbol = Text(row, "symbol");
            var side = Text(row, "side");
            // Rows for unsupported symbols, or for other symbols when filtering, are skipped
            // before any checks. Malformed rows of those symbols therefore never throw.
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, currentSymbol)) ||
                (symbol != null && symbol != currentSymbol)) continue;
            var units = Amount(row, "qty");
            if (units <= 0 || side is not ("LONG" or "SHORT") ||
                Text(row, "positionId").Length == 0) throw new InvalidDataException("Bitunix 返回了无法识别的持仓。");
            var isLong = side == "LONG";
            // An unknown margin mode gives a null label instead of failing.
            var margin = Text(row, "marginMode") switch
            {
                "CROSS" => "全仓",
                "ISOLATION" => "逐仓",
                _ => null
            };
            var display = new VenueContractPosition(
                currentSymbol,
                new VenuePositionDisplay(
                    isLong,
                    units,
                    "币",
                    Number(row, "avgOpenPrice"),
                    Number(row, "unrealizedPNL"),
                    "USDT",
                    margin));
            // Only one display is allowed per symbol and side. A second row for the same pair
            // throws.
            if (!displays.TryAdd((currentSymbol, isLong), display))
                throw new InvalidDataException("Bitunix 返回了重复的持仓方向。");
        }
        return [.. displays.Values];
    }

    /// <summary>
    /// The symbol parameter is omitted when null, so the exchange returns pending positions for all
    /// symbols. Sub-accounts are always excluded.
    /// </summary>
    private Task<JsonElement> ReadPendingPositionsAsync(
        string? symbol,
        CancellationToken token) => SendAsync(
        "/position/get_pending_positions",
        token,
        signed: true,
        parameters: symbol == null
            ? [("includeSubAccounts", "false")]
            : [("symbol", symbol), ("includeSubAccounts", "false")]);

    /// <summary>读取资格、数量规则、盘口和合约两侧持仓。</summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol,
        CancellationToken token)
    {
        Validate(symbol);
        // All four requests start before any await, so they run concurrently. depthTime is taken
        // just before the depth request, to timestamp the book.
        var pairsTask = SendAsync(PairsPath, token, parameters: [("symbols", symbol)]);
        var depthTime = DateTimeOffset.UtcNow;
        var depthTask = SendAsync(
            "/market/depth",
            token,
            parameters: [("symbol", symbol), ("limit", "5")]);
        var positionModeTask = SendAsync("/account/position_mode", token, signed: true);
        var pendingTask = ReadPendingPositionsAsync(symbol, token);
        // WhenAll surfaces a failure from any request before results are used. The awaits that
        // follow complete immediately.
        await Task.WhenAll(pairsTask, depthTask, positionModeTask, pendingTask);
        var pairs = await pairsTask;
        // Single throws if the response holds no row, or more than one row, for this symbol.
        var pair = pairs.EnumerateArray().Single(item => Text(item, "symbol") == symbol);
        if (Text(pair, "quote") != "USDT") throw new InvalidDataException("Bitunix 合约结算币种不符。");
        // NumberStyles.None rejects a sign, so a negative precision fails. Precision above 28 is
        // rejected because decimal holds at most 28 fractional digits.
        if (!int.TryParse(
                Text(pair, "basePrecision"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var quantityDecimals) || quantityDecimals > 28)
            throw new InvalidDataException("Bitunix 币数精度无效。");
        var step = 1m;
        // The step is 10 to the minus precision: 3 decimals give 0.001, and 0 decimals give 1.
        for (var i = 0; i < quantityDecimals; i++) step /= 10;
        // The contract size is 1 because quantities are counted in coins.
        var rule = new PerpetualQuantityRule(
            Text(pair, "base"),
            1,
            new QuantityRule(step, Amount(pair, "minTradeVolume"), Amount(pair, "maxMarketOrderVolume")),
            0m);
        var positions = ReadPositions(
            await pendingTask,
            symbol,
            Text(await positionModeTask, "positionMode"));
        var tradable = IsTradable(pair);
        // Each side is checked against the target recorded by an earlier clear submission. This
        // runs before _states is updated, so a changed position is never cached.
        if (AccountClearOnly)
        {
            ConfirmClearTarget(symbol, positions, true);
            ConfirmClearTarget(symbol, positions, false);
        }
        // Opening is disabled in clear mode. The taker fee is a fixed estimate, not an
        // account-specific rate.
        var snapshot = new PerpetualTradingSnapshot(
            rule,
            new PositionBook(BestPrice(await depthTask, "bids", true),
                             BestPrice(await depthTask, "asks", false)),
            depthTime,
            StandardTakerFee,
            positions.Long?.Units ?? 0,
            positions.Short?.Units ?? 0,
            OpeningAllowed: tradable && !AccountClearOnly,
            ClosingAllowed: tradable) { TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
        // Replaces any earlier state, so later submissions use this snapshot's positions and rule.
        _states[symbol] = new TradingState(positions, rule, tradable);
        return snapshot;
    }

    /// <summary>
    /// Record equality over units, id, margin mode and creation time lets callers compare positions
    /// directly. Any change, including a partial fill, makes two holdings unequal.
    /// </summary>
    private sealed record Holding(
        decimal Units,
        string Id,
        string Margin,
        long? CreatedAt)
    {
        /// <summary>供账户清理核对或恢复，但不在普通表格中公开。</summary>
        internal ClosePositionBefore Describe(bool hedge) => new(
            0,
            Margin switch
            {
                "CROSS" => 2,
                "ISOLATION" => 1,
                _ => 0
            },
            hedge ? 1 : 0,
            Units,
            CreatedAt,
            default,
            default,
            Id);
    }

    /// <summary>只有状态开放、以 USDT 结算且 API 支持时才可下单。</summary>
    internal static bool IsTradable(JsonElement row) =>
        Text(row, "symbolStatus") == "OPEN" && Text(row, "quote") == "USDT" &&
        row.TryGetProperty("isApiSupported", out var supported) &&
        supported.ValueKind == JsonValueKind.True;

    /// <summary>汇总某合约当前的两侧持仓；两向模式可同时返回多空。</summary>
    private static Positions ReadPositions(JsonElement data, string symbol, string mode)
    {
        // Keyed by side string, so TryAdd fails on a second row for the same side.
        var holdings = new Dictionary<string, Holding>(StringComparer.Ordinal);
        foreach (var row in data.EnumerateArray())
        {
            var side = Text(row, "side");
            var positionId = Text(row, "positionId");
            var units = Amount(row, "qty");
            // 只接受正的创建时间，否则视为未知。
            var createdAt = long.TryParse(
                Text(row, "ctime"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var createdMilliseconds) && createdMilliseconds > 0 ? createdMilliseconds : default(long?);
            // Unlike the display reader, any row for another symbol, or in a mode different from
            // the account mode, throws instead of being skipped.
            if (Text(row, "symbol") != symbol || Text(row, "positionMode") != mode ||
                side is not ("LONG" or "SHORT") || units <= 0 || positionId.Length == 0 ||
                !holdings.TryAdd(side, new Holding(units, positionId, Text(row, "marginMode"), createdAt)))
                throw new InvalidDataException("Bitunix 持仓数量、模式或方向无法确认。");
        }
        // Checked after the loop, so an unknown mode throws even with no positions. One-way mode
        // with both sides held is also rejected.
        if (mode is not ("ONE_WAY" or "HEDGE") || (mode == "ONE_WAY" && holdings.Count > 1))
            throw new InvalidDataException("Bitunix 持仓模式无效。");
        return new Positions(
            mode == "HEDGE",
            holdings.GetValueOrDefault("LONG"),
            holdings.GetValueOrDefault("SHORT"));
    }

    /// <summary>
    /// Outside clear mode this only checks cancellation. In clear mode it requires a reduce-only
    /// order for at most the held units of the position it closes.
    /// </summary>
    public Task PreflightMarketAsync(
        string symbol,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Get(!isBuy) picks the position being reduced: a buy closes a short, a sell closes a
        // long. For example, a 0.5 reduce-only sell against a 0.3 long is refused.
        if (AccountClearOnly &&
            !(reduceOnly && _states.TryGetValue(symbol, out var state) && state.Allowed &&
              state.Rule is { IsValid: true } &&
              state.Rule.OrderUnits.Accepts(orderUnits) &&
              orderUnits <= (state.Positions.Get(!isBuy)?.Units ?? 0)))
            throw new ClearOrderNotSubmittedException("Bitunix 可平数量或仓位状态未确认，本笔未发单。", null);
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol,
        string clientOrderId,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        decimal referencePrice,
        CancellationToken token)
    {
        Validate(symbol);
        // clientOrderId must be a GUID in 32-hex-digit "N" form. A snapshot must already be cached
        // for the symbol.
        if (orderUnits <= 0 || referencePrice <= 0 ||
            !Guid.TryParseExact(clientOrderId, "N", out _) || !_states.TryGetValue(symbol, out var state))
            throw new ClearOrderNotSubmittedException("Bitunix 市价委托参数或持仓模式尚未校验，本笔未发单。", null);
        var positions = state.Positions;
        // Gives the position side the order acts on: buy-open and sell-reduce target the long, and
        // sell-open and buy-reduce target the short.
        var targetsLong = isBuy != reduceOnly;
        // Taken from the cached snapshot once. It is used for verification, for the hedge
        // positionId, and for the final-close reader.
        var target = positions.Get(targetsLong);
        if (AccountClearOnly)
        {
            // 清仓发单前等待冷却，并重新核对仓位。
            await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, token, async () =>
            {
                // Preflight is repeated inside the verification callback, so the cached state is
                // checked again right before sending.
                await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, token);
                if (_lastClearSubmission != 0)
                {
                    // Waits out the rest of a 250 ms gap since the last clear submission. For
                    // example, 100 ms elapsed gives a 150 ms delay.
                    var remaining = TimeSpan.FromMilliseconds(250) - Stopwatch.GetElapsedTime(_lastClearSubmission);
                    if (remaining > TimeSpan.Zero) await Task.Delay(remaining, token);
                }
                var actual = await ReadActualPositionsAsync(symbol, token);
                // Record equality means a changed id, size, margin mode or creation time blocks
                // the order, as does a missing target or a mode switch.
                if (target == null || actual.Hedge != state.Positions.Hedge ||
                    actual.Get(targetsLong) != target)
                    throw new ClearOrderNotSubmittedException("Bitunix 仓位编号、数量或模式已变化，本笔未发单。", null);
                // Recorded so later snapshots can detect a replaced position through
                // ConfirmClearTarget.
                _clearTargets[(symbol, targetsLong)] = target.Describe(state.Positions.Hedge);
            });
        }
        // In hedge mode the side names the position direction, even when closing. Closing a long
        // gives isBuy false and targetsLong true, so "BUY". In one-way mode it is the order
        // direction.
        var side = (positions.Hedge ? targetsLong : isBuy) ? "BUY" : "SELL";
        var request = new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["qty"] = QuantityRule.Format(orderUnits),
            ["side"] = side,
            ["orderType"] = "MARKET",
            ["clientId"] = clientOrderId
        };
        if (positions.Hedge)
        {
            // Hedge orders say open or close and must name the position. One-way orders use the
            // reduceOnly flag instead.
            request["tradeSide"] = reduceOnly ? "CLOSE" : "OPEN";
            if (reduceOnly)
            {
                // This check applies in any mode: a hedge close needs a cached position at least
                // as large as the order.
                if (target == null || orderUnits > target.Units)
                    throw new ClearOrderNotSubmittedException("Bitunix 无可核对的对应平仓数量或持仓编号。", null);
                request["positionId"] = target.Id;
            }
        }
        else request["reduceOnly"] = reduceOnly;
        // time and timer start just before the request. timer.Elapsed is read when the receipt is
        // built, so it covers the round trip and the echo check.
        var time = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        // Set before sending, so a failed request still counts toward the 250 ms spacing.
        if (AccountClearOnly) _lastClearSubmission = Stopwatch.GetTimestamp();
        var order = await SendAsync(
            "/trade/place_order",
            token,
            signed: true,
            body: JsonSerializer.Serialize(request));
        var orderId = Text(order, "orderId");
        // The echoed clientId must equal ours, so a response for another order is rejected.
        if (orderId.Length == 0 || Text(order, "clientId") != clientOrderId)
            throw new InvalidDataException("Bitunix 委托受理结果与本次请求不符。");
        // Fill reading is deferred to a delegate. A final-close reader is attached only to
        // clear-mode reduce-only orders that have a cached target.
        return new OrderReceipt(
            Exchange,
            symbol,
            isBuy,
            reduceOnly,
            orderUnits,
            "币",
            "USDT",
            orderId,
            referencePrice,
            time,
            timer.Elapsed,
            token => ReadFillsAsync(symbol, orderId, isBuy, targetsLong, reduceOnly, token))
        {
            ReadFinalCloseOrder = AccountClearOnly && reduceOnly && target != null
                ? token => ReadFinalCloseAsync(symbol, orderId, clientOrderId, side, target.Describe(positions.Hedge), orderUnits, token)
                : null
        };
    }

    /// <summary>
    /// Throws unless clear mode is on and the cached snapshot holds a position on that side.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        AccountClearOnly && _states.TryGetValue(symbol, out var state) &&
        state.Positions.Get(isLong) is { } target
            ? target.Describe(state.Positions.Hedge)
            : throw new InvalidOperationException("Bitunix 尚未确认清仓目标。");

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt,
        bool isLong,
        CancellationToken token)
    {
        // Returns null, meaning nothing to recover, when clear mode is off, the attempt is for
        // another exchange, the client id is malformed, the target lacks a mode or position id, or
        // the units fall outside 0 to the target's size.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.PositionBeforeClose is not { Mode: 0 or 1, VenuePositionId: { Length: > 0 } } target ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > target.Units) return null;
        Validate(attempt.Symbol);
        // With no known exchange order id, the order is looked up by client id.
        var order = await ReadCloseOrderAsync(attempt.ExchangeOrderId, attempt.ClientOrderId, token);
        // Rebuilds the submitted side as SubmitMarketAsync built it. With Mode 1 it is the
        // position direction; otherwise closing a long sells.
        var side = (target.Mode == 1 ? isLong : !isLong) ? "BUY" : "SELL";
        var final = ParseFinalClose(
            order,
            attempt.Symbol,
            attempt.ExchangeOrderId,
            attempt.ClientOrderId,
            side,
            target,
            attempt.OrderUnits);
        // Null means the order is not yet filled or canceled.
        if (final == null) return null;
        // Example: a 2-unit target with 1.5 filled leaves 0.5. The live position must then equal
        // the target with Units 0.5. If nothing remains, there must be no position at all.
        var remaining = target.Units - final.FilledUnits;
        var positions = await ReadActualPositionsAsync(attempt.Symbol, token);
        var actual = positions.Get(isLong);
        var remainingMatches = remaining == 0
            ? actual == null
            : actual != null && actual.Describe(positions.Hedge) == target with { Units = remaining };
        // A finished order whose leftover does not match the live position throws rather than
        // returning null.
        if (positions.Hedge != (target.Mode == 1) || !remainingMatches)
            throw new InvalidDataException("Bitunix 原委托已终结，当前仓位与原委托的余量不一致。");
        // Restores the target so later snapshots keep checking the position's identity.
        _clearTargets[(attempt.Symbol, isLong)] = target;
        // Returns the order id from the response, which fills in an id that was unknown when the
        // order was looked up by client id.
        return (Text(order, "orderId"), remaining);
    }

    private async Task<Positions> ReadActualPositionsAsync(
        string symbol,
        CancellationToken token)
    {
        // The mode and position reads run concurrently. ReadPositions then checks each row's mode
        // against the account mode.
        var mode = SendAsync("/account/position_mode", token, signed: true);
        var positions = ReadPendingPositionsAsync(symbol, token);
        await Task.WhenAll(mode, positions);
        return ReadPositions(await positions, symbol, Text(await mode, "positionMode"));
    }

    /// <summary>
    /// The exchange order id is preferred when known; otherwise the client id is used.
    /// </summary>
    private Task<JsonElement> ReadCloseOrderAsync(
        string? orderId,
        string clientId,
        CancellationToken token) => SendAsync(
            "/trade/get_order_detail",
            token,
            signed: true,
            parameters: orderId == null
                ? [("clientId", clientId)]
                : [("orderId", orderId)]);

    private async Task<FinalCloseOrder?> ReadFinalCloseAsync(
        string symbol,
        string id,
        string clientId,
        string side,
        ClosePositionBefore target,
        decimal quantity,
        CancellationToken token) => ParseFinalClose(
        await ReadCloseOrderAsync(id, clientId, token),
        symbol,
        id,
        clientId,
        side,
        target,
        quantity);

    /// <summary>
    /// Every identifying field must equal the original clear submission, or this throws. It returns
    /// null while the status is not FILLED or CANCELED.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClose(
        JsonElement order,
        string symbol,
        string? id,
        string clientId,
        string side,
        ClosePositionBefore target,
        decimal quantity)
    {
        var orderId = Text(order, "orderId");
        var mode = Text(order, "positionMode");
        var margin = Text(order, "marginMode");
        var type = Text(order, "orderType");
        var tradeSide = Text(order, "tradeSide");
        var positionId = Text(order, "positionId");
        var hedge = target.Mode == 1;
        // In hedge mode an empty tradeSide is accepted as a close. In one-way mode reduceOnly must
        // be JSON true.
        var reduceOnly = hedge
            ? tradeSide is "" or "CLOSE"
            : order.TryGetProperty("reduceOnly", out var value) && value.ValueKind == JsonValueKind.True;
        // orderType falls back to the "type" field when empty. Margin is checked only when the
        // target's OpenType is known, and positionId only when the response carries one.
        if (orderId.Length == 0 || (id != null && orderId != id) ||
            Text(order, "clientId") != clientId ||
            Text(order, "symbol") != symbol ||
            Text(order, "side") != side ||
            mode != (hedge ? "HEDGE" : "ONE_WAY") ||
            (type.Length == 0 ? Text(order, "type") : type) != "MARKET" ||
            !reduceOnly || Amount(order, "qty") != quantity ||
            (target.OpenType != 0 &&
             margin != (target.OpenType == 2 ? "CROSS" : "ISOLATION")) ||
            (positionId.Length > 0 && positionId != target.VenuePositionId))
            throw new InvalidDataException("Bitunix 订单查询结果与原清仓委托不符。");
        var status = Text(order, "status");
        if (status is not ("FILLED" or "CANCELED")) return null;
        var filled = Amount(order, "tradeQty");
        // FILLED must have traded exactly the order quantity, and CANCELED strictly less. A 1-unit
        // order canceled with 1 filled throws.
        if (filled < 0 || (status == "FILLED" ? filled != quantity : filled >= quantity))
            throw new InvalidDataException("Bitunix 订单终态与累计成交数量不符。");
        return new FinalCloseOrder(filled, false, false);
    }

    // 历史成交以 tradeId 合并，避免查询相邻时间范围时将边界处同一笔计算两次。
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token)
    {
        // Unlike ReadFillsAsync, this reader can span all supported symbols when no symbol is
        // given.
        if (symbol != null) Validate(symbol);
        var queryParameters = new List<(string, string)>
        {
            ("startTime", from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
            ("endTime", to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))
        };
        if (symbol != null) queryParameters.Add(("symbol", symbol));
        // Keyed by symbol and tradeId, so the same trade returned twice is stored once.
        var fills = new Dictionary<(string, string), TradeFill>();
        // Cancellation ends paging early and returns what has been collected so far, instead of
        // throwing.
        await foreach (var row in ReadTradeRowsAsync([.. queryParameters], token, retainOnCancellation: true))
        {
            var currentSymbol = Text(row, "symbol");
            // Rows for unsupported or unrequested symbols are skipped before validation.
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, currentSymbol)) ||
                (symbol != null && currentSymbol != symbol)) continue;
            var timestamp = ReadTradeTime(row);
            // Keeps only fills inside the inclusive [from, to] range, even if the exchange returns
            // rows outside it.
            if (timestamp < from || timestamp > to) continue;
            var tradeId = Text(row, "tradeId");
            var orderId = Text(row, "orderId");
            var units = Amount(row, "qty");
            var price = Amount(row, "price");
            if (tradeId.Length == 0 || orderId.Length == 0 ||
                units <= 0 || price <= 0)
                throw new InvalidDataException("Bitunix 返回了无法识别的分笔成交。");
            var direction = ReadTradeDirection(row);
            // The fee's sign is flipped, and it stays null when missing. Direction labels come
            // from ReadTradeDirection.
            var fill = new TradeFill(timestamp, Exchange, currentSymbol, direction.Direction,
                                     direction.Intent, price, units, "币",
                                     Number(row, "fee") is { } fee ? -fee : null, "USDT",
                                     Number(row, "realizedPNL"), orderId, tradeId);
            // An identical repeat is merged; a differing record under the same key throws.
            if (fills.TryGetValue((currentSymbol, tradeId), out var existing) && existing != fill)
                throw new InvalidDataException("Bitunix 返回了冲突的成交数据。");
            fills[(currentSymbol, tradeId)] = fill;
        }
        // Newest fills first.
        return [.. fills.Values.OrderByDescending(fill => fill.Time)];
    }

    /// <summary>
    /// Turns a fill's side, position mode, tradeSide and reduceOnly flag into direction and intent
    /// labels. Combinations it cannot place get the unconfirmed pair.
    /// </summary>
    private static (string Direction, string Intent) ReadTradeDirection(JsonElement row)
    {
        var side = Text(row, "side");
        if (side is not ("BUY" or "SELL")) return ("未确认", "未确认");
        var buy = side == "BUY";
        var reduceOnly = row.TryGetProperty("reduceOnly", out var value) &&
                         value.ValueKind == JsonValueKind.True;
        var tradeSide = Text(row, "tradeSide");
        if (Text(row, "positionMode") == "ONE_WAY")
        {
            // One-way: a reduce-only buy gets the short-position label and a reduce-only sell the
            // long label, matching the labels ReadFillsAsync uses for targetsLong. Other fills get
            // the one-way label.
            var intent = reduceOnly ? (buy ? "空仓" : "多仓") : "单向";
            return (buy ? "买" : "卖", intent);
        }
        if (Text(row, "positionMode") != "HEDGE") return ("未确认", "未确认");
        // OPEN together with reduceOnly is contradictory, so it stays unconfirmed.
        if (tradeSide == "OPEN" && reduceOnly) return ("未确认", "未确认");
        // Hedge closes report the opposite direction to side, because side names the position
        // here. A BUY close is labeled as selling the long.
        if (tradeSide == "CLOSE" || reduceOnly)
            return (buy ? "卖" : "买", buy ? "多仓" : "空仓");
        if (tradeSide == "OPEN") return (buy ? "买" : "卖", buy ? "多仓" : "空仓");
        return ("未确认", "未确认");
    }

    // 用 skip/100 分页读取完整区间；有总数时以总数为准，否则以不满一页为结束。
    private async IAsyncEnumerable<JsonElement> ReadTradeRowsAsync(
        (string, string)[] filters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token,
        bool retainOnCancellation = false)
    {
        // First and last tradeId of each page. A repeated pair means the server is cycling, so
        // paging stops with an error instead of looping.
        var seenPages = new HashSet<(string First, string Last)>();
        var skip = 0;
        while (true)
        {
            JsonElement data;
            try
            {
                data = await SendAsync(
                    "/trade/get_history_trades",
                    token,
                    signed: true,
                    parameters: [.. filters, ("limit", "100"), ("skip", skip.ToString(CultureInfo.InvariantCulture))]);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                yield break;
            }
            var rows = data.GetProperty("tradeList");
            var count = rows.GetArrayLength();
            long? total = long.TryParse(
                Text(data, "total"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsedTotal) ? parsedTotal : null;
            if (count == 0)
            {
                // An empty page while the total says more rows remain means paging stopped short.
                // A null total never triggers this.
                if (total > skip) throw new InvalidDataException("Bitunix 成交分页未查询完毕。");
                yield break;
            }
            if (!seenPages.Add((Text(rows[0], "tradeId"), Text(rows[count - 1], "tradeId"))))
                throw new InvalidDataException("Bitunix 重复返回同一页分笔成交。");
            foreach (var row in rows.EnumerateArray()) yield return row;
            // checked makes an overflowing offset throw instead of wrapping.
            skip = checked(skip + count);
            // Example with total 250: pages of 100, 100 and 50 end at skip 250. Without a total, a
            // full page of 100 continues and a shorter page ends.
            if (total.HasValue ? total.Value <= skip : count < 100) yield break;
            try
            {
                // Pauses 125 ms between page requests.
                await Task.Delay(TimeSpan.FromMilliseconds(125), token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// Throws if ctime is missing or not an integer.
    /// </summary>
    private static DateTimeOffset ReadTradeTime(JsonElement row) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            long.Parse(Text(row, "ctime"), CultureInfo.InvariantCulture));

    /// <summary>
    /// Labels come from the submitted order, not the rows. Realized PnL is kept only for closing
    /// orders and is 0 otherwise. Cancellation propagates here, because retainOnCancellation is
    /// left false.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol,
        string orderId,
        bool isBuy,
        bool targetsLong,
        bool closing,
        CancellationToken token)
    {
        var result = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        await foreach (var row in ReadTradeRowsAsync([("symbol", symbol), ("orderId", orderId)], token))
        {
            var tradeId = Text(row, "tradeId");
            var price = Amount(row, "price");
            var units = Amount(row, "qty");
            if (tradeId.Length == 0 || Text(row, "orderId") != orderId ||
                Text(row, "symbol") != symbol || price <= 0 || units <= 0)
                throw new InvalidDataException("Bitunix 分笔成交与委托不符。");
            var fill = new TradeFill(ReadTradeTime(row), Exchange, symbol,
                                     isBuy ? "买" : "卖",
                                     targetsLong ? "多仓" : "空仓",
                                     price, units, "币",
                                     Number(row, "fee") is { } fee ? -fee : null,
                                     "USDT", closing ? Number(row, "realizedPNL") : 0,
                                     orderId, tradeId);
            // Keyed by tradeId alone, since every row must belong to this one order and symbol.
            if (result.TryGetValue(tradeId, out var existing) && existing != fill)
                throw new InvalidDataException("Bitunix 返回了冲突的成交数据。");
            result[tradeId] = fill;
        }
        return [.. result.Values];
    }

    private async Task<JsonElement> SendAsync(
        string path,
        CancellationToken token,
        bool signed = false,
        (string Field, string Value)[]? parameters = null,
        string? body = null)
    {
        // 签名使用参数名与参数值直接串联，而非 URL 编码串联。
        var ordered = (parameters ?? []).OrderBy(pair => pair.Field, StringComparer.Ordinal).ToArray();
        // The query string uses the same sorted order as the signature. Values are URL-escaped but
        // names are not.
        var query = ordered.Length == 0
            ? ""
            : "?" + string.Join("&", ordered.Select(
                pair => $"{pair.Field}={Uri.EscapeDataString(pair.Value)}"));
        using var request = new HttpRequestMessage(
            body == null ? HttpMethod.Get : HttpMethod.Post,
            BaseAddress + path + query);
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (signed)
        {
            // Eight random bytes give a 16-character lowercase hex nonce.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(
                CultureInfo.InvariantCulture);
            var queryText = string.Concat(ordered.Select(pair => pair.Field + pair.Value));
            // The signature is two SHA-256 passes. The first hashes nonce, timestamp, key, the
            // sorted name-value pairs and the body; the second hashes that digest plus the secret.
            // For example, symbol=X and limit=5 sign as "limit5symbolX".
            var digest = Hash($"{nonce}{timestamp}{key}{queryText}{body}");
            request.Headers.Add("api-key", key);
            request.Headers.Add("nonce", nonce);
            request.Headers.Add("timestamp", timestamp);
            request.Headers.Add("sign", Hash(digest + secret));
        }
        using var response = await client.SendAsync(request, token);
        // HTTP errors throw before parsing, and a response code other than "0" throws after it.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var code = Text(document.RootElement, "code");
        if (code != "0")
            throw new InvalidDataException($"Bitunix {path} 返回错误码 {code}。");
        // Clone is needed because the document is disposed when the method returns.
        return document.RootElement.GetProperty("data").Clone();
    }

    private static string Hash(string data) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();

    private static void Validate(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
            throw new ArgumentException("Bitunix 合约代码无效。", nameof(symbol));
    }

    /// <summary>
    /// Missing fields, non-object rows and other value kinds all give "". JSON numbers and strings
    /// both come back as text.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// Float accepts a sign, a decimal point and an exponent, but not thousands separators.
    /// </summary>
    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(
            value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var result)
            ? result
            : null;

    private static decimal? Number(JsonElement row, string field) => ParseDecimal(Text(row, field));

    /// <summary>
    /// Used for required numbers: a missing or unparseable field throws and names the field.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) is { } value
            ? value
            : throw new InvalidDataException($"Bitunix 缺少 {field}。");

    /// <summary>吃单手续费按 0.06% 估算。</summary>
    private static readonly decimal StandardTakerFee = 6m / 10000m;

    /// <summary>买盘取最高价，卖盘取最低价；无有效档位时为 0。</summary>
    private static decimal BestPrice(JsonElement book, string side, bool bid)
    {
        // Levels whose first entry cannot be parsed or is not positive are dropped.
        var prices = book.GetProperty(side).EnumerateArray()
            .Select(level => ParseDecimal(level[0].ToString()) ?? 0)
            .Where(price => price > 0);
        // DefaultIfEmpty makes an empty or fully invalid side return 0.
        return bid ? prices.DefaultIfEmpty().Max() : prices.DefaultIfEmpty().Min();
    }

    private sealed record TradingState(Positions Positions, PerpetualQuantityRule Rule, bool Allowed);

    /// <summary>
    /// Hedge is true for HEDGE mode. Each side holds at most one position.
    /// </summary>
    private sealed record Positions(bool Hedge, Holding? Long, Holding? Short)
    {
        internal Holding? Get(bool isLong) => isLong ? Long : Short;
    }

    /// <summary>阻止持仓编号、创建时间或模式已变化的旧清仓目标。</summary>
    private void ConfirmClearTarget(string symbol, Positions positions, bool isLong)
    {
        // Passes when that side has no position or no recorded target. Units are copied from the
        // live holding before comparing, so partial closes pass, but a new id, creation time,
        // margin mode or position mode throws.
        var holding = positions.Get(isLong);
        if (holding != null && _clearTargets.TryGetValue((symbol, isLong), out var original) &&
            holding.Describe(positions.Hedge) != original with { Units = holding.Units })
            throw new InvalidDataException("Bitunix 持仓编号、创建时间或模式已变化，请核对当前持仓。");
    }
}

/*
 * Wraps the exchange's signed REST API for USDT-margined perpetuals: account equity, positions,
 * fills, public tickers, contract lists and hourly candles, plus market-order submission.
 * ReadTradingSnapshotAsync reads contract rules, the ticker and the symbol's positions, then
 * caches them in _states; PreflightMarketAsync, SubmitMarketAsync and DescribeClosePosition read
 * that cache, so a snapshot must be taken for a symbol before ordering it. In AccountClearOnly
 * mode, submission re-reads the position and records it in _clearTargets, and later snapshots and
 * RecoverClearAsync compare live positions against that record. Private calls go through
 * SendAsync, which signs each request, and every call ends in ReadDataAsync, which rejects any
 * reply whose code is not 00000 and returns a clone of its data.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>Bitget USDT 永续（USDT-FUTURES）客户端。数量为币数，只提交市价单。</summary>
internal sealed class BitgetTradingVenue(HttpClient client, string key, string secret, string passphrase) :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    internal const string Name = "Bitget";
    internal const string BaseAddress = "https://api.bitget.com";
    /// <summary>
    /// Sent as productType on every request, so all reads and orders stay within USDT-margined
    /// perpetuals.
    /// </summary>
    private const string Product = "USDT-FUTURES";
    /// <summary>
    /// Last validated state per symbol, compared ordinally so symbol case must match. Only
    /// ReadTradingSnapshotAsync writes it, and only after all of its checks pass.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Position descriptions per symbol and side, recorded just before a clear order is sent or
    /// after one is recovered. ConfirmClearTarget compares later positions against them in every
    /// field except Units.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), ClosePositionBefore> _clearTargets = [];

    public string Exchange => Name;
    /// <summary>
    /// When set, opening is reported as disallowed, preflight passes only reduce-only orders within
    /// confirmed units, and receipts carry a reader for the final close order.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>USDT 保证金账户权益。</summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        // The accounts endpoint returns one row per margin coin.
        var accounts = await SendAsync("/api/v2/mix/account/accounts", token, [("productType", Product)]);
        // More than one USDT row throws; none gives null.
        var usdt = accounts.EnumerateArray().SingleOrDefault(row => Text(row, "marginCoin") == "USDT");
        // With no USDT row, usdt is the default element, whose ValueKind is not Object, so Text
        // yields an empty string and the result is null rather than an exception.
        return Number(usdt, "accountEquity");
    }

    /// <summary>整个账户的 USDT 永续持仓，供持仓页与一键清仓读取。</summary>
    internal async Task<VenueContractPosition[]> ReadAllPositionDisplaysAsync(CancellationToken token)
    {
        // Reads every position in the account in one call, unlike ReadActualPositionsAsync, which
        // reads one symbol.
        var rows = await SendAsync("/api/v2/mix/position/all-position", token,
            [("productType", Product), ("marginCoin", "USDT")]);
        var displays = new Dictionary<(string Symbol, bool IsLong), VenueContractPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var symbol = Text(row, "symbol");
            // Symbols outside the configured pair list are skipped silently rather than rejected.
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol))) continue;
            var units = Amount(row, "total");
            var side = Text(row, "holdSide");
            // Checked before the zero test, so a negative amount or an unknown side fails the
            // whole read even when the row would otherwise be ignored.
            if (units < 0 || side is not ("long" or "short"))
                throw new InvalidDataException("Bitget 返回了无法识别的持仓。");
            if (units == 0) continue;
            // Any margin mode other than crossed or isolated is shown as null instead of failing.
            var display = new VenueContractPosition(symbol, new VenuePositionDisplay(
                side == "long", units, "币", Number(row, "openPriceAvg"), Number(row, "unrealizedPL"), "USDT",
                Text(row, "marginMode") switch { "crossed" => "全仓", "isolated" => "逐仓", _ => null }));
            // Two rows for the same symbol and side are rejected instead of being overwritten.
            if (!displays.TryAdd((symbol, side == "long"), display))
                throw new InvalidDataException("Bitget 返回了重复的持仓方向。");
        }
        return [.. displays.Values];
    }

    /// <summary>读取交易状态、数量规则、盘口与该合约两侧持仓。</summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        // Throws ArgumentException before any request for a symbol outside the configured pairs.
        Validate(symbol);
        // The contract, ticker and position reads run concurrently; WhenAll below rethrows the
        // first failure.
        var contractTask = SendPublicAsync(client, "/api/v2/mix/market/contracts", token,
            [("productType", Product), ("symbol", symbol)]);
        // The time is captured before the ticker request, so the snapshot never looks fresher than
        // the book.
        var bookTime = DateTimeOffset.UtcNow;
        var tickerTask = SendPublicAsync(client, "/api/v2/mix/market/ticker", token,
            [("productType", Product), ("symbol", symbol)]);
        var positionsTask = ReadActualPositionsAsync(symbol, token);
        await Task.WhenAll(contractTask, tickerTask, positionsTask);
        // Single throws when the reply has no row for the symbol or more than one.
        var contract = (await contractTask).EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        var ticker = (await tickerTask).EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        if (Text(contract, "quoteCoin") != "USDT" || Text(contract, "symbolType") != "perpetual")
            throw new InvalidDataException("Bitget 合约结算币种或类型不符。");
        // The quantity rule is built from sizeMultiplier, minTradeNum, maxMarketOrderQty and
        // minTradeUSDT; Amount throws if any of them is missing.
        var rule = new PerpetualQuantityRule(
            Text(contract, "baseCoin"),
            1,
            new QuantityRule(Amount(contract, "sizeMultiplier"), Amount(contract, "minTradeNum"),
                Amount(contract, "maxMarketOrderQty")),
            Amount(contract, "minTradeUSDT"));
        var bid = Amount(ticker, "bidPr");
        var ask = Amount(ticker, "askPr");
        // ask equal to bid passes, but a crossed book with ask below bid or a non-positive bid is
        // rejected.
        if (!rule.IsValid || bid <= 0 || ask < bid) throw new InvalidDataException("Bitget 数量规则或盘口无效。");
        var positions = await positionsTask;
        var status = Text(contract, "symbolStatus");
        // Only clear mode compares positions against _clearTargets; outside it a changed position
        // is taken as is.
        if (AccountClearOnly)
        {
            // Both sides are checked so that a snapshot fails if a previously cleared target was
            // replaced by a different position.
            ConfirmClearTarget(symbol, positions, true);
            ConfirmClearTarget(symbol, positions, false);
        }
        // The state is stored only after all checks pass. Preflight and submit rely on it.
        _states[symbol] = new TradingState(positions, rule, status is "normal" or "limit_open");
        // Allowed in the cached state treats limit_open like normal, which matches ClosingAllowed
        // rather than OpeningAllowed.
        return new PerpetualTradingSnapshot(
            rule,
            new PositionBook(bid, ask),
            bookTime,
            Amount(contract, "takerFeeRate"),
            positions.Long?.Units ?? 0,
            positions.Short?.Units ?? 0,
            OpeningAllowed: status == "normal" && !AccountClearOnly,
            // "limit_open" still lets positions be closed.
            ClosingAllowed: status is "normal" or "limit_open")
        { TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
    }

    /// <summary>
    /// Outside clear mode this returns at once without checks. In clear mode it needs a cached
    /// state from ReadTradingSnapshotAsync.
    /// </summary>
    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits,
        CancellationToken token)
    {
        // Cancellation is honoured even though nothing here awaits.
        token.ThrowIfCancellationRequested();
        // In clear-only mode only reduce-only orders within the opposite side's confirmed units
        // pass, because a buy closes the short.
        if (AccountClearOnly &&
            !(reduceOnly && _states.TryGetValue(symbol, out var state) && state.Allowed &&
              state.Rule.OrderUnits.Accepts(orderUnits) &&
              orderUnits <= (state.Positions.Get(!isBuy)?.Units ?? 0)))
            throw new ClearOrderNotSubmittedException("Bitget 可平数量或仓位状态未确认，本笔未发单。");
        // A passing preflight completes synchronously.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends one market order built from the cached positions; a missing snapshot or a malformed id
    /// stops it before any request.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        Validate(symbol);
        // The client id must be 32 hex digits without hyphens (Guid format N), and a symbol never
        // snapshotted has no cached position mode to build the order from.
        if (orderUnits <= 0 || referencePrice <= 0 ||
            !Guid.TryParseExact(clientOrderId, "N", out _) || !_states.TryGetValue(symbol, out var state))
            throw new ClearOrderNotSubmittedException("Bitget 市价委托参数或持仓模式尚未校验，本笔未发单。");
        // Margin mode and hedge flag come from the cached snapshot, not from a fresh read, outside
        // clear mode.
        var positions = state.Positions;
        // An opening buy or a reducing sell acts on the long side.
        var targetsLong = isBuy != reduceOnly;
        // Null when the targeted side holds nothing; clear mode then refuses the order.
        var target = positions.Get(targetsLong);
        if (AccountClearOnly)
        {
            // Re-runs preflight, re-reads the live position and compares it with the cached one
            // before recording it as the clear target.
            await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, token, async () =>
            {
                // Preflight runs again here because the cached state may be stale by the time the
                // order is sent.
                await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, token);
                // The position is re-read right before sending; record equality covers the mode,
                // margin mode, units and creation time.
                var actual = await ReadActualPositionsAsync(symbol, token);
                // Holding is a record, so != compares units, margin mode and creation time
                // together.
                if (target == null || actual.Hedge != positions.Hedge || actual.Get(targetsLong) != target)
                    throw new ClearOrderNotSubmittedException("Bitget 仓位数量或模式已变化，本笔未发单。");
                // Recorded only after the live position matched, so later snapshots can detect a
                // replaced position.
                _clearTargets[(symbol, targetsLong)] = target.Describe(positions.Hedge);
            });
        }
        // In hedge mode the side names the position (buy for long) and tradeSide opens or closes
        // it; in one-way mode the side is the plain direction and reduceOnly marks a close.
        var side = (positions.Hedge ? targetsLong : isBuy) ? "buy" : "sell";
        // Example: hedge mode, reduce-only sell of a long gives targetsLong true, side buy and
        // tradeSide close; in one-way mode the same order is side sell with reduceOnly YES.
        var request = new Dictionary<string, object>
        {
            ["symbol"] = symbol,
            ["productType"] = Product,
            ["marginMode"] = positions.Margin,
            ["marginCoin"] = "USDT",
            ["size"] = QuantityRule.Format(orderUnits),
            ["side"] = side,
            ["orderType"] = "market",
            ["clientOid"] = clientOrderId
        };
        // The exchange takes tradeSide only in hedge mode and reduceOnly only in one-way mode, so
        // exactly one of them is added.
        if (positions.Hedge) request["tradeSide"] = reduceOnly ? "close" : "open";
        else request["reduceOnly"] = reduceOnly ? "YES" : "NO";
        // The time is taken before the request, and the stopwatch measures the placement round
        // trip reported in the receipt.
        var time = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var order = await SendAsync("/api/v2/mix/order/place-order", token,
            body: JsonSerializer.Serialize(request));
        // An empty id means the reply lacked an orderId, which is treated like a mismatch.
        var orderId = Text(order, "orderId");
        // The order is accepted only if the exchange echoes the same clientOid.
        if (orderId.Length == 0 || Text(order, "clientOid") != clientOrderId)
            throw new InvalidDataException("Bitget 委托受理结果与本次请求不符。");
        // Fills are read lazily through the receipt, filtered by this order id.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", orderId,
            referencePrice, time, timer.Elapsed,
            token => ReadFillsAsync(symbol, orderId, token))
        {
            ReadFinalCloseOrder = AccountClearOnly && reduceOnly && target != null
                ? async token => ParseFinalClose(await ReadOrderAsync(symbol, orderId, clientOrderId, token),
                    symbol, clientOrderId, side, target.Describe(positions.Hedge), orderUnits)
                : null
        };
    }

    /// <summary>
    /// Throws outside clear mode, before any snapshot for the symbol, or when that side holds
    /// nothing.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        AccountClearOnly && _states.TryGetValue(symbol, out var state) &&
        state.Positions.Get(isLong) is { } target
            ? target.Describe(state.Positions.Hedge)
            : throw new InvalidOperationException("Bitget 尚未确认清仓目标。");

    /// <summary>
    /// Returns null when the attempt does not belong to this client in clear mode or when the order
    /// is still live; otherwise the order id and the units left on that side.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Mode 1 and 3 are the only values Holding.Describe produces for hedge and one-way; an
        // attempt for more units than the recorded position is not recoverable here.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.PositionBeforeClose is not { Mode: 1 or 3 } target ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > target.Units) return null;
        Validate(attempt.Symbol);
        // A missing exchange order id makes ReadOrderAsync query by the client id instead.
        var order = await ReadOrderAsync(attempt.Symbol, attempt.ExchangeOrderId, attempt.ClientOrderId, token);
        // The side is rebuilt as at submission: hedge mode names the position, one-way the
        // opposite direction.
        var side = (target.Mode == 1 ? isLong : !isLong) ? "buy" : "sell";
        if (ParseFinalClose(order, attempt.Symbol, attempt.ClientOrderId, side, target, attempt.OrderUnits)
            is not { } final) return null;
        // Example: a target of 5 units with 3 filled leaves 2, so the live position must equal the
        // target with Units 2.
        var remaining = target.Units - final.FilledUnits;
        // The position is read after the order is final, so the remaining units are compared with
        // a settled state.
        var positions = await ReadActualPositionsAsync(attempt.Symbol, token);
        var actual = positions.Get(isLong);
        // A full fill leaves no position on that side; otherwise the rest must match the original
        // in every field except Units.
        if (positions.Hedge != (target.Mode == 1) || (remaining == 0
                ? actual != null
                : actual == null || actual.Describe(positions.Hedge) != target with { Units = remaining }))
            throw new InvalidDataException("Bitget 原委托已终结，当前仓位与原委托的余量不一致。");
        // Stores the original description including its old Units; ConfirmClearTarget ignores
        // Units, so the partial remainder still matches.
        _clearTargets[(attempt.Symbol, isLong)] = target;
        // Text returns an empty string if the reply lacks orderId, but ParseFinalClose has already
        // rejected that case.
        return (Text(order, "orderId"), remaining);
    }

    /// <summary>Null while the order is still live; a final order must be the journalled close.</summary>
    private static FinalCloseOrder? ParseFinalClose(JsonElement order, string symbol, string clientId,
        string side, ClosePositionBefore target, decimal quantity)
    {
        // The hedge flag comes from the journalled target, not from a fresh account read.
        var hedge = target.Mode == 1;
        // A close is marked by tradeSide in hedge mode and by reduceOnly in one-way mode.
        var closing = hedge ? Text(order, "tradeSide") == "close" : Text(order, "reduceOnly") == "YES";
        // Every identifying field must match the original close, or the read throws rather than
        // returning a status.
        if (Text(order, "orderId").Length == 0 || Text(order, "clientOid") != clientId ||
            Text(order, "symbol") != symbol || Text(order, "side") != side ||
            Text(order, "orderType") != "market" || !closing || Amount(order, "size") != quantity ||
            Text(order, "posMode") != (hedge ? "hedge_mode" : "one_way_mode"))
            throw new InvalidDataException("Bitget 订单查询结果与原清仓委托不符。");
        // Any state other than filled or canceled counts as still live.
        var state = Text(order, "state");
        if (state is not ("filled" or "canceled")) return null;
        // baseVolume is the cumulative filled amount in coins.
        var filled = Amount(order, "baseVolume");
        // A filled order must have filled exactly the submitted quantity, a canceled one less.
        if (filled < 0 || (state == "filled" ? filled != quantity : filled >= quantity))
            throw new InvalidDataException("Bitget 订单终态与累计成交数量不符。");
        // Only the filled amount is taken from the reply; the remaining units are derived by the
        // caller.
        return new FinalCloseOrder(filled, false);
    }

    /// <summary>
    /// The exchange order id is preferred when known; otherwise the order is found by clientOid.
    /// </summary>
    private Task<JsonElement> ReadOrderAsync(string symbol, string? orderId, string clientId,
        CancellationToken token) => SendAsync("/api/v2/mix/order/detail", token,
        [("symbol", symbol), ("productType", Product), orderId == null ? ("clientOid", clientId) : ("orderId", orderId)]);

    /// <summary>账户持仓模式与保证金模式来自该合约的账户设置，持仓为该合约的两侧。</summary>
    private async Task<Positions> ReadActualPositionsAsync(string symbol, CancellationToken token)
    {
        // Account settings and the symbol's position rows are fetched concurrently.
        var accountTask = SendAsync("/api/v2/mix/account/account", token,
            [("symbol", symbol), ("productType", Product), ("marginCoin", "USDT")]);
        var rowsTask = SendAsync("/api/v2/mix/position/single-position", token,
            [("symbol", symbol), ("productType", Product), ("marginCoin", "USDT")]);
        await Task.WhenAll(accountTask, rowsTask);
        // Position mode and margin mode come from the account settings for this symbol, not from
        // the rows.
        var mode = Text(await accountTask, "posMode");
        var margin = Text(await accountTask, "marginMode");
        // Keyed by holdSide, so a second row for the same side fails TryAdd below.
        var holdings = new Dictionary<string, Holding>(StringComparer.Ordinal);
        foreach (var row in (await rowsTask).EnumerateArray())
        {
            var side = Text(row, "holdSide");
            var units = Amount(row, "total");
            // Zero-size rows are skipped before validation, so their symbol and mode are never
            // checked.
            if (units == 0) continue;
            // NumberStyles.None rejects signs and spaces; a missing, non-numeric or non-positive
            // cTime leaves the creation time null.
            var created = long.TryParse(Text(row, "cTime"), NumberStyles.None, CultureInfo.InvariantCulture,
                out var milliseconds) && milliseconds > 0 ? milliseconds : default(long?);
            // A row for another symbol or mode, an unknown side, or a second row for one side
            // aborts the read.
            if (Text(row, "symbol") != symbol || Text(row, "posMode") != mode || units < 0 ||
                side is not ("long" or "short") ||
                !holdings.TryAdd(side, new Holding(units, Text(row, "marginMode"), created)))
                throw new InvalidDataException("Bitget 持仓数量、模式或方向无法确认。");
        }
        // One-way mode may hold only one side, so two non-zero rows there are rejected.
        if (mode is not ("one_way_mode" or "hedge_mode") || margin is not ("crossed" or "isolated") ||
            mode == "one_way_mode" && holdings.Count > 1)
            throw new InvalidDataException("Bitget 持仓模式或保证金模式无效。");
        // Sides with no row or a zero row stay null.
        return new Positions(mode == "hedge_mode", margin,
            holdings.GetValueOrDefault("long"), holdings.GetValueOrDefault("short"));
    }

    // 历史成交以 tradeId 合并，避免相邻窗口边界处同一笔计算两次。
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        // A null symbol reads all supported symbols.
        if (symbol != null) Validate(symbol);
        // Keyed by symbol and trade id so a fill returned by two adjacent windows is kept once.
        var fills = new Dictionary<(string, string), TradeFill>();
        // Bitget accepts at most seven days per fill-history query, so the range is read in
        // windows.
        for (var start = from; start <= to; start = start.AddDays(7))
        {
            // Example: a range of ten days gives windows of days 0 to 7 and 7 to 10; the shared
            // boundary can return a fill twice, which the dictionary merges.
            var end = start.AddDays(7) < to ? start.AddDays(7) : to;
            List<(string, string)> filters =
            [
                ("productType", Product),
                ("startTime", start.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
                ("endTime", end.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))
            ];
            // The symbol filter is added only when one was given.
            if (symbol != null) filters.Add(("symbol", symbol));
            // Each window is paged to its end before the next window starts.
            await foreach (var row in ReadFillRowsAsync("/api/v2/mix/order/fill-history", [.. filters], token))
            {
                var currentSymbol = Text(row, "symbol");
                if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, currentSymbol)) ||
                    (symbol != null && currentSymbol != symbol)) continue;
                var fill = ParseFill(row, currentSymbol);
                // Fills outside the requested range are dropped.
                if (fill.Time < from || fill.Time > to) continue;
                // The same trade id seen twice must carry identical data.
                if (fills.TryGetValue((currentSymbol, fill.TradeId), out var existing) && existing != fill)
                    throw new InvalidDataException("Bitget 返回了冲突的成交数据。");
                // The first copy of a repeated trade is replaced by an equal one, so the result is
                // unchanged.
                fills[(currentSymbol, fill.TradeId)] = fill;
            }
            // Stops after the window that reaches to; a from later than to skips the loop and
            // returns an empty list.
            if (end == to) break;
        }
        // Newest fill first.
        return [.. fills.Values.OrderByDescending(fill => fill.Time)];
    }

    /// <summary>
    /// Reads every fill of one order through the same paging as the history read.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string orderId, CancellationToken token)
    {
        // Keyed by trade id to merge repeats across pages.
        var result = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        await foreach (var row in ReadFillRowsAsync("/api/v2/mix/order/fills",
                           [("productType", Product), ("symbol", symbol), ("orderId", orderId)], token))
        {
            var fill = ParseFill(row, symbol);
            // A fill for another order or symbol throws rather than being skipped.
            if (fill.OrderId != orderId || Text(row, "symbol") != symbol)
                throw new InvalidDataException("Bitget 分笔成交与委托不符。");
            // A repeated trade id must carry identical data.
            if (result.TryGetValue(fill.TradeId, out var existing) && existing != fill)
                throw new InvalidDataException("Bitget 返回了冲突的成交数据。");
            result[fill.TradeId] = fill;
        }
        return [.. result.Values];
    }

    /// <summary>
    /// Throws on a row missing ids, with non-positive size or price, or with an unparseable time.
    /// </summary>
    private static TradeFill ParseFill(JsonElement row, string symbol)
    {
        var tradeId = Text(row, "tradeId");
        var orderId = Text(row, "orderId");
        var units = Amount(row, "baseVolume");
        var price = Amount(row, "price");
        // Ids must be non-empty and size and price strictly positive.
        if (tradeId.Length == 0 || orderId.Length == 0 || units <= 0 || price <= 0)
            throw new InvalidDataException("Bitget 返回了无法识别的分笔成交。");
        var (side, intent) = ReadTradeDirection(row);
        // totalFee is negative when paid; several fee coins are not summed.
        var fees = row.TryGetProperty("feeDetail", out var detail) && detail.ValueKind == JsonValueKind.Array
            ? detail.EnumerateArray().ToArray()
            : [];
        // long.Parse throws when cTime is missing, because Text returns an empty string. The fee
        // is null unless exactly one fee entry exists, and the fee coin then defaults to USDT.
        return new TradeFill(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, "cTime"), CultureInfo.InvariantCulture)),
            Name, symbol, side, intent, price, units, "币",
            fees.Length == 1 ? Number(fees[0], "totalFee") : null,
            fees.Length == 1 ? Text(fees[0], "feeCoin") : "USDT",
            Number(row, "profit"), orderId, tradeId);
    }

    /// <summary>
    /// Maps the side and tradeSide fields to display text for the trade direction and position
    /// kind.
    /// </summary>
    private static (string Side, string Intent) ReadTradeDirection(JsonElement row)
    {
        var side = Text(row, "side");
        var tradeSide = Text(row, "tradeSide");
        // An unknown side is shown as unconfirmed rather than failing the read.
        if (side is not ("buy" or "sell")) return ("未确认", "未确认");
        var buy = side == "buy";
        // One-way trades end in "_single" (e.g. buy_single, reduce_sell_single).
        if (tradeSide.EndsWith("_single", StringComparison.Ordinal))
            return (buy ? "买" : "卖", "单向");
        // In hedge mode the side names the position: buy with close sells the long.
        if (tradeSide == "open") return (buy ? "买" : "卖", buy ? "多仓" : "空仓");
        // Example: side sell with a close tradeSide is shown as a buy on the short position.
        if (tradeSide.Contains("close", StringComparison.Ordinal)) return (buy ? "卖" : "买", buy ? "多仓" : "空仓");
        // A tradeSide that matches none of the cases is shown as unconfirmed.
        return ("未确认", "未确认");
    }

    // 以 idLessThan 游标向更早分页，不满一页或无游标即结束。
    private async IAsyncEnumerable<JsonElement> ReadFillRowsAsync(string path, (string, string)[] filters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        // Every cursor seen so far, used to detect a repeated page.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        // An empty cursor means the first page, requested without idLessThan.
        var cursor = "";
        while (true)
        {
            var data = await SendAsync(path, token,
                cursor.Length == 0 ? [.. filters, ("limit", "100")] : [.. filters, ("limit", "100"), ("idLessThan", cursor)]);
            // A reply without a fillList array is treated as an empty page, which ends the paging.
            var rows = data.TryGetProperty("fillList", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().ToArray()
                : [];
            foreach (var row in rows) yield return row;
            // endId of this page becomes the idLessThan of the next request.
            cursor = Text(data, "endId");
            // A short page or a missing endId means there are no older fills.
            if (rows.Length < 100 || cursor.Length == 0) yield break;
            // A repeated cursor would page forever.
            if (!cursors.Add(cursor)) throw new InvalidDataException("Bitget 重复返回同一页分笔成交。");
        }
    }

    /// <summary>公开行情：全部 USDT 永续的最优买卖价。</summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadMarketBooksAsync(
        HttpClient http, CancellationToken token)
    {
        // Unlike the single-symbol snapshot, rows with a missing or crossed price or a bad
        // timestamp are skipped instead of failing the whole read.
        var books = new Dictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        foreach (var row in (await SendPublicAsync(http, "/api/v2/mix/market/tickers", token,
                     [("productType", Product)])).EnumerateArray())
        {
            var symbol = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)) ||
                Number(row, "bidPr") is not { } bid || bid <= 0 || Number(row, "askPr") is not { } ask ||
                ask < bid || !long.TryParse(Text(row, "ts"), NumberStyles.None, CultureInfo.InvariantCulture, out var ts))
                continue;
            // A repeated symbol in the reply overwrites the earlier book.
            books[symbol] = new MarketBookSnapshot(new PositionBook(bid, ask), DateTimeOffset.FromUnixTimeMilliseconds(ts));
        }
        return books;
    }

    /// <summary>正常交易的 USDT 永续合约。</summary>
    internal static async Task<IReadOnlyList<ListedContract>> ReadListedContractsAsync(
        HttpClient http, CancellationToken token) =>
        [.. (await SendPublicAsync(http, "/api/v2/mix/market/contracts", token, [("productType", Product)]))
            .EnumerateArray()
            .Where(row => Text(row, "symbolStatus") == "normal" && Text(row, "quoteCoin") == "USDT" &&
                          PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, Text(row, "symbol"))))
            .Select(row => new ListedContract(Text(row, "baseCoin"), Text(row, "symbol")))];

    /// <summary>
    /// 自 start 起的日内行情：以 1 小时 K 线汇总开高低收和 USDT 成交额。
    /// </summary>
    internal static async Task<MarketScanQuote> ReadMarketDayAsync(
        HttpClient http, string symbol, DateTimeOffset start, CancellationToken token)
    {
        // An unsupported symbol throws before the request.
        Validate(symbol);
        // Each candle is [time, open, high, low, close, base volume, quote volume], oldest first.
        var candles = (await SendPublicAsync(http, "/api/v2/mix/market/candles", token,
            [("symbol", symbol), ("productType", Product), ("granularity", "1H"),
             ("startTime", start.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
             ("endTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)), ("limit", "24")]))
            .EnumerateArray()
            .Select(candle => candle.EnumerateArray().Select(value => ParseDecimal(value.ToString()) ??
                throw new InvalidDataException("Bitget K 线数值无效。")).ToArray())
            .OrderBy(candle => candle[0])
            .ToArray();
        // An empty reply throws instead of returning a quote with no prices.
        if (candles.Length == 0) throw new InvalidDataException("Bitget 未返回 " + symbol + " 的日内 K 线。");
        // Example: three candles give the first candle's open, the highest high, the lowest low,
        // the last candle's close and the sum of index 6 as turnover; limit 24 caps the day at 24
        // hourly candles.
        return new MarketScanQuote(symbol, candles[0][1], candles.Max(candle => candle[2]),
            candles.Min(candle => candle[3]), candles[^1][4], candles.Sum(candle => candle[6]));
    }

    /// <summary>
    /// 签名为 Base64(HMAC-SHA256(secret, 时间戳 + 方法 + 路径与查询串 + 请求体))。
    /// </summary>
    private async Task<JsonElement> SendAsync(string path, CancellationToken token,
        (string Field, string Value)[]? parameters = null, string? body = null)
    {
        // The signed string uses this exact path and query, so the request URL must be built from
        // the same target.
        var target = path + Query(parameters);
        // A body makes the request a POST; otherwise it is a GET.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, BaseAddress + target);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Unix time in milliseconds, sent both in the header and inside the signed string.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // A null body concatenates as an empty string, so GET requests sign only timestamp, method
        // and target.
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes(timestamp + request.Method.Method + target + body));
        request.Headers.Add("ACCESS-KEY", key);
        request.Headers.Add("ACCESS-SIGN", Convert.ToBase64String(signature));
        request.Headers.Add("ACCESS-TIMESTAMP", timestamp);
        request.Headers.Add("ACCESS-PASSPHRASE", passphrase);
        // The passphrase and key headers are added before sending; ReadDataAsync adds the user
        // agent.
        return await ReadDataAsync(client, request, path, token);
    }

    /// <summary>
    /// Public endpoints are sent without any signature headers.
    /// </summary>
    private static async Task<JsonElement> SendPublicAsync(HttpClient http, string path, CancellationToken token,
        (string Field, string Value)[] parameters)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path + Query(parameters));
        return await ReadDataAsync(http, request, path, token);
    }

    /// <summary>
    /// Empty for null or no parameters; values are escaped while field names are sent as they are.
    /// </summary>
    private static string Query((string Field, string Value)[]? parameters) =>
        parameters is not { Length: > 0 } ? "" :
        "?" + string.Join("&", parameters.Select(pair => pair.Field + "=" + Uri.EscapeDataString(pair.Value)));

    private static async Task<JsonElement> ReadDataAsync(HttpClient http, HttpRequestMessage request, string path,
        CancellationToken token)
    {
        // Added here so both signed and public requests carry the same user agent.
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        using var response = await http.SendAsync(request, token);
        // A non-success HTTP status throws before the body is parsed.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // A code other than 00000 fails even on HTTP 200.
        var code = Text(document.RootElement, "code");
        if (code != "00000") throw new InvalidDataException($"Bitget {path} 返回错误码 {code}。");
        // The clone keeps the data valid after the document is disposed.
        return document.RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// Shared guard for every method that takes a symbol from its caller.
    /// </summary>
    private static void Validate(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
            throw new ArgumentException("请输入 Bitget USDT 永续合约代码，例如 BTCUSDT。", nameof(symbol));
    }

    /// <summary>
    /// Accepts string or number values; a missing field, another kind or a non-object row gives an
    /// empty string.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// NumberStyles.Float allows a sign, decimal point and exponent but no thousands separators;
    /// unparseable text gives null.
    /// </summary>
    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    private static decimal? Number(JsonElement row, string field) => ParseDecimal(Text(row, field));

    /// <summary>
    /// Like Number, but throws naming the field when it is missing or unparseable.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException($"Bitget 缺少 {field}。");

    /// <summary>阻止创建时间、保证金或持仓模式已变化的旧清仓目标；数量可因部分平仓而减少。</summary>
    private void ConfirmClearTarget(string symbol, Positions positions, bool isLong)
    {
        // A side with no holding or no recorded target passes. Example: a recorded target of 5
        // units now holding 3 passes if margin, mode and creation time are unchanged.
        if (positions.Get(isLong) is { } holding && _clearTargets.TryGetValue((symbol, isLong), out var original) &&
            holding.Describe(positions.Hedge) != original with { Units = holding.Units })
            throw new InvalidDataException("Bitget 持仓创建时间或模式已变化，请核对当前持仓。");
    }

    /// <summary>
    /// A record, so equality compares units, margin mode and creation time together.
    /// </summary>
    private sealed record Holding(decimal Units, string Margin, long? CreatedAt)
    {
        /// <summary>OpenType 1 逐仓、2 全仓；Mode 1 双向、3 单向。</summary>
        internal ClosePositionBefore Describe(bool hedge) => new(
            0, Margin switch { "crossed" => 2, "isolated" => 1, _ => 0 }, hedge ? 1 : 3, Units, CreatedAt);
    }

    /// <summary>
    /// Allowed is true for normal and limit_open statuses.
    /// </summary>
    private sealed record TradingState(Positions Positions, PerpetualQuantityRule Rule, bool Allowed);

    /// <summary>
    /// Hedge is true for hedge_mode; Margin is the account's margin mode for the symbol.
    /// </summary>
    private sealed record Positions(bool Hedge, string Margin, Holding? Long, Holding? Short)
    {
        /// <summary>
        /// Picks the long or short holding; null when that side holds nothing.
        /// </summary>
        internal Holding? Get(bool isLong) => isLong ? Long : Short;
    }
}

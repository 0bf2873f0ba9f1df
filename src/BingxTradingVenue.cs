/*
 * Adapts the exchange's USDT-settled perpetual swap REST API to the program's venue interfaces. It
 * reads equity, positions, trade history and a trading snapshot, submits market orders, and closes
 * positions by exchange position id. Every request goes through SendAsync, which signs
 * authenticated calls with HMAC-SHA256 over the sorted query, rejects cached or non-zero-code
 * replies, and returns a cloned "data" element. ReadTradingSnapshotAsync must run for a symbol
 * before SubmitMarketAsync, because it stores the mode, quantity rule and open/close permissions
 * in _states, which submission checks. Closing hands its sequencing to
 * PositionIdClose.ExecuteAsync through callbacks that share captured locals.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed class BingxTradingVenue(HttpClient client, string apiKey, string secret)
    : IPerpetualTradingVenue, IPerpetualEquityVenue, IPositionIdCloseVenue
{
    private readonly HttpClient _http = client;
    private readonly string _apiKey = apiKey;
    private readonly string _secret = secret;
    /// <summary>
    /// Latest snapshot state per symbol, written by ReadTradingSnapshotAsync and required by
    /// SubmitMarketAsync. An order for a symbol with no entry is refused before sending. Keys
    /// compare ordinally, so symbols differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradeState> _states = new(StringComparer.Ordinal);

    internal const string BaseAddress = "https://open-api.bingx.com";
    internal const string Name = "BingX";
    private const string Prefix = "/openApi/swap";
    public string Exchange => Name;

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        // Single throws if the balance array has no USDT row or has more than one, so an ambiguous
        // balance never yields a number. A missing equity field throws inside Decimal.
        var root = await SendAsync(HttpMethod.Get, "/v3/user/balance", [], true, cancellationToken);
        var row = root.EnumerateArray().Single(row => Text(row, "asset") == "USDT");
        return Decimal(row, "equity");
    }

    /// <summary>
    /// With a symbol, only that symbol is requested and rows are filtered again locally; a null
    /// symbol reads every position. Zero-amount rows drop out because ParseOpenPosition returns
    /// null for them.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        var root = await ReadPositionRowsAsync(symbol, token);
        var positions = new List<VenueContractPosition>();
        foreach (var row in root.EnumerateArray())
        {
            var id = Text(row, "symbol");
            // && binds tighter than ||, so this skips non-USDT rows, and also rows of another
            // symbol when a symbol was requested.
            if (Text(row, "currency") != "USDT" || symbol is not null && id != symbol) continue;
            var position = ParseOpenPosition(row);
            if (position is not null) positions.Add(position);
        }
        return [.. positions];
    }

    public async Task<PositionCloseTarget[]> ReadCloseTargetsAsync(CancellationToken token)
    {
        // Each open USDT position is paired with its positionId text. ParseOpenPosition throws on
        // a malformed symbol, so one bad row fails the whole read.
        return [.. (await ReadPositionRowsAsync(null, token)).EnumerateArray()
            .Where(row => Text(row, "currency") == "USDT")
            .Select(row => (id: Text(row, "positionId"), position: ParseOpenPosition(row)))
            .Where(row => row.position is not null)
            .Select(row => new PositionCloseTarget(row.id, row.position!))];
    }

    public async Task<bool> VerifyMissingCloseAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // An id that does not parse returns false rather than concluding the position is gone.
        // Otherwise the result is true when the id is absent from the symbol's rows, or is listed
        // with zero amount.
        if (PositionIdClose.ParseId(attempt.ExchangePositionId) is null)
            return false;
        var row = await ReadNativeCloseRowAsync(attempt.Symbol, attempt.ExchangePositionId, token);
        return row.ValueKind == JsonValueKind.Undefined || ParseOpenPosition(row) is null;
    }

    /// <summary>
    /// Four callbacks go to PositionIdClose.ExecuteAsync: refresh the row, post the close, judge
    /// whether an earlier attempt was rejected, and guard before sending. The refresh writes
    /// positionSide, available and current, and the later callbacks read those, so they rely on the
    /// refresh having run first.
    /// </summary>
    public Task<string> ClosePositionAsync(
        PositionCloseTarget planned,
        PerpetualOrderRecovery? recovery,
        Func<bool> authorized,
        CancellationToken token,
        Action<string>? reportIssue = null)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "+12" and " 12" fail, and
        // zero is refused by the next test. A null margin mode is refused as well.
        if (!long.TryParse(planned.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var positionId)
            || positionId <= 0 || planned.Holding.Position.Margin is null)
            throw new InvalidDataException("BingX 持仓缺少可核对的编号或保证金模式。");
        var symbol = planned.Holding.Symbol;
        // Until the refresh callback runs, these stay empty or null. In that state the rejection
        // check yields false, because current is null, and the guard throws, because available is
        // null.
        var positionSide = "";
        decimal? available = null;
        PositionCloseTarget? current = null;
        return PositionIdClose.ExecuteAsync(
            Name, planned, recovery, authorized,
            async ct =>
            {
                var row = await ReadNativeCloseRowAsync(symbol, planned.Id, ct);
                if (row.ValueKind == JsonValueKind.Undefined)
                {
                    // A missing id clears current, so a later rejection check cannot match a stale
                    // quantity.
                    current = null;
                    return null;
                }
                positionSide = Text(row, "positionSide");
                // The available amount is compared as an absolute value. A missing or unparsable
                // value leaves null, which the pre-send guard refuses.
                available = ParseDecimal(Text(row, "availableAmt")) is { } amount ? Math.Abs(amount) : null;
                var currentHolding = ParseOpenPosition(row);
                var refreshed = currentHolding is null ? null : new PositionCloseTarget(planned.Id, currentHolding);
                current = refreshed;
                return refreshed;
            },
            async ct =>
            {
                // The close is addressed by position id alone. The receipt must echo the same id,
                // or the call throws instead of returning an order id.
                var root = await SendAsync(
                    HttpMethod.Post, "/v1/trade/closePosition",
                    [("positionId", planned.Id)], true, ct);
                if (Text(root, "positionId") != planned.Id)
                    throw new InvalidDataException("BingX 平仓回执的持仓编号与原仓位不符。");
                return OrderId(root);
            },
            token, "",
            async (previous, isLong, ct) =>
            {
                var filled = 0m;
                if (!string.IsNullOrEmpty(previous.ExchangeOrderId))
                {
                    var queried = await SendAsync(
                        HttpMethod.Get, "/v2/trade/order",
                        [("symbol", symbol), ("orderId", previous.ExchangeOrderId)], true, ct);
                    // Order replies may wrap the order in "order" or return it flat; both shapes
                    // are read the same way.
                    var order = queried.TryGetProperty("order", out var child) ? child : queried;
                    var status = Text(order, "status");
                    // Every test must hold: same id, symbol and MARKET type; the positionSide seen
                    // at refresh; the planned direction; the closing side (SELL for long);
                    // original quantity equal to the attempt's units; and a parsed executed
                    // quantity below those units. The refreshed quantity must also equal the
                    // remainder: with 10 units and executedQty 3, current must show 7. The
                    // embedded assignment keeps filled for the status test.
                    var rejected = OrderId(order) == previous.ExchangeOrderId
                        && Text(order, "symbol") == symbol
                        && Text(order, "type") == "MARKET"
                        && Text(order, "positionSide") == positionSide
                        && isLong == planned.Holding.Position.IsLong
                        && Text(order, "side") == (isLong ? "SELL" : "BUY")
                        && ParseDecimal(Text(order, "origQty")) == previous.OrderUnits
                        && ParseDecimal(Text(order, "executedQty")) is { } confirmedFilled
                        && (filled = confirmedFilled) >= 0 && filled < previous.OrderUnits
                        && current?.Holding.Position.Quantity == previous.OrderUnits - filled;
                    // A cancelled order counts as rejected even after a partial fill, since the
                    // quantity test above already accounts for the filled part. FAILED counts only
                    // when nothing filled.
                    return rejected && (status is "CANCELED" or "CANCELLED"
                        || status == "FAILED" && filled == 0);
                }
                // Without a recorded order id there is nothing to query, so the earlier attempt is
                // never treated as rejected.
                return false;
            },
            () =>
            {
                // Sending is refused when the available amount differs from the planned quantity,
                // for example when part of the position is held by other orders.
                // ClearOrderNotSubmittedException marks that no order went out.
                if (available != planned.Holding.Position.Quantity)
                    throw new ClearOrderNotSubmittedException(
                        "BingX 当前可平数量与持仓数量不符，本笔未发单。");
            },
            reportIssue: reportIssue);
    }

    /// <summary>
    /// Finds the row with the given id among the symbol's positions. SingleOrDefault throws if the
    /// id appears twice, and a default element (Undefined) means the id is absent.
    /// </summary>
    private async Task<JsonElement> ReadNativeCloseRowAsync(
        string symbol, string? id, CancellationToken token)
    {
        var root = await ReadPositionRowsAsync(symbol, token);
        var row = root.EnumerateArray()
            .SingleOrDefault(item => Text(item, "positionId") == id);
        if (row.ValueKind != JsonValueKind.Undefined)
        {
            if (Text(row, "symbol") != symbol || Text(row, "currency") != "USDT")
                throw new InvalidDataException("BingX 返回的持仓编号与请求的合约或结算币种不符。");
        }
        else if (root.EnumerateArray().Any(item =>
            Text(item, "symbol") != symbol || Text(item, "currency") != "USDT"
            || Decimal(item, "positionAmt") != 0 && PositionIdClose.ParseId(Text(item, "positionId")) is null))
        {
            throw new InvalidDataException("BingX 返回的持仓范围或编号无效，无法确认目标持仓是否已平。");
        }
        return row;
    }

    private static VenueContractPosition? ParseOpenPosition(JsonElement row)
    {
        var symbol = Text(row, "symbol");
        // Called for its check only: a malformed symbol throws before any field is read.
        SymbolParameter(symbol);
        var amount = Decimal(row, "positionAmt");
        if (amount == 0) return null;
        // Any value other than true or false, in any case, gives a null margin mode, which
        // ClosePositionAsync later refuses.
        var margin = Text(row, "isolated").ToLowerInvariant() switch
        { "true" => "逐仓", "false" => "全仓", _ => null };
        return new VenueContractPosition(symbol, new VenuePositionDisplay(
            IsLongPosition(row, amount, true),
            Math.Abs(amount),
            "币",
            ParseDecimal(Text(row, "avgPrice")),
            ParseDecimal(Text(row, "unrealizedProfit")),
            "USDT", margin));
    }

    /// <summary>
    /// Without a symbol, one unpaged request covers the range. With a symbol, a paged endpoint is
    /// read 1000 rows at a time until a short page arrives.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        // An inverted range returns an empty list without any request.
        if (from > to) return [];
        // Fills with a trade id are keyed by symbol and id for deduplication. Rows without an id
        // cannot be matched, so they are all kept.
        var fills = new Dictionary<(string Symbol, string Id), TradeFill>();
        var rowsWithoutId = new List<TradeFill>();

        JsonElement root;
        if (symbol is null)
        {
            root = await ReadFillRowsAsync([], from, to, token);
            ReadRows(root);
        }
        else
        {
            (string Key, string Value)[] filters =
            [
                .. SymbolParameter(symbol),
                ("currency", "USDT"),
                ("startTs", from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
                ("endTs", to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
                ("pageSize", 1000.ToString(CultureInfo.InvariantCulture))
            ];
            // Each page is fingerprinted by the raw text of its first and last rows. A repeated
            // fingerprint means the same page came back again, and continuing would loop forever,
            // so the call throws.
            var signatures = new HashSet<(string, string)>();
            for (var page = 1; ; page++)
            {
                JsonElement pageRoot;
                try
                {
                    // Pages after the first wait 250 ms; the first request is sent at once.
                    if (page > 1)
                        await Task.Delay(TimeSpan.FromMilliseconds(250), token);
                    pageRoot = await SendAsync(
                        HttpMethod.Get, "/v2/trade/fillHistory",
                        [.. filters,
                        ("pageIndex", page.ToString(CultureInfo.InvariantCulture))],
                        true, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                // The payload is either a bare array or an object holding fill_orders; GetProperty
                // throws if it is neither.
                var array = pageRoot.ValueKind == JsonValueKind.Array
                    ? pageRoot : pageRoot.GetProperty("fill_orders");
                var count = array.GetArrayLength();
                if (count > 0
                    && !signatures.Add((array[0].GetRawText(), array[count - 1].GetRawText())))
                    throw new InvalidDataException("BingX 重复返回同一页成交明细。");
                ReadRows(array);
                // A page shorter than the requested 1000 is the last. Page sizes of 1000, 1000 and
                // 37 mean three requests.
                if (count < 1000) break;
            }
        }

        return [.. fills.Values.Concat(rowsWithoutId).OrderByDescending(fill => fill.Time)];

        void ReadRows(JsonElement rows)
        {
            foreach (var row in rows.EnumerateArray())
            {
                var rowSymbol = Text(row, "symbol");
                // Rows are skipped for pairs PerpetualPairConfiguration does not support, for
                // another symbol when one was asked for, and for currencies other than empty or
                // USDT.
                if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Exchange, rowSymbol)) || symbol is not null && rowSymbol != symbol
                    || Text(row, "currency") is not ("" or "USDT"))
                    continue;
                var fill = ReadFill(row);
                // Fills outside the range are dropped locally, with both ends inclusive.
                if (fill.Time < from || fill.Time > to) continue;
                // On the paged path a missing qty means ReadFill used volume instead, so the unit
                // label is swapped for one marking the unit as unconfirmed.
                if (symbol is not null && ParseDecimal(Text(row, "qty")) is null)
                    fill = fill with { QuantityUnit = "单位待确认" };
                // A repeated key with an equal record (record value equality) is ignored; a
                // repeated key with a differing record throws.
                if (fill.TradeId.Length == 0) rowsWithoutId.Add(fill);
                else if (!fills.TryAdd((rowSymbol, fill.TradeId), fill)
                    && fills[(rowSymbol, fill.TradeId)] != fill)
                    throw new InvalidDataException("BingX 返回了冲突的成交明细。");
            }
        }
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken cancellationToken)
    {
        // Contracts, rules, mode and fees are requested concurrently. Positions wait for the mode,
        // which decides how BOTH rows are read, and the ticker is fetched last.
        var contractsTask = SendAsync(HttpMethod.Get, "/v2/quote/contracts", SymbolParameter(symbol), false, cancellationToken);
        var rulesTask = SendAsync(HttpMethod.Get, "/v1/tradingRules",
            [.. SymbolParameter(symbol), ("timestamp", NowMilliseconds())], false, cancellationToken);
        var modeTask = ReadModeAsync(cancellationToken);
        var feeTask = SendAsync(HttpMethod.Get, "/v2/user/commissionRate", [], true, cancellationToken);
        await Task.WhenAll(contractsTask, rulesTask, modeTask, feeTask);
        var positions = await ReadPositionsAsync(symbol, modeTask.Result, cancellationToken);
        var contracts = contractsTask.Result;
        // Single throws unless exactly one contract matches the symbol.
        var contract = contracts.EnumerateArray().Single(item => Text(item, "symbol") == symbol);
        // quantityPrecision must be plain digits between 0 and 18; NumberStyles.None already
        // rejects "-1".
        if (Text(contract, "currency") != "USDT"
            || !int.TryParse(Text(contract, "quantityPrecision"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var digits) || digits is < 0 or > 18)
            throw new InvalidDataException("BingX USDT 永续合约参数无效。");
        var statusText = Text(contract, "status");
        // Opening needs status "1" plus the API open flag. Closing needs the API close flag, with
        // status "1", or status "25" only in one-way mode.
        var canOpen = statusText == "1" && IsTrue(contract, "apiStateOpen");
        var canClose = IsTrue(contract, "apiStateClose")
            && (statusText == "1" || statusText == "25" && !modeTask.Result);

        var quote = await SendAsync(HttpMethod.Get, "/v2/quote/ticker",
            SymbolParameter(symbol), false, cancellationToken);
        if (Text(quote, "symbol") != symbol) throw new InvalidDataException("BingX 返回的盘口品种不符。");
        var step = 1m;
        // The step is 10 to the power of minus digits: 3 digits gives 0.001, and 0 gives 1.
        for (var index = 0; index < digits; index++) step /= 10;
        var rules = rulesTask.Result;
        // The minimum takes the larger of the two minimum sizes. The per-order maximum is the
        // smaller of the best bid and ask sizes, so an order stays within top-of-book depth.
        var quantity = new QuantityRule(step,
            Math.Max(Decimal(rules, "minSizeCoin"), Decimal(contract, "tradeMinQuantity")),
            Math.Min(Decimal(quote, "bidQty"), Decimal(quote, "askQty")));
        var rule = new PerpetualQuantityRule(Text(contract, "asset"), 1m, quantity,
            Math.Max(Decimal(rules, "minSizeUsd"), Decimal(contract, "tradeMinUSDT")));
        var book = new PositionBook(Decimal(quote, "bidPrice"), Decimal(quote, "askPrice"));
        var fees = feeTask.Result;
        var takerRate = Decimal(fees.GetProperty("commission"), "takerCommissionRate");
        // Overwrites any earlier state, so the next order for this symbol is checked against this
        // snapshot.
        _states[symbol] = new TradeState(modeTask.Result, rule, canOpen, canClose);
        return new PerpetualTradingSnapshot(rule, book, Time(quote, "closeTime"),
            takerRate, positions.Long, positions.Short, null, canOpen, canClose);
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice,
        CancellationToken cancellationToken)
    {
        // Throws ArgumentException for a malformed symbol before any check or request.
        SymbolParameter(symbol);
        // clientOrderId must be 32 hex digits (Guid "N" format). Any failed condition throws
        // ClearOrderNotSubmittedException, and nothing is sent.
        if (referencePrice <= 0 || !Guid.TryParseExact(clientOrderId, "N", out _)
            || !_states.TryGetValue(symbol, out var state) || !state.Rule.IsValid
            || !state.Rule.OrderUnits.Accepts(orderUnits)
            || (reduceOnly ? !state.CanClose : !state.CanOpen))
            throw new ClearOrderNotSubmittedException("BingX 委托参数或合约状态未确认，本笔未发单。");

        // True when a buy opens or a sell closes; isBuy false with reduceOnly true means closing a
        // long.
        var targetsLong = isBuy != reduceOnly;
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken, async () =>
        {
            // The live mode must still match the snapshot, and positions are re-read just before
            // sending.
            if (await ReadModeAsync(cancellationToken) != state.Hedge)
                throw new InvalidOperationException("BingX 持仓模式已变化。");
            var positions = await ReadPositionsAsync(symbol, state.Hedge, cancellationToken);
            // A close needs the targeted side equal to orderUnits and the opposite side at zero;
            // closing a long of 5 needs Long 5 and Short 0. An open needs no position at all.
            if (reduceOnly
                    ? (targetsLong ? positions.Long : positions.Short) != orderUnits
                        || (targetsLong ? positions.Short : positions.Long) != 0
                    : positions.Long != 0 || positions.Short != 0)
                throw new InvalidOperationException("BingX 仓位数量或方向已变化。");
        });

        var parameters = new List<(string Key, string Value)>
        {
            new("symbol", symbol),
            new("side", isBuy ? "BUY" : "SELL"),
            new("positionSide", state.Hedge ? (targetsLong ? "LONG" : "SHORT") : "BOTH"),
            new("type", "MARKET"),
            new("quantity", QuantityRule.Format(orderUnits)),
            new("clientOrderId", clientOrderId)
        };
        // In hedge mode positionSide already fixes direction, so reduceOnly is sent only in
        // one-way mode.
        if (reduceOnly && !state.Hedge) parameters.Add(new("reduceOnly", "true"));
        // Taken before sending; fill reads start one minute earlier than this.
        var submitted = DateTimeOffset.UtcNow;
        var timing = System.Diagnostics.Stopwatch.StartNew();
        var root = await SendAsync(HttpMethod.Post, "/v2/trade/order", parameters, true, cancellationToken);
        var order = root.TryGetProperty("order", out var child) ? child : root;
        var id = OrderId(order);
        // The order id must be non-empty ASCII digits, and the reply must echo both the symbol and
        // the clientOrderId.
        if (id.Length == 0 || !id.All(char.IsAsciiDigit)
            || Text(order, "symbol") != symbol || Text(order, "clientOrderId") != clientOrderId)
            throw new InvalidDataException("BingX 订单编号或合约代码与委托不符。");
        // The delegate reads fills only when the receipt's caller invokes it.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", id, referencePrice, submitted, timing.Elapsed,
            token => ReadFillsAsync(symbol, id, isBuy, reduceOnly, submitted, token));
    }

    private async Task<bool> ReadModeAsync(CancellationToken cancellationToken)
    {
        var root = await SendAsync(HttpMethod.Get, "/v1/positionSide/dual", [], true, cancellationToken);
        // True means hedge (dual-side) mode. Boolean JSON values stringify as "True" or "False",
        // so the text is lowered before matching.
        return Text(root, "dualSidePosition").ToLowerInvariant() switch
        {
            "true" => true,
            "false" => false,
            _ => throw new InvalidDataException("BingX 返回未知持仓模式。")
        };
    }

    /// <summary>
    /// Returns absolute long and short quantities for the symbol, with zero for an absent side. Any
    /// open row for another symbol or currency, or with part of its amount tied up (availableAmt
    /// differs), throws.
    /// </summary>
    private async Task<(decimal Long, decimal Short)> ReadPositionsAsync(
        string symbol, bool hedge, CancellationToken cancellationToken)
    {
        var root = await ReadPositionRowsAsync(symbol, cancellationToken);
        var result = new Dictionary<bool, decimal>();
        foreach (var row in root.EnumerateArray())
        {
            var amount = Decimal(row, "positionAmt");
            if (amount == 0) continue;
            if (Text(row, "symbol") != symbol || Text(row, "currency") != "USDT"
                || Math.Abs(Decimal(row, "availableAmt")) != Math.Abs(amount))
                throw new InvalidDataException("BingX 返回了不匹配或已被委托占用的仓位。");
            // BOTH rows are accepted only in one-way mode, where the sign of the amount gives the
            // direction.
            var isLong = IsLongPosition(row, amount, !hedge);
            // A second row in the same direction fails TryAdd. In one-way mode, rows in both
            // directions also throw.
            if (!result.TryAdd(isLong, Math.Abs(amount)) || !hedge && result.Count > 1)
                throw new InvalidDataException("BingX 同方向存在拆分仓位，无法按当前组合安全平仓。");
        }
        return (result.GetValueOrDefault(true), result.GetValueOrDefault(false));
    }

    private Task<JsonElement> ReadPositionRowsAsync(
        string? symbol, CancellationToken token)
        => SendAsync(HttpMethod.Get, "/v2/user/positions",
            symbol is null ? [] : SymbolParameter(symbol), true, token);

    /// <summary>
    /// LONG is accepted only with a positive amount, and SHORT with any sign. BOTH uses the sign
    /// when allowed: BOTH with -3 is short. Anything else throws.
    /// </summary>
    private static bool IsLongPosition(JsonElement row, decimal amount, bool allowBoth)
        => Text(row, "positionSide") switch
        {
            "LONG" when amount > 0 => true,
            "SHORT" => false,
            "BOTH" when allowBoth => amount > 0,
            _ => throw new InvalidDataException("BingX 持仓方向不明。")
        };

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string orderId, bool isBuy, bool closing, DateTimeOffset submitted, CancellationToken cancellationToken)
    {
        // Fills are read for this order id from one minute before submission up to now.
        var root = await ReadFillRowsAsync([..SymbolParameter(symbol), ("orderId", orderId)],
            submitted.AddMinutes(-1), DateTimeOffset.UtcNow, cancellationToken);
        var fillsById = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in root.EnumerateArray())
        {
            if (Text(row, "symbol") != symbol || OrderId(row) != orderId) continue;
            var fill = ReadFill(row);
            var expectedSide = isBuy ? "买" : "卖";
            var expectedPosition = isBuy != closing ? "多仓" : "空仓";
            // "—" and the one-way label are ReadFill's placeholders for unknown values and are
            // accepted. Known side or position values must match the order.
            if ((fill.Side != "—" && fill.Side != expectedSide)
                || (fill.PositionSide != "单向" && fill.PositionSide != expectedPosition)
                || Text(row, "currency") is not ("" or "USDT"))
                throw new InvalidDataException("BingX 成交数据与委托不符。");
            // A missing trade id is replaced by one built from the order id, time, price and
            // quantity.
            var tradeId = fill.TradeId.Length > 0 ? fill.TradeId
                : FormattableString.Invariant($"{orderId}/{fill.Time:O}/{fill.Price}/{fill.Quantity}");
            var normalized = fill with
            {
                Side = expectedSide,
                PositionSide = expectedPosition,
                TradeId = tradeId,
                RealizedPnl = fill.RealizedPnl ?? (closing ? null : 0)
            };
            // With a real trade id, identical repeats are tolerated and differing ones throw. With
            // a built id, any repeat throws, since identical fills cannot be told apart.
            if (!fillsById.TryAdd(tradeId, normalized)
                && (fill.TradeId.Length == 0 || fillsById[tradeId] != normalized))
                throw new InvalidDataException("BingX 返回重复成交，无法确认全量成交。");
        }
        return [.. fillsById.Values.OrderBy(fill => fill.Time)];
    }

    private async Task<JsonElement> ReadFillRowsAsync(
        (string Key, string Value)[] filters, DateTimeOffset from, DateTimeOffset to,
        CancellationToken token)
    {
        // A single unpaged request that always adds USDT currency, COIN trading unit and the
        // millisecond bounds.
        var path = "/v2/trade/allFillOrders";
        var page = await SendAsync(HttpMethod.Get, path,
            [..filters,
                ("currency", "USDT"),
                ("tradingUnit", "COIN"),
                ("startTs", from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
                ("endTs", to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))],
            true, token);
        return page.ValueKind == JsonValueKind.Array
            ? page : page.GetProperty("fill_orders");
    }

    private TradeFill ReadFill(JsonElement row)
    {
        var id = OrderId(row);
        var symbol = Text(row, "symbol");
        // Quantity falls back to volume when qty is missing. A missing order id or a non-positive
        // quantity or price throws.
        var quantity = ParseDecimal(Text(row, "qty")) ?? Decimal(row, "volume");
        var price = Decimal(row, "price");
        if (id.Length == 0 || quantity <= 0 || price <= 0)
            throw new InvalidDataException("BingX 成交编号、价格或数量无效。");
        var side = Text(row, "side") switch { "BUY" => "买", "SELL" => "卖", _ => "—" };
        var directed = Text(row, "positionSide") switch
        {
            "LONG" => "多仓",
            "SHORT" => "空仓",
            _ => "单向"
        };
        // The fee currency falls back from feeAsset to currency, and then to USDT.
        var quoteCurrency = Text(row, "feeAsset");
        if (quoteCurrency.Length == 0) quoteCurrency = Text(row, "currency");
        if (quoteCurrency.Length == 0) quoteCurrency = "USDT";
        // filledTime is tried first, then filledTm, both parsed as dates assumed UTC. The last
        // fallback reads "time" as epoch milliseconds and throws if it is missing.
        var time = DateTimeOffset.TryParse(Text(row, "filledTime"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed)
            || DateTimeOffset.TryParse(Text(row, "filledTm"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out parsed)
            ? parsed : Time(row, "time");
        // The fee falls back to commission and stays null when neither parses.
        var fee = ParseDecimal(Text(row, "fee")) ?? ParseDecimal(Text(row, "commission"));
        return new TradeFill(time, Exchange, symbol, side, directed, price, quantity, "币",
             fee, quoteCurrency, ParseDecimal(Text(row, "realizedPnl")), id, Text(row, "tradeId"));
    }
    private async Task<JsonElement> SendAsync(
        HttpMethod method, string path, IEnumerable<(string Key, string Value)> parameters,
        bool authenticated, CancellationToken cancellationToken)
    {
        // Signed calls get recvWindow 5000 and the current timestamp before the query is built.
        if (authenticated)
            parameters = [.. parameters,
                new("recvWindow", "5000"), new("timestamp", NowMilliseconds())];
        // Keys are sorted ordinally and values URL-escaped. The signature covers this exact text,
        // e.g. "recvWindow=5000&symbol=BTC-USDT&timestamp=…", so the sent query must match it.
        var query = string.Join("&", parameters
            .OrderBy(parameter => parameter.Key, StringComparer.Ordinal)
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value)));
        if (authenticated)
        {
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(query));
            // The lowercase hex signature is appended last and is not part of the signed text.
            query += "&signature=" + Convert.ToHexString(signature).ToLowerInvariant();
        }

        using var request = new HttpRequestMessage(method, "https://open-api.bingx.com/openApi/swap" + path + (query.Length > 0 ? "?" + query : ""));
        if (authenticated)
        {
            request.Headers.Add("X-BX-APIKEY", _apiKey);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        }
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A positive Age header on a signed reply is treated as cached account data and rejected.
        if (authenticated && response.Headers.Age is { } age && age > TimeSpan.Zero)
            throw new InvalidDataException("BingX 返回了缓存的账户数据。");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Any code other than "0" throws with the path and code, even on HTTP success.
        if (Text(document.RootElement, "code") != "0")
            throw new InvalidOperationException($"BingX {path} 返回 {Text(document.RootElement, "code")}。");
        // Cloned so the element stays valid after the JsonDocument is disposed.
        return document.RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// "BTC-USDT" passes. "-USDT" (length 5) and "BTC_X-USDT" (an underscore in the base) throw.
    /// </summary>
    private static (string Key, string Value)[] SymbolParameter(string symbol)
        => symbol.Length > 5 && symbol.EndsWith("-USDT", StringComparison.Ordinal)
            && symbol[..^5].All(char.IsAsciiLetterOrDigit)
            ? [("symbol", symbol)] : throw new ArgumentException("请输入 BingX USDT 永续合约代码，例如 BTC-USDT。", nameof(symbol));

    private static string OrderId(JsonElement element)
        => Text(element, "orderID") is { Length: > 0 } value ? value : Text(element, "orderId");
    private static string NowMilliseconds()
        => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    private static bool IsTrue(JsonElement element, string field) => string.Equals(Text(element, field), "true", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Non-objects and missing fields give an empty string, so callers' comparisons fail rather
    /// than throw.
    /// </summary>
    private static string Text(JsonElement element, string field)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(field, out var value) ? value.ToString() : "";
    private static DateTimeOffset Time(JsonElement row, string field)
        => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, field), CultureInfo.InvariantCulture));
    private static decimal Decimal(JsonElement row, string field)
        => ParseDecimal(Text(row, field)) ?? throw new InvalidDataException("BingX 数值字段 " + field + " 缺失。");
    /// <summary>
    /// NumberStyles.Float allows signs, decimals and exponents but not thousands separators;
    /// failure gives null.
    /// </summary>
    private static decimal? ParseDecimal(string number)
        => decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    private sealed record TradeState(bool Hedge, PerpetualQuantityRule Rule, bool CanOpen, bool CanClose);
}

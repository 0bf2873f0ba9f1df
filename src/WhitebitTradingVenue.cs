/*
 * Connects the program to the exchange's USDT-margined perpetual futures through its v4 REST API.
 * Public GETs read markets and order books. Private POSTs carry a signed Base64 JSON payload with
 * a nonce that always increases. ReadTradingSnapshotAsync must run for a symbol before
 * SubmitMarketAsync, because it records the account's hedge mode in _hedged and orders depend on
 * it. In account-clear mode the snapshot also keeps the lot rule and the open positions, and every
 * close order re-reads mode and positions before it is sent. RecoverClearAsync ties an earlier
 * close attempt to its order and to the remaining position through order and position history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

/// <summary>
/// _hedged is a concurrent dictionary, while _clearSnapshots and _clearTargets are plain
/// dictionaries that are read and written from the async methods below.
/// </summary>
internal sealed class WhitebitTradingVenue : IRecoverableAccountCloseVenue,
    IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// One nonzero position row as read in clear mode. Opened and Modified hold the exchange's
    /// second values. Record equality compares all five fields, which ValidateCloseTargetAsync uses
    /// to detect any change.
    /// </summary>
    private sealed record ClearPosition(long Id, string Side, decimal Units, decimal Opened, decimal Modified)
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||: hedge rows are long only when LONG, while a one-way
        /// BOTH row is long when its units are positive.
        /// </summary>
        internal bool IsLong => Side == "LONG" || Side == "BOTH" && Units > 0m;

        /// <summary>
        /// The second value is 1 for one-way and 2 for hedge (RecoverClearAsync reads it as
        /// OpenType), the third is 1 for long and 2 for short (read as Mode). Times go from seconds
        /// to milliseconds, e.g. 12.345 becomes 12345.
        /// </summary>
        internal ClosePositionBefore Describe() => new(
            Id, Side == "BOTH" ? 1 : 2, IsLong ? 1 : 2, Math.Abs(Units),
            (long)(Opened * 1000m), null, (long)(Modified * 1000m), null, null, null);
    }
    /// <summary>
    /// Per symbol, the lot rule and positions keyed by IsLong from the latest clear-mode snapshot.
    /// Only ReadAccountClearSnapshotAsync writes it.
    /// </summary>
    private readonly Dictionary<string, (QuantityRule Rule, Dictionary<bool, ClearPosition> Positions)>
        _clearSnapshots = new();
    /// <summary>
    /// Per symbol and side, the position a close was last validated against or recovered to. Once
    /// set, later closes on that side must match its Id, Opened and Side.
    /// </summary>
    private readonly Dictionary<(string, bool), ClearPosition> _clearTargets = new();
    private HttpClient _client;
    private string _key;
    private string _secret;
    internal const string Name = "WhiteBIT";
    internal const string BaseAddress = "https://whitebit.com";
    internal const string TickerPath = "/api/v4/public/futures";
    internal const string MarketsPath = "/api/v4/public/markets";
    /// <summary>
    /// Static, so one increasing sequence is shared by every instance in the process.
    /// </summary>
    private static long _lastNonce;
    /// <summary>
    /// Hedge mode per symbol as seen by the latest snapshot. SubmitMarketAsync refuses any symbol
    /// without an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hedged;
    /// <summary>
    /// Switches snapshots to clear mode. Every market order then passes ValidateCloseTargetAsync
    /// and its receipt carries a final-close reader.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// The caller has already started the four requests. They are awaited together here. The
    /// minimum quantity is the larger of minAmount and minTotal/bid, and the maximum is
    /// maxTotal/ask. For example, minAmount 0.001, minTotal 5 and bid 2500 give a minimum of 0.002.
    /// </summary>
    private async Task<PerpetualTradingSnapshot> ReadAccountClearSnapshotAsync(string symbol,
        Task<JsonElement> markets, Task<JsonElement> depth,
        Task<JsonElement> positions, Task<JsonElement> mode)
    {
        await Task.WhenAll(markets, depth, positions, mode);
        // Single throws when no market row, or more than one, has this name.
        var contract = markets.Result.EnumerateArray()
            .Single(row => Text(row, "name") == symbol);
        var isReadCry = IsCryptoUsdtMarket(contract);
        var isReadInstrument = Text(depth.Result, "ticker_id") == symbol;
        if (!isReadCry || !isReadInstrument)
        {
            throw new InvalidDataException("WhiteBIT 合约或盘口与 USDT 永续要求不符。");
        }
        var bid = BestPrice(depth.Result, "bids", true);
        var ask = BestPrice(depth.Result, "asks", false);
        // An empty side makes BestPrice return 0, so empty bids fail on bid <= 0 and empty asks
        // fail on ask < bid. Equal bid and ask are accepted.
        if (bid <= 0m || ask < bid)
        {
            throw new InvalidDataException("WhiteBIT 未返回有效盘口。");
        }
        var isReadResult = mode.Result.GetProperty("hedgeMode").GetBoolean();
        var clearPositions = ReadClearPositions(positions.Result, symbol, isReadResult);
        var contractRule = new QuantityRule(Amount(contract, "stepSize"),
            Math.Max(Amount(contract, "minAmount"),
                Amount(contract, "minTotal") / bid),
            Amount(contract, "maxTotal") / ask);
        // Both caches are written only after every check above has passed, so a failed read keeps
        // the previous entries.
        _hedged[symbol] = isReadResult;
        _clearSnapshots[symbol] = (contractRule, clearPositions);
        // Unlike the normal snapshot, the fee is 0, minTotal is already folded into the rule's
        // minimum, and the first of the two trading flags is forced to false.
        return new(new(Text(contract, "stock"), 1m, contractRule, 0m), new(bid, ask),
            Timestamp(depth.Result, "timestamp"), 0m,
            Math.Abs(clearPositions.GetValueOrDefault(true)?.Units ?? 0m),
            Math.Abs(clearPositions.GetValueOrDefault(false)?.Units ?? 0m), null,
            false, contract.GetProperty("tradesEnabled").GetBoolean())
        { AllowsCloseInBatches = true };
    }
    /// <summary>
    /// Every row must be for this symbol. Null and zero amounts are skipped. The side must fit the
    /// mode, a LONG row may not be negative, and the id must be a positive digit string. openDate
    /// must be positive and modifyDate no earlier than openDate.
    /// </summary>
    private static Dictionary<bool, ClearPosition> ReadClearPositions(
        JsonElement rows, string symbol, bool hedge)
    {
        var groups = new Dictionary<bool, ClearPosition>();
        foreach (var item in rows.EnumerateArray())
        {
            if (Text(item, "market") != symbol)
            {
                throw new InvalidDataException("WhiteBIT 返回的持仓品种不符。");
            }
            if (item.TryGetProperty("amount", out var amount) &&
                amount.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            var units = Amount(item, "amount");
            if (units == 0m)
            {
                continue;
            }
            var side = Text(item, "positionSide");
            var validSide = hedge
                ? side is "LONG" or "SHORT"
                : side == "BOTH";
            // NumberStyles.None accepts only plain digits, with no sign, spaces or decimal point.
            if (!validSide || side == "LONG" && units < 0m ||
                !long.TryParse(Text(item, "positionId"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var id) || id <= 0 ||
                Number(item, "openDate") is not { } opened || opened <= 0m ||
                Number(item, "modifyDate") is not { } modified || modified < opened)
            {
                throw new InvalidDataException("WhiteBIT 无法确认持仓编号、方向或开仓时间。");
            }
            var position = new ClearPosition(id, side, units, opened, modified);
            // One-way rows go to the long or short key by sign. For example, BOTH +2 followed by
            // BOTH -1 fills both keys, and Count 2 then rejects the pair.
            if (!groups.TryAdd(position.IsLong, position) || !hedge && groups.Count > 1)
            {
                throw new InvalidDataException("WhiteBIT 返回了重复或冲突的持仓。");
            }
        }
        return groups;
    }
    /// <summary>
    /// Only answers in clear mode, once a snapshot for the symbol has recorded a position on that
    /// side.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (AccountClearOnly &&
            _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
            snapshot.Positions.GetValueOrDefault(isLong) is { } position)
        {
            return position.Describe();
        }
        throw new InvalidOperationException("WhiteBIT 尚未确认清仓目标。");
    }
    /// <summary>
    /// Runs in two stages, and every failure becomes ClearOrderNotSubmittedException. First, a
    /// local check against the snapshot and any reserved target. Then the mode and positions are
    /// read again and compared with the snapshot entry. Only after both stages pass is the target
    /// reserved.
    /// </summary>
    private async Task ValidateCloseTargetAsync(string symbol, bool isLong,
        bool reduceOnly, decimal units, CancellationToken token)
    {
        ClearPosition? expected;
        // A reserved target only needs the same Id, Opened and Side, because a partial close
        // changes Units and Modified.
        if (reduceOnly && _clearSnapshots.TryGetValue(symbol, out var start) &&
            start.Rule.Accepts(units) &&
            start.Positions.GetValueOrDefault(isLong) is { } expectedValue &&
            units <= Math.Abs(expectedValue.Units) &&
            (!_clearTargets.TryGetValue((symbol, isLong), out var reserved) ||
             reserved.Id == expectedValue.Id &&
             reserved.Opened == expectedValue.Opened &&
             reserved.Side == expectedValue.Side))
        {
            expected = expectedValue;
        }
        else
        {
            throw new ClearOrderNotSubmittedException(
                "WhiteBIT 清仓目标或数量已变化，本笔未发单。");
        }
        ClearPosition? now;
        try
        {
            var mode = await SendPrivateAsync("/api/v4/collateral-account/hedge-mode",
                new(), token);
            var hedged = mode.GetProperty("hedgeMode").GetBoolean();
            // When the mode has changed, now becomes null, which differs from the non-null
            // expected and so blocks the order.
            now = hedged == _hedged[symbol]
                ? ReadClearPositions(await ReadPositionRowsAsync(symbol, token),
                    symbol, hedged).GetValueOrDefault(isLong)
                : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or HttpRequestException
            or JsonException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException(
                "WhiteBIT 未能复核持仓，本笔未发单。" + ex.Message);
        }
        // Record equality means any change in units or modify time since the snapshot stops the
        // order.
        if (now != expected)
        {
            throw new ClearOrderNotSubmittedException(
                "WhiteBIT 目标持仓已变化，本笔未发单。");
        }
        _clearTargets[(symbol, isLong)] = expected!;
    }
    private async Task<FinalCloseOrder?> ReadFinalCloseAsync(
        string symbol, string? id, string clientId, bool isLong,
        bool hedge, decimal units, CancellationToken token) =>
        ParseFinalClose(await ReadCloseOrderAsync(symbol, id, clientId, token),
            id, clientId, isLong, hedge, units);
    /// <summary>
    /// Uses limit 2 so that SingleOrDefault sees a duplicate and throws, instead of picking one.
    /// The reply is either a plain array or an object grouped by market. A missing group gives a
    /// default element, whose kind is Undefined.
    /// </summary>
    private async Task<JsonElement> ReadCloseOrderAsync(string symbol,
        string? id, string clientId, CancellationToken token)
    {
        var fields = new Dictionary<string, object>
        {
            ["market"] = symbol,
            ["clientOrderId"] = clientId,
            ["limit"] = 2
        };
        if (id != null)
        {
            fields["orderId"] = id;
        }
        var history = await SendPrivateAsync(
            "/api/v4/trade-account/order/history", fields, token);
        var grouped = history.ValueKind == JsonValueKind.Object;
        JsonElement rows;
        if (!grouped)
        {
            rows = history;
        }
        else if (!history.TryGetProperty(symbol, out rows))
        {
            return default;
        }
        // Grouped rows may leave market empty, and that is accepted only in the grouped form.
        return rows.EnumerateArray().SingleOrDefault(row =>
            Text(row, "clientOrderId") == clientId &&
            (id == null || Text(row, "id") == id) &&
            (Text(row, "market") == symbol ||
             grouped && Text(row, "market").Length == 0));
    }
    /// <summary>
    /// Returns null unless the row is exactly the expected reduce-only market close. The side must
    /// be opposite to the position (sell closes long), positionSide must fit the mode, and amount
    /// must equal units with dealStock between 0 and units. Open orders and a FILLED row with a
    /// partial fill also give null.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClose(JsonElement row,
        string? id, string clientId, bool isLong, bool hedge, decimal units)
    {
        var side = Text(row, "positionSide");
        var status = Text(row, "status");
        if (row.ValueKind != JsonValueKind.Object ||
            !long.TryParse(Text(row, "id"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var orderId) || orderId <= 0 ||
            id != null && Text(row, "id") != id ||
            Text(row, "clientOrderId") != clientId ||
            Text(row, "side") != (isLong ? "sell" : "buy") ||
            Text(row, "type") != "market" ||
            side != (hedge ? isLong ? "LONG" : "SHORT" : "BOTH") ||
            !row.TryGetProperty("reduceOnly", out var reduceOnly) ||
            reduceOnly.ValueKind != JsonValueKind.True ||
            Number(row, "amount") != units ||
            Number(row, "dealStock") is not { } filled ||
            filled < 0m || filled > units)
        {
            return null;
        }
        // The second flag is true for plain and reduce-only cancellations, and false for
        // liquidation, user-margin and position-side cancellations.
        return status switch
        {
            "FILLED" when filled == units => new(filled, true, false),
            "CANCELED" or "CANCELED_STP" or "AUTO_CANCELED_REDUCE_ONLY" =>
                new(filled, true, false),
            "AUTO_CANCELED_LIQUIDATION" or "AUTO_CANCELED_USER_MARGIN" or
                "CANCELED_POSITION_SIDE_NOT_MATCH" => new(filled, false, false),
            _ => null
        };
    }
    /// <summary>
    /// Returns null whenever a link cannot be proven. First, the attempt must be for this venue
    /// with a 32-digit hex client id, and its recorded position must be consistent. Then the order
    /// must be final and created no earlier than the position's last update. The mode must be
    /// unchanged. Finally, the live position must match what the fill implies.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.PositionBeforeClose is not
                { Id: > 0, OpenType: 1 or 2,
                  OpenedAtMilliseconds: > 0,
                  PositionUpdatedAtMilliseconds: > 0 } original ||
            original.Mode != (isLong ? 1 : 2) || attempt.OrderUnits <= 0m ||
            attempt.OrderUnits > original.Units)
        {
            return null;
        }
        // An unsupported symbol throws ArgumentException here rather than returning null.
        Validate(attempt.Symbol);
        var hedge = original.OpenType == 2;
        var currentOrder = await ReadCloseOrderAsync(attempt.Symbol,
            attempt.ExchangeOrderId, attempt.ClientOrderId, token);
        var result = ParseFinalClose(currentOrder, attempt.ExchangeOrderId,
            attempt.ClientOrderId, isLong, hedge, attempt.OrderUnits);
        // The order must not have been created before the position's recorded modify time, that
        // is, ctime in seconds × 1000 >= PositionUpdatedAtMilliseconds. Otherwise it cannot be
        // linked to that position state.
        if (result == null || Number(currentOrder, "ctime") is not { } created ||
            created * 1000m < (original.PositionUpdatedAtMilliseconds ?? 0))
        {
            return null;
        }
        var id = Text(currentOrder, "id");
        var mode = await SendPrivateAsync(
            "/api/v4/collateral-account/hedge-mode", new(), token);
        if (mode.GetProperty("hedgeMode").GetBoolean() != hedge)
        {
            return null;
        }
        var currentPositions = await ReadPositionRowsAsync(attempt.Symbol, token);
        var current = ReadClearPositions(currentPositions, attempt.Symbol,
            hedge).GetValueOrDefault(isLong);
        // ParseFinalClose keeps filled at or below OrderUnits, and OrderUnits is at or below
        // original.Units, so this is never negative. For example, 3 units with 1 filled leaves 2.
        var remaining = original.Units - result.FilledUnits;
        if (remaining == 0m)
        {
            // A fully filled close is confirmed only when the position is gone. The returned
            // remainder is 0.
            return current == null ? (id, 0m) : null;
        }
        // Units and update time are swapped for the original's, so id, mode, side and open time
        // must be unchanged. The live size must then equal the remainder, so 2 units in the
        // example above.
        if (!result.CanRetryRemainder || current == null ||
            current.Describe() is var currentDescription &&
            (currentDescription with
            {
                Units = original.Units,
                PositionUpdatedAtMilliseconds = original.PositionUpdatedAtMilliseconds
            } != original || Math.Abs(current.Units) != remaining))
        {
            return null;
        }
        // With nothing filled, the position must be identical to the original, including its
        // update time.
        if (result.FilledUnits == 0m)
        {
            if (current.Describe() != original)
            {
                return null;
            }
        }
        else
        {
            // The single history state whose modifyDate equals the live position's must be the
            // same position. It must have been modified at or after the order was created, both in
            // seconds, and its orderDetail must name this order.
            var positionHistory = await SendPrivateAsync(
                "/api/v4/collateral-account/positions/history",
                new()
                {
                    ["market"] = attempt.Symbol,
                    ["positionId"] = current.Id
                }, token);
            var states = positionHistory.EnumerateArray().SingleOrDefault(
                row => Number(row, "modifyDate") == current.Modified);
            if (Number(states, "positionId") != current.Id ||
                Text(states, "market") != attempt.Symbol ||
                Text(states, "positionSide") != current.Side ||
                Number(states, "openDate") != current.Opened ||
                current.Modified < created ||
                !states.TryGetProperty("orderDetail", out var detail) ||
                Text(detail, "id") != id)
            {
                return null;
            }
        }
        // The recovered position becomes the target, so the next close of the remainder validates
        // against it.
        _clearTargets[(attempt.Symbol, isLong)] = current;
        return (id, remaining);
    }
    public WhitebitTradingVenue(HttpClient client, string key, string secret)
    {
        _client = client; _key = key; _secret = secret;
        _hedged = new(StringComparer.Ordinal);
    }

    public string Exchange => Name;

    /// <summary>
    /// Reads the snake_case fields money_currency and product_type, unlike IsCryptoUsdtMarket.
    /// </summary>
    internal static bool IsUsdtPerpetual(JsonElement row) =>
        Text(row, "money_currency") == "USDT" &&
        Text(row, "product_type") == "Perpetual";

    /// <summary>
    /// Both flags must be real JSON booleans with exactly these values, so a missing flag or a
    /// string fails.
    /// </summary>
    internal static bool IsCryptoUsdtMarket(JsonElement row) =>
        Text(row, "type") == "futures" && Text(row, "money") == "USDT" &&
        row.TryGetProperty("isCollateral", out var collateral) &&
        collateral.ValueKind == JsonValueKind.True &&
        row.TryGetProperty("isTradFiFutures", out var tradFi) &&
        tradFi.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Yields null when futuresEquity is missing or cannot be parsed.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token) =>
        Number(await SendPrivateAsync(
            "/api/v4/collateral-account/summary", new(), token), "futuresEquity");

    /// <summary>
    /// Lists nonzero positions in supported pairs, optionally for one symbol. pnl is used when
    /// unrealizedPnl is absent.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        var rows = await ReadPositionRowsAsync(symbol, token);
        List<VenueContractPosition> displays = [];
        var supports = PerpetualPairConfiguration.Supports;
        foreach (var row in rows.EnumerateArray())
        {
            var market = Text(row, "market");
            if (!supports(new(Name, market)) || symbol != null && market != symbol)
            {
                continue;
            }
            if (row.TryGetProperty("amount", out var amount) &&
                amount.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            var units = Amount(row, "amount");
            if (units == 0m)
            {
                continue;
            }
            // Zero rows are already skipped, so a negative LONG falls to the throw. SHORT is
            // accepted with either sign.
            var isLong = Text(row, "positionSide") switch
            {
                "LONG" when units > 0m => true,
                "SHORT" => false,
                "BOTH" => units > 0m,
                _ => throw new InvalidDataException("WhiteBIT 返回了无法识别的持仓方向。")
            };
            displays.Add(new(market, new(isLong, Math.Abs(units), "币",
                Number(row, "basePrice"), Number(row, "unrealizedPnl") ?? Number(row, "pnl"),
                "USDT", null)));
        }
        return [.. displays];
    }

    /// <summary>
    /// Reads deals and orders over the same window and joins them by market and order id. It drops
    /// deals outside from..to and sorts newest first. Fees are stored negated.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        var deals = await ReadHistoryRowsAsync(
            "/api/v4/trade-account/executed-history", symbol, from, to, token);
        // Deals carry no position side; each order's positionSide and reduceOnly come from the
        // order history, keyed by market and order id.
        var orders = (await ReadHistoryRowsAsync(
                "/api/v4/trade-account/order/history", symbol, from, to, token))
            .ToLookup(order => (order.Symbol, Text(order.Row, "id")), order => order.Row);
        List<TradeFill> fills = [];
        foreach (var (market, row) in deals)
        {
            var time = Timestamp(row, "time");
            if (time < from || time > to)
            {
                continue;
            }
            var orderId = Text(row, "orderId");
            // A missing key gives an empty group. FirstOrDefault then yields a default element,
            // and Text reads "" from it.
            var order = orders[(market, orderId)].FirstOrDefault();
            var side = Text(row, "side");
            var price = Amount(row, "price");
            var units = Amount(row, "amount");
            if (orderId.Length == 0 || side is not ("buy" or "sell") || price <= 0m || units <= 0m)
            {
                throw new InvalidDataException("WhiteBIT 返回了无法识别的成交。");
            }
            // Without the order, or without its reduceOnly flag, opening or closing stays unknown
            // and a one-way fill is shown as "单向".
            bool? closing = order.ValueKind == JsonValueKind.Object &&
                order.TryGetProperty("reduceOnly", out var reduceOnly) &&
                reduceOnly.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? reduceOnly.GetBoolean() : null;
            // For BOTH, a closing buy reduces a short (空仓) and an opening buy adds to a long (多仓).
            // Sells are the mirror image.
            var positionSide = Text(order, "positionSide") switch
            {
                "LONG" => "多仓",
                "SHORT" => "空仓",
                "BOTH" when closing is { } value => (side == "buy") == value ? "空仓" : "多仓",
                _ => "单向"
            };
            fills.Add(new TradeFill(time, Name, market, side == "buy" ? "买" : "卖", positionSide,
                price, units, "币", Number(row, "fee") is { } fee ? -fee : null,
                Text(row, "feeAsset"), closing == false ? 0m : Number(row, "realizedPnl"),
                orderId, Text(row, "id")));
        }
        return [.. fills.OrderByDescending(fill => fill.Time)];
    }

    /// <summary>
    /// Pages by offset in steps of 100. endDate gets one extra second because the query uses whole
    /// seconds, so a to of 10.7 s sends 11. Rows are deduplicated by market, order id and row id.
    /// With a symbol the reply is an array, otherwise an object grouped by market.
    /// </summary>
    private async Task<List<(string Symbol, JsonElement Row)>> ReadHistoryRowsAsync(
        string path, string? symbol, DateTimeOffset from, DateTimeOffset to,
        CancellationToken token)
    {
        if (symbol != null)
        {
            Validate(symbol);
        }
        var history = new List<(string Symbol, JsonElement Row)>();
        var seen = new HashSet<(string, string, string)>();
        for (var offset = 0; ; offset += 100)
        {
            var fields = new Dictionary<string, object>
            {
                ["startDate"] = from.ToUnixTimeSeconds(),
                ["endDate"] = to.ToUnixTimeSeconds() + 1L,
                ["limit"] = 100,
                ["offset"] = offset
            };
            if (symbol != null)
            {
                fields.Add("market", symbol);
            }
            JsonElement rows;
            try
            {
                rows = await SendPrivateAsync(path, fields, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation ends paging and returns the rows gathered so far instead of
                // throwing.
                break;
            }
            var count = 0;
            var before = seen.Count;
            // count includes duplicates and filtered rows, so it measures the page size the server
            // returned.
            void Add(string market, JsonElement items)
            {
                foreach (var row in items.EnumerateArray())
                {
                    count++;
                    var id = Text(row, "id");
                    if (id.Length == 0)
                    {
                        throw new InvalidDataException("WhiteBIT 历史返回了无编号记录。");
                    }
                    if (seen.Add((market, Text(row, "orderId"), id)) &&
                        PerpetualPairConfiguration.Supports(new(Name, market)) &&
                        (symbol == null || market == symbol))
                    {
                        history.Add((market, row));
                    }
                }
            }
            if (symbol != null && rows.ValueKind == JsonValueKind.Array)
            {
                Add(symbol, rows);
            }
            else
            {
                foreach (var group in rows.EnumerateObject())
                {
                    Add(group.Name, group.Value);
                }
            }
            // A short page is the last one.
            if (count < 100)
            {
                break;
            }
            // A full page that adds nothing new would loop forever, so it throws.
            if (seen.Count == before)
            {
                throw new InvalidDataException("WhiteBIT 成交分页没有返回新记录。");
            }
        }
        return history;
    }
    /// <summary>
    /// Without a symbol, market is omitted and all open positions come back.
    /// </summary>
    private Task<JsonElement> ReadPositionRowsAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol != null)
        {
            Validate(symbol);
        }
        return SendPrivateAsync("/api/v4/collateral-account/positions/open",
            symbol == null ? new() : new() { ["market"] = symbol }, token);
    }
    /// <summary>
    /// Starts the four shared requests concurrently before branching. Clear mode hands them over
    /// unawaited. The normal path adds a fee request with the market in the query string.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken token)
    {
        Validate(symbol);
        var markets = SendPublicAsync(MarketsPath, token);
        var depth = SendPublicAsync($"/api/v4/public/orderbook/{symbol}?limit=5", token);
        var positions = ReadPositionRowsAsync(symbol, token);
        var mode = SendPrivateAsync("/api/v4/collateral-account/hedge-mode", new(), token);
        if (AccountClearOnly)
        {
            return await ReadAccountClearSnapshotAsync(symbol, markets, depth, positions, mode);
        }
        var fee = SendPrivateAsync(
            "/api/v4/market/fee", new(), token, $"?market={symbol}");
        await Task.WhenAll(markets, depth, positions, mode, fee);
        var contract = markets.Result.EnumerateArray()
            .Single(row => Text(row, "name") == symbol);
        var isReadCry = IsCryptoUsdtMarket(contract);
        var isReadInstrument = Text(depth.Result, "ticker_id") == symbol;
        if (!isReadCry || !isReadInstrument)
        {
            throw new InvalidDataException("WhiteBIT 合约或盘口与 USDT 永续要求不符。");
        }
        var bid = BestPrice(depth.Result, "bids", true);
        var ask = BestPrice(depth.Result, "asks", false);
        if (bid <= 0m || ask < bid)
        {
            throw new InvalidDataException("WhiteBIT 未返回有效盘口。");
        }
        var rule = new PerpetualQuantityRule(Text(contract, "stock"), 1m,
            new(Amount(contract, "stepSize"), Amount(contract, "minAmount"),
                Amount(contract, "maxTotal") / ask), Amount(contract, "minTotal"));
        var isReadResult = mode.Result.GetProperty("hedgeMode").GetBoolean();
        var (unitsLong, unitsShort) = ParsePositions(
            positions.Result, symbol, isReadResult);
        var tradesEnabled = contract.GetProperty("tradesEnabled").GetBoolean();
        // The fee comes as a percentage, so 0.05 becomes 0.0005.
        var takerFee = Amount(fee.Result, "futures_taker") / 100m;
        if (takerFee < 0m)
        {
            throw new InvalidDataException("WhiteBIT 吃单费率无效。");
        }
        var snapshot = new PerpetualTradingSnapshot(
            rule, new(bid, ask), Timestamp(depth.Result, "timestamp"),
            takerFee, unitsLong, unitsShort, null,
            tradesEnabled, tradesEnabled);
        // Hedge mode is recorded only after every check has passed.
        _hedged[symbol] = isReadResult;
        return snapshot;
    }
    /// <summary>
    /// Unlike ReadClearPositions, zero amounts are kept and count toward the duplicate check. In
    /// one-way mode the signed size is split, so -2 gives (0, 2).
    /// </summary>
    internal static (decimal Long, decimal Short) ParsePositions(
        JsonElement positions, string symbol, bool hedge)
    {
        var exposure = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var position in positions.EnumerateArray())
        {
            if (position.TryGetProperty("amount", out var amount) &&
                amount.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            var side = Text(position, "positionSide");
            var units = Amount(position, "amount");
            var validSide = hedge
                ? side is "LONG" or "SHORT"
                : side == "BOTH";
            if (Text(position, "market") != symbol || !validSide ||
                side == "LONG" && units < 0m || !exposure.TryAdd(side, units))
            {
                throw new InvalidDataException("WhiteBIT 持仓品种或方向无效。");
            }
        }
        if (hedge)
        {
            return (exposure.GetValueOrDefault("LONG"),
                Math.Abs(exposure.GetValueOrDefault("SHORT")));
        }
        var oneWay = exposure.GetValueOrDefault("BOTH");
        return (Math.Max(oneWay, 0m), Math.Max(-oneWay, 0m));
    }
    /// <summary>
    /// Needs a prior snapshot for the symbol, a positive size and price, and a 32-digit hex client
    /// id. In clear mode the target is validated before anything is sent. The reply must echo the
    /// order id as digits, plus the client id, market and side.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol,
        string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        Validate(symbol);
        if (orderUnits <= 0m || referencePrice <= 0m ||
            !Guid.TryParseExact(clientOrderId, "N", out _) ||
            !_hedged.TryGetValue(symbol, out var hedge))
        {
            throw new ArgumentException("WhiteBIT 市价委托参数或持仓模式尚未校验。");
        }
        var side = isBuy ? "buy" : "sell";
        // Buy-open and sell-close act on the long side. Sell-open and buy-close act on the short
        // side.
        var targetsLong = isBuy != reduceOnly;
        if (AccountClearOnly)
        {
            await ValidateCloseTargetAsync(symbol, targetsLong,
                reduceOnly, orderUnits, token);
        }
        var fields = new Dictionary<string, object>
        {
            ["market"] = symbol,
            ["side"] = side,
            ["amount"] = QuantityRule.Format(orderUnits),
            ["clientOrderId"] = clientOrderId,
            ["reduceOnly"] = reduceOnly
        };
        if (hedge)
        {
            fields["positionSide"] = targetsLong ? "LONG" : "SHORT";
        }
        // The stopwatch times only the submit request's round trip.
        var submittedAt = DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        var rows = await SendPrivateAsync("/api/v4/order/collateral/market", fields, token);
        var orderId = Text(rows, "orderId");
        if (orderId.Length == 0 || !orderId.All(char.IsAsciiDigit) ||
            Text(rows, "clientOrderId") != clientOrderId ||
            Text(rows, "market") != symbol || Text(rows, "side") != side)
        {
            throw new InvalidDataException("WhiteBIT 委托受理结果与本次请求不符。");
        }
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币",
            "USDT", orderId, referencePrice, submittedAt, stopwatch.Elapsed,
            ct => ReadFillsAsync(symbol, orderId, clientOrderId, isBuy,
                targetsLong, reduceOnly, ct))
        {
            ReadFinalCloseOrder = AccountClearOnly
                ? ct => ReadFinalCloseAsync(symbol, orderId, clientOrderId,
                    targetsLong, hedge, orderUnits, ct)
                : null
        };
    }

    /// <summary>
    /// Pages fills of one order by 100, up to offset 10000, keyed by fill id. A repeated id must
    /// carry identical data. An empty client id on a row is tolerated. realizedPnl is kept only for
    /// closing orders.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string orderId, string clientOrderId,
        bool isBuy, bool targetsLong, bool closing, CancellationToken token)
    {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        for (var offset = 0; offset <= 10000; offset += 100)
        {
            var result = await SendPrivateAsync("/api/v4/trade-account/order",
                new()
                {
                    ["orderId"] = orderId,
                    ["offset"] = offset,
                    ["limit"] = 100
                }, token);
            var rows = result.GetProperty("records");
            foreach (var row in rows.EnumerateArray())
            {
                var fillId = Text(row, "id");
                var rowClientId = Text(row, "clientOrderId");
                var price = Amount(row, "price");
                var units = Amount(row, "amount");
                if (fillId.Length == 0 || rowClientId.Length > 0 && rowClientId != clientOrderId ||
                    price <= 0m || units <= 0m)
                {
                    throw new InvalidDataException("WhiteBIT 分笔成交与委托不符。");
                }
                var fill = new TradeFill(Timestamp(row, "time"), Exchange, symbol,
                    isBuy ? "买" : "卖", targetsLong ? "多仓" : "空仓",
                    price, units, "币", Number(row, "fee") is { } fee ? -fee : null,
                    Text(row, "feeAsset"), closing ? Number(row, "realizedPnl") : 0m,
                    orderId, fillId);
                if (fills.TryGetValue(fillId, out var previous) && previous != fill)
                {
                    throw new InvalidDataException("WhiteBIT 返回了冲突的成交数据。");
                }
                fills[fillId] = fill;
            }
            if (rows.GetArrayLength() < 100)
            {
                return fills.Values.ToArray();
            }
        }
        throw new InvalidDataException("WhiteBIT 成交分页未查询完毕。");
    }

    /// <summary>
    /// Adds request, nonce and nonceWindow to the caller's dictionary, so Add throws if a key is
    /// already present and a dictionary cannot be reused. The signature is lowercase hex
    /// HMAC-SHA512 of the Base64 text. query goes into the URL but not into the signed payload.
    /// </summary>
    private async Task<JsonElement> SendPrivateAsync(
        string path, Dictionary<string, object> fields,
        CancellationToken token, string query = "")
    {
        fields.Add("request", path);
        fields.Add("nonce", NextNonce());
        fields.Add("nonceWindow", true);
        var body = JsonSerializer.Serialize(fields);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
        var signature = HMACSHA512.HashData(
            Encoding.UTF8.GetBytes(_secret), Encoding.ASCII.GetBytes(payload));
        using var request = new HttpRequestMessage(
            HttpMethod.Post, BaseAddress + path + query)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("X-TXC-APIKEY", _key);
        request.Headers.Add("X-TXC-PAYLOAD", payload);
        request.Headers.Add("X-TXC-SIGNATURE", Convert.ToHexString(
            signature).ToLowerInvariant());
        return await SendAsync(request, token);
    }

    private async Task<JsonElement> SendPublicAsync(string path,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get, BaseAddress + path);
        return await SendAsync(request, token);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException. Any object root with a code property is
    /// treated as an error. The root is cloned because the document is disposed on return.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpRequestMessage request,
        CancellationToken token)
    {
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("code", out _))
        {
            throw new InvalidDataException($"WhiteBIT 接口返回错误码 {Text(root, "code")}。");
        }
        return root.Clone();
    }

    /// <summary>
    /// The compare-exchange loop makes nonces strictly increasing across threads even when the
    /// clock repeats or goes back. For example, with a previous value of 1000 and a clock of 1000,
    /// the result is 1001.
    /// </summary>
    private static long NextNonce()
    {
        long previous;
        long next;
        do
        {
            previous = Interlocked.Read(ref _lastNonce);
            next = Math.Max(previous + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        } while (Interlocked.CompareExchange(ref _lastNonce, next, previous) != previous);
        return next;
    }
    private static void Validate(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new(Name, symbol)))
        {
            throw new ArgumentException("WhiteBIT 合约代码无效。", nameof(symbol));
        }
    }

    /// <summary>
    /// Numbers come back as their raw text. Missing fields and other kinds give "", which callers
    /// treat as absent.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
        ? value.ToString()
        : "";
    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent, but no thousands
    /// separators.
    /// </summary>
    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;

    private static decimal? Number(JsonElement row, string field) =>
        ParseDecimal(Text(row, field));

    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) is { } value
            ? value
            : throw new InvalidDataException($"WhiteBIT 缺少 {field}。");

    /// <summary>
    /// Converts fractional seconds to milliseconds, truncating, so 12.3456 becomes 12345.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement row, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            (long)(Amount(row, field) * 1000m));

    /// <summary>
    /// Takes the first element of each level as its price and ignores unparsable or non-positive
    /// values. The best bid is the maximum, the best ask the minimum, and 0 when none remain.
    /// </summary>
    private static decimal BestPrice(JsonElement book, string side, bool bid)
    {
        var prices = book.GetProperty(side).EnumerateArray()
            .Select(level => ParseDecimal(level[0].ToString()) ?? 0m)
            .Where(price => price > 0m);
        return bid ? prices.DefaultIfEmpty(0m).Max() : prices.DefaultIfEmpty(0m).Min();
    }
}

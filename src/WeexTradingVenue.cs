/*
 * Adapts one exchange's USDT perpetual REST API to the venue interfaces. It reads trading
 * snapshots, equity, positions and trade history, submits market orders, and in account-clear mode
 * guards, places and recovers closing orders. Every HTTP call goes through SendAsync, which signs
 * private requests and treats any JSON object carrying a "code" property as an error. The Text,
 * Number and Amount helpers then read fields either leniently or strictly. In clear mode a trading
 * snapshot must be read first, because it fills _clearSnapshots, which DescribeClosePosition and
 * the order gate in SubmitMarketAsync compare against; _clearTargets and _lastClearRequest then
 * keep the confirmed target and the pacing between clear orders.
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

/// <summary>
/// Credentials are fixed at construction, and one HttpClient serves every request; the clear-mode
/// state lives in plain dictionaries on the instance.
/// </summary>
internal sealed class WeexTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Per symbol, holds the quantity rule and the LONG/SHORT positions from the latest clear-mode
    /// snapshot. Only ReadClearSnapshotAsync writes it, and it is the expected state for every
    /// later clear order on that symbol.
    /// </summary>
    private readonly Dictionary<string, (QuantityRule Rule, Dictionary<string, ClosePositionBefore> Directions)> _clearSnapshots = new();
    /// <summary>
    /// Holds the last position accepted as a clear target for each (symbol, direction). A later
    /// order on the same direction is refused unless the expected position keeps the same id, open
    /// type and open time, so successive batches stay on one position.
    /// </summary>
    private readonly Dictionary<(string Symbol, string Direction), ClosePositionBefore> _clearTargets = new();
    /// <summary>
    /// Holds the Stopwatch timestamp of the last clear order that passed the gate. Zero means no
    /// clear order has passed yet, which skips the pacing wait.
    /// </summary>
    private long _lastClearRequest;
    private HttpClient _client;
    private string _key;
    private string _secret;
    private string _passphrase;
    internal const string Name = "WEEX";
    internal const string BaseAddress = "https://api-contract.weex.com";
    internal const string ExchangeInfoPath = "/capi/v3/market/exchangeInfo";
    internal const string ApiSymbolsPath = "/capi/v3/market/apiTradingSymbols";
    /// <summary>
    /// When set, snapshots take the clear path, and every market order is first checked against the
    /// stored clear target. Native closes and recovery return early or throw without it.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Starts all five reads at once and awaits them together, so the book, account and positions
    /// come from about the same moment; a failure in any of them surfaces from WhenAll. Fees and
    /// symbol settings are not read here, so the snapshot carries a zero taker fee and a false
    /// opening flag, and only trading permission passes through.
    /// </summary>
    private async Task<PerpetualTradingSnapshot> ReadClearSnapshotAsync(string symbol, CancellationToken token)
    {
        string query = SymbolQuery(symbol);
        var exchange = SendAsync(ExchangeInfoPath, query, token);
        var apiSymbols = SendAsync(ApiSymbolsPath, "", token);
        var books = SendAsync("/capi/v3/market/ticker/bookTicker", query, token);
        var account = SendAsync("/capi/v3/account/accountConfig", "", token, true);
        var positions = ReadPositionRowsAsync(symbol, token);
        await Task.WhenAll(exchange, apiSymbols, books, account, positions);

        // SingleSymbol throws when the symbol's row is missing or repeated, so a partial response
        // stops the snapshot.
        var info = SingleSymbol((await exchange).GetProperty("symbols"), symbol);
        var book = SingleSymbol(await books, symbol);
        if (!IsUsdtPerpetual(info))
            throw new InvalidDataException("WEEX 合约或结算币种不符。");
        var rule = ReadQuantityRule(info);
        var clearPositions = ReadClearPositions(await positions, symbol);
        // A one-way account can hold only one side, so seeing both LONG and SHORT means the
        // positions can't be tied to directions.
        if ((await account).GetProperty("dualSidePosition").GetBoolean() is false && clearPositions.Count > 1)
            throw new InvalidDataException("WEEX 单向模式返回了双向持仓。");
        // Trading counts as allowed only when the account may trade and the symbol appears in the
        // list of API-tradable names, which comes back as a JSON array of strings.
        bool canDoaRequested = (await account).GetProperty("canTrade").GetBoolean()
                               && (await apiSymbols).EnumerateArray().Any(item => item.GetString() == symbol);
        // Replaces any earlier snapshot for this symbol. This becomes the baseline that
        // CheckClearTargetAsync and DescribeClosePosition read.
        _clearSnapshots[symbol] = (rule.OrderUnits, clearPositions);
        return new PerpetualTradingSnapshot(rule,
            new PositionBook(Amount(book, "bidPrice"), Amount(book, "askPrice")),
            Timestamp(book, "time"), 0m,
            clearPositions.GetValueOrDefault("LONG")?.Units ?? 0m,
            clearPositions.GetValueOrDefault("SHORT")?.Units ?? 0m,
            null, false,
            canDoaRequested) { AllowsCloseInBatches = true };
    }

    /// <summary>
    /// Builds a LONG/SHORT map of the nonzero positions and returns nothing unless every row is
    /// fully identified. Zero-size rows are skipped before validation, so an empty side never
    /// fails. Any of the following makes the method throw instead of dropping the row: a negative
    /// size, another symbol or asset, an unknown side, separated mode, an unknown margin type, a
    /// missing id, time or sequence, an update time earlier than the open time, or a second row for
    /// the same side.
    /// </summary>
    private static Dictionary<string, ClosePositionBefore> ReadClearPositions(
        JsonElement rows, string symbol)
    {
        Dictionary<string,ClosePositionBefore> positions = new(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray()) {
            decimal quantity = Amount(row, "size");
            if (quantity == 0) continue;
            string side = Text(row, "side");
            // Cross margin maps to 1 and isolated to 2; 0 marks an unknown type and fails the
            // check below.
            int marginMode = Text(row, "marginType") switch {
                "CROSSED" => 1, "ISOLATED" => 2, _ => 0
            };
            // PositiveInteger returns 0 for a missing, signed, fractional or non-positive value,
            // so each 0 here rejects the row.
            long id = PositiveInteger(row, "id");
            long opened = PositiveInteger(row, "createdTime");
            long sequence = PositiveInteger(row, "updatedMatchSequenceId");
            long updated = PositiveInteger(row, "updatedTime");
            // TryAdd comes last in the chain, so a duplicate side is caught only after the row has
            // passed every other check.
            if (quantity < 0 || Text(row, "symbol") != symbol
                || Text(row, "asset") != "USDT"
                || side is not ("LONG" or "SHORT")
                || Text(row, "separatedMode") != "COMBINED"
                || marginMode == 0 || id == 0 || opened == 0 || sequence == 0 || updated < opened
                || !positions.TryAdd(side,
                    new(id, marginMode, 1, quantity, opened, sequence, updated)))
                throw new InvalidDataException("WEEX 无法确认唯一的合并持仓、方向或保证金模式。");
        }
        return positions;
    }

    /// <summary>
    /// Returns the stored position for the requested side from the last clear snapshot. It throws
    /// when clear mode is off, when no snapshot exists for the symbol, or when that side held
    /// nothing.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        return AccountClearOnly
               && _clearSnapshots.TryGetValue(symbol, out var snapshot)
               && snapshot.Directions.GetValueOrDefault(isLong ? "LONG" : "SHORT") is { } position
            ? position : throw new InvalidOperationException("WEEX 尚未确认清仓目标。");
    }

    /// <summary>
    /// Runs before every clear-mode market order. Each failure throws
    /// ClearOrderNotSubmittedException, which tells callers the order never reached the exchange.
    /// The order must be reduce-only, and a snapshot must exist whose rule accepts the quantity.
    /// The side must hold at least the ordered units. If a target was confirmed earlier, the
    /// position must keep the same identity. Only when a fresh read exactly matches the snapshot
    /// does the method record the target and stamp the pacing clock.
    /// </summary>
    private async Task CheckClearTargetAsync(
        string symbol, string direction, bool reduceOnly,
        decimal units, CancellationToken token)
    {
        var target = (symbol, direction);
        if (!reduceOnly
            || !_clearSnapshots.TryGetValue(symbol, out var snapshot)
            || !snapshot.Rule.Accepts(units)
            || snapshot.Directions.GetValueOrDefault(direction) is not { } expected
            || units > expected.Units
            || (_clearTargets.TryGetValue(target, out var completedTarget)
                && !SameClearPosition(completedTarget, expected))) {
            throw new ClearOrderNotSubmittedException("WEEX 清仓方向、目标持仓或数量已变化，本笔未发单。");
        }
        // Clear orders are spaced at least 2.1 s apart. For example, if the last one passed 600 ms
        // ago, this waits about 1.5 s. A cancellation during the wait propagates as plain
        // cancellation, because the delay sits outside the try block.
        var earliest = TimeSpan.FromMilliseconds(2100);
        if (_lastClearRequest != 0
            && Stopwatch.GetElapsedTime(_lastClearRequest) < earliest) {
            var wait = earliest - Stopwatch.GetElapsedTime(_lastClearRequest);
            if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
        }
        ClosePositionBefore current;
        // Positions are read again after the wait, so a change during the delay is caught. Read,
        // parse and cancellation failures become the not-submitted exception, because no order has
        // been sent.
        try {
            var rows = await ReadPositionRowsAsync(symbol, token);
            var positions = ReadClearPositions(rows, symbol);
            current = positions.GetValueOrDefault(direction);
        } catch (Exception ex) when (ex is InvalidDataException or HttpRequestException
                                     or JsonException or OperationCanceledException) {
            throw new ClearOrderNotSubmittedException("WEEX 未能复核目标持仓，本笔未发单。" + ex.Message);
        }
        // A missing current position also differs from the expected one, so a closed side refuses
        // the order, as does any change in size, sequence or times.
        if (current != expected)
            throw new ClearOrderNotSubmittedException("WEEX 目标持仓已变化，本笔未发单。");
        // The target is recorded only after every check has passed. The next batch on this side
        // must then refer to the same position identity.
        _clearTargets[target] = expected;
        _lastClearRequest = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Fetches the order by its exchange id and tests it against what was sent. A null result means
    /// the order is not final or does not match.
    /// </summary>
    private async Task<FinalCloseOrder> ReadFinalClearAsync(
        string symbol, string id, string clientId, string direction,
        decimal units, CancellationToken token)
    {
        var order = await ReadClearOrderAsync(id, token);
        return ParseFinalClear(order, symbol, id, clientId, direction, units);
    }

    private Task<JsonElement> ReadClearOrderAsync(string id, CancellationToken token)
    {
        return SendAsync("/capi/v3/order", "orderId=" + id, token, true);
    }

    /// <summary>
    /// Decides whether an earlier clear order with an unknown outcome can be treated as settled. It
    /// returns the exchange id and the units still held, or null when settlement can't be proven.
    /// The order is found by exchange id, or by client id in the history, and must be final and no
    /// older than the recorded position update. The live position is then compared with the
    /// original size minus the filled units.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Rejects attempts from other venues, client ids that are not 32 hex digits, a missing
        // recorded position identity, and order sizes outside (0, position size].
        if (!AccountClearOnly || attempt.Exchange != Name
            || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _)
            || attempt.PositionBeforeClose is not
                { Id: > 0, OpenedAtMilliseconds: > 0, PositionUpdatedAtMilliseconds: > 0 } original
            || attempt.OrderUnits <= 0 || attempt.OrderUnits > original.Units)
            return null;
        string query = SymbolQuery(attempt.Symbol);
        string direction = isLong ? "LONG" : "SHORT";
        string? id = attempt.ExchangeOrderId;
        JsonElement order = default;
        if (id is null) {
            // With no exchange id, scans up to five pages of 100 history rows for the client id.
            // It stops early once a row is found or a page comes back short, which means there are
            // no more rows. SingleOrDefault throws if two rows share the client id.
            for (int page = 0; page < 5; page++) {
                var rows = await SendAsync("/capi/v3/order/history",
                    FormattableString.Invariant($"{query}&limit={100}&page={page}"), token, true);
                order = rows.EnumerateArray()
                    .SingleOrDefault(row => Text(row, "clientOrderId") == attempt.ClientOrderId);
                if (order.ValueKind != JsonValueKind.Undefined
                    || rows.GetArrayLength() < 100) break;
            }
            // If nothing matched, order is still default, Text yields an empty id, and
            // PositiveOrderId below rejects it.
            id = Text(order, "orderId");
        } else if (PositiveOrderId(id)) {
            order = await ReadClearOrderAsync(id, token);
        }
        // An order time earlier than the recorded position update rules the order out. A missing
        // time reads as 0 and fails the same test.
        if (!PositiveOrderId(id!) || PositiveInteger(order, "time") < original.PositionUpdatedAtMilliseconds)
            return null;
        var final = ParseFinalClear(order, attempt.Symbol, id!, attempt.ClientOrderId,
                                    direction, attempt.OrderUnits);
        if (final is null) return null;
        // For example, with 10 units held and 4 filled, 6 are expected to remain.
        decimal remaining = original.Units - final.FilledUnits;
        var current = ReadClearPositions(await ReadPositionRowsAsync(attempt.Symbol, token),
                                         attempt.Symbol).GetValueOrDefault(direction);
        // After a full fill, the order counts as settled only if the side now holds nothing.
        if (remaining == 0)
            return current is null ? (id!, 0m) : null;
        // After a partial fill or no fill, the same position (same id, open type and open time)
        // must still exist with exactly the remaining size.
        if (current is null || current.Units != remaining || !SameClearPosition(original, current))
            return null;
        // With nothing filled, the position must be unchanged in every field, including its
        // sequence and update time.
        if (final.FilledUnits == 0) {
            if (current != original) return null;
        } else {
            // With fills, the order's closing-side fills must add up to the filled amount, and the
            // position sequence must have advanced. The latest fill's millisecond must also equal
            // the position's update time, which ties the change to this order.
            var fills = await ReadFillsAsync(attempt.Symbol, query, id!, isLong ? "SELL" : "BUY",
                                             direction, true, token);
            if (fills.Count == 0 || fills.Sum(fill => fill.Quantity) != final.FilledUnits
                || current.PositionSequence <= original.PositionSequence
                || fills.Max(fill => fill.Time.ToUnixTimeMilliseconds())
                    != current.PositionUpdatedAtMilliseconds)
                return null;
        }
        // Stores the current position as the confirmed target, so the next batch is checked
        // against it in CheckClearTargetAsync.
        _clearTargets[(attempt.Symbol, direction)] = current;
        return (id!, remaining);
    }

    /// <summary>
    /// Defines position identity across batches as the same id, open type and open time; the size,
    /// sequence and update time may differ.
    /// </summary>
    private static bool SameClearPosition(ClosePositionBefore first, ClosePositionBefore second)
    {
        return first.Id == second.Id && first.OpenType == second.OpenType
               && first.OpenedAtMilliseconds == second.OpenedAtMilliseconds;
    }

    /// <summary>
    /// Accepts only a reduce-only market order that matches the expected id, client id, symbol,
    /// direction, closing side and size, with a filled quantity in [0, units]. FILLED counts only
    /// at full size. CANCELED and EXPIRED are final whatever was filled. REJECTED counts only with
    /// nothing filled and carries false. Any other status, such as an open order, returns null.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClear(
        JsonElement order, string symbol, string id, string clientId,
        string direction, decimal units)
    {
        // Closing a long position sells, and closing a short position buys.
        string side = direction == "LONG" ? "SELL" : "BUY";
        if (Text(order, "orderId") != id || Text(order, "clientOrderId") != clientId
            || Text(order, "symbol") != symbol || Text(order, "positionSide") != direction
            || Text(order, "side") != side || Text(order, "type") != "MARKET"
            || !Flag(order, "reduceOnly")
            || Number(order, "origQty") != units
            || Number(order, "executedQty") is not { } filled
            || filled < 0 || filled > units) return null;
        return Text(order, "status") switch {
            "FILLED" when filled == units => new(filled, true),
            "CANCELED" or "EXPIRED" => new(filled, true),
            "REJECTED" when filled == 0 => new(0m, false),
            _ => null
        };
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" all fail,
    /// and zero fails the range check.
    /// </summary>
    private static bool PositiveOrderId(string id)
    {
        return long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value > 0;
    }

    /// <summary>
    /// Reads the field as text, from either a string or a JSON number, and returns 0 when it is
    /// absent or not a positive integer, so callers test with == 0.
    /// </summary>
    private static long PositiveInteger(JsonElement row, string name)
    {
        return long.TryParse(Text(row, name), NumberStyles.None,
                   CultureInfo.InvariantCulture, out long value) && value > 0
            ? value : 0;
    }

    public WeexTradingVenue(HttpClient client, string key, string secret, string passphrase)
    {
        _client = client;
        _key = key;
        _secret = secret;
        _passphrase = passphrase;
    }

    public string Exchange => Name;

    /// <summary>
    /// Equity is the balance plus the unrealized PnL of the single USDT row. It is null when either
    /// field is missing or unparseable, which includes the case of no USDT row, and SingleOrDefault
    /// throws if two USDT rows come back.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var balances = await SendAsync("/capi/v3/account/balance", "", token, true);
        var usdt = balances.EnumerateArray().SingleOrDefault(item => Text(item, "asset") == "USDT");
        return Number(usdt, "balance") is { } balance
               && Number(usdt, "unrealizePnl") is { } unrealized
            ? balance + unrealized : null;
    }

    /// <summary>
    /// Lists the nonzero USDT positions for configured pairs, optionally for one symbol only. Rows
    /// for other assets or unsupported contracts are skipped rather than rejected.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        var positions = await ReadPositionRowsAsync(symbol, token);
        var holdings = new List<VenueContractPosition>();
        foreach (var row in positions.EnumerateArray()) {
            string contract = Text(row, "symbol");
            if (Text(row, "asset") != "USDT"
                || !PerpetualPairConfiguration.Supports(new(Name, contract))
                || (symbol is not null && contract != symbol)) continue;
            var holding = ParsePositionDisplay(row, contract);
            if (holding is not null) holdings.Add(holding);
        }
        return holdings.ToArray();
    }

    /// <summary>
    /// Turns a position row into a display item. A zero size gives null, while a negative size or
    /// an unknown side throws. An unknown margin type leaves the mode label null unless the row is
    /// in separated mode.
    /// </summary>
    private static VenueContractPosition? ParsePositionDisplay(
        JsonElement row, string contract)
    {
        decimal quantity = Amount(row, "size");
        if (quantity == 0) return null;
        string side = Text(row, "side");
        if (quantity < 0 || side is not ("LONG" or "SHORT"))
            throw new InvalidDataException("WEEX 返回了无效的持仓方向或数量。");
        string? contractMode = Text(row, "marginType") switch {
            "CROSSED" => "全仓",
            "ISOLATED" => "逐仓",
            _ => null
        };
        bool separated = Text(row, "separatedMode") == "SEPARATED";
        if (separated) contractMode = contractMode is null ? "拆分持仓"
                                                           : contractMode + " · 拆分持仓";
        // Without an entry price, derives one from the open value, but only when the closed size
        // parses as exactly zero. For example, an open value of 300 over 0.1 units gives 3000. A
        // missing closed-size field leaves the entry null.
        decimal? entry = Number(row, "entryPrice");
        if (entry is null && Number(row, "cumCloseSize") == 0
            && Number(row, "openValue") is { } openValue)
            entry = openValue / quantity;
        // An empty id becomes a null ExchangePositionId, and CloseNativePositionAsync refuses to
        // close such a position.
        string? id = Text(row, "id");
        return new VenueContractPosition(contract,
            new(side == "LONG", quantity, "币", entry, Number(row, "unrealizePnl"),
                "USDT", contractMode)) {
            ExchangePositionId = id is { Length: > 0 } ? id : null,
            IsSeparated = separated
        };
    }

    /// <summary>
    /// Pages by time range rather than by cursor. A window that returns 100 rows (the request
    /// limit) is split in half and both halves are queried again, while a window with fewer rows
    /// counts as complete. For example, a full window 0–1000 pushes 501–1000 and then 0–500, so
    /// 0–500 is fetched next. A full window of one millisecond can't be split and throws.
    /// Cancellation ends the loop and returns what was gathered so far.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        string filter = symbol is null ? ""
            : SymbolQuery(symbol) + "&";
        var windows = new Stack<(long From, long To)>();
        windows.Push((from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds()));
        var fills = new Dictionary<(string Symbol, string OrderId, string TradeId), TradeFill>();
        while (windows.TryPop(out var range)) {
            string query = FormattableString.Invariant(
                $"{filter}startTime={range.From}&endTime={range.To}&limit={100}");
            JsonElement rows;
            try {
                rows = await SendAsync("/capi/v3/userTrades", query, token, true);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                break;
            }
            if (rows.GetArrayLength() >= 100) {
                if (range.From >= range.To)
                    throw new InvalidDataException("WEEX 同一毫秒的成交达到接口上限，无法完整查询。");
                // Using middle + 1 keeps the two halves disjoint, so no millisecond is queried
                // twice.
                long middle = range.From + (range.To - range.From) / 2;
                windows.Push((middle + 1, range.To));
                windows.Push((range.From, middle));
                continue;
            }
            foreach (var row in rows.EnumerateArray()) {
                string contract = Text(row, "symbol");
                if (!PerpetualPairConfiguration.Supports(new(Name, contract))
                    || (symbol is not null && contract != symbol)) continue;
                var time = Timestamp(row, "time");
                long ticks = time.ToUnixTimeMilliseconds();
                // Rows outside the queried window or outside the requested range are dropped.
                if (ticks < range.From || ticks > range.To || time < from || time > to) continue;
                string tradeId = Text(row, "id"), orderId = Text(row, "orderId");
                decimal quantity = Amount(row, "qty");
                decimal amount = Amount(row, "price");
                if (tradeId.Length == 0 || orderId.Length == 0
                    || quantity <= 0 || amount <= 0)
                    throw new InvalidDataException("WEEX 成交编号、数量或价格无效。");
                // When side is neither BUY nor SELL, the boolean buyer field decides the label,
                // and a dash is used when that is absent too.
                string side = Text(row, "side") switch {
                    "BUY" => "买",
                    "SELL" => "卖",
                    _ => row.TryGetProperty("buyer", out var buyer)
                         && buyer.ValueKind is JsonValueKind.True or JsonValueKind.False
                         ? (buyer.GetBoolean() ? "买" : "卖") : "—"
                };
                // Any position side other than LONG or SHORT is labelled as one-way.
                string direction = Text(row, "positionSide") switch {
                    "LONG" => "多仓",
                    "SHORT" => "空仓",
                    _ => "单向"
                };
                // Commission is negated so that fees read as costs; a missing commission stays
                // null.
                var fill = new TradeFill(time, Name, contract, side, direction, amount,
                    quantity, "币", Number(row, "commission") is { } fee ? -fee : null,
                    Text(row, "commissionAsset"), Number(row, "realizedPnl"), orderId, tradeId);
                var key = (contract, orderId, tradeId);
                // The same trade seen in two windows must be identical, and a conflicting copy
                // aborts the whole read.
                if (!fills.TryAdd(key, fill) && fills[key] != fill)
                    throw new InvalidDataException("WEEX 返回了冲突的分笔成交。");
            }
        }
        // Fills are returned newest first.
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// A given symbol uses the single-position endpoint and null uses the all-positions endpoint;
    /// callers treat both results as arrays of position rows.
    /// </summary>
    private Task<JsonElement> ReadPositionRowsAsync(string? symbol, CancellationToken token)
    {
        return symbol is not null
            ? SendAsync("/capi/v3/account/position/singlePosition", SymbolQuery(symbol), token, true)
            : SendAsync("/capi/v3/account/position/allPosition", "", token, true);
    }

    /// <summary>
    /// In normal mode, reads seven sources at once. The first flag, for opening, needs trading
    /// permission, combined (not separated) settings for the symbol and a positive market-open
    /// limit. The second flag needs trading permission alone.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        if (AccountClearOnly) return await ReadClearSnapshotAsync(symbol, token);
        string query = SymbolQuery(symbol);
        var exchange = SendAsync(ExchangeInfoPath, query, token);
        var apiSymbols = SendAsync(ApiSymbolsPath, "", token);
        var books = SendAsync("/capi/v3/market/ticker/bookTicker", query, token);
        var fees = SendAsync("/capi/v3/account/commissionRate", query, token, true);
        var account = SendAsync("/capi/v3/account/accountConfig", "", token, true);
        var settings = SendAsync("/capi/v3/account/symbolConfig", query, token, true);
        var positions = ReadPositionRowsAsync(symbol, token);

        await Task.WhenAll(exchange, apiSymbols, books, fees, account, settings, positions);
        var info = SingleSymbol((await exchange).GetProperty("symbols"), symbol);
        var book = SingleSymbol(await books, symbol);
        // The fee row must belong to the same symbol, or its rates don't apply.
        if (!IsUsdtPerpetual(info) || Text(await fees, "symbol") != symbol)
            throw new InvalidDataException("WEEX 合约、结算币种或费率与所选品种不符。");
        var rule = ReadQuantityRule(info);
        // ReadPositions throws on any row it can't attribute, so the snapshot never reports
        // partial positions.
        var (longUnits, shortUnits) = ReadPositions((await positions), symbol,
            (await account).GetProperty("dualSidePosition").GetBoolean());
        bool canDo = (await account).GetProperty("canTrade").GetBoolean()
                      && (await apiSymbols).EnumerateArray().Any(item => item.GetString() == symbol);
        bool combined = Text(SingleSymbol((await settings), symbol), "separatedType") == "COMBINED";
        decimal taker = Amount(await fees, "apiTakerCommissionRate");
        decimal marketMaximum = Amount(info, "marketOpenLimitSize");
        // Negative values are rejected. A maximum of zero is allowed but turns off the opening
        // flag below.
        if (taker < 0 || marketMaximum < 0)
            throw new InvalidDataException("WEEX 市价上限或 API 吃单费率无效。");
        return new(rule, new(Amount(book, "bidPrice"), Amount(book, "askPrice")),
            Timestamp(book, "time"), taker, longUnits, shortUnits, null,
            canDo && combined && marketMaximum > 0, canDo)
        {
            MarketOpenMaximum = marketMaximum
        };
    }

    /// <summary>
    /// The step is 10^-precision, so precision 3 gives 0.001 and precision 0 gives 1. Precision
    /// above 28 is rejected because decimal keeps at most 28 fractional digits.
    /// </summary>
    private static PerpetualQuantityRule ReadQuantityRule(JsonElement info)
    {
        if (!int.TryParse(Text(info, "quantityPrecision"), NumberStyles.None,
                CultureInfo.InvariantCulture, out int precision) || precision > 28)
            throw new InvalidDataException("WEEX 币数精度无效。");
        decimal step = 1m;
        for (int i = 0; i < precision; i++) step /= 10m;
        return new(Text(info, "baseAsset"), 1m, new(step,
            Amount(info, "minOrderSize"), Amount(info, "maxOrderSize")), 0m);
    }

    /// <summary>
    /// Every condition must hold, and forwardContractFlag must be a JSON true rather than a string.
    /// </summary>
    internal static bool IsUsdtPerpetual(JsonElement row)
    {
        return Text(row, "contractType") == "PERPETUAL"
               && Text(row, "underlyingType") == "COIN"
               && Text(row, "quoteAsset") == "USDT"
               && Text(row, "marginAsset") == "USDT"
               && Flag(row, "forwardContractFlag");
    }

    /// <summary>
    /// Each side may appear once, and a second row for a side throws. Unlike ReadClearPositions,
    /// this needs no ids, times or margin type.
    /// </summary>
    private static (decimal Long, decimal Short) ReadPositions(JsonElement data, string symbol, bool hedge)
    {
        Dictionary<string, decimal> units = new(StringComparer.Ordinal);
        foreach (var row in data.EnumerateArray()) {
            decimal quantity = Amount(row, "size");
            if (quantity == 0) continue;
            string side = Text(row, "side");
            if (Text(row, "symbol") != symbol || Text(row, "asset") != "USDT"
                || Text(row, "separatedMode") != "COMBINED"
                || side is not ("LONG" or "SHORT") || quantity < 0
                || !units.TryAdd(side, quantity))
                throw new InvalidDataException("WEEX 持仓归属或模式无法确认，请使用合并持仓模式。");
        }
        if (!hedge && units.Count > 1) throw new InvalidDataException("WEEX 单向模式返回了双向持仓。");
        return (units.GetValueOrDefault("LONG"), units.GetValueOrDefault("SHORT"));
    }

    /// <summary>
    /// In clear mode, the gate runs before the request, and its failures mean nothing was sent. The
    /// receipt carries a fill reader and, in clear mode, a final-order reader, both bound to this
    /// order's id.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId,
        bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice,
        CancellationToken token)
    {
        string query = SymbolQuery(symbol);
        if (orderUnits <= 0 || referencePrice <= 0
            || !Guid.TryParseExact(clientOrderId, "N", out _))
            throw new ArgumentException("WEEX 市价委托参数无效。");
        string side = isBuy ? "BUY" : "SELL";
        // Maps the order to a position side: an opening buy goes to LONG and an opening sell to
        // SHORT, while a reduce-only buy goes to SHORT and a reduce-only sell to LONG.
        string positionSide = isBuy != reduceOnly ? "LONG" : "SHORT";
        if (AccountClearOnly)
            await CheckClearTargetAsync(symbol, positionSide, reduceOnly, orderUnits, token);
        string body = JsonSerializer.Serialize(new {
            symbol, side, positionSide, type = "MARKET",
            quantity = QuantityRule.Format(orderUnits),
            newClientOrderId = clientOrderId, reduceOnly
        });
        // Wall-clock time and a stopwatch are captured just before the request, so the recorded
        // latency covers only the send.
        var submitTime = DateTimeOffset.UtcNow;
        var submitTimer = Stopwatch.StartNew();
        var order = await SendAsync("/capi/v3/order", "", token, true, body);
        string id = Text(order, "orderId");
        // Acceptance requires success set to true, the echoed client id and an all-digit order id.
        // Otherwise this throws with the returned error code, after the request has already been
        // sent.
        if (!Flag(order, "success") || Text(order, "clientOrderId") != clientOrderId
            || id.Length == 0 || !id.All(char.IsAsciiDigit))
            throw new InvalidDataException("WEEX 未确认委托受理（" + Text(order, "errorCode") + "）。");
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", id,
                   referencePrice, submitTime, submitTimer.Elapsed,
                   ct => ReadFillsAsync(symbol, query, id, side, positionSide, reduceOnly, ct))
        {
            ReadFinalCloseOrder = AccountClearOnly
                ? ct => ReadFinalClearAsync(symbol, id, clientOrderId, positionSide, orderUnits, ct)
                : null
        };
    }

    /// <summary>
    /// Fetches up to 100 fills for one order and requires every row to match the order's id,
    /// symbol, side and position side. Repeated trade ids collapse into one entry when identical
    /// and throw when they differ. Realized PnL is kept only for closing orders, and opening fills
    /// record 0.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string query,
        string id, string side, string positionSide, bool closing, CancellationToken token)
    {
        var rows = await SendAsync("/capi/v3/userTrades", query + "&orderId=" + id + "&limit=100", token, true);
        Dictionary<string, TradeFill> fills = new(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray()) {
            string tradeId = Text(row, "id");
            decimal price = Amount(row, "price"), quantity = Amount(row, "qty");
            if (tradeId.Length == 0 || Text(row, "orderId") != id || Text(row, "symbol") != symbol
                || Text(row, "side") != side || Text(row, "positionSide") != positionSide
                || price <= 0 || quantity <= 0)
                throw new InvalidDataException("WEEX 分笔成交与委托不符。");
            var fill = new TradeFill(Timestamp(row, "time"), Exchange, symbol,
                side == "BUY" ? "买" : "卖", positionSide == "LONG" ? "多仓" : "空仓",
                price, quantity, "币", Number(row, "commission") is { } fee ? -fee : null,
                Text(row, "commissionAsset"), closing ? Number(row, "realizedPnl") : 0m,
                id, tradeId);
            if (fills.TryGetValue(tradeId, out var old) && fill != old)
                throw new InvalidDataException("WEEX 返回了冲突的成交数据。");
            fills[tradeId] = fill;
        }
        return fills.Values.ToArray();
    }

    /// <summary>
    /// A non-null body switches the request to POST with JSON content. Signed calls carry a Base64
    /// HMAC-SHA256, keyed by the secret, over the timestamp, method, path with query, and body. A
    /// null body concatenates as empty. A non-success status throws HttpRequestException.
    /// </summary>
    private async Task<JsonElement> SendAsync(string path, string query, CancellationToken token,
                                             bool signed = false, string? body = null)
    {
        string requestPath = path + (query.Length > 0 ? "?" + query : "");
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            BaseAddress + requestPath);
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (signed) {
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                                             .ToString(CultureInfo.InvariantCulture);
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret),
                Encoding.UTF8.GetBytes(timestamp + request.Method.Method + requestPath + body));
            request.Headers.Add("ACCESS-KEY", _key);
            request.Headers.Add("ACCESS-PASSPHRASE", _passphrase);
            request.Headers.Add("ACCESS-TIMESTAMP", timestamp);
            request.Headers.Add("ACCESS-SIGN", Convert.ToBase64String(signature));
        }
        using var response = await _client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = document.RootElement;
        // A JSON object carrying a code property is treated as an error even on a success status.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out _))
            throw new InvalidDataException($"WEEX {path} 返回错误码 {Text(root, "code")}。");
        // Clone keeps the element valid after the document is disposed at the end of this method.
        return root.Clone();
    }

    /// <summary>
    /// Symbols are checked against the pair configuration before they go into a query, and an
    /// unsupported symbol throws ArgumentException.
    /// </summary>
    private static string SymbolQuery(string symbol)
    {
        return PerpetualPairConfiguration.Supports(new(Name, symbol))
            ? "symbol=" + symbol : throw new ArgumentException("WEEX 合约代码无效。", nameof(symbol));
    }

    private static JsonElement SingleSymbol(JsonElement rows, string symbol)
    {
        return rows.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
    }

    private static bool Flag(JsonElement row, string field)
    {
        // Only a JSON true counts; a missing field or a "true" string is false.
        return row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.True;
    }

    private static string Text(JsonElement row, string field)
    {
        // Accepts strings and raw numbers, and number text is kept as written, so 0.010 stays
        // "0.010". Anything else, including null or a row that is not an object, gives an empty
        // string.
        return row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value)
               && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString() : "";
    }

    private static decimal? Number(JsonElement row, string field)
    {
        // The Float style allows a sign, a decimal point and an exponent, so "1e-3" parses; empty
        // text gives null.
        return decimal.TryParse(Text(row, field), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static decimal Amount(JsonElement row, string field)
    {
        // The strict form of Number throws with the missing field's name instead of returning
        // null.
        return Number(row, field) ?? throw new InvalidDataException("WEEX 缺少 " + field + "。");
    }

    private static DateTimeOffset Timestamp(JsonElement row, string field)
    {
        // Missing or non-integer text makes long.Parse throw, so a row without a usable time fails
        // the whole read.
        return DateTimeOffset.FromUnixTimeMilliseconds(
            long.Parse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Closes a whole position by its exchange position id through PositionIdClose, and supplies
    /// the callbacks defined below. Clear mode and a positive numeric position id are required.
    /// </summary>
    internal Task<string> CloseNativePositionAsync(
        VenueContractPosition planned, PerpetualOrderRecovery recovery,
        Func<bool> authorized, CancellationToken token, Action<string>? reportIssue = null)
    {
        if (!AccountClearOnly || planned.ExchangePositionId is not { } id
            || !PositiveOrderId(id))
            throw new InvalidDataException("WEEX 未返回可核对的持仓编号，本笔未发单。");
        string symbol = planned.Symbol;
        var instrument = new PerpetualInstrument(Name, symbol);
        return PositionIdClose.ExecuteAsync(Name, new(id, planned), recovery, authorized, async ct => {
                // A null target tells the caller that the holding no longer exists.
                var current = await ReadNativeHoldingAsync(symbol, id, ct);
                return current is null ? null : new PositionCloseTarget(id, current);
            },
            async ct => {
                string body = JsonSerializer.Serialize(new {
                    symbol, positionId = long.Parse(id, CultureInfo.InvariantCulture)
                    });
                // Exactly one result row is expected, and its position id must match the request.
                var response = await SendAsync("/capi/v3/closePositions", "",
                    ct, true, body);
                var result = response.EnumerateArray().Single();
                if (Text(result, "positionId") != id)
                    throw new InvalidDataException("WEEX 平仓回执的持仓编号与请求不符。");
                string orderId = Text(result, "successOrderId");
                if (result.TryGetProperty("success", out var success)
                    && success.ValueKind == JsonValueKind.False
                    && orderId is "" or "0")
                    throw new ClearOrderNotSubmittedException(
                        "WEEX 未创建平仓订单。" + Text(result, "errorMessage"));
                // Anything other than success with a positive order id throws
                // InvalidDataException, which differs from the not-submitted exception above.
                if (!Flag(result, "success") || !PositiveOrderId(orderId))
                    throw new InvalidDataException("WEEX 未返回可核对的平仓单号。");
                return orderId;
            },
            token, "",
            async (previous, isLong, ct) => {
                if (isLong != planned.Position.IsLong
                    || previous.ExchangeOrderId is not { } orderId
                    || !PositiveOrderId(orderId)) return false;
                var order = await ReadClearOrderAsync(orderId, ct);
                string side = isLong ? "SELL" : "BUY";
                string positionSide = isLong ? "LONG" : "SHORT";
                string status = Text(order, "status");
                bool final = Text(order, "orderId") == orderId && Text(order, "symbol") == symbol
                    && Text(order, "side") == side && Text(order, "positionSide") == positionSide
                    && Text(order, "type") == "MARKET" && Flag(order, "reduceOnly")
                    && Number(order, "origQty") == previous.OrderUnits
                    && Number(order, "executedQty") is { } filled && filled >= 0
                    && filled < previous.OrderUnits
                    && (status is "CANCELED" or "EXPIRED"
                        || (status == "REJECTED" && filled == 0));
                if (!final) return false;
                var current = await ReadNativeHoldingAsync(symbol, id, ct);
                return current is null
                       || current.Position.Quantity == previous.OrderUnits - Number(order, "executedQty");
            },
            () => {
                // Throws while a batch clear order for this instrument and side is still
                // unconfirmed in the recovery store.
                if (recovery.FindUnconfirmedClose(instrument,
                        planned.Position.IsLong, null) is not null)
                    throw new InvalidOperationException(
                        "WEEX 该方向的原分批清仓委托仍待核对。");
            },
            null, false, null, reportIssue);
    }

    /// <summary>
    /// Handles each pending native close. A close is confirmed when its position id is absent from
    /// the supplied list and from a fresh read, and the recovery store accepts the review. It is
    /// unresolved otherwise. Ids still present in the supplied list are skipped without being
    /// counted either way.
    /// </summary>
    internal async Task<(int Confirmed, int Unresolved)> VerifyMissingNativeClosesAsync(
        IReadOnlyList<VenueContractPosition> positions, PerpetualOrderRecovery recovery,
        CancellationToken token)
    {
        int confirmed = 0, unresolved = 0;
        foreach (var pending in recovery.ReadUnconfirmedCloses(Name, true).ToArray()) {
            token.ThrowIfCancellationRequested();
            var instrument = pending.Operation.First;
            var operation = pending.Operation.Attempts.Single();
            string? id = operation.ExchangePositionId;
            if (id is null || !PositiveOrderId(id)) {
                unresolved++;
                continue;
            }
            if (positions.Any(row => row.Symbol == instrument.Symbol
                                     && row.ExchangePositionId == id)) continue;
            // A null lease or a refusal of automatic verification leaves the operation unresolved.
            using var lease = recovery.TryAcquirePair(instrument, instrument);
            if (lease is null || !recovery.CanAutomaticallyVerifyClear(pending.Operation)) {
                unresolved++;
                continue;
            }
            try {
                // Each re-read is capped at 12 s by a linked token. A timeout or read error is
                // logged and counts as unresolved, while cancellation of the outer token
                // propagates.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                if (await ReadNativeHoldingAsync(instrument.Symbol, id, timeout.Token) is null
                    && recovery.ClearReviewed(pending)) {
                    confirmed++;
                    Logger.Log($"【一键清仓】{instrument} · 复查确认持仓编号 {id} 已不存在。");
                } else unresolved++;
            } catch (Exception ex) when (!token.IsCancellationRequested) {
                unresolved++;
                Logger.Log($"【一键清仓】{instrument} · 持仓编号 {id} 待核对。{ex.Message}");
            }
        }
        return (confirmed, unresolved);
    }

    /// <summary>
    /// Rejects the whole list if any nonzero row lacks a positive id or belongs to another symbol
    /// or asset, so the absence of an id is judged only against fully identified rows. It returns
    /// null when no row has the id, and SingleOrDefault throws on duplicate ids.
    /// </summary>
    private async Task<VenueContractPosition?> ReadNativeHoldingAsync(
        string symbol, string id, CancellationToken token)
    {
        var rows = await ReadPositionRowsAsync(symbol, token);
        if (rows.EnumerateArray().Any(item => Amount(item, "size") != 0
                && (Text(item, "symbol") != symbol || Text(item, "asset") != "USDT"
                    || !PositiveOrderId(Text(item, "id")))))
            throw new InvalidDataException("WEEX 返回的持仓列表缺少可核对的持仓编号或归属。");
        var row = rows.EnumerateArray().SingleOrDefault(item => Text(item, "id") == id);
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        if (Text(row, "symbol") != symbol || Text(row, "asset") != "USDT"
            || Text(row, "marginType") is not ("CROSSED" or "ISOLATED")
            || Text(row, "separatedMode") is not ("COMBINED" or "SEPARATED"))
            throw new InvalidDataException("WEEX 返回的持仓归属或模式与请求不符。");
        return ParsePositionDisplay(row, symbol);
    }
}

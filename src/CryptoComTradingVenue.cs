/*
 * Connects to the exchange's REST API for USD perpetual swaps: it reads equity, positions, trading
 * snapshots and trade history, and places market orders. Every private call goes through
 * PostAsync, which signs it with HMAC-SHA256, and then through SendAsync, which checks the HTTP
 * status and the reply code. In account-clear mode, ReadTradingSnapshotAsync records a per-symbol
 * target in _clearSnapshots, and DescribeClosePosition and SubmitMarketAsync require that record,
 * so a snapshot must be read before a clear order is sent. After a clear order, VerifyClearAsync
 * rebuilds its outcome from order history, trade fills and the remaining position, giving null
 * unless every piece agrees. Trade and order-history queries pass through static gates that space
 * calls at least one second apart across all instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed partial class CryptoComTradingVenue(
    string key,
    string secret,
    HttpClient? transport = null,
    Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null) :
    IPositionScopedAccountCloseVenue, IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Per-symbol state written by ReadTradingSnapshotAsync in clear mode: the position to clear
    /// (null if none), the rule that clear quantities must pass, and whether the instrument was
    /// tradable. Each snapshot read overwrites the entry. DescribeClosePosition and
    /// CheckClearTargetAsync refuse to act without an entry.
    /// </summary>
    private readonly Dictionary<string, (ClearHolding? Target, QuantityRule Rule, bool Offered)> _clearSnapshots = [];

    /// <summary>
    /// When set, only the position chosen by ClosePositionId is reduced. Snapshots report zero open
    /// capacity, and orders must be reduce-only and go out immediate-or-cancel. A create-order 400
    /// reply is inspected for the size-rejection code instead of being thrown at once.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Isolation id of the position to clear. Null selects the row for which TryReadIsolationId
    /// yields no id, that is, the cross-margin row.
    /// </summary>
    public long? ClosePositionId { get; init; }

    /// <summary>
    /// Accepts a row only when its two isolation fields agree. If an id parses, the type must be
    /// "ISOLATED_MARGIN" or empty. If no id parses, the raw id must be empty or "0" and the type
    /// empty. Any other mix returns false, and callers treat that as an unreadable row.
    /// </summary>
    private static bool TryReadIsolationId(JsonElement row, out long? id)
    {
        var text = Text(row, "isolation_id");
        var type = Text(row, "isolation_type");
        id = PositionIdClose.ParseId(text);
        return id != null
            ? type is "ISOLATED_MARGIN" or ""
            : text is "" or "0" && type.Length == 0;
    }

    /// <summary>
    /// Scans position rows for the symbol and returns the single nonzero position whose isolation
    /// id equals ClosePositionId, or null when there is none. A row for the symbol that is not a
    /// perpetual swap, or that has unreadable isolation, throws even if it belongs to another
    /// position, so bad data is never skipped. A second matching nonzero row, a cost whose sign
    /// differs from the quantity (for example quantity -2 with cost 100), or a missing update time
    /// also throws.
    /// </summary>
    private ClearHolding? ReadClearHolding(JsonElement result, string symbol)
    {
        ClearHolding? holding = null;
        foreach (var row in result.GetProperty("data").EnumerateArray())
        {
            if (Text(row, "instrument_name") != symbol) continue;
            if (Text(row, "type") != "PERPETUAL_SWAP" ||
                !TryReadIsolationId(row, out var positionId))
                throw new InvalidDataException("Crypto.com 无法识别该永续仓位的保证金范围。");
            // Nullable comparison: with ClosePositionId null, only the cross-margin row (null id)
            // matches.
            if (positionId != ClosePositionId) continue;
            var net = Amount(row, "quantity");
            // Flat rows are skipped before the cost and time checks, so an empty position never
            // raises an error here.
            if (net == 0) continue;
            var openCost = Amount(row, "open_pos_cost");
            if (holding != null || Math.Sign(net) != Math.Sign(openCost) ||
                !TryTime(row, "update_timestamp_ms", out var updated))
                throw new InvalidDataException("Crypto.com 清仓仓位数量、成本或更新时间无效。");
            holding = new(net, openCost, updated);
        }
        return holding;
    }

    /// <summary>
    /// Reads positions for this symbol only. Used for the recheck just before a clear order and for
    /// the final check after it.
    /// </summary>
    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token)
    {
        var result = await PostAsync("private/get-positions",
            new SortedDictionary<string, object?> { ["instrument_name"] = symbol }, token);
        return ReadClearHolding(result, symbol);
    }

    /// <summary>
    /// Returns the recorded target only in clear mode, after a snapshot found the instrument
    /// tradable, and only when its direction matches isLong (net 3 describes a long, net -3 a
    /// short). Otherwise it throws rather than describe a position that was not confirmed.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (AccountClearOnly && _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
            snapshot.Offered && snapshot.Target is { } holding && holding.Net > 0 == isLong)
            return holding.Describe(ClosePositionId);
        throw new InvalidOperationException("Crypto.com 尚未确认清仓目标。");
    }

    /// <summary>
    /// Pre-flight for a clear order. The order must be reduce-only and opposite to the target (a
    /// net 5 long needs a sell). It must be no larger than the held amount and must pass the
    /// snapshot's rule. Positions are then read again and must equal the snapshot record in net,
    /// cost and update time, by record equality, so any change since the snapshot stops the order.
    /// Each failure throws ClearOrderNotSubmittedException, which tells the caller that nothing was
    /// sent.
    /// </summary>
    private async Task<ClearHolding?> CheckClearTargetAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal units, CancellationToken token)
    {
        if (!reduceOnly || !_clearSnapshots.TryGetValue(symbol, out var snapshot) || !snapshot.Offered ||
            snapshot.Target is not { } target || (target.Net > 0) == isBuy ||
            units > Math.Abs(target.Net) || !snapshot.Rule.Accepts(units))
            throw new ClearOrderNotSubmittedException("Crypto.com 清仓仓位或数量无效，本笔未发单。");
        ClearHolding? current;
        // Read failures, cancellation included, are rewrapped so that the caller still learns the
        // order was not sent.
        try { current = await ReadClearHoldingAsync(symbol, token); }
        catch (Exception e) when (e is HttpRequestException or InvalidDataException or JsonException
            or KeyNotFoundException or OperationCanceledException)
        { throw new ClearOrderNotSubmittedException("Crypto.com 本笔未发单，无法复查仓位。" + e.Message); }
        if (current != target) throw new ClearOrderNotSubmittedException("Crypto.com 清仓仓位已变化，本笔未发单。");
        return target;
    }

    /// <summary>
    /// For a clear attempt with an unknown outcome, returns the exchange order id and the units
    /// still held (target minus filled), or null when VerifyClearAsync cannot prove the result.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt,
        bool isLong, CancellationToken token)
        => await VerifyClearAsync(attempt, isLong, token) is { } value
            ? (value.Order.Id, value.Place) : null;

    /// <summary>
    /// Final-close reader attached to clear receipts. It reports the filled amount, a flag that is
    /// true only when something filled and units still remain (a partial clear), and whether the
    /// exchange rejected the order for size.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt, bool isLong,
        CancellationToken token)
    {
        var value = await VerifyClearAsync(attempt, isLong, token);
        return value is { Order: var actual, Place: var place }
            ? new FinalCloseOrder(actual.Filled, actual.Filled > 0 && place > 0, actual.SizeRejected)
            : null;
    }

    /// <summary>
    /// Proves a clear attempt's outcome from three reads in order: the terminal order, its trades
    /// and the position left. The target is the snapshot's units, or the order units when there is
    /// no snapshot. The attempt is screened first. A wrong venue, a non-GUID client id, units out
    /// of range, a send time at or below 60000 ms or more than 5 s ahead of now, a position id
    /// other than ClosePositionId (null and 0 both count as 0), or a snapshot without a positive
    /// entry price and update time each give null.
    /// </summary>
    private async Task<(ClearOrder Order, decimal Place)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var snapshot = attempt.PositionBeforeClose;
        var target = snapshot?.Units ?? attempt.OrderUnits;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !PerpetualPairConfiguration.Supports(new(Name, attempt.Symbol)) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > target ||
            attempt.SubmittedAtMilliseconds is not { } submitted || submitted <= 60000 ||
            now < submitted - 5000 || (snapshot?.Id ?? 0) != (ClosePositionId ?? 0) ||
            snapshot != null && (snapshot.EntryPrice is not { } entry || entry <= 0 ||
                                 snapshot.PositionUpdatedAtMilliseconds is not > 0))
            return null;
        // Closing a long sells and closing a short buys; the terminal order and its trades must
        // show this side.
        var side = isLong ? "SELL" : "BUY";
        if (await ReadTerminalClearAsync(attempt, side, now, token) is not { } order)
            return null;
        // Without a snapshot there is no position to compare against, so only an order that filled
        // the full order units can be proven.
        if (order.Filled != target && snapshot == null)
            return null;
        var created = await ReadVerifiedCloseTimeAsync(attempt, side, order, token);
        // Null when the trades cannot be reconciled, or when the snapshot's position update is
        // later than the latest fill time.
        if (created == null || snapshot?.PositionUpdatedAtMilliseconds > created) return null;
        // Units expected to remain; for example, target 10 with 4 filled leaves 6.
        var place = target - order.Filled;
        var final = await ReadClearHoldingAsync(attempt.Symbol, token);
        // A full clear is proven only when no matching position remains at all.
        if (place == 0)
            return final == null ? (order, place) : null;
        if (snapshot?.EntryPrice is not { } expected)
            return null;
        // The remaining position must have the expected signed size (+6 for a long, -6 for a
        // short). With nothing filled, its update time must equal the snapshot's exactly. With
        // fills, it must be at or after the latest fill time.
        if (final is not { } holding || holding.Net != (isLong ? place : -place) ||
            (order.Filled == 0
                ? holding.Updated != snapshot.PositionUpdatedAtMilliseconds
                : holding.Updated < created))
            return null;
        // With no fill, cost per unit must equal the snapshot entry exactly. With fills, OpenCost
        // must be within one unit of its own last decimal place of net times entry. Example:
        // OpenCost 123.45 has scale 2, so the tolerance is 0.01; net 6 at entry 20.575 gives
        // 123.45, which passes.
        var sizeExpected = holding.Net * expected;
        // Bits 16 to 23 of the fourth decimal.GetBits element hold the scale, the number of
        // decimal places.
        var precision = decimal.GetBits(holding.OpenCost)[3] >> 16 & 0xff;
        var tolerance = decimal.One;
        for (var i = 0; i < precision; i++) tolerance /= 10;
        return order.Filled == 0
            ? (holding.OpenCost / holding.Net == expected ? (order, place) : null)
            : Math.Abs(holding.OpenCost - sizeExpected) <= tolerance ? (order, place) : null;
    }

    /// <summary>
    /// Accepts an order-history row only if it matches the attempt in every respect. It needs a
    /// numeric order id (equal to the known exchange id if one is set), the client id, symbol,
    /// MARKET type, side, isolation id equal to ClosePositionId, REDUCE_ONLY in exec_inst, and the
    /// order quantity. Status must be terminal, and cumulative quantity must lie between 0 and the
    /// order units: it equals them when FILLED and is zero when REJECTED. The create time must fall
    /// within 60 s of the send time. Any mismatch gives null.
    /// </summary>
    private ClearOrder? ParseTerminal(JsonElement row, PerpetualOrderAttempt attempt, string side)
    {
        var id = Text(row, "order_id");
        if (id.Length == 0 || !id.All(char.IsAsciiDigit) || (attempt.ExchangeOrderId is { } expected && id != expected) ||
            Text(row, "client_oid") != attempt.ClientOrderId || Text(row, "instrument_name") != attempt.Symbol ||
            Text(row, "order_type") != "MARKET" || Text(row, "side") != side ||
            !TryReadIsolationId(row, out var rowPosition) || rowPosition != ClosePositionId ||
            !row.TryGetProperty("exec_inst", out var execution) || execution.ValueKind != JsonValueKind.Array ||
            !execution.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String &&
                                                    item.GetString() == "REDUCE_ONLY") ||
            Number(row, "quantity") != attempt.OrderUnits ||
            Text(row, "status") is not ("FILLED" or "CANCELED" or "EXPIRED" or "REJECTED") ||
            Number(row, "cumulative_quantity") is not { } filled || filled < 0 ||
            filled > attempt.OrderUnits ||
            Text(row, "status") == "FILLED" && filled != attempt.OrderUnits ||
            Text(row, "status") == "REJECTED" && filled != 0 ||
            !TryTime(row, "create_time", out var created) ||
            Math.Abs((decimal)created - attempt.SubmittedAtMilliseconds.GetValueOrDefault()) > 60000) return null;
        // The nanosecond create time is used only when it truncates to the millisecond field
        // (1700123456 ns against 1700 ms passes); otherwise milliseconds × 1,000,000 is used.
        // Later trade filtering depends on this value.
        var createdNs = TryTime(row, "create_time_ns", out var ns) && ns / 1000000 == created
            ? ns : created * 1000000;
        // A REJECTED order counts as a size rejection only when its reason is one of the two
        // listed values.
        var sizeRejected = Text(row, "status") == "REJECTED" &&
                           Text(row, "reason") is "314" or "EXCEEDS_MAX_ORDER_SIZE";
        return new(id, filled, created, createdNs, sizeRejected);
    }

    /// <summary>
    /// Looks the attempt up by its client id in the order history, from one minute before it was
    /// sent until now. A client id on two orders gives null rather than a guess.
    /// </summary>
    private async Task<ClearOrder?> ReadTerminalClearAsync(PerpetualOrderAttempt attempt, string side, long now,
        CancellationToken token)
    {
        // The window opens 60 s before the send time, matching the ±60 s create-time check in
        // ParseTerminal, and closes at the caller's now.
        var rows = await ReadHistoryRowsAsync("private/get-order-history", attempt.Symbol, "create_time", "create_time_ns",
            DateTimeOffset.FromUnixTimeMilliseconds(attempt.SubmittedAtMilliseconds.GetValueOrDefault() - 60000),
            DateTimeOffset.FromUnixTimeMilliseconds(now), token);
        // Repeated rows for one order id, which paging can produce, collapse into one row. Two
        // different orders with the same client id leave more than one match.
        var matches = rows.Where(row => Text(row, "client_oid") == attempt.ClientOrderId)
            .DistinctBy(row => Text(row, "order_id")).ToArray();
        return matches.Length == 1 ? ParseTerminal(matches[0], attempt, side) : null;
    }

    /// <summary>
    /// Realised PnL of each trade from the TRADING journal. A trade listed with two different
    /// amounts gets none.
    /// </summary>
    private async Task<Dictionary<(string Contract, string Order, string Trade), decimal?>> ReadHistoryRealizedAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        // Rows fetched before cancellation are kept. Rows are grouped by contract, order and
        // trade. A group whose rows carry different PnL values is dropped, while identical repeats
        // collapse into one entry.
        var rows = await ReadHistoryRowsAsync("private/get-transactions", symbol, "event_timestamp_ms",
            "event_timestamp_ns", from, to, token, true);
        return rows.Where(row => Text(row, "journal_type") == "TRADING" && Text(row, "trade_id").Length > 0)
            .GroupBy(TradeKey).Where(group => group.Select(row => Number(row, "realized_pnl")).Distinct().Count() == 1)
            .ToDictionary(group => group.Key, group => Number(group.First(), "realized_pnl"));
    }

    /// <summary>
    /// Returns the latest fill time of the order, or its create time when it has no fills. Trades
    /// are read from the create time to one second past now. Trades for this symbol and position
    /// stamped before the order's nanosecond create time are skipped. Every other trade for the
    /// position must belong to this order, with the right side, a client id that is empty or
    /// matching, and a positive quantity; otherwise the result is null. A trade id seen twice with
    /// different values also gives null.
    /// </summary>
    private async Task<long?> ReadVerifiedCloseTimeAsync(PerpetualOrderAttempt attempt, string side,
        ClearOrder order, CancellationToken token)
    {
        var rows = await ReadHistoryRowsAsync("private/get-trades", attempt.Symbol, "create_time", "create_time_ns",
            DateTimeOffset.FromUnixTimeMilliseconds(order.Created), DateTimeOffset.UtcNow.AddSeconds(1), token);
        var fills = new Dictionary<string, (decimal Quantity, long Updated)>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (Text(row, "instrument_name") != attempt.Symbol) continue;
            // An unreadable isolation field fails the whole proof instead of hiding a trade that
            // might belong to the position.
            if (!TryReadIsolationId(row, out var rowPosition)) return null;
            if (rowPosition != ClosePositionId) continue;
            if (!TryTime(row, "create_time", out var created)) return null;
            if (TryTime(row, "create_time_ns", out var createdNs) && createdNs < order.CreatedNanoseconds) continue;
            var id = Text(row, "trade_id"); var clientId = Text(row, "client_oid");
            if (Text(row, "order_id") != order.Id || Text(row, "side") != side || id.Length == 0 ||
                clientId.Length is not 0 && clientId != attempt.ClientOrderId ||
                Number(row, "traded_quantity") is not (> 0 and var quantity))
                return null; var fill = (quantity, created);
            if (!fills.TryAdd(id, fill) && fills[id] != fill) return null;
        }
        // Fill quantities must add up to the order's filled amount. Fills of 2 and 3 pass for 5
        // filled, but give null for 4 filled.
        return fills.Values.Sum(fill => fill.Quantity) != order.Filled ? null :
            fills.Values.Select(fill => fill.Updated).DefaultIfEmpty(order.Created).Max();
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so "-5", "1.5" and " 7" fail; zero also fails.
    /// </summary>
    private static bool TryTime(JsonElement row, string field, out long timestamp) =>
        long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out timestamp) &&
        timestamp > 0;

    public string Exchange => Name;
    /// <summary>
    /// A missing expiry parses to null, which is not 0, so instruments without that field are
    /// rejected.
    /// </summary>
    internal static bool IsUsdPerpetual(JsonElement row) =>
        Text(row, "inst_type") == "PERPETUAL_SWAP" && Text(row, "quote_ccy") == Asset &&
        Text(row, "product_type") == "DIGITAL_CURRENCIES" && Number(row, "expiry_timestamp_ms") == 0;

    /// <summary>
    /// Reads the USD balance row and the quote conversion concurrently. Total margin balance is
    /// converted to USDT only when the account is not liquidating and the rate is for USD and fresh
    /// at this moment; otherwise the result is null.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var account = ReadBalanceAsync(token);
        var rate = (quoteReader ?? PerpetualQuoteConversion.ReadAsync)(Asset, token);
        await Task.WhenAll(account, rate);
        var result = account.Result;
        return !Flag(result, "is_liquidating") && rate.Result.Asset == Asset &&
               rate.Result.IsFresh(DateTimeOffset.UtcNow) &&
               Number(result, "total_margin_balance") is { } equity
            ? rate.Result.ToUsdt(equity) : null;
    }

    /// <summary>
    /// Lists nonzero supported perpetual positions for display, for one symbol or all. A row counts
    /// as isolated when its isolation id is anything but "" or "0", or when it has an isolation
    /// type; only isolated rows carry the exchange position id. Entry is cost divided by quantity
    /// only when their signs agree (cost -300 on quantity -3 gives 100); otherwise it is null.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        if (symbol is not null) parameters["instrument_name"] = symbol;
        var response = await PostAsync("private/get-positions", parameters, token);
        var positions = new List<VenueContractPosition>();
        foreach (var row in response.GetProperty("data").EnumerateArray())
        {
            var actual = Text(row, "instrument_name");
            if (Text(row, "type") != "PERPETUAL_SWAP" ||
                !PerpetualPairConfiguration.Supports(new(Name, actual))) continue;
            if (symbol is not null && actual != symbol) continue;
            var size = Amount(row, "quantity"); if (size == 0) continue;
            var isolation = Text(row, "isolation_id");
            var isolated = isolation is not ("" or "0") || Text(row, "isolation_type").Length > 0;
            var cost = Number(row, "open_pos_cost");
            decimal? entry = cost is { } amount && Math.Sign(amount) == Math.Sign(size) ? amount / size : null;
            positions.Add(new(actual, new(size > 0,
                Math.Abs(size), "币", entry, Number(row, "open_position_pnl"), Asset, isolated ? "逐仓" : "全仓"))
            { IsSeparated = isolated, ExchangePositionId = isolated ? isolation : null });
        }
        return [.. positions];
    }

    /// <summary>
    /// Reads instruments, positions, fee rate and balance concurrently, then the top of the book.
    /// The instrument must be a USD perpetual named base plus suffix, with contract size 1 and a
    /// positive step. The taker fee, converted from bps (5 bps gives 0.0005), must lie in [0, 1).
    /// In clear mode the position is the ClosePositionId target and is stored in _clearSnapshots.
    /// Otherwise only a cross-margin row is accepted.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var instruments = GetAsync(InstrumentsPath, token);
        var positions = PostAsync("private/get-positions",
            new SortedDictionary<string, object?> { ["instrument_name"] = symbol }, token);
        var fees = PostAsync("private/get-instrument-fee-rate",
            new SortedDictionary<string, object?> { ["instrument_name"] = symbol }, token);
        var account = ReadBalanceAsync(token);
        await Task.WhenAll(instruments, positions, fees, account);

        // Single throws when the symbol appears zero times or more than once in the instrument
        // list.
        var info = instruments.Result.Result.GetProperty("data").EnumerateArray()
            .Single(row => Text(row, "symbol") == symbol);
        var baseCurrency = Text(info, "base_ccy");
        if (!IsUsdPerpetual(info) || baseCurrency + Suffix != symbol ||
            Text(fees.Result, "instrument_name") != symbol)
            throw new InvalidDataException("Crypto.com 合约、报价币种或费率与所选品种不符。");
        var quantityStep = Amount(info, "qty_tick_size");
        var contractUnits = Amount(info, "contract_size");
        var fee = Amount(fees.Result, "effective_taker_rate_bps") / 10000m;
        if (quantityStep <= 0 || contractUnits != 1 || fee < 0 || fee >= 1)
            throw new InvalidDataException("Crypto.com 合约计量或账户吃单费率无效。");
        var accountClear = AccountClearOnly;
        var target = accountClear ? ReadClearHolding(positions.Result, symbol) : null;
        var net = target?.Net ?? 0;
        if (!accountClear)
        {
            var current = positions.Result.GetProperty("data").EnumerateArray()
                .SingleOrDefault(row => Text(row, "instrument_name") == symbol);
            // A default JsonElement, meaning no row for the symbol, has kind Undefined and counts
            // as a flat position.
            if (current.ValueKind != JsonValueKind.Undefined &&
                (Text(current, "type") != "PERPETUAL_SWAP" ||
                 !TryReadIsolationId(current, out var currentId) || currentId != null))
                throw new InvalidDataException("Crypto.com 当前组合仅支持全仓永续持仓。");
            net = current.ValueKind == JsonValueKind.Undefined ? 0 : Amount(current, "quantity");
        }
        // The server Date header is required because the book time is converted to local time
        // against it.
        var quote = await GetAsync($"/public/get-book?instrument_name={symbol}&depth=1", token);
        if (Text(quote.Result, "instrument_name") != symbol ||
            quote.DataTime is not { } quoteServerTime)
            throw new InvalidDataException("Crypto.com 报价与品种不符或缺少服务器时间。");
        var book = quote.Result.GetProperty("data").EnumerateArray().Single();
        // A missing or unparsable top price becomes 0 and is rejected on the next line, as is a
        // crossed book.
        var bid = ParseDecimal(book.GetProperty("bids")[0][0].ToString()) ?? 0;
        var ask = ParseDecimal(book.GetProperty("asks")[0][0].ToString()) ?? 0;
        if (bid <= 0 || ask < bid) throw new InvalidDataException("Crypto.com 返回的买卖报价无效。");
        var observed = MarketObservation.LocalTime(
            DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(book, "t"), CultureInfo.InvariantCulture)),
            quoteServerTime, quote.LocalTime);
        var account_ = account.Result;
        // Open capacity is the remaining position limit divided by the ask and passed to RoundDown
        // with the step. For example, limit 1000 with 400 used at an ask of 30 gives 20 before
        // rounding. Clear mode always uses 0.
        var openMaximum = QuantityRule.RoundDown(
            (accountClear ? 0 : Math.Max(0,
                Amount(account_, "position_limit") - Amount(account_, "used_position_limit"))) / ask,
            quantityStep);
        var tradable = Flag(info, "tradable") && !Flag(account_, "is_liquidating");
        var clearRule = new QuantityRule(quantityStep, quantityStep, decimal.MaxValue);
        if (accountClear)
            _clearSnapshots[symbol] = (target, clearRule, tradable);
        var setup = new PerpetualQuantityRule(baseCurrency, 1, clearRule, 0m);
        var positionBook = new PositionBook(bid, ask);
        // A positive net is reported as closable and a negative net as openable by its size; net
        // -2 gives 0 and 2.
        var closable = Math.Max(net, 0);
        var openable = Math.Max(-net, 0);
        // Ready only outside clear mode, when the instrument is tradable, at least one step can be
        // opened and the available balance is positive.
        var configurationReady = !accountClear && tradable && openMaximum >= quantityStep &&
            Amount(account_, "total_available_balance") > 0;
        return new PerpetualTradingSnapshot(setup, positionBook, observed, fee, closable, openable,
            null, configurationReady, tradable)
        { QuoteAsset = Asset, MarketOpenMaximum = openMaximum, AllowsCloseInBatches = accountClear };
    }

    /// <summary>
    /// Validates the arguments, then in clear mode rechecks the target before anything is sent. It
    /// posts a market order and requires the reply to echo a numeric order id and the same client
    /// id. The receipt carries a lazy fill reader. Clear orders also get a final-close reader over
    /// an attempt record that holds the snapshot and the send time.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        if (!Guid.TryParseExact(clientOrderId, "N", out _) || orderUnits <= 0 || referencePrice <= 0)
            throw new ArgumentException("Crypto.com 市价委托参数无效。");
        var target = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, isBuy, reduceOnly, orderUnits, token)
            : null;
        var side = isBuy ? "BUY" : "SELL";
        var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["client_oid"] = clientOrderId,
            ["instrument_name"] = symbol,
            ["quantity"] = QuantityRule.Format(orderUnits),
            ["side"] = side,
            ["type"] = "MARKET"
        };
        // In clear mode with a position id, this flag list is replaced by REDUCE_ONLY plus
        // ISOLATED_MARGIN, together with the isolation id.
        if (reduceOnly) parameters["exec_inst"] = new[] { "REDUCE_ONLY" };
        if (AccountClearOnly)
        {
            // Immediate-or-cancel keeps any unfilled rest of a clear order from resting on the
            // book.
            parameters["time_in_force"] = "IMMEDIATE_OR_CANCEL";
            if (ClosePositionId is { } positionId)
            {
                parameters["isolation_id"] = positionId.ToString(CultureInfo.InvariantCulture);
                parameters["exec_inst"] = new[] { "REDUCE_ONLY", "ISOLATED_MARGIN" };
            }
        }
        // Taken before the request. The fill window and the ±60 s and 5 s checks in verification
        // are measured from it.
        var sent = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = await PostAsync("private/create-order", parameters, token);
        var id = Text(result, "order_id");
        if (id.Length == 0 || !id.All(char.IsAsciiDigit) ||
            Text(result, "client_oid") != clientOrderId)
            throw new InvalidDataException("Crypto.com 返回的委托与发单信息不符，请核对订单。");
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        { ExchangeOrderId = id, PositionBeforeClose = target?.Describe(ClosePositionId),
          SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds() };
        // The final-close reader passes !isBuy as isLong because a buy closes a short and a sell
        // closes a long.
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", Asset, id, referencePrice,
            sent, timer.Elapsed, ct => ReadFillsAsync(symbol, id, clientOrderId, side, reduceOnly, sent, ct))
        { ReadFinalCloseOrder = target == null ? null
              : ct => ReadFinalClearAsync(attempt, !isBuy, ct),
          RequiresFinalCloseProof = target != null };
    }

    /// <summary>
    /// Reads trades in the window, keeps supported instruments and attaches journal PnL where it is
    /// unambiguous. Duplicate keys with identical fills merge; differing fills throw. Results are
    /// ordered newest first. When from is after to, the result is empty with no calls made.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        if (from > to) return [];
        var rows = await ReadHistoryRowsAsync("private/get-trades", symbol, "create_time", "create_time_ns",
            from, to, token, true);
        var trades = rows.Where(row => PerpetualPairConfiguration.Supports(
            new(Name, Text(row, "instrument_name"))) &&
            (symbol == null || Text(row, "instrument_name") == symbol)).ToArray();
        if (trades.Length == 0) return [];
        var realized = await ReadHistoryRealizedAsync(symbol, from, to, token);
        var mapped = new Dictionary<(string Contract, string Order, string Trade), TradeFill>();
        foreach (var row in trades)
        {
            var key = TradeKey(row);
            var fill = CreateFill(row, key.Contract, "单向", realized.GetValueOrDefault(key));
            if (mapped.TryGetValue(key, out var existing) && existing != fill)
                throw new InvalidDataException("Crypto.com 返回了冲突的分笔成交。");
            mapped[key] = fill;
        }
        return [.. mapped.Values.OrderByDescending(fill => fill.Time)];
    }

    /// <summary>
    /// Pages a history method backwards in nanosecond time. A page shorter than 100 rows ends the
    /// scan. A full page moves end to just after its oldest row, so rows sharing that instant are
    /// fetched again rather than lost. For example, an oldest row at 5000 ns sets the next end to
    /// 5001. Repeated rows can therefore appear, and callers remove them by key. A full page that
    /// makes no progress throws.
    /// </summary>
    private async Task<List<JsonElement>> ReadHistoryRowsAsync(
        string method, string? symbol, string millisecondsField, string nanosecondsField,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        bool retainOnCancellation = false)
    {
        // Ticks are 100 ns. The end gets +1 so that the instant `to` itself is included. The
        // checked arithmetic throws on overflow.
        var start = checked((from.UtcTicks - DateTime.UnixEpoch.Ticks) * 100);
        var end = checked((to.UtcTicks - DateTime.UnixEpoch.Ticks) * 100 + 1);
        var rows = new List<JsonElement>();
        while (start < end)
        {
            var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["start_time"] = start.ToString(CultureInfo.InvariantCulture),
                ["end_time"] = end.ToString(CultureInfo.InvariantCulture),
                ["limit"] = 100
            };
            if (symbol != null) parameters["instrument_name"] = symbol;
            if (method == "private/get-transactions") parameters["journal_type"] = "TRADING";
            JsonElement response;
            // With retainOnCancellation, cancelling the caller's token stops the loop and returns
            // the rows read so far; other callers see the exception.
            try
            {
                response = method is "private/get-trades" or "private/get-order-history"
                    ? await ReadThrottledHistoryAsync(method, parameters, token)
                    : await PostAsync(method, parameters, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            var data = response.GetProperty("data");
            var oldest = long.MaxValue;
            var next = end;
            foreach (var row in data.EnumerateArray())
            {
                // A row without a parsable nanosecond time falls back to milliseconds and is
                // treated as covering that whole millisecond (after = begin + 1,000,000).
                var inclusiveNanos = long.TryParse(Text(row, nanosecondsField),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var nanoseconds);
                var begin = inclusiveNanos ? nanoseconds :
                    checked(long.Parse(Text(row, millisecondsField), CultureInfo.InvariantCulture) * 1000000);
                var after = checked(begin + (inclusiveNanos ? 1 : 1000000));
                if (after <= start || begin >= end)
                    throw new InvalidDataException("Crypto.com 成交查询返回了所选时间之外的记录。");
                // Tracks the oldest instant on the page; for ties, it keeps the widest span so
                // that millisecond rows are refetched in full.
                if (begin < oldest) (next, oldest) = (after, begin);
                else if (begin == oldest) next = Math.Max(next, after);
                rows.Add(row);
            }
            if (data.GetArrayLength() < 100) break;
            if (next >= end) throw new InvalidDataException("Crypto.com 成交分页未完整返回。");
            end = next;
        }
        return rows;
    }

    /// <summary>
    /// Identity of one fill, used to merge repeated rows and to look up journal PnL.
    /// </summary>
    private static (string Contract, string Order, string Trade) TradeKey(JsonElement row) =>
        (Text(row, "instrument_name"), Text(row, "order_id"), Text(row, "trade_id"));

    /// <summary>
    /// Builds a fill with a millisecond timestamp. It throws on a missing id, an unknown side, or a
    /// non-positive quantity or price. The fee may be null when the field is absent.
    /// </summary>
    private TradeFill CreateFill(JsonElement row, string symbol, string position, decimal? pnl)
    {
        var id = Text(row, "trade_id"); var orderId = Text(row, "order_id");
        var side = Text(row, "side"); var quantity = Amount(row, "traded_quantity");
        var price = Amount(row, "traded_price");
        if (id.Length == 0 || orderId.Length == 0 || side is not ("BUY" or "SELL") ||
            quantity <= 0 || price <= 0)
            throw new InvalidDataException("Crypto.com 返回了无法识别的分笔成交。");
        return new TradeFill(
            DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, "create_time"), CultureInfo.InvariantCulture)),
            Exchange, symbol, side == "BUY" ? "买" : "卖", position, price, quantity, "币",
            Number(row, "fees"), Text(row, "fee_instrument_name"), pnl, orderId, id)
        { RealizedPnlAsset = Asset };
    }

    /// <summary>
    /// Reads one page (up to 100) of trades starting one minute before the send, and keeps this
    /// order's rows. Each row must match symbol, side, client id when present and, in clear mode,
    /// the position; otherwise it throws. Closing orders get journal PnL on a best-effort basis,
    /// and opening fills get 0. A buy that opens and a sell that closes get the same position
    /// label; the other two cases get the other label.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, string clientId,
        string side, bool closing, DateTimeOffset sent, CancellationToken token)
    {
        var start = sent.AddMinutes(-1).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var response = await ReadThrottledTradesAsync(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["instrument_name"] = symbol, ["start_time"] = start, ["limit"] = 100
        }, token);
        var rows = response.GetProperty("data").EnumerateArray().Where(row => Text(row, "order_id") == id).ToArray();
        if (rows.Length == 0) return [];
        var realized = closing ? await TryReadRealizedAsync(symbol, start, id, token) : [];
        var result = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var recordId = Text(row, "client_oid");
            if (Text(row, "instrument_name") != symbol || Text(row, "side") != side ||
                recordId.Length > 0 && recordId != clientId ||
                AccountClearOnly && (!TryReadIsolationId(row, out var rowPosition) ||
                                     rowPosition != ClosePositionId))
                throw new InvalidDataException("Crypto.com 分笔成交与委托不符。");
            var fill = CreateFill(row, symbol, side == "BUY" != closing ? "多仓" : "空仓",
                closing ? realized.GetValueOrDefault(Text(row, "trade_id")) : 0);
            if (result.TryGetValue(fill.TradeId, out var old) && fill != old)
                throw new InvalidDataException("Crypto.com 返回了冲突的分笔成交。");
            result[fill.TradeId] = fill;
        }
        return [.. result.Values];
    }

    private Task<JsonElement> ReadThrottledTradesAsync(
        SortedDictionary<string, object?> parameters, CancellationToken token)
        => ReadThrottledHistoryAsync("private/get-trades", parameters, token);

    /// <summary>
    /// Trade queries share one gate, and order history and transactions share the other. Within a
    /// gate, calls run one at a time and start at least 1 s after the previous start. The timestamp
    /// is recorded before the post, so the gap is measured between send starts.
    /// </summary>
    private async Task<JsonElement> ReadThrottledHistoryAsync(
        string method, SortedDictionary<string, object?> parameters, CancellationToken token)
    {
        var trades = method == "private/get-trades";
        var gate = trades ? TradeQueryGate : OrderHistoryGate;
        await gate.WaitAsync(token);
        try
        {
            var wait = TimeSpan.FromSeconds(1) - System.Diagnostics.Stopwatch.GetElapsedTime(
                trades ? Interlocked.Read(ref _lastTradeQuery)
                       : Interlocked.Read(ref _lastOrderHistoryQuery));
            if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
            if (trades)
                Interlocked.Exchange(ref _lastTradeQuery, System.Diagnostics.Stopwatch.GetTimestamp());
            else
                Interlocked.Exchange(ref _lastOrderHistoryQuery, System.Diagnostics.Stopwatch.GetTimestamp());
            return await PostAsync(method, parameters, token);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Static, so the spacing applies across all venue instances in the process.
    /// </summary>
    private static readonly SemaphoreSlim TradeQueryGate = new(1);
    private static readonly SemaphoreSlim OrderHistoryGate = new(1);
    private static long _lastTradeQuery, _lastOrderHistoryQuery;

    /// <summary>
    /// Best-effort PnL per trade id for one order, limited to 3 s through a linked token. Trade ids
    /// that appear more than once are dropped. Any failure, including the 3 s timeout, returns an
    /// empty map; only cancellation of the caller's own token propagates.
    /// </summary>
    private async Task<Dictionary<string, decimal?>> TryReadRealizedAsync(
        string symbol, string startTime, string id, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var response = await ReadThrottledHistoryAsync("private/get-transactions",
                new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["instrument_name"] = symbol,
                    ["journal_type"] = "TRADING",
                    ["start_time"] = startTime,
                    ["end_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        .ToString(CultureInfo.InvariantCulture),
                    ["limit"] = 100
                }, timeout.Token);
            var rows = response.GetProperty("data").EnumerateArray()
                .Where(row => Text(row, "journal_type") == "TRADING" &&
                              Text(row, "order_id") == id &&
                              Text(row, "instrument_name") == symbol &&
                              Text(row, "trade_id").Length > 0);
            return rows.GroupBy(row => Text(row, "trade_id")).Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key, group => Number(group.Single(), "realized_pnl"));
        }
        catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
        { return []; }
    }

    /// <summary>
    /// Single throws unless exactly one balance row is for USD.
    /// </summary>
    private async Task<JsonElement> ReadBalanceAsync(CancellationToken token)
    {
        var response = await PostAsync("private/user-balance", new(), token);
        return response.GetProperty("data").EnumerateArray().Single(row => Text(row, "instrument_name") == Asset);
    }

    private async Task<(JsonElement Result, DateTimeOffset LocalTime, DateTimeOffset? DataTime)> GetAsync(
        string path, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path);
        return await SendAsync(request, token);
    }

    /// <summary>
    /// The signature covers method, request id, key, the parameters in ordinal key order, and the
    /// nonce. Arrays are joined without separators, so {instrument_name: X, side: BUY} encodes as
    /// "instrument_nameXsideBUY". The MAC is HMAC-SHA256 with the secret, in lowercase hex. The
    /// request id rises across the whole process. A create-order in clear mode passes its id down
    /// so that a size rejection can be matched to it.
    /// </summary>
    private async Task<JsonElement> PostAsync(string method,
        SortedDictionary<string, object?> parameters, CancellationToken token)
    {
        var id = Interlocked.Increment(ref _requestId);
        var nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var encoded = string.Concat(parameters.OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => item.Key + (item.Value is string[] values ? string.Concat(values)
                : Convert.ToString(item.Value, CultureInfo.InvariantCulture))));
        var signing = method + id.ToString(CultureInfo.InvariantCulture) + key + encoded +
                      nonce.ToString(CultureInfo.InvariantCulture);
        var signature = Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(signing))).ToLowerInvariant();
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseAddress + "/" + method);
        request.Content = new StringContent(JsonSerializer.Serialize(new
        {
            id, method, api_key = key, nonce, sig = signature, @params = parameters
        }), Encoding.UTF8, "application/json");
        return (await SendAsync(request, token, AccountClearOnly && method == "private/create-order" ? id : null)).Result;
    }

    /// <summary>
    /// GET requests are sent no-cache, and POST requests also no-store. For a clear create-order, a
    /// 400 reply is parsed first. Code 314 for create-order with the same id throws
    /// ClearOrderSizeRejectedException; any other 400 then throws from EnsureSuccessStatusCode. A
    /// reply code other than "0" throws. The result is cloned so that it outlives the disposed
    /// document.
    /// </summary>
    private async Task<(JsonElement Result, DateTimeOffset LocalTime, DateTimeOffset? DataTime)> SendAsync(
        HttpRequestMessage request, CancellationToken token, long? clearRequestId = null)
    {
        request.Headers.CacheControl = new() { NoCache = true, NoStore = request.Method == HttpMethod.Post };
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        var requested = DateTimeOffset.UtcNow;
        using var response = await (transport ?? Client).SendAsync(request, token);
        if (clearRequestId is null || response.StatusCode != HttpStatusCode.BadRequest)
            response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        if (clearRequestId is { } requestId && Text(document.RootElement, "code") == "314" &&
            Text(document.RootElement, "method") == "private/create-order" &&
            Number(document.RootElement, "id") == requestId)
            throw new ClearOrderSizeRejectedException();
        response.EnsureSuccessStatusCode();
        if (Text(document.RootElement, "code") != "0")
            throw new InvalidDataException($"Crypto.com 接口返回错误码 {Text(document.RootElement, "code")}。");
        var result = document.RootElement.GetProperty("result").Clone();
        // The Date header counts as server time only when Age is absent or zero, so a cached reply
        // yields null, which ReadTradingSnapshotAsync rejects.
        return (result, requested,
            response.Headers.Age > TimeSpan.Zero ? null : response.Headers.Date);
    }

    private static void RequireSymbol(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new(Name, symbol)))
            throw new ArgumentException("Crypto.com USD 永续合约代码无效。", nameof(symbol));
    }

    private static bool Flag(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Strings and numbers come back as their raw text; any other kind, or a row that is not an
    /// object, gives "". Number and Amount build on this, so a field of the wrong kind reads as
    /// missing.
    /// </summary>
    private static string Text(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString() : "";

    private static decimal? Number(JsonElement row, string key)
        => ParseDecimal(Text(row, key));

    /// <summary>
    /// Float style accepts signs, decimals and exponents; "" gives null.
    /// </summary>
    private static decimal? ParseDecimal(string value) => decimal.TryParse(value,
        NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    private static decimal Amount(JsonElement row, string key)
        => Number(row, key) ?? throw new InvalidDataException("Crypto.com 响应缺少数值字段 " + key + "。");

    /// <summary>
    /// Record equality over all three fields is what CheckClearTargetAsync compares. Describe
    /// divides cost by Net, which is never zero because ReadClearHolding skips flat rows. A null
    /// position id is passed on as 0.
    /// </summary>
    private sealed record ClearHolding(decimal Net, decimal OpenCost, long Updated)
    {
        internal ClosePositionBefore Describe(long? positionId) => new(positionId ?? 0,
            positionId == null ? 1 : 2, 0, Math.Abs(Net), null, null, Updated, null,
            OpenCost / Net);
    }

    /// <summary>
    /// CreatedNanoseconds falls back to milliseconds × 1,000,000 when the nanosecond field does not
    /// agree.
    /// </summary>
    private sealed record ClearOrder(string Id, decimal Filled, long Created, long CreatedNanoseconds,
        bool SizeRejected);

    internal const string Name = "Crypto.com", BaseAddress = "https://api.crypto.com/exchange/v1",
        InstrumentsPath = "/public/get-instruments", Suffix = "USD-PERP";
    private const string Asset = "USD";
    private readonly string key = key, secret = secret;
    private readonly HttpClient? transport = transport;
    private readonly Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = quoteReader;
    /// <summary>
    /// Shared client with redirects off and an 8 s timeout; a transport passed to the constructor
    /// is used instead.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Shared by all instances and advanced with Interlocked, so each request id is unique within
    /// the process.
    /// </summary>
    private static long _requestId;
}

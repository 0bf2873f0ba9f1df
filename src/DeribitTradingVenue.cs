/*
 * Trades USDC-settled linear perpetuals on Deribit through signed GET calls: it reads a snapshot
 * of contract rules, top of book and position, sends market orders, and reads fills, open
 * positions, equity and trade history. Every call goes through ReadAsync, which signs private
 * requests, rejects replies carrying "error" and hands back the "result" element. Text, Number and
 * Amount read fields that may arrive as strings or numbers. In account-clear mode,
 * ReadTradingSnapshotAsync stores a per-symbol holding in _clearSnapshots that SubmitMarketAsync
 * must find and re-confirm before sending, so a fresh snapshot is needed before each clear order.
 * VerifyClearAsync later confirms the outcome by matching the order's terminal state, its fills,
 * the transaction log's position changes and the position left afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

/// <summary>
/// key and secret are used only to sign private requests in ReadAsync. transport, when given,
/// replaces the shared static Client. quoteReader, when given, replaces
/// PerpetualQuoteConversion.ReadAsync for the USDC-to-USDT rate.
/// </summary>
internal sealed class DeribitTradingVenue(string key, string secret, HttpClient? transport = null,
                                          Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null)
    : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue {
    /// <summary>
    /// Record equality compares direction, units and entry price together, which is what
    /// CheckClearTargetAsync relies on to detect any change. Describe fills only the units and
    /// entry slots of ClosePositionBefore.
    /// </summary>
    private sealed record ClearHolding(bool IsLong, decimal Units, decimal Entry) {
        internal ClosePositionBefore Describe() => new(0, 0, 0, Units, null, null, null, null, Entry, null);
    }

    /// <summary>
    /// Keyed by symbol and overwritten on each clear-mode snapshot read. Holding is null when flat,
    /// Quantity is the contract's order rule, and TargetOpen is whether the market was usable at
    /// that read.
    /// </summary>
    private readonly Dictionary<string, (ClearHolding? Holding, QuantityRule Quantity, bool TargetOpen)> _clearSnapshots = new();

    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Throws when the row is for another instrument or is not a future, and returns null for a
    /// flat position. Size is taken as the absolute size_currency, and "buy" maps to long.
    /// </summary>
    private static ClearHolding? ParseClearHolding(JsonElement row, string symbol) {
        if (Text(row, "instrument_name") != symbol || Text(row, "kind") != "future") {
            throw new InvalidDataException("Deribit 返回的持仓与清仓合约不符。");
        }
        var size = Math.Abs(Amount(row, "size_currency"));
        if (size == 0m) {
            return null;
        }
        var side = Text(row, "direction");
        var entry = Amount(row, "average_price");
        if ((side != "buy" && side != "sell") || entry <= 0m) {
            throw new InvalidDataException("Deribit 返回的仓位方向或开仓均价无效。");
        }
        return new ClearHolding(side == "buy", size, entry);
    }
    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token) =>
        ParseClearHolding(await GetAsync("/api/v2/private/get_position?" + InstrumentQuery(symbol), token, true), symbol);

    /// <summary>
    /// Succeeds only in clear mode, when a snapshot exists, its market was open, it holds a
    /// position and that position is on the requested side. Every other case throws.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) {
        if (AccountClearOnly && _clearSnapshots.TryGetValue(symbol, out var snapshot)
            && snapshot.TargetOpen && snapshot.Holding is { } target && target.IsLong == isLong) {
            return target.Describe();
        }
        throw new InvalidOperationException("Deribit 尚未确认清仓目标。");
    }
    /// <summary>
    /// The order must be reduce-only and opposite to the held side, because a buy closes a short.
    /// Its units must not exceed the held units and must pass the snapshot's quantity rule. Each
    /// refusal, including a failed re-read, throws ClearOrderNotSubmittedException, so callers know
    /// nothing was sent.
    /// </summary>
    private async Task<ClearHolding?> CheckClearTargetAsync(string symbol, bool isBuy, bool reduceOnly, decimal units,
                                                            CancellationToken token) {
        ClearHolding? target = reduceOnly && _clearSnapshots.TryGetValue(symbol, out var snapshot)
            && snapshot.TargetOpen && snapshot.Holding is { } expected && expected.IsLong != isBuy
            && units <= expected.Units && snapshot.Quantity.Accepts(units) ? expected : null;
        if (target == null) {
            throw new ClearOrderNotSubmittedException("Deribit 清仓仓位或数量已变化，本笔未发单。");
        }

        ClearHolding? current;
        try {
            current = await ReadClearHoldingAsync(symbol, token);
        } catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException
                                         or KeyNotFoundException or OperationCanceledException) {
            // Read failures are folded into the not-submitted exception, because at this point no
            // order has been sent.
            throw new ClearOrderNotSubmittedException("Deribit 本笔未发单，无法复查清仓仓位。" + ex.Message);
        }
        // This is a value comparison of the records. For example, units of 0.5 in the snapshot
        // against 0.3 now stop the order, and so does any change in entry price.
        if (current != target) {
            throw new ClearOrderNotSubmittedException("Deribit 清仓仓位已变化，本笔未发单。");
        }
        return target;
    }

    /// <summary>
    /// Returns the order id and the units still open only when VerifyClearAsync confirms the close.
    /// Any other outcome gives null.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong,
                                                                           CancellationToken token) {
        var closed = await VerifyClearAsync(attempt, isLong, token);
        return closed == null ? null : (closed.Value.Order.Id, closed.Value.Remaining);
    }
    private async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt, bool isLong,
                                                             CancellationToken token) {
        var closed = await VerifyClearAsync(attempt, isLong, token);
        // The second flag is true only for a partial close, where some units filled and some
        // remain.
        return closed == null ? null : new FinalCloseOrder(closed.Value.Order.Filled,
            closed.Value.Order.Filled > 0m && closed.Value.Remaining > 0m, false);
    }

    /// <summary>
    /// before is the snapshot's units when the attempt recorded a target, and otherwise the order
    /// size. The guard requires clear mode, this venue, a supported symbol and a 32-hex-digit "N"
    /// GUID label. It also requires order units in (0, before], a positive entry when a target
    /// exists, and a submission time over 60,000 ms that is not more than 5 s ahead of now.
    /// </summary>
    private async Task<(ClearOrder Order, decimal Remaining)?> VerifyClearAsync(PerpetualOrderAttempt attempt,
                                                                               bool isLong, CancellationToken token) {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var target = attempt.PositionBeforeClose;
        var before = target?.Units ?? attempt.OrderUnits;
        if (!AccountClearOnly || attempt.Exchange != Name
            || !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, attempt.Symbol))
            || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) || attempt.OrderUnits <= 0m
            || attempt.OrderUnits > before || (target is { EntryPrice: not > 0m })
            || attempt.SubmittedAtMilliseconds is not > 60_000L
            || attempt.SubmittedAtMilliseconds > now + 5_000L) {
            return null;
        }
        var direction = isLong ? "sell" : "buy";
        var order = await ReadTerminalClearAsync(attempt, direction, token);
        // Without a recorded target, before equals the order size, so only a complete fill can be
        // confirmed.
        if (order == null || target == null && order.Filled != before ||
            await VerifyPositionChangesAsync(attempt.Symbol, direction, order, before, now, token) is false) {
            return null;
        }
        // Worked example: with before 2 and 1.5 filled, remaining is 0.5. The fresh read must then
        // show 0.5 on the same side at the snapshot's entry price, while a full fill must leave no
        // position at all.
        var remaining = before - order.Filled;
        var after = await ReadClearHoldingAsync(attempt.Symbol, token);
        var closed = remaining == 0m
            ? after == null
            : target != null && after is { } open && open.IsLong == isLong && open.Units == remaining &&
              open.Entry == target.EntryPrice;
        return closed ? (order, remaining) : null;
    }

    /// <summary>
    /// Looks the order up by exchange id when one is known, and otherwise by label within USDC.
    /// Not-found error codes come back as an Undefined element, so both an empty and a not-found
    /// reply fall through to scanning the instrument's order history.
    /// </summary>
    private async Task<ClearOrder?> ReadTerminalClearAsync(PerpetualOrderAttempt attempt, string direction,
                                                          CancellationToken token) {
        var selector = attempt.ExchangeOrderId is { } orderId
            ? "/get_order_state?order_id=" + Uri.EscapeDataString(orderId)
            : "/get_order_state_by_label?currency=" + Asset + "&label=" + attempt.ClientOrderId;
        var direct = (await ReadAsync("/api/v2/private" + selector, token, true, true)).Result;
        if (direct.ValueKind == JsonValueKind.Object) {
            return ParseTerminal(direct, attempt, direction);
        }
        if (direct.ValueKind == JsonValueKind.Array && direct.GetArrayLength() > 0) {
            var rows = direct.EnumerateArray()
                .Where(row => Text(row, "label") == attempt.ClientOrderId).Take(2).ToArray();
            // More than one order carrying the same label is treated as ambiguous and gives null.
            return rows.Length == 1 ? ParseTerminal(rows[0], attempt, direction) : null;
        }
        var query = $"/api/v2/private/get_order_history_by_instrument?{InstrumentQuery(attempt.Symbol)}&historical=true" +
            $"&include_old=true&include_unfilled=true&count={1000}";
        var pages = new HashSet<string>(StringComparer.Ordinal);
        // Pages of 1000 orders are scanned, and the first page with any match decides the result.
        // Two matches are treated as ambiguous.
        for (var offset = 0;; offset += 1000) {
            var rows = await GetAsync(query + FormattableString.Invariant($"&offset={offset}"), token, true);
            var matches = rows.EnumerateArray().Where(row => Text(row, "label") == attempt.ClientOrderId || (attempt.ExchangeOrderId is { } expected && Text(row, "order_id") == expected)).Take(2).ToArray();
            if (matches.Length != 0) {
                return matches.Length == 1 ? ParseTerminal(matches[0], attempt, direction) : null;
            }
            // A short page means the history is exhausted. A full page whose first order id was
            // already seen means the offset did not advance, and that throws instead of looping
            // forever.
            if (rows.GetArrayLength() < 1000 || !pages.Add(Text(rows[0], "order_id"))) {
                return rows.GetArrayLength() < 1000 ? null :
                    throw new InvalidDataException("Deribit 订单历史分页没有推进。");
            }
        }
    }
    /// <summary>
    /// Accepts only a reduce-only market order matching the attempt's id, label, instrument,
    /// direction and size, in a terminal state. The filled amount must lie in [0, units], equal the
    /// units when "filled" and be zero when "rejected". Creation must fall within 60 s of the
    /// recorded submission time.
    /// </summary>
    private static ClearOrder? ParseTerminal(JsonElement row, PerpetualOrderAttempt attempt, string direction) {
        var id = Text(row, "order_id");
        var state = Text(row, "order_state");
        if (id.Length == 0 || attempt.ExchangeOrderId is { } expectedOrder && id != expectedOrder
            || Text(row, "label") != attempt.ClientOrderId || Text(row, "instrument_name") != attempt.Symbol
            || Text(row, "direction") != direction || (Text(row, "order_type") != "market" && Text(row, "original_order_type") != "market") ||
            !row.TryGetProperty("reduce_only", out var reduceOnly) || reduceOnly.ValueKind != JsonValueKind.True
            || Number(row, "amount") != attempt.OrderUnits
            || state is not ("filled" or "cancelled" or "rejected")
            || Number(row, "filled_amount") is not { } filled || filled < 0m || filled > attempt.OrderUnits ||
             (state == "filled" && filled != attempt.OrderUnits) ||
             (state == "rejected" && filled != 0m)
            || !long.TryParse(Text(row, "creation_timestamp"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var created) ||
            Math.Abs(created - (decimal)attempt.SubmittedAtMilliseconds.GetValueOrDefault()) > 60_000m) {
            return null;
        }
        return new ClearOrder(id, filled, created);
    }
    private sealed record ClearOrder(string Id, decimal Filled, long CreatedAt);

    /// <summary>
    /// Returns false on any doubt. The fills by order must sum to the filled amount. The
    /// transaction log from just before creation must then show only this order's closing trades on
    /// the symbol. Replaying those trades from before must reproduce each logged position.
    /// </summary>
    private async Task<bool> VerifyPositionChangesAsync(string symbol, string direction, ClearOrder order, decimal before,
                                                        long now, CancellationToken token) {
        // Orders at least a day old are read with historical=true.
        var historical = now - order.CreatedAt >= TimeSpan.FromDays(1).TotalMilliseconds;
        var fills = order.Filled == 0m ? [] : await ReadFillsAsync(symbol, order.Id, direction, true, token, historical);
        if (fills.Sum(fill => fill.Quantity) != order.Filled) {
            return false;
        }
        var expected = fills.ToDictionary(fill => fill.TradeId, fill => fill.Quantity, StringComparer.Ordinal);
        var matched = new Dictionary<string, HoldingChange>(StringComparer.Ordinal);
        // The window ends 5 s past the later of now and creation time, so log rows stamped
        // slightly after the read are still included.
        await foreach (var row in ReadTransactionRowsAsync(symbol, order.CreatedAt - 1,
                           Math.Max(now, order.CreatedAt) + 5_000, token)) {
            if (Text(row, "instrument_name") != symbol) {
                continue;
            }
            if (!long.TryParse(Text(row, "timestamp"), NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp)) {
                return false;
            }
            if (timestamp < order.CreatedAt) {
                continue;
            }

            var type = Text(row, "type");
            var tradeId = Text(row, "trade_id");
            // A non-trade row that carries a position, or is a settlement, delivery, transfer or
            // ADL transfer, also moved the position, so the replay below could not be trusted.
            // Other non-trade rows are ignored.
            if (type != "trade") {
                if (Number(row, "position") is null && type is not ("settlement" or "delivery" or "transfer" or "ADL transfer")) {
                    continue;
                }
                return false;
            }
            // Any trade row from another order or with another side also fails the check, because
            // it means the position moved for some other reason too.
            if (Text(row, "order_id") != order.Id || Text(row, "side") != "close " + direction
                || !expected.ContainsKey(tradeId) || Number(row, "amount") is not { } amount || amount == 0m
                || Number(row, "position") is not { } positionAfter
                || Text(row, "id") is not { Length: > 0 } changeId) {
                return false;
            }
            var change = new HoldingChange(tradeId, Math.Abs(amount), Math.Abs(positionAfter), timestamp);
            // The same log id seen twice must carry identical data. Otherwise the log is
            // contradictory.
            if (!matched.TryAdd(changeId, change) && matched[changeId] != change) {
                return false;
            }
        }

        var groups = matched.Values.GroupBy(change => change.TradeId, StringComparer.Ordinal).ToArray();
        // Every fill must appear in the log, and the log amounts for each trade id must add up to
        // that fill's quantity.
        if (groups.Length != expected.Count || groups.Any(group => group.Sum(change => change.Amount) != expected[group.Key])) {
            return false;
        }
        // Rows in the same millisecond are ordered by larger position first, which is the order a
        // closing sequence produces. Example: from 2, changes of 0.5 then 1.5 must log positions
        // 1.5 then 0.
        foreach (var change in matched.Values.OrderBy(change => change.Timestamp).ThenByDescending(change => change.Position)) {
            before -= change.Amount;
            if (before < 0m || change.Position != before) {
                return false;
            }
        }
        return true;
    }

    private sealed record HoldingChange(string TradeId, decimal Amount, decimal Position, long Timestamp);

    public string Exchange => Name;

    /// <summary>
    /// All six fields must match: a crypto-underlying linear perpetual future quoted and settled in
    /// USDC.
    /// </summary>
    internal static bool IsLinearPerpetual(JsonElement row) =>
        Text(row, "kind") == "future" && Text(row, "instrument_type") == "linear" &&
        Text(row, "settlement_period") == "perpetual" && Text(row, "underlying_type") == "crypto" &&
        Text(row, "quote_currency") == Asset && Text(row, "settlement_currency") == Asset;

    /// <summary>
    /// The account summary and the quote rate are fetched in parallel. The result is null unless
    /// the summary is for USDC, the rate is for USDC and fresh at this moment, and equity parses.
    /// Otherwise equity is converted to USDT.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token) {
        var account = GetAsync("/api/v2/private/get_account_summary?currency=" + Asset, token, true);
        var rate = (quoteReader ?? PerpetualQuoteConversion.ReadAsync)(Asset, token);
        await Task.WhenAll(account, rate);
        return Text(account.Result, "currency") == Asset && rate.Result.Asset == Asset &&
               rate.Result.IsFresh(DateTimeOffset.UtcNow) && Number(account.Result, "equity") is { } usdc
            ? rate.Result.ToUsdt(usdc) : null;
    }
    /// <summary>
    /// A null symbol lists every USDC future position, and a given symbol reads just that one.
    /// Unsupported instruments and flat rows are skipped, while an unknown direction throws.
    /// Average price and floating PnL may be null.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token) {
        var request = symbol == null ? "/api/v2/private/get_positions?currency=" + Asset + "&kind=future" :
            "/api/v2/private/get_position?" + InstrumentQuery(symbol);
        var result = await GetAsync(request, token, true);
        var rows = symbol == null ? result.EnumerateArray().ToArray() : [result];
        var positions = new List<VenueContractPosition>();
        foreach (var row in rows) {
            var instrument = Text(row, "instrument_name");
            if (Text(row, "kind") != "future" || !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, instrument)) ||
                symbol != null && instrument != symbol) {
                continue;
            }
            var size = Math.Abs(Amount(row, "size_currency"));
            if (size == 0m) {
                continue;
            }
            var side = Text(row, "direction");
            if (side != "buy" && side != "sell") throw new InvalidDataException("Deribit 返回了无法识别的持仓方向。");
            positions.Add(new VenueContractPosition(instrument,
                new(side == "buy", size, "币", Number(row, "average_price"), Number(row, "floating_profit_loss"),
                    Asset)));
        }
        return positions.ToArray();
    }

    /// <summary>
    /// Loads the transaction log for all futures in the window first, then pages this symbol's
    /// trades in ascending order. Each trade must match log entries, which supply the position side
    /// and realized PnL. A page with fewer than 1000 rows ends the loop.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from,
                                                                       DateTimeOffset to, CancellationToken token) {
        var log = await ReadTradeLogAsync(from, to, token);
        const int page = 1000;
        var path = $"/api/v2/private/get_user_trade_history_by_instrument?{InstrumentQuery(symbol!)}" +
            $"&historical=true&start_timestamp={from.ToUnixTimeMilliseconds()}&end_timestamp={to.ToUnixTimeMilliseconds()}" +
            $"&include_old=true&sorting=asc&count={page}";
        var rows = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        for (var offset = 0;; offset += page) {
            var result = await GetAsync(path + $"&offset={offset}", token, true);
            // A row for any other instrument rejects the whole page, rather than being filtered
            // out.
            if (result.EnumerateArray().Any(row => Text(row, "instrument_name") != symbol)) {
                throw new InvalidDataException("Deribit 返回了其他合约的成交记录。");
            }
            var rowsInPage = result.EnumerateArray().ToArray();
            foreach (var row in rowsInPage.Where(row =>
                         Text(row, "instrument_name") == symbol &&
                         Text(row, "order_state") != "rejected" && Text(row, "trade_state") != "rejected")) {
                var tradeId = Text(row, "trade_id");
                var orderId = Text(row, "order_id");
                var tradeSequence = Text(row, "trade_seq");
                // Any missing or out-of-range field, or a trade with no log entry under the same
                // contract, order and trade id, throws instead of producing a partial history.
                if (Number(row, "fee") is not { } fee || Text(row, "fee_currency") != Asset || fee < 0m ||
                    Number(row, "mark_price") is not { } mark || mark <= 0m ||
                    Number(row, "index_price") is not { } index || index <= 0m ||
                    !long.TryParse(Text(row, "order_seq"), NumberStyles.None, CultureInfo.InvariantCulture, out _) ||
                    !long.TryParse(tradeSequence, NumberStyles.None, CultureInfo.InvariantCulture, out _) ||
                    tradeId.Length == 0 || orderId.Length == 0 ||
                    !log.Contains((symbol!, orderId, tradeId)) ||
                    Amount(row, "amount") is var quantity && quantity <= 0m ||
                    Amount(row, "price") is var price && price <= 0m ||
                    Text(row, "direction") is not ("buy" or "sell") ||
                    !long.TryParse(Text(row, "timestamp"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var time)) {
                    throw new InvalidDataException("Deribit 成交记录与账单或交易契约不符。");
                }
                var side = Text(row, "direction") == "buy" ? "买" : "卖";
                var entries = log[(symbol!, orderId, tradeId)].Where(entry => entry.Side == side).ToArray();
                // Only log entries with the trade's side are used, and they must all agree on
                // which position was affected.
                if (entries.Length == 0 || entries.Any(entry => entry.Position != entries[0].Position)) {
                    throw new InvalidDataException("Deribit 成交记录与账单或交易契约不符。");
                }
                var position = entries[0].Position;
                // A buy against a short or a sell against a long is a close. Its PnL is the sum of
                // the log cashflows, or null if any entry lacks one, while opens record zero PnL.
                var closing = side == "买" ? position == "空仓" : position == "多仓";
                decimal? profitLoss = 0m;
                if (closing) {
                    profitLoss = entries.All(entry => entry.Pnl.HasValue)
                        ? entries.Sum(entry => entry.Pnl.GetValueOrDefault()) : null;
                }
                var fill = new TradeFill(DateTimeOffset.FromUnixTimeMilliseconds(time),
                    Exchange, symbol!, side, position, price, quantity, "币", -fee, Asset, profitLoss, orderId, tradeId)
                    { RealizedPnlAsset = Asset };
                // The same trade id on different pages must produce an equal fill, or the history
                // is rejected.
                if (rows.TryGetValue(tradeId, out var previous) && previous != fill) {
                    throw new InvalidDataException("Deribit 返回了冲突的成交记录。");
                }
                rows[tradeId] = fill;
            }
            if (rowsInPage.Length < page) {
                return rows.Values.OrderBy(fill => fill.Time).ToArray();
            }
        }
    }
    /// <summary>
    /// Keeps only USDC rows for supported contracts with log, order and trade ids, a positive
    /// amount and an open, close or liquidation side. Rows are de-duplicated by log id, keeping the
    /// first. The lookup allows several log rows per trade.
    /// </summary>
    private async Task<ILookup<(string, string, string), TradeLog>> ReadTradeLogAsync(DateTimeOffset from,
        DateTimeOffset to, CancellationToken token) {
        var rows = new Dictionary<string, TradeLog>(StringComparer.Ordinal);
        await foreach (var row in ReadTransactionRowsAsync("future", from.ToUnixTimeMilliseconds(),
                           to.ToUnixTimeMilliseconds(), token)) {
            var contract = Text(row, "instrument_name");
            var orderId = Text(row, "order_id");
            var tradeId = Text(row, "trade_id");
            var id = Text(row, "id");
            if (Text(row, "currency") != Asset || !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract))
                || id.Length == 0 || orderId.Length == 0 || tradeId.Length == 0
                || Number(row, "amount") is not { } quantity || quantity <= 0m) {
                continue;
            }
            var side = Text(row, "side");
            if (side is not ("open buy" or "open sell" or "close buy" or "close sell"
                or "liquidation buy" or "liquidation sell")) {
                continue;
            }
            // The pair is the trade direction label and the position it touches. For example,
            // "close buy" and "liquidation buy" both reduce a short.
            var trade = side switch {
                "open buy" => ("买", "多仓"),
                "open sell" => ("卖", "空仓"),
                "close buy" or "liquidation buy" => ("买", "空仓"),
                _ => ("卖", "多仓")
            };
            // Opens record zero PnL. Closes take cashflow only when profit_as_cashflow is true,
            // and otherwise null.
            decimal? pnl = side.StartsWith("open ", StringComparison.Ordinal) ? 0m :
                row.TryGetProperty("profit_as_cashflow", out var cashflow) && cashflow.ValueKind == JsonValueKind.True
                ? Number(row, "cashflow") : null;
            rows.TryAdd(id, new TradeLog(contract, orderId, tradeId, trade.Item1, trade.Item2, quantity, pnl));
        }
        return rows.Values.ToLookup(row => (row.Contract, row.Order, row.Trade));
    }

    private sealed record TradeLog(string Contract, string Order, string Trade, string Side, string Position,
        decimal Quantity, decimal? Pnl);

    /// <summary>
    /// Streams rows page by page, following the continuation token until it is null. A token that
    /// repeats throws, since the paging would otherwise never end.
    /// </summary>
    private async IAsyncEnumerable<JsonElement> ReadTransactionRowsAsync(string filter, long from, long to,
                                                                         [EnumeratorCancellation] CancellationToken token) {
        var path = $"/api/v2/private/get_transaction_log?currency={Asset}&start_timestamp={from}&end_timestamp={to}" +
                   $"&query={Uri.EscapeDataString(filter)}&count=1000";
        var seen = new HashSet<long>();
        long? continuation = null;
        do {
            var page = await GetAsync(path + (continuation == null ? "" : $"&continuation={continuation}"), token, true);
            foreach (var row in page.GetProperty("logs").EnumerateArray()) yield return row;
            var next = page.GetProperty("continuation");
            continuation = next.ValueKind == JsonValueKind.Null ? null : next.GetInt64();
            if (continuation != null && !seen.Add(continuation.Value)) {
                throw new InvalidDataException("Deribit 成交账单分页没有推进。");
            }
        } while (continuation != null);
    }
    /// <summary>
    /// Contract info and position are read in parallel, and the order book afterwards. The contract
    /// must be a linear USDC perpetual whose base currency plus Suffix equals the symbol. The
    /// minimum trade amount must be positive and the taker fee must lie in [0, 1).
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token) {
        var query = InstrumentQuery(symbol);
        var info = GetAsync("/api/v2/public/get_instrument?" + query, token, false);
        var position = GetAsync("/api/v2/private/get_position?" + query, token, true);
        await Task.WhenAll(info, position);
        var contract = info.Result;
        var baseCurrency = Text(contract, "base_currency");
        if (!IsLinearPerpetual(contract) || Text(contract, "instrument_name") != symbol || baseCurrency + Suffix != symbol) {
            throw new InvalidDataException("Deribit 合约的标的或结算币种与所选品种不符。");
        }
        var minimum = Amount(contract, "min_trade_amount");
        var fee = Amount(contract, "taker_commission");
        if (minimum <= 0m || fee < 0m || fee >= 1m) throw new InvalidDataException("Deribit 最小交易量或标准吃单费率无效。");
        var current = position.Result;
        if (Text(current, "instrument_name") != symbol || Text(current, "kind") != "future") {
            throw new InvalidDataException("Deribit 返回的持仓与所选合约不符。");
        }
        var size = Math.Abs(Amount(current, "size_currency"));
        var side = Text(current, "direction");
        if (size != 0m && side is not ("buy" or "sell")) throw new InvalidDataException("Deribit 返回了无法识别的持仓方向。");

        var depth = await ReadAsync("/api/v2/public/get_order_book?" + query + "&depth=1", token, false);
        var book = depth.Result;
        // The book's own timestamp and the server time are both needed to place the observation on
        // the local clock.
        if (Text(book, "instrument_name") != symbol || !long.TryParse(Text(book, "timestamp"), out var observedAt)) {
            throw new InvalidDataException("Deribit 盘口与所选品种不符。");
        }
        if (depth.ServerTime is not { } serverTime) {
            throw new InvalidDataException("Deribit 盘口缺少可验证的服务器时间。");
        }
        var time = MarketObservation.LocalTime(DateTimeOffset.FromUnixTimeMilliseconds(observedAt),
            serverTime, depth.Requested);
        // The market counts as usable only when the instrument is active and the book state is
        // "open".
        var marketUsable = contract.GetProperty("is_active").GetBoolean() && Text(book, "state") == "open";
        // The minimum trade amount serves as both the minimum and the step, with no upper bound.
        var rule = new QuantityRule(minimum, minimum, decimal.MaxValue);
        // This store is what CheckClearTargetAsync and DescribeClosePosition read, so in clear
        // mode each order depends on the latest snapshot call.
        if (AccountClearOnly) _clearSnapshots[symbol] = (ParseClearHolding(current, symbol), rule, marketUsable);
        // marketUsable && !AccountClearOnly is passed alongside marketUsable, so in clear mode
        // only the second flag can be true.
        return new PerpetualTradingSnapshot(new(baseCurrency, 1, rule, 0),
            new(Amount(book, "best_bid_price"), Amount(book, "best_ask_price")), time, fee,
            side == "buy" ? size : 0, side == "sell" ? size : 0, null,
            marketUsable && !AccountClearOnly, marketUsable) {
            QuoteAsset = Asset, TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly
        };
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
                                                     decimal orderUnits, decimal referencePrice, CancellationToken token) {
        var query = InstrumentQuery(symbol);
        // The label must be a 32-hex-digit "N" GUID, because VerifyClearAsync later rejects any
        // other form.
        if (!Guid.TryParseExact(clientOrderId, "N", out _) || orderUnits <= 0m || referencePrice <= 0m) {
            throw new ArgumentException("Deribit 市价委托参数无效。");
        }
        // In clear mode the target is re-checked against a fresh position read before anything is
        // sent, and a mismatch throws without sending.
        var target = AccountClearOnly ? await CheckClearTargetAsync(symbol, isBuy, reduceOnly, orderUnits, token) : null;
        var direction = isBuy ? "buy" : "sell";
        var sent = DateTimeOffset.UtcNow;
        // The exchange is asked to drop the order if it has not been handled within 10 s of
        // sending.
        var validUntil = sent.AddSeconds(10).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var timer = Stopwatch.StartNew();
        // Clear-mode orders are immediate-or-cancel, so any unfilled part cannot rest on the book.
        var fill = AccountClearOnly ? "&time_in_force=immediate_or_cancel" : "";
        var data = await GetAsync("/api/v2/private/" + direction + "?" + query + "&type=market&amount=" +
                   QuantityRule.Format(orderUnits) + "&label=" + clientOrderId + "&reduce_only=" +
                   (reduceOnly ? "true" : "false") + "&valid_until=" + validUntil + fill, token, true);
        var order = data.GetProperty("order");
        var id = Text(order, "order_id");
        // The echoed order must match every sent parameter. A mismatch throws after sending, which
        // is why the message asks for the order to be checked.
        if (id.Length == 0 || Text(order, "instrument_name") != symbol || Text(order, "label") != clientOrderId ||
            Text(order, "direction") != direction || Amount(order, "amount") != orderUnits ||
            order.GetProperty("reduce_only").GetBoolean() != reduceOnly) {
            throw new InvalidDataException("Deribit 返回的订单与发单参数不一致，请核对订单。");
        }
        // The attempt records the pre-close holding and send time that ReadFinalClearAsync needs
        // to verify the close later.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits) {
            ExchangeOrderId = id, PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds()
        };
        // Fills are read lazily through the receipt. A final-close reader is attached only when a
        // clear target was confirmed.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", Asset, id, referencePrice,
            sent, timer.Elapsed, ct => ReadFillsAsync(symbol, id, direction, reduceOnly, ct))
            { ReadFinalCloseOrder = target == null ? null : ct => ReadFinalClearAsync(attempt, !isBuy, ct) };
    }

    /// <summary>
    /// Every trade must belong to this order, instrument and direction, with positive amount and
    /// price. The position label is long when direction and closing differ: an opening buy gives
    /// long, a closing buy gives short. Fees are negated, and PnL is zero for opens and null for
    /// closes.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, string direction, bool closing,
                                                               CancellationToken token, bool historical = false) {
        var result = await GetAsync("/api/v2/private/get_user_trades_by_order?order_id=" + Uri.EscapeDataString(id) +
                                    (historical ? "&historical=true" : ""), token, true);
        var rows = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in result.EnumerateArray()) {
            var tradeId = Text(row, "trade_id");
            var quantity = Amount(row, "amount");
            var price = Amount(row, "price");
            if (tradeId.Length == 0 || Text(row, "order_id") != id || Text(row, "instrument_name") != symbol ||
                Text(row, "direction") != direction || quantity <= 0m || price <= 0m ||
                !long.TryParse(Text(row, "timestamp"), out var time)) {
                throw new InvalidDataException("Deribit 分笔成交与委托不符。");
            }
            var fill = new TradeFill(DateTimeOffset.FromUnixTimeMilliseconds(time),
                Exchange, symbol, direction == "buy" ? "买" : "卖", direction == "buy" != closing ? "多仓" : "空仓",
                price, quantity, "币", Number(row, "fee") is { } fee ? -fee : null,
                Text(row, "fee_currency"), closing ? null : 0m, id, tradeId) { RealizedPnlAsset = Asset };
            // A repeated trade id must yield an equal fill, or the reply is rejected.
            if (rows.TryGetValue(tradeId, out var previous) && previous != fill) throw new InvalidDataException("Deribit 返回了冲突的分笔成交。");
            rows[tradeId] = fill;
        }
        return rows.Values.ToArray();
    }
    private async Task<JsonElement> GetAsync(string path, CancellationToken token, bool authenticated = false) =>
        (await ReadAsync(path, token, authenticated)).Result;

    /// <summary>
    /// Signs private calls by taking a lowercase hex HMAC-SHA256 with the secret over timestamp,
    /// nonce, method, path with query and an empty body. Non-2xx statuses and "error" replies
    /// throw, except the two listed codes when orderNotFoundAsEmpty is set.
    /// </summary>
    private async Task<(JsonElement Result, DateTimeOffset Requested, DateTimeOffset? ServerTime)> ReadAsync(
        string path, CancellationToken token, bool authenticated, bool orderNotFoundAsEmpty = false) {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + path);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = authenticated };
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        if (authenticated) {
            // The key is restricted to letters, digits, '-' and '_' because it is placed unescaped
            // in the Authorization header.
            if (key.Length == 0 || key.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')) {
                throw new ArgumentException("Deribit API Client ID 格式无效。");
            }
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            var nonce = Guid.NewGuid().ToString("N");
            var signingString = timestamp + "\n" + nonce + "\nGET\n" + request.RequestUri!.PathAndQuery + "\n\n";
            var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
                Encoding.UTF8.GetBytes(signingString))).ToLowerInvariant();
            request.Headers.Authorization = new("deri-hmac-sha256",
                $"id={key},ts={timestamp},nonce={nonce},sig={signature}");
        }
        var requestedAt = DateTimeOffset.UtcNow;
        using var response = await (transport ?? Client).SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var data = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = data.RootElement;
        if (root.TryGetProperty("error", out var error)) {
            var code = Text(error, "code");
            if (orderNotFoundAsEmpty && (code == "11000" || code == "10004")) {
                // This returns an Undefined element with no server time, which
                // ReadTerminalClearAsync treats as not found.
                return (default, requestedAt, null);
            }
            throw new InvalidDataException($"Deribit 接口返回错误码 {code}。");
        }
        // A response with a positive Age header is treated as cached and gets no server time.
        // Otherwise usOut, in microseconds, is divided by 1000 to give milliseconds, with the Date
        // header as the fallback.
        DateTimeOffset? serverTime = response.Headers.Age is { } age && age > TimeSpan.Zero ? null :
            long.TryParse(Text(root, "usOut"), NumberStyles.None, CultureInfo.InvariantCulture,
                out var usOut)
                ? DateTimeOffset.FromUnixTimeMilliseconds(usOut / 1000)
                : response.Headers.Date;
        // The result is cloned because the JsonDocument is disposed when this method returns.
        return (root.GetProperty("result").Clone(), requestedAt, serverTime);
    }

    static DeribitTradingVenue() {
        // One shared client is used for every instance without a transport. It does not follow
        // redirects, decompresses every supported encoding and times out after 9 s.
        Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.All }) {
            Timeout = TimeSpan.FromSeconds(9)
        };
    }

    private static readonly HttpClient Client;
    /// <summary>
    /// Suffix is appended to a contract's base currency to rebuild its instrument name in
    /// ReadTradingSnapshotAsync.
    /// </summary>
    internal const string Name = "Deribit", Suffix = "_USDC-PERPETUAL", Asset = "USDC",
        BaseAddress = "https://www.deribit.com",
        InstrumentsPath = "/api/v2/public/get_instruments?currency=USDC&kind=future&expired=false";
    /// <summary>
    /// Throws for any symbol that PerpetualPairConfiguration does not support, so no request is
    /// built for an unknown instrument.
    /// </summary>
    private static string InstrumentQuery(string symbol) => PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol))
        ? "instrument_name=" + symbol : throw new ArgumentException("Deribit USDC 永续合约代码无效。", nameof(symbol));
    /// <summary>
    /// Returns an empty string for a non-object row, a missing field or a value that is neither a
    /// string nor a number. Numbers come back as their raw JSON text.
    /// </summary>
    private static string Text(JsonElement row, string field) => row.ValueKind == JsonValueKind.Object &&
                                                                row.TryGetProperty(field, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
        ? value.ToString() : "";
    /// <summary>
    /// An empty or unparsable field gives null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) => decimal.TryParse(Text(row, field),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// Throws instead of returning null when the field is missing or not numeric.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException("Deribit 响应缺少数值字段 " + field + "。");
}

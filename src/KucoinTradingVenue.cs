/*
 * Reads account equity, positions, fill history and trading snapshots from the KuCoin
 * USDT-margined perpetual futures REST API, and submits market orders to it.
 * ReadTradingSnapshotAsync gathers the contract rules, position mode, margin mode, fee, positions,
 * leverage and order book, then caches them per symbol in _states. SubmitMarketAsync refuses any
 * symbol without that cached state, and rechecks the live mode, margin, leverage and positions
 * against it before posting. In account-clear mode, each position is identified by its id and
 * opening time. _clearTargets keeps that identity so later snapshots and RecoverClearAsync can
 * confirm they still see the same position. Every request goes through SendAsync, which signs
 * private calls with HMAC-SHA256 and returns the data member of a response coded 200000.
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

internal sealed class KucoinTradingVenue : IPerpetualEquityVenue, IRecoverableAccountCloseVenue, IPerpetualTradingVenue
{
    internal const string BaseAddress = "https://api-futures.kucoin.com";
    internal const string Name = "KuCoin";

    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private readonly string _secret;
    private readonly string _passphrase;
    private readonly string _keyVersion;
    /// <summary>
    /// Used as the opening leverage only when the contract is in isolated margin; cross leverage is
    /// read from the exchange instead.
    /// </summary>
    private readonly int? _isolatedLeverage;
    /// <summary>
    /// Keyed ordinally by contract symbol; written on every snapshot and read by SubmitMarketAsync
    /// and DescribeClosePosition, so a symbol must be snapshotted before it can be traded.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContractState> _states;
    /// <summary>
    /// Per symbol and side, the position identity captured just before a clear order or after a
    /// recovery; later snapshots compare the live position with it, ignoring Units.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), ClosePositionBefore> _clearTargets;

    public KucoinTradingVenue(HttpClient client, string apiKey, string secret, string passphrase, string keyVersion,
        int? isolatedLeverage)
    {
        _httpClient = client;
        _apiKey = apiKey;
        _secret = secret;
        _passphrase = passphrase;
        _keyVersion = keyVersion;
        _isolatedLeverage = isolatedLeverage;
        _states = new ConcurrentDictionary<string, ContractState>(StringComparer.Ordinal);
        _clearTargets = new Dictionary<(string, bool), ClosePositionBefore>();
    }

    public string Exchange => Name;
    /// <summary>
    /// When set, only reduce-only orders pass, fee and leverage reads are skipped, positions must
    /// carry a positive id and opening time, and closes may be split into batches.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        var account = await SendAsync("/api/v1/account-overview?currency=USDT", null,
            true, cancellationToken).ConfigureAwait(false);
        // Equity in any currency other than USDT is rejected rather than converted.
        if (Text(account, "currency") != "USDT")
        {
            throw new InvalidDataException("KuCoin 返回了其他币种的净值。");
        }
        return Decimal(account, "accountEquity");
    }

    /// <summary>
    /// A null symbol lists every USDT position; a given symbol uses the single-contract route, and
    /// SymbolQuery throws first if it is malformed. Rows for unsupported pairs, other settle
    /// currencies or other symbols are skipped, not treated as errors.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        var route = symbol == null ? "/api/v1/positions?currency=USDT" :
            "/api/v2/position" + SymbolQuery(symbol);
        var rows = await SendAsync(route, null, true, token).ConfigureAwait(false);
        var positions = new List<VenueContractPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var contract = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract))
                || Text(row, "settleCurrency") != "USDT" || symbol != null && contract != symbol)
            {
                continue;
            }
            var quantity = Decimal(row, "currentQty");
            // Only a literal JSON false in isOpen skips a row; a missing isOpen field keeps it.
            if (quantity == 0m || IsFalse(row, "isOpen"))
            {
                continue;
            }
            // In one-way rows (BOTH) the sign gives the side, so -3 becomes a short of 3
            // contracts; a LONG row with negative quantity falls through to the throw.
            var isLong = Text(row, "positionSide") switch
            {
                "LONG" when quantity > 0m => true,
                "SHORT" => false,
                "BOTH" => quantity > 0m,
                _ => throw new InvalidDataException("KuCoin 返回了无法识别的持仓方向。")
            };
            // An unknown margin mode still shows the position, with no margin label.
            var marginMode = Text(row, "marginMode") switch
            {
                "CROSS" => "全仓",
                "ISOLATED" => "逐仓",
                _ => null
            };
            positions.Add(new VenueContractPosition(contract, new VenuePositionDisplay(
                isLong, Math.Abs(quantity), "张", ParseDecimal(Text(row, "avgEntryPrice")),
                ParseDecimal(Text(row, "unrealisedPnl")), "USDT", marginMode)));
        }
        return positions.ToArray();
    }

    /// <summary>
    /// Merges paged fills for the time window with recent fills when the window reaches into the
    /// last 24 hours, keeping the first copy of each symbol, order and trade id key. Cancellation
    /// returns whatever was collected so far, newest first; a malformed fill aborts the whole read.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to,
        CancellationToken token)
    {
        var fills = new Dictionary<(string Symbol, string OrderId, string FillId), TradeFill>();
        void Add(JsonElement row)
        {
            var contract = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract))
                || Text(row, "settleCurrency") != "USDT" || symbol != null && contract != symbol)
            {
                return;
            }

            // tradeTime is in nanoseconds; fills outside the inclusive window are dropped here,
            // which also filters the recent-fills rows that carry no server-side time window.
            var time = NanosecondTime(row, "tradeTime");
            if (time < from || time > to)
            {
                return;
            }
            var side = Text(row, "side");
            var fillId = Text(row, "tradeId");
            var orderId = Text(row, "orderId");
            var quantity = Decimal(row, "size");
            var price = Decimal(row, "price");
            if (side is not ("buy" or "sell") || fillId.Length == 0 || orderId.Length == 0 ||
                quantity <= 0m || price <= 0m)
            {
                throw new InvalidDataException("KuCoin 历史成交编号、方向、价格或数量无效。");
            }
            // Any positionSide other than LONG or SHORT is labelled one-way.
            var purpose = Text(row, "positionSide") switch
            {
                "LONG" => "多仓",
                "SHORT" => "空仓",
                _ => "单向"
            };
            // A buy on the long side or a sell on the short side adds exposure, so realized profit
            // is zero; every other fill, including all one-way fills, gets null.
            decimal? closedProfit = side is "buy" && purpose == "多仓" || side is "sell" && purpose == "空仓"
                ? 0m : null;
            // The fee is negated, so a reported charge becomes a negative amount; an unparsable
            // fee stays null through the lifted negation.
            fills.TryAdd((contract, orderId, fillId), new TradeFill(time, Name, contract, side == "buy" ? "买" : "卖",
                purpose, price, quantity, "张", -ParseDecimal(Text(row, "fee")), Text(row, "feeCurrency"),
                closedProfit, orderId, fillId));
        }

        try
        {
            // Strips the leading '?' from SymbolQuery and appends '&', giving for example
            // symbol=XBTUSDTM&startAt=...; with no symbol the query starts at startAt.
            var scope = symbol == null ? "" : SymbolQuery(symbol)[1..] + "&";
            var path = FormattableString.Invariant($"{scope}startAt={from.ToUnixTimeMilliseconds()}&endAt={to.ToUnixTimeMilliseconds()}");
            // Records keys of every row, filtered or not, so a page that adds no new key before
            // the last page throws instead of looping forever.
            var seen = new HashSet<(string, string, string)>();
            for (var page = 1;; page++)
            {
                var route = FormattableString.Invariant($"/api/v1/fills?{path}&currentPage={page}&pageSize=100");
                var data = await SendAsync(route, null, true, token).ConfigureAwait(false);
                var seenBefore = seen.Count;
                foreach (var row in data.GetProperty("items").EnumerateArray())
                {
                    seen.Add((Text(row, "symbol"), Text(row, "orderId"), Text(row, "tradeId")));
                    Add(row);
                }
                // LastPage checks the echoed page number; a totalPage of 0 or 1 ends the loop
                // after page 1.
                if (page >= LastPage(data, page))
                {
                    break;
                }
                if (seen.Count == seenBefore)
                {
                    throw new InvalidDataException("KuCoin 成交分页没有返回新记录。");
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        // Recent fills are fetched only when the window ends within the last 24 hours and the read
        // has not been cancelled.
        if (!token.IsCancellationRequested && to >= DateTimeOffset.UtcNow.AddHours(-24))
        {
            try
            {
                var path = symbol == null ? "/api/v1/recentFills" :
                    "/api/v1/recentFills" + SymbolQuery(symbol);
                var rows = await SendAsync(path, null, true, token).ConfigureAwait(false);
                foreach (var row in rows.EnumerateArray())
                {
                    Add(row);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Validates the symbol before any request starts, runs the contract, mode, margin and (outside
    /// clear mode) fee reads concurrently, and only then reads positions, leverage and the book.
    /// The resulting ContractState replaces the cached one and is what SubmitMarketAsync checks
    /// against.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken cancellationToken)
    {
        var query = SymbolQuery(symbol);
        var contractRead = SendAsync("/api/v1/contracts/" + symbol, null, false, cancellationToken);
        var hedgeRead = ReadModeAsync(cancellationToken);
        var marginRead = ReadMarginAsync(symbol, cancellationToken);
        var feeRead = AccountClearOnly ? null : SendAsync("/api/v1/trade-fees" + query, null, true, cancellationToken);
        if (feeRead == null)
        {
            await Task.WhenAll(contractRead, hedgeRead, marginRead).ConfigureAwait(false);
        }
        else
        {
            await Task.WhenAll(contractRead, hedgeRead, marginRead, feeRead).ConfigureAwait(false);
        }

        var contract = contractRead.Result;
        // A perpetual must report expireDate as JSON null and marketStage as empty or NORMAL; a
        // missing expireDate fails the check.
        var affirmativeMarket = contract.TryGetProperty("expireDate", out var expiry)
            && expiry.ValueKind == JsonValueKind.Null
            && Text(contract, "marketStage") is "" or "NORMAL";
        var clearTradable = Text(contract, "symbol") == symbol && Text(contract, "status") == "Open"
            && Text(contract, "quoteCurrency") == "USDT"
            && Text(contract, "settleCurrency") == "USDT" && IsFalse(contract, "isInverse")
            && affirmativeMarket;
        if (!clearTradable)
        {
            throw new InvalidDataException("KuCoin 品种不是交易中的线性 USDT 永续。");
        }
        var baseAsset = Text(contract, "baseCurrency");
        // The base asset XBT is reported as BTC.
        if (baseAsset == "XBT")
        {
            baseAsset = "BTC";
        }
        // lotSize fills both of the first two QuantityRule slots and marketMaxOrderQty the third;
        // a fractional lot is rejected because orders are sent as whole contract counts.
        var unit = Decimal(contract, "lotSize");
        var rule = new PerpetualQuantityRule(baseAsset,
            Decimal(contract, "multiplier"),
            new QuantityRule(unit, unit, Decimal(contract, "marketMaxOrderQty")),
            0m);
        if (!rule.IsValid || unit != decimal.Truncate(unit))
        {
            throw new InvalidDataException("KuCoin 市价委托张数规则无效。");
        }
        if (feeRead != null && Text(feeRead.Result, "symbol") != symbol)
        {
            throw new InvalidDataException("KuCoin 手续费合约不符。");
        }

        var positions = await ReadPositionsAsync(symbol, hedgeRead.Result, marginRead.Result,
            cancellationToken).ConfigureAwait(false);

        // Passes when the side is flat or has no recorded target; otherwise the live position must
        // match the target except for Units, so a partial close passes but a new position id,
        // opening time or account mode throws.
        void ConfirmTarget(bool isLong, OpenPosition? position)
        {
            if (position != null && _clearTargets.TryGetValue((symbol, isLong), out var target)
                && position.Describe(hedgeRead.Result, marginRead.Result) != target with { Units = position.Units })
            {
                throw new InvalidOperationException("KuCoin 持仓编号、开仓时间或账户模式已变化，请核对当前持仓。");
            }
        }

        if (AccountClearOnly)
        {
            ConfirmTarget(true, positions.Long);
            ConfirmTarget(false, positions.Short);
        }
        // Clear mode needs no leverage; cross margin reads the exchange value; isolated margin
        // uses the configured value.
        int? leverage = AccountClearOnly ? null : marginRead.Result == "CROSS"
            ? await ReadCrossLeverageAsync(symbol, cancellationToken).ConfigureAwait(false)
            : _isolatedLeverage;
        // An out-of-range leverage, for example 50 against a maxLeverage of 20, becomes null, so
        // the snapshot reports it unconfirmed and opening orders are refused.
        if (leverage is <= 0 || leverage > Decimal(contract, "maxLeverage"))
        {
            leverage = null;
        }

        var book = await SendAsync("/api/v1/level2/depth20" + query, null, false,
            cancellationToken).ConfigureAwait(false);
        if (Text(book, "symbol") != symbol)
        {
            throw new InvalidDataException("KuCoin 返回了其他合约的盘口。");
        }
        // Best bid and best ask are the first price of each side's first level.
        var prices = new PositionBook(BookPrice(book, "bids"), BookPrice(book, "asks"));
        _states[symbol] = new ContractState(hedgeRead.Result, marginRead.Result, rule, leverage, positions.Long,
            positions.Short);

        return new PerpetualTradingSnapshot(rule,
            prices,
            NanosecondTime(book, "ts"),
            feeRead == null ? 0m : Decimal(feeRead.Result, "takerFeeRate"),
            positions.Long?.Units ?? 0m,
            positions.Short?.Units ?? 0m,
            null,
            leverage.HasValue,
            true)
        {
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Validates everything locally, rechecks live exchange state through the recovery guard, then
    /// posts a market order and returns a receipt whose fills (and, for clear-mode closes, final
    /// order state) are read later.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken cancellationToken)
    {
        // Called only so that a malformed symbol throws; the query string is discarded.
        SymbolQuery(symbol);
        // Every check here fails before any network call: clear mode allows only reduce-only
        // orders, units must be whole, fit a long and pass the lot rule, and opening orders need
        // confirmed leverage.
        if (AccountClearOnly && !reduceOnly || referencePrice <= 0m || !Guid.TryParseExact(clientOrderId, "N", out _)
            || !_states.TryGetValue(symbol, out var state) || orderUnits > long.MaxValue
            || orderUnits != decimal.Truncate(orderUnits) || !state.Rule.OrderUnits.Accepts(orderUnits)
            || !reduceOnly && state.Leverage is null)
        {
            throw new ClearOrderNotSubmittedException("KuCoin 委托数量或杠杆未确认，本笔未发单。", null);
        }
        // The side the order acts on: an opening buy or a closing sell targets the long side, so
        // isBuy false with reduceOnly true gives true.
        var targetsLong = isBuy != reduceOnly;
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken, async () =>
        {
            var hedgeRead = ReadModeAsync(cancellationToken);
            var marginRead = ReadMarginAsync(symbol, cancellationToken);
            await Task.WhenAll(hedgeRead, marginRead).ConfigureAwait(false);
            if (hedgeRead.Result != state.Hedge || marginRead.Result != state.MarginMode)
            {
                throw new InvalidOperationException("KuCoin 持仓或保证金模式已变化。");
            }
            if (!reduceOnly && state.MarginMode == "CROSS")
            {
                if (await ReadCrossLeverageAsync(symbol, cancellationToken).ConfigureAwait(false) != state.Leverage)
                {
                    throw new InvalidOperationException("KuCoin 全仓杠杆已变化。");
                }
            }
            var positions = await ReadPositionsAsync(symbol, state.Hedge, state.MarginMode, cancellationToken)
                .ConfigureAwait(false);
            // Only clear mode in hedge accounts tolerates a position on the opposite side.
            var allowOppositeResidue = AccountClearOnly && state.Hedge;
            var target = targetsLong ? positions.Long : positions.Short;
            var expectedTarget = targetsLong ? state.Long : state.Short;
            var expected = target?.Units ?? 0m;
            var expectedOrder = AccountClearOnly ? expectedTarget?.Units ?? 0m : orderUnits;
            // Normal closes require the live target size to equal the order size, so they close
            // the whole side. In clear mode the live size and identity must equal the snapshot,
            // and the order may not exceed it: snapshot long 10 with order 4 passes at live 10 and
            // fails at live 9. Opening orders require both sides flat.
            var changed = reduceOnly
                ? expected != expectedOrder || orderUnits > expected
                    || AccountClearOnly && target != expectedTarget
                    || !allowOppositeResidue && (targetsLong ? positions.Short : positions.Long) != null
                : positions.Long != null || positions.Short != null;
            if (changed)
            {
                throw new InvalidOperationException("KuCoin 实际仓位已变化。");
            }
            // Recorded just before sending so the next snapshot and recovery compare against the
            // position this order acts on.
            if (AccountClearOnly && target != null)
            {
                _clearTargets[(symbol, targetsLong)] = target.Describe(state.Hedge, state.MarginMode);
            }
        }).ConfigureAwait(false);

        var side = isBuy ? "buy" : "sell";
        // Hedge accounts name the side explicitly; one-way accounts always send BOTH.
        var positionSide = state.Hedge ? targetsLong ? "LONG" : "SHORT" : "BOTH";
        var body = new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["clientOid"] = clientOrderId,
            ["marginMode"] = state.MarginMode,
            ["positionSide"] = positionSide,
            ["side"] = side,
            ["type"] = "market",
            ["size"] = decimal.ToInt64(orderUnits),
            ["reduceOnly"] = reduceOnly
        };
        // Leverage is attached only to opening orders.
        if (!reduceOnly)
        {
            body["leverage"] = state.Leverage!.Value;
        }
        // Submission time and elapsed time cover the order request round trip.
        var submitted = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var data = await SendAsync("/api/v1/orders", JsonSerializer.Serialize(body), true, cancellationToken)
            .ConfigureAwait(false);
        var id = Text(data, "orderId");
        // The order id must be all ASCII digits and the echoed clientOid must be this order's, or
        // the receipt is refused.
        if (id.Length == 0 || !id.All(char.IsAsciiDigit) || Text(data, "clientOid") != clientOrderId)
        {
            throw new InvalidDataException("KuCoin 回报的订单编号与委托不符。");
        }
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT", id,
            referencePrice, submitted, timer.Elapsed,
            token => ReadFillsAsync(symbol, id, isBuy, reduceOnly, token))
        {
            ReadFinalCloseOrder = AccountClearOnly && reduceOnly
                ? token => ReadFinalCloseAsync(symbol, id, clientOrderId, side, positionSide,
                    state.MarginMode, orderUnits, token)
                : null
        };
    }

    /// <summary>
    /// Fetches the order by exchange id and validates it against the submitted fields through
    /// ParseFinalClose.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalCloseAsync(string symbol, string id, string clientId, string side,
        string positionSide, string margin, decimal size, CancellationToken token)
    {
        var order = await SendAsync("/api/v1/orders/" + id, null, true, token).ConfigureAwait(false);
        return ParseFinalClose(order, symbol, id, clientId, side, positionSide, margin, size);
    }

    /// <summary>
    /// Describes the side from the cached snapshot, not live data; throws in normal mode, before a
    /// snapshot, or when that side was flat.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_states.TryGetValue(symbol, out var state) || (isLong ? state.Long : state.Short) is not { } target)
        {
            throw new InvalidOperationException("KuCoin 尚未确认清仓目标。");
        }
        return target.Describe(state.Hedge, state.MarginMode);
    }

    /// <summary>
    /// Finds an earlier clear order by client id and, once it is done, checks that the live
    /// position equals the recorded one minus the filled units. It returns null when the attempt
    /// does not fit this venue or the order is still active.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // The accepted Mode and OpenType values are the ones OpenPosition.Describe produces.
        if (!AccountClearOnly || attempt.PositionBeforeClose is not
            {
                OpenedAtMilliseconds: > 0,
                Mode: 0 or 1,
                OpenType: 1 or 2
            } target || attempt.Exchange != Exchange
            || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _)
            || attempt.OrderUnits <= 0m || attempt.OrderUnits > target.Units)
        {
            return null;
        }
        SymbolQuery(attempt.Symbol);
        // The client id was already parsed as a 32-character hex Guid, so it can be appended to
        // the query as is.
        var data = await SendAsync("/api/v1/orders/byClientOid?clientOid=" + attempt.ClientOrderId, null,
            true, token).ConfigureAwait(false);
        var id = Text(data, "id");
        if (id is not { Length: > 0 } || !id.All(char.IsAsciiDigit)
            || attempt.ExchangeOrderId is { } configured && configured != id)
        {
            throw new InvalidDataException("KuCoin 查询返回的交易所单号不符。");
        }
        // Decodes Describe's encoding: Mode 1 is hedge, OpenType 2 is cross.
        var hedge = target.Mode == 1;
        var margin = target.OpenType == 2 ? "CROSS" : "ISOLATED";
        // A long is closed by a sell and a short by a buy.
        var final = ParseFinalClose(data, attempt.Symbol, id, attempt.ClientOrderId,
            isLong ? "sell" : "buy", hedge ? isLong ? "LONG" : "SHORT" : "BOTH",
            margin, attempt.OrderUnits);
        if (final == null)
        {
            return null;
        }

        var hedgeRead = ReadModeAsync(token);
        var marginRead = ReadMarginAsync(attempt.Symbol, token);
        await Task.WhenAll(hedgeRead, marginRead).ConfigureAwait(false);
        if (hedgeRead.Result != hedge || marginRead.Result != margin)
        {
            throw new InvalidDataException("KuCoin 持仓或保证金模式已变化。");
        }
        var positions = await ReadPositionsAsync(attempt.Symbol, hedge, margin, token).ConfigureAwait(false);
        var actual = isLong ? positions.Long : positions.Short;
        // Target 10 with 4 filled expects a live position of 6 with the same id and opening time;
        // 10 filled expects no position.
        var expected = target.Units - final.FilledUnits;
        var expectedMatches = expected == 0m ? actual == null
            : actual?.Describe(hedge, margin) == target with { Units = expected };
        if (!expectedMatches)
        {
            throw new InvalidDataException("KuCoin 原委托已终结，当前持仓与成交后余量不符。");
        }
        // Stored with the original Units; the snapshot check replaces Units, so only identity and
        // mode matter afterwards.
        _clearTargets[(attempt.Symbol, isLong)] = target;
        return (id, expected);
    }

    /// <summary>
    /// Throws when any field differs from the submitted order; returns null while the order is
    /// still open.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClose(JsonElement order, string symbol, string id,
        string clientId, string side, string positionSide, string margin, decimal size)
    {
        if (Text(order, "id") != id || Text(order, "clientOid") != clientId
            || Text(order, "symbol") != symbol || Text(order, "side") != side
            || Text(order, "positionSide") != positionSide || Text(order, "marginMode") != margin
            || Text(order, "type") != "market"
            || !order.TryGetProperty("reduceOnly", out var reduceOnly)
            || reduceOnly.ValueKind != JsonValueKind.True || Decimal(order, "size") != size)
        {
            throw new InvalidDataException("KuCoin 清仓订单与原委托不符。");
        }
        // The order counts as finished only when isActive is literally false and status is done.
        if (!IsFalse(order, "isActive") || Text(order, "status") != "done")
        {
            return null;
        }
        var filled = Decimal(order, "dealSize");
        if (filled < 0m || filled > size)
        {
            throw new InvalidDataException("KuCoin 清仓成交数量无效。");
        }
        // The flag marks a partial fill: size 10 with dealSize 4 gives 4 filled and true.
        return new FinalCloseOrder(filled, filled > 0m && filled < size, false);
    }

    /// <summary>
    /// Position mode 1 is reported as hedge (true), 0 as one-way; anything else throws.
    /// </summary>
    private async Task<bool> ReadModeAsync(CancellationToken cancellationToken)
    {
        var account = await SendAsync("/api/v2/position/getPositionMode", null, true, cancellationToken)
            .ConfigureAwait(false);
        return Text(account, "positionMode") switch
        {
            "0" => false,
            "1" => true,
            _ => throw new InvalidDataException("KuCoin 返回未知持仓模式。")
        };
    }

    /// <summary>
    /// The echoed symbol and a known margin mode are both required.
    /// </summary>
    private async Task<string> ReadMarginAsync(string symbol, CancellationToken cancellationToken)
    {
        var account = await SendAsync("/api/v2/position/getMarginMode" + SymbolQuery(symbol), null, true, cancellationToken)
            .ConfigureAwait(false);
        var margin = Text(account, "marginMode");
        if (Text(account, "symbol") != symbol || margin is not ("CROSS" or "ISOLATED"))
        {
            throw new InvalidDataException("KuCoin 返回未知合约或保证金模式。");
        }
        return margin;
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, so "10" passes while "10.0" or "+10" fails.
    /// </summary>
    private async Task<int> ReadCrossLeverageAsync(string symbol, CancellationToken cancellationToken)
    {
        var account = await SendAsync("/api/v2/getCrossUserLeverage" + SymbolQuery(symbol), null, true, cancellationToken)
            .ConfigureAwait(false);
        // Both the requested contract and the confirmed value must be present before KuCoin can receive an order.
        if (Text(account, "symbol") != symbol || !int.TryParse(Text(account, "leverage"), NumberStyles.None,
                CultureInfo.InvariantCulture, out var leverage) || leverage <= 0)
        {
            throw new InvalidDataException("KuCoin 全仓杠杆无法确认。");
        }
        return leverage;
    }

    /// <summary>
    /// Unlike the display reader, a row with a foreign symbol, settle currency or margin mode
    /// throws instead of being skipped; zero-size rows are ignored first.
    /// </summary>
    private async Task<(OpenPosition? Long, OpenPosition? Short)> ReadPositionsAsync(string symbol, bool hedge, string margin,
        CancellationToken cancellationToken)
    {
        var rows = await SendAsync("/api/v2/position" + SymbolQuery(symbol), null, true,
            cancellationToken).ConfigureAwait(false);
        var positions = new Dictionary<bool, OpenPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var quantity = Decimal(row, "currentQty");
            if (quantity == 0m)
            {
                continue;
            }
            if (Text(row, "symbol") != symbol || Text(row, "settleCurrency") != "USDT"
                || Text(row, "marginMode") != margin)
            {
                throw new InvalidDataException("KuCoin 返回不同的合约、保证金币种或模式。");
            }
            // LONG and SHORT are valid only in hedge mode and BOTH only in one-way mode; any
            // mismatch throws.
            var isLong = Text(row, "positionSide") switch
            {
                "LONG" when hedge && quantity > 0m => true,
                "SHORT" when hedge => false,
                "BOTH" when !hedge => quantity > 0m,
                _ => throw new InvalidDataException("KuCoin 持仓方向不明。")
            };
            var id = 0L;
            var openedAt = 0L;
            // Only clear mode needs the id and opening time; otherwise both stay 0.
            if (AccountClearOnly && (!long.TryParse(Text(row, "id"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out id) || id <= 0
                    || !long.TryParse(Text(row, "openingTimestamp"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out openedAt) || openedAt <= 0))
            {
                throw new InvalidDataException("KuCoin 返回的持仓编号或开仓时间无效。");
            }
            // A second row for the same side, or a second side in one-way mode, makes the position
            // ambiguous.
            if (!positions.TryAdd(isLong, new OpenPosition(Math.Abs(quantity), id, openedAt))
                || !hedge && positions.Count > 1)
            {
                throw new InvalidDataException("KuCoin 返回无法唯一识别的仓位。");
            }
        }
        return (positions.GetValueOrDefault(true), positions.GetValueOrDefault(false));
    }

    /// <summary>
    /// Pages through fills for one order and returns them oldest first. Rows for another symbol or
    /// order are skipped, while a side that does not match the order throws.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string orderId, bool isBuy, bool closing,
        CancellationToken cancellationToken)
    {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        for (var page = 1;; page++)
        {
            var query = FormattableString.Invariant(
                $"/api/v1/fills?orderId={orderId}&symbol={symbol}&currentPage={page}&pageSize=100");
            var data = await SendAsync(query, null, true, cancellationToken).ConfigureAwait(false);
            foreach (var row in data.GetProperty("items").EnumerateArray())
            {
                if (Text(row, "symbol") != symbol || Text(row, "orderId") != orderId)
                {
                    continue;
                }
                var fillId = Text(row, "tradeId");
                var quantity = Decimal(row, "size");
                var price = Decimal(row, "price");
                if (fillId.Length == 0 || quantity <= 0m || price <= 0m || Text(row, "side") != (isBuy ? "buy" : "sell"))
                {
                    throw new InvalidDataException("KuCoin 成交数据和委托不符。");
                }
                // A buy that closes, or a sell that opens, is labelled short; closing fills leave
                // realized profit null, opening fills record zero.
                TradeFill.AddUnique(fills,
                    new TradeFill(NanosecondTime(row, "tradeTime"), Exchange, symbol, isBuy ? "买" : "卖",
                        isBuy == closing ? "空仓" : "多仓", price, quantity, "张",
                        ParseDecimal(Text(row, "fee")) is { } fee ? -fee : null, Text(row, "feeCurrency"),
                        closing ? null : 0m, orderId, fillId));
            }
            if (page >= LastPage(data, page)) break;
        }
        return fills.Values.OrderBy(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// The echoed currentPage must equal the requested page, and totalPage must be a non-negative
    /// integer.
    /// </summary>
    private static int LastPage(JsonElement data, int page) =>
        Decimal(data, "currentPage") != page
        || !int.TryParse(Text(data, "totalPage"), NumberStyles.None, CultureInfo.InvariantCulture,
            out var lastPage) || lastPage < 0
            ? throw new InvalidDataException("KuCoin 成交分页回报不符。")
            : lastPage;

    /// <summary>
    /// Sends GET when body is null and POST otherwise. Private calls sign timestamp, method, path
    /// with query and body, where a null body adds nothing. The passphrase is signed with the same
    /// secret.
    /// </summary>
    private async Task<JsonElement> SendAsync(string pathAndQuery, string? body, bool authenticated,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
            BaseAddress + pathAndQuery);
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        if (authenticated)
        {
            // No-cache headers on private calls; a response carrying a positive Age header is
            // rejected below as cached.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            if (_keyVersion is not ("2" or "3"))
            {
                throw new InvalidOperationException("KuCoin API Key 版本须为 2 或 3。");
            }
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                .ToString(CultureInfo.InvariantCulture);
            var signingKey = Encoding.UTF8.GetBytes(_secret);
            request.Headers.Add("KC-API-KEY", _apiKey);
            request.Headers.Add("KC-API-SIGN", Sign(timestamp + request.Method.Method + pathAndQuery + body, signingKey));
            request.Headers.Add("KC-API-TIMESTAMP", timestamp);
            request.Headers.Add("KC-API-PASSPHRASE", Sign(_passphrase, signingKey));
            request.Headers.Add("KC-API-KEY-VERSION", _keyVersion);
        }
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Non-success HTTP status throws before the body is read.
        response.EnsureSuccessStatusCode();
        if (authenticated && response.Headers.Age is { } age && age > TimeSpan.Zero)
        {
            throw new InvalidDataException("KuCoin 返回了缓存的账户数据。");
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // Any envelope code other than 200000 throws, naming the path without its query.
        if (Text(document.RootElement, "code") != "200000")
        {
            throw new InvalidOperationException($"KuCoin {pathAndQuery.Split('?')[0]} 返回 {Text(document.RootElement, "code")}。");
        }
        // Cloned so the element outlives the disposed document.
        return document.RootElement.GetProperty("data").Clone();
    }

    /// <summary>
    /// Accepts letters or digits followed by USDTM: XBTUSDTM gives ?symbol=XBTUSDTM, while USDTM
    /// alone or XBT-USDTM throws.
    /// </summary>
    private static string SymbolQuery(string symbol)
    {
        return symbol.Length > 5 && symbol.EndsWith("USDTM", StringComparison.Ordinal)
            && symbol[..^5].All(char.IsAsciiLetterOrDigit)
            ? "?symbol=" + symbol
            : throw new ArgumentException("请输入 KuCoin USDT 永续合约代码，例如 XBTUSDTM。", nameof(symbol));
    }

    private static decimal BookPrice(JsonElement book, string field) =>
        ParseDecimal(book.GetProperty(field)[0][0].ToString()) is { } price
            ? price : throw new InvalidDataException("KuCoin 盘口价格缺失。");

    /// <summary>
    /// True only for a literal JSON false; a missing field or true gives false.
    /// </summary>
    private static bool IsFalse(JsonElement row, string field) =>
        row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Integer division truncates nanoseconds to milliseconds, so 5,000,999,999 becomes 5,000.
    /// </summary>
    private static DateTimeOffset NanosecondTime(JsonElement row, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, field), CultureInfo.InvariantCulture) / 1_000_000L);

    /// <summary>
    /// A missing or unparsable number throws, naming the field.
    /// </summary>
    private static decimal Decimal(JsonElement row, string field) =>
        ParseDecimal(Text(row, field)) is { } value ? value : throw new InvalidDataException($"KuCoin 数值字段 {field} 缺失。");

    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// A non-object element or a missing field yields an empty string; numbers come back as their
    /// raw JSON text.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value.ToString() : "";

    private sealed record ContractState(bool Hedge, string MarginMode, PerpetualQuantityRule Rule,
        int? Leverage, OpenPosition? Long, OpenPosition? Short);

    private sealed record OpenPosition(decimal Units, long Id, long OpenedAt)
    {
        /// <summary>
        /// Encodes cross margin as 2, isolated as 1, hedge as 1 and one-way as 0, matching the
        /// decoding in RecoverClearAsync.
        /// </summary>
        internal ClosePositionBefore Describe(bool hedge, string margin) =>
            new(Id, margin == "CROSS" ? 2 : 1, hedge ? 1 : 0, Units, OpenedAt, null, null, null, null, null);
    }

    /// <summary>
    /// Base64 of HMAC-SHA256 over the UTF-8 payload.
    /// </summary>
    private static string Sign(string payload, byte[] signingKey) =>
        Convert.ToBase64String(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(payload)));
}

/*
 * Reads USDT-perpetual account data and places signed market orders on a Bybit-style REST API, or
 * on the Zoomex variant, which uses a different base address and API path. Every request goes
 * through ReadApiAsync. It builds the URL, signs authenticated calls with HMAC-SHA256 over
 * timestamp, key, receive window and body-or-query, and returns a clone of the reply's "result"
 * object. ReadTradingSnapshotAsync has to run for a symbol before SubmitMarketAsync, because it
 * stores the hedge mode and, in account-clear mode, the ClearState that preflight and submission
 * check against. In clear mode, submission re-reads the target position and records mode and
 * target, so RecoverClearAsync and later snapshots can settle an order whose outcome was unclear.
 * Paged queries follow nextPageCursor and fail on a repeated cursor.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>Bybit UTA 的标准 USDT 永续；Zoomex 使用同一接口约定。</summary>
internal sealed class BybitTradingVenue : IRecoverableAccountCloseVenue,
    IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    private readonly HttpClient _client;
    private readonly string _key, _secret, _baseAddress, _apiPath;
    /// <summary>
    /// Sent as slippageTolerance on every market order; SubmitMarketAsync refuses to send if it
    /// lies outside 0.01 to 10 or has more than two decimal places.
    /// </summary>
    private readonly decimal _maximumMarketSlippagePercent;
    private readonly bool _zoomex;
    internal const string ZoomexName = "Zoomex";
    internal const string ZoomexAddress = "https://openapi.zoomex.com";
    internal const string ZoomexApiPath = "/cloud/trade/v3";
    /// <summary>
    /// Sent as a header and also placed inside the signed payload, so both uses must carry the same
    /// text.
    /// </summary>
    private const string ReceiveWindow = "5000";
    /// <summary>
    /// Hedge mode per symbol, written by every trading snapshot; SubmitMarketAsync refuses a symbol
    /// that has no entry, which forces a snapshot before any order.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hedgeModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Written only in clear mode, by the snapshot; preflight, DescribeClosePosition and clear
    /// submission all read the units, status and quantity rule from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClearState> _clearStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Hedge mode at the moment a clear order was submitted or recovered; a later clear-mode
    /// snapshot throws if the live mode differs.
    /// </summary>
    private readonly Dictionary<string, bool> _submittedClearModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Position seen by RecoverClearAsync after a finished clear order, keyed by symbol and side; a
    /// null value means the side was found flat. Clear-mode snapshots throw if the fresh position
    /// is not equal to it, and a new submission for that side removes it.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool Long), OpenPosition> _recoveredClearPositions = new();
    /// <summary>
    /// Zoomex createdTime of the target position at its last clear submission; a later submission
    /// for the same symbol and side is refused if the creation time differs.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool Long), long> _zoomexClearCreatedAt = new();
    /// <summary>
    /// Only one Zoomex clock calibration runs at a time, so concurrent signed requests do not each
    /// sample the server clock.
    /// </summary>
    private readonly SemaphoreSlim _clockLock = new(1);
    /// <summary>
    /// Local time of the last calibration; its default value is far in the past, so the first
    /// signed Zoomex request always calibrates.
    /// </summary>
    private DateTimeOffset _clockChecked;
    /// <summary>
    /// Server time minus local time, added to the local clock when Zoomex timestamps are signed.
    /// </summary>
    private TimeSpan _clockOffset;
    public BybitTradingVenue(HttpClient client, string apiKey, string secret, bool testnet,
        decimal maximumMarketSlippagePercent, bool zoomex = false)
    {
        _client = client;
        _key = apiKey;
        _secret = secret;
        _maximumMarketSlippagePercent = maximumMarketSlippagePercent;
        _zoomex = zoomex;
        // The testnet flag only picks the host; the API path below is fixed by the venue kind.
        _baseAddress = _zoomex
            ? testnet ? "https://openapi-testnet.zoomex.com" : ZoomexAddress
            : testnet ? "https://api-testnet.bybit.com" : "https://api.bybit.com";
        // Every route such as "/order/create" is appended to this prefix, so both venues share the
        // same route names.
        _apiPath = _zoomex ? ZoomexApiPath : "/v5";
    }
    public string Exchange => _zoomex ? ZoomexName : "Bybit";
    /// <summary>
    /// When set, snapshots store ClearState and report a zero taker fee, the account fee rate is
    /// not requested, and every order must pass the clear preflight and a fresh position re-read
    /// before it is sent.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Accepts an instrument row only if it is trading, is a linear perpetual quoted and settled in
    /// USDT, has a symbol equal to its base coin plus "USDT" (baseCoin "ETH" requires "ETHUSDT"),
    /// and has a tags array with no Stock or Commodity tag. A row without a tags array is rejected.
    /// </summary>
    internal static bool ZoomexCryptoUsdt(JsonElement row)
    {
        return Text(row, "status") == "Trading"
            && Text(row, "contractType") == "LinearPerpetual"
            && Text(row, "quoteCoin") == "USDT"
            && Text(row, "settleCoin") == "USDT"
            && Text(row, "symbol") == Text(row, "baseCoin") + "USDT"
            // 股票和商品类合约不属于加密永续范围。
            && row.TryGetProperty("tags", out var tags)
            && tags.ValueKind == JsonValueKind.Array
            && !tags.EnumerateArray().Any(static tag =>
            {
                // ToString on a JSON string element gives its unquoted text, so the comparison
                // works on the raw tag value.
                var value = tag.ToString();
                return value is "Stock" or "Commodity";
            });
    }

    /// <summary>
    /// Single throws if the list has no UNIFIED account or more than one, or the account has no
    /// USDT coin row or more than one; a missing or unparseable equity field throws
    /// InvalidDataException.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        var result = await SendAsync("/account/wallet-balance", "accountType=UNIFIED&coin=USDT",
            null, true, cancellationToken);
        var account = result.GetProperty("list").EnumerateArray().Single(row => Text(row, "accountType") == "UNIFIED");
        var usdt = account.GetProperty("coin").EnumerateArray().Single(row => Text(row, "coin") == "USDT");
        return Decimal(usdt, "equity");
    }
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string symbol, CancellationToken token)
    {
        // A null symbol lists every USDT-settled linear position; otherwise SymbolQuery checks the
        // code first and throws for anything other than a plain USDT contract.
        var query = symbol is null ? "category=linear&settleCoin=USDT" : SymbolQuery(symbol);
        var pages = await ReadAccountPagesAsync("/position/list", query + "&limit=200",
            token);
        var positions = new List<VenueContractPosition>();

        foreach (var row in pages)
        {
            var rowSymbol = Text(row, "symbol");
            // Rows for pairs that PerpetualPairConfiguration does not list for this exchange are
            // skipped silently, while flat rows (size 0) are dropped further down.
            if (!PerpetualPairConfiguration.Supports(new(Exchange, rowSymbol)))
                continue;
            if (symbol is not null && symbol != rowSymbol)
                continue;
            var quantity = Decimal(row, "size");
            if (quantity == decimal.Zero)
                continue;
            var side = Text(row, "side");
            // Only non-zero rows reach this check; a negative size or a side other than Buy or
            // Sell is treated as corrupt data, not skipped.
            if (quantity < decimal.Zero || side is not ("Buy" or "Sell"))
                throw new InvalidDataException(Exchange + " 返回了无法识别的持仓。");
            // Buy side maps to a long display. Average price and unrealised PnL are parsed
            // leniently, so either one can be null when the field is blank.
            positions.Add(new(rowSymbol, new(
                side == "Buy", quantity, "币", ParseDecimal(Text(row, "avgPrice")),
                ParseDecimal(Text(row, "unrealisedPnl")), "USDT")));
        }

        return positions.ToArray();
    }

    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        var query = symbol is null ? "category=linear" : SymbolQuery(symbol);
        // The window bounds go to the server in Unix milliseconds with invariant formatting; rows
        // are filtered against the same bounds again below.
        query += string.Create(CultureInfo.InvariantCulture,
            $"&startTime={from.ToUnixTimeMilliseconds()}&endTime={to.ToUnixTimeMilliseconds()}&limit=100");
        // settleCoin is added for Bybit only. The closed-PnL query further down reuses the bare
        // query, without these two filters.
        var trades = query + (_zoomex ? "" : "&settleCoin=USDT") + "&execType=Trade";
        // retainOnCancellation makes a cancelled read return the pages already fetched instead of
        // throwing, so history can come back partial.
        var rows = await ReadAccountPagesAsync("/execution/list", trades, token, true);
        var fills = new Dictionary<(string Symbol, string TradeId), TradeFill>();
        foreach (var row in rows)
        {
            var rowSymbol = Text(row, "symbol");
            if (Text(row, "execType") != "Trade"
                || !PerpetualPairConfiguration.Supports(new(Exchange, rowSymbol))
                || symbol is not null && symbol != rowSymbol)
            {
                continue;
            }
            var time = Time(row, "execTime");
            // Both bounds are inclusive, matching the millisecond values sent in the query.
            if (time < from || time > to)
                continue;
            var side = Text(row, "side");
            var tradeId = Text(row, "execId");
            var orderId = Text(row, "orderId");
            var quantity = Decimal(row, "execQty");
            var price = Decimal(row, "execPrice");
            // Any malformed trade row aborts the whole read rather than being dropped, so the
            // result never mixes valid and unreadable fills.
            if (side is not ("Buy" or "Sell") || tradeId.Length == 0 || orderId.Length == 0
                || quantity <= 0m || price <= 0m)
            {
                throw new InvalidDataException(Exchange + " 返回了无法识别的成交。");
            }
            var closedSize = ParseDecimal(Text(row, "closedSize"));
            var buy = side == "Buy";
            // closedSize 0 means an opening fill: a buy opens a long and a sell opens a short.
            // closedSize equal to execQty means a pure close, so a buy closes a short; selling 2
            // with closedSize 2 is labelled "多仓". Anything in between, such as selling 3 with
            // closedSize 1, is labelled "单向" and never gets a computed PnL.
            var positionSide = closedSize == 0
                ? buy ? "多仓" : "空仓"
                : closedSize == quantity ? buy ? "空仓" : "多仓" : "单向";
            // Keying by symbol and execId lets a trade returned on two pages overwrite itself
            // instead of appearing twice. The fee is negated when present, and opening fills get a
            // realized PnL of 0 while closing fills start as null.
            fills[(rowSymbol, tradeId)] = new(
                time, Exchange, rowSymbol, buy ? "买" : "卖", positionSide,
                price, quantity, "币", ParseDecimal(Text(row, "execFee")) is { } fee ? -fee : null,
                ReadFeeAsset(row), closedSize == 0 ? 0 : null, orderId, tradeId);
        }
        // Only pure closing fills are grouped, per symbol and order id, so each group can be
        // matched against one closed-PnL summary for that order.
        var closing = fills.Values
            .Where(static fill => fill.RealizedPnl is null && fill.PositionSide != "单向")
            .GroupBy(fill => (fill.Symbol, fill.OrderId))
            .ToArray();
        // After a cancellation the fills are returned without PnL rather than issuing another
        // paged request.
        if (closing.Length > 0 && !token.IsCancellationRequested)
        {
            // Summaries are read over the same symbol and time window and looked up by symbol plus
            // order id.
            var summaries = (await ReadAccountPagesAsync("/position/closed-pnl", query, token, true))
                .Where(row => Text(row, "execType") == "Trade")
                .ToLookup(row => (Text(row, "symbol"), Text(row, "orderId")));
            foreach (var group in closing)
            {
                var matches = summaries[group.Key].ToArray();
                var targets = group.ToArray();
                var quantity = targets.Sum(fill => fill.Quantity);
                var exitValue = targets.Sum(fill => fill.Price * fill.Quantity);
                // A group gets a PnL only when exactly one summary exists and its side, closedSize
                // and cumExitValue equal the group's side, summed quantity and summed price times
                // quantity, with a positive entry value. Otherwise its fills keep a null PnL.
                if (matches.Length != 1
                    || targets.Any(fill => Text(matches[0], "side") != (fill.Side == "买" ? "Buy" : "Sell"))
                    || ParseDecimal(Text(matches[0], "closedSize")) != quantity
                    || ParseDecimal(Text(matches[0], "cumExitValue")) != exitValue
                    || ParseDecimal(Text(matches[0], "cumEntryValue")) is not { } entryValue
                    || entryValue <= 0m)
                {
                    continue;
                }
                foreach (var fill in targets)
                {
                    // Average entry is cumEntryValue divided by the closed quantity. Example:
                    // entry value 200 over quantity 2 gives 100, and a sell fill of 1 at 110 earns
                    // (110 - 100) * 1 = 10. A buy closing a short at 90 gives -10, which is
                    // negated to +10.
                    var profit = (fill.Price - entryValue / quantity) * fill.Quantity;
                    fills[(fill.Symbol, fill.TradeId)] = fill with { RealizedPnl = fill.Side == "买" ? -profit : profit };
                }
            }
        }
        // Newest fills first; the dictionary order carries no meaning.
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }
    /// <summary>
    /// Collects the "list" rows of every page by following nextPageCursor until it comes back
    /// empty.
    /// </summary>
    private async Task<List<JsonElement>> ReadAccountPagesAsync(
        string path, string query, CancellationToken token, bool retainOnCancellation = false)
    {
        var rows = new List<JsonElement>();
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var cursor = "";
        do
        {
            JsonElement result;
            try
            {
                result = await SendAsync(path, query + CursorParameter(cursor), null, true, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            rows.AddRange(result.GetProperty("list").EnumerateArray());
            cursor = Text(result, "nextPageCursor");
            // Cursors are compared after formatting, so a repeated cursor ends the read with an
            // error instead of looping forever; for Zoomex, two cursors that differ only in
            // percent-encoding count as the same.
            if (cursor.Length > 0 && !cursors.Add(CursorParameter(cursor)))
                throw new InvalidDataException(Exchange + " 查询重复返回分页游标。");
        } while (cursor.Length > 0);
        return rows;
    }

    private string ReadFeeAsset(JsonElement row)
    {
        var asset = Text(row, "feeCurrency");
        // A blank fee currency is replaced by USDT only for Zoomex; a blank Bybit value is passed
        // on as an empty string.
        return _zoomex && asset.Length == 0 ? "USDT" : asset;
    }

    private string CursorParameter(string cursor)
    {
        if (!_zoomex)
            return cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor);
        return ZoomexCursorParameter(cursor);
    }

    /// <summary>
    /// Unescapes before escaping, so a cursor the server already percent-encoded is not encoded
    /// twice: "a%2Cb" becomes "a,b" and then "a%2Cb" again, and a plain "a,b" gives the same
    /// result.
    /// </summary>
    internal static string ZoomexCursorParameter(string cursor)
    {
        return cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(Uri.UnescapeDataString(cursor));
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol,
        CancellationToken cancellationToken)
    {
        var query = SymbolQuery(symbol);
        // The instrument, order book, positions and fee requests start together and are awaited as
        // one; any failure fails the snapshot.
        var instrumentTask = SendAsync("/market/instruments-info", query, null, false, cancellationToken);
        var depthTask = ReadApiAsync("/market/orderbook", query + "&limit=1",
            null, false, cancellationToken);
        // Zoomex 与清仓模式不查询账户手续费率。
        var positionsTask = ReadTradingPositionsAsync(symbol, cancellationToken);
        // The skipped branch yields a default element, which is never read because the taker rate
        // below then comes from the clear-mode zero or the Zoomex tags.
        var feesTask = (!_zoomex && !AccountClearOnly
            ? SendAsync("/account/fee-rate", query, null, true, cancellationToken)
            : Task.FromResult(default(JsonElement)));
        await Task.WhenAll(instrumentTask, depthTask, positionsTask, feesTask);

        // SingleSymbol throws unless exactly one instrument row carries this symbol, so an
        // ambiguous reply cannot choose the quantity rule.
        var instrument = SingleSymbol(instrumentTask.Result, symbol);
        if (Text(instrument, "status") != "Trading" || Text(instrument, "contractType") != "LinearPerpetual"
            || Text(instrument, "quoteCoin") != "USDT" || Text(instrument, "settleCoin") != "USDT"
            || _zoomex && !ZoomexCryptoUsdt(instrument))
            throw new InvalidDataException(Exchange + " 品种不是支持的 USDT 永续。");
        var lot = instrument.GetProperty("lotSizeFilter");
        // Step, minimum and maximum market quantity and minimum notional all come from
        // lotSizeFilter and throw if missing.
        var rule = new PerpetualQuantityRule(Text(instrument, "baseCoin"), 1m,
            new QuantityRule(Decimal(lot, "qtyStep"), Decimal(lot, "minOrderQty"),
                Decimal(lot, "maxMktOrderQty")), Decimal(lot, "minNotionalValue"));
        // The tags lookup is safe for Zoomex because ZoomexCryptoUsdt above already required a
        // tags array.
        var taker = AccountClearOnly ? 0m
            : _zoomex
                // Zoomex 按合约标签估算吃单费率：创新区 0.11%，其余 0.06%。
                ? instrument.GetProperty("tags").EnumerateArray().Any(tag => tag.ToString() == "Innovation Zone")
                    ? 0.0011m : 0.0006m
                : Decimal(SingleSymbol(feesTask.Result, symbol), "takerFeeRate");
        // The last two flags are ReadTradingPositionsAsync's editable and safe values. They stay
        // true for Bybit; for Zoomex a reduce-only row clears the first, and a non-zero position
        // whose status is not Normal clears the second.
        var (hedge, longPosition, shortPosition, feeEligible, allowsIncrease) = positionsTask.Result;
        var book = depthTask.Result.Result;
        // The book's "s" field must name the requested symbol before its prices or time are used.
        if (Text(book, "s") != symbol)
            throw new InvalidDataException(Exchange + " 盘口品种不符。");
        // The book timestamp is the exchange's time in milliseconds and is converted to local time
        // by one of the two branches below.
        var serverTime = Time(book, "ts");
        if (_zoomex)
        {
            if (depthTask.Result.ExchangeTime is not { } sampledAt)
                throw new InvalidDataException("Zoomex 盘口未返回有效服务器时间。");
            // Zoomex maps the book time onto the local clock using the reply's HTTP Date and the
            // moment the request was sent, and it fails without a usable Date header.
            serverTime = MarketObservation.LocalTime(serverTime, sampledAt,
                depthTask.Result.RequestedAt);
        }
        else
        {
            // For Bybit, ReadApiAsync has already estimated the exchange clock offset for
            // order-book calls, and it is removed here.
            serverTime -= depthTask.Result.ClockOffset;
        }
        if (AccountClearOnly)
        {
            // A clear order was sent under one hedge mode; if the account now reports the other
            // mode, the earlier order and the live positions no longer describe the same layout.
            if (_submittedClearModes.TryGetValue(symbol, out var submittedHedge)
                && submittedHedge != hedge)
            {
                throw new InvalidDataException(
                    Exchange + " 持仓模式已变化，请核对当前持仓。");
            }
            // Positions that RecoverClearAsync recorded after a finished order must still match
            // exactly before new clear state is stored.
            VerifyRecoveredPosition(symbol, true, longPosition);
            VerifyRecoveredPosition(symbol, false, shortPosition);
            _clearStates[symbol] = new(hedge, rule, longPosition, shortPosition);
        }
        // Stored for every snapshot, so SubmitMarketAsync can derive positionIdx without another
        // request.
        _hedgeModes[symbol] = hedge;
        return new(
            rule,
            new(BookPrice(book, "b"), BookPrice(book, "a")),
            serverTime,
            taker,
            longPosition?.Units ?? 0,
            shortPosition?.Units ?? 0,
            null,
            feeEligible && !AccountClearOnly,
            AccountClearOnly || allowsIncrease)
        {
            TakerFeeEstimated = _zoomex,
            AllowsCloseInBatches = AccountClearOnly,
        };
    }

    private async Task<(bool Hedge, OpenPosition? Long, OpenPosition? Short, bool FeeEligible,
        bool AllowsIncrease)> ReadTradingPositionsAsync(string symbol,
        CancellationToken token, bool? emptyHedgeMode = null)
    {
        // Reads the rows for one symbol, works out hedge or one-way mode, and folds the non-zero
        // rows into at most one long and one short OpenPosition.
        var query = SymbolQuery(symbol);
        JsonElement[] rows;
        if (_zoomex && AccountClearOnly)
        {
            // 持仓可能分多页返回，必须在提交清仓委托前读取完整列表。
            rows = [..await ReadAccountPagesAsync("/position/list", query + "&limit=200", token)];
            if (rows.Any(row => Text(row, "symbol") != symbol))
                throw new InvalidDataException("Zoomex 返回了其他合约的持仓。");
            // Only RecoverClearAsync passes emptyHedgeMode, and only when the order closed the
            // full target; an empty Zoomex list then counts as flat in the recorded mode instead
            // of throwing.
            if (rows.Length == 0 && emptyHedgeMode is { } recoveredHedge)
                return (recoveredHedge, null, null, false, false);
        }
        else
        {
            var result = await SendAsync("/position/list", query, null, true, token);
            // Outside Zoomex clear mode only the first page is read, so a second page means the
            // rows cannot be trusted to be complete.
            if (Text(result, "nextPageCursor").Length > 0)
                throw new InvalidDataException("无法确认 " + Exchange + " 持仓方向模式。");
            rows = [.. result.GetProperty("list").EnumerateArray().Where(row => Text(row, "symbol") == symbol)];
        }
        // With no rows at all the mode is unknown, and the caller gets an error rather than a
        // guessed one-way mode.
        if (rows.Length == 0)
            throw new InvalidDataException("无法确认 " + Exchange + " 持仓方向模式。");
        // Hedge mode needs every row to carry positionIdx 1 or 2; otherwise there must be exactly
        // one row with index 0. Rows 1 and 2 mean hedge, a single 0 means one-way, and 0 together
        // with 1 throws.
        var hedge = rows.All(row => Text(row, "positionIdx") is "1" or "2");
        if (!hedge && (rows.Length != 1 || Text(rows[0], "positionIdx") != "0"))
            throw new InvalidDataException(Exchange + " 返回了无法识别的持仓方向模式。");
        OpenPosition? longPosition = null, shortPosition = null;
        var editable = true;
        var safe = true;
        var status = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var quantity = Decimal(row, "size");
            var side = Text(row, "side");
            if (quantity < 0m || quantity > 0m && side != "Buy" && side != "Sell")
                throw new InvalidDataException(Exchange + " 返回了无法识别的仓位。");
            var index = Text(row, "positionIdx");
            // In Zoomex or clear mode a hedge position must sit on its side's index, Buy on 1 and
            // Sell on 2, or the later positionIdx of a close order would target the wrong leg.
            if ((_zoomex || AccountClearOnly) && hedge && quantity > 0m
                && index != (side == "Buy" ? "1" : "2"))
                throw new InvalidDataException(Exchange + " 持仓方向与仓位编号不符。");
            // In clear mode each index may appear once, so one leg cannot be counted twice.
            if (AccountClearOnly && !status.Add(index))
                throw new InvalidDataException(Exchange + " 返回了重复的仓位编号。");
            if (_zoomex)
            {
                // Both flags are computed only for Zoomex and include flat rows for the
                // reduce-only check; for Bybit they stay true.
                editable &= !Text(row, "isReduceOnly").Equals("true",
                    StringComparison.OrdinalIgnoreCase);
                safe &= quantity == 0 || Text(row, "positionStatus") == "Normal";
            }
            if (quantity == 0)
                continue;
            var buy = side == "Buy";
            var current = buy ? longPosition : shortPosition;
            // If more than one row reports the same side, units add up and status, update time and
            // sequence come from the last such row. CreatedAt is kept only in Zoomex clear mode,
            // so record equality in other modes ignores it.
            var recovered = new OpenPosition(
                (current?.Units ?? 0) + quantity,
                Text(row, "positionStatus"),
                Text(row, "updatedTime"),
                Sequence(row),
                _zoomex && AccountClearOnly ? PositiveMilliseconds(Text(row, "createdTime")) : null);
            if (buy)
                longPosition = recovered;
            else
                shortPosition = recovered;
        }
        return (hedge, longPosition, shortPosition, editable, safe);
    }

    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal orderUnits, CancellationToken token)
    {
        // Outside clear mode this only honours cancellation and lets the order through.
        token.ThrowIfCancellationRequested();
        if (AccountClearOnly)
        {
            // In clear mode the order must be reduce-only, and the leg it closes (a buy closes the
            // short) must exist in the stored state with status Normal. The units must also pass
            // the quantity rule and not exceed that leg. The exception type signals that nothing
            // was sent.
            if (!reduceOnly || !_clearStates.TryGetValue(symbol, out var state)
                || (isBuy ? state.Short : state.Long) is not { } target
                || target.Status != "Normal" || !state.Rule.IsValid
                || !state.Rule.OrderUnits.Accepts(orderUnits) || orderUnits > target.Units)
                throw new ClearOrderNotSubmittedException(
                    Exchange + " 目标方向的仓位状态或可平数量未确认，本笔未发单。");
        }
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId,
        bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice,
        CancellationToken cancellationToken)
    {
        // Called only to validate the symbol format; the query text itself is discarded.
        _ = SymbolQuery(symbol);
        // The client order id must be a 32-digit hex GUID, which is how recovery later recognises
        // it. The missing hedge-mode entry is what blocks an order placed before any snapshot.
        if (orderUnits <= 0m || referencePrice <= 0m || !Guid.TryParseExact(clientOrderId, "N", out _)
            || _maximumMarketSlippagePercent is < 0.01m or > 10m
            || _maximumMarketSlippagePercent != decimal.Round(_maximumMarketSlippagePercent, 2)
            || !_hedgeModes.TryGetValue(symbol, out var hedge))
        {
            throw new ClearOrderNotSubmittedException(
                Exchange + " 委托参数或持仓模式尚未校验，本笔未发单。");
        }
        // Works out which leg the order touches: an opening buy or a reduce-only sell targets the
        // long, and a reduce-only buy or an opening sell targets the short.
        var targetsLong = isBuy != reduceOnly;
        if (AccountClearOnly)
        {
            await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken,
                async () =>
            {
                // Preflight runs again inside the verification callback, so it is checked against
                // the state current at submission time and not only at the caller's earlier call.
                await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, cancellationToken);
                var expected = _clearStates[symbol];
                var expectedPosition = targetsLong ? expected.Long : expected.Short;
                // A Zoomex target without a creation time is refused; if an earlier clear order on
                // this leg was sent against a different creation time, the position has been
                // replaced and this one is refused too.
                if (_zoomex && (expectedPosition?.CreatedAt is not { } createdAt
                    || _zoomexClearCreatedAt.TryGetValue((symbol, targetsLong), out var knownCreatedAt)
                    && createdAt != knownCreatedAt))
                {
                    throw new ClearOrderNotSubmittedException(
                        "Zoomex 无法确认目标仓位的创建时间或目标已变更，本笔未发单。");
                }
                // The position is re-read just before sending; OpenPosition equality compares
                // units, status, update time, sequence and creation time, so any change since the
                // snapshot stops the order.
                var current = await ReadTradingPositionsAsync(symbol, cancellationToken);
                if (current.Hedge != expected.Hedge
                    || (targetsLong ? current.Long : current.Short) != expectedPosition)
                {
                    throw new ClearOrderNotSubmittedException(
                        Exchange + " 持仓模式或目标方向的仓位已变化，本笔未发单。");
                }
                // 发单结果可能因传输异常而不明；保留模式与目标仓位，供交易所查询确认。
                _submittedClearModes[symbol] = hedge;
                if (_zoomex && expectedPosition?.CreatedAt is { } submittedCreatedAt)
                {
                    _zoomexClearCreatedAt[(symbol, targetsLong)] = submittedCreatedAt;
                }
                // A new order will change the leg, so the baseline left by an earlier recovery no
                // longer applies.
                _recoveredClearPositions.Remove((symbol, targetsLong));
            });
        }
        // Hedge mode uses 1 for the long leg and 2 for the short leg; one-way mode always sends 0.
        var positionIndex = hedge ? targetsLong ? 1 : 2 : 0;
        // The serialized body is both the POST content and the signed payload, so it must not be
        // modified after this point.
        var body = JsonSerializer.Serialize(new
        {
            category = "linear",
            symbol,
            side = isBuy ? "Buy" : "Sell",
            orderType = "Market",
            qty = QuantityRule.Format(orderUnits),
            positionIdx = positionIndex,
            reduceOnly,
            orderLinkId = clientOrderId,
            marketUnit = "Percent",
            slippageTolerance = QuantityRule.Format(_maximumMarketSlippagePercent),
        });
        // Wall-clock submit time and a stopwatch go into the receipt; the stopwatch covers only
        // the acceptance request.
        var submittedAt = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = await SendAsync("/order/create", "", body, true, cancellationToken);
        var orderId = Text(result, "orderId");
        // Acceptance counts only if the reply carries an order id and echoes this client id, so a
        // reply for some other order cannot be taken as this one.
        if (orderId.Length == 0 || Text(result, "orderLinkId") != clientOrderId)
        {
            throw new InvalidDataException(
                Exchange + " 受理回报缺少订单编号或与本次委托不符。");
        }
        // The receipt holds callbacks rather than results: fills are read on demand, the final
        // close status only for reduce-only orders, and the Zoomex closed-PnL figure only for
        // Zoomex reduce-only orders.
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT",
            orderId, referencePrice, submittedAt, timer.Elapsed,
            token => ReadFillsAsync(symbol, orderId, isBuy, reduceOnly, token))
        {
            ReadFinalCloseOrder = reduceOnly
                ? token => ReadFinalCloseOrderAsync(symbol, orderId, clientOrderId,
                    isBuy, orderUnits, positionIndex, token)
                : null,
            ReadOrderRealizedPnl = _zoomex && reduceOnly
                ? (filled, token) => ReadZoomexCloseProfitAsync(
                    symbol, orderId, isBuy, filled, submittedAt, token)
                : null,
        };
    }

    /// <summary>
    /// Looks up the order by exchange id; the result is null when the order is not found or has not
    /// reached a terminal status.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalCloseOrderAsync(
        string symbol, string orderId, string clientId, bool buy, decimal quantity,
        int positionIndex, CancellationToken token)
    {
        var query = SymbolQuery(symbol) + "&orderId=" + Uri.EscapeDataString(orderId);
        return await ReadCloseOrderAsync(query, token) is { } order
            ? ParseFinalCloseOrder(order, symbol, orderId, clientId, buy, quantity,
                positionIndex)
            : null;
    }

    /// <summary>
    /// Snapshot of the stored clear target: the hedge flag as 1 or 0, its units, creation time,
    /// sequence and, for Zoomex, its update time in milliseconds. These are the values
    /// RecoverClearAsync later checks against the live position.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_clearStates.TryGetValue(symbol, out var state)
            || (isLong ? state.Long : state.Short) is not { } target)
        {
            throw new InvalidOperationException(Exchange + " 尚未确认清仓目标。");
        }
        return new(0, 0, state.Hedge ? 1 : 0, target.Units, target.CreatedAt,
            target.Sequence,
            _zoomex ? PositiveMilliseconds(target.UpdatedAt) : null);
    }
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // An attempt from another exchange, with a malformed client id, an unknown mode, or units
        // that are non-positive or larger than the recorded target, is not this venue's to recover
        // and yields null.
        if (!AccountClearOnly || attempt.Exchange != Exchange
            || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _)
            || attempt.PositionBeforeClose is not { Mode: (0 or 1) and var hedgeMode } target
            || attempt.OrderUnits <= 0m
            || attempt.OrderUnits > target.Units)
        {
            return null;
        }
        var symbol = attempt.Symbol;
        // The exchange order id is preferred when it was recorded; otherwise the order is found by
        // the client id sent as orderLinkId.
        var query = SymbolQuery(symbol) + "&"
            + (attempt.ExchangeOrderId is null ? "orderLinkId" : "orderId") + "="
            + Uri.EscapeDataString(attempt.ExchangeOrderId ?? attempt.ClientOrderId);
        if (await ReadCloseOrderAsync(query, token) is not { } order)
            return null;
        var id = ReadOrderText(order, "orderId");
        // When the exchange id was known before, the reply must carry the same one.
        if (id.Length == 0 || attempt.ExchangeOrderId is { } expectedId && expectedId != id)
            throw new InvalidDataException(Exchange + " 返回的交易所单号不符。");
        var positionIndex = hedgeMode == 1 ? isLong ? 1 : 2 : 0;
        // Closing a long is a sell, so the expected side is the opposite of isLong; a non-terminal
        // order yields null.
        if (ParseFinalCloseOrder(
            order, symbol, id, attempt.ClientOrderId, !isLong,
            attempt.OrderUnits, positionIndex) is not { } final)
            return null;
        // Example: a target of 5 with 2 filled leaves 3, and the live leg must then hold exactly
        // 3.
        var remaining = target.Units - final.FilledUnits;
        var targetEvidence = (target.PositionSequence, target.PositionUpdatedAtMilliseconds);
        // After a partial fill the evidence comes from the last closing execution; with no fill it
        // stays at the values recorded before submission, and a full close needs no evidence.
        if (remaining > 0m && final.FilledUnits > 0m)
            targetEvidence = await ReadLastCloseExecutionAsync(
                symbol, id, attempt.ClientOrderId, !isLong, final.FilledUnits, token);

        // The recorded mode is passed only when the order closed everything, so an empty Zoomex
        // list can confirm a flat leg.
        var current = await ReadTradingPositionsAsync(symbol, token,
            remaining == 0m ? hedgeMode == 1 : null);
        var position = isLong ? current.Long : current.Short;
        // A full close requires the leg to be gone. Otherwise the leg must be Normal with the
        // remaining units. For Zoomex it must also have the original creation time and an update
        // time equal to the evidence time, which may not precede the recorded pre-close update
        // when there were fills. For Bybit the position sequence must equal the evidence sequence.
        var targetPositionGone = remaining == 0m
            ? position is null
            : position is { Status: "Normal" } && position.Units == remaining
                && (_zoomex
                    ? target.OpenedAtMilliseconds is > 0
                        && position.CreatedAt == target.OpenedAtMilliseconds
                        && targetEvidence.Item2 is > 0
                        && PositiveMilliseconds(position.UpdatedAt) == targetEvidence.Item2
                        && (final.FilledUnits == 0m
                            // 有成交时，最后一笔平仓成交不得早于发单前记录的仓位更新时间。
                            || target.PositionUpdatedAtMilliseconds <= targetEvidence.Item2)
                    // Bybit 以最后一笔平仓成交的序号核对当前仓位序号。
                    : targetEvidence.Item1 is >= 0
                        && position.Sequence == targetEvidence.Item1);
        if (current.Hedge != hedgeMode is 1 || !targetPositionGone)
        {
            throw new InvalidDataException(
                Exchange + " 原委托已终结，当前持仓与原委托的成交记录不符。");
        }
        // The confirmed mode and leg become baselines that the next clear-mode snapshot must
        // match; position is null after a full close, so that snapshot must also find the leg
        // empty.
        _submittedClearModes[symbol] = current.Hedge;
        _recoveredClearPositions[(symbol, isLong)] = position!;
        return (id, remaining);
    }

    private void VerifyRecoveredPosition(string symbol, bool isLong, OpenPosition? position)
    {
        // Record equality compares every field, so a move in units, status, update time, sequence
        // or creation time counts as a change.
        if (_recoveredClearPositions.TryGetValue((symbol, isLong), out var recovered)
            && position != recovered)
        {
            throw new InvalidDataException(
                Exchange + " 复查时目标仓位已变化，请核对当前持仓。");
        }
    }
    /// <summary>
    /// Returns the sequence and time of the latest execution of one close order, or nulls when the
    /// executions cannot be fully accounted for.
    /// </summary>
    private async Task<(long? Sequence, long? PositionTime)> ReadLastCloseExecutionAsync(
        string symbol, string id, string clientId, bool buy, decimal filled, CancellationToken token)
    {
        var query = SymbolQuery(symbol) + "&orderId=" + Uri.EscapeDataString(id)
            + "&execType=Trade&limit=100";
        var rows = await ReadAccountPagesAsync("/execution/list", query, token);
        // 同一成交可能重复返回；按成交号合并相同记录，并拒绝同号字段冲突。
        var matching = new Dictionary<string, (decimal Quantity, long Time, long? Sequence)>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var tradeId = Text(row, "execId");
            var tradeClientId = Text(row, "orderLinkId");
            // A single row with the wrong order, symbol, side or type, a foreign client id, a
            // missing id or time, a quantity that is not a pure close (closedSize must equal
            // execQty), or, for Bybit, a missing sequence voids all evidence.
            if (Text(row, "orderId") != id || Text(row, "symbol") != symbol
                || Text(row, "side") != (buy ? "Buy" : "Sell")
                || Text(row, "execType") != "Trade" || tradeClientId.Length > 0
                && tradeClientId != clientId
                || tradeId.Length == 0
                || ParseDecimal(Text(row, "execQty")) is not { } tradeQuantity
                || tradeQuantity <= 0m
                || ParseDecimal(Text(row, "closedSize")) != tradeQuantity
                || PositiveMilliseconds(Text(row, "execTime")) is not { } tradeTime
                || Sequence(row) is not { } tradeSequence && !_zoomex)
            {
                return default;
            }
            var value = (tradeQuantity, tradeTime, Sequence(row));
            // A repeated execId is accepted only if quantity, time and sequence are identical to
            // the first copy.
            if (!matching.TryAdd(tradeId, value))
            {
                var previous = matching[tradeId];
                if (previous.Quantity != value.tradeQuantity || previous.Time != value.tradeTime
                    || previous.Sequence != value.Item3)
                    return default;
            }
        }
        // The unique executions must sum to the order's cumulative fill; example: fills of 1 and 2
        // must match a filled value of 3.
        if (matching.Count == 0 || matching.Values.Sum(item => item.Quantity) != filled)
            return default;
        // Example: fills at 100 with seq 7 and at 105 with seq 9 return (9, 105). If two different
        // sequences share time 105, the sequence is null, which fails the Bybit check in recovery.
        var latestTime = matching.Values.Max(item => item.Time);
        var sequences = matching.Values
            .Where(item => item.Time == latestTime)
            .Select(item => item.Sequence)
            .Distinct()
            .Take(2)
            .ToArray();
        return (sequences.Length == 1 ? sequences[0] : null, latestTime);
    }
    private static long? Sequence(JsonElement row)
    {
        // NumberStyles.None admits digits only, so a sign, blank or decimal point gives null.
        return long.TryParse(
            Text(row, "seq"), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }
    private static long? PositiveMilliseconds(string value)
    {
        // Zero, negative or non-numeric text gives null, so a missing timestamp can never match a
        // stored one.
        return long.TryParse(value, NumberStyles.None,
            CultureInfo.InvariantCulture, out var milliseconds) && milliseconds > 0L
                ? milliseconds
                : null;
    }
    private async Task<JsonElement?> ReadCloseOrderAsync(string query, CancellationToken token)
    {
        // Zoomex clear mode reads finished orders only; in every other case the live order list is
        // tried first.
        var result = await SendAsync(_zoomex && AccountClearOnly ? "/order/history" : "/order/realtime", query,
            null, true, token);
        var list = ReadOrderList(result);
        // Zoomex 清仓时只查询历史委托，其他情况在实时委托为空时再查历史委托。
        if (list.GetArrayLength() == 0 && !(_zoomex && AccountClearOnly))
        {
            result = await SendAsync("/order/history", query, null, true, token);
            list = ReadOrderList(result);
        }
        if (list.GetArrayLength() == 0)
            return null;
        // An empty list means the order is unknown; more than one row for a single id is treated
        // as corrupt data.
        if (list.GetArrayLength() != 1)
            throw new InvalidDataException(Exchange + " 返回了多条同订单查询结果。");
        return list[0];
    }

    private FinalCloseOrder? ParseFinalCloseOrder(JsonElement order, string symbol,
        string orderId, string clientId, bool buy, decimal quantity, int positionIndex)
    {
        // A row that does not match the submitted order in id, client id, symbol, side, market
        // type, reduce-only flag or quantity throws instead of returning null; positionIdx is
        // compared only in clear mode.
        if (ReadOrderText(order, "orderId") != orderId
            || ReadOrderText(order, "orderLinkId") != clientId
            || ReadOrderText(order, "symbol") != symbol
            || ReadOrderText(order, "side") != (buy ? "Buy" : "Sell")
            || ReadOrderText(order, "orderType") != "Market"
            || AccountClearOnly && ReadOrderText(order, "positionIdx")
                != positionIndex.ToString(CultureInfo.InvariantCulture)
            || !bool.TryParse(ReadOrderText(order, "reduceOnly"), out var reduceOnly)
            || !reduceOnly
            || ParseDecimal(ReadOrderText(order, "qty")) != quantity)
        {
            throw new InvalidDataException(Exchange + " 订单查询结果与清仓委托不符。");
        }
        var status = ReadOrderText(order, "orderStatus");
        // Any other status means the order is still live, and the caller gets null.
        if (status is not ("Filled" or "Cancelled" or "Rejected"))
            return null;
        // Filled requires the full quantity, Cancelled requires less than the full quantity, and
        // Rejected requires none.
        if (ParseDecimal(ReadOrderText(order, "cumExecQty")) is not { } filled
            || filled < 0m || status == "Filled" && filled != quantity
            || status != "Filled" && filled >= quantity
            || status == "Rejected" && filled != 0m)
        {
            throw new InvalidDataException(Exchange + " 订单终态与累计成交数量不符。");
        }
        var cancelType = ReadOrderText(order, "cancelType");
        var rejectReason = ReadOrderText(order, "rejectReason");
        // Marks as terminal an IOC order cancelled with a blank or UNKNOWN cancel type and one of
        // the three listed reject reasons; the third value passed is always false here.
        var terminal = status == "Cancelled"
            && ReadOrderText(order, "timeInForce") == "IOC"
            && cancelType is "" or "UNKNOWN"
            && rejectReason is "EC_NoImmediateQtyToFill" or "EC_NoEnoughQtyToFill"
                or "EC_CancelForNoFullFill";
        return new(filled, terminal, false);
    }

    private static JsonElement ReadOrderList(JsonElement reply)
    {
        // Accepts either "list" or "List", and the value must be an array.
        if ((reply.TryGetProperty("list", out var list)
            || reply.TryGetProperty("List", out list)) && list.ValueKind == JsonValueKind.Array)
        {
            return list;
        }
        throw new InvalidDataException("订单查询结果缺少列表。");
    }

    private static string ReadOrderText(JsonElement row, string field)
    {
        // Falls back to the same name with its first letter upper-cased, so "orderId" also finds
        // "OrderId".
        return row.TryGetProperty(field, out var value)
            || row.TryGetProperty(char.ToUpperInvariant(field[0]) + field[1..], out value)
                ? value.ToString()
                : "";
    }

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string orderId,
        bool isBuy, bool closing, CancellationToken cancellationToken)
    {
        // Filtering by order id and trade type keeps the query to this one order's executions.
        var query = SymbolQuery(symbol) + "&orderId=" + Uri.EscapeDataString(orderId)
            + "&execType=Trade&limit=100";
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        var cursor = "";
        do
        {
            var result = await SendAsync("/execution/list",
                query + CursorParameter(cursor), null, true, cancellationToken);
            foreach (var row in result.GetProperty("list").EnumerateArray())
            {
                // Rows for another order, symbol, side or type are skipped rather than rejected.
                if (Text(row, "symbol") != symbol || Text(row, "orderId") != orderId
                    || Text(row, "side") != (isBuy ? "Buy" : "Sell")
                    || Text(row, "execType") != "Trade")
                    continue;
                var tradeId = Text(row, "execId");
                if (tradeId.Length == 0)
                    throw new InvalidDataException(Exchange + " 成交缺少唯一编号。");
                // AddUnique decides how a repeated execId is handled. The position side is long
                // when isBuy differs from closing, so a buy that opens and a sell that closes are
                // both on the long leg. The fee is negated and may be null; opening fills get PnL
                // 0 and closing fills null.
                TradeFill.AddUnique(fills, new(Time(row, "execTime"), Exchange, symbol,
                    isBuy ? "买" : "卖", isBuy != closing ? "多仓" : "空仓",
                    Decimal(row, "execPrice"), Decimal(row, "execQty"), "币",
                    -ParseDecimal(Text(row, "execFee")), ReadFeeAsset(row), closing ? null : 0,
                    orderId, tradeId));
            }
            cursor = Text(result, "nextPageCursor");
            if (cursor.Length > 0 && !seenCursors.Add(CursorParameter(cursor)))
                throw new InvalidDataException(
                    Exchange + " 成交查询重复返回分页游标。");
        } while (cursor.Length > 0);
        // Oldest fill first, unlike the history read.
        return [.. fills.Values.OrderBy(fill => fill.Time)];
    }

    private async Task<decimal?> ReadZoomexCloseProfitAsync(
        string symbol, string orderId, bool buy, decimal filled,
        DateTimeOffset sent, CancellationToken token)
    {
        // The closed-PnL search starts one minute before the order was sent.
        var startTime = sent.AddMinutes(-1).ToUnixTimeMilliseconds()
            .ToString(CultureInfo.InvariantCulture);
        var result = await SendAsync("/position/closed-pnl",
            SymbolQuery(symbol) + "&startTime=" + startTime + "&limit=100",
            null, true, token);
        // SingleOrDefault throws if two rows match; with no match the default element has an
        // Undefined kind and the method returns null.
        var row = result.GetProperty("list").EnumerateArray().SingleOrDefault(row =>
            Text(row, "symbol") == symbol && Text(row, "orderId") == orderId
            && Text(row, "side") == (buy ? "Buy" : "Sell")
            && Text(row, "execType") == "Trade");
        // The closed size must equal the fill the caller passes in, and both values must be
        // positive.
        if (row.ValueKind != JsonValueKind.Object
            || ParseDecimal(Text(row, "closedSize")) != filled
            || ParseDecimal(Text(row, "cumEntryValue")) is not { } entryValue
            || entryValue <= 0
            || ParseDecimal(Text(row, "cumExitValue")) is not { } exitValue
            || exitValue <= 0)
        {
            return null;
        }
        // Example: entry 1000 and exit 1010 give 10 for a sell that closes a long, and -10 for a
        // buy that closes a short.
        var value = Decimal(row, "cumExitValue") - Decimal(row, "cumEntryValue");
        return buy ? -value : value;
    }

    private async Task<JsonElement> SendAsync(string path, string query,
        string? body, bool authenticated, CancellationToken cancellationToken)
    {
        return (await ReadApiAsync(path, query, body, authenticated, cancellationToken)).Result;
    }
    private async Task<(JsonElement Result, DateTimeOffset RequestedAt,
        DateTimeOffset? ExchangeTime, TimeSpan ClockOffset)> ReadApiAsync(string path, string query,
        string? body, bool authenticated, CancellationToken cancellationToken)
    {
        // GET when there is no body, POST otherwise; the query must already be escaped, because it
        // is signed exactly as it appears here.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            _baseAddress + _apiPath + path + (query.Length > 0 ? "?" + query : ""));
        HttpResponseMessage response;
        try
        {
            if (body is not null)
            {
                request.Content = new StringContent(body, Encoding.UTF8,
                    "application/json");
            }
            if (authenticated)
            {
                // Blank credentials fail before any network call.
                if (string.IsNullOrWhiteSpace(_key) || string.IsNullOrWhiteSpace(_secret))
                    throw new InvalidOperationException("缺少 " + Exchange + " API 凭据。");
                // Zoomex 的签名时间戳按校准后的服务器时间生成。
                var timestamp = (_zoomex ? await ZoomexTimeAsync(cancellationToken)
                    : DateTimeOffset.UtcNow).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                // GET requests sign the query string and POST requests sign the JSON body; the
                // server rejects the call if either differs from what is sent.
                var payload = timestamp + _key + ReceiveWindow + (body ?? query);
                var signature = HMACSHA256.HashData(
                    Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(payload));
                request.Headers.Add("X-BAPI-API-KEY", _key);
                request.Headers.Add("X-BAPI-TIMESTAMP", timestamp);
                request.Headers.Add("X-BAPI-RECV-WINDOW", ReceiveWindow);
                // The HMAC-SHA256 result is sent as lower-case hex.
                request.Headers.Add("X-BAPI-SIGN", Convert.ToHexString(signature).ToLowerInvariant());
                if (_zoomex)
                    request.Headers.Add("X-BAPI-SIGN-TYPE", "2");
            }
            var orderBook = path == "/market/orderbook";
            // Zoomex requests and every order-book read ask proxies not to cache; no-store is
            // added for signed calls and the book.
            if (_zoomex || orderBook)
            {
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = authenticated || orderBook,
                };
            }
            // Taken before sending; clock estimates use it as the start of the round trip.
            var requestedAt = DateTimeOffset.UtcNow;
            response = await _client.SendAsync(request, cancellationToken);
            try
            {
                var receivedAt = DateTimeOffset.UtcNow;
                response.EnsureSuccessStatusCode();
                // A positive Age header marks a cached reply: a cached book is refused, and for
                // other calls the Date header is discarded.
                var cached = response.Headers.Age > TimeSpan.Zero;
                if (cached && orderBook)
                    throw new InvalidDataException(Exchange + " 接口返回了缓存盘口。");
                using var document = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(cancellationToken));
                var root = document.RootElement;
                // A missing retCode reads as an empty string; Zoomex may use ret_code instead.
                // Anything except "0" throws InvalidOperationException with the path and code.
                var returnCode = Text(root, "retCode");
                if (_zoomex && returnCode.Length == 0)
                    returnCode = Text(root, "ret_code");
                if (returnCode != "0")
                {
                    throw new InvalidOperationException(
                        $"{Exchange} {path} 返回 {returnCode}。");
                }
                var exchangeTime = response.Headers.Date is { } http
                    && !cached ? (DateTimeOffset?)http : null;
                // Clone is needed because the JsonDocument is disposed when this block ends; the
                // clock offset is computed only for order-book calls.
                return (
                    Result: root.GetProperty("result").Clone(), requestedAt, exchangeTime,
                    ClockOffset: orderBook
                        ? MarketExchangeClock.Offset(exchangeTime, requestedAt, receivedAt)
                        : TimeSpan.Zero);
            }
            finally
            {
                // The response is released even when a status, cache or return-code check throws.
                response.Dispose();
            }
        }
        finally
        {
            request.Dispose();
        }
    }

    private async Task<DateTimeOffset> ZoomexTimeAsync(CancellationToken token)
    {
        await _clockLock.WaitAsync(token);
        try
        {
            // 服务器时钟偏差最多每 45 秒重新校准一次。
            if ((DateTimeOffset.UtcNow - _clockChecked).Duration() > TimeSpan.FromSeconds(45d))
            {
                // The time request is unauthenticated, so it does not call back into this method
                // while the lock is held.
                var sample = await ReadApiAsync("/market/time", "", null, false, token);
                var localAfter = DateTimeOffset.UtcNow;
                var roundTrip = localAfter - sample.RequestedAt;
                // timeNano is divided by one million to get Unix milliseconds.
                var server = DateTimeOffset.FromUnixTimeMilliseconds(
                    long.Parse(Text(sample.Result, "timeNano"), CultureInfo.InvariantCulture)
                    / 1000000L);
                // The sample is rejected if the round trip exceeds 2 seconds, the server is more
                // than a minute from local time, or the HTTP Date is missing or more than 2
                // seconds from the reported time.
                if (roundTrip < TimeSpan.Zero || roundTrip > TimeSpan.FromSeconds(2d)
                    || (server - localAfter).Duration() > TimeSpan.FromMinutes(1d)
                    || sample.ExchangeTime is not { } http
                    || (server - http).Duration() > TimeSpan.FromSeconds(2d))
                {
                    throw new InvalidDataException("Zoomex 服务器时间无法可靠同步。");
                }
                // The server reading is matched to the round-trip midpoint. Example: sent at
                // 10.000 s, received at 10.400 s, server 12.300 s gives a midpoint of 10.200 s and
                // an offset of 2.100 s.
                _clockOffset = server - (sample.RequestedAt + roundTrip / 2d);
                _clockChecked = localAfter;
            }
            // The signed timestamp is the corrected local time moved 250 ms earlier.
            return DateTimeOffset.UtcNow + _clockOffset
                - TimeSpan.FromMilliseconds(250d);
        }
        finally
        {
            _clockLock.Release();
        }
    }

    private string SymbolQuery(string symbol)
    {
        // Only ASCII letters and digits ending in "USDT" pass, which is why the symbol is appended
        // to queries without escaping: "BTCUSDT" passes and "BTC-USDT" throws.
        if (!symbol.EndsWith("USDT", StringComparison.Ordinal)
            || !symbol.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException(Exchange + " 只接受 USDT 永续合约代码。", nameof(symbol));
        return "category=linear&symbol=" + symbol;
    }
    /// <summary>
    /// Throws unless exactly one row carries the symbol.
    /// </summary>
    private static JsonElement SingleSymbol(JsonElement result, string symbol) =>
        result.GetProperty("list").EnumerateArray().Single(
            item => Text(item, "symbol") == symbol);
    private static decimal BookPrice(JsonElement book, string side)
    {
        // Reads the price of the first level on the given side; the snapshot reads "b" first and
        // then "a".
        return ParseDecimal(book.GetProperty(side)[0][0].ToString()) is { } value
            ? value
            : throw new InvalidDataException("Bybit 盘口价格缺失。");
    }
    /// <summary>
    /// Throws when the field is missing or not a whole number of milliseconds.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            long.Parse(Text(element, field), CultureInfo.InvariantCulture));
    /// <summary>
    /// A missing field reads as an empty string, which the callers' comparisons and checks then
    /// reject.
    /// </summary>
    private static string Text(JsonElement element, string field) =>
        element.TryGetProperty(field, out var value) ? value.ToString() : "";
    private static decimal Decimal(JsonElement element, string field)
    {
        // Unlike ParseDecimal, a missing or unparseable value throws here.
        return ParseDecimal(Text(element, field)) is { } value
            ? value
            : throw new InvalidDataException("Bybit 数值字段 " + field + " 缺失。");
    }
    private static decimal? ParseDecimal(string text)
    {
        // NumberStyles.Float with the invariant culture accepts a leading sign, a decimal point
        // and an exponent, but not thousands separators.
        return decimal.TryParse(text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }
    /// <summary>
    /// Value equality over all five fields is what detects a changed position between snapshot,
    /// submission and recovery.
    /// </summary>
    private sealed record OpenPosition(decimal Units, string Status,
        string UpdatedAt, long? Sequence, long? CreatedAt);
    /// <summary>
    /// Per-symbol clear target: hedge mode, quantity rule and both legs as last read.
    /// </summary>
    private sealed record ClearState(bool Hedge, PerpetualQuantityRule Rule,
        OpenPosition? Long, OpenPosition? Short);
}

/*
 * Connects the program to the HTX USDT-margined perpetual swap API. Public calls read contract
 * info and best bid and ask, and signed V5 calls read equity, leverage, position mode, positions,
 * open orders, fills and history, and submit market orders. ReadTradingSnapshotAsync must run for
 * a contract before any order, because it stores a per-contract TradingState in _states. The
 * preflight check compares that state with fresh account, order and position reads before
 * SubmitMarketAsync posts. RecoverClearAsync settles an earlier close attempt and records the
 * expected remaining position in _recoveredPositions, which the next snapshot verifies; every
 * private call is signed by SendPrivateAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Serves one API key pair in one margin mode; _cross picks cross or isolated margin for every
/// order, leverage query and position check this instance makes.
/// </summary>
internal sealed class HtxTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    /// <summary>
    /// Also used as the venue name when checking supported instruments and when labelling fills and
    /// receipts.
    /// </summary>
    internal const string Name = "HTX";
    private const string Host = "api.hbdm.com";
    /// <summary>
    /// Public endpoint read by ReadMarketBooksAsync; it returns the tickers of all linear swaps in
    /// one response instead of one request per contract.
    /// </summary>
    internal const string MarketOverviewUrl = "https://" + Host + "/linear-swap-ex/market/detail/batch_merged";
    private readonly HttpClient _http;
    private readonly string _apiKey, _secret;
    /// <summary>
    /// True means cross margin and false isolated; it fixes MarginName and the OpenType written
    /// into close descriptions (2 for cross, 1 for isolated).
    /// </summary>
    private readonly bool _cross;
    private const string V5BalancePath = "/v5/account/balance";
    /// <summary>
    /// V5 error code on which ReadOrderDataAsync repeats a lookup by client order id instead of
    /// exchange order id.
    /// </summary>
    private const string OrderNotFound = "1061";
    /// <summary>
    /// Fixed fee rate reported with TakerFeeEstimated set, since the account's actual rate is never
    /// read.
    /// </summary>
    private const decimal EstimatedTakerFee = 0.0006m;
    /// <summary>
    /// Per-contract state from the latest ReadTradingSnapshotAsync; CheckMarketOrderAsync refuses
    /// any contract that has no entry here.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingState> _states = new(StringComparer.Ordinal);
    /// <summary>
    /// Expected position per contract and side after RecoverClearAsync; a later snapshot throws if
    /// the live position differs, and a new close order on that side removes the entry.
    /// </summary>
    private readonly Dictionary<(string Contract, bool IsLong), ClosePositionBefore> _recoveredPositions = new();
    private const string V5LeveragePath = "/v5/position/lever";

    public HtxTradingVenue(HttpClient client, string apiKey, string secret, bool cross)
    {
        _http = client;
        _apiKey = apiKey;
        _secret = secret;
        _cross = cross;
    }

    public string Exchange => Name;
    /// <summary>
    /// When set, the venue only closes positions: snapshots skip the risk-limit read, orders must
    /// be reduce-only, leverage is not read or compared, and history covers both margin modes.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// A row counts only when it is in the USDT partition and of swap business type; used for batch
    /// rows, contract info and bbo rows alike.
    /// </summary>
    internal static bool IsUsdtSwap(JsonElement row) =>
        Text(row, "trade_partition") == "USDT" && Text(row, "business_type") == "swap";

    /// <summary>
    /// Reads every ticker in one public request; a non-success HTTP status throws, and the parsing
    /// is left to ParseMarketBooks.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadMarketBooksAsync(
        HttpClient http, CancellationToken token)
    {
        using var response = await http.GetAsync(MarketOverviewUrl, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return ParseMarketBooks(document.RootElement);
    }

    /// <summary>
    /// Builds a contract-to-book map that keeps only supported USDT swaps with a positive bid, an
    /// ask not below the bid and a valid millisecond timestamp. A malformed envelope throws, but
    /// bad rows are skipped without error.
    /// </summary>
    internal static IReadOnlyDictionary<string, MarketBookSnapshot> ParseMarketBooks(JsonElement root)
    {
        // The public batch overview carries USDT-M bid/ask without per-symbol requests.
        if (Text(root, "status") != "ok" || !root.TryGetProperty("ticks", out var ticks)
            || ticks.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("HTX 批量盘口响应格式异常。");
        // Keys compare ordinally, so contract codes must match exactly in case.
        var by = new Dictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        foreach (var row in ticks.EnumerateArray())
        {
            var symbol = Text(row, "contract_code");
            // NumberStyles.None rejects signs, spaces and decimals in ts; the upper bound keeps
            // FromUnixTimeMilliseconds inside its valid range so it cannot throw.
            if (!IsUsdtSwap(row)
                || !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol))
                || ReadTopPrice(row, "bid") is not { } bid || bid <= 0
                || ReadTopPrice(row, "ask") is not { } ask || ask < bid
                || !long.TryParse(Text(row, "ts"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var observedMs)
                || observedMs <= 0 || observedMs > 253402300799999)
                continue;
            var observed = DateTimeOffset.FromUnixTimeMilliseconds(observedMs);
            // When a contract appears twice, the newer timestamp wins: rows stamped 1000 and 2000
            // keep the 2000 one.
            if (!by.TryGetValue(symbol, out var old) || observed > old.ObservedAt)
                by[symbol] = new MarketBookSnapshot(new PositionBook(bid, ask), observed);
        }
        return by;
    }

    /// <summary>
    /// Returns the first element of the side array as the price, or null when the side is missing,
    /// not an array, empty, or not a number.
    /// </summary>
    private static decimal? ReadTopPrice(JsonElement row, string side)
    {
        if (!row.TryGetProperty(side, out var values) || values.ValueKind != JsonValueKind.Array
            || values.GetArrayLength() <= 0)
            return null;
        return ParseDecimal(values[0].ToString());
    }

    /// <summary>
    /// Applies the same book and timestamp checks as ParseMarketBooks to one streamed tick, without
    /// the contract filter, and returns null instead of throwing on bad data.
    /// </summary>
    internal static MarketBookSnapshot? ParseStreamBook(JsonElement tick)
    {
        if (ReadTopPrice(tick, "bid") is not { } bid || bid <= 0
            || ReadTopPrice(tick, "ask") is not { } ask || ask < bid
            || !long.TryParse(Text(tick, "ts"), out var observedMs)
            || observedMs <= 0 || observedMs > 253402300799999)
            return null;
        return new MarketBookSnapshot(new PositionBook(bid, ask), DateTimeOffset.FromUnixTimeMilliseconds(observedMs));
    }

    /// <summary>
    /// Joins a random value from 1 to int.MaxValue - 1 with an 8-digit zero-padded random suffix,
    /// so the id is all digits, starts with a non-zero digit and has at most 18 digits. That always
    /// fits the long parse in SubmitMarketAsync; for example 42 and 7 give 4200000007.
    /// </summary>
    public string NewClientOrderId() => RandomNumberGenerator.GetInt32(1, int.MaxValue)
        .ToString(CultureInfo.InvariantCulture) + RandomNumberGenerator.GetInt32(0, 100_000_000)
        .ToString("D8", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the V5 unified account balance and extracts the USDT equity from it.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        var data = await SendPrivateAsync(HttpMethod.Get, V5BalancePath, cancellationToken);
        return ParseV5UsdtEquity(data);
    }

    /// <summary>
    /// Requires code 200, a data object holding a details array, and exactly one USDT row; zero or
    /// several USDT rows throw instead of picking one. The non-200 message includes the code only
    /// when the code is numeric.
    /// </summary>
    internal static decimal ParseV5UsdtEquity(JsonElement root)
    {
        var status = Text(root, "code");
        if (status != "200")
            throw new InvalidOperationException(long.TryParse(status, out _) ? "HTX V5 净值查询返回 " + status + "。" : "HTX V5 净值查询失败。");
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("details", out var details) || details.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("HTX V5 未返回合约净值明细。");
        var usdt = details.EnumerateArray().Where(row => Text(row, "currency") == "USDT").ToArray();
        if (usdt.Length != 1) throw new InvalidDataException("HTX V5 未返回唯一的 USDT 权益。");
        return Decimal(usdt[0], "equity");
    }
    /// <summary>
    /// Reads contract info, account mode and, outside clear-only mode, risk limits in parallel,
    /// then validates the contract, reads positions and the book, and stores the TradingState that
    /// later order checks compare against. Throws if the contract is not trading, if the margin
    /// mode is unsupported, or if there is neither an opening limit nor a closable position.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var contractRead = ReadPublicAsync(_http, "/linear-swap-api/v1/swap_contract_info", symbol, "data", token);
        var accountRead = ReadAccountAsync(symbol, token);
        // Risk limits only bound opening, so clear-only mode skips this call and openMaximum stays
        // 0.
        var riskRead = AccountClearOnly ? null : ReadPrivateDataAsync(
            "/v5/position/risk/limit", token,
            ("contract_code", symbol), ("margin_mode", MarginName));
        if (riskRead is not null)
            await Task.WhenAll(contractRead, accountRead, riskRead);
        else await Task.WhenAll(contractRead, accountRead);
        var contract = ContractRow(contractRead.Result, symbol);
        var support = Text(contract, "support_margin_mode");
        // support_margin_mode must be all or equal MarginName, and contract_status must be exactly
        // "1".
        if (!IsUsdtSwap(contract) || Text(contract, "contract_status") != "1"
            || support != "all" && support != MarginName)
            throw new InvalidDataException("HTX 合约未开放交易，或不支持当前保证金模式。");
        var contractSize = Decimal(contract, "contract_size");
        var account = accountRead.Result;
        // Positions are read after the account because ReadPositionsAsync checks each row against
        // the hedge flag and the leverages.
        var positions = await ReadPositionsAsync(symbol, account, token);
        // Fails the snapshot if a side recorded by RecoverClearAsync has changed since it was
        // recorded.
        CheckRecoveredPosition(symbol, true, account, positions.Long);
        CheckRecoveredPosition(symbol, false, account, positions.Short);
        var market = await ReadSnapshotBookAsync(_http, symbol, token);
        if (contractSize <= 0) throw new InvalidDataException("HTX 合约面值无效。");
        // Keeps only risk rows for this contract and margin mode; in clear-only mode the array is
        // empty.
        var risks = riskRead is null
            ? [] : riskRead.Result.EnumerateArray().Where(row =>
                Text(row, "contract_code") == symbol && Text(row, "margin_mode") == MarginName).ToArray();
        // Returns the smallest cap among rows that apply to the side; rows with an empty or both
        // side apply to every side. A USDT cap is divided by ask times contract size and floored:
        // 10000 USDT at ask 50000 and size 0.001 gives floor(10000 / 50) = 200 contracts. No
        // matching row gives 0, which blocks opening, and an unknown unit throws.
        static decimal Limit(JsonElement[] rows, string side, decimal ask, decimal size)
        {
            var matching = rows.Where(row =>
            {
                var rowSide = Text(row, "position_side");
                return rowSide.Length == 0 || rowSide == "both" || rowSide == side;
            }).ToArray();
            if (matching.Length == 0) return 0;
            return matching.Min(row =>
            {
                var max = Decimal(row, "max_volume");
                return Text(row, "volume_unit").ToLowerInvariant() switch
                {
                    "usdt" => decimal.Floor(max / (ask * size)),
                    "cont" or "contract" or "contracts" => decimal.Floor(max),
                    _ => throw new InvalidDataException("HTX V5 未确认限仓单位。")
                };
            });
        }
        // In hedge mode the tighter of the long and short caps applies; in one-way mode both calls
        // use both, so the result is that single cap.
        var openMaximum = Math.Min(Limit(risks, account.Hedge ? "long" : "both", market.Book.Ask, contractSize),
            Limit(risks, account.Hedge ? "short" : "both", market.Book.Ask, contractSize));
        // The quantity maximum is at least the largest held position, so closing it stays within
        // the rule even when the opening cap is lower.
        var uiMaximum = Math.Max(Math.Max(positions.Long?.Units ?? 0, positions.Short?.Units ?? 0), openMaximum);
        // Clear-only mode forces a maximum of at least 1, so the rule stays valid even with
        // nothing held.
        if (AccountClearOnly) uiMaximum = Math.Max(1, uiMaximum);
        if (uiMaximum < 1) throw new InvalidDataException("HTX V5 未确认开仓限额，当前也无可平仓位。");
        // Counts whole contracts from 1 up to uiMaximum, with the contract size taken from the
        // contract row.
        var rule = new PerpetualQuantityRule(Text(contract, "symbol"), contractSize,
            new QuantityRule(1, 1, uiMaximum), 0m);
        if (!rule.IsValid) throw new InvalidDataException("HTX 合约张数规则无效。");
        // Replaces any earlier state for this contract; the stored positions are what the
        // preflight check and DescribeClosePosition expect later.
        _states[symbol] = new TradingState(account, rule, openMaximum, positions.Long, positions.Short);
        // Opening is allowed only with room for at least one contract; closing is always reported
        // as allowed.
        return new PerpetualTradingSnapshot(rule, market.Book, market.ObservedAt,
            TakerFee: EstimatedTakerFee, positions.Long?.Units ?? 0, positions.Short?.Units ?? 0,
            OpeningAllowed: openMaximum >= 1, ClosingAllowed: true)
        { TakerFeeEstimated = true, MarketOpenMaximum = openMaximum };
    }

    /// <summary>
    /// Variant for cost estimates that needs no credentials: it checks the contract and margin mode
    /// like ReadTradingSnapshotAsync but reads no account data, so the maximum is decimal.MaxValue
    /// and both positions are zero.
    /// </summary>
    internal static async Task<PerpetualTradingSnapshot> ReadCostPreviewAsync(
        HttpClient http, string symbol, bool cross, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var contract = ContractRow(await ReadPublicAsync(
            http, "/linear-swap-api/v1/swap_contract_info", symbol, "data", token), symbol);
        var support = Text(contract, "support_margin_mode");
        if (!IsUsdtSwap(contract) || Text(contract, "contract_status") != "1"
            || support != "all" && support != (cross ? "cross" : "isolated"))
            throw new InvalidDataException("HTX 合约未开放交易，或不支持当前保证金模式。");
        var rule = new PerpetualQuantityRule(Text(contract, "symbol"), Decimal(contract, "contract_size"),
            new QuantityRule(1, 1, decimal.MaxValue), 0m);
        if (!rule.IsValid) throw new InvalidDataException("HTX 合约张数规则无效。");
        var market = await ReadSnapshotBookAsync(http, symbol, token);
        return new PerpetualTradingSnapshot(
            rule, market.Book, market.ObservedAt, TakerFee: EstimatedTakerFee,
            0, 0, OpeningAllowed: true, ClosingAllowed: true) { TakerFeeEstimated = true };
    }

    /// <summary>
    /// Reads the bbo endpoint for one contract; unlike the batch parser it throws on an invalid
    /// book, and Time throws on an unparsable ts.
    /// </summary>
    internal static async Task<MarketBookSnapshot> ReadSnapshotBookAsync(HttpClient http, string symbol, CancellationToken token)
    {
        var row = ContractRow(await ReadPublicAsync(http, "/linear-swap-ex/market/bbo", symbol, "ticks", token), symbol);
        var bid = BookPrice(row, "bid");
        var ask = BookPrice(row, "ask");
        if (!IsUsdtSwap(row) || bid <= 0 || ask < bid) throw new InvalidDataException("HTX 盘口无效。");
        return new MarketBookSnapshot(new PositionBook(bid, ask), Time(row, "ts"));
    }

    /// <summary>
    /// Runs the full pre-submit check and drops the returned state.
    /// </summary>
    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits, CancellationToken token) =>
        CheckMarketOrderAsync(symbol, isBuy, reduceOnly, orderUnits, token);

    /// <summary>
    /// Rechecks everything the order depends on: the cached rule and opening cap, an unchanged
    /// position mode and leverage, no conflicting open orders, and positions that match this side
    /// and size. Returns the cached state for SubmitMarketAsync.
    /// </summary>
    private async Task<TradingState> CheckMarketOrderAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal orderUnits, CancellationToken token)
    {
        ValidateSymbol(symbol);
        // Refuses a contract without a snapshot, a quantity the rule rejects, or an opening order
        // above the snapshot's OpenMaximum; clear-only mode also refuses anything that is not
        // reduce-only.
        if (AccountClearOnly && !reduceOnly || !_states.TryGetValue(symbol, out var state)
            || !state.Rule.OrderUnits.Accepts(orderUnits) || !reduceOnly && orderUnits > state.OpenMaximum)
            throw new InvalidOperationException("HTX 委托参数或数量规则未确认。");
        var accountTask = ReadAccountAsync(symbol, token);
        var orders = ReadPrivateDataAsync("/v5/trade/order/opens", token, ("contract_code", symbol));
        await Task.WhenAll(accountTask, orders);
        // Record equality compares the hedge flag and both leverages, so any change since the
        // snapshot aborts the order.
        if (accountTask.Result != state.Mode)
            throw new InvalidOperationException("HTX 杠杆或持仓模式已变化。");
        // The side a reduce-only order would close: a buy closes the short, a sell closes the
        // long, and one-way mode uses both.
        var positionSide = state.Mode.Hedge ? isBuy ? "short" : "long" : "both";
        // Any open order blocks, and so does data that is neither an array nor null. In clear-only
        // mode, orders on this contract in the other margin mode are ignored. In hedge mode,
        // orders on the opposite long or short side are ignored too; an unknown margin mode still
        // blocks.
        if (orders.Result.ValueKind is not (JsonValueKind.Array or JsonValueKind.Null)
            || orders.Result.ValueKind == JsonValueKind.Array
                && orders.Result.EnumerateArray().Any(order =>
                {
                    if (!AccountClearOnly || Text(order, "contract_code") != symbol) return true;
                    var orderMargin = Text(order, "margin_mode");
                    var orderSide = Text(order, "position_side");
                    if (orderMargin is not ("cross" or "isolated")) return true;
                    if (orderMargin != MarginName) return false;
                    return !(state.Mode.Hedge && orderSide is "long" or "short") || orderSide == positionSide;
                }))
            throw new InvalidOperationException("HTX 存在未结委托，或无法核对挂单。");
        var actual = await ReadPositionsAsync(symbol, state.Mode, token);
        // In clear-only hedge mode the opposite side may stay held while one side is closed.
        var clearingExternalHedge = AccountClearOnly && state.Mode.Hedge;
        var target = isBuy ? actual.Short : actual.Long;
        var expected = isBuy ? state.Short : state.Long;
        // A reduce-only order needs the target side to hold exactly orderUnits, and in clear-only
        // mode that side must equal the snapshot's position and be fully available. The other side
        // must be empty unless this is a clear-only hedge close, and an opening order needs both
        // sides empty. For example, selling 5 to close a long needs actual.Long.Units of 5.
        if (reduceOnly
                ? target is null || target.Units != orderUnits
                    || AccountClearOnly && (target != expected || target.Available != orderUnits)
                    || !clearingExternalHedge && (isBuy ? actual.Long : actual.Short) is not null
                : actual.Long is not null || actual.Short is not null)
            throw new InvalidOperationException("HTX 实际持仓数量或方向已变化。");
        return state;
    }

    /// <summary>
    /// Validates the reference price and the numeric client id, runs the preflight check, posts one
    /// market order and returns a receipt whose callbacks later read fills and, for closes, the
    /// final order state. Any failure before the post is wrapped in
    /// ClearOrderNotSubmittedException; failures after the post propagate as they are.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        if (referencePrice <= 0 || !long.TryParse(clientOrderId, NumberStyles.None,
            CultureInfo.InvariantCulture, out var clientId) || clientId <= 0)
            throw new ClearOrderNotSubmittedException("HTX 盘口参考价或客户单号无效，市价委托未提交。");
        TradingState state;
        try
        {
            token.ThrowIfCancellationRequested();
            state = await CheckMarketOrderAsync(symbol, isBuy, reduceOnly, orderUnits, token);
            // Checked again after the await, so a cancellation that arrives during the preflight
            // still counts as not submitted.
            token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException ex) when (token.IsCancellationRequested)
        { throw new ClearOrderNotSubmittedException("HTX 发单前已取消，市价委托未提交。", ex); }
        catch (Exception ex)
        { throw new ClearOrderNotSubmittedException("HTX 市价委托未提交。发单前校验失败：" + ex.Message, ex); }
        // A new close order on this side supersedes any remembered recovered state.
        if (reduceOnly) _recoveredPositions.Remove((symbol, !isBuy));

        var side = isBuy ? "buy" : "sell";
        // In hedge mode, buy-to-open and sell-to-close target long, while sell-to-open and
        // buy-to-close target short; isBuy != reduceOnly is true exactly for the long cases.
        var position = state.Mode.Hedge ? isBuy != reduceOnly ? "long" : "short" : "both";
        // Serialized as the JSON body by SendPrivateAsync; the query string carries only the
        // signing fields.
        var body = new
        {
            contract_code = symbol,
            margin_mode = MarginName,
            position_side = position,
            side,
            type = "market",
            reduce_only = reduceOnly ? 1 : 0,
            volume = QuantityRule.Format(orderUnits),
            client_order_id = clientOrderId
        };
        // The wall-clock submit time and the stopwatch latency both go into the receipt.
        var submitted = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        // GetProperty throws if the reply has no data field.
        var data = (await SendPrivateAsync(HttpMethod.Post, "/v5/trade/order", token, body: body)).GetProperty("data");
        var id = Text(data, "order_id");
        // The reply must echo the client id and carry a positive numeric order id; otherwise this
        // throws even though the post has already succeeded.
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var orderId)
            || orderId <= 0 || Text(data, "client_order_id") != clientOrderId)
            throw new InvalidDataException("HTX V5 委托回报缺少匹配的订单编号。");
        // Quantities are labelled in contracts (张) and the quote currency is USDT.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits,
            "张", "USDT", id, referencePrice,
            submitted, timer.Elapsed, ct => ReadFillsAsync(symbol, id, clientOrderId, side, position, isBuy, reduceOnly, ct))
        { ReadFinalCloseOrder = reduceOnly ? ct => ReadFinalCloseOrderAsync(
            symbol, id, clientOrderId, side, position, orderUnits, ct) : null };
    }

    /// <summary>
    /// Fetches the order by exchange id, falling back to client id, and returns its final filled
    /// quantity, or null while the order is still live.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalCloseOrderAsync(string symbol, string id, string clientId,
        string side, string position, decimal quantity, CancellationToken token)
    {
        var order = await ReadOrderDataAsync("/v5/trade/order", symbol, id, clientId, token);
        return ParseFinalCloseOrder(order, symbol, id, clientId, side, position, quantity);
    }

    /// <summary>
    /// Works only in clear-only mode and only for a side that the last snapshot saw as held.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_states.TryGetValue(symbol, out var state)
            || (isLong ? state.Long : state.Short) is not { } position)
            throw new InvalidOperationException("HTX 尚未确认清仓目标。");
        return DescribePosition(state.Mode, position);
    }

    /// <summary>
    /// Settles an earlier close attempt whose outcome is not known. Returns null if the attempt
    /// does not match this venue, margin mode and recorded position, or if the order is not yet
    /// final. Otherwise it checks that the live position equals the pre-close position minus the
    /// filled amount, remembers that state, and returns the order id and remaining units.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Mode 0 or 1 is the recorded hedge flag, OpenType must match this instance (2 cross, 1
        // isolated), and the attempt must have tried to close the whole recorded position.
        if (!AccountClearOnly || attempt.CloseMargin != MarginName || attempt.Exchange != Name
            || attempt.PositionBeforeClose is not { Mode: 0 or 1 } before
            || before.OpenType != (_cross ? 2 : 1)
            || !long.TryParse(attempt.ClientOrderId, NumberStyles.None,
                CultureInfo.InvariantCulture, out var clientId) || clientId <= 0
            || attempt.OrderUnits <= 0 || attempt.OrderUnits != before.Units)
            return null;
        ValidateSymbol(attempt.Symbol);
        // Looks the order up by client id because ExchangeOrderId can be null; when it is present,
        // it must equal the returned id.
        var data = await ReadPrivateDataAsync("/v5/trade/order", token,
            ("contract_code", attempt.Symbol), ("margin_mode", MarginName),
            ("client_order_id", attempt.ClientOrderId));
        var id = Text(data, "order_id");
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var orderId)
            || orderId <= 0 || attempt.ExchangeOrderId is { } expected && expected != id)
            throw new InvalidDataException("HTX V5 返回的交易所单号不符。");
        // Closing a long means the order sold; closing a short means it bought.
        var positionSide = before.Mode == 1 ? isLong ? "long" : "short" : "both";
        var final = ParseFinalCloseOrder(data, attempt.Symbol, id, attempt.ClientOrderId,
            isLong ? "sell" : "buy", positionSide, attempt.OrderUnits);
        if (final is null) return null;
        // For example, 10 contracts before and 4 filled leave 6, and the live position must then
        // show 6 units, all of them available, with the same opening time.
        var remaining = before.Units - final.FilledUnits;
        var account = await ReadAccountAsync(attempt.Symbol, token);
        if (account.Hedge != (before.Mode == 1))
            throw new InvalidDataException("HTX 持仓模式已变化。");
        var positions = await ReadPositionsAsync(attempt.Symbol, account, token);
        var position = isLong ? positions.Long : positions.Short;
        // A full fill requires no position at all; a partial fill requires a known opening time
        // and a position identical to before except for its units.
        if (remaining == 0
            ? position is not null
            : before.OpenedAtMilliseconds is null || position is null
                || position.Available != remaining || DescribePosition(account,
                    position) != before with { Units = remaining })
            throw new InvalidDataException("HTX 原委托已终结，当前仓位或可平数量与原委托不符。");
        // Later snapshots compare against this entry until a new close order on this side removes
        // it.
        _recoveredPositions[(attempt.Symbol, isLong)] = before with { Units = remaining };
        return (id, remaining);
    }

    /// <summary>
    /// The first field is always 0, then OpenType (2 cross or 1 isolated), Mode (1 hedge or 0
    /// one-way), units and the creation time in milliseconds.
    /// </summary>
    private ClosePositionBefore DescribePosition(AccountMode mode, OpenPosition position) =>
        new(0, _cross ? 2 : 1, mode.Hedge ? 1 : 0, position.Units, position.CreatedAt);

    /// <summary>
    /// A remembered side with zero units must now be flat; any other remembered side must describe
    /// identically, so a changed size or opening time throws.
    /// </summary>
    private void CheckRecoveredPosition(string symbol, bool isLong, AccountMode mode, OpenPosition? current)
    {
        if (!_recoveredPositions.TryGetValue((symbol, isLong), out var expected))
            return;
        if (current is null ? expected.Units != 0 : DescribePosition(mode, current) != expected)
            throw new InvalidDataException("HTX 复查时仓位已变化，请核对当前持仓。");
    }

    /// <summary>
    /// Verifies the order is this reduce-only market close of the given size, then returns its
    /// filled quantity when the state is final, or null for any other state.
    /// </summary>
    private FinalCloseOrder? ParseFinalCloseOrder(JsonElement order, string symbol, string id, string clientId,
        string side, string position, decimal quantity)
    {
        VerifyOrder(order, symbol, id, clientId, side);
        if (Text(order, "position_side") != position
            || Text(order, "type") != "market"
            || Text(order, "reduce_only").ToLowerInvariant() is not ("1" or "true")
            || Decimal(order, "volume") != quantity)
            throw new InvalidDataException("HTX V5 清仓订单与原委托不符。");
        var state = Text(order, "state");
        if (state is not ("filled" or "partially_canceled" or "partially_cancelled" or "canceled"
                or "cancelled" or "rejected"))
            return null;
        var filled = Decimal(order, "trade_volume");
        // With size 10, filled at 10 passes, a partial cancel at 3 passes, a cancel at 10 throws,
        // and a rejection must show 0 filled.
        if (filled < 0 || (state == "filled" ? filled != quantity : filled >= quantity)
            || state == "rejected" && filled != 0)
            throw new InvalidDataException("HTX V5 订单终态与累计成交量不符。");
        // Both flags are always false from this parser.
        return new FinalCloseOrder(filled, false, false);
    }

    /// <summary>
    /// The value sent as margin_mode in every private call and compared against every returned row.
    /// </summary>
    internal string MarginName => _cross ? "cross" : "isolated";
    internal string LeverageMarginDescription => _cross ? "全仓" : "逐仓，双向模式分别设置多仓和空仓";

    /// <summary>
    /// Reads the position mode and the leverage rows in parallel, keeping only rows for this
    /// contract and margin mode.
    /// </summary>
    private async Task<(bool Hedge, JsonElement[] Rows)> ReadLeverageRowsAsync(string symbol, CancellationToken token)
    {
        var mode = ReadPrivateDataAsync("/v5/position/mode", token);
        var rows = ReadPrivateDataAsync(V5LeveragePath, token, ("contract_code", symbol), ("margin_mode", MarginName));
        await Task.WhenAll(mode, rows);
        return (ReadHedgeMode(mode.Result), [.. rows.Result.EnumerateArray()
            .Where(row => Text(row, "contract_code") == symbol && Text(row, "margin_mode") == MarginName)]);
    }

    /// <summary>
    /// Any position mode other than the two known values throws.
    /// </summary>
    private static bool ReadHedgeMode(JsonElement mode) => Text(mode, "position_mode") switch
    {
        "dual_side" => true,
        "single_side" => false,
        _ => throw new InvalidDataException("HTX V5 返回未知持仓模式。")
    };

    /// <summary>
    /// Picks the single row for the side, falling back to rows whose side is empty or both. Zero or
    /// several matches throw, except in cross mode, where one lone long or short row is accepted
    /// for any side.
    /// </summary>
    private JsonElement FindLeverageRow(JsonElement[] rows, string side)
    {
        var match = rows.Where(row => Text(row, "position_side") == side).ToArray();
        var answer = match.Length > 0 ? match : rows.Where(row => Text(row, "position_side") is "" or "both").ToArray();
        if (answer.Length == 1) return answer[0];
        if (_cross && rows.Length == 1 && Text(rows[0], "position_side") is "long" or "short") return rows[0];
        throw new InvalidDataException("HTX V5 未确认当前合约杠杆。");
    }
    /// <summary>
    /// Clear-only mode reads only the position mode and reports zero leverage. Otherwise leverage
    /// is read per side, and one-way mode uses the both row for long and short; since the result is
    /// a record, comparing two reads detects any change.
    /// </summary>
    private async Task<AccountMode> ReadAccountAsync(string symbol, CancellationToken token)
    {
        if (AccountClearOnly)
            return new AccountMode(ReadHedgeMode(await ReadPrivateDataAsync("/v5/position/mode", token)), 0, 0);
        var (hedge, rows) = await ReadLeverageRowsAsync(symbol, token);
        int Read(string side)
        {
            if (!int.TryParse(Text(FindLeverageRow(rows, side), "lever_rate"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var value) || value <= 0)
                throw new InvalidDataException("HTX V5 未确认当前合约杠杆。");
            return value;
        }
        return hedge
            ? new AccountMode(true, Read("long"), Read("short"))
            : new AccountMode(false, Read("both"), Read("both"));
    }

    /// <summary>
    /// Returns the sides to set and the leverage values allowed on every side. Isolated hedge mode
    /// sets long and short separately, while cross or one-way mode sets one value, though cross
    /// hedge mode still reads both rows. The values are intersected: long [1,5,10] and short
    /// [1,5,20] give [1,5].
    /// </summary>
    private async Task<(string[] Sides, int[] Values)> ReadAvailableLeverageAsync(string symbol, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var (hedge, rows) = await ReadLeverageRowsAsync(symbol, token);
        var uiSides = hedge && !_cross ? new[] { "long", "short" } : new[] { "both" };
        var sides = hedge ? new[] { "long", "short" } : new[] { "both" };
        var values = sides.Select(side =>
        {
            var row = FindLeverageRow(rows, side);
            if (!row.TryGetProperty("available_lever", out var list) || list.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("HTX V5 未返回该合约的可用杠杆列表。");
            // Entries that do not parse or are not positive are dropped, and duplicates are
            // removed.
            return list.EnumerateArray().Select(value => int.TryParse(value.ToString(), out var rate) ? rate : 0)
                .Where(rate => rate > 0).Distinct().ToArray();
        }).Aggregate((first, next) => first.Intersect(next).ToArray());
        return (uiSides, values);
    }

    internal async Task<int[]> GetAvailableLeverageAsync(string symbol, CancellationToken token) =>
        (await ReadAvailableLeverageAsync(symbol, token)).Values;

    /// <summary>
    /// Returns a single value such as 10x when both sides match, otherwise a long and short pair.
    /// </summary>
    internal async Task<string> GetCurrentLeverageAsync(string symbol, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var account = await ReadAccountAsync(symbol, token);
        return account.LongLeverage == account.ShortLeverage
            ? account.LongLeverage + "x"
            : "多 " + account.LongLeverage + "x / 空 " + account.ShortLeverage + "x";
    }

    /// <summary>
    /// Checks the value is allowed, posts it once per side, then rereads the account and returns
    /// whether both sides now report it; a post that returns a code other than 200 throws.
    /// </summary>
    internal async Task<bool> SetLeverageAsync(string symbol, int leverage, CancellationToken token)
    {
        var (sides, values) = await ReadAvailableLeverageAsync(symbol, token);
        if (!values.Contains(leverage)) throw new InvalidOperationException($"HTX 当前不支持 {leverage}x。");
        var body = new Dictionary<string, string>
        {
            ["contract_code"] = symbol,
            ["margin_mode"] = MarginName,
            ["lever_rate"] = leverage.ToString(CultureInfo.InvariantCulture)
        };
        foreach (var side in sides)
        {
            // The same body is reused, so in isolated hedge mode position_side changes from long
            // to short for the second post.
            if (side != "both") body["position_side"] = side;
            await SendPrivateAsync(HttpMethod.Post, V5LeveragePath, token, body: body);
        }
        var account = await ReadAccountAsync(symbol, token);
        return account.LongLeverage == leverage && account.ShortLeverage == leverage;
    }

    /// <summary>
    /// Parses live positions into at most one long and one short, and throws on any row that does
    /// not fit. That covers a wrong contract, margin, currency or position mode, a both row in
    /// hedge mode, and leverage differing from the account. It also covers units not fully
    /// available outside clear-only mode, a second row for one side, or two sides in one-way mode.
    /// </summary>
    private async Task<(OpenPosition? Long, OpenPosition? Short)> ReadPositionsAsync(string symbol, AccountMode account,
        CancellationToken token)
    {
        var rows = await ReadPrivateDataAsync("/v5/trade/position/opens", token, ("contract_code", symbol));
        // A null data field means there are no positions.
        if (rows.ValueKind == JsonValueKind.Null) return (null, null);
        var by = new Dictionary<bool, OpenPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var units = Decimal(row, "volume");
            // Zero-volume rows are ignored before any other check.
            if (units == 0) continue;
            var rowMargin = Text(row, "margin_mode");
            // In clear-only mode, a position in the other margin mode on this contract is skipped,
            // as open orders in that margin mode are.
            var external = AccountClearOnly && rowMargin != MarginName
                && (rowMargin == "cross" || rowMargin == "isolated") && Text(row, "contract_code") == symbol
                && Text(row, "margin_currency") == "USDT";
            if (external) continue;
            var isLong = ReadPositionDirection(row);
            var mode = Text(row, "position_mode");
            var available = Decimal(row, "available");
            var createdText = Text(row, "created_time");
            // The creation time is kept only when it is a positive integer; otherwise it is null,
            // which RecoverClearAsync does not accept for a partial fill.
            long? created = long.TryParse(createdText, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var milliseconds) && milliseconds > 0
                ? milliseconds
                : null;
            if (Text(row, "contract_code") == symbol && rowMargin == MarginName
                && Text(row, "margin_currency") == "USDT"
                && (mode.Length == 0 || mode == (account.Hedge ? "dual_side" : "single_side"))
                && (!account.Hedge || Text(row, "position_side") != "both")
                && (AccountClearOnly || Decimal(row, "lever_rate") == (isLong ? account.LongLeverage
                    : account.ShortLeverage) && available == units)
                && units >= 0 && available >= 0 && available <= units
                && by.TryAdd(isLong, new OpenPosition(units, available, created))
                && (account.Hedge || by.Count <= 1))
                continue;
            throw new InvalidDataException("HTX V5 仓位与当前模式不符，或有仓位被占用。");
        }
        return (by.GetValueOrDefault(true), by.GetValueOrDefault(false));
    }

    /// <summary>
    /// A both row, as seen in one-way mode, takes its direction from direction buy or sell;
    /// anything else throws.
    /// </summary>
    private static bool ReadPositionDirection(JsonElement row) => Text(row, "position_side") switch
    {
        "long" => true,
        "short" => false,
        "both" => Text(row, "direction") == "buy" ? true
            : Text(row, "direction") == "sell" ? false : throw new InvalidDataException("HTX V5 持仓方向不明。"),
        _ => throw new InvalidDataException("HTX V5 持仓方向不明。")
    };

    /// <summary>
    /// The snapshot-time view of one contract: account mode, quantity rule, opening cap and
    /// positions by side.
    /// </summary>
    private sealed record TradingState(AccountMode Mode, PerpetualQuantityRule Rule, decimal OpenMaximum,
        OpenPosition? Long, OpenPosition? Short);
    private sealed record AccountMode(bool Hedge, int LongLeverage, int ShortLeverage);
    /// <summary>
    /// Units is the total size, Available the part that can be closed now, and CreatedAt is in
    /// milliseconds or null.
    /// </summary>
    private sealed record OpenPosition(decimal Units, decimal Available, long? CreatedAt);

    /// <summary>
    /// Reads fill details and order history from the from time onward, in both margin modes when
    /// clear-only. It drops fills after to and uses each order's reduce_only flag to mark fills as
    /// opening or closing before merging.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (from > to) throw new ArgumentException("开始时间不能晚于结束时间。", nameof(from));
        // Without a symbol any supported contract passes; with one, only an exact match does.
        bool HistoryRowMatches(JsonElement row)
        {
            var contract = Text(row, "contract_code");
            return symbol is not null
                ? contract == symbol
                : PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract));
        }
        var margins = AccountClearOnly ? new[] { MarginName, MarginName == "cross" ? "isolated" : "cross" }
            : [MarginName];
        // Pages for each margin mode are read in parallel.
        var detailPages = await Task.WhenAll(margins.Select(margin =>
            ReadHistoryPagesAsync("/v5/trade/order/details", symbol, margin, from, token)));
        var detailRows = detailPages.SelectMany(page => page)
            .Where(row => HistoryRowMatches(row) && Time(row, "created_time") <= to)
            .ToArray();
        var orderPages = await Task.WhenAll(margins.Select(margin =>
            ReadHistoryPagesAsync("/v5/trade/order/history", symbol, margin, from, token)));
        var orderRows = orderPages.SelectMany(page => page)
            .Where(row => HistoryRowMatches(row) && Text(row, "order_id").Length > 0)
            .ToArray();
        // Looks up reduce_only by contract, margin mode and order id; a fill with no matching
        // order gets null, and ParseHistoryFill then decides from its profit alone.
        var reduceOnly = orderRows.ToLookup(row => (
            Text(row, "contract_code"), Text(row, "margin_mode"), Text(row, "order_id")),
            row => Text(row, "reduce_only").ToLowerInvariant());
        var fills = detailRows.Select(row => ParseHistoryFill(row,
            reduceOnly[(Text(row, "contract_code"), Text(row, "margin_mode"), Text(row, "order_id"))].FirstOrDefault()));
        return TradeHistory.Merge([.. fills]);
    }
    /// <summary>
    /// Pages through results 100 at a time, continuing from the last row's id, and collects rows
    /// timed at or after from. It stops on null data, an empty or short page, a page entirely
    /// before from, or cancellation, returning what it has; a missing or repeated cursor id throws
    /// instead of looping.
    /// </summary>
    private async Task<List<JsonElement>> ReadHistoryPagesAsync(string path, string? symbol, string margin,
        DateTimeOffset from, CancellationToken token)
    {
        var rows = new List<JsonElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var args = new List<(string Name, string Value)> { ("margin_mode", margin), ("limit", "100") };
        if (symbol is not null) args.Insert(0, ("contract_code", symbol));
        // Order history rows are filtered by updated_time, fill detail rows by created_time.
        var timeField = path.EndsWith("/history", StringComparison.Ordinal) ? "updated_time" : "created_time";
        var queryArgs = args.ToArray();
        while (true)
        {
            JsonElement data;
            try { data = await ReadPrivateDataAsync(path, token, queryArgs); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            if (data.ValueKind == JsonValueKind.Null) break;
            var page = data.EnumerateArray().ToArray();
            if (page.Length == 0) break;
            foreach (var row in page)
                if (Time(row, timeField) >= from)
                    rows.Add(row);
            // A page shorter than the 100 limit is taken as the last one.
            if (page.Length < 100 || page.All(row => Time(row, timeField) < from)) break;
            var id = Text(page[^1], "id");
            if (id.Length == 0 || !seen.Add(id)) throw new InvalidDataException("HTX 成交历史分页未能继续。");
            queryArgs = [.. args, ("from", id), ("direct", "next")];
        }
        return rows;
    }

    /// <summary>
    /// A fill is closing when its order was reduce-only or the fill shows non-zero profit, opening
    /// when reduce_only is false, and unknown otherwise. For a both-side fill, a closing buy is
    /// labelled short and an opening buy long; unknown cases get the one-way label.
    /// </summary>
    private static TradeFill ParseHistoryFill(JsonElement row, string? reduceOnly)
    {
        var buy = Text(row, "side") switch
        {
            "buy" => true, "sell" => false, _ => throw new InvalidDataException("HTX 成交方向无效。")
        };
        var profit = ParseDecimal(Text(row, "profit"));
        bool? closing = reduceOnly == "true" || reduceOnly == "1" || profit is not (null or 0m) ? true :
            reduceOnly == "false" || reduceOnly == "0" ? false : null;
        var position = Text(row, "position_side") switch
        {
            "long" => "多仓", "short" => "空仓",
            "both" when closing is { } value => buy == value ? "空仓" : "多仓", _ => "单向"
        };
        return new TradeFill(Time(row, "created_time"), Name, Text(row, "contract_code"),
            buy ? "买" : "卖", position, Decimal(row, "trade_price"), Decimal(row, "trade_volume"),
            "张", ParseDecimal(Text(row, "trade_fee")) is { } fee ? -fee : null,
            Text(row, "fee_currency"), profit, Text(row, "order_id"), Text(row, "trade_id"));
    }

    /// <summary>
    /// Display-only read that applies none of the mode checks used by ReadPositionsAsync.
    /// </summary>
    internal async Task<VenuePositionDisplay?[]> ReadPositionDisplayAsync(string symbol, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var rows = await ReadPrivateDataAsync("/v5/trade/position/opens", token, ("contract_code", symbol));
        return ParsePositionDisplay(rows, symbol);
    }

    internal static VenuePositionDisplay?[] ParsePositionDisplay(JsonElement rows, string symbol) =>
        [.. ParseOpenPositionDisplays(rows, symbol).Select(item => item.Position)];

    internal async Task<VenueContractPosition[]> ReadAllPositionDisplaysAsync(CancellationToken token)
    {
        var rows = await ReadPrivateDataAsync("/v5/trade/position/opens", token);
        return ParseOpenPositionDisplays(rows);
    }

    /// <summary>
    /// Turns each non-zero position row into a display entry, optionally filtered by contract
    /// without regard to case, and falls back to cost_open when open_avg_price is missing. An empty
    /// contract code throws when no filter is given; with a filter, such a row is skipped.
    /// </summary>
    internal static VenueContractPosition[] ParseOpenPositionDisplays(
        JsonElement rows, string? symbol = null)
    {
        if (rows.ValueKind == JsonValueKind.Null) return [];
        var results = new List<VenueContractPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var contract = Text(row, "contract_code");
            if (symbol is not null && !string.Equals(contract, symbol, StringComparison.OrdinalIgnoreCase)) continue;
            if (contract.Length == 0) throw new InvalidDataException("HTX 持仓响应缺少合约代码。");
            var units = Decimal(row, "volume");
            if (units == 0) continue;
            // Known margin modes get labels, and any other value passes through unchanged.
            var margin = Text(row, "margin_mode") switch { "cross" => "全仓", "isolated" => "逐仓", var value => value };
            results.Add(new VenueContractPosition(contract, new VenuePositionDisplay(ReadPositionDirection(row),
                units, "张", ParseDecimal(Text(row, "open_avg_price")) ?? ParseDecimal(Text(row, "cost_open")),
                ParseDecimal(Text(row, "profit_unreal")),
                Text(row, "margin_currency"), margin)));
        }
        return results.ToArray();
    }

    /// <summary>
    /// Verifies the order, reads its fill details and checks each fill belongs to it, collapses
    /// repeats by trade id through TradeFill.AddUnique, and sorts by time. Profit is kept only for
    /// closing fills; opening fills record 0.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, string clientId,
        string side, string position, bool isBuy, bool closing, CancellationToken token)
    {
        var order = await ReadOrderDataAsync("/v5/trade/order", symbol, id, clientId, token);
        VerifyOrder(order, symbol, id, clientId, side);
        var data = await ReadOrderDataAsync("/v5/trade/order/details", symbol, id, clientId, token,
            ("side", side), ("limit", "100"));
        if (data.ValueKind == JsonValueKind.Null) return [];
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in data.EnumerateArray())
        {
            var tradeId = Text(row, "trade_id");
            var volume = Decimal(row, "trade_volume");
            var price = Decimal(row, "trade_price");
            // A fill may report long or short when the order side is both, so the side implied by
            // buy or sell and opening or closing is accepted; a fill without a client id is
            // accepted too.
            if (Text(row, "contract_code") != symbol || Text(row, "order_id") != id
                || Text(row, "side") != side || Text(row, "margin_mode") != MarginName
                || Text(row, "position_side") != position
                && (position != "both" || Text(row, "position_side") != (isBuy != closing ? "long" : "short"))
                || Text(row, "client_order_id") is not (null or "") && Text(row, "client_order_id") != clientId
                || tradeId.Length == 0 || volume <= 0 || price <= 0)
                throw new InvalidDataException("HTX V5 成交与原委托不符。");
            TradeFill.AddUnique(fills, new TradeFill(Time(row, "created_time"), Exchange,
                symbol, isBuy ? "买" : "卖", isBuy != closing ? "多仓" : "空仓", price, volume, "张",
                ParseDecimal(Text(row, "trade_fee")) is { } fee ? -fee : null, Text(row, "fee_currency"),
                closing ? ParseDecimal(Text(row, "profit")) : 0m, id, tradeId));
        }
        return fills.Values.OrderBy(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Throws unless the contract, order id, client id, side and margin mode all echo the original
    /// order.
    /// </summary>
    private void VerifyOrder(JsonElement order, string symbol, string id, string clientId, string side)
    {
        if (Text(order, "contract_code") != symbol || Text(order, "order_id") != id
            || Text(order, "client_order_id") != clientId
            || Text(order, "side") != side || Text(order, "margin_mode") != MarginName)
            throw new InvalidDataException("HTX V5 查询回报与原委托不符。");
    }

    /// <summary>
    /// Queries by exchange order id first and, only when the exchange answers OrderNotFound,
    /// repeats the query by client order id; other errors propagate.
    /// </summary>
    private async Task<JsonElement> ReadOrderDataAsync(string path, string symbol, string id,
        string clientId, CancellationToken token, params (string Name, string Value)[] extra)
    {
        var args = new[] { ("contract_code", symbol), ("margin_mode", MarginName) }.Concat(extra).ToArray();
        try { return await ReadPrivateDataAsync(path, token, [.. args, ("order_id", id)]); }
        catch (V5ApiException ex) when (ex.Code == OrderNotFound)
        {
            return await ReadPrivateDataAsync(path, token, [.. args, ("client_order_id", clientId)]);
        }
    }

    /// <summary>
    /// Sends a GET without credentials, with the contract as the only query parameter, requires
    /// status ok, and clones the result so it outlives the disposed document.
    /// </summary>
    private static async Task<JsonElement> ReadPublicAsync(
        HttpClient client, string path, string symbol, string resultField, CancellationToken token)
    {
        using var response = await client.GetAsync(
            "https://" + Host + path + "?contract_code=" + Uri.EscapeDataString(symbol), token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        if (Text(document.RootElement, "status") != "ok")
            throw new InvalidDataException("HTX 公开行情 " + path + " 读取失败。");
        return document.RootElement.GetProperty(resultField).Clone();
    }

    /// <summary>
    /// Returns the data property of a signed GET, throwing if it is absent.
    /// </summary>
    private async Task<JsonElement> ReadPrivateDataAsync(string path, CancellationToken token,
        params (string Name, string Value)[] args) =>
        (await SendPrivateAsync(HttpMethod.Get, path, token, args)).GetProperty("data");

    /// <summary>
    /// Signs GET and POST alike: the access key, method, version and timestamp fields come first,
    /// then the parameters sorted by name. The method, host, path and query, joined by newlines,
    /// are hashed with HMAC-SHA256 under the secret and Base64 encoded; the JSON body is not
    /// signed. A failing HTTP status throws InvalidOperationException, and a JSON code other than
    /// 200 throws V5ApiException.
    /// </summary>
    private async Task<JsonElement> SendPrivateAsync(HttpMethod method, string path, CancellationToken token,
        (string Name, string Value)[]? parameters = null, object? body = null)
    {
        // UTC to the second, with no offset suffix.
        var timestamp = DateTimeOffset.UtcNow
            .ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        var query = "AccessKeyId=" + Uri.EscapeDataString(_apiKey)
            + "&SignatureMethod=HmacSHA256&SignatureVersion=2&Timestamp=" + Uri.EscapeDataString(timestamp);
        if (parameters is not null) foreach (var pair in parameters.OrderBy(pair => pair.Name, StringComparer.Ordinal))
            query += "&" + Uri.EscapeDataString(pair.Name) + "=" + Uri.EscapeDataString(pair.Value);
        var signed = $"{method.Method}\n{Host}\n{path}\n{query}";
        var key = Encoding.UTF8.GetBytes(_secret);
        var signature = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(signed)));
        using var request = new HttpRequestMessage(method,
            $"https://{Host}{path}?{query}&Signature={Uri.EscapeDataString(signature)}");
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTX V5 {path} 返回 HTTP {(int)response.StatusCode}。");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var code = Text(document.RootElement, "code");
        // A missing code reads as empty and throws as well.
        if (code != "200") throw new V5ApiException(path, code);
        // Cloned because the document is disposed when this method returns.
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Carries the returned code so ReadOrderDataAsync can retry on OrderNotFound.
    /// </summary>
    private sealed class V5ApiException(string path, string returnedCode)
        : InvalidOperationException("HTX V5 " + path + " 返回 " + returnedCode + "。")
    { internal string Code { get; } = returnedCode; }

    /// <summary>
    /// Accepts a non-empty base of ASCII letters or digits followed by -USDT, such as BTC-USDT;
    /// lowercase letters also pass, and -USDT alone is rejected.
    /// </summary>
    private static void ValidateSymbol(string symbol)
    {
        if (symbol.Length is <= 5 || !symbol.EndsWith("-USDT", StringComparison.Ordinal) ||
            !symbol[..^5].All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException("请输入 HTX USDT 永续合约代码，例如 BTC-USDT。", nameof(symbol));
    }

    /// <summary>
    /// Single throws when the contract is absent or listed more than once.
    /// </summary>
    private static JsonElement ContractRow(JsonElement rows, string symbol) =>
        rows.EnumerateArray().Single(row => Text(row, "contract_code") == symbol);

    private static decimal BookPrice(JsonElement row, string side) =>
        // bbo serializes the top quote as a two-element [price, quantity] array.
        ParseDecimal(row.GetProperty(side)[0].ToString())
        ?? throw new InvalidDataException("HTX 盘口价格缺失。");


    /// <summary>
    /// Throws when the field is missing or not an integer millisecond count.
    /// </summary>
    private static DateTimeOffset Time(JsonElement row, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, field), CultureInfo.InvariantCulture));

    /// <summary>
    /// A missing or unparsable field throws with the field name in the message.
    /// </summary>
    private static decimal Decimal(JsonElement row, string field) =>
        ParseDecimal(Text(row, field)) ?? throw new InvalidDataException("HTX 数值字段 " + field + " 缺失。");

    /// <summary>
    /// Float style allows a sign, a decimal point and an exponent, so 1.5E-3 parses to 0.0015.
    /// </summary>
    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    /// <summary>
    /// Returns the field's text, or empty for non-objects and missing fields; numbers come back in
    /// their JSON text form, so callers parse them without float rounding.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value.ToString() : "";
}

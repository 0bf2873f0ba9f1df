/*
 * Connects the perpetual-futures workflow to the exchange's futures REST API. It reads contracts,
 * order-book depth, USDT wallets and commission rates to build a trading snapshot, submits market
 * orders, and reads fills and paged trade history. Every signed call passes through SignedGetAsync
 * or ReadAsync. Each signed call carries a timestamp from TimestampAsync, which keeps a server
 * clock offset under a semaphore. In account-clear mode, ReadTradingSnapshotAsync must run first:
 * it stores the identified holdings in _clearSnapshots. SubmitClearAsync and DescribeClosePosition
 * depend on that stored state, while RecoverClearAsync rebuilds a close outcome from the order
 * query, the wallet and the fills.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed class BitrueTradingVenue : IPositionScopedAccountCloseVenue, IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Prefix and Suffix are sliced off a contract symbol to get its base asset, e.g.
    /// "E-BTC-USDT"[2..^5] gives "BTC".
    /// </summary>
    internal const string Name = "Bitrue", Prefix = "E-", Suffix = "-USDT";
    internal const string Address = "https://fapi.bitrue.com", ContractsPath = "/fapi/v1/contracts", TickerPath = "/fapi/v1/ticker";
    private const string TradeHistoryPath = "/fapi/v2/myTrades?";
    /// <summary>
    /// Shared client used whenever no transport is injected; redirects are refused and each request
    /// times out after 8 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Per-symbol quantity rule plus holdings keyed by side (true = BUY/long), written only by
    /// ReadTradingSnapshotAsync in clear mode and read back when describing or submitting a clear.
    /// </summary>
    private readonly Dictionary<string, (PerpetualQuantityRule Rule, Dictionary<bool, ClearHolding> Holdings)> _clearSnapshots = [];
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// When set, holdings parsing keeps only the position with this id, and clear orders may target
    /// only it.
    /// </summary>
    public long? ClosePositionId { get; init; }
    private string _key, _secret;
    private HttpClient? _transport;
    /// <summary>
    /// Serializes clock resynchronization so concurrent signers share one offset refresh.
    /// </summary>
    private readonly SemaphoreSlim _clockLock = new(1);
    private DateTimeOffset _clockCheckedAt;
    private TimeSpan _clockOffset;
    /// <summary>
    /// Stopwatch timestamp of the last trade-history page request; 0 means none has been made yet.
    /// </summary>
    private long _lastHistoryRequest;

    /// <summary>
    /// Flattens every wallet's position groups for one contract into their individual position
    /// rows.
    /// </summary>
    private static IEnumerable<JsonElement> HoldingRows(JsonElement[] wallets, string symbol) =>
        wallets.SelectMany(row => row.GetProperty("positionVos").EnumerateArray()).Where(group => Text(group, "contractName") == symbol).SelectMany(group => group.GetProperty("positions").EnumerateArray());

    /// <summary>
    /// Returns at most one holding per side. Rows with zero volume or status "0" are skipped. Any
    /// other row must pass every identity and quantity check, or the whole parse throws rather than
    /// returning a partial view.
    /// </summary>
    private Dictionary<bool, ClearHolding> ParseClearHoldings(JsonElement[] wallets, string symbol, long? positionId = null)
    {
        if (wallets.Length == 0) throw new InvalidDataException("Bitrue 未返回 USDT 合约账户。");
        var result = new Dictionary<bool, ClearHolding>();
        foreach (var row in HoldingRows(wallets, symbol))
        {
            var signed = Amount(row, "volume");
            if (signed == 0 || Text(row, "status") == "0") continue;
            if (Text(row, "id").ParseId() is not { } id) throw new InvalidDataException("Bitrue 未返回可核对的持仓编号。");
            // An explicit positionId argument takes precedence over ClosePositionId; rows with
            // other ids are ignored.
            if ((positionId ?? ClosePositionId) is { } target && id != target) continue;
            var side = Text(row, "side");
            var margin = Text(row, "positionType") switch { "1" => 1, "2" => 2, _ => 0 };
            var reserved = Amount(row, "pendingCloseVolume");
            // Entry price falls back from avgPrice to openPrice, then to 0 when neither parses.
            var entry = Number(row, "avgPrice") ?? Number(row, "openPrice") ?? 0;
            // Rejects negative volume, reserved close volume outside 0..volume, non-active status,
            // unknown side, margin type other than 1 or 2, and leverage outside 1..125.
            // NumberStyles.None also rejects signs and whitespace. TryAdd fails on a second row
            // for the same side. The mtime text is kept so record equality notices any later
            // update.
            if (signed < 0 || reserved < 0 || reserved > signed || Text(row, "status") != "1" || (side != "BUY" && side != "SELL") || margin == 0 || !int.TryParse(Text(row, "leverageLevel"), NumberStyles.None, CultureInfo.InvariantCulture, out var leverage) || leverage is < 1 or > 125 || !result.TryAdd(side == "BUY", new(id, margin, signed, reserved, entry, leverage, Text(row, "freezeLock") != "0", Text(row, "mtime")))) throw new InvalidDataException("Bitrue 持仓身份、方向或数量无法核对。");
            // With a target id, that one position must not appear on both sides.
            if ((positionId ?? ClosePositionId) is not null && result.Count > 1) throw new InvalidDataException("Bitrue 持仓身份、方向或数量无法核对。");
        }
        return result;
    }
    /// <summary>
    /// Valid only in clear mode after a snapshot for this symbol holds a position on the requested
    /// side; otherwise it throws.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) => AccountClearOnly && _clearSnapshots.TryGetValue(symbol, out var snapshot) && snapshot.Holdings.GetValueOrDefault(isLong) is { } holding ? holding.Describe() : throw new InvalidOperationException("Bitrue 尚未确认清仓目标。");
    private async Task<OrderReceipt> SubmitClearAsync(string symbol, string clientId, bool isBuy, bool reduceOnly, decimal units, decimal referencePrice, CancellationToken token)
    {
        // A buy closes a short and a sell closes a long.
        var isLong = !isBuy;
        // Refuses before any network call unless the order is reduce-only, aimed at
        // ClosePositionId, allowed by the stored rule, and the stored holding is unfrozen. The
        // units must also fit the unreserved volume. For example, with Units 10 and Reserved 3, at
        // most 7 lots may be sent.
        if (!reduceOnly || ClosePositionId is not { } positionId || !_clearSnapshots.TryGetValue(symbol, out var snapshot) || !snapshot.Rule.OrderUnits.Accepts(units) || snapshot.Holdings.GetValueOrDefault(isLong) is not { Frozen: false } expected || expected.Id != positionId || units > expected.Units - expected.Reserved) throw new ClearOrderNotSubmittedException("Bitrue 目标仓位或可平数量未确认，本笔未发单。");
        ClearHolding? current;
        // Re-reads the account just before sending. Read failures are wrapped so the caller knows
        // no order went out.
        try { current = ParseClearHoldings(UsdtWallets(await SignedGetAsync("/fapi/v2/account", token)), symbol, positionId).GetValueOrDefault(isLong); }
        catch (Exception ex) when (ex is InvalidDataException or HttpRequestException or JsonException or InvalidOperationException or OperationCanceledException) { throw new ClearOrderNotSubmittedException("Bitrue 未能复查目标持仓，本笔未发单。" + ex.Message); }
        // Record equality compares every field, including Reserved, Frozen, Leverage and
        // UpdatedAt, so any change, or a vanished position (null), aborts.
        if (current != expected) throw new ClearOrderNotSubmittedException("Bitrue 目标仓位已变化，本笔未发单。");
        // volumeTotal is the notional in USDT, e.g. 5 lots × 60000 price × 0.0001 multiplier = 30.
        var body = JsonSerializer.Serialize(new { contractName = symbol, clientOrderId = clientId, side = isBuy ? "BUY" : "SELL", type = "MARKET", positionType = expected.Margin, positionId, action = "CLOSE", origQty = units, openPrice = referencePrice, volumeTotal = units * referencePrice * snapshot.Rule.BaseUnitsPerOrderUnit, leverageLevel = expected.Leverage });
        // The timestamp is taken before sent and the stopwatch start, so any clock resync is not
        // counted in the reported latency.
        var timestamp = await TimestampAsync(token); var sent = DateTimeOffset.UtcNow; var timer = Stopwatch.StartNew();
        var outcome = await ReadAsync(HttpMethod.Post, "/fapi/v2/order", body, timestamp, token); var id = Text(Field(outcome.Root, "data"), "orderId");
        if (!ValidId(id)) throw new InvalidDataException("Bitrue 未确认清仓订单编号。");
        // Fill reading is deferred; ReadFinalCloseOrder captures the expected margin and position
        // id so a later query can be checked against what was sent.
        return new(Exchange, symbol, isBuy, true, units, "张", "USDT", id, referencePrice, sent, timer.Elapsed, net => ReadFillsAsync(symbol, id, isBuy, true, sent, net))
        { ReadFinalCloseOrder = async net => ParseFinalClear(await ReadClearOrderAsync(symbol, id, clientId, net), symbol, id, clientId, isLong, units, positionId, expected.Margin) };
    }
    /// <summary>
    /// Queries by exchange order id when known, else by client id. SingleOrDefault yields a default
    /// element when nothing matches, which ParseFinalClear then rejects, and throws if several rows
    /// match.
    /// </summary>
    private async Task<JsonElement> ReadClearOrderAsync(string symbol, string? id, string clientId, CancellationToken token)
    {
        var query = id is null ? "clientOrderId=" + Uri.EscapeDataString(clientId) : "orderId=" + Uri.EscapeDataString(id);
        return (await SignedGetAsync("/fapi/v2/order?contractName=" + symbol + "&" + query, token)).EnumerateArray().SingleOrDefault(row => Text(row, "clientOrderId") == clientId && (id is null || Text(row, "orderId") == id));
    }
    /// <summary>
    /// Returns null unless the queried order echoes a market CLOSE on the opposite side with the
    /// same client id and requested quantity. The order must not be a conditional one. Contract
    /// name, position id and margin type are compared only when present. Executed quantity must be
    /// a whole number from 0 to the requested units.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClear(JsonElement order, string symbol, string? id, string clientId, bool isLong, decimal units, long positionId, int margin)
    {
        var encounteredId = Text(order, "orderId");
        var encounteredSymbol = Text(order, "contractName");
        if (!ValidId(encounteredId) || (id != null && encounteredId != id) || (encounteredSymbol.Length > 0 && encounteredSymbol != symbol)
            || Text(order, "clientOrderId") != clientId || Text(order, "action") != "CLOSE" || Text(order, "type") != "MARKET"
            || Text(order, "side") != (isLong ? "SELL" : "BUY")
            || Field(order, "conditionOrder") is not { ValueKind: not JsonValueKind.True }
            || Text(order, "positionId").ParseId() is { } wireTargetId && wireTargetId != positionId
            || Number(order, "positionType") is { } wireMargin && wireMargin != margin
            || Number(order, "origQty") is not { } requestedQuantity || requestedQuantity != units
            || Number(order, "executedQty") is not { } executedQuantity || executedQuantity < 0m || executedQuantity > units || executedQuantity % 1m != 0m)
            return null;
        // Only terminal states map to a result: FILLED in full, CANCELLED short of full, or
        // REJECTED with nothing executed. Any other status, such as an order still working, yields
        // null.
        return Text(order, "status") switch
        {
            "FILLED" when executedQuantity == units => new(executedQuantity, true, false),
            "CANCELLED" when executedQuantity < units => new(executedQuantity, true, false),
            "REJECTED" when executedQuantity == 0 => new(0m, false, false),
            _ => null
        };
    }
    /// <summary>
    /// Rebuilds the outcome of an earlier clear attempt. It returns the order id and the units
    /// still open only when the order, wallet and fills all agree, and otherwise returns null.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        ClosePositionBefore? original = null;
        // Requires clear mode, this venue, a 1–31 character ASCII alphanumeric client id, and a
        // saved position with a positive id and margin type 1 or 2. That id must match
        // ClosePositionId if set, and the order units must lie within the saved position.
        if (AccountClearOnly is not true || attempt.Exchange != Name ||
            attempt.ClientOrderId.Length is < 1 or >= 32 || !attempt.ClientOrderId.All(char.IsAsciiLetterOrDigit) ||
            attempt.PositionBeforeClose is not { } backup || backup.Id <= 0 || backup.OpenType is not (1 or 2) ||
            ClosePositionId is { } walletTargetId && walletTargetId != backup.Id ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > backup.Units) return null;
        original = backup;
        RequireSymbol(attempt.Symbol);
        var order = await ReadClearOrderAsync(attempt.Symbol, attempt.ExchangeOrderId, attempt.ClientOrderId, token);
        var result = ParseFinalClear(order, attempt.Symbol, attempt.ExchangeOrderId, attempt.ClientOrderId,
            isLong, attempt.OrderUnits, original.Id, original.OpenType);
        if (result is null) return null;
        var id = Text(order, "orderId");
        // For example, a saved position of 10 lots with 4 filled leaves 6.
        var remaining = original.Units - result.FilledUnits;
        var walletHoldings = ParseClearHoldings(UsdtWallets(await SignedGetAsync("/fapi/v2/account", token)), attempt.Symbol, original.Id);
        // A full close is confirmed only when the target position no longer appears in the wallet.
        if (remaining == 0) return walletHoldings.Count == 0 ? (id, 0m) : null;
        // A partial close needs a retryable order, an unfrozen holding identical to the saved one
        // except for units, units equal to the computed remainder, and a usable transactTime.
        if (!result.CanRetryRemainder || walletHoldings.GetValueOrDefault(isLong) is not { Frozen: false } holding ||
            holding.Describe() with { Units = original.Units } != original ||
            holding.Units != remaining || Text(order, "transactTime").ParseId() is not { } transactTime || transactTime < 1000)
            return null;
        // End of the fill window in estimated server time, using the last synced offset.
        var end = (DateTimeOffset.UtcNow + _clockOffset).ToUnixTimeMilliseconds();
        if (transactTime > end) return null;
        // The window starts one second before the order's transact time.
        var target = FormattableString.Invariant($"/fapi/v2/myTrades?contractName={attempt.Symbol}&limit=1000&startTime={transactTime - 1000}&endTime={end}");
        var fills = await SignedGetAsync(target, token);
        // A full 1000-row page may be truncated, so the fill total cannot be trusted.
        if (fills.GetArrayLength() >= 1000) return null;
        var tradeIds = new Dictionary<string, decimal>();
        foreach (var row in fills.EnumerateArray())
        {
            // CreateFill throws if a row's contract, ids, quantity, price or buyer flag are
            // inconsistent.
            var fill = CreateFill(row, attempt.Symbol, !isLong, isLong ? "多仓" : "空仓", null);
            var milliseconds = fill.Time.ToUnixTimeMilliseconds();
            // A repeated trade id is tolerated only with the same quantity; fills from other
            // orders or outside the window void the recovery.
            if (fill.OrderId != id || milliseconds < transactTime - 1000 || milliseconds > end ||
                !tradeIds.TryAdd(fill.TradeId, fill.Quantity) && tradeIds[fill.TradeId] != fill.Quantity) return null;
        }
        // Recovery holds only if the distinct fills add up exactly to the executed quantity.
        return tradeIds.Values.Sum() == result.FilledUnits ? (id, remaining) : null;
    }
    public BitrueTradingVenue(string key, string secret, HttpClient? transport = null)
    {
        _key = key;
        _secret = secret;
        _transport = transport;
    }
    public string Exchange => Name;
    /// <summary>
    /// 12 random bytes give 24 lowercase hex characters, within the 31-character alphanumeric limit
    /// checked on submit.
    /// </summary>
    public string NewClientOrderId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    internal static string? ActiveContract(JsonElement row) => Text(row, "status") == "1" ? LinearUsdtContract(row) : null;
    /// <summary>
    /// Accepts a contract only if the configuration supports it, its type and side codes match, its
    /// multiplier coin equals the base asset sliced from the symbol, and its multiplier is
    /// positive. The support check runs first, before the slice.
    /// </summary>
    private static string? LinearUsdtContract(JsonElement row)
    {
        var symbol = Text(row, "symbol");
        return PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)) &&
            Text(row, "type")=="E" && Text(row, "side")=="1" && Text(row, "multiplierCoin")==symbol[Prefix.Length..^Suffix.Length] &&
            Number(row, "multiplier") is >0
            ? symbol : null;
    }
    internal static decimal ContractMultiplier(JsonElement row) => Amount(row, "multiplier");
    /// <summary>
    /// Sums totalEquity and partEquity of the single USDT wallet; returns null when there is not
    /// exactly one wallet or either value is missing.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        JsonElement[] wallets = UsdtWallets(await SignedGetAsync("/fapi/v2/account", token));
        if (wallets.Length != 1) return null;
        var total = Number(wallets[0], "totalEquity");
        var available = Number(wallets[0], "partEquity");
        return total.HasValue && available.HasValue ? total + available : null;
    }
    /// <summary>
    /// Lists open positions for display across supported contracts, optionally one symbol. Unknown
    /// margin types get a null label instead of failing, but malformed sides or statuses still
    /// throw.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        if (symbol != null) RequireSymbol(symbol);
        JsonElement[] wallets = UsdtWallets(await SignedGetAsync("/fapi/v2/account", token));
        if (wallets.Length == 0) throw new InvalidDataException("Bitrue 未返回 USDT 合约账户。");
        var result = new List<VenueContractPosition>();
        foreach (var row in wallets.SelectMany(row => row.GetProperty("positionVos").EnumerateArray()))
        {
            var contract = Text(row, "contractName");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract))) continue;
            if (symbol != null && contract != symbol) continue;
            foreach (var holding in row.GetProperty("positions").EnumerateArray())
            {
                var size = Amount(holding, "volume");
                if (size == 0 || Text(holding, "status") == "0") continue;
                var side = Text(holding, "side");
                if (size < 0 || side is not ("BUY" or "SELL") || Text(holding, "status") != "1")
                    throw new InvalidDataException("Bitrue 返回了无法识别的持仓。");
                string? margin = Text(holding, "positionType") switch { "1" => "全仓", "2" => "逐仓", _ => null };
                var price = Number(holding, "avgPrice") ?? Number(holding, "openPrice");
                result.Add(new(contract, new(side == "BUY", size, "张", price, null, "USDT", margin))
                    { ExchangePositionId = Text(holding, "id") is { Length: > 0 } id ? id : null });
            }
        }
        return result.ToArray();
    }
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var query = "contractName=" + symbol;
        // All three requests are independent.
        var contractsTask = ReadAsync(HttpMethod.Get, ContractsPath, null, null, token);
        var accountTask = SignedGetAsync("/fapi/v2/account", token);
        // Clear mode skips the commission call and uses a default element, which is never read
        // because the fee is forced to 0.
        var commissionTask = AccountClearOnly ? Task.FromResult(default(JsonElement)) : SignedGetAsync("/fapi/v2/commissionRate?" + query, token);
        await Task.WhenAll(contractsTask, accountTask, commissionTask);

        var contracts = contractsTask.Result.Root;
        // Single throws when the symbol is missing from, or repeated in, the contract list.
        var contract = contracts.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        var asset = symbol[Prefix.Length..^Suffix.Length];
        if (ActiveContract(contract) != symbol) throw new InvalidDataException("Bitrue 合约不符合可交易的 USDT 线性永续规则。");

        var commission = commissionTask.Result;
        var openFee = AccountClearOnly ? 0m : Amount(commission, "openTakerFeeRate");
        var closeFee = AccountClearOnly ? 0m : Amount(commission, "closeTakerFeeRate");
        // Fee rates must echo this contract and lie in [0, 1).
        if (!AccountClearOnly && (Text(commission, "contractName") != symbol || openFee < 0 || closeFee < 0 || openFee >= 1 || closeFee >= 1)) throw new InvalidDataException("Bitrue 返回的账户费率无效。");

        var wallets = UsdtWallets(accountTask.Result);
        if (wallets.Length == 0) throw new InvalidDataException("Bitrue 未返回 USDT 合约账户。");
        var sizes = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var canClose = true;
        // Clear mode parses identified holdings; otherwise the loop below checks raw rows for the
        // paired-trading rules.
        Dictionary<bool, ClearHolding>? clearPositions = AccountClearOnly ? ParseClearHoldings(wallets, symbol) : null;
        foreach (var holding in clearPositions is null ? HoldingRows(wallets, symbol) : [])
        {
            var signed = Amount(holding, "volume");
            if (signed == 0) continue; var side = Text(holding, "side"); var pending = Amount(holding, "pendingCloseVolume");
            // Outside clear mode every holding must be active cross margin (type 1), with at most
            // one per side. Any pending close volume or freeze lock makes the snapshot report that
            // positions cannot be closed.
            if (signed < 0 || pending < 0 || pending > signed || Text(holding, "positionType") != "1" || Text(holding, "status") != "1" || side is not ("BUY" or "SELL") || !sizes.TryAdd(side, signed)) throw new InvalidDataException("Bitrue 多所配对需要 USDT 全仓持仓，请核对持仓。"); canClose &= pending == 0 && Text(holding, "freezeLock") == "0";
        }

        var depth = await ReadAsync(HttpMethod.Get, "/fapi/v1/depth?" + query + "&limit=5", null, null, token);
        // Uses the top price of each book side; an unparsable level reads as 0 and fails the
        // check, as does a missing server Date.
        var bid = Level(depth.Root, "bids"); var ask = Level(depth.Root, "asks"); if (bid <= 0 || ask < bid || depth.ServerTime is not { } depthServerTime) throw new InvalidDataException("Bitrue 盘口或服务器时间无效。");
        var localTime = MarketObservation.LocalTime(UnixTime(Text(depth.Root, "time")), depthServerTime, depth.RequestedAt);
        var multiplier = Amount(contract, "multiplier");
        var orderMin = Amount(contract, "minOrderVolume");
        var maxMoney = Amount(contract, "maxMarketMoney");
        // 合约以 1 张为步长。
        if (multiplier <= 0 || maxMoney <= 0) throw new InvalidDataException("Bitrue 市价单面值或金额上限无效。");
        // Lot step is 1. The minimum is rounded up, and the maximum is the smaller of the volume
        // cap and the money cap at the ask, rounded down. For example, 100000 USDT ÷ (50000 ×
        // 0.001) gives 2000 lots.
        var rule = new PerpetualQuantityRule(asset, multiplier,
            new QuantityRule(1, QuantityRule.RoundUp(orderMin, 1), QuantityRule.RoundDown(Math.Min(Amount(contract, "maxMarketVolume"), maxMoney / (ask * multiplier)), 1)), Amount(contract, "minOrderMoney"));
        if (!rule.IsValid) throw new InvalidDataException("Bitrue 市价单数量规则无效。");
        if (clearPositions is not null)
        {
            // Stored so SubmitClearAsync and DescribeClosePosition use exactly these holdings and
            // this rule.
            _clearSnapshots[symbol] = (rule, clearPositions);
            return new(rule, new(bid, ask), localTime, 0m, clearPositions.GetValueOrDefault(true)?.Units ?? 0m, clearPositions.GetValueOrDefault(false)?.Units ?? 0m, null, false, true)
            { AllowsCloseInBatches = true };
        }
        // The taker fee is the larger of the open and close rates, and is flagged as estimated
        // when the two differ.
        return new(rule, new(bid, ask), localTime, Math.Max(openFee, closeFee),
            sizes.GetValueOrDefault("BUY"), sizes.GetValueOrDefault("SELL"), null, true, canClose)
        { TakerFeeEstimated = openFee != closeFee };
    }
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Orders must be whole lots with a positive price, and client ids must be 1–31 ASCII
        // letters or digits.
        if (clientOrderId.Length is < 1 or >= 32 || !clientOrderId.All(char.IsAsciiLetterOrDigit) || orderUnits <= 0 || orderUnits % 1m != 0m || referencePrice <= 0) throw new ArgumentException("Bitrue 市价委托参数无效。");
        // Clear mode diverts to the identity-checked close path.
        if (AccountClearOnly) return await SubmitClearAsync(symbol, clientOrderId, isBuy, reduceOnly, orderUnits, referencePrice, token);
        var side = isBuy ? "BUY" : "SELL";
        // Normal orders always use cross margin (positionType 1); reduce-only maps to a CLOSE
        // action, otherwise OPEN.
        var body = JsonSerializer.Serialize(new
        {
            contractName = symbol,
            clientOrderId,
            side,
            type = "MARKET",
            positionType = 1,
            action = reduceOnly ? "CLOSE" : "OPEN",
            origQty = orderUnits,
            openPrice = referencePrice
        });
        var timestamp = await TimestampAsync(token);
        var sent = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var outcome = await ReadAsync(HttpMethod.Post, "/fapi/v1/order", body, timestamp, token);
        var data = Field(outcome.Root, "data");
        // The order id may be returned either under data or at the root.
        var id = Text(data.ValueKind == JsonValueKind.Object ? data : outcome.Root, "orderId");
        if (!ValidId(id)) throw new InvalidDataException("Bitrue 未确认订单编号，请核对交易所订单。");
        var receipt = new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT", id, referencePrice, sent, timer.Elapsed, net => ReadFillsAsync(symbol, id, isBuy, reduceOnly, sent, net));
        return receipt;
    }
    /// <summary>
    /// On cancellation it returns whatever fills were gathered so far, newest first, since the
    /// inner reader adds them in a finally block.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        var fills = new List<TradeFill>();
        try { await ReadTradeHistoryAsync(symbol, from, to, fills, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        return fills.OrderByDescending(fill => fill.Time).ToArray();
    }
    /// <summary>
    /// Restricts known symbols to configured ones and lets ContractTradeHistory drive the catalog
    /// and per-symbol reads.
    /// </summary>
    internal Task<ContractTradeHistory> ReadAllTradeHistoryAsync(IEnumerable<string> known, DateTimeOffset from, DateTimeOffset to, CancellationToken token, IProgress<(int Completed, int Total)>? progress = null) => ContractTradeHistory.ReadAsync(Name, known.Where(symbol => PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol))), ReadHistoryCatalogAsync, (symbol, fills, ct) => ReadTradeHistoryAsync(symbol, from, to, fills, ct), token, progress);
    /// <summary>
    /// Catalog of linear USDT contracts regardless of trading status, so inactive contracts can
    /// still be queried.
    /// </summary>
    private async Task<string[]> ReadHistoryCatalogAsync(CancellationToken token)
    {
        var contracts = await ReadAsync(HttpMethod.Get, ContractsPath, null, null, token);
        return contracts.Root.EnumerateArray().Select(LinearUsdtContract).OfType<string>().ToArray();
    }
    private async Task ReadTradeHistoryAsync(string symbol, DateTimeOffset from, DateTimeOffset to, List<TradeFill> result, CancellationToken token)
    {
        RequireSymbol(symbol);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        // The finally block keeps partial results even when paging throws or is cancelled.
        try { if (from <= to) await ReadRangeAsync(from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds()); }
        finally { result.AddRange(fills.Values); }
        // Bisects the time range whenever a page is full, e.g. [0, 999] becomes [0, 499] and [500,
        // 999], until each page holds fewer than 1000 rows.
        async Task ReadRangeAsync(long start, long end)
        {
            // Spaces history requests at least 250 ms apart across all calls on this instance.
            var wait = TimeSpan.FromMilliseconds(250) - Stopwatch.GetElapsedTime(_lastHistoryRequest);
            if (_lastHistoryRequest != 0 && wait > TimeSpan.Zero) await Task.Delay(wait, token);
            _lastHistoryRequest = Stopwatch.GetTimestamp();
            var target = FormattableString.Invariant($"{TradeHistoryPath}contractName={symbol}&limit=1000&startTime={start}&endTime={end}");
            var page = await SignedGetAsync(target, token);
            var exceededRequestedRange = false;
            foreach (var row in page.EnumerateArray())
            {
                var buy = Field(row, "isBuyer").ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidDataException("Bitrue 成交未返回买卖方向。") };
                var fill = CreateFill(row, symbol, buy, "未确认", null);
                var milliseconds = fill.Time.ToUnixTimeMilliseconds();
                // Rows outside the requested window mean the server ignored the range, so
                // splitting a full page could not recover the missing rows.
                if (milliseconds < start || milliseconds > end) exceededRequestedRange = true;
                // Rows outside the caller's from/to range are dropped.
                if (fill.Time < from || fill.Time > to) continue;
                // Overlapping pages may repeat a trade; repeats must be identical records.
                if (fills.TryGetValue(fill.TradeId, out var previous) && previous != fill)
                    throw new InvalidDataException("Bitrue 返回了冲突的成交明细。");
                fills[fill.TradeId] = fill;
            }
            if (page.GetArrayLength() < 1000) return;
            if (exceededRequestedRange) throw new InvalidDataException("Bitrue 的满页成交超过请求时间范围，无法继续分页。");
            // A single millisecond cannot be split further.
            if (start == end) throw new InvalidDataException("Bitrue 单毫秒成交数达到接口上限，无法查全所选范围。");
            var middle = start + (end - start) / 2;
            await ReadRangeAsync(start, middle);
            await ReadRangeAsync(middle + 1, end);
        }
    }
    /// <summary>
    /// The order id is read from bidId for the buyer side and askId for the seller. The time comes
    /// from ctime, or cTime as a fallback. The fee is passed negated.
    /// </summary>
    private TradeFill CreateFill(JsonElement row, string symbol, bool buy, string position, decimal? pnl)
    {
        var orderId = Text(row, buy ? "bidId" : "askId");
        var tradeId = Text(row, "tradeId");
        var quantity = Amount(row, "qty");
        var price = Amount(row, "price");
        if (Text(row, "contractName") != symbol || !ValidId(orderId) || !ValidId(tradeId) ||
            quantity <= 0 || price <= 0 || Field(row, "isBuyer").ValueKind != (buy ? JsonValueKind.True : JsonValueKind.False))
            throw new InvalidDataException("Bitrue 成交明细与对应委托不符。");
        var time = Text(row, "ctime"); if (time.Length == 0) time = Text(row, "cTime"); return new(UnixTime(time), Exchange, symbol, buy ? "买" : "卖", position, price, quantity, "张", Number(row, "fee") is { } fee ? -fee : null, "USDT", pnl, orderId, tradeId);
    }
    /// <summary>
    /// Scans trades from one minute before sending and keeps only those of this order. A buy that
    /// opens or a sell that closes is labelled long. Opening fills carry zero PnL, closing fills
    /// none.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, bool isBuy, bool closing, DateTimeOffset sent, CancellationToken token)
    {
        var start = sent.AddMinutes(-1).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var path = "/fapi/v2/myTrades?contractName=" + symbol + "&limit=1000&startTime=" + start;
        var json = await SignedGetAsync(path, token);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in json.EnumerateArray())
        {
            if (Text(row, isBuy ? "bidId" : "askId") != id) continue;
            var fill = CreateFill(row, symbol, isBuy, isBuy != closing ? "多仓" : "空仓", closing ? null : 0);
            if (fills.TryGetValue(fill.TradeId, out var previous) && previous != fill) throw new InvalidDataException("Bitrue 返回了冲突的成交明细。");
            fills[fill.TradeId] = fill;
        }
        return fills.Values.ToArray();
    }
    private async Task<JsonElement> SignedGetAsync(string target, CancellationToken token)
    {
        var response = await ReadAsync(HttpMethod.Get, target, null, await TimestampAsync(token), token);
        // Anything other than code "0" with an object or array in data is rejected.
        var data = Text(response.Root, "code") == "0" ? Field(response.Root, "data") : default;
        if (data.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array) throw new InvalidDataException("Bitrue 私有接口未返回有效数据。");
        return data;
    }
    private async Task<string> TimestampAsync(CancellationToken token)
    {
        await _clockLock.WaitAsync(token);
        try
        {
            // Resyncs when the last check is over 45 seconds away in either direction, so a local
            // clock jump also triggers it.
            if ((DateTimeOffset.UtcNow - _clockCheckedAt).Duration() > TimeSpan.FromSeconds(45))
            {
                var server = await ReadAsync(HttpMethod.Get, "/fapi/v1/time", null, null, token);
                var responseReceived = DateTimeOffset.UtcNow;
                var roundTripDelay = responseReceived - server.RequestedAt;
                var serverTime = UnixTime(Text(server.Root, "serverTime"));
                // Rejects a round trip over 2 seconds, a mismatch of over 2 seconds with the Date
                // header (a missing header fails this), or a server clock over a minute away from
                // local time.
                if (roundTripDelay < TimeSpan.Zero || roundTripDelay > TimeSpan.FromSeconds(2) ||
                    (serverTime - (server.ServerTime ?? default)).Duration() is var headerDifference && headerDifference > TimeSpan.FromSeconds(2) ||
                    (serverTime - responseReceived).Duration() > TimeSpan.FromMinutes(1)) throw new InvalidDataException("Bitrue 服务器时间无法可靠同步。");
                // The offset is measured from the request's midpoint. For example, sent at 10.000,
                // received at 10.200 and server 10.150 gives +50 ms.
                _clockOffset = serverTime - (server.RequestedAt + roundTripDelay / 2);
                _clockCheckedAt = responseReceived;
            }
            // The timestamp is set 250 ms behind estimated server time.
            return (DateTimeOffset.UtcNow + _clockOffset - TimeSpan.FromMilliseconds(250)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }
        finally { _clockLock.Release(); }
    }
    private async Task<Reply> ReadAsync(HttpMethod method, string target, string? body, string? timestamp, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, Address + target);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = timestamp != null };
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (timestamp != null)
        {
            // Signed requests always carry a JSON content type, with an empty body when there is
            // none.
            request.Content ??= new ByteArrayContent([]);
            request.Content.Headers.ContentType = new("application/json");
            // The signature is a lowercase hex HMAC-SHA256 of timestamp, method, path with query,
            // and body, keyed by the secret.
            var bytes = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(timestamp + method.Method + target + body));
            request.Headers.Add("X-CH-TS", timestamp);
            request.Headers.Add("X-CH-APIKEY", _key);
            request.Headers.Add("X-CH-SIGN", Convert.ToHexString(bytes).ToLowerInvariant());
        }
        var requested = DateTimeOffset.UtcNow;
        using var response = await (_transport ?? Client).SendAsync(request, token);
        var history = target.StartsWith(TradeHistoryPath, StringComparison.Ordinal);
        // A 400 from the trade-history path is read first so its API code can be mapped; other
        // failures throw here.
        if (!history || response.StatusCode != HttpStatusCode.BadRequest) response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var apiCode = Text(document.RootElement, "code");
        // Code -1121 on history means the contract can no longer be queried, which callers handle
        // separately.
        if (history && apiCode == "-1121") throw new HistoryContractUnavailableException("Bitrue 已无法查询该合约。");
        // The error text includes the code only when it is numeric.
        if (apiCode is not ("" or "0")) throw new InvalidDataException(apiCode.TrimStart('-').All(char.IsAsciiDigit) ? $"Bitrue 接口返回错误码 {apiCode}。" : "Bitrue 接口返回错误。");
        response.EnsureSuccessStatusCode();
        // The root is cloned because the document is disposed on return. The Date header is
        // ignored when an Age header shows a cached reply.
        return new(document.RootElement.Clone(), requested,
            response.Headers.Age > TimeSpan.Zero ? null : response.Headers.Date);
    }

    /// <summary>
    /// Keeps only wallets whose margin coin is USDT.
    /// </summary>
    private static JsonElement[] UsdtWallets(JsonElement account) => account.GetProperty("account").EnumerateArray().Where(row => Text(row, "marginCoin") == "USDT").ToArray();
    private static decimal Level(JsonElement book, string field) => Parse(book.GetProperty(field)[0][0].ToString()) ?? 0;
    /// <summary>
    /// Ids must be non-empty and all ASCII digits.
    /// </summary>
    private static bool ValidId(string? id) => id?.Length > 0 && id.All(char.IsAsciiDigit);
    private static void RequireSymbol(string symbol) { if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol))) throw new ArgumentException("Bitrue USDT 永续合约代码无效。", nameof(symbol)); }
    private static DateTimeOffset UnixTime(string text) => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(text, CultureInfo.InvariantCulture));
    private static JsonElement Field(JsonElement row, string field) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value : default;
    /// <summary>
    /// Missing fields and non-string, non-number values read as an empty string.
    /// </summary>
    private static string Text(JsonElement row, string field) => Field(row, field).ValueKind is JsonValueKind.String or JsonValueKind.Number ? Field(row, field).ToString() : "";
    private static decimal? Parse(string text) => decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    private static decimal? Number(JsonElement row, string field) => Parse(Text(row, field));
    /// <summary>
    /// Throws when a required numeric field is missing or unparsable.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) => Number(row, field) ?? throw new InvalidDataException($"Bitrue 响应缺少数值字段 {field}。");
    /// <summary>
    /// Value equality over every field lets SubmitClearAsync detect any change to the target
    /// position.
    /// </summary>
    private sealed record ClearHolding(long Id, int Margin, decimal Units, decimal Reserved, decimal Entry, int Leverage, bool Frozen, string UpdatedAt)
    {
        /// <summary>
        /// Describe drops reserved volume, leverage, freeze state and update time, and
        /// RecoverClearAsync compares holdings through that reduced form.
        /// </summary>
        internal ClosePositionBefore Describe() => new(Id, Margin, 0, Units, null, null, null, null, Entry, null);
    }
    /// <summary>
    /// RequestedAt is taken just before sending; ServerTime is the response Date header, or null
    /// when cached or absent.
    /// </summary>
    private sealed record Reply(JsonElement Root, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime);
}

/*
 * Trades perpetual futures over the exchange's v3 futures REST API. It reads contract rules,
 * quotes, fees, position mode and positions into a trading snapshot, sends market orders, and
 * reads fills and trade history. Every private request is signed by the agent key as EIP-712 typed
 * data through Nethereum, using a process-wide increasing nonce. ReadTradingSnapshotAsync must run
 * for a symbol before SubmitMarketAsync, because it caches the position mode and, in clear-only
 * mode, the holdings that close orders are checked against. In that mode each close is rechecked
 * live before sending, and is later proven by cross-checking the order, its trades and the
 * remaining position; any mismatch gives null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

namespace bianokxnew;

/// <summary>使用代理钱包签名的 Aster 交易适配器。</summary>
internal sealed class AsterTradingVenue :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    internal const string Name = "Aster";
    /// <summary>
    /// SendAsync builds every request address by appending the path, and the query for GET, to this
    /// base.
    /// </summary>
    internal const string BaseAddress = "https://fapi.asterdex.com";
    internal const string ExchangeInfoPath = "/fapi/v3/exchangeInfo";

    const string AccountPath = "/fapi/v3/account";
    /// <summary>
    /// Shared by every instance that is not given its own client. Redirects are refused, any
    /// compressed body is decompressed, and each request times out after ten seconds.
    /// </summary>
    static readonly HttpClient Client = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Last nonce issued across all instances. Only NextNonce advances it, through
    /// compare-and-swap.
    /// </summary>
    static long _lastNonce;

    readonly HttpClient _client;
    /// <summary>
    /// Signs every private request. _signer is this key's address and _user is the main wallet
    /// address; both go into each signed parameter string.
    /// </summary>
    readonly EthECKey _agent;
    readonly string _user;
    readonly string _signer;

    /// <summary>
    /// When set, the snapshot's first trading flag is forced false and closing in batches is
    /// allowed. Orders must then be reduce-only closes of snapshotted holdings, and a 400 on the
    /// order path is inspected for exchange codes before it is thrown.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Turns positionRisk rows into at most one holding per direction, keyed true for long. Every
    /// row must be for the symbol and match the mode. Hedge mode needs LONG or SHORT with a sign
    /// that does not contradict the side; one-way mode needs BOTH. Zero rows are skipped. Example:
    /// hedge rows LONG 0.5 and SHORT -0.3 give {true: 0.5, false: 0.3}. An unknown margin type, a
    /// repeated direction, or a second holding in one-way mode throws. A non-positive entry price
    /// is stored as null.
    /// </summary>
    static ClearPositions ParseClearPositions(JsonElement rows, string symbol, bool hedge)
    {
        Dictionary<bool, ClearHolding> holdings = [];
        foreach (JsonElement row in rows.EnumerateArray())
        {
            decimal amount = Amount(row, "positionAmt");
            string side = Text(row, "positionSide");
            bool ownershipMatches = Text(row, "symbol") == symbol;
            if (ownershipMatches)
            {
                bool hedgeOwnership = hedge && (side is "LONG" or "SHORT") &&
                    !(side == "LONG" && amount < 0m) && !(side == "SHORT" && amount > 0m);
                ownershipMatches = hedge switch { true => hedgeOwnership, false => side == "BOTH" };
            }
            if (!ownershipMatches)
            {
                throw new InvalidDataException("Aster 清仓持仓的归属或方向与持仓模式不符。");
            }
            if (amount == 0m)
            {
                continue;
            }
            bool long_ = amount > 0m;
            int margin = Text(row, "marginType") switch { "cross" or "crossed" => 1, "isolated" => 2, _ => 0 };
            decimal? entry = Number(row, "entryPrice");
            long? updated = TryMilliseconds(row, "updateTime", out long milliseconds) ? milliseconds : null;
            if (margin == 0 || !holdings.TryAdd(long_, new(Math.Abs(amount), margin, entry is > 0m ? entry : null, updated)) ||
                !hedge && holdings.Count > 1)
            {
                throw new InvalidDataException("Aster 清仓持仓的保证金范围或数量无效。");
            }
        }

        return new(hedge, holdings);
    }

    /// <summary>
    /// Fetches the position mode and the positions at the same time; both requests are signed.
    /// </summary>
    async Task<ClearPositions> ReadClearPositionsAsync(string symbol, CancellationToken token)
    {
        Task<JsonElement> mode = GetAsync("/fapi/v3/positionSide/dual", "", token, true);
        Task<JsonElement> positions = GetAsync("/fapi/v3/positionRisk", SymbolQuery(symbol), token, true);
        await Task.WhenAll(mode, positions);
        return ParseClearPositions(positions.Result, symbol, mode.Result.GetProperty("dualSidePosition").GetBoolean());
    }

    /// <summary>
    /// Answers only from the cached snapshot, without a network call. It throws unless clear-only
    /// mode is on and the snapshot is trading and holds that direction.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (AccountClearOnly && _ClearSnapshots.TryGetValue(symbol, out (ClearPositions Holdings,
            QuantityRule Quantities, bool Trading) snapshot) && snapshot.Trading &&
            snapshot.Holdings.Holdings.GetValueOrDefault(isLong) is { } target)
        {
            return target.Describe(snapshot.Holdings.Hedge);
        }

        throw new InvalidOperationException("Aster 尚未确认清仓目标。");
    }

    /// <summary>
    /// Checks in two stages. First the cached snapshot must hold the direction, must be trading,
    /// and must accept the unit count within the held units. Then a live re-read must show the same
    /// mode and an identical holding. Every failure raises ClearOrderNotSubmittedException, so the
    /// caller knows nothing was sent.
    /// </summary>
    async Task<(bool Hedge, ClearHolding Target)> CheckClearTargetAsync(
        string symbol, bool isLong, bool reduceOnly, decimal units, CancellationToken token)
    {
        if (!reduceOnly || !_ClearSnapshots.TryGetValue(symbol, out (ClearPositions Holdings,
            QuantityRule Quantities, bool Trading) snapshot) || !snapshot.Trading ||
            snapshot.Holdings.Holdings.GetValueOrDefault(isLong) is not { } target ||
            units > target.Units || !snapshot.Quantities.Accepts(units))
        {
            throw new ClearOrderNotSubmittedException("Aster 清仓仓位或数量无效，本笔未发单。", null);
        }

        ClearPositions current;
        try
        {
            current = await ReadClearPositionsAsync(symbol, token);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or InvalidDataException or JsonException or KeyNotFoundException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException("Aster 本笔未发单，无法复查仓位。" + exception.Message, null);
        }

        // Record equality compares units, margin, entry and update time. A change to any of them,
        // even a same-size position re-entered, stops the order.
        if (current.Hedge != snapshot.Holdings.Hedge || current.Holdings.GetValueOrDefault(isLong) != target)
        {
            throw new ClearOrderNotSubmittedException("Aster 持仓或持仓模式已变化，本笔未发单。", null);
        }

        return (current.Hedge, target);
    }

    /// <summary>
    /// Yields the exchange order id and the units still open, only when VerifyClearAsync proves the
    /// close attempt's outcome.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token) =>
        await VerifyClearAsync(attempt, isLong, token) is var (order, closed) ? (order.Id, closed) : null;

    async Task<FinalCloseOrder?> ReadFinalClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (await VerifyClearAsync(attempt, isLong, token) is not var (order, closed))
        {
            return null;
        }

        // Reports the filled units plus a flag that is true only for a partial close. Example: 2
        // held, 1.5 filled, so 0.5 remain and the flag is true; a full fill or a zero fill gives
        // false.
        return new(order.Filled, order.Filled > 0m && closed > 0m, false);
    }

    /// <summary>
    /// Proves a close attempt's final state, or returns null. It validates the attempt, finds the
    /// terminal order, checks that the order's trades add up, and then requires the live position
    /// to equal what that fill implies. Without a snapshot target, the attempt's own units are
    /// taken as the whole position, so only a full fill can pass.
    /// </summary>
    async Task<(ClearOrder Order, decimal RemainingUnits)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        ClosePositionBefore? target = attempt.PositionBeforeClose;
        decimal before = target?.Units ?? attempt.OrderUnits;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Submission time must be above 60000 ms and no more than five seconds ahead of now. A
        // known exchange id must be all digits, and any target must carry a known margin type and
        // mode.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !PerpetualPairConfiguration.Supports(new(Name, attempt.Symbol)) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.OrderUnits <= 0m || attempt.OrderUnits > before ||
            attempt.ExchangeOrderId is { } orderId && !IsOrderId(orderId) ||
            target is not null && (target.OpenType is not (1 or 2) || target.Mode is not (0 or 1)) ||
            attempt.SubmittedAtMilliseconds is not > 60000 || attempt.SubmittedAtMilliseconds > now + 5000)
        {
            return null;
        }

        // The order's update time may be at most a minute ahead. The position's last update must
        // not be later than the order's. The trade check must also succeed, and it returns the
        // latest trade time.
        if (await ReadTerminalClearAsync(attempt, isLong, now, token) is not { } order ||
            target is null && order.Filled != before || order.Updated > now + 60000 || target?.PositionUpdatedAtMilliseconds > order.Updated ||
            await VerifyClearTradeTimeAsync(attempt.Symbol, order, isLong, token) is not { } lastTrade)
        {
            return null;
        }

        // Example: 2 units before with 1.5 filled leaves 0.5 that the live position must show.
        decimal remaining = before - order.Filled;
        ClearPositions current = await ReadClearPositionsAsync(attempt.Symbol, token);
        if (current.Hedge != order.Hedge)
        {
            return null;
        }

        ClearHolding? actual = current.Holdings.GetValueOrDefault(isLong);
        if (remaining == 0m)
        {
            // A full close needs that direction gone. In one-way mode the whole book must be
            // empty, so a position that flipped to the other side fails.
            return actual is null && (order.Hedge || current.Holdings.Count == 0) ? (order, remaining) : null;
        }

        // A partial close must leave exactly the remaining units, the same margin, and the entry
        // when known. With nothing filled, the position's update time must be unchanged. With a
        // fill, the position must not have been updated before the last trade.
        return target is not null && actual is not null && actual.Units == remaining &&
            actual.Margin == target.OpenType && (target.EntryPrice is null || target.EntryPrice == actual.Entry) &&
            (order.Filled != 0m || target.PositionUpdatedAtMilliseconds == actual.Updated) &&
            !(order.Filled > 0m && actual.Updated is { } updated && updated < lastTrade)
            ? (order, remaining)
            : null;
    }

    /// <summary>
    /// Looks up the order first by exchange id, or by client id when no exchange id is known. If
    /// SendAsync returns an undefined element for that lookup, it searches allOrders within a
    /// minute either side of submission, capped at now. It takes matches by either id, collapsed by
    /// raw JSON. Take(2) means more than one distinct match counts as ambiguous and gives null.
    /// </summary>
    async Task<ClearOrder?> ReadTerminalClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, long now, CancellationToken token)
    {
        string query = SymbolQuery(attempt.Symbol), address = attempt.ExchangeOrderId is { } id ? "&orderId=" + id :
            "&origClientOrderId=" + attempt.ClientOrderId;
        if (await GetAsync("/fapi/v3/order", query + address, token, true) is { ValueKind: not JsonValueKind.Undefined } @new)
        {
            return ParseTerminal(@new, attempt, isLong);
        }

        // VerifyClearAsync has already required a submission time above 60000 ms, so the window
        // never starts before zero.
        long submitted = attempt.SubmittedAtMilliseconds ?? 0;
        JsonElement[] orders = [.. (await ReadHistoryWindowsAsync("/fapi/v3/allOrders", query,
            DateTimeOffset.FromUnixTimeMilliseconds(submitted - 60000),
            DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(submitted + 60000, now)), token))
            .Where(row => Text(row, "clientOrderId") == attempt.ClientOrderId ||
                attempt.ExchangeOrderId is { } orderId && Text(row, "orderId") == orderId).DistinctBy(row => row.GetRawText()).Take(2)];
        return orders.Length == 1 ? ParseTerminal(orders[0], attempt, isLong) : null;
    }

    /// <summary>
    /// Accepts only a terminal MARKET order that closes the given direction, matches the attempt's
    /// ids, symbol and units, and has a consistent fill. Hedge mode is inferred from a positionSide
    /// other than BOTH. One-way rows must carry reduceOnly true, and the mode must agree with any
    /// snapshot target. FILLED must be fully filled and REJECTED unfilled. Creation must fall
    /// within 60 s of submission and not after the update.
    /// </summary>
    static ClearOrder? ParseTerminal(JsonElement row, PerpetualOrderAttempt attempt, bool isLong)
    {
        string id = Text(row, "orderId"), status = Text(row, "status"), side = Text(row, "positionSide");
        bool hedge = side != "BOTH";
        if (!IsOrderId(id) || attempt.ExchangeOrderId is { } exchangeOrderId && id != exchangeOrderId ||
            Text(row, "clientOrderId") != attempt.ClientOrderId || Text(row, "symbol") != attempt.Symbol ||
            Text(row, "type") != "MARKET" || Text(row, "side") != (isLong ? "SELL" : "BUY") ||
            (hedge ? side != (isLong ? "LONG" : "SHORT") :
            !row.TryGetProperty("reduceOnly", out JsonElement reduceOnly) || reduceOnly.ValueKind != JsonValueKind.True) ||
            attempt.PositionBeforeClose is { } expectedTarget && expectedTarget.Mode != (hedge ? 1 : 0) ||
            status is not ("FILLED" or "CANCELED" or "EXPIRED" or "REJECTED") ||
            Number(row, "origQty") != attempt.OrderUnits || Number(row, "executedQty") is not { } filled ||
            filled < 0m || filled > attempt.OrderUnits || status == "FILLED" && filled != attempt.OrderUnits ||
            status == "REJECTED" && filled != 0m ||
            !TryMilliseconds(row, "time", out long created) || !TryMilliseconds(row, "updateTime", out long updated) ||
            updated < created || Math.Abs(created - (attempt.SubmittedAtMilliseconds ?? 0)) > 60000)
        {
            return null;
        }

        return new(id, hedge, filled, created, updated);
    }

    /// <summary>
    /// Reads trades from order creation to the later of its update time or now. Opposite-side
    /// trades in hedge mode are ignored. Any other in-scope trade not from this order, or outside
    /// the order's time span, makes the proof fail. Trade ids seen twice must agree exactly.
    /// Example: fills of 0.4 and 0.6 against 1.0 filled return the later trade's time. With no
    /// trades, which passes only when nothing filled, it returns the creation time.
    /// </summary>
    async Task<long?> VerifyClearTradeTimeAsync(
        string symbol, ClearOrder order, bool isLong, CancellationToken token)
    {
        string positionSide = order.Hedge ? isLong ? "LONG" : "SHORT" : "BOTH";
        List<JsonElement> trades = await ReadHistoryWindowsAsync("/fapi/v3/userTrades", SymbolQuery(symbol),
            DateTimeOffset.FromUnixTimeMilliseconds(order.Created), DateTimeOffset.FromUnixTimeMilliseconds(
            Math.Max(order.Updated, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())), token);
        Dictionary<string, (decimal Units, long Time)> fills = new(StringComparer.Ordinal);
        foreach (JsonElement row in trades)
        {
            if (Text(row, "symbol") != symbol)
            {
                return null;
            }

            string scoped = Text(row, "positionSide");
            if (order.Hedge && scoped == (isLong ? "SHORT" : "LONG"))
            {
                continue;
            }

            string id = Text(row, "id");
            if (scoped != positionSide || Text(row, "orderId") != order.Id ||
                Text(row, "side") != (isLong ? "SELL" : "BUY") || !IsOrderId(id) ||
                Number(row, "qty") is not { } tradeUnits || tradeUnits <= 0m ||
                !TryMilliseconds(row, "time", out long time) || time < order.Created || time > order.Updated)
            {
                return null;
            }

            (decimal Units, long Time) fill = (tradeUnits, time);
            if (!fills.TryAdd(id, fill) && fills[id] != fill)
            {
                return null;
            }
        }

        return fills.Values.Sum(static fill => fill.Units) == order.Filled ?
            fills.Values.Select(static fill => fill.Time).DefaultIfEmpty(order.Created).Max() : null;
    }

    /// <summary>
    /// Also used for trade ids: non-empty and ASCII digits only, so signs, spaces and decimals are
    /// rejected.
    /// </summary>
    static bool IsOrderId(string value) => value.Length != 0 && value.All(char.IsAsciiDigit);

    /// <summary>
    /// NumberStyles.None admits digits only; zero and missing fields fail.
    /// </summary>
    static bool TryMilliseconds(JsonElement row, string field, out long time) =>
        long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out time) && time > 0;

    /// <summary>
    /// The wallet address needs a 0x prefix and 40 hex digits. The key takes 64 hex digits with an
    /// optional prefix. Any key the signer library rejects becomes ArgumentException.
    /// </summary>
    internal AsterTradingVenue(string user, string agentKey, HttpClient? client = null)
    {
        if (!HasCredentialFormat(user, agentKey))
        {
            throw new ArgumentException("请填写 Aster 主钱包地址和代理钱包私钥。");
        }

        // Replaces whatever casing the prefix had with lowercase 0x and keeps the hex digits as
        // typed.
        _user = "0x" + user.Trim()[2..];
        try
        {
            string key = agentKey.Trim();
            if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                key = key[2..];
            }
            _agent = new EthECKey(key);
            _signer = _agent.GetPublicAddress();
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or FormatException)
        {
            throw new ArgumentException("Aster 代理钱包私钥无效。");
        }

        // Compared without regard to case, since hex addresses may differ only in letter case.
        if (_signer.Equals(_user, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Aster 需要与主钱包不同的代理钱包。");
        }

        _client = client ?? Client;
    }

    public string Exchange => Name;

    /// <summary>
    /// Checks format only; a key can pass here and still be refused by EthECKey in the constructor.
    /// </summary>
    internal static bool HasCredentialFormat(string user, string agentKey) =>
        IsHex(user.Trim(), 40, true) && IsHex(agentKey.Trim(), 64, false);

    /// <summary>
    /// Needs the exact digit count, the prefix when required, and at least one digit other than
    /// '0'.
    /// </summary>
    static bool IsHex(string value, int digits, bool requirePrefix)
    {
        bool prefixed = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        string hex = prefixed ? value[2..] : value;
        return (!requirePrefix || prefixed) && hex.Length == digits &&
            hex.All(char.IsAsciiHexDigit) && hex.Any(static c => c != '0');
    }

    /// <summary>
    /// Requires a perpetual contract on a coin underlying, quoted and margined in USDT.
    /// </summary>
    internal static bool IsUsdtPerpetual(JsonElement row) =>
        Text(row, "contractType") == "PERPETUAL" && Text(row, "underlyingType") == "COIN" &&
        Text(row, "quoteAsset") == "USDT" && Text(row, "marginAsset") == "USDT";

    /// <summary>
    /// Returns marginBalance of the USDT asset, or null when there is no USDT entry.
    /// SingleOrDefault throws if USDT appears more than once.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        JsonElement account = await GetAsync(AccountPath, "", token, true);
        return Number(account.GetProperty("assets").EnumerateArray()
            .SingleOrDefault(item => Text(item, "asset") == "USDT"), "marginBalance");
    }

    /// <summary>
    /// Builds display rows for one symbol or for every supported contract. Zero positions and
    /// unsupported contracts are skipped, while an unknown side or a repeated contract and
    /// direction throws.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        JsonElement rows = await GetAsync("/fapi/v3/positionRisk", symbol is null ? "" : SymbolQuery(symbol), token, true);
        Dictionary<(string Symbol, bool IsLong), VenueContractPosition> positions = [];
        foreach (JsonElement row in rows.EnumerateArray())
        {
            string contract = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract)) ||
                symbol is not null && symbol != contract)
            {
                continue;
            }

            decimal amount = Amount(row, "positionAmt");
            if (amount == 0m)
            {
                continue;
            }

            string side = Text(row, "positionSide");
            // BOTH is accepted with either sign; a hedge row's side must agree with its sign.
            if (side != "BOTH" && side != (amount > 0m ? "LONG" : "SHORT"))
            {
                throw new InvalidDataException("Aster 返回了无法识别的持仓方向。");
            }

            string? margin = Text(row, "marginType") switch
            {
                "cross" or "crossed" => "全仓",
                "isolated" => "逐仓",
                _ => null,
            };
            bool isLong = amount > 0m;
            VenueContractPosition position = new(contract, new VenuePositionDisplay(isLong, Math.Abs(amount), "币",
                Number(row, "entryPrice"), Number(row, "unRealizedProfit"), "USDT", margin));
            if (!positions.TryAdd((contract, isLong), position))
            {
                throw new InvalidDataException("Aster 返回了重复的持仓方向。");
            }
        }

        return positions.Values.ToArray();
    }

    /// <summary>
    /// Issues seven requests at once: contract info, book ticker and mark price unsigned, then fee,
    /// mode, positions and account signed. It checks that they describe the same USDT perpetual. It
    /// caches the mode for SubmitMarketAsync and, in clear-only mode, the holdings for close
    /// checks.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        string query = SymbolQuery(symbol);
        Task<JsonElement> exchange = GetAsync(ExchangeInfoPath, "", token);
        Task<JsonElement> book = GetAsync("/fapi/v3/ticker/bookTicker", query, token);
        Task<JsonElement> mark = GetAsync("/fapi/v3/premiumIndex", query, token);
        Task<JsonElement> fee = GetAsync("/fapi/v3/commissionRate", query, token, true);
        Task<JsonElement> mode = GetAsync("/fapi/v3/positionSide/dual", "", token, true);
        Task<JsonElement> positions = GetAsync("/fapi/v3/positionRisk", query, token, true);
        Task<JsonElement> account = GetAsync(AccountPath, "", token, true);
        await Task.WhenAll(exchange, book, mark, fee, mode, positions, account);

        // Single throws when the symbol is missing or listed twice.
        JsonElement contract = exchange.Result.GetProperty("symbols").EnumerateArray()
            .Single(row => Text(row, "symbol") == symbol);
        if (!IsUsdtPerpetual(contract) || Text(book.Result, "symbol") != symbol ||
            Text(mark.Result, "symbol") != symbol || Text(fee.Result, "symbol") != symbol)
        {
            throw new InvalidDataException("Aster 合约、报价或费率与所选品种不符。");
        }

        JsonElement[] filters = contract.GetProperty("filters").EnumerateArray().ToArray();
        // Exactly one filter of each type must exist, or Single throws.
        JsonElement lot = filters.Single(row => Text(row, "filterType") == "MARKET_LOT_SIZE");
        JsonElement notional = filters.Single(row => Text(row, "filterType") == "MIN_NOTIONAL");
        string baseAsset = Text(contract, "baseAsset");
        decimal step = Amount(lot, "stepSize");
        decimal minimum = Amount(lot, "minQty");
        decimal maximum = Amount(lot, "maxQty");
        decimal minNotional = Amount(notional, "notional");
        decimal takerFee = Amount(fee.Result, "takerCommissionRate");
        decimal markPrice = Amount(mark.Result, "markPrice");
        // Also rejects a contract whose base asset plus USDT does not spell the symbol.
        if (baseAsset + "USDT" != symbol || step <= 0m || minimum <= 0m || maximum < minimum ||
            minNotional < 0m || takerFee < 0m || markPrice <= 0m)
        {
            throw new InvalidDataException("Aster 合约数量规则、标记价或费率无效。");
        }

        bool hedge = mode.Result.GetProperty("dualSidePosition").GetBoolean();
        (decimal longUnits, decimal shortUnits) = ReadPositions(positions.Result, symbol, hedge);
        // Cached only after the positions agree with the mode, so SubmitMarketAsync never uses an
        // unchecked mode.
        _HedgeBySymbol[symbol] = hedge;
        bool trading = account.Result.GetProperty("canTrade").GetBoolean() && Text(contract, "status") == "TRADING";
        QuantityRule quantities = new(step, minimum, maximum);
        if (AccountClearOnly)
        {
            _ClearSnapshots[symbol] = (ParseClearPositions(positions.Result, symbol, hedge), quantities, trading);
        }

        // The contract size is fixed at 1, so quantities are in coin units.
        return new PerpetualTradingSnapshot(new PerpetualQuantityRule(baseAsset, 1m, quantities, minNotional),
            new PositionBook(Amount(book.Result, "bidPrice"), Amount(book.Result, "askPrice")), Timestamp(book.Result),
            takerFee, longUnits, shortUnits, markPrice, trading && !AccountClearOnly, trading)
        {
            AllowsCloseInBatches = AccountClearOnly,
        };
    }

    /// <summary>
    /// Reduces rows to long and short units. Every row must be for the symbol, match the mode, and
    /// use a side at most once. Hedge mode negates the SHORT amount. One-way mode splits the net
    /// amount, so -0.7 gives (0, 0.7).
    /// </summary>
    static (decimal Long, decimal Short) ReadPositions(JsonElement rows, string symbol, bool hedge)
    {
        Dictionary<string, decimal> amounts = new(StringComparer.Ordinal);
        foreach (JsonElement row in rows.EnumerateArray())
        {
            string side = Text(row, "positionSide");
            decimal amount = Amount(row, "positionAmt");
            bool matches = hedge
                ? side == "LONG" && amount >= 0m || side == "SHORT" && amount <= 0m
                : side == "BOTH";
            if (Text(row, "symbol") != symbol || !matches || !amounts.TryAdd(side, amount))
            {
                throw new InvalidDataException("Aster 持仓归属或方向与账户模式不符。");
            }
        }

        decimal net = amounts.GetValueOrDefault("BOTH");
        return hedge
            ? (amounts.GetValueOrDefault("LONG"), -amounts.GetValueOrDefault("SHORT"))
            : (Math.Max(0m, net), Math.Max(0m, -net));
    }

    /// <summary>
    /// Sends one market order and returns a receipt whose fills are read later. Normal mode needs
    /// the mode cached by the snapshot. Clear-only mode instead gets the mode from the live check
    /// in CheckClearTargetAsync.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        string query = SymbolQuery(symbol);
        bool knownMode = _HedgeBySymbol.TryGetValue(symbol, out bool hedge);
        if (orderUnits <= 0m || referencePrice <= 0m || !Guid.TryParseExact(clientOrderId, "N", out _) ||
            !AccountClearOnly && !knownMode)
        {
            throw new ArgumentException("Aster 市价委托参数无效或尚未确认持仓模式。");
        }

        string side = isBuy ? "BUY" : "SELL";
        // The direction being opened or closed: a buy that opens is long, and a sell that reduces
        // closes a long.
        bool isLong = isBuy != reduceOnly;
        ClearHolding? target = null;
        if (AccountClearOnly)
        {
            (hedge, target) = await CheckClearTargetAsync(symbol, isLong, reduceOnly, orderUnits, token);
        }

        string positionSide = hedge ? isLong ? "LONG" : "SHORT" : "BOTH";
        string fields = query + "&side=" + side + "&positionSide=" + positionSide + "&type=MARKET&quantity=" +
            QuantityRule.Format(orderUnits) + "&newClientOrderId=" + clientOrderId + "&nonceWindow=8000";
        // Only one-way orders get the reduce flag; in hedge mode the LONG or SHORT side already
        // fixes what is closed.
        if (!hedge && reduceOnly)
        {
            fields += "&reduceOnly=true";
        }

        // Stamped before sending. ParseTerminal later requires the order's creation time within 60
        // s of this.
        DateTimeOffset sent = DateTimeOffset.UtcNow;
        Stopwatch timer = Stopwatch.StartNew();
        JsonElement response = await SendAsync(HttpMethod.Post, "/fapi/v3/order", Sign(fields), token);
        string id = Text(response, "orderId");
        // An echo that differs from what was sent throws after the order may already exist; the
        // message asks for the fills to be checked.
        if (Text(response, "clientOrderId") != clientOrderId || Text(response, "symbol") != symbol ||
            Text(response, "side") != side || Text(response, "positionSide") != positionSide || !IsOrderId(id))
        {
            throw new InvalidDataException("Aster 返回的订单与送单信息不一致，需核对成交。");
        }

        // Snapshot of this close for ReadFinalClearAsync, which runs VerifyClearAsync against the
        // exchange id and the pre-close holding.
        PerpetualOrderAttempt attempt = new(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = id,
            PositionBeforeClose = target?.Describe(hedge),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds(),
        };
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", id, referencePrice,
            sent, timer.Elapsed, ct => ReadFillsAsync(symbol, query, id, side, positionSide, isLong, ct))
        {
            ReadFinalCloseOrder = target is null ? null : ct => ReadFinalClearAsync(attempt, isLong, ct),
            RequiresFinalCloseProof = target is not null,
        };
    }

    /// <summary>
    /// When no symbol is given, it first discovers traded contracts. Each contract's trades are
    /// read in windows, rows outside the range are dropped, and identical repeats collapse by trade
    /// id. Results come newest first. Cancellation ends the loop and the window reads early, so
    /// partial history is returned instead of an exception.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        string[] contracts = symbol is null ? await ReadHistorySymbolsAsync(from, to, token) : [symbol];
        Dictionary<(string Symbol, string TradeId), TradeFill> fills = [];
        foreach (string contract in contracts)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }

            foreach (JsonElement row in await ReadHistoryWindowsAsync(
                "/fapi/v3/userTrades", SymbolQuery(contract), from, to, token, true))
            {
                if (Text(row, "symbol") != contract)
                {
                    throw new InvalidDataException("Aster 返回了其他合约的成交。");
                }

                DateTimeOffset time = Timestamp(row);
                if (time < from || time > to)
                {
                    continue;
                }

                string position = Text(row, "positionSide") switch
                {
                    "LONG" => "多仓",
                    "SHORT" => "空仓",
                    "BOTH" => "单向",
                    _ => "未确认",
                };
                TradeFill fill = CreateFill(row, contract, position);
                (string Symbol, string TradeId) key = (contract, fill.TradeId);
                if (fills.TryGetValue(key, out TradeFill? existing) && existing != fill)
                {
                    // The same trade id returned with different contents throws instead of picking
                    // one.
                    throw new InvalidDataException("Aster 返回了冲突的分笔成交。");
                }
                fills[key] = fill;
            }
        }

        return fills.Values.OrderByDescending(static fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Candidates are symbols with executed quantity in historical or open orders, plus symbols of
    /// income rows that carry a trade id. They are filtered to supported contracts, deduplicated
    /// and sorted.
    /// </summary>
    async Task<string[]> ReadHistorySymbolsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        Task<List<JsonElement>> orders = ReadHistoryWindowsAsync("/fapi/v3/allOrders", "", from, to, token);
        Task<JsonElement> open = GetAsync("/fapi/v3/openOrders", "", token, true);
        Task<HashSet<string>> income = ReadIncomeSymbolsAsync(from, to, token);
        await Task.WhenAll(orders, open, income);
        return orders.Result.Concat(open.Result.EnumerateArray())
            .Where(row => Number(row, "executedQty") > 0m)
            .Select(row => Text(row, "symbol"))
            .Concat(income.Result)
            .Where(contract => PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, contract)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Pages through income from page 1 and collects symbols of rows tied to a trade. Each response
    /// must echo the requested page, and no page may repeat a first-and-last row pair already seen.
    /// It stops when hasMore is false. An empty page that still claims more throws. Pages are 250
    /// ms apart.
    /// </summary>
    async Task<HashSet<string>> ReadIncomeSymbolsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        HashSet<string> symbols = new(StringComparer.Ordinal);
        string query = HistoryRange(from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds());
        HashSet<(string First, string Last)> pages = [];
        for (int page = 1; ; page++)
        {
            string number = page.ToString(CultureInfo.InvariantCulture);
            JsonElement response = await GetAsync("/fapi/v3/incomePage", query + "&page=" + number, token, true);
            JsonElement rows = response.GetProperty("rows");
            int count = rows.GetArrayLength();
            if (Text(response, "page") != number ||
                count > 0 && !pages.Add((rows[0].GetRawText(), rows[count - 1].GetRawText())))
            {
                throw new InvalidDataException("Aster 重复返回资金流水分页。");
            }

            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (Text(row, "tradeId").Length != 0)
                {
                    symbols.Add(Text(row, "symbol"));
                }
            }

            if (!response.GetProperty("hasMore").GetBoolean())
            {
                return symbols;
            }

            if (count == 0)
            {
                throw new InvalidDataException("Aster 未返回完整的资金流水。");
            }

            await Task.Delay(TimeSpan.FromMilliseconds(250), token);
        }
    }

    /// <summary>
    /// Splits the range into inclusive seven-day windows. A window returning the full 1000 rows may
    /// be cut short, so it is halved recursively until each half returns fewer. Example: 0..999
    /// with 1000 rows becomes 0..499 and 500..999. A single millisecond that still returns 1000
    /// rows throws. With retainOnCancellation, cancellation returns the rows already gathered.
    /// </summary>
    async Task<List<JsonElement>> ReadHistoryWindowsAsync(string path, string scope, DateTimeOffset from,
        DateTimeOffset to, CancellationToken token, bool retainOnCancellation = false)
    {
        List<JsonElement> result = [];
        long end = to.ToUnixTimeMilliseconds();
        long windowStart = from.ToUnixTimeMilliseconds();
        while (windowStart <= end)
        {
            // 604,800,000 ms is seven days. Example: from 0 to 1,000,000,000 reads 0..604,799,999,
            // then 604,800,000..1,000,000,000.
            long windowStop = Math.Min(windowStart + 604_800_000 - 1, end);
            try
            {
                await ReadWindowAsync(windowStart, windowStop);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            windowStart = windowStop + 1;
        }

        return result;

        async Task ReadWindowAsync(long start, long stop)
        {
            JsonElement rows = await GetAsync(path,
                (scope.Length == 0 ? "" : scope + "&") + HistoryRange(start, stop), token, true);
            if (rows.GetArrayLength() < 1000)
            {
                result.AddRange(rows.EnumerateArray());
                return;
            }

            if (start == stop)
            {
                throw new InvalidDataException("Aster 单毫秒记录数达到接口上限，无法查全所选范围。");
            }

            long middle = start + (stop - start) / 2;
            await ReadWindowAsync(start, middle);
            await ReadWindowAsync(middle + 1, stop);
        }
    }

    /// <summary>
    /// The limit of 1000 is the same count ReadWindowAsync treats as possibly cut short.
    /// </summary>
    static string HistoryRange(long from, long to) =>
        FormattableString.Invariant($"startTime={from}&endTime={to}&limit=1000");

    /// <summary>
    /// Needs an id, an order id, a side, and positive price and quantity. Commission and realized
    /// PnL stay optional and become null when absent.
    /// </summary>
    TradeFill CreateFill(JsonElement row, string symbol, string position)
    {
        string id = Text(row, "id"), orderId = Text(row, "orderId"), side = Text(row, "side");
        decimal price = Amount(row, "price"), units = Amount(row, "qty");
        if (id.Length == 0 || orderId.Length == 0 || side is not ("BUY" or "SELL") || price <= 0m || units <= 0m)
        {
            throw new InvalidDataException("Aster 返回了无法识别的分笔成交。");
        }

        return new TradeFill(Timestamp(row), Exchange, symbol, side == "BUY" ? "买" : "卖", position, price, units, "币",
            Number(row, "commission"), Text(row, "commissionAsset"), Number(row, "realizedPnl"), orderId, id);
    }

    /// <summary>
    /// Reads one order's trades in a single request of up to 1000 rows. Every row must match the
    /// order's id, symbol, side and position side, and repeated trade ids must agree.
    /// </summary>
    async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string query, string id, string side,
        string positionSide, bool isLong, CancellationToken token)
    {
        JsonElement rows = await GetAsync("/fapi/v3/userTrades", query + "&orderId=" + id + "&limit=1000", token, true);
        Dictionary<string, TradeFill> fills = new(StringComparer.Ordinal);
        foreach (JsonElement row in rows.EnumerateArray())
        {
            if (Text(row, "orderId") != id || Text(row, "symbol") != symbol || Text(row, "side") != side ||
                Text(row, "positionSide") != positionSide)
            {
                throw new InvalidDataException("Aster 分笔成交与委托不符。");
            }

            TradeFill fill = CreateFill(row, symbol, isLong ? "多仓" : "空仓");
            if (fills.TryGetValue(fill.TradeId, out TradeFill? existing) && fill != existing)
            {
                throw new InvalidDataException("Aster 返回了冲突的成交数据。");
            }
            fills[fill.TradeId] = fill;
        }

        return fills.Values.ToArray();
    }

    /// <summary>
    /// Signed calls get the user, signer, nonce and signature appended by Sign.
    /// </summary>
    Task<JsonElement> GetAsync(string path, string query, CancellationToken token, bool signed = false) =>
        SendAsync(HttpMethod.Get, path, signed ? Sign(query) : query, token);

    /// <summary>
    /// Appends user, signer and a fresh nonce, then signs the whole string as the message of
    /// EIP-712 typed data. The returned query is that exact string plus the signature, so nothing
    /// may be reordered or re-encoded after signing. Fields must already be in final form-encoded
    /// form.
    /// </summary>
    string Sign(string fields)
    {
        string nonce = NextNonce().ToString(CultureInfo.InvariantCulture);
        string parameters = (fields.Length == 0 ? "" : fields + "&") + "user=" + Uri.EscapeDataString(_user) +
            "&signer=" + Uri.EscapeDataString(_signer) + "&nonce=" + nonce;
        string signature = new Eip712TypedDataSigner().SignTypedDataV4(TypedData(parameters), _agent);
        return parameters + "&signature=" + Uri.EscapeDataString(
            signature.StartsWith("0x", StringComparison.Ordinal) ? signature : "0x" + signature);
    }

    /// <summary>
    /// Serializing the parameters as a JSON string escapes quotes and backslashes, so they cannot
    /// break the typed-data document.
    /// </summary>
    static string TypedData(string parameters) =>
        "{\"types\":{\"EIP712Domain\":[{\"name\":\"name\",\"type\":\"string\"},{\"name\":\"version\",\"type\":\"string\"},\r\n" +
        "  {\"name\":\"chainId\",\"type\":\"uint256\"},{\"name\":\"verifyingContract\",\"type\":\"address\"}],\r\n" +
        "  \"Message\":[{\"name\":\"msg\",\"type\":\"string\"}]},\"primaryType\":\"Message\",\r\n" +
        "  \"domain\":{\"name\":\"AsterSignTransaction\",\"version\":\"1\",\"chainId\":1666,\r\n" +
        "  \"verifyingContract\":\"0x0000000000000000000000000000000000000000\"},\r\n" +
        "  \"message\":{\"msg\":" + JsonSerializer.Serialize(parameters) + "}\r\n}";

    /// <summary>
    /// Microseconds since the Unix epoch, since a tick is 100 ns. The result is strictly increasing
    /// across threads. If the previous nonce is 1,000 and the clock also reads 1,000, the result is
    /// 1,001.
    /// </summary>
    static long NextNonce()
    {
        long now = (DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks) / 10;
        long previous, next;
        do
        {
            previous = Interlocked.Read(ref _lastNonce);
            next = Math.Max(now, previous + 1);
        }
        while (Interlocked.CompareExchange(ref _lastNonce, next, previous) != previous);
        return next;
    }

    /// <summary>
    /// GET sends parameters in the query and POST as a form body. Most non-success statuses throw
    /// at once. A 400 on the order path in clear-only mode is parsed first. Code -2013 on a GET
    /// returns an undefined element, which ReadTerminalClearAsync treats as not found. Code -2022
    /// on a POST raises the not-submitted exception. Any other 400 is thrown afterwards.
    /// </summary>
    async Task<JsonElement> SendAsync(HttpMethod method, string path, string parameters, CancellationToken token)
    {
        string address = BaseAddress + path;
        if (method == HttpMethod.Get && parameters.Length > 0)
        {
            address += "?" + parameters;
        }

        using HttpRequestMessage request = new(method, address);
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        if (method == HttpMethod.Post)
        {
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(parameters));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }

        using HttpResponseMessage response = await _client.SendAsync(request, token);
        bool accountClearOrder = AccountClearOnly && path == "/fapi/v3/order";
        if (!accountClearOrder || response.StatusCode != HttpStatusCode.BadRequest)
        {
            response.EnsureSuccessStatusCode();
        }

        byte[] body = await response.Content.ReadAsByteArrayAsync(token);
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement root = document.RootElement;
        if (accountClearOrder && method == HttpMethod.Get && Text(root, "code") == "-2013")
        {
            return default;
        }

        if (accountClearOrder && method == HttpMethod.Post && Text(root, "code") == "-2022")
        {
            throw new ClearOrderNotSubmittedException("Aster 拒绝本笔平仓，交易所未接受只减仓委托。", null);
        }

        response.EnsureSuccessStatusCode();
        // A successful status whose body is an object with a code field is still treated as a
        // failure.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out _))
        {
            throw new InvalidDataException($"Aster {path} 返回错误码 {Text(root, "code")}。");
        }

        // Cloned because the JsonDocument is disposed when this method returns.
        return root.Clone();
    }

    /// <summary>
    /// Every query built here also checks the symbol against the supported pairs, so unsupported
    /// contracts never reach the exchange.
    /// </summary>
    static string SymbolQuery(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
        {
            throw new ArgumentException("Aster 合约代码无效。", nameof(symbol));
        }

        return "symbol=" + symbol;
    }

    /// <summary>
    /// Strings and numbers come back as their raw text, which keeps full decimal precision. Missing
    /// fields, other kinds and non-object rows give an empty string.
    /// </summary>
    static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out JsonElement value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";

    /// <summary>
    /// Float style accepts a sign, a decimal point and an exponent; an empty or non-numeric field
    /// gives null.
    /// </summary>
    static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;

    static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException("Aster 缺少 " + field + "。");

    /// <summary>
    /// Throws when time is missing or not plain digits, since long.Parse rejects empty text.
    /// </summary>
    static DateTimeOffset Timestamp(JsonElement row) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            long.Parse(Text(row, "time"), NumberStyles.None, CultureInfo.InvariantCulture));

    /// <summary>
    /// A live holding. CheckClearTargetAsync relies on its record equality. Describe feeds
    /// VerifyClearAsync, which compares the result's OpenType with Margin and its Mode with 1 for
    /// hedge and 0 for one-way.
    /// </summary>
    sealed record ClearHolding(decimal Units, int Margin, decimal? Entry, long? Updated)
    {
        internal ClosePositionBefore Describe(bool hedge) => new(0, Margin, hedge ? 1 : 0, Units,
            (long?)null, null, Updated, null, Entry, null);
    };

    /// <summary>
    /// Holdings keyed true for long and false for short; an absent key means no position in that
    /// direction.
    /// </summary>
    sealed record ClearPositions(bool Hedge, Dictionary<bool, ClearHolding> Holdings);

    /// <summary>
    /// Times are exchange milliseconds; Filled is the executed quantity checked against trades and
    /// the position.
    /// </summary>
    sealed record ClearOrder(string Id, bool Hedge, decimal Filled, long Created, long Updated);

    /// <summary>
    /// Written by ReadTradingSnapshotAsync only in clear-only mode. DescribeClosePosition and
    /// CheckClearTargetAsync read it, and a later snapshot replaces the entry for its symbol.
    /// </summary>
    readonly ConcurrentDictionary<string, (ClearPositions Holdings, QuantityRule Quantities, bool Trading)> _ClearSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Position mode per symbol, set only after ReadTradingSnapshotAsync has parsed the positions
    /// consistently.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> _HedgeBySymbol = new(StringComparer.Ordinal);
}

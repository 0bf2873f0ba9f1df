/*
 * Connects the trading program to Backpack's USDC perpetual markets over signed HTTP: it reads
 * equity, positions, order-book snapshots and fill history, and it submits immediate-or-cancel
 * orders. ReadTradingSnapshotAsync must run first for a symbol, because it caches a Market record
 * that Current rejects once that record is older than five seconds, and both preflight and
 * submission read that cache. In account-clear mode the snapshot also records the confirmed net
 * position as a clear target. SubmitClearAsync sends a reduce-only market order only when a fresh
 * position read still equals that target, and RecoverClearAsync later reconciles an interrupted
 * clear from order and fill history. Every request goes through ReadAsync, which builds the query
 * string or JSON body and, when an instruction is given, signs a canonical string with the Ed25519
 * key.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace bianokxnew;

internal sealed class BackpackTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue,
    IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    /// <summary>
    /// Order history endpoint. Because it sits under the history prefix, ReadAsync paces these
    /// reads in clear mode.
    /// </summary>
    private const string OrdersHistoryPath = "/wapi/v1/history/orders";
    /// <summary>
    /// The gate and the timestamp below are static, so in clear mode history reads from every
    /// instance in the process share one spacing of at least 2,050 ms.
    /// </summary>
    private static readonly SemaphoreSlim ClearHistoryGate = new(1);
    /// <summary>
    /// Stopwatch timestamp of the last paced history request. Zero means no request has been paced
    /// yet, so the first one does not wait.
    /// </summary>
    private static long _lastClearHistoryRequest;

    internal const string Name = "Backpack";
    internal const string Host = "https://api.backpack.exchange";
    internal const string Api = $"{Host}/api/v1";
    /// <summary>
    /// Marks a USDC perpetual symbol. Stripping it gives the base asset, for example
    /// "SOL_USDC_PERP" becomes "SOL".
    /// </summary>
    internal const string Suffix = "_USDC_PERP";
    internal const string QuoteAsset = "USDC";
    /// <summary>
    /// Fractional price allowance used by PriceBound: a buy bound sits 0.5% above the reference and
    /// a sell bound 0.5% below it, before tick rounding.
    /// </summary>
    private static readonly decimal Buffer = 0.005M;
    /// <summary>
    /// Shared by every instance unless a transport is injected. Redirects are not followed and each
    /// request times out after eight seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All
    })
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Signing key built from the Base64 seed. LoadKey has already checked that it matches the
    /// public key.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key;
    /// <summary>
    /// Sent unchanged as the X-API-Key header on every signed request.
    /// </summary>
    private readonly string _publicKey;
    private readonly HttpClient _transport;
    /// <summary>
    /// Latest validated snapshot per symbol. ReadTradingSnapshotAsync writes it and Current reads
    /// it, subject to the five-second freshness limit.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, snapshots record clear targets, submissions go to SubmitClearAsync as reduce-only
    /// market orders, opening is reported as unavailable, and history reads are paced.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Net holding confirmed by the latest clear-mode snapshot per symbol. Each snapshot removes
    /// the entry first, so a flat or failed snapshot leaves no target to trade against.
    /// </summary>
    private readonly Dictionary<string, ClearHolding> _clearTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Holding that was current when a clear order was last sent or recovered. Later snapshots
    /// refuse to continue if the position id, entry price or side has changed since then.
    /// </summary>
    private readonly Dictionary<string, ClearHolding> _submittedClearTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// LoadKey throws ArgumentException when the seed is malformed or does not produce the given
    /// public key, so no instance exists with a mismatched pair.
    /// </summary>
    internal BackpackTradingVenue(string publicKey, string seed, HttpClient? transport = null)
    {
        _key = LoadKey(publicKey, seed);
        _publicKey = publicKey;
        _transport = transport ?? Client;
    }

    public string Exchange => Name;

    /// <summary>
    /// GetInt32 excludes its upper bound, so the id ranges from 1 to int.MaxValue - 1. It is
    /// therefore never zero and always passes the uint parse in SubmitMarketAsync.
    /// </summary>
    public string NewClientOrderId()
    {
        return RandomNumberGenerator.GetInt32(1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns LoadKey's ArgumentException into false. Any other exception still propagates.
    /// </summary>
    internal static bool ValidCredentials(string key, string seed)
    {
        try
        {
            LoadKey(key, seed);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The secret must be the canonical Base64 text of exactly 32 bytes: 44 characters that decode
    /// to 32 bytes and re-encode to the same text, which rejects any other spelling of the same
    /// bytes. The public key derived from the seed must then Base64-equal apiKey.
    /// </summary>
    private static Ed25519PrivateKeyParameters LoadKey(string apiKey, string secret)
    {
        Span<byte> raw = stackalloc byte[32];
        try
        {
            if (secret.Length != 44 || !Convert.TryFromBase64String(secret, raw, out var written)
                || written != raw.Length
                || Convert.ToBase64String(raw) != secret)
                throw new ArgumentException("Backpack API 私钥必须是 Base64 编码的 32 字节种子。");
            var key = new Ed25519PrivateKeyParameters(raw);
            if (Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()) != apiKey)
                throw new ArgumentException("Backpack API 公钥和私钥不匹配。");
            return key;
        }
        finally
        {
            // Runs whether or not validation throws, so the raw seed bytes are cleared from the
            // stack in both cases.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Requires a non-empty prefix made only of uppercase ASCII letters and digits. For example,
    /// "BTC_USDC_PERP" passes, "btc_USDC_PERP" fails, and "_USDC_PERP" fails the length check.
    /// </summary>
    internal static bool IsSymbol(string symbol) =>
        symbol.Length > Suffix.Length
        && symbol.EndsWith(Suffix, StringComparison.Ordinal)
        && symbol[..^Suffix.Length].All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));

    /// <summary>
    /// A market row qualifies only when its symbol equals baseSymbol plus the suffix, its type is
    /// PERP, its quote is USDC, and rwaMarketType is present and JSON null. An absent rwaMarketType
    /// gives Undefined and is excluded.
    /// </summary>
    internal static bool IsCryptoPerpetual(JsonElement row) =>
        Text(row, "symbol") is var symbol && symbol.Length > Suffix.Length && Text(row, "baseSymbol") + Suffix == symbol
        && Text(row, "marketType") == "PERP" && Text(row, "quoteSymbol") == QuoteAsset
        && Field(row, "rwaMarketType").ValueKind == JsonValueKind.Null;

    /// <summary>
    /// Collateral and the quote conversion are fetched concurrently. The method returns null
    /// instead of a converted value when the conversion is not fresh at the current time.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var account = ReadAsync("/api/v1/capital/collateral", token, "collateralQuery");
        var conversion = PerpetualQuoteConversion.ReadAsync(QuoteAsset, token);
        await Task.WhenAll(account, conversion);
        return conversion.Result.IsFresh(DateTimeOffset.UtcNow)
            ? conversion.Result.ToUsdt(Amount(account.Result.Data, "netEquity"))
            : null;
    }

    /// <summary>
    /// Lists nonzero net positions in crypto perpetuals, optionally for one symbol. The markets
    /// list is fetched only when at least one position row matches, so a flat account costs one
    /// request.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        if (symbol != null) RequireSymbol(symbol);
        var response = await ReadAsync("/api/v1/position", token, "positionQuery",
            new SortedDictionary<string, object?> { ["marketType"] = "PERP" });
        var rows = response.Data.EnumerateArray()
            .Where(row => IsSymbol(Text(row, "symbol")) && (symbol == null || Text(row, "symbol") == symbol))
            .ToArray();
        if (rows.Length == 0) return [];
        var markets = await ReadAsync("/api/v1/markets", token);
        var crypto = markets.Data.EnumerateArray().Where(IsCryptoPerpetual).Select(row => Text(row, "symbol"))
            .ToHashSet(StringComparer.Ordinal);
        var displays = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var market = Text(row, "symbol");
            var net = Amount(row, "netQuantity");
            // Skips markets that are not classified as crypto perpetuals, as well as zero nets.
            if (!crypto.Contains(market) || net == 0) continue;
            // The sign of net gives the side and its absolute value the size in coin units. A
            // second row for the same market is treated as a malformed response.
            if (!displays.TryAdd(market, new VenueContractPosition(market, new(net > 0, Math.Abs(net), "币",
                    OptionalAmount(row, "entryPrice"), OptionalAmount(row, "pnlUnrealized"), QuoteAsset))))
                throw new InvalidDataException("Backpack 返回多条同合约净持仓。");
        }
        return displays.Values.ToArray();
    }

    /// <summary>
    /// Runs four requests concurrently, validates the market rules, the quote and the account flags
    /// together, and caches the result for Current before returning the snapshot.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol,
        CancellationToken token)
    {
        RequireSymbol(symbol);
        var markets = ReadAsync("/api/v1/markets", token);
        var book = ReadAsync($"/api/v1/depth?symbol={symbol}", token);
        var account = ReadAsync("/api/v1/account", token, "accountQuery");
        var position = ReadAsync("/api/v1/position", token, "positionQuery",
            new SortedDictionary<string, object?> { ["marketType"] = "PERP" });
        await Task.WhenAll(markets, book, account, position);

        // Single throws if the symbol is absent from the market list or listed more than once.
        var row = markets.Result.Data.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        if (!IsCryptoPerpetual(row)) throw new InvalidDataException("Backpack 合约不属于 USDC 加密永续。");
        var filters = row.GetProperty("filters");
        var quantityFilter = filters.GetProperty("quantity");
        var priceFilter = filters.GetProperty("price");
        var step = Amount(quantityFilter, "stepSize");
        var min = Amount(quantityFilter, "minQuantity");
        // Absent optional bounds widen the range: no maximum quantity or price, and a zero minimum
        // price and notional.
        var max = OptionalAmount(quantityFilter, "maxQuantity") ?? decimal.MaxValue;
        var tick = Amount(priceFilter, "tickSize");
        var minPrice = OptionalAmount(priceFilter, "minPrice") ?? 0;
        var maxPrice = OptionalAmount(priceFilter, "maxPrice") ?? decimal.MaxValue;
        var minNotional = OptionalAmount(quantityFilter, "minNotional") ?? 0;
        var quantity = new PerpetualQuantityRule(symbol[..^Suffix.Length], 1, new QuantityRule(step, min, max),
            minNotional);

        var state = account.Result.Data;
        var fee = Amount(state, "futuresTakerFee");
        var liquidating = Field(state, "liquidating").ValueKind;
        var quote = book.Result;
        // Uses the first level of each side and the first element of that level as its price. An
        // empty side throws from the array indexer.
        var bids = quote.Data.GetProperty("bids")[0];
        var asks = quote.Data.GetProperty("asks")[0];
        var bid = Number(bids[0]);
        var ask = Number(asks[0]);
        // Any failed check rejects the whole snapshot. A response with a positive Age header was
        // served from a cache and is refused, a missing Date header is refused, and the depth
        // timestamp must be a positive plain integer.
        if (!quantity.IsValid || tick <= 0 || minPrice < 0 || maxPrice < minPrice || fee < 0 || fee >= 1
            || liquidating is not (JsonValueKind.True or JsonValueKind.False) || bid <= 0 || ask < bid
            || quote.ServerTime == null || quote.Age > TimeSpan.Zero
            || !long.TryParse(Text(quote.Data, "timestamp"), NumberStyles.None, CultureInfo.InvariantCulture,
                out var routeTime) || routeTime <= 0)
            throw new InvalidDataException("Backpack 的盘口、费用或交易规则无效。");
        // The depth timestamp is divided by 1,000 before being read as milliseconds; for example,
        // 1_700_000_000_123_456 becomes 1_700_000_000_123. The server Date and the request start
        // go with it to MarketObservation.LocalTime.
        var observed = MarketObservation.LocalTime(DateTimeOffset.FromUnixTimeMilliseconds(routeTime / 1_000),
            quote.ServerTime.Value, quote.StartedAt);

        var positionRows = position.Result.Data.EnumerateArray().Where(row => Text(row, "symbol") == symbol)
            .ToArray();
        // More than one row for the symbol is treated as malformed. No row means flat.
        if (positionRows.Length > 1) throw new InvalidDataException("Backpack 返回多条同合约净持仓。");
        var net = positionRows.Length == 0 ? 0 : Amount(positionRows[0], "netQuantity");
        // Trading is allowed only while the book state is Open and the account is explicitly not
        // liquidating.
        var trade = Text(row, "orderBookState") == "Open" && liquidating == JsonValueKind.False;
        var market = new Market(quantity, tick, minPrice, maxPrice, bid, ask, net, observed, trade);
        // In clear mode the cached market may have its quantity range narrowed or Trade switched
        // off.
        if (AccountClearOnly) market = await ConfigureClearMarketAsync(symbol, market, positionRows, token);
        _markets[symbol] = market;
        // The signed net is split into long and short sizes; for example, -3 gives 0 and 3. The
        // first flag is forced false in clear mode, while the second carries market.Trade after
        // any clear adjustments.
        return new PerpetualTradingSnapshot(market.Quantity, new PositionBook(bid, ask), observed, fee,
            Math.Max(0, net), Math.Max(0, -net),
            null, !AccountClearOnly && trade, market.Trade)
        {
            QuoteAsset = QuoteAsset,
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Records the snapshot's holding as the clear target, checks it against any holding already
    /// ordered against, then bounds the tradable size by the venue rules, the reduce-only engine
    /// limit and minimum notional.
    /// </summary>
    private async Task<Market> ConfigureClearMarketAsync(string symbol, Market market,
        JsonElement[] positions, CancellationToken token)
    {
        _clearTargets.Remove(symbol);
        // A flat position leaves no target, so DescribeClosePosition and SubmitClearAsync will
        // refuse this symbol.
        if (market.Position == 0) return market;
        var target = ParseClearHolding(positions, symbol)
            ?? throw new InvalidDataException("Backpack 未返回可核对的净持仓。");
        // Size is not compared because partial fills shrink it, but the position id, entry price
        // and side must match the holding that the last order was sent against.
        if (_submittedClearTargets.TryGetValue(symbol, out var submitted)
            && !SameHolding(submitted, target))
            throw new InvalidDataException("Backpack 目标持仓已变化。");
        _clearTargets[symbol] = target;
        if (!market.Trade) return market;
        // True for a short position, which is closed by buying: it selects the ask as reference,
        // the upper price bound, and the Bid side for the limit query.
        var sell = market.Position < 0;
        var reference = sell ? market.Ask : market.Bid;
        var bound = PriceBound(reference, market.Tick, sell);
        if (bound <= 0 || bound < market.MinPrice || bound > market.MaxPrice)
            return market with { Trade = false };
        var rule = market.Quantity.OrderUnits;
        // The engine's reduce-only maximum at the bound price caps the rule maximum.
        var engineLimit = await ReadOrderMaximumAsync(symbol, sell ? "Bid" : "Ask", bound, true, token);
        var maximum = Math.Min(rule.Maximum, engineLimit);
        // Raises the minimum so that notional at the lower of reference and bound meets the venue
        // minimum. For example, a minimum notional of 5 at price 100 needs 0.05 units.
        var minimum = Math.Max(rule.Minimum, market.Quantity.MinimumNotional / Math.Min(reference, bound));
        // Trading is disabled when the maximum cannot reach the minimum rounded up to a step; for
        // example, a step of 0.01 rounds a minimum of 0.047 up to 0.05.
        return maximum < QuantityRule.RoundUp(minimum, rule.Step) ? market with { Trade = false }
            : market with { Quantity = market.Quantity with { OrderUnits = rule with
                { Minimum = minimum, Maximum = maximum } } };
    }

    /// <summary>
    /// Returns null when the symbol has no row or its net is zero, throws when several rows match,
    /// and throws when the row lacks a position id or a positive entry price.
    /// </summary>
    private static ClearHolding? ParseClearHolding(IEnumerable<JsonElement> positions, string symbol)
    {
        var row = positions.SingleOrDefault(row => Text(row, "symbol") == symbol);
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        var units = Amount(row, "netQuantity");
        if (units == 0) return null;
        var id = Text(row, "positionId");
        var entry = OptionalAmount(row, "entryPrice");
        return id.Length == 0 || entry is not > 0
            ? throw new InvalidDataException("Backpack 未返回可核对的持仓编号或开仓价。")
            : new ClearHolding(id, units, entry.Value);
    }

    /// <summary>
    /// Fresh position read that uses the same parsing as the snapshot, so its result can be
    /// compared with a stored target.
    /// </summary>
    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token)
    {
        var response = await ReadAsync("/api/v1/position", token, "positionQuery",
            new SortedDictionary<string, object?> { ["marketType"] = "PERP" });
        return ParseClearHolding(response.Data.EnumerateArray(), symbol);
    }

    /// <summary>
    /// Ignores size and compares only identity, entry price and direction.
    /// </summary>
    private static bool SameHolding(ClearHolding previous, ClearHolding current) =>
        previous.Id == current.Id && previous.Entry == current.Entry
        && Math.Sign(previous.Units) == Math.Sign(current.Units);

    /// <summary>
    /// Asks the account for its maximum order quantity at the given price. The reply must echo
    /// symbol, side, numeric price and the reduceOnly flag and give a non-negative maximum,
    /// otherwise the method throws.
    /// </summary>
    private async Task<decimal> ReadOrderMaximumAsync(string symbol, string side, decimal price,
        bool reduceOnly, CancellationToken token)
    {
        var data = (await ReadAsync("/api/v1/account/limits/order", token, "maxOrderQuantity",
            new SortedDictionary<string, object?>
            {
                ["symbol"] = symbol,
                ["side"] = side,
                ["price"] = QuantityRule.Format(price),
                ["reduceOnly"] = reduceOnly,
                ["autoBorrow"] = false,
                ["autoBorrowRepay"] = false,
                ["autoLendRedeem"] = false
            })).Data;
        var maximum = Amount(data, "maxOrderQuantity");
        return Text(data, "symbol") != symbol || Text(data, "side") != side
            || Amount(data, "price") != price
            || Field(data, "reduceOnly").ValueKind != (reduceOnly ? JsonValueKind.True : JsonValueKind.False)
            || maximum < 0
                ? throw new InvalidOperationException("Backpack 账户限额回报无法核对。")
                : maximum;
    }

    /// <summary>
    /// Reports the stored clear target only when its sign matches isLong. Size is reported as an
    /// absolute value, together with the venue position id and entry price.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        !AccountClearOnly || !_clearTargets.TryGetValue(symbol, out var target)
        || target.Units > 0 != isLong
            ? throw new InvalidOperationException("Backpack 尚未确认清仓目标。")
            : new ClosePositionBefore(0, 0, 0, Math.Abs(target.Units), null, null, null,
                target.Id, target.Entry, null);

    /// <summary>
    /// Sends a reduce-only market order for a confirmed clear target. Any failure before the send
    /// becomes ClearOrderNotSubmittedException, so callers can tell that no order went out.
    /// </summary>
    private async Task<OrderReceipt> SubmitClearAsync(string symbol, string clientId, uint clientIdNumber,
        bool isBuy, bool reduceOnly, decimal units, decimal reference, CancellationToken token)
    {
        // The order must close the target: a long target needs a sell and a short target needs a
        // buy, and the order must be reduce-only.
        if (!reduceOnly || !_clearTargets.TryGetValue(symbol, out var expected)
            || expected.Units > 0 != !isBuy)
            throw new ClearOrderNotSubmittedException("Backpack 目标净持仓未确认，本笔未发单。");
        Market market;
        decimal limit;
        decimal steps;
        try
        {
            market = Current(symbol);
            limit = Limit(market, isBuy, true, units, reference);
            // Record equality compares id, units and entry, so here any change in size also blocks
            // the send, which is stricter than SameHolding.
            if (await ReadClearHoldingAsync(symbol, token) != expected)
                throw new InvalidDataException("目标持仓已变化。");
        }
        catch (Exception ex) when (ex is InvalidDataException or HttpRequestException
            or JsonException or InvalidOperationException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException($"Backpack 复查未通过，本笔未发单。{ex.Message}");
        }
        // Expresses the price allowance in whole ticks. For example, reference 100, limit 100.5
        // and tick 0.1 give 5 steps.
        steps = Math.Floor(Math.Abs(limit - reference) / market.Tick);
        if (steps <= 0)
            throw new ClearOrderNotSubmittedException("Backpack 当前滑点容差小于一个报价步长，本笔未发单。");
        var side = isBuy ? "Bid" : "Ask";
        var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["clientId"] = clientIdNumber,
            ["orderType"] = "Market",
            ["quantity"] = QuantityRule.Format(units),
            ["reduceOnly"] = true,
            ["selfTradePrevention"] = "RejectTaker",
            ["side"] = side,
            ["symbol"] = symbol,
            ["timeInForce"] = "IOC",
            ["autoBorrow"] = false,
            ["autoBorrowRepay"] = false,
            ["autoLendRedeem"] = false,
            ["autoLend"] = false,
            ["slippageTolerance"] = QuantityRule.Format(steps),
            ["slippageToleranceType"] = "TickSize"
        };
        // Recorded before the send, so even if the response is lost or rejected, the next snapshot
        // is checked against this holding.
        _submittedClearTargets[symbol] = expected;
        var sent = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var row = (await ReadAsync("/api/v1/order", token, "orderExecute", parameters, true)).Data;
        var id = Text(row, "id");
        // The reply must carry an id, echo the order fields and be explicitly reduce-only,
        // otherwise the order is treated as unconfirmed.
        if (id.Length == 0 || !MatchesClearOrder(row, symbol, clientId, side, units)
            || Field(row, "reduceOnly").ValueKind != JsonValueKind.True)
            throw new InvalidDataException("Backpack 未确认对应清仓委托。");
        // Null when the immediate reply does not show a final state. ReadFinalCloseOrder then
        // looks the order up in history.
        var final = ParseFinalClear(row, units);
        var asset = market.Quantity.BaseAsset;
        return new OrderReceipt(Name, symbol, isBuy, true, units, asset, QuoteAsset, id, reference, sent,
            timer.Elapsed, ct => ReadFillsAsync(symbol, clientId, id, asset, isBuy, true, units, null, sent, ct))
        { ReadFinalCloseOrder = async ct => final ?? ParseFinalClear(
            await ReadClearOrderAsync(symbol, id, clientId, side, units, sent, ct), units) };
    }
    /// <summary>
    /// An absent timeInForce is accepted, as is any reduceOnly value other than explicit false,
    /// because history rows are matched here as well as the direct reply.
    /// </summary>
    private static bool MatchesClearOrder(JsonElement row, string symbol, string clientId, string side,
        decimal units)
    {
        var tif = Text(row, "timeInForce");
        return Text(row, "symbol") == symbol && Text(row, "clientId") == clientId
            && Text(row, "side") == side && Text(row, "orderType") == "Market"
            && OptionalAmount(row, "quantity") == units && tif is "" or "IOC"
            && Field(row, "reduceOnly").ValueKind is not JsonValueKind.False;
    }

    /// <summary>
    /// The executed quantity must lie between 0 and units. Filled counts only at the full size,
    /// while Expired or Cancelled count only below it; for example, units 2 with 1.5 executed and
    /// Cancelled gives 1.5, but Filled with 1.5 gives null.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClear(JsonElement row, decimal units)
    {
        var filled = OptionalAmount(row, "executedQuantity") is { } value && value >= 0 && value <= units
            ? value : -1;
        return filled < 0 ? null : Text(row, "status") switch
        {
            "Filled" when filled == units => new(filled, true, false),
            "Expired" or "Cancelled" when filled < units => new(filled, true, false),
            _ => null
        };
    }

    /// <summary>
    /// Searches order history from 5 seconds before to 30 seconds after the send, newest first, in
    /// up to five pages of 100. It returns an Undefined element when nothing matches, more than one
    /// row matches, or a creation time cannot be parsed.
    /// </summary>
    private async Task<JsonElement> ReadClearOrderAsync(string symbol, string? id, string clientId,
        string side, decimal units, DateTimeOffset sent, CancellationToken token)
    {
        var filters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        { ["symbol"] = symbol, ["limit"] = 100, ["sortDirection"] = "Desc" };
        if (id != null) filters["orderId"] = id;
        JsonElement match = default;
        var start = sent.AddSeconds(-5);
        var end = sent.AddSeconds(30);
        for (var offset = 0; offset < 500; offset += 100)
        {
            filters["offset"] = offset;
            var page = (await ReadAsync(OrdersHistoryPath, token, "orderHistoryQueryAll", filters)).Data;
            var exhausted = false;
            foreach (var row in page.EnumerateArray())
            {
                // An unparseable creation time abandons the whole search, because matches can no
                // longer be ruled out.
                if (!DateTimeOffset.TryParse(Text(row, "createdAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var created))
                    return default;
                // Rows arrive newest first, so one row older than the window means later pages are
                // older still.
                exhausted |= created < start;
                if (created < start || created > end || id != null && Text(row, "id") != id
                    || !MatchesClearOrder(row, symbol, clientId, side, units)) continue;
                // A second matching row makes the result ambiguous.
                if (match.ValueKind != JsonValueKind.Undefined) return default;
                match = row;
            }
            // With an order id the first page is enough. Otherwise paging stops when older rows
            // appear or a page is short.
            if (id != null || exhausted || page.GetArrayLength() < 100) return match;
        }
        return default;
    }

    /// <summary>
    /// Rebuilds the outcome of an interrupted clear order. It returns null whenever the attempt,
    /// the order, the current position or the fills cannot be confirmed to agree.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (!AccountClearOnly || attempt.Exchange != Name
            || !uint.TryParse(attempt.ClientOrderId, NumberStyles.None, CultureInfo.InvariantCulture,
                out var clientNumber) || clientNumber == 0 || attempt.SubmittedAtMilliseconds is not > 0
            || attempt.PositionBeforeClose is not { VenuePositionId: { Length: > 0 } }
                before || before.EntryPrice is not > 0
            || attempt.OrderUnits <= 0 || attempt.OrderUnits > before.Units)
            return null;
        RequireSymbol(attempt.Symbol);
        var sent = DateTimeOffset.FromUnixTimeMilliseconds(attempt.SubmittedAtMilliseconds!.Value);
        // A long position is closed by selling, which is the Ask side.
        var side = isLong ? "Ask" : "Bid";
        var row = await ReadClearOrderAsync(attempt.Symbol, attempt.ExchangeOrderId, attempt.ClientOrderId,
            side, attempt.OrderUnits, sent, token);
        var id = Text(row, "id");
        if (id.Length == 0 || ParseFinalClear(row, attempt.OrderUnits) is not { } final) return null;
        // For example, 3 units before the close with 1 filled leaves 2.
        var remaining = before.Units - final.FilledUnits;
        var current = await ReadClearHoldingAsync(attempt.Symbol, token);
        // A full fill is confirmed only when no position remains.
        if (remaining == 0) return current == null ? (id, 0) : null;
        // A partial fill is confirmed only when the same position id, entry price and side remain
        // at exactly the remaining size.
        if (current == null || current.Id != before.VenuePositionId || current.Entry != before.EntryPrice
            || current.Units > 0 != isLong || Math.Abs(current.Units) != remaining) return null;
        // All fills since 5 seconds before the send must belong to this order and side and must
        // sum to the filled quantity.
        var fills = await ReadTradeHistoryAsync(attempt.Symbol, sent.AddSeconds(-5), DateTimeOffset.UtcNow,
            token);
        if (fills.Any(fill => fill.OrderId != id || fill.Side != (isLong ? "卖" : "买"))
            || fills.Sum(fill => fill.Quantity) != final.FilledUnits) return null;
        // Later snapshots then accept the same position at its reduced size.
        _submittedClearTargets[attempt.Symbol] = current;
        return (id, remaining);
    }

    /// <summary>
    /// Serializes callers on the gate and waits out whatever remains of 2,050 ms since the previous
    /// request. If cancelled while waiting, it throws before the timestamp is updated.
    /// </summary>
    private static async Task PaceClearHistoryAsync(CancellationToken token)
    {
        await ClearHistoryGate.WaitAsync(token);
        try
        {
            if (_lastClearHistoryRequest != 0)
            {
                var wait = TimeSpan.FromMilliseconds(2_050) - Stopwatch.GetElapsedTime(_lastClearHistoryRequest);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
            }
            _lastClearHistoryRequest = Stopwatch.GetTimestamp();
        }
        finally
        {
            ClearHistoryGate.Release();
        }
    }
    /// <summary>
    /// Uses the cached market and the touch price on the order's side to compute the same limit as
    /// submission. It then requires the account's reported maximum at that limit to cover the order
    /// size.
    /// </summary>
    public async Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits,
        CancellationToken token)
    {
        var market = Current(symbol);
        if (AccountClearOnly && !reduceOnly)
            throw new InvalidOperationException("Backpack 清仓流程只提交减仓委托。");
        var limit = Limit(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        var side = isBuy ? "Bid" : "Ask";
        if (await ReadOrderMaximumAsync(symbol, side, limit, reduceOnly, token) < orderUnits)
            throw new InvalidOperationException("Backpack 账户当前的可下单量不足或限额回报无法核对。");
    }

    /// <summary>
    /// Outside clear mode this sends an IOC limit order at the buffered price bound. The receipt
    /// reads its fills lazily, with the limit passed along for price checks.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        // The client id must be a nonzero uint written only in digits, because it is sent as a
        // number and compared back as text.
        if (!uint.TryParse(clientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var clientNumber)
            || clientNumber == 0)
            throw new ArgumentException("Backpack 客户委托编号无效。");
        if (AccountClearOnly)
            return await SubmitClearAsync(symbol, clientOrderId, clientNumber, isBuy, reduceOnly, orderUnits,
                referencePrice, token);
        var market = Current(symbol);
        var limit = Limit(market, isBuy, reduceOnly, orderUnits, referencePrice);
        var side = isBuy ? "Bid" : "Ask";
        var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["clientId"] = clientNumber,
            ["orderType"] = "Limit",
            ["price"] = QuantityRule.Format(limit),
            ["quantity"] = QuantityRule.Format(orderUnits),
            ["reduceOnly"] = reduceOnly,
            ["selfTradePrevention"] = "RejectTaker",
            ["side"] = side,
            ["symbol"] = symbol,
            ["timeInForce"] = "IOC",
            ["autoBorrow"] = false,
            ["autoBorrowRepay"] = false,
            ["autoLendRedeem"] = false,
            ["autoLend"] = false
        };
        var sent = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        var data = (await ReadAsync("/api/v1/order", token, "orderExecute", parameters, true)).Data;
        var asset = market.Quantity.BaseAsset;
        var orderId = Text(data, "id");
        var executed = Amount(data, "executedQuantity");
        // The acceptance reply must carry an id, echo the client id, symbol, side and quantity,
        // and report an executed amount between zero and the order size.
        if (orderId.Length == 0 || Text(data, "clientId") != clientOrderId || Text(data, "symbol") != symbol
            || Text(data, "side") != side || Amount(data, "quantity") != orderUnits
            || executed < 0 || executed > orderUnits)
            throw new InvalidDataException("Backpack 订单受理回报与本次委托不符。");
        return new OrderReceipt(Name, symbol, isBuy, reduceOnly, orderUnits, asset, QuoteAsset, orderId,
            referencePrice, sent, timer.Elapsed,
            ct => ReadFillsAsync(symbol, clientOrderId, orderId, asset, isBuy, reduceOnly, orderUnits, limit,
                sent, ct));
    }

    /// <summary>
    /// Collects the fills of one order in pages of 100, at most ten pages. Every row must match the
    /// order, be a taker fill paying its fee in USDC, and respect the limit price, otherwise the
    /// method throws.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string clientId, string order,
        string asset, bool buy, bool reduceOnly, decimal quantity, decimal? limit, DateTimeOffset sent,
        CancellationToken token)
    {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var side = buy ? "Bid" : "Ask";
        for (var offset = 0; offset < 1_000; offset += 100)
        {
            var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["orderId"] = order,
                ["symbol"] = symbol,
                ["limit"] = 100,
                ["offset"] = offset
            };
            var rows = (await ReadAsync("/wapi/v1/history/fills", token, "fillHistoryQueryAll", parameters))
                .Data.EnumerateArray().ToArray();
            foreach (var row in rows)
            {
                var id = Text(row, "tradeId");
                var price = Amount(row, "price");
                var size = Amount(row, "quantity");
                if (!DateTimeOffset.TryParse(Text(row, "timestamp"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var time) || time < sent.AddSeconds(-5)
                    || !ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                    || Text(row, "orderId") != order || Text(row, "symbol") != symbol
                    || Text(row, "side") != side || Text(row, "clientId") != clientId
                    || Field(row, "isMaker").ValueKind != JsonValueKind.False
                    || Text(row, "feeSymbol") != QuoteAsset || price <= 0 || size <= 0
                    || limit is { } boundary && buy && price > boundary
                    || limit is { } sell && !buy && price < sell)
                    throw new InvalidDataException("Backpack 分笔成交与本次 IOC 委托不符。");
                // Uses the long-position label when a buy opens or a sell reduces, and the short
                // label otherwise. The fee is negated, and realized profit is zero for opening
                // fills and left null for reducing ones.
                var fill = new TradeFill(time, Name, symbol, buy ? "买" : "卖", buy != reduceOnly ? "多仓" : "空仓",
                    price, size, asset, -Amount(row, "fee"), QuoteAsset,
                    reduceOnly ? null : 0, order, id) { RealizedPnlAsset = QuoteAsset };
                // The same trade id seen on two pages must produce an identical record.
                if (fills.TryGetValue(id, out var existing) && existing != fill)
                    throw new InvalidDataException("Backpack 分笔成交数据冲突。");
                fills[id] = fill;
            }
            var filled = fills.Values.Sum(fill => fill.Quantity);
            if (filled > quantity) throw new InvalidDataException("Backpack 成交量超过委托数量。");
            // Stops once the fills cover the order or a page is short. Reaching ten full pages
            // without that is treated as incomplete.
            if (filled == quantity || rows.Length < 100) return fills.Values.ToArray();
        }
        throw new InvalidDataException("Backpack 成交分页未查询完整。");
    }

    /// <summary>
    /// Reads perpetual crypto fills between from and to inclusive, in pages of 1,000, newest first.
    /// If retainOnCancellation is set, cancellation returns the fills gathered so far instead of
    /// throwing.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        bool retainOnCancellation = false)
    {
        if (symbol != null) RequireSymbol(symbol);
        if (from > to) return [];
        var parameters = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["from"] = from.ToUnixTimeMilliseconds(),
            ["to"] = to.ToUnixTimeMilliseconds() + 1,
            ["limit"] = 1_000,
            ["marketType"] = "PERP",
            ["assetClass"] = "CRYPTO",
            ["sortDirection"] = "Desc"
        };
        if (symbol != null) parameters["symbol"] = symbol;
        var trades = new List<TradeFill>();
        var seen = new HashSet<(string Symbol, string Order, string Id)>();
        // Offset growth is checked, so an overflow throws instead of wrapping back to earlier
        // pages.
        for (var offset = 0; ; offset = checked(offset + 1_000))
        {
            parameters["offset"] = offset;
            JsonElement data;
            try
            {
                data = (await ReadAsync("/wapi/v1/history/fills", token, "fillHistoryQueryAll",
                    parameters)).Data;
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            foreach (var row in data.EnumerateArray())
            {
                var market = Text(row, "symbol");
                var order = Text(row, "orderId");
                var id = Text(row, "tradeId");
                if (market.Length == 0 || order.Length == 0
                    || !ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    throw new InvalidDataException("Backpack 历史成交缺少交易编号。");
                var key = (market, order, id);
                // A repeated trade key across pages means the listing shifted while paging, so the
                // result is rejected.
                if (!seen.Add(key))
                    throw new InvalidDataException("Backpack 历史成交分页重复，查询不完整。");
                if (!IsSymbol(market) || symbol is not null && market != symbol) continue;
                var direction = Text(row, "side");
                if (direction is not ("Bid" or "Ask")
                    || !DateTimeOffset.TryParse(Text(row, "timestamp"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var time))
                    throw new InvalidDataException("Backpack 历史成交方向或时间无效。");
                // The time range is also enforced locally, because the query's upper bound is
                // widened by one millisecond to make it inclusive.
                if (time < from || time > to) continue;
                var price = Amount(row, "price");
                var size = Amount(row, "quantity");
                if (price <= 0 || size <= 0)
                    throw new InvalidDataException("Backpack 历史成交价或成交量无效。");
                // When fee details are missing the fee is null. Otherwise it is negated to record
                // it as a cost.
                var feeAsset = Text(row, "feeSymbol").ToUpperInvariant();
                trades.Add(new TradeFill(time, Name, market, direction == "Bid" ? "买" : "卖", "未确认",
                    price, size, market[..^Suffix.Length],
                    feeAsset.Length == 0 ? null : OptionalAmount(row, "fee") is decimal fee ? -fee : null,
                    feeAsset, null, order, id));
            }
            if (data.GetArrayLength() < 1_000) break;
        }
        return trades.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Sends one request and returns its cloned JSON root with the request start, server Date and
    /// Age. When instruction is given the request carries Ed25519 signature headers.
    /// </summary>
    private async Task<Sample> ReadAsync(string path, CancellationToken token, string? instruction = null,
        SortedDictionary<string, object?>? fields = null, bool write = false)
    {
        if (AccountClearOnly && path.StartsWith("/wapi/v1/history/", StringComparison.Ordinal))
            await PaceClearHistoryAsync(token);
        var started = DateTimeOffset.UtcNow;
        var time = started.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // Sorted ordinally here because callers may build the dictionary with the default
        // comparer. The query string and the signed string both use this order.
        var ordered = fields?.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray()
            ?? Array.Empty<KeyValuePair<string, object?>>();
        // Reads send fields in the escaped query string; writes send them as a JSON body.
        if (!write && ordered.Length != 0)
            path += "?" + string.Join("&", ordered.Select(pair =>
                $"{pair.Key}={Uri.EscapeDataString(WireValue(pair.Value))}"));
        using var request = new HttpRequestMessage(write ? HttpMethod.Post : HttpMethod.Get, Host + path);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (instruction != null)
        {
            // The signed string uses unescaped values, for example
            // instruction=positionQuery&marketType=PERP&timestamp=T&window=5000.
            var parameters = string.Concat(ordered.Select(pair => $"&{pair.Key}={WireValue(pair.Value)}"));
            var canonical = $"instruction={instruction}{parameters}&timestamp={time}&window=5000";
            request.Headers.Add("X-API-Key", _publicKey);
            request.Headers.Add("X-Timestamp", time);
            request.Headers.Add("X-Window", "5000");
            request.Headers.Add("X-Signature", Sign(canonical));
        }
        // The body serializes the caller's dictionary, not the ordered copy.
        if (write)
            request.Content = new StringContent(
                JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
        using var response = await _transport.SendAsync(request, token);
        // Any non-success status throws HttpRequestException before parsing.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // Cloned so that the element stays valid after the document is disposed.
        var root = document.RootElement.Clone();
        // A missing Age header counts as zero, which the snapshot accepts as uncached.
        return new Sample(root, started, response.Headers.Date,
            response.Headers.Age ?? TimeSpan.Zero);
    }

    /// <summary>
    /// Creates a new signer for each call, signs the UTF-8 bytes of the canonical string and
    /// returns the signature in Base64.
    /// </summary>
    private string Sign(string canonical)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        var bytes = Encoding.UTF8.GetBytes(canonical);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>
    /// Returns the cached market only if it was observed at most five seconds ago. Otherwise a new
    /// snapshot is required.
    /// </summary>
    private Market Current(string symbol)
    {
        RequireSymbol(symbol);
        return _markets.TryGetValue(symbol, out var market)
            && DateTimeOffset.UtcNow - market.Observed <= TimeSpan.FromSeconds(5)
                ? market
                : throw new InvalidOperationException("Backpack 缺少最新盘口。");
    }

    /// <summary>
    /// A reduce-only order must not exceed the position on the side it closes, and a non-reducing
    /// order requires a flat position. For example, a position of -2 with a reduce-only buy of 3
    /// throws.
    /// </summary>
    private static decimal Limit(Market market, bool buy, bool reduceOnly, decimal quantity, decimal reference)
    {
        if (!market.Trade || reference <= 0 || !market.Quantity.OrderUnits.Accepts(quantity)
            || (reduceOnly ? quantity > (buy ? -market.Position : market.Position) : market.Position != 0))
            throw new InvalidOperationException("Backpack 委托数量、持仓或交易状态无效。");
        var limit = PriceBound(reference, market.Tick, buy);
        // The bound must be a positive price within the venue's range and must cross the touch: a
        // buy at or above the ask, a sell at or below the bid. The notional is tested at the lower
        // of reference and limit.
        if (limit <= 0 || limit < market.MinPrice || limit > market.MaxPrice
            || (buy ? limit < market.Ask : limit > market.Bid)
            || !market.Quantity.MeetsNotional(quantity, Math.Min(reference, limit)))
            throw new InvalidOperationException("Backpack 当前报价超出 IOC 价格或名义金额限制。");
        return limit;
    }

    /// <summary>
    /// For example, reference 123.45 with tick 0.1 gives a buy bound of 124.06725 rounded down to
    /// 124.0, and a sell bound of 122.83275 rounded up to 122.9.
    /// </summary>
    private static decimal PriceBound(decimal reference, decimal tick, bool buy)
    {
        return buy
            ? QuantityRule.RoundDown(reference * (1 + Buffer), tick)
            : QuantityRule.RoundUp(reference * (1 - Buffer), tick);
    }

    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol)) throw new ArgumentException("Backpack USDC 永续合约代码无效。");
    }

    /// <summary>
    /// Booleans are written in lowercase; every other value uses invariant formatting.
    /// </summary>
    private static string WireValue(object? value)
    {
        return value is true ? "true" : value is false ? "false"
            : Convert.ToString(value, CultureInfo.InvariantCulture)!;
    }

    /// <summary>
    /// Returns an Undefined element for non-object rows and absent keys, which the helpers below
    /// treat as missing.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key)
    {
        return row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value)
            ? value : default;
    }

    /// <summary>
    /// Strings and numbers are returned as text; any other kind gives an empty string.
    /// </summary>
    private static string Text(JsonElement row, string key)
    {
        var value = Field(row, key);
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString() : "";
    }

    /// <summary>
    /// A missing field has empty text and fails to parse, so required amounts throw instead of
    /// defaulting to zero.
    /// </summary>
    private static decimal Amount(JsonElement row, string key)
    {
        return Number(Field(row, key));
    }

    /// <summary>
    /// Null or absent values give null, but a present value must still parse.
    /// </summary>
    private static decimal? OptionalAmount(JsonElement row, string key)
    {
        var value = Field(row, key);
        return value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : Number(value);
    }

    /// <summary>
    /// Accepts both JSON strings and numbers, including exponent notation, using invariant culture.
    /// </summary>
    private static decimal Number(JsonElement value)
    {
        return decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture,
            out var number)
            ? number : throw new InvalidDataException("Backpack 返回无法解析的金额。");
    }

    /// <summary>
    /// Position identity, signed net size and entry price used to compare clear targets.
    /// </summary>
    private sealed record ClearHolding(string Id, decimal Units, decimal Entry);

    /// <summary>
    /// Validated trading rules, touch prices, signed net position and observation time for one
    /// symbol.
    /// </summary>
    private sealed record Market(PerpetualQuantityRule Quantity, decimal Tick, decimal MinPrice,
        decimal MaxPrice, decimal Bid, decimal Ask, decimal Position, DateTimeOffset Observed, bool Trade);

    /// <summary>
    /// Parsed response with the request start, server Date and Age used for freshness checks.
    /// </summary>
    private sealed record Sample(JsonElement Data, DateTimeOffset StartedAt, DateTimeOffset? ServerTime,
        TimeSpan Age);
}

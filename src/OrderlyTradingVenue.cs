/*
 * Wraps the Orderly REST API for USDC perpetuals. It checks the account and Ed25519 key, signs
 * each private request, and turns JSON replies into snapshots, receipts, fills and trade history,
 * throwing InvalidDataException when a reply fails its cross-checks. ReadTradingSnapshotAsync must
 * run first for a symbol: it caches a Market, and preflight, submission and DescribeClosePosition
 * only accept a cached market under five seconds old. Normally orders are IOC limits priced by
 * Limit; with AccountClearOnly set, only reduce-only MARKET orders against a re-read holding are
 * sent, and their outcome is later proven by VerifyClearAsync. All HTTP goes through ReadAsync.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace bianokxnew;

/// <summary>
/// One instance serves one account and key; the cached markets and fee rate are per instance.
/// </summary>
internal sealed class OrderlyTradingVenue :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    /// <summary>
    /// Symbols have the form PERP_&lt;base&gt;_USDC. Every request path is appended to Api, and the
    /// signed string repeats "/v1" before the path.
    /// </summary>
    internal const string Name = "Orderly", Api = "https://api.orderly.org/v1", Prefix = "PERP_", Suffix = "_USDC", QuoteAsset = "USDC";
    /// <summary>
    /// The public key header carries this prefix, and ReadKey strips it from the secret if present.
    /// </summary>
    private const string KeyPrefix = "ed25519:";
    /// <summary>
    /// Sent as slippage_protection only on clear-only MARKET orders; the IOC path applies its own
    /// 1.005 and 0.995 multipliers in Limit.
    /// </summary>
    private static readonly decimal PriceBuffer = 0.005M;
    /// <summary>
    /// IsSymbol accepts only base assets in this set, so any other well-formed PERP_..._USDC symbol
    /// is still rejected by RequireSymbol.
    /// </summary>
    private static readonly HashSet<string> CryptoAssets = new(StringComparer.Ordinal)
    {
        "WOO", "SEI", "ENA", "XRP", "BTC", "XMR", "CAKE", "ZRO", "TIA", "WLD", "BNB", "UNI", "BIO", "FET", "HBAR", "RAY",
        "LINK", "PUMP", "MNT", "SUI", "SOL", "WIF", "MON", "TRX", "OP", "AAVE", "PENDLE", "ETH", "NEAR", "ZEC", "ONDO",
        "LIT", "XPL", "ORDER", "TRUMP", "DOT", "AVAX", "DOGE", "MERL", "ASTER", "POL", "INJ", "S", "JUP", "M", "CRV",
        "ETHFI", "LTC", "ARB", "EDGE", "TAO", "HYPE", "PENGU", "USELESS",
    };
    /// <summary>
    /// Written by ReadTradingSnapshotAsync and read through Current; each new snapshot replaces the
    /// symbol's previous entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);
    private readonly HttpClient _transport;
    /// <summary>
    /// Signs every authenticated request through Sign.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key;
    private readonly string _account;
    private readonly string _publicKey;
    /// <summary>
    /// Serialises ReadFeeAsync so that concurrent snapshots share one refresh of _fee instead of
    /// each calling /client/info.
    /// </summary>
    private readonly SemaphoreSlim _feeLock = new(1, 1);
    /// <summary>
    /// Taker rate and its expiry time; a default value has an expired Until, so the first call
    /// always fetches.
    /// </summary>
    private (decimal Fee, DateTimeOffset Until) _fee;
    /// <summary>
    /// When set, opening is disabled, orders become reduce-only MARKET, private replies must not be
    /// cached, and ReadAsync handles some HTTP 400 replies itself.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Shared default transport. Redirects are not followed, so a 3xx reply fails
    /// EnsureSuccessStatusCode instead of being re-sent.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Maps the margin mode to the codes 1 (cross) and 2 (isolated). Any other text gives 0, which
    /// every caller treats as invalid.
    /// </summary>
    private static int ReadMargin(string value) => value switch
    {
        "CROSS" => 1,
        "ISOLATED" => 2,
        _ => 0,
    };

    /// <summary>
    /// Builds the holding that guards clear orders. A default JsonElement, as SingleOrDefault
    /// yields when no row matches, and a zero net quantity both return null. Unknown margin, a
    /// non-positive entry price, missing or non-positive timestamps, or an update time before the
    /// creation time throw.
    /// </summary>
    private static ClearHolding? ParseClearHolding(JsonElement row)
    {
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        var net = Amount(row, "position_qty");
        if (net == 0) return null;
        var margin = ReadMargin(Text(row, "margin_mode"));
        var entry = Amount(row, "average_open_price");
        if (margin == 0 || entry <= 0 || !TryTimestamp(row, "timestamp", out var created)
            || !TryTimestamp(row, "updated_time", out var updated) || updated < created)
            throw new InvalidDataException("Orderly 清仓仓位的保证金模式、开仓价或时间无效。");
        // A nonzero pending quantity on either side marks the holding, and RequireClearTarget and
        // DescribeClosePosition then refuse it.
        var pending = Amount(row, "pending_long_qty") != 0 || Amount(row, "pending_short_qty") != 0;
        return new ClearHolding(net, entry, margin, created, updated, pending);
    }

    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token)
    {
        var data = (await ReadAsync("/positions?product_type=PERP", token)).Data;
        // SingleOrDefault throws InvalidOperationException when two rows share the symbol;
        // CheckClearTargetAsync turns that into a not-submitted error.
        return ParseClearHolding(data.GetProperty("rows").EnumerateArray().SingleOrDefault(row => Text(row, "symbol") == symbol));
    }

    /// <summary>
    /// Turns the stale-or-missing InvalidOperationException from Current into
    /// ClearOrderNotSubmittedException, so callers know no order left. The ArgumentException for a
    /// bad symbol passes through unchanged.
    /// </summary>
    private Market CurrentClearMarket(string symbol)
    {
        try { return Current(symbol); }
        catch (InvalidOperationException)
        {
            throw new ClearOrderNotSubmittedException("Orderly 清仓盘口已过期，本笔未发单。");
        }
    }

    internal OrderlyTradingVenue(string account, string secret, HttpClient? transport = null)
    {
        if (!ValidAccount(account)) throw new ArgumentException("Orderly 账户 ID 应为 0x 开头的 32 字节十六进制值。");
        // Lowercased once, so the header value and the comparison in ReadFeeAsync use the same
        // form.
        _account = account.ToLowerInvariant();
        _key = ReadKey(secret);
        // Derives the public key from the secret and sends it base58-encoded behind the prefix in
        // the orderly-key header.
        _publicKey = KeyPrefix + Ed25519Base58.Encode(_key.GeneratePublicKey().GetEncoded());
        _transport = transport ?? Client;
    }

    public string Exchange => Name;

    internal static bool IsSymbol(string symbol)
    {
        // The length check requires a non-empty base between the affixes, so "PERP__USDC" fails
        // before it is sliced.
        if (symbol.Length <= Prefix.Length + Suffix.Length ||
            !symbol.StartsWith(Prefix, StringComparison.Ordinal) ||
            !symbol.EndsWith(Suffix, StringComparison.Ordinal)) return false;
        // For example, PERP_BTC_USDC slices to BTC, which must be in CryptoAssets.
        return CryptoAssets.Contains(symbol[Prefix.Length..^Suffix.Length]);
    }

    internal static bool ValidCredentials(string account, string secret)
    {
        if (!ValidAccount(account)) return false;
        // Only ArgumentException counts as an invalid secret; any other exception from ReadKey
        // propagates.
        try { ReadKey(secret); return true; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// 66 characters means "0x" plus 64 hex digits, i.e. 32 bytes. The prefix check ignores case.
    /// </summary>
    private static bool ValidAccount(string account) =>
        account.Length == 66 && account.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        && account[2..].All(Uri.IsHexDigit);

    private static Ed25519PrivateKeyParameters ReadKey(string secret)
    {
        var encoded = secret.StartsWith(KeyPrefix, StringComparison.Ordinal) ? secret[KeyPrefix.Length..] : secret;
        // Asks the decoder for a 32-byte result, the size of an Ed25519 private key.
        var raw = Ed25519Base58.Decode(encoded, 32);
        // The finally block zeroes the decoded buffer whether or not the key constructor throws.
        try { return new(raw, 0); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Reads account value and the USDC conversion in parallel. The result is null when the
    /// conversion is not fresh, so a stale rate never yields an equity figure.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var account = ReadAsync("/account_info", token);
        var conversion = PerpetualQuoteConversion.ReadAsync(QuoteAsset, token);
        await Task.WhenAll(account, conversion);
        return conversion.Result.IsFresh(DateTimeOffset.UtcNow)
            ? conversion.Result.ToUsdt(Amount(account.Result.Data, "account_value")) : null;
    }

    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        // A null symbol lists every allowlisted position; a non-null symbol must pass
        // RequireSymbol first.
        if (symbol is not null) RequireSymbol(symbol);
        var data = (await ReadAsync("/positions?product_type=PERP", token)).Data;
        var positions = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
        foreach (var row in data.GetProperty("rows").EnumerateArray())
        {
            var itemSymbol = Text(row, "symbol");
            if (!IsSymbol(itemSymbol) || symbol is not null && itemSymbol != symbol) continue;
            var units = Amount(row, "position_qty");
            if (units == 0) continue; // 0 单位持仓不是可平仓位。
            var entry = OptionalAmount(row, "average_open_price");
            var mark = OptionalAmount(row, "mark_price");
            // Signed profit in quote currency. For example, entry 100, mark 110 and units -2 give
            // (110 - 100) * -2 = -20. The result is null when either price is missing or not
            // positive.
            var value = entry is > 0 and var a && mark is > 0 and var b
                ? (b - a) * units : (decimal?)null;
            var mode = Text(row, "margin_mode") switch { "CROSS" => "全仓", "ISOLATED" => "逐仓", _ => null };
            // A second row for the same symbol throws rather than merging or overwriting.
            if (!positions.TryAdd(itemSymbol, new VenueContractPosition(itemSymbol,
                new VenuePositionDisplay(units > 0, Math.Abs(units), "币", entry, value, QuoteAsset, mode))))
                throw new InvalidDataException("Orderly 返回多条同品种持仓。");
        }
        return positions.Values.ToArray();
    }

    public async Task<PerpetualTradingSnapshot>
        ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Contract info and mark price are public and sent unsigned. The positions, order book and
        // fee requests are signed, and all five run concurrently.
        var infoTask = ReadAsync("/public/info/" + symbol, token, false);
        var markTask = ReadAsync("/public/futures/" + symbol, token, false);
        var positionsTask = ReadAsync("/positions", token);
        var bookTask = ReadAsync("/orderbook/" + symbol, token);
        var feeTask = ReadFeeAsync(token);
        await Task.WhenAll(infoTask, markTask, positionsTask, bookTask, feeTask);
        var info = infoTask.Result.Data;
        var mark = markTask.Result.Data;
        var positions = positionsTask.Result.Data;
        // bookAge comes from the response Age header; any nonzero age means a cached book and is
        // rejected below.
        var (book, started, serverDate, bookAge) = bookTask.Result;
        // Best bid is the highest bid and best ask the lowest ask. An empty side makes Max or Min
        // throw InvalidOperationException.
        var bid = book.GetProperty("bids").EnumerateArray().Max(row => Amount(row, "price"));
        var ask = book.GetProperty("asks").EnumerateArray().Min(row => Amount(row, "price"));
        var markPrice = Amount(mark, "mark_price");
        var baseMinimum = Amount(info, "base_min");
        var baseTick = Amount(info, "base_tick");
        var baseMaximum = Amount(info, "base_max");
        var minimumNotional = Amount(info, "min_notional");
        var quoteTick = Amount(info, "quote_tick");
        var quoteMinimum = Amount(info, "quote_min");
        var quoteMaximum = Amount(info, "quote_max");
        var priceRange = Amount(info, "price_range");
        var quantity = new PerpetualQuantityRule(symbol[Prefix.Length..^Suffix.Length], 1M,
            new(baseTick, baseMinimum, baseMaximum), minimumNotional);
        var statusField = Field(info, "broker_id");
        // Rejects the snapshot unless both replies name the symbol, broker_id is JSON null,
        // is_pretge is false, the base minimum is a multiple of the base tick, the price bounds
        // and tick are usable, price_range lies strictly between 0 and 1, the book is uncrossed
        // and uncached, and a server Date header is present.
        if (Text(info, "symbol") != symbol || Text(mark, "symbol") != symbol ||
            statusField.ValueKind != JsonValueKind.Null || Field(info, "is_pretge").ValueKind != JsonValueKind.False ||
            !quantity.IsValid || baseMinimum % baseTick != 0 || quoteTick <= 0 || quoteMinimum < 0 ||
            quoteMaximum <= quoteMinimum || priceRange is <= 0 or >= 1 || markPrice <= 0 || bid <= 0 ||
            ask <= 0 || bid > ask || bookAge > TimeSpan.Zero ||
            serverDate is not { } serverTime)
            throw new InvalidDataException("Orderly 合约、价格或盘口回报无效。");
        // The book timestamp, server Date and request start produce the observation time that
        // Current and CheckClearTargetAsync measure their five-second staleness window against.
        var observed = MarketObservation.LocalTime(Epoch(book, "timestamp"), serverTime, started, default);
        var rows = positions.GetProperty("rows").EnumerateArray()
            .Where(row => Text(row, "symbol") == symbol).ToArray();
        if (rows.Length > 1) throw new InvalidDataException("Orderly 返回多条同品种持仓。");
        // With no row, the account counts as flat in cross mode.
        var position = rows.Length == 0 ? 0 : Amount(rows[0], "position_qty");
        var positionMode = rows.Length == 0 ? "CROSS" : Text(rows[0], "margin_mode");
        var pending = rows.Length != 0 && (Amount(rows[0], "pending_long_qty") != 0 ||
            Amount(rows[0], "pending_short_qty") != 0);
        var status = Text(info, "status");
        // Opening needs normal mode, cross margin, no pending quantity, ACTIVE status and positive
        // free collateral.
        var open = !AccountClearOnly && positionMode == "CROSS" && !pending && status == "ACTIVE" &&
                   Amount(positions, "free_collateral") > 0;
        // Closing accepts either margin mode and also the REDUCE_ONLY status; pending quantity
        // blocks it as well.
        var close = (positionMode == "CROSS" || positionMode == "ISOLATED") && !pending &&
                    status is "ACTIVE" or "REDUCE_ONLY";
        // rows holds at most one element here, so SingleOrDefault cannot throw; an empty array
        // yields a default element, which ParseClearHolding returns as null.
        var clearTarget = AccountClearOnly ? ParseClearHolding(rows.SingleOrDefault()) : null;
        // The quote minimum and maximum become the MinPrice and MaxPrice bounds, and price_range
        // becomes Range, for use in Limit.
        _markets[symbol] = new(quantity, bid, ask, markPrice, quoteTick, quoteMinimum, quoteMaximum, priceRange,
            position, positionMode, observed, open, close, clearTarget);
        // A signed position splits into long and short sizes; for example, -3 gives long 0 and
        // short 3.
        return new PerpetualTradingSnapshot(quantity, new(bid, ask), observed, feeTask.Result,
            Math.Max(position, 0M), Math.Max(-position, 0M), default, open, close)
            { QuoteAsset = QuoteAsset, AllowsCloseInBatches = AccountClearOnly };
    }

    public Task PreflightMarketAsync(
        string symbol, bool isBuy, bool reduceOnly, decimal orderUnits, CancellationToken token)
    {
        // Preflight makes no network call; it only runs the same checks submission would run
        // against the cached market.
        token.ThrowIfCancellationRequested();
        var market = Current(symbol);
        if (AccountClearOnly) RequireClearTarget(market, isBuy, reduceOnly, orderUnits);
        else Limit(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        // The client order id must be a GUID in "N" form, i.e. 32 hex digits with no hyphens.
        if (!Guid.TryParseExact(clientOrderId, "N", out _)) throw new ArgumentException("Orderly 客户委托编号无效。");
        var market = AccountClearOnly ? CurrentClearMarket(symbol) : Current(symbol);
        // Limit both validates the order and prices it. In clear-only mode no price is sent, so
        // limit stays null and fill prices go unchecked.
        var limit = AccountClearOnly ? (decimal?)null : Limit(market, isBuy, reduceOnly, orderUnits, referencePrice);
        // Clear-only submission re-reads the live holding and aborts when it differs from the
        // snapshot's target.
        var target = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, market, isBuy, reduceOnly, orderUnits, referencePrice, token)
            : null;
        var side = isBuy ? "BUY" : "SELL";
        var orderType = AccountClearOnly ? "MARKET" : "IOC";
        // Clear-only orders are always reduce_only and carry slippage protection instead of a
        // price. Normal orders carry the IOC limit and the caller's reduceOnly flag.
        var body = AccountClearOnly
            ? JsonSerializer.Serialize(new
            {
                symbol, side, client_order_id = clientOrderId, order_type = orderType, order_quantity = orderUnits,
                reduce_only = true, margin_mode = market.MarginMode, slippage_protection = PriceBuffer,
            })
            : JsonSerializer.Serialize(new
            {
                symbol, side, client_order_id = clientOrderId, order_type = orderType, order_price = limit,
                order_quantity = orderUnits, reduce_only = reduceOnly, margin_mode = market.MarginMode
            });
        // Orderly 的本地时间偏移可能超过一秒；用 API 受理时间过滤会拒绝正常成交。
        var sent = DateTimeOffset.UtcNow;
        // Measures only the submission round trip, which the receipt reports.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Orders are POSTed to /order with the JSON body included in the signature.
        var data = (await ReadAsync("/order", token, true, body)).Data;
        var order = Text(data, "order_id");
        // The acceptance reply must echo a positive numeric order id, the client id, the order
        // type and the quantity, plus the limit price for IOC orders.
        if (!IsId(order) || Text(data, "client_order_id") != clientOrderId || Text(data, "order_type") != orderType ||
            Amount(data, "order_quantity") != orderUnits || limit.HasValue && Amount(data, "order_price") != limit.Value)
            throw new InvalidDataException("Orderly 委托受理回报与本次订单不符。");
        // This attempt carries what VerifyClearAsync needs later: the exchange id, the holding
        // before the close and the local send time.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = order,
            PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds(),
        };
        // Fills are read lazily through the callback. For clear orders, !isBuy is passed as isLong
        // because a SELL closes a long and a BUY closes a short.
        return new(Name, symbol, isBuy, reduceOnly, orderUnits, market.Quantity.BaseAsset, QuoteAsset,
            order, referencePrice, sent, timer.Elapsed, ct => ReadFillsAsync(symbol, order,
                market.Quantity.BaseAsset, isBuy, reduceOnly, orderUnits, limit, sent, ct))
            { ReadFinalCloseOrder = target is null ? null : ct => ReadFinalClearAsync(attempt, !isBuy, ct),
              RequiresFinalCloseProof = target is not null };
    }

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string order, string asset,
        bool buy, bool closing, decimal quantity, decimal? limit, DateTimeOffset sent, CancellationToken token)
    {
        // Fetches the trades of one order; every row must match the order, symbol, side and quote
        // fee asset.
        var data = (await ReadAsync("/order/" + order + "/trades", token)).Data;
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in data.GetProperty("rows").EnumerateArray())
        {
            var trade = Text(row, "id");
            var price = Amount(row, "executed_price");
            var filled = Amount(row, "executed_quantity");
            var time = Epoch(row, "executed_timestamp");
            var expectedSide = buy ? "BUY" : "SELL";
            // Each fill must be a taker fill (is_maker "0"), no earlier than five seconds before
            // the local send time to allow for clock offset, and for IOC orders no worse than the
            // limit price.
            if (!IsId(trade) || Text(row, "order_id") != order || Text(row, "symbol") != symbol ||
                Text(row, "side") != expectedSide || Text(row, "fee_asset") != QuoteAsset || Text(row, "is_maker") != "0" ||
                time < sent.AddSeconds(-5) || price <= 0 || filled <= 0 ||
                limit is not null && (buy ? price > limit.Value : price < limit.Value))
                throw new InvalidDataException("Orderly 分笔成交与本次委托不符。");
            // buy == closing labels the position short: buying to close a short or selling to open
            // one. The fee is negated, so a charged fee becomes a negative amount.
            var fill = new TradeFill(time, Name, symbol, buy ? "买" : "卖", buy == closing ? "空仓" : "多仓", price,
                filled, asset, -Amount(row, "fee"), QuoteAsset, OptionalAmount(row, "realized_pnl"), order, trade)
                { RealizedPnlAsset = QuoteAsset };
            // A repeated trade id with identical content is harmless; differing content throws.
            if (fills.TryGetValue(trade, out var old) && old != fill)
                throw new InvalidDataException("Orderly 分笔成交数据冲突。");
            fills[trade] = fill;
        }
        // For example, an order for 2 whose fills total 2.5 throws.
        if (fills.Values.Sum(fill => fill.Quantity) > quantity)
            throw new InvalidDataException("Orderly 成交量超过本次委托数量。");
        return fills.Values.ToArray();
    }

    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to,
        CancellationToken token, bool retainOnCancellation = false)
    {
        if (symbol is not null) RequireSymbol(symbol);
        // An inverted range returns an empty list without any request.
        if (from > to) return [];
        // The window is widened by 1 ms on each side; the exact from/to bounds are applied per row
        // further down.
        var query = FormattableString.Invariant(
            $"start_t={from.ToUnixTimeMilliseconds() - 1}&end_t={to.ToUnixTimeMilliseconds() + 1}&size=500&product_type=PERP");
        if (symbol is not null) query += "&symbol=" + symbol;
        var fills = new List<TradeFill>();
        var trades = new HashSet<string>(StringComparer.Ordinal);
        int? total = null;
        // records must hold a value before the first loop pass; the meta check on each page
        // overwrites it.
        var records = 1;
        for (var page = 1; ; page++)
        {
            JsonElement data;
            try
            {
                data = (await ReadAsync(FormattableString.Invariant($"/trades?{query}&page={page}"), token)).Data;
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            var rows = data.GetProperty("rows");
            var meta = data.GetProperty("meta");
            // Every page must repeat the first total, report 1 to 500 rows per page and the
            // requested page number, and hold exactly min(records, total minus ids seen) rows. For
            // example, total 1200 at 500 per page gives 500, 500, then 200 rows.
            if (!Field(meta, "total").TryGetInt32(out var count) || count < 0 || total is not null && count != total ||
                !Field(meta, "records_per_page").TryGetInt32(out records) || records is < 1 or > 500 ||
                !Field(meta, "current_page").TryGetInt32(out var currentPage) || currentPage != page ||
                rows.GetArrayLength() != Math.Min(records, count - trades.Count))
                throw new InvalidDataException("Orderly 成交历史分页数据不一致，查询不完整。");
            total = count;
            foreach (var row in rows.EnumerateArray())
            {
                    var trade = Text(row, "id");
                    var itemSymbol = Text(row, "symbol");
                    // Every row's id counts toward the total, even rows filtered out below, so a
                    // repeated id across pages means the pages shifted and the history is
                    // incomplete.
                    if (!IsId(trade) || !trades.Add(trade))
                        throw new InvalidDataException("Orderly 历史成交编号缺失或分页重复。");
                    // Rows for other or non-allowlisted symbols are skipped only after their ids
                    // are recorded, so the page count check still holds.
                    if (!IsSymbol(itemSymbol) || symbol is not null && itemSymbol != symbol) continue;
                    var order = Text(row, "order_id");
                    var side = Text(row, "side");
                    var time = Epoch(row, "executed_timestamp");
                    var price = Amount(row, "executed_price");
                    var quantity = Amount(row, "executed_quantity");
                    if (!IsId(order) || side is not ("BUY" or "SELL") ||
                        price <= 0 || quantity <= 0) throw new InvalidDataException("Orderly 历史成交回报无效。");
                    if (time < from || time > to) continue;
                    var baseAsset = itemSymbol[Prefix.Length..^Suffix.Length];
                    var feeAsset = Text(row, "fee_asset").ToUpperInvariant();
                    // The position side is not known from history, so a fixed unconfirmed label is
                    // used. The fee stays null when the row has no fee asset.
                    fills.Add(new TradeFill(time, Name, itemSymbol, side == "BUY" ? "买" : "卖", "未确认",
                        price, quantity, baseAsset, feeAsset.Length > 0 ? -OptionalAmount(row, "fee") : null,
                        feeAsset, OptionalAmount(row, "realized_pnl"), order, trade)
                        { RealizedPnlAsset = QuoteAsset });
            }
            // Stops once every id has been seen; a total of 0 ends after the first empty page.
            if (trades.Count == count) break;
        }
        // Newest fills come first.
        return fills.OrderByDescending(fill => fill.Time).ToArray();
    }

    private async Task<decimal> ReadFeeAsync(CancellationToken token)
    {
        await _feeLock.WaitAsync(token);
        try
        {
            // Serves the cached rate until its expiry; the lock keeps the check and refresh
            // atomic.
            if (_fee.Until > DateTimeOffset.UtcNow) return _fee.Fee;
            var data = (await ReadAsync("/client/info", token)).Data;
            // The reported rate is divided by 10000; for example, 5 becomes 0.0005.
            var taker = Amount(data, "futures_taker_fee_rate") / 10000M;
            // The account id must match case-insensitively, and the rate must lie in [0, 1).
            if (!string.Equals(Text(data, "account_id"), _account, StringComparison.OrdinalIgnoreCase) ||
                taker is < 0 or >= 1) throw new InvalidDataException("Orderly 账户或手续费回报无法核对。");
            // The fetched rate is cached for thirty seconds.
            _fee = (taker, DateTimeOffset.UtcNow.AddSeconds(30));
            return taker;
        }
        finally { _feeLock.Release(); }
    }

    private async Task<Sample> ReadAsync(string path, CancellationToken token, bool authenticated = true,
        string? body = null)
    {
        // The start time is both the signed timestamp and the StartedAt returned for observation
        // timing.
        var started = DateTimeOffset.UtcNow;
        var stamp = started.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Api + path);
        // no-cache is always sent. no-store is added for private requests in clear-only mode,
        // matching the Age check below.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = authenticated && AccountClearOnly };
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (authenticated)
        {
            if (body is null)
            {
                // Authenticated GETs get an empty form-encoded body, so a Content-Type header is
                // present although nothing is sent.
                request.Content = new ByteArrayContent([]);
                request.Content.Headers.ContentType = new("application/x-www-form-urlencoded");
            }
            request.Headers.Add("orderly-account-id", _account);
            request.Headers.Add("orderly-key", _publicKey);
            request.Headers.Add("orderly-timestamp", stamp);
            // The signed string is timestamp, method, "/v1", path with query, then the body (empty
            // for GET); for example "<ms>GET/v1/positions".
            request.Headers.Add("orderly-signature", Sign(stamp + request.Method.Method + "/v1" + path + body));
        }
        using var response = await _transport.SendAsync(request, token);
        // In clear-only mode, an HTTP 400 on order submission or order lookups (but not /trades)
        // is parsed first, so that specific rejection codes can be recognised.
        var closeSubmission = AccountClearOnly && body is not null && path == "/order";
        var closeLookup = AccountClearOnly && body is null && (path.StartsWith("/client/order/", StringComparison.Ordinal) ||
            path.StartsWith("/order/", StringComparison.Ordinal) && !path.EndsWith("/trades", StringComparison.Ordinal));
        if ((!closeSubmission && !closeLookup) || response.StatusCode != HttpStatusCode.BadRequest)
            response.EnsureSuccessStatusCode();
        // Any cached private reply in clear-only mode is rejected.
        if (authenticated && AccountClearOnly && response.Headers.Age > TimeSpan.Zero)
            throw new InvalidDataException("Orderly 返回了缓存的清仓数据。");
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = document.RootElement;
        if (Field(root, "success").ValueKind == JsonValueKind.False)
        {
            var code = Text(root, "code");
            // On a lookup, -1006 returns a Sample with default Data. Text then reads "", IsId
            // fails and ReadTerminalClearAsync returns null, so the attempt stays unproven.
            if (closeLookup && code == "-1006")
                return new(default, started, response.Headers.Date, default);
            // -1104 on a clear submission becomes a dedicated size-rejection exception.
            if (closeSubmission && code == "-1104") throw new ClearOrderSizeRejectedException();
        }
        // Any other 400 that skipped the first status check throws here.
        response.EnsureSuccessStatusCode();
        if (Field(root, "success").ValueKind != JsonValueKind.True)
            throw new InvalidDataException("Orderly 接口未返回成功。");
        var data = root.GetProperty("data");
        // The data is cloned because the JsonDocument is disposed when this method returns.
        return new(data.Clone(), started, response.Headers.Date, response.Headers.Age ?? TimeSpan.Zero);
    }

    private string Sign(string canonical)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        var bytes = Encoding.UTF8.GetBytes(canonical);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // The Ed25519 signature is encoded as unpadded base64url.
        return Convert.ToBase64String(signer.GenerateSignature()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private Market Current(string symbol)
    {
        RequireSymbol(symbol);
        // An entry older than five seconds counts as missing, so callers must refresh the snapshot
        // before trading.
        if (!_markets.TryGetValue(symbol, out var market) || DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
            throw new InvalidOperationException("Orderly 缺少最新盘口。");
        return market;
    }

    private static decimal Limit(Market market, bool buy, bool closing, decimal quantity, decimal reference)
    {
        // The reference must be positive and the quantity allowed by the rule. Closing needs Close
        // and no more than the open size on the side being closed (buying closes -Position).
        // Opening needs Open and a flat position.
        if (reference <= 0 || !market.Quantity.OrderUnits.Accepts(quantity) ||
            (closing ? !market.Close || quantity > (buy ? -market.Position : market.Position) : !market.Open || market.Position != 0))
            throw new InvalidOperationException("Orderly 委托数量、持仓或交易状态无效。");

        // A buy takes the lowest of MaxPrice, reference * 1.005 and mark * (1 + Range); a sell
        // mirrors this. For example, a buy with reference 100, mark 100 and Range 0.03 gives
        // min(100.5, 103) = 100.5.
        var raw = buy
            ? Math.Min(market.MaxPrice,
                Math.Min(reference * 1.005M, market.Mark * (1 + market.Range)))
            : Math.Max(market.MinPrice, Math.Max(reference * 0.995M, market.Mark * (1 - market.Range)));
        // 发布的价格阶梯从 min 开始；保守取整永不穿过所选价格界限。
        var price = market.MinPrice + (buy
            ? QuantityRule.RoundDown(raw - market.MinPrice, market.Tick)
            : QuantityRule.RoundUp(raw - market.MinPrice, market.Tick));
        // Rejects the price if raw fell below MinPrice, if the price leaves the bounds, or if it
        // would not cross the book (a buy below ask, a sell above bid). Opening orders must also
        // exceed the minimum notional at the lower of price and reference.
        if (raw < market.MinPrice || price <= 0 || price > market.MaxPrice ||
            (buy ? price < market.Ask : price > market.Bid) ||
            !closing && quantity * Math.Min(price, reference) <= market.Quantity.MinimumNotional)
            throw new InvalidOperationException("Orderly 当前盘口超出 IOC 价格保护或交易限额。");
        return price;
    }

    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol))
            throw new ArgumentException("Orderly 当前只支持已核对基础资产的 USDC 加密永续。");
    }

    /// <summary>
    /// Ids must be plain positive integers: no sign, spaces or zero.
    /// </summary>
    private static bool IsId(string value) => ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id != 0;
    /// <summary>
    /// Missing keys and non-object rows both yield a default element with ValueKind Undefined.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;

    /// <summary>
    /// Only numbers and strings produce text; booleans, null and missing fields read as "".
    /// </summary>
    private static string Text(JsonElement row, string key) => Field(row, key).ValueKind is JsonValueKind.Number or JsonValueKind.String ? Field(row, key).ToString() : "";

    private static decimal? OptionalAmount(JsonElement row, string key)
    {
        var value = Field(row, key).ValueKind;
        // Only a missing or null field gives null; any other unparsable value still throws through
        // Amount.
        return value is JsonValueKind.Undefined or JsonValueKind.Null ? (decimal?)null : Amount(row, key);
    }

    private static decimal Amount(JsonElement row, string key)
    {
        // A missing field reads as "", which fails to parse and throws, naming the key.
        if (!decimal.TryParse(Text(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException("Orderly 缺少可用的 " + key + "。");
        return value;
    }

    /// <summary>
    /// Millisecond epoch timestamps must be unsigned digits only.
    /// </summary>
    private static DateTimeOffset Epoch(JsonElement row, string key) =>
        long.TryParse(Text(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds)
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : throw new InvalidDataException("Orderly 缺少可用的 " + key + "。");

    private static bool TryTimestamp(JsonElement row, string field, out long time)
        => long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out time) && time > 0;

    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        var market = Current(symbol);
        // Requires clear-only mode, Close, and a non-pending target whose sign matches isLong, so
        // a positive Net must be described as long.
        if (!AccountClearOnly || !market.Close || market.ClearTarget is not { Pending: false } target ||
            target.Net > 0 != isLong)
            throw new InvalidOperationException("Orderly 尚未确认清仓目标。");
        return target.Describe();
    }

    // 任一已知条件不满足都不发单。
    private static ClearHolding RequireClearTarget(Market market, bool isBuy, bool reduceOnly, decimal units)
    {
        // The order must be reduce-only and opposite to the holding (a buy only against a short).
        // It may not exceed the absolute net size and must pass the quantity rule.
        if (!reduceOnly || !market.Close || market.ClearTarget is not { Pending: false } target ||
            target.Net > 0 == isBuy || units > Math.Abs(target.Net) || !market.Quantity.OrderUnits.Accepts(units))
            throw new ClearOrderNotSubmittedException("Orderly 清仓仓位或数量无效，本笔未发单。");
        return target;
    }

    private async Task<ClearHolding> CheckClearTargetAsync(string symbol, Market market,
        bool isBuy, bool reduceOnly, decimal units, decimal referencePrice, CancellationToken token)
    {
        // A non-positive reference price aborts before any network read.
        if (referencePrice <= 0) throw new ClearOrderNotSubmittedException("Orderly 清仓参考价无效，本笔未发单。");
        var target = RequireClearTarget(market, isBuy, reduceOnly, units);
        ClearHolding? current;
        // Each listed failure, including cancellation, becomes a not-submitted error, so a failed
        // re-read never leaves the outcome in doubt.
        try { current = await ReadClearHoldingAsync(symbol, token); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException or
            InvalidOperationException or KeyNotFoundException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException("Orderly 本笔未发单，无法复查仓位。" + ex.Message);
        }
        // Record equality compares every field, timestamps and pending flag included, so any
        // change since the snapshot aborts.
        if (!Equals(current, target)) throw new ClearOrderNotSubmittedException("Orderly 清仓仓位已变化，本笔未发单。");
        // Staleness is checked again because the re-read can take time.
        if (DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
            throw new ClearOrderNotSubmittedException("Orderly 清仓盘口已过期，本笔未发单。");
        return target;
    }

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var verified = await VerifyClearAsync(attempt, isLong, token);
        // Returns the exchange order id and the units still open, or null when the close is not
        // yet proven.
        return verified is var (order, remaining) ? (order.Id, remaining) : null;
    }

    private async Task<FinalCloseOrder?> ReadFinalClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var verified = await VerifyClearAsync(attempt, isLong, token);
        if (verified is not var (order, remaining)) return null;
        // Reports filled units and flags a partial close when something filled but units remain.
        return new(order.Filled, order.Filled > 0 && remaining > 0, false);
    }

    // 同一订单的终态、账户与历史成交共同验证；失败就继续重读。
    private async Task<(ClearOrder Order, decimal Remaining)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Without a recorded holding, the position before the close is taken to equal the order
        // size.
        var target = attempt.PositionBeforeClose;
        var before = target?.Units ?? attempt.OrderUnits;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Checks the attempt before any request: clear-only mode, this exchange, an allowlisted
        // symbol, a valid client id, units within the prior size, and a send time after the first
        // minute of the Unix epoch and at most five seconds in the future.
        if (!AccountClearOnly || attempt.Exchange != Name || !IsSymbol(attempt.Symbol) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) || attempt.OrderUnits <= 0 ||
            attempt.OrderUnits > before ||
            (attempt.ExchangeOrderId is { } idRaw && !IsId(idRaw)) ||
            attempt.SubmittedAtMilliseconds is not { } submitted ||
            submitted <= 60_000 || submitted > now + 5_000 ||
            target is not null and not { OpenType: 1 or 2, OpenedAtMilliseconds: > 0, EntryPrice: > 0 })
            return null;
        var order = await ReadTerminalClearAsync(attempt, isLong, token);
        // Without a recorded holding, the order must have filled completely. Its update time may
        // be at most 60 s ahead of local time and not before the recorded position update.
        if (order is null || target is null && order.Filled != before ||
            order.Updated > now + 60_000 ||
            target?.PositionUpdatedAtMilliseconds > order.Updated) return null;

        // History runs from the order's creation to the later of its update and now, so
        // late-indexed fills are included.
        var trades = await ReadTradeHistoryAsync(attempt.Symbol,
            DateTimeOffset.FromUnixTimeMilliseconds(order.Created),
            DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(order.Updated, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())),
            token);
        // For example, a prior size of 5 with 2 filled leaves 3.
        var remaining = before - order.Filled;
        // Every trade in the window must belong to this order, be on the closing side and not be
        // later than the order's update, and together they must sum to the filled amount.
        if (trades.Any(fill => fill.OrderId != order.Id || fill.Side != (isLong ? "卖" : "买") ||
                fill.Time.ToUnixTimeMilliseconds() > order.Updated) ||
            trades.Sum(static fill => fill.Quantity) != order.Filled)
            return null;
        var current = await ReadClearHoldingAsync(attempt.Symbol, token);
        // A full close is proven only when no holding remains.
        if (remaining == 0)
            return current is null ? (order, remaining) : null;
        // For a partial close, the live holding must show the signed remainder, the same margin
        // and opening time, and no pending quantity. With nothing filled, its update time and
        // entry must be unchanged; with fills, it must be updated no earlier than the last fill.
        if (target is null || current is null || current.Pending || current.Margin != order.Margin ||
            current.Net != (isLong ? remaining : -remaining) || current.Created != target.OpenedAtMilliseconds ||
            order.Filled == 0 && (current.Updated != target.PositionUpdatedAtMilliseconds ||
                current.Entry != target.EntryPrice) ||
            order.Filled > 0 && current.Updated < trades.Max(static fill => fill.Time.ToUnixTimeMilliseconds()))
            return null;
        return (order, remaining);
    }

    private async Task<ClearOrder?> ReadTerminalClearAsync(PerpetualOrderAttempt attempt, bool isLong,
        CancellationToken token)
    {
        // Looks the order up by exchange id when known, otherwise by client id, which covers a
        // submission whose reply was lost.
        var path = attempt.ExchangeOrderId is { } id
            ? "/order/" + id
            : "/client/order/" + attempt.ClientOrderId;
        var data = (await ReadAsync(path, token)).Data;
        var order = Text(data, "order_id");
        var type = Text(data, "type");
        var status = Text(data, "status");
        var margin = ReadMargin(Text(data, "margin_mode"));
        // Accepts only a terminal reduce-only MARKET or IOC order matching the attempt's ids,
        // symbol, closing side, margin and quantity; IOC is refused when a holding was recorded.
        // FILLED must be complete and REJECTED empty, and creation must be within 60 s of the
        // recorded send time.
        if (!IsId(order) || attempt.ExchangeOrderId is { } expected && expected != order ||
            Text(data, "client_order_id") != attempt.ClientOrderId ||
            Text(data, "symbol") != attempt.Symbol ||
            Text(data, "side") != (isLong ? "SELL" : "BUY") ||
            type is not ("MARKET" or "IOC") ||
            type == "IOC" && attempt.PositionBeforeClose is not null ||
            Field(data, "reduce_only").ValueKind != JsonValueKind.True ||
            margin == 0 || attempt.PositionBeforeClose is { } before && before.OpenType != margin ||
            status is not ("FILLED" or "CANCELLED" or "REJECTED") ||
            OptionalAmount(data, "quantity") != attempt.OrderUnits ||
            OptionalAmount(data, "total_executed_quantity") is not { } filled ||
            filled < 0 || filled > attempt.OrderUnits ||
            status == "FILLED" && filled != attempt.OrderUnits ||
            status == "REJECTED" && filled != 0 ||
            !TryTimestamp(data, "created_time", out var created) ||
            !TryTimestamp(data, "updated_time", out var updated) || updated < created ||
            Math.Abs((decimal)created - attempt.SubmittedAtMilliseconds.GetValueOrDefault()) > 60_000) return null;
        return new(order, filled, created, updated, margin);
    }
    /// <summary>
    /// Quantity rule, top of book, mark, price tick and bounds, position and permissions as
    /// validated by one snapshot.
    /// </summary>
    private sealed record Market(PerpetualQuantityRule Quantity, decimal Bid, decimal Ask, decimal Mark, decimal Tick,
        decimal MinPrice, decimal MaxPrice, decimal Range, decimal Position, string MarginMode, DateTimeOffset Observed,
        bool Open, bool Close, ClearHolding? ClearTarget);

    /// <summary>
    /// Data is a detached clone; ServerTime comes from the Date header and Age from the Age header,
    /// zero when absent.
    /// </summary>
    private sealed record Sample(JsonElement Data, DateTimeOffset StartedAt, DateTimeOffset? ServerTime, TimeSpan Age);

    private sealed record ClearHolding(decimal Net, decimal Entry, int Margin, long Created, long Updated,
        bool Pending)
    {
        /// <summary>
        /// Passes the margin code, absolute size, open and update times and entry price to the
        /// ClosePositionBefore that VerifyClearAsync later compares with the live holding.
        /// </summary>
        internal ClosePositionBefore Describe() => new(
            0, Margin, 0, Math.Abs(Net), Created, null, Updated, null, Entry, null);
    }

    /// <summary>
    /// Filled is total_executed_quantity; Created and Updated are epoch milliseconds, and Margin is
    /// the code from ReadMargin.
    /// </summary>
    private sealed record ClearOrder(string Id, decimal Filled, long Created, long Updated, int Margin);
}

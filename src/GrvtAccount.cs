/*
 * Connects a GRVT USDT-perpetual subaccount. It logs in with an API key to get a session cookie,
 * reads equity, positions and fills from the trades API, and reads instrument and book data from
 * the public market API to build a trading snapshot. ReadTradingSnapshotAsync caches a Market per
 * symbol, holding the instrument hash, size scale, tick, quantity rule and net position.
 * SubmitMarketAsync refuses any symbol without that entry, so a snapshot must come before an
 * order. In clear-only mode, submission re-checks the live position, and the receipt, like
 * RecoverClearAsync, reads the order's terminal state to reconcile the close. Authenticated calls
 * all go through PostAsync, which reuses the session until shortly before it expires.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Nethereum.Signer;

namespace bianokxnew;

/// <summary>GRVT USDT 永续子账户：API 密钥登录读取净值、持仓与成交；签名私钥签署 IOC 限价委托。</summary>
internal sealed class GrvtAccount(string apiKey, string subaccount, HttpClient? client, string signingKey) :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    internal const string Name = "GRVT";
    private static readonly Uri LoginAddress = new("https://edge.grvt.io/auth/api_key/login");
    private const string TradesAddress = "https://trades.grvt.io/full/v1";
    private const string MarketAddress = "https://market-data.grvt.io/full/v1";
    /// <summary>吃单手续费按 0.045% 估算。</summary>
    private const decimal StandardTakerFee = 0.00045m;
    /// <summary>IOC 限价相对参考价最多偏离 0.5%。</summary>
    private const decimal SlippageLimit = 0.005m;
    /// <summary>
    /// Shared fallback client used when none is injected. Cookies are off because PostAsync sets
    /// the Cookie header itself.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All
    })
    { Timeout = TimeSpan.FromSeconds(8) };
    private readonly HttpClient _client = client ?? Client;
    /// <summary>
    /// Filled only by ReadTradingSnapshotAsync. Each snapshot replaces the symbol's entry,
    /// including the net position that clear-only checks compare against.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the first login, then replaced on every re-login.
    /// </summary>
    private (string Cookie, string Account, DateTime Expires)? _session;

    public string Exchange => Name;
    public bool AccountClearOnly { get; init; }

    internal static bool IsSymbol(string symbol) =>
        PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol));

    /// <summary>以太坊私钥：64 位十六进制，可带 0x 前缀。</summary>
    internal static bool ValidSigningKey(string key)
    {
        // The 0x prefix is stripped case-insensitively. Exactly 64 hex digits must remain, and all
        // zeros is rejected.
        var hex = key.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? key[2..] : key;
        return hex.Length == 64 && hex.All(char.IsAsciiHexDigit) && hex.Any(digit => digit != '0');
    }

    /// <summary>API 密钥非空，版本栏填写的是正整数子账户编号。</summary>
    internal static bool ValidCredentials(string key, string? version) =>
        !string.IsNullOrWhiteSpace(key) && ulong.TryParse(version, NumberStyles.None,
            CultureInfo.InvariantCulture, out var id) && id > 0;

    /// <summary>
    /// All three values are compared exactly with ordinal string equality.
    /// </summary>
    internal bool MatchesConfiguration(string key, string account, string signer) =>
        key == apiKey && account == subaccount && signer == signingKey;

    /// <summary>GRVT 自定义单号须在 2^63 到 2^64-1 之间。</summary>
    public string NewClientOrderId() =>
        (BinaryPrimitives.ReadUInt64LittleEndian(RandomNumberGenerator.GetBytes(8)) | 1UL << 63)
        .ToString(CultureInfo.InvariantCulture);

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        // ReadAsync has already ensured a result property exists, so GetProperty here only reads
        // it.
        var summary = (await PostAsync("/account_summary", new { sub_account_id = subaccount }, token))
            .GetProperty("result");
        // Any settle currency other than USDT fails the read instead of returning a
        // foreign-currency equity.
        if (Text(summary, "settle_currency") != "USDT")
            throw new InvalidDataException("GRVT 子账户结算币种不是 USDT。");
        return Amount(summary, "total_equity");
    }

    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        // A null symbol lists every supported instrument; a given one must pass Validate first.
        if (symbol != null) Validate(symbol);
        var positions = new List<VenueContractPosition>();
        foreach (var row in await ReadPositionRowsAsync(token))
        {
            var instrument = Text(row, "instrument");
            if (!IsSymbol(instrument) || symbol != null && instrument != symbol) continue;
            // Size is a signed net: its sign picks the side and its absolute value the units, e.g.
            // -3 shows as a 3-unit short.
            var net = Amount(row, "size");
            if (net == 0) continue;
            positions.Add(new VenueContractPosition(instrument, new VenuePositionDisplay(
                net > 0, Math.Abs(net), "币", Number(row, "entry_price"),
                Number(row, "unrealized_pnl"), "USDT")));
        }
        return [.. positions];
    }

    /// <summary>
    /// soleSourceWithoutHistory 时取消查询会保留已读到的页，其余情况取消即抛出。
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        bool soleSourceWithoutHistory = false)
    {
        if (symbol != null) Validate(symbol);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        // The caller's soleSourceWithoutHistory becomes retainOnCancellation, so cancellation can
        // end the loop early with partial results.
        await foreach (var row in ReadFillRowsAsync(from, to, token, soleSourceWithoutHistory))
        {
            var instrument = Text(row, "instrument");
            if (!IsSymbol(instrument) || symbol != null && instrument != symbol) continue;
            // The one-way label and a null realized PnL make ParseFill use the exchange-reported
            // realized PnL.
            var fill = ParseFill(row, instrument, "单向", null);
            // The same trade id seen twice must carry identical data.
            if (fills.TryGetValue(fill.TradeId, out var existing) && existing != fill)
                throw new InvalidDataException("GRVT 返回了冲突的成交数据。");
            fills[fill.TradeId] = fill;
        }
        // Newest fill first, with duplicate trade ids merged.
        return [.. fills.Values.OrderByDescending(fill => fill.Time)];
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        Validate(symbol);
        // The instrument request, book request and position read run concurrently. WhenAll
        // rethrows if any one fails, and no cache entry is written in that case.
        var instrumentTask = PostPublicAsync("/instrument", new { instrument = symbol }, token);
        // The time is captured before the book request, so the snapshot never looks fresher than
        // the book.
        var bookTime = DateTimeOffset.UtcNow;
        var bookTask = PostPublicAsync("/mini", new { instrument = symbol }, token);
        var positionTask = ReadNetAsync(symbol, token);
        await Task.WhenAll(instrumentTask, bookTask, positionTask);
        var row = await instrumentTask;
        var book = await bookTask;
        var net = await positionTask;
        // Checks that both replies echo the symbol, that quote and kind match, and that
        // base_decimals is an unsigned integer of at most 18; NumberStyles.None rejects a sign.
        if (Text(row, "instrument") != symbol || Text(row, "quote") != "USDT" ||
            Text(row, "kind") != "PERPETUAL" || Text(book, "instrument") != symbol ||
            !int.TryParse(Text(row, "base_decimals"), NumberStyles.None, CultureInfo.InvariantCulture,
                out var decimals) || decimals > 18)
            throw new InvalidDataException("GRVT 合约参数无效。");
        var rule = new PerpetualQuantityRule(Text(row, "base"), 1,
            new QuantityRule(Amount(row, "min_size"), Amount(row, "min_size"), Amount(row, "max_position_size")),
            Amount(row, "min_notional"));
        var bid = Amount(book, "best_bid_price");
        var ask = Amount(book, "best_ask_price");
        // A book with ask equal to bid is accepted; a crossed book or a non-positive bid is not.
        if (!rule.IsValid || bid <= 0 || ask < bid) throw new InvalidDataException("GRVT 数量规则或盘口无效。");
        // Scale is 10 raised to base_decimals, e.g. 9 decimals give 1,000,000,000; the cap of 18
        // keeps it well within decimal's range.
        var scale = 1m;
        for (var i = 0; i < decimals; i++) scale *= 10;
        _markets[symbol] = new Market(Text(row, "instrument_hash"), scale, Amount(row, "tick_size"), rule, net);
        // Without a signing key the account can only read, so neither side may be traded.
        var canSign = ValidSigningKey(signingKey);
        // Net splits into two sides, e.g. net -2 gives long 0 and short 2. Opening needs a signing
        // key and not clear-only, closing needs only the key, and batches are allowed only in
        // clear-only mode.
        return new PerpetualTradingSnapshot(rule, new PositionBook(bid, ask), bookTime, StandardTakerFee,
            Math.Max(net, 0), Math.Max(-net, 0), OpeningAllowed: canSign && !AccountClearOnly,
            ClosingAllowed: canSign)
        { TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
    }

    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        Validate(symbol);
        // The key is checked before any parameter, so a read-only account never reaches the order
        // checks.
        if (!ValidSigningKey(signingKey))
            throw new ClearOrderNotSubmittedException("请在设置页填写 GRVT 下单签名私钥。");
        // The client id must be an unsigned decimal of at least 2^63, as NewClientOrderId
        // produces. The symbol must be cached by an earlier snapshot, and its rule must accept the
        // units.
        if (!ulong.TryParse(clientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var clientId) ||
            clientId < 1UL << 63 || referencePrice <= 0 || !_markets.TryGetValue(symbol, out var market) ||
            !market.Rule.OrderUnits.Accepts(orderUnits))
            throw new ClearOrderNotSubmittedException("GRVT 委托参数或合约规则尚未校验，本笔未发单。");
        ClosePositionBefore? target = null;
        // The position is re-read right before sending; any change since the snapshot blocks the
        // order.
        if (AccountClearOnly)
            await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, token, async () =>
            {
                target = DescribeClosePosition(symbol, !isBuy);
                // Requires a reduce-only order no larger than the cached position, and a live net
                // exactly equal to the snapshot's net.
                if (!reduceOnly || orderUnits > target.Units || await ReadNetAsync(symbol, token) != market.Net)
                    throw new ClearOrderNotSubmittedException("GRVT 仓位数量已变化或超过可平数量，本笔未发单。");
            });
        // Buys round the limit down and sells round it up, so it never moves beyond the slippage.
        var limit = isBuy
            ? QuantityRule.RoundDown(referencePrice * (1 + SlippageLimit), market.Tick)
            : QuantityRule.RoundUp(referencePrice * (1 - SlippageLimit), market.Tick);
        // The send time is reused for the order expiry, the receipt and the fill-search window.
        var sent = DateTimeOffset.UtcNow;
        // With reference 100.03 and tick 0.1, a buy limit is 100.53015 rounded down to 100.5 and a
        // sell is 99.52985 rounded up to 99.6. The subaccount is parsed as an unsigned number
        // here, and the nonce is a random 32-bit value.
        var order = GrvtOrderSignature.BuildIoc(
            new EthECKey(signingKey),
            ulong.Parse(subaccount, CultureInfo.InvariantCulture), symbol, market.Hash, market.SizeScale,
            orderUnits, limit, isBuy, reduceOnly, clientId,
            BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(4)),
            // Expiration is in nanoseconds; an IOC order needs only a short validity.
            sent.AddMinutes(5).ToUnixTimeMilliseconds() * 1_000_000);
        // Only the create_order round trip is timed, not the signing above.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = (await PostAsync("/create_order", order, token)).GetProperty("result");
        var orderId = Text(result, "order_id");
        // The reply must carry an order id and echo this request's client id; otherwise the order
        // is treated as unconfirmed.
        if (orderId.Length == 0 || Text(result.GetProperty("metadata"), "client_order_id") != clientOrderId)
            throw new InvalidDataException("GRVT 委托受理结果与本次请求不符。");
        // Storing the exchange order id lets ReadTerminalAsync query by it instead of by client
        // id.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = orderId,
            PositionBeforeClose = target
        };
        // Fills are read lazily through ReadFillsAsync, searching around the send time for this
        // order id.
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", orderId,
            referencePrice, sent, timer.Elapsed, token => ReadFillsAsync(symbol, orderId, isBuy, reduceOnly, sent, token))
        {
            // Null while the order is open; a cancelled IOC may retry its unfilled rest.
            ReadFinalCloseOrder = target == null ? null : async token =>
                await ReadTerminalAsync(attempt, !isBuy, token) is { } final
                    ? new FinalCloseOrder(final.Filled, final.Status == "CANCELLED")
                    : null,
            RequiresFinalCloseProof = target != null
        };
    }

    /// <summary>
    /// A target exists only in clear-only mode, with a nonzero cached net whose sign matches the
    /// requested side; anything else throws.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        AccountClearOnly && _markets.TryGetValue(symbol, out var market) && market.Net != 0 && market.Net > 0 == isLong
            ? new ClosePositionBefore(0, 0, 3, Math.Abs(market.Net))
            : throw new InvalidOperationException("GRVT 尚未确认清仓目标。");

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Records written before the position was journalled count the order itself as the whole
        // position.
        var units = attempt.PositionBeforeClose?.Units ?? attempt.OrderUnits;
        // Returns null when not clear-only, for another exchange or unsupported symbol, for
        // non-positive units, for an order larger than the position, or while the order is still
        // open.
        if (!AccountClearOnly || attempt.Exchange != Name || !IsSymbol(attempt.Symbol) ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > units ||
            await ReadTerminalAsync(attempt, isLong, token) is not { } final) return null;
        // E.g. a 5-unit long with 2 filled leaves 3, so the live net must be exactly 3, or -3 for
        // a short.
        var remaining = units - final.Filled;
        var net = await ReadNetAsync(attempt.Symbol, token);
        // The side must hold exactly what the fill left; the other side may not have been opened.
        if ((isLong ? net : -net) != remaining)
            throw new InvalidDataException("GRVT 原委托已终结，当前仓位与原委托的余量不一致。");
        return (final.OrderId, remaining);
    }

    /// <summary>Null while the order is still open; a finished order must be the journalled close.</summary>
    private async Task<(string OrderId, string Status, decimal Filled)?> ReadTerminalAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Queries by exchange order id when one was recorded, otherwise by the journalled client
        // id.
        var order = (await PostAsync("/order", attempt.ExchangeOrderId is { Length: > 0 } id
            ? new { sub_account_id = subaccount, order_id = id }
            : (object)new { sub_account_id = subaccount, client_order_id = attempt.ClientOrderId }, token))
            .GetProperty("result");
        // Only the first leg is compared with the attempt.
        var leg = order.GetProperty("legs")[0];
        var state = order.GetProperty("state");
        var status = Text(state, "status");
        // A close of a long must be a sell, so is_buying_asset has to differ from isLong; the
        // order must also be reduce-only with the attempted size.
        if (Text(order.GetProperty("metadata"), "client_order_id") != attempt.ClientOrderId ||
            Text(leg, "instrument") != attempt.Symbol || Flag(leg, "is_buying_asset") == isLong ||
            !Flag(order, "reduce_only") || Amount(leg, "size") != attempt.OrderUnits)
            throw new InvalidDataException("GRVT 订单查询结果与原清仓委托不符。");
        // Any status other than these three counts as still open and yields null.
        if (status is not ("FILLED" or "CANCELLED" or "REJECTED")) return null;
        // An unparsable first traded_size becomes -1, which the range check below rejects.
        var filled = ParseDecimal(state.GetProperty("traded_size")[0].ToString()) ?? -1;
        // FILLED requires the full size, while CANCELLED or REJECTED may carry any partial fill
        // within the order size.
        if (filled < 0 || filled > attempt.OrderUnits || status == "FILLED" && filled != attempt.OrderUnits)
            throw new InvalidDataException("GRVT 订单终态与累计成交数量不符。");
        return (Text(order, "order_id"), status, filled);
    }

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string orderId, bool isBuy, bool closing, DateTimeOffset sent, CancellationToken token)
    {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        // Searches from one minute before sending to one minute after now. Fills of other orders
        // are skipped, but this order's fills with the wrong instrument or side throw.
        await foreach (var row in ReadFillRowsAsync(sent.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1), token))
        {
            if (Text(row, "order_id") != orderId) continue;
            if (Text(row, "instrument") != symbol || Flag(row, "is_buyer") != isBuy)
                throw new InvalidDataException("GRVT 分笔成交与委托不符。");
            // An opening buy or a closing sell is labelled 多仓, the other two cases 空仓. Opening
            // fills record realized PnL 0, closing fills the exchange's value.
            var fill = ParseFill(row, symbol, isBuy != closing ? "多仓" : "空仓", closing ? null : 0);
            if (fills.TryGetValue(fill.TradeId, out var existing) && existing != fill)
                throw new InvalidDataException("GRVT 返回了冲突的成交数据。");
            fills[fill.TradeId] = fill;
        }
        // Returned in dictionary order, not sorted by time.
        return [.. fills.Values];
    }

    /// <summary>realizedPnl 为空时取交易所报的已实现盈亏。GRVT 的手续费为正表示支出。</summary>
    private static TradeFill ParseFill(JsonElement row, string symbol, string positionSide, decimal? realizedPnl)
    {
        var tradeId = Text(row, "trade_id");
        var orderId = Text(row, "order_id");
        var price = Amount(row, "price");
        var units = Amount(row, "size");
        // An empty trade or order id, or a non-positive price or size, rejects the row.
        if (tradeId.Length == 0 || orderId.Length == 0 || price <= 0 || units <= 0)
            throw new InvalidDataException("GRVT 返回了无法识别的分笔成交。");
        // The fee sign is flipped, so a positive fee paid is stored as a negative amount; a
        // missing fee stays null.
        return new TradeFill(Time(row, "event_time"), Name, symbol, Flag(row, "is_buyer") ? "买" : "卖",
            positionSide, price, units, "币", Number(row, "fee") is { } fee ? -fee : null, "USDT",
            realizedPnl ?? Number(row, "realized_pnl"), orderId, tradeId);
    }

    private async IAsyncEnumerable<JsonElement> ReadFillRowsAsync(
        DateTimeOffset from, DateTimeOffset to,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token,
        bool retainOnCancellation = false)
    {
        // Every cursor seen is remembered to detect a server that repeats a page.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var cursor = "";
        while (true)
        {
            JsonElement page;
            try
            {
                // Times are sent in nanoseconds, up to 1000 rows per page; the first page uses an
                // empty cursor.
                page = await PostAsync("/fill_history", new
                {
                    sub_account_id = subaccount,
                    kind = new[] { "PERPETUAL" },
                    start_time = Nanoseconds(from),
                    end_time = Nanoseconds(to),
                    limit = 1000,
                    cursor
                }, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                // Cancellation is swallowed only when the caller asked to retain rows and this
                // token was cancelled; rows already yielded stay with the caller.
                yield break;
            }
            foreach (var row in page.GetProperty("result").EnumerateArray()) yield return row;
            // A missing next field also reads as "" and ends the pages.
            cursor = Text(page, "next");
            // An empty cursor ends the pages; a repeated one would loop forever.
            if (cursor.Length == 0) yield break;
            if (!cursors.Add(cursor)) throw new InvalidDataException("GRVT 重复返回同一页成交。");
        }
    }

    private async Task<JsonElement[]> ReadPositionRowsAsync(CancellationToken token) =>
        [.. (await PostAsync("/positions", new { sub_account_id = subaccount, kind = new[] { "PERPETUAL" } }, token))
            .GetProperty("result").EnumerateArray()];

    /// <summary>GRVT 为单向净持仓：正数为多，负数为空。</summary>
    private async Task<decimal> ReadNetAsync(string symbol, CancellationToken token) =>
        (await ReadPositionRowsAsync(token)).Where(row => Text(row, "instrument") == symbol)
        .Sum(row => Amount(row, "size"));

    /// <summary>API 密钥登录得到 gravity 会话 Cookie 和账户编号，过期前一分钟重新登录。</summary>
    private async Task<(string Cookie, string Account)> LoginAsync(CancellationToken token)
    {
        // The cached session is reused until one minute before its cookie expires.
        if (_session is { } session && session.Expires > DateTime.UtcNow.AddMinutes(1))
            return (session.Cookie, session.Account);
        using var request = new HttpRequestMessage(HttpMethod.Post, LoginAddress)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { api_key = apiKey }), Encoding.UTF8, "application/json")
        };
        using var response = await _client.SendAsync(request, token);
        var cookies = new CookieContainer();
        // Cookies are parsed only from a successful response, so a failed login leaves gravity
        // null and throws below.
        if (response.IsSuccessStatusCode && response.Headers.TryGetValues("Set-Cookie", out var headers))
            foreach (var header in headers) cookies.SetCookies(LoginAddress, header);
        var gravity = cookies.GetCookies(LoginAddress)["gravity"];
        var account = response.Headers.TryGetValues("X-Grvt-Account-Id", out var ids) ? ids.FirstOrDefault() : null;
        if (gravity == null || string.IsNullOrEmpty(account))
            throw new InvalidOperationException("GRVT API 密钥登录失败，请检查 API Key。");
        // The session stores the cookie as name=value with its expiry in UTC, to match the
        // comparison against UtcNow.
        _session = (gravity.Name + "=" + gravity.Value, account, gravity.Expires.ToUniversalTime());
        return (_session.Value.Cookie, account);
    }

    private async Task<JsonElement> PostAsync(string path, object body, CancellationToken token)
    {
        // Each authenticated call logs in first when the session is missing or about to expire.
        var (cookie, account) = await LoginAsync(token);
        using var request = Request(TradesAddress + path, body);
        request.Headers.Add("Cookie", cookie);
        request.Headers.Add("X-Grvt-Account-Id", account);
        return await ReadAsync(request, path, token);
    }

    private async Task<JsonElement> PostPublicAsync(string path, object body, CancellationToken token)
    {
        using var request = Request(MarketAddress + path, body);
        // Public calls return the result element directly, and send no cookie or account header.
        return (await ReadAsync(request, path, token)).GetProperty("result");
    }

    private static HttpRequestMessage Request(string address, object body) => new(HttpMethod.Post, address)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
    };

    private async Task<JsonElement> ReadAsync(HttpRequestMessage request, string path, CancellationToken token)
    {
        using var response = await _client.SendAsync(request, token);
        // The body is parsed before the status check so that error code and message can be
        // reported; a non-JSON body throws while parsing.
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // Errors come as code and message without a result, with or without an HTTP error status.
        if (!response.IsSuccessStatusCode || !document.RootElement.TryGetProperty("result", out _))
            throw new InvalidOperationException(
                $"GRVT {path} 返回错误 {Text(document.RootElement, "code")} {Text(document.RootElement, "message")}".TrimEnd() + "。");
        // The clone keeps the data valid after the document is disposed.
        return document.RootElement.Clone();
    }

    private static void Validate(string symbol)
    {
        if (!IsSymbol(symbol))
            throw new ArgumentException("请输入 GRVT USDT 永续合约代码，例如 BTC_USDT_Perp。", nameof(symbol));
    }

    /// <summary>
    /// Milliseconds times one million, so anything finer than a millisecond is dropped.
    /// </summary>
    private static string Nanoseconds(DateTimeOffset time) =>
        (time.ToUnixTimeMilliseconds() * 1_000_000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Integer division turns nanoseconds into milliseconds, truncating the remainder.
    /// </summary>
    private static DateTimeOffset Time(JsonElement row, string field) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, field), CultureInfo.InvariantCulture) / 1_000_000);

    /// <summary>
    /// Only a JSON true counts; the string "true" or a missing field gives false.
    /// </summary>
    private static bool Flag(JsonElement row, string field) =>
        row.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.True;

    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";

    private static decimal? ParseDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    /// <summary>
    /// Returns null for a missing field or unparsable text instead of throwing.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) => ParseDecimal(Text(row, field));

    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException($"GRVT 缺少 {field}。");

    /// <summary>
    /// Net is the signed position at snapshot time, which SubmitMarketAsync and
    /// DescribeClosePosition compare against.
    /// </summary>
    private sealed record Market(string Hash, decimal SizeScale, decimal Tick, PerpetualQuantityRule Rule, decimal Net);
}

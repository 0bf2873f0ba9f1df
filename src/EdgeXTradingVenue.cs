/*
 * Trades edgeX USDC perpetuals and reads account state by combining public metadata with the
 * private account-asset response. ReadTradingSnapshotAsync builds a Market and caches it per
 * symbol. PreflightMarketAsync and SubmitMarketAsync then use that cached entry only while it is
 * under 5 seconds old: they derive a protective limit price, sign the order through
 * EdgeXOrderSignature and post it. The returned receipt carries callbacks that read the order and
 * its fills afterwards. In clear-only mode the snapshot also records the current holding, and
 * submission re-reads that holding before sending. VerifyClearAsync proves the close by
 * cross-checking the order, its fills, the position transactions and the holding left afterwards.
 * Every HTTP call goes through SendAsync, which signs private paths.
 */
using Nethereum.Signer;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed partial class EdgeXTradingVenue :
    IRecoverableAccountCloseVenue, IPerpetualTradingVenue,
    IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    /// <summary>
    /// Private endpoints used when locating an order and proving a clear. The other calls pass
    /// their paths inline.
    /// </summary>
    private const string ClientOrderPath = "/api/v2/private/order/getOrderByClientOrderId";
    private const string OrderHistoryPath = "/api/v2/private/order/getHistoryOrderPage";
    /// <summary>
    /// Every accepted symbol ends with this text, and the symbol minus it is the base asset. It
    /// also labels the quote, settlement and PnL assets.
    /// </summary>
    internal const string Quote = "USDC";
    private const string AccountPath = "/api/v2/private/account/getAccountAsset";
    private const string OrderPath = "/api/v2/private/order/getOrderById";
    private const string FillsPath = "/api/v2/private/order/getHistoryOrderFillTransactionPage";
    private const string PositionTransactionsPath = "/api/v2/private/account/getPositionTransactionPage";
    /// <summary>
    /// Shared default transport when none is injected. Because redirects are not followed, a 3xx
    /// reply reaches EnsureSuccessStatusCode in SendAsync and throws there.
    /// </summary>
    private static readonly HttpClient Client = new(
        new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        })
    {
        // The limit covers each whole request, so a stalled read fails within 8 seconds instead of
        // hanging a trade.
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Per-symbol cache written only by ReadTradingSnapshotAsync and read through Current. Entries
    /// are whole records replaced with `with`, never mutated in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Carries every request. It is either the injected client or the shared static one.
    /// </summary>
    private readonly HttpClient _transport;
    /// <summary>
    /// _account holds the canonical decimal text of the account id. Responses are matched against
    /// it by string comparison, so its formatting must match the server's.
    /// </summary>
    private readonly string _key, _secret, _passphrase, _account;
    /// <summary>
    /// Null when the constructor got an empty signer. Reads still work, but SubmitMarketAsync
    /// refuses to trade.
    /// </summary>
    private readonly EthECKey? _signer;

    // 清仓模式：只允许减少当前持仓，并在发单前后复核持仓。
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Rejects bad credentials before storing anything. It also normalises the account through Id,
    /// so "007" is stored as "7" and can equal the ids echoed in responses.
    /// </summary>
    internal EdgeXTradingVenue(string key, string secret,
        string passphrase, string account, string signer,
        HttpClient? transport = null)
    {
        if (!ValidCredentials(key, secret, passphrase, account, signer))
            throw new ArgumentException(
                "edgeX Perps V2 的 API 凭证、账户编号或签名私钥格式无效。");
        _account = Id(account).ToString(CultureInfo.InvariantCulture);
        _key = key;
        _secret = secret;
        _passphrase = passphrase;
        // An empty signer is accepted by ValidCredentials and simply leaves _signer null.
        if (signer.Length > 0) _signer = new EthECKey(signer);
        // Tests or callers can inject a transport. Otherwise the shared client with its 8-second
        // timeout is used.
        _transport = transport ?? Client;
    }

    /// <summary>
    /// One nonzero net holding for a contract. Record equality over all five fields lets
    /// CheckClearTargetAsync detect any change between snapshot and submit. Describe passes the
    /// absolute size, the term timestamps and count, and the entry price |OpenValue / Net|. For
    /// example, Net -2 with OpenValue -60000 gives size 2 and entry 30000. Net is never zero here,
    /// because ParseClearHolding returns null for a flat position.
    /// </summary>
    private sealed record ClearHolding(
        decimal Net, decimal OpenValue, long Term, long Created,
        long Updated)
    {
        // Term 为持仓周期计数，Created/Updated 为毫秒 Unix 时间。
        internal ClosePositionBefore Describe() => new(
            0L,
            1,
            0,
            Math.Abs(Net),
            Created,
            Term,
            Updated,
            null,
            Math.Abs(OpenValue / Net),
            null);
    }

    /// <summary>
    /// One decoded response. Data is a clone of the `data` element. Server comes from
    /// `responseTime`, Start is the local clock just before sending, and Age is the HTTP Age
    /// header, or zero when the header is absent.
    /// </summary>
    private sealed record Sample(JsonElement Data, DateTimeOffset Server,
        DateTimeOffset Start, TimeSpan Age);

    /// <summary>
    /// Contract rules plus signing-domain values from metadata. The trailing fields stay at their
    /// defaults until ReadTradingSnapshotAsync fills them. CanClose defaults to false, so a Market
    /// read only by ReadMarketAsync cannot pass PrepareLimit for a closing order. FeeLimit starts
    /// as the larger default fee rate and is later replaced by the larger account-level rate, which
    /// the order signature uses.
    /// </summary>
    private sealed record Market(string Id, string QuoteId, ulong ChainId,
        string VerifyingContract, ulong Resolution, ulong QuoteResolution,
        PerpetualQuantityRule Quantity, decimal Tick, decimal Taker,
        decimal FeeLimit, decimal OpenMaximum, bool CanOpen,
        bool CanClose = false, decimal Bid = 0m, decimal Ask = 0m,
        DateTimeOffset Observed = default, ClearHolding? Holding = null);

    /// <summary>
    /// Turns one position row into a ClearHolding, or null when flat. Rows for another account,
    /// coin or contract throw rather than being skipped.
    /// </summary>
    private ClearHolding? ParseClearHolding(JsonElement row, Market market)
    {
        // A default JsonElement, as returned by SingleOrDefault when no row matched, means there
        // is no position.
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        if (EdgeXMarketData.Text(row, "accountId") != _account ||
            EdgeXMarketData.Text(row, "coinId") != market.QuoteId ||
            EdgeXMarketData.Text(row, "contractId") != market.Id)
            throw new InvalidDataException("edgeX 清仓持仓账户或合约不符。");
        decimal net = Amount(row, "openSize");
        if (net == 0m) return null;
        // The sign picks which term fields to read. For example, net 1.5 reads
        // `longTermCreatedTime`, `longTermUpdatedTime` and `longTermCount`.
        string term = net > 0m ? "long" : "short";
        decimal openValue = Amount(row, "openValue");
        long created = Epoch(row, term + "TermCreatedTime").ToUnixTimeMilliseconds();
        long updated = Epoch(row, term + "TermUpdatedTime").ToUnixTimeMilliseconds();
        // A zero openValue would give Describe an entry price of zero, which VerifyClearAsync
        // treats as unproven. The count must be plain unsigned digits.
        if (openValue == 0m || updated < created ||
            !long.TryParse(EdgeXMarketData.Text(row, term + "TermCount"),
                NumberStyles.None, CultureInfo.InvariantCulture, out long count))
            throw new InvalidDataException("edgeX 缺少当前持仓周期数据。");
        return new(net, openValue, count, created, updated);
    }

    /// <summary>
    /// Fetches a fresh account asset and parses the row for this contract. More than one row for
    /// the contract makes SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private async Task<ClearHolding?> ReadClearHoldingAsync(Market market,
        CancellationToken token)
    {
        JsonElement account = await ReadAccountAsync(token);
        return ParseClearHolding(account.GetProperty("positionList")
            .EnumerateArray()
            .SingleOrDefault(row =>
                EdgeXMarketData.Text(row, "contractId") == market.Id), market);
    }

    /// <summary>
    /// Only answers in clear-only mode, from the holding cached by the latest snapshot, when its
    /// side matches. Current throws if that snapshot is over 5 seconds old.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (AccountClearOnly && Current(symbol).Holding is { } holding &&
            holding.Net > 0m == isLong)
            return holding.Describe();
        throw new InvalidOperationException("edgeX 尚未核对清仓持仓。");
    }

    /// <summary>
    /// Runs just before a clear order is signed. The order must be reduce-only and on the side
    /// opposite the cached holding, and no larger than it. For example, with Net 2, selling 2
    /// passes while selling 3 or buying 1 is refused.
    /// </summary>
    private async Task<ClearHolding> CheckClearTargetAsync(Market market,
        bool buy, bool reduceOnly, decimal units, CancellationToken token)
    {
        if (!reduceOnly || market.Holding is not { } target ||
            target.Net > 0m == buy || units > Math.Abs(target.Net))
            throw new ClearOrderNotSubmittedException(
                "edgeX 清仓方向或数量与持仓不符，本笔未发单。");
        // Re-reads the position so that a fill or change since the snapshot blocks this order.
        ClearHolding? current;
        try { current = await ReadClearHoldingAsync(market, token); }
        catch (Exception caught) when (caught is HttpRequestException
            or JsonException or InvalidDataException
            or InvalidOperationException or KeyNotFoundException
            or OperationCanceledException)
        {
            // Read failures, including cancellation, surface as ClearOrderNotSubmittedException.
            // The caller then knows nothing was sent.
            throw new ClearOrderNotSubmittedException(
                "edgeX 未能复查清仓持仓，本笔未发单。" + caught.Message);
        }
        // Record inequality catches any change in size, open value, term count or timestamps. The
        // age test uses the Observed time from the cached snapshot.
        if (current != target ||
            DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
            throw new ClearOrderNotSubmittedException(
                "edgeX 清仓持仓已变化或盘口已过期，本笔未发单。");
        return target;
    }

    /// <summary>
    /// Re-proves the outcome of an earlier clear attempt from exchange data alone. It reads fresh
    /// market rules rather than the cache and passes no limit, so the fill price bound is skipped
    /// unless VerifyClearAsync takes one from a LIMIT order.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // The symbol is checked first because ReadMarketAsync slices the quote suffix off it.
        if (!AccountClearOnly || !IsSymbol(attempt.Symbol)) return null;
        Market market = await ReadMarketAsync(attempt.Symbol, token);
        var proof = await VerifyClearAsync(attempt, market, isLong, null, token);
        if (proof is not { } value) return null;
        return (value.OrderId, value.Remaining);
    }

    public string Exchange => "edgeX";

    /// <summary>
    /// The key must be printable ASCII without spaces, and the passphrase printable ASCII where
    /// spaces are allowed. The secret only has to be non-blank, and the account must parse as a
    /// positive integer.
    /// </summary>
    internal static bool ValidCredentials(string key, string secret,
        string passphrase, string account, string signer)
        => !string.IsNullOrWhiteSpace(key) && key.All(ch =>
                ch is >= '!' and <= '~') &&
            !string.IsNullOrWhiteSpace(secret) &&
            !string.IsNullOrWhiteSpace(passphrase) &&
            passphrase.All(ch => ch is >= ' ' and <= '~') &&
            Id(account) > 0 &&
            (string.IsNullOrEmpty(signer) || ValidSigner(signer));

    /// <summary>
    /// Accepts a 64-digit hex private key with an optional 0x prefix. It must be nonzero and below
    /// a fixed bound.
    /// </summary>
    private static bool ValidSigner(string key)
    {
        string text = key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? key[2..]
            : key;
        if (text.Length != 64 || !text.All(Uri.IsHexDigit)) return false;
        // Both strings are 64 lowercase hex characters, and digits sort before a–f in ordinal
        // order, so this string comparison orders the values exactly as a numeric comparison
        // would.
        return string.Compare(text.ToLowerInvariant(),
                   "fffffffffffffffffffffffffffffffebaaedce6af48a03bbfd25e8cd0364141",
                   StringComparison.Ordinal) < 0 &&
               text.Any(ch => ch != '0');
    }

    // v2 元数据的市场名称均以 USDC 结尾。
    internal static bool IsSymbol(string symbol) =>
        symbol.Length is > 4 and <= 32 && symbol.EndsWith(Quote, StringComparison.Ordinal)
        && symbol[..^Quote.Length].All(ch => Char.IsAsciiLetterUpper(ch) || Char.IsAsciiDigit(ch));

    // `isStock` 与 `isFx` 均精确为 false 时才视为加密货币市场，
    // 其余取值或缺失均视为非加密市场。
    internal static bool IsCryptoMarket(JsonElement row) =>
        Field(row, "isFx").ValueKind == JsonValueKind.False &&
        Field(row, "isStock").ValueKind == JsonValueKind.False;

    // 公有元数据给出结算资产 id，账户资产列表给出总权益。
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        // Starts the metadata, account and quote-conversion reads together. WhenAll rethrows if
        // any of them fails.
        Task<Sample> meta = SendAsync(
            "/api/v2/public/meta/getMetaData", null, token);
        Task<JsonElement> account = ReadAccountAsync(token);
        Task<PerpetualQuoteConversion> conversion =
            PerpetualQuoteConversion.ReadAsync(Quote, token);
        await Task.WhenAll(meta, account, conversion);
        // The metadata collateral id picks this account's collateral row, and Single throws unless
        // exactly one row matches.
        JsonElement collateral = FindCollateral(
            account.Result, Collateral(meta.Result.Data));
        // Returns null rather than an unconverted figure when the conversion rate is stale.
        return conversion.Result.IsFresh(DateTimeOffset.UtcNow)
            ? conversion.Result.ToUsdt(Amount(collateral, "totalEquity"))
            : null;
    }

    // 用公有元数据把账户中的合约 ID 映射到市场名称。
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        // Validates an explicit filter symbol. Null lists every USDC contract known to the
        // metadata.
        if (symbol is not null) RequireSymbol(symbol);
        Task<Sample> metaTask = SendAsync(
            "/api/v2/public/meta/getMetaData", null, token);
        Task<JsonElement> accountTask = ReadAccountAsync(token);
        await Task.WhenAll(metaTask, accountTask);
        JsonElement metadata = metaTask.Result.Data;
        JsonElement account = accountTask.Result;
        string quoteId = Collateral(metadata);
        Dictionary<string, string> products =
            ReadContractNames(metadata, quoteId);
        // Marks are optional. Contracts with more than one mark row are dropped, so an ambiguous
        // row gives no entry price or PnL rather than an arbitrary one.
        JsonElement capped = Field(account, "positionAssetList");
        Dictionary<string, JsonElement> marks = capped.ValueKind ==
                                                 JsonValueKind.Array
            ? capped.EnumerateArray()
                .Where(row => EdgeXMarketData.Text(row, "accountId") == _account
                              && EdgeXMarketData.Text(row, "coinId") == quoteId)
                .GroupBy(row => EdgeXMarketData.Text(row, "contractId"),
                    StringComparer.Ordinal)
                .Where(group => group.Count() == 1)
                .ToDictionary(group => group.Key,
                    group => group.Single(), StringComparer.Ordinal)
            : [];
        var displays = new Dictionary<string, VenueContractPosition>(
            StringComparer.Ordinal);
        foreach (JsonElement row in account.GetProperty("positionList")
                     .EnumerateArray())
        {
            string contractId = EdgeXMarketData.Text(row, "contractId");
            // Positions in contracts missing from the metadata name map are skipped before the
            // account and coin checks are applied.
            if (!products.TryGetValue(contractId, out string? contract)) continue;
            if (symbol is not null && contract != symbol) continue;
            if (EdgeXMarketData.Text(row, "accountId") != _account
                || EdgeXMarketData.Text(row, "coinId") != quoteId)
                throw new InvalidDataException(
                    "edgeX 持仓账户或结算币种不匹配。");
            decimal net = Amount(row, "openSize");
            if (net == 0m) continue;
            JsonElement mark = marks.GetValueOrDefault(contractId);
            // When there is no usable average entry price, |openValue / net| is used. For example,
            // openValue -300 on net -0.1 gives 3000.
            decimal? entryPrice = Number(mark, "avgEntryPrice");
            if (entryPrice is null or <= 0m) {
                decimal? openValue = Number(row, "openValue");
                if (openValue is { } amount && amount != 0m)
                    entryPrice = Math.Abs(amount / net);
            }
            // Two rows resolving to the same contract name mean the net position is ambiguous, so
            // the whole read fails.
            if (!displays.TryAdd(contract, new VenueContractPosition(contract,
                    new VenuePositionDisplay(net > 0m, Math.Abs(net), "币",
                        entryPrice, Number(mark, "unrealizePnl"), Quote, null))))
                throw new InvalidDataException("edgeX 返回了多条同合约净持仓。");
        }
        return displays.Values.ToArray();
    }

    /// <summary>
    /// Reads in two stages, because the depth and status queries need the contract id from the
    /// market read. It validates the book and account, then caches an updated Market that preflight
    /// and submit depend on for the next 5 seconds.
    /// </summary>
    public async Task<PerpetualTradingSnapshot?>
        ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        Task<Market> productTask = ReadMarketAsync(symbol, token);
        Task<JsonElement> accountTask = ReadAccountAsync(token);
        await Task.WhenAll(productTask, accountTask);
        Market product = productTask.Result;
        JsonElement account = accountTask.Result;
        Task<Sample> depthTask = SendAsync("/api/v2/public/quote/getDepth",
            "contractId=" + product.Id + "&level=15", token);
        Task<Sample> statusTask = SendAsync(
            "/api/v2/public/quote/getMarketStatus",
            "contractId=" + product.Id, token);
        await Task.WhenAll(depthTask, statusTask);

        // 深度首档为最优价。
        JsonElement book = depthTask.Result.Data.EnumerateArray().Single();
        // An empty side throws at the indexer before any of the checks below run.
        JsonElement bids = book.GetProperty("bids"), asks = book.GetProperty("asks");
        decimal bid = Amount(bids[0], "price"),
            ask = Amount(asks[0], "price");
        // Any cached depth (Age above zero) is rejected. So is a server time more than 3 seconds
        // older than the local send time.
        if (EdgeXMarketData.Text(book, "contractId") != product.Id ||
            EdgeXMarketData.Text(book, "contractName") != symbol ||
            EdgeXMarketData.Text(book, "depthType") != "SNAPSHOT" ||
            bid <= 0m || ask < bid ||
            depthTask.Result.Age > TimeSpan.Zero ||
            depthTask.Result.Start - depthTask.Result.Server >
            TimeSpan.FromSeconds(3))
            throw new InvalidDataException("edgeX 盘口与合约不符，或盘口已经过期。");
        DateTimeOffset observed = MarketObservation.LocalTime(
            depthTask.Result.Server, depthTask.Result.Server,
            depthTask.Result.Start);
        // 仓位的 `openSize` 为带方向的净持仓。
        decimal net = 0m;
        // Only the row for this contract counts. Its signed `openSize` is split into long and
        // short below.
        JsonElement[] rows = account.GetProperty("positionList")
            .EnumerateArray()
            .Where(row => EdgeXMarketData.Text(row, "contractId") == product.Id)
            .ToArray();
        if (rows.Length > 1)
            throw new InvalidDataException("edgeX 返回了多条同合约净持仓。");
        if (rows.Length == 1)
        {
            if (EdgeXMarketData.Text(rows[0], "accountId") != _account ||
                EdgeXMarketData.Text(rows[0], "coinId") !=
                product.QuoteId)
                throw new InvalidDataException(
                    "edgeX 持仓账户或结算币种不匹配。");
            net = Amount(rows[0], "openSize");
        }
        JsonElement accountState = account.GetProperty("account");
        JsonElement defaults = Field(accountState, "defaultTradeSetting");
        JsonElement contractSetting = Field(
            Field(accountState, "contractIdToTradeSetting"), product.Id);
        // A contract-level rate wins when that setting flags its own rate. Otherwise the account
        // default is used if flagged, else the metadata value.
        decimal taker = FeeRate(contractSetting, defaults, "takerFeeRate",
            product.Taker);
        decimal maker = FeeRate(contractSetting, defaults, "makerFeeRate",
            product.FeeLimit);
        JsonElement status = statusTask.Result.Data;
        if (EdgeXMarketData.Text(status, "contractId") != product.Id)
            throw new InvalidDataException("edgeX 市场状态与合约不符。");
        // Trading requires an account status of exactly NORMAL, `isLiquidating` exactly false and
        // market status exactly true. A missing field counts as not tradable.
        bool canTrade =
            EdgeXMarketData.Text(accountState, "status") == "NORMAL" &&
            Field(accountState, "isLiquidating").ValueKind == JsonValueKind.False &&
            Field(status, "status").ValueKind == JsonValueKind.True;
        // Opening is never offered in clear-only mode. Otherwise it also needs the contract's open
        // flag and positive available collateral.
        bool openAvailable = !AccountClearOnly && canTrade &&
            product.CanOpen &&
            Amount(FindCollateral(account, product.QuoteId), "availableAmount") > 0m;
        // With no row, SingleOrDefault yields a default element and the holding becomes null. Any
        // later clear submit is then refused by CheckClearTargetAsync.
        ClearHolding? clearHolding = AccountClearOnly
            ? ParseClearHolding(rows.SingleOrDefault(), product)
            : null;
        // The signing fee cap becomes the larger of the account's taker and maker rates. Observed
        // starts the 5-second window that Current enforces.
        _markets[symbol] = product with {
            CanOpen = openAvailable, CanClose = canTrade,
            Bid = bid, Ask = ask, Observed = observed,
            FeeLimit = Math.Max(taker, maker),
            Holding = clearHolding };
        // A net of -0.3 reports long 0 and short 0.3.
        return new PerpetualTradingSnapshot(product.Quantity,
            new PositionBook(bid, ask), observed, taker,
            Math.Max(net, 0m), Math.Max(-net, 0m), null, openAvailable,
            canTrade)
        {
            QuoteAsset = Quote,
            SettlementAsset = Quote,
            TakerFeeEstimated = true,
            MarketOpenMaximum = product.OpenMaximum,
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Runs the same checks as SubmitMarketAsync without sending anything. It uses the cached best
    /// ask for buys and the best bid for sells as the reference, and throws
    /// InvalidOperationException on failure.
    /// </summary>
    public Task PreflightMarketAsync(string symbol, bool isBuy,
        bool reduceOnly, decimal orderUnits, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Market market = Current(symbol);
        PrepareLimit(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing signer is rejected first. Then the cached market and limit are validated, the
    /// clear target is rechecked in clear-only mode, and the order is signed with a one-minute
    /// expiry and posted. The receipt's callbacks capture this market and limit for reading fills
    /// later.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice,
        CancellationToken token)
    {
        EthECKey signer = _signer ?? throw new InvalidOperationException(
            "edgeX 交易需要配置 SDK 签名私钥。");
        Market market;
        decimal limit;
        try
        {
            market = Current(symbol);
            limit = PrepareLimit(market, isBuy, reduceOnly, orderUnits, referencePrice);
        }
        catch (InvalidOperationException caught) when (AccountClearOnly) {
            throw new ClearOrderNotSubmittedException("edgeX 本笔未发单。" + caught.Message); }
        ClearHolding? holding = AccountClearOnly
            ? await CheckClearTargetAsync(market, isBuy, reduceOnly, orderUnits, token) : null;
        // The same instant is used for the signed expiry (one minute later) and for
        // SubmittedAtMilliseconds. VerifyClearAsync later requires the order's creation time to
        // fall within 60 seconds of it.
        DateTimeOffset sent = DateTimeOffset.UtcNow;
        JsonElement payload = EdgeXOrderSignature.BuildLimitOrder(signer,
            Id(_account), Id(market.Id), Id(market.QuoteId),
            market.ChainId, market.VerifyingContract, orderUnits, limit,
            market.Resolution, market.QuoteResolution, market.FeeLimit,
            clientOrderId, isBuy, reduceOnly, sent.AddMinutes(1), AccountClearOnly);
        // Times only the createOrder round trip, not the validation before it.
        Stopwatch clock = Stopwatch.StartNew();
        // 返回的`orderId`为委托编号。
        Sample result = await SendAsync("/api/v2/private/order/createOrder",
            null, token, payload);
        string orderId = EdgeXMarketData.Text(result.Data, "orderId");
        // A missing or non-numeric order id throws even though the order may already have reached
        // the exchange.
        if (Id(orderId) == 0)
            throw new InvalidDataException("edgeX 未返回有效委托编号。");
        // Records what later close proof needs: the exchange order id, the holding before the
        // order and the send time.
        var attempt = new PerpetualOrderAttempt("edgeX", symbol,
            clientOrderId, orderUnits)
        {
            ExchangeOrderId = orderId,
            PositionBeforeClose = holding?.Describe(),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds()
        };
        // In clear-only mode the final-close callback reverses the side. A buy closes a short, so
        // isLong is !isBuy.
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits,
            market.Quantity.BaseAsset, Quote, orderId, referencePrice,
            sent, clock.Elapsed,
            ct => ReadFillsAsync(market, clientOrderId, orderId,
                symbol, isBuy, reduceOnly, orderUnits, limit, ct))
        {
            RequiresFinalCloseProof = holding is not null,
            ReadFinalCloseOrder = holding is null ? null
                : ct => ReadFinalClearAsync(attempt, market, !isBuy, limit, ct)
        };
    }

    // 先按 orderId 复核本次委托，再按账户、合约与委托读取分笔成交。
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(Market market,
        string clientId, string orderId, string symbol,
        bool buy, bool closing, decimal quantity, decimal limit,
        CancellationToken token)
    {
        // Checks that this exact order exists and matches every parameter that was signed, then
        // collects its fills. An empty order lookup returns no fills instead of failing.
        string side = buy ? "BUY" : "SELL";
        Sample order = await SendAsync("/api/v2/private/order/getOrderById",
            "accountId=" + _account + "&orderIdList=" + orderId, token);
        if (order.Data.GetArrayLength() == 0) return [];
        // Single throws if the lookup returns more than one order.
        JsonElement row = order.Data.EnumerateArray().Single();
        // Clear-only orders must come back as MARKET with no price check. Normal orders must be
        // LIMIT at exactly the computed price. Both must be immediate-or-cancel, with the same
        // size and reduce-only flag.
        if (EdgeXMarketData.Text(row, "id") != orderId ||
            EdgeXMarketData.Text(row, "clientOrderId") != clientId ||
            EdgeXMarketData.Text(row, "accountId") != _account ||
            EdgeXMarketData.Text(row, "coinId") != market.QuoteId ||
            EdgeXMarketData.Text(row, "contractId") != market.Id ||
            EdgeXMarketData.Text(row, "side") != side ||
            EdgeXMarketData.Text(row, "type") != (AccountClearOnly ? "MARKET" : "LIMIT") ||
            EdgeXMarketData.Text(row, "timeInForce") != "IMMEDIATE_OR_CANCEL" ||
            Field(row, "reduceOnly").ValueKind != (closing ? JsonValueKind.True : JsonValueKind.False) ||
            Amount(row, "size") != quantity ||
            (!AccountClearOnly && Amount(row, "price") != limit))
            throw new InvalidDataException("edgeX 查询回报与本次委托不符。");
        return await ReadOwnFillsAsync(market, orderId, symbol, buy, closing, limit, token);
    }
    private async Task<IReadOnlyList<TradeFill>> ReadOwnFillsAsync(Market market,
        string orderId, string symbol, bool buy, bool closing,
        decimal? limit, CancellationToken token)
    {
        // Pages through fills of one order, at most 10 pages of 100. It throws if the end is not
        // reached, or if a cursor repeats.
        string side = buy ? "BUY" : "SELL";
        string cursor = "";
        HashSet<string> seen = new(StringComparer.Ordinal);
        Dictionary<string, TradeFill> fills =
            new(StringComparer.Ordinal);
        for (int page = 0; page < 10; page++)
        {
            // The URL carries the escaped cursor, while the signature is computed over the raw one
            // passed as canonical.
            string query = cursor.Length == 0 ? ""
                : "&offsetData=" + Uri.EscapeDataString(cursor);
            string canonical = cursor.Length == 0 ? ""
                : "&offsetData=" + cursor;
            Sample result = await SendAsync("/api/v2/private/order/getHistoryOrderFillTransactionPage",
                $"accountId={_account}&filterContractIdList={market.Id}&filterOrderIdList={orderId}"
                    + query + "&size=100", token,
                canonical: $"accountId={_account}&filterContractIdList={market.Id}&filterOrderIdList={orderId}"
                    + canonical + "&size=100");
            foreach (JsonElement row in result.Data.GetProperty("dataList").EnumerateArray())
            {
                string fillId = EdgeXMarketData.Text(row, "id");
                decimal quantity = Amount(row, "fillSize");
                decimal price = Amount(row, "fillPrice");
                // Sell fills below the limit and buy fills above it are rejected. A null limit
                // disables both bounds, because lifted comparisons with null are false.
                if (Id(fillId) == 0 || quantity <= 0m || price <= 0m ||
                    EdgeXMarketData.Text(row, "orderId") != orderId ||
                    EdgeXMarketData.Text(row, "accountId") != _account ||
                    EdgeXMarketData.Text(row, "coinId") != market.QuoteId ||
                    EdgeXMarketData.Text(row, "contractId") != market.Id ||
                    EdgeXMarketData.Text(row, "orderSide") != side ||
                    !buy && price < limit ||
                    buy && price > limit)
                    throw new InvalidDataException("edgeX 分笔成交与本次委托不符。");
                // The fee is stored negated. For a closing fill with realizePnl 5 and fillFee
                // 0.12, profit is 5.12 and the recorded fee is -0.12. Opening fills report zero
                // profit.
                decimal? fee = Number(row, "fillFee");
                // 平仓成交的盈亏为`realizePnl`加上手续费。
                decimal? profit = closing
                    ? Number(row, "realizePnl") is { } realized && fee is not null
                        ? realized + fee.Value : (decimal?)null
                    : 0m;
                DateTimeOffset at = Epoch(row, "matchTime");
                // The position side is long when buy differs from closing. An opening buy and a
                // closing sell both touch the long side.
                var parsed = new TradeFill(at, "edgeX", symbol,
                    buy ? "买" : "卖", buy != closing ? "多仓" : "空仓", price, quantity,
                    market.Quantity.BaseAsset, fee is null ? null : -fee.Value,
                    Quote, profit, orderId, fillId)
                    { RealizedPnlAsset = Quote };
                // The same fill seen on two pages must be identical, or the read fails.
                if (fills.TryGetValue(fillId, out TradeFill? existing) &&
                    existing != parsed)
                    throw new InvalidDataException("edgeX 返回冲突的分笔成交。");
                fills[fillId] = parsed;
            }
            cursor = EdgeXMarketData.Text(result.Data, "nextPageOffsetData");
            if (cursor.Length == 0) return [.. fills.Values];
            // A repeated cursor leaves the loop and ends in the incomplete-paging exception below.
            if (!seen.Add(cursor)) break;
        }
        throw new InvalidDataException("edgeX 分笔成交分页未查询完整。");
    }

    /// <summary>
    /// Loads fills in [from, to], optionally for one symbol. It then labels each fill as opening
    /// long, opening short or reversing by matching position transactions to it. Fills with no
    /// matching transaction keep the "未确认" side.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        // An inverted range yields an empty list without any request.
        if (from > to) return [];
        JsonElement metadata = (await SendAsync(
            "/api/v2/public/meta/getMetaData", null, token)).Data;
        string quoteId = Collateral(metadata);
        Dictionary<string, string> products = ReadContractNames(metadata, quoteId);
        // The symbol is mapped back to its contract id. SingleOrDefault throws if two contracts
        // share the name, and a miss leaves a null key.
        string? contractId = symbol is null ? null
            : products.SingleOrDefault(product => product.Value == symbol).Key;
        if (symbol is not null && contractId is null)
            throw new InvalidDataException("edgeX 没有找到所选 USDC 永续合约。");
        // Sorted ordinal keys give the query and the signed canonical string the same order. The
        // exclusive end is to + 1 ms, so `to` itself is included. For example, to = 1000 sends
        // 1001.
        var filters = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["accountId"] = _account,
            ["filterCoinIdList"] = quoteId,
            ["filterStartCreatedTimeInclusive"] =
                from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            ["filterEndCreatedTimeExclusive"] =
                (to.ToUnixTimeMilliseconds() + 1).ToString(CultureInfo.InvariantCulture),
            ["size"] = "100"
        };
        if (contractId is not null) filters["filterContractIdList"] = contractId;

        Dictionary<string, (TradeFill Fill, string Contract, string PositionId)> fills = [];
        // Cancellation stops paging and keeps the rows already read, so a cancelled call returns a
        // partial history rather than throwing.
        await foreach (JsonElement row in ReadHistoryRowsAsync(
            "/api/v2/private/order/getHistoryOrderFillTransactionPage", filters, token, true))
        {
            if (EdgeXMarketData.Text(row, "accountId") != _account)
                throw new InvalidDataException("edgeX 历史成交账户不匹配。");
            string product = EdgeXMarketData.Text(row, "contractId");
            // Rows for another coin, an unknown contract or a different contract are skipped. Only
            // an account mismatch is an error.
            if (EdgeXMarketData.Text(row, "coinId") != quoteId ||
                !products.TryGetValue(product, out string? symbolName) ||
                contractId is not null && product != contractId)
                continue;
            DateTimeOffset at = Epoch(row, "createdTime");
            if (at < from || at > to) continue;
            string fillId = EdgeXMarketData.Text(row, "id");
            string side = EdgeXMarketData.Text(row, "orderSide");
            string order = EdgeXMarketData.Text(row, "orderId");
            decimal price = Amount(row, "fillPrice");
            decimal quantity = Amount(row, "fillSize");
            decimal? fee = Number(row, "fillFee");
            if (Id(fillId) == 0 || (side != "BUY" && side != "SELL")
                || price <= 0m || quantity <= 0m)
                throw new InvalidDataException("edgeX 历史成交编号、价格或数量无效。");
            // The cost adds any liquidation fee to the fill fee. For example, 0.2 + 0.05 gives
            // 0.25, recorded as -0.25, and profit becomes realizePnl + 0.25.
            decimal? cost = fee is null ? null : fee.Value + (Number(row, "liquidateFee") ?? 0m);
            var parsed = new TradeFill(Epoch(row, "matchTime"), Exchange, symbolName,
                side == "BUY" ? "买" : "卖", "未确认", price, quantity,
                symbolName[..^Quote.Length], cost is null ? null : -cost,
                Quote, Number(row, "realizePnl") is { } profit && cost is not null ? profit + cost : null,
                order, fillId)
                { RealizedPnlAsset = Quote };
            (TradeFill Fill, string Contract, string PositionId) value =
                (parsed, product, EdgeXMarketData.Text(row, "positionTransactionId"));
            // Repeats of a fill id must agree on the fill, the contract and the position
            // transaction id.
            if (fills.TryGetValue(fillId, out var existing) && (existing.Fill != value.Fill ||
                    existing.Contract != value.Contract || existing.PositionId != value.PositionId))
                throw new InvalidDataException("edgeX 返回冲突的历史成交。");
            fills[fillId] = value;
        }
        // With no fills there is nothing to label, so the second endpoint is not queried.
        if (fills.Count == 0) return [];
        // 仓位变动按成交编号区分开仓、平仓与反手。
        Dictionary<string, string> directions = new(StringComparer.Ordinal);
        // Reuses the same filters. ReadHistoryRowsAsync copies them, so offsetData from the first
        // pass does not leak into this query.
        await foreach (JsonElement row in ReadHistoryRowsAsync(
            "/api/v2/private/account/getPositionTransactionPage",
            filters, token, true))
        {
            if (EdgeXMarketData.Text(row, "accountId") != _account)
                throw new InvalidDataException("edgeX 仓位变动账户不匹配。");
            string fillId = EdgeXMarketData.Text(row, "orderFillTransactionId");
            // A transaction is used only if it references a collected fill with the same coin,
            // contract and order. When the fill names a positive position transaction id, that id
            // must match too.
            if (!fills.TryGetValue(fillId, out var source) ||
                EdgeXMarketData.Text(row, "coinId") != quoteId ||
                EdgeXMarketData.Text(row, "contractId") != source.Contract ||
                EdgeXMarketData.Text(row, "orderId") !=
                source.Fill.OrderId ||
                Id(source.PositionId) != 0 &&
                EdgeXMarketData.Text(row, "id") != source.PositionId ||
                Number(row, "fillOpenSize") is not { } opened ||
                Number(row, "fillCloseSize") is not { } closed)
                continue;
            // Opened and closed sizes carry the fill's sign and must sum to its size. For a buy of
            // 3: opened 1 and closed 2 is a reversal, opened 3 is long, and opened 0 with closed 3
            // closes a short and so is labelled short.
            int sign = source.Fill.Side == "买" ? 1 : -1;
            if (opened * sign < 0m || closed * sign < 0m ||
                (opened + closed) * sign != source.Fill.Quantity)
                continue;
            string direction = opened != 0m && closed != 0m ? "反手"
                : (sign > 0) == (opened != 0m) ? "多仓" : "空仓";
            if (directions.TryGetValue(fillId, out string? same) &&
                same != direction)
                throw new InvalidDataException("edgeX 返回冲突的逐笔开平记录。");
            directions[fillId] = direction;
        }
        // Newest fills first by match time. Unlabelled fills keep their original side text.
        return fills
            .Select(pair => pair.Value.Fill with { PositionSide =
                directions.GetValueOrDefault(pair.Key) ?? pair.Value.Fill.PositionSide })
            .OrderByDescending(fill => fill.Time)
            .ToArray();
    }

    // 分页以去重游标结束；重复游标视为分页不完整。
    private async IAsyncEnumerable<JsonElement> ReadHistoryRowsAsync(string path,
        SortedDictionary<string, string> filters,
        [EnumeratorCancellation] CancellationToken token,
        bool retainOnCancellation = false)
    {
        // Works on a copy, so adding offsetData never changes the caller's filters. Rows are
        // yielded page by page, which means the caller processes earlier pages before a later page
        // fails.
        var current = new SortedDictionary<string, string>(filters, StringComparer.Ordinal);
        HashSet<string> cursors = new(StringComparer.Ordinal);
        // Without retainOnCancellation the loop ends only through the empty cursor, the
        // duplicate-cursor throw or a propagated exception.
        while (!retainOnCancellation || !token.IsCancellationRequested)
        {
            // The query escapes values, while the canonical form used for signing keeps them raw.
            // Both follow the sorted key order.
            string query = string.Join('&', current.Select(pair =>
                pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
            string canonical = string.Join('&', current.Select(pair =>
                pair.Key + "=" + pair.Value));
            Sample sample;
            try
            {
                sample = await SendAsync(path, query, token, canonical: canonical);
            }
            catch (OperationCanceledException) when (
                retainOnCancellation && token.IsCancellationRequested)
            {
                yield break;
            }
            foreach (JsonElement row in sample.Data.GetProperty("dataList").EnumerateArray())
                yield return row;
            string cursor = EdgeXMarketData.Text(sample.Data, "nextPageOffsetData");
            if (cursor.Length == 0) yield break;
            if (!cursors.Add(cursor))
                throw new InvalidDataException("edgeX 成交历史分页未查询完整。");
            current["offsetData"] = cursor;
        }
    }
    /// <summary>
    /// Maps contract id to name for every contract quoted in the collateral coin whose name passes
    /// IsSymbol. It first confirms that the collateral coin is named USDC. Duplicate contract ids
    /// make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> ReadContractNames(
        JsonElement metadata, string quoteId)
    {
        // 合约列表包含结算币种与名称。
        if (Id(quoteId) == 0 || !metadata.GetProperty("coinList").EnumerateArray()
                .Any(row => EdgeXMarketData.Text(row, "coinId") == quoteId &&
                            EdgeXMarketData.Text(row, "coinName") == Quote))
            throw new InvalidDataException("edgeX 结算币种与 USDC 不符。");
        return metadata.GetProperty("contractList").EnumerateArray()
            .Where(row => EdgeXMarketData.Text(row, "quoteCoinId") == quoteId &&
                         IsSymbol(EdgeXMarketData.Text(row, "contractName")) &&
                         Id(EdgeXMarketData.Text(row, "contractId")) > 0)
            .ToDictionary(row => EdgeXMarketData.Text(row, "contractId"),
                row => EdgeXMarketData.Text(row, "contractName"), StringComparer.Ordinal);
    }
    /// <summary>
    /// Builds the Market for one symbol from public metadata. Single throws when the contract,
    /// quote coin or base coin is missing or duplicated.
    /// </summary>
    private async Task<Market> ReadMarketAsync(string symbol, CancellationToken token)
    {
        JsonElement metadata = (await SendAsync(
            "/api/v2/public/meta/getMetaData", null, token)).Data;
        JsonElement global = metadata.GetProperty("global");
        JsonElement coins = metadata.GetProperty("coinList");
        string quoteId = Collateral(metadata);
        string expectedBase = symbol[..^Quote.Length];
        JsonElement contracts = metadata.GetProperty("contractList");
        JsonElement contract = contracts.EnumerateArray().Single(row =>
            EdgeXMarketData.Text(row, "contractName") == symbol);
        JsonElement quoteCoin = coins.EnumerateArray().Single(row =>
                                         EdgeXMarketData.Text(row, "coinId") == quoteId),
                    baseCoin = coins.EnumerateArray().Single(row =>
                        EdgeXMarketData.Text(row, "coinId") ==
                        EdgeXMarketData.Text(contract, "baseCoinId"));
        // The base coin name must equal the symbol without its suffix. In clear-only mode
        // non-crypto contracts are allowed, so existing positions there can still be closed.
        if (EdgeXMarketData.Text(quoteCoin, "coinName") != Quote ||
            EdgeXMarketData.Text(contract, "quoteCoinId") != quoteId ||
            EdgeXMarketData.Text(baseCoin, "coinName") != expectedBase ||
            Field(contract, "enableTrade").ValueKind != JsonValueKind.True ||
            !AccountClearOnly && !IsCryptoMarket(contract))
            throw new InvalidDataException("edgeX 合约不属于当前支持的 USDC 永续市场。");
        string id = EdgeXMarketData.Text(contract, "contractId");
        // Prefers `nativeChainId` and uses `chainId` only when the first is absent or parses to
        // zero. Integer accepts 0x hex as well as decimal, so "0x1" gives 1.
        ulong chainId = Integer(EdgeXMarketData.Text(global, "nativeChainId"));
        if (chainId == 0)
            chainId = Integer(EdgeXMarketData.Text(global, "chainId"));
        string verifyingContract = EdgeXMarketData.Text(global, "contractAddress");
        decimal step = Amount(contract, "stepSize"),
            minimum = Amount(contract, "minOrderSize"),
            maximum = Amount(contract, "maxOrderSize");
        var quantity = new PerpetualQuantityRule(expectedBase, 1m,
            new QuantityRule(step, minimum, maximum), 0m);
        // The open maximum is the tighter of the market-wide and per-position limits.
        decimal tick = Amount(contract, "tickSize"),
            taker = Amount(contract, "defaultTakerFeeRate"),
            maker = Amount(contract, "defaultMakerFeeRate"),
            openMaximum = Math.Min(Amount(contract, "maxMarketPositionSize"),
                Amount(contract, "maxPositionSize"));
        ulong resolution = Integer(EdgeXMarketData.Text(contract, "resolution")),
            quoteResolution = Integer(EdgeXMarketData.Text(quoteCoin, "resolution"));
        // A zero resolution or chain id, a non-positive tick or limit, or a contract address that
        // is not 42 characters stops market construction.
        if (!quantity.IsValid || tick <= 0m || openMaximum <= 0m ||
            taker < 0m || taker >= 1m || maker >= 1m || Id(id) == 0 ||
            resolution == 0 || quoteResolution == 0 ||
            chainId == 0 || verifyingContract.Length != 42)
            throw new InvalidDataException("edgeX 市场规则或签名域参数无效。");
        return new(id, quoteId, chainId, verifyingContract, resolution,
            quoteResolution, quantity, tick, taker, Math.Max(taker, maker),
            openMaximum, Field(contract, "enableOpenPosition").ValueKind ==
                JsonValueKind.True);
    }
    /// <summary>
    /// Every account read confirms that the echoed account id is the configured one before any
    /// field is trusted.
    /// </summary>
    private async Task<JsonElement> ReadAccountAsync(CancellationToken token)
    {
        JsonElement data = (await SendAsync(
            "/api/v2/private/account/getAccountAsset",
            "accountId=" + _account, token)).Data;
        if (EdgeXMarketData.Text(data.GetProperty("account"), "id") != _account)
            throw new InvalidDataException("edgeX 返回账户与配置不符。");
        return data;
    }
    /// <summary>
    /// Sends GET without a body and POST with a JSON body. Private paths are signed over timestamp,
    /// method, path and a canonical parameter string, taken from the explicit canonical, else the
    /// body's canonical form, else the raw query, else empty.
    /// </summary>
    private async Task<Sample> SendAsync(string path, string? query,
        CancellationToken token, JsonElement? body = null, string? canonical = null)
    {
        using var request = new HttpRequestMessage(
            body is null ? HttpMethod.Get : HttpMethod.Post,
            "https://edgex-prod-v2.edgex.exchange" + path +
            (query is null ? "" : "?" + query));
        if (body is JsonElement content)
            request.Content = new StringContent(content.GetRawText(),
                Encoding.UTF8, "application/json");
        DateTimeOffset started = DateTimeOffset.UtcNow;
        if (path.StartsWith("/api/v2/private/", StringComparison.Ordinal))
        {
            long timestamp = started.ToUnixTimeMilliseconds();
            request.Headers.Add("X-edgeX-Api-Key", _key);
            request.Headers.Add("X-edgeX-Passphrase", _passphrase);
            request.Headers.Add("X-edgeX-Timestamp",
                timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("X-edgeX-Signature",
                EdgeXOrderSignature.SignRequest(_secret, timestamp,
                    request.Method.Method, path,
                    canonical ?? (body is { } json ? EdgeXOrderSignature.Canonical(json)
                        : query is null ? "" : query)));
        }
        // Asks intermediaries not to serve a cached reply. In clear-only mode a cached private GET
        // is also rejected below.
        request.Headers.CacheControl = new() { NoCache = true };
        using HttpResponseMessage response =
            await _transport.SendAsync(request, token);
        // Non-2xx statuses, including unfollowed redirects, throw HttpRequestException before the
        // body is read.
        response.EnsureSuccessStatusCode();
        if (AccountClearOnly && body is null &&
            path.StartsWith("/api/v2/private/", StringComparison.Ordinal) &&
            response.Headers.Age is { } cachedAge &&
            cachedAge > TimeSpan.Zero)
            throw new InvalidDataException("edgeX 返回了缓存的清仓数据。");
        using JsonDocument document = JsonDocument.Parse(
            await response.Content.ReadAsByteArrayAsync(token));
        JsonElement root = document.RootElement;
        // 成功码为字符串`SUCCESS`；`responseTime`为毫秒服务器时间。
        string code = EdgeXMarketData.Text(root, "code");
        // Any code other than SUCCESS is an error, whatever the HTTP status was.
        if (code != "SUCCESS")
            throw new InvalidDataException("edgeX 接口返回错误码 " + code + "。");
        // The clone keeps `data` valid after the JsonDocument is disposed. A missing
        // `responseTime` throws through Epoch.
        return new(root.GetProperty("data").Clone(),
            Epoch(root, "responseTime"), started, response.Headers.Age ?? TimeSpan.Zero);
    }

    /// <summary>
    /// Returns the cached Market only while its snapshot is at most 5 seconds old. Callers must
    /// therefore run ReadTradingSnapshotAsync shortly before preflight or submit.
    /// </summary>
    private Market Current(string symbol)
    {
        RequireSymbol(symbol);
        if (!_markets.TryGetValue(symbol, out Market? market) ||
            DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
            throw new InvalidOperationException("edgeX 缺少最新盘口或合约规则。");
        return market;
    }

    /// <summary>
    /// Checks tradability, size rules and the open maximum for opening orders. It then derives a
    /// protective price 0.5% beyond the reference: 2000 becomes 2010 for a buy or 1990 for a sell,
    /// before rounding to the tick.
    /// </summary>
    private static decimal PrepareLimit(Market market, bool buy, bool closing,
        decimal quantity, decimal reference)
    {
        if (!(closing ? market.CanClose : market.CanOpen) || reference <= 0m ||
            !market.Quantity.OrderUnits.Accepts(quantity) ||
            !closing && quantity > market.OpenMaximum)
            throw new InvalidOperationException("edgeX 委托数量或交易状态无效。");
        decimal limit = buy
            ? QuantityRule.RoundDown(reference * 1.005m, market.Tick)
            : QuantityRule.RoundUp(reference * 0.995m, market.Tick);
        // The size must be a whole number of resolution units, and price × size × quote resolution
        // must reach at least 1. For example, resolution 1000 with size 0.0015 gives 1.5 and is
        // refused.
        if (limit <= 0m || quantity * market.Resolution % 1m != 0m ||
            limit * quantity * market.QuoteResolution < 1m)
            throw new InvalidOperationException("edgeX 保护价格或签名精度无效。");
        return limit;
    }

    /// <summary>
    /// Exactly one collateral row for this coin and account must exist, or Single throws.
    /// </summary>
    private JsonElement FindCollateral(JsonElement account, string quoteId) =>
        account.GetProperty("collateralAssetModelList").EnumerateArray()
            .Single(row => EdgeXMarketData.Text(row, "coinId") == quoteId &&
                           EdgeXMarketData.Text(row, "accountId") == _account);

    private static string Collateral(JsonElement metadata) =>
        EdgeXMarketData.Text(metadata.GetProperty("global"), "collateralCoinId");

    /// <summary>
    /// Rates of 1 or more are rejected, as are negative taker rates. Negative maker rates pass.
    /// </summary>
    private static decimal FeeRate(JsonElement market, JsonElement account,
        string field, decimal fallback)
    {
        JsonElement source = Field(market, "isSetFeeRate").ValueKind ==
                             JsonValueKind.True ? market : account;
        decimal rate = Field(source, "isSetFeeRate").ValueKind == JsonValueKind.True
            ? Amount(source, field) : fallback;
        if (rate >= 1m || field == "takerFeeRate" && rate < 0m)
            throw new InvalidDataException("edgeX 手续费率无效。");
        return rate;
    }

    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol))
            throw new ArgumentException("edgeX 永续合约代码无效。");
    }

    /// <summary>
    /// Yields a default (Undefined) element when the row is not an object or lacks the key. Checks
    /// for an exact true or false therefore treat a missing field as failing.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(key, out JsonElement value) ? value : default;

    /// <summary>
    /// Only plain digits parse, with no sign or spaces. A failure or overflow returns 0, which
    /// every caller treats as invalid.
    /// </summary>
    private static ulong Id(string text) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
            out ulong value) ? value : 0;

    /// <summary>
    /// Unlike Id, the 0x branch uses Parse, so malformed hex throws instead of returning 0.
    /// </summary>
    private static ulong Integer(string text) =>
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.Parse(text.AsSpan(2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture)
            : Id(text);

    /// <summary>
    /// The Float style allows a sign, a decimal point and an exponent but no thousands separators.
    /// An unparsable value returns null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(EdgeXMarketData.Text(row, field), NumberStyles.Float,
            CultureInfo.InvariantCulture, out decimal value) ? value : null;

    /// <summary>
    /// Required variant of Number: a missing or unparsable value throws with the field name.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ??
        throw new InvalidDataException("edgeX 缺少 " + field + "。");

    /// <summary>
    /// Requires positive epoch milliseconds. A value above long.MaxValue fails the checked cast.
    /// </summary>
    private static DateTimeOffset Epoch(JsonElement row, string field)
    {
        ulong value = Id(EdgeXMarketData.Text(row, field));
        if (value <= 0)
            throw new InvalidDataException("edgeX 缺少 " + field + "。");
        return DateTimeOffset.FromUnixTimeMilliseconds(checked((long)value));
    }

    /// <summary>
    /// Converts a successful proof into a FinalCloseOrder whose flag is set only when some but not
    /// all of the size filled. An unproven clear gives null.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt,
        Market market, bool isLong, decimal limit, CancellationToken token)
        => await VerifyClearAsync(attempt, market, isLong, limit, token) is var proof && proof is not null
            ? new FinalCloseOrder(proof.Value.Filled, proof.Value.Filled > 0m && proof.Value.Remaining > 0m, false)
            : null;

    // 订单详情的`status`与成交数量、分笔成交和仓位流水共同证明清仓结果。
    private async Task<(string OrderId, decimal Filled,
        decimal Remaining)?> VerifyClearAsync(
            PerpetualOrderAttempt attempt, Market market,
        bool isLong, decimal? limit, CancellationToken token)
    {
        // Returns a proof only when every check passes. Anything inconsistent returns null, though
        // read errors may still throw. The expected size is the recorded holding, or the order
        // size when no holding was recorded.
        ClosePositionBefore? before = attempt.PositionBeforeClose;
        decimal quantity = before?.Units ?? attempt.OrderUnits;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Preconditions on the attempt: a 32-hex-digit client id, a size within the holding, a
        // numeric exchange id if one exists, a send time no more than 5 seconds ahead, and
        // positive recorded holding fields.
        if (attempt.Exchange != Exchange || !Guid.TryParseExact(attempt.ClientOrderId,
                 "N", out _) || attempt.OrderUnits <= 0m ||
             attempt.OrderUnits > quantity ||
            attempt.ExchangeOrderId is { } signed &&
            Id(signed) == 0 || attempt.SubmittedAtMilliseconds is not { } sent ||
             sent <= 60000 || sent > now + 5000 ||
            before is not null && (
                before.PositionSequence is not >= 0 ||
                before.OpenedAtMilliseconds is not > 0 ||
                before.PositionUpdatedAtMilliseconds is not > 0 ||
                before.EntryPrice is not > 0m)) return null;
        JsonElement order = await ReadClearOrderAsync(attempt, market, sent, token);
        string orderId = EdgeXMarketData.Text(order, "id"),
            status = EdgeXMarketData.Text(order, "status"),
            type = EdgeXMarketData.Text(order, "type");
        // The order must close the given side and be reduce-only IOC with the attempted size.
        // LIMIT is accepted only when no holding was recorded before the order.
        if (Id(orderId) == 0 ||
            attempt.ExchangeOrderId is { } expected && orderId != expected ||
             EdgeXMarketData.Text(order, "accountId") != _account ||
             EdgeXMarketData.Text(order, "contractId") != market.Id ||
             EdgeXMarketData.Text(order, "coinId") != market.QuoteId ||
             EdgeXMarketData.Text(order, "clientOrderId") != attempt.ClientOrderId ||
            EdgeXMarketData.Text(order, "side") != (isLong ? "SELL" : "BUY") ||
            type != "MARKET" && (before is not null || type != "LIMIT") ||
            EdgeXMarketData.Text(order, "timeInForce") !=
                 "IMMEDIATE_OR_CANCEL" ||
            Field(order, "reduceOnly").ValueKind != JsonValueKind.True ||
            Number(order, "size") != attempt.OrderUnits) return null;
        // Only terminal states count. FILLED must mean a full fill. Without a recorded holding,
        // the order must have filled the whole quantity.
        if (status != "FILLED" && status != "CANCELED" ||
            Number(order, "cumFillSize") is not { } rawFilled ||
            rawFilled < 0m || rawFilled > attempt.OrderUnits ||
            status == "FILLED" && rawFilled != attempt.OrderUnits ||
            before is null && rawFilled != quantity) return null;
        long created = Epoch(order, "createdTime").ToUnixTimeMilliseconds();
        long finished = Epoch(order, "updatedTime").ToUnixTimeMilliseconds();
        // The order must be created within 60 seconds of the send time. The position must not have
        // been updated after the order was created, or its recorded state would be out of date.
        if (Math.Abs(created - sent) > 60000 ||
            finished < created || finished > now + 60000 ||
            before is not null && before.PositionUpdatedAtMilliseconds > created) return null;
        // For a LIMIT order the order's own price bounds its fills.
        if (before == null && type == "LIMIT")
            limit = Number(order, "price");
        IReadOnlyList<TradeFill> own = await ReadOwnFillsAsync(market, orderId,
            attempt.Symbol, !isLong, true, limit, token);
        // Fills must add up to the reported filled size and fall between creation and the last
        // update.
        if (own.Sum(fill => fill.Quantity) != rawFilled ||
            own.Any(fill => fill.Time.ToUnixTimeMilliseconds() < created ||
                             fill.Time.ToUnixTimeMilliseconds() > finished))
            return null;
        // For example, a holding of 5 with 3 filled leaves 2.
        decimal remaining = quantity - rawFilled;
        if (!await MatchClearPositionTransactionsAsync(market, orderId, quantity,
                remaining, own, isLong, created, token)) return null;
        ClearHolding? after = await ReadClearHoldingAsync(market, token);
        // A complete clear is proven only when the position is now gone.
        if (remaining == 0m)
        {
            if (after is not null) return null;
            return (orderId, rawFilled, remaining);
        }
        // A partial clear must leave the same position term with exactly the remaining size. For a
        // long of 5 with 3 filled that is +2, and for a short it is -2.
        if (before is null || after is null ||
            after.Term != before.PositionSequence ||
            after.Created != before.OpenedAtMilliseconds ||
            after.Net != (isLong ? remaining : -remaining)) return null;
        // After fills, the holding must have been updated no earlier than the last fill. With
        // nothing filled, the holding's update time and entry price must be unchanged.
        bool stale = rawFilled != 0m
            ? after.Updated < own.Max(fill => fill.Time.ToUnixTimeMilliseconds())
            : after.Updated != before.PositionUpdatedAtMilliseconds ||
              Math.Abs(after.OpenValue / after.Net) != before.EntryPrice;
        if (stale) return null;
        return (orderId, rawFilled, remaining);
    }

    // 先按委托编号（无编号时按客户端编号）查询；查不到时在发单前一分钟起的历史委托中查找。
    private async Task<JsonElement> ReadClearOrderAsync(PerpetualOrderAttempt attempt,
        Market market, long sent, CancellationToken token)
    {
        // A direct lookup returning exactly one row is used as is. Otherwise the history search
        // below runs.
        JsonElement found = (attempt.ExchangeOrderId is { } orderId
            ? await SendAsync(OrderPath, "accountId=" + _account + "&orderIdList=" + orderId, token)
            : await SendAsync(ClientOrderPath, "accountId=" + _account +
                "&clientOrderIdList=" + attempt.ClientOrderId, token)).Data;
        if (found.GetArrayLength() == 1) return found[0];
        List<JsonElement> rows = [];
        // Without retainOnCancellation, cancellation here propagates instead of cutting the search
        // short.
        await foreach (JsonElement row in ReadHistoryRowsAsync(OrderHistoryPath,
                           ClearFilters(market, sent - 60000), token))
            if (EdgeXMarketData.Text(row, "clientOrderId") == attempt.ClientOrderId)
                rows.Add(row);
        // No row, or several rows with the same client id, leave the close unproven.
        return rows.Count == 1 ? rows[0] : default;
    }

    /// <summary>
    /// History filters for this account, coin and contract from a start time, with no end bound.
    /// </summary>
    private SortedDictionary<string, string> ClearFilters(Market market,
        long start) => new(StringComparer.Ordinal)
    {
        ["accountId"] = _account,
        ["filterCoinIdList"] = market.QuoteId,
        ["filterContractIdList"] = market.Id,
        ["filterStartCreatedTimeInclusive"] =
            start.ToString(CultureInfo.InvariantCulture),
        ["size"] = "100"
    };
    // 仓位流水须与本委托的分笔成交一一对应，并连续减少到剩余仓位。
    private async Task<bool> MatchClearPositionTransactionsAsync(Market market,
        string orderId, decimal before, decimal remaining,
            IReadOnlyList<TradeFill> fills, bool isLong, long created,
            CancellationToken token)
    {
        // Checks that the position transactions since the order was created are exactly this
        // order's fills, as pure closes. Walked in ascending id order, they must reduce the
        // position step by step from its prior size to the remaining size.
        int sign = isLong ? 1 : -1;
        // Each fill id maps to its size. Matched entries are removed, so any left over at the end
        // means a fill had no transaction.
        Dictionary<string, decimal> own = fills.ToDictionary(fill => fill.TradeId,
            fill => fill.Quantity, StringComparer.Ordinal);
        SortedDictionary<ulong, (decimal Before, decimal Settled)> changes = [];
        await foreach (JsonElement row in ReadHistoryRowsAsync(
                           PositionTransactionsPath,
                           ClearFilters(market, created), token))
        {
            if (EdgeXMarketData.Text(row, "accountId") != _account ||
                 EdgeXMarketData.Text(row, "contractId") !=
                     market.Id ||
                 EdgeXMarketData.Text(row, "coinId") !=
                     market.QuoteId) return false;
            // A row older than the order's creation time means the time filter was not honoured,
            // so the read fails rather than returning false.
            if (Epoch(row, "createdTime").ToUnixTimeMilliseconds() < created)
                throw new InvalidDataException(
                    "edgeX 返回了超出清仓时间窗的仓位流水。");
            decimal delta = Amount(row, "deltaOpenSize");
            if (delta == 0m) continue;
            ulong entry = Id(EdgeXMarketData.Text(row, "id"));
            // Any transaction from another order, or a liquidation or deleverage, or an opening
            // part, or a size different from its fill, or a duplicate id leaves the clear
            // unproven.
            if (entry == 0 ||
                 EdgeXMarketData.Text(row, "orderId") != orderId ||
                 !own.Remove(EdgeXMarketData.Text(row, "orderFillTransactionId"),
                     out decimal quantity) ||
                 Number(row, "fillOpenSize") != 0m ||
                 Number(row, "fillCloseSize") != delta ||
                 delta != -sign * quantity ||
                 Field(row, "isLiquidate").ValueKind == JsonValueKind.True ||
                 Field(row, "isDeleverage").ValueKind == JsonValueKind.True ||
                 !changes.TryAdd(entry, (Amount(row, "beforeOpenSize"), delta)))
                return false;
        }
        if (own.Count != 0) return false;
        // For example, for a long of 5 with fills of 2 and 1: before 5 plus -2 gives 3, then
        // before 3 plus -1 gives 2, which must equal remaining 2. A step that crosses zero fails.
        decimal expected = sign * before;
        foreach ((decimal start, decimal effect) in changes.Values)
        {
            if (start != expected) return false;
            expected += effect;
            if (expected * sign < 0m) return false;
        }
        return expected == sign * remaining;
    }
}

/*
 * Adapts one USD perpetual venue's REST API. It reads account, balance, positions, order book,
 * market rules and fees, and places signed IOC limit orders priced to behave like market orders.
 * ReadTradingSnapshotAsync must run for a symbol before pricing or submitting, because it fills
 * the per-symbol Market cache that Current rejects once it is more than five seconds old. In
 * AccountClearOnly mode the snapshot also records the single open holding. SubmitMarketAsync
 * re-reads that holding before sending, and the receipt carries a final-close proof that
 * VerifyClearAsync builds from the order detail, the taker trades and the remaining position.
 * Every HTTP call goes through ReadAsync, which requires a status of OK and clones the payload so
 * it outlives the parsed document.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>Extended Starknet 主网 USD 永续交易所；限价 IOC 执行市价意图。</summary>
internal sealed class ExtendedTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue,
    IPerpetualOrderPreflight {
    internal const string Name = "Extended";
    internal const string Api = "https://api.starknet.extended.exchange/api/v1";
    internal const string Suffix = "-USD";
    internal const string QuoteAsset = "USD";
    private const string SettlementAsset = "USDC";
    /// <summary>
    /// Slippage allowance around the reference price: a buy referenced at 100 starts from 100.5,
    /// and a sell from 99.5, before the mark cap and tick rounding in PreparePrice.
    /// </summary>
    private const decimal PriceBuffer = 0.005m;
    /// <summary>
    /// Lower bound on the fee rate placed in the signed order: a taker rate of 0.0002 is signed as
    /// 0.00055, while a rate of 0.001 is signed unchanged.
    /// </summary>
    private const decimal SignedFeeFloor = 0.00055m;
    /// <summary>
    /// Shared client used whenever no transport is injected; redirects are disabled and each
    /// request is limited to eight seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All
    }) {
        Timeout = TimeSpan.FromSeconds(8)
    };

    /// <summary>
    /// Per-symbol trading state written only by ReadTradingSnapshotAsync and read through Current;
    /// keys compare ordinally, so symbols must match exactly.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Null when the private key is empty. Account reads then skip the key and vault check, and
    /// SubmitMarketAsync refuses to trade.
    /// </summary>
    private readonly ExtendedOrderSignature? _signer;
    private readonly HttpClient _transport;
    private readonly string _apiKey;
    private readonly string _api;
    /// <summary>
    /// When set, symbols are checked with the looser IsAccountMarket form, reduce-only market
    /// states are accepted, each close is re-verified against the recorded holding, and any cached
    /// /user/ reply (Age header above zero) is rejected.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    internal ExtendedTradingVenue(string key, string privateKey, bool testnet = false,
        HttpClient? transport = null) {
        // An empty private key is allowed, giving a read-only instance; a non-empty key must pass
        // the signer's own validation.
        if (!ValidCredentials(key, privateKey))
            throw new ArgumentException("请填写 Extended API Key 和对应的 Stark 签名私钥。");
        _apiKey = key;
        _api = testnet ? "https://api.starknet.sepolia.extended.exchange/api/v1" : Api;
        // The signer is told whether it is on testnet, so signatures match the chosen base URL.
        if (privateKey.Length > 0) _signer = new ExtendedOrderSignature(privateKey, testnet);
        _transport = transport ?? Client;
    }

    public string Exchange => Name;

    /// <summary>
    /// The key must be non-blank printable ASCII without spaces (characters '!' through '~'); the
    /// secret is either empty or a private key accepted by ExtendedOrderSignature.
    /// </summary>
    internal static bool ValidCredentials(string key, string secret) =>
        !string.IsNullOrWhiteSpace(key) && key.All(ch => ch is >= '!' and <= '~') &&
        (secret.Length == 0 || ExtendedOrderSignature.ValidPrivateKey(secret));

    /// <summary>
    /// Strict tradeable-symbol form: "BTC-USD" and "1000PEPE-USD" pass, "-USD" fails for lack of a
    /// base part, and "BTC_X-USD" fails here even though IsAccountMarket accepts it.
    /// </summary>
    internal static bool IsSymbol(string symbol) => symbol.Length > Suffix.Length &&
        symbol.EndsWith(Suffix, StringComparison.Ordinal) &&
        symbol[..^Suffix.Length].All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));

    /// <summary>
    /// isRfq must be the JSON literal false; a missing or string value fails, so markets with
    /// incomplete metadata are never treated as order books.
    /// </summary>
    internal static bool IsOrderBookMarket(JsonElement market) => Text(market, "type") == "PERPETUAL" &&
        Text(market, "category") == "Crypto" && Text(market, "collateralAssetName") == QuoteAsset &&
        Field(market, "isRfq").ValueKind == JsonValueKind.False && Text(market, "tradingHours") == "CONTINUOUS";

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token) {
        // The account read is awaited only so that a key or vault mismatch throws; its value is
        // not used in the result.
        var account = ReadAccountAsync(token);
        var balance = ReadAsync("/user/balance", token);
        var conversion = PerpetualQuoteConversion.ReadAsync(SettlementAsset, token);
        await Task.WhenAll(account, balance, conversion);
        // Returns null rather than an unconverted figure when the settlement-asset conversion is
        // not fresh at this moment.
        return !conversion.Result.IsFresh(DateTimeOffset.UtcNow) ? null :
            conversion.Result.ToUsdt(Amount(Balance(balance.Result.Data), "equity"));
    }

    /// <summary>读取全部或单个合约的持仓净额，并校验有效身份字段。</summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token) {
        // The symbol is validated before it goes into the query, and every returned row must then
        // match it, this account and an open status; a single bad row throws instead of being
        // skipped.
        if (symbol is not null) RequireAccountMarket(symbol);
        var path = symbol is null ? "/user/positions"
            : "/user/positions?market=" + Uri.EscapeDataString(symbol);
        var accountTask = ReadAccountAsync(token);
        var positionsTask = ReadAsync(path, token);
        await Task.WhenAll(accountTask, positionsTask);
        var rows = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
        foreach (var row in positionsTask.Result.Data.EnumerateArray()) {
            var market = Text(row, "market");
            if (!IsAccountMarket(market) ||
                (symbol is not null && market != symbol) ||
                Text(row, "accountId") != accountTask.Result.Id ||
                !IsOpenPosition(row))
                throw new InvalidDataException("Extended 返回无法核对的持仓。");
            var side = Text(row, "side");
            var size = Amount(row, "size");
            if (size <= 0 || side is not ("LONG" or "SHORT"))
                throw new InvalidDataException("Extended 持仓方向或数量无效。");
            // TryAdd fails on a second row for the same market, so each market contributes at most
            // one net position.
            if (!rows.TryAdd(market, new VenueContractPosition(market,
                    new VenuePositionDisplay(side == "LONG", size, "币", Number(row, "openPrice"),
                        Number(row, "unrealisedPnl"), SettlementAsset))))
                throw new InvalidDataException("Extended 返回多条同品种持仓。");
        }
        return rows.Values.ToArray();
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol,
        CancellationToken token) {
        // Clear-only mode accepts any account-market name, because positions may sit in markets
        // that fail the strict symbol form.
        if (AccountClearOnly) RequireAccountMarket(symbol);
        else RequireSymbol(symbol);
        var accountTask = ReadAccountAsync(token);
        var marketsTask = ReadAsync("/info/markets?market=" + symbol, token);
        var bookTask = ReadAsync($"/info/markets/{symbol}/orderbook", token);
        var positionTask = ReadAsync($"/user/positions?market={symbol}", token);
        var feeTask = ReadAsync($"/user/fees?market={symbol}", token);
        var balanceable = new List<Task> {
            accountTask, marketsTask, bookTask, positionTask, feeTask
        };
        // No balance is read in clear-only mode, which leaves canOpen false; only closing is
        // possible there.
        var balanceTask = AccountClearOnly ? null : ReadAsync("/user/balance", token);
        if (balanceTask is not null) balanceable.Add(balanceTask);
        await Task.WhenAll(balanceable);
        var account = accountTask.Result;
        var markets = marketsTask.Result.Data;
        // Single throws when the catalog returns zero rows, or more than one, with this name.
        var marketData = markets.EnumerateArray().Single(row => Text(row, "name") == symbol);
        var baseAsset = Text(marketData, "assetName");
        // Clear-only mode needs only a USD-collateral perpetual that is not RFQ and has a
        // non-empty asset name; normal mode needs a full order-book market whose asset equals the
        // symbol prefix, so "ETH-USD" needs asset "ETH".
        if (AccountClearOnly
            ? Text(marketData, "type") != "PERPETUAL" ||
              Text(marketData, "collateralAssetName") != QuoteAsset ||
              Field(marketData, "isRfq").ValueKind != JsonValueKind.False || baseAsset.Length == 0
            : !IsOrderBookMarket(marketData) ||
                baseAsset != symbol[..^Suffix.Length])
            throw new InvalidDataException("Extended 合约不属于当前支持的 USD 永续订单簿市场。");
        decimal longUnits = 0, shortUnits = 0;
        ClearHolding? holding = null;
        foreach (var row in positionTask.Result.Data.EnumerateArray()) {
            var size = Amount(row, "size");
            // The longUnits and shortUnits check rejects any second row, so at most one open
            // position per market is accepted.
            if (Text(row, "market") != symbol || Text(row, "accountId") != account.Id ||
                !IsOpenPosition(row) || size <= 0 || longUnits != 0 || shortUnits != 0)
                throw new InvalidDataException("Extended 返回无法核对的净持仓。");
            switch (Text(row, "side")) {
                case "LONG": longUnits = size; break;
                case "SHORT": shortUnits = size; break;
                default: throw new InvalidDataException("Extended 持仓方向无效。");
            }
            // The holding is captured only in clear-only mode, and CheckClearTargetAsync compares
            // later reads against it.
            if (AccountClearOnly) holding = ParseClearHolding(row, account.Id, symbol);
        }
        var booksAge = bookTask.Result;
        var bestBid = Amount(booksAge.Data.GetProperty("bid")[0], "price");
        var bestAsk = Amount(booksAge.Data.GetProperty("ask")[0], "price");
        // The book must belong to this symbol and must not be crossed. The reply must be uncached
        // (Age zero) and carry a server Date, and the local send time must be no more than three
        // seconds later than that Date.
        if (Text(booksAge.Data, "market") != symbol || bestBid <= 0 || bestAsk < bestBid ||
            booksAge.ServerTime is not { } serverTime || booksAge.Age > TimeSpan.Zero ||
            booksAge.Start - serverTime > TimeSpan.FromSeconds(3))
            throw new InvalidDataException("Extended 盘口与合约不符，或盘口已经过期。");
        // This observation time becomes Market.Observed, which Current and CheckClearTargetAsync
        // hold to a five-second window.
        var observedAt = MarketObservation.LocalTime(serverTime, serverTime, booksAge.Start);
        var trading = markets.EnumerateArray().Single(row => Text(row, "name") == symbol)
            .GetProperty("tradingConfig");
        var l2 = markets.EnumerateArray().Single(row => Text(row, "name") == symbol)
            .GetProperty("l2Config");
        var quantityTick = Amount(trading, "minOrderSizeChange");
        var minQty = Amount(trading, "minOrderSize");
        var tick = Amount(trading, "minPriceChange");
        var maxValue = Amount(trading, "maxMarketOrderValue");
        var mark = Amount(markets.EnumerateArray().Single(row => Text(row, "name") == symbol)
            .GetProperty("marketStats"), "markPrice");
        var syntheticRes = Amount(l2, "syntheticResolution");
        var collateralRes = Amount(l2, "collateralResolution");
        var feeRate = Amount(feeTask.Result.Data.EnumerateArray().Single(row =>
            Text(row, "market") == symbol), "takerFeeRate");
        if (quantityTick <= 0 || minQty <= 0 || tick <= 0 || maxValue <= 0 || mark <= 0 ||
            syntheticRes <= 0 || collateralRes <= 0 || feeRate is < 0 or >= 1 ||
            Text(l2, "collateralId") != "0x1" || Text(l2, "syntheticId").Length == 0)
            throw new InvalidDataException("Extended 返回无效的价格、交易精度或手续费。");
        // The maximum order size is the largest market value divided by the buffered ask, rounded
        // down to the quantity tick: for example 100000 / (50000 × 1.005) ≈ 1.99004, which gives
        // 1.990 with a tick of 0.001.
        var units = new PerpetualQuantityRule(baseAsset, 1m,
            new QuantityRule(quantityTick, minQty, QuantityRule.RoundDown(maxValue / (bestAsk * (1m + PriceBuffer)), quantityTick)), 0m);
        if (!units.IsValid) throw new InvalidDataException("Extended 市价数量限制无效。");
        var venueActive = account.Active && Field(markets.EnumerateArray().Single(row =>
            Text(row, "name") == symbol), "isOffHours").ValueKind == JsonValueKind.False;
        var status = Text(markets.EnumerateArray().Single(row => Text(row, "name") == symbol), "status");
        // Opening requires an active account, on-hours trading, ACTIVE status and a positive
        // available balance; balanceTask is null in clear-only mode, so canOpen is false there.
        var canOpen = balanceTask is not null && venueActive && status == "ACTIVE" &&
            Amount(Balance(balanceTask.Result.Data), "availableForTrade") > 0;
        // Closing is also allowed in either reduce-only state, so a position can still be reduced
        // when new exposure is blocked.
        var canClose = venueActive && status is "ACTIVE" or "REDUCE_ONLY" or "REDUCE_ONLY_OI";
        // The cache entry stores the raised fee limit used for signing, while the snapshot reports
        // the raw taker rate.
        _markets[symbol] = new Market(account, units, tick, mark, maxValue, Text(l2, "syntheticId"),
            Text(l2, "collateralId"), syntheticRes, collateralRes, observedAt, bestBid, bestAsk,
            Math.Max(feeRate, SignedFeeFloor), canOpen, canClose, holding);
        return new PerpetualTradingSnapshot(units, new PositionBook(bestBid, bestAsk),
            observedAt, feeRate, longUnits, shortUnits, null, canOpen, canClose) {
            QuoteAsset = QuoteAsset, SettlementAsset = SettlementAsset,
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Signed holding (positive for long, negative for short). Record equality lets
    /// CheckClearTargetAsync detect any change in id, size, entry or timestamps.
    /// </summary>
    private sealed record ClearHolding(string Id, decimal Net, decimal Entry, long Created, long Updated) {
        /// <summary>
        /// The absolute size, the creation and update times, the position id and the entry price
        /// are passed on for the later proof in VerifyClearAsync.
        /// </summary>
        internal ClosePositionBefore Describe() => new(0, 1, 0, Math.Abs(Net), Created, null, Updated, Id, Entry);
    }

    private static ClearHolding ParseClearHolding(JsonElement row, string account, string symbol) {
        var id = Text(row, "id");
        var side = Text(row, "side");
        var size = Amount(row, "size");
        var entry = Amount(row, "openPrice");
        // Each timestamp falls back to the alternative field name when the primary one is empty.
        var created = Epoch(row, Text(row, "createdTime").Length == 0 ? "createdAt" : "createdTime")
            .ToUnixTimeMilliseconds();
        var updated = Epoch(row, Text(row, "updatedTime").Length == 0 ? "updatedAt" : "updatedTime")
            .ToUnixTimeMilliseconds();
        // An update time below 10^10 is read as seconds and scaled, so 1700000000 becomes
        // 1700000000000; the creation time is not scaled.
        if (updated < 10000000000L) updated *= 1000;
        // An update may precede creation by at most 999 ms, which absorbs sub-second rounding
        // between the two fields.
        if (Text(row, "market") != symbol || Text(row, "accountId") != account || !IsOpenPosition(row) ||
            !IsId(id) || side is not ("LONG" or "SHORT") || size <= 0 || entry <= 0 ||
            updated < created - 999)
            throw new InvalidDataException("Extended 返回无法核对的清仓仓位。");
        return new ClearHolding(id, side == "LONG" ? size : -size, entry, created, updated);
    }

    private async Task<ClearHolding?> ReadClearHoldingAsync(string account, string symbol,
        CancellationToken token) {
        var positions = (await ReadAsync("/user/positions?market=" + symbol, token)).Data;
        // An empty array means the position is gone; more than one row makes Single throw.
        return positions.GetArrayLength() == 0 ? null :
            ParseClearHolding(positions.EnumerateArray().Single(), account, symbol);
    }

    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) {
        // Requires a cached, still-fresh holding whose direction matches isLong; otherwise there
        // is no verified target to describe.
        if (!AccountClearOnly || Current(symbol).Holding is not { } before ||
            before.Net > 0 != isLong) throw new InvalidOperationException("Extended 尚未核对清仓目标。");
        return before.Describe();
    }

    private async Task<ClearHolding?> CheckClearTargetAsync(Market market, string symbol, bool isBuy,
        bool reduceOnly, decimal units, CancellationToken token) {
        // A clear order must be reduce-only and on the opposite side of the holding (selling a
        // long), and may not exceed its absolute size; for example, a 0.5 sell against a 0.3 long
        // is refused.
        if (!reduceOnly || market.Holding is not { } target || (target.Net > 0) == isBuy ||
            units > Math.Abs(target.Net))
            throw new ClearOrderNotSubmittedException("Extended 清仓方向或数量与持仓不符，本笔未发单。");
        ClearHolding? current;
        try {
            // Read failures are wrapped so the caller knows no order was sent, and can retry
            // safely.
            current = await ReadClearHoldingAsync(market.Account.Id, symbol, token);
        } catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException
            or InvalidOperationException or KeyNotFoundException or OperationCanceledException) {
            throw new ClearOrderNotSubmittedException("Extended 未能复查持仓，本笔未发单。" + ex.Message);
        }
        // The fresh read must equal the recorded holding field by field, and the cached book must
        // still be under five seconds old.
        if (current != target || DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
            throw new ClearOrderNotSubmittedException("Extended 持仓已变化或盘口已过期，本笔未发单。");
        return target;
    }

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token) {
        // Reads the account again so that verification uses the current account id rather than any
        // cached Market.
        var account = await ReadAccountAsync(token);
        var proof = await VerifyClearAsync(attempt, account.Id, isLong, token);
        return proof is { } value ? (value.OrderId, value.Remaining) : null;
    }

    private async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt, string account,
        bool isLong, CancellationToken token) {
        var proof = await VerifyClearAsync(attempt, account, isLong, token);
        return proof is not { } value ? null :
            new FinalCloseOrder(value.Closed, value.Closed > 0 && value.Remaining > 0, false);
    }

    private async Task<(string OrderId, decimal Closed, decimal Remaining)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, string account, bool isLong, CancellationToken token) {
        var before = attempt.PositionBeforeClose;
        // Without a recorded prior holding, the expected size falls back to the order size, and
        // the order must then have closed all of it.
        var units = before?.Units ?? attempt.OrderUnits;
        var readAt = DateTimeOffset.UtcNow;
        var readAtMilliseconds = readAt.ToUnixTimeMilliseconds();
        // Cheap checks run before any request. The attempt must use a dashless GUID client id and
        // a size no larger than the position, and must have been submitted after the first minute
        // of the epoch and no more than five seconds into the future. Any recorded prior holding
        // needs a valid id, timestamps and entry price.
        if (!AccountClearOnly || attempt.Exchange != Name || !IsAccountMarket(attempt.Symbol) ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) || attempt.OrderUnits <= 0 ||
            attempt.OrderUnits > units || attempt.ExchangeOrderId is { } known && !IsId(known) ||
            attempt.SubmittedAtMilliseconds is not { } submitted || submitted <= 60000 ||
            submitted > readAtMilliseconds + 5000 || before is not null &&
            (!IsId(before.VenuePositionId ?? "") || before.OpenedAtMilliseconds is not > 0 ||
             before.PositionUpdatedAtMilliseconds is not > 0 || before.EntryPrice is not > 0)) return null;
        var row = await ReadClearOrderAsync(attempt, token);
        var id = Text(row, "id");
        var status = Text(row, "status");
        var side = isLong ? "SELL" : "BUY";
        // The order found must be this account's reduce-only MARKET IOC order on the closing side,
        // with the same external id, market and quantity, and in a final status.
        if (!IsId(id) || attempt.ExchangeOrderId is { } discovered && discovered != id ||
            Text(row, "accountId") != account || Text(row, "externalId") != attempt.ClientOrderId ||
            Text(row, "market") != attempt.Symbol || Text(row, "side") != side ||
            Text(row, "type") != "MARKET" || Text(row, "timeInForce") != "IOC" ||
            Field(row, "reduceOnly").ValueKind != JsonValueKind.True ||
            Number(row, "qty") != attempt.OrderUnits || status is not ("FILLED" or "CANCELLED"
                or "REJECTED" or "EXPIRED")) return null;
        // A missing or null filledQty counts as zero only for a non-FILLED order with no positive
        // average price; otherwise closed becomes -1 and the check below rejects it. For example,
        // CANCELLED with no filledQty and no averagePrice gives 0.
        bool plainNoFill = Field(row, "filledQty").ValueKind is JsonValueKind.Null or JsonValueKind.Undefined;
        var closed = Number(row, "filledQty") ?? (plainNoFill && status != "FILLED" &&
            Number(row, "averagePrice") is not > 0 ? 0m : -1m);
        var averagePrice = Number(row, "price");
        // FILLED must mean the full order size, REJECTED must mean nothing filled, and any fill
        // needs a positive order price.
        if (closed < 0 || closed > attempt.OrderUnits || status == "FILLED" && closed != attempt.OrderUnits ||
            status == "REJECTED" && closed != 0 || before is null && closed != units ||
            closed > 0 && averagePrice is not > 0) return null;
        var created = Epoch(row, "createdTime");
        var updated = Epoch(row, "updatedTime");
        var createdMilliseconds = created.ToUnixTimeMilliseconds();
        var updatedMilliseconds = updated.ToUnixTimeMilliseconds();
        // Order creation must lie within a minute of the submit time, and the prior holding's last
        // update must not be later than order creation.
        if (Math.Abs(createdMilliseconds - submitted) > 60000 || updatedMilliseconds < createdMilliseconds ||
            updatedMilliseconds > readAtMilliseconds + 60000 ||
            before is not null && before.PositionUpdatedAtMilliseconds > createdMilliseconds) return null;
        var proof = await ReadClearTradeProofAsync(account, attempt.Symbol, side, id,
            averagePrice, createdMilliseconds, updatedMilliseconds, token);
        // The taker trades found for the order must add up exactly to the filled quantity.
        if (proof is not { } trades || trades.Immediate != closed) return null;
        var proofHolding = await ReadClearHoldingAsync(account, attempt.Symbol, token);
        var remaining = units - closed;
        // A fully closed position must have disappeared from the positions list.
        if (remaining == 0) return proofHolding is null ? (id, closed, 0) : null;
        // A partial close must leave the same position id and creation time, with net equal to the
        // signed remainder: a long of 2 closing 0.5 must show 1.5. After fills, the update time
        // must reach the last trade time less 999 ms; with no fill, the update time and entry must
        // be unchanged.
        return before is not null && proofHolding is { } current && current.Id == before.VenuePositionId &&
            current.Created == before.OpenedAtMilliseconds && current.Net == (isLong ? remaining : -remaining) &&
            (closed != 0 ? current.Updated >= trades.MaximumMilliseconds - 999 :
                current.Updated == before.PositionUpdatedAtMilliseconds &&
                current.Entry == before.EntryPrice) ? (id, closed, remaining) : null;
    }

    private async Task<JsonElement> ReadClearOrderAsync(PerpetualOrderAttempt attempt, CancellationToken token) {
        // A known exchange id is looked up directly; otherwise the lookup uses the client id
        // through the external-id path.
        string path = attempt.ExchangeOrderId is { } id ? "/user/orders/" + id :
            "/user/orders/external/" + attempt.ClientOrderId;
        try {
            var detail = (await ReadAsync(path, token)).Data;
            if (detail.ValueKind == JsonValueKind.Object && attempt.ExchangeOrderId is not null) return detail;
            // An array reply is accepted only with exactly one element; several matches return
            // default, an Undefined element that later checks reject.
            if (detail.ValueKind == JsonValueKind.Array && detail.GetArrayLength() > 0)
                return detail.GetArrayLength() == 1 ? detail[0] : default;
        } catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) {
        }
        // Falls back to order history. A limit of 2 exposes duplicates, and a present cursor
        // triggers one extra page that must be empty before the single row is trusted.
        var query = $"/user/orders/history?market={attempt.Symbol}&externalId={attempt.ClientOrderId}&limit=2";
        var history = await ReadAsync(query, token);
        var rows = history.Data;
        if (rows.GetArrayLength() != 1) return default;
        var cursor = Text(history.Pagination, "cursor");
        if (cursor.Length == 0) return rows[0];
        if (!IsId(cursor)) return default;
        var next = (await ReadAsync(query + "&cursor=" + cursor, token)).Data;
        return next.GetArrayLength() == 0 ? rows[0] : default;
    }

    /// <summary>
    /// True only for a JSON body with status ERROR and the error code compared here; a body that is
    /// not JSON gives false, so the ordinary HTTP error is raised instead.
    /// </summary>
    private static bool IsClearSizeRejection(string reply) {
        try {
            using var document = JsonDocument.Parse(reply);
            var root = document.RootElement;
            return Text(root, "status") == "ERROR" && Text(Field(root, "error"), "code") == "1122";
        } catch (JsonException) {
            return false;
        }
    }
    /// <summary>
    /// Proves the order's fills from the account's trade list. Trades older than the order and
    /// belonging to other orders are skipped. Any other row (another order's trade after creation,
    /// a maker or non-TRADE row, a time outside the window, or a price beyond the limit) makes the
    /// whole proof null.
    /// </summary>
    private async Task<(decimal Immediate, long MaximumMilliseconds)?> ReadClearTradeProofAsync(
        string account, string symbol, string side, string order, decimal? limit, long created,
        long finished, CancellationToken token) {
        var query = "/user/trades?market=" + symbol + "&limit=100";
        var cursor = "";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var trades = new Dictionary<string, (decimal Quantity, long Time)>(StringComparer.Ordinal);
        do {
            var sample = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + cursor), token);
            var rows = sample.Data.EnumerateArray().ToArray();
            // pageEnded remains true only when a non-empty page held nothing but older trades of
            // other orders, which ends paging because the window is passed.
            var pageEnded = rows.Length != 0;
            foreach (var row in rows) {
                if (Text(row, "accountId") != account || Text(row, "market") != symbol)
                    return null;
                var time = Epoch(row, "createdTime").ToUnixTimeMilliseconds();
                var orderId = Text(row, "orderId");
                if (time < created && orderId != order) continue;
                pageEnded = false;
                var id = Text(row, "id");
                if (orderId != order || !IsId(id) || Text(row, "side") != side ||
                    Text(row, "tradeType") != "TRADE" ||
                    Field(row, "isTaker").ValueKind != JsonValueKind.True ||
                    time < created || time > finished)
                    return null;
                var (rowPrice, rowQuantity) = TradePriceAndSize(row);
                if (rowPrice <= 0 || rowQuantity <= 0 ||
                    (side == "BUY" ? rowPrice > limit : rowPrice < limit))
                    return null;
                // The same trade id seen twice is tolerated only with identical quantity and time.
                if (!trades.TryAdd(id, (rowQuantity, time)) &&
                    (trades[id].Quantity != rowQuantity || trades[id].Time != time)) return null;
            }
            if (rows.Length == 0 || pageEnded) break;
            cursor = Text(sample.Pagination, "cursor");
            // A cursor that is not numeric, or has been seen before, throws rather than looping or
            // stopping early.
            if (cursor.Length != 0 && (!IsId(cursor) || !seen.Add(cursor)))
                throw new InvalidDataException("Extended 清仓成交分页未查询完整。");
        } while (cursor.Length != 0);
        // Returns the summed quantity and the latest trade time; with no trades the time defaults
        // to the order's creation.
        return (trades.Values.Sum(row => row.Quantity), trades.Values.Select(row => row.Time)
            .DefaultIfEmpty(created).Max());
    }

    /// <summary>
    /// Not async, so an invalid or stale Market throws directly to the caller instead of returning
    /// a faulted task; the cached best ask or bid serves as the reference price.
    /// </summary>
    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal orderUnits, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var market = Current(symbol);
        PreparePrice(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
        bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token) {
        // Checks the signer and the client-id format before any network call.
        var signer = _signer ?? throw new InvalidOperationException("Extended 交易需要配置 Stark 签名私钥。");
        if (!Guid.TryParseExact(clientOrderId, "N", out _))
            throw new ArgumentException("Extended 客户委托编号无效。");
        Market market;
        decimal limit;
        try {
            market = Current(symbol);
            limit = PreparePrice(market, isBuy, reduceOnly, orderUnits, referencePrice);
        } catch (InvalidOperationException ex) when (AccountClearOnly) {
            throw new ClearOrderNotSubmittedException("Extended 本笔未发单。" + ex.Message);
        }
        var target = AccountClearOnly ?
            await CheckClearTargetAsync(market, symbol, isBuy, reduceOnly, orderUnits, token) : null;
        var side = isBuy ? "BUY" : "SELL";
        var sent = DateTimeOffset.UtcNow;
        // The expiry is truncated to whole milliseconds, so the signed expiry and
        // expiryEpochMillis in the body are identical.
        var expire = DateTimeOffset.FromUnixTimeMilliseconds(sent.AddSeconds(30).ToUnixTimeMilliseconds());
        // Random nonce in [1, int.MaxValue), used both in the signature and in the body.
        var nonce = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
        // The signature covers vault, asset ids, resolutions, side, quantity, limit price, fee
        // limit, nonce and expiry. The body below must carry the same values, or the venue's
        // signature check will not match.
        var settlement = signer.Sign(market.Account.Vault, market.SyntheticId, market.CollateralId,
            market.BaseResolution, market.QuoteResolution, isBuy, orderUnits, limit, market.FeeLimit,
            nonce, expire);
        var body = JsonSerializer.Serialize(new {
            id = clientOrderId, market = symbol, type = "MARKET", side,
            qty = QuantityRule.Format(orderUnits), price = QuantityRule.Format(limit), timeInForce = "IOC",
            expiryEpochMillis = expire.ToUnixTimeMilliseconds(), fee = QuantityRule.Format(market.FeeLimit),
            nonce = nonce.ToString(CultureInfo.InvariantCulture), reduceOnly, postOnly = false,
            selfTradeProtectionLevel = "CLIENT", settlement = new {
                signature = new { r = settlement.R, s = settlement.S },
                starkKey = settlement.StarkKey,
                collateralPosition = settlement.CollateralPosition.ToString(CultureInfo.InvariantCulture)
            }
        });
        var timer = Stopwatch.StartNew();
        // The timer measures the round trip up to the venue's acceptance reply.
        var data = (await ReadAsync("/user/order", token, body)).Data;
        var orderId = Text(data, "id");
        // Acceptance must echo this client id and return a numeric order id before a receipt is
        // built.
        if (!IsId(orderId) || Text(data, "externalId") != clientOrderId)
            throw new InvalidDataException("Extended 受理回报与本次委托不符。");
        // This attempt record is what ReadFinalClearAsync later verifies, including the holding
        // captured before sending.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits) {
            ExchangeOrderId = orderId, PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds()
        };
        // Fills are read lazily by the callback. A final-close proof is required only when a clear
        // target was checked, that is, in clear-only mode.
        return new OrderReceipt(Name, symbol, isBuy, reduceOnly, orderUnits, market.Quantity.BaseAsset,
            SettlementAsset, orderId, referencePrice, sent, timer.Elapsed,
            ct => ReadFillsAsync(market.Account.Id, symbol, market.Quantity.BaseAsset, orderId,
                side, reduceOnly, orderUnits, limit, sent, ct)) {
            RequiresFinalCloseProof = target is not null,
            ReadFinalCloseOrder = target is null ? null : ct => ReadFinalClearAsync(
                attempt, market.Account.Id, !isBuy, ct)
        };
    }

    /// <summary>
    /// Collects this order's fills from up to ten pages of the side-filtered trade list, validating
    /// each fill against the order's account, market, side, limit price and send time (less five
    /// seconds).
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string account, string symbol,
        string asset, string order, string side, bool closing, decimal quantity, decimal limit,
        DateTimeOffset sent, CancellationToken token) {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var cursor = "";
        var query = $"/user/trades?market={symbol}&side={side.ToLowerInvariant()}&type=trade&limit=100";
        var buy = side == "BUY";
        for (var page = 0; page < 10; page++) {
            var sample = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + cursor), token);
            var rows = sample.Data.EnumerateArray().ToArray();
            foreach (var row in rows.Where(row => Text(row, "orderId") == order)) {
                var tradeId = Text(row, "id");
                var (price, lots) = TradePriceAndSize(row);
                var traded = Epoch(row, "createdTime");
                if (!IsId(tradeId) || lots <= 0 || price <= 0 ||
                    Text(row, "accountId") != account || Text(row, "market") != symbol ||
                    Text(row, "side") != side || Text(row, "tradeType") != "TRADE" ||
                    traded < sent.AddSeconds(-5) || (buy ? price > limit : price < limit))
                    throw new InvalidDataException("Extended 成交回报与本次委托不符。");
                // The position label follows buy != closing: an opening buy or a closing sell is a
                // long. The venue fee is negated, and realized PnL is left null for closes and set
                // to zero for opens.
                var fill = new TradeFill(traded, Name, symbol, buy ? "买" : "卖",
                    buy != closing ? "多仓" : "空仓", price, lots, asset,
                    Number(row, "fee") is { } fee ? -fee : null, SettlementAsset,
                    closing ? null : 0m, order, tradeId) {
                    RealizedPnlAsset = SettlementAsset
                };
                // A repeated trade id must produce an identical fill; otherwise the reply is
                // rejected.
                if (fills.TryGetValue(tradeId, out var previous) && previous != fill)
                    throw new InvalidDataException("Extended 返回冲突的分笔成交。");
                fills[tradeId] = fill;
            }
            cursor = Text(sample.Pagination, "cursor");
            var filled = fills.Values.Sum(fill => fill.Quantity);
            if (filled > quantity)
                throw new InvalidDataException("Extended 回报的成交量超过委托数量。");
            // Stops when the fills reach the order size, paging ends, a page is empty, or a whole
            // page predates the send time less five seconds.
            if (filled == quantity || cursor.Length == 0 || rows.Length == 0 ||
                rows.All(row => Epoch(row, "createdTime") < sent.AddSeconds(-5)))
                return fills.Values.ToArray();
            // An invalid or repeated cursor, or ten exhausted pages, ends in the throw below, so
            // an incomplete fill list is never returned.
            if (!IsId(cursor) || !cursors.Add(cursor)) break;
        }
        throw new InvalidDataException("Extended 成交分页未查询完整。");
    }

    /// <summary>
    /// Returns all trades between from and to, newest first, for one market or for every USD
    /// perpetual in the catalog; a reversed range returns an empty list without any request.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token) {
        if (symbol is not null) RequireAccountMarket(symbol);
        if (from > to) return [];
        var accountTask = ReadAccountAsync(token);
        var productsTask = ReadAsync("/info/markets", token);
        await Task.WhenAll(accountTask, productsTask);
        // The catalog maps market name to asset name; trades in markets outside it are skipped
        // rather than rejected.
        var products = productsTask.Result.Data.EnumerateArray()
            .Where(row => Text(row, "type") == "PERPETUAL" &&
                Text(row, "collateralAssetName") == QuoteAsset && IsAccountMarket(Text(row, "name")))
            .ToDictionary(row => Text(row, "name"), row => Text(row, "assetName"), StringComparer.Ordinal);
        if (symbol is not null && !products.ContainsKey(symbol))
            throw new InvalidDataException("Extended 当前合约目录未确认该品种是 USD 永续。");
        var path = "/user/trades?limit=1000" + (symbol is null ? "" :
            "&market=" + Uri.EscapeDataString(symbol));
        var cursor = "";
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        while (true) {
            Sample sample;
            try {
                sample = await ReadAsync(path + (cursor.Length == 0 ? "" : "&cursor=" + cursor), token);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                break;
            }
            foreach (var row in sample.Data.EnumerateArray()) {
                // Every row must belong to this account, even rows that are skipped afterwards.
                if (Text(row, "accountId") != accountTask.Result.Id)
                    throw new InvalidDataException("Extended 历史成交子账户不匹配。");
                var market = Text(row, "market");
                if (!products.TryGetValue(market, out var asset) ||
                    symbol is not null && market != symbol) continue;
                var time = Epoch(row, "createdTime");
                if (time < from || time > to) continue;
                var id = Text(row, "id");
                var order = Text(row, "orderId");
                var side = Text(row, "side");
                var (price, quantity) = TradePriceAndSize(row);
                if (!IsId(id) || side is not ("BUY" or "SELL") || price <= 0 || quantity <= 0)
                    throw new InvalidDataException("Extended 历史成交方向、编号、价格或数量无效。");
                // The position side cannot be derived from history alone, so fills here carry the
                // unconfirmed label and no realized PnL.
                var fill = new TradeFill(time, Name, market, side == "BUY" ? "买" : "卖", "未确认",
                    price, quantity, asset, Number(row, "fee") is { } fee ? -fee : null, SettlementAsset,
                    null, order, id);
                if (fills.TryGetValue(id, out var previous) && previous != fill)
                    throw new InvalidDataException("Extended 返回冲突的历史成交。");
                fills[id] = fill;
            }
            cursor = Text(sample.Pagination, "cursor");
            // Paging ends when no cursor is returned or a page comes back empty; a repeated cursor
            // throws.
            if (cursor.Length == 0) break;
            if (sample.Data.GetArrayLength() == 0) break;
            if (!IsId(cursor) || !cursors.Add(cursor))
                throw new InvalidDataException("Extended 成交历史分页未查询完整。");
        }
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    private async Task<Account> ReadAccountAsync(CancellationToken token) {
        var row = (await ReadAsync("/user/account/info", token)).Data;
        var id = Text(row, "accountId");
        var vault = 0u;
        // With a signer, the account's public key must match it and the vault must be a positive
        // unsigned integer written without sign, space or decimal point; without a signer only the
        // id is checked.
        if (!IsId(id) || _signer is not null && (!_signer.MatchesPublicKey(Text(row, "l2Key")) ||
            !uint.TryParse(Text(row, "l2Vault"), NumberStyles.None,
                CultureInfo.InvariantCulture, out vault) || vault == 0))
            throw new InvalidDataException("Extended API Key 与 Stark 公钥不匹配，或结算仓编号不适用当前签名协议。");
        return new Account(id, vault, Text(row, "status") == "ACTIVE");
    }

    private async Task<Sample> ReadAsync(string path, CancellationToken token, string? body = null) {
        // The request is a POST exactly when a body is given; the path is appended to the testnet
        // or main base URL.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, _api + path);
        HttpResponseMessage? response = null;
        try {
            request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // The API key is sent only on /user/ paths, so public market reads carry no
            // credentials.
            if (path.StartsWith("/user/", StringComparison.Ordinal))
                request.Headers.Add("X-Api-Key", _apiKey);
            if (body is not null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var started = DateTimeOffset.UtcNow;
            response = await _transport.SendAsync(request, token);
            // In clear-only mode, an order POST rejected with 400 or 422 and the matching size
            // code raises ClearOrderSizeRejectedException; any other failure falls through to
            // EnsureSuccessStatusCode.
            if (AccountClearOnly && body is not null && path == "/user/order" &&
                !response.IsSuccessStatusCode && response.StatusCode is HttpStatusCode.BadRequest
                    or HttpStatusCode.UnprocessableEntity &&
                IsClearSizeRejection(await response.Content.ReadAsStringAsync(token)))
                throw new ClearOrderSizeRejectedException();
            response.EnsureSuccessStatusCode();
            if (AccountClearOnly && body is null && path.StartsWith("/user/", StringComparison.Ordinal) &&
                response.Headers.Age > TimeSpan.Zero)
                throw new InvalidDataException("Extended 返回了缓存的清仓数据。");
            // The document is disposed when this method returns, which is why data and pagination
            // are cloned into the Sample.
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
            var root = document.RootElement;
            if (Text(root, "status") != "OK") throw new InvalidDataException("Extended 接口未返回成功。");
            // Only paged replies carry "pagination", and a missing element cannot be cloned.
            var pagination = Field(root, "pagination");
            // The Sample keeps the local send time, the server Date header and the Age header
            // (zero when absent) for the staleness checks in ReadTradingSnapshotAsync.
            return new Sample(root.GetProperty("data").Clone(),
                pagination.ValueKind == JsonValueKind.Undefined ? default : pagination.Clone(),
                started, response.Headers.Date, response.Headers.Age ?? TimeSpan.Zero);
        } finally {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Returns the cached Market only if it was observed within the last five seconds; otherwise
    /// callers must read a new snapshot first.
    /// </summary>
    private Market Current(string symbol) {
        if (AccountClearOnly) RequireAccountMarket(symbol);
        else RequireSymbol(symbol);
        return _markets.TryGetValue(symbol, out var market) &&
               DateTimeOffset.UtcNow - market.Observed <= TimeSpan.FromSeconds(5)
            ? market : throw new InvalidOperationException("Extended 缺少最新盘口或交易规则。");
    }

    private static decimal PreparePrice(Market market, bool buy, bool closing, decimal quantity,
        decimal reference) {
        // The quantity must fit the size rule and resolve to whole base units: with a resolution
        // of 10^6, 0.0000005 gives 0.5 and is rejected.
        if (!(closing ? market.CanClose : market.CanOpen) ||
            reference <= 0 || !market.Quantity.OrderUnits.Accepts(quantity) ||
            quantity * market.BaseResolution % 1 != 0)
            throw new InvalidOperationException("Extended 委托数量、账户或交易状态无效。");
        // Buys are capped at 5% above mark and rounded down to the tick, sells at 5% below mark
        // and rounded up. For a buy with reference 100, mark 100 and tick 0.1: min(100.5, 105)
        // gives 100.5.
        var candidate = buy
            ? QuantityRule.RoundDown(Math.Min(reference * (1m + PriceBuffer), market.Mark * 1.05m), market.Tick)
            : QuantityRule.RoundUp(Math.Max(reference * (1m - PriceBuffer), market.Mark * 0.95m), market.Tick);
        // The price must still cross the book (a buy at or above the ask, a sell at or below the
        // bid). The order value must stay within the maximum, and price × quantity × quote
        // resolution must come to at least one collateral unit.
        if (candidate <= 0 || (buy ? candidate < market.Ask : candidate > market.Bid) ||
            quantity * candidate > market.MaximumValue ||
            candidate * quantity * market.QuoteResolution < 1)
            throw new InvalidOperationException("Extended 价格保护范围内无法提交当前委托。");
        return candidate;
    }

    /// <summary>
    /// Accepts a balance row in either the quote or the settlement currency; any other collateral
    /// throws.
    /// </summary>
    private static JsonElement Balance(JsonElement row) =>
        Text(row, "collateralName") is QuoteAsset or SettlementAsset
            ? row : throw new InvalidDataException("Extended 结算币种与 USD 永续不符。");

    private static void RequireSymbol(string symbol) {
        if (!IsSymbol(symbol)) throw new ArgumentException("Extended 永续合约代码无效。");
    }

    /// <summary>
    /// Looser account-market form: 5 to 64 characters, ending in -USD, made of uppercase letters,
    /// digits, '-' or '_'.
    /// </summary>
    private static bool IsAccountMarket(string symbol) => symbol.Length is > 4 and <= 64 &&
        symbol.EndsWith(Suffix, StringComparison.Ordinal) &&
        symbol.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch is '-' or '_');

    private static void RequireAccountMarket(string symbol) {
        if (!IsAccountMarket(symbol))
            throw new ArgumentException("Extended USD 永续合约代码无效。");
    }

    /// <summary>
    /// A position with no status field, or a null one, counts as open; otherwise the status must be
    /// OPENED.
    /// </summary>
    private static bool IsOpenPosition(JsonElement row) =>
        Field(row, "status").ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
        Text(row, "status") == "OPENED";

    /// <summary>
    /// Order-shaped rows fall back to averagePrice and filledQty; if neither form is present,
    /// Amount throws.
    /// </summary>
    private static (decimal Price, decimal Size) TradePriceAndSize(JsonElement row) =>
        (Number(row, "price") ?? Amount(row, "averagePrice"), Number(row, "qty") ?? Amount(row, "filledQty"));

    /// <summary>
    /// A non-object element or a missing key yields default, whose ValueKind is Undefined.
    /// </summary>
    private static JsonElement Field(JsonElement row, string key) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value)
            ? value : default;

    /// <summary>
    /// Numbers come back as their raw JSON text and strings as their value; any other kind becomes
    /// empty, which every comparison here treats as a mismatch.
    /// </summary>
    private static string Text(JsonElement row, string key) {
        var value = Field(row, key);
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
    }

    /// <summary>
    /// A positive decimal integer written in digits only: "000" and "12a" fail, while "0012"
    /// passes.
    /// </summary>
    private static bool IsId(string value) => value.Length > 0 &&
        value.All(char.IsAsciiDigit) && value.Any(ch => ch != '0');

    /// <summary>
    /// Float style accepts exponent forms such as "1e-3" as well as plain decimals; unparsable text
    /// yields null.
    /// </summary>
    private static decimal? Number(JsonElement row, string key) =>
        decimal.TryParse(Text(row, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : null;

    private static decimal Amount(JsonElement row, string key) => Number(row, key) ??
        throw new InvalidDataException("Extended 缺少 " + key + "。");

    /// <summary>
    /// A positive integer of Unix milliseconds; zero, negative or non-integer text throws.
    /// </summary>
    private static DateTimeOffset Epoch(JsonElement row, string key) =>
        long.TryParse(Text(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : throw new InvalidDataException("Extended 缺少 " + key + "。");

    /// <summary>
    /// Vault is zero when no signer is configured, because ReadAccountAsync parses it only with a
    /// signer.
    /// </summary>
    private sealed record Account(string Id, uint Vault, bool Active);
    /// <summary>
    /// Pagination is the default element when the reply has none, so Text on it returns an empty
    /// cursor.
    /// </summary>
    private sealed record Sample(JsonElement Data, JsonElement Pagination, DateTimeOffset Start,
        DateTimeOffset? ServerTime, TimeSpan Age);
    /// <summary>
    /// One symbol's cached trading state; Observed is local time and Bid and Ask are the best
    /// prices at that moment.
    /// </summary>
    private sealed record Market(Account Account, PerpetualQuantityRule Quantity, decimal Tick,
        decimal Mark, decimal MaximumValue, string SyntheticId, string CollateralId,
        decimal BaseResolution, decimal QuoteResolution, DateTimeOffset Observed, decimal Bid,
        decimal Ask, decimal FeeLimit, bool CanOpen, bool CanClose, ClearHolding? Holding);
}

/*
 * Places and verifies market orders on a perpetual-futures venue over its REST API, and reads
 * positions, equity, fills and trade history for one configured account. ReadTradingSnapshotAsync
 * reads market rules, the account, fee limits and the top of the book, then caches the market with
 * bid, ask, observation time and, in clear-only mode, the held position. Preflight and submission
 * refuse to run unless that cache entry is under five seconds old. Submission fetches a nonce and
 * signs and posts the order under a gate shared by all instances that use the same API key. The
 * receipt's callbacks later find fills by client id and transaction hash, or prove a close by
 * matching the inactive order, its trade chain and the resulting position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal sealed partial class LighterTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    internal const string Name = "Lighter";
    internal const string QuoteAsset = "USDC";
    /// <summary>
    /// Upper bound for client order ids. NewClientOrderId masks random bits with it, and every
    /// parse of a client id rejects values above it or at or below zero.
    /// </summary>
    private const long MaximumClientId = 281474976710655L;
    /// <summary>
    /// Upper bound on an order's size counted in quantity steps. ReadOrderAmounts rejects larger
    /// orders, and the snapshot caps its maximum quantity at this many steps.
    /// </summary>
    private const long MaximumBaseAmount = 281474976710655L;
    /// <summary>
    /// Slippage bound used to derive a market order's limit price. A buy with reference 100 and
    /// price step 0.01 gets 100.50; a sell gets 99.50.
    /// </summary>
    private const decimal PriceProtection = 0.005m;
    /// <summary>
    /// Converts fee ticks to a fraction of notional: 200 ticks / 1,000,000 = 0.0002.
    /// </summary>
    private const decimal FeeTicks = 1000000m;

    /// <summary>
    /// Default transport used when none is injected. Redirects are disabled and every request is
    /// limited to eight seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All })
    {
        Timeout = TimeSpan.FromSeconds(8),
    };
    /// <summary>
    /// These gates are static and keyed by host, account and API key index. Two venue instances
    /// that share a key therefore still serialize their nonce reads and sends.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, long, int), SemaphoreSlim> SubmitGates = new();

    private readonly HttpClient _transport;
    private readonly LighterOrderSigner _signer;
    private readonly string _host;
    private readonly long _account;
    private readonly int _key;
    /// <summary>
    /// Filled only by ReadTradingSnapshotAsync. RequireFreshMarket accepts an entry for five
    /// seconds after its book observation, and ReadMarketAsync uses a cached id to narrow its
    /// details query.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);

    /// <summary>
    /// When set, snapshots never allow opening, record the held position and allow batched closes.
    /// Submissions are checked against the live holding first, and authenticated or account reads
    /// reject responses that the server reports as cached.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Rejects account numbers outside zero to MaximumClientId. An empty secret leaves the signer
    /// null, so public market and account reads still work, but authenticated trade reads and
    /// submissions throw.
    /// </summary>
    internal LighterTradingVenue(string secret, int key, long account, bool testnet = false, HttpClient transport = null)
    {
        if (account < 0 || account > MaximumClientId)
        {
            throw new ArgumentException("Lighter 账户编号无效。");
        }
        if (secret.Length != 0)
        {
            _signer = new LighterOrderSigner(secret, key, account, testnet);
        }
        _transport = transport ?? Client;
        _host = testnet ? "https://testnet.zklighter.elliot.ai" : "https://mainnet.zklighter.elliot.ai";
        _account = account;
        _key = key;
    }

    public string Exchange => Name;

    /// <summary>
    /// ANDing with the non-negative mask keeps the value between zero and MaximumClientId. Zero is
    /// drawn again because every parse of a client id rejects it.
    /// </summary>
    public string NewClientOrderId()
    {
        long value;
        do
        {
            value = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8)) & MaximumClientId;
        }
        while (value == 0);
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The venue reports size unsigned with a separate sign, so size 2.5 with sign -1 becomes net
    /// -2.5. An Undefined row (no position for the market) or a zero size gives null. A wrong
    /// symbol, negative size, sign or margin mode outside its two values, or non-positive entry
    /// price throws instead.
    /// </summary>
    private static ClearHolding ParseClearHolding(JsonElement row, Market market)
    {
        if (row.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }
        decimal net = Amount(row, "position");
        if (net == decimal.Zero)
        {
            return null;
        }
        long sign = Integer(row, "sign");
        long margin = Integer(row, "margin_mode");
        decimal entry = Amount(row, "avg_entry_price");
        if (Text(row, "symbol") != market.Symbol || net < decimal.Zero || sign is not (-1 or 1) || margin is not (0 or 1) || entry <= decimal.Zero)
        {
            throw new InvalidDataException("Lighter 清仓仓位的方向、保证金模式或开仓价格无效。");
        }
        return new ClearHolding(net * sign, entry, (int)margin);
    }

    private async Task<ClearHolding> ReadClearHoldingAsync(Market market, CancellationToken token)
    {
        JsonElement account = await ReadAccountAsync(token);
        // SingleOrDefault throws if two rows carry the market id. It yields a default element when
        // none does, which ParseClearHolding turns into null.
        return ParseClearHolding(account.GetProperty("positions").EnumerateArray().SingleOrDefault(row => Number(row, "market_id") == market.Id), market);
    }

    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        // Only clear-only mode has a cached holding, and RequireFreshMarket limits it to five
        // seconds old. A positive net means long, so the requested side must match its sign.
        ClearHolding holding = AccountClearOnly ? RequireFreshMarket(symbol).Holding : null;
        if (holding == null || holding.Net > decimal.Zero != isLong)
        {
            throw new InvalidOperationException("Lighter 尚未核对清仓目标。");
        }
        return holding.Describe();
    }

    /// <summary>
    /// Pre-send guard for clear-only mode. The order must be reduce-only, trade against the held
    /// side (a buy closes a short) and not exceed the held size.
    /// </summary>
    private async Task<ClearHolding> CheckClearHoldingAsync(Market market, bool isBuy, bool reduceOnly, decimal units, CancellationToken token)
    {
        ClearHolding target = reduceOnly ? market.Holding : null;
        if (target == null || target.Net > decimal.Zero == isBuy || units > Math.Abs(target.Net))
        {
            throw new ClearOrderNotSubmittedException("Lighter 清仓方向或数量与持仓不符，本笔未发单。", null);
        }
        // Records compare by value, so any change in net, entry or margin mode since the snapshot
        // aborts. Book age is checked after the awaited account read because that read takes time.
        // The exception type tells callers nothing was sent.
        if (await ReadClearHoldingAsync(market, token) != target || DateTimeOffset.UtcNow - market.ObservedAt > TimeSpan.FromSeconds(5))
        {
            throw new ClearOrderNotSubmittedException("Lighter 清仓持仓已变化或盘口已过期，本笔未发单。", null);
        }
        return target;
    }

    /// <summary>
    /// Re-reads market rules without touching the cache and runs the full proof in
    /// VerifyClearAsync. Returns null outside clear-only mode, for another exchange's attempt, for
    /// a bad symbol or when any step is unproven. On success returns the order index and the units
    /// still held.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (!AccountClearOnly || attempt.Exchange != Name || !IsSymbol(attempt.Symbol))
        {
            return null;
        }
        Market market = await ReadMarketAsync(attempt.Symbol, token);
        (string Order, decimal Filled, decimal Remaining)? cleared = await VerifyClearAsync(market, attempt, isLong, token);
        if (cleared is not { } value)
        {
            return null;
        }
        return (value.Order, value.Remaining);
    }

    private async Task<FinalCloseOrder> ReadFinalClearAsync(Market market, PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        (string Order, decimal Filled, decimal Remaining)? cleared = await VerifyClearAsync(market, attempt, isLong, token);
        if (cleared is not { } value)
        {
            return null;
        }
        // The partial flag is true only when some but not all of the prior position was filled.
        return new FinalCloseOrder(value.Filled, value.Filled > decimal.Zero && value.Remaining > decimal.Zero, false);
    }

    /// <summary>
    /// Proves a reduce-only IOC close from the venue's records. It checks the inactive order row,
    /// then the trade chain, then the live position, and returns null instead of throwing at any
    /// mismatch.
    /// </summary>
    private async Task<(string Order, decimal Filled, decimal Remaining)?> VerifyClearAsync(Market market, PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        ClosePositionBefore target = attempt.PositionBeforeClose;
        // Without a recorded position, the order size stands in for the prior position. In that
        // case the whole order must have filled, as checked below.
        decimal before = target?.Units ?? attempt.OrderUnits;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A missing submit time becomes 0 and fails the check that it be at least 60,000 ms. A
        // time more than five seconds ahead of now also fails.
        long sent = attempt.SubmittedAtMilliseconds ?? 0;
        if (!long.TryParse(attempt.ClientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out long client) || client <= 0 || client > MaximumClientId
            || attempt.OrderUnits <= decimal.Zero || attempt.OrderUnits > before
            || sent < 60000 || sent > now + 5000
            || target != null && (target.OpenType is not (1 or 2) || !(target.EntryPrice > decimal.Zero)))
        {
            return null;
        }

        JsonElement order = await ReadClearOrderAsync(market, client, sent, token);
        string id = Identifier(order, "order_index");
        string status = Text(order, "status");
        // An empty or zero order index also covers ReadClearOrderAsync returning a default
        // element. Closing a long is a sell, so is_ask must be true exactly when isLong.
        if (!ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out ulong index) || index == 0
            || Number(order, "client_order_index") != client
            || Number(order, "owner_account_index") != _account
            || Number(order, "market_index") != market.Id
            || Field(order, "is_ask").ValueKind != (isLong ? JsonValueKind.True : JsonValueKind.False)
            || Field(order, "reduce_only").ValueKind != JsonValueKind.True
            || Text(order, "type") != "market"
            || Text(order, "time_in_force") != "immediate-or-cancel"
            || Number(order, "initial_base_amount") != attempt.OrderUnits)
        {
            return null;
        }
        // Only final states count: filled, canceled, expired or any canceled- variant. A
        // still-open status leaves the outcome unproven.
        if (status is not ("filled" or "canceled" or "expired") && !status.StartsWith("canceled-", StringComparison.Ordinal))
        {
            return null;
        }
        // A filled status needs the full order size. With no recorded position, remaining cannot
        // be checked against a live position, so the fill must equal the order size.
        if (Number(order, "filled_base_amount") is not { } filled || filled < decimal.Zero || filled > attempt.OrderUnits
            || status == "filled" && filled != attempt.OrderUnits
            || target == null && filled != before)
        {
            return null;
        }

        // Times are normalised to milliseconds, with updated falling back to timestamp. Creation
        // must lie within a minute of the send, and the update must come after creation and no
        // more than a minute past now.
        long created = ClearOrderTime(order, "created_at");
        long updated = ClearOrderTime(order, "updated_at");
        if (updated == 0)
        {
            updated = ClearOrderTime(order, "timestamp");
        }
        if (created <= 0 || Math.Abs(created - sent) > 60000 || updated < created || updated > now + 60000)
        {
            return null;
        }

        // For example, a prior long of 3 with 1.2 filled leaves 1.8 that must still be held.
        decimal remaining = before - filled;
        if (!await MatchClearTradeChainAsync(market, id, client, attempt.TransactionHash ?? attempt.ExchangeOrderId, before, remaining, isLong, created, updated, token))
        {
            return null;
        }
        // A full close must leave no position. A partial close must leave exactly the remainder on
        // the same side, in the same margin mode and at the same entry price. OpenType holds
        // Margin + 1 because ClearHolding.Describe adds one.
        ClearHolding holding = await ReadClearHoldingAsync(market, token);
        if (remaining == decimal.Zero)
        {
            if (holding != null)
            {
                return null;
            }
            return (id, filled, remaining);
        }
        if (target == null || holding == null
            || holding.Net != (isLong ? remaining : -remaining)
            || holding.Margin + 1 != target.OpenType
            || holding.Entry != target.EntryPrice)
        {
            return null;
        }
        return (id, filled, remaining);
    }

    private async Task<JsonElement> ReadClearOrderAsync(Market market, long client, long sent, CancellationToken token)
    {
        // An IOC order is listed among the inactive orders once it ends. The row must carry the
        // client id and lie within a minute of the submit time; no single such row leaves the
        // attempt unconfirmed.
        JsonElement[] rows = (await ReadAsync(FormattableString.Invariant($"accountInactiveOrders?account_index={_account}&market_id={market.Id}&limit=100"), Authorization(), token)).Data
            .GetProperty("orders").EnumerateArray()
            .Where(row => Number(row, "client_order_index") == client && Math.Abs(ClearOrderTime(row, "created_at") - sent) <= 60000)
            .ToArray();
        // Zero or several matching rows give a default element. Identifier then yields an empty
        // index, and VerifyClearAsync returns null.
        return rows.Length == 1 ? rows[0] : default;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, so unparseable text gives 0. Positive values below
    /// 10,000,000,000 are read as seconds: 1,234,567,890 becomes 1,234,567,890,000 ms.
    /// </summary>
    private static long ClearOrderTime(JsonElement order, string field)
    {
        if (!long.TryParse(Text(order, field), NumberStyles.None, CultureInfo.InvariantCulture, out long value))
        {
            return 0;
        }
        return value <= 0 || value >= 10000000000L ? value : value * 1000;
    }

    /// <summary>
    /// Scans trades newest first back to the order's creation time. Each row must belong to this
    /// market, put the account on the closing side only, carry the client and order ids, and show
    /// the account as taker. The transaction hash must match, and the first row's hash is adopted
    /// when none was given. Trade ids must be unique and positive. Any deviating row fails the
    /// whole match.
    /// </summary>
    private async Task<bool> MatchClearTradeChainAsync(Market market, string order, long client, string hash, decimal prior, decimal remaining, bool isLong, long created, long updated, CancellationToken token)
    {
        string side = isLong ? "ask" : "bid";
        string opposite = isLong ? "bid" : "ask";
        int sign = isLong ? 1 : -1;
        string query = FormattableString.Invariant($"trades?market_id={market.Id}&market_type=perp&account_index={_account}&sort_by=timestamp&sort_dir=desc&limit=100");
        SortedDictionary<ulong, (decimal Before, decimal Size)> chain = new();
        await foreach (JsonElement row in ReadTradeRowsAsync(query, DateTimeOffset.FromUnixTimeMilliseconds(created), token))
        {
            string trade = Identifier(row, "trade_id");
            string rowHash = Text(row, "tx_hash");
            if (Number(row, "market_id") != market.Id
                || Text(row, "market_kind") != "perps"
                || Text(row, "market_symbol") != market.Symbol
                || Text(row, "type") != "trade"
                || Number(row, side + "_account_id") != _account
                || Number(row, opposite + "_account_id") == _account
                || Number(row, side + "_client_id") != client
                || Identifier(row, side + "_id") != order
                || hash != null && !string.Equals(rowHash, hash, StringComparison.OrdinalIgnoreCase)
                || rowHash.Length == 0
                || Flag(row, "is_maker_ask") == isLong
                || Integer(row, "timestamp") > updated + 999
                || !ulong.TryParse(trade, NumberStyles.None, CultureInfo.InvariantCulture, out ulong tradeIndex) || tradeIndex == 0
                || Number(row, "size") is not { } size || size <= decimal.Zero
                || Number(row, "taker_position_size_before") is not { } position
                || !chain.TryAdd(tradeIndex, (position, size)))
            {
                return false;
            }
            hash ??= rowHash;
        }

        // Replays trades in ascending trade-id order against the signed position. A long of 3
        // (sign 1) filled by trades (before 3, size 1) then (before 2, size 0.8) ends at 1.2,
        // which must equal remaining. A short uses sign -1, so its before values are -3 and -2. No
        // trades pass only when nothing filled.
        decimal expected = prior * sign;
        foreach ((decimal before, decimal filled) in chain.Values)
        {
            if (before != expected)
            {
                return false;
            }
            expected -= filled * sign;
            // The position may shrink to zero but never cross it, since a reduce-only close cannot
            // flip the side.
            if (expected * sign < decimal.Zero)
            {
                return false;
            }
        }
        return expected == remaining * sign;
    }

    /// <summary>
    /// Reads the account and the quote conversion concurrently. Returns null when the conversion is
    /// not fresh rather than reporting an outdated USDT value.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        Task<JsonElement> account = ReadAccountAsync(token);
        Task<PerpetualQuoteConversion> conversion = PerpetualQuoteConversion.ReadAsync(QuoteAsset, token);
        await Task.WhenAll(account, conversion);
        if (!conversion.Result.IsFresh(DateTimeOffset.UtcNow))
        {
            return null;
        }
        return conversion.Result.ToUsdt(Amount(account.Result, "total_asset_value"));
    }

    /// <summary>
    /// Lists non-zero positions, optionally for one symbol. Rows with malformed symbols are
    /// skipped. Margin modes 0 and 1 map to labels, and any other value to null. Duplicate symbols,
    /// negative sizes, bad signs or negative market ids throw.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string symbol, CancellationToken token)
    {
        if (symbol != null)
        {
            RequireSymbol(symbol);
        }
        JsonElement account = await ReadAccountAsync(token);
        Dictionary<string, VenueContractPosition> positions = new(StringComparer.Ordinal);
        foreach (JsonElement row in account.GetProperty("positions").EnumerateArray())
        {
            string contract = Text(row, "symbol");
            if (!IsSymbol(contract) || symbol != null && contract != symbol)
            {
                continue;
            }
            decimal quantity = Amount(row, "position");
            if (quantity == decimal.Zero)
            {
                continue;
            }
            long sign = Integer(row, "sign");
            if (quantity < decimal.Zero || sign is not (-1 or 1) || Integer(row, "market_id") < 0)
            {
                throw new InvalidDataException("Lighter 持仓方向、市场或数量无效。");
            }
            string margin = Number(row, "margin_mode") switch
            {
                0m => "全仓",
                1m => "逐仓",
                _ => null,
            };
            if (!positions.TryAdd(contract, new VenueContractPosition(contract, new VenuePositionDisplay(sign == 1, quantity, "币", Number(row, "avg_entry_price"), Number(row, "unrealized_pnl"), QuoteAsset, margin))))
            {
                throw new InvalidDataException("Lighter 返回多条同品种持仓。");
            }
        }
        return positions.Values.ToArray();
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Market, account and fee limits are read concurrently. The book request waits for the
        // market because it needs the market id.
        Task<Market> marketTask = ReadMarketAsync(symbol, token);
        Task<JsonElement> accountTask = ReadAccountAsync(token);
        Task<Sample> feeTask = ReadAsync(FormattableString.Invariant($"accountLimits?account_index={_account}"), Authorization(), token);
        await Task.WhenAll(marketTask, accountTask, feeTask);
        Market market = marketTask.Result;
        Task<Sample> bookTask = ReadAsync(FormattableString.Invariant($"orderBookOrders?market_id={market.Id}&limit=1"), null, token);
        JsonElement account = accountTask.Result;
        JsonElement[] positions = account.GetProperty("positions").EnumerateArray().Where(row => Number(row, "market_id") == market.Id).ToArray();

        decimal longs = decimal.Zero;
        decimal shorts = decimal.Zero;
        foreach (JsonElement position in positions)
        {
            decimal size = Amount(position, "position");
            // At most one non-zero row per market is accepted. Any row that follows a non-zero one
            // throws, even if its own size is zero.
            if (size < decimal.Zero || Text(position, "symbol") != symbol || longs != decimal.Zero || shorts != decimal.Zero)
            {
                throw new InvalidDataException("Lighter 返回了无法核对的持仓。");
            }
            if (size == decimal.Zero)
            {
                continue;
            }
            switch (Integer(position, "sign"))
            {
                case 1:
                    longs = size;
                    break;
                case -1:
                    shorts = size;
                    break;
                default:
                    throw new InvalidDataException("Lighter 持仓方向无效。");
            }
        }

        Sample book = await bookTask;
        // Only the best level of each side is read. An empty side throws, as does a crossed book
        // or a non-positive bid.
        decimal bid = Amount(book.Data.GetProperty("bids")[0], "price");
        decimal ask = Amount(book.Data.GetProperty("asks")[0], "price");
        if (bid <= decimal.Zero || ask < bid)
        {
            throw new InvalidDataException("Lighter 盘口无效。");
        }
        // Throws unless the book response is fresh. The returned time becomes the cache entry's
        // ObservedAt, which starts the five-second window.
        DateTimeOffset observed = FreshTime(book);
        ClearHolding holding = AccountClearOnly ? ParseClearHolding(positions.SingleOrDefault(), market) : null;
        // In clear-only mode the cap also limits notional at the worse of reference and protection
        // price for the closing side. With max notional 1,000,000, a short held, ask 50 and step
        // 0.01, the worse price is 50.25, giving 19,900.49.
        decimal maximum = MaximumBaseAmount * market.QuantityStep;
        if (holding != null)
        {
            bool isBuy = holding.Net < decimal.Zero;
            decimal reference = isBuy ? ask : bid;
            decimal worst = Math.Max(reference, ProtectionPrice(market, isBuy, reference));
            maximum = Math.Min(maximum, QuantityRule.RoundDown(market.MaximumNotional / worst, market.QuantityStep));
        }
        PerpetualQuantityRule rule = new(symbol, decimal.One, new QuantityRule(market.QuantityStep, market.MinimumQuantity, maximum), market.MinimumNotional);
        Sample fees = feeTask.Result;
        FreshTime(fees);
        // Account ticks are scaled by FeeTicks and added to the market fee, which ReadMarketAsync
        // already divided by 100: 200 ticks plus a 0.02 percent market fee gives 0.0004.
        decimal takerFee = Integer(fees.Data, "current_taker_fee_tick") / FeeTicks + market.TakerFee;
        if (!rule.IsValid || takerFee < decimal.Zero || takerFee >= decimal.One)
        {
            throw new InvalidDataException("Lighter 手续费或下单规则无效。");
        }
        // This write is what lets PreflightMarketAsync and SubmitMarketAsync run during the next
        // five seconds.
        _markets[symbol] = market with { Bid = bid, Ask = ask, ObservedAt = observed, Holding = holding };
        bool canOpen = !AccountClearOnly && market.OpeningAllowed && Amount(account, "available_balance") > decimal.Zero;
        return new PerpetualTradingSnapshot(rule, new PositionBook(bid, ask), observed, takerFee, longs, shorts, null, canOpen, true)
        {
            QuoteAsset = QuoteAsset,
            SettlementAsset = QuoteAsset,
            TakerFeeEstimated = true,
            AllowsCloseInBatches = AccountClearOnly,
            MarketOpenMaximum = QuantityRule.RoundDown(market.MaximumNotional / (ask * (decimal.One + PriceProtection)), market.QuantityStep),
        };
    }

    /// <summary>
    /// Runs the same amount checks as submission against the cached market, using the cached ask
    /// for buys and the bid for sells, without any network call.
    /// </summary>
    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Market market = RequireFreshMarket(symbol);
        ReadOrderAmounts(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Order of steps: fresh cache, client id check, amount and price encoding, clear-only holding
    /// check, then the gated nonce read, signing and send. Everything before the gate can throw
    /// without sending.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        Market market = RequireFreshMarket(symbol);
        if (!long.TryParse(clientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out long client) || client <= 0 || client > MaximumClientId)
        {
            throw new ArgumentException("Lighter 客户端委托编号无效。");
        }
        (long baseAmount, uint price) = ReadOrderAmounts(market, isBuy, reduceOnly, orderUnits, referencePrice);
        ClearHolding target = AccountClearOnly ? await CheckClearHoldingAsync(market, isBuy, reduceOnly, orderUnits, token) : null;
        LighterOrderSigner signer = _signer ?? throw new InvalidOperationException("Lighter 交易需要配置 API 私钥。");
        // One order at a time per API key, so every nonce read is signed and sent exactly once.
        SemaphoreSlim gate = SubmitGates.GetOrAdd((_host, _account, _key), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            // The nonce is read inside the gate, so two concurrent submissions cannot sign with
            // the same value.
            long nonce = Integer((await ReadAsync(FormattableString.Invariant($"nextNonce?account_index={_account}&api_key_index={_key}"), null, token)).Data, "nonce");
            // The signer takes an ask flag, so a buy is passed as false.
            LighterOrderSigner.SignedOrder order = signer.SignMarketOrder(market.Id, client, baseAmount, price, !isBuy, reduceOnly, nonce);
            DateTimeOffset sent = DateTimeOffset.UtcNow;
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            using MultipartFormDataContent form = new()
            {
                { new StringContent(order.Type.ToString(CultureInfo.InvariantCulture)), "tx_type" },
                { new StringContent(order.Json), "tx_info" },
            };
            // ReadAsync throws on an HTTP failure or when the venue does not confirm the send, so
            // reaching the next line means the send was confirmed.
            await ReadAsync("sendTx", null, token, form);
            // The signed transaction hash identifies the order until its fills name it.
            PerpetualOrderAttempt attempt = new(Name, symbol, clientOrderId, orderUnits)
            {
                TransactionHash = order.Hash,
                PositionBeforeClose = target?.Describe(),
                SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds(),
            };
            // The fill reader is a deferred callback bound to this order's client id, hash and
            // send time. Final-close proof is attached only to clear-only closes, and it passes
            // !isBuy as isLong because a sell closes a long.
            return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", QuoteAsset, order.Hash, referencePrice, sent, timer.Elapsed,
                ct => ReadFillsAsync(market, client, order.Hash, isBuy, reduceOnly, orderUnits, sent, ct))
            {
                IdentifierKind = OrderReceiptIdKind.TransactionHash,
                RequiresFinalCloseProof = target != null,
                ReadFinalCloseOrder = target == null ? null : ct => ReadFinalClearAsync(market, attempt, !isBuy, ct),
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Scans trades from ten seconds before the send and skips rows of other orders. A matching row
    /// whose market or kind differs throws. A buy that opens, or a sell that closes, gets the
    /// long-position label. Realized PnL is read only for closes. Fills are deduplicated by trade
    /// id, and the scan stops once they total the order size.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(Market market, long clientId, string hash, bool isBuy, bool closing, decimal quantity, DateTimeOffset sent, CancellationToken token)
    {
        string side = isBuy ? "bid" : "ask";
        string query = FormattableString.Invariant($"trades?market_id={market.Id}&market_type=perp&account_index={_account}&sort_by=timestamp&sort_dir=desc&type=trade&limit=100");
        Dictionary<string, TradeFill> fills = new(StringComparer.Ordinal);
        await foreach (JsonElement row in ReadTradeRowsAsync(query, sent.AddSeconds(-10), token))
        {
            if (Number(row, side + "_account_id") != _account
                || Number(row, side + "_client_id") != clientId
                || !string.Equals(Text(row, "tx_hash"), hash, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string id = Text(row, "trade_id");
            decimal size = Amount(row, "size");
            decimal price = Amount(row, "price");
            if (id.Length == 0 || size <= decimal.Zero || price <= decimal.Zero
                || Number(row, "market_id") != market.Id
                || Text(row, "market_kind") != "perps"
                || Text(row, "market_symbol") != market.Symbol
                || Text(row, "type") != "trade")
            {
                throw new InvalidDataException("Lighter 成交回报与当前委托不符。");
            }
            TradeFill fill = new(DateTimeOffset.FromUnixTimeMilliseconds(Integer(row, "timestamp")), Name, market.Symbol, isBuy ? "买" : "卖", isBuy != closing ? "多仓" : "空仓", price, size, market.Symbol, ReadFillFee(row, isBuy), QuoteAsset, closing ? Number(row, side + "_account_pnl") : decimal.Zero, hash, id)
            {
                RealizedPnlAsset = QuoteAsset,
            };
            if (fills.TryGetValue(id, out TradeFill existing) && existing != fill)
            {
                throw new InvalidDataException("Lighter 返回了冲突的分笔成交。");
            }
            fills[id] = fill;
            decimal total = fills.Values.Sum(value => value.Quantity);
            // Fills exceeding the order size mean the rows cannot belong to this order alone, so
            // the read fails instead of over-reporting.
            if (total > quantity)
            {
                throw new InvalidDataException("Lighter 回报的成交量超过本次委托。");
            }
            if (total == quantity)
            {
                break;
            }
        }
        return fills.Values.ToArray();
    }

    /// <summary>
    /// Covers every perpetual market of the account between from and to, newest first. The scan
    /// sets retainOnCancellation, so cancelling it returns the fills already collected. An empty
    /// range returns nothing without a request.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol != null)
        {
            RequireSymbol(symbol);
        }
        if (from > to)
        {
            return Array.Empty<TradeFill>();
        }
        string query = FormattableString.Invariant($"trades?market_type=perp&account_index={_account}&sort_by=timestamp&sort_dir=desc&limit=100");
        Dictionary<(string, bool), TradeFill> fills = new();
        await foreach (JsonElement row in ReadTradeRowsAsync(query, from, token, true))
        {
            DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(Integer(row, "timestamp"));
            if (time > to)
            {
                continue;
            }
            string contract = Text(row, "market_symbol");
            if (Text(row, "market_kind") != "perps" || !IsSymbol(contract) || symbol != null && contract != symbol)
            {
                continue;
            }
            bool buy = Number(row, "bid_account_id") == _account;
            bool sell = Number(row, "ask_account_id") == _account;
            // A trade where the account is on both sides produces two fills. Their ids get a side
            // suffix, and the dictionary keys them by id and side.
            if (!buy && !sell)
            {
                throw new InvalidDataException("Lighter 历史成交账户不匹配。");
            }
            string id = Identifier(row, "trade_id");
            decimal price = Amount(row, "price");
            decimal quantity = Amount(row, "size");
            if (id.Length == 0 || price <= decimal.Zero || quantity <= decimal.Zero)
            {
                throw new InvalidDataException("Lighter 历史成交编号、价格或数量无效。");
            }
            if (buy)
            {
                Add(true, "bid");
            }
            if (sell)
            {
                Add(false, "ask");
            }

            void Add(bool isBuy, string side)
            {
                // The account is maker when the maker side equals its side, and its position
                // before the trade is read from that role's field. A buy opens when that position
                // was zero or long.
                string role = Flag(row, "is_maker_ask") != isBuy ? "maker" : "taker";
                decimal? held = Number(row, role + "_position_size_before");
                bool opening = isBuy ? held >= decimal.Zero : held <= decimal.Zero;
                // Held -1 and buying 3 does not open, and 3 exceeds 1, so the fill is labelled a
                // reversal. Buying 0.5 instead only reduces the short. A missing prior position
                // gives the unconfirmed label.
                string direction = held is not { } before
                    ? "未确认"
                    : opening
                        ? isBuy ? "多仓" : "空仓"
                        : quantity > Math.Abs(before) ? "反手" : isBuy ? "空仓" : "多仓";
                string order = Identifier(row, side + "_id");
                if (order.Length == 0)
                {
                    order = Text(row, "tx_hash");
                }
                // When the venue omits PnL, an opening fill gets zero and a reducing one gets
                // null. The order id falls back to the transaction hash.
                TradeFill fill = new(time, Name, contract, isBuy ? "买" : "卖", direction, price, quantity, contract, ReadFillFee(row, isBuy), QuoteAsset, Number(row, side + "_account_pnl") ?? (opening ? decimal.Zero : default(decimal?)), order, buy & sell ? id + ":" + side : id)
                {
                    RealizedPnlAsset = QuoteAsset,
                };
                if (fills.TryGetValue((id, isBuy), out TradeFill existing) && existing != fill)
                {
                    throw new InvalidDataException("Lighter 返回冲突的历史成交。");
                }
                fills[(id, isBuy)] = fill;
            }
        }
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Pages through trades by cursor with one authorization token for the whole scan. Rows must
    /// never get newer as pages advance. The scan stops at the first row older than from, at an
    /// empty cursor or on a repeated cursor, which throws.
    /// </summary>
    private async IAsyncEnumerable<JsonElement> ReadTradeRowsAsync(string query, DateTimeOffset from, [EnumeratorCancellation] CancellationToken token, bool retainOnCancellation = false)
    {
        string authorization = Authorization();
        string cursor = "";
        HashSet<string> cursors = new(StringComparer.Ordinal);
        long earliest = from.ToUnixTimeMilliseconds();
        long last = long.MaxValue;
        while (true)
        {
            Sample page;
            try
            {
                page = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), authorization, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                yield break;
            }
            foreach (JsonElement row in page.Data.GetProperty("trades").EnumerateArray())
            {
                long time = Integer(row, "timestamp");
                if (time > last)
                {
                    throw new InvalidDataException("Lighter 成交历史时间顺序无效，查询不完整。");
                }
                last = time;
                // The second test catches sub-millisecond parts of from that
                // ToUnixTimeMilliseconds drops: a row at exactly earliest still stops the scan if
                // from lies later within that millisecond.
                if (time < earliest || DateTimeOffset.FromUnixTimeMilliseconds(time) < from)
                {
                    yield break;
                }
                yield return row;
            }
            cursor = Text(page.Data, "next_cursor");
            if (cursor.Length == 0)
            {
                yield break;
            }
            if (!cursors.Add(cursor))
            {
                throw new InvalidDataException("Lighter 成交历史分页未查询完整。");
            }
        }
    }

    /// <summary>
    /// Uses the account's role (maker or taker) to pick the fee, adds any integrator fee, and
    /// negates so a charge is negative. A usd_amount of 1000 at 200 ticks gives -0.2. Null when the
    /// role's fee is absent.
    /// </summary>
    private static decimal? ReadFillFee(JsonElement row, bool isBuy)
    {
        string role = Flag(row, "is_maker_ask") != isBuy ? "maker" : "taker";
        if (Number(row, role + "_fee") is not { } fee)
        {
            return null;
        }
        return -Amount(row, "usd_amount") * (fee + (Number(row, "integrator_" + role + "_fee") ?? decimal.Zero)) / FeeTicks;
    }

    /// <summary>
    /// A cached id narrows the query to one market; otherwise all details are fetched. Exactly one
    /// active perpetual row with the symbol must remain. A cached id that disagrees with the reply
    /// throws. The market fee is a percent, hence the division by 100, and opening is allowed
    /// unless the market forces reduce-only.
    /// </summary>
    private async Task<Market> ReadMarketAsync(string symbol, CancellationToken token)
    {
        string path = _markets.TryGetValue(symbol, out Market existing) ? FormattableString.Invariant($"orderBookDetails?market_id={existing.Id}") : "orderBookDetails";
        JsonElement[] rows = (await ReadAsync(path, null, token)).Data.GetProperty("order_book_details").EnumerateArray()
            .Where(row => Text(row, "symbol") == symbol && Text(row, "market_type") == "perp" && Text(row, "status") == "active")
            .ToArray();
        if (rows.Length != 1)
        {
            throw new InvalidDataException("Lighter 未返回唯一的活动永续合约。");
        }
        JsonElement detail = rows[0];
        JsonElement config = detail.GetProperty("market_config");
        if (!HasCompatibleMarket(detail))
        {
            throw new InvalidDataException("Lighter 合约状态、部署方或数量乘数不适合当前配对交易。");
        }
        decimal quantityStep = Step(detail, "size_decimals");
        decimal priceStep = Step(detail, "price_decimals");
        decimal minimumQuantity = Amount(detail, "min_base_amount");
        decimal minimumNotional = Amount(detail, "min_quote_amount");
        decimal maximumNotional = Amount(detail, "order_quote_limit");
        int id = checked((int)Integer(detail, "market_id"));
        if (id < 0 || existing != null && id != existing.Id || minimumQuantity <= decimal.Zero || minimumQuantity % quantityStep != decimal.Zero || minimumNotional < decimal.Zero || maximumNotional <= minimumNotional)
        {
            throw new InvalidDataException("Lighter 合约数量或名义价值限制无效。");
        }
        return new Market(symbol, id, quantityStep, priceStep, minimumQuantity, minimumNotional, maximumNotional, Flag(detail, "is_taker_fee_enabled") ? Amount(detail, "taker_fee") / 100 : decimal.Zero, !Flag(config, "force_reduce_only"));
    }

    /// <summary>
    /// The response must pass FreshTime and contain exactly one account whose index fields both
    /// equal the configured account.
    /// </summary>
    private async Task<JsonElement> ReadAccountAsync(CancellationToken token)
    {
        Sample sample = await ReadAsync(FormattableString.Invariant($"account?by=index&value={_account}"), null, token);
        FreshTime(sample);
        JsonElement accounts = sample.Data.GetProperty("accounts");
        if (accounts.GetArrayLength() != 1 || Number(accounts[0], "index") != _account || Number(accounts[0], "account_index") != _account)
        {
            throw new InvalidDataException("Lighter 返回的账户与配置不符。");
        }
        return accounts[0];
    }

    /// <summary>
    /// Five seconds matches the window CheckClearHoldingAsync applies again after its account read.
    /// </summary>
    private Market RequireFreshMarket(string symbol)
    {
        RequireSymbol(symbol);
        if (!_markets.TryGetValue(symbol, out Market market) || DateTimeOffset.UtcNow - market.ObservedAt > TimeSpan.FromSeconds(5))
        {
            throw new InvalidOperationException("Lighter 缺少最新的盘口或委托规则。");
        }
        return market;
    }

    /// <summary>
    /// Encodes the order as integer step counts. Quantity 0.25 with step 0.01 gives 25, and a buy
    /// at reference 100 with price step 0.01 gives 10,050. Closes skip the opening-allowed and
    /// minimum-notional checks. Max notional is checked at the worse of reference and limit price,
    /// and the encoded price must fit in uint.
    /// </summary>
    private static (long BaseAmount, uint Price) ReadOrderAmounts(Market market, bool isBuy, bool closing, decimal quantity, decimal reference)
    {
        if (!closing && !market.OpeningAllowed
            || reference <= decimal.Zero
            || quantity < market.MinimumQuantity
            || quantity % market.QuantityStep != decimal.Zero
            || quantity / market.QuantityStep > MaximumBaseAmount
            || !closing && quantity * reference < market.MinimumNotional)
        {
            throw new InvalidOperationException("Lighter 当前数量、名义价值或市场状态无法下单。");
        }
        decimal price = ProtectionPrice(market, isBuy, reference);
        if (price <= decimal.Zero || quantity * Math.Max(reference, price) > market.MaximumNotional || price / market.PriceStep > uint.MaxValue)
        {
            throw new InvalidOperationException("Lighter 委托超过价格或名义价值上限。");
        }
        return ((long)(quantity / market.QuantityStep), (uint)(price / market.PriceStep));
    }

    /// <summary>
    /// The buy price rounds down and the sell price rounds up, so the limit never lies beyond 0.5
    /// percent of the reference.
    /// </summary>
    private static decimal ProtectionPrice(Market market, bool isBuy, decimal reference)
    {
        return isBuy
            ? QuantityRule.RoundDown(reference * (decimal.One + PriceProtection), market.PriceStep)
            : QuantityRule.RoundUp(reference * (decimal.One - PriceProtection), market.PriceStep);
    }

    /// <summary>
    /// Creates a new token from the current time on each call. Without a signer it throws before
    /// any request is made.
    /// </summary>
    private string Authorization()
    {
        return (_signer ?? throw new InvalidOperationException("Lighter 成交查询需要配置 API 私钥。")).CreateAuthToken(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Sends a GET unless a body is given. A no-cache header is set on every request. The root
    /// element is cloned because the parsed document is disposed on return.
    /// </summary>
    private async Task<Sample> ReadAsync(string path, string authorization, CancellationToken token, HttpContent body = null)
    {
        using HttpRequestMessage request = new(body == null ? HttpMethod.Get : HttpMethod.Post, _host + "/api/v1/" + path) { Content = body };
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
        DateTimeOffset requested = DateTimeOffset.UtcNow;
        using HttpResponseMessage response = await _transport.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // Clear-only proofs need live data, so an authenticated or account GET whose Age header is
        // above zero is refused.
        if (AccountClearOnly && body == null && (authorization != null || path.StartsWith("account?", StringComparison.Ordinal)) && response.Headers.Age > TimeSpan.Zero)
        {
            throw new InvalidDataException("Lighter 返回了缓存的清仓数据。");
        }
        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // The body's code must read 200 as text, in addition to the HTTP success status.
        if (Text(document.RootElement, "code") != "200")
        {
            throw new InvalidDataException("Lighter 接口未确认本次请求。");
        }
        return new Sample(document.RootElement.Clone(), response.Headers.Date, response.Headers.Age ?? TimeSpan.Zero, requested);
    }

    /// <summary>
    /// Requires a server Date header, an Age between zero and three seconds, and a request sent no
    /// more than three seconds after the server date. The returned time is derived from the server
    /// date minus the age.
    /// </summary>
    private static DateTimeOffset FreshTime(Sample sample)
    {
        if (sample.Date is not { } date)
        {
            throw new InvalidDataException("Lighter 返回缺少服务器时间。");
        }
        if (sample.Age < TimeSpan.Zero || sample.Age > TimeSpan.FromSeconds(3) || sample.RequestedAt - date > TimeSpan.FromSeconds(3))
        {
            throw new InvalidDataException("Lighter 数据已经过期。");
        }
        return MarketObservation.LocalTime(date - sample.Age, date, sample.RequestedAt, null);
    }

    /// <summary>
    /// Accepts 1 to 16 uppercase ASCII letters or digits.
    /// </summary>
    internal static bool IsSymbol(string symbol)
    {
        return symbol.Length is > 0 and <= 16 && symbol.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));
    }

    /// <summary>
    /// A missing field fails, because its element is Undefined and neither False nor equal to the
    /// expected values.
    /// </summary>
    internal static bool HasCompatibleMarket(JsonElement row)
    {
        return Field(row, "is_frozen").ValueKind == JsonValueKind.False
            && Number(row, "multiplier") == 1
            && Number(row, "quote_multiplier") == 1
            && Text(row, "market_deployer") == "lighter"
            && Field(Field(row, "market_config"), "hidden").ValueKind == JsonValueKind.False;
    }

    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol))
        {
            throw new ArgumentException("Lighter 永续合约代码无效。");
        }
    }

    /// <summary>
    /// Returns a default (Undefined) element for non-objects and missing names, so nested lookups
    /// on absent parents fail checks instead of throwing.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(name, out JsonElement value))
        {
            return default;
        }
        return value;
    }

    private static string Text(JsonElement row, string name)
    {
        JsonElement value = Field(row, name);
        // Strings and numbers come back as raw text, and any other kind as empty, so callers
        // compare and parse without checking the kind.
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
    }

    private static string Identifier(JsonElement row, string field)
    {
        string value = Text(row, field + "_str");
        // Prefers the field's _str variant, which carries the identifier as a string.
        return string.IsNullOrEmpty(value) ? Text(row, field) : value;
    }

    private static decimal? Number(JsonElement row, string name)
    {
        // Float style accepts sign, decimals and exponent. Null means absent or unparseable.
        if (!decimal.TryParse(Text(row, name), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
        {
            return null;
        }
        return value;
    }

    private static decimal Amount(JsonElement row, string name)
    {
        return Number(row, name) ?? throw new InvalidDataException("Lighter 缺少 " + name + "。");
    }

    private static long Integer(JsonElement row, string name)
    {
        // Decimal text such as 1.5 fails, because only a leading sign is allowed.
        if (!long.TryParse(Text(row, name), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value))
        {
            throw new InvalidDataException("Lighter 缺少 " + name + "。");
        }
        return value;
    }

    /// <summary>
    /// Only JSON true or false is accepted; anything else throws.
    /// </summary>
    private static bool Flag(JsonElement row, string name)
    {
        return Field(row, name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException("Lighter 缺少 " + name + "。"),
        };
    }

    private static decimal Step(JsonElement market, string field)
    {
        // Converts a decimal count between 0 and 12 into a step by repeated division: 3 gives
        // 0.001.
        long decimals = Integer(market, field);
        if (decimals < 0 || decimals > 12)
        {
            throw new InvalidDataException("Lighter 市场精度无效。");
        }
        decimal step = decimal.One;
        for (int i = 0; i < decimals; i++)
        {
            step /= 10;
        }
        return step;
    }

    /// <summary>
    /// Net is signed, long positive. Describe reports the absolute size, Margin + 1 as the open
    /// type and the entry price, which VerifyClearAsync compares back against the live holding.
    /// </summary>
    private sealed record ClearHolding(decimal Net, decimal Entry, int Margin)
    {
        internal ClosePositionBefore Describe()
        {
            return new ClosePositionBefore(0, Margin + 1, 0, Math.Abs(Net), null, null, null, null, Entry, null);
        }
    }

    /// <summary>
    /// ReadMarketAsync fills the rule fields. The book, observation time and holding keep their
    /// defaults until ReadTradingSnapshotAsync copies the record with them.
    /// </summary>
    private sealed record Market(string Symbol, int Id, decimal QuantityStep, decimal PriceStep, decimal MinimumQuantity, decimal MinimumNotional, decimal MaximumNotional, decimal TakerFee, bool OpeningAllowed, decimal Bid = 0m, decimal Ask = 0m, DateTimeOffset ObservedAt = default, ClearHolding Holding = null);

    /// <summary>
    /// Holds the parsed body, the server Date (null when absent), the reported Age (zero when
    /// absent) and the local time the request started.
    /// </summary>
    private sealed record Sample(JsonElement Data, DateTimeOffset? Date, TimeSpan Age, DateTimeOffset RequestedAt);
}

/*
 * Adapts dYdX v4 cross-margin perpetuals to the venue interfaces. It reads account, market, order
 * book and fee tier from the public indexer and a validator RPC node, signs limited IOC orders
 * through DydxOrderWire, broadcasts them, and reads fills and history back from the indexer.
 * ReadTradingSnapshotAsync must run for a symbol before SubmitMarketAsync or
 * DescribeClosePosition, because it caches the Market record in _markets; in clear-only mode that
 * record also holds the position, the indexed height and the book time. In AccountClearOnly mode
 * only reduce-only closes of that cached holding are broadcast, each expiring a fixed block window
 * after the snapshot height. Their outcome is later proved by VerifyClearAsync from the order
 * record, the fills and the remaining position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>dYdX 全仓永续合约 v4 适配器。</summary>
internal sealed partial class DydxTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Blocks a clear order stays good after the snapshot's indexed height; a snapshot at block
    /// 1000 gives goodTilBlock 1016.
    /// </summary>
    const int ClearBlockWindow = 16;
    internal const string Name = "dYdX", Indexer = "https://indexer.dydx.trade", QuoteAsset = "USD";
    const string SettlementAsset = "USDC", Validator = "https://dydx-ops-rpc.kingnodes.com", Suffix = "-USD";
    /// <summary>
    /// Fractional price allowance applied to the reference price to form the IOC limit, 0.5%.
    /// </summary>
    static readonly decimal Slippage = 0.005m;
    /// <summary>
    /// Shared client used whenever the constructor receives no transport; redirects are not
    /// followed and each request times out after eight seconds.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(8) };
    readonly string _owner;
    readonly DydxOrderWire _wallet;
    readonly uint _subaccount; readonly bool _testnet; readonly HttpClient _transport;
    /// <summary>
    /// Init-only switch into clear-only mode; it changes what the snapshot caches, how goodTilBlock
    /// is chosen, which exception a rejected broadcast raises, whether cached indexer replies are
    /// refused, and whether recovery runs at all.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    /// <summary>子账户接口绑定的索引区块；没有它就无法把当前清算仓位定格到它所包含的成交。</summary>
    private static long IndexerHeight(JsonElement account)
    {
        // NumberStyles.None rejects signs, spaces and fractions, so a missing, negative or zero
        // height throws instead of anchoring a clear check.
        if (!long.TryParse(Text(account, "latestProcessedBlockHeight"), NumberStyles.None, CultureInfo.InvariantCulture, out var height) || height <= 0)
            throw new InvalidDataException("dYdX 未提供索引器已处理的区块高度。");
        return height;
    }

    /// <summary>把持仓行解析为清仓目标；缺少该行时返回 null。</summary>
    private static ClearHolding ParseClearHolding(JsonElement row, string symbol)
    {
        // Field yields an Undefined element when the market has no position row, so absence means
        // no holding rather than bad data.
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        var side = Text(row, "side"); var net = Amount(row, "size"); var entry = Amount(row, "entryPrice");
        // Any mismatch in market, status, side, entry, size or creation fields throws; the
        // creation height later serves as the position sequence that identifies this exact
        // position.
        if (Text(row, "market") != symbol || Text(row, "status") != "OPEN" || entry <= 0m || side is not ("LONG" or "SHORT") || net == 0m ||
            net < 0m && side == "LONG" || !DateTimeOffset.TryParse(Text(row, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var created) ||
            !long.TryParse(Text(row, "createdAtHeight"), NumberStyles.None, CultureInfo.InvariantCulture, out var creation) || creation <= 0)
            throw new InvalidDataException("dYdX 清仓仓位的方向、价格或创建区块无效。");
        // The sign of Net carries direction: a SHORT row with size 2 or -2 both give Net -2, while
        // a LONG row keeps its positive size.
        return new(side == "LONG" ? net : -Math.Abs(net), entry, created.ToUnixTimeMilliseconds(), creation);
    }
    /// <summary>
    /// Returns null when the account has no row for the symbol, since the missing property becomes
    /// Undefined.
    /// </summary>
    private static ClearHolding AccountHolding(JsonElement account, string symbol) =>
        ParseClearHolding(Field(account.GetProperty("openPerpetualPositions"), symbol), symbol);
    /// <summary>
    /// Combines chain id, owner, subaccount and clob pair id, so a recorded close target only
    /// matches the same market on the same account and network.
    /// </summary>
    private string ClearScope(Market market) => FormattableString.Invariant($"{Chain}/{_owner}/{_subaccount}/{market.ClobPairId}");
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        // Describes the target only when a clear-only snapshot cached a holding whose direction
        // matches isLong (Net above zero means long); otherwise it throws rather than describe an
        // unchecked position.
        return _markets.TryGetValue(symbol, out var m) && AccountClearOnly && m.Holding is { } h && h.Net > 0m == isLong
            ? h.Describe(ClearScope(m), m.IndexedHeight)
            : throw new InvalidOperationException("dYdX 尚未核对清仓目标。");
    }
    /// <summary>
    /// Re-reads the subaccount right before broadcast and returns the goodTilBlock, which is
    /// anchored to the snapshot's indexed height and not to the current node height.
    /// </summary>
    private async Task<uint> CheckClearTargetAsync(string symbol, Market market, uint height, bool buy, bool reduceOnly, decimal units, CancellationToken token)
    {
        // The order must be reduce-only, opposite to the holding (a buy closes a short), and no
        // larger than the held size.
        if (!reduceOnly || market.Holding is not { } holding || holding.Net > 0m == buy || units > Math.Abs(holding.Net))
            throw new ClearOrderNotSubmittedException("dYdX 清仓方向或数量与持仓不符，本笔未广播。");
        var expiry = market.IndexedHeight + ClearBlockWindow;
        var account = await ReadSubaccountAsync(token);
        var indexerHeight = IndexerHeight(account);
        // Requires the indexer not behind the snapshot, node and indexer within 10 blocks, and at
        // least two blocks before expiry: with expiry 1016, a highest height of 1014 passes and
        // 1015 fails. The holding must still equal the cached one by record value, and the book
        // must be under five seconds old.
        if (indexerHeight < market.IndexedHeight || Math.Abs(indexerHeight - height) > 10 ||
            height < market.IndexedHeight || Math.Max(height, indexerHeight) >= expiry - 1 ||
            AccountHolding(account, symbol) != holding || DateTimeOffset.UtcNow - market.ObservedAt > TimeSpan.FromSeconds(5))
            throw new ClearOrderNotSubmittedException("dYdX 仓位已变化、盘口已过期或区块高度不一致，本笔未广播。");
        // The checked cast throws OverflowException if the expiry exceeds the uint block range.
        return checked((uint)expiry);
    }

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Returns null outside clear-only mode, for another exchange's attempt, or for a malformed
        // symbol; market metadata is read fresh because only its clob pair id is needed here.
        if (!AccountClearOnly || attempt.Exchange != Name || !IsSymbol(attempt.Symbol)) return null;
        var market = await ReadMarketAsync(attempt.Symbol, token);
        // A non-null proof yields the order id and the units still left open; an inconclusive or
        // failed proof yields null.
        return await VerifyClearAsync(attempt, market, isLong, token) is (var id, _, var open) ? (id, open) : null;
    }
    private async Task<FinalCloseOrder> WaitForFinalClearAsync(
        PerpetualOrderAttempt attempt, Market market, bool isLong, CancellationToken token)
    {
        // Polls every 850 ms until VerifyClearAsync proves an outcome; the loop ends only with a
        // proof, a thrown read error, or cancellation raised by Task.Delay.
        while (true)
        {
            if (await VerifyClearAsync(attempt, market, isLong, token) is (_, var filled, var open))
                return new(filled, filled > 0 && open > 0, false);
            await Task.Delay(TimeSpan.FromMilliseconds(850), token);
        }
    }
    /// <summary>
    /// Proves the final state of a clear attempt from chain data alone; any failed check or
    /// still-live order returns null so the caller can retry later.
    /// </summary>
    private async Task<(string OrderId, decimal Filled, decimal Open)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, Market market, bool isLong, CancellationToken token)
    {
        var target = attempt.PositionBeforeClose;
        // With a recorded target the close target is the held size before closing; without one it
        // falls back to the order size.
        decimal closeTarget = target?.Units ?? attempt.OrderUnits;
        // Rejects attempts whose client id, size or submit time are unusable, and targets whose
        // scope, observed height, sequence, open time or entry cannot anchor the proof; the height
        // bound keeps height plus window inside uint.
        if (!uint.TryParse(attempt.ClientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var client) || client == 0 ||
            attempt.OrderUnits <= 0m || attempt.OrderUnits > closeTarget || attempt.SubmittedAtMilliseconds is not > 0 ||
            target is not null && (target.VenuePositionId != ClearScope(market) || target.ObservedBlockHeight is not (> 0 and < uint.MaxValue - ClearBlockWindow) || target.PositionSequence is not > 0 ||
            target.OpenedAtMilliseconds is not > 0 || target.EntryPrice is not > 0)) return null;
        // The order id is derived from owner, subaccount, clob pair and client id, so it can be
        // recomputed without the broadcast reply.
        var orderId = DydxOrderWire.OrderId(_owner, _subaccount, market.ClobPairId, client);
        // A stored exchange id that differs from the derived one means the attempt does not
        // describe this order.
        if (attempt.ExchangeOrderId is { } reported && reported != orderId) return null;
        var accountTask = ReadSubaccountAsync(token);
        var statusTask = ReadAsync(ValidatorBase + "/status", null, token);
        var orderTask = ReadClearOrderAsync(orderId, token);
        // The three reads run concurrently; any failure propagates instead of returning null.
        await Task.WhenAll(accountTask, statusTask, orderTask);
        var account = accountTask.Result;
        var indexerHeight = IndexerHeight(account);
        var node = statusTask.Result; var nodeHeight = ReadNodeHeight(node);
        // Node and indexer must agree within 10 blocks before their heights are trusted for the
        // expiry test below.
        if (Math.Abs(nodeHeight - indexerHeight) > 10) return null;
        // A 404 comes back as a default element, so orderPresent is false and the proof can only
        // rest on a recorded target.
        var data = orderTask.Result; var orderPresent = data.ValueKind == JsonValueKind.Object;
        long expiry = target?.ObservedBlockHeight is { } d && d > 0 ? d + ClearBlockWindow : 0;
        // With a target observed at block 1000, expiry is 1016 and fills are scanned from block
        // 1001, the first block the order could have filled in.
        long height = target?.ObservedBlockHeight is { } h && h > 0 ? h + 1 : 0; decimal? filled = null; bool done = false;
        if (orderPresent)
        {
            // The order record must match every field the submit path set: ids, clob pair,
            // subaccount, zero order flags, ticker, closing side, IOC, reduce-only, exact size, a
            // fill total within the size, and goodTilBlock equal to the computed expiry.
            if (Text(data, "id") != orderId || Number(data, "clientId") != client || Number(data, "clobPairId") != market.ClobPairId ||
                Number(data, "subaccountNumber") != _subaccount || Number(data, "orderFlags") != 0 ||
                Text(data, "ticker") != attempt.Symbol || Text(data, "side") != (isLong ? "SELL" : "BUY") || Text(data, "timeInForce") != "IOC" ||
                Field(data, "reduceOnly").ValueKind != JsonValueKind.True || Number(data, "size") != attempt.OrderUnits ||
                Number(data, "totalFilled") is not { } total || total < 0m || total > attempt.OrderUnits || !TryBlock(data, "goodTilBlock", out var goodTil) || expiry != 0 && goodTil != expiry) return null;
            // Done only when the status is FILLED and the filled total equals the whole order
            // size.
            filled = total; done = Text(data, "status") == "FILLED" && total == attempt.OrderUnits;
            if (target is null)
            {
                // Without a target only a fully filled order created within 60 seconds of the
                // recorded submit time is accepted; its creation height and goodTilBlock then
                // replace the scan start and expiry.
                if (!done || !TryBlock(data, "createdAtHeight", out height) ||
                    !DateTimeOffset.TryParse(Text(data, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var created) ||
                    Math.Abs((decimal)created.ToUnixTimeMilliseconds() - attempt.SubmittedAtMilliseconds.Value) > 60_000) return null;
                expiry = goodTil;
            }
        }
        // Returns null when no start height is known, the window is inverted, or the order is not
        // done while node or indexer has not yet passed expiry; with expiry 1016, both must reach
        // 1017.
        if (height <= 0 || expiry < height || !done && Math.Min(nodeHeight, indexerHeight) <= expiry) return null;
        var fills = new List<(decimal Size, decimal Price)>();
        // Fills are read newest first down to the start height, pinned to the indexer height, up
        // to five seconds past now.
        await foreach (var (row, _) in ReadFillRowsAsync(attempt.Symbol, DateTimeOffset.UnixEpoch, DateTimeOffset.UtcNow.AddSeconds(5), indexerHeight, height, token))
        {
            // Any fill for this market in the scanned range that belongs to another order, another
            // side, maker liquidity, a block past expiry or a different entry price makes the
            // proof fail.
            if (Text(row, "orderId") != orderId || Text(row, "market") != attempt.Symbol || Text(row, "marketType") != "PERPETUAL" ||
                Text(row, "side") != (isLong ? "SELL" : "BUY") || Text(row, "liquidity") != "TAKER" || Text(row, "positionSideBefore") != (isLong ? "LONG" : "SHORT") ||
                !TryBlock(row, "createdAtHeight", out var block) || block > expiry || (target?.EntryPrice is { } entry && Number(row, "entryPriceBefore") != entry) ||
                Number(row, "positionSizeBefore") is not { } before || Number(row, "size") is not { } size || size <= 0) return null;
            // Each pair holds the absolute position size before the fill and the fill size.
            fills.Add((Math.Abs(before), size));
        }
        decimal open = closeTarget;
        // Reversing walks oldest to newest, chaining sizes: with a target of 5 and fills of 2 then
        // 3, the before-sizes must be 5 and 3, leaving 0 open.
        foreach (var (before, size) in fills.AsEnumerable().Reverse())
        {
            if (before != open || size > open) return null;
            open -= size;
        }
        decimal closeFilled = closeTarget - open;
        // Fails if the chain closed more than the order, less than the order record reports, not
        // exactly the order when done, or left units open when no target exists.
        if (closeFilled > attempt.OrderUnits || (filled is { } reportedFilled && closeFilled < reportedFilled) ||
            (done && closeFilled != attempt.OrderUnits) || (target is null && open != 0)) return null;
        var holding = AccountHolding(account, attempt.Symbol);
        // A full close is accepted only when the indexer shows no position left in the market.
        if (open == 0)
            return holding is null ? (orderId, closeFilled, open) : null;

        // A partial close must leave the same position: signed size equal to what remains, and the
        // same entry, open time and creation height, so a reopened position does not count.
        if (target is null || holding is null || holding.Net != (isLong ? open : -open) || holding.Entry != target.EntryPrice || holding.Created != target.OpenedAtMilliseconds || holding.CreationHeight != target.PositionSequence) return null;
        return (orderId, closeFilled, open);
    }
    /// <summary>按订单编号读取索引器中的委托；不存在时返回默认值。</summary>
    private async Task<JsonElement> ReadClearOrderAsync(string id, CancellationToken token)
    {
        // 订单记录可晚于当前指数高度出现；404 只能推迟校验，不能推断本笔未成交。
        try { return (await ReadAsync(IndexerBase + "/v4/orders/" + id, null, token)).Data; }
        catch (HttpRequestException x) when (x.StatusCode is HttpStatusCode.NotFound) { return default; }
    }
    /// <summary>
    /// Block heights must be positive and fit in uint, matching the uint heights carried by signed
    /// orders.
    /// </summary>
    private static bool TryBlock(JsonElement row, string field, out long height) =>
        long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out height) && height is > 0 and <= uint.MaxValue;
    /// <summary>主网与 v4 测试网使用不同的指数器及节点；链 ID 随选项切换。</summary>
    private string IndexerBase => _testnet ? "https://indexer.v4testnet.dydx.exchange" : Indexer;
    private string ValidatorBase => _testnet ? "https://dydx-testnet-rpc.polkachu.com" : Validator;
    /// <summary>
    /// The chain id is signed into orders, compared with the node's network, and included in the
    /// clear scope.
    /// </summary>
    private string Chain => _testnet ? "dydx-testnet-4" : "dydx-mainnet-1";
    /// <summary>地址字符已在构造时校验，作为公开索引器参数无需额外转义。</summary>
    private string AccountQuery => FormattableString.Invariant($"address={_owner}&subaccountNumber={_subaccount}");

    /// <summary>
    /// Per-symbol cache written only by ReadTradingSnapshotAsync; submit and the clear checks fail
    /// or throw for symbols without an entry.
    /// </summary>
    readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);
    internal DydxTradingVenue(string owner, string secret, string subaccount, bool testnet=false, HttpClient transport=null)
    {
        // Throws ArgumentException for a malformed address or a subaccount outside 0 to 127.
        if (!IsWalletAddress(owner) || !TrySubaccount(subaccount, out _subaccount))
            throw new ArgumentException("请输入 dYdX 钱包地址及 0 至 127 的子账户编号。");
        _owner = owner;
        // An empty secret leaves _wallet null, allowing reads; SubmitMarketAsync then rejects
        // every order.
        if (secret.Length > 0)
        {
            _wallet = new(secret);
            // A supplied key must derive exactly the configured address.
            if (_wallet.Address != owner) throw new ArgumentException("dYdX 私钥与配置的钱包地址不对应。");
        }
        _testnet=testnet; _transport=transport ?? Client;
    }

    /// <summary>
    /// Accepts 43 characters starting with dydx1, with the rest drawn only from the listed
    /// lowercase character set.
    /// </summary>
    internal static bool IsWalletAddress(string address) =>
        address.Length == 43 && address.StartsWith("dydx1", StringComparison.Ordinal) &&
        address.AsSpan(5).IndexOfAnyExcept("qpzry9x8gf2tvdw0s3jn54khce6mua7l") < 0;
    /// <summary>
    /// NumberStyles.None rejects signs and spaces; only 0 to 127 pass.
    /// </summary>
    internal static bool TrySubaccount(string text, out uint number) => uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number < 128;
    /// <summary>
    /// BTC-USD passes; btc-USD, BTC-USDC and a bare -USD fail.
    /// </summary>
    internal static bool IsSymbol(string symbol) => symbol.Length > Suffix.Length && symbol.EndsWith(Suffix, StringComparison.Ordinal) &&
        symbol[..^Suffix.Length].All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));
    /// <summary>
    /// Applies the constructor's checks without throwing; an ArgumentException from key parsing
    /// becomes false.
    /// </summary>
    internal static bool ValidCredentials(string owner, string secret, string subaccount)
    {
        if (!IsWalletAddress(owner) || !TrySubaccount(subaccount, out _)) return false;
        if (secret.Length == 0) return true;
        try { return new DydxOrderWire(secret).Address == owner; }
        catch (ArgumentException) { return false; }
    }

    public string Exchange => Name;
    public string NewClientOrderId()
    {
        uint id;
        // Client ids are random nonzero uint values; zero is redrawn because the submit and verify
        // paths both reject it.
        do id = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        while (id == 0);
        return id.ToString(CultureInfo.InvariantCulture);
    }
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var equity = ReadSubaccountAsync(token);
        var rate = PerpetualQuoteConversion.ReadAsync(SettlementAsset, token);
        await Task.WhenAll(equity, rate);
        // Equity in USDC is converted only with a fresh conversion rate; a stale rate yields null
        // rather than an old conversion.
        return rate.Result.IsFresh(DateTimeOffset.UtcNow) ? rate.Result.ToUsdt(Amount(equity.Result, "equity")) : null;
    }

    /// <summary>
    /// Lists open positions keyed by market, skipping non-symbol keys, other markets when a symbol
    /// is given, and zero sizes; a row that disagrees with its key throws.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string symbol, CancellationToken token)
    {
        if (symbol != null) RequireSymbol(symbol);
        var account = await ReadSubaccountAsync(token);
        var result = new List<VenueContractPosition>();
        foreach (var position in account.GetProperty("openPerpetualPositions").EnumerateObject())
        {
            var market = position.Name;
            if (!IsSymbol(market) || symbol != null && market != symbol) continue;
            var value = position.Value;
            if (Text(value, "market") != market || Text(value, "status") != "OPEN")
                throw new InvalidDataException("dYdX 返回了不匹配的持仓。");
            string side = Text(value, "side");
            decimal size = Amount(value, "size");
            if (size == 0) continue;
            if (side is not ("LONG" or "SHORT") || (side == "LONG" && size < 0))
                throw new InvalidDataException("dYdX 持仓方向或数量无效。");
            // Each display carries direction, absolute size, entry price and unrealized PnL as
            // reported, with USDC as the settlement asset.
            result.Add(new(market, new(side == "LONG", Math.Abs(size), "币", Number(value, "entryPrice"),
                Number(value, "unrealizedPnl"), SettlementAsset, null)));
        }
        return result.ToArray();
    }
    /// <summary>
    /// Reads account, market rules and fee tier concurrently, checks that the indexer matches the
    /// fee query's chain height within 10 blocks, then reads the book and caches the market for
    /// later submits.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var accountTask = ReadSubaccountAsync(token);
        var marketTask = ReadMarketAsync(symbol, token);
        var feeTask = QueryAsync("/dydxprotocol.feetiers.Query/UserFeeTier", token);
        await Task.WhenAll(accountTask, marketTask, feeTask);
        var market = marketTask.Result;
        var account = accountTask.Result;
        var indexerHeight = IndexerHeight(account);
        if (indexerHeight <= 0 || Math.Abs(feeTask.Result.Height - indexerHeight) > 10) throw new InvalidDataException("dYdX 索引持仓尚未追上当前链高度。");
        var rows = account.GetProperty("openPerpetualPositions");
        decimal longs = 0m, shorts = 0m;
        // A missing row means flat; LONG needs a positive size and SHORT any nonzero size,
        // otherwise the snapshot throws.
        if (rows.TryGetProperty(symbol, out var position))
        {
            decimal size = Amount(position, "size");
            switch (Text(position, "side"))
            {
                case "LONG" when size > 0:
                    longs = size;
                    break;
                case "SHORT" when size != 0:
                    shorts = Math.Abs(size);
                    break;
                default:
                    throw new InvalidDataException("dYdX 持仓方向或数量无效。");
            }

            if (Text(position, "market") != symbol || Text(position, "status") != "OPEN") throw new InvalidDataException("dYdX 返回了不匹配的持仓。");
        }

        var book = await ReadAsync(IndexerBase + "/v4/orderbooks/perpetualMarket/" + symbol, null, token);
        // Uses the first bid and ask level as best prices; a crossed book or a missing server Date
        // throws.
        decimal bid = Amount(book.Data.GetProperty("bids")[0], "price"), ask = Amount(book.Data.GetProperty("asks")[0], "price");
        if (bid <= 0 || ask < bid || book.ServerTime is not { } bookTime) throw new InvalidDataException("dYdX 盘口无效或缺少服务器时间。");
        var observedAt = MarketObservation.LocalTime(bookTime, bookTime, book.RequestedAt);
        // The maximum size is ulong.MaxValue divided by quantums per coin, so any allowed size
        // still converts to a ulong quantity when signed.
        var limits = new PerpetualQuantityRule(symbol[..^Suffix.Length], 1m, new(market.StepSize, market.StepSize, ulong.MaxValue / market.QuantumsPerCoin), 0m);
        // When no row exists, position is default and ParseClearHolding returns null, caching the
        // account as flat.
        var holding = AccountClearOnly ? ParseClearHolding(position, symbol) : null;
        // The cached copy records holding, indexed height and book time, which
        // CheckClearTargetAsync and DescribeClosePosition compare against later.
        _markets[symbol] = market with { Holding = holding, IndexedHeight = indexerHeight, ObservedAt = observedAt };
        return new(limits, new(bid, ask), observedAt, DydxOrderWire.ReadTakerFee(feeTask.Result.Value), longs, shorts, null,
            !AccountClearOnly && Field(account, "marginEnabled").ValueKind == JsonValueKind.True, true)
        {
            QuoteAsset = QuoteAsset,
            SettlementAsset = SettlementAsset,
            AllowsCloseInBatches = AccountClearOnly
        };
    }
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Rejects orders without a key, with a zero or non-numeric client id, a non-positive
        // reference price, a symbol missing from the snapshot cache, or units off the step size.
        if (_wallet == null || !uint.TryParse(clientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var client) || client == 0 ||
            referencePrice <= 0 || !_markets.TryGetValue(symbol, out var market) || orderUnits <= 0 || orderUnits % market.StepSize != 0)
            throw new ArgumentException("dYdX 市价委托参数无效、缺少私钥或尚未核对规则。");
        var accountTask = QueryAsync("/cosmos.auth.v1beta1.Query/Account", token);
        var statusTask = ReadAsync(ValidatorBase + "/status", null, token);
        await Task.WhenAll(accountTask, statusTask);
        // ReadNodeHeight throws if the node is on another chain, catching up, or its block time
        // drifts from the server time.
        var height = ReadNodeHeight(statusTask.Result);
        // A clear order expires with its snapshot; any other order ClearBlockWindow blocks after
        // the node's height.
        var goodTil = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, market, height, isBuy, reduceOnly, orderUnits, token)
            : checked((uint)(height + ClearBlockWindow));
        // Account number and sequence come from the chain query so the signed transaction matches
        // the account state.
        var (accountNumber, sequence) = DydxOrderWire.ReadAccount(accountTask.Result.Value, _owner);
        // The IOC limit lies Slippage through the reference, rounded onto the tick toward it: a
        // buy at 100 with tick 0.1 gives 100.5.
        decimal limit = isBuy
            ? QuantityRule.RoundDown(referencePrice * (1 + Slippage), market.TickSize)
            : QuantityRule.RoundUp(referencePrice * (1 - Slippage), market.TickSize);
        // Sizes and prices become chain integers: with atomicResolution -10, 0.001 coins is
        // 10,000,000 quantums; ExactUnits throws when either product is fractional.
        var tx = _wallet.SignOrder(Chain, _subaccount, market.ClobPairId, client, goodTil, isBuy, reduceOnly,
            ExactUnits(orderUnits * market.QuantumsPerCoin), ExactUnits(limit * market.SubticksPerDollar), accountNumber, sequence);
        // The wall-clock submit time is taken before broadcast; VerifyClearAsync later accepts an
        // order created within 60 seconds of it.
        var sent = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var reply = await ReadAsync(ValidatorBase, JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0", id = 1, method = "broadcast_tx_sync", @params = new { tx = Convert.ToBase64String(tx) }
        }), token);
        // A node that refuses the transaction in CheckTx never places the order.
        var result = Field(reply.Data, "result");
        // Code "0" means the node accepted the transaction; in clear-only mode a rejection raises
        // the same exception type the pre-broadcast checks use.
        if (Text(result, "code") != "0")
            throw AccountClearOnly
                ? new ClearOrderNotSubmittedException("dYdX 节点拒绝本笔清仓委托。" + Text(result, "log"))
                : new InvalidDataException("dYdX 节点拒绝委托。" + Text(result, "log"));
        var id = DydxOrderWire.OrderId(_owner, _subaccount, market.ClobPairId, client);
        // CheckClearTargetAsync has already required a cached holding, so the close target
        // recorded here is the position the order was checked against.
        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = id,
            PositionBeforeClose = AccountClearOnly ? market.Holding.Describe(ClearScope(market), market.IndexedHeight) : null,
            SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds()
        };
        // Fills are read lazily through the callback; in clear-only mode the final proof passes
        // !isBuy as isLong, since a sell closes a long.
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", SettlementAsset, id, referencePrice, sent, timer.Elapsed,
            token => ReadFillsAsync(symbol, id, isBuy, reduceOnly, token))
        {
            RequiresFinalCloseProof = AccountClearOnly,
            ReadFinalCloseOrder = AccountClearOnly ? token => WaitForFinalClearAsync(attempt, market, !isBuy, token) : null
        };
    }
    /// <summary>
    /// Reads only the latest 100 fills of the market and keeps those of this order; a repeated fill
    /// id with different contents throws.
    /// </summary>
    async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, bool isBuy, bool closing, CancellationToken token)
    {
        var response = await ReadAsync(IndexerBase + "/v4/fills?" + AccountQuery + "&market=" + symbol + "&marketType=PERPETUAL&limit=100", null, token);
        var result = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        string wireSide = isBuy ? "BUY" : "SELL";
        // A closing buy gives SHORT, a closing sell LONG, an opening buy LONG and an opening sell
        // SHORT.
        string closingSide = isBuy != closing ? "LONG" : "SHORT";
        foreach (var row in response.Data.GetProperty("fills").EnumerateArray().Where(row => Text(row, "orderId") == id))
        {
            decimal quantity = Amount(row, "size"), price = Amount(row, "price");
            string eventId = Text(row, "id");
            if (Text(row, "market") != symbol || Text(row, "marketType") != "PERPETUAL" || Text(row, "side") != wireSide ||
                Text(row, "subaccountNumber") != _subaccount.ToString(CultureInfo.InvariantCulture) || quantity <= 0 || price <= 0 || eventId.Length == 0)
                throw new InvalidDataException("dYdX 分笔成交与对应委托不符。");
            // Realized PnL on a close needs the expected prior side, a positive prior entry and a
            // prior size covering the fill: buying back 2 at 95 against entry 100 gives 10.
            // Otherwise a close gets null and an opening fill 0; the fee's sign is flipped.
            var fill = new TradeFill(DateTimeOffset.Parse(Text(row, "createdAt"), CultureInfo.InvariantCulture), Name, symbol, isBuy ? "买" : "卖",
                closingSide == "LONG" ? "多仓" : "空仓", price, quantity, symbol[..^Suffix.Length], Number(row, "fee") is { } fee ? -fee : null,
                SettlementAsset, closing && Text(row, "positionSideBefore") == closingSide && Number(row, "entryPriceBefore") is > 0m and var entry && Number(row, "positionSizeBefore") is { } before && Math.Abs(before) >= quantity
                    ? (isBuy ? entry - price : price - entry) * quantity : closing ? null : 0m, id, eventId) { RealizedPnlAsset = SettlementAsset };
            if (result.TryGetValue(eventId, out var prior) && prior != fill) throw new InvalidDataException("dYdX 返回了冲突的分笔成交。");
            result[eventId] = fill;
        }
        return result.Values.ToArray();
    }
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol != null) RequireSymbol(symbol);
        // An inverted range returns empty without any request.
        if (from > to) return [];
        var account = await ReadSubaccountAsync(token);
        long height = IndexerHeight(account);
        var fills = new List<TradeFill>();
        // History is pinned to the indexer's current height; with retainOnCancellation, a
        // cancelled page read ends the scan and the fills collected so far are returned.
        await foreach (var (row, at) in ReadFillRowsAsync(symbol, from, to, height, null, token, true))
        {
            string market = Text(row, "market");
            // Non-perpetual rows and other markets are skipped silently, unlike ReadFillsAsync,
            // which throws on mismatches.
            if (Text(row, "marketType") != "PERPETUAL" || !IsSymbol(market) || symbol != null && market != symbol) continue;
            string wireSide = Text(row, "side");
            decimal price = Amount(row, "price"), quantity = Amount(row, "size");
            if (wireSide is not ("BUY" or "SELL") ||
                price <= 0 || quantity <= 0) throw new InvalidDataException("dYdX 历史成交方向、价格或数量无效。");
            var side = DescribeHistoricalFill(row, wireSide == "BUY", price, quantity);
            fills.Add(new(at, Name, market, wireSide == "BUY" ? "买" : "卖", side.Action, price, quantity,
                market[..^Suffix.Length], Number(row, "fee") is { } fee ? -fee : null, SettlementAsset,
                side.RealizedPnl, Text(row, "orderId"), Text(row, "id")) { RealizedPnlAsset = SettlementAsset });
        }
        return fills;
    }
    /// <summary>
    /// Streams account fills pinned at a height and time, walking pages from last to first and each
    /// page in reverse, so rows must come out newest to oldest; out-of-order data, duplicate ids or
    /// paging drift throw instead of yielding a partial history.
    /// </summary>
    private async IAsyncEnumerable<(JsonElement Row, DateTimeOffset At)> ReadFillRowsAsync(
        string symbol, DateTimeOffset from, DateTimeOffset to, long height, long? fromHeight, [EnumeratorCancellation] CancellationToken token, bool retainOnCancellation = false)
    {
        string query = FormattableString.Invariant($"/v4/fills?{AccountQuery}&createdBeforeOrAt={Uri.EscapeDataString(to.UtcDateTime.ToString("O", CultureInfo.InvariantCulture))}&createdBeforeOrAtHeight={height}&limit=100");
        if (symbol != null) query += "&market=" + symbol + "&marketType=PERPETUAL";
        var first = await ReadFillPageAsync(1);
        var pageSize = PageValue(first, "pageSize");
        var total = PageValue(first, "totalResults");
        if (pageSize is <= 0 or > 100) throw new InvalidDataException("dYdX 成交历史每页数量无效。");
        // Page count is total over page size rounded up, at least one: 250 results of 100 give 3
        // pages, 0 results give 1.
        int pages = (int)Math.Max(1L, ((long)total + pageSize - 1) / pageSize);
        ValidatePage(first, 1);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Newest-seen time and height start at the pinned bounds, so the first row may not be
        // later than either.
        var newestSeen = to; long newestHeightSeen = height;
        for (int page = pages; page >= 1; page--)
        {
            JsonElement data;
            try { data = page == 1 ? first : await ReadFillPageAsync(page); }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested) { yield break; }
            if (page > 1) ValidatePage(data, page);
            bool stop = false;
            foreach (var row in data.GetProperty("fills").EnumerateArray().Reverse())
            {
                // Times must not increase as rows are walked; an unparsable time also counts as
                // disorder.
                if (!DateTimeOffset.TryParse(Text(row, "createdAt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) || at > newestSeen)
                    throw new InvalidDataException("dYdX 成交历史时间顺序无效，查询不完整。");
                newestSeen = at;
                // The first row older than from ends the whole scan, not just the page.
                if (at < from) { stop = true; break; }
                if (fromHeight is { } exclusiveHeight)
                {
                    if (!long.TryParse(Text(row, "createdAtHeight"), NumberStyles.None, CultureInfo.InvariantCulture, out var rowHeight) ||
                        rowHeight <= 0 || rowHeight > newestHeightSeen) throw new InvalidDataException("dYdX 成交的区块高度顺序无效。");
                    // Rows below fromHeight stop the scan; rows at exactly fromHeight are still
                    // yielded.
                    if (rowHeight < exclusiveHeight)
                    {
                        stop = true; break;
                    }
                    newestHeightSeen = rowHeight;
                }
                string id = Text(row, "id");
                // Ids must be nonempty and unique across all pages, and each row must belong to
                // the configured subaccount.
                if (id.Length == 0 || !seen.Add(id) || Text(row, "subaccountNumber") != _subaccount.ToString(CultureInfo.InvariantCulture))
                    throw new InvalidDataException("dYdX 成交历史编号或子账户不匹配。");
                yield return (row, at);
            }
            if (stop) yield break;
        }

        async Task<JsonElement> ReadFillPageAsync(int page) =>
            (await ReadAsync(IndexerBase + query + "&page=" + page.ToString(CultureInfo.InvariantCulture), null, token)).Data;

        void ValidatePage(JsonElement data, int page)
        {
            // Page 3 of size 100 must report offset 200 and, with 250 results, hold exactly 50
            // rows; total and page size must match the first page.
            int offset = checked((page - 1) * pageSize);
            if (PageValue(data, "offset") != offset || PageValue(data, "pageSize") != pageSize || PageValue(data, "totalResults") != total ||
                data.GetProperty("fills").GetArrayLength() != Math.Min(pageSize, total - offset))
                throw new InvalidDataException("dYdX 成交历史分页数据不一致，查询不完整。");
        }
    }
    /// <summary>
    /// Classifies a fill from the position before it: opening or adding gives zero PnL, and
    /// reducing takes PnL on at most the prior size. Selling 5 at 110 against a long of 3 entered
    /// at 100 gives 30 and the reversal label.
    /// </summary>
    static (string Action, decimal? RealizedPnl) DescribeHistoricalFill(JsonElement row, bool buy, decimal price, decimal quantity)
    {
        // Without a prior size, or with an unknown prior side when nonzero, the fill is labelled
        // unconfirmed with no PnL.
        if (Number(row, "positionSizeBefore") is not { } signed) return ("未确认", null);
        string side = Text(row, "positionSideBefore");
        if (signed == 0) return (buy ? "多仓" : "空仓", 0m);
        if (side is not ("LONG" or "SHORT")) return ("未确认", null);
        bool wasLong = side == "LONG";
        if (wasLong == buy) return (buy ? "多仓" : "空仓", 0m);
        decimal before = Math.Abs(signed);
        decimal? pnl = Number(row, "entryPriceBefore") is > 0m and var entry
            ? (buy ? entry - price : price - entry) * Math.Min(before, quantity) : null;
        return (quantity > before ? "反手" : wasLong ? "多仓" : "空仓", pnl);
    }
    /// <summary>
    /// Requires a non-negative integer; a missing or malformed paging field throws.
    /// </summary>
    static int PageValue(JsonElement data, string field) =>
        int.TryParse(Text(data, field), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value : throw new InvalidDataException("dYdX 成交历史缺少分页字段 " + field + "。");
    /// <summary>
    /// Value equality of this record is what CheckClearTargetAsync uses to detect that the position
    /// changed since the snapshot.
    /// </summary>
    sealed record ClearHolding(decimal Net, decimal Entry, long Created, long CreationHeight)
    {
        /// <summary>
        /// The creation height becomes the position sequence and the indexed height the observed
        /// block, the two values VerifyClearAsync checks against the order window and the remaining
        /// position.
        /// </summary>
        internal ClosePositionBefore Describe(string scope, long indexedHeight) =>
            new(0, 1, 0, Math.Abs(Net), Created, CreationHeight, null, scope, Entry, indexedHeight);
    }
    /// <summary>
    /// Rule values come from ReadMarketAsync; the holding, height and observation time are left at
    /// defaults until a snapshot fills them.
    /// </summary>
    sealed record Market(
        uint ClobPairId, decimal StepSize, decimal TickSize, decimal QuantumsPerCoin,
        decimal SubticksPerDollar, ClearHolding Holding = null, long IndexedHeight = 0,
        DateTimeOffset ObservedAt = default);
    /// <summary>
    /// ServerTime is null when the reply came from a cache, so freshness checks that need it fail.
    /// </summary>
    sealed record Reply(JsonElement Data, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime);
    private async Task<Market> ReadMarketAsync(string symbol, CancellationToken token)
    {
        var response = await ReadAsync(IndexerBase + "/v4/perpetualMarkets?ticker=" + symbol, null, token);
        var market = response.Data.GetProperty("markets").GetProperty(symbol);
        if (Text(market, "ticker") != symbol || Text(market, "status") != "ACTIVE" || Text(market, "marketType") != "CROSS")
            throw new InvalidDataException("dYdX 当前仅支持启用的全仓永续市场。");
        // int.Parse throws on missing exponents, so a market without them never produces rules.
        int atomic = int.Parse(Text(market, "atomicResolution"), CultureInfo.InvariantCulture);
        int quantum = int.Parse(Text(market, "quantumConversionExponent"), CultureInfo.InvariantCulture);
        // The derived exponent atomic - quantum + 6 can still fall outside ±24, in which case
        // Power10 throws.
        if (atomic < -24 || atomic > 0 || quantum < -24 || quantum > 24) throw new InvalidDataException("dYdX 合约精度指数无效。");
        // With atomicResolution -10 and quantumConversionExponent -9, one coin is 1e10 quantums
        // and one dollar 1e5 subticks.
        decimal stepScale = Power10(-atomic), quantumScale = Power10(atomic - quantum + 6);
        decimal tick = Amount(market, "tickSize"), step = Amount(market, "stepSize");
        // The decimal rules must reproduce the chain's integer tick and step exactly; ExactUnits
        // also throws on non-positive or fractional products.
        if (ExactUnits(tick * quantumScale) != ExactUnits(Amount(market, "subticksPerTick")) ||
            ExactUnits(step * stepScale) != ExactUnits(Amount(market, "stepBaseQuantums")))
            throw new InvalidDataException("dYdX 合约数量与价格步长不一致。");
        return new(
            uint.Parse(Text(market, "clobPairId"), CultureInfo.InvariantCulture),
            step, tick, stepScale, quantumScale);
    }
    private async Task<JsonElement> ReadSubaccountAsync(CancellationToken token)
    {
        // The indexer must echo the configured address and subaccount number, so a reply for
        // another account throws.
        var response = await ReadAsync(IndexerBase + $"/v4/addresses/{_owner}/subaccountNumber/{_subaccount}", null, token);
        var account = response.Data.GetProperty("subaccount");
        if (Text(account, "address") != _owner || Text(account, "subaccountNumber") != _subaccount.ToString(CultureInfo.InvariantCulture))
            throw new InvalidDataException("dYdX 返回的子账户与配置不符。");
        return account;
    }
    private async Task<(byte[] Value, long Height)> QueryAsync(string path, CancellationToken token)
    {
        // The quoted path is URL-escaped, and the data parameter is the hex of the owner's query
        // bytes.
        string query = "/abci_query?path=" + Uri.EscapeDataString("\"" + path + "\"") + "&data=0x" + Convert.ToHexString(DydxOrderWire.QueryAddress(_owner));
        var response = await ReadAsync(ValidatorBase + query, null, token);
        var result = response.Data.GetProperty("result").GetProperty("response");
        string value = Text(result, "value");
        if (Text(result, "code") != "0" || value.Length == 0) throw new InvalidDataException("dYdX 节点未返回匹配的账户或费率。");
        // The node's reported height is returned with the value so callers can compare it with the
        // indexer height.
        return (Convert.FromBase64String(value), long.Parse(Text(result, "height"), CultureInfo.InvariantCulture));
    }
    private uint ReadNodeHeight(Reply reply)
    {
        // Requires the node's network to be this chain, catching_up to be false, and its latest
        // block time to lie between eight seconds before and one second after the server Date.
        var data = reply.Data.GetProperty("result"); var sync = data.GetProperty("sync_info");
        string blockTime = Text(sync, "latest_block_time");
        int dot = blockTime.IndexOf('.');
        // A nine-digit fraction is cut to seven digits plus Z, so ".123456789Z" becomes
        // ".1234567Z" for DateTimeOffset parsing.
        if (dot >= 0 && blockTime.Length > dot + 9) blockTime = blockTime[..(dot + 8)] + "Z";
        if (Text(data.GetProperty("node_info"), "network") != Chain || Field(sync, "catching_up").ValueKind != JsonValueKind.False ||
            reply.ServerTime is not { } served || !DateTimeOffset.TryParse(blockTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var latest) || latest < served.AddSeconds(-8) || latest > served.AddSeconds(1))
            throw new InvalidDataException("dYdX 验证节点链标识或同步状态无效。");
        return uint.Parse(Text(sync, "latest_block_height"), CultureInfo.InvariantCulture);
    }
    private async Task<Reply> ReadAsync(string url, string body, CancellationToken token)
    {
        // A null body means GET, otherwise a JSON POST; no-cache headers ask intermediaries for a
        // fresh reply.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var started = DateTimeOffset.UtcNow;
        using var response = await _transport.SendAsync(request, token);
        // Non-success statuses throw HttpRequestException, which ReadClearOrderAsync relies on to
        // recognize 404.
        response.EnsureSuccessStatusCode();
        // In clear-only mode, a positive Age on account, fills or order reads throws, since proofs
        // must not rest on cached data.
        if (AccountClearOnly && body == null && response.Headers.Age is { } age && age > TimeSpan.Zero &&
            (url.StartsWith(IndexerBase + "/v4/addresses/", StringComparison.Ordinal) || url.StartsWith(IndexerBase + "/v4/fills?", StringComparison.Ordinal) || url.StartsWith(IndexerBase + "/v4/orders/", StringComparison.Ordinal)))
            throw new InvalidDataException("dYdX 返回了缓存的清仓数据。");
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // The root is cloned because the document is disposed on return; a cached reply yields no
        // server time.
        return new(document.RootElement.Clone(), started, response.Headers.Age is { } responseAge && responseAge > TimeSpan.Zero ? null : response.Headers.Date);
    }
    private static ulong ExactUnits(decimal amount)
    {
        // Only positive whole numbers within ulong pass; 12.5 or 0 throws instead of being
        // rounded.
        if (amount <= 0 || amount > ulong.MaxValue || amount != decimal.Truncate(amount)) throw new InvalidDataException("dYdX 委托无法精确换算为链上计量单位。");
        return (ulong)amount;
    }
    private static decimal Power10(int exponent)
    {
        if (exponent is < -24 or > 24) throw new InvalidDataException("dYdX 合约精度超出支持范围。");
        // Repeated multiplication keeps powers of ten exact in decimal; negative exponents divide
        // one by the result, exact up to 1e-24.
        decimal value = 1; for (int i = 0; i < Math.Abs(exponent); i++) value *= 10;
        return exponent < 0 ? 1 / value : value;
    }
    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol)) throw new ArgumentException("请输入 dYdX 永续合约代码，例如 BTC-USD。", nameof(symbol));
    }
    /// <summary>
    /// Non-object input or a missing property gives a default element, which Text turns into an
    /// empty string.
    /// </summary>
    private static JsonElement Field(JsonElement data, string field) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty(field, out var value) ? value : default;
    private static string Text(JsonElement data, string field)
    {
        var value = Field(data, field);
        // Strings and numbers come back as text; null, booleans, objects and arrays become empty.
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
    }
    /// <summary>
    /// NumberStyles.Float accepts sign, decimal point and exponent; empty or unparsable text gives
    /// null.
    /// </summary>
    private static decimal? Number(JsonElement data, string field) =>
        decimal.TryParse(Text(data, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    private static decimal Amount(JsonElement data, string field) =>
        Number(data, field) is { } value ? value : throw new InvalidDataException("dYdX 响应缺少数值字段 " + field + "。");
}

/*
 * Connects the trading code to the Paradex USD perpetual API. It signs in either with a ready-made
 * bearer token or by signing a short-lived login with the account subkey, reads markets, books,
 * positions, balances and fills, and posts IOC limit orders priced from the cached book.
 * ReadTradingSnapshotAsync must run first for a symbol, because it stores the Market entry that
 * PreflightMarketAsync and SubmitMarketAsync require to be at most five seconds old. In
 * AccountClearOnly mode only reduce-only orders go out: each is rechecked against a fresh,
 * uncached position read before posting, and VerifyClearAsync later rebuilds the outcome from
 * order history, fills and the current position. All HTTP goes through SendAsync, where a 401
 * reply drops the cached login token so the next call signs in again.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

/// <summary>Paradex USD 永续合约。</summary>
internal sealed class ParadexTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue,
    IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    internal const string Name = "Paradex";
    internal const string MainnetApi = "https://api.prod.paradex.trade/v1";
    /// <summary>
    /// Every supported symbol ends with this suffix, and stripping it gives the base asset, for
    /// example "ETH-USD-PERP" gives "ETH".
    /// </summary>
    internal const string Suffix = "-USD-PERP";
    internal const string QuoteAsset = "USD";

    /// <summary>
    /// Balances and realized PnL are reported in this asset, and account or market replies naming
    /// any other settlement asset are rejected.
    /// </summary>
    private const string SettlementAsset = "USDC";
    /// <summary>
    /// Shared by instances that get no transport and by ReadPublicBookAsync; redirects are not
    /// followed, replies may be compressed, and each request gives up after eight seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Per-symbol rules, book and clear target written by ReadTradingSnapshotAsync and read through
    /// RequireFreshMarket; each write replaces the whole entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);
    /// <summary>
    /// The constructor sets exactly one of _signer and _readOnlyToken, depending on whether the
    /// credential has the shape checked by IsReadOnlyToken.
    /// </summary>
    private readonly ParadexOrderSignature? _signer;
    private readonly Token? _readOnlyToken;
    /// <summary>
    /// Lets only one caller at a time request a new login token.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1);
    private readonly HttpClient _transport;
    private readonly string _api;
    private readonly string _account;
    /// <summary>
    /// Cached signed-in token: written under _authGate with Volatile.Write, read without the gate
    /// on the fast path, and cleared by a 401 reply through SendAsync.
    /// </summary>
    private Token? _auth;
    /// <summary>
    /// When set, opening is refused, snapshots carry the current position as a close target, and
    /// every order must be a reduce-only close that VerifyClearAsync can later prove.
    /// </summary>
    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Testnet switches both the API base and the chain name given to the signer; a supplied
    /// transport replaces the shared Client for instance requests, but not for ReadPublicBookAsync.
    /// </summary>
    internal ParadexTradingVenue(string account, string subkey, bool testnet = false,
        HttpClient? transport = null)
    {
        _account = ParadexOrderSignature.NormalizeAccount(account);
        // Trimmed before the shape check, so surrounding whitespace does not make a token look
        // like a subkey.
        subkey = subkey.Trim();
        if (IsReadOnlyToken(subkey))
            _readOnlyToken = new Token(subkey, DateTimeOffset.MaxValue);
        else
            _signer = new ParadexOrderSignature(account, subkey,
                testnet ? "PRIVATE_SN_PARACLEAR_TESTNET" : "PRIVATE_SN_PARACLEAR_MAINNET");
        _api = testnet ? "https://api.testnet.paradex.trade/v1" : MainnetApi;
        _transport = transport ?? Client;
    }

    /// <summary>
    /// ExpiresAt is the local time after which AuthenticateAsync asks for a new login; the
    /// read-only token uses MaxValue, so it is never replaced.
    /// </summary>
    private sealed record Token(string Value, DateTimeOffset ExpiresAt);
    /// <summary>
    /// ServerTime comes from the HTTP Date header, CacheAge from the Age header (zero when absent),
    /// and RequestedAt is the local time taken just before sending.
    /// </summary>
    private sealed record Sample(JsonElement Data, DateTimeOffset? ServerTime,
        TimeSpan CacheAge, DateTimeOffset RequestedAt);
    /// <summary>
    /// One cached view of a symbol: ObservedAt is the book time mapped to local time, Slippage is
    /// the capped price buffer used by PreparePrice, and Holding is filled only in AccountClearOnly
    /// mode.
    /// </summary>
    private sealed record Market(PerpetualQuantityRule Quantity, decimal Tick,
        decimal Slippage, decimal Bid, decimal Ask, DateTimeOffset ObservedAt, bool CanOpen,
        bool CanClose, ClearHolding? Holding);

    /// <summary>
    /// Size is signed and positive for a long; record equality over all five fields lets
    /// CheckClearHoldingAsync detect any change between two reads, including a new last fill.
    /// </summary>
    private sealed record ClearHolding(string Id, decimal Size, long Created, long Updated,
        string LastFill)
    {
        /// <summary>
        /// Builds the pre-close snapshot stored on the order attempt. The size goes in as an
        /// absolute value, so VerifyClearAsync takes the direction separately as isLong.
        /// </summary>
        internal ClosePositionBefore Describe() =>
            new(0, 1, 0, Math.Abs(Size), Created, null, Updated, Id, null, null);
    }

    private ClearHolding? ParseClearHolding(JsonElement row)
    {
        // SingleOrDefault yields a default element when the market has no row, which means nothing
        // is held.
        if (row.ValueKind == JsonValueKind.Undefined) return null;
        decimal size = Amount(row, "size");
        // Account and status are checked before the zero test, so even a flat row from another
        // account is rejected rather than ignored.
        if (!MatchesAccount(Text(row, "account")) || Text(row, "status") != "OPEN")
            throw new InvalidDataException("Paradex 清仓持仓的账户或状态无效。");
        // A flat OPEN row counts as no position.
        if (size == 0) return null;
        string id = Text(row, "id");
        long created = Epoch(row, "created_at").ToUnixTimeMilliseconds();
        long updated = Epoch(row, "last_updated_at").ToUnixTimeMilliseconds();
        // The side text must agree with the sign of size, so size -2 must come with SHORT; times
        // must be positive and must not run backwards.
        if (id.Length == 0 || created <= 0 || updated < created ||
            Text(row, "side") != (size > 0 ? "LONG" : "SHORT"))
            throw new InvalidDataException("Paradex 清仓持仓编号、时间或方向无效。");
        return new ClearHolding(id, size, created, updated, Text(row, "last_fill_id"));
    }

    // Paradex 会把脉冲期间持仓读取相同的签名缓存项，平仓确认必须直连交易所。
    private async Task<JsonElement> ReadFreshClearDataAsync(string path, Token auth, CancellationToken token)
    {
        var sample = await ReadAsync(path, token, auth);
        // An Age above zero means an intermediate cache answered, and for clear checks that counts
        // as a failure rather than as data.
        if (sample.CacheAge > TimeSpan.Zero)
            throw new InvalidDataException("Paradex 返回了缓存的清仓数据。");
        return sample.Data;
    }

    private async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, Token auth,
        CancellationToken token)
    {
        var positions = await ReadFreshClearDataAsync("/positions", auth, token);
        // SingleOrDefault throws if the venue lists the same market twice, and callers treat that
        // like any other read failure.
        var row = positions.GetProperty("results").EnumerateArray()
            .SingleOrDefault(row => Text(row, "market") == symbol);
        return ParseClearHolding(row);
    }

    public ClosePositionBefore? DescribeClosePosition(string symbol, bool isLong)
    {
        ClearHolding? holding = null;
        // Only a cached clear target whose direction matches isLong is described. Outside
        // AccountClearOnly mode, or without a fresh market, this throws instead of returning null.
        if (AccountClearOnly)
        {
            var market = RequireFreshMarket(symbol);
            if (market.Holding is { } target && target.Size > 0 == isLong)
                holding = target;
        }
        if (holding is null) throw new InvalidOperationException("Paradex 尚未核对清仓目标。");
        return holding.Describe();
    }

    private async Task<ClearHolding?> CheckClearHoldingAsync(string symbol, Market market,
        bool isBuy, bool reduceOnly, decimal units, Token auth, CancellationToken token)
    {
        // The order must be reduce-only, trade against the held side (a long of 3 needs a sell)
        // and not exceed the held size, so selling 4 against a long of 3 is refused before
        // anything is sent.
        ClearHolding? target = reduceOnly && market.Holding is { } value &&
            value.Size > 0 != isBuy && units <= Math.Abs(value.Size)
            ? value : throw new ClearOrderNotSubmittedException("Paradex 清仓方向或数量与持仓不符，本笔未发单。");
        ClearHolding? before;
        // Read failures become ClearOrderNotSubmittedException because nothing has been posted
        // yet.
        try { before = await ReadClearHoldingAsync(symbol, auth, token); }
        catch (Exception error) when (error is HttpRequestException or JsonException
            or InvalidDataException or InvalidOperationException or KeyNotFoundException)
        { throw new ClearOrderNotSubmittedException("Paradex 未能复查清仓持仓，本笔未发单。" + error.Message); }
        // The fresh read must equal the cached target field by field, and the cached book must
        // still be at most five seconds old; otherwise the close is refused.
        if (before != target || DateTimeOffset.UtcNow - market.ObservedAt > TimeSpan.FromSeconds(5))
            throw new ClearOrderNotSubmittedException("Paradex 清仓持仓已变化或盘口过期，本笔未发单。");
        return target;
    }

    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt,
        bool isLong, CancellationToken token)
    {
        // Returns the venue order id and the third value from VerifyClearAsync, or null whenever
        // the outcome cannot be proven.
        var record = await VerifyClearAsync(attempt, isLong, token);
        return record is { } value ? (value.Id, value.Remaining) : null;
    }

    private async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt,
        bool isLong, CancellationToken token)
    {
        // Reports the filled units and whether the order filled partly while units were still
        // outstanding; null when the outcome is unproven.
        var record = await VerifyClearAsync(attempt, isLong, token);
        return record is { } value
            ? new FinalCloseOrder(value.Cumulative, value.Cumulative > 0 && value.Remaining > 0)
            : null;
    }

    private async Task<(string Id, decimal Cumulative, decimal Remaining)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var before = attempt.PositionBeforeClose;
        // Without a pre-close snapshot the order size is taken as the whole position, so later the
        // order must have filled completely.
        decimal originalUnits = before?.Units ?? attempt.OrderUnits;
        long observed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // An attempt that does not look like a clear-mode order from SubmitMarketAsync returns
        // null. It needs a 32-hex-digit client id, units within the original position, a send time
        // above 60 s after the epoch (so start_at stays positive) and at most 5 s in the future,
        // and a complete snapshot when one is present.
        if (!AccountClearOnly || attempt.Exchange != Exchange ||
            !IsSymbol(attempt.Symbol) || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
            attempt.OrderUnits <= 0 || attempt.OrderUnits > originalUnits ||
            attempt.SubmittedAtMilliseconds is not { } sent ||
            sent <= 60_000 || sent > observed + 5_000 ||
            before is not null && (string.IsNullOrEmpty(before.VenuePositionId) ||
            before.OpenType != 1 || before.OpenedAtMilliseconds is not > 0 ||
            before.PositionUpdatedAtMilliseconds is not > 0))
            return null;
        var auth = await AuthenticateAsync(token);
        string side = isLong ? "SELL" : "BUY";
        // History is searched from 60 s before the send time and filtered by client id.
        string ordersPath = FormattableString.Invariant(
            $"/orders-history?market={attempt.Symbol}&client_id={attempt.ClientOrderId}&start_at={sent - 60_000}&page_size=100");
        JsonElement? matching = null;
        await foreach (var row in ReadClearPagesAsync(ordersPath, auth, token))
            if (Text(row, "client_id") == attempt.ClientOrderId)
            {
                // Two rows with the same client id make the result ambiguous, so nothing is
                // proven.
                if (matching is not null) return null;
                matching = row;
            }
        // The order must be finished and match the close exactly: opposite side to the position,
        // IOC limit, reduce-only, same size, and a remaining size between zero and the order size.
        if (matching is not { } order || Text(order, "status") != "CLOSED" ||
            !MatchesAccount(Text(order, "account")) || Text(order, "market") != attempt.Symbol ||
            Text(order, "side") != side || Text(order, "instruction") != "IOC" ||
            Text(order, "type") != "LIMIT" || !HasFlag(order, "REDUCE_ONLY") ||
            Number(order, "size") != attempt.OrderUnits ||
            Number(order, "remaining_size") is not { } remaining || remaining < 0 ||
            remaining > attempt.OrderUnits)
            return null;
        string id = Text(order, "id");
        long created = Epoch(order, "created_at").ToUnixTimeMilliseconds();
        long updated = Epoch(order, "last_updated_at").ToUnixTimeMilliseconds();
        // Creation must fall within 60 s of sending, the id must match any id already known, and
        // the position snapshot must not have been updated after the order was created.
        if (id.Length == 0 || attempt.ExchangeOrderId is { } expectedId && expectedId != id ||
            Math.Abs(created - sent) > 60_000 ||
            updated < created || updated > observed + 60_000 ||
            before?.PositionUpdatedAtMilliseconds > created)
            return null;
        var fills = new Dictionary<string, (decimal Size, long Time)>(StringComparer.Ordinal);
        // Every fill in this market since the order's creation is read; a single row from another
        // order, side or fill type makes the proof fail rather than being skipped.
        string fillsPath = FormattableString.Invariant(
            $"/fills?asset_kind=PERP&market={attempt.Symbol}&start_at={created}&page_size=100");
        await foreach (var fill in ReadClearPagesAsync(fillsPath, auth, token))
        {
            if (!MatchesAccount(Text(fill, "account")) ||
                Text(fill, "market") != attempt.Symbol ||
                Text(fill, "order_id") != id || Text(fill, "client_id") != attempt.ClientOrderId ||
                Text(fill, "side") != side || Text(fill, "fill_type") != "FILL" ||
                Number(fill, "size") is not { } fillSize || fillSize <= 0)
                return null;
            long fillTime = Epoch(fill, "created_at").ToUnixTimeMilliseconds();
            string fillId = Text(fill, "id");
            // Each fill must lie between the order's creation and its last update.
            if (fillId.Length == 0 || fillTime < created || fillTime > updated) return null;
            // The same fill id may appear on two pages only with identical size and time.
            if (!fills.TryAdd(fillId, (fillSize, fillTime)) &&
                fills[fillId] != (fillSize, fillTime))
                return null;
        }
        decimal cumulative = fills.Values.Sum(fill => fill.Size);
        // Filled units must equal size minus remaining: an order of 4 with remaining 1 needs fills
        // summing to 3.
        if (cumulative != attempt.OrderUnits - remaining || before is null && cumulative != originalUnits)
            return null;
        var changed = await ReadClearHoldingAsync(attempt.Symbol, auth, token);
        // This is what should still be held: a snapshot of 10 with 3 filled leaves 7, and the
        // fresh position must then have the same id and creation time, with size 7 for a long or
        // -7 for a short.
        decimal clearedUnits = originalUnits - cumulative;
        // A fully closed position must no longer be listed; this branch returns the order's
        // remaining size as the third value.
        if (clearedUnits == 0)
            return changed is null ? (id, cumulative, remaining) : null;
        if (before is null || changed is null ||
            changed.Id != before.VenuePositionId || changed.Created != before.OpenedAtMilliseconds ||
            changed.Size != (isLong ? clearedUnits : -clearedUnits)) return null;
        // With nothing filled, the position's update time must be unchanged. Otherwise its last
        // fill must be one of this order's fills and the latest of them, and the position update
        // must not predate it; the third value here is the units still held.
        return cumulative == 0
            ? changed.Updated == before.PositionUpdatedAtMilliseconds ? (id, cumulative, clearedUnits) : null
            : fills.TryGetValue(changed.LastFill, out var lastFill)
                && lastFill.Time == fills.Values.Max(value => value.Time) && changed.Updated >= lastFill.Time
                ? (id, cumulative, clearedUnits) : null;
    }

    // 分页和重复保护避免把过期或缺页数据当成已确认。
    private async IAsyncEnumerable<JsonElement> ReadClearPagesAsync(
        string query, Token auth, [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken token)
    {
        string cursor = "";
        HashSet<string> cursors = new(StringComparer.Ordinal);
        // No page limit applies. The loop ends on an empty next cursor, and a repeated cursor
        // throws instead of looping forever; every page must also be uncached.
        while (true)
        {
            var data = await ReadFreshClearDataAsync(query + (cursor.Length == 0
                ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), auth, token);
            foreach (var row in data.GetProperty("results").EnumerateArray()) yield return row;
            if (Text(data, "next") is not { Length: > 0 } next) break;
            if (!cursors.Add(next)) throw new InvalidDataException("Paradex 清仓历史分页未查询完整。");
            cursor = next;
        }
    }

    public string Exchange => Name;

    /// <summary>
    /// Thirty-two hex digits without hyphens, the form VerifyClearAsync insists on.
    /// </summary>
    public string NewClientOrderId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Accepts a credential shaped like a compact token: at most 8192 characters, a fixed
    /// three-character prefix, and three non-empty dot-separated parts of ASCII letters, digits,
    /// '-' and '_'. Anything else is treated as a signing subkey.
    /// </summary>
    internal static bool IsReadOnlyToken(string value)
    {
        var parts = value.Split('.');
        return value.Length <= 8192 && value.StartsWith("eyJ", StringComparison.Ordinal) &&
               parts.Length == 3 && parts.All(part => part.Length > 0 && part.All(ch =>
                   char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'));
    }

    /// <summary>
    /// A token needs only an account that normalizes, while a subkey is checked together with the
    /// account by the signer.
    /// </summary>
    internal static bool ValidCredentials(string account, string credential)
        => IsReadOnlyToken(credential.Trim())
            ? TryNormalizeAccount(account) is not null
            : ParadexOrderSignature.ValidCredentials(account, credential);

    /// <summary>
    /// Turns a malformed address into null, so comparisons fail instead of throwing.
    /// </summary>
    private static string? TryNormalizeAccount(string account)
    {
        try { return ParadexOrderSignature.NormalizeAccount(account); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Both sides are normalized, so equal addresses written differently match, while a malformed
    /// reply address never matches.
    /// </summary>
    private bool MatchesAccount(string address) => _account == TryNormalizeAccount(address);

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        // Reads the account value and the settlement-asset conversion in parallel; a stale
        // conversion yields null rather than an unconverted figure.
        var auth = await AuthenticateAsync(token);
        var accountTask = ReadAccountAsync(auth, token);
        var conversionTask = PerpetualQuoteConversion.ReadAsync(SettlementAsset, token);
        await Task.WhenAll(accountTask, conversionTask);
        return conversionTask.Result.IsFresh(DateTimeOffset.UtcNow)
            ? conversionTask.Result.ToUsdt(Amount(accountTask.Result, "account_value")) : null;
    }

    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        var auth = await AuthenticateAsync(token);
        var response = await ReadAsync("/positions", token, auth);
        var rows = response.Data.GetProperty("results");
        var positions = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
        // Foreign symbols and flat rows are skipped. Any row in scope that is from another
        // account, not OPEN, has a side that disagrees with its size, or repeats a market throws.
        foreach (var row in rows.EnumerateArray())
        {
            string market = Text(row, "market");
            if (!IsSymbol(market) || symbol is not null && market != symbol) continue;
            if (!MatchesAccount(Text(row, "account")) || Text(row, "status") != "OPEN")
                throw new InvalidDataException("Paradex 返回了无法核对的持仓。");
            decimal size = Amount(row, "size");
            if (size == 0) continue;
            bool isLong = size > 0;
            if (Text(row, "side") != (isLong ? "LONG" : "SHORT"))
                throw new InvalidDataException("Paradex 持仓方向与数量不一致。");
            // Prefers the USD entry price and falls back to the plain one; both may be missing,
            // giving null.
            decimal? entry = Number(row, "average_entry_price_usd") ??
                Number(row, "average_entry_price");
            if (!positions.TryAdd(market, new VenueContractPosition(market,
                new VenuePositionDisplay(isLong, Math.Abs(size), "币", entry,
                    Number(row, "unrealized_pnl"), SettlementAsset))))
                throw new InvalidDataException("Paradex 返回多条同品种持仓。");
        }
        return positions.Values.ToArray();
    }

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol,
        CancellationToken token)
    {
        RequireSymbol(symbol);
        var auth = await AuthenticateAsync(token);
        string query = Uri.EscapeDataString(symbol);
        // All five requests run at once; market and book reads are public, while account,
        // positions and margin carry the token.
        var productTask = ReadAsync($"/markets?market={query}", token);
        var bookTask = ReadAsync($"/bbo/{query}", token);
        var accountTask = ReadAccountAsync(auth, token);
        var positionsTask = ReadAsync("/positions", token, auth);
        var marginTask = ReadAsync($"/account/margin?market={query}", token, auth);
        await Task.WhenAll(productTask, bookTask, accountTask, positionsTask, marginTask);

        string baseAsset = symbol[..^Suffix.Length];
        // Single throws unless exactly one product row has this symbol.
        var product = productTask.Result.Data.GetProperty("results")
            .EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        // Only cross-margined perpetuals that are already open, have no expiry and settle in USDC
        // are supported.
        if (Text(product, "asset_kind") != "PERP" || Text(product, "market_kind") != "cross" ||
            Text(product, "base_currency") != baseAsset ||
            Text(product, "quote_currency") != QuoteAsset ||
            Text(product, "settlement_currency") != SettlementAsset || Amount(product, "expiry_at") != 0 ||
            Epoch(product, "open_at") > DateTimeOffset.UtcNow)
            throw new InvalidDataException("Paradex 市场不属于当前支持的 USD 全仓永续。");

        var marginConfigs = marginTask.Result.Data.GetProperty("configs");
        var margin = marginConfigs.EnumerateArray()
            .Single(row => Text(row, "market") == symbol);
        if (!MatchesAccount(Text(marginTask.Result.Data, "account")) || Text(margin, "margin_type") != "CROSS")
            throw new InvalidOperationException("请确认 Paradex 对应合约使用当前账户的全仓模式。");

        decimal longSize = 0, shortSize = 0;
        var positions = positionsTask.Result.Data.GetProperty("results")
            .EnumerateArray().Where(row => Text(row, "market") == symbol).ToArray();
        // A second row after a non-zero one throws, so at most one position per symbol is
        // accepted; a zero-size row leaves both sizes at zero.
        foreach (var position in positions)
        {
            if (!MatchesAccount(Text(position, "account")) || Text(position, "status") != "OPEN" ||
                longSize != 0 || shortSize != 0)
                throw new InvalidDataException("Paradex 返回了无法核对的持仓。");
            decimal size = Amount(position, "size");
            if (size > 0 && Text(position, "side") == "LONG") longSize = size;
            else if (size < 0 && Text(position, "side") == "SHORT") shortSize = -size;
            else if (size != 0) throw new InvalidDataException("Paradex 持仓方向与数量不一致。");
        }

        var book = bookTask.Result;
        decimal bid = Amount(book.Data, "bid"), ask = Amount(book.Data, "ask");
        // The book must be uncached and requested no more than 3 s after the server's Date; a
        // request at 10 s against a Date of 6 s is 4 s apart and is refused.
        if (Text(book.Data, "market") != symbol || bid <= 0 || ask < bid ||
            book.ServerTime is not { } serverTime || book.CacheAge > TimeSpan.Zero ||
            book.RequestedAt - serverTime > TimeSpan.FromSeconds(3))
            throw new InvalidDataException("Paradex 盘口品种、价格或服务器时间无效。");
        // The book's own update time is mapped to local time using the server clock and the
        // request time.
        var observedAt = MarketObservation.LocalTime(Epoch(book.Data, "last_updated_at"),
            serverTime, book.RequestedAt);

        // The size increment serves as both step and minimum, and the maximum is the smaller of
        // the position limit and the max order size.
        decimal orderTick = Amount(product, "order_size_increment");
        decimal priceTick = Amount(product, "price_tick_size");
        decimal maxQuantity = Math.Min(Amount(product, "position_limit"),
            Amount(product, "max_order_size"));
        // Slippage is capped at 0.5%: a market allowing 1% still uses 0.005, while one allowing
        // 0.2% uses 0.002.
        decimal maxSlippage = Math.Min(0.005m, Amount(product, "max_slippage"));
        var quantityRule = new PerpetualQuantityRule(baseAsset, 1,
            new QuantityRule(orderTick, orderTick, maxQuantity), Amount(product, "min_notional"));
        var fee = Amount(product.GetProperty("fee_config").GetProperty("api_fee").GetProperty("taker_fee"), "fee");
        if (!quantityRule.IsValid || priceTick <= 0 || maxSlippage <= 0 || fee < 0 || fee >= 1)
            throw new InvalidDataException("Paradex 市场精度、交易上限或费率无效。");

        bool accountActive = Text(accountTask.Result, "status") == "ACTIVE";
        string tradingMode = Text(product, "trading_mode");
        // Opening needs normal trading, an active account, free collateral and no clear mode;
        // closing also works while the market is in reduce-only mode.
        bool canOpen = !AccountClearOnly && accountActive && tradingMode == "STANDARD" &&
                       Amount(accountTask.Result, "free_collateral") > 0;
        bool canClose = accountActive && tradingMode is "STANDARD" or "REDUCE_ONLY";
        // In clear mode the position list must be uncached as well, because it becomes the close
        // target.
        if (AccountClearOnly && positionsTask.Result.CacheAge > TimeSpan.Zero)
            throw new InvalidDataException("Paradex 返回了缓存的持仓。");
        ClearHolding? holding = AccountClearOnly ? ParseClearHolding(positions.SingleOrDefault()) : null;

        // Overwrites the entry that PreflightMarketAsync and SubmitMarketAsync depend on; it stays
        // usable for five seconds from ObservedAt.
        _markets[symbol] = new Market(quantityRule, priceTick, maxSlippage,
            bid, ask, observedAt, canOpen, canClose, holding);
        return new PerpetualTradingSnapshot(quantityRule, new PositionBook(bid, ask), observedAt,
            fee, longSize, shortSize, OpeningAllowed: canOpen, ClosingAllowed: canClose)
        { QuoteAsset = QuoteAsset, SettlementAsset = SettlementAsset,
          TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
    }

    public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly,
        decimal orderUnits, CancellationToken token)
    {
        // Runs the same checks and price calculation as a real order, on the cached book side the
        // order would hit, without sending anything.
        token.ThrowIfCancellationRequested();
        var market = RequireFreshMarket(symbol);
        PreparePrice(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
        return Task.CompletedTask;
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId,
        bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        try
        {
            var market = RequireFreshMarket(symbol);
            // The price comes from the caller's reference unless clear mode recomputes it below.
            decimal price = PreparePrice(market, isBuy, reduceOnly, orderUnits, referencePrice);
            var auth = await AuthenticateAsync(token);
            ClearHolding? target = null;
            if (AccountClearOnly)
            {
                if (!reduceOnly) throw new ClearOrderNotSubmittedException("断开账户清仓只允许平仓。");
                target = await CheckClearHoldingAsync(symbol, market, isBuy, reduceOnly, orderUnits,
                    auth, token);
                // In clear mode the caller's reference price is ignored and the protective price
                // is taken again from the cached ask or bid.
                price = PreparePrice(market, isBuy, reduceOnly, orderUnits,
                    isBuy ? market.Ask : market.Bid);
            }

            var sent = DateTimeOffset.UtcNow;
            // With a read-only token there is no signer, so the body carries a null signature.
            var signature = _signer?.SignLimit(sent.ToUnixTimeMilliseconds(), symbol, isBuy, orderUnits, price);
            // The signature timestamp is the same millisecond value that was signed.
            var body = JsonSerializer.Serialize(new
            {
                market = symbol,
                side = isBuy ? "BUY" : "SELL",
                type = "LIMIT",
                size = QuantityRule.Format(orderUnits),
                instruction = "IOC",
                flags = reduceOnly ? new[] { "REDUCE_ONLY" } : [],
                price = QuantityRule.Format(price),
                client_id = clientOrderId,
                signature,
                signature_timestamp = sent.ToUnixTimeMilliseconds()
            });
            // Times only the POST round trip for the receipt.
            var watch = Stopwatch.StartNew();
            try
            {
                var response = await ReadAsync("/orders", token, auth, body);
                watch.Stop();
                string id = Text(response.Data, "id");
                // The reply must echo every order field, and with a signer its timestamp must
                // equal the signed millisecond value.
                if (!MatchesAccount(Text(response.Data, "account")) ||
                    Text(response.Data, "client_id") != clientOrderId ||
                    Text(response.Data, "market") != symbol ||
                    Text(response.Data, "side") != (isBuy ? "BUY" : "SELL") ||
                    Text(response.Data, "instruction") != "IOC" ||
                    Text(response.Data, "type") != "LIMIT" ||
                    Number(response.Data, "size") != orderUnits || Number(response.Data, "price") != price ||
                    HasFlag(response.Data, "REDUCE_ONLY") != reduceOnly ||
                    (_signer is not null && Text(response.Data, "timestamp") !=
                        sent.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)))
                    throw new InvalidDataException("Paradex 下单响应与请求不匹配。");
                long created = Epoch(response.Data, "created_at").ToUnixTimeMilliseconds();
                // A creation time more than 1 s away from the local send time is rejected.
                if (Math.Abs(created - sent.ToUnixTimeMilliseconds()) > 1_000)
                    throw new InvalidDataException("Paradex 委托创建时间与本机请求窗口不一致。");
                // Whatever the IOC's final status, its fills tell how much was done.
                var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
                    { ExchangeOrderId = id, PositionBeforeClose = target?.Describe(), SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds() };
                // Fills are not read here: the receipt holds a delegate that calls ReadFillsAsync
                // later and, in clear mode, one that proves the final close through
                // VerifyClearAsync with the position side, which is opposite to the order side.
                return new OrderReceipt(Name, symbol, isBuy, reduceOnly, orderUnits, market.Quantity.BaseAsset,
                    SettlementAsset, id, referencePrice, sent, watch.Elapsed,
                    ct => ReadFillsAsync(symbol, id, clientOrderId, isBuy, reduceOnly, sent, ct))
                { ReadFinalCloseOrder = target is null ? null : ct => ReadFinalClearAsync(attempt, !isBuy, ct),
                  RequiresFinalCloseProof = target is not null };
            }
            catch (InvalidDataException) when (AccountClearOnly)
            { throw; }
            catch (Exception error)
            {
                // Once the request may have reached the venue, any failure is reported as outcome
                // unknown, except an invalid reply in clear mode, which is rethrown to the outer
                // handler.
                throw new ClearOrderOutcomeUnknownException(
                    "Paradex 断开账户平仓响应未确认，远端最终状态必须以账户查询为准。", error);
            }
        }
        catch (ClearOrderNotSubmittedException) { throw; }
        catch (ClearOrderOutcomeUnknownException) { throw; }
        catch (Exception error)
        {
            // The outer handler wraps everything else, including failures before the POST such as
            // a stale market; only the two clear exceptions pass through unchanged.
            throw new ClearOrderOutcomeUnknownException(
                "Paradex 平仓下单失败，不能确认交易所是否已经受理。", error);
        }
    }

    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string orderId,
        string clientId, bool isBuy, bool closing, DateTimeOffset sent, CancellationToken token)
    {
        var auth = await AuthenticateAsync(token);
        var values = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string cursor = "", side = isBuy ? "BUY" : "SELL", asset = symbol[..^Suffix.Length];
        // Fills are read from 10 s before the send time, which covers a fill stamped slightly
        // earlier by the venue's clock.
        string query = FormattableString.Invariant(
            $"/fills?asset_kind=PERP&market={symbol}&start_at={sent.AddSeconds(-10).ToUnixTimeMilliseconds()}&page_size=100");
        // At most ten pages are read; running out of pages or seeing a repeated cursor ends in the
        // incomplete-paging exception instead of a partial list.
        for (int page = 0; page < 10; page++)
        {
            var response = await ReadAsync(query + (cursor.Length == 0 ? "" :
                "&cursor=" + Uri.EscapeDataString(cursor)), token, auth);
            // Only rows for this order id are kept, and each must match client id, account, market
            // and side and be a plain fill.
            foreach (var row in response.Data.GetProperty("results").EnumerateArray()
                .Where(row => Text(row, "order_id") == orderId))
            {
                string id = Text(row, "id");
                decimal size = Amount(row, "size"), price = Amount(row, "price");
                if (id.Length == 0 || size <= 0 || price <= 0 ||
                    Text(row, "client_id") != clientId || !MatchesAccount(Text(row, "account")) ||
                    Text(row, "market") != symbol || Text(row, "side") != side ||
                    Text(row, "fill_type") != "FILL")
                    throw new InvalidDataException("Paradex 成交回报与本次委托不符。");
                // The position label is long when buying to open or selling to close; realized PnL
                // is taken only for closes, and the fee sign is flipped.
                var fill = new TradeFill(Epoch(row, "created_at"), Name, symbol,
                    isBuy ? "买" : "卖", isBuy != closing ? "多仓" : "空仓",
                    price, size, asset, Number(row, "fee") is { } fee ? -fee : null,
                    Text(row, "fee_currency"), closing ? Number(row, "realized_pnl") : 0,
                    orderId, id)
                { RealizedPnlAsset = SettlementAsset };
                // A fill id seen again must carry identical data.
                if (values.TryGetValue(id, out var seen) && seen != fill)
                    throw new InvalidDataException("Paradex 返回冲突的分笔成交。");
                values[id] = fill;
            }
            if (Text(response.Data, "next") is not { Length: > 0 } next)
                return values.Values.ToArray();
            if (!cursors.Add(next)) break;
            cursor = next;
        }
        throw new InvalidDataException("Paradex 成交分页未查询完整。");
    }

    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        // An inverted range returns an empty list without any request.
        if (from > to) return [];
        var auth = await AuthenticateAsync(token);
        // The account read confirms that the token belongs to the configured account before
        // history is fetched.
        await ReadAccountAsync(auth, token);
        // The query window is widened by 1 ms on each side, and rows are then filtered to the
        // inclusive range from..to.
        string query = FormattableString.Invariant(
            $"/fills?asset_kind=PERP&start_at={from.ToUnixTimeMilliseconds() - 1}&end_at={to.ToUnixTimeMilliseconds() + 1}&page_size=1000");
        if (symbol is not null) query += "&market=" + symbol;
        string cursor = "";
        HashSet<string> cursors = new(StringComparer.Ordinal);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        while (true)
        {
            JsonElement response;
            try
            {
                // Cancellation during a page read ends paging and returns the fills gathered so
                // far instead of throwing.
                response = (await ReadAsync(query + (cursor.Length == 0 ? "" :
                    "&cursor=" + Uri.EscapeDataString(cursor)), token, auth)).Data;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            foreach (var row in response.GetProperty("results").EnumerateArray())
            {
                // A row from another account throws, while rows for other or unsupported markets
                // are skipped.
                if (!MatchesAccount(Text(row, "account"))) throw new InvalidDataException("Paradex 历史成交账户不匹配。");
                string market = Text(row, "market");
                if (!IsSymbol(market) || symbol is not null && market != symbol) continue;
                var time = Epoch(row, "created_at");
                if (time < from || time > to) continue;
                string id = Text(row, "id");
                string side = Text(row, "side");
                string feeAsset = Text(row, "fee_currency").ToUpperInvariant();
                decimal price = Amount(row, "price"), size = Amount(row, "size");
                if (id.Length == 0 || side is not ("BUY" or "SELL") || price <= 0 || size <= 0)
                    throw new InvalidDataException("Paradex 历史成交编号、方向或数量无效。");
                bool reduce = HasFlag(row, "REDUCE_ONLY");
                // Without the reduce-only flag the position side of a fill is unknown, so it gets
                // the unconfirmed label; a reduce-only buy closes a short and a reduce-only sell
                // closes a long.
                string action = reduce ? side == "BUY" ? "空仓" : "多仓" : "未确认";
                // The fee is null when no fee currency is given; otherwise its sign is flipped.
                var fill = new TradeFill(time, Name, market, side == "BUY" ? "买" : "卖",
                    action, price, size, market[..^Suffix.Length],
                    feeAsset.Length == 0 ? null : Number(row, "fee") is { } fee ? -fee : null,
                    feeAsset, Number(row, "realized_pnl"), Text(row, "order_id"), id)
                { RealizedPnlAsset = SettlementAsset };
                if (fills.TryGetValue(id, out var seen) && seen != fill)
                    throw new InvalidDataException("Paradex 返回冲突的历史成交。");
                fills[id] = fill;
            }
            if (Text(response, "next") is not { Length: > 0 } next) break;
            if (!cursors.Add(next))
                throw new InvalidDataException("Paradex 成交历史分页未查询完整。");
            cursor = next;
        }
        // Returned newest first.
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    private async Task<JsonElement> ReadAccountAsync(Token auth, CancellationToken token)
    {
        // Every account read also checks that the reply belongs to the configured account and
        // settles in USDC.
        var account = (await ReadAsync("/account", token, auth)).Data;
        if (!MatchesAccount(Text(account, "account")) || Text(account, "settlement_asset") != SettlementAsset)
            throw new InvalidDataException("Paradex 授权账户或结算币种与配置不符。");
        return account;
    }

    private async Task<Token> AuthenticateAsync(CancellationToken token)
    {
        // A read-only token is returned as is and never refreshed.
        if (_readOnlyToken is not null) return _readOnlyToken;
        var signer = _signer ?? throw new InvalidOperationException("Paradex 缺少账户授权凭证。");
        var current = Volatile.Read(ref _auth);
        // Fast path without the gate: a token still before its local expiry is reused.
        if (current?.ExpiresAt > DateTimeOffset.UtcNow) return current;
        await _authGate.WaitAsync(token);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Checked again inside the gate, because another caller may have signed in while this
            // one waited.
            if (_auth is { } cached && cached.ExpiresAt > now) return cached;
            long timestamp = now.ToUnixTimeSeconds();
            // The signed login stays valid for 600 s, while the returned token is cached for only
            // five minutes from now.
            long expiration = timestamp + 600;
            using var request = new HttpRequestMessage(HttpMethod.Post, _api + "/auth/" + signer.Subkey);
            request.Headers.Add("PARADEX-STARKNET-ACCOUNT", signer.Address);
            request.Headers.Add("PARADEX-STARKNET-SIGNATURE", signer.SignAuth(timestamp, expiration));
            request.Headers.Add("PARADEX-TIMESTAMP", timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.Add("PARADEX-SIGNATURE-EXPIRATION", expiration.ToString(CultureInfo.InvariantCulture));
            // Passing null auth means that a 401 here does not clear any cached token.
            var response = await SendAsync(request, null, token);
            string jwt = Text(response.Data, "jwt_token");
            // The returned token may contain only ASCII letters, digits, '-', '.' and '_'.
            if (jwt.Length == 0 || !jwt.All(ch => char.IsAsciiLetterOrDigit(ch)
                || ch is '-' or '.' or '_')) throw new InvalidDataException("Paradex 未返回有效的交易凭证。");
            var fresh = new Token(jwt, now.AddMinutes(5));
            Volatile.Write(ref _auth, fresh);
            return fresh;
        }
        finally { _authGate.Release(); }
    }

    private async Task<Sample> ReadAsync(string path, CancellationToken token, Token? auth = null, string? body = null)
    {
        // GET without a body and POST with a JSON body; the bearer header is added only when a
        // token is given.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, _api + path);
        if (auth is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Value);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return await SendAsync(request, auth, token);
    }

    internal static async Task<MarketBookSnapshot?> ReadPublicBookAsync(string symbol, CancellationToken token)
    {
        // Always queries mainnet through the shared Client and adds the current milliseconds to
        // the URL, making each request distinct. Returns null rather than throwing when any field
        // is missing or inconsistent.
        RequireSymbol(symbol);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"{MainnetApi}/bbo/{symbol}?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        var sample = await SendAsync(Client, request, token);
        var root = sample.Data;
        // Requires the right market, a server Date, no cache age, a parsable update time, a
        // positive bid no higher than the ask, and positive sizes on both sides.
        if (Text(root, "market") != symbol || sample.ServerTime is not { } serverTime ||
            sample.CacheAge > TimeSpan.Zero ||
            MarketExchangeClock.FromUnixMilliseconds(Text(root, "last_updated_at")) is not { } eventTime ||
            Number(root, "bid") is not { } bid || bid <= 0 ||
            Number(root, "ask") is not { } ask || ask < bid ||
            Number(root, "bid_size") is not > 0 || Number(root, "ask_size") is not > 0)
            return null;
        return new MarketBookSnapshot(new PositionBook(bid, ask),
            MarketObservation.LocalTime(eventTime, serverTime, sample.RequestedAt,
                TimeSpan.FromSeconds(8)));
    }

    private Task<Sample> SendAsync(HttpRequestMessage request, Token? auth, CancellationToken token) =>
        SendAsync(_transport, request, token, auth is null ? null : () =>
            Interlocked.CompareExchange(ref _auth, null, auth));

    private static async Task<Sample> SendAsync(HttpClient transport, HttpRequestMessage request,
        CancellationToken token, Action? onUnauthorized = null)
    {
        // Each request asks for JSON and bypasses caches, whose answers would still show up
        // through the Age header.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Taken before sending so that freshness checks measure from the start of the request.
        var requested = DateTimeOffset.UtcNow;
        using var response = await transport.SendAsync(request, token);
        // The 401 callback runs before EnsureSuccessStatusCode throws, so the token is cleared
        // even though the caller sees an exception.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) onUnauthorized?.Invoke();
        response.EnsureSuccessStatusCode();
        // The root is cloned because the document is disposed when this method returns.
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        return new Sample(document.RootElement.Clone(), response.Headers.Date,
            response.Headers.Age ?? TimeSpan.Zero, requested);
    }

    private Market RequireFreshMarket(string symbol)
    {
        // Throws unless ReadTradingSnapshotAsync stored this symbol and its book is at most five
        // seconds old.
        RequireSymbol(symbol);
        if (!_markets.TryGetValue(symbol, out var market) ||
            DateTimeOffset.UtcNow - market.ObservedAt > TimeSpan.FromSeconds(5))
            throw new InvalidOperationException("Paradex 缺少最新盘口或合约规则。");
        return market;
    }

    private static decimal PreparePrice(Market market, bool buy, bool closing,
        decimal quantity, decimal reference)
    {
        // Opening requires CanOpen and the minimum notional, while closing requires only CanClose.
        if (!(closing ? market.CanClose : market.CanOpen) || reference <= 0 ||
            !market.Quantity.OrderUnits.Accepts(quantity) ||
            !closing && !market.Quantity.MeetsNotional(quantity, reference))
            throw new InvalidOperationException("Paradex 当前账户、市场状态或数量无法下单。");
        // Buys are capped above the reference and rounded down to the tick, sells are floored
        // below it and rounded up. With slippage 0.005 and tick 0.01, a reference of 100.03 gives
        // a buy limit of 100.53 (from 100.53015) and a sell limit of 99.53 (from 99.52985).
        decimal price = buy ? QuantityRule.RoundDown(reference * (1 + market.Slippage), market.Tick)
            : QuantityRule.RoundUp(reference * (1 - market.Slippage), market.Tick);
        if (price <= 0) throw new InvalidOperationException("Paradex 保护价格无效。");
        return price;
    }

    internal static bool IsSymbol(string symbol) =>
        symbol.Length is > 9 and <= 31 && symbol.EndsWith(Suffix, StringComparison.Ordinal) &&
        symbol[..^Suffix.Length].All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));

    private static void RequireSymbol(string symbol)
    {
        if (!IsSymbol(symbol)) throw new ArgumentException("Paradex 永续合约代码无效。");
    }

    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : default;

    private static string Text(JsonElement row, string name) =>
        Field(row, name).ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? Field(row, name).ToString() : "";

    private static decimal? Number(JsonElement row, string name) =>
        decimal.TryParse(Text(row, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static decimal Amount(JsonElement row, string name) =>
        Number(row, name) is { } value ? value : throw new InvalidDataException("Paradex 缺少 " + name + "。");

    private static DateTimeOffset Epoch(JsonElement row, string name) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            long.TryParse(Text(row, name), NumberStyles.None, CultureInfo.InvariantCulture, out long value)
                ? value : throw new InvalidDataException("Paradex 缺少 " + name + "。"));

    private static bool HasFlag(JsonElement row, string flag)
    {
        // True only when flags is an array containing the exact string; a missing or non-array
        // field gives false.
        var flags = Field(row, "flags");
        return flags.ValueKind == JsonValueKind.Array &&
               flags.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.String && value.GetString() == flag);
    }
}

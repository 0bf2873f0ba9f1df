/*
 * Connects the trading program to an exchange's linear USDT perpetual API. Public market calls and
 * HMAC-signed account calls both go through ReadAsync, and signed calls first calibrate a server
 * clock offset under a lock. A trading snapshot caches each symbol's position mode, which market
 * order bodies need. In account-clear-only mode it also caches a holding snapshot that every close
 * order is checked against, re-read just before sending, and remembered as the target. After an
 * interrupted submission, RecoverClearAsync rebuilds that target from the order's final state, its
 * fills and the live position; history and position queries share a page walker that rejects
 * incomplete or repeating pages.
 */
using System.Buffers.Binary;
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
using System.Text.Json.Serialization;

namespace bianokxnew;

/// <summary>
/// Each instance signs with one key set and keeps its own snapshot, target and clock caches; only
/// the position-mode cache is a concurrent dictionary.
/// </summary>
internal sealed class LBankTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
    /// <summary>
    /// One position side as read for clearing. Margin is 1 for cross, 2 for isolated and 0
    /// otherwise. Updated is the positive update time in ms, or null. CanClose is true only when
    /// the row was available and its status NORMAL. CheckClearTargetAsync detects any change by
    /// record equality over all five fields.
    /// </summary>
    private sealed record ClearHolding(decimal Units, int Margin, decimal Entry, long? Updated, bool CanClose)
    {
        /// <summary>
        /// Packs the holding into the before-close record that RecoverClearAsync later receives
        /// through the attempt, where this margin is compared against OpenType.
        /// </summary>
        internal ClosePositionBefore Describe(int mode) => new(0, Margin, mode, Units, default, default, Updated, default, Entry, default);
    }

    /// <summary>
    /// Data is a clone of the reply's "data" object. ServerTime is the response Date header, null
    /// when absent or when a positive Age header marks a cached reply. RequestedAt and ReceivedAt
    /// bracket the send.
    /// </summary>
    private sealed record Reply(JsonElement Data, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime, DateTimeOffset ReceivedAt);

    internal const string Name = "LBank";
    internal const string BaseAddress = "https://openapi.lbank.com";
    internal const string TickersPath = "/api/v3/market/tickers-full";
    private const string SymbolsPath = "/api/v3/market/symbols";
    private const string LinearBody = "{\"category\":\"linear\"}";
    /// <summary>
    /// One shared client that does not follow redirects, decodes compressed bodies and times out
    /// each request after 9 seconds; instances use it unless a transport is passed in.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(9) };
    /// <summary>
    /// Drops null properties so trade-history bodies omit symbol or orderId when that filter isn't
    /// given.
    /// </summary>
    private static readonly JsonSerializerOptions HistoryBodyOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Serializes clock calibration so concurrent signed calls don't refresh the offset at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _clockLock = new(1);
    /// <summary>
    /// Per symbol, written by ReadTradingSnapshotAsync in clear-only mode: the position mode, the
    /// order quantity rule, and the holdings keyed by true for long.
    /// </summary>
    private readonly Dictionary<string, (int Mode, QuantityRule Rule, Dictionary<bool, ClearHolding> Holdings)> _clearSnapshots = new();
    /// <summary>
    /// Holding each side was last confirmed against before a clear order went out, or as rebuilt by
    /// recovery; later batches on that side must keep the same mode, entry price and margin.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), (int Mode, ClearHolding Holding)> _clearTargets = new();
    /// <summary>
    /// Position mode per symbol, 0 or 3. It is removed at the start of each snapshot and set again
    /// only after the position and ticker checks pass, so MarketOrderBody refuses a symbol without
    /// a fresh mode.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _positionModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Stopwatch timestamp of the last accepted clear check; zero means none yet, so the first
    /// check doesn't wait.
    /// </summary>
    private long _lastClearRequest;
    /// <summary>
    /// Starts at the default value, far in the past, so the first signed call always calibrates.
    /// </summary>
    private DateTimeOffset _clockCheckedAt;
    /// <summary>
    /// Added to local UTC time to produce signed request timestamps.
    /// </summary>
    private TimeSpan _clockOffset;
    private string _key;
    private string _secret;
    private string _salt;
    private HttpClient? _transport;

    /// <summary>
    /// Parses a single-page position list for one symbol into its mode and non-zero holdings. An
    /// empty list throws, because no row supplies a mode. So does a cursor, a sumCount above the
    /// rows received, a second mode value, another symbol, a bad or repeated side, or two sides
    /// under mode 0. Rows with zero quantity are skipped for holdings but still count toward the
    /// mode.
    /// </summary>
    private static (int Mode, Dictionary<bool, ClearHolding> Holdings) ParseClearHoldings(
        JsonElement result, string symbol)
    {
        if (Text(result, "cursor").Length != 0 || Text(result, "nextCursor").Length != 0)
        {
            throw new InvalidDataException("LBank 持仓返回不完整。");
        }
        var rows = result.GetProperty("perpetualPositions").EnumerateArray().ToArray();
        var modes = rows.Select(row => Text(row, "positionMode")).Distinct().ToArray();
        if (modes.Length != 1 || modes[0] is not ("0" or "3") ||
            (Number(result, "sumCount") is { } count && count > rows.Length))
        {
            throw new InvalidDataException("LBank 无法确认持仓模式或数量。");
        }
        // Mode 3 allows both sides at once; mode 0 allows only one, checked below.
        var mode = modes[0] == "0" ? 0 : 3;
        var holdings = new Dictionary<bool, ClearHolding>();
        foreach (var row in rows)
        {
            if (ReadSymbol(row) != symbol || Text(row, "category") != "linear")
            {
                throw new InvalidDataException("LBank 返回了其他合约的持仓。");
            }
            var units = Amount(row, "qty");
            if (units == decimal.Zero) { continue; }
            var side = Text(row, "side");
            // These codes are the values RecoverClearAsync compares with the attempt's OpenType,
            // which must be 1 or 2.
            var margin = Text(row, "accountMode") switch
            {
                "CROSS" => 1,
                "ISOLATED" => 2,
                _ => 0
            };
            // Becomes CanClose. Example: isAvailable true with positionStatus "normal" gives true,
            // since the status match ignores case; a missing isAvailable gives false.
            var uncertain = row.TryGetProperty("isAvailable", out var available) &&
                available.ValueKind == JsonValueKind.True &&
                Text(row, "positionStatus")
                    .Equals("NORMAL", StringComparison.OrdinalIgnoreCase);
            // TryAdd doubles as the duplicate-side check. A missing entry price is stored as zero,
            // which RequireClearTarget later rejects.
            if (side is not ("LONG" or "SHORT") || units < decimal.Zero ||
                !holdings.TryAdd(side == "LONG", new(units, margin, Number(row, "entryPrice").GetValueOrDefault(),
                    PositiveMilliseconds(row, "updatedTime"), uncertain)) ||
                (mode == 0 && holdings.Count > 1))
            {
                throw new InvalidDataException("LBank 持仓方向或数量无效。");
            }
        }
        return (mode, holdings);
    }

    /// <summary>
    /// Unpaged single-symbol position read; ParseClearHoldings throws if the reply signals more
    /// pages.
    /// </summary>
    private async Task<(int Mode, Dictionary<bool, ClearHolding> Holdings)> ReadClearHoldingsAsync(
        string symbol, CancellationToken token) => ParseClearHoldings(await SignedAsync(
            HttpMethod.Get, "/api/v3/position/list", "category=linear&symbol=" + symbol, null, token), symbol);

    /// <summary>
    /// Answers only for a side whose snapshot holding is closable; otherwise it throws, so no close
    /// is described from missing data.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        AccountClearOnly &&
        _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
        snapshot.Holdings.GetValueOrDefault(isLong) is { CanClose: true } holding
            ? holding.Describe(snapshot.Mode)
            : throw new InvalidOperationException("LBank 尚未确认清仓目标。");

    /// <summary>
    /// Synchronous gate for a clear order, using only cached data. A clear order must be
    /// reduce-only, so a buy targets the short side and a sell the long side. The units must pass
    /// the snapshot's quantity rule and not exceed the held units. The holding must be closable,
    /// with a known margin mode and a positive entry price and update time. If a target was already
    /// recorded for that side, its mode, entry and margin must still match, so a batch can't drift
    /// onto a different position.
    /// </summary>
    private (int Mode, ClearHolding Holding) RequireClearTarget(
        string symbol, bool isBuy, bool reduceOnly, decimal units)
    {
        var isLong = !isBuy;
        if (!(reduceOnly &&
            _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
            snapshot.Rule.Accepts(units) &&
            snapshot.Holdings.GetValueOrDefault(isLong) is { CanClose: true, Margin: > 0, Entry: > decimal.Zero } target &&
            target.Updated is { } updated && updated > 0 && units <= target.Units &&
            (!_clearTargets.TryGetValue((symbol, isLong), out var retained) ||
                retained.Mode == snapshot.Mode && retained.Holding.Entry == target.Entry &&
                retained.Holding.Margin == target.Margin)))
        {
            throw new ClearOrderNotSubmittedException("LBank 目标仓位、保证金模式或数量无法匹配，本笔未发单。");
        }
        // Both snapshot and target are assigned here, because any failed condition above threw.
        return (snapshot.Mode, target);
    }

    /// <summary>
    /// Runs just before a clear order is sent. After the cached gate, it spaces consecutive checks
    /// at least 225 ms apart, re-reads the live holdings and requires them equal to the snapshot
    /// holding field by field, including the update time. Any read failure or cancellation becomes
    /// ClearOrderNotSubmittedException, so the caller knows nothing was sent. Only on success is
    /// the target recorded and the timer restarted.
    /// </summary>
    private async Task CheckClearTargetAsync(
        string symbol, bool isBuy, bool reduceOnly, decimal units, CancellationToken token)
    {
        var expected = RequireClearTarget(symbol, isBuy, reduceOnly, units);
        var interval = TimeSpan.FromMilliseconds(225);
        (int Mode, Dictionary<bool, ClearHolding> Holdings) current;
        try
        {
            if (_lastClearRequest != 0)
            {
                // Example: a last check 100 ms ago gives a 125 ms wait; one 300 ms ago gives a
                // negative value and no wait.
                var wait = interval - Stopwatch.GetElapsedTime(_lastClearRequest);
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                }
            }
            current = await ReadClearHoldingsAsync(symbol, token);
        }
        catch (Exception ex) when (ex is InvalidDataException or HttpRequestException
            or JsonException or InvalidOperationException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException("LBank 未能复查目标仓位，本笔未发单。" + ex.Message);
        }
        // GetValueOrDefault returns null when the side is gone, and null never equals the expected
        // holding.
        if (current.Mode != expected.Mode || current.Holdings.GetValueOrDefault(!isBuy) != expected.Holding)
        {
            throw new ClearOrderNotSubmittedException("LBank 目标仓位已变化，本笔未发单。");
        }
        _clearTargets[(symbol, !isBuy)] = expected;
        _lastClearRequest = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Looks up one order by exchange id when known, otherwise by client id, and returns its "item"
    /// object. If the item is absent, a default element comes back, which ParseFinalClear rejects
    /// through its empty orderId.
    /// </summary>
    private async Task<JsonElement> ReadClearOrderAsync(
        string symbol, string? orderId, string clientOrderId, CancellationToken token) => Field(await SignedAsync(
            HttpMethod.Post, "/api/v3/order/user/his/detail", "",
            JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["category"] = "linear",
                ["symbol"] = symbol,
                [orderId is null ? "orderLinkId" : "orderId"] = orderId ?? clientOrderId
            }), token), "item");

    private async Task<FinalCloseOrder?> ReadFinalClearAsync(
        string symbol, string? id, string clientId, bool isLong, int mode, decimal units,
        CancellationToken token) => ParseFinalClear(await ReadClearOrderAsync(
            symbol, id, clientId, token), symbol, id, clientId, isLong, mode, units);

    /// <summary>
    /// Accepts both the numeric and the named action codes for closing the given side.
    /// </summary>
    private static bool MatchesCloseAction(JsonElement row, bool isLong) => isLong
        ? Text(row, "action") is "3" or "CLOSE_LONG"
        : Text(row, "action") is "4" or "CLOSE_SHORT";

    /// <summary>
    /// Returns a result only when the row is exactly the expected reduce-only market close. That
    /// means matching ids, symbol and linear category, a closing action, the opposite side, no
    /// liquidation, a matching position index when one is given, order quantity equal to units, and
    /// 0 ≤ executed ≤ units. FILLED needs all units, PARTIALLYFILLEDCANCELED some, CANCELED fewer
    /// than all, and REJECTED/DEACTIVATED none. Any other status yields null.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClear(
        JsonElement row, string symbol, string? id, string clientId,
        bool isLong, int mode, decimal units)
    {
        // Same mapping MarketOrderBody uses: 0 in mode 0, otherwise 1 for the long side and 2 for
        // the short side.
        var positionIdx = mode == 0 ? 0 : isLong ? 1 : 2;
        var returnedId = Text(row, "orderId");
        var clientOrderId = Text(row, "orderLinkId");
        var orderType = Text(row, "businessOrderType");
        if (orderType.Length == 0) { orderType = Text(row, "orderType"); }
        // Accepts reduceOnly as a JSON true or as the text "1" or "true".
        var reduceOnly = Field(row, "reduceOnly").ValueKind == JsonValueKind.True ||
            Text(row, "reduceOnly") is "1" or "true";
        // The client id is compared only when the row carries one, and the exchange id only when
        // the caller knows it.
        if (returnedId.Length == 0 || (id is not null && returnedId != id) ||
            (clientOrderId.Length != 0 && clientOrderId != clientId) ||
            ReadSymbol(row) != symbol || Text(row, "category") != "linear" ||
            !MatchesCloseAction(row, isLong) ||
            Text(row, "side") != (isLong ? "SELL" : "BUY") ||
            !orderType.Equals("MARKET", StringComparison.OrdinalIgnoreCase) || !reduceOnly ||
            (row.TryGetProperty("isLiquid", out var liquid) &&
             liquid.ValueKind == JsonValueKind.True) ||
            (Number(row, "positionIdx") is { } orderMode && orderMode != positionIdx) ||
            Number(row, "orderQty") != units ||
            Number(row, "cumExecQty") is not { } filled || filled < 0 || filled > units)
        {
            return null;
        }
        return Text(row, "orderStatus") switch
        {
            "FILLED" when filled == units => new(filled, true, false),
            "PARTIALLYFILLEDCANCELED" when filled > 0 && filled < units => new(filled, true, false),
            "CANCELED" when filled < units => new(filled, true, false),
            "REJECTED" or "DEACTIVATED" when filled == 0 => new(0, false, false),
            _ => null
        };
    }

    /// <summary>
    /// Rebuilds a clear target after an interrupted submission so the remainder can be retried,
    /// returning null whenever something can't be matched. That covers the wrong venue or mode, a
    /// non-GUID client id, incomplete before-close data, or order units outside (0, held units]. On
    /// success it returns the exchange id and the units still held. It also records the live
    /// holding as the target, so the next clear order passes RequireClearTarget's retained-target
    /// check.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        ClosePositionBefore? original = null;
        if (!AccountClearOnly || attempt.Exchange != Name ||
            !Guid.TryParseExact(attempt.ClientOrderId, "D", out _) ||
            (original = attempt.PositionBeforeClose) is not
                { Mode: 0 or 3, OpenType: 1 or 2, PositionUpdatedAtMilliseconds: > 0L,
                  EntryPrice: > decimal.Zero } ||
            attempt.OrderUnits <= decimal.Zero || attempt.OrderUnits > original.Units)
        {
            return null;
        }
        // Rejects unsupported symbols before any request is made.
        RequireSymbol(attempt.Symbol);
        var order = await ReadClearOrderAsync(attempt.Symbol, attempt.ExchangeOrderId,
            attempt.ClientOrderId, token);
        var final = ParseFinalClear(order, attempt.Symbol, attempt.ExchangeOrderId,
            attempt.ClientOrderId, isLong, original.Mode, attempt.OrderUnits);
        // An order created before the position's recorded update time can't be the one placed
        // against this snapshot.
        if (final is null || PositiveMilliseconds(order, "createdTime") is not { } sent ||
            sent < original.PositionUpdatedAtMilliseconds)
        {
            return null;
        }
        var id = Text(order, "orderId");
        // Based on the units held before the close, not on the order size. Example: 10 held and an
        // order for 4 fully filled leaves 6, and the live position must then show exactly 6.
        var remaining = original.Units - final.FilledUnits;
        var (mode, holdings) = await ReadClearHoldingsAsync(attempt.Symbol, token);
        if (mode != original.Mode)
        {
            return null;
        }
        var current = holdings.GetValueOrDefault(isLong);
        if (remaining == decimal.Zero)
        {
            // A full close counts only when the side is gone from the live positions.
            return current == null ? (id, 0) : null;
        }
        if (!final.CanRetryRemainder || current is not { CanClose: true } ||
            current.Units != remaining || current.Margin != original.OpenType ||
            current.Entry != original.EntryPrice)
        {
            return null;
        }
        // With no fills, the position's update time must be unchanged; with fills, it must equal
        // the latest fill time.
        var rowsUpdated = original.PositionUpdatedAtMilliseconds;
        if (final.FilledUnits > decimal.Zero)
        {
            // Fills are read as closing fills on the opposite side, starting from the order's
            // creation time.
            var fills = await ReadFillsAsync(attempt.Symbol, id, isLong ? "SELL" : "BUY",
                isLong, true, DateTimeOffset.FromUnixTimeMilliseconds(sent), token);
            if (fills.Count == 0 || fills.Sum(fill => fill.Quantity) != final.FilledUnits)
            {
                return null;
            }
            // Example: fills at 1000 and 1500 ms require the live position's update time to be
            // 1500.
            rowsUpdated = fills.Max(fill => fill.Time.ToUnixTimeMilliseconds());
        }
        if (rowsUpdated != current.Updated)
        {
            return null;
        }
        _clearTargets[(attempt.Symbol, isLong)] = (mode, current);
        return (id, remaining);
    }

    /// <summary>
    /// Accepts digits only, with no sign, spaces or decimal point; zero, a negative value or any
    /// other text gives null.
    /// </summary>
    private static long? PositiveMilliseconds(JsonElement row, string key) =>
        long.TryParse(Text(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;

    /// <summary>
    /// The transport, when given, replaces the shared client for signed calls and the snapshot's
    /// market reads, but not for PublicAsync.
    /// </summary>
    public LBankTradingVenue(string key, string secret, string salt, HttpClient? transport = null)
    {
        _key = key;
        _secret = secret;
        _salt = salt;
        _transport = transport;
    }

    public string Exchange => Name;
    /// <summary>
    /// Client ids are GUIDs in "D" format, the form MarketOrderBody and RecoverClearAsync require.
    /// </summary>
    public string NewClientOrderId() => Guid.NewGuid().ToString("D");

    /// <summary>One exchange instant, base prices, and active pairs.</summary>
    internal static async Task<(JsonElement Base, IReadOnlySet<string> Pairs, DateTimeOffset? Server, TimeSpan Offset)>
        ReadMarketOverviewAsync(CancellationToken token)
    {
        // The ticker and symbol lists are fetched in parallel with the shared client and the same
        // linear-category body.
        var ticksTask = PublicAsync(TickersPath, LinearBody, token);
        var symbolsTask = PublicAsync(SymbolsPath, LinearBody, token);
        await Task.WhenAll(ticksTask, symbolsTask);
        var ticks = ticksTask.Result;
        var data = ticks.Data;
        if (Text(data, "category") != "linear" || Text(data, "type") != "PERPETUAL")
        {
            throw new InvalidDataException("LBank 行情未标识为线性永续。");
        }
        // Only contracts passing ActiveContract become pairs.
        var pairs = symbolsTask.Result.Data.GetProperty("list").EnumerateArray()
            .Where(ActiveContract).Select(row => Text(row, "symbol")).ToHashSet(StringComparer.Ordinal);
        // The server instant is reported as the local receive time, and only when the tickers
        // reply carried a usable Date header.
        return (
            data.GetProperty("list"),
            pairs,
            ticks.ServerTime is null ? null : ticks.ReceivedAt,
            MarketExchangeClock.Offset(ticks.ServerTime, ticks.RequestedAt, ticks.ReceivedAt));
    }

    /// <summary>
    /// Returns null when there is no USDT row or its equity isn't numeric; more than one USDT row
    /// makes SingleOrDefault throw.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var result = await SignedAsync(HttpMethod.Get, "/api/v3/account/wallet-balance",
            "category=linear&coins=USDT", null, token);
        return Number(result.GetProperty("currencyWalletList").EnumerateArray().SingleOrDefault(
            row => Text(row, "currency") == "USDT"), "equity");
    }

    /// <summary>
    /// Lists non-zero positions for one symbol, or for all supported pairs when symbol is null,
    /// walking pages of 100. Unsupported pairs, other categories and zero rows are skipped. A
    /// negative size, an unknown side or a second row for the same symbol and side throws. The
    /// margin label is null when the mode is neither cross nor isolated.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol, CancellationToken token)
    {
        if (symbol is not null) { RequireSymbol(symbol); }
        var query = "category=linear&limit=100" + (symbol is null ? "" : "&symbol=" + symbol);
        var rows = await ReadCursorRowsAsync("perpetualPositions",
            (cursor, _) => SignedAsync(HttpMethod.Get, "/api/v3/position/list",
                query + CursorQuery(cursor), null, token), token);
        var result = new Dictionary<(string, bool), VenueContractPosition>();
        foreach (var row in rows)
        {
            var contract = ReadSymbol(row);
            if (Text(row, "category") != "linear" ||
                !PerpetualPairConfiguration.Supports(new(Name, contract)) ||
                (symbol is not null && symbol != contract))
            {
                continue;
            }
            var units = Amount(row, "qty");
            if (units == decimal.Zero) { continue; }
            var side = Text(row, "side");
            if (units < decimal.Zero || side is not ("LONG" or "SHORT"))
            {
                throw new InvalidDataException("LBank 返回了无法识别的持仓。");
            }
            var isLong = side == "LONG";
            string? marginMode = Text(row, "accountMode") switch
            {
                "CROSS" => "全仓",
                "ISOLATED" => "逐仓",
                _ => null
            };
            var position = new VenueContractPosition(contract, new(isLong, units, "币",
                Number(row, "entryPrice"), Number(row, "positionUpl"), "USDT", marginMode));
            if (!result.TryAdd((contract, isLong), position))
            {
                throw new InvalidDataException("LBank 返回了重复的持仓方向。");
            }
        }
        return result.Values.ToArray();
    }
    /// <summary>
    /// Builds a per-symbol trading view from three parallel reads (contract, positions, and the fee
    /// rate unless clear-only), followed by a ticker read. Opening is allowed only if every row,
    /// zero-size ones included, carries reduceOnly false. Closing is allowed only if each non-zero
    /// row is available and NORMAL. In clear-only mode opening is always off, closing always
    /// reports on and batches are allowed, leaving the per-order checks to guard each close.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Dropped first, so a snapshot that throws leaves no mode and later order bodies for this
        // symbol are refused.
        _positionModes.TryRemove(symbol, out _);
        var query = "category=linear&symbol=" + symbol;
        var instrumentsTask = ReadAsync(_transport ?? Client, HttpMethod.Post, SymbolsPath, "",
            JsonSerializer.Serialize(new { category = "linear", symbol }), DateTimeOffset.UtcNow, null, null, token);
        var positionsTask = SignedAsync(HttpMethod.Get, "/api/v3/position/list", query, null, token);
        var feesTask = AccountClearOnly
            ? Task.FromResult(default(JsonElement))
            : SignedAsync(HttpMethod.Get, "/api/v3/account/fee-rate", query, null, token);
        await Task.WhenAll(instrumentsTask, positionsTask, feesTask);
        var contract = instrumentsTask.Result.Data.GetProperty("list").EnumerateArray().Single(
            row => Text(row, "symbol") == symbol);
        if (!ActiveContract(contract)) { throw new InvalidDataException("LBank 合约当前无法交易。"); }
        var rule = ReadQuantity(contract);
        // Clear-only mode skips the fee read and reports zero.
        var fee = AccountClearOnly ? 0 : Amount(feesTask.Result.GetProperty("list").EnumerateArray()
            .Single(row => Text(row, "symbol") == symbol && Text(row, "category") == "linear"), "takerFeeRate");
        // The taker rate must lie in [0, 1).
        if (fee < 0 || fee >= 1) { throw new InvalidDataException("LBank 返回的手续费率无效。"); }
        var positions = positionsTask.Result;
        if (Text(positions, "cursor").Length != 0)
        {
            throw new InvalidDataException("LBank 持仓返回不完整。");
        }
        var rows = positions.GetProperty("perpetualPositions").EnumerateArray().ToArray();
        var modes = rows.Select(row => Text(row, "positionMode")).Distinct(StringComparer.Ordinal).ToArray();
        if (modes.Length != 1 || modes[0] is not ("0" or "3"))
        {
            throw new InvalidDataException("LBank 未确认该品种的单向或双向持仓模式。");
        }
        var mode = modes[0] == "0" ? 0 : 3;
        var sizes = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var openingAllowed = true;
        var closingAllowed = true;
        foreach (var row in rows)
        {
            if (Text(row, "symbol") != symbol || Text(row, "category") != "linear")
            {
                throw new InvalidDataException("LBank 持仓与所选合约不符。");
            }
            var side = Text(row, "side");
            var units = Amount(row, "qty");
            // Updated before the zero-size skip, so flat rows must also permit opening.
            openingAllowed = openingAllowed && row.TryGetProperty("reduceOnly", out var reduceOnly) && reduceOnly.ValueKind == JsonValueKind.False;
            if (units == decimal.Zero) { continue; }
            if (units < decimal.Zero || side is not ("LONG" or "SHORT") || !sizes.TryAdd(side, units) || (mode == 0 && sizes.Count > 1))
            {
                throw new InvalidDataException("LBank 持仓的方向或数量无效。");
            }
            closingAllowed = closingAllowed &&
                row.TryGetProperty("isAvailable", out var available) &&
                available.ValueKind == JsonValueKind.True &&
                Text(row, "positionStatus")
                    .Equals("NORMAL", StringComparison.OrdinalIgnoreCase);
        }
        // Read only after the contract, fee and position checks have passed.
        var market = await ReadAsync(_transport ?? Client, HttpMethod.Post, "/api/v3/market/tickers", "",
            JsonSerializer.Serialize(new { category = "linear", symbols = new[] { symbol } }), DateTimeOffset.UtcNow, null, null, token);
        var ticker = market.Data.GetProperty("list").EnumerateArray().Single(row => Text(row, "symbol") == symbol);
        var bid = Amount(ticker, "bid1Price");
        var ask = Amount(ticker, "ask1Price");
        var mark = Amount(ticker, "markPrice");
        // Also requires a Date header on the ticker reply, which serves as the observed server
        // instant.
        if (bid <= 0 || ask < bid || mark <= 0 || market.ServerTime is not { } observed)
        {
            throw new InvalidDataException("LBank 盘口或标记价格无效。");
        }
        var observedAt = MarketObservation.LocalTime(
            UnixTime(Text(ticker, "ts")), observed, market.RequestedAt, null);
        // Recorded only after the quote checks pass.
        _positionModes[symbol] = mode;
        if (AccountClearOnly)
        {
            // Snapshot holdings are parsed from the same positions reply the returned sizes came
            // from.
            _clearSnapshots[symbol] = (mode, rule.OrderUnits,
                ParseClearHoldings(positions, symbol).Holdings);
        }
        return new(
            rule,
            new(bid, ask),
            observedAt,
            fee,
            sizes.GetValueOrDefault("LONG"),
            sizes.GetValueOrDefault("SHORT"),
            mark,
            !AccountClearOnly && openingAllowed,
            AccountClearOnly || closingAllowed)
        {
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Builds the quantity rule from the contract row: base coin, a constant one, precision with
    /// minimum and maximum order quantity, and a minimum order amount. A missing number throws from
    /// Amount, and an invalid rule throws here.
    /// </summary>
    internal static PerpetualQuantityRule ReadQuantity(JsonElement row)
    {
        var rule = new PerpetualQuantityRule(
            Text(row, "baseCoin"), decimal.One,
            new(Amount(row, "quantityPrecision"), Amount(row, "minOrderQty"), Amount(row, "maxOrderQty")),
            Amount(row, "minOrderAmount"));
        return rule.IsValid ? rule : throw new InvalidDataException("LBank 下单数量规则无效。");
    }

    /// <summary>
    /// Asks the exchange to pre-check the same body a real order would send, but with a throwaway
    /// client id so the real one stays unused. In clear-only mode it first applies the cached
    /// target gate, without the live re-read.
    /// </summary>
    public async Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits, CancellationToken token)
    {
        if (AccountClearOnly) { RequireClearTarget(symbol, isBuy, reduceOnly, orderUnits); }
        var body = MarketOrderBody(symbol, NewClientOrderId(), isBuy, reduceOnly, orderUnits);
        var result = await SignedAsync(HttpMethod.Post, "/api/v3/order/pre-check", "", body, token);
        if (Text(result, "orderId").Length == 0)
        {
            throw new InvalidDataException("LBank V3 未确认下单预检，请核对账户权限和委托参数。");
        }
    }

    /// <summary>
    /// Requires a GUID client id, positive units and a cached position mode. Example in mode 3: buy
    /// to open gives 1, sell to close gives 1, sell to open gives 2, buy to close gives 2.
    /// </summary>
    private string MarketOrderBody(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits)
    {
        RequireSymbol(symbol);
        if (!Guid.TryParseExact(clientOrderId, "D", out _) || orderUnits <= decimal.Zero ||
            !_positionModes.TryGetValue(symbol, out var mode))
        {
            throw new ArgumentException("LBank 委托参数无效或缺少持仓模式。");
        }
        // isBuy != reduceOnly is true exactly when the order concerns the long side.
        var position = mode == 0 ? 0 : isBuy != reduceOnly ? 1 : 2;
        return JsonSerializer.Serialize(new
        {
            category = "linear",
            symbol,
            side = isBuy ? "BUY" : "SELL",
            businessOrderType = "Market",
            orderQuantity = QuantityRule.Format(orderUnits),
            timeInForce = "IOC",
            positionIdx = position,
            orderLinkId = clientOrderId,
            reduceOnly
        });
    }

    /// <summary>
    /// Sends an IOC market order. In clear-only mode the live target check runs first and throws
    /// before anything is sent. The reply must echo the client id. The receipt carries deferred
    /// readers for this order's fills and, in clear-only mode, for its final close state.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        if (referencePrice <= decimal.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(referencePrice));
        }
        if (AccountClearOnly) { await CheckClearTargetAsync(symbol, isBuy, reduceOnly, orderUnits, token); }
        var body = MarketOrderBody(symbol, clientOrderId, isBuy, reduceOnly, orderUnits);
        var sent = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        JsonElement result;
        result = await SignedAsync(HttpMethod.Post, "/api/v3/order/create", "", body, token);
        var id = Text(result, "orderId");
        if (id.Length == 0 || Text(result, "orderLinkId") != clientOrderId)
        {
            throw new InvalidDataException("LBank 返回的委托编号与请求不对应，请核对订单。");
        }
        var isLong = isBuy != reduceOnly;
        // Clear-only mode takes the mode from the snapshot; otherwise the final-close reader is
        // absent and the zero is never read.
        var mode = AccountClearOnly ? _clearSnapshots[symbol].Mode : 0;
        // symbol[..^4] strips the trailing "USDT" to give the base coin, for example "BTCUSDT"
        // becomes "BTC".
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, symbol[..^4], "USDT", id, referencePrice, sent, timer.Elapsed,
            ct => ReadFillsAsync(symbol, id, isBuy ? "BUY" : "SELL", isLong, reduceOnly, sent, ct))
        {
            ReadFinalCloseOrder = AccountClearOnly
                ? ct => ReadFinalClearAsync(symbol, id, clientOrderId, isLong, mode, orderUnits, ct)
                : null
        };
    }
    /// <summary>
    /// Collects fills in [from, to] for one symbol, or for every symbol ReadHistorySymbolsAsync
    /// finds when symbol is null. Symbols are read one at a time, 125 ms apart, and cancellation
    /// stops the loop and returns what was collected. A trade id seen twice must be identical or
    /// the call throws. Results are sorted newest first.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (from > to) { return Array.Empty<TradeFill>(); }
        if (symbol is not null) { RequireSymbol(symbol); }
        string[] symbols = symbol is null
            ? await ReadHistorySymbolsAsync(from, to, token)
            : [symbol];
        var fills = new Dictionary<(string Symbol, string TradeId), TradeFill>();
        for (var index = 0; index < symbols.Length; index++)
        {
            if (token.IsCancellationRequested) { break; }
            if (index > 0)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(125), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
            }
            var contract = symbols[index];
            // retainOnCancellation keeps rows from pages already read if cancellation arrives
            // mid-walk.
            var rows = await ReadTradeRowsAsync(contract, null, from, to, token,
                retainOnCancellation: true);
            foreach (var row in rows)
            {
                if (ReadSymbol(row) != contract)
                {
                    throw new InvalidDataException("LBank 返回了其他合约的成交明细。");
                }
                var time = UnixTime(Text(row, "execTime"));
                // Rows outside the requested range are dropped even when returned.
                if (time < from || time > to) { continue; }
                // Maps numeric and named action codes to a long or short label; any other code
                // gets an unconfirmed label.
                var position = Text(row, "action") switch
                {
                    "OPEN_LONG" or "CLOSE_LONG" or "1" or "3" => "多仓",
                    "OPEN_SHORT" or "CLOSE_SHORT" or "2" or "4" => "空仓",
                    _ => "未确认"
                };
                var fill = CreateFill(row, contract, position,
                    Number(row, "cumClosedPnl"));
                var key = (contract, fill.TradeId);
                if (fills.TryGetValue(key, out var existing) && existing != fill)
                {
                    throw new InvalidDataException("LBank 返回了冲突的成交明细。");
                }
                fills[key] = fill;
            }
        }
        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Finds symbols worth querying for fills from three parallel reads: orders updated in the
    /// window (paged by index), all current open orders (paged by cursor) and all current
    /// positions. An order counts when it has executed quantity or amount, or one of the listed
    /// statuses. Only supported pairs remain, deduplicated and sorted ordinally.
    /// </summary>
    private async Task<string[]> ReadHistorySymbolsAsync(DateTimeOffset from, DateTimeOffset to,
        CancellationToken token)
    {
        var closedTask = ReadCursorRowsAsync("itemList", (cursor, page) =>
        {
            var body = JsonSerializer.Serialize(new
            {
                category = "linear",
                startTime = from.ToUnixTimeMilliseconds(),
                endTime = to.ToUnixTimeMilliseconds(),
                queryFilterType = "updateTime",
                pageSize = 100,
                pageIndex = page,
                cursor
            });
            return SignedAsync(HttpMethod.Post, "/api/v3/order/user/history", "", body, token);
        }, token, supportsPageIndex: true);
        var openTask = ReadCursorRowsAsync("orders", (cursor, _) => SignedAsync(
            HttpMethod.Get, "/api/v3/order/realtime", "category=linear&limit=100" + CursorQuery(cursor),
            null, token), token);
        var positionsTask = ReadPositionDisplaysAsync(null, token);
        await Task.WhenAll(closedTask, openTask, positionsTask);
        return closedTask.Result.Concat(openTask.Result)
            .Where(row => (Number(row, "cumExecQty") is > decimal.Zero and var filled ||
                    Number(row, "executedAmount") is > decimal.Zero and var amount) ||
                Text(row, "orderStatus") is "9" or "11" or "PARTIALLY_FILLED")
            .Select(ReadSymbol)
            .Concat(positionsTask.Result.Select(position => position.Symbol))
            .Where(contract => PerpetualPairConfiguration.Supports(new(Name, contract)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Trade-history query filtered by symbol, order id or both, with the null filter omitted
    /// through HistoryBodyOptions; pages of 100 are walked by index or cursor.
    /// </summary>
    private Task<List<JsonElement>> ReadTradeRowsAsync(
        string? symbol, string? orderId, DateTimeOffset from, DateTimeOffset to,
        CancellationToken token, bool retainOnCancellation = false) => ReadCursorRowsAsync(
        "list", (cursor, page) =>
        {
            var body = JsonSerializer.Serialize(new
            {
                category = "linear",
                symbol,
                orderId,
                startTime = from.ToUnixTimeMilliseconds(),
                endTime = to.ToUnixTimeMilliseconds(),
                pageIndex = page,
                pageSize = 100,
                cursor
            }, HistoryBodyOptions);
            return SignedAsync(HttpMethod.Post, "/api/v3/order/user/trade-history", "", body, token);
        }, token, supportsPageIndex: true, retainOnCancellation);

    /// <summary>
    /// Collects the array named by field across pages. Each request gets the current cursor and a
    /// 1-based page number, and requests after the first wait 125 ms. Walking stops when no cursor
    /// comes back and sumCount, if present, isn't above the rows collected. It throws on a non-zero
    /// resultCode, an empty page that still promises more, a repeated cursor, a repeated page (same
    /// first and last row), or a missing cursor when page indexes aren't supported. Example:
    /// sumCount 250 with pages of 100, 100 and 50 stops after the third page.
    /// </summary>
    private static async Task<List<JsonElement>> ReadCursorRowsAsync(
        string field, Func<string, int, Task<JsonElement>> request, CancellationToken token,
        bool supportsPageIndex = false, bool retainOnCancellation = false)
    {
        var rows = new List<JsonElement>();
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var pages = new HashSet<(string First, string Last)>();
        var cursor = "";
        var page = 1;
        while (true)
        {
            JsonElement result;
            try
            {
                if (page > 1)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(125), token);
                }
                result = await request(cursor, page);
            }
            catch (OperationCanceledException) when (
                retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            var code = Text(result, "resultCode");
            if (code.Length > 0 && code != "0")
            {
                throw new InvalidDataException("LBank 查询返回错误码 " + code + "。");
            }
            var pageRows = result.GetProperty(field);
            var count = pageRows.GetArrayLength();
            if (count > 0 &&
                !pages.Add((pageRows[0].GetRawText(), pageRows[count - 1].GetRawText())))
            {
                throw new InvalidDataException("LBank 重复返回同一页查询结果。");
            }
            rows.AddRange(pageRows.EnumerateArray());
            cursor = Text(result, "nextCursor");
            if (cursor.Length == 0) { cursor = Text(result, "cursor"); }
            if (cursor.Length == 0 &&
                !(Number(result, "sumCount") is { } total && total > rows.Count))
            {
                return rows;
            }
            if (count == 0 || (cursor.Length == 0 ? !supportsPageIndex : !cursors.Add(cursor)))
            {
                throw new InvalidDataException("LBank 分页查询未完整返回。");
            }
            page++;
        }
        // Reached only through a retained cancellation, returning the rows read so far.
        return rows;
    }

    /// <summary>
    /// The cursor is URL-escaped because it becomes part of the query string, which is also signed.
    /// </summary>
    private static string CursorQuery(string cursor) => cursor.Length == 0
        ? "" : "&cursor=" + Uri.EscapeDataString(cursor);

    /// <summary>
    /// "BTC-USDT" becomes "BTCUSDT"; other forms pass through unchanged.
    /// </summary>
    private static string ReadSymbol(JsonElement row)
    {
        var exchange = Text(row, "symbol");
        return exchange.EndsWith("-USDT", StringComparison.Ordinal)
            ? exchange[..^5] + "USDT" : exchange;
    }

    /// <summary>
    /// Validates and builds one fill, throwing on missing ids, an unknown side or a non-positive
    /// price or quantity. The base coin is the symbol minus its last four characters, and the fee
    /// is stored negated.
    /// </summary>
    private TradeFill CreateFill(JsonElement row, string symbol,
        string position, decimal? pnl)
    {
        var tradeId = Text(row, "execId");
        var exchangeOrderId = Text(row, "orderId");
        var side = Text(row, "side");
        var price = Amount(row, "execPrice");
        var quantity = Amount(row, "execQty");
        if (tradeId.Length == 0 || exchangeOrderId.Length == 0 ||
            side is not ("BUY" or "SELL") || price <= decimal.Zero || quantity <= decimal.Zero)
        {
            throw new InvalidDataException("LBank 返回了无法识别的成交明细。");
        }
        var time = UnixTime(Text(row, "execTime"));
        return new(
            time, Exchange, symbol,
            side == "BUY" ? "买" : "卖", position, price, quantity, symbol[..^4],
            -Number(row, "execFee"),
            Text(row, "settleCoin").ToUpperInvariant(), pnl,
            exchangeOrderId, tradeId);
    }

    /// <summary>
    /// Reads all fills of one order, by order id only, from two seconds before it was sent until
    /// one second after now. Each fill must match the expected symbol, order and side, and in
    /// clear-only mode must also close the given side. Closed PnL is taken only for closing orders
    /// and is zero otherwise. Duplicate trade ids must agree.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string id, string side, bool isLong, bool closing,
        DateTimeOffset sent, CancellationToken token)
    {
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var rows = await ReadTradeRowsAsync(null, id, sent.AddSeconds(-2),
            DateTimeOffset.UtcNow.AddSeconds(1), token);
        foreach (var row in rows)
        {
            if (ReadSymbol(row) != symbol || Text(row, "orderId") != id || Text(row, "side") != side)
            {
                throw new InvalidDataException("LBank 分笔成交与委托不符。");
            }
            if (AccountClearOnly && !MatchesCloseAction(row, isLong))
            {
                throw new InvalidDataException("LBank 分笔成交未确认是目标方向的平仓。");
            }
            var fill = CreateFill(row, symbol, isLong ? "多仓" : "空仓",
                closing ? Number(row, "cumClosedPnl") : 0);
            if (fills.TryGetValue(fill.TradeId, out var existing) && existing != fill)
            {
                throw new InvalidDataException("LBank 返回了冲突的成交明细。");
            }
            fills[fill.TradeId] = fill;
        }
        return fills.Values.ToArray();
    }

    /// <summary>
    /// Unsigned call through the shared client, always a POST with a JSON body.
    /// </summary>
    private static Task<Reply> PublicAsync(string route, string json, CancellationToken token) =>
        ReadAsync(Client, HttpMethod.Post, route, "", json, DateTimeOffset.UtcNow, null, null, token);

    /// <summary>
    /// Refreshes the clock offset when the last calibration is more than 40 s away in either
    /// direction. Calibration needs a round trip of at most 2 s, a Date header within 2 s of the
    /// body's serverTime, and a serverTime within one minute of local time; otherwise it throws and
    /// nothing is sent. The signed request then goes out after the lock is released, timestamped
    /// with local time plus the offset and signed with the secret followed by the salt.
    /// </summary>
    private async Task<JsonElement> SignedAsync(
        HttpMethod method, string route, string query, string? body, CancellationToken token)
    {
        await _clockLock.WaitAsync(token);
        try
        {
            if ((DateTimeOffset.UtcNow - _clockCheckedAt).Duration() > TimeSpan.FromSeconds(40))
            {
                var time = await ReadAsync(_transport ?? Client, HttpMethod.Post, "/api/v3/market/time", "",
                    "{}", DateTimeOffset.UtcNow, null, null, token);
                var end = DateTimeOffset.UtcNow;
                var serverTime = UnixTime(Text(time.Data, "serverTime"));
                var roundTrip = end - time.RequestedAt;
                // Assumes the server stamped its time halfway through the round trip. Example:
                // request at 0 ms, reply at 400 ms and serverTime 1200 ms give a local midpoint of
                // 200 ms and an offset of +1000 ms.
                var localTime = time.RequestedAt + roundTrip / 2;
                var calibrated = roundTrip >= TimeSpan.Zero &&
                    roundTrip <= TimeSpan.FromSeconds(2) &&
                    time.ServerTime is { } clockReported &&
                    (serverTime - clockReported).Duration() <= TimeSpan.FromSeconds(2) &&
                    (serverTime - end).Duration() <= TimeSpan.FromMinutes(1);
                if (!calibrated) { throw new InvalidDataException("LBank 服务器时间无法可靠同步。"); }
                _clockOffset = serverTime - localTime;
                // Stored only after success, so a failed calibration is retried on the next call.
                _clockCheckedAt = end;
            }
        }
        finally { _clockLock.Release(); }
        var result = await ReadAsync(_transport ?? Client, method, route, query, body,
            DateTimeOffset.UtcNow + _clockOffset, _key, _secret + _salt, token);
        return result.Data;
    }

    /// <summary>
    /// Sends one request and unwraps the common envelope. A non-success HTTP status throws, and the
    /// body's code must be "200" with an object "data", otherwise InvalidDataException. Signed
    /// requests add the key, a random nonce and an HMAC-SHA256 over method, route, query, body
    /// hash, timestamp and nonce joined by newlines.
    /// </summary>
    private static async Task<Reply> ReadAsync(
        HttpClient client, HttpMethod method, string route, string query, string? body,
        DateTimeOffset clock, string? apiKey, string? signingKey, CancellationToken token)
    {
        // Nanoseconds since the Unix epoch: a tick is 100 ns, hence times 100. Example: 1 ms after
        // the epoch is 10,000 ticks, giving "1000000".
        var timestamp = ((clock.UtcTicks - DateTime.UnixEpoch.Ticks) * 100L)
            .ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(method, BaseAddress + route + (query.Length == 0 ? "" : "?" + query));
        // Signed requests also ask for no-store.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = apiKey is not null };
        request.Headers.Add("ex-timestamp", timestamp);
        if (body is not null) { request.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
        if (apiKey is not null)
        {
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // Lowercase hex SHA-256 of the exact UTF-8 body bytes sent, or empty for requests
            // without a body.
            var bodyHash = body is null ? ""
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
            var payload = string.Join('\n',
                method.Method, route, query, bodyHash, timestamp, nonce);
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingKey!), Encoding.UTF8.GetBytes(payload));
            request.Headers.Add("ex-api-key", apiKey);
            request.Headers.Add("ex-client-type", "API");
            request.Headers.Add("ex-nonce", nonce);
            request.Headers.Add("ex-signature", Convert.ToHexString(signature).ToLowerInvariant());
        }
        var requested = DateTimeOffset.UtcNow;
        using var response = await client.SendAsync(request, token);
        var received = DateTimeOffset.UtcNow;
        response.EnsureSuccessStatusCode();
        var payloadBytes = await response.Content.ReadAsByteArrayAsync(token);
        // A positive Age marks a cached reply, so its Date isn't treated as server time.
        var sourceAge = response.Headers.Age > TimeSpan.Zero ? null : response.Headers.Date;
        using var document = JsonDocument.Parse(payloadBytes);
        var code = Text(document.RootElement, "code");
        if (code != "200" || Field(document.RootElement, "data") is not { ValueKind: JsonValueKind.Object } data)
        {
            throw new InvalidDataException(code.All(char.IsAsciiDigit) && code.Length > 0
                ? "LBank V3 接口返回错误码 " + code + "。请核对 V3 密钥和账户权限。"
                : "LBank V3 响应无效。");
        }
        // Cloned because the document is disposed on return.
        return new(data.Clone(), requested, sourceAge, received);
    }

    /// <summary>
    /// A contract is active only when it is linear, USDT-quoted, named base coin plus "USDT",
    /// supported by configuration, online and in state "1".
    /// </summary>
    private static bool ActiveContract(JsonElement row)
    {
        var symbol = Text(row, "symbol");
        var baseCoin = Text(row, "baseCoin");
        return Text(row, "category") == "linear" && Text(row, "quoteCoin") == "USDT" &&
            symbol == baseCoin + "USDT" && PerpetualPairConfiguration.Supports(new(Name, symbol)) &&
            Text(row, "status") == "online" && Text(row, "state") == "1";
    }

    private static void RequireSymbol(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new(Name, symbol))) { throw new ArgumentException("LBank USDT 永续合约代码无效。", nameof(symbol)); }
    }
    /// <summary>
    /// Throws on empty or non-numeric text, so callers use it only where a timestamp is required.
    /// </summary>
    private static DateTimeOffset UnixTime(string value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(value, CultureInfo.InvariantCulture));
    /// <summary>
    /// Returns a default element for non-object rows or missing fields, which lets lookups chain
    /// without null checks.
    /// </summary>
    private static JsonElement Field(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value : default;
    /// <summary>
    /// Only strings and numbers yield text; a number keeps its raw JSON form, so 0.10 stays "0.10".
    /// </summary>
    private static string Text(JsonElement row, string field)
    {
        var value = Field(row, field);
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
    }
    /// <summary>
    /// Accepts a decimal point and exponent in the invariant culture; missing or unparsable text
    /// gives null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    /// <summary>
    /// For required numbers: a missing or unparsable field throws, naming the field.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) is { } value ? value : throw new InvalidDataException("LBank 响应缺少数值字段 " + field + "。");
}

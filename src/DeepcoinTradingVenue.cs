/*
 * Adapts one exchange's USDT linear perpetual swaps to the trading-venue interfaces over its REST
 * API. Requests are signed with HMAC-SHA256, and quantities are counted in contracts. In normal
 * mode it trades cross-margin merged positions with market orders. In account-clear mode,
 * ReadTradingSnapshotAsync must run first for a symbol: it stores a snapshot of the holding chosen
 * by ClosePositionId. SubmitMarketAsync then re-checks that holding before sending a reduce-only
 * close, and RecoverClearAsync later checks an earlier close against the order record, the
 * remaining position and its fills. Every signed call gets its timestamp from a shared,
 * lock-guarded server-clock offset and is sent exactly once by ReadAsync.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// 深币官方 V2 永续合约；只使用 USDT 线性合约，订单以张和报价币计量。
/// </summary>
internal sealed class DeepcoinTradingVenue : IPositionScopedAccountCloseVenue, IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// 账户清理时绑定的目标持仓快照。
    /// </summary>
    private sealed record ClearHolding(
        long Id,
        decimal Units,
        bool IsLong,
        string Margin,
        string Mode,
        long? Created,
        long? Updated,
        decimal? Entry)
    {
        /// <summary>
        /// Maps the margin and merge strings to the PositionIdClose constants; "cross" and "merge"
        /// pick their own constants and any other value falls to isolated or split. Fields the
        /// snapshot does not hold are passed as null.
        /// </summary>
        internal ClosePositionBefore Describe() => new(
            Id,
            Margin == "cross" ? PositionIdClose.CrossOpenType :
                PositionIdClose.IsolatedOpenType,
            Mode == "merge" ? PositionIdClose.MergeMode :
                PositionIdClose.SplitMode,
            Units,
            Created,
            null,
            Updated,
            null,
            Entry,
            null);
    }

    /// <summary>
    /// Holds one entry per symbol, written by ReadTradingSnapshotAsync in clear mode and read by
    /// DescribeClosePosition and SubmitClearAsync. A later snapshot for the same symbol replaces
    /// the earlier one, and the stored holding may be null when the selected position was not
    /// found.
    /// </summary>
    private readonly Dictionary<string, (QuantityRule Rule, ClearHolding Holding)>
        _clearSnapshots = [];

    private string key;
    private string secret;
    private string passphrase;
    private HttpClient? transport;
    internal const string Name = "Deepcoin", BaseAddress = "https://api.deepcoin.com", MarketPath = "/deepcoin/market", Suffix = "-USDT-SWAP";
    private const string OrderPath = "/deepcoin/trade/order", SwapQuery = "instType=SWAP";
    /// <summary>
    /// Shared client, used whenever no transport was passed to the constructor. Redirects are off,
    /// responses are decompressed, and each request times out after 9 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(9) };
    /// <summary>
    /// Serialises clock resyncs and timestamp generation. _clockCheckedAt starts at its default
    /// value, so the first TimestampAsync call always syncs.
    /// </summary>
    private readonly SemaphoreSlim _clockLock = new(1);
    private DateTimeOffset _clockCheckedAt;
    private TimeSpan _clockOffset;

    public bool AccountClearOnly { get; init; }
    /// <summary>
    /// Selects the position that a clear targets; ReadClearHolding throws when this is null.
    /// </summary>
    public long? ClosePositionId { get; init; }

    /// <summary>
    /// Parses raw position rows into the holding whose id is positionId. Every row must belong to
    /// the symbol, SWAP and USDT, or the whole read fails rather than skipping the row. Zero-size
    /// rows are ignored. Nonzero rows need a numeric id, a non-negative size and known side, margin
    /// and merge values. The result is null when no row carries the id.
    /// </summary>
    private static ClearHolding ReadClearHolding(
        JsonElement rows,
        string symbol,
        long? positionId)
    {
        if (positionId is not { } selected)
            throw new InvalidDataException("Deepcoin 缺少待清仓的持仓编号。");
        var holdings = new List<ClearHolding>();
        foreach (var row in rows.EnumerateArray())
        {
            // Unlike ReadPositionDisplaysAsync, any row outside this scope aborts the read, so a
            // mismatched reply cannot be mistaken for the target.
            if (Text(row, "instId") != symbol || Text(row, "instType") != "SWAP" ||
                Text(row, "ccy") != "USDT")
                throw new InvalidDataException("Deepcoin 返回的持仓与 USDT 永续清仓范围不符。");
            var quantity = Amount(row, "pos");
            // Flat rows are dropped before the id check, so a zero row without a usable posId does
            // not fail the read.
            if (quantity == decimal.Zero) continue;
            if (PositionIdClose.ParseId(Text(row, "posId")) is not { } id ||
                quantity < decimal.Zero)
                throw new InvalidDataException("Deepcoin 未返回可核对的持仓编号或数量。");
            var side = Text(row, "posSide");
            var margin = Text(row, "mgnMode");
            var mode = Text(row, "mrgPosition");
            if ((side is not ("long" or "short") ||
                 margin is not ("cross" or "isolated") ||
                 mode is not ("merge" or "split")))
                throw new InvalidDataException("Deepcoin 未返回可核对的持仓方向或模式。");
            // Creation time, update time and average price are kept so that record equality in
            // SubmitClearAsync and RecoverClearAsync also notices a position that changed without
            // changing size.
            holdings.Add(new ClearHolding(
                id,
                quantity,
                side == "long",
                margin,
                mode,
                PositionIdClose.ParseId(Text(row, "cTime")),
                PositionIdClose.ParseId(Text(row, "uTime")),
                Number(row, "avgPx")));
        }
        // Throws InvalidOperationException if two rows share the id, and yields null when the
        // position is gone, for example after a full close.
        var target = holdings.SingleOrDefault(holding => holding.Id == selected);
        // A merged target must be the only merged holding with its side and margin; a second one
        // makes the target ambiguous and is rejected.
        if (target?.Mode == "merge" &&
            holdings.Any(row => row.Id != selected &&
                                row.Mode == "merge" &&
                                row.IsLong == target.IsLong &&
                                row.Margin == target.Margin))
            throw new InvalidDataException("Deepcoin 返回了同方向、同保证金模式的多个合并持仓。");
        // The value can still be null despite the operator; RecoverClearAsync tests for null to
        // detect a fully closed position.
        return target!;
    }

    /// <summary>
    /// Works only in clear mode, after a snapshot exists for the symbol, and only for the side of
    /// the stored holding; otherwise it throws.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly ||
            !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            snapshot.Holding is not { } holding ||
            holding.IsLong != isLong)
            throw new InvalidOperationException("Deepcoin 尚未确认清仓目标。");
        return holding.Describe();
    }

    /// <summary>
    /// Sends a reduce-only market close for the snapshotted holding after re-reading the position.
    /// Each failure before the request goes out throws ClearOrderNotSubmittedException, so callers
    /// know nothing reached the exchange.
    /// </summary>
    private async Task<OrderReceipt> SubmitClearAsync(
        string symbol,
        string clientId,
        bool isBuy,
        bool reduceOnly,
        decimal units,
        decimal referencePrice,
        CancellationToken token)
    {
        // Buying closes a short, so a holding whose IsLong equals isBuy is the wrong side. The
        // size must pass the snapshot's rule and must not exceed the holding, for example 3 of 5
        // contracts.
        if (!reduceOnly ||
            !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            !snapshot.Rule.Accepts(units) ||
            snapshot.Holding is not { } holding ||
            holding.IsLong == isBuy ||
            holding.Id != ClosePositionId ||
            units > holding.Units)
            throw new ClearOrderNotSubmittedException("Deepcoin 清仓目标或数量无法匹配，本笔未发单。");
        ClearHolding? current;
        // Read, parse and duplicate-id failures, including InvalidOperationException from
        // SingleOrDefault and cancellation, are folded into the not-submitted exception with the
        // original message appended.
        try
        {
            current = ReadClearHolding(
                await ReadPositionRowsAsync(symbol, token),
                symbol,
                holding.Id);
        }
        catch (Exception error) when (
            error is InvalidDataException or HttpRequestException or
                JsonException or InvalidOperationException or OperationCanceledException)
        {
            throw new ClearOrderNotSubmittedException(
                "Deepcoin 未能复查目标持仓，本笔未发单。" + error.Message);
        }
        // Value equality across every field, so a changed size, side, mode, update time or entry
        // price since the snapshot stops the order; a vanished position (null) stops it too.
        if (current != holding)
            throw new ClearOrderNotSubmittedException(
                "Deepcoin 目标持仓已变化，本笔未发单。");
        var side = isBuy ? "buy" : "sell";
        // The position side is the one being closed: a buy closes the short, a sell closes the
        // long.
        var positionSide = isBuy ? "short" : "long";
        var payload = new Dictionary<string, object>
        {
            ["instId"] = symbol,
            ["tdMode"] = holding.Margin,
            ["clOrdId"] = clientId,
            ["side"] = side,
            ["posSide"] = positionSide,
            ["mrgPosition"] = holding.Mode,
            ["ordType"] = "market",
            ["sz"] = QuantityRule.Format(units),
            ["reduceOnly"] = true
        };
        // The currency field is sent only for cross margin.
        if (holding.Margin == "cross")
            payload["ccy"] = "USDT";
        // Split positions are closed by id; merged positions are identified by side and margin
        // mode alone.
        if (holding.Mode == "split")
            payload["closePosId"] = holding.Id.ToString(CultureInfo.InvariantCulture);
        // The body is serialised once, and ReadAsync signs exactly this string, so it must not be
        // rebuilt afterwards.
        var body = JsonSerializer.Serialize(payload);
        // The timestamp is taken before sent and the timer start, so a clock resync on this path
        // is not counted in the elapsed time.
        var timestamp = await TimestampAsync(token);
        var sent = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var reply = await ReadAsync(HttpMethod.Post, OrderPath, body, timestamp, token);
        // data may be an array or an object. An empty array gives a default element that fails
        // ValidId; more than one element throws.
        var row = reply.Data.ValueKind == JsonValueKind.Array
            ? reply.Data.EnumerateArray().SingleOrDefault() : reply.Data;
        var id = Text(row, "ordId");
        // The echoed client id is compared only when the reply includes one.
        if (!ValidId(id) || Text(row, "sCode") != "0" ||
            (Text(row, "clOrdId") is { Length: > 0 } returned && returned != clientId))
            throw new InvalidDataException("Deepcoin 未确认对应清仓委托。");
        // The fill reader runs with closing set to true, so its fills carry no opening
        // realized-PnL value.
        return new OrderReceipt(
            Exchange,
            symbol,
            isBuy,
            true,
            units,
            "张",
            "USDT",
            id,
            referencePrice,
            sent,
            timer.Elapsed,
            ct => ReadFillsAsync(symbol, id, side, positionSide, true, ct))
        {
            ReadFinalCloseOrder = async ct =>
            {
                // Looks the order up by exchange id; the result is null until the order is
                // terminal and every field matches this close.
                var order = await ReadClearOrderAsync(symbol, id, clientId, ct);
                return ParseFinalClear(
                    order,
                    symbol,
                    id,
                    clientId,
                    isLong: !isBuy,
                    units,
                    holding.Id,
                    holding.Margin,
                    holding.Mode);
            },
            ReadOrderRealizedPnl = async (filled, ct) =>
            {
                // PnL is returned only when the final order parses and its filled size equals the
                // size the caller passes in; otherwise null.
                var order = await ReadClearOrderAsync(symbol, id, clientId, ct);
                return ParseFinalClear(
                        order,
                        symbol,
                        id,
                        clientId,
                        isLong: !isBuy,
                        units,
                        holding.Id,
                        holding.Margin,
                        holding.Mode) is { FilledUnits: var finalFilled }
                    && finalFilled == filled
                    ? Number(order, "pnl") : null;
            }
        };
    }

    /// <summary>
    /// Queries by exchange order id when known and by client id otherwise. An empty result yields a
    /// default element, which ParseFinalClear rejects, and more than one row throws.
    /// </summary>
    private async Task<JsonElement> ReadClearOrderAsync(
        string symbol,
        string? id,
        string clientId,
        CancellationToken token)
    {
        var order = id is null
            ? "clOrdId=" + Uri.EscapeDataString(clientId)
            : "ordId=" + Uri.EscapeDataString(id);
        var rows = await SignedGetAsync(
            $"{OrderPath}?instId={symbol}&{order}", token);
        return rows.EnumerateArray().SingleOrDefault();
    }

    /// <summary>
    /// Returns null unless the order echoes this exact close: id, client id, symbol, SWAP, margin
    /// mode, a sell for a long or a buy for a short, and a market type.
    /// </summary>
    private static FinalCloseOrder? ParseFinalClear(
        JsonElement row,
        string symbol,
        string? id,
        string clientId,
        bool isLong,
        decimal units,
        long positionId,
        string margin,
        string mode)
    {
        var orderId = Text(row, "ordId");
        if (!ValidId(orderId) || id is not null && id != orderId ||
            Text(row, "clOrdId") != clientId ||
            Text(row, "instId") != symbol ||
            Text(row, "instType") != "SWAP" ||
            Text(row, "tdMode") != margin ||
            Text(row, "mrgPosition") is { Length: > 0 } returnedMode &&
                returnedMode != mode ||
            Text(row, "closePosId") is { Length: > 0 } returnedPos &&
                PositionIdClose.ParseId(returnedPos) != positionId ||
            Text(row, "side") != (isLong ? "sell" : "buy") ||
            Text(row, "posSide") != (isLong ? "long" : "short") ||
            Text(row, "ordType") != "market" ||
            Field(row, "reduceOnly").ValueKind == JsonValueKind.False ||
            Text(row, "reduceOnly") is "false" or "0" ||
            Number(row, "sz") is not { } requested || requested != units ||
            Number(row, "accFillSz") is not { } filled ||
            filled < decimal.Zero || filled > units)
            return null;
        // Accepts a filled order only when it is fully filled, and a canceled one only when it is
        // short of units, zero included. For example, size 5, filled 3 and canceled gives
        // FinalCloseOrder(3, true, false). Live or other states give null.
        return (Text(row, "state"), filled) switch
        {
            ("filled", _) when filled == units => new(filled, true, false),
            ("canceled", _) when filled < units => new(filled, true, false),
            _ => null
        };
    }

    /// <summary>按委托号核对清仓委托的最终成交，并与交易所剩余持仓对账。</summary>
    public async Task<(string OrderId, decimal RemainingUnits)?>
        RecoverClearAsync(
            PerpetualOrderAttempt attempt,
            bool isLong,
            CancellationToken token)
    {
        // A null result means the attempt cannot be recovered. That covers clear mode being off,
        // another exchange, a client id outside 1–20 ASCII letters or digits, a missing or
        // malformed before-close snapshot, a different selected position, or a size that is zero,
        // negative or larger than the original position.
        if (!AccountClearOnly || attempt.Exchange != Name ||
            attempt.ClientOrderId.Length is < 1 or > 20 ||
            !attempt.ClientOrderId.All(char.IsAsciiLetterOrDigit) ||
            attempt.PositionBeforeClose is not { } original ||
            original.Id <= 0 ||
            original.OpenType is not (
                PositionIdClose.CrossOpenType or
                PositionIdClose.IsolatedOpenType) ||
            original.Mode is not (
                PositionIdClose.SplitMode or
                PositionIdClose.MergeMode) ||
            (ClosePositionId is { } selected && selected != original.Id) ||
            attempt.OrderUnits <= decimal.Zero ||
            attempt.OrderUnits > original.Units)
            return null;
        // Unlike the checks above, an unsupported symbol throws ArgumentException instead of
        // returning null.
        RequireSymbol(attempt.Symbol);
        // Reverses the mapping in ClearHolding.Describe, so the order can be compared with the
        // margin and merge strings it was sent with.
        var margin = original.OpenType ==
            PositionIdClose.CrossOpenType ? "cross" : "isolated";
        var mode = original.Mode == PositionIdClose.MergeMode
            ? "merge" : "split";
        // ExchangeOrderId may be null when the submit reply was lost; the lookup then falls back
        // to the client id.
        var order = await ReadClearOrderAsync(attempt.Symbol,
            attempt.ExchangeOrderId, attempt.ClientOrderId, token);
        var final = ParseFinalClear(order, attempt.Symbol,
            attempt.ExchangeOrderId, attempt.ClientOrderId, isLong,
            attempt.OrderUnits, original.Id, margin, mode);
        if (final is null) return null;
        var id = Text(order, "ordId");
        // Example: an original position of 10 and a final fill of 4 leave 6 expected on the
        // exchange.
        var remaining = original.Units - final.FilledUnits;
        var current = ReadClearHolding(
            await ReadPositionRowsAsync(attempt.Symbol, token),
            attempt.Symbol,
            original.Id);
        // A full fill counts as recovered only if the position no longer exists.
        if (remaining == decimal.Zero) return current is null ? (id, 0m) : null;
        // For a partial result the position must still exist on the same side with exactly the
        // remaining size, and the original must carry both timestamps. The current description is
        // compared with size and update time taken from the original, so the id, modes, creation
        // time and entry price must all be unchanged.
        if (current is null || current.IsLong != isLong ||
            current.Units != remaining ||
            original.OpenedAtMilliseconds is not > 0 ||
            original.PositionUpdatedAtMilliseconds is not > 0 ||
            current.Describe() with
            {
                Units = original.Units,
                PositionUpdatedAtMilliseconds =
                    original.PositionUpdatedAtMilliseconds
            } != original)
            return null;
        // With nothing filled, the position's update time must equal the original, showing that no
        // other trade touched it.
        if (final.FilledUnits == decimal.Zero)
            return current.Updated ==
                original.PositionUpdatedAtMilliseconds ? (id!, remaining) : null;
        // With a partial fill, the order's fills must sum to the filled size. The position's
        // update time must not precede the original and must equal the latest fill time in
        // milliseconds.
        var fills = await ReadFillsAsync(attempt.Symbol, id, isLong ? "sell" : "buy",
            isLong ? "long" : "short", true, token);
        if (fills.Count <= 0 ||
            fills.Sum(fill => fill.Quantity) != final.FilledUnits ||
            current.Updated is not { } holdingUpdated ||
            holdingUpdated < original.PositionUpdatedAtMilliseconds ||
            holdingUpdated != fills.Max(fill =>
                fill.Time.ToUnixTimeMilliseconds())) return null;
        return (id!, remaining);
    }

    /// <summary>
    /// transport may be null, in which case the shared static client is used.
    /// </summary>
    public DeepcoinTradingVenue(string key, string secret, string passphrase, HttpClient? transport = null)
    {
        this.key = key; this.secret = secret; this.passphrase = passphrase; this.transport = transport;
    }
    public string Exchange => Name;
    /// <summary>
    /// Ten random bytes become 20 lowercase hex characters, the maximum length the 1–20
    /// alphanumeric checks allow.
    /// </summary>
    public string NewClientOrderId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
    /// <summary>
    /// Example: a row with baseCcy "BTC" passes only as instId "BTC-USDT-SWAP", with ctValCcy
    /// "BTC", in live state, and when PerpetualPairConfiguration also supports it.
    /// </summary>
    internal static bool ActiveUsdtContract(JsonElement row)
    {
        var instrument = Text(row, "instId");
        var baseCurrency = Text(row, "baseCcy");
        return Text(row, "instType") == "SWAP" &&
               Text(row, "ctType") == "linear" &&
               Text(row, "settleCcy") == "USDT" &&
               Text(row, "quoteCcy") == "USDT" &&
               Text(row, "productGroup") == "SwapU" &&
               Text(row, "assetType") == "crypto" &&
               Text(row, "state") == "live" &&
               instrument == baseCurrency + Suffix &&
               Text(row, "ctValCcy") == baseCurrency &&
               PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, instrument));
    }
    /// <summary>
    /// Takes the equity of the single USDT row. No row gives a default element and a null result;
    /// two USDT rows throw.
    /// </summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var rows = await SignedGetAsync(
            "/deepcoin/account/balances?instType=SWAP&ccy=USDT", token);
        return Number(rows.EnumerateArray().SingleOrDefault(row => Text(row, "ccy") == "USDT"), "equity");
    }

    /// <summary>读取交易所当前的 Deepcoin 永续持仓。</summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string? symbol,
        CancellationToken token)
    {
        var positions = await ReadPositionRowsAsync(symbol, token);
        var rows = new List<VenueContractPosition>();
        foreach (var row in positions.EnumerateArray())
        {
            var instrument = Text(row, "instId");
            if (Text(row, "instType") != "SWAP" ||
                Text(row, "ccy") != "USDT" ||
                !PerpetualPairConfiguration.Supports(
                    new PerpetualInstrument(Name, instrument)) ||
                symbol is not null && instrument != symbol)
                continue;
            var quantity = Amount(row, "pos");
            if (quantity == decimal.Zero) continue;
            var side = Text(row, "posSide");
            if (side is not ("long" or "short") || quantity < decimal.Zero)
                throw new InvalidDataException(
                    "Deepcoin 返回了无法识别的持仓方向或数量。");
            // The detail label names cross or isolated margin and appends a split-position label.
            // An unknown margin mode leaves only the split label, or null.
            string? detail = Text(row, "mgnMode") switch
            {
                "cross" => "全仓",
                "isolated" => "逐仓",
                _ => null
            };
            if (Text(row, "mrgPosition") == "split")
                detail = detail is null ? "拆分持仓" : detail + " · 拆分持仓";
            rows.Add(new(instrument!, new(
                side == "long",
                quantity,
                "张",
                Number(row, "avgPx"),
                Number(row, "unrealizedProfit"),
                "USDT",
                detail))
            {
                // The exchange position id is kept as raw text, or null when empty.
                ExchangePositionId = Text(row, "posId") is { Length: > 0 } id ? id : null
            });
        }
        return [.. rows];
    }

    /// <summary>合约代码为空时读取账户内全部支持合约的历史成交。</summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        // The query window is widened by 1 ms on each side (from 1000 ms becomes begin 999). Rows
        // are then filtered back to [from, to] inclusive.
        var path = FormattableString.Invariant($"/deepcoin/trade/fills?{SwapQuery}&begin={from.ToUnixTimeMilliseconds() - 1}&end={to.ToUnixTimeMilliseconds() + 1}&limit={100}");
        if (symbol is not null) path += "&instId=" + symbol;
        var fills = new Dictionary<(string Instrument, string OrderId, string TradeId), TradeFill>();
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        var cursor = "";
        do
        {
            JsonElement rows;
            try { rows = await SignedGetAsync(path + (cursor.Length > 0 ? "&before=" + cursor : ""), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return Ordered(); }
            foreach (var row in rows.EnumerateArray())
            {
                var instrument = Text(row, "instId");
                if (Text(row, "instType") != "SWAP" || !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, instrument)) ||
                    symbol is not null && instrument != symbol) continue;
                var time = UnixTime(Text(row, "ts"));
                if (time < from || time > to) continue;
                var tradeId = Text(row, "tradeId");
                var orderId = Text(row, "ordId");
                var side = Text(row, "side");
                var price = Amount(row, "fillPx");
                var quantity = Amount(row, "fillSz");
                if (!ValidId(tradeId) || !ValidId(orderId) || side is not ("buy" or "sell") || price <= 0 || quantity <= 0)
                    throw new InvalidDataException("Deepcoin 历史成交编号、方向、价格或数量无效。");
                // A missing or unknown position side is labelled one-way.
                var detail = Text(row, "posSide") switch { "long" => "多仓", "short" => "空仓", _ => "单向" };
                // A buy on a long or a sell on a short counts as opening and gets a zero realized
                // value; other fills get null. The fee sign is inverted.
                var opening = side switch { "buy" when detail == "多仓" => true, "sell" when detail == "空仓" => true,
                    _ => false };
                var fill = new TradeFill(time, Exchange, instrument!, side == "buy" ? "买" : "卖", detail, price, quantity,
                    "张", Number(row, "fee") is { } fee ? -fee : null, Text(row, "feeCcy").ToUpperInvariant(),
                    opening ? 0 : null, orderId, tradeId);
                var identity = (instrument!, orderId!, tradeId!);
                if (!fills.TryAdd(identity, fill) && fills[identity] != fill)
                    throw new InvalidDataException("Deepcoin 返回了冲突的分笔成交。");
            }
            // A short page ends paging. The loop continues only while the cursor is numeric and
            // not yet seen, otherwise it throws.
            if (rows.GetArrayLength() < 100) return Ordered();
            cursor = Text(rows[rows.GetArrayLength() - 1], "billId");
        } while (ValidId(cursor) && cursors.Add(cursor));
        throw new InvalidDataException("Deepcoin 成交分页没有推进。");

        // Returns the collected fills newest first.
        TradeFill[] Ordered() => fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Returns the raw position data. Without a symbol every SWAP position comes back, and no
    /// symbol check is run.
    /// </summary>
    private Task<JsonElement> ReadPositionRowsAsync(
        string? symbol,
        CancellationToken token)
    {
        if (symbol is not null) RequireSymbol(symbol);
        return SignedGetAsync(
            "/deepcoin/v2/account/positions?instType=SWAP" +
            (symbol is null ? "" : "&instId=" + symbol), token);
    }

    /// <summary>
    /// Contract rules, the fee rate (skipped in clear mode) and positions are requested in
    /// parallel; the contract query is public and unsigned. The ticker is read afterwards.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        RequireSymbol(symbol);
        var instrument = "?instType=SWAP&instId=" + symbol;
        var contractTask = ReadAsync(HttpMethod.Get, MarketPath + "/instruments" + instrument, null, null, token);
        var feesTask = AccountClearOnly
            ? Task.FromResult(default(JsonElement))
            : SignedGetAsync("/deepcoin/account/trade-fee" + instrument, token);
        var positionsTask = ReadPositionRowsAsync(symbol, token);
        await Task.WhenAll(contractTask, feesTask, positionsTask);
        // Throws unless exactly one contract row has this id.
        var contract = contractTask.Result.Data.EnumerateArray().Single(row => Text(row, "instId") == symbol);
        if (!ActiveUsdtContract(contract))
            throw new InvalidDataException("Deepcoin 合约不符合可交易的 USDT 线性永续规则。");
        var rule = ReadQuantity(contract);
        var rate = AccountClearOnly ? decimal.Zero : Amount(
            feesTask.Result.EnumerateArray().Single(row =>
                Text(row, "instType") == "SWAP"), "takerU");
        // The taker rate must lie in [0, 1).
        if (rate is < decimal.Zero or >= decimal.One)
            throw new InvalidDataException("Deepcoin 返回的账户费率无效。");
        var sizes = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var row in (AccountClearOnly
            ? Enumerable.Empty<JsonElement>()
            : positionsTask.Result.EnumerateArray()))
        {
            var quantity = Amount(row, "pos");
            if (quantity == decimal.Zero) continue;
            var side = Text(row, "posSide");
            // Normal trading needs cross-margin merged positions on this symbol, with at most one
            // per side. A second row for a side fails TryAdd and throws.
            if (Text(row, "instId") != symbol || Text(row, "instType") != "SWAP" ||
                    Text(row, "ccy") != "USDT" || Text(row, "mgnMode") != "cross" ||
                    Text(row, "mrgPosition") != "merge" ||
                    side is not ("long" or "short") || quantity < decimal.Zero ||
                    !sizes.TryAdd(side, quantity))
                throw new InvalidDataException("Deepcoin 多所配对需要 USDT 全仓合并持仓，请检查现有持仓模式。");
        }
        // Removing the last five characters turns "BTC-USDT-SWAP" into the underlying "BTC-USDT".
        var ticker = await ReadAsync(HttpMethod.Get, MarketPath + "/tickers?instType=SWAP&uly=" + symbol[..^5], null, null, token);
        var quote = ticker.Data.EnumerateArray().Single(row => Text(row, "instId") == symbol && Text(row, "instType") == "SWAP");
        var bid = Amount(quote, "bidPx");
        var ask = Amount(quote, "askPx");
        // ServerTime is null when the reply was served from a cache (Age > 0) or had no Date
        // header.
        if (bid <= 0 || ask < bid || ticker.ServerTime is not { } receivedAt)
            throw new InvalidDataException("Deepcoin 盘口或服务器时间无效。");
        var observedAt = MarketObservation.LocalTime(UnixTime(Text(quote, "ts")), receivedAt, ticker.RequestedAt, null);
        if (AccountClearOnly)
        {
            // Stores the quantity rule and the target holding for SubmitClearAsync and
            // DescribeClosePosition, then reports a zero fee and the holding's size on its own
            // side only.
            var clearHolding = ReadClearHolding(
                positionsTask.Result,
                symbol,
                ClosePositionId);
            _clearSnapshots[symbol] = (rule.OrderUnits, clearHolding);
            return new(
                rule,
                new PositionBook(bid, ask),
                observedAt,
                decimal.Zero,
                clearHolding?.IsLong == true ? clearHolding.Units : decimal.Zero,
                clearHolding?.IsLong == false ? clearHolding.Units : decimal.Zero)
            {
                AllowsCloseInBatches = true
            };
        }
        return new(rule, new PositionBook(bid, ask), observedAt, rate,
            sizes.GetValueOrDefault("long"), sizes.GetValueOrDefault("short"));
    }
    /// <summary>
    /// Builds the rule from the base currency, contract value, lot size, minimum size and maximum
    /// market size; any missing field throws through Amount.
    /// </summary>
    private static PerpetualQuantityRule ReadQuantity(JsonElement row)
    {
        var rule = new PerpetualQuantityRule(Text(row, "baseCcy"), Amount(row, "ctVal"), new(Amount(row, "lotSz"), Amount(row, "minSz"), Amount(row, "maxMktSz")), 0);
        return rule.IsValid ? rule : throw new InvalidDataException("Deepcoin 市价单数量规则无效。");
    }
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        RequireSymbol(symbol);
        // Client ids are limited to 1–20 ASCII letters or digits, matching NewClientOrderId.
        if (clientOrderId.Length is < 1 or > 20 ||
            !clientOrderId.All(char.IsAsciiLetterOrDigit) ||
            orderUnits <= decimal.Zero || referencePrice <= decimal.Zero)
            throw new ArgumentException("Deepcoin 市价委托参数无效。");
        if (AccountClearOnly)
            return await SubmitClearAsync(symbol, clientOrderId, isBuy, reduceOnly, orderUnits, referencePrice, token);
        var side = isBuy ? "buy" : "sell";
        // Opening buy → long, opening sell → short; reduce-only buy → short, reduce-only sell →
        // long.
        var positionSide = isBuy != reduceOnly ? "long" : "short";
        var body = JsonSerializer.Serialize(new { instId = symbol, tdMode = "cross", ccy = "USDT", clOrdId = clientOrderId, side, posSide = positionSide, mrgPosition = "merge", ordType = "market", sz = QuantityRule.Format(orderUnits), reduceOnly });
        var sent = DateTimeOffset.UtcNow;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // Here the timestamp is awaited after the timer starts, so a resync is included in the
        // elapsed time.
        var reply = await ReadAsync(HttpMethod.Post, OrderPath, body, await TimestampAsync(token), token);
        var row = reply.Data.ValueKind == JsonValueKind.Array
            ? reply.Data.EnumerateArray().SingleOrDefault() : reply.Data;
        var id = Text(row, "ordId");
        if (!ValidId(id) || Text(row, "sCode") != "0" ||
            (Text(row, "clOrdId") is { Length: > 0 } text && text != clientOrderId))
            throw new InvalidDataException("Deepcoin 未确认对应委托，请核对交易所订单。");
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT",
            id, referencePrice, sent, timer.Elapsed,
            ct => ReadFillsAsync(symbol, id, side, positionSide, reduceOnly, ct))
        { ReadOrderRealizedPnl = reduceOnly
            ? (filled, ct) => ReadOrderPnlAsync(symbol, id, clientOrderId, side, positionSide, orderUnits, filled, ct) : null };
    }
    /// <summary>
    /// Reads at most 20 pages of 100 fills for one order. Every row must match the order's id,
    /// symbol, side and position side or the read throws. A full 20th page, or a missing or
    /// repeated cursor, also ends in an exception.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, string side, string positionSide, bool closing, CancellationToken token)
    {
        var path = "/deepcoin/v2/trade/fills?instType=SWAP" +
                   $"&instId={symbol}&ordId={id}&limit={100}";
        var cursor = "";
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < 20; page++)
        {
            var rows = await SignedGetAsync(path + (cursor.Length > 0 ? "&before=" + cursor : ""), token);
            foreach (var row in rows.EnumerateArray())
            {
                var fillId = Text(row, "tradeId");
                var fillQuantity = Amount(row, "fillSz");
                var fillPrice = Amount(row, "fillPx");
                if (!ValidId(fillId) || Text(row, "ordId") != id ||
                    Text(row, "instId") != symbol || Text(row, "instType") != "SWAP" ||
                    Text(row, "side") != side || Text(row, "posSide") != positionSide ||
                    fillQuantity <= decimal.Zero ||
                    fillPrice <= decimal.Zero)
                    throw new InvalidDataException("Deepcoin 分笔成交与对应订单不符。");
                var fill = new TradeFill(UnixTime(Text(row, "ts")), Exchange, symbol,
                    side == "buy" ? "买" : "卖",
                    positionSide == "long" ? "多仓" : "空仓",
                    fillPrice, fillQuantity, "张",
                    Number(row, "fee") is { } fee ? -fee : null,
                    Text(row, "feeCcy").ToUpperInvariant(),
                    closing ? null : decimal.Zero, id, fillId!);
                // Fills are keyed by trade id; an identical repeat is kept once and a different
                // one throws.
                if (fills.TryGetValue(fillId!, out var existing) && existing != fill)
                    throw new InvalidDataException("Deepcoin 返回了冲突的分笔成交。");
                fills[fillId!] = fill;
            }
            if (rows.GetArrayLength() < 100) return [.. fills.Values];
            cursor = Text(rows[rows.GetArrayLength() - 1], "billId");
            if (!ValidId(cursor) || !visited.Add(cursor)) break;
        }
        throw new InvalidDataException("Deepcoin 成交分页未完整返回。");
    }
    /// <summary>
    /// Returns the order's pnl only for a terminal cross market order whose size and filled size
    /// equal requested and filled, with filled above zero. Anything else gives null.
    /// </summary>
    private async Task<decimal?> ReadOrderPnlAsync(string symbol, string id, string clientId, string side, string positionSide, decimal requested, decimal filled, CancellationToken token)
    {
        var rows = await SignedGetAsync("/deepcoin/trade/order?instId=" + symbol + "&ordId=" + id, token);
        var row = rows.EnumerateArray().SingleOrDefault();
        return Text(row, "ordId") != id || Text(row, "instId") != symbol ||
            Text(row, "instType") != "SWAP" || Text(row, "side") != side ||
            Text(row, "posSide") != positionSide || Text(row, "tdMode") != "cross" ||
            Text(row, "ordType") != "market" || Number(row, "sz") != requested ||
            Number(row, "accFillSz") != filled ||
            Text(row, "clOrdId") is { Length: > 0 } returnedClient && returnedClient != clientId ||
            filled <= decimal.Zero || filled > requested ||
            Text(row, "state") is not ("filled" or "canceled") ? null : Number(row, "pnl");
    }
    /// <summary>
    /// Each signed GET gets a fresh timestamp, so it may wait on a clock resync.
    /// </summary>
    private async Task<JsonElement> SignedGetAsync(string target, CancellationToken token)
    {
        return (await ReadAsync(HttpMethod.Get, target, null, await TimestampAsync(token), token)).Data;
    }
    private async Task<string> TimestampAsync(CancellationToken token)
    {
        // 读取偏移必须与生成时间戳原子化。
        await _clockLock.WaitAsync(token);
        try
        {
            // Resyncs when the last check is more than 45 s away in either direction, so a local
            // clock moved backwards also triggers it.
            if ((DateTimeOffset.UtcNow - _clockCheckedAt).Duration() >
                    TimeSpan.FromSeconds(45))
            {
                var reply = await ReadAsync(HttpMethod.Get,
                    MarketPath + "/time", null, null, token);
                var received = DateTimeOffset.UtcNow;
                var serverTime = UnixTime(Text(reply.Data, "ts"));
                var latency = received - reply.RequestedAt;
                // Rejects the sample when the round trip is negative or over 2 s, or the Date
                // header is missing or more than 2 s from the body time. It also rejects a server
                // time more than a minute from local time. A failure leaves _clockCheckedAt
                // unchanged, so the next call retries.
                if (latency < TimeSpan.Zero ||
                    latency > TimeSpan.FromSeconds(2) ||
                    reply.ServerTime is not { } headerTime ||
                    (serverTime - headerTime).Duration() >
                        TimeSpan.FromSeconds(2) ||
                    (serverTime - received).Duration() >
                        TimeSpan.FromMinutes(1))
                    throw new InvalidDataException(
                        "Deepcoin 服务器时间无法可靠同步。");
                // Measured against the request midpoint. Sent at 10.000 s, received at 10.400 s
                // and server 10.500 s give a midpoint of 10.200 s and an offset of +0.300 s.
                _clockOffset = serverTime - (reply.RequestedAt + latency / 2);
                _clockCheckedAt = received;
            }
            // Formats UTC with milliseconds and a trailing Z.
            return (DateTimeOffset.UtcNow + _clockOffset).ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
        finally { _clockLock.Release(); }
    }
    /// <summary>
    /// Sends one request and returns the cloned data element, the local send time and the usable
    /// Date header. A timestamp marks the request as signed.
    /// </summary>
    private async Task<Reply> ReadAsync(HttpMethod method, string target, string? body, string? timestamp, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, BaseAddress + target);
        // Signed requests also ask caches not to store the reply.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = timestamp is not null };
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (timestamp is not null)
        {
            // 签名前缀为 timestamp + method + requestPath + body。
            var prefix = timestamp + method.Method + target + body;
            // The secret's UTF-8 bytes are the HMAC key; the path includes its query string, and a
            // GET adds no body.
            var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(prefix));
            request.Headers.Add("DC-ACCESS-KEY", key);
            request.Headers.Add("DC-ACCESS-PASSPHRASE", passphrase);
            request.Headers.Add("DC-ACCESS-TIMESTAMP", timestamp);
            request.Headers.Add("DC-ACCESS-SIGN", Convert.ToBase64String(hash));
        }
        // 同一签名请求可能已被交易所接受但响应丢失，此处不能重发。
        var requested = DateTimeOffset.UtcNow;
        using var response = await (transport ?? Client).SendAsync(request, token);
        // Non-success HTTP status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        using var parsed = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var code = Text(parsed.RootElement, "code");
        var data = Field(parsed.RootElement, "data");
        // The body's code must be "0" and data must be an array or object. The error text includes
        // the code only when it is purely numeric.
        if (code != "0" || data.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object))
            throw new InvalidDataException(code.Length > 0 && code.All(char.IsAsciiDigit) ? $"Deepcoin 接口返回错误码 {code}。" : "Deepcoin 接口返回无效数据。");
        // Cloned because the parsed document is disposed when the method returns. The Date header
        // is dropped for cached replies.
        return new(data.Clone(), requested,
            response.Headers.Age > TimeSpan.Zero
                ? null : response.Headers.Date);
    }
    /// <summary>
    /// True only for non-empty, all-ASCII-digit text; null is false.
    /// </summary>
    private static bool ValidId(string? id) => id?.Length > 0 && id.All(char.IsAsciiDigit);
    private static void RequireSymbol(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
            throw new ArgumentException("Deepcoin USDT 永续合约代码无效。", nameof(symbol));
    }
    /// <summary>
    /// Text returns "" for a missing field, so a missing time throws FormatException here.
    /// </summary>
    private static DateTimeOffset UnixTime(string? value) => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(value!, CultureInfo.InvariantCulture));
    /// <summary>
    /// Returns a default (undefined) element when the row is not an object or lacks the field.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : default;
    /// <summary>
    /// Strings and numbers are returned as their text, and any other kind as "", so numeric fields
    /// work whether sent quoted or bare.
    /// </summary>
    private static string Text(JsonElement row, string name) => Field(row, name) is { ValueKind: JsonValueKind.String or JsonValueKind.Number } value ? value.ToString() : "";
    /// <summary>
    /// NumberStyles.Float also accepts exponents such as "1e-4"; unparsable or missing text gives
    /// null.
    /// </summary>
    private static decimal? Number(JsonElement row, string name) => decimal.TryParse(Text(row, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    private static decimal Amount(JsonElement row, string name) => Number(row, name) is { } value ? value : throw new InvalidDataException("Deepcoin 响应缺少数值字段 " + name + "。");
    /// <summary>
    /// RequestedAt is the local send time; ServerTime is the Date header, null for cached replies.
    /// </summary>
    private sealed record Reply(JsonElement Data, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime);
}

/*
 * Connects the program to a perpetual-futures exchange over HTTP, reading market limits,
 * positions, wallet balances and fills and submitting signed market orders. Public reads go
 * through GetAsync and signed reads and writes through PostAsync, both ending in SendAsync, which
 * rejects error payloads and returns a detached JSON array. When AccountClearOnly is set,
 * ReadTradingSnapshotAsync must run first for a symbol, because it stores the position and
 * quantity rule that DescribeClosePosition and SubmitMarketAsync later check. Each reduce-only
 * submission re-reads the position before sending. After an order, VerifyClearAsync rebuilds its
 * outcome from order history, trade history and the current position, and returns null unless
 * every source agrees.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed class BitfinexTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue
{
    internal const string Name = "Bitfinex";
    /// <summary>
    /// Trailing part of a configured symbol; ReadTradingSnapshotAsync strips it to get the base
    /// name, so "BTCF0:USTF0" becomes "BTC".
    /// </summary>
    internal const string Suffix = "F0:USTF0";
    internal const string PublicAddress = "https://api-pub.bitfinex.com";
    private const string PrivateAddress = "https://api.bitfinex.com";
    private const string WalletsPath = "/v2/auth/r/wallets";
    /// <summary>
    /// Smallest order increment; SubmitMarketAsync rejects any quantity that is not an exact
    /// multiple of it.
    /// </summary>
    private static readonly decimal AmountStep = 0.00000001m;
    private static readonly decimal TakerFee = 0m;
    private const int ReduceOnlyFlag = 1024;
    /// <summary>
    /// Shared by every instance unless a transport is passed to the constructor; redirects are
    /// disabled, so a redirect response fails the status check in SendAsync.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All
    })
    { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Admits one signed request at a time across all instances, so nonces are generated and sent
    /// in the same order.
    /// </summary>
    private static readonly SemaphoreSlim PrivateRequest = new(1);
    /// <summary>
    /// Last nonce handed out by Next; shared by all instances so nonces keep increasing
    /// process-wide.
    /// </summary>
    private static long _lastNonce;
    /// <summary>
    /// Last client order id handed out by NewClientOrderId, kept strictly increasing in the same
    /// way as the nonce.
    /// </summary>
    private static long _lastOrderId;
    /// <summary>
    /// Per symbol, the position and quantity rule seen by the latest ReadTradingSnapshotAsync in
    /// clear-only mode; the holding is null when that read found no open position.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ClearHolding Holding, QuantityRule Rule)> _clearSnapshots =
        new(StringComparer.Ordinal);

    public bool AccountClearOnly { get; init; }

    /// <summary>
    /// Returns null for a missing row or a zero amount; any other row must be active, carry a
    /// numeric id and a positive price, or it throws. Creation and update times are kept only when
    /// positive.
    /// </summary>
    private static ClearHolding ParseClearHolding(JsonElement row)
    {
        const decimal Active = 1;
        if (row.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        var amount = Amount(row, 2);
        if (amount == 0)
        {
            return null;
        }

        if (Text(row, 1) != "ACTIVE" ||
            Number(row, 15) != Active ||
            PositionIdClose.ParseId(Text(row, 11)) is not { } id ||
            Number(row, 3) is not { } opened || opened <= 0)
        {
            throw new InvalidDataException("Bitfinex 清仓仓位的编号、状态或价格无效。");
        }

        return new ClearHolding(id, amount, opened, ReadPositiveLong(row, 12), ReadPositiveLong(row, 13));
    }

    /// <summary>
    /// SingleOrDefault throws InvalidOperationException when more than one row matches the product,
    /// which CheckClearTargetAsync catches.
    /// </summary>
    private async Task<ClearHolding> ReadClearHoldingAsync(string product, CancellationToken token)
    {
        return ParseClearHolding((await PostAsync(
                "/v2/auth/r/positions", "{}", token))
            .EnumerateArray().SingleOrDefault(row => Text(row, 0) == product));
    }

    /// <summary>
    /// Answers only from the stored snapshot, and only when the position direction matches isLong;
    /// a missing snapshot, a flat position or a direction mismatch all throw.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
        AccountClearOnly &&
        _clearSnapshots.TryGetValue(symbol, out var snapshot) &&
        snapshot.Holding is { } holding &&
        holding.Net > 0 == isLong
            ? holding.Describe()
            : throw new InvalidOperationException("Bitfinex 尚未确认清仓目标。");

    /// <summary>
    /// Rejects before any network call unless the order is reduce-only, a snapshot exists, the
    /// order closes the stored side and the quantity is within the position and the rule. For
    /// example, a stored net of 3 rejects a buy and also a sell of 4. It then re-reads the position
    /// and requires it to equal the snapshot in every record field.
    /// </summary>
    private async Task<ClearHolding> CheckClearTargetAsync(
        string symbol, string product, bool isBuy, bool reduceOnly, decimal units, CancellationToken token)
    {
        ClearHolding target;
        if (!reduceOnly || !_clearSnapshots.TryGetValue(symbol, out var snapshot) ||
            (target = snapshot.Holding) is null || target.Net > 0 == isBuy ||
            units > Math.Abs(target.Net) || !snapshot.Rule.Accepts(units))
        {
            throw new ClearOrderNotSubmittedException("Bitfinex 清仓仓位或数量无效，本笔未发单。");
        }

        ClearHolding current;
        try
        {
            current = await ReadClearHoldingAsync(product, token);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or
                                       JsonException or InvalidOperationException or OperationCanceledException)
        {
            // Bitfinex has no order key: a network or data fault before signing cannot create an order.
            throw new ClearOrderNotSubmittedException("Bitfinex 本笔未发单，无法复查仓位。" + ex.Message);
        }

        // Record inequality compares id, net, entry price, creation time and update time, so any
        // change since the snapshot stops the order.
        if (current != target)
        {
            throw new ClearOrderNotSubmittedException("Bitfinex 清仓仓位已变化，本笔未发单。");
        }

        return target;
    }

    /// <summary>
    /// Returns the exchange order id and the units still open after the order, or null whenever the
    /// outcome cannot be proven.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var result = await VerifyClearAsync(attempt, isLong, token);
        return result is null ? null : (result.Value.Item1.Id, result.Value.Item2);
    }

    /// <summary>
    /// Passes the filled units, a flag that is true only when the order both filled something and
    /// left a remainder, and false.
    /// </summary>
    private async Task<FinalCloseOrder> ReadFinalClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var result = await VerifyClearAsync(attempt, isLong, token);
        return result is null
            ? null
            : new FinalCloseOrder(result.Value.Item1.Filled, result.Value.Item1.Filled > 0 && result.Value.Item2 > 0,
                false);
    }

    /// <summary>
    /// Cross-checks one submitted closing order and returns it with the remaining units, or null
    /// when any input or any exchange read disagrees. Without a stored pre-order position, the
    /// order counts only if it filled everything.
    /// </summary>
    private async Task<(ClearOrder, decimal)?> VerifyClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        var target = attempt.PositionBeforeClose;
        var before = target?.Units ?? attempt.OrderUnits;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A submission time of 60000 or less would make the history search window start at zero or
        // below, and a time more than 5 seconds ahead of the local clock is rejected as well.
        if (!AccountClearOnly ||
            attempt.Exchange != Name ||
            !PerpetualPairConfiguration.Supports(new(Name, attempt.Symbol)) ||
            !HasId(attempt.ClientOrderId) ||
            attempt.OrderUnits <= 0 ||
            attempt.OrderUnits > before ||
            target is not null && (target.Id <= 0 || target.EntryPrice is not > 0) ||
            attempt.ExchangeOrderId is { } knownId && !HasId(knownId) ||
            attempt.SubmittedAtMilliseconds is not { } submittedMilliseconds ||
            submittedMilliseconds <= 60000 ||
            submittedMilliseconds > now + 5000)
        {
            return null;
        }

        var product = ApiSymbol(attempt.Symbol);
        var order = await ReadTerminalClearAsync(attempt, product, isLong, now, token);
        // With no known position the whole quantity must have filled. An update stamped over a
        // minute in the future, or earlier than the known position update, is also refused.
        if (order is null ||
            target is null && order.Filled != before ||
            order.Updated > now + 60_000 ||
            target?.PositionUpdatedAtMilliseconds > order.Updated)
        {
            return null;
        }

        // The range runs to the later of the order update and now, so fills recorded late are
        // still seen.
        var trades = await ReadTradeHistoryAsync(
                attempt.Symbol,
                DateTimeOffset.FromUnixTimeMilliseconds(order.Created),
                DateTimeOffset.FromUnixTimeMilliseconds(
                    Math.Max(order.Updated, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())),
                token);
        // The history covers the whole symbol, so a trade from any other order in the range, a
        // trade on the opening side or one after the order update yields null. The fills must also
        // sum exactly to the filled units.
        if (trades.Any(fill => fill.OrderId != order.Id ||
                               fill.Side != (isLong ? "卖" : "买") ||
                               fill.Time.ToUnixTimeMilliseconds() > order.Updated) ||
            trades.Sum(fill => fill.Quantity) != order.Filled)
        {
            return null;
        }

        // For example, 5 units before the order with 2 filled leaves 3, and a long position must
        // then show a net of 3 (a short, -3).
        var remaining = before - order.Filled;
        var current = await ReadClearHoldingAsync(product, token);
        if (remaining == 0)
        {
            // A full fill counts only if the position is now gone.
            return current is null ? (order, remaining) : null;
        }

        // A partial or empty fill counts only if the position is the same one with the expected
        // net. With no fill, its entry and update time must be unchanged; otherwise its update
        // must not be older than the newest fill, which exists because the fills sum to a positive
        // amount.
        if (target is null ||
            current is not { } after ||
            after.Id != target.Id ||
            after.Created != target.OpenedAtMilliseconds ||
            after.Net != (isLong ? remaining : -remaining) ||
            (order.Filled == 0 &&
             (after.Entry != target.EntryPrice || after.Updated != target.PositionUpdatedAtMilliseconds)) ||
            (order.Filled > 0 && after.Updated is { } updated &&
             updated < trades.Max(fill => fill.Time.ToUnixTimeMilliseconds())))
        {
            return null;
        }
        return (order, remaining);
    }

    /// <summary>
    /// Finds the order by exchange id when one is known, otherwise by client id within a time
    /// window around submission. It returns it only if exactly one distinct row matches and that
    /// row is a reduce-only market order in a settled or partially filled state with consistent
    /// amounts and times.
    /// </summary>
    private async Task<ClearOrder> ReadTerminalClearAsync(
        PerpetualOrderAttempt attempt, string product, bool isLong, long now, CancellationToken token)
    {
        const int HistoricalOrderLimit = 2500;
        const int HistoricalOrderMaximumAge = 60000;
        const long HistoricalNowSkew = 1000;
        var path = "/v2/auth/r/orders/" + product + "/hist";
        // VerifyClearAsync has already required a submission time, so the default here is never
        // used.
        var sent = attempt.SubmittedAtMilliseconds.GetValueOrDefault();
        var matches = new List<JsonElement>();
        if (attempt.ExchangeOrderId is { } known)
        {
            var body = JsonSerializer.Serialize(new { id = new[] { ulong.Parse(known, CultureInfo.InvariantCulture) } });
            var response = await PostAsync(path, body, token);
            matches.AddRange(response.EnumerateArray().Where(row => Text(row, 0) == known));
        }
        else
        {
            // The exchange serializes creation and cancel timestamps as Unix
            // milliseconds. This window covers an ample local clock error while
            // keeping the historical read bounded.
            var windows = new Stack<(long From, long To)>();
            // The end is capped at one second past now so the query never reaches far into the
            // future.
            windows.Push((sent - HistoricalOrderMaximumAge, Math.Min(sent + HistoricalOrderMaximumAge,
                now + HistoricalNowSkew)));
            while (windows.TryPop(out var window))
            {
                var body = JsonSerializer.Serialize(new
                {
                    start = window.From,
                    end = window.To,
                    limit = HistoricalOrderLimit
                });
                var response = await PostAsync(path, body, token);
                // A full page may be truncated, so the window is split and both halves are
                // queried. The lower half is pushed last and therefore searched first, so [0,
                // 1000] becomes [0, 500] then [501, 1000].
                if (response.GetArrayLength() >= HistoricalOrderLimit)
                {
                    if (window.From == window.To)
                    {
                        throw new InvalidDataException("Bitfinex 同一毫秒的订单达到历史查询上限。");
                    }
                    var middle = window.From + (window.To - window.From) / 2;
                    windows.Push((middle + 1, window.To));
                    windows.Push((window.From, middle));
                    continue;
                }
                matches.AddRange(response.EnumerateArray().Where(row => Text(row, 2) == attempt.ClientOrderId));
            }
        }

        // Identical rows from overlapping reads collapse to one; taking two is enough to tell a
        // unique match from an ambiguous one.
        var rows = matches.DistinctBy(row => row.GetRawText()).Take(2).ToArray();
        if (rows.Length != 1)
        {
            return null;
        }
        var r = rows[0];
        var id = Text(r, 0);
        var status = Text(r, 13);
        var isExecuted = StatusIs(status, "EXECUTED");
        var isPartiallyFilled = StatusIs(status, "PARTIALLY FILLED");
        var settled = isExecuted ||
                      StatusIs(status, "CANCELED") ||
                      StatusIs(status, "IOC CANCELED") ||
                      StatusIs(status, "INSUFFICIENT MARGIN") ||
                      // Bitfinex settles a dust remainder below the market
                      // minimum as a separate terminal reason.
                      StatusIs(status, "RSN_DUST") ||
                      StatusIs(status, "RSN_PAUSE");
        // A long is closed by selling, so its order amount is negative; sign turns units into the
        // expected signed amount.
        var sign = isLong ? -1m : 1m;
        // The original amount must equal the signed quantity, and the open remainder must have the
        // same sign and be no larger. An executed order must have nothing open, and creation must
        // fall within 60 seconds of submission.
        if (HasId(id) && Text(r, 2) == attempt.ClientOrderId && Text(r, 3) == product && Text(r, 8) == "MARKET" &&
            long.TryParse(Text(r, 12), NumberStyles.None, CultureInfo.InvariantCulture, out var flags) &&
            (flags & BitfinexTradingVenue.ReduceOnlyFlag) != 0 &&
            ((settled || isPartiallyFilled) &&
             Number(r, 7) == sign * attempt.OrderUnits &&
             Number(r, 6) is { } open &&
             open * sign >= 0 &&
             open * sign <= attempt.OrderUnits &&
             (!isExecuted || open == 0) &&
             ReadPositiveLong(r, 4) is { } created &&
             ReadPositiveLong(r, 5) is { } updated &&
             updated >= created &&
             Math.Abs(created - sent) <= 60000))
        {
            // A partially filled order that is still listed as active is not terminal yet.
            if (isPartiallyFilled &&
                (await PostAsync("/v2/auth/r/orders/" + product,
                     JsonSerializer.Serialize(new { id = new[] { ulong.Parse(id, CultureInfo.InvariantCulture) } }),
                     token)).EnumerateArray().Any(row => Text(row, 0) == id))
            {
                return null;
            }
            // Filled units are the ordered units minus what is still open, for example 5 ordered
            // with -2 open gives 3.
            return new ClearOrder(id, attempt.OrderUnits - Math.Abs(open), created, updated);
        }
        return null;
    }

    /// <summary>
    /// Matches the exact status or the status followed by a space and more text, so "EXECUTED"
    /// matches "EXECUTED" and "EXECUTED extra" but not "EXECUTEDX".
    /// </summary>
    private static bool StatusIs(string status, string name) =>
        status == name || status.StartsWith(name + " ", StringComparison.Ordinal);

    /// <summary>
    /// NumberStyles.None accepts plain digits only, so signs and decimals fail; zero also yields
    /// null.
    /// </summary>
    private static long? ReadPositiveLong(JsonElement row, int index) =>
        long.TryParse(Text(row, index), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value : null;

    public string Exchange => Name;

    /// <summary>
    /// Uses the millisecond clock, but if two calls share a millisecond the second gets the
    /// previous value plus one.
    /// </summary>
    public string NewClientOrderId() =>
        Next(ref _lastOrderId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Looks for the single margin wallet in USTF0 and returns its field 4; two such wallets throw,
    /// and none returns null.
    /// </summary>
    internal async Task<decimal?> ReadDerivativeAvailableBalanceAsync(CancellationToken token)
    {
        var rows = (await PostAsync(WalletsPath, "{}", token))
            .EnumerateArray()
            .Where(row => Text(row, 0) == "margin" && Text(row, 1) == "USTF0")
            .Take(2)
            .ToArray();
        if (rows.Length > 1)
        {
            throw new InvalidDataException("Bitfinex 返回了多个 USDt0 衍生品钱包。");
        }
        if (rows.Length != 1)
        {
            return null;
        }

        var row = rows[0];
        return Number(row, 4);
    }

    /// <summary>
    /// A null symbol returns every supported product. Positions are keyed by product without its
    /// leading 't', zero positions are skipped, and a second row for the same product throws.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(
        string symbol, CancellationToken token)
    {
        const decimal Active = 1;
        var selected = symbol is null ? null : ApiSymbol(symbol);
        var rows = await PostAsync("/v2/auth/r/positions", "{}", token);
        var displays = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            var product = Text(row, 0);
            if (!IsSupportedProduct(product))
            {
                continue;
            }
            if (selected is not null && product != selected)
            {
                continue;
            }
            // A non-active row for a product the caller asked about fails the whole read instead
            // of being skipped.
            if (Number(row, 15) != Active ||
                Text(row, 1) != "ACTIVE")
            {
                throw new InvalidDataException("Bitfinex 返回的衍生品持仓状态无效。");
            }
            var quantity = Amount(row, 2);
            if (quantity == 0)
            {
                continue;
            }
            var base_ = product[1..];
            if (!displays.TryAdd(base_, new VenueContractPosition(
                    base_,
                    new VenuePositionDisplay(
                        quantity > 0, Math.Abs(quantity), "币",
                        Number(row, 3), Number(row, 6), "USDT", null))))
            {
                throw new InvalidDataException("Bitfinex 返回多条同品种持仓。");
            }
        }

        return [.. displays.Values];
    }

    /// <summary>
    /// Market limits and positions are fetched concurrently, then the ticker is read. In clear-only
    /// mode the result is also stored for later order checks.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
    {
        const decimal Active = 1;
        var product = ApiSymbol(symbol);
        var markets = GetAsync("/v2/conf/pub:info:pair:futures", token);
        var positions = PostAsync("/v2/auth/r/positions", "{}", token);
        await Task.WhenAll(markets, positions);
        // Single throws when the symbol is absent from the pair list or appears more than once.
        var row = At(At(markets.Result, 0).EnumerateArray().Single(value => Text(value, 0) == symbol), 1);
        var min = Amount(row, 3);
        var max = Amount(row, 4);
        if (min <= 0 || max < min)
        {
            throw new InvalidDataException("Bitfinex 合约数量限制无效。");
        }

        // Amount throws if field 15 is missing, so a position row without it fails here.
        var position = positions.Result.EnumerateArray().SingleOrDefault(value => Text(value, 0) == product);
        if (position.ValueKind != JsonValueKind.Undefined &&
            (Text(position, 1) != "ACTIVE" || Amount(position, 15) != Active))
        {
            throw new InvalidDataException("Bitfinex 返回的衍生品持仓状态无效。");
        }
        var net = position.ValueKind == JsonValueKind.Undefined ? 0 : Amount(position, 2);
        // Taken before the ticker request, so it does not include that request's delay.
        var observedAt = DateTimeOffset.UtcNow;
        var book = ReadTickerBook(await GetAsync("/v2/ticker/" + product, token), 0)
                   ?? throw new InvalidDataException("Bitfinex 缺少可用的双边盘口。");
        var rule = new QuantityRule(AmountStep, min, max);
        if (AccountClearOnly)
        {
            // Overwrites any earlier snapshot for the symbol; with no position, a null holding is
            // stored, which makes later clear orders fail their check.
            _clearSnapshots[symbol] = (ParseClearHolding(position), rule);
        }

        return new PerpetualTradingSnapshot(
            new PerpetualQuantityRule(symbol[..^Suffix.Length], 1, rule, TakerFee),
            book, observedAt, 0, Math.Max(0, net), Math.Max(0, -net), null, !AccountClearOnly, true)
        {
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Validates the inputs, runs the clear-target check in clear-only mode, submits the signed
    /// order and checks the echoed order against what was sent. The receipt carries lazy readers
    /// for fills and, for a checked clear order, for the final outcome.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(
        string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token)
    {
        var product = ApiSymbol(symbol);
        // The client id must be a positive integer no larger than the bound shown, and the
        // quantity a positive multiple of AmountStep.
        if (!long.TryParse(clientOrderId, NumberStyles.None, CultureInfo.InvariantCulture, out var cid) ||
            cid <= 0 || cid > 9007199254740991L || orderUnits <= 0 ||
            orderUnits % AmountStep != 0 || referencePrice <= 0)
        {
            throw new ArgumentException("Bitfinex 市价委托参数无效。");
        }
        var target = AccountClearOnly
            ? await CheckClearTargetAsync(symbol, product, isBuy, reduceOnly, orderUnits, token)
            : null;
        var amount = isBuy ? orderUnits : -orderUnits;
        var body = JsonSerializer.Serialize(new
        {
            type = "MARKET",
            symbol = product,
            amount = QuantityRule.Format(amount),
            cid,
            flags = reduceOnly ? ReduceOnlyFlag : 0
        });
        // Taken before sending, so the recorded submission time does not include the request
        // delay.
        var submitted = DateTimeOffset.UtcNow;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var response = await PostAsync("/v2/auth/w/order/submit", body, token);
        // A rejection in clear-only mode is reported as not submitted, since the exchange refused
        // it; any other unconfirmed reply stays a plain data error.
        if (AccountClearOnly && Text(response, 1) == "on-req" && Text(response, 6) == "ERROR")
        {
            throw new ClearOrderNotSubmittedException("Bitfinex 拒绝本笔市价清仓。" + Text(response, 7));
        }
        if (Text(response, 1) != "on-req" || Text(response, 6) != "SUCCESS")
        {
            throw new InvalidDataException("Bitfinex 未确认订单受理，请核对订单。");
        }

        // Field 4 holds the created orders; Single throws unless there is exactly one.
        var r = At(response, 4).EnumerateArray().Single();
        var orderId = Text(r, 0);
        if (orderId.Length == 0 || !orderId.All(char.IsAsciiDigit) ||
            Text(r, 2) != clientOrderId || Text(r, 3) != product ||
            Amount(r, 7) != amount || Text(r, 8) != "MARKET")
        {
            throw new InvalidDataException("Bitfinex 返回的订单与送单信息不一致，请核对订单。");
        }

        var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
        {
            ExchangeOrderId = orderId,
            PositionBeforeClose = target?.Describe(),
            SubmittedAtMilliseconds = submitted.ToUnixTimeMilliseconds()
        };
        return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT", orderId,
            referencePrice, submitted, watch.Elapsed, ct => ReadFillsAsync(symbol, product, orderId, isBuy, reduceOnly, ct))
        {
            ReadFinalCloseOrder = target is null ? null :
                ct => ReadFinalClearAsync(attempt, !isBuy, ct),
            RequiresFinalCloseProof = target is not null
        };
    }

    /// <summary>
    /// Reads the trades of one order. Each must match the product, order id and buy direction with
    /// a positive price, and a repeated trade id must carry identical data.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string product, string orderId, bool isBuy, bool closing, CancellationToken token)
    {
        var rows = await PostAsync($"/v2/auth/r/order/{product}:{orderId}/trades", "{}", token);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            var id = Text(row, 0);
            var quantity = Amount(row, 4);
            var price = Amount(row, 5);
            if (id.Length == 0 || Text(row, 1) != product || Text(row, 3) != orderId ||
                quantity == 0 || isBuy != quantity > 0 || price <= 0)
            {
                throw new InvalidDataException("Bitfinex 分笔成交与委托不符。");
            }

            var fill = new TradeFill(FillTime(row), Exchange, symbol, isBuy ? "买" : "卖",
                isBuy != closing ? "多仓" : "空仓",
                price, Math.Abs(quantity), "币", Number(row, 9), FeeAsset(row), closing ? null : 0,
                orderId, id);
            if (fills.TryGetValue(id, out var existing) && existing != fill)
            {
                throw new InvalidDataException("Bitfinex 返回了冲突的成交数据。");
            }
            fills[id] = fill;
        }
        return fills.Values.ToArray();
    }

    /// <summary>
    /// Collects fills for one supported product, or all of them when symbol is null, newest first.
    /// With retainOnCancellation, cancellation stops paging and returns what was gathered instead
    /// of throwing.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        bool retainOnCancellation = false)
    {
        const int Limit = 10000;
        var selected = symbol is null ? null : ApiSymbol(symbol);
        if (from > to)
        {
            return [];
        }
        var path = selected is null
            ? "/v2/auth/r/trades/hist" : "/v2/auth/r/trades/" + selected + "/hist";

        // Iterate over inclusive millisecond windows. A window that returns
        // 10,000 rows may be incomplete, so it is split in half.
        var windows = new Stack<(long From, long To)>();
        // Both bounds are truncated to milliseconds, so the window can reach slightly before from;
        // the time check below drops those rows.
        windows.Push((from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds()));
        var fills = new Dictionary<(string Symbol, string TradeId), TradeFill>();
        while (windows.TryPop(out var window))
        {
            var body = JsonSerializer.Serialize(new
            {
                start = window.From,
                end = window.To,
                limit = Limit,
                sort = -1
            });
            JsonElement rows;
            try
            {
                rows = await PostAsync(path, body, token);
            }
            catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
            {
                break;
            }
            if (rows.GetArrayLength() >= Limit)
            {
                if (window.From == window.To)
                {
                    throw new InvalidDataException("Bitfinex 同一毫秒的成交达到接口上限，查询不完整。");
                }
                var middle = window.From + (window.To - window.From) / 2;
                // The upper half is pushed last and searched first; the result does not depend on
                // this order, since rows are merged by key and sorted at the end.
                windows.Push((window.From, middle));
                windows.Push((middle + 1, window.To));
                continue;
            }

            foreach (var row in rows.EnumerateArray())
            {
                var rowProduct = Text(row, 1);
                if (!IsSupportedProduct(rowProduct) || selected is not null && rowProduct != selected)
                {
                    continue;
                }

                var time = FillTime(row);
                var milliseconds = time.ToUnixTimeMilliseconds();
                // A row outside the requested window means the paging cannot be trusted, so it
                // throws instead of skipping.
                if (milliseconds < window.From || milliseconds > window.To)
                {
                    throw new InvalidDataException("Bitfinex 成交时间超出查询分页范围。");
                }
                if (time < from || time > to)
                {
                    continue;
                }
                var tradeId = Text(row, 0);
                var orderId = Text(row, 3);
                var feeCurrency = FeeAsset(row);
                var quantity = Amount(row, 4);
                var price = Amount(row, 5);
                if (!HasId(tradeId) || !HasId(orderId) || quantity == 0 || price <= 0)
                {
                    throw new InvalidDataException("Bitfinex 历史成交回报无效。");
                }

                var symbolForRow = rowProduct[1..];
                var fill = new TradeFill(time, Exchange, symbolForRow,
                    quantity > 0 ? "买" : "卖", "未确认", price, Math.Abs(quantity), "币",
                    feeCurrency.Length > 0 ? Number(row, 9) : null,
                    feeCurrency, null, orderId, tradeId);
                // Keyed by product and trade id, because overlapping windows can return the same
                // trade twice.
                if (fills.TryGetValue((symbolForRow, tradeId), out var existing) && existing != fill)
                {
                    throw new InvalidDataException("Bitfinex 返回了冲突的历史成交。");
                }
                fills[(symbolForRow, tradeId)] = fill;
            }
        }

        return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
    }

    private async Task<JsonElement> GetAsync(string path, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, PublicAddress + path);
        // Public market data must not be served from a cache.
        request.Headers.CacheControl = new() { NoCache = true };
        return await SendAsync(request, token);
    }

    private async Task<JsonElement> PostAsync(string path, string body, CancellationToken token)
    {
        // The lock is taken before the nonce is made and held until the response arrives, so a
        // later nonce is never sent before an earlier one.
        await PrivateRequest.WaitAsync(token);
        try
        {
            // Nonce is the clock in microseconds, forced above the last one issued.
            var nonce = Next(ref _lastNonce, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000)
                .ToString(CultureInfo.InvariantCulture);
            // The signature is a lowercase hex HMAC-SHA384 over "/api" plus path, nonce and body,
            // so the body sent must be exactly the string signed.
            var signature = HMACSHA384.HashData(Encoding.UTF8.GetBytes(_apiSecret),
                Encoding.UTF8.GetBytes("/api" + path + nonce + body));
            using var request = new HttpRequestMessage(HttpMethod.Post, PrivateAddress + path);
            // Wallet reads and all signed calls in clear-only mode also forbid storing the
            // response in caches.
            if (path == WalletsPath || AccountClearOnly)
            {
                request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            }
            request.Headers.Add("bfx-apikey", _apiKey);
            request.Headers.Add("bfx-nonce", nonce);
            request.Headers.Add("bfx-signature", Convert.ToHexString(signature).ToLowerInvariant());
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return await SendAsync(request, token);
        }
        finally
        {
            PrivateRequest.Release();
        }
    }

    /// <summary>
    /// Fails on a non-success status, on a cached reply where freshness is required, on a body that
    /// is not a JSON array, or on an array whose first element is the error marker.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        using var response = await (_transport ?? Client).SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // A positive Age header means a cache served the response; it is refused for wallet reads
        // and for any signed call in clear-only mode.
        if (request.RequestUri?.AbsolutePath == WalletsPath &&
            response.Headers.Age is { } age &&
            age > TimeSpan.Zero)
        {
            throw new InvalidDataException("Bitfinex 返回了缓存的钱包余额。");
        }
        if (AccountClearOnly && request.Method == HttpMethod.Post &&
            response.Headers.Age is { } clearAge && clearAge > TimeSpan.Zero)
        {
            throw new InvalidDataException("Bitfinex 返回了缓存的清仓数据。");
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array || Text(root, 0) is "error" or "ERROR")
        {
            throw new InvalidDataException("Bitfinex 接口返回错误。");
        }
        // Cloned because the document is disposed when this method returns.
        return root.Clone();
    }

    private readonly string _apiKey;
    private readonly string _apiSecret;
    private readonly HttpClient _transport;

    public BitfinexTradingVenue(string key, string secret, HttpClient transport = null)
    {
        _apiKey = key;
        _apiSecret = secret;
        _transport = transport;
    }

    /// <summary>
    /// Lock-free: retries until the swap succeeds. It returns the clock or the previous value plus
    /// one, whichever is larger, so with a previous value of 1000 and a clock of 1000 it returns
    /// 1001.
    /// </summary>
    private static long Next(ref long lastValue, long clock)
    {
        while (true)
        {
            var previous = Interlocked.Read(ref lastValue);
            var next = Math.Max(clock, previous + 1);
            if (Interlocked.CompareExchange(ref lastValue, next, previous) == previous)
            {
                return next;
            }
        }
    }

    /// <summary>
    /// Throws for unconfigured symbols; otherwise adds the 't' prefix the endpoints use.
    /// </summary>
    private static string ApiSymbol(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
        {
            throw new ArgumentException("Bitfinex 合约代码无效。", nameof(symbol));
        }
        return "t" + symbol;
    }

    /// <summary>
    /// Accepts only 't'-prefixed products whose remainder is a configured symbol.
    /// </summary>
    private static bool IsSupportedProduct(string product) =>
        product.StartsWith('t') &&
        PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, product[1..]));

    /// <summary>
    /// Accepts only plain digits with a value above zero.
    /// </summary>
    private static bool HasId(string value) =>
        ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;

    /// <summary>
    /// UST and USTF0 are both reported as USDT; any other value, including empty, is passed
    /// through.
    /// </summary>
    private static string FeeAsset(JsonElement row) => Text(row, 10) switch
    {
        "UST" or "USTF0" => "USDT",
        var asset => asset
    };

    /// <summary>
    /// Field 2 must be whole Unix milliseconds; anything else throws.
    /// </summary>
    private static DateTimeOffset FillTime(JsonElement row)
    {
        if (!long.TryParse(Text(row, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var milliseconds))
        {
            throw new InvalidDataException("Bitfinex 成交时间无效。");
        }
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
    }

    /// <summary>
    /// Returns an undefined element for non-arrays and out-of-range indexes, so callers can probe
    /// fields without exceptions.
    /// </summary>
    private static JsonElement At(JsonElement row, int index) =>
        row.ValueKind == JsonValueKind.Array && row.GetArrayLength() > index ? row[index] : default;

    /// <summary>
    /// Strings and numbers come back as text, and every other kind as an empty string.
    /// </summary>
    internal static string Text(JsonElement row, int index)
    {
        var value = At(row, index);
        return value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";
    }

    /// <summary>
    /// NumberStyles.Float also accepts exponents; missing or non-numeric fields give null.
    /// </summary>
    internal static decimal? Number(JsonElement row, int index) =>
        decimal.TryParse(Text(row, index), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Needs a positive bid, an ask no lower than it, and positive values in the fields one and
    /// three after the first; otherwise null. A missing ask fails the lifted comparison.
    /// </summary>
    internal static PositionBook? ReadTickerBook(JsonElement ticker, int firstField) =>
        Number(ticker, firstField) is > 0 and var bid &&
        Number(ticker, firstField + 2) is var ask &&
        ask >= bid &&
        Number(ticker, firstField + 1) is > 0 &&
        Number(ticker, firstField + 3) is > 0
            ? new PositionBook(bid, ask.Value)
            : null;

    /// <summary>
    /// Like Number, but a missing or non-numeric field throws, naming the field index.
    /// </summary>
    private static decimal Amount(JsonElement row, int index) =>
        Number(row, index) ?? throw new InvalidDataException($"Bitfinex 响应缺少数值字段 {index}。");

    /// <summary>
    /// A position as seen by this code; value equality over all five fields is what
    /// CheckClearTargetAsync uses to detect changes.
    /// </summary>
    private sealed record ClearHolding(
        long Id, decimal Net, decimal Entry, long? Created, long? Updated)
    {
        /// <summary>
        /// Passes the absolute net, so both longs and shorts are described by a positive quantity.
        /// </summary>
        internal ClosePositionBefore Describe() =>
            new(Id, 0, 0, Math.Abs(Net), Created, null, Updated, null, Entry, null);
    }

    /// <summary>
    /// Filled is in units, and Created and Updated are the order's Unix millisecond times.
    /// </summary>
    private sealed record ClearOrder(string Id, decimal Filled, long Created, long Updated);
}

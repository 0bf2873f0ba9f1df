/*
 * Wraps the exchange's signed REST API for USDT perpetual futures: the available USDT balance,
 * open positions, order history, and closing a position by its id. Every request goes through
 * SendAsync, which signs it, rejects cached or non-zero-code replies, and returns a detached copy
 * of the "data" element. Order history is read by ReadTradeOrderPagesAsync with a per-row parse
 * delegate. The cross-instrument recent history is then enriched per symbol from per-instrument
 * history through TryMergeOrderDetails. Position reads share ReadPositionRowsAsync and
 * ParsePosition, and closing hands its retry and recovery flow to PositionIdClose.ExecuteAsync
 * with a re-read callback and a DELETE callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal sealed partial class CoinwAccount
    : IPositionIdCloseVenue
{
    private readonly HttpClient httpClient;
    private readonly string apiKey;
    /// <summary>
    /// Used only as the HMAC-SHA256 key in SendAsync, as UTF-8 bytes.
    /// </summary>
    private readonly string apiSecret;
    internal const string Name = "CoinW";
    /// <summary>
    /// Paths are relative to the host fixed in SendAsync, and any query a caller appends is part of
    /// the signed path.
    /// </summary>
    private const string AssetsPath = "/v1/perpum/account/getUserAssets";
    private const string PositionsPath = "/v1/perpum/positions/all";
    private const string ClosePath = "/v1/perpum/positions";
    /// <summary>
    /// Per-instrument history; the caller appends "?instrument=X&amp;" so the page parameters can
    /// be concatenated directly.
    /// </summary>
    private const string TradeOrdersPath = "/v1/perpum/orders/deals/history";
    /// <summary>
    /// Cross-instrument history; "?" is appended before the page parameters.
    /// </summary>
    private const string RecentOrdersPath = "/v1/perpum/orders/history";

    public CoinwAccount(
        HttpClient client,
        string key,
        string secret
    )
    {
        httpClient = client;
        apiKey = key;
        apiSecret = secret;
    }

    /// <summary>
    /// A missing or non-numeric availableUsdt field throws rather than reading as zero.
    /// </summary>
    internal async Task<decimal>
        ReadUsdtAvailableBalanceAsync(
            CancellationToken token
        )
    {
        JsonElement data =
            await SendAsync(
                HttpMethod.Get,
                AssetsPath +
                    "?quote=usdt",
                null,
                token
            );
        return Number(data,
                "availableUsdt")
                    is decimal
                    available
            ? available
            : throw new InvalidDataException(
                "CoinW 未返回 USDT 可用余额。"
            );
    }

    /// <summary>
    /// The symbol is checked first, then its last four characters are stripped to get the asset the
    /// endpoint expects, e.g. "BTCUSDT" gives "BTC". Pages are spaced 250 ms apart.
    /// </summary>
    internal Task<
        (CoinwTradeOrder[] Orders,
        bool Complete)
    > ReadTradeOrdersAsync(
        string symbol,
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token)
    {
        var target = new PerpetualInstrument(
            Name, symbol);
        if (!PerpetualPairConfiguration.Supports(
                target))
            throw new ArgumentException(
                "请输入 CoinW USDT 永续合约代码，例如 BTCUSDT。",
                nameof(symbol));
        string asset = symbol[..^4];
        return ReadTradeOrderPagesAsync(
            TradeOrdersPath + "?instrument=" +
                Uri.EscapeDataString(asset) + "&",
            from,
            to,
            250,
            row =>
            {
                // Here a row for another instrument is treated as corrupt data, unlike the recent
                // reader, which skips rows it cannot use.
                if (!string.Equals(
                        Text(row, "instrument"),
                        asset,
                        StringComparison
                            .OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "CoinW 返回的订单与所选合约不符。");
                return ParseTradeOrder(
                    row,
                    symbol,
                    false);
            },
            token);
    }

    /// <summary>
    /// Pages are spaced 450 ms apart. Rows whose contractType is not "1", or whose upper-cased
    /// instrument is empty or holds anything other than ASCII letters and digits, are skipped. The
    /// rest are parsed with the symbol built as asset + "USDT".
    /// </summary>
    internal async Task<
        (CoinwTradeOrder[] Orders,
        bool Complete)
    > ReadRecentTradeOrdersAsync(
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token)
    {
        var page =
            await ReadTradeOrderPagesAsync(
                RecentOrdersPath + "?",
                from,
                to,
                450,
                row =>
                {
                    string asset =
                        Text(row,
                            "instrument")
                        .ToUpperInvariant();
                    if (Text(row,
                            "contractType") !=
                            "1" ||
                        asset.Length == 0 ||
                        !asset.All(
                            ch =>
                                char.IsAsciiLetterUpper(
                                    ch) ||
                                char.IsAsciiDigit(
                                    ch)))
                        return null;
                    return ParseTradeOrder(
                        row,
                        asset + "USDT",
                        true);
                },
                token);
        // Complete also requires the window to span at most 7 days: with from = to − 10 days the
        // result is incomplete even if paging ended normally.
        return (
            page.Orders,
            page.Complete &&
                from >= to.AddDays(-7));
    }

    /// <summary>
    /// Reads the recent cross-instrument history, then for each symbol reads that instrument's
    /// history for the three months before `to` and merges fee, net profit and missing quantity
    /// into orders with a unique matching detail row. Enrichment stops at the first failure or
    /// cancellation, and the orders gathered so far are returned with the count that was enriched.
    /// </summary>
    internal async Task<
        (CoinwTradeOrder[] Orders,
        bool Complete,
        int MatchedDetails)
    > ReadRecentTradeOrdersWithDetailsAsync(
        DateTimeOffset from,
        DateTimeOffset to,
        CancellationToken token,
        IProgress<(int Matched, int Total)>?
            progress = null)
    {
        var page = await ReadRecentTradeOrdersAsync(
            from,
            to,
            token);
        CoinwTradeOrder[] orders =
            page.Orders;
        bool complete = page.Complete;
        int matched = 0;
        progress?.Report((matched,
            orders.Length));
        // Groups keep each order's index so enriched copies can be written back in place without
        // reordering the array.
        var groups = orders
            .Select((order, index) =>
                (order.Symbol, index))
            .GroupBy(item => item.Symbol,
                StringComparer.Ordinal);
        // Makes the 250 ms pause happen between symbol requests but not before the first.
        bool requested = false;
        foreach (IGrouping<string,
            (string Symbol, int Index)> contract
                in groups)
            try
            {
                if (requested)
                    await Task.Delay(250,
                        token);
                token.ThrowIfCancellationRequested();
                requested = true;
                var oneMonth =
                    await
                    ReadTradeOrdersAsync(
                        contract.Key,
                        to.AddMonths(-3),
                        to,
                        token);
                // An incomplete detail read stops enrichment for this and every later symbol; the
                // Complete flag returned reflects only the recent read.
                if (!oneMonth.Complete)
                    break;
                ILookup<string,
                    CoinwTradeOrder> details =
                        oneMonth.Orders
                            .ToLookup(
                                order =>
                                    order.OrderId,
                                StringComparer
                                    .Ordinal);
                foreach ((string _, int index)
                    in contract)
                {
                    CoinwTradeOrder order =
                        orders[index];
                    // Taking two rows is enough to tell a unique match from an ambiguous one; only
                    // exactly one row, not older than `from`, is merged.
                    CoinwTradeOrder[] rows =
                        [.. details[
                            order.OrderId]
                                .Take(2)];
                    if (rows.Length == 1 &&
                        rows[0].Time >= from &&
                        TryMergeOrderDetails(
                            order,
                            rows[0],
                            out CoinwTradeOrder
                                enriched))
                    {
                        orders[index] =
                            enriched;
                        matched++;
                    }
                }
                progress?.Report((matched,
                    orders.Length));
            }
            catch (OperationCanceledException)
            when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            when (
                exception is
                    HttpRequestException or
                    InvalidDataException or
                    JsonException or
                    KeyNotFoundException or
                    InvalidOperationException or
                    OperationCanceledException)
            {
                Logger.Log(
                    "CoinW 全品种订单详情查询中止于 " +
                    contract.Key + "：" +
                    exception.Message);
                break;
            }
        // Matched counts orders actually replaced by a merged copy.
        return (orders, complete, matched);
    }

    /// <summary>
    /// Reads newest-first pages of 100 rows, pausing the given milliseconds between requests,
    /// until a short page or a row older than from. Complete is false when 50 pages end first.
    /// Rows that parse to null are skipped; a record seen twice must be identical.
    /// </summary>
    private async Task<(CoinwTradeOrder[] Orders, bool Complete)> ReadTradeOrderPagesAsync(
        string path, DateTimeOffset from, DateTimeOffset to, int pauseMilliseconds,
        Func<JsonElement, CoinwTradeOrder?> parse, CancellationToken token)
    {
        var orders = new Dictionary<string, CoinwTradeOrder>(StringComparer.Ordinal);
        // Fifty pages of 100 rows cap a read at 5000 rows.
        for (int page = 1; page <= 50; page++)
        {
            if (page > 1)
                await Task.Delay(pauseMilliseconds, token);
            // A reply without a "rows" property throws KeyNotFoundException.
            JsonElement rows = (await SendAsync(HttpMethod.Get,
                path + FormattableString.Invariant($"page={page}&pageSize=100"), null, token)).GetProperty("rows");
            bool older = false;
            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (parse(row) is not { } order)
                    continue;
                // Because pages are newest first, any row older than `from` means later pages hold
                // only older rows, so paging stops after this page.
                older |= order.Time < from;
                // Rows newer than `to` are dropped but do not stop paging. A repeated RecordId is
                // accepted only when the whole record compares equal.
                if (order.Time >= from && order.Time <= to &&
                    !orders.TryAdd(order.RecordId, order) && orders[order.RecordId] != order)
                    throw new InvalidDataException("CoinW 返回了相互冲突的订单记录。");
            }
            // A page shorter than 100 rows is taken as the last one.
            if (older || rows.GetArrayLength() < 100)
                return ([.. orders.Values.OrderByDescending(order => order.Time)], true);
        }
        return ([.. orders.Values.OrderByDescending(order => order.Time)], false);
    }

    /// <summary>
    /// Merges only when symbol, order id, action, status and price all agree and the action is
    /// known. Contracts are compared only when both sides have them. On failure `enriched` is the
    /// unchanged order. Recent rows carry no fee or net profit, so those come from the detail row,
    /// and a missing quantity is filled from it.
    /// </summary>
    private static bool TryMergeOrderDetails(
        CoinwTradeOrder order,
        CoinwTradeOrder detail,
        out CoinwTradeOrder enriched)
    {
        enriched = order;
        if (order.Symbol != detail.Symbol ||
            order.OrderId !=
                detail.OrderId ||
            order.Action == "—" ||
            order.Action != detail.Action ||
            order.Status != detail.Status ||
            order.Price !=
                detail.Price ||
            (order.Contracts is not
                    null &&
                detail.Contracts is not
                    null &&
                order.Contracts !=
                    detail.Contracts))
            return false;
        enriched = order with
        {
            Contracts =
                order.Contracts ??
                    detail.Contracts,
            Fee = detail.Fee,
            NetProfit = detail.NetProfit
        };
        return true;
    }

    private static CoinwTradeOrder
        ParseTradeOrder(
            JsonElement row,
            string symbol,
            bool recent)
    {
        // The last millisecond of year 9999, the largest value
        // DateTimeOffset.FromUnixTimeMilliseconds accepts; larger values would make it throw.
        const long MaximumUnixMs =
            253402300799999;
        string recordId =
            Text(row, "id");
        // In recent rows the record id doubles as the order id, which is what lets
        // TryMergeOrderDetails match them against per-instrument rows' orderId.
        string orderId =
            recent
                ? recordId
                : Text(row, "orderId");
        // NumberStyles.None rejects signs, spaces and decimal points, so "-1", " 5" and "1.0" all
        // fail this check.
        if (!IsId(orderId) ||
            !long.TryParse(
                Text(row, "updatedDate"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long unixMs) ||
            unixMs is <= 0 or >
                MaximumUnixMs)
            throw new InvalidDataException(
                "CoinW 订单合约、编号或更新时间无法核对。");
        string phase =
            Text(row, "status");
        string direction =
            Text(row, "direction");
        bool entry =
            phase == "open";
        bool exit =
            phase == "close";
        bool longSide =
            direction == "long";
        bool shortSide =
            direction == "short";
        // Only open or close combined with long or short gives a named action; any other
        // combination becomes "—", which TryMergeOrderDetails refuses to merge.
        string action =
            entry && longSide ? "开多"
            : entry && shortSide ? "开空"
            : exit && longSide ? "平多"
            : exit && shortSide ? "平空"
            : "—";
        string outcome =
            Text(row, "orderStatus")
                .ToLowerInvariant() switch
            {
                "finish" => "已成交",
                "part" => "部分成交",
                "cancel" => "已撤销",
                _ => "—"
            };
        // Recent rows report an average price, while history rows take openPrice or closePrice
        // according to the phase and no price for any other phase.
        decimal? price =
            recent
                ? Number(row, "avgPrice")
                : phase == "open"
                    ? Number(row,
                        "openPrice")
                    : phase == "close"
                        ? Number(row,
                            "closePrice")
                        : null;
        // Recent rows give a quantity only when filled. History close rows use closedPiece, and
        // open rows use totalPiece only when filled.
        decimal? contracts;
        if (recent)
            contracts =
                outcome == "已成交"
                    ? Number(row,
                        "totalPiece")
                    : null;
        else
            contracts =
                phase switch
                {
                    "close" =>
                        Number(row,
                            "closedPiece"),
                    "open" when outcome == "已成交" =>
                        Number(row,
                            "totalPiece"),
                    _ => null
                };
        // A cancelled history order without a positive quantity also loses its price, so it
        // carries neither.
        if (!recent && outcome == "已撤销" &&
            (contracts is null ||
                !(contracts > 0m)))
            price = null;
        // Zero or negative prices and quantities become null. Fee is read only for history rows,
        // and net profit only for history close rows.
        return new(
            DateTimeOffset
                .FromUnixTimeMilliseconds(
                    unixMs),
            symbol,
            action,
            outcome,
            (price is
                    not null
                        and > 0)
                ? price
                : null,
            (contracts is
                    not null
                        and > 0)
                ? contracts
                : null,
            recent
                ? null
                : Number(row, "fee"),
            !recent &&
                    phase == "close"
                ? Number(row,
                    "netProfit")
                : null,
            orderId,
            recordId);
    }

    /// <summary>
    /// Projects each close target to its display holding, with the same validation and
    /// zero-quantity filtering as ReadPositionsAsync.
    /// </summary>
    internal async Task<VenueContractPosition[]>
        ReadPositionDisplaysAsync(
            string? symbol,
            CancellationToken token)
        => [..(await ReadPositionsAsync(symbol,
            token)).Select(item =>
                item.Holding)];

    public Task<PositionCloseTarget[]>
        ReadCloseTargetsAsync(
            CancellationToken token)
        => ReadPositionsAsync(null, token);

    /// <summary>
    /// True only when the attempt has a positive numeric position id and a fresh read finds that
    /// position absent or at zero quantity. Errors from the read propagate rather than returning
    /// false.
    /// </summary>
    public async Task<bool>
        VerifyMissingCloseAsync(
            PerpetualOrderAttempt
                attempt,
            bool isLong,
            CancellationToken token)
    {
        string? id =
            attempt.ExchangePositionId;
        return id is not null &&
            IsId(id) &&
            await ReadTargetAsync(
                attempt.Symbol,
                id,
                isLong,
                token) is null;
    }

    /// <summary>
    /// A null symbol returns every supported position. Rows that ParsePosition rejects and rows at
    /// zero quantity are dropped.
    /// </summary>
    internal async Task<PositionCloseTarget[]>
        ReadPositionsAsync(
            string? symbol,
            CancellationToken token)
    {
        if (symbol is not null &&
            !PerpetualPairConfiguration.Supports(
                new PerpetualInstrument(
                    Name,
                    symbol)))
            throw new ArgumentException(
                "请输入 CoinW USDT 永续合约代码，例如 BTCUSDT。",
                nameof(symbol));
        JsonElement data =
            await ReadPositionRowsAsync(token);
        return [..data.EnumerateArray()
            .Select(row =>
                ParsePosition(row, symbol))
            .OfType<PositionCloseTarget>()
            .Where(row =>
                row.Holding.Position
                    .Quantity > 0)];
    }

    public Task<string>
        ClosePositionAsync(
            PositionCloseTarget planned,
            PerpetualOrderRecovery recovery,
            Func<bool> authorized,
            CancellationToken token,
            Action<string>? reportIssue = null)
    {
        // The id must be a positive integer because ReadTargetAsync and the close request both
        // identify the position by it.
        if (!IsId(planned.Id))
            throw new InvalidDataException(
                "CoinW 持仓缺少可核对的持仓编号。");
        return PositionIdClose.ExecuteAsync(
            Name,
            planned,
            recovery,
            authorized,
            ct =>
                ReadTargetAsync(
                    planned.Holding.Symbol,
                    planned.Id,
                    planned.Holding.Position
                        .IsLong,
                    ct),
            async ct =>
            {
                // The body sends the position id as piece and the full planned quantity as
                // marketPiece.
                var data =
                    await
                    SendAsync(
                        HttpMethod.Delete,
                        ClosePath,
                        JsonSerializer.Serialize(
                            new
                            {
                                piece =
                                    planned.Id,
                                modelPrice =
                                    "execute",
                                marketPiece =
                                    planned
                                        .Holding
                                        .Position
                                        .Quantity
                            }),
                        ct);
                // An object reply yields its "value" field, or "" when that field is missing. Any
                // other reply is returned as its raw text.
                return data.ValueKind ==
                    JsonValueKind.Object
                        ? Text(data, "value")
                        : data.ToString();
            },
            token,
            reportIssue: reportIssue);
    }

    /// <summary>
    /// Returns the current state of one position by id: null when it is absent or at zero quantity.
    /// It throws when absence cannot be proven or the row no longer matches the planned symbol,
    /// side or open status.
    /// </summary>
    private async Task<PositionCloseTarget?>
        ReadTargetAsync(
            string symbol,
            string id,
            bool isLong,
            CancellationToken token)
    {
        JsonElement rows =
            await ReadPositionRowsAsync(token);
        // SingleOrDefault throws InvalidOperationException if two rows share the id.
        JsonElement data =
            rows.EnumerateArray()
                .SingleOrDefault(item =>
                    Text(item, "id") ==
                        id);
        // The default JsonElement has kind Undefined, so this branch means no row had the id.
        if (data.ValueKind ==
            JsonValueKind.Undefined)
        {
            // If any live supported row lacks a valid id, the target could be hiding under it, so
            // absence is not reported as closed.
            if (rows.EnumerateArray()
                .Any(item =>
                {
                    PositionCloseTarget?
                        position =
                            ParsePosition(item,
                                null);
                    return position is not null &&
                        position.Holding.Position
                            .Quantity >0 &&
                        !IsId(position.Id);
                }))
                throw new InvalidDataException(
                    "CoinW 持仓列表缺少编号，无法确认目标持仓是否已平。");
            return null;
        }
        PositionCloseTarget target =
            ParsePosition(data, null) ??
            throw new InvalidDataException(
                "CoinW 目标持仓已无法识别为 USDT 永续。");
        // A symbol mismatch fails even at zero quantity, while direction and "open" status are
        // checked only for a live position.
        if (target.Holding.Symbol != symbol ||
            (target.Holding.Position
                    .Quantity >
                    0 &&
                (target.Holding.Position
                        .IsLong !=
                        isLong ||
                    Text(data,
                        "status"
                    ) !=
                        "open")))
            throw new InvalidDataException(
                "CoinW 返回了不同合约或方向的持仓。");
        return target.Holding.Position
                .Quantity ==
            0
                ? null
                : target;
    }

    /// <summary>
    /// Accepts only a JSON array as the position list.
    /// </summary>
    private async Task<JsonElement>
        ReadPositionRowsAsync(
            CancellationToken token)
        => await
            SendAsync(
                HttpMethod.Get,
                PositionsPath,
                null,
                token) is
            { ValueKind:
                JsonValueKind.Array } rows
            ? rows
            : throw new InvalidDataException(
                "CoinW 返回的持仓列表无效。");

    /// <summary>
    /// Returns null for rows whose instrument and base differ, whose pair is unsupported, or whose
    /// pair is not the requested symbol. It throws for a missing or negative quantity, or a live
    /// quantity with a direction other than long or short. A zero-quantity row passes with any
    /// direction.
    /// </summary>
    private static PositionCloseTarget? ParsePosition(
        JsonElement row,
        string?
            symbol)
    {
        string asset =
            Text(row,
                "instrument")
                    .ToUpperInvariant();
        string @base =
            Text(row,
                "base")
                    .ToUpperInvariant();
        string target =
            asset + "USDT";
        if (@base != asset ||
            !PerpetualPairConfiguration
                .Supports(new(
                    Name,
                    target)) ||
            (symbol is not
                    null &&
                target !=
                    symbol))
            return null;
        decimal
            contracts =
                Number(row, "currentPiece")
                    is decimal value
                ? value
                : throw new InvalidDataException(
                    "CoinW 未返回当前持仓张数。");
        string direction =
            Text(row,
                "direction");
        if (contracts < 0 ||
            (contracts >0 &&
                direction switch
                {
                    "long" or
                    "short" =>
                        false,
                    _ =>
                        true
                }))
            throw new InvalidDataException(
                "CoinW 返回了无效的持仓方向或数量。");
        // The margin mode is shown only for codes "0" and "1"; any other value leaves it null.
        string? account =
            Text(row,
                    "positionModel")
                switch
            {
                "0" => "逐仓",
                "1" => "全仓",
                _ => null
            };
        // IsLong is true only for "long", so zero-quantity rows with another direction read as
        // short.
        return new(
            Text(row, "id"),
            new VenueContractPosition(
                target,
                new(
                    direction ==
                        "long",
                    contracts,
                    "张",
                    Number(row,
                        "openPrice"),
                    Number(row,
                        "profitUnreal"),
                    "USDT",
                    account)));
    }

    private async Task<JsonElement>
        SendAsync(
            HttpMethod method,
            string path,
            string? body,
            CancellationToken token)
    {
        string timestamp =
            DateTimeOffset.UtcNow
                .ToUnixTimeMilliseconds()
                .ToString(
                    CultureInfo
                        .InvariantCulture);
        // The signed text is timestamp, method name, path with query, and body in that order. A
        // null body adds nothing, so GET requests sign only the first three.
        byte[] signature =
            HMACSHA256.HashData(
                Encoding.UTF8
                    .GetBytes(
                        apiSecret),
                Encoding.UTF8
                    .GetBytes(
                        timestamp +
                            method.Method +
                            path +
                            body));
        using var request =
            new HttpRequestMessage(
                method,
                "https://api.coinw.com" +
                    path);
        // Caching is disabled on the request, and the Age check below rejects any reply that still
        // came from a cache.
        request.Headers.CacheControl =
            new()
            {
                NoCache = true,
                NoStore = true
            };
        request.Headers.Add(
            "api_key",
            apiKey);
        request.Headers.Add(
            "timestamp",
            timestamp);
        request.Headers.Add(
            "sign",
            Convert.ToBase64String(
                signature));
        if (body is not null)
            request.Content =
                new StringContent(
                    body,
                    Encoding.UTF8,
                    "application/json");
        using HttpResponseMessage response =
            await httpClient.SendAsync(
                request,
                token);
        response.EnsureSuccessStatusCode();
        if (response.Headers.Age >
            TimeSpan.Zero)
            throw new InvalidDataException(
                "CoinW 返回了缓存的账户数据。");
        using JsonDocument document =
            JsonDocument.Parse(
                await response.Content
                    .ReadAsByteArrayAsync(
                        token));
        JsonElement root =
            document.RootElement;
        // Text renders a JSON number and a string alike, so both code 0 and "0" pass. A missing
        // code yields "" and fails.
        if (Text(root, "code") !=
                "0" ||
            !root.TryGetProperty(
                "data",
                out JsonElement data))
            throw new InvalidDataException(
                $"CoinW {path} 返回错误码 {Text(
                    root,
                    "code")}。");
        // Clone detaches the element from the JsonDocument, which is disposed when this method
        // returns.
        return data.Clone();
    }

    /// <summary>
    /// Accepts only plain positive decimal integers within long range; "0", "-5", "+5" and "" are
    /// rejected.
    /// </summary>
    private static bool IsId(string value)
        => long.TryParse(value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long id) &&
            id > 0;

    /// <summary>
    /// Strings and numbers come back as text. Null, boolean, object or array values, a missing
    /// field, or a non-object row all give "".
    /// </summary>
    private static string Text(
        JsonElement row,
        string field)
        => row.ValueKind ==
                JsonValueKind.Object &&
            row.TryGetProperty(
                field,
                out JsonElement value) &&
            value.ValueKind is
                JsonValueKind.String or
                JsonValueKind.Number
                ? value.ToString()
                : "";

    /// <summary>
    /// Float style accepts a decimal point, sign and exponent but not thousands separators, e.g.
    /// "1.5e2" gives 150 and "1,000" gives null. An empty field also gives null.
    /// </summary>
    private static decimal? Number(
        JsonElement row,
        string field)
        => decimal.TryParse(
                Text(row, field),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out decimal value)
            ? value
            : null;
}

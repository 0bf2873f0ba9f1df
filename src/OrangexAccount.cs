/*
 * Adapts the exchange's JSON-RPC private API to the app's perpetual-venue interfaces. It reads
 * USDT equity, open positions, close targets and trade fills, and it closes positions. Each public
 * operation first gets a bearer token from AuthenticateAsync for a scope string. It then makes one
 * or more CallAsync requests, each posting a JSON-RPC envelope with an incrementing id and
 * returning a cloned "result" element. ParsePositions turns position rows into PositionCloseTarget
 * records, keeping supported instruments only. Closes go through PositionIdClose.ExecuteAsync,
 * with callbacks that re-read the target and submit the order; position id "0" marks a one-way
 * position, which is closed by a reduce-only market order tagged with a random custom id and
 * verified by finding that order's terminal state.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>OrangeX USDT 永续合约账户与持仓券商适配器。</summary>
internal sealed class OrangexAccount(
    string key,
    string secret,
    HttpClient? client = null) : IPerpetualEquityVenue, IPositionIdCloseVenue
{
    private static readonly Uri ApiEndpoint = new("https://api.orangex.com/api/v1");
    /// <summary>
    /// Fallback client used when none is injected. With redirects off, a 3xx response reaches
    /// EnsureSuccessStatusCode in CallAsync and throws there.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All });
    internal const string Name = "OrangeX";
    internal const string Suffix = "-USDT-PERPETUAL";
    /// <summary>
    /// Used both as the currency filter in position and trade queries and as the property name read
    /// from the asset result.
    /// </summary>
    private const string Currency = "PERPETUAL";
    /// <summary>限制账户响应占用的内存。</summary>
    private const int ResponseLimit = 4 * 1024 * 1024;
    private readonly string _key = key;
    private readonly string _secret = secret;
    private readonly HttpClient? _client = client;
    /// <summary>
    /// Incremented atomically for every call, so each request gets a distinct id that CallAsync
    /// matches against the response.
    /// </summary>
    private int _requestId;

    /// <summary>读取账户权益：钱包余额加未实现盈亏。</summary>
    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
    {
        var access = await AuthenticateAsync("account:read wallet:read", token);
        var result = await CallAsync("/private/get_assets_info", new { currencies = new[] { Currency } }, access, token);
        // GetProperty throws if the asset result has no entry under this key.
        var asset = result.GetProperty(Currency);
        // For example, wallet_balance 1000 and total_upl -25.5 give 974.5. If either field is
        // missing or not numeric, the result is null rather than a partial sum.
        return Number(asset, "wallet_balance") is { } balance && Number(asset, "total_upl") is { } profit ? balance + profit : null;
    }

    /// <summary>读取账户内受支持的 OrangeX 永续持仓。</summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
        => (await ReadPositionTargetsAsync(symbol, token)).Select(static target => target.Holding).ToArray();

    /// <summary>读取全部受支持合约的可平仓目标。</summary>
    public Task<PositionCloseTarget[]> ReadCloseTargetsAsync(CancellationToken token)
        => ReadPositionTargetsAsync(null, token);

    /// <summary>Both 模式固定返回 0，它不是两个合约侧共享的安全持仓编号。</summary>
    public bool ReusesPositionIdAcrossSides(string id) => id == "0";

    /// <summary>核对未见回报的平仓：目标仓位已不存在，且单向持仓的平仓单已终结。</summary>
    public async Task<bool> VerifyMissingCloseAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        // Only canonical non-negative decimal ids pass, so "007", "-1" or "" return false and the
        // close is never confirmed.
        var id = attempt.ExchangePositionId;
        if (id is null || !TryPositionId(id, out var positionId))
        {
            return false;
        }

        ValidateSymbol(attempt.Symbol);
        var access = await AuthenticateAsync("account:read trade:read", token);
        // The target must be gone. A positive id is unique, so absence is enough. Id 0 can be
        // reused by a new one-way position, so the recorded close order must also be found in a
        // terminal state.
        return await ReadCloseTargetAsync(attempt.Symbol, id, isLong, access, token) is null
            && (positionId > 0 || await IsTerminalOneWayCloseAsync(attempt, isLong, access, token));
    }

    private async Task<PositionCloseTarget[]> ReadPositionTargetsAsync(string? symbol, CancellationToken token)
    {
        // A null symbol means all supported instruments; an unsupported symbol throws
        // ArgumentException before any request.
        ValidateSymbol(symbol);
        var access = await AuthenticateAsync("account:read trade:read", token);
        var positions = await ReadPositionRowsAsync(access, token);
        return ParsePositions(positions, symbol);
    }

    /// <summary>按持仓编号提交市价平仓；单向持仓（编号 0）改用带自定义编号的 reduce-only 市价单。</summary>
    public async Task<string> ClosePositionAsync(
        PositionCloseTarget planned,
        PerpetualOrderRecovery recovery,
        Func<bool> authorized,
        CancellationToken token,
        Action<string>? reportIssue = null)
    {
        var symbol = planned.Holding.Symbol;
        ValidateSymbol(symbol);
        // Rejecting here happens before authentication, so a malformed id never leads to an order.
        if (!TryPositionId(planned.Id, out var positionId))
        {
            throw new InvalidDataException("OrangeX 未返回明确的持仓编号。");
        }

        // Only one-way closes get a client id (32 hex characters); it is sent as custom_order_id
        // and lets a later check find the order in history when no exchange order id was recorded.
        var clientId = positionId == 0 ? Guid.NewGuid().ToString("N") : "";
        // With requireTrading, a token whose granted scope lacks trade:read_write throws before
        // any order is sent.
        var access = await AuthenticateAsync("account:read trade:read_write", token, requireTrading: true);
        // Captures this call's token so PositionIdClose can re-read the target before and after
        // submitting.
        async Task<PositionCloseTarget?> readCloseTarget(CancellationToken ct) => await ReadCloseTargetAsync(symbol, planned.Id, planned.Holding.Position.IsLong, access, ct);

        // Closes the planned quantity as captured earlier; it is not re-read from the exchange.
        var quantity = planned.Holding.Position.Quantity;
        return await PositionIdClose.ExecuteAsync(
            Name,
            planned,
            recovery,
            authorized,
            readCloseTarget,
            async ct =>
            {
                // Id 0 sells to close a long or buys to close a short, with position_id BOTH and
                // reduce_only. Any other id uses close_position with that numeric id.
                var result = positionId == 0
                    ? await CallAsync(
                        planned.Holding.Position.IsLong ? "/private/sell" : "/private/buy",
                        new { instrument_name = symbol, type = "market", amount = quantity, position_id = "BOTH", reduce_only = true, custom_order_id = clientId },
                        access,
                        ct)
                    : await CallAsync(
                        "/private/close_position",
                        new { instrument_name = symbol, position_id = positionId, type = "market", amount = quantity },
                        access,
                        ct);
                // Yields "" when the response has no order id.
                return Text(result.GetProperty("order"), "order_id");
            },
            token,
            clientId,
            (attempt, isLong, ct) => IsTerminalOneWayCloseAsync(attempt, isLong, access, ct),
            usesContractAndSide: ReusesPositionIdAcrossSides,
            reusesPositionSlot: positionId == 0,
            reportIssue: reportIssue);
    }

    private async Task<PositionCloseTarget?> ReadCloseTargetAsync(string symbol, string id, bool isLong, string access, CancellationToken token)
    {
        // Reads every perpetual position, not only the target symbol's, so that an id appearing on
        // another contract can be detected.
        var result = await ReadPositionRowsAsync(access, token);
        // 编号跨方向复用时需再核对方向；编号唯一时，出现在其他合约上即视为数据异常。
        var sideMustMatch = ReusesPositionIdAcrossSides(id);
        if (!sideMustMatch
            && result.EnumerateArray().Any(row => Text(row, "pos_id") == id && Text(row, "instrument_name") != symbol))
        {
            throw new InvalidDataException("OrangeX 返回的持仓编号与目标合约不符。");
        }
        var positions = ParsePositions(result, symbol);
        // If any row of the symbol has a malformed id, the code cannot tell whether the target
        // still exists, so it throws instead of returning null.
        if (positions.Any(position => !TryPositionId(position.Id, out _)))
        {
            throw new InvalidDataException("OrangeX 缺少该合约的持仓编号，无法核对目标仓位。");
        }
        // SingleOrDefault throws if two rows of this symbol share the id.
        var owner = positions.SingleOrDefault(position => position.Id == id);
        // For id "0", a row on the opposite side is a different position. A long target with only
        // a short id-0 row therefore returns null, meaning the target is gone.
        return sideMustMatch && owner is not null && owner.Holding.Position.IsLong != isLong ? null : owner;
    }

    private async Task<bool> IsTerminalOneWayCloseAsync(PerpetualOrderAttempt attempt, bool isLong, string access, CancellationToken token)
    {
        // Only one-way attempts can be verified this way; every other attempt returns false.
        if (attempt.ExchangePositionId != "0")
        {
            return false;
        }

        JsonElement order;
        // A parseable exchange order id is looked up directly. Otherwise the custom client id is
        // searched for in order history.
        if (PositionIdClose.ParseId(attempt.ExchangeOrderId) is not null)
        {
            var state = await CallAsync(
                "/private/get_order_state",
                new { order_id = attempt.ExchangeOrderId },
                access,
                token);
            // The state may arrive as an array or an object. An array with several elements makes
            // SingleOrDefault throw. An empty array gives a default element whose order_id reads
            // as "", so the id check fails.
            order = state.ValueKind == JsonValueKind.Array
                ? state.EnumerateArray().SingleOrDefault()
                : state;
            if (Text(order, "order_id") != attempt.ExchangeOrderId)
            {
                return false;
            }
        }
        else
        {
            // Without a client id the order cannot be located, so the close stays unconfirmed.
            if (string.IsNullOrWhiteSpace(attempt.ClientOrderId))
            {
                return false;
            }
            order = await FindOneWayCloseInHistoryAsync(attempt.Symbol, attempt.ClientOrderId, access, token);
        }

        // The order must match the attempt on id format, symbol, closing direction, market type,
        // reduce_only true and amount, with filled_amount between 0 and OrderUnits. A default
        // element from an unsuccessful history search fails the first check.
        if (PositionIdClose.ParseId(Text(order, "order_id")) is null
            || Text(order, "instrument_name") != attempt.Symbol
            || Text(order, "direction") != (isLong ? "sell" : "buy")
            || Text(order, "order_type") != "market"
            || !order.TryGetProperty("reduce_only", out var reduceOnly)
            || reduceOnly.ValueKind != JsonValueKind.True
            || Number(order, "amount") != attempt.OrderUnits
            || Number(order, "filled_amount") is not { } filled
            || filled < 0 || filled > attempt.OrderUnits)
        {
            return false;
        }

        // For example, with OrderUnits 5: "filled" with 5 filled is true and with 3 filled is
        // false; a cancelled order is true whatever it filled; "rejected" is true only with
        // nothing filled; open or unknown states are false.
        return Text(order, "order_state") switch
        {
            "filled" => filled == attempt.OrderUnits,
            "canceled" or "cancelled" => true,
            "rejected" => filled == 0,
            _ => false
        };
    }

    private async Task<JsonElement> FindOneWayCloseInHistoryAsync(string symbol, string clientId, string access, CancellationToken token)
    {
        // At most three pages of 100 are scanned, so a matching order beyond the first 300 history
        // entries is not found.
        for (var page = 0; page < 3; page++)
        {
            var orders = await CallAsync("/private/get_order_history_by_instrument", new
            {
                instrument_name = symbol,
                count = 100,
                offset = page * 100
            }, access, token);
            // SingleOrDefault throws if one page holds two orders with the same custom id.
            var match = orders.EnumerateArray().SingleOrDefault(order => Text(order, "custom_order_id") == clientId);
            if (match.ValueKind != JsonValueKind.Undefined)
            {
                return match;
            }
            // A short page means the history is exhausted.
            if (orders.GetArrayLength() < 100)
            {
                break;
            }
        }
        // The default element has kind Undefined; Text reads "" from it, so the caller rejects it.
        return default;
    }

    private Task<JsonElement> ReadPositionRowsAsync(string access, CancellationToken token)
        => CallAsync("/private/get_positions", new { currency = Currency, kind = "perpetual" }, access, token);

    private static PositionCloseTarget[] ParsePositions(JsonElement result, string? symbol)
    {
        var holdings = new List<PositionCloseTarget>();
        foreach (var row in result.EnumerateArray())
        {
            var instrument = Text(row, "instrument_name");
            // Unsupported instruments, and instruments other than a requested symbol, are skipped
            // without error.
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, instrument))
                || symbol is not null && instrument != symbol)
            {
                continue;
            }
            var quantity = Amount(row, "size");
            // Rows with zero size are closed slots and are skipped.
            if (quantity == 0)
            {
                continue;
            }
            var direction = Text(row, "direction");
            // A buy with negative size is rejected, but a sell may be signed either way; its
            // absolute size is kept, so sell with size -2 becomes a short of 2.
            if (direction is not ("buy" or "sell") || direction == "buy" && quantity < 0)
            {
                throw new InvalidDataException("OrangeX 持仓方向或数量无效。");
            }
            // Any other margin type, including a missing one, is shown as null.
            var margin = Text(row, "margin_type").ToLowerInvariant() switch
            {
                "cross" or "crossed" => "全仓",
                "isolated" => "逐仓",
                _ => null
            };
            holdings.Add(new PositionCloseTarget(
                Text(row, "pos_id"),
                new VenueContractPosition(
                    instrument,
                    new VenuePositionDisplay(
                        IsLong: direction == "buy",
                        Quantity: Math.Abs(quantity),
                        Unit: "币",
                        EntryPrice: Number(row, "average_price"),
                        UnrealizedPnl: Number(row, "floating_profit_loss"),
                        PnlAsset: "USDT",
                        Margin: margin))));
        }
        // Rows keep the order the exchange returned them in.
        return [.. holdings];
    }

    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        ValidateSymbol(symbol);
        var access = await AuthenticateAsync("trade:read", token);
        // 起止时间按闭区间处理；结果未取完时把时间窗口二分后继续查询。
        var windows = new Stack<(long Start, long End)>();
        windows.Push((from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds()));
        var fills = new Dictionary<(string Symbol, string OrderId, string Id), TradeFill>();
        while (windows.TryPop(out var window))
        {
            var method = symbol is null ? "/private/get_user_trades_by_currency" : "/private/get_user_trades_by_instrument";
            var request = new Dictionary<string, object>
            {
                ["start_timestamp"] = window.Start,
                ["end_timestamp"] = window.End,
                ["count"] = 100
            };
            if (symbol is null)
            {
                request["currency"] = Currency;
                request["kind"] = "perpetual";
            }
            else
            {
                request["instrument_name"] = symbol;
            }
            JsonElement result;
            try
            {
                // A cancellation from the caller stops the loop, and the fills gathered so far are
                // returned. A cancellation from CallAsync's 8-second deadline is not caught and
                // propagates.
                result = await CallAsync(method, request, access, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            // has_more means the window was truncated. For example, [1000,1009] has middle 1004
            // and splits into [1000,1004] and [1005,1009]; a one-millisecond window cannot split,
            // so it throws.
            if (result.GetProperty("has_more").GetBoolean())
            {
                if (window.Start >= window.End)
                {
                    throw new InvalidDataException("OrangeX 同一毫秒的成交达到接口上限。");
                }
                // Start plus half the span stays within long range even when the window bounds are
                // large.
                var middle = window.Start + (window.End - window.Start) / 2;
                windows.Push((middle + 1, window.End));
                windows.Push((window.Start, middle));
                continue;
            }
            foreach (var row in result.GetProperty("trades").EnumerateArray())
            {
                var instrument = Text(row, "instrument_name");
                if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, instrument))
                    || symbol is not null && instrument != symbol)
                {
                    continue;
                }
                // NumberStyles.None accepts plain digits only; Text renders a JSON number as its
                // raw text.
                if (!long.TryParse(Text(row, "timestamp"), NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp))
                {
                    throw new InvalidDataException("OrangeX 成交时间无效。");
                }
                // Rows outside the window are dropped, so closed adjacent windows do not
                // double-count a boundary millisecond.
                if (timestamp < window.Start || timestamp > window.End)
                {
                    continue;
                }
                var orderId = Text(row, "order_id");
                var id = Text(row, "trade_id");
                var direction = Text(row, "direction");
                var quantity = Amount(row, "amount");
                var price = Amount(row, "price");
                if (orderId.Length == 0 || id.Length == 0 || direction is not ("buy" or "sell") || quantity <= 0 || price <= 0)
                {
                    throw new InvalidDataException("OrangeX 历史成交编号、方向、价格或数量无效。");
                }
                var side = Text(row, "position_side") switch
                {
                    "LONG" => "多仓",
                    "SHORT" => "空仓",
                    _ => "单向"
                };
                var feeCurrency = Text(row, "fee_coin_type");
                // A coupon-paid fee gives null. Otherwise the fee is negated, so a charged 0.12
                // becomes -0.12; a missing fee also gives null.
                var quote = row.TryGetProperty("fee_use_coupon", out var coupon) && coupon.ValueKind == JsonValueKind.True
                    ? default(decimal?)
                    : Number(row, "fee") is { } fee ? -fee : default(decimal?);
                var fill = new TradeFill(
                    DateTimeOffset.FromUnixTimeMilliseconds(timestamp),
                    Name,
                    instrument,
                    direction == "buy" ? "买" : "卖",
                    side,
                    price,
                    quantity,
                    "币",
                    quote,
                    feeCurrency,
                    null,
                    orderId,
                    id);
                // A trade returned by more than one query collapses to one entry. A duplicate that
                // compares equal is ignored; a differing one throws.
                var key = (instrument, orderId, id);
                if (!fills.TryAdd(key, fill) && fills[key] != fill)
                {
                    throw new InvalidDataException("OrangeX 返回了冲突的分笔成交。");
                }
            }
        }
        // Newest fills first.
        return fills.Values.OrderByDescending(static fill => fill.Time).ToArray();
    }

    private async Task<string> AuthenticateAsync(string scope, CancellationToken token, bool requireTrading = false)
    {
        // 签名内容为 client id、毫秒时间戳与随机数，每项后接一个换行。
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Guid.NewGuid().ToString("N");
        // HMAC-SHA256 keyed with the secret, as lowercase hex.
        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes($"{_key}\n{timestamp}\n{nonce}\n"))).ToLowerInvariant();
        // The auth call itself carries no bearer header.
        var result = await CallAsync("/public/auth", new
        {
            grant_type = "client_signature",
            client_id = _key,
            timestamp,
            nonce,
            signature,
            scope
        }, null, token);
        // The granted scope is a space-separated list, and each item is compared exactly.
        if (requireTrading && !Text(result, "scope").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("trade:read_write"))
        {
            throw new InvalidOperationException("OrangeX API Key 缺少交易权限。");
        }
        var access = Text(result, "access_token");
        // An empty token throws, so callers never send an empty bearer.
        return access.Length > 0 ? access : throw new InvalidDataException("OrangeX 未返回访问令牌。");
    }

    private async Task<JsonElement> CallAsync(string method, object parameters, string? access, CancellationToken token)
    {
        var id = Interlocked.Increment(ref _requestId);
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiEndpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id,
                method,
                @params = parameters
            }), Encoding.UTF8, "application/json")
        };
        // No-cache headers go with the Age check below, so cached account data is refused.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (access is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        }
        // An 8-second limit, linked to the caller's token, covers both the send and the body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        // Reading only the headers first lets the body be streamed under the size cap instead of
        // being buffered whole.
        using var response = await (_client ?? Client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // A positive Age marks a cached reply. A declared length over 4 MiB is refused before any
        // body is read.
        if (response.Headers.Age is { } age && age > TimeSpan.Zero
            || response.Content.Headers.ContentLength is > ResponseLimit)
        {
            throw new InvalidDataException("OrangeX 返回了缓存或超出长度上限的账户数据。");
        }
        await using var source = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var data = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The cap is also enforced while reading, for responses that declare no length.
            if (data.Length + read > ResponseLimit)
            {
                throw new InvalidDataException("OrangeX 账户响应超出长度上限。");
            }
            data.Write(buffer, 0, read);
        }
        // GetBuffer avoids a copy; only the first Length bytes hold data.
        using var document = JsonDocument.Parse(data.GetBuffer().AsMemory(0, (int)data.Length));
        var outer = document.RootElement;
        // The id is compared as text, so a numeric or a string id in the reply both match.
        if (Text(outer, "jsonrpc") != "2.0" || Text(outer, "id") != id.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidDataException($"OrangeX {method} 返回了无法关联的响应。");
        }
        if (outer.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // Only the error code goes into the exception message.
            throw new InvalidDataException($"OrangeX {method} 返回错误码 {Text(error, "code")}。");
        }
        // Clone keeps the result usable after the JsonDocument is disposed.
        return outer.TryGetProperty("result", out var result)
            ? result.Clone()
            : throw new InvalidDataException($"OrangeX {method} 未返回查询结果。");
    }

    private static void ValidateSymbol(string? symbol)
    {
        // A null symbol is allowed and means no filter.
        if (symbol is not null && !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
        {
            throw new ArgumentException("请输入 OrangeX USDT 永续合约代码，例如 BTC-USDT-PERPETUAL。", nameof(symbol));
        }
    }

    /// <summary>
    /// "12" passes; "012", "+5", "-1", "" and values beyond long range fail.
    /// </summary>
    private static bool TryPositionId(string value, out long id)
        => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id)
            && id >= 0
            && id.ToString(CultureInfo.InvariantCulture) == value;

    /// <summary>
    /// Gives "" for a missing field, a null, boolean or nested value, or a row that is not an
    /// object.
    /// </summary>
    private static string Text(JsonElement row, string field)
        => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value)
            && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// NumberStyles.Float accepts exponents, so "1e-3" gives 0.001; any unparseable text gives
    /// null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field)
        => decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Used where a missing value must stop parsing instead of becoming null.
    /// </summary>
    private static decimal Amount(JsonElement row, string field)
        => Number(row, field) ?? throw new InvalidDataException("OrangeX 未返回 " + field + " 数值。");
}

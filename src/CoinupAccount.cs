/*
 * Talks to the CoinUp.io USDT perpetual futures API to read account equity, list open positions,
 * close one position by its id, and page through trade fills. Every request goes through
 * SendAsync, which signs it with HMAC-SHA256 and rejects error codes. Position and order reads
 * made for closing are spaced at least 550 ms apart per instance. Trade-history pages are spaced
 * by a static gate shared by all instances. ClosePositionAsync passes PositionIdClose.ExecuteAsync
 * delegates that re-read the target, submit a market CLOSE order, and check through order details
 * or order history whether an unconfirmed close reached a terminal state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace bianokxnew
{
    /// <summary>
    /// The close-read timestamps are instance fields, so their 550 ms spacing holds only per
    /// account object, while trade-history pacing is static and applies across all instances.
    /// </summary>
    internal sealed class CoinupAccount : IPerpetualEquityVenue, IPositionIdCloseVenue
    {
        /// <summary>
        /// AvailableToClose is true only when the row's status is "1", freezeLock is "0" and
        /// pendingCloseVolume is zero; the close guard refuses to submit otherwise.
        /// </summary>
        private sealed record CoinupPosition(PositionCloseTarget Target, bool AvailableToClose);
        internal const string Name = "CoinUp.io";
        internal const string Prefix = "E-", Suffix = "-USDT", Api = "https://futuresopenapi.coinup.tw";
        private const string AccountPath = "/fapi/v1/account", TradesPath = "/fapi/v1/myTrades", OrderPath = "/fapi/v1/order", OrderHistoryPath = "/fapi/v1/orderHistorical";
        /// <summary>
        /// The gate and the timestamp below are static, so trade-history requests from every
        /// instance are serialized and spaced by one shared interval.
        /// </summary>
        private static readonly SemaphoreSlim HistoryGate = new(1);
        private static long _lastHistoryRequest;
        /// <summary>
        /// Stopwatch timestamps of the last close-related position read and order read; zero means
        /// no read yet, so the first call does not wait.
        /// </summary>
        private long _lastClosePositionRead, _lastCloseOrderRead;
        private readonly HttpClient http;
        private readonly string key, secret;
        public CoinupAccount(HttpClient client, string key, string secret) => (http, this.key, this.secret) = (client, key, secret);
        public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
        {
            var account = await ReadUsdtAccountAsync(token); if (account is not { } row) return null;
            // Equity is totalEquity plus partEquity of the USDT row, e.g. 100 + 25 = 125; it is
            // null when there is no USDT row or either field is missing or not numeric.
            var total = Number(row, "totalEquity"); var part = Number(row, "partEquity"); return total is null || part is null ? null : total.Value + part.Value;
        }
        /// <summary>
        /// Display reads skip the close spacing and freshness check, and yield an empty array when
        /// no USDT account row is returned.
        /// </summary>
        internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
            => (await ReadPositionsAsync(symbol, false, token)).Select(position => position.Target.Holding).ToArray();

        /// <summary>
        /// Close-target reads demand a non-cached response and throw when the USDT account row is
        /// absent, rather than returning an empty list.
        /// </summary>
        public async Task<PositionCloseTarget[]> ReadCloseTargetsAsync(CancellationToken token)
            => (await ReadPositionsAsync(null, true, token)).Select(position => position.Target).ToArray();

        public async Task<bool> VerifyMissingCloseAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
        {
            // A close counts as done only when the position id is a positive integer, a fresh read
            // no longer finds that position, and the close order is found in a terminal state; any
            // false step returns false.
            if (attempt.ExchangePositionId is { } closedId && PositiveOrderId(closedId)
                && await ReadCloseTargetAsync(attempt.Symbol, closedId, token) is null
                && await ReadTerminalCloseFillAsync(attempt, isLong, token) is not null) return true;
            return false;
        }

        public Task<string> ClosePositionAsync(PositionCloseTarget planned, PerpetualOrderRecovery? recovery, Func<bool> authorized, CancellationToken token, Action<string>? reportIssue = null)
        {
            var symbol = planned.Holding.Symbol; ValidateSymbol(symbol);
            if (!PositiveOrderId(planned.Id)) throw new InvalidDataException("CoinUp.io 未返回明确的持仓编号。");
            var display = planned.Holding.Position;
            // The margin label of the planned snapshot becomes positionType 1 or 2 in the order
            // body; any other label, including null, throws before anything is sent.
            var positionType = display.Margin switch { "全仓" => 1, "逐仓" => 2, _ => throw new InvalidDataException("CoinUp.io 未返回明确的保证金模式。") };
            var side = display.IsLong ? "SELL" : "BUY";
            // The client id is the first 30 of the GUID's 32 hex digits.
            var clientId = Guid.NewGuid().ToString("N")[..30];
            // Set by the re-read delegate; the recovery check and the submit guard both look at
            // the most recent read.
            CoinupPosition? current = null;
            return PositionIdClose.ExecuteAsync(Name, planned, recovery, authorized,
                async ct => {
                    current = await ReadCloseTargetAsync(symbol, planned.Id, ct);
                    return current?.Target;
                },
                async ct => {
                    // The order carries only contract, side, positionType and the planned
                    // quantity, not the position id, so the exchange picks the position by side
                    // and margin mode.
                    var body = JsonSerializer.Serialize(new { contractName = symbol, type = "MARKET", side, action = "CLOSE", positionType, volume = display.Quantity, clientId });
                    // An absent orderId yields an empty string.
                    return Text(await SendAsync(HttpMethod.Post, OrderPath, "", body, ct), "orderId");
                },
                token, clientId,
                async (attempt, isLong, ct) =>
                {
                    // Recovery needs the same direction and a terminal fill. When a position was
                    // re-read, its remaining quantity must equal order units minus filled, e.g. 10
                    // ordered and 4 filled leaves 6.
                    if (isLong != display.IsLong || await ReadTerminalCloseFillAsync(attempt, isLong, ct) is not { } filled) return false;
                    return current is null || current.Target.Holding.Position.Quantity == attempt.OrderUnits - filled;
                },
                () => { if (current?.AvailableToClose != true) throw new ClearOrderNotSubmittedException("CoinUp.io 持仓已冻结、有挂出的平仓单，或当前可平数量无法确认。", null); },
                _ => true, false, positionType.ToString(CultureInfo.InvariantCulture), reportIssue);
        }

        /// <summary>
        /// Throws when any position of the contract lacks a positive id. Because the close order
        /// names only side and margin mode, it also throws when another position shares both with
        /// the target. SingleOrDefault throws if two rows carry the same id.
        /// </summary>
        private async Task<CoinupPosition?> ReadCloseTargetAsync(string symbol, string id, CancellationToken token)
        {
            var positions = await ReadPositionsAsync(symbol, true, token);
            if (positions.Any(row => !PositiveOrderId(row.Target.Id))) throw new InvalidDataException("CoinUp.io 缺少该合约的持仓编号。");
            var position = positions.SingleOrDefault(row => row.Target.Id == id);
            if (position is not null && positions.Count(row => row.Target.Holding.Position.IsLong == position.Target.Holding.Position.IsLong
                    && row.Target.Holding.Position.Margin == position.Target.Holding.Position.Margin) > 1)
                throw new InvalidDataException("CoinUp.io 同方向同保证金模式有多个持仓，无法唯一指定平仓目标。");
            return position;
        }

        /// <summary>
        /// Looks the order up by client order id first; when that yields no positive order id, it
        /// searches order history for the client id and then fetches details by the order id found
        /// there.
        /// </summary>
        private async Task<decimal?> ReadTerminalCloseFillAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
        {
            var side = isLong ? "SELL" : "BUY";
            var byClient = await ReadOrderDetailsAsync("clientOrderId=" + attempt.ClientOrderId, token);
            var orderId = Text(byClient, "orderId");
            if (PositiveOrderId(orderId)) return TerminalFill(byClient, orderId);
            var closeOrderId = await FindCloseOrderIdInHistoryAsync(attempt, side, token);
            if (closeOrderId is null) return null;
            return TerminalFill(await ReadOrderDetailsAsync("orderId=" + closeOrderId, token), closeOrderId);

            // Returns null on any mismatch with the attempt. Empty clientOrderId or positionType
            // fields in the response are tolerated rather than treated as mismatches.
            decimal? TerminalFill(JsonElement order, string expectedId)
            {
                var clientOrderId = Text(order, "clientOrderId");
                var margin = Text(order, "positionType");
                if (Text(order, "orderId") != expectedId
                    || clientOrderId.Length > 0 && attempt.ClientOrderId.Length > 0 && clientOrderId != attempt.ClientOrderId
                    || margin.Length > 0 && attempt.CloseMargin is not null && margin != attempt.CloseMargin
                    || Text(order, "contractName") != attempt.Symbol || Text(order, "side") != side
                    || Text(order, "action") != "CLOSE" || Text(order, "type") != "MARKET"
                    || Number(order, "origQty") != attempt.OrderUnits
                    || Number(order, "executedQty") is not { } executed || executed < 0 || executed > attempt.OrderUnits)
                    return null;
                // FILLED counts only when fully executed, CANCELED returns whatever executed, and
                // REJECTED only with zero executed; other statuses give null, so the order is
                // treated as not yet terminal.
                return Text(order, "status") switch
                {
                    "FILLED" when executed == attempt.OrderUnits => executed,
                    "CANCELED" => executed,
                    "REJECTED" when executed == 0 => executed,
                    _ => null
                };
            }
        }

        private async Task<JsonElement> ReadOrderDetailsAsync(string query, CancellationToken token)
        {
            var order = await ReadCloseOrderAsync(HttpMethod.Get, OrderPath, query, "", token);
            // An empty array yields a default element whose Text reads are all empty, so
            // TerminalFill rejects it; more than one element throws.
            return order.ValueKind == JsonValueKind.Array ? order.EnumerateArray().SingleOrDefault() : order;
        }

        /// <summary>
        /// Walks back at most four pages of 100 rows, using the smallest orderId of each page as
        /// the next cursor. The first row with the attempt's clientId decides the result: its
        /// orderId if every field matches, otherwise null with no further search.
        /// </summary>
        private async Task<string?> FindCloseOrderIdInHistoryAsync(PerpetualOrderAttempt attempt, string side, CancellationToken token)
        {
            const int limit = 100;
            var pageLimit = limit.ToString(CultureInfo.InvariantCulture);
            long? cursor = null;
            for (var page = 0; page < 4; page++)
            {
                var body = cursor is null
                    ? JsonSerializer.Serialize(new { contractName = attempt.Symbol, limit = pageLimit })
                    : JsonSerializer.Serialize(new { contractName = attempt.Symbol, limit = pageLimit, id = cursor.Value });
                var rows = await ReadCloseOrderAsync(HttpMethod.Post, OrderHistoryPath, "", body, token);
                // SingleOrDefault throws if one page holds two rows with the same clientId.
                var binding = rows.EnumerateArray().SingleOrDefault(row => Text(row, "clientId") == attempt.ClientOrderId);
                if (binding.ValueKind != JsonValueKind.Undefined)
                {
                    var orderId = Text(binding, "orderId");
                    return PositiveOrderId(orderId) && Text(binding, "contractName") == attempt.Symbol && Text(binding, "side") == side
                        && (attempt.CloseMargin is null || Text(binding, "positionType") == attempt.CloseMargin)
                        && Text(binding, "openOrClose") == "CLOSE"
                        && Number(binding, "volume") == attempt.OrderUnits ? orderId : null;
                }
                // A short page is the oldest page, so nothing older remains to search.
                if (rows.GetArrayLength() < limit) return null;
                // Min over nullable ids skips unparsable ones and is null only when none parse.
                var oldest = rows.EnumerateArray().Min(row => PositionIdClose.ParseId(Text(row, "orderId")));
                // The cursor must strictly decrease, which stops a loop on a page that repeats.
                if (oldest is not { } next || cursor is { } previous && next >= previous) return null;
                cursor = next;
            }
            return null;
        }

        private async Task<JsonElement> ReadCloseOrderAsync(HttpMethod method, string path, string query, string body, CancellationToken token)
        {
            var wait = TimeSpan.FromMilliseconds(550) - Stopwatch.GetElapsedTime(_lastCloseOrderRead);
            if (_lastCloseOrderRead != 0 && wait > TimeSpan.Zero) await Task.Delay(wait, token);
            // The timestamp is taken before the request, so spacing is measured between request
            // starts.
            _lastCloseOrderRead = Stopwatch.GetTimestamp();
            return await SendAsync(method, path, query, body, token, true);
        }

        private async Task<CoinupPosition[]> ReadPositionsAsync(string? symbol, bool forClose, CancellationToken token)
        {
            if (symbol is not null) ValidateSymbol(symbol);
            if (forClose)
            {
                var wait = TimeSpan.FromMilliseconds(550) - Stopwatch.GetElapsedTime(_lastClosePositionRead);
                if (_lastClosePositionRead != 0 && wait > TimeSpan.Zero) await Task.Delay(wait, token);
                _lastClosePositionRead = Stopwatch.GetTimestamp();
            }
            var account = await ReadUsdtAccountAsync(token, forClose);
            // A missing USDT row is fatal only for close reads; display reads return an empty
            // list.
            if (account is null)
            {
                if (forClose) throw new InvalidDataException("CoinUp.io 未返回 USDT 合约账户。");
                return [];
            }
            var rows = new List<CoinupPosition>();
            foreach (var contract in account.Value.GetProperty("positionVos").EnumerateArray())
            {
                var name = Text(contract, "contractName");
                // Contracts not in the pair configuration are skipped without error.
                if (!PerpetualPairConfiguration.Supports(new(Name, name))) continue;
                if (symbol is not null && name != symbol) continue;
                foreach (var row in contract.GetProperty("positions").EnumerateArray())
                {
                    if (Text(row, "status") == "0") continue;
                    var quantity = Amount(row, "volume");
                    // Closed rows (status "0") and zero-volume rows are skipped; a negative volume
                    // or an unknown side throws.
                    if (quantity == 0) continue;
                    var side = Text(row, "side");
                    if (quantity < 0 || side is not ("BUY" or "SELL")) throw new InvalidDataException("CoinUp.io 持仓方向或数量无效。");
                    // An unknown positionType leaves margin null, which ClosePositionAsync later
                    // rejects.
                    var margin = Text(row, "positionType") switch { "1" => "全仓", "2" => "逐仓", _ => null };
                    // avgPrice is used when positive, otherwise openPrice.
                    var price = Number(row, "avgPrice") is decimal average && average > 0 ? average : Number(row, "openPrice");
                    var columns = new VenuePositionDisplay(side == "BUY", quantity, "张", price, Number(row, "unRealizedAmount"), "USDT", margin);
                    var display = new VenueContractPosition(name, columns);
                    rows.Add(new(new(Text(row, "id"), display),
                        Text(row, "status") == "1" && Text(row, "freezeLock") == "0" && Number(row, "pendingCloseVolume") == 0));
                }
            }
            return rows.ToArray();
        }

        /// <summary>
        /// The unnamed last element reports whether any window had to be halved; Pagination is
        /// always false and Recent always 0.
        /// </summary>
        internal async Task<(IReadOnlyList<TradeFill> Fills, bool Pagination, int Examined, int Recent, bool)> ReadAllTradeHistoryAsync(
            IEnumerable<string> known, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        {
            var savedFills = new List<TradeFill>();
            var retryWindow = false;
            foreach (var group in known.Select(symbol => PerpetualPairConfiguration.Find(Name, symbol))
                .Where(pair => pair is not null)
                .GroupBy(pair => pair!.Mapping.RestRequest[1..] + "-USDT"))
            {
                // Reading starts five minutes and one second before from, unless fills for this
                // contract were already saved.
                var initial = from - TimeSpan.FromMinutes(5);
                var windowStart = savedFills.Where(fill => fill.Symbol == group.Key).Select(fill => fill.Time).DefaultIfEmpty(initial).Max() - TimeSpan.FromSeconds(1);
                var first = true;
                // After the first window, later windows are read only when to lies at least 15
                // seconds in the past.
                while (windowStart < to && (first || DateTimeOffset.UtcNow - to >= TimeSpan.FromSeconds(15)))
                {
                    first = false;
                    // Windows span at most seven days.
                    var windowEnd = windowStart + TimeSpan.FromDays(7) > to ? to : windowStart + TimeSpan.FromDays(7);
                    while (true)
                    {
                        var result = await ReadTradeHistoryAsync(group.Key, windowStart, windowEnd, token);
                        if (!result.Pagination) { savedFills.AddRange(result.Fills); break; }
                        retryWindow = true;
                        // Each failed page halves the window, e.g. 7 days to 3.5 days to 1.75
                        // days; at two seconds or less it throws with the fills read so far.
                        if (windowEnd - windowStart <= TimeSpan.FromSeconds(2)) throw new HistoryPaginationException(result.Fills.ToArray());
                        windowEnd = windowStart + TimeSpan.FromTicks((windowEnd - windowStart).Ticks / 2);
                    }
                    if (windowEnd >= to) break;
                    // Windows overlap by one second; the duplicate fills this creates are dropped
                    // by Distinct under TradeFill's equality.
                    windowStart = windowEnd - TimeSpan.FromSeconds(1);
                }
            }
            // Examined counts fills before duplicates are removed.
            return ([.. savedFills.Distinct().OrderBy(fill => fill.Time)], false, savedFills.Count, 0, retryWindow);
        }

        /// <summary>
        /// Pages backwards by endId, at most six pages of 100. Pagination true means the first page
        /// held rows it could not use, and the caller should narrow the window.
        /// </summary>
        internal async Task<(IReadOnlyList<TradeFill> Fills, bool Pagination)> ReadTradeHistoryAsync(
            string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        {
            ValidateSymbol(symbol);
            var savedFills = new Dictionary<long, TradeFill>();
            long? endId = null;
            for (var page = 0; page < 6; page++)
            {
                var terms = new List<string> { $"contractName={symbol}", $"beginTime={from.ToUnixTimeMilliseconds()}",
                    $"endTime={to.ToUnixTimeMilliseconds()}", "limit=100" };
                if (endId is not null) terms.Add("endId=" + endId.Value);
                var result = await ReadTradePageAsync(string.Join("&", terms), token);
                static string positionKey(JsonElement row)
                    => $"{Text(row, "orderSide")}|{Text(row, "quoteAmt")}|{Text(row, "price")}|{Text(row, "volume")}|{Text(row, "openOrClose")}";
                // Only rows whose position key parses are kept.
                var tenantRows = result.EnumerateArray().Where(row => PositionIdClose.ParsePositionKey(positionKey(row)) is not null).ToArray();
                long? oldest = tenantRows.Min(row => PositionIdClose.ParseId(Text(row, "id")));
                // If any row on the page was dropped, the window cannot be paged reliably. On the
                // first page with nothing saved it returns Pagination true; otherwise it throws
                // with what was saved.
                if (tenantRows.Length < Math.Min(100, result.GetArrayLength()))
                { if (savedFills.Count == 0 && endId is null) return ([], true); throw new HistoryPaginationException(savedFills.Values.OrderBy(fill => fill.Time).ToArray()); }
                foreach (var row in tenantRows)
                {
                    var identifier = Text(row, "id"); var parsed = PositionIdClose.ParseId(identifier); if (parsed is not { } tradeId || PositionIdClose.ParsePositionKey(positionKey(row)) is not { } storedPosition) continue;
                    // Fills are keyed by trade id, so a trade seen on two pages is stored only
                    // once. The fee is reported as a positive cost.
                    savedFills[tradeId] = new(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, "time"), NumberStyles.Integer, CultureInfo.InvariantCulture)),
                        Name, symbol, Text(row, "orderSide") == "BUY" ? "买" : "卖", storedPosition, Number(row, "price")!.Value, Number(row, "volume")!.Value, "张",
                        -(Number(row, "tradeFee") ?? 0), "USDT", Number(row, "realized"), Text(row, "orderId"), identifier);
                }
                // A page with fewer than 100 rows is the last one.
                if (tenantRows.Length < 100) return ([.. savedFills.Values.OrderBy(fill => fill.Time)], false);
                // The next endId must be strictly smaller than the previous one, or paging would
                // repeat.
                if (oldest is not { } nextEndId || endId is { } previousEndId && nextEndId >= previousEndId) throw new HistoryPaginationException(savedFills.Values.OrderBy(fill => fill.Time).ToArray());
                endId = nextEndId;
            }
            // Six full pages without reaching a short page means the window holds too much, so it
            // throws.
            throw new HistoryPaginationException(savedFills.Values.OrderBy(fill => fill.Time).ToArray());
        }

        private async Task<JsonElement> ReadTradePageAsync(string query, CancellationToken token)
        {
            const int intervalMs = 550;
            await HistoryGate.WaitAsync(token);
            try
            {
                var wait = TimeSpan.FromMilliseconds(intervalMs) - Stopwatch.GetElapsedTime(_lastHistoryRequest);
                // The wait is recomputed after each delay, so the full interval has passed before
                // the timestamp is renewed.
                while (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, token);
                    wait = TimeSpan.FromMilliseconds(intervalMs) - Stopwatch.GetElapsedTime(_lastHistoryRequest);
                }
                _lastHistoryRequest = Stopwatch.GetTimestamp(); return await SendAsync(HttpMethod.Get, TradesPath, query, "", token, true);
            }
            finally { HistoryGate.Release(); }
        }

        private async Task<JsonElement?> ReadUsdtAccountAsync(CancellationToken token, bool requireFresh = false)
        {
            // requireFresh is forwarded so close reads reject cached responses.
            var account = await SendAsync(HttpMethod.Get, AccountPath, "", "", token, requireFresh);
            foreach (var row in account.GetProperty("account").EnumerateArray())
                if (Text(row, "marginCoin") == "USDT") return row;
            return null;
        }
        private async Task<JsonElement> SendAsync(HttpMethod method, string path, string query, string body, CancellationToken token, bool requireFresh = false)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            var bytes = Encoding.UTF8.GetBytes(body);
            // The signed text is timestamp + method + path + body; the query string is not part of
            // it.
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(time + method.Method + path + body));
            using var request = new HttpRequestMessage(method, Api + path + (query.Length > 0 ? "?" + query : ""));
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new("application/json");
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            request.Headers.Add("X-CH-APIKEY", key);
            request.Headers.Add("X-CH-TS", time);
            request.Headers.Add("X-CH-SIGN", Convert.ToHexString(signature).ToLowerInvariant());
            using var response = await http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            // A positive Age header marks a cached reply, which cannot confirm current state.
            if (requireFresh && response.Headers.Age is { TotalSeconds: > 0 }) throw new InvalidDataException("CoinUp.io 返回缓存数据，无法核对当前状态。");
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
            var root = document.RootElement;
            // A missing or "0" code is accepted; any other code throws with the path.
            var code = Text(root, "code"); if (code is { Length: > 0 } and not "0") throw new InvalidDataException($"CoinUp.io {path} 返回错误码 {code}。");
            // Clone keeps the element usable after the document is disposed.
            return root.Clone();
        }
        /// <summary>
        /// NumberStyles.None rejects signs and whitespace, and zero fails the id &gt; 0 test.
        /// </summary>
        private static bool PositiveOrderId(string value) => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;
        private static void ValidateSymbol(string symbol)
        {
            if (!PerpetualPairConfiguration.Supports(new(Name, symbol))) throw new ArgumentException("请输入 CoinUp.io USDT 永续合约代码，例如 E-BTC-USDT。", nameof(symbol));
        }
        /// <summary>
        /// Returns an empty string for non-objects, missing fields, and values that are neither
        /// strings nor numbers.
        /// </summary>
        private static string Text(JsonElement row, string field) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
        /// <summary>
        /// Float style accepts decimals and exponents; an empty or non-numeric field gives null.
        /// </summary>
        private static decimal? Number(JsonElement row, string field) => decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        /// <summary>
        /// Like Number, but a missing or unparsable value throws.
        /// </summary>
        private static decimal Amount(JsonElement row, string field) => Number(row, field) ?? throw new InvalidDataException("CoinUp.io 缺少 " + field + " 数值。");
    }
}

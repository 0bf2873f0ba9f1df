/*
 * Connects the program to a USDT-margined perpetual futures exchange over HTTP. It reads equity,
 * positions, trade history, order books and contract rules, and it submits market orders. Every
 * private call goes through SignedAsync, which takes a server-aligned timestamp from
 * SynchronizedTimeAsync, signs the query with HMAC-SHA256 and hands it to ReadAsync, where HTTP
 * and API error codes become exceptions. In account-clear mode, ReadTradingSnapshotAsync must run
 * for a symbol first: it stores contract rules, market status and open positions in _clearStates,
 * which PreflightMarketAsync, SubmitMarketAsync and DescribeClosePosition then check.
 * RecoverClearAsync settles an interrupted close order and records the remaining holding, which
 * later snapshots and submissions compare against the live account.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

namespace bianokxnew
{
    internal sealed class ToobitTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
    {
        internal const string Name = "Toobit";
        internal const string BaseAddress = "https://api.toobit.com";
        internal const string InstrumentsPath = "/api/v1/exchangeInfo";
        /// <summary>
        /// IsLinearUsdt requires a contract symbol to be exactly its underlying plus this suffix,
        /// so underlying "BTC" must appear as "BTC-SWAP-USDT".
        /// </summary>
        internal const string Suffix = "-SWAP-USDT";
        /// <summary>
        /// Fixed taker rate of 0.08% of notional; snapshots report it with TakerFeeEstimated set,
        /// not as a rate read from the account.
        /// </summary>
        private static readonly decimal StandardTakerFee = 0.0008m;
        private readonly string _key;
        private readonly string _secret;
        /// <summary>
        /// When given, this client replaces the shared Client for every request made in ReadAsync.
        /// </summary>
        private readonly HttpClient? _transport;
        /// <summary>
        /// Redirects are not followed, so a redirect response fails EnsureSuccessStatusCode in
        /// ReadAsync; each request times out after 8 seconds.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Lets only one caller at a time check or refresh the clock offset.
        /// </summary>
        private readonly SemaphoreSlim _syncClock = new(1);
        /// <summary>
        /// Stopwatch timestamp of the last trade-history request; zero means none yet, so the first
        /// request is not delayed.
        /// </summary>
        private long _lastHistoryRequest;
        /// <summary>
        /// Starts at the default value, so the first SynchronizedTimeAsync call always sees a gap
        /// over 45 seconds and measures the offset.
        /// </summary>
        private DateTimeOffset _clockCheckedAt;
        private TimeSpan _clockOffset;
        /// <summary>
        /// Written by ReadTradingSnapshotAsync only in account-clear mode; each new snapshot
        /// replaces the symbol's entry, and preflight refuses symbols without one.
        /// </summary>
        private readonly Dictionary<string, ClearState> _clearStates = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by symbol and "LONG" or "SHORT". Holds the position left after RecoverClearAsync;
        /// a later snapshot throws if the live position differs, and a submission that passes its
        /// checks removes the entry.
        /// </summary>
        private readonly Dictionary<(string, string), Holding> _recoveredPositions = new();
        public ToobitTradingVenue(string key, string secret, HttpClient? transport = null)
        {
            _key = key; _secret = secret; _transport = transport;
        }

        public string Exchange => Name;
        /// <summary>
        /// When true, snapshots disallow opening, every order must pass the reduce-only checks
        /// against stored state, and close orders get a final-order reader.
        /// </summary>
        public bool AccountClearOnly { get; init; }

        /// <summary>
        /// "inverse" must be an explicit JSON false, so a missing field rejects the contract, while
        /// "isRwa" only rejects when it is literally true.
        /// </summary>
        internal static bool IsLinearUsdt(JsonElement row) =>
            Text(row, "quoteAsset") == "USDT" && Text(row, "marginToken") == "USDT" &&
            Property(row, "inverse").ValueKind == JsonValueKind.False && Property(row, "isRwa").ValueKind != JsonValueKind.True &&
            Text(row, "underlying").Length > 0 && Text(row, "symbol") == Text(row, "underlying") + Suffix;

        /// <summary>
        /// Returns wallet balance plus cross unrealized PnL, plus the unrealized PnL of each
        /// isolated position. For example, balance 1000, cross PnL -20 and one isolated position at
        /// +5 give 985. Returns null when either balance field is missing or any open position has
        /// an unrecognised margin type.
        /// </summary>
        public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
        {
            // Both requests start before either is awaited, so they run concurrently.
            var pending = ReadPositionRowsAsync(null, token);
            var balanceTask = SignedAsync(HttpMethod.Get, "/api/v1/futures/balance", "", token);
            await Task.WhenAll(pending, balanceTask);
            // SingleOrDefault throws when there is more than one USDT row. With no such row, the
            // default element reads as empty text, so the method returns null.
            var balance = balanceTask.Result.EnumerateArray().SingleOrDefault(row => Text(row, "coin") == "USDT");
            var margin = 0m;
            foreach (var position in pending.Result.EnumerateArray().Where(position => Amount(position, "position") != 0))
                switch (Text(position, "marginType"))
                {
                    case "ISOLATED": margin += Amount(position, "unrealizedPnL"); break;
                    case "CROSS" or "CROSSED": break;
                    default: return null;
                }
            var crossed = Number(balance, "balance") is { } cash && Number(balance, "crossUnRealizedPnl") is { } crossedResult ? cash + crossedResult : (decimal?)null;
            return crossed is null ? null : crossed + margin;
        }

        /// <summary>
        /// Skips symbols the pair configuration does not support, other symbols when one is
        /// requested, and zero-size rows. It throws on negative sizes or unknown sides; an unknown
        /// margin type gets a null margin label.
        /// </summary>
        internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
        {
            var positions = await ReadPositionRowsAsync(symbol, token);
            var displays = new List<VenueContractPosition>();
            foreach (var row in positions.EnumerateArray())
            {
                var instrument = Text(row, "symbol");
                if (!PerpetualPairConfiguration.Supports(new(Name, instrument)) || symbol != null && instrument != symbol) continue;
                var amount = Amount(row, "position");
                if (amount == 0) continue;
                var side = Text(row, "side");
                if (amount < 0 || side is not ("LONG" or "SHORT")) throw new InvalidDataException("Toobit 持仓方向或数量无效。");
                var margin = Text(row, "marginType") switch { "ISOLATED" => "逐仓", "CROSS" or "CROSSED" => "全仓", _ => null };
                displays.Add(new(instrument, new(side == "LONG", amount, "张", Number(row, "avgPrice"), Number(row, "unrealizedPnL"), "USDT", margin)));
            }
            return displays.ToArray();
        }

        /// <summary>
        /// On cancellation of this token, returns the fills collected so far instead of throwing,
        /// newest first; every other exception propagates.
        /// </summary>
        internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        {
            var fills = new Dictionary<long, TradeFill>();
            try { await ReadTradeHistoryAsync(symbol, from, to, fills, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
        }

        /// <summary>
        /// Reads history for the supported known symbols plus the exchange catalog. The finally
        /// block hands over the fills gathered before a failure, so partial per-symbol results
        /// still reach the aggregate.
        /// </summary>
        internal Task<ContractTradeHistory> ReadAllTradeHistoryAsync(IEnumerable<string> known, DateTimeOffset from, DateTimeOffset to, CancellationToken token, IProgress<(int, int)>? progress = null) =>
            ContractTradeHistory.ReadAsync(Name, known.Where(IsHistorySymbol), ReadHistoryCatalogAsync, async (symbol, result, ct) =>
            {
                var fills = new Dictionary<long, TradeFill>();
                try { await ReadTradeHistoryAsync(symbol, from, to, fills, ct); }
                finally { result.AddRange(fills.Values); }
            }, token, progress);

        /// <summary>
        /// Catalog entries are the linear USDT contracts from the instrument list that the pair
        /// configuration also supports.
        /// </summary>
        private async Task<string[]> ReadHistoryCatalogAsync(CancellationToken token)
        {
            var response = await ReadAsync(HttpMethod.Get, InstrumentsPath, "", token);
            var contracts = response.Response.GetProperty("contracts");
            return contracts.EnumerateArray().Where(IsLinearUsdt)
                .Select(row => Text(row, "symbol")).Where(IsHistorySymbol).ToArray();
        }

        private static bool IsHistorySymbol(string symbol) =>
            PerpetualPairConfiguration.Supports(new(Name, symbol));

        /// <summary>
        /// Pages through fills by trade id. The query window is widened by 1 ms on each side, then
        /// rows are filtered to the exact range. After a full page of 1000 rows, the smallest id
        /// seen becomes fromId. On later pages, rows at or above that cursor are dropped as already
        /// seen, so a page of ids 5000 down to 4001 leads to fromId 4001. Fills collect into the
        /// caller's dictionary, so a failure keeps the earlier pages.
        /// </summary>
        private async Task ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to, Dictionary<long, TradeFill> fills, CancellationToken token)
        {
            RequireSymbol(symbol!);
            var path = FormattableString.Invariant($"symbol={symbol}&startTime={from.ToUnixTimeMilliseconds() - 1}&endTime={to.ToUnixTimeMilliseconds() + 1}&limit={1000}");
            long? fromId = null;
            while (true)
            {
                var query = fromId is { } cursor ? path + FormattableString.Invariant($"&fromId={cursor}") : path;
                // 请求前等待，单次请求失败后下一次同样等待，避免连续触发接口的 429。
                var wait = TimeSpan.FromMilliseconds(150) - Stopwatch.GetElapsedTime(_lastHistoryRequest);
                // Keeps at least 150 ms between the starts of history requests on this instance,
                // across all symbols, including after a failed request.
                if (_lastHistoryRequest != 0 && wait > TimeSpan.Zero) await Task.Delay(wait, token);
                _lastHistoryRequest = Stopwatch.GetTimestamp();
                var orders = await SignedAsync(HttpMethod.Get, "/api/v1/futures/userTrades", query, token);
                long? last = null;
                foreach (var item in orders.EnumerateArray())
                {
                    var identifier = Text(item, "id");
                    var orderIdentifier = Text(item, "orderId");
                    // Any row for another symbol, with a non-positive or non-numeric id, or
                    // without an order id fails the whole read rather than being skipped.
                    if (Text(item, "symbol") != symbol || !long.TryParse(identifier, NumberStyles.None, CultureInfo.InvariantCulture, out var identity) || identity <= 0 || orderIdentifier.Length == 0)
                        throw new InvalidDataException("Toobit 返回了品种或编号不符的历史成交。");
                    if (fromId != null && identity >= fromId) continue;
                    // The cursor is updated before the time filter, so rows outside the window
                    // still move paging forward.
                    last = Math.Min(last ?? identity, identity);
                    var time = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(item, "time"), CultureInfo.InvariantCulture));
                    if (time < from || time > to) continue;
                    var orderSide = Text(item, "side") switch
                    {
                        "BUY_OPEN" => (buy: "买", position: "多仓", closing: false),
                        "SELL_OPEN" => (buy: "卖", position: "空仓", closing: false),
                        // 平仓方向相反：买入关闭空仓，卖出关闭多仓。
                        "BUY_CLOSE" => (buy: "买", position: "空仓", closing: true),
                        "SELL_CLOSE" => (buy: "卖", position: "多仓", closing: true),
                        _ => throw new InvalidDataException("Toobit 返回了无法识别的成交方向。"),
                    };
                    var price = Amount(item, "price");
                    var quantity = Amount(item, "qty");
                    if (price <= 0 || quantity <= 0) throw new InvalidDataException("Toobit 成交数量或价格无效。");
                    // When realizedPnl is missing, opening fills record 0 and closing fills record
                    // null.
                    var fill = new TradeFill(time, Name, symbol, orderSide.buy, orderSide.position, price, quantity,
                        "张", NetFee(item), Text(item, "commissionAsset"),
                        Number(item, "realizedPnl") ?? (orderSide.closing ? null : 0m), orderIdentifier, identifier);
                    // A repeated trade id is accepted only when it describes an identical fill.
                    if (!fills.TryAdd(identity, fill) && !fills[identity].Equals(fill))
                        throw new InvalidDataException("Toobit 返回了冲突的分笔成交。");
                }
                if (orders.GetArrayLength() == 0) return;
                // A non-empty page whose every row was at or above the cursor would repeat
                // forever, so it throws instead.
                if (last is null) throw new InvalidDataException("Toobit 成交分页未推进。");
                // A page shorter than the 1000 limit is taken as the last one.
                if (orders.GetArrayLength() < 1000) return;
                fromId = last;
            }
        }

        /// <summary>
        /// Commission is negated as a cost and any maker rebate added back: commission 0.4 with
        /// rebate 0.1 gives -0.3. A missing commission makes the whole result null.
        /// </summary>
        private static decimal? NetFee(JsonElement row) => -Number(row, "commission") + (Number(row, "makerRebate") ?? 0);

        /// <summary>
        /// The signature covers the exact query string that is sent, so the order of parameters
        /// here must match what goes on the URL.
        /// </summary>
        private async Task<JsonElement> SignedAsync(HttpMethod method, string path, string fields, CancellationToken token)
        {
            var requestTime = await SynchronizedTimeAsync(token);
            var timestamp = requestTime.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            // For fields "symbol=X" this builds
            // "symbol=X&category=USDT&recvWindow=5000&timestamp=…"; empty fields start directly
            // with category.
            var parameters = (fields.Length == 0 ? "" : fields + "&") + "category=USDT&recvWindow=5000&timestamp=" + timestamp;
            // Lowercase hex of HMAC-SHA256 over the UTF-8 query, keyed with the UTF-8 secret.
            var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(parameters))).ToLowerInvariant();
            return (await ReadAsync(method, path, parameters + "&signature=" + signature, token, signed: true)).Response;
        }

        /// <summary>
        /// Refreshes the offset to server time when the last check is more than 45 seconds away in
        /// either direction; Duration also catches a backwards jump of the local clock.
        /// </summary>
        private async Task<DateTimeOffset> SynchronizedTimeAsync(CancellationToken token)
        {
            await _syncClock.WaitAsync(token);
            try
            {
                if ((DateTimeOffset.UtcNow - _clockCheckedAt).Duration() > TimeSpan.FromSeconds(45))
                {
                    var response = await ReadAsync(HttpMethod.Get, "/api/v1/time", "", token);
                    var requestedAt = DateTimeOffset.UtcNow;
                    // Despite its name, this holds the full round-trip time from sending the
                    // request to receiving the response.
                    var serverReceived = requestedAt - response.Requested;
                    var serverTime = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(response.Response, "serverTime"), CultureInfo.InvariantCulture));
                    // The sample is rejected when the round trip is negative or over 2 seconds,
                    // when the Date header is missing or differs from the body time by more than 2
                    // seconds, or when the local clock is more than a minute off.
                    if (serverReceived < TimeSpan.Zero || serverReceived > TimeSpan.FromSeconds(2) ||
                        response.ResponseTime is not { } responseTime || (serverTime - responseTime).Duration() > TimeSpan.FromSeconds(2)
                        || (serverTime - requestedAt).Duration() > TimeSpan.FromMinutes(1))
                        throw new InvalidDataException("Toobit 服务器时间无法可靠同步。");
                    // Assumes the server stamped the reply halfway through the round trip. Sent at
                    // .000, received at .400 with server time .900: the midpoint is .200, so the
                    // offset is +700 ms.
                    _clockOffset = serverTime - (response.Requested + serverReceived / 2);
                    _clockCheckedAt = requestedAt;
                }
                // Stamps requests 250 ms behind the estimated server clock, so a small error in
                // the estimate does not put the timestamp ahead of the server.
                return DateTimeOffset.UtcNow + _clockOffset - TimeSpan.FromMilliseconds(250);
            }
            finally { _syncClock.Release(); }
        }

        /// <summary>
        /// Returns the cloned JSON body, the local send time and the server Date header. Failures
        /// throw in order: a 400 from the trade-history endpoint with code -1121 becomes
        /// HistoryContractUnavailableException; any other non-success status fails
        /// EnsureSuccessStatusCode; a body code other than empty or "200" becomes
        /// InvalidDataException.
        /// </summary>
        private async Task<(JsonElement Response, DateTimeOffset Requested, DateTimeOffset? ResponseTime)> ReadAsync(HttpMethod method, string path, string query, CancellationToken token, bool signed = false)
        {
            using var request = new HttpRequestMessage(method, BaseAddress + path + (query.Length == 0 ? "" : "?" + query));
            // Signed requests also ask that the response not be stored.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = signed };
            request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
            if (signed) request.Headers.Add("X-BB-APIKEY", _key);
            var requested = DateTimeOffset.UtcNow;
            using var response = await (_transport ?? Client).SendAsync(request, token);
            if (path == "/api/v1/futures/userTrades" && response.StatusCode == HttpStatusCode.BadRequest)
            {
                var failedBody = await response.Content.ReadAsStringAsync(token);
                try
                {
                    using var failed = JsonDocument.Parse(failedBody);
                    // This throw sits inside the try, but only JsonException is caught, so it
                    // propagates. An unparsable error body is ignored and falls through to the
                    // status check.
                    if (Text(failed.RootElement, "code") == "-1121") throw new HistoryContractUnavailableException("Toobit 已无法查询该合约。");
                }
                catch (JsonException) { }
            }
            response.EnsureSuccessStatusCode();
            // The document is disposed when the method returns, so the root is cloned at the end
            // to stay usable by callers.
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
            var body = document.RootElement;
            var code = Text(body, "code");
            if (path == "/api/v1/futures/userTrades" && code == "-1121") throw new HistoryContractUnavailableException("Toobit 已无法查询该合约。");
            if (code is not ("" or "200")) throw new InvalidDataException("Toobit 接口返回错误码 " + code + "。");
            // A response with a positive Age may come from a cache, so it yields no server time;
            // clock sync and depth reads then reject it.
            var responseTime = response.Headers.Age is { } age && age > TimeSpan.Zero ? null : response.Headers.Date;
            return (body.Clone(), requested, responseTime);
        }

        /// <summary>
        /// Unlike ReadAsync, an absent code is not accepted here: V2 responses must carry code
        /// "200" and a data property.
        /// </summary>
        private static JsonElement V2Data(JsonElement response)
        {
            if (Text(response, "code") != "200") throw new InvalidDataException("Toobit V2 返回了无法识别的数据。");
            return response.GetProperty("data");
        }

        private static void RequireSymbol(string symbol)
        {
            if (!PerpetualPairConfiguration.Supports(new(Name, symbol))) throw new ArgumentException("Toobit USDT 永续合约代码无效。", nameof(symbol));
        }

        /// <summary>
        /// Missing fields and non-object rows give a default (undefined) element, which Text turns
        /// into empty text.
        /// </summary>
        private static JsonElement Property(JsonElement row, string field) =>
            row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value : default;

        private static string Text(JsonElement row, string field)
        {
            var value = Property(row, field);
            // Numbers keep their raw JSON text, so "0.5" and 0.5 read the same; nulls, booleans
            // and objects give empty text.
            return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
        }

        private static decimal? Number(JsonElement row, string field) => Parse(Text(row, field));

        private static decimal? Parse(string value) =>
            decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

        /// <summary>
        /// Used where a numeric field is required; a missing or non-numeric value throws with the
        /// field name.
        /// </summary>
        private static decimal Amount(JsonElement row, string field) => Number(row, field) ?? throw new InvalidDataException("Toobit 响应缺少数值字段 " + field + "。");

        /// <summary>
        /// Turns exchange lot rules into contract counts. The lot step and the minimum precision
        /// expressed in base units (minTradePrecision × contractMultiplier) are combined by
        /// CommonStep into one base step. With multiplier 0.001 and a base step of 0.001, the
        /// contract step is 1. The minimum is rounded up and the maximum rounded down to the base
        /// step before dividing by the multiplier.
        /// </summary>
        internal static PerpetualQuantityRule ReadQuantity(JsonElement contract)
        {
            // Single throws when the contract has no LOT_SIZE filter or more than one.
            var lot = contract.GetProperty("filters").EnumerateArray().Single(item => Text(item, "filterType") == "LOT_SIZE");
            var contractMultiplier = Amount(contract, "contractMultiplier");
            var minimumPrecision = Amount(contract, "minTradePrecision");
            var minimum = Amount(lot, "minQty");
            var maximum = Amount(lot, "maxQty");
            var step = Amount(lot, "stepSize");
            if (contractMultiplier <= 0 || minimumPrecision <= 0 || minimum <= 0 || maximum < minimum || step <= 0)
                throw new InvalidDataException("Toobit 合约数量规则无效。");
            var baseStep = PerpetualPairSizing.CommonStep(step, minimumPrecision * contractMultiplier);
            var contractStep = baseStep / contractMultiplier;
            // Rejects a step that does not convert back exactly, so contract counts always map to
            // whole base steps.
            if (contractStep <= 0 || contractStep * contractMultiplier != baseStep) throw new InvalidDataException("Toobit 合约数量步长无法精确换算。");
            return new(Text(contract, "underlying"), contractMultiplier, new(
                contractStep,
                QuantityRule.RoundUp(minimum, baseStep) / contractMultiplier,
                QuantityRule.RoundDown(maximum, baseStep) / contractMultiplier), 0);
        }

        public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
        {
            RequireSymbol(symbol);
            // The client id must be a GUID in 32-hex-digit "N" form. Bad input throws the
            // not-submitted exception before any network call.
            if (!Guid.TryParseExact(clientOrderId, "N", out _) || orderUnits <= 0 || referencePrice <= 0) throw new ClearOrderNotSubmittedException("Toobit 市价委托参数无效，本笔未发单。", null);
            var side = isBuy ? "BUY" : "SELL";
            // Buy to open and sell to close both act on LONG; sell to open and buy to close act on
            // SHORT.
            var positionSide = isBuy != reduceOnly ? "LONG" : "SHORT";
            if (AccountClearOnly)
                await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, token, async () =>
                {
                    await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, token);
                    // Preflight above has already ensured a snapshot entry exists, so the indexer
                    // does not miss here.
                    var before = _clearStates[symbol].Positions.GetValueOrDefault(positionSide);
                    var currentPositions = ParseClosePositions(await ReadPositionRowsAsync(symbol, token), symbol);
                    // Record equality compares units, available units, entry price and margin
                    // code, so any change since the snapshot blocks the order.
                    if (currentPositions.GetValueOrDefault(positionSide) != before)
                        throw new ClearOrderNotSubmittedException("Toobit 目标仓位已变化，本笔未发单。", null);
                    // The live position has just matched the snapshot, so the recovery marker is
                    // no longer needed.
                    _recoveredPositions.Remove((symbol, positionSide));
                });
            // The send time later bounds the fill query to one minute before it; the stopwatch
            // measures the order round trip.
            var sent = DateTimeOffset.UtcNow; var timer = Stopwatch.StartNew();
            var response = V2Data(await SignedAsync(HttpMethod.Post, "/api/v2/futures/order",
                $"symbol={symbol}&side={side}&positionSide={positionSide}&type=MARKET&quantity={QuantityRule.Format(orderUnits)}&newClientOrderId={clientOrderId}", token));
            var id = Text(response, "orderId");
            // The echoed order must match what was sent, including an exactly equal origQty, or
            // the call throws even though the order may already exist.
            if (id.Length == 0 || !id.All(char.IsAsciiDigit) || Text(response, "clientOrderId") != clientOrderId || Text(response, "symbol") != symbol ||
                Text(response, "side") != side || Text(response, "positionSide") != positionSide || Amount(response, "origQty") != orderUnits)
                throw new InvalidDataException("Toobit 返回的委托与发单信息不符，请核对订单。");
            return new(
                Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT", id, referencePrice, sent, timer.Elapsed,
                ct => ReadFillsAsync(symbol, id, side, positionSide, reduceOnly, sent, ct))
            { ReadFinalCloseOrder = AccountClearOnly && reduceOnly ? ct => ReadFinalCloseAsync(symbol, id, clientOrderId, side, positionSide, orderUnits, ct) : null };
        }

        /// <summary>
        /// Answers only from the stored snapshot in account-clear mode, and throws when no holding
        /// was seen for that direction.
        /// </summary>
        public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
            AccountClearOnly && _clearStates.TryGetValue(symbol, out var state) &&
            state.Positions.GetValueOrDefault(isLong ? "LONG" : "SHORT") is { } holding
                ? holding.Describe()
                : throw new InvalidOperationException("Toobit 尚未确认清仓目标。");

        /// <summary>
        /// Returns null when recovery does not apply or the order is still working. Otherwise
        /// remaining = original units − filled: with original 10 and filled 4, remaining is 6. A
        /// partial remainder needs trade history that adds up to the fill, and a live holding whose
        /// description equals the original with Units 6. A full close needs no live holding.
        /// </summary>
        public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
        {
            if (!AccountClearOnly || attempt.Exchange != Name || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
                attempt.PositionBeforeClose is not { } original || attempt.OrderUnits <= 0 || attempt.OrderUnits > original.Units) return null;
            RequireSymbol(attempt.Symbol);
            var order = await ReadClearOrderAsync(attempt.ExchangeOrderId, attempt.ClientOrderId, token);
            var direction = isLong ? "LONG" : "SHORT";
            // Closing a long is a SELL, closing a short a BUY.
            var side = isLong ? "SELL" : "BUY";
            var terminal = ParseFinalClose(order, attempt.Symbol, attempt.ExchangeOrderId, attempt.ClientOrderId, side, direction, attempt.OrderUnits);
            if (terminal is null) return null;
            var id = Text(order, "orderId");
            var remaining = original.Units - terminal.FilledUnits;
            if (remaining > 0 && !await VerifyPositionTradeHistoryAsync(order, attempt.Symbol, id, direction, side, terminal.FilledUnits, token))
                throw new InvalidDataException("Toobit 原委托已终结，但缺少完整的成交记录或目标方向另有成交。");
            var positions = ParseClosePositions(await ReadPositionRowsAsync(attempt.Symbol, token), attempt.Symbol);
            var holding = positions.GetValueOrDefault(direction);
            if ((remaining == 0 && holding != null) ||
                (remaining > 0 && (original.EntryPrice is not > 0m || original.OpenType == (int)PerpetualOrderMargin.Automatic ||
                    holding is not { Available: > 0m } || holding.Describe() != original with { Units = remaining })))
                throw new InvalidDataException("Toobit 原委托已终结，当前仓位与成交后余量不一致。");
            // Stored so the next snapshot can confirm the position has not moved before more
            // closing orders go out.
            if (holding != null) _recoveredPositions[(attempt.Symbol, direction)] = holding;
            return (id, remaining);
        }

        /// <summary>
        /// Reads fills from one second before the order time. Returns false when the page may be
        /// truncated (1000 rows), when any row is for another symbol or has a bad side or time, or
        /// when a target-direction row belongs to another order or side. Fills in the opposite
        /// direction are ignored. Ids are deduplicated, and the sum must equal the filled amount:
        /// 1.5 + 2.5 matches 4.
        /// </summary>
        private async Task<bool> VerifyPositionTradeHistoryAsync(JsonElement order, string symbol, string id, string direction, string side, decimal filled, CancellationToken token)
        {
            if (!long.TryParse(Text(order, "time"), NumberStyles.None, CultureInfo.InvariantCulture, out var submitted) || submitted <= 1_000)
                return false;
            var start = (submitted - 1_000).ToString(CultureInfo.InvariantCulture);
            var history = V2Data(await SignedAsync(HttpMethod.Get, "/api/v2/futures/user-trades", FormattableString.Invariant($"symbol={symbol}&startTime={start}&limit=1000"), token));
            if (history.GetArrayLength() >= 1000) return false;
            var quantities = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var item in history.EnumerateArray())
            {
                var positionSide = Text(item, "positionSide");
                if (Text(item, "symbol") != symbol || positionSide is not ("LONG" or "SHORT") ||
                    !long.TryParse(Text(item, "time"), NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp) || timestamp < submitted - 1_000) return false;
                if (positionSide != direction) continue;
                var identifier = Text(item, "id"); var quantity = Number(item, "qty");
                if (Text(item, "orderId") != id || Text(item, "side") != side || identifier.Length == 0 || quantity is not > 0) return false;
                if (!quantities.TryAdd(identifier, quantity!.Value) && quantities[identifier] != quantity.Value) return false;
            }
            return quantities.Values.Sum() == filled;
        }

        private async Task<JsonElement> ReadClearOrderAsync(string? id, string clientId, CancellationToken token)
        {
            // Queries by exchange order id when known, otherwise by client order id.
            var query = id is null ? "origClientOrderId=" + Uri.EscapeDataString(clientId) : "orderId=" + Uri.EscapeDataString(id);
            var response = await SignedAsync(HttpMethod.Get, "/api/v2/futures/order", query, token);
            return V2Data(response);
        }

        private async Task<FinalCloseOrder?> ReadFinalCloseAsync(string symbol, string id, string clientId, string side, string direction, decimal quantity, CancellationToken token) =>
            ParseFinalClose(await ReadClearOrderAsync(id, clientId, token), symbol, id, clientId, side, direction, quantity);

        /// <summary>
        /// Throws unless the order matches every sent field. Returns null for non-terminal
        /// statuses. FILLED must have executed exactly the quantity, CANCELED strictly less, and
        /// REJECTED zero: CANCELED with 3 of 5 is accepted, CANCELED with 5 of 5 throws.
        /// </summary>
        private static FinalCloseOrder? ParseFinalClose(JsonElement order, string symbol, string? id, string clientId, string side, string direction, decimal quantity)
        {
            var orderIdentifier = Text(order, "orderId");
            if (orderIdentifier.Length == 0 || !orderIdentifier.All(char.IsAsciiDigit) || id != null && orderIdentifier != id ||
                Text(order, "clientOrderId") != clientId || Text(order, "symbol") != symbol || Text(order, "side") != side || Text(order, "positionSide") != direction ||
                Text(order, "type") != "MARKET" || Amount(order, "origQty") != quantity)
                throw new InvalidDataException("Toobit 订单查询结果与原清仓委托不符。");
            var status = Text(order, "status");
            if (status is not ("FILLED" or "CANCELED" or "REJECTED")) return null;
            var filled = Amount(order, "executedQty");
            if (filled < 0 || (status == "FILLED" ? filled != quantity : filled >= quantity) || status == "REJECTED" && filled != 0)
                throw new InvalidDataException("Toobit 订单终态与累计成交量不符。");
            return new(filled, false, false);
        }

        /// <summary>
        /// Fetches fills from one minute before sending and keeps those of this order. Each must
        /// match the order's symbol, side and position side with positive size and price; trade ids
        /// are deduplicated, and a conflicting repeat throws.
        /// </summary>
        private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string id, string side, string positionSide, bool closing, DateTimeOffset sent, CancellationToken token)
        {
            var root = await SignedAsync(HttpMethod.Get, "/api/v2/futures/user-trades", FormattableString.Invariant($"symbol={symbol}&startTime={sent.AddMinutes(-1).ToUnixTimeMilliseconds()}&limit=1000"), token);
            var result = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
            foreach (var item in V2Data(root).EnumerateArray().Where(item => Text(item, "orderId") == id))
            {
                var quantity = Amount(item, "qty");
                var price = Amount(item, "price");
                var tradeIdentifier = Text(item, "id");
                if (tradeIdentifier.Length == 0 || Text(item, "symbol") != symbol || Text(item, "side") != side || Text(item, "positionSide") != positionSide || quantity <= 0 || price <= 0)
                    throw new InvalidDataException("Toobit 分笔成交与委托不符。");
                var fill = new TradeFill(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(item, "time"), CultureInfo.InvariantCulture)), Exchange, symbol,
                    side == "BUY" ? "买" : "卖", positionSide == "LONG" ? "多仓" : "空仓", price, quantity, "张", NetFee(item), Text(item, "commissionAsset"),
                    closing ? Number(item, "realizedPnl") : 0m, id, tradeIdentifier);
                if (result.TryGetValue(tradeIdentifier, out var existing) && existing != fill)
                    throw new InvalidDataException("Toobit 返回了冲突的分笔成交。");
                result[tradeIdentifier] = fill;
            }
            return result.Values.ToArray();
        }

        /// <summary>
        /// A null symbol returns position rows for all symbols.
        /// </summary>
        private Task<JsonElement> ReadPositionRowsAsync(string? symbol, CancellationToken token)
        {
            if (symbol != null) RequireSymbol(symbol);
            return SignedAsync(HttpMethod.Get, "/api/v1/futures/positions", symbol == null ? "" : "symbol=" + symbol, token);
        }

        /// <summary>
        /// Loads the contract and positions concurrently, then the top of the book. Both book sides
        /// must be non-empty, with bid &gt; 0, ask ≥ bid, and a usable server Date. Opening is
        /// allowed only when trading outside clear mode. Closing is allowed when trading and either
        /// in clear mode or with every position fully available.
        /// </summary>
        public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
        {
            RequireSymbol(symbol);
            var contractRows = ReadAsync(HttpMethod.Get, InstrumentsPath, "symbol=" + symbol, token);
            var pending = ReadPositionRowsAsync(symbol, token);
            await Task.WhenAll(contractRows, pending);
            var response = contractRows.Result;
            var contract = response.Response.GetProperty("contracts").EnumerateArray().Single(row => Text(row, "symbol") == symbol);
            if (!IsLinearUsdt(contract)) throw new InvalidDataException("Toobit 合约与所选 USDT 线性永续不符。");
            var quantityRule = ReadQuantity(contract);
            var closePositions = ParseClosePositions(pending.Result, symbol);
            var depthResponse = await ReadAsync(HttpMethod.Get, "/quote/v1/depth", "symbol=" + symbol + "&limit=5", token);
            var depth = depthResponse.Response;
            var depthBids = depth.GetProperty("b");
            // Indexing the first level throws when that side of the book is empty.
            var bestBid = Parse(depthBids[0][0].ToString()) ?? 0;
            var depthAsks = depth.GetProperty("a");
            var bestAsk = Parse(depthAsks[0][0].ToString()) ?? 0;
            if (bestBid <= 0 || bestAsk < bestBid || depthResponse.ResponseTime is not { } depthServerTime) throw new InvalidDataException("Toobit 盘口无效或缺少服务器时间。");
            var observedAt = MarketObservation.LocalTime(DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(depth, "t"), CultureInfo.InvariantCulture)), depthServerTime, depthResponse.Requested);
            var marketOpen = Text(contract, "status") == "TRADING";
            if (AccountClearOnly)
            {
                // A recovered remainder must still be exactly what the account shows, or the
                // snapshot fails instead of storing state.
                foreach (var direction in new[] { "LONG", "SHORT" })
                    if (_recoveredPositions.TryGetValue((symbol, direction), out var recovered) &&
                        closePositions.GetValueOrDefault(direction) != recovered)
                        throw new InvalidDataException("Toobit 复查时目标仓位已变化，请核对当前持仓。");
                _clearStates[symbol] = new(quantityRule, marketOpen, closePositions);
            }
            return new(quantityRule,
                new(bestBid, bestAsk), observedAt, StandardTakerFee, closePositions.GetValueOrDefault("LONG")?.Units ?? 0,
                closePositions.GetValueOrDefault("SHORT")?.Units ?? 0, null,
                marketOpen && !AccountClearOnly,
                marketOpen && (AccountClearOnly || closePositions.Values.All(position => position.Available == position.Units)))
            { TakerFeeEstimated = true, AllowsCloseInBatches = AccountClearOnly };
        }

        /// <summary>
        /// Keys holdings by "LONG" or "SHORT". Margin code 1 is isolated, 2 is cross, 0 is anything
        /// else. Zero-size rows are skipped. A row for another symbol, an unknown side, negative or
        /// over-large available units, or a second row for the same side throws.
        /// </summary>
        private static Dictionary<string, Holding> ParseClosePositions(JsonElement positions, string symbol)
        {
            var result = new Dictionary<string, Holding>(StringComparer.Ordinal);
            foreach (var position in positions.EnumerateArray())
            {
                var amount = Amount(position, "position");
                if (amount == 0) continue;
                var side = Text(position, "side");
                var available = Amount(position, "available");
                var margin = Text(position, "marginType") switch { "ISOLATED" => 1, "CROSS" or "CROSSED" => 2, _ => 0 };
                var holding = new Holding(amount, available, Number(position, "avgPrice"), margin);
                if (Text(position, "symbol") != symbol || side is not ("LONG" or "SHORT") || amount < 0 || available < 0 || available > amount || !result.TryAdd(side, holding))
                    throw new InvalidDataException("Toobit 返回的持仓方向、归属或数量无效。");
            }
            return result;
        }

        /// <summary>
        /// Checks only in account-clear mode: the order must be reduce-only, the stored market must
        /// be trading, the units must pass the stored rule, and they must not exceed the available
        /// units of the side being closed (a buy closes SHORT). Outside that mode only cancellation
        /// is checked.
        /// </summary>
        public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (AccountClearOnly && (!reduceOnly || !_clearStates.TryGetValue(symbol, out var state) || !state.Active || !state.Rule.IsValid ||
                !state.Rule.OrderUnits.Accepts(orderUnits) || state.Positions.GetValueOrDefault(isBuy ? "SHORT" : "LONG") is not { } holding || orderUnits > holding.Available))
                throw new ClearOrderNotSubmittedException("Toobit 目标方向的可平仓数量未确认，本笔未发单。", null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Margin holds the code set by ParseClosePositions: 1 isolated, 2 cross, 0 other.
        /// </summary>
        private sealed record Holding(decimal Units, decimal Available, decimal? EntryPrice, int Margin)
        {
            /// <summary>
            /// Units, entry price and margin code go into the description that RecoverClearAsync
            /// compares against the attempt's stored original.
            /// </summary>
            internal ClosePositionBefore Describe() => new(0, Margin, (int)PerpetualOrderMargin.Manual, Units, null, null, null, null, EntryPrice, null);
        }
        /// <summary>
        /// Active records whether the contract status was TRADING when the snapshot was taken.
        /// </summary>
        private sealed record ClearState(PerpetualQuantityRule Rule, bool Active, Dictionary<string, Holding> Positions);
    }
}

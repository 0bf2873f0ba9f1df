/*
 * Adapts an exchange's USDT perpetual-futures REST API to the program's venue interfaces. It reads
 * contract rules, the order book, positions, equity and trade history, submits market orders, and
 * recovers orders that clear the account. Every call goes through ReadAsync, which signs private
 * requests and unwraps the returnCode/result envelope. SignedGetAsync first takes a timestamp from
 * TimestampAsync, which keeps a server clock offset under a lock. In AccountClearOnly mode,
 * ReadTradingSnapshotAsync stores each symbol's holdings in _clearSnapshots. SubmitMarketAsync
 * then sends only reduce-only orders that still match a fresh read, and RecoverClearAsync and
 * ReadFinalClearAsync later reconcile those orders from order detail, positions and fills.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace bianokxnew
{
    /// <summary>
    /// The primary constructor captures the API key and secret used for signing. A non-null
    /// transport replaces the shared Client for every request.
    /// </summary>
    internal sealed class XtTradingVenue(string key, string secret, HttpClient? transport = null) : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue
    {
        /// <summary>
        /// Keyed by native symbol, with holdings keyed "LONG"/"SHORT". Each clear-mode snapshot
        /// overwrites its entry, and DescribeClosePosition and CheckClearTargetAsync read it.
        /// </summary>
        private readonly Dictionary<string, (QuantityRule Rule, Dictionary<string, ClearHolding> Holdings)> _clearSnapshots = new();
        /// <summary>
        /// Holds the holding last confirmed before a clear order was sent or recovered. Later
        /// orders on the same symbol and side must match it in everything except Units, so a
        /// partial close can shrink the size but not swap the position.
        /// </summary>
        private readonly Dictionary<(string Symbol, string Side), ClearHolding> _clearTargets = new();
        internal const string Name = "XT";
        internal const string BaseAddress = "https://fapi.xt.com";
        internal const string Suffix = "_USDT";
        internal const string MarketPath = "/future/market/v1/public", InstrumentsPath = "/future/market/v3/public/symbol/list";
        /// <summary>
        /// Used whenever no transport was injected. Redirects are not followed, and each request
        /// times out after 9 seconds.
        /// </summary>
        private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All })
        { Timeout = TimeSpan.FromSeconds(9) };
        /// <summary>
        /// Serialises TimestampAsync so concurrent callers never run overlapping clock syncs.
        /// _clockCheckedAt starts at its default value, so the first call always syncs.
        /// </summary>
        private readonly SemaphoreSlim _clockLock = new(1);
        private DateTimeOffset _clockCheckedAt;
        private TimeSpan _clockOffset;
        public bool AccountClearOnly { get; init; }
        /// <summary>
        /// Fetches the contract, depth, positions and account in parallel. Unlike the normal
        /// snapshot path, it passes a zero fee and no mark price, and passes false where that path
        /// passes the open permission.
        /// </summary>
        private async Task<PerpetualTradingSnapshot> ReadClearSnapshotAsync(string native, string query, CancellationToken token)
        {
            Task<Reply> contractTask = ReadAsync(HttpMethod.Get, MarketPath + "/symbol/detail", query, null, null, token);
            Task<Reply> depthTask = ReadAsync(HttpMethod.Get, MarketPath + "/q/depth", "level=5&" + query, null, null, token);
            Task<Dictionary<string, ClearHolding>> positionsTask = ReadClearPositionsAsync(native, token);
            Task<JsonElement> accountTask = SignedGetAsync("/future/user/v1/account/info", "", token);
            await Task.WhenAll(contractTask, depthTask, positionsTask, accountTask).ConfigureAwait(false);
            JsonElement contract = contractTask.Result.Data;
            // The returned contract must be the symbol that was asked for, and it must pass every
            // IsTradableContract rule.
            if (Text(contract, "symbol") != native || !IsTradableContract(contract)) throw new InvalidDataException("XT 合约不符合 API 可交易的 USDT 线性永续规则。");
            Reply depth = depthTask.Result;
            // Takes the first level of each side of the book. An unparsable price becomes 0, which
            // the check below rejects.
            decimal bid = Parse(depth.Data.GetProperty("b")[0][0].ToString()) ?? 0, ask = Parse(depth.Data.GetProperty("a")[0][0].ToString()) ?? 0;
            if (Text(depth.Data, "s") != native || bid <= 0 || ask < bid) throw new InvalidDataException("XT 盘口无效。");
            PerpetualQuantityRule quantity = ReadQuantity(contract);
            Dictionary<string, ClearHolding> positions = positionsTask.Result;
            // Replaces any earlier snapshot for this symbol. Clear orders are checked against the
            // latest read only.
            _clearSnapshots[native] = (quantity.OrderUnits, positions);
            bool allowsTrade = Flag(accountTask.Result, "allowTrade");
            return new(quantity, new(bid, ask), ObservationTime(depth), 0,
                positions.GetValueOrDefault("LONG")?.Units ?? 0, positions.GetValueOrDefault("SHORT")?.Units ?? 0, null, false, allowsTrade)
            { AllowsCloseInBatches = true };
        }
        /// <summary>
        /// Returns the non-zero active positions for one symbol, keyed by side. Any row for another
        /// symbol, an unknown side or margin mode, an inconsistent closable size, or a second row
        /// for the same side throws instead of being skipped.
        /// </summary>
        private async Task<Dictionary<string, ClearHolding>> ReadClearPositionsAsync(string native, CancellationToken token)
        {
            JsonElement rows = await SignedGetAsync("/future/trade/v1/position/list/active", "isDelivery=false&symbol=" + native, token).ConfigureAwait(false);
            Dictionary<string, ClearHolding> holdings = new(StringComparer.Ordinal);
            foreach (JsonElement row in rows.EnumerateArray())
            {
                if (Text(row, "symbol") != native || Text(row, "contractType") is not ("" or "PERPETUAL")) throw new InvalidDataException("XT 返回的合约归属与清仓目标不符。");
                decimal units = Amount(row, "positionSize");
                if (units == 0) continue;
                string side = Text(row, "positionSide");
                // 1 means cross margin and 2 means isolated. Any other value maps to 0, which the
                // check below rejects.
                int margin = Text(row, "positionType") switch { "CROSSED" => 1, "ISOLATED" => 2, _ => 0 };
                decimal available = Amount(row, "availableCloseSize");
                decimal entry = Amount(row, "entryPrice");
                // PositiveLong yields 0 for a missing or non-positive value, so a created time of
                // 0 is stored as null.
                long id = PositiveLong(row, "positionId"), created = PositiveLong(row, "createdTime");
                if (side is not ("LONG" or "SHORT") || margin == 0 || units < 0 || available < 0 || available > units || entry <= 0 ||
                    !holdings.TryAdd(side, new(side, margin, units, available, entry, id, created == 0 ? null : created))) throw new InvalidDataException("XT 持仓方向、可平数量或保证金模式无法核对。");
            }
            return holdings;
        }
        /// <summary>
        /// Works only in clear mode after a snapshot holds a position on the requested side. Any
        /// other case throws rather than returning an empty description.
        /// </summary>
        public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) =>
            AccountClearOnly && _clearSnapshots.TryGetValue(NativeSymbol(symbol), out var snapshot) &&
            snapshot.Holdings.GetValueOrDefault(isLong ? "LONG" : "SHORT") is { } holding ? holding.Describe() : throw new InvalidOperationException("XT 尚未确认清仓目标。");
        private async Task CheckClearTargetAsync(string native, string side, bool reduceOnly, decimal units, CancellationToken token)
        {
            // For example, with a snapshot LONG holding of 10 units and 6 available, an order for
            // 8 units is refused. An order for 6 passes if the quantity rule accepts it and no
            // earlier recorded target differs except in size.
            if (!reduceOnly || !_clearSnapshots.TryGetValue(native, out var snapshot) ||
                !snapshot.Rule.Accepts(units) || snapshot.Holdings.GetValueOrDefault(side) is not { } expected ||
                units > expected.Available || _clearTargets.TryGetValue((native, side), out var recorded) && !SameClearHolding(recorded, expected))
                throw new ClearOrderNotSubmittedException("XT 目标持仓或可平数量无法匹配，本笔未发单。");
            ClearHolding current;
            // If that side is gone, GetValueOrDefault gives null. The null-forgiving operator only
            // silences the compiler, and the comparison below then refuses the order.
            try { current = (await ReadClearPositionsAsync(native, token).ConfigureAwait(false)).GetValueOrDefault(side)!; }
            catch (Exception e) when (e is InvalidDataException or HttpRequestException or JsonException or OperationCanceledException)
            { throw new ClearOrderNotSubmittedException("XT 未能复核目标持仓，本笔未发单。" + e.Message); }
            // Record equality compares every field, so any change in units, available size, entry
            // price, id, margin or created time blocks the order.
            if (current != expected) throw new ClearOrderNotSubmittedException("XT 目标持仓已变化，本笔未发单。");
            _clearTargets[(native, side)] = expected;
        }
        /// <summary>
        /// Replaces the second description's Units with the first's before comparing. Size may
        /// therefore differ, while id, margin, side, entry and created time must agree. Available
        /// size is not part of Describe, so it is ignored.
        /// </summary>
        private static bool SameClearHolding(ClearHolding first, ClearHolding second) => first.Describe() == second.Describe() with { Units = first.Units };
        private async Task<FinalCloseOrder?> ReadFinalClearAsync(string native, string? id, string clientId, string side, decimal units, CancellationToken token) =>
            ParseFinalClear(await ReadClearOrderAsync(native, id, clientId, token).ConfigureAwait(false), native, id, clientId, side, units);
        /// <summary>
        /// With an exchange id, only a positive all-digit id is queried; any other id returns a
        /// default element, which ParseFinalClear rejects. Without an id, it searches history by
        /// client id, and more than one matching row makes SingleOrDefault throw.
        /// </summary>
        private async Task<JsonElement> ReadClearOrderAsync(string native, string? id, string clientId, CancellationToken token)
        {
            if (id is not null)
                return long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long orderId) && orderId > 0
                    ? await SignedGetAsync("/future/trade/v1/order/detail", "orderId=" + id, token) : default;
            var list = await SignedGetAsync("/future/trade/v1/order/list", "clientOrderId=" + clientId + "&page=1&size=10&state=HISTORY&symbol=" + native, token);
            return list.GetProperty("items").EnumerateArray().SingleOrDefault(row => Text(row, "clientOrderId") == clientId);
        }
        /// <summary>
        /// Returns null unless the order matches exactly. That means the same ids and symbol, the
        /// closing direction (SELL for LONG, BUY for SHORT), a non-forced MARKET order for the same
        /// quantity, and a whole-number fill within it.
        /// </summary>
        private static FinalCloseOrder? ParseFinalClear(JsonElement order, string native, string? id, string clientId, string side, decimal units)
        {
            if (PositiveLong(order, "orderId") == 0 || id is not null && Text(order, "orderId") != id ||
                (id is null ? Text(order, "clientOrderId") != clientId : Conflicts(order, "clientOrderId", clientId)) ||
                Text(order, "symbol") != native || Text(order, "positionSide") != side ||
                Text(order, "orderSide") != (side == "LONG" ? "SELL" : "BUY") || Text(order, "orderType") != "MARKET" ||
                Flag(order, "forceClose") || Number(order, "origQty") != units ||
                Number(order, "executedQty") is not { } filled || filled < 0 || filled > units || filled % 1 != 0) return null;
            // Maps a terminal state to its filled amount; any other state, such as one still
            // working, returns null. The second argument is what RecoverClearAsync reads as
            // CanRetryRemainder: true after a full fill or a cancel, false for a rejection with no
            // fill.
            return Text(order, "state") switch
            {
                "FILLED" when filled == units => new(filled, true, false),
                "PARTIALLY_CANCELED" or "CANCELED" or "EXPIRED" => new(filled, true, false),
                "REJECTED" when filled == 0 => new(0, false, false),
                _ => null
            };
        }
        /// <summary>
        /// Example: a long of 10 units and a clear order for 4 that was canceled after filling 4
        /// leave 6 remaining. The method returns (id, 6) only if the live position now shows
        /// exactly 6, some of it closable, the same identity, and fills summing to 4. Returns null
        /// whenever any step cannot be confirmed.
        /// </summary>
        public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
        {
            // The client id must be a 32-digit hexadecimal Guid. The recorded mode must match the
            // side (1 long, 2 short), and OpenType uses the same 1/2 margin codes as ClearHolding.
            if (!AccountClearOnly || attempt.Exchange != Name || !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
                attempt.PositionBeforeClose is not { OpenType: 1 or 2, EntryPrice: > 0 } original ||
                original.Mode != (isLong ? 1 : 2) || attempt.OrderUnits <= 0 || attempt.OrderUnits > original.Units) return null;
            string native = NativeSymbol(attempt.Symbol), side = isLong ? "LONG" : "SHORT";
            JsonElement order = await ReadClearOrderAsync(native, attempt.ExchangeOrderId, attempt.ClientOrderId, token).ConfigureAwait(false);
            FinalCloseOrder? final = ParseFinalClear(order, native, attempt.ExchangeOrderId, attempt.ClientOrderId, side, attempt.OrderUnits);
            if (final is null) return null;
            string id = Text(order, "orderId");
            decimal remaining = original.Units - final.FilledUnits;
            Dictionary<string, ClearHolding> holdings = await ReadClearPositionsAsync(native, token).ConfigureAwait(false);
            ClearHolding? current = holdings.GetValueOrDefault(side);
            // A fully filled order counts as recovered only if no position remains on that side.
            if (remaining == 0) return current is null ? (id, 0) : null;
            if (!final.CanRetryRemainder || current is null || current.Units != remaining || current.Available <= 0 ||
                current.Describe() with { Units = original.Units } != original) return null;
            long created = PositiveLong(order, "createdTime");
            // Requiring more than 1000 ms keeps the trade query's startTime of created − 1000
            // positive. The order must also not predate the opening of the position.
            if ((created <= 1000 || original.OpenedAtMilliseconds is long opened && created < opened) ||
                !await VerifyClearTradesAsync(native, id, created, final.FilledUnits, token).ConfigureAwait(false)) return null;
            _clearTargets[(native, side)] = current;
            return (id, remaining);
        }
        /// <summary>
        /// Lists one page of up to 100 trades, from 1 s before the order's creation to the
        /// offset-adjusted present. A full page, or a total larger than the rows returned, means
        /// the list may be incomplete, so the method returns false. A repeated execId must carry
        /// the same quantity and is counted once. The sum must equal the filled amount exactly.
        /// </summary>
        private async Task<bool> VerifyClearTradesAsync(string native, string id, long created, decimal filled, CancellationToken token)
        {
            long end = (DateTimeOffset.UtcNow + _clockOffset).ToUnixTimeMilliseconds();
            if (created > end) return false;
            var page = await SignedGetAsync("/future/trade/v1/order/trade-list", FormattableString.Invariant($"endTime={end}&page=1&size={100}&startTime={created - 1000}&symbol={native}"), token).ConfigureAwait(false);
            JsonElement rows = page.GetProperty("items");
            if (rows.GetArrayLength() >= 100 || Number(page, "total") > rows.GetArrayLength()) return false;
            Dictionary<string, decimal> fills = new();
            foreach (var row in rows.EnumerateArray())
            {
                string execId = Text(row, "execId");
                long timestamp = PositiveLong(row, "timestamp");
                if (Text(row, "orderId") != id || Text(row, "symbol") != native || timestamp < created - 1000 || timestamp > end || execId.Length == 0 ||
                    Number(row, "quantity") is not { } quantity || quantity <= 0 || quantity % 1 != 0 || !fills.TryAdd(execId, quantity) && fills[execId] != quantity) return false;
            }
            return fills.Values.Sum() == filled;
        }
        /// <summary>
        /// NumberStyles.None rejects signs, decimals and whitespace, so values such as "-5" or
        /// "1.0" yield 0.
        /// </summary>
        private static long PositiveLong(JsonElement row, string field) => long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value > 0 ? value : 0;
        public string Exchange => Name;
        /// <summary>
        /// A contract qualifies only if it is USDT-margined, perpetual, open to the API and
        /// tradable. It must be in state "0", out of pre-market, allow MARKET orders and carry no
        /// non-crypto asset tag. Its symbol must be the lowercase base coin plus "_usdt", with the
        /// uppercase form configured as a supported pair.
        /// </summary>
        internal static bool IsTradableContract(JsonElement row) => Text(row, "underlyingType") == "U_BASED" && Text(row, "contractType") == "PERPETUAL" &&
            Text(row, "productType") == "perpetual" && Text(row, "quoteCoin") == "usdt" && Text(row, "baseCoin") is { Length: > 0 } baseCoin &&
            Text(row, "symbol") == baseCoin + "_usdt" && PerpetualPairConfiguration.Supports(new(Name, Text(row, "symbol").ToUpperInvariant())) &&
            Flag(row, "isOpenApi") && Flag(row, "tradeSwitch") && Text(row, "state") == "0" && !Flag(row, "inPreMarket") &&
            Text(row, "supportOrderType").Split(',').Contains("MARKET") && OrdinaryAsset(row);
        /// <summary>
        /// Missing or non-array tags count as ordinary.
        /// </summary>
        private static bool OrdinaryAsset(JsonElement row)
        {
            JsonElement tags = Field(row, "tags");
            return tags.ValueKind != JsonValueKind.Array || !tags.EnumerateArray().Any(tag => tag.ToString() is "STOCK" or "INDEX" or "FOREX" or "METAL" or "ENERGY");
        }
        /// <summary>
        /// Equity is wallet balance plus unrealised profit, and it is null if either field is
        /// missing or no USDT row exists. More than one USDT row makes SingleOrDefault throw.
        /// </summary>
        public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
        {
            JsonElement wallet = await SignedGetAsync("/future/user/v1/compat/balance/list", "", token).ConfigureAwait(false);
            JsonElement balance = wallet.EnumerateArray().SingleOrDefault(row => Text(row, "coin").Equals("USDT", StringComparison.OrdinalIgnoreCase));
            return Number(balance, "walletBalance") is { } cash && Number(balance, "notProfit") is { } profit ? cash + profit : null;
        }
        /// <summary>
        /// Builds display rows for supported pairs, optionally filtered to one symbol. Profit is
        /// (mark − entry) × contract size × units, negated for shorts. For example, a long of 3
        /// units at entry 100, mark 110 and size 0.01 gives 0.3. It is null when any input is
        /// missing or not positive.
        /// </summary>
        internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
        {
            JsonElement rows = await SignedGetAsync("/future/trade/v1/position/list/active", symbol is null ? "isDelivery=false" : "isDelivery=false&symbol=" + NativeSymbol(symbol), token).ConfigureAwait(false);
            List<VenueContractPosition> positions = [];
            foreach (JsonElement row in rows.EnumerateArray())
            {
                string localSymbol = PositionSymbol(Text(row, "symbol"));
                if (!PerpetualPairConfiguration.Supports(new(Name, localSymbol)) || symbol is not null && localSymbol != symbol || Text(row, "contractType") is not ("" or "PERPETUAL")) continue;
                decimal units = Amount(row, "positionSize");
                if (units == 0) continue;
                string side = Text(row, "positionSide");
                if (units < 0 || side is not ("LONG" or "SHORT")) throw new InvalidDataException("XT 持仓方向或数量无效。");
                decimal? entry = Number(row, "entryPrice"), mark = Number(row, "markPrice"), multiplier = Number(row, "contractSize");
                bool isLong = side == "LONG";
                decimal? profit = entry is > 0 && mark is > 0 && multiplier is > 0 ? (mark - entry) * multiplier * units * (isLong ? 1m : -1m) : null;
                string? marginMode = Text(row, "positionType") switch { "ISOLATED" => "逐仓", "CROSSED" => "全仓", _ => null };
                positions.Add(new(localSymbol, new(isLong, units, "张", entry, profit, "USDT", marginMode)));
            }
            return [.. positions];
        }
        /// <summary>
        /// Walks the range in windows of at most one day. Adjacent windows share their boundary
        /// millisecond, so fills are deduplicated by symbol and execId, and differing duplicates
        /// throw. Cancellation by the caller's token ends the walk and returns the fills gathered
        /// so far. If from is after to, the result is empty.
        /// </summary>
        internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        {
            string? symbolQuery = symbol is null ? "" : "&symbol=" + NativeSymbol(symbol);
            Dictionary<(string Symbol, string ExecutionId), TradeFill> fills = [];
            DateTimeOffset end;
            for (var start = from; start <= to; start = end)
            {
                // For example, a 36-hour range gives windows of 24 h and then 12 h.
                end = to - start < TimeSpan.FromDays(1) ? to : start.AddDays(1);
                string query = FormattableString.Invariant($"endTime={end.ToUnixTimeMilliseconds()}&startTime={start.ToUnixTimeMilliseconds()}{symbolQuery}");
                JsonElement rows;
                try { rows = await SignedGetAsync("/future/trade/v1/order/trade-list-all", query, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                foreach (JsonElement row in rows.EnumerateArray())
                {
                    string localSymbol = PositionSymbol(Text(row, "symbol"));
                    if (!PerpetualPairConfiguration.Supports(new(Name, localSymbol)) || symbol is not null && localSymbol != symbol) continue;
                    DateTimeOffset time = UnixTime(Text(row, "timestamp"));
                    if (time < from || time > to) continue;
                    string direction = Text(row, "orderSide") switch { "BUY" => "买", "SELL" => "卖", _ => "—" };
                    string position = Text(row, "positionSide") switch { "LONG" => "多仓", "SHORT" => "空仓", _ => "单向" };
                    string orderId = Text(row, "orderId"), executionId = Text(row, "execId");
                    decimal units = Amount(row, "quantity"), price = Amount(row, "price");
                    if (orderId.Length == 0 || executionId.Length == 0 || units <= 0 || price <= 0) throw new InvalidDataException("XT 历史成交编号、价格或数量无效。");
                    // Opening fills (buy into long, sell into short) get a realised profit of 0.
                    // Other fills get null because their profit is not known here.
                    decimal? profit = (direction, position) is ("买", "多仓") or ("卖", "空仓") ? 0m : null;
                    // The exchange fee is negated here, and a missing fee stays null.
                    var fill = new TradeFill(time, Name, localSymbol, direction, position, price, units, "张", Number(row, "fee") is { } cost ? -cost : null, Text(row, "feeCoin").ToUpperInvariant(), profit, orderId, executionId);
                    if (!fills.TryAdd((localSymbol, executionId), fill) && fills[(localSymbol, executionId)] != fill) throw new InvalidDataException("XT 返回了冲突的分笔成交。");
                }
                // Without this break, start would equal to after the final window and the loop
                // would repeat it forever.
                if (end == to) break;
            }
            return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
        }
        /// <summary>
        /// In clear mode, delegates to ReadClearSnapshotAsync. Otherwise it reads the contract,
        /// positions, account and mark price in parallel, then the depth. Opening needs allowTrade,
        /// allowOpenPosition and openSwitch. Closing needs allowTrade and every position being
        /// fully closable.
        /// </summary>
        public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
        {
            string native = NativeSymbol(symbol), query = "symbol=" + native;
            if (AccountClearOnly) return await ReadClearSnapshotAsync(native, query, token).ConfigureAwait(false);
            Task<Reply> contractTask = ReadAsync(HttpMethod.Get, MarketPath + "/symbol/detail", query, null, null, token);
            Task<JsonElement> positionsTask = SignedGetAsync("/future/user/v1/position/list", query, token);
            Task<JsonElement> accountTask = SignedGetAsync("/future/user/v1/account/info", "", token);
            Task<Reply> markTask = ReadAsync(HttpMethod.Get, MarketPath + "/q/mark-price", query, null, null, token);
            await Task.WhenAll(contractTask, positionsTask, accountTask, markTask).ConfigureAwait(false);
            JsonElement contract = contractTask.Result.Data;
            if (Text(contract, "symbol") != native || !IsTradableContract(contract)) throw new InvalidDataException("XT 合约不符合 API 可交易的 USDT 线性永续规则。");
            PerpetualQuantityRule quantity = ReadQuantity(contract);
            Reply mark = markTask.Result;
            decimal markPrice = Amount(mark.Data, "p");
            if (Text(mark.Data, "s") != native || markPrice <= 0) throw new InvalidDataException("XT 标记价格无效。");
            // Called only for its check; it throws if the mark reply lacks a server Date header.
            ObservationTime(mark);
            Dictionary<string, decimal> positions = new(StringComparer.Ordinal);
            bool allAvailable = true;
            foreach (JsonElement row in positionsTask.Result.EnumerateArray())
            {
                decimal units = Amount(row, "positionSize");
                if (units == 0) continue;
                decimal available = Amount(row, "availableCloseSize");
                string side = Text(row, "positionSide");
                if (Text(row, "symbol") != native || side is not ("LONG" or "SHORT") || units < 0 || available < 0 || available > units || !positions.TryAdd(side, units))
                    throw new InvalidDataException("XT 返回的合约、持仓方向或可平数量无效。");
                // A single partly locked position makes the whole snapshot report that closing is
                // not allowed.
                allAvailable &= available == units;
            }
            var depth = await ReadAsync(HttpMethod.Get, MarketPath + "/q/depth", "level=5&" + query, null, null, token).ConfigureAwait(false);
            decimal bid = Parse(depth.Data.GetProperty("b")[0][0].ToString()) ?? 0, ask = Parse(depth.Data.GetProperty("a")[0][0].ToString()) ?? 0;
            decimal fee = Amount(contract, "takerFee");
            if (Text(depth.Data, "s") != native || bid <= 0 || ask < bid || fee < 0 || fee >= 1)
                throw new InvalidDataException("XT 盘口或合约费率无效。");
            bool allowsTrade = Flag(accountTask.Result, "allowTrade");
            return new(quantity, new(bid, ask), ObservationTime(depth), fee,
                positions.GetValueOrDefault("LONG"), positions.GetValueOrDefault("SHORT"), markPrice,
                allowsTrade && Flag(accountTask.Result, "allowOpenPosition") && Flag(contract, "openSwitch"), allowsTrade && allAvailable) { TakerFeeEstimated = true };
        }
        /// <summary>
        /// Only whole contracts are allowed: step 1, a quantity precision of 0, and integral
        /// minimum and maximum market quantities. A positive market notional cap is rejected
        /// because the rule built here carries no such cap.
        /// </summary>
        internal static PerpetualQuantityRule ReadQuantity(JsonElement contract)
        {
            decimal minimum = Amount(contract, "minQty"), maximum = Amount(contract, "maxMarketOrderQty");
            var rule = new PerpetualQuantityRule(Text(contract, "baseCoin").ToUpperInvariant(), Amount(contract, "contractSize"), new(1m, minimum, maximum), Amount(contract, "minNotional"));
            if (!rule.IsValid || Amount(contract, "quantityPrecision") != 0 || minimum % 1 != 0 || maximum % 1 != 0 ||
                Number(contract, "maxMarketOrderNotional") is > 0) throw new InvalidDataException("XT 合约市价单数量规则无法识别。");
            return rule;
        }
        /// <summary>
        /// Validates the request, then signs and posts a MARKET order. It returns a receipt whose
        /// callbacks read fills, close profit and, in clear mode, the final order state later.
        /// </summary>
        public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
        {
            string native = NativeSymbol(symbol);
            if (!Guid.TryParseExact(clientOrderId, "N", out _) || orderUnits <= 0 || orderUnits % 1 != 0 || referencePrice <= 0) throw new ArgumentException("XT 市价委托参数无效。");
            // isBuy != reduceOnly selects the position: buy-to-open and buy-to-reduce target LONG
            // and SHORT respectively, while sell-to-open and sell-to-reduce target SHORT and LONG.
            string side = isBuy ? "BUY" : "SELL", positionSide = isBuy != reduceOnly ? "LONG" : "SHORT";
            if (AccountClearOnly) await CheckClearTargetAsync(native, positionSide, reduceOnly, orderUnits, token).ConfigureAwait(false);
            // The timestamp, and any clock sync it needs, comes before sent and the stopwatch
            // start, so sync time is not counted as order latency.
            string timestamp = await TimestampAsync(token).ConfigureAwait(false);
            DateTimeOffset sent = DateTimeOffset.UtcNow;
            var timer = Stopwatch.StartNew();
            string body = JsonSerializer.Serialize(new { symbol = native, clientOrderId, orderSide = side, positionSide, orderType = "MARKET", origQty = orderUnits });
            JsonElement result = (await ReadAsync(HttpMethod.Post, "/future/trade/v1/order/create", "", body, timestamp, token).ConfigureAwait(false)).Data;
            // The result may be a bare id or an object carrying orderId.
            bool raw = result.ValueKind is JsonValueKind.String or JsonValueKind.Number;
            string id = raw ? result.ToString() : Text(result, "orderId");
            // Conflicts ignores absent fields, so a reply that echoes only the id passes. Any
            // echoed field that differs fails.
            if (id.Length == 0 || !id.All(char.IsAsciiDigit) || Conflicts(result, "symbol", native) || Conflicts(result, "clientOrderId", clientOrderId) ||
                Conflicts(result, "orderSide", side) || Conflicts(result, "positionSide", positionSide) || Number(result, "origQty") is { } orderedUnits && orderedUnits != orderUnits)
                throw new InvalidDataException("XT 未返回与委托对应的订单编号，请核对订单。");
            return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT", id, referencePrice, sent, timer.Elapsed, ct => ReadFillsAsync(symbol, native, id, isBuy, positionSide, reduceOnly, ct))
            { ReadOrderRealizedPnl = reduceOnly ? (filled, ct) => ReadCloseProfitAsync(native, id, side, positionSide, orderUnits, filled, ct) : null,
              ReadFinalCloseOrder = AccountClearOnly ? (ct => ReadFinalClearAsync(native, id, clientOrderId, positionSide, orderUnits, ct)) : null };
        }
        /// <summary>
        /// Returns closeProfit only when the order detail matches this close. The executed quantity
        /// must equal the fill the caller saw, and the state must be terminal; otherwise it returns
        /// null.
        /// </summary>
        private async Task<decimal?> ReadCloseProfitAsync(string native, string id, string side, string positionSide, decimal requested, decimal filled, CancellationToken token)
        {
            JsonElement detail = await SignedGetAsync("/future/trade/v1/order/detail", "orderId=" + id, token);
            if (Text(detail, "orderId") != id || Text(detail, "symbol") != native || Text(detail, "orderSide") != side ||
                Text(detail, "positionSide") != positionSide || Text(detail, "orderType") != "MARKET" ||
                Number(detail, "origQty") != requested || Number(detail, "executedQty") != filled || filled <= 0 || filled > requested ||
                Text(detail, "state") is not ("FILLED" or "CANCELED" or "PARTIALLY_CANCELED")) return null;
            return Number(detail, "closeProfit");
        }
        /// <summary>
        /// Reads one page of up to 100 fills for the order. A repeated execId is allowed only if it
        /// builds an identical fill. Closing fills get a null profit and opening fills 0.
        /// </summary>
        private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string native, string id, bool isBuy, string positionSide, bool closing, CancellationToken token)
        {
            JsonElement rows = (await SignedGetAsync("/future/trade/v1/order/trade-list", "orderId=" + id + "&page=1&size=100&symbol=" + native, token)).GetProperty("items");
            Dictionary<string, TradeFill> fills = new(StringComparer.Ordinal);
            foreach (JsonElement row in rows.EnumerateArray())
            {
                decimal units = Amount(row, "quantity"), price = Amount(row, "price");
                string execId = Text(row, "execId");
                if (Text(row, "orderId") != id || Text(row, "symbol") != native || execId.Length == 0 || units <= 0 || price <= 0)
                    throw new InvalidDataException("XT 分笔成交与委托不符。");
                DateTimeOffset time = UnixTime(Text(row, "timestamp"));
                var fill = new TradeFill(time, Exchange, symbol, isBuy ? "买" : "卖", positionSide == "LONG" ? "多仓" : "空仓", price, units, "张", Number(row, "fee") is { } feeAmount ? -feeAmount : null, Text(row, "feeCoin").ToUpperInvariant(), closing ? null : 0, id, execId);
                if (fills.TryGetValue(execId, out var existing) && existing != fill) throw new InvalidDataException("XT 返回了冲突的分笔成交。");
                fills[execId] = fill;
            }
            return [.. fills.Values];
        }
        private async Task<JsonElement> SignedGetAsync(string path, string query, CancellationToken token)
        {
            string timestamp = await TimestampAsync(token).ConfigureAwait(false);
            return (await ReadAsync(HttpMethod.Get, path, query, null, timestamp, token).ConfigureAwait(false)).Data;
        }
        /// <summary>
        /// Resyncs when the last check is more than 40 s away in either direction, using the
        /// midpoint of the round trip. Example: sent at 10.000 s, back at 10.400 s, server says
        /// 10.700 s, giving an offset of +0.5 s. The returned timestamp is pulled 250 ms earlier.
        /// </summary>
        private async Task<string> TimestampAsync(CancellationToken token)
        {
            await _clockLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if ((DateTimeOffset.UtcNow - _clockCheckedAt).Duration() > TimeSpan.FromSeconds(40))
                {
                    Reply serverTime = await ReadAsync(HttpMethod.Get, "/future/market/v1/public/time", "", null, null, token).ConfigureAwait(false);
                    DateTimeOffset returned = DateTimeOffset.UtcNow;
                    TimeSpan latency = returned - serverTime.RequestedAt;
                    DateTimeOffset value = UnixTime(serverTime.Data.ToString());
                    // Rejects round trips over 2 s, and server times more than 2 s from the Date
                    // header or more than a minute from the local clock.
                    if (latency < TimeSpan.Zero || latency > TimeSpan.FromSeconds(2) ||
                        serverTime.ServerTime is not { } plainTime || (value - plainTime).Duration() > TimeSpan.FromSeconds(2) ||
                        (value - returned).Duration() > TimeSpan.FromMinutes(1)) throw new InvalidDataException("XT 服务器时间无法可靠同步。");
                    _clockOffset = value - (serverTime.RequestedAt + latency / 2);
                    _clockCheckedAt = returned;
                }
                return (DateTimeOffset.UtcNow + _clockOffset - TimeSpan.FromMilliseconds(250)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            }
            finally { _clockLock.Release(); }
        }
        private async Task<Reply> ReadAsync(HttpMethod method, string path, string query, string? body, string? timestamp, CancellationToken token)
        {
            // Unsigned requests get neither authentication headers nor content.
            using var request = new HttpRequestMessage(method, BaseAddress + path + (query.Length == 0 ? "" : "?" + query));
            // Signed responses are also marked no-store.
            request.Headers.CacheControl = new() { NoCache = true, NoStore = timestamp is not null };
            request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
            if (timestamp is not null)
            {
                // The signed text is the key and timestamp, then "#", the path, and "#" plus the
                // payload when one exists. The payload is the JSON body, or the query for GETs.
                string payload = body ?? query, text = $"xt-validate-appkey={key}&xt-validate-timestamp={timestamp}#{path}" + (payload.Length == 0 ? "" : "#" + payload);
                var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text));
                request.Headers.Add("validate-signversion", "2");
                request.Headers.Add("xt-validate-algorithms", "HmacSHA256");
                request.Headers.Add("xt-validate-appkey", key);
                request.Headers.Add("xt-validate-timestamp", timestamp);
                request.Headers.Add("xt-validate-signature", Convert.ToHexString(signature).ToLowerInvariant());
                // Signed requests without a body still send empty form-encoded content.
                request.Content = body is null ? new ByteArrayContent([]) : new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new(body is null ? "application/x-www-form-urlencoded" : "application/json");
            }
            var requested = DateTimeOffset.UtcNow;
            using var response = await (transport ?? Client).SendAsync(request, token).ConfigureAwait(false);
            // Non-success HTTP status throws HttpRequestException before the body is parsed.
            response.EnsureSuccessStatusCode();
            using var document = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var root = await JsonDocument.ParseAsync(document, cancellationToken: token).ConfigureAwait(false);
            var envelope = root.RootElement;
            if (Text(envelope, "returnCode") != "0" || !envelope.TryGetProperty("result", out var result))
            { string code = Text(Field(envelope, "error"), "code"); throw new InvalidDataException(code.Length > 0 && code.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_') ? "XT 接口返回错误码 " + code + "。" : "XT 接口响应无效。"); }
            // Clones the result because the JsonDocument is disposed on return. The Date header is
            // kept as server time only when Age is absent or zero, since a cached reply's date is
            // stale.
            return new(result.Clone(), requested, response.Headers.Age > TimeSpan.Zero ? null : response.Headers.Date);
        }
        /// <summary>
        /// Combines the reply's "t" millisecond field with the server Date and the request time
        /// through MarketObservation.LocalTime.
        /// </summary>
        private static DateTimeOffset ObservationTime(Reply reply) =>
            MarketObservation.LocalTime(UnixTime(Text(reply.Data, "t")), reply.ServerTime ?? throw new InvalidDataException("XT 行情未返回服务器时间。"), reply.RequestedAt);
        /// <summary>
        /// long.Parse throws FormatException on an empty or non-numeric string.
        /// </summary>
        private static DateTimeOffset UnixTime(string value) => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(value, CultureInfo.InvariantCulture));
        /// <summary>
        /// Maps a supported pair to the lowercase form the API uses, such as "BTC_USDT" to
        /// "btc_usdt". Unsupported pairs throw.
        /// </summary>
        private static string NativeSymbol(string symbol)
        {
            if (!PerpetualPairConfiguration.Supports(new(Name, symbol))) throw new ArgumentException("XT USDT 永续合约代码无效。", nameof(symbol));
            return symbol.ToLowerInvariant();
        }
        /// <summary>
        /// Turns an API symbol back into the pair format, such as "btcusdt" or "btc_usdt" into
        /// "BTC_USDT". Values already containing "_", ending otherwise, or no longer than "USDT"
        /// are only uppercased.
        /// </summary>
        private static string PositionSymbol(string native)
        {
            string value = native.ToUpperInvariant();
            return value.Length <= 4 || !value.EndsWith("USDT", StringComparison.Ordinal) || value.Contains('_')
                ? value : value.Insert(value.Length - 4, "_");
        }
        /// <summary>
        /// Non-objects and missing properties yield a default element, so the callers' chained
        /// reads never throw.
        /// </summary>
        private static JsonElement Field(JsonElement row, string name) =>
            row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : default;
        private static bool Flag(JsonElement row, string name) => Field(row, name).ValueKind == JsonValueKind.True;
        /// <summary>
        /// Numbers are returned as their raw text. Other kinds, including null and booleans, give
        /// "".
        /// </summary>
        private static string Text(JsonElement row, string name)
        {
            var value = Field(row, name);
            return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
        }
        /// <summary>
        /// A missing or empty field never counts as a conflict.
        /// </summary>
        private static bool Conflicts(JsonElement row, string field, string expected) => Text(row, field) is { Length: > 0 } value && value != expected;
        /// <summary>
        /// NumberStyles.Float accepts exponents such as "1e-3", but not thousands separators.
        /// </summary>
        private static decimal? Parse(string value) => decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
        private static decimal? Number(JsonElement row, string name) => Parse(Text(row, name));
        /// <summary>
        /// Like Number, but throws when the field is missing or unparsable.
        /// </summary>
        private static decimal Amount(JsonElement row, string name) => Number(row, name) is { } value ? value : throw new InvalidDataException("XT 响应缺少数值字段 " + name + "。");
        /// <summary>
        /// Describe maps LONG to mode 1 and SHORT to 2, and passes the margin code through.
        /// Available is not included.
        /// </summary>
        private sealed record ClearHolding(string Side, int Margin, decimal Units, decimal Available, decimal Entry, long Id, long? Created)
        {
            internal ClosePositionBefore Describe() => new(Id, Margin, Side == "LONG" ? 1 : 2, Units, Created, null, null, null, Entry, null);
        }
        /// <summary>
        /// ServerTime holds the Date header and is null for cached replies.
        /// </summary>
        private sealed record Reply(JsonElement Data, DateTimeOffset RequestedAt, DateTimeOffset? ServerTime);
    }
}

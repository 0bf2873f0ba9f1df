/*
 * Wraps the Binance USD-M futures API, plus a few spot calls, behind static methods that share one
 * REST client, one socket client and a cache of pushed best bid and ask quotes. Price
 * subscriptions fill PriceMap and raise PricePushed, and SubmitMarketFutureAsync reads that cache
 * for a reference price when it records an order receipt. Futures market orders follow one path:
 * GetMarketRuleAsync supplies cached quantity rules, the quantity is rounded down, the minimum
 * notional is checked, and the position mode is looked up. GetOrderPosition then turns the side
 * into a position side before the order is placed. The clearing helpers read orders, positions and
 * fills back and throw when the exchange data disagrees with the close that was sent. Account
 * queries either log and return null or 0, or throw InvalidOperationException or
 * BinanceEquityException, depending on the method, and signed calls on the shared client use
 * whatever credentials ConfigureSavedCredentials applied.
 */
using bianokxnew;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnenw
{
    /// <summary>
    /// Every member is static, so the socket client, REST client, price cache and market-rule cache
    /// are process-wide and shared by all callers on all threads.
    /// </summary>
    internal class ibinance
    {
        /// <summary>
        /// One socket client serves every book-ticker subscription opened by SubscribePriceAsync.
        /// </summary>
        private static Binance.Net.Clients.BinanceSocketClient socketClient = new Binance.Net.Clients.BinanceSocketClient();
        /// <summary>
        /// Raised with the symbol after each pushed quote is stored, and again after the symbol's
        /// entry is removed. Handlers should re-read through GetPrice, which returns null once the
        /// entry is gone.
        /// </summary>
        public static event Action<string>? PricePushed;
        /// <summary>
        /// Keyed by the symbol string exactly as passed to SubscribePriceAsync, using the default
        /// ordinal, case-sensitive string comparison. A lookup with different casing misses, even
        /// though the socket stream itself is requested in lowercase.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<string, TickerDataokx> PriceMap = new();

        /// <summary>
        /// Returns the last pushed quote, or null when the symbol has no entry: it was never
        /// subscribed, no update has arrived yet, or the subscription was removed.
        /// </summary>
        public static TickerDataokx? GetPrice(string symbol)
        {
            return PriceMap.TryGetValue(symbol, out var ticker) ? ticker : null;
        }

        /// <summary>
        /// A single MarketSubscriptions instance receives every SubscribeAsync call made by this
        /// class.
        /// </summary>
        private static readonly MarketSubscriptions subscriptions = new MarketSubscriptions("币安");

        // 订阅 USD-M 合约最优买卖价推送；取消订阅时移除该品种的缓存价格。
        internal static Task<bool> SubscribePriceAsync(string symbol)
        {
            // Hands SubscribeAsync two delegates: the first opens the socket stream and yields its
            // subscription object, or null on failure; the second runs when the subscription is
            // dropped and clears the cached quote.
            return subscriptions.SubscribeAsync(symbol,
                async connection =>
                {
                    // Subscribes to the lowercase book-ticker stream. The update callback does not
                    // write the cache directly; it passes a writer to connection.Publish, which
                    // supplies the epoch value stored as Connection.
                    var result = await socketClient.UsdFuturesApi.ExchangeData.SubscribeToBookTickerUpdatesAsync(
                        symbol.ToLowerInvariant(),
                        update => connection.Publish(epoch =>
                        {
                            decimal bid = update.Data.BestBidPrice;
                            decimal ask = update.Data.BestAskPrice;
                            // Last is the mid price only for a sane book: bid 100 and ask 101 give
                            // 100.5. A zero bid, or an ask below the bid, stores Last as 0 while
                            // still keeping the raw bid and ask.
                            PriceMap[symbol] = new TickerDataokx
                            {
                                Last = bid > 0 && ask >= bid ? (ask + bid) / 2 : 0,
                                Bid = bid,
                                Ask = ask,
                                Connection = epoch
                            };
                            // Fired after the dictionary write, so a handler that calls GetPrice
                            // sees the new quote.
                            PricePushed?.Invoke(symbol);
                        }));
                    if (!result.Success)
                    {
                        Logger.Log($"币安 {symbol} 行情订阅失败: {result.Error}");
                    }
                    // Returning null tells SubscribeAsync that no socket subscription exists for
                    // this symbol; the failure has already been logged just above.
                    return result.Success ? result.Data : null;
                },
                () =>
                {
                    // The entry is removed before PricePushed fires, so listeners observe the
                    // missing quote through GetPrice.
                    PriceMap.TryRemove(symbol, out _);
                    PricePushed?.Invoke(symbol);
                });
        }

        // 复用单例 REST 客户端（内置连接池）。
        private static readonly Binance.Net.Clients.BinanceRestClient restClient = new Binance.Net.Clients.BinanceRestClient();
        /// <summary>
        /// 保存密钥时同步应用到已创建的币安访问器，避免竞速价格监控继续使用启动时的空密钥。
        /// </summary>
        internal static void ConfigureSavedCredentials(string key, string secret)
        {
            // A blank key or secret leaves the shared client's current credentials untouched
            // rather than clearing them.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)) return;
            ApplyCredentials(restClient, key.Trim(), secret.Trim());
        }

        /// <summary>
        /// Sets one ApiCredentials object on both the USD-M futures and the spot sub-clients, so
        /// the futures and spot order methods sign with the same key pair. It accepts any REST
        /// client, not only the shared one.
        /// </summary>
        internal static void ApplyCredentials(Binance.Net.Clients.BinanceRestClient client, string key, string secret)
        {
            var credentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            ((CryptoExchange.Net.Interfaces.IBaseApiClient)client.UsdFuturesApi).SetApiCredentials(credentials);
            ((CryptoExchange.Net.Interfaces.IBaseApiClient)client.SpotApi).SetApiCredentials(credentials);
        }

        // ================= 下单接口 =================

        // 现货限价单
        public static async Task<bool> PlaceOrder(string symbol, Binance.Net.Enums.OrderSide side, decimal quantity, decimal price)
        {
            // Spot limit order that stays on the book until cancelled. Success only means the
            // exchange accepted it, not that it filled, and results go to the console rather than
            // to Logger.
            var result = await restClient.SpotApi.Trading.PlaceOrderAsync(
                symbol,
                side,                               // OrderSide.Buy / OrderSide.Sell
                Binance.Net.Enums.SpotOrderType.Limit, // 限价单
                quantity,
                price: price,
                timeInForce: Binance.Net.Enums.TimeInForce.GoodTillCanceled
            );

            if (result.Success)
            {
                Console.WriteLine($"✅ Binance下单成功: {side} {symbol} {quantity} @ {price}");
                return true;
            }
            else
            {
                Console.WriteLine($"❌ Binance下单失败: {result.Error}");
                return false;
            }
        }
        /// <summary>
        /// Spot market order with no price or time-in-force. The quantity is sent as given, with no
        /// step rounding or rule check, unlike the futures market path below.
        /// </summary>
        public static async Task<bool> PlacemarketOrder(string symbol, Binance.Net.Enums.OrderSide side, decimal quantity)
        {
            var result = await restClient.SpotApi.Trading.PlaceOrderAsync(
                symbol,
                side,                               // OrderSide.Buy / OrderSide.Sell
                Binance.Net.Enums.SpotOrderType.Market, // 市价单
                quantity
              
            );

            if (result.Success)
            {
                Console.WriteLine($"✅ Binance 市价单下单成功: {side} {symbol} {quantity}");
                return true;
            }
            else
            {
                Console.WriteLine($"❌ Binance 市价单下单失败: {result.Error}");
                return false;
            }
        }

        //合约下单
        public static async Task<bool> PlacefutureOrder(string symbol, Binance.Net.Enums.OrderSide side, decimal quantity, decimal price)
        {
            // The order is abandoned, returning false, when the account's position mode cannot be
            // read, because the position-side argument depends on it.
            var hedgeMode = await GetHedgeModeAsync();
            if (!hedgeMode.HasValue) return false;
            // closing is false, so in hedge mode Buy maps to Long and Sell to Short, while in
            // one-way mode the order goes out as Both with no reduce-only flag.
            var position = GetOrderPosition(hedgeMode.Value, side, closing:false);
            // Limit futures order. Quantity and price are sent unrounded, so they must already
            // match the symbol's filters or the exchange will reject the order.
            var result = await restClient.UsdFuturesApi.Trading.PlaceOrderAsync(
                symbol,
                side, // OrderSide.Buy=开多, OrderSide.Sell=开空
                Binance.Net.Enums.FuturesOrderType.Limit,
                quantity,
                price,
                timeInForce: Binance.Net.Enums.TimeInForce.GoodTillCanceled,
                positionSide: position.PositionSide,
                reduceOnly: position.ReduceOnly
            );

            if (result.Success)
            {
                Console.WriteLine($"✅ 合约下单成功: {side} {symbol} {quantity} @ {price}");
                return true;
            }
            else
            {
                Console.WriteLine($"❌ 合约下单失败: {result.Error}");
                return false;
            }
        }

        // 币安 USDT 永续合约中正在交易的全部品种
        internal static async Task<IReadOnlyList<ListedContract>> GetListedPerpetualsAsync(
            CancellationToken cancellationToken)
        {
            // A failed exchange-info call throws instead of returning an empty list, so callers
            // cannot mistake an outage for there being no listed contracts.
            var info = await restClient.UsdFuturesApi.ExchangeData.GetExchangeInfoAsync(cancellationToken);
            if (!info.Success || info.Data is null)
            {
                throw new InvalidOperationException($"币安品种拉取失败: {info.Error}");
            }
            // Keeps only USDT-quoted perpetuals that are currently trading and have a non-blank
            // base asset and symbol name; each becomes a ListedContract of base asset and exchange
            // symbol.
            return info.Data.Symbols
                .Where(symbol => symbol.QuoteAsset == "USDT"
                    && symbol.ContractType == Binance.Net.Enums.ContractType.Perpetual
                    && symbol.Status == Binance.Net.Enums.SymbolStatus.Trading
                    && !string.IsNullOrWhiteSpace(symbol.BaseAsset)
                    && !string.IsNullOrWhiteSpace(symbol.Name))
                .Select(symbol => new ListedContract(symbol.BaseAsset, symbol.Name))
                .ToArray();
        }

        internal static async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadMarketBooksAsync(
            CancellationToken cancellationToken)
        {
            // One request returns the best bid and ask for all USD-M symbols at once.
            var quotes = await restClient.UsdFuturesApi.ExchangeData.GetBookPricesAsync(cancellationToken);
            if (!quotes.Success || quotes.Data is null)
            {
                throw new InvalidOperationException($"币安盘口查询失败: {quotes.Error}");
            }
            // Drops entries with a non-positive bid, a crossed book or no timestamp, and marks the
            // remaining timestamps as UTC. ToDictionary throws if the response repeats a symbol.
            return quotes.Data
                .Where(item => item.BestBidPrice > 0
                    && item.BestAskPrice >= item.BestBidPrice
                    && item.Timestamp.HasValue)
                .ToDictionary(
                    item => item.Symbol,
                    item => new MarketBookSnapshot(
                        new PositionBook(item.BestBidPrice, item.BestAskPrice),
                        DateTime.SpecifyKind(item.Timestamp!.Value, DateTimeKind.Utc)),
                    StringComparer.Ordinal);
        }

        // 单个品种的日内扫描：以 1 小时 K 线汇总开高低收和 USDT 成交额，
        // 并保持最早开盘到最新收盘的原始顺序。
        internal static async Task<MarketScanQuote?> ReadMarketDayAsync(
            string symbol, DateTimeOffset start, DateTimeOffset end, CancellationToken cancellationToken)
        {
            // Requests hourly candles between start and end with a limit of 24, so a window
            // spanning more than 24 hours still yields at most 24 candles.
            var result = await restClient.UsdFuturesApi.ExchangeData.GetKlinesAsync(
                symbol, Binance.Net.Enums.KlineInterval.OneHour,
                startTime: start.UtcDateTime, endTime: end.UtcDateTime,
                limit: 24, ct: cancellationToken);
            // A failed request and an empty window both yield null, so callers cannot tell them
            // apart.
            if (!result.Success || result.Data is null) return null;
            // Sorting by open time makes the open come from the earliest candle and the close from
            // the latest, whatever order the response used.
            var candles = result.Data.OrderBy(candle => candle.OpenTime).ToArray();
            // Example: two candles with opens 100 and 104, highs 103 and 107, lows 99 and 102 and
            // closes 104 and 106 give open 100, high 107, low 99 and close 106, with their quote
            // volumes summed.
            return candles.Length == 0 ? null : new MarketScanQuote(
                symbol, candles[0].OpenPrice,
                candles.Max(candle => candle.HighPrice),
                candles.Min(candle => candle.LowPrice),
                candles[^1].ClosePrice,
                candles.Sum(candle => candle.QuoteVolume));
        }

        // 币安合约成交明细：每个交易对以交易所时间和成交编号排序。
        internal static async Task<IReadOnlyList<TradeFill>> GetTradeFillsAsync(
            string symbol, DateTimeOffset? from, DateTimeOffset? to, CancellationToken cancellationToken,
            long? orderId = null, bool retainOnCancellation = false)
        {
            // A single-order query is capped at 100 fills per request and a time-window query at
            // 1000. The same value is the full-page threshold that triggers window splitting in
            // FetchSegmentAsync.
            int limit = orderId.HasValue ? 100 : 1000;
            // Computed once per call; for example, BTCUSDT gives BTC.
            var quantityUnit = SymbolQuantityUnit(symbol);
            // Shared by every FetchSegmentAsync call, including the recursive halves, so fills
            // accumulate in the order the windows are fetched, earliest window first.
            var fills = new List<TradeFill>();
            try
            {
                // 币安端只接受短于 7 天的时间窗，因此将历史区间按 7 天切分。
                if (!orderId.HasValue && from.HasValue && to.HasValue)
                {
                    long last = to.Value.ToUnixTimeMilliseconds();
                    long cursor = from.Value.ToUnixTimeMilliseconds();
                    while (cursor <= last)
                    {
                        // Seven days is 604,800,000 ms, so each segment spans 604,799,999 ms
                        // inclusive. A 10-day range starting at cursor 0 reads [0, 604,799,999]
                        // and then [604,800,000, 863,999,999], with the second end capped at last.
                        long segmentEnd = Math.Min(cursor + TimeSpan.FromDays(7).Ticks / TimeSpan.TicksPerMillisecond - 1, last);
                        await FetchSegmentAsync(DateTimeOffset.FromUnixTimeMilliseconds(cursor), DateTimeOffset.FromUnixTimeMilliseconds(segmentEnd));
                        // Starting the next segment one millisecond past segmentEnd keeps segments
                        // adjacent without overlap, so no fill is read twice at a boundary.
                        cursor = segmentEnd + 1;
                    }
                }
                else await FetchSegmentAsync(from, to);
            }
            catch (OperationCanceledException) when (retainOnCancellation && cancellationToken.IsCancellationRequested)
            {
                // 已完整取得的窗口仍予保留。
            }
            // With retainOnCancellation, a cancellation part-way through returns the fills from
            // windows that completed. Any other failure, or a cancellation without the flag,
            // propagates to the caller.
            return fills;

            async Task FetchSegmentAsync(DateTimeOffset? start, DateTimeOffset? end)
            {
                // Checked before every request, including each recursive half, so a cancelled scan
                // stops between windows.
                cancellationToken.ThrowIfCancellationRequested();
                var result = await restClient.UsdFuturesApi.Trading.GetUserTradesAsync(
                    symbol, start: start?.UtcDateTime, end: end?.UtcDateTime, limit: limit,
                    orderId: orderId, ct: cancellationToken);
                if (!result.Success || result.Data is null)
                {
                    // A failure that coincides with cancellation is rethrown as
                    // OperationCanceledException, so the retainOnCancellation filter can catch it
                    // instead of seeing a generic failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new InvalidOperationException($"币安 {symbol} 成交查询失败: {result.Error}");
                }
                // 时间窗口没有分页令牌；遇到交易所返回的满页时收窄窗口，避免同毫秒成交被漏读。
                if (!orderId.HasValue && start.HasValue && end.HasValue
                    && result.Data.Count() >= limit)
                {
                    long startMs = start.Value.ToUnixTimeMilliseconds();
                    long endMs = end.Value.ToUnixTimeMilliseconds();
                    // A one-millisecond window that still returns a full page cannot be narrowed
                    // further, so the whole read fails rather than silently dropping fills.
                    if (startMs >= endMs) throw new InvalidOperationException($"币安 {symbol} 单毫秒成交超过接口容量。");
                    // Bisection example: a full page for [1000, 2000] ms is refetched as [1000,
                    // 1500] and [1501, 2000], and each half splits again while it still returns a
                    // full page.
                    var middle = DateTimeOffset.FromUnixTimeMilliseconds(startMs + (endMs-startMs)/2);
                    await FetchSegmentAsync(start.Value, middle);
                    await FetchSegmentAsync(middle.AddMilliseconds(1), end.Value);
                    // The full page itself is discarded; only the two halves contribute fills.
                    return;
                }
                fills.AddRange(result.Data.Select(fill =>
                {
                    // The exchange timestamp is marked UTC before it is wrapped, so the resulting
                    // offset is zero.
                    var time = new DateTimeOffset(DateTime.SpecifyKind(fill.Timestamp, DateTimeKind.Utc));
                    string direction = fill.Side == Binance.Net.Enums.OrderSide.Buy ? "买" : "卖";
                    // Hedge-mode fills carry Long or Short. Any other position side, such as Both
                    // in one-way mode, is labelled one-way.
                    string positionDirection = fill.PositionSide switch
                    {
                        Binance.Net.Enums.PositionSide.Short => "空仓",
                        Binance.Net.Enums.PositionSide.Long => "多仓",
                        _ => "单向"
                    };
                    // The fee is negated, so a charged commission is recorded as a negative
                    // amount; order and trade IDs are formatted as invariant-culture strings.
                    return new TradeFill(
                        time, "币安", symbol, direction, positionDirection,
                        fill.Price, fill.Quantity, quantityUnit,
                        -fill.Fee, fill.FeeAsset, fill.RealizedPnl,
                        fill.OrderId.ToString(CultureInfo.InvariantCulture),
                        fill.Id.ToString(CultureInfo.InvariantCulture));
                }));
            }
        }

        // 账户流水补全已移除的品种；任一分页失败都不得产出局部账本。
        internal static async Task<IReadOnlyList<TradeFill>> GetAllTradeFillsAsync(
            IEnumerable<string> knownSymbols, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
        {
            // Seeded with the caller's symbols, so symbols that have no income entries in the
            // window are still scanned. The ordinal comparison keeps differently cased names
            // distinct.
            var symbols = new HashSet<string>(knownSymbols, StringComparer.Ordinal);
            // Income history is paged 1000 rows at a time and a short page ends the loop. A last
            // page of exactly 1000 rows costs one extra request, which returns fewer.
            for (int page = 1; ; page++)
            {
                var income = await restClient.UsdFuturesApi.Account.GetIncomeHistoryAsync(
                    startTime: from.UtcDateTime, endTime: to.UtcDateTime,
                    page: page, limit: 1000, ct: cancellationToken);
                // A failed page throws before any fill scan starts, so nothing is returned from a
                // partial symbol list.
                if (!income.Success || income.Data is null)
                    throw new InvalidOperationException($"币安账户流水查询失败: {income.Error}");
                // Income rows with no symbol are skipped; every other row's symbol joins the set.
                foreach (var item in income.Data) if (!string.IsNullOrEmpty(item.Symbol)) symbols.Add(item.Symbol);
                if (income.Data.Count() < 1000) break;
            }
            var fills = new List<TradeFill>();
            // Only symbols ending in USDT are scanned, in ordinal order, with one
            // GetTradeFillsAsync call each over the full window.
            foreach (string symbol in symbols.Where(symbol => symbol.EndsWith("USDT", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
            {
                // On cancellation the loop stops and returns the fills gathered so far, including
                // the completed windows of the symbol in progress. A failed query still throws.
                if (cancellationToken.IsCancellationRequested) break;
                fills.AddRange(await GetTradeFillsAsync(symbol, from, to, cancellationToken,
                    retainOnCancellation: true));
            }
            return fills;
        }

        /// <summary>
        /// 读取币安 USD-M 合约的最优买卖价；查询失败或价格无效时返回 null。
        /// </summary>
        internal static async Task<PositionBook?> ReadPositionBookAsync(
            string symbol, CancellationToken cancellationToken)
        {
            // A failed request, missing data, a zero bid or a crossed book all collapse to null;
            // nothing is logged or thrown.
            var result = await restClient.UsdFuturesApi.ExchangeData.GetBookPriceAsync(symbol, cancellationToken);
            var book = result.Success ? result.Data : null;
            return book is { BestBidPrice: > 0 } && book.BestAskPrice >= book.BestBidPrice
                ? new PositionBook(book.BestBidPrice, book.BestAskPrice)
                : null;
        }

        /// <summary>
        /// Same book query as ReadPositionBookAsync, but it also requires an exchange timestamp.
        /// With reportFailure set, a failed request throws through ReportPresetReadFailure instead
        /// of returning null.
        /// </summary>
        internal static async Task<MarketBookSnapshot?> ReadTradeBookAsync(
            string symbol, CancellationToken cancellationToken, bool reportFailure = false)
        {
            var result = await restClient.UsdFuturesApi.ExchangeData.GetBookPriceAsync(symbol, cancellationToken);
            if (reportFailure && !result.Success)
            {
                ReportPresetReadFailure(symbol, "盘口", result.Error,
                    (int?)result.ResponseStatusCode, cancellationToken);
            }
            var book = result.Success ? result.Data : null;
            // A successful response with a zero bid, a crossed book or a missing timestamp still
            // returns null, even when reportFailure is set.
            return book is { BestBidPrice: > 0, Timestamp: DateTime timestamp }
                    && book.BestAskPrice >= book.BestBidPrice
                ? new MarketBookSnapshot(
                    new PositionBook(book.BestBidPrice, book.BestAskPrice),
                    DateTime.SpecifyKind(timestamp, DateTimeKind.Utc))
                : null;
        }

        /// <summary>
        /// Reads the account's taker commission rate for the symbol. With reportFailure set, a
        /// failed request throws; otherwise a failure or missing data yields null.
        /// </summary>
        internal static async Task<decimal?> GetTakerFeeAsync(
            string symbol, CancellationToken cancellationToken, bool reportFailure = false)
        {
            var result = await restClient.UsdFuturesApi.Account.GetUserCommissionRateAsync(
                symbol, ct: cancellationToken);
            if (reportFailure && !result.Success)
            {
                ReportPresetReadFailure(symbol, "吃单费率", result.Error,
                    (int?)result.ResponseStatusCode, cancellationToken);
            }
            return result.Success && result.Data is not null
                ? result.Data.TakerCommissionRate : null;
        }

        /// <summary>
        /// 将币安预设数据的读取失败转换为异常。
        /// HTTP 418/429、限流错误类型和交易所限流码 -1003 视为接口限流。
        /// </summary>
        private static void ReportPresetReadFailure(
            string symbol, string field, CryptoExchange.Net.Objects.Error? error,
            int? http, CancellationToken token)
        {
            // Checked first, so a request that failed because the token was cancelled surfaces as
            // OperationCanceledException rather than as a read failure.
            token.ThrowIfCancellationRequested();
            // Example: HTTP 429, or an error with code -1003, gives the rate-limit text. HTTP 500
            // with code -1000 gives the generic text showing both numbers, and a missing value
            // prints as a dash.
            bool rateLimited = http is 418 or 429
                || error is CryptoExchange.Net.Objects.BaseRateLimitError or { Code: -1003 };
            string reason = rateLimited
                ? "接口限流，请稍后重试。"
                : $"请求失败（HTTP {http?.ToString() ?? "—"}，错误码 {error?.Code?.ToString() ?? "—"}）。";
            // Every path ends in an exception; the method never returns normally.
            throw new InvalidOperationException($"币安 {symbol} {field}{reason}");
        }

        /// <summary>
        /// BTCUSDT becomes BTC by dropping the last four characters; any symbol that does not end
        /// in USDT gets the generic coin label.
        /// </summary>
        private static string SymbolQuantityUnit(string symbol) =>
            symbol.EndsWith("USDT", StringComparison.Ordinal) ? symbol[..^4] : "币";

        // 币安 USDT 永续合约的市价数量规则缓存，每两分钟刷新。
        private static Dictionary<string, BinanceMarketRule> marketRules = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue makes the first GetMarketRuleAsync call load the rules.
        /// </summary>
        private static DateTimeOffset marketRulesExpires = DateTimeOffset.MinValue;
        /// <summary>
        /// An initial count of 1 makes this a mutex, so only one caller at a time checks the expiry
        /// and refreshes. Concurrent callers wait instead of issuing parallel exchange-info
        /// requests.
        /// </summary>
        private static readonly SemaphoreSlim marketRulesLock = new(1);

        // 币安 U 本位永续合约最大可设杠杆，官方上限为 125
        internal const int MaxSupportedLeverage = 125;

        internal static async Task<BinanceMarketRule?> GetMarketRuleAsync(string symbol)
        {
            await marketRulesLock.WaitAsync();
            try
            {
                // A failed refresh returns null without moving the expiry, so the next call
                // retries. The previous rule table stays in place but is not served for this call.
                if (marketRulesExpires <= DateTimeOffset.UtcNow)
                {
                    var exchange = await restClient.UsdFuturesApi.ExchangeData.GetExchangeInfoAsync();
                    if (!exchange.Success || exchange.Data is null)
                    {
                        Logger.Log($"币安交易规则查询失败: {exchange.Error}");
                        return null;
                    }
                    var rules = new Dictionary<string, BinanceMarketRule>(StringComparer.OrdinalIgnoreCase);
                    foreach (var exchangeSymbol in exchange.Data.Symbols)
                    {
                        // Only USDT-quoted perpetuals that are trading and carry a market lot-size
                        // filter get a rule. All others are absent from the table, and a lookup
                        // for them logs and returns null.
                        if (exchangeSymbol.QuoteAsset != "USDT"
                            || exchangeSymbol.ContractType != Binance.Net.Enums.ContractType.Perpetual
                            || exchangeSymbol.Status != Binance.Net.Enums.SymbolStatus.Trading
                            || exchangeSymbol.MarketLotSizeFilter is not { } market)
                            continue;
                        // The market filter's step wins. A zero market step falls back to the
                        // regular lot-size step, and to 0 if that filter is absent too.
                        decimal step = market.StepSize > 0
                            ? market.StepSize
                            : exchangeSymbol.LotSizeFilter?.StepSize ?? 0;
                        // Entries with no usable step, a non-positive minimum, or a maximum below
                        // the minimum are skipped rather than stored.
                        if (step <= 0 || market.MinQuantity <= 0 || market.MaxQuantity < market.MinQuantity)
                            continue;
                        // The minimum notional defaults to 0 when the symbol has no such filter,
                        // which MeetsMinimumNotional treats as no constraint.
                        rules[exchangeSymbol.Name] = new BinanceMarketRule(
                            exchangeSymbol.BaseAsset,
                            new QuantityRule(step, market.MinQuantity, market.MaxQuantity),
                            exchangeSymbol.MinNotionalFilter?.MinNotional ?? 0);
                    }
                    // The whole table is replaced, so symbols that stopped trading drop out on the
                    // next refresh.
                    marketRules = rules;
                    marketRulesExpires = DateTimeOffset.UtcNow.AddMinutes(2);
                }
                // The lookup trims the symbol and ignores case, so " btcusdt" finds the BTCUSDT
                // rule.
                if (!marketRules.TryGetValue(symbol.Trim(), out var rule))
                    Logger.Log($"找不到币安 {symbol} 的 USDT 合约市价数量规则。");
                return rule;
            }
            catch (Exception error)
            {
                // Any exception, including one from the exchange call, becomes null with a log,
                // and finally still releases the semaphore.
                Logger.Log($"币安交易规则查询异常 {symbol}: {error.Message}");
                return null;
            }
            finally { marketRulesLock.Release(); }
        }
        // 读取最新标记价。仅在需要按名义金额校验时调用；失败时由调用方保守处理。
        internal static async Task<decimal?> GetMarkPriceAsync(string symbol)
        {
            try
            {
                // A zero or negative mark price is treated like a failed query and yields null.
                var result = await restClient.UsdFuturesApi.ExchangeData.GetMarkPriceAsync(symbol);
                if (result.Success && result.Data is not null && result.Data.MarkPrice > 0)
                    return result.Data.MarkPrice;
                Logger.Log($"币安 {symbol} 标记价查询失败: {result.Error}");
            }
            catch (Exception error)
            {
                Logger.Log($"币安 {symbol} 标记价查询失败: {error.Message}");
            }
            return null;
        }
        // 按标记价估算下单数量的名义金额，复核是否达到最小名义金额。
        internal static bool MeetsMinimumNotional(
            string symbol, decimal quantity, BinanceMarketRule rule, decimal? markPrice)
        {
            // When no minimum is configured, any quantity passes without needing a price.
            if (rule.MinimumNotional <= 0) return true;
            // A missing or non-positive mark price fails the check, so callers never send an order
            // whose notional could not be verified.
            if (markPrice is not > 0)
            {
                Logger.Log($"币安 {symbol} 无法取得标记价以校验最小名义金额。");
                return false;
            }
            // Example: 0.002 at a mark price of 30000 is 60 USDT, which passes a 5 USDT minimum;
            // 0.0001 at the same price is 3 USDT and fails.
            decimal notional = quantity * markPrice.Value;
            if (notional >= rule.MinimumNotional) return true;
            Logger.Log($"币安 {symbol} 数量 {quantity} 按标记价估算约 {notional:F2} USDT，低于最小名义金额 {rule.MinimumNotional} USDT。");
            return false;
        }
        // 查询账户是否为双向持仓模式；单向模式下 BOTH 是唯一有效的持仓方向。
        internal static async Task<bool?> GetHedgeModeAsync()
        {
            try
            {
                var result = await restClient.UsdFuturesApi.Account.GetAccountConfigurationAsync();
                // true means dual-side (hedge) mode and false means one-way mode.
                if (result.Success && result.Data is not null) return result.Data.DualSidePosition;
                Logger.Log($"币安查询持仓模式失败: {result.Error}");
            }
            catch (Exception error) { Logger.Log($"币安查询持仓模式异常: {error.Message}"); }
            return null; // 无法确认持仓模式时不发送订单，避免方向参数错误
        }
        /// <summary>
        /// In hedge mode, an opening Buy maps to Long and an opening Sell to Short, a closing Sell
        /// maps to Long and a closing Buy to Short, and reduce-only is left null. In one-way mode
        /// the side is always Both, reduce-only is true when closing, and it is null (omitted) when
        /// opening.
        /// </summary>
        internal static (Binance.Net.Enums.PositionSide PositionSide, bool? ReduceOnly) GetOrderPosition(
            bool hedgeMode, Binance.Net.Enums.OrderSide side, bool closing) =>
            hedgeMode
                ? ((closing ? side == Binance.Net.Enums.OrderSide.Sell : side == Binance.Net.Enums.OrderSide.Buy)
                    ? Binance.Net.Enums.PositionSide.Long : Binance.Net.Enums.PositionSide.Short, null)
                : (Binance.Net.Enums.PositionSide.Both, closing ? true : null);

        // 开仓市价单：调整数量使之落入规则的步进要求，只发送完整步数。
        public static async Task<bool> OpenFutureOrder(
            string symbol, Binance.Net.Enums.OrderSide side, decimal quantity,
            Func<bool>? canSubmit = null)
        {
            // Normalising here means the rule lookup and the PriceMap lookup in
            // SubmitMarketFutureAsync both use the uppercase form.
            symbol = symbol.Trim().ToUpperInvariant();
            var rule = await GetMarketRuleAsync(symbol);
            if (rule is null) return false;
            // Rounds down to whole steps; for example, 1.237 with step 0.01 becomes 1.23, so the
            // order never exceeds the requested size.
            decimal adjusted = QuantityRule.RoundDown(quantity, rule.Quantity.Step);
            // A rejected amount is logged with the rule's step, minimum and maximum, and no order
            // is sent.
            if (!rule.Quantity.Accepts(adjusted))
            {
                Logger.Log($"币安 {symbol} 市价数量无效，步长 {rule.Quantity.Step}，最小 {rule.Quantity.Minimum}，最大 {rule.Quantity.Maximum}。");
                return false;
            }

            // 存在最小名义金额约束时，按最新标记价校验调整后的数量。
            decimal? markPrice;
            // The mark price is fetched only when a minimum notional exists, which saves a request
            // for symbols without one.
            markPrice = rule.MinimumNotional > 0 ? await GetMarkPriceAsync(symbol) : null;
            if (!MeetsMinimumNotional(symbol, adjusted, rule, markPrice))
                return false; // 未满足最小名义金额时不得发单

            if (adjusted != quantity)
                Logger.Log($"币安 {symbol} 市价数量由 {quantity} 下调为 {adjusted}。");

            // Passes closing as false and hedgeMode as null, so SubmitMarketFutureAsync reads the
            // position mode itself; no journal is passed.
            return await SubmitMarketFutureAsync(symbol, side, adjusted, false, null, null, canSubmit);
        }

        // 合约市价单（OpenFutureOrder 和 ClosePositionsAsync 的底层）
        internal static async Task<bool> SubmitMarketFutureAsync(
            string symbol, Binance.Net.Enums.OrderSide side, decimal quantity, bool closing,
            bool? hedgeMode, ICollection<OrderReceipt>? journal = null, Func<bool>? canSubmit = null,
            string? clientOrderId = null, decimal? referencePrice = null,
            CancellationToken cancellationToken = default, Action<int>? reportErrorCode = null)
        {
            // 调用方提供 hedgeMode 时沿用同一份快照（例如整次清仓的本次任务）
            hedgeMode ??= await GetHedgeModeAsync();
            // canSubmit is consulted after the mode lookup and immediately before the order, so a
            // caller can veto submission at the last moment. A veto or an unknown mode returns
            // false without sending a request.
            if (!hedgeMode.HasValue || canSubmit?.Invoke() == false) return false;
            var position = GetOrderPosition(hedgeMode.Value, side, closing);
            try
            {
                bool isBuy = side == Binance.Net.Enums.OrderSide.Buy;
                var tick = GetPrice(symbol);
                // The reference price is the explicit argument if one is given. Otherwise it is
                // the cached ask for a buy or the cached bid for a sell, but only when the cached
                // tick's ReceivedAt falls within the last 15 seconds.
                decimal? reference = referencePrice
                    ?? (tick is not null
                        && tick.ReceivedAt >= DateTimeOffset.UtcNow.AddSeconds(-15)
                        ? (isBuy ? tick.Ask : tick.Bid) : null);
                // A zero or negative reference, such as a zero bid or ask in the cache, is
                // recorded as no reference at all.
                if (reference is <= 0) reference = null;
                // The submit time and the stopwatch bracket only the PlaceOrderAsync call, so
                // elapsed measures how long the exchange took to acknowledge the order.
                var submitted = DateTimeOffset.UtcNow;
                var timer = Stopwatch.StartNew();
                // The quantity passes through QuantityRule.WithoutTrailingZeros before sending,
                // while the log and the receipt keep the original value.
                var result = await restClient.UsdFuturesApi.Trading.PlaceOrderAsync(
                    symbol, side, Binance.Net.Enums.FuturesOrderType.Market,
                    QuantityRule.WithoutTrailingZeros(quantity),
                    positionSide: position.PositionSide, reduceOnly: position.ReduceOnly,
                    newClientOrderId: clientOrderId, ct: cancellationToken);
                var elapsed = timer.Elapsed;
                // When the exchange supplies a numeric error code, it is passed to reportErrorCode
                // so the caller can react to specific rejections.
                if (!result.Success) { if (result.Error?.Code is int code) reportErrorCode?.Invoke(code); }
                Logger.Log(!result.Success
                    ? $"币安订单失败 {symbol} {side} positionSide={position.PositionSide}: {result.Error}"
                    : $"币安订单已受理 {symbol} {(isBuy ? "买" : "卖")} 仓位方向={position.PositionSide} 数量={quantity}，受理耗时 {elapsed.TotalMilliseconds:F0} 毫秒");
                // A receipt is recorded only for an accepted order with a positive ID. Its fill
                // reader queries fills by that order ID, at most 100 per request.
                if (result.Success && result.Data is { Id: > 0 } order)
                {
                    // USDT-suffixed symbols record USDT as the quote currency; all others record
                    // an empty string.
                    string baseCode = symbol.EndsWith("USDT", StringComparison.Ordinal)
                        ? "USDT" : "";
                    ExecutionJournal.Add(new OrderReceipt(
                        "币安", symbol, isBuy, closing, quantity,
                        SymbolQuantityUnit(symbol), baseCode, order.Id.ToString(CultureInfo.InvariantCulture),
                        reference, submitted, elapsed,
                        ct => GetTradeFillsAsync(symbol, null, null, ct, orderId: order.Id)),
                        journal);
                }
                else if (result.Success)
                {
                    Logger.Log($"币安 {symbol} 未返回订单号，成交待确认。");
                }
                // Reports acceptance by the exchange, not a fill; an accepted order that came back
                // without an ID still returns true.
                return result.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation of cancellationToken during the request,
                // is logged and returns false instead of propagating.
                Logger.Log($"币安订单异常 {symbol}: {ex.Message}");
                return false;
            }
        }

        // 获取合约实际持仓（REST 直接查询，排除数量为零的持仓）
        internal static async Task<List<DerivativesPosition>?> GetOpenPositionsAsync(string? symbol = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // A null symbol queries positions for all symbols.
                var result = await restClient.UsdFuturesApi.Account.GetPositionInformationAsync(symbol, ct: cancellationToken);
                if (result.Success && result.Data is not null)
                {
                    // Zero-quantity rows are dropped. A row counts as long if its side is Long, or
                    // if it is a one-way Both row with a positive quantity; the quantity is stored
                    // as its absolute value, and the last flag records whether the symbol ends in
                    // USDT.
                    return result.Data
                        .Where(position => position.Quantity != 0)
                        .Select(position => new DerivativesPosition(
                            position.Symbol,
                            position.PositionSide == Binance.Net.Enums.PositionSide.Long
                                || (position.PositionSide == Binance.Net.Enums.PositionSide.Both
                                    && position.Quantity > 0),
                            Math.Abs(position.Quantity), position.EntryPrice, position.UnrealizedPnl,
                            position.Symbol.EndsWith("USDT", StringComparison.Ordinal)))
                        .ToList();
                }
                Logger.Log($"币安查询实际持仓失败: {result.Error}");
            }
            catch (Exception ex)
            {
                Logger.Log($"币安查询实际持仓异常: {ex.Message}");
            }
            // null signals a failed query, which is different from an empty list meaning there are
            // no open positions.
            return null;
        }

        internal static async Task<FinalCloseOrder?> ReadFinalClearOrderAsync(
            string symbol, string? orderId, string? clientId, Binance.Net.Enums.OrderSide side,
            bool hedge, decimal quantity, CancellationToken token)
        {
            // Looks up the order, then checks it against the original close request. null means
            // the lookup failed or the order has not yet reached a final state.
            var order = await ReadClearOrderAsync(symbol, orderId, clientId, token);
            return order is null ? null : ParseFinalClearOrder(
                order, symbol, order.Id, clientId, side, hedge, quantity);
        }

        internal static async Task<Binance.Net.Objects.Models.Futures.BinanceFuturesOrder?> ReadClearOrderAsync(
            string symbol, string? orderId, string? clientId, CancellationToken token)
        {
            long? id = null;
            if (orderId is not null)
            {
                // The exchange order ID must be plain digits: NumberStyles.None rejects signs,
                // spaces and separators, and zero is rejected too, so a bad ID throws instead of
                // being queried.
                if (!long.TryParse(orderId,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long parsed) || parsed <= 0)
                    throw new InvalidOperationException("币安清仓订单编号无效。");
                id = parsed;
            }
            // When an exchange ID is known, the client ID is not sent and the lookup uses the
            // exchange ID alone; otherwise the client ID alone identifies the order.
            var result = await restClient.UsdFuturesApi.Trading.GetOrderAsync(
                symbol, id, id is null ? clientId : null, ct: token);
            // Cancellation is checked after the call, so a request cut short by the token throws
            // rather than looking like an unknown order.
            token.ThrowIfCancellationRequested();
            // A failed lookup returns null and leaves the retry decision to the caller.
            if (!result.Success || result.Data is not { } order) return null;
            // An order whose ID is non-positive, or differs from the requested one, throws, so
            // data for another order is never used.
            if (order.Id <= 0 || (id is not null && id != order.Id))
                throw new InvalidOperationException($"币安返回的交易所单号不符。");
            return order;
        }

        // 清仓核对所用的交易所持仓快照。
        internal sealed record ClearPosition(
            Binance.Net.Enums.PositionSide Side, decimal Quantity,
            long? UpdatedAtMilliseconds, decimal? EntryPrice);

        internal static async Task<ClearPosition[]?> ReadClearPositionsAsync(
            string symbol, CancellationToken token)
        {
            var result = await restClient.UsdFuturesApi.Account.GetPositionInformationAsync(
                symbol, ct: token);
            // Cancellation is checked before validating the response, so a cancelled request
            // throws OperationCanceledException rather than the mismatch error below.
            token.ThrowIfCancellationRequested();
            // 查询失败或响应混入其他品种时，无法核对目标合约持仓。
            if (!result.Success || result.Data is null
                || result.Data.Any(position => position.Symbol != symbol))
                throw new InvalidOperationException("币安未返回可核对的目标合约持仓。");
            // Zero-quantity rows are dropped. Unlike GetOpenPositionsAsync, the quantity keeps its
            // sign, so a one-way short stays negative.
            return result.Data.Where(position => position.Quantity != 0).Select(position =>
            {
                var side = position.PositionSide;
                decimal quantity = position.Quantity;
                // Update times at or before the Unix epoch are treated as unknown and become null;
                // later times become UTC milliseconds.
                long? updatedAt = position.UpdateTime > DateTime.UnixEpoch
                    ? new DateTimeOffset(DateTime.SpecifyKind(
                        position.UpdateTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                    : null;
                // An entry price of zero or below is reported as null.
                decimal? entryPrice = position.EntryPrice > 0 ? position.EntryPrice : null;
                return new ClearPosition(side, quantity, updatedAt, entryPrice);
            }).ToArray();
        }

        internal static async Task<long?> ReadLastClearTradeAsync(
            string symbol, long id, Binance.Net.Enums.OrderSide side, bool hedge, decimal filled, CancellationToken token)
        {
            // Fetches the fills for this one order ID, up to 1000 of them.
            var result = await restClient.UsdFuturesApi.Trading.GetUserTradesAsync(
                symbol, limit: 1000, orderId: id, ct: token);
            token.ThrowIfCancellationRequested();
            if (!result.Success || result.Data is null) return null;
            // Close fills must carry the position side that GetOrderPosition assigns to a closing
            // order in the given mode.
            var expectedPosition = GetOrderPosition(hedge, side, closing: true).PositionSide;
            var fills = new Dictionary<long, (decimal Quantity, DateTime Time)>();
            foreach (var fill in result.Data)
            {
                // Any fill for another symbol or order, with the wrong side or position side, a
                // non-positive quantity or ID, or no valid timestamp makes the whole result null
                // rather than a partial answer.
                if (fill.Symbol != symbol || fill.OrderId != id || fill.Side != side
                    || fill.PositionSide != expectedPosition
                    || fill.Quantity <= 0 || fill.Id <= 0 || fill.Timestamp <= DateTime.UnixEpoch)
                    return null;
                var current = (fill.Quantity, fill.Timestamp);
                // A repeated fill ID is tolerated only when it repeats the same quantity and time;
                // a conflicting duplicate returns null.
                if (!fills.TryAdd(fill.Id, current)
                    && (fills[fill.Id].Quantity != current.Quantity
                        || fills[fill.Id].Time != current.Timestamp))
                    return null;
            }
            // Succeeds only when the distinct fills sum exactly to filled. For example, fills of
            // 0.3 and 0.7 against a filled amount of 1.0 return the later fill's time in UTC
            // milliseconds, while a sum of 0.9 returns null.
            return fills.Count > 0 && fills.Values.Sum(fill => fill.Quantity) == filled
                ? new DateTimeOffset(DateTime.SpecifyKind(
                    fills.Values.Max(fill => fill.Time), DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                : null;
        }

        /// <summary>
        /// Throws when the queried order differs from the sent close in any checked field.
        /// Otherwise it returns null while the order is still live, and a FinalCloseOrder once it
        /// reaches a terminal status.
        /// </summary>
        internal static FinalCloseOrder? ParseFinalClearOrder(
            Binance.Net.Objects.Models.Futures.BinanceFuturesOrder order, string symbol, long id,
            string? clientId, Binance.Net.Enums.OrderSide side, bool hedge, decimal quantity)
        {
            // This is the position side a close in this mode is sent with, and the queried order
            // must match it.
            var position = GetOrderPosition(hedge, side, closing: true).PositionSide;
            // 交易所不接受 Hedge 的 ReduceOnly 标志；单向清仓才由服务端校验。
            if (order.Id != id || order.ClientOrderId != clientId || order.Symbol != symbol
                || order.Side != side || order.PositionSide != position
                || order.Type != Binance.Net.Enums.FuturesOrderType.Market
                || order.Quantity != quantity || (!hedge && order.ReduceOnly != true))
                throw new InvalidOperationException("币安订单查询结果与原清仓委托不符。");
            // Filled, Canceled, Rejected, Expired and ExpiredInMatch are the terminal statuses;
            // any other status means the order may still change.
            bool final = order.Status is Binance.Net.Enums.OrderStatus.Filled
                or Binance.Net.Enums.OrderStatus.Canceled
                or Binance.Net.Enums.OrderStatus.Rejected
                or Binance.Net.Enums.OrderStatus.Expired or Binance.Net.Enums.OrderStatus.ExpiredInMatch;
            if (!final) return null;
            decimal filled = order.QuantityFilled;
            // A Filled order must match the requested quantity exactly, any other terminal status
            // must have filled less than was requested, and a Rejected order must have filled
            // nothing. For example, Canceled with 0.4 of 1.0 filled is accepted, while Canceled
            // with 1.0 filled throws.
            if (filled < 0 || (order.Status == Binance.Net.Enums.OrderStatus.Filled
                    ? filled != quantity : filled >= quantity)
                    || (order.Status == Binance.Net.Enums.OrderStatus.Rejected
                        && filled != 0))
                throw new InvalidOperationException("币安订单终态与累计成交数量不符。");
            // Carries the executed quantity from the order, with both flags set to false.
            return new FinalCloseOrder(filled, false, false);
        }

        // 对逐笔账户持仓发送 ReduceOnly 市价单。任一订单被交易所拒绝即视为清仓失败，避免误报已平仓。
        internal static async Task<bool> ClosePositionsAsync(
            IReadOnlyList<DerivativesPosition> positions,
            decimal? maxQuantity = null,
            ICollection<OrderReceipt>? journal = null,
            Func<bool>? canSubmit = null,
            CancellationToken cancellationToken = default)
        {
            // An empty list counts as fully closed without any exchange call.
            if (positions.Count == 0) return true;
            // The position mode is read once and shared by every order in this pass. WaitAsync
            // lets cancellation abandon the wait, but it does not cancel the lookup itself.
            var hedgeMode = await GetHedgeModeAsync().WaitAsync(cancellationToken);
            if (!hedgeMode.HasValue) return false;
            bool success = true;
            foreach (var position in positions)
            {
                // Cancellation throws between orders; orders already sent are not undone.
                cancellationToken.ThrowIfCancellationRequested();
                // A false result from canSubmit aborts the remaining positions and reports
                // failure.
                if (canSubmit?.Invoke() == false) return false;
                var rule = await GetMarketRuleAsync(position.Symbol).WaitAsync(cancellationToken);
                // maxQuantity caps each position's close size separately; for example, a position
                // of 5 with a cap of 2 closes 2.
                decimal requested = Math.Min(position.Quantity, maxQuantity ?? position.Quantity);
                // A missing rule marks the pass as failed, but the loop continues with the other
                // positions.
                if (rule is null) { success = false; continue; }
                decimal adjusted = QuantityRule.RoundDown(requested, rule.Quantity.Step);
                if (!rule.Quantity.Accepts(adjusted))
                {
                    Logger.Log($"币安 {position.Symbol} 平仓数量 {requested} 不符合市价数量规则，未发送该笔订单。");
                    success = false;
                    continue;
                }
                // Long positions close with a Sell and shorts with a Buy. Because closing is true,
                // one-way orders are reduce-only and hedge orders target the matching side.
                success &= await SubmitMarketFutureAsync(position.Symbol,
                    position.IsLong ? Binance.Net.Enums.OrderSide.Sell : Binance.Net.Enums.OrderSide.Buy,
                    adjusted, true, hedgeMode, journal, canSubmit, cancellationToken: cancellationToken);
                // Example: 1.237 with step 0.01 sends 1.23 and still reports failure because 0.007
                // stays open. A cap smaller than the position does not mark failure by itself;
                // only rounding loss does.
                if (adjusted != requested) success = false; // 仍有尘余持仓，视为未完全平仓。
            }
            return success;
        }

        /// <summary>
        /// 读取币安 USDT-M 合约账户的 USDT 可用余额。
        /// </summary>
        public static async Task<decimal> GetUsdtFuturesBalanceAsync()
        {
            // Blank key or secret settings throw before any request is made.
            if (string.IsNullOrWhiteSpace(gvar.binance_APIkey) || string.IsNullOrWhiteSpace(gvar.binance_APIsecret))
            {
                throw new InvalidOperationException("请在设置页填写币安 API Key 和 Secret，保存后重启软件。");
            }
            var result = await restClient.UsdFuturesApi.Account.GetBalancesAsync();
            if (!result.Success || result.Data is null)
                throw new InvalidOperationException(result.Error?.ToString() ?? "币安未返回合约余额。");
            // Returns the USDT available balance, or 0 when the response has no USDT entry.
            return result.Data.FirstOrDefault(balance => balance.Asset == "USDT")?.AvailableBalance ?? 0;
        }

        /// <summary>
        /// 读取币安 USDT-M 合约账户的 USDT 保证金余额（交易所净值）。
        /// </summary>
        internal static async Task<decimal?> GetTotalEquityAsync(CancellationToken cancellationToken)
        {
            // Throws BinanceEquityException, the same type used for failed equity reads, before
            // any request is made.
            if (string.IsNullOrWhiteSpace(gvar.binance_APIkey)
                || string.IsNullOrWhiteSpace(gvar.binance_APIsecret))
            {
                throw new BinanceEquityException("请在设置页填写币安 API Key 和 Secret，保存后重启软件。");
            }

            return await ReadUsdtEquityAsync(restClient, cancellationToken);
        }

        /// <summary>
        /// 用给定客户端读取 USDT-M 账户信息中的 USDT 保证金余额；失败时抛出带说明的异常。
        /// </summary>
        internal static async Task<decimal?> ReadUsdtEquityAsync(
            Binance.Net.Clients.BinanceRestClient client, CancellationToken cancellationToken)
        {
            // Account info V3 supplies per-asset balances, and the USDT asset's margin balance is
            // the equity returned.
            var result = await client.UsdFuturesApi.Account.GetAccountInfoV3Async(
                ct: cancellationToken);
            // Cancellation is checked before the result, so a cancelled read throws
            // OperationCanceledException rather than an equity error.
            cancellationToken.ThrowIfCancellationRequested();
            if (!result.Success)
            {
                // Failures are turned into a readable explanation by ExplainEquityError.
                throw new BinanceEquityException(ExplainEquityError(
                    result.Error, (int?)result.ResponseStatusCode));
            }
            var account = result.Data;
            // A missing account, asset list, USDT asset or margin balance all throw, so the method
            // returns a value or throws and never returns null.
            if (account?.Assets?.FirstOrDefault(
                    asset => asset.Asset == "USDT")?.MarginBalance is not decimal equity)
            {
                throw new BinanceEquityException("币安合约账户响应没有 USDT 权益明细。");
            }
            return equity;
        }

        /// <summary>
        /// Branches are checked from the top down, so specific exchange codes win over generic HTTP
        /// statuses. Code -2015 with HTTP 401 gets the -2015 text, while an unlisted negative code
        /// with HTTP 400 gets the generic error-code text.
        /// </summary>
        private static string ExplainEquityError(
            CryptoExchange.Net.Objects.Error? error, int? http)
        {
            int? code = error?.Code;
            int? status = http;
            string explanation;
            if (code is -2015)
                explanation = "币安 -2015：请核对 API Key、当前出网 IP 白名单和 U 本位合约接口权限。";
            else if (code is -2014)
                explanation = "币安 -2014：API Key 格式无效。";
            else if (code is -1022)
                explanation = "币安 -1022：签名无效，请核对 API Key 和 Secret 是否配对。";
            else if (code is -1021)
                explanation = "币安 -1021：请求时间戳超出范围，请同步 Windows 系统时间。";
            else if (code is -1003 || status is 418 or 429)
                explanation = $"币安净值查询触发限流（{code ?? http}）。";
            else if (status is 451)
                explanation = "币安 HTTP 451：当前网络出口受地区限制。";
            else if (error is CryptoExchange.Net.Objects.NoApiCredentialsError)
                explanation = "币安请求未加载 API Key 和 Secret，请检查本机配置。";
            else if (code is int value && value < 0)
                explanation = $"币安净值接口返回错误 {value}。";
            else if (status is int httpStatus && httpStatus >= 400)
                explanation = $"币安净值接口返回 HTTP {httpStatus}。";
            else if (error is CryptoExchange.Net.Objects.CantConnectError)
                explanation = "无法连接币安合约净值接口。";
            else if (error is CryptoExchange.Net.Objects.DeserializeError)
                explanation = "币安净值接口返回的数据格式异常。";
            else explanation = "币安净值接口未返回有效结果。";
            return explanation;
        }

        // 查询交易对的最大杠杆倍数（无需持仓）
        public static async Task<int> GetMaxLeverageAsync(string symbol)
        {
            try
            {
                // A failure or an empty bracket list returns 0, which signals that the maximum is
                // unknown.
                var result = await restClient.UsdFuturesApi.Account.GetBracketsAsync(symbol);
                if (!result.Success || result.Data is null || !result.Data.Any())
                {
                    Logger.LogInterval($"⚠️ 币安查询杠杆档位失败 {symbol}: {result.Error}");
                    return 0;
                }

                // Takes the first bracket of the first entry and caps it at 125; a first bracket
                // of 150 returns 125, and one of 50 returns 50.
                int maxLeverage = Math.Min(
                    MaxSupportedLeverage,
                    result.Data.First().Brackets.First().InitialLeverage);
                Logger.LogInterval($"📊 币安 {symbol} 最大杠杆: {maxLeverage}x");
                return maxLeverage;
            }
            catch (Exception ex)
            {
                Logger.LogInterval($"❌ 币安查询最大杠杆异常 {symbol}: {ex.Message}");
                return 0;
            }
        }

        // 查询交易对在合约账户中的当前杠杆
        public static async Task<int?> GetCurrentLeverageAsync(string symbol)
        {
            try
            {
                var result = await restClient.UsdFuturesApi.Account.GetPositionInformationAsync(symbol);
                if (!result.Success || result.Data is null || !result.Data.Any()) return null;
                // Uses the leverage of the first position row; null means the query failed or
                // returned no rows.
                int leverage = result.Data.First().Leverage;
                Logger.LogInterval($"📊 币安 {symbol} 当前杠杆: {leverage}x");
                return leverage;
            }
            catch (Exception ex)
            {
                Logger.LogInterval($"❌ 币安查询当前杠杆异常 {symbol}: {ex.Message}");
                return null;
            }
        }

        // 设置交易对的合约杠杆倍数
        public static async Task<bool> SetLeverageAsync(string symbol, int leverage)
        {
            // Out-of-range values such as 0 or 126 are refused locally, without an exchange call.
            if (leverage is < 1 or > MaxSupportedLeverage)
            {
                Logger.LogInterval($"币安杠杆倍数须在 1–{MaxSupportedLeverage} 之间。");
                return false;
            }
            try
            {
                var result = await restClient.UsdFuturesApi.Account.ChangeInitialLeverageAsync(symbol, leverage);
                if (!result.Success || result.Data is null)
                {
                    Logger.LogInterval($"❌ 币安设置杠杆失败 {symbol} {leverage}x: {result.Error}");
                    return false;
                }
                // Logs the leverage that the exchange echoes back in its response.
                Logger.LogInterval($"✅ 币安杠杆设置 {symbol} → {result.Data.Leverage}x");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogInterval($"❌ 币安设置杠杆异常 {symbol}: {ex.Message}");
                return false;
            }
        }
    }
}

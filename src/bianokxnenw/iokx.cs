/*
 * Keeps live OKX prices in static dictionaries and places market futures orders. Ticker pushes and
 * top-of-book pushes each go through their own MarketSubscriptions instance. Each push builds a
 * new TickerDataokx tagged with the epoch that Publish supplies. It stores that object and then
 * raises PricePushed or BookPushed. The cleanup delegate for a subscription removes the symbol's
 * entry and raises the same event. InitClient must run before OpenFutureOrder or CloseFutureOrder,
 * because both use restClient.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Options;
using OKX.Net.Clients;
using OKX.Net.Enums;
using OKX.Net.Objects.Options;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CryptoExchange.Net.Authentication;
using bianokxnew;

namespace bianokxnenw
{
    /// <summary>
    /// Each push creates a new instance rather than changing an existing one, so a reader never
    /// sees fields from two different pushes. Book entries set only Bid and Ask, so their Last
    /// stays 0.
    /// </summary>
    public class TickerDataokx
    {
        /// <summary>最新成交价</summary>
        public decimal Last { get; set; }
        /// <summary>买入价</summary>
        public decimal Bid { get; set; }
        /// <summary>卖出价</summary>
        public decimal Ask { get; set; }
        /// <summary>推送时的订阅代次（epoch），用于判断数据是否来自当前订阅</summary>
        internal long Connection { get; init; }
        /// <summary>本地收到数据的时间</summary>
        public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;
    }
    internal class iokx
    {
        /// <summary>
        /// One socket client is shared by the ticker and order-book subscriptions.
        /// </summary>
        private static OKXSocketClient socketClient = new OKXSocketClient();
        public static ConcurrentDictionary<string, TickerDataokx> PriceMap = new();

        /// <summary>最新成交价推送事件，每收到一次最新成交价就触发（参数为品种）</summary>
        public static event Action<string>? PricePushed;
        /// <summary>
        /// Raised after each book write and after a book entry is removed.
        /// </summary>
        internal static event Action<string>? BookPushed;
        private static readonly MarketSubscriptions subscriptions = new("OKX");
        private static readonly MarketSubscriptions books = new("OKX 买一／卖一");

        /// <summary>OKX 买一／卖一单:实时推送（可用 epoch 判断是否最新）</summary>
        private static readonly ConcurrentDictionary<string, TickerDataokx> bookPrices = new();
        /// <summary>
        /// Returns null before the first book push and after the cleanup delegate has removed the
        /// symbol.
        /// </summary>
        internal static TickerDataokx? GetBook(string symbol) => bookPrices.TryGetValue(symbol, out var p) ? p : null;

        // 订单簿第一档买价卖价更新推送
        internal static Task<bool> SubscribeBestBookAsync(string symbol) =>
            books.SubscribeAsync(symbol, async connection =>
            {
                // Five levels are requested, but only the first level of each side is kept.
                var r = await socketClient.UnifiedApi.ExchangeData.SubscribeToOrderBookUpdatesAsync(
                    symbol, OrderBookType.OrderBook_5,
                    update =>
                    {
                        // The entry is written inside the Publish delegate so it carries the epoch
                        // that Publish passes in.
                        connection.Publish(epoch =>
                        {
                            // An empty side is stored as 0m; for example, with no asks the entry's
                            // Ask is 0, so consumers must treat 0 as missing.
                            bookPrices[symbol] = new TickerDataokx
                            {
                                // OKX 订单簿 Bids 于索引 0 为第一档买价
                                Bid = update.Data.Bids.FirstOrDefault()?.Price ?? 0m,
                                // OKX 订单簿 Asks 于索引 0 为第一档卖价
                                Ask = update.Data.Asks.FirstOrDefault()?.Price ?? 0m,
                                Connection = epoch
                            };
                            // The event fires after the dictionary write, so a handler that calls
                            // GetBook sees the new entry.
                            BookPushed?.Invoke(symbol);
                        });
                    });
                if (!r.Success)
                    Logger.Log($"OKX {symbol} 买一／卖一订阅失败: {r.Error}");
                // On failure the error is logged and null is handed back to SubscribeAsync instead
                // of a subscription.
                return r.Success ? r.Data : null;
            },
            () =>
            {
                // Removing the entry and then notifying lets listeners find that GetBook now
                // returns null for this symbol.
                bookPrices.TryRemove(symbol, out _);
                BookPushed?.Invoke(symbol);
            });

        /// <summary>获取指定币对的价格数据（成交价、买入价、卖出价）</summary>
        public static TickerDataokx? GetPrice(string symbol) =>
            PriceMap.TryGetValue(symbol, out var price) ? price : null;

        /// <summary>
        /// 订阅 Ticker 实时推送（通过 WebSocket）
        /// </summary>
        internal static Task<bool> SubscribePriceAsync(string symbol) =>
            subscriptions.SubscribeAsync(symbol, async connection =>
            {
                var r = await socketClient.UnifiedApi.ExchangeData.SubscribeToTickerUpdatesAsync(
                symbol,
                update =>
                {
                    connection.Publish(epoch =>
                    {
                        // Null ticker prices become 0, so a 0 Last, Bid or Ask means no value was
                        // pushed.
                        PriceMap[symbol] = new TickerDataokx
                        {
                            Last = update.Data.LastPrice ?? 0,
                            Bid = update.Data.BestBidPrice ?? 0,
                            Ask = update.Data.BestAskPrice ?? 0,
                            Connection = epoch
                        };
                        PricePushed?.Invoke(symbol);
                    });
                });
                if (!r.Success)
                    Logger.Log($"OKX {symbol} 行情订阅失败: {r.Error}");
                return r.Success ? r.Data : null;
            },
            () =>
            {
                // Clears the ticker entry so GetPrice returns null, then notifies listeners of the
                // change.
                PriceMap.TryRemove(symbol, out _);
                PricePushed?.Invoke(symbol);
            });

        /// <summary>初始化OKX REST客户端（合约交易，使用PrivateIpv4）</summary>
        public static void InitClient(string apiKey, string apiSecret, string passphrase)
        {
            var options = new OKXRestOptions
            {
                ApiCredentials = new ApiCredentials(apiKey, apiSecret, passphrase)
            };

            // Requests go through the HttpClient from iokxorder.PrivateIpv4Http; calling this
            // again replaces the client.
            restClient = new OKXRestClient(iokxorder.PrivateIpv4Http, null, Options.Create(options));
        }

        /// <summary>
        /// Stays null until InitClient runs.
        /// </summary>
        private static OKXRestClient restClient;

        /// <summary>OKX 合约开仓</summary>
        public static async Task<bool> OpenFutureOrder(string symbol, OrderSide side, decimal quantity)
        {
            // Sends a market order in isolated margin, net position mode.
            var result = await restClient.UnifiedApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: OrderType.Market,
                quantity: quantity,
                tradeMode: TradeMode.Isolated,
                positionSide: PositionSide.Net);

            // The outcome is only written to the console; callers get just the bool.
            if (result.Success)
            {
                Console.WriteLine($"✅ OKX 开仓成功: {side} {symbol} {quantity}");
                return true;
            }
            else
            {
                Console.WriteLine($"❌ OKX 开仓失败: {result.Error}");
                return false;
            }
        }

        /// <summary>OKX 合约平仓（传反向方向和相同数量）</summary>
        public static async Task<bool> CloseFutureOrder(string symbol, OrderSide side, decimal quantity)
        {
            // This request is the same as the one OpenFutureOrder sends. It closes only because
            // the caller passes the opposite side and the same quantity; for example, a position
            // opened with Buy 2 is closed with Sell 2.
            var result = await restClient.UnifiedApi.Trading.PlaceOrderAsync(
                symbol: symbol,
                side: side,
                type: OrderType.Market,
                quantity: quantity,
                tradeMode: TradeMode.Isolated,
                positionSide: PositionSide.Net);

            if (result.Success)
            {
                Console.WriteLine($"✅ OKX 平仓成功: {side} {symbol} {quantity}");
                return true;
            }
            else
            {
                Console.WriteLine($"❌ OKX 平仓失败: {result.Error}");
                return false;
            }
        }

    }
}

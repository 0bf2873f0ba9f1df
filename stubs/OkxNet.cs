// Small working replacement of the OKX.Net client library (no package registry here serves it): only the
// members that the program calls. Orders go for real to OKX's v5 REST API, signed as OKX documents (OK-ACCESS-KEY,
// OK-ACCESS-SIGN = base64 HMAC-SHA256 of timestamp + method + path + body, OK-ACCESS-TIMESTAMP,
// OK-ACCESS-PASSPHRASE); the order book and ticker are real subscriptions on its public WebSocket. OKXAddresses
// says where all of it goes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CryptoExchange.Net;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using CryptoExchange.Net.Sockets;
using Microsoft.Extensions.Options;
using OKX.Net.Enums;
using OKX.Net.Interfaces;
using OKX.Net.Objects.MarketData;
using OKX.Net.Objects.Options;
using OKX.Net.Objects.Public;
using OKX.Net.Objects.Trading;
using OKX.Net.SocketClients;

namespace OKX.Net.Objects.Options
{
    public class OKXRestOptions
    {
        public ApiCredentials? ApiCredentials { get; set; }
    }

    /// <summary>Where the clients send their requests; a test or a setting points these at this machine.</summary>
    public static class OKXAddresses
    {
        public static string Rest { get; set; } = "https://www.okx.com";
        public static string PublicSocket { get; set; } = "wss://ws.okx.com:8443/ws/v5/public";
    }
}

namespace OKX.Net.Objects.Account
{
    // MainWindow.PerpetualPairSetup and MainWindow.LegHistory import this namespace; nothing in it
    // is used.
    internal static class OKXAccountModels;
}

namespace OKX.Net.Objects.Funding
{
    // MainWindow.LegHistory imports this namespace; nothing in it is used.
    internal static class OKXFundingModels;
}

namespace OKX.Net.Enums
{
    // Requests carry these in lower case: buy, market, isolated, net.
    public enum OrderSide { Buy, Sell }
    public enum OrderType { Market }
    public enum TradeMode { Isolated }
    public enum PositionSide { Net }
    public enum OrderBookType { OrderBook_5 }

    /// <summary>MainWindow.HttpClients imports this with `using static`; nothing in it is used.</summary>
    public static class OKXEnums;
}

namespace OKX.Net.Clients
{
    public class OKXRestClient
    {
        /// <param name="loggerFactory">The program passes null; nothing is logged.</param>
        public OKXRestClient(HttpClient httpClient, object? loggerFactory, IOptions<OKXRestOptions> options) =>
            UnifiedApi = new(httpClient, options.Value.ApiCredentials);

        public OKXRestClientUnifiedApi UnifiedApi { get; }
    }

    public class OKXSocketClient
    {
        public OKXSocketClientUnifiedApi UnifiedApi { get; } = new();
    }
}

namespace OKX.Net.Interfaces
{
    public class OKXRestClientUnifiedApi
    {
        internal OKXRestClientUnifiedApi(HttpClient http, ApiCredentials? credentials) => Trading = new(http, credentials);
        public OKXRestClientUnifiedApiTrading Trading { get; }
    }

    public class OKXRestClientUnifiedApiTrading
    {
        private readonly HttpClient http;
        private readonly ApiCredentials? credentials;

        internal OKXRestClientUnifiedApiTrading(HttpClient http, ApiCredentials? credentials) =>
            (this.http, this.credentials) = (http, credentials);

        public async Task<WebCallResult<OKXOrderPlaceResponse>> PlaceOrderAsync(string symbol, OrderSide side,
            OrderType type, decimal quantity, TradeMode tradeMode, PositionSide positionSide)
        {
            if (credentials is null) return new(null, null, new NoApiCredentialsError());
            const string path = "/api/v5/trade/order";
            string body = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["instId"] = symbol,
                ["tdMode"] = tradeMode.ToString().ToLowerInvariant(),
                ["side"] = side.ToString().ToLowerInvariant(),
                ["ordType"] = type.ToString().ToLowerInvariant(),
                ["sz"] = quantity.ToString(CultureInfo.InvariantCulture),
                ["posSide"] = positionSide.ToString().ToLowerInvariant()
            });
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var request = new HttpRequestMessage(HttpMethod.Post, OKXAddresses.Rest + path)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("OK-ACCESS-KEY", credentials.Key);
            request.Headers.Add("OK-ACCESS-SIGN", Convert.ToBase64String(HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(credentials.Secret), Encoding.UTF8.GetBytes(timestamp + "POST" + path + body))));
            request.Headers.Add("OK-ACCESS-TIMESTAMP", timestamp);
            request.Headers.Add("OK-ACCESS-PASSPHRASE", credentials.Pass ?? "");
            return await RestRequest.SendAsync<OKXOrderPlaceResponse>(http, request, (_, json) =>
            {
                // {"code":"0","msg":"","data":[{"ordId":"...","sCode":"0","sMsg":""}]}; a refused order keeps
                // its own code and message in the data entry.
                var order = json.TryGetProperty("data", out var data) && data.GetArrayLength() > 0 ? data[0] : (JsonElement?)null;
                var (code, message) = order?.GetProperty("sCode").GetString() is { } sCode && sCode != "0"
                    ? (sCode, order.Value.GetProperty("sMsg").GetString())
                    : (json.GetProperty("code").GetString(), json.GetProperty("msg").GetString());
                return code == "0"
                    ? (new OKXOrderPlaceResponse { OrderId = order?.GetProperty("ordId").GetString() ?? "" }, null)
                    : (null, new Error(int.TryParse(code, out int number) ? number : null, message ?? ""));
            }, default);
        }
    }
}

namespace OKX.Net.SocketClients
{
    public class OKXSocketClientUnifiedApi
    {
        public OKXSocketClientUnifiedApiExchangeData ExchangeData { get; } = new();
    }

    public class OKXSocketClientUnifiedApiExchangeData
    {
        /// <summary>
        /// OrderBook_5, the one depth the program asks for: every push of the "books5" channel holds
        /// the five best levels of each side, best level first, as [price, size, "0", orders].
        /// </summary>
        public Task<CallResult<UpdateSubscription>> SubscribeToOrderBookUpdatesAsync(
            string symbol, OrderBookType type, Action<DataEvent<OKXOrderBook>> onData) =>
            SubscribeAsync("books5", symbol, (_, item) => onData(new(new OKXOrderBook
            {
                Bids = Levels(item.GetProperty("bids")),
                Asks = Levels(item.GetProperty("asks"))
            })));

        private static OKXOrderBookRow[] Levels(JsonElement levels) =>
            levels.EnumerateArray().Select(level => new OKXOrderBookRow
            {
                Price = decimal.Parse(level[0].GetString()!, CultureInfo.InvariantCulture)
            }).ToArray();

        public Task<CallResult<UpdateSubscription>> SubscribeToTickerUpdatesAsync(
            string symbol, Action<DataEvent<OKXTicker>> onData) =>
            SubscribeAsync("tickers", symbol, (_, item) => onData(new(new OKXTicker
            {
                LastPrice = Price(item, "last"),
                BestBidPrice = Price(item, "bidPx"),
                BestAskPrice = Price(item, "askPx")
            })));

        /// <summary>An empty field, as OKX sends for a side with no orders, gives null.</summary>
        private static decimal? Price(JsonElement item, string name) =>
            decimal.TryParse(item.GetProperty(name).GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal price)
                ? price : null;

        private static Task<CallResult<UpdateSubscription>> SubscribeAsync(
            string channel, string symbol, Action<JsonElement, JsonElement> onItem) =>
            new SocketConnection(new Uri(OKXAddresses.PublicSocket),
                JsonSerializer.Serialize(new { op = "subscribe", args = new[] { new { channel, instId = symbol } } }),
                message =>
                {
                    // OKX answers the "ping" sent every 20 seconds with "pong".
                    if (message == "pong") return null;
                    var root = JsonDocument.Parse(message).RootElement;
                    if (root.TryGetProperty("event", out var answer))
                        return answer.GetString() switch
                        {
                            "subscribe" => new CallResult(null),
                            "error" => new CallResult(new Error(
                                int.TryParse(root.GetProperty("code").GetString(), out int code) ? code : null,
                                root.GetProperty("msg").GetString() ?? "")),
                            _ => null
                        };
                    foreach (var item in root.GetProperty("data").EnumerateArray()) onItem(root, item);
                    return null;
                }, "ping").StartAsync();
    }
}

namespace OKX.Net.Objects.MarketData
{
    public class OKXOrderBook
    {
        public OKXOrderBookRow[] Bids { get; init; } = [];
        public OKXOrderBookRow[] Asks { get; init; } = [];
    }

    public class OKXOrderBookRow
    {
        public decimal Price { get; init; }
    }
}

namespace OKX.Net.Objects.Public
{
    public class OKXTicker
    {
        public decimal? LastPrice { get; init; }
        public decimal? BestBidPrice { get; init; }
        public decimal? BestAskPrice { get; init; }
    }
}

namespace OKX.Net.Objects.Trading
{
    public class OKXOrderPlaceResponse
    {
        public string OrderId { get; init; } = "";
    }
}

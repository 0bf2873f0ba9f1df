// Small working replacement of the Binance.Net client library (no package registry here serves it): only the
// members that the program calls. REST requests go for real to Binance's USDⓈ-M futures API (fapi) and, for the
// spot order calls, to its spot API, signed as Binance documents (query string with timestamp and a hex
// HMAC-SHA256 signature, key in X-MBX-APIKEY); the book ticker is a real WebSocket stream. BinanceAddresses says
// where all of it goes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Binance.Net.Enums;
using Binance.Net.Interfaces;
using Binance.Net.Interfaces.Clients;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using Binance.Net.Objects.Options;
using Binance.Net.SocketClients;
using CryptoExchange.Net;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Interfaces;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using CryptoExchange.Net.Sockets;

namespace Binance.Net.Objects.Options
{
    /// <summary>Where the clients send their requests; a test or a setting points these at this machine.</summary>
    public static class BinanceAddresses
    {
        public static string SpotRest { get; set; } = "https://api.binance.com";
        public static string UsdFuturesRest { get; set; } = "https://fapi.binance.com";
        public static string UsdFuturesSocket { get; set; } = "wss://fstream.binance.com";
    }
}

namespace Binance.Net.Objects.Models.Options
{
    // MainWindow.PublicFutures imports this namespace; nothing in it is used.
    internal static class BinanceOptionsModels;
}

namespace Binance.Net.Enums
{
    // The enums that are read from answers start at 1: 0 stands for a word this replacement does not name.
    public enum OrderSide { Buy = 1, Sell }
    public enum PositionSide { Both = 1, Long, Short }
    public enum OrderStatus { Filled = 1, Canceled, Rejected, Expired, ExpiredInMatch }
    public enum FuturesOrderType { Market = 1, Limit }
    public enum SpotOrderType { Market, Limit }
    public enum TimeInForce { GoodTillCanceled }
    public enum ContractType { Perpetual = 1 }
    public enum SymbolStatus { Trading = 1 }
    public enum KlineInterval { OneHour }
}

namespace Binance.Net.Clients
{
    public class BinanceRestClient
    {
        public BinanceRestClientSpotApi SpotApi { get; } = new(() => BinanceAddresses.SpotRest);
        public BinanceRestClientUsdFuturesApi UsdFuturesApi { get; } = new(() => BinanceAddresses.UsdFuturesRest);
    }

    public class BinanceSocketClient
    {
        public BinanceSocketClientUsdFuturesApi UsdFuturesApi { get; } = new();
    }
}

namespace Binance.Net.SocketClients
{
    public class BinanceSocketClientUsdFuturesApi
    {
        public BinanceSocketClientUsdFuturesApiExchangeData ExchangeData { get; } = new();
    }

    public class BinanceSocketClientUsdFuturesApiExchangeData
    {
        /// <summary>Best bid and ask of one symbol (lower case), pushed on every change.</summary>
        public Task<CallResult<UpdateSubscription>> SubscribeToBookTickerUpdatesAsync(
            string symbol, Action<DataEvent<BinanceFuturesStreamBookPrice>> onMessage) =>
            new SocketConnection(new Uri($"{BinanceAddresses.UsdFuturesSocket}/ws/{symbol}@bookTicker"), null, message =>
            {
                var data = JsonDocument.Parse(message).RootElement;
                // Only the best bid and ask prices are read from the event. Binance.Net's stream
                // book price also carries the symbol, the quantities and the update id, and none
                // of these exist here.
                onMessage(new(new BinanceFuturesStreamBookPrice
                {
                    BestBidPrice = decimal.Parse(data.GetProperty("b").GetString()!, CultureInfo.InvariantCulture),
                    BestAskPrice = decimal.Parse(data.GetProperty("a").GetString()!, CultureInfo.InvariantCulture)
                }));
                return null;
            }).StartAsync();
    }
}

namespace Binance.Net.Interfaces.Clients
{
    /// <summary>Sends one REST call to a Binance API: parameters in the query string, signed when the call needs a key.</summary>
    public abstract class BinanceRestApi(Func<string> address) : IBaseApiClient
    {
        private ApiCredentials? credentials;

        void IBaseApiClient.SetApiCredentials(ApiCredentials credentials) => this.credentials = credentials;

        internal async Task<WebCallResult<T>> SendAsync<T>(HttpMethod method, string path, bool signed,
            CancellationToken ct, (string Name, object? Value)[] parameters, Func<JsonElement, T>? convert = null)
        {
            if (signed && credentials is null) return new(null, default, new NoApiCredentialsError());
            string query = string.Join("&", parameters.Where(p => p.Value is not null)
                .Select(p => $"{p.Name}={Uri.EscapeDataString(Format(p.Value!))}"));
            if (signed)
            {
                // The timestamp comes straight from the local clock. Binance.Net by default first
                // syncs with Binance's server time and corrects for the offset, but this stub does
                // not, so a clock that drifts too far gets refused with code -1021.
                query += (query.Length > 0 ? "&" : "") + $"timestamp={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                query += "&signature=" + Convert.ToHexStringLower(HMACSHA256.HashData(
                    Encoding.UTF8.GetBytes(credentials!.Secret), Encoding.UTF8.GetBytes(query)));
            }
            var request = new HttpRequestMessage(method, $"{address()}{path}?{query}");
            if (credentials is not null) request.Headers.Add("X-MBX-APIKEY", credentials.Key);
            return await RestRequest.SendAsync<T>(RestRequest.Http, request, (status, json) =>
            {
                if ((int)status < 300)
                    return (convert is null ? json.Deserialize<T>(RestRequest.Json) : convert(json), null);
                // Binance answers a refused call with {"code":-1021,"msg":"..."}.
                int? code = json.TryGetProperty("code", out var c) ? c.GetInt32() : null;
                string message = json.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : $"HTTP {(int)status}";
                return (default, (int)status is 418 or 429 || code == -1003
                    ? new BaseRateLimitError(code, message) : new Error(code, message));
            }, ct);
        }

        private static string Format(object value) => value switch
        {
            TimeInForce.GoodTillCanceled => "GTC",
            KlineInterval.OneHour => "1h",
            Enum word => RestRequest.Word(word),
            bool flag => flag ? "true" : "false",
            DateTime time => ((time - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture),
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()!
        };
    }

    public class BinanceRestClientSpotApi : BinanceRestApi
    {
        internal BinanceRestClientSpotApi(Func<string> address) : base(address) => Trading = new(this);
        public BinanceRestClientSpotApiTrading Trading { get; }
    }

    public class BinanceRestClientSpotApiTrading(BinanceRestApi api)
    {
        /// <summary>The answer has the fields of a futures order that spot shares with it.</summary>
        public Task<WebCallResult<BinanceFuturesOrder>> PlaceOrderAsync(string symbol, OrderSide side,
            SpotOrderType type, decimal quantity, decimal? price = null, TimeInForce? timeInForce = null) =>
            api.SendAsync<BinanceFuturesOrder>(HttpMethod.Post, "/api/v3/order", true, default,
                [("symbol", symbol), ("side", side), ("type", type), ("quantity", quantity),
                 ("price", price), ("timeInForce", timeInForce)]);
    }

    public class BinanceRestClientUsdFuturesApi : BinanceRestApi
    {
        internal BinanceRestClientUsdFuturesApi(Func<string> address) : base(address)
        {
            Trading = new(this);
            ExchangeData = new(this);
            Account = new(this);
        }

        public BinanceRestClientUsdFuturesApiTrading Trading { get; }
        public BinanceRestClientUsdFuturesApiExchangeData ExchangeData { get; }
        public BinanceRestClientUsdFuturesApiAccount Account { get; }
    }

    public class BinanceRestClientUsdFuturesApiTrading(BinanceRestApi api)
    {
        public Task<WebCallResult<BinanceFuturesOrder>> PlaceOrderAsync(string symbol, OrderSide side,
            FuturesOrderType type, decimal? quantity, decimal? price = null, PositionSide? positionSide = null,
            TimeInForce? timeInForce = null, bool? reduceOnly = null, string? newClientOrderId = null,
            CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesOrder>(HttpMethod.Post, "/fapi/v1/order", true, ct,
                [("symbol", symbol), ("side", side), ("type", type), ("quantity", quantity), ("price", price),
                 ("positionSide", positionSide), ("timeInForce", timeInForce), ("reduceOnly", reduceOnly),
                 ("newClientOrderId", newClientOrderId)]);

        public Task<WebCallResult<BinanceFuturesUsdtTrade[]>> GetUserTradesAsync(string symbol,
            DateTime? start = null, DateTime? end = null, int? limit = null, long? orderId = null,
            CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesUsdtTrade[]>(HttpMethod.Get, "/fapi/v1/userTrades", true, ct,
                [("symbol", symbol), ("startTime", start), ("endTime", end), ("limit", limit), ("orderId", orderId)]);

        public Task<WebCallResult<BinanceFuturesOrder>> GetOrderAsync(string symbol, long? orderId = null,
            string? origClientOrderId = null, CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesOrder>(HttpMethod.Get, "/fapi/v1/order", true, ct,
                [("symbol", symbol), ("orderId", orderId), ("origClientOrderId", origClientOrderId)]);
    }

    public class BinanceRestClientUsdFuturesApiExchangeData(BinanceRestApi api)
    {
        public Task<WebCallResult<BinanceFuturesExchangeInfo>> GetExchangeInfoAsync(CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesExchangeInfo>(HttpMethod.Get, "/fapi/v1/exchangeInfo", false, ct, []);

        public Task<WebCallResult<BinanceFuturesBookPrice[]>> GetBookPricesAsync(CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesBookPrice[]>(HttpMethod.Get, "/fapi/v1/ticker/bookTicker", false, ct, []);

        public Task<WebCallResult<BinanceFuturesBookPrice>> GetBookPriceAsync(string symbol, CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesBookPrice>(HttpMethod.Get, "/fapi/v1/ticker/bookTicker", false, ct,
                [("symbol", symbol)]);

        /// <summary>
        /// Each kline gives back only the open time, the four prices and the quote volume.
        /// Binance.Net's kline also holds the base volume, the close time and the trade counts, and
        /// this stub drops them.
        /// </summary>
        public Task<WebCallResult<BinanceKline[]>> GetKlinesAsync(string symbol, KlineInterval interval,
            DateTime? startTime = null, DateTime? endTime = null, int? limit = null, CancellationToken ct = default) =>
            api.SendAsync(HttpMethod.Get, "/fapi/v1/klines", false, ct,
                [("symbol", symbol), ("interval", interval), ("startTime", startTime), ("endTime", endTime), ("limit", limit)],
                // Each kline is an array: open time, open, high, low, close, volume, close time, quote volume, ...
                json => json.Deserialize<decimal[][]>(RestRequest.Json)!.Select(k => new BinanceKline
                {
                    OpenTime = DateTime.UnixEpoch.AddMilliseconds((double)k[0]),
                    OpenPrice = k[1], HighPrice = k[2], LowPrice = k[3], ClosePrice = k[4], QuoteVolume = k[7]
                }).ToArray());

        /// <summary>
        /// Binance.Net's version of this call also accepts a cancellation token. This stub takes
        /// none and sends the call with the default token. The same holds for the account
        /// configuration, balance and leverage calls below.
        /// </summary>
        public Task<WebCallResult<BinanceFuturesMarkPrice>> GetMarkPriceAsync(string symbol) =>
            api.SendAsync<BinanceFuturesMarkPrice>(HttpMethod.Get, "/fapi/v1/premiumIndex", false, default,
                [("symbol", symbol)]);
    }

    public class BinanceRestClientUsdFuturesApiAccount(BinanceRestApi api)
    {
        public Task<WebCallResult<BinanceFuturesIncomeHistory[]>> GetIncomeHistoryAsync(DateTime? startTime = null,
            DateTime? endTime = null, int? page = null, int? limit = null, CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesIncomeHistory[]>(HttpMethod.Get, "/fapi/v1/income", true, ct,
                [("startTime", startTime), ("endTime", endTime), ("page", page), ("limit", limit)]);

        public Task<WebCallResult<BinanceFuturesCommissionRate>> GetUserCommissionRateAsync(string symbol,
            CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesCommissionRate>(HttpMethod.Get, "/fapi/v1/commissionRate", true, ct,
                [("symbol", symbol)]);

        public Task<WebCallResult<BinanceFuturesAccountConfiguration>> GetAccountConfigurationAsync() =>
            api.SendAsync<BinanceFuturesAccountConfiguration>(HttpMethod.Get, "/fapi/v1/accountConfig", true, default, []);

        public Task<WebCallResult<BinanceFuturesPosition[]>> GetPositionInformationAsync(string? symbol = null,
            CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesPosition[]>(HttpMethod.Get, "/fapi/v2/positionRisk", true, ct,
                [("symbol", symbol)]);

        public Task<WebCallResult<BinanceFuturesBalance[]>> GetBalancesAsync() =>
            api.SendAsync<BinanceFuturesBalance[]>(HttpMethod.Get, "/fapi/v3/balance", true, default, []);

        public Task<WebCallResult<BinanceFuturesAccountInfoV3>> GetAccountInfoV3Async(CancellationToken ct = default) =>
            api.SendAsync<BinanceFuturesAccountInfoV3>(HttpMethod.Get, "/fapi/v3/account", true, ct, []);

        /// <summary>Binance answers one object instead of a list when a symbol is given.</summary>
        public Task<WebCallResult<BinanceFuturesSymbolBrackets[]>> GetBracketsAsync(string? symbol = null) =>
            api.SendAsync(HttpMethod.Get, "/fapi/v1/leverageBracket", true, default, [("symbol", symbol)],
                json => json.ValueKind == JsonValueKind.Array
                    ? json.Deserialize<BinanceFuturesSymbolBrackets[]>(RestRequest.Json)!
                    : [json.Deserialize<BinanceFuturesSymbolBrackets>(RestRequest.Json)!]);

        public Task<WebCallResult<BinanceFuturesLeverage>> ChangeInitialLeverageAsync(string symbol, int leverage) =>
            api.SendAsync<BinanceFuturesLeverage>(HttpMethod.Post, "/fapi/v1/leverage", true, default,
                [("symbol", symbol), ("leverage", leverage)]);
    }
}

namespace Binance.Net.Interfaces
{
    public class BinanceKline
    {
        public DateTime OpenTime { get; init; }
        public decimal OpenPrice { get; init; }
        public decimal HighPrice { get; init; }
        public decimal LowPrice { get; init; }
        public decimal ClosePrice { get; init; }
        public decimal QuoteVolume { get; init; }
    }
}

namespace Binance.Net.Objects.Models.Futures.Socket
{
    public class BinanceFuturesStreamBookPrice
    {
        public decimal BestBidPrice { get; init; }
        public decimal BestAskPrice { get; init; }
    }
}

namespace Binance.Net.Objects.Models.Futures
{
    // The properties read the JSON names of Binance's answers, matched without regard to case.
    public class BinanceFuturesOrder
    {
        [JsonPropertyName("orderId")] public long Id { get; init; }
        public string ClientOrderId { get; init; } = "";
        public string Symbol { get; init; } = "";
        public OrderSide Side { get; init; }
        public PositionSide PositionSide { get; init; }
        public FuturesOrderType Type { get; init; }
        [JsonPropertyName("origQty")] public decimal Quantity { get; init; }
        public bool ReduceOnly { get; init; }
        public OrderStatus Status { get; init; }
        [JsonPropertyName("executedQty")] public decimal QuantityFilled { get; init; }
    }

    public class BinanceFuturesUsdtTrade
    {
        [JsonPropertyName("time")] public DateTime Timestamp { get; init; }
        public OrderSide Side { get; init; }
        public PositionSide PositionSide { get; init; }
        public decimal Price { get; init; }
        [JsonPropertyName("qty")] public decimal Quantity { get; init; }
        [JsonPropertyName("commission")] public decimal Fee { get; init; }
        [JsonPropertyName("commissionAsset")] public string FeeAsset { get; init; } = "";
        public decimal RealizedPnl { get; init; }
        public long OrderId { get; init; }
        public long Id { get; init; }
        public string Symbol { get; init; } = "";
    }

    public class BinanceFuturesExchangeInfo
    {
        public BinanceFuturesSymbol[] Symbols { get; init; } = [];
    }

    public class BinanceFuturesSymbol
    {
        [JsonPropertyName("symbol")] public string Name { get; init; } = "";
        public string BaseAsset { get; init; } = "";
        public string QuoteAsset { get; init; } = "";
        public ContractType ContractType { get; init; }
        public SymbolStatus Status { get; init; }
        public BinanceSymbolFilter[] Filters { get; init; } = [];
        public BinanceSymbolFilter? MarketLotSizeFilter => Filter("MARKET_LOT_SIZE");
        public BinanceSymbolFilter? LotSizeFilter => Filter("LOT_SIZE");
        public BinanceSymbolFilter? MinNotionalFilter => Filter("MIN_NOTIONAL");

        private BinanceSymbolFilter? Filter(string type) => Filters.FirstOrDefault(filter => filter.FilterType == type);
    }

    /// <summary>One entry of a symbol's filters; each filter type fills only its own fields.</summary>
    public class BinanceSymbolFilter
    {
        public string FilterType { get; init; } = "";
        public decimal StepSize { get; init; }
        [JsonPropertyName("minQty")] public decimal MinQuantity { get; init; }
        [JsonPropertyName("maxQty")] public decimal MaxQuantity { get; init; }
        [JsonPropertyName("notional")] public decimal MinNotional { get; init; }
    }

    public class BinanceFuturesBookPrice
    {
        public string Symbol { get; init; } = "";
        [JsonPropertyName("bidPrice")] public decimal BestBidPrice { get; init; }
        [JsonPropertyName("askPrice")] public decimal BestAskPrice { get; init; }
        [JsonPropertyName("time")] public DateTime? Timestamp { get; init; }
    }

    public class BinanceFuturesMarkPrice
    {
        public decimal MarkPrice { get; init; }
    }

    public class BinanceFuturesIncomeHistory
    {
        public string? Symbol { get; init; }
    }

    public class BinanceFuturesCommissionRate
    {
        public decimal TakerCommissionRate { get; init; }
    }

    public class BinanceFuturesAccountConfiguration
    {
        public bool DualSidePosition { get; init; }
    }

    public class BinanceFuturesPosition
    {
        public string Symbol { get; init; } = "";
        public PositionSide PositionSide { get; init; }
        [JsonPropertyName("positionAmt")] public decimal Quantity { get; init; }
        public decimal EntryPrice { get; init; }
        [JsonPropertyName("unRealizedProfit")] public decimal UnrealizedPnl { get; init; }
        public DateTime UpdateTime { get; init; }
        public int Leverage { get; init; }
    }

    public class BinanceFuturesBalance
    {
        public string Asset { get; init; } = "";
        public decimal AvailableBalance { get; init; }
    }

    public class BinanceFuturesAccountInfoV3
    {
        public BinanceFuturesAccountAsset[]? Assets { get; init; }
    }

    public class BinanceFuturesAccountAsset
    {
        public string Asset { get; init; } = "";
        public decimal? MarginBalance { get; init; }
    }

    public class BinanceFuturesSymbolBrackets
    {
        public BinanceFuturesBracket[] Brackets { get; init; } = [];
    }

    public class BinanceFuturesBracket
    {
        public int InitialLeverage { get; init; }
    }

    public class BinanceFuturesLeverage
    {
        public int Leverage { get; init; }
    }
}

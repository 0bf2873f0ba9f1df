using System.Diagnostics;
using System.Net;

namespace bianokxnew;

/// <summary>
/// A venue's public REST address that the latency badge probes: a one-candle kline where the
/// venue has one that answers quickly, otherwise a light public endpoint such as its server time.
/// </summary>
internal sealed record ExchangeRestEndpoint(string LatencyProbeUrl, string? KlineUrl = null)
{
    internal bool SupportsKlineProbe => KlineUrl != null;
}

internal static class ExchangeRestEndpoints
{
    private static readonly Dictionary<string, ExchangeRestEndpoint> Endpoints = new()
    {
        ["币安"] = new("https://fapi.binance.com/fapi/v1/time"),
        ["OKX"] = new("https://www.okx.com/api/v5/public/time"),
        ["HTX"] = new("https://api.hbdm.com/api/v1/timestamp"),
        ["Bitget"] = new("https://api.bitget.com/api/v2/public/time"),
        ["Bybit"] = new("https://api.bybit.com/v5/market/time"),
        ["Zoomex"] = new("https://openapi.zoomex.com/cloud/trade/v3/market/time"),
        ["Gate"] = new("https://api.gateio.ws/api/v4/spot/time"),
        ["MEXC"] = new("https://api.mexc.com/api/v1/contract/ping"),
        ["BYDFi"] = new("https://api.bydfi.com/api/v1/contract/ping"),
        ["Aster"] = new("https://fapi.asterdex.com/fapi/v3/time"),
        ["Phemex"] = new("https://api.phemex.com/public/time"),
        ["Deribit"] = new("https://www.deribit.com/api/v2/public/get_time"),
        ["WhiteBIT"] = new("https://whitebit.com/api/v4/public/time"),
        ["Toobit"] = new("https://api.toobit.com/api/v1/time"),
        ["Deepcoin"] = new("https://api.deepcoin.com/deepcoin/market/time"),
        ["XT"] = new("https://fapi.xt.com/future/market/v1/public/time"),
        ["Bitfinex"] = new("https://api-pub.bitfinex.com/v2/platform/status",
            "https://api-pub.bitfinex.com/v2/candles/trade:1m:tBTCF0:USTF0/last"),
        ["dYdX"] = new("https://indexer.dydx.trade/v4/time",
            "https://indexer.dydx.trade/v4/candles/perpetualMarkets/BTC-USD?resolution=1MIN&limit=1"),
    };

    /// <summary>
    /// Venues without an entry are probed at the first public address they read market data from.
    /// </summary>
    internal static ExchangeRestEndpoint Get(string exchange) =>
        Endpoints.GetValueOrDefault(exchange) ?? new(exchange switch
        {
            "Hyperliquid" => "https://api.hyperliquid.xyz/info",
            "Kraken" => "https://futures.kraken.com/derivatives/api/v3/tickers/PF_XBTUSD",
            "Crypto.com" => "https://api.crypto.com/exchange/v1/public/get-tickers?instrument_name=BTCUSD-PERP",
            "Bitunix" => "https://fapi.bitunix.com/api/v1/futures/market/tickers?symbols=BTCUSDT",
            "KuCoin" => "https://api-futures.kucoin.com/api/v1/timestamp",
            "BingX" => "https://open-api.bingx.com/openApi/swap/v2/server/time",
            "BitMart" => "https://api-cloud-v2.bitmart.com/system/time",
            "Bitrue" => BitrueTradingVenue.Address + "/fapi/v1/ping",
            "LBank" => LBankTradingVenue.BaseAddress + "/api/v3/market/time",
            "WEEX" => WeexTradingVenue.BaseAddress + "/capi/v3/market/time",
            "Backpack" => "https://api.backpack.exchange/api/v1/time",
            "Orderly" => "https://api.orderly.org/v1/public/system_info",
            "Paradex" => "https://api.prod.paradex.trade/v1/system/time",
            "Extended" => "https://api.starknet.extended.exchange/api/v1/info/markets?market=BTC-USD",
            "Pacifica" => "https://api.pacifica.fi/api/v1/info",
            "Lighter" => "https://mainnet.zklighter.elliot.ai/api/v1/status",
            "edgeX" => EdgeXMarketData.Api + "/api/v1/public/meta/getServerTime",
            "GRVT" => "https://market-data.grvt.io/full/v1/all_instruments",
            "CoinW" => "https://api.coinw.com/v1/perpumPublic/instruments",
            "OrangeX" => "https://api.orangex.com/api/v1/public/time",
            "CoinUp.io" => "https://futuresopenapi.coinup.tw/fapi/v1/ping",
            "Tapbit" => "https://openapi.tapbit.com/swap/api/usdt/ticker/list",
            RankedMarketVenues.Kcex => "https://api.coingecko.com/api/v3/ping",
            // MetaTrader has no public REST address; its badge connects to the saved broker server.
            "MT4" or "MT5" => "",
            _ => throw new ArgumentException(exchange + " 没有可测延迟的公开接口。")
        });
}

/// <summary>
/// Measures a venue's REST round trip over one kept-alive connection, timing only the wait for the
/// response headers; the body is not read. A request that gets no reply gives -1.
/// </summary>
internal sealed class TimeOnlyProbeSocket : IDisposable
{
    private readonly HttpClient _client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    }) { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The origin, when given, is sent as the request's Origin, for venues whose edge turns away
    /// requests without one.
    /// </summary>
    internal async Task<int> MeasureMillisecondsAsync(Uri address, string? origin, CancellationToken token)
    {
        try
        {
            // A MetaTrader broker server speaks no HTTP: its round trip is the TCP connect.
            if (address.Scheme == "tcp")
            {
                using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                var connecting = Stopwatch.GetTimestamp();
                await socket.ConnectAsync(address.DnsSafeHost, address.Port, token);
                return (int)Stopwatch.GetElapsedTime(connecting).TotalMilliseconds;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            if (origin != null)
                request.Headers.Add("Origin", "https://" + origin);
            var started = Stopwatch.GetTimestamp();
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Any reply, whatever its status, completes the round trip being timed.
            return (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        }
        catch (Exception exception) when (exception is HttpRequestException or System.Net.Sockets.SocketException
            or OperationCanceledException)
        {
            return -1;
        }
    }

    public void Dispose() => _client.Dispose();
}

/*
 * Reads HTX's public order book for one symbol and returns the midpoint of its best bid and ask.
 * Cancellation still throws, while any other failure gives null.
 */
using System.Net.Http;

namespace bianokxnew;

/// <summary>HTX 公开盘口读取，与币安的 ibinance 对应。</summary>
internal static class ihtxorder
{
    internal static HttpClient Http { get; set; } = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// 最优买卖价的中间价。接受 HTX 的 BTC-USDT 或币安式 BTCUSDT 写法；读取失败或盘口无效时为
    /// null。
    /// </summary>
    internal static async Task<decimal?> GetOrderBookSnapshotAsync(string symbol, CancellationToken token)
    {
        // BTCUSDT becomes BTC-USDT, while names holding a dash or not ending in USDT pass
        // unchanged.
        if (!symbol.Contains('-') && symbol.EndsWith("USDT", StringComparison.Ordinal))
            symbol = symbol[..^4] + "-USDT";
        try
        {
            var book = (await HtxTradingVenue.ReadSnapshotBookAsync(Http, symbol, token)).Book;
            return (book.Bid + book.Ask) / 2;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}

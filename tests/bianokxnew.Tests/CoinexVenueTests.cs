/*
 * Checks that CoinexTradingVenue reads pending positions page by page until pagination.has_next is
 * false, maps each row to a display, and signs the request. Rows without an entry price or
 * unrealized profit keep those values null. Side is mapped to long or short, and margin mode to
 * the Chinese isolated and cross labels.
 */
using System.Security.Cryptography;
using System.Text;

namespace bianokxnew.Tests;

public class CoinexVenueTests
{
    [Fact]
    public async Task ReadsSignedPositionsPageByPage()
    {
        var handler = new RecordingHandler(
            ("page=1", """{"code":0,"data":[{"market":"BTCUSDT","side":"long","open_interest":"0.5","avg_entry_price":"60000","unrealized_pnl":"12.5","margin_mode":"isolated"}],"pagination":{"has_next":true}}"""),
            ("page=2", """{"code":0,"data":[{"market":"ETHUSDT","side":"short","open_interest":"2","margin_mode":"cross"}],"pagination":{"has_next":false}}"""));
        var venue = new CoinexTradingVenue(handler.Client(), "key", "secret");

        var positions = await venue.ReadPositionDisplaysAsync(null, CancellationToken.None);

        Assert.Equal(
            [new("BTCUSDT", new VenuePositionDisplay(true, 0.5m, "币", 60000m, 12.5m, "USDT", "逐仓")),
             new VenueContractPosition("ETHUSDT", new VenuePositionDisplay(false, 2m, "币", null, null, "USDT", "全仓"))],
            positions);
        var request = handler.Requests[0].Request;
        Assert.Equal("/v2/futures/pending-position?market_type=FUTURES&page=1&limit=100", request.RequestUri!.PathAndQuery);
        var timestamp = request.Headers.GetValues("X-COINEX-TIMESTAMP").Single();
        // CoinEx signs the method, then the path with query, then the timestamp. The signature is
        // lowercase hex HMAC-SHA256, and a GET adds no body.
        var expected = Convert.ToHexString(HMACSHA256.HashData("secret"u8.ToArray(),
            Encoding.UTF8.GetBytes("GET" + request.RequestUri.PathAndQuery + timestamp))).ToLowerInvariant();
        Assert.Equal(expected, request.Headers.GetValues("X-COINEX-SIGN").Single());
    }
}

/*
 * Checks the GRVT account end to end: a login reply supplies a session cookie and an account id,
 * which the later snapshot and order calls must resend. The posted order must carry an EIP-712
 * signature that recovers to the configured key. The typed data is rebuilt from expected values
 * plus the nonce and expiration actually sent, so any change to the order encoding breaks the
 * recovery.
 */
using System.Text.Json;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

namespace bianokxnew.Tests;

public class GrvtVenueTests
{
    /// <summary>
    /// Hex private key with a 0x prefix; the address check strips the prefix before building the
    /// key.
    /// </summary>
    private const string SigningKey = "0x4c0883a69102937d6231471b5dbb6204fe5129617082792ae468d01a3f362318";
    /// <summary>
    /// Two more than long.MaxValue, so it fits only an unsigned 64-bit id; the create reply echoes
    /// it.
    /// </summary>
    private const string ClientId = "9223372036854775809";

    /// <summary>GRVT's login answers with the session cookie and the account id in headers.</summary>
    private sealed class Login(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Passes the request on, and only for the login path adds a Set-Cookie with an expiry an
        /// hour ahead plus the account id header, both of which the account must keep.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            if (request.RequestUri!.AbsolutePath == "/auth/api_key/login")
            {
                response.Headers.Add("Set-Cookie", $"gravity=s1; Path=/; Domain=grvt.io; Expires={DateTime.UtcNow.AddHours(1):R}");
                response.Headers.Add("X-Grvt-Account-Id", "ACC1");
            }
            return response;
        }
    }

    [Fact]
    public async Task BuysWithSignedIocOrderThroughSession()
    {
        var handler = new RecordingHandler(
            ("/auth/api_key/login", "{}"),
            ("/full/v1/instrument", """{"result":{"instrument":"BTC_USDT_Perp","instrument_hash":"0x030501","base":"BTC","quote":"USDT","kind":"PERPETUAL","base_decimals":9,"tick_size":"0.1","min_size":"0.001","max_position_size":"100","min_notional":"10"}}"""),
            ("/full/v1/mini", """{"result":{"instrument":"BTC_USDT_Perp","best_bid_price":"60000","best_ask_price":"60000.5"}}"""),
            ("/full/v1/positions", """{"result":[]}"""),
            ("/full/v1/create_order", """{"result":{"order_id":"0xabc","metadata":{"client_order_id":"9223372036854775809"}}}"""));
        var account = new GrvtAccount("api", "42", new HttpClient(new Login(handler)), SigningKey);

        var snapshot = await account.ReadTradingSnapshotAsync("BTC_USDT_Perp", CancellationToken.None);
        var receipt = await account.SubmitMarketAsync("BTC_USDT_Perp", ClientId, true, false, 0.01m, 60000.5m, CancellationToken.None);

        Assert.True(snapshot.OpeningAllowed);
        Assert.Equal("0xabc", receipt.OrderId);
        // The last request is the order create; it must send back only the cookie's name and
        // value, plus the account id.
        var (request, body) = handler.Requests.Last();
        Assert.Equal("gravity=s1", request.Headers.GetValues("Cookie").Single());
        Assert.Equal("ACC1", request.Headers.GetValues("X-Grvt-Account-Id").Single());
        var order = JsonDocument.Parse(body).RootElement.GetProperty("order");
        // 60000.5 × 1.005 = 60300.5025, which the tick floor cuts to 60300.5.
        var leg = order.GetProperty("legs")[0];
        // 0.5% above the reference, rounded down to the 0.1 tick.
        Assert.Equal(("0.01", "60300.5"), (leg.GetProperty("size").GetString(), leg.GetProperty("limit_price").GetString()));
        var signature = order.GetProperty("signature");
        // subAccountID is the 42 given to the account, assetID is instrument_hash 0x030501 in
        // decimal, contractSize is 0.01 × 10^9 for base_decimals 9, and limitPrice is 60300.5 ×
        // 10^9; nonce and expiration come from the request, because they change on each call.
        var typed = $$$"""
            {"types":{"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},{"name":"chainId","type":"uint256"}],
              "Order":[{"name":"subAccountID","type":"uint64"},{"name":"isMarket","type":"bool"},{"name":"timeInForce","type":"uint8"},
                {"name":"postOnly","type":"bool"},{"name":"reduceOnly","type":"bool"},{"name":"legs","type":"OrderLeg[]"},
                {"name":"nonce","type":"uint32"},{"name":"expiration","type":"int64"}],
              "OrderLeg":[{"name":"assetID","type":"uint256"},{"name":"contractSize","type":"uint64"},
                {"name":"limitPrice","type":"uint64"},{"name":"isBuyingContract","type":"bool"}]},
             "primaryType":"Order","domain":{"name":"GRVT Exchange","version":"0","chainId":325},
             "message":{"subAccountID":42,"isMarket":false,"timeInForce":3,"postOnly":false,"reduceOnly":false,
              "legs":[{"assetID":"197889","contractSize":10000000,"limitPrice":60300500000000,"isBuyingContract":true}],
              "nonce":{{{signature.GetProperty("nonce")}}},"expiration":{{{signature.GetProperty("expiration").GetString()}}}}}
            """;
        // The signature is rebuilt as r, then s without its 0x, then v as two hex digits.
        var recovered = new Eip712TypedDataSigner().RecoverFromSignatureV4(typed,
            signature.GetProperty("r").GetString() + signature.GetProperty("s").GetString()![2..] +
            signature.GetProperty("v").GetInt32().ToString("x2"));
        // Compared ignoring case, so addresses that differ only in letter case still match.
        Assert.Equal(new EthECKey(SigningKey[2..]).GetPublicAddress(), recovered, StringComparer.OrdinalIgnoreCase);
    }
}

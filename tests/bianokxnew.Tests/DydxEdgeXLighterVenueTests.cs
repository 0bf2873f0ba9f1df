/*
 * Tests the order paths of the dYdX, edgeX and Lighter venues, plus two signers. The dYdX and
 * edgeX tests run against RecordingHandler replies: each reads a snapshot, submits a market order,
 * and rebuilds the expected signed payload independently. For dYdX that payload is a protobuf
 * transaction and for edgeX it is EIP-712 typed data; the test compares it with what the venue
 * sent, then reads the order's fills. Separate tests verify the dYdX secp256k1 signature with
 * BouncyCastle and a Stark signature on a curve built from given parameters. Lighter must refuse
 * to trade without its packaged signer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;

namespace bianokxnew.Tests;

public class DydxEdgeXLighterVenueTests
{
    /// <summary>
    /// A fixed private key keeps the owner address, order id and expected signature the same on
    /// every run.
    /// </summary>
    private const string DydxKey = "4c0883a69102937d6231471b5dbb6204fe5129617082792ae468d01a3f362318";

    [Fact]
    public async Task DydxMarketOrderBroadcastsTheSignedIocOrderAndReadsItsFills()
    {
        // The order id is built from the owner and the same numbers the submit uses, 0, 0 and
        // client id 12345. The fill reply must carry this id.
        var owner = new DydxOrderWire(DydxKey).Address;
        var orderId = DydxOrderWire.OrderId(owner, 0, 0, 12345);
        // Field writes one protobuf entry as a tag byte, a single length byte, then the data. The
        // single length byte means it only suits payloads shorter than 128 bytes.
        static byte[] Field(int tag, byte[] data) => [(byte)tag, (byte)data.Length, .. data];
        // QueryAccountResponse { Any { BaseAccount { address, account_number 7, sequence 3 } } }
        var account = Field(0x0a, [.. Field(0x0a, Encoding.ASCII.GetBytes("/cosmos.auth.v1beta1.BaseAccount")),
            .. Field(0x12, [.. Field(0x0a, Encoding.ASCII.GetBytes(owner)), 0x18, 7, 0x20, 3])]);
        // Query wraps bytes as the Base64 value of a node query reply, which is the form used by
        // the fee-tier and account routes.
        static string Query(byte[] value) =>
            $$"""{"result":{"response":{"code":0,"value":"{{Convert.ToBase64String(value)}}","height":"1001"} } }""";
        var now = DateTime.UtcNow.ToString("O");
        // The /status route gives network dydx-mainnet-1 and height 1002, and the bare "/" route
        // answers the broadcast_tx_sync call.
        var handler = new RecordingHandler(
            ("/v4/addresses/", $$"""{"subaccount":{"address":"{{owner}}","subaccountNumber":0,"latestProcessedBlockHeight":"1000","equity":"100","marginEnabled":true,"openPerpetualPositions":{} } }"""),
            ("/v4/perpetualMarkets", """{"markets":{"BTC-USD":{"ticker":"BTC-USD","status":"ACTIVE","marketType":"CROSS","clobPairId":"0","atomicResolution":-10,"quantumConversionExponent":-9,"tickSize":"0.1","stepSize":"0.0001","subticksPerTick":"10000","stepBaseQuantums":"1000000"}}}"""),
            // UserFeeTier with a 500 ppm taker fee (field 6, sint32).
            ("feetiers", Query([0x12, 3, 0x30, 0xe8, 0x07])),
            ("auth.v1beta1", Query(account)),
            ("/v4/orderbooks/", """{"bids":[{"price":"99.9","size":"1"}],"asks":[{"price":"100","size":"2"}]}"""),
            ("/v4/fills", $$"""{"fills":[{"id":"f1","orderId":"{{orderId}}","market":"BTC-USD","marketType":"PERPETUAL","side":"BUY","subaccountNumber":0,"size":"0.01","price":"100.2","fee":"0.0005","createdAt":"{{now}}"}]}"""),
            ("/status", $$"""{"result":{"node_info":{"network":"dydx-mainnet-1"},"sync_info":{"latest_block_height":"1002","latest_block_time":"{{now}}","catching_up":false} } }"""),
            ("/", """{"jsonrpc":"2.0","id":1,"result":{"code":0,"log":"","hash":"AB"}}"""));
        // transport takes an HttpClient, so the recording handler is reached through Dated, which
        // adds the server time.
        var venue = new DydxTradingVenue(owner, DydxKey, "0", transport: new HttpClient(new Dated(handler)));

        var snapshot = await venue.ReadTradingSnapshotAsync("BTC-USD", default);
        var receipt = await venue.SubmitMarketAsync("BTC-USD", "12345", true, false, 0.01m, 100m, default);

        // A 500 ppm taker fee is 500 / 1,000,000 = 0.0005.
        Assert.Equal(0.0005m, snapshot.TakerFee);
        // The broadcast is the last request, so its JSON-RPC body holds the signed transaction.
        var broadcast = JsonDocument.Parse(handler.Requests[^1].Body).RootElement;
        Assert.Equal("broadcast_tx_sync", broadcast.GetProperty("method").GetString());
        // 0.01 BTC is 10^8 quantums; a buy at 100 is limited at 100.5, 10,050,000 subticks; the
        // order lives until 16 blocks after the node's height 1002.
        var expected = new DydxOrderWire(DydxKey).SignOrder("dydx-mainnet-1", 0, 0, 12345, 1018, true, false, 100_000_000, 10_050_000, 7, 3);
        Assert.Equal(Convert.ToBase64String(expected), broadcast.GetProperty("params").GetProperty("tx").GetString());
        Assert.Equal(orderId, receipt.OrderId);
        var fill = Assert.Single(await receipt.ReadFills(default));
        // The fill's fee is reported negated, so 0.0005 paid becomes -0.0005.
        Assert.Equal((100.2m, 0.01m, -0.0005m), (fill.Price, fill.Quantity, fill.Fee));
    }

    [Fact]
    public void DydxSignatureIsLowSAndVerifiesOverTheSignDocument()
    {
        var curve = ECNamedCurveTable.GetByName("secp256k1");
        var publicKey = curve.G.Multiply(new BigInteger(DydxKey, 16));
        var verifier = new ECDsaSigner();
        verifier.Init(false, new ECPublicKeyParameters(publicKey, new ECDomainParameters(curve)));
        // Eight client ids make a high-S raw signature all but certain to come up.
        for (uint client = 1; client <= 8; client++)
        {
            var tx = new DydxOrderWire(DydxKey).SignOrder("dydx-mainnet-1", 0, 1, client, 1018, false, true, 1_000_000, 5_000_000, 7, 3);
            // The transaction is split into its top-level length-delimited fields, in the Cosmos
            // TxRaw layout: 1 is body bytes, 2 is auth info bytes, 3 is the signature.
            var parts = new Dictionary<int, byte[]>();
            var input = new CodedInputStream(tx);
            while (input.ReadTag() is var tag and not 0)
                parts[WireFormat.GetTagFieldNumber(tag)] = input.ReadBytes().ToByteArray();
            // The Cosmos SignDoc is rebuilt by hand from body bytes, auth info bytes, chain id and
            // account number 7. The signature covers the SHA-256 of this document.
            using var document = new MemoryStream();
            var writer = new CodedOutputStream(document);
            writer.WriteTag(1, WireFormat.WireType.LengthDelimited); writer.WriteBytes(ByteString.CopyFrom(parts[1]));
            writer.WriteTag(2, WireFormat.WireType.LengthDelimited); writer.WriteBytes(ByteString.CopyFrom(parts[2]));
            writer.WriteTag(3, WireFormat.WireType.LengthDelimited); writer.WriteString("dydx-mainnet-1");
            writer.WriteTag(4, WireFormat.WireType.Varint); writer.WriteUInt64(7);
            writer.Flush();
            // The 64-byte signature is r followed by s, each 32 bytes read as an unsigned number.
            BigInteger r = new(1, parts[3][..32]), s = new(1, parts[3][32..]);
            Assert.True(verifier.VerifySignature(SHA256.HashData(document.ToArray()), r, s));
            // Low-S form: s must be no more than half the curve order.
            Assert.True(s.CompareTo(curve.N.ShiftRight(1)) <= 0);
            // The compressed public key must appear inside the auth info bytes.
            Assert.Contains(Convert.ToHexString(publicKey.GetEncoded(true)), Convert.ToHexString(parts[2]));
        }
    }

    [Fact]
    public async Task EdgeXLimitIocOrderIsSignedForTheTradingKeyAndReadsItsFills()
    {
        // A fresh key is made on each run, so the test recovers the signer from the signature
        // instead of comparing fixed bytes.
        var signer = EthECKey.GenerateKey();
        // The getOrderById reply echoes the client id, and now fills both responseTime and the
        // fill's matchTime.
        string clientId = Guid.NewGuid().ToString("N"), now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string Ok(string data) => $$"""{"code":"SUCCESS","responseTime":"{{now}}","data":{{data}}}""";
        var handler = new RecordingHandler(
            ("getMetaData", Ok("""{"global":{"collateralCoinId":"1000","nativeChainId":"1","contractAddress":"0x0000000000000000000000000000000000000001"},"coinList":[{"coinId":"1000","coinName":"USDC","resolution":"1000000"},{"coinId":"1001","coinName":"BTC"}],"contractList":[{"contractId":"10000001","contractName":"BTCUSDC","baseCoinId":"1001","quoteCoinId":"1000","enableTrade":true,"enableOpenPosition":true,"isFx":false,"isStock":false,"stepSize":"0.001","minOrderSize":"0.001","maxOrderSize":"100","tickSize":"0.1","defaultTakerFeeRate":"0.00038","defaultMakerFeeRate":"0.00015","maxMarketPositionSize":"50","maxPositionSize":"60","resolution":"1000000"}]}""")),
            ("getAccountAsset", Ok("""{"account":{"id":"123","status":"NORMAL","isLiquidating":false},"collateralAssetModelList":[{"coinId":"1000","accountId":"123","availableAmount":"500"}],"positionList":[]}""")),
            ("getDepth", Ok("""[{"contractId":"10000001","contractName":"BTCUSDC","depthType":"SNAPSHOT","bids":[{"price":"99.9"}],"asks":[{"price":"100"}]}]""")),
            ("getMarketStatus", Ok("""{"contractId":"10000001","status":true}""")),
            ("createOrder", Ok("""{"orderId":"555"}""")),
            ("getOrderById", Ok($$"""[{"id":"555","clientOrderId":"{{clientId}}","accountId":"123","coinId":"1000","contractId":"10000001","side":"BUY","type":"LIMIT","timeInForce":"IMMEDIATE_OR_CANCEL","reduceOnly":false,"size":"0.01","price":"100.5"}]""")),
            ("getHistoryOrderFillTransactionPage", Ok($$"""{"dataList":[{"id":"777","orderId":"555","accountId":"123","coinId":"1000","contractId":"10000001","orderSide":"BUY","fillSize":"0.01","fillPrice":"100.1","fillFee":"0.0004","matchTime":"{{now}}"}],"nextPageOffsetData":""}""")));
        // Account id 123 matches the accountId in every canned reply.
        var venue = new EdgeXTradingVenue("api-key", "api-secret", "pass", "123", signer.GetPrivateKey(), handler.Client());

        await venue.ReadTradingSnapshotAsync("BTCUSDC", default);
        var receipt = await venue.SubmitMarketAsync("BTCUSDC", clientId, true, false, 0.01m, 100m, default);

        // Private reads are signed with HMAC-SHA256 keyed by the Base64 text of the secret.
        var read = handler.Requests.Single(entry => entry.Request.RequestUri!.AbsolutePath.EndsWith("getAccountAsset")).Request;
        var stamp = read.Headers.GetValues("X-edgeX-Timestamp").Single();
        // The signed text is the timestamp, then GET, then the path, then the query without its
        // question mark.
        var mac = HMACSHA256.HashData(Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes("api-secret"))),
            Encoding.UTF8.GetBytes(stamp + "GET/api/v2/private/account/getAccountAsset" + "accountId=123"));
        Assert.Equal(Convert.ToHexString(mac).ToLowerInvariant(), read.Headers.GetValues("X-edgeX-Signature").Single());
        var order = JsonDocument.Parse(handler.Requests.Single(entry => entry.Request.RequestUri!.AbsolutePath.EndsWith("createOrder")).Body).RootElement;
        string Text(string name) => order.GetProperty(name).GetString()!;
        // A market buy at 100 is sent as a LIMIT order at 100.5, which is 100 × 1.005.
        Assert.Equal(("100.5", "0.01", "BUY", "LIMIT"), (Text("price"), Text("size"), Text("side"), Text("type")));
        // 0.01 BTC at 100.5 with both resolutions 10^6: 10,000 synthetic and 1,005,000 collateral
        // units; the 0.038% fee on 1.005 USDC is capped at a whole 1 USDC.
        var typed = $$$"""
            {"types":{"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},{"name":"chainId","type":"uint256"},{"name":"verifyingContract","type":"address"}],
              "OrderBase":[{"name":"nonce","type":"uint256"},{"name":"signer","type":"address"},{"name":"accountId","type":"uint64"},{"name":"expirationTimestamp","type":"uint256"}],
              "LimitOrderParams":[{"name":"base","type":"OrderBase"},{"name":"amountSynthetic","type":"int256"},{"name":"amountCollateral","type":"int256"},{"name":"amountFee","type":"uint256"},{"name":"assetIdSynthetic","type":"uint64"},{"name":"assetIdCollateral","type":"uint64"},{"name":"isBuyingSynthetic","type":"bool"},{"name":"parentOrderHash","type":"bytes32"},{"name":"subOrderIndex","type":"uint256"}]},
             "primaryType":"LimitOrderParams","domain":{"name":"EdgeX","version":"1","chainId":1,"verifyingContract":"0x0000000000000000000000000000000000000001"},
             "message":{"base":{"nonce":{{{Text("nonce")}}},"signer":"{{{signer.GetPublicAddress()}}}","accountId":123,"expirationTimestamp":{{{long.Parse(Text("expireTime")) / 1000}}}},
              "amountSynthetic":"10000","amountCollateral":"1005000","amountFee":"1000000","assetIdSynthetic":10000001,"assetIdCollateral":1000,
              "isBuyingSynthetic":true,"parentOrderHash":"0x{{{new string('0', 64)}}}","subOrderIndex":0}}
            """;
        Assert.Equal(signer.GetPublicAddress(), new Eip712TypedDataSigner().RecoverFromSignatureV4(typed, "0x" + Text("sig")), ignoreCase: true);
        Assert.Equal("555", receipt.OrderId);
        var fill = Assert.Single(await receipt.ReadFills(default));
        // The 0.0004 fill fee is returned negated.
        Assert.Equal((100.1m, 0.01m, -0.0004m), (fill.Price, fill.Quantity, fill.Fee));
    }

    [Fact]
    public async Task LighterTradingNeedsTheWindowsSignerAndSendsNoOrderWithout()
    {
        var venue = new LighterTradingVenue(new string('1', 80), 3, 7, transport: new RecordingHandler().Client());

        var refused = await Assert.ThrowsAsync<PlatformNotSupportedException>(() => venue.ReadTradingSnapshotAsync("BTC", default));

        // IsPackaged is false in the test run, and that is the case both refusals depend on.
        Assert.False(LighterOrderSigner.IsPackaged);
        Assert.Equal("Lighter 交易需要 Windows x64 客户端。", refused.Message);
        // Submitting also throws, so no order goes out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => venue.SubmitMarketAsync("BTC", "5", true, false, 1m, 100m, default));
    }

    [Fact]
    public void StarkSignatureVerifiesOnTheStarkCurve()
    {
        // The secret and hash are fixed inputs, and the public key expected below is derived from
        // the secret.
        var secret = new BigInteger("3c166cc813e9beb3005f8b4d4edcc164f8ce0882074c1fcc39e19d12749fd8c", 16);
        var hash = new BigInteger("397e76d1667c4454bfb83514e120583af836f8e32a516765497823eabe16a3f", 16);
        var key = new StarkOrderKey(secret);
        // The verifier uses this point as the generator together with StarkOrderKey.Curve and
        // StarkOrderKey.Order. The public key is the secret multiplied by this point.
        var generator = StarkOrderKey.Curve.CreatePoint(
            new BigInteger("1ef15c18599971b7beced415a40f0c7deacfd9b0d1819e03d723d8bc943cfca", 16),
            new BigInteger("5668060aa49730b7be4801df46ec62de53ecd11abe43a32873000c36e8dc1f", 16));
        var publicKey = generator.Multiply(secret).Normalize();
        var verifier = new ECDsaSigner();
        verifier.Init(false, new ECPublicKeyParameters(publicKey, new ECDomainParameters(StarkOrderKey.Curve, generator, StarkOrderKey.Order)));

        var (r, s) = key.Sign(hash);

        Assert.Equal(new BigInteger("77a3b314db07c45076d11f62b6f9e748a39790441823307743cf00d6597ea43", 16), key.PublicKey);
        // The 251-bit hash goes in left-aligned to the 252-bit order, as the verifier truncates it.
        Assert.True(verifier.VerifySignature(BigIntegers.AsUnsignedByteArray(32, hash.ShiftLeft(4)), r, s));
    }

    /// <summary>
    /// Stamps each reply with a Date header, which dYdX reads as the server time.
    /// </summary>
    private sealed class Dated(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// The Date header is set after the inner handler replies, so every canned response carries
        /// the current time.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            response.Headers.Date = DateTimeOffset.UtcNow;
            return response;
        }
    }
}

/*
 * Builds the signed payloads for edgeX private requests: an HMAC over each HTTP request and an
 * EIP-712 signed order body. Canonical flattens a JSON body into the text that SignRequest hashes
 * together with the timestamp, method and path. BuildLimitOrder checks its inputs and turns size,
 * price and fee into integer amounts at the contract and quote resolutions. It then signs the
 * LimitOrderParams typed data with the trading key and returns the JSON body, which carries both
 * the readable values and the signature.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

namespace bianokxnew;

static class EdgeXOrderSignature {
    internal const string SubmitPath = "/api/v2/private/order/createOrder";
    /// <summary>
    /// Added to the order's millisecond deadline to get l2ExpireTime; 691,200,000 ms is 691,200
    /// seconds, which is eight days, and the checked addition throws on overflow.
    /// </summary>
    private const long SettlementGraceMilliseconds = 691_200_000;
    private const string Types = """
        {"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},
            {"name":"chainId","type":"uint256"},{"name":"verifyingContract","type":"address"}],
          "OrderBase":[{"name":"nonce","type":"uint256"},{"name":"signer","type":"address"},
            {"name":"accountId","type":"uint64"},{"name":"expirationTimestamp","type":"uint256"}],
          "LimitOrderParams":[{"name":"base","type":"OrderBase"},{"name":"amountSynthetic","type":"int256"},
            {"name":"amountCollateral","type":"int256"},{"name":"amountFee","type":"uint256"},
            {"name":"assetIdSynthetic","type":"uint64"},{"name":"assetIdCollateral","type":"uint64"},
            {"name":"isBuyingSynthetic","type":"bool"},{"name":"parentOrderHash","type":"bytes32"},
            {"name":"subOrderIndex","type":"uint256"}]}
        """;
    /// <summary>
    /// The type table is parsed once and embedded as the types member of every typed-data document.
    /// </summary>
    private static readonly JsonElement Schema = JsonSerializer.Deserialize<JsonElement>(Types);
    private static readonly string ZeroHash = "0x" + new string('0', 64);

    // /api/v2/private/... 请求使用账户 API Secret 的 Base64 ASCII 字节（不是原始 Secret 字节）。
    internal static string SignRequest(string secret, long timestamp, string method, string path, string canonical) {
        // Example: timestamp 5, method POST, path /p and canonical a=1 hash the text 5POST/pa=1.
        // The derived key buffer is wiped after hashing.
        var key = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)));
        var message = Encoding.UTF8.GetBytes(timestamp.ToString(CultureInfo.InvariantCulture) + method + path + canonical);
        try { return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(key, message)).ToLowerInvariant(); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }

    // 签名规范为 `key=value` 用 `&` 连接；对象键使用 UTF-8 / ASCII 排序。
    internal static string Canonical(JsonElement data) => data.ValueKind switch {
        JsonValueKind.Object => string.Join('&', data.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal)
            .Select(property => property.Name + "=" + Canonical(property.Value))),
        JsonValueKind.Array => string.Join('&', data.EnumerateArray().Select(Canonical)),
        JsonValueKind.Null => "",
        JsonValueKind.String => data.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => data.GetRawText(),
        _ => throw new ArgumentException("edgeX 签名参数无效。")
    };

    internal static JsonElement BuildLimitOrder(EthECKey tradingKey, ulong accountId, ulong contractId, ulong quoteId, ulong chainId, string verifyingContract,
        decimal size, decimal price, decimal contractResolution, decimal quoteResolution, decimal maximumFeeRate,
        string clientId, bool isBuy, bool reduceOnly, DateTimeOffset expiry, bool marketOrder = false) {
        // Zero ids, a non-positive size or price, a fee rate outside [0,1), a clientId that is not
        // 32 hex digits, or a malformed contract address are all rejected before any signing.
        if (accountId == 0 || contractId == 0 || quoteId == 0 || chainId == 0 || size <= 0 || price <= 0 ||
            contractResolution <= 0 || quoteResolution <= 0 || maximumFeeRate is < 0 or >= 1 ||
            !Guid.TryParseExact(clientId, "N", out _) || !IsAddress(verifyingContract))
            throw new ArgumentException("edgeX 限价委托参数无效。");
        // Example: price 2.5, size 4, contractResolution 10, quoteResolution 1000000 and rate
        // 0.001 give notional 10, fee ceil(0.01)=1 quote unit, synthetic amount 40 and collateral
        // 10000000. A size of 0.05 would give 0.5 synthetic units and throw.
        var notional = price * size;
        var fee = Math.Ceiling(notional * maximumFeeRate);
        var syntheticAmount = size * contractResolution;
        var collateralAmount = notional * quoteResolution;
        if (syntheticAmount != decimal.Truncate(syntheticAmount) || collateralAmount < 1)
            throw new ArgumentException("edgeX 委托精度与合约要求不符。");
        var deadline = expiry.ToUnixTimeMilliseconds();
        // The nonce is the first four bytes of the SHA-256 of clientId read big-endian, so one
        // clientId always signs the same nonce.
        var clientOrderId = BinaryPrimitives.ReadUInt32BigEndian(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(clientId)));
        // The signed expiration is the deadline divided by 1000 in whole seconds, while expireTime
        // in the body stays in milliseconds. Collateral is truncated to an integer, and the fee is
        // rounded up to whole quote units before scaling, so the example signs amountFee 1000000.
        // parentOrderHash is 32 zero bytes and subOrderIndex is 0.
        var typed = JsonSerializer.Serialize(new {
            types = Schema,
            primaryType = "LimitOrderParams",
            domain = new { name = "EdgeX", version = "1", chainId, verifyingContract },
            message = new {
                @base = new { nonce = clientOrderId, signer = tradingKey.GetPublicAddress(), accountId,
                    expirationTimestamp = deadline / 1000 },
                amountSynthetic = QuantityRule.Format(syntheticAmount),
                amountCollateral = QuantityRule.Format(decimal.Truncate(collateralAmount)),
                amountFee = QuantityRule.Format(decimal.Truncate(fee * quoteResolution)),
                assetIdSynthetic = contractId, assetIdCollateral = quoteId, isBuyingSynthetic = isBuy,
                parentOrderHash = ZeroHash, subOrderIndex = 0
            }
        });
        var rawSignature = new Eip712TypedDataSigner().SignTypedDataV4(typed, tradingKey);
        // The body's sig field carries the hex without the 0x prefix.
        if (rawSignature.StartsWith("0x", StringComparison.Ordinal)) rawSignature = rawSignature[2..];
        // ImmediateOrCancel 是官方“未成/未完成部分立即取消”的限价委托，并非默认 GoodTillTime。
        // 市价委托把价格填 0 并复用上述限价签名结构。
        return JsonSerializer.SerializeToElement(new {
            accountId = accountId.ToString(CultureInfo.InvariantCulture),
            contractId = contractId.ToString(CultureInfo.InvariantCulture),
            price = marketOrder ? "0" : QuantityRule.Format(price), size = QuantityRule.Format(size),
            type = marketOrder ? "MARKET" : "LIMIT", side = isBuy ? "BUY" : "SELL",
            timeInForce = "IMMEDIATE_OR_CANCEL", clientOrderId = clientId,
            expireTime = deadline.ToString(CultureInfo.InvariantCulture),
            nonce = clientOrderId.ToString(CultureInfo.InvariantCulture), sig = rawSignature,
            // L2 过期时间为撮合截止时间加结算宽限。
            l2ExpireTime = checked(deadline + SettlementGraceMilliseconds).ToString(CultureInfo.InvariantCulture),
            l2Value = QuantityRule.Format(notional),
            l2Size = QuantityRule.Format(size), l2LimitFee = QuantityRule.Format(fee),
            reduceOnly, triggerPrice = "", l2Price = "", l2TriggerPrice = "", isPositionTpsl = false, takeProfitPrice = "",
            isSetOpenTp = false,
            openTpParams = (object?)null, isSetOpenSl = false, openSlParams = (object?)null,
            conditionType = "", conditionPrice = ""
        });
    }

    /// <summary>
    /// Accepts 0x or 0X followed by exactly 40 hex digits; mixed case passes, since no checksum is
    /// tested.
    /// </summary>
    private static bool IsAddress(string value) =>
        value.Length == 42 && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
        value.AsSpan(2).IndexOfAnyExcept("0123456789abcdefABCDEF") == -1;
}

/*
 * Builds a signed GRVT immediate-or-cancel limit order request and holds process-wide settings.
 * BuildIoc checks its inputs and converts size and price to exact unsigned integers. It then signs
 * an EIP-712 Order message over a fixed type schema with Nethereum and splits the signature into
 * r, s and v for the request body. The signed message and the returned JSON describe the same
 * order: the signed one uses integer-scaled amounts and a numeric asset ID, while the request uses
 * formatted decimals and the instrument name. gvar is a set of mutable static fields holding
 * credentials, timing and OKX ratios, plus an exchange enum.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;

namespace bianokxnew
{
    static class GrvtOrderSignature
    {
        private const int ChainId = 325;

        private const string Types = """
        {"EIP712Domain":[{"name":"name","type":"string"},{"name":"version","type":"string"},
            {"name":"chainId","type":"uint256"}],
          "Order":[{"name":"subAccountID","type":"uint64"},{"name":"isMarket","type":"bool"},
            {"name":"timeInForce","type":"uint8"},{"name":"postOnly","type":"bool"},
            {"name":"reduceOnly","type":"bool"},{"name":"legs","type":"OrderLeg[]"},
            {"name":"nonce","type":"uint32"},{"name":"expiration","type":"int64"}],
          "OrderLeg":[{"name":"assetID","type":"uint256"},{"name":"contractSize","type":"uint64"},
            {"name":"limitPrice","type":"uint64"},{"name":"isBuyingContract","type":"bool"}]}
        """;
        /// <summary>
        /// Parsed once when the type loads and embedded as the types member of every typed-data
        /// document, so the schema text must stay valid JSON.
        /// </summary>
        private static readonly JsonElement Schema = JsonSerializer.Deserialize<JsonElement>(Types);

        internal static JsonElement BuildIoc(EthECKey key, ulong subaccount, string instrument,
            string instrumentHash, decimal sizeScale, decimal size, decimal price,
            bool isBuy, bool reduceOnly, ulong clientId, uint nonce, long expiration)
        {
            // Rejects a zero sub-account, an invalid instrument, client IDs below 2^63 (the top
            // bit must be set), a non-positive expiration, and hashes that are not "0x" plus 1 to
            // 64 hex digits. The added "0" stops BigInteger from reading a high first digit as
            // negative, so "0xff" parses "0ff" as 255 rather than -1.
            if (subaccount == 0 || !GrvtAccount.IsSymbol(instrument) || clientId < 1UL << 63 || expiration <= 0
                || instrumentHash.Length is < 3 or > 66 || !instrumentHash.StartsWith("0x", StringComparison.Ordinal)
                || !BigInteger.TryParse("0" + instrumentHash[2..], NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out BigInteger asset) || asset <= 0)
                throw new ArgumentException("GRVT 签名参数无效。");

            // Example: price 12.5 × 1,000,000,000 = 12,500,000,000. A price with more than nine
            // decimals leaves a fraction, and ExactUnsigned throws. Size is scaled by the caller's
            // sizeScale and checked the same way.
            ulong size_amount = ExactUnsigned(size * sizeScale), price_amount = ExactUnsigned(price * 1_000_000_000m);
            string typed = JsonSerializer.Serialize(new
            {
                types = Schema,
                primaryType = "Order",
                domain = new { name = "GRVT Exchange", version = "0", chainId = ChainId },
                message = new
                {
                    subAccountID = subaccount, isMarket = false, timeInForce = 3, postOnly = false,
                    reduceOnly, legs = new[] { new
                    {
                        // The asset ID is written as a decimal string of the parsed BigInteger,
                        // which can hold up to 256 bits.
                        assetID = asset.ToString(CultureInfo.InvariantCulture), contractSize = size_amount,
                        limitPrice = price_amount, isBuyingContract = isBuy
                    } }, nonce, expiration
                }
            });
            string signature = new Eip712TypedDataSigner().SignTypedDataV4(typed, key);
            // Once the prefix is stripped, a valid signature is 130 hex characters: r in the first
            // 64, s in the next 64 and the recovery byte in the last two.
            if (signature.StartsWith("0x", StringComparison.Ordinal)) signature = signature[2..];
            // Accepts recovery 0, 1, 27 or 28. The output adds 27 to the first two, so 0 becomes
            // 27 and 1 becomes 28.
            if (signature.Length != 130 || !byte.TryParse(signature.AsSpan(128), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out byte recovery) || recovery is not (0 or 1 or 27 or 28))
                throw new InvalidOperationException("GRVT 订单签名格式无效。");

            // The returned element sends sub-account, expiration, chain id and client order id as
            // strings, and nonce as a number.
            return JsonSerializer.SerializeToElement(new
            {
                order = new
                {
                    sub_account_id = subaccount.ToString(CultureInfo.InvariantCulture), is_market = false,
                    time_in_force = "IMMEDIATE_OR_CANCEL", post_only = false, reduce_only = reduceOnly,
                    legs = new[]
                    {
                        new
                        {
                            // The request carries the unscaled size and price as formatted text,
                            // unlike the integer amounts signed above.
                            instrument, size = QuantityRule.Format(size), limit_price = QuantityRule.Format(price),
                            is_buying_asset = isBuy
                        }
                    },
                    signature = new
                    {
                        signer = key.GetPublicAddress().ToLowerInvariant(), r = "0x" + signature[..64],
                        s = "0x" + signature.Substring(64, 64), v = recovery < 27 ? recovery + 27 : recovery,
                        expiration = expiration.ToString(CultureInfo.InvariantCulture),
                        nonce, chain_id = ChainId.ToString(CultureInfo.InvariantCulture)
                    },
                    metadata = new { client_order_id = clientId.ToString(CultureInfo.InvariantCulture) }
                }
            });
        }

        /// <summary>
        /// Requires a positive whole number no larger than ulong.MaxValue, so 0 or 0.5 throws and
        /// 10,000,000 passes. Once these checks pass, the cast cannot lose data.
        /// </summary>
        private static ulong ExactUnsigned(decimal amount)
        {
            if (amount <= 0 || amount > ulong.MaxValue || amount != decimal.Truncate(amount))
                throw new ArgumentException("GRVT 委托数量或价格精度无效。");
            return (ulong)amount;
        }
    }

    /// <summary>
    /// Holds shared configuration as mutable static fields; since every member is static, the
    /// instance constructor adds nothing.
    /// </summary>
    class gvar
    {
        public gvar() { }
        /// <summary>
        /// Credentials start as empty strings and stay shared across the whole process until
        /// something assigns them.
        /// </summary>
        public static string binance_APIkey = "";

        public static string binance_APIsecret = "";

        public static string okx_APIkey = "";

        public static string okx_APIsecret = "";

        public static string okx_passphrase = "";

        //开仓平仓之间的间隔时间
        public static decimal 操作间隔秒 = 1m;

        public static decimal okx平仓倍数 = 0.95m;
        /// <summary>
        /// As a fraction, 0.0005 is 0.05 percent, so applied to 10,000 it gives 5.
        /// </summary>
        public static decimal okxTaker费率 = 0.0005m;

        // 定义一个枚举类型，用于表示交易所
        public enum ExchangeType { Binance, OKX, Huobi, KuCoin, Bybit, Gate, Bitget, MEXC, Bitfinex, Coinbase, Kraken, Deribit, Poloniex, BingX, Bitmart, CoinEx, ZB, FTX, Other }
    }
}

/*
 * Builds and signs the settlement fields of an order. Sign checks its inputs and scales size,
 * price and fee into integer amounts. It hashes those amounts with the order type selector through
 * StarkPoseidon, then hashes that result again with a message prefix, the chosen network domain
 * and the public key, and signs that with the held key. StarkPoseidon.Hash is a sponge over three
 * field elements, with 273 round constants built from SHA-256. The type and domain selectors are
 * static, while each instance holds only the key and its domain.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace bianokxnew;

/// <summary>只用于给 Extended L2 委托生成 StarkEx 订单结算字段；不处理转账/提现。</summary>
internal sealed class ExtendedOrderSignature
{
    /// <summary>
    /// Added to the rounded-up expiry second, so the signed expiration always lies this many
    /// seconds past the requested expiry.
    /// </summary>
    private const long SettlementGraceSeconds = 1_209_600;
    private readonly StarkOrderKey _key;
    private readonly BigInteger _domain;
    /// <summary>
    /// Throws ArgumentException when the secret is not 1 to 64 hex digits or is outside 1..Order−1;
    /// testnet selects the SN_SEPOLIA domain.
    /// </summary>
    internal ExtendedOrderSignature(string secret, bool testnet = false)
    {
        _key = new StarkOrderKey(ReadHex(secret, StarkOrderKey.Order));
        _domain = testnet ? TestDomain : MainDomain;
    }
    internal string PublicKey => ToHex(_key.PublicKey);
    /// <summary>
    /// Malformed or out-of-range input returns false instead of throwing.
    /// </summary>
    internal bool MatchesPublicKey(string key)
    {
        try { return _key.PublicKey.Equals(ReadHex(key, StarkOrderKey.Prime)); }
        catch (ArgumentException) { return false; }
    }
    internal static bool ValidPrivateKey(string privateKey)
    {
        try { ReadHex(privateKey, StarkOrderKey.Order); return true; }
        catch (ArgumentException) { return false; }
    }
    internal Settlement Sign(
        uint positionId, string baseAsset, string quoteAsset,
        decimal baseResolution, decimal quoteResolution, bool buy,
        decimal size, decimal price, decimal feeRate,
        uint nonce, DateTimeOffset expires)
    {
        // feeRate must lie in [0, 1), the expiry must be after the Unix epoch, and a zero position
        // or nonce is rejected.
        if (positionId == 0 || baseResolution <= 0 || quoteResolution <= 0 ||
            size <= 0 || price <= 0 || feeRate is < 0 or >= 1 ||
            nonce == 0 || expires.ToUnixTimeMilliseconds() <= 0)
            throw new ArgumentException("Extended 委托的账户、数量或签名参数无效。");
        var baseAssetId = ReadHex(baseAsset, StarkOrderKey.Prime);
        var quoteAssetId = ReadHex(quoteAsset, StarkOrderKey.Prime);
        var baseQuantum = size * baseResolution;
        var quoteQuantum = size * price * quoteResolution;
        // The base amount must be exact: size 0.5 at resolution 1000 gives 500, but size 0.0005
        // gives 0.5 and is rejected.
        if (baseQuantum != decimal.Truncate(baseQuantum))
            throw new ArgumentException("Extended 合约数量无法精确转换为签名单位。");
        var baseAmount = (long)baseQuantum;
        // Buys round the quote up and sells round it down, so 1,150,000.4 becomes 1,150,001 for a
        // buy and 1,150,000 for a sell.
        var quoteAmount = (long)(buy ? Math.Ceiling(quoteQuantum) : Math.Floor(quoteQuantum));
        // The fee is taken from the unrounded quote and always rounded up: 1,150,000 at rate
        // 0.0005 gives 575.
        var fee = (ulong)Math.Ceiling(quoteQuantum * feeRate);
        if (quoteAmount == 0) throw new ArgumentException("Extended 委托名义价值低于签名精度。");
        // Milliseconds are rounded up to whole seconds (1,500 ms gives 2 s) before the grace is
        // added; checked makes an overflow throw instead of wrapping.
        var seconds = checked((expires.ToUnixTimeMilliseconds() + 999) / 1000 +
            SettlementGraceSeconds);
        // Signs follow the side: a buy has a positive base and a negative quote. Mod maps
        // negatives into the field, so −500 becomes Prime − 500. The quote asset also serves as
        // the fee asset.
        var messageHash = StarkPoseidon.Hash(
            OrderType, BigInteger.ValueOf(positionId), baseAssetId,
            BigInteger.ValueOf(buy ? baseAmount : -baseAmount).Mod(StarkOrderKey.Prime),
            quoteAssetId,
            BigInteger.ValueOf(buy ? -quoteAmount : quoteAmount).Mod(StarkOrderKey.Prime),
            quoteAssetId, new BigInteger(fee.ToString(CultureInfo.InvariantCulture)),
            BigInteger.ValueOf(seconds), BigInteger.ValueOf(nonce));
        // Including the domain and public key makes the same order hash to a different message on
        // each network and for each key.
        var signMessage = StarkPoseidon.Hash(
            MessagePrefix, _domain, _key.PublicKey, messageHash);
        var (r, s) = _key.Sign(signMessage);
        return new Settlement(
            ToHex(signMessage), ToHex(r), ToHex(s), PublicKey, positionId);
    }
    private static BigInteger ComputeDomain(string chain) =>
        StarkPoseidon.Hash(
            DomainType,
            StarkOrderKey.Felt("Perpetuals"), StarkOrderKey.Felt("v0"),
            StarkOrderKey.Felt(chain), BigInteger.One);
    /// <summary>
    /// Accepts surrounding whitespace and an optional 0x prefix, allows at most 64 hex digits, and
    /// requires 0 &lt; value &lt; upper.
    /// </summary>
    private static BigInteger ReadHex(string value, BigInteger upper)
    {
        value = value.Trim();
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value[2..];
        if (value.Length is < 1 or > 64 || !value.All(Uri.IsHexDigit))
            throw new ArgumentException("Extended Stark 十六进制参数无效。");
        var number = new BigInteger(value, 16);
        if (number.SignValue <= 0 || number.CompareTo(upper) >= 0)
            throw new ArgumentException("Extended Stark 参数超出范围。");
        return number;
    }
    private static string ToHex(BigInteger value) => "0x" + value.ToString(16);

    private static readonly BigInteger DomainType = StarkOrderKey.Selector(
        "\"StarknetDomain\"(\"name\":\"shortstring\",\"version\":\"shortstring\"," +
        "\"chainId\":\"shortstring\",\"revision\":\"shortstring\")");

    private static readonly BigInteger OrderType = StarkOrderKey.Selector(
        "\"Order\"(\"position_id\":\"felt\",\"base_asset_id\":\"AssetId\"," +
        "\"base_amount\":\"i64\",\"quote_asset_id\":\"AssetId\"," +
        "\"quote_amount\":\"i64\",\"fee_asset_id\":\"AssetId\"," +
        "\"fee_amount\":\"u64\",\"expiration\":\"Timestamp\",\"salt\":\"felt\")" +
        "\"PositionId\"(\"value\":\"u32\")" +
        "\"AssetId\"(\"value\":\"felt\")" +
        "\"Timestamp\"(\"seconds\":\"u64\")");
    private static readonly BigInteger MessagePrefix = StarkOrderKey.Felt("StarkNet Message");
    /// <summary>
    /// Placed after DomainType because static initializers run in textual order; placed earlier,
    /// these would read it before it is set.
    /// </summary>
    private static readonly BigInteger MainDomain = ComputeDomain("SN_MAIN");
    private static readonly BigInteger TestDomain = ComputeDomain("SN_SEPOLIA");

    internal sealed record Settlement(
        string Hash, string R, string S, string StarkKey, uint CollateralPosition);
}

internal static class StarkPoseidon
{
    private const int Rounds = 91;
    /// <summary>
    /// Absorbs the input two elements at a time into x and y, runs all rounds after each pair, and
    /// returns x. Padding appends a one: with four inputs the final pass adds 1 to x alone, and
    /// with five the last element goes to x and 1 to y.
    /// </summary>
    internal static BigInteger Hash(params BigInteger[] input)
    {
        var x = BigInteger.Zero;
        var y = BigInteger.Zero;
        var z = BigInteger.Zero;
        for (var i = 0; i <= input.Length; i += 2)
        {
            x = x.Add(i < input.Length ? input[i] : BigInteger.One);
            if (i + 1 <= input.Length)
                y = y.Add(i + 1 < input.Length ? input[i + 1] : BigInteger.One);
            for (var r = 0; r < Rounds; r++)
            {
                var constant = 3 * r;
                x = x.Add(Constants[constant]);
                y = y.Add(Constants[constant + 1]);
                z = Cube(z.Add(Constants[constant + 2]));
                // Only the first four and last four of the 91 rounds cube x and y; the 83 rounds
                // between them cube z alone.
                if (r < 4 || r >= 87) { x = Cube(x); y = Cube(y); }
                // With m = x + y + z, x becomes m + 2x, y becomes m − 2y and z becomes m − 3z,
                // each reduced mod Prime.
                var m = x.Add(y).Add(z);
                var nextX = m.Add(x.ShiftLeft(1)).Mod(StarkOrderKey.Prime);
                var nextY = m.Subtract(y.ShiftLeft(1)).Mod(StarkOrderKey.Prime);
                z = m.Subtract(z.Add(z.ShiftLeft(1))).Mod(StarkOrderKey.Prime);
                y = nextY; x = nextX;
            }
        }
        return x;
    }
    private static BigInteger Cube(BigInteger value) =>
        value.Multiply(value).Multiply(value).Mod(StarkOrderKey.Prime);
    /// <summary>
    /// Three constants per round gives 91 × 3 = 273. Each is the SHA-256 of "Hades" plus the index,
    /// read as an unsigned integer and reduced mod Prime.
    /// </summary>
    private static readonly BigInteger[] Constants = Enumerable.Range(0, 273)
        .Select(static index => new BigInteger(
            1, SHA256.HashData(Encoding.ASCII.GetBytes(
                "Hades" + index.ToString(CultureInfo.InvariantCulture)))).Mod(
            StarkOrderKey.Prime)).ToArray();
}

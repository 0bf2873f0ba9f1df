/*
 * Holds a private scalar on the curve defined by the constants below and produces signatures whose
 * r and inverted s both stay below 2^251. The public key is the x-coordinate of secret times the
 * generator. Sign draws nonces from a deterministic HMAC-SHA256 generator seeded with the secret
 * and the hash, and rejects up to 128 of them. Felt and Selector turn strings into field-sized
 * integers.
 */
using System.Text;
using Nethereum.Util;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Math.EC.Multiplier;
using Org.BouncyCastle.Utilities;

namespace bianokxnew;

internal sealed class StarkOrderKey
{
    internal static readonly BigInteger Prime = new("800000000000011000000000000000000000000000000000000000000000001", 16);
    internal static readonly BigInteger Order = new("800000000000010ffffffffffffffffb781126dcae7b2321e66a241adc64d2f", 16);
    /// <summary>
    /// 2^251 is the bound for message hashes, for r and for the returned s.
    /// </summary>
    private static readonly BigInteger SignatureLimit = BigInteger.One.ShiftLeft(251);
    internal static readonly ECCurve Curve = new FpCurve(
        Prime, BigInteger.One,
        new BigInteger("6f21413efbe40de150e596d72f7a8c5609ad26c15c915c1f4cdfcb99cee9e89", 16),
        Order, BigInteger.One);
    private static readonly ECPoint Generator = Curve.ValidatePoint(
        new BigInteger("1ef15c18599971b7beced415a40f0c7deacfd9b0d1819e03d723d8bc943cfca", 16),
        new BigInteger("5668060aa49730b7be4801df46ec62de53ecd11abe43a32873000c36e8dc1f", 16));
    private static readonly FixedPointCombMultiplier Multiplier = new();
    private readonly BigInteger _secret;

    internal StarkOrderKey(BigInteger secret)
    {
        // The secret must lie in 1 to Order−1.
        if (secret.SignValue <= 0 || secret.CompareTo(Order) >= 0)
            throw new ArgumentException("Stark 签名私钥超出范围。");
        _secret = secret;
        PublicKey = X(Multiplier.Multiply(Generator, _secret));
    }

    internal BigInteger PublicKey { get; }

    internal (BigInteger R, BigInteger S) Sign(BigInteger hash)
    {
        if (hash.SignValue < 0 || hash.CompareTo(SignatureLimit) >= 0)
            throw new InvalidOperationException("消息哈希超出 Stark 签名范围。");
        var calculator = new HMacDsaKCalculator(new Sha256Digest());
        int byteLength = (Order.BitLength + 7) / 8;
        // The order is 252 bits, so byteLength is 32 and the hash is shifted left 4 bits to fill
        // the 256-bit input buffer.
        calculator.Init(Order, _secret, BigIntegers.AsUnsignedByteArray(byteLength, hash.ShiftLeft(byteLength * 8 - Order.BitLength)));
        for (int attempt = 0; attempt < 128; attempt++)
        {
            BigInteger k = calculator.NextK();
            BigInteger r = X(Multiplier.Multiply(Generator, k));
            BigInteger s = hash.Add(r.Multiply(_secret)).Mod(Order);
            if (r.SignValue == 0 || r.CompareTo(SignatureLimit) >= 0 || s.SignValue == 0)
                continue;
            // k·s⁻¹ mod n must be nonzero and below 2^251; its inverse, (hash + r·secret)·k⁻¹ mod
            // n, is what gets returned.
            BigInteger encodedS = k.Multiply(BigIntegers.ModOddInverse(Order, s)).Mod(Order);
            if (encodedS.SignValue != 0 && encodedS.CompareTo(SignatureLimit) < 0)
                return (r, BigIntegers.ModOddInverse(Order, encodedS));
        }
        // Reached only after all 128 nonces were rejected.
        throw new InvalidOperationException("无法生成有效的 Stark 签名。");
    }

    internal static BigInteger Felt(string value)
    {
        // At most 31 ASCII bytes keep the big-endian value below 2^248.
        if (value.Length > 31 || value.Any(ch => !char.IsAscii(ch)))
            throw new ArgumentException("Stark 短文本超出范围。");
        return new BigInteger(1, Encoding.ASCII.GetBytes(value));
    }

    /// <summary>
    /// Keccak-256 of the ASCII name, keeping only the low 250 bits.
    /// </summary>
    internal static BigInteger Selector(string type) =>
        new BigInteger(1, Sha3Keccack.Current.CalculateHash(Encoding.ASCII.GetBytes(type)))
            .And(BigInteger.One.ShiftLeft(250).Subtract(BigInteger.One));

    /// <summary>
    /// Normalize converts to affine coordinates so the x-coordinate is the real one.
    /// </summary>
    internal static BigInteger X(ECPoint point) => point.Normalize().AffineXCoord.ToBigInteger();
}

/*
 * Decodes Paradex binary best-bid/offer frames into per-symbol book snapshots, and builds
 * Stark-curve signatures for Paradex auth and limit-order requests. ParadexBookMessages checks a
 * fixed header, keeps only configured symbols, and drops frames whose exchange time falls outside
 * a clock window or that do not move the per-symbol sequence and time forward. ParadexBookMessages
 * keeps that last sequence and time between calls. ParadexOrderSignature parses the hex account
 * and subkey once and precomputes a domain hash. For each request it folds the typed fields
 * through a chained Pedersen hash, wraps the result with a prefix, the domain and the account, and
 * signs it with the subkey.
 */
namespace bianokxnew;

using System.Buffers.Binary;
using System.Text;

internal sealed class ParadexBookMessages
{
    private const int HeaderSize = 8;
    private const int BboBlockSize = 48;
    private const int BboTemplate = 2;
    /// <summary>
    /// Raw integer fields carry eight implied decimals, so a raw 150000000 becomes 1.5.
    /// </summary>
    private const decimal PriceScale = 100000000m;
    private readonly HashSet<string> _symbols;
    /// <summary>
    /// Holds the last accepted sequence and exchange time per symbol, so replayed or reordered
    /// frames can be dropped.
    /// </summary>
    private readonly Dictionary<string, (long Sequence, DateTimeOffset ExchangeTime)> _last;
    /// <summary>
    /// Correction added to the local UTC clock to estimate exchange time; it is subtracted again
    /// from the returned snapshot time.
    /// </summary>
    private readonly TimeSpan offset;

    public ParadexBookMessages(string[] symbols, TimeSpan offset)
    {
        this.offset = offset;
        _symbols = new(symbols, StringComparer.Ordinal);
        _last = new(StringComparer.Ordinal);
    }

    internal (string Symbol, MarketBookSnapshot Snapshot)? Read(ReadOnlySpan<byte> frame)
    {
        // Header layout: bytes 0–1 are the block length, 2–3 the template, and 4–5 and 6–7 must
        // equal 1 and 3. A wrong value here throws, while an unknown template only returns null.
        if (frame.Length < HeaderSize
            || BinaryPrimitives.ReadUInt16LittleEndian(frame[4..]) != 1
            || BinaryPrimitives.ReadUInt16LittleEndian(frame[6..]) != 3)
        {
            throw new InvalidDataException("Paradex 盘口二进制消息头无效。");
        }

        if (BinaryPrimitives.ReadUInt16LittleEndian(frame[2..]) != BboTemplate)
        {
            return null;
        }

        var payload = frame[HeaderSize..];
        // The payload is a 48-byte block, then one length byte, then the symbol. For example, a
        // 60-byte payload needs byte 48 to equal 11, leaving an 11-byte symbol.
        if (BinaryPrimitives.ReadUInt16LittleEndian(frame) != BboBlockSize
            || payload.Length <= BboBlockSize
            || payload[BboBlockSize] != payload.Length - BboBlockSize - 1)
        {
            throw new InvalidDataException("Paradex 盘口二进制消息长度无效。");
        }

        // Symbols outside the configured set return null before any field or clock check.
        var symbol = Encoding.UTF8.GetString(payload[(BboBlockSize + 1)..]);
        if (!_symbols.Contains(symbol))
        {
            return null;
        }

        var sequence = BinaryPrimitives.ReadInt64LittleEndian(payload[8..]);
        // Payload offset 0 holds the exchange time in Unix microseconds and offset 8 the sequence.
        // The exchange time must lie between 8 seconds before and 2 seconds after this corrected
        // local time.
        var received = DateTimeOffset.UtcNow + offset;
        // Frames that do not raise the sequence strictly, or that move exchange time backwards,
        // are dropped silently and leave _last unchanged.
        if (sequence <= 0
                || MarketExchangeClock.FromUnixMicroseconds(BinaryPrimitives.ReadInt64LittleEndian(payload)) is not { } exchange
                || exchange < received.AddSeconds(-8)
                || exchange > received.AddSeconds(2)
                || (_last.TryGetValue(symbol, out var previous)
                    && (sequence <= previous.Sequence || exchange < previous.ExchangeTime)))
        {
            return null;
        }

        // Fields are read in offset order bid 16, bid size 24, ask 32, ask size 40. Any raw value
        // of zero or below reads as 0.
        var bid = Amount(payload[16..]);
        var ask = Amount(payload[32..]);
        var bidSize = Amount(payload[24..]);
        var askSize = Amount(payload[40..]);
        // Stored before the book is checked, so a frame with a crossed or empty book still
        // advances the sequence.
        _last[symbol] = (sequence, exchange);
        // An inverted book (ask below bid) or any zero price or size yields a default
        // PositionBook, but a snapshot with the time is still returned.
        return (symbol, new(
            bid > 0 && ask >= bid && bidSize > 0 && askSize > 0 ? new PositionBook(bid, ask) : default,
            exchange - offset));
    }

    private static decimal Amount(ReadOnlySpan<byte> field) =>
        BinaryPrimitives.ReadInt64LittleEndian(field) is var amount && amount > 0
            ? amount / PriceScale
            : 0;
}

internal sealed class ParadexOrderSignature
{
    internal const string MainnetChain = "PRIVATE_SN_PARACLEAR_MAINNET";
    /// <summary>
    /// Mask for the low 248 bits; Pedersen splits each input at this boundary.
    /// </summary>
    private static readonly Org.BouncyCastle.Math.BigInteger LowMask = Org.BouncyCastle.Math.BigInteger.One.ShiftLeft(248).Subtract(Org.BouncyCastle.Math.BigInteger.One);
    /// <summary>
    /// Each fixed point is checked against the curve by ValidatePoint when the class is first
    /// initialised.
    /// </summary>
    private static readonly Org.BouncyCastle.Math.EC.ECPoint Shift = Point("49ee3eba8c1600700ee1b87eb599f16716b0b1022947733551fde4050ca6804", "3ca02590725a863a1e8d2daeeff82bf2b4d160c7f15117dcc56a2d2a5964348");
    private static readonly Org.BouncyCastle.Math.EC.ECPoint LeftLow = Point("234287dcbaffe7f969c748655fca9e58fa8120b6d56eb0c1080d17957ebe47b", "3b05568d8d1c2c9b5842386944429704508307ba8ac31209fb98ffadd86342b");
    private static readonly Org.BouncyCastle.Math.EC.ECPoint LeftHigh = Point("4fa56f376c83db33f9dab2656558f3399099ec1de5e3018b7a6932dba8aa378", "3fa54c56121ca97619bd253b9e4fb3df49b1d6dcd7df111f293984bcf082b15");
    private static readonly Org.BouncyCastle.Math.EC.ECPoint RightLow = Point("4ba4cc166be8dec764910f75b45f74b40c690c74709e90f3aa372f0bd2d6997", "40310a12295ce0d4ba232b2a7265bae2a1a490ff532d03c5193f23277a1d4d");
    private static readonly Org.BouncyCastle.Math.EC.ECPoint RightHigh = Point("54302dcb0e6cc1c6e44cca8f61a63bb2ca65048d53fb325d36ff12c49a58202", "1b7311150738b38170007d08f5d1f3bebc26ab0c433bf97967060e8cdbbb19f");
    private static readonly Org.BouncyCastle.Math.BigInteger DomainType = StarkOrderKey.Selector("StarkNetDomain(name:felt,chainId:felt,version:felt)");
    private static readonly Org.BouncyCastle.Math.BigInteger AuthType = StarkOrderKey.Selector("Request(method:felt,path:felt,body:felt,timestamp:felt,expiration:felt)");
    private static readonly Org.BouncyCastle.Math.BigInteger OrderType = StarkOrderKey.Selector("Order(timestamp:felt,market:felt,side:felt,orderType:felt,size:felt,price:felt)");
    private static readonly Org.BouncyCastle.Math.BigInteger MessagePrefix = StarkOrderKey.Felt("StarkNet Message");
    private static readonly Org.BouncyCastle.Math.EC.Multiplier.FixedPointCombMultiplier Multiplier = new();
    private readonly Org.BouncyCastle.Math.BigInteger _address, _domain;
    private readonly StarkOrderKey _key;

    internal ParadexOrderSignature(string mainAccount, string subkey, string chain = MainnetChain)
    {
        // The account must be below the field prime, and the subkey below the curve order.
        _address = ReadFelt(mainAccount, StarkOrderKey.Prime);
        _key = new StarkOrderKey(ReadFelt(subkey, StarkOrderKey.Order));
        // The domain hash covers the name "Paradex", the chain string and version 1, and is
        // computed once per instance.
        _domain = Hash(DomainType, StarkOrderKey.Felt("Paradex"), StarkOrderKey.Felt(chain), Org.BouncyCastle.Math.BigInteger.One);
        Address = "0x" + _address.ToString(16);
        Subkey = "0x" + _key.PublicKey.ToString(16);
    }

    internal string Address { get; }
    internal string Subkey { get; }

    internal static bool ValidCredentials(string account, string subkey)
    {
        // Only ArgumentException from ReadFelt counts as invalid; other exceptions propagate to
        // the caller.
        try { ReadFelt(account, StarkOrderKey.Prime); ReadFelt(subkey, StarkOrderKey.Order); return true; }
        catch (ArgumentException) { return false; }
    }

    internal static string NormalizeAccount(string address) => "0x" + ReadFelt(address, StarkOrderKey.Prime).ToString(16);

    internal string SignAuth(long timestamp, long expiry) => Sign(AuthHash(timestamp, expiry));

    internal string SignLimit(long timestamp, string market, bool isBuy, decimal quantity, decimal price) =>
        Sign(LimitHash(timestamp, market, isBuy, quantity, price));

    internal Org.BouncyCastle.Math.BigInteger AuthHash(long timestamp, long expiry)
    {
        // Expiry must come strictly after a positive timestamp. The request hash fixes method
        // POST, path /v1/auth and a zero body.
        if (timestamp <= 0 || expiry <= timestamp)
        {
            throw new ArgumentException("Paradex 授权时间无效。");
        }

        return Message(Hash(AuthType, StarkOrderKey.Felt("POST"), StarkOrderKey.Felt("/v1/auth"),
            Org.BouncyCastle.Math.BigInteger.Zero, Org.BouncyCastle.Math.BigInteger.ValueOf(timestamp), Org.BouncyCastle.Math.BigInteger.ValueOf(expiry)));
    }

    internal Org.BouncyCastle.Math.BigInteger LimitHash(long timestamp, string market, bool isBuy, decimal quantity, decimal price)
    {
        // Requires a non-empty name before the "-USD-PERP" suffix, so "-USD-PERP" alone is
        // rejected.
        if (timestamp <= 0 || !market.EndsWith("-USD-PERP", StringComparison.Ordinal) || market.Length <= "-USD-PERP".Length)
        {
            throw new ArgumentException("Paradex 委托品种或时间无效。");
        }

        // Side is encoded as 1 for buy and 2 for sell. Quantity and price go through OrderUnits,
        // which rejects non-positive or too-precise values.
        return Message(Hash(OrderType, Org.BouncyCastle.Math.BigInteger.ValueOf(timestamp), StarkOrderKey.Felt(market),
            Org.BouncyCastle.Math.BigInteger.ValueOf(isBuy ? 1 : 2), StarkOrderKey.Felt("LIMIT"), OrderUnits(quantity), OrderUnits(price)));
    }

    private string Sign(Org.BouncyCastle.Math.BigInteger hash)
    {
        var (r, s) = _key.Sign(hash);
        // Returns r and s as a two-element JSON array of strings.
        return $"[\"{r}\",\"{s}\"]";
    }

    /// <summary>
    /// Final signed value: a hash of the prefix, the cached domain, the account and the typed
    /// message hash.
    /// </summary>
    private Org.BouncyCastle.Math.BigInteger Message(Org.BouncyCastle.Math.BigInteger message) =>
        Hash(MessagePrefix, _domain, _address, message);

    /// <summary>
    /// Left-folds the parts starting from zero, then hashes in the count, so Hash(a, b) =
    /// Pedersen(Pedersen(Pedersen(0, a), b), 2).
    /// </summary>
    private static Org.BouncyCastle.Math.BigInteger Hash(params Org.BouncyCastle.Math.BigInteger[] parts)
    {
        var state = Org.BouncyCastle.Math.BigInteger.Zero;
        foreach (var part in parts)
        {
            state = Pedersen(state, part);
        }

        return Pedersen(state, Org.BouncyCastle.Math.BigInteger.ValueOf(parts.Length));
    }

    /// <summary>
    /// Each operand is split into its low 248 bits and the rest, each piece is multiplied by its
    /// own point, the four products are added to Shift, and the X coordinate is returned.
    /// </summary>
    private static Org.BouncyCastle.Math.BigInteger Pedersen(Org.BouncyCastle.Math.BigInteger left, Org.BouncyCastle.Math.BigInteger right) =>
        StarkOrderKey.X(Shift
            .Add(Multiplier.Multiply(LeftLow, left.And(LowMask)))
            .Add(LeftHigh.Multiply(left.ShiftRight(248)))
            .Add(Multiplier.Multiply(RightLow, right.And(LowMask)))
            .Add(RightHigh.Multiply(right.ShiftRight(248))));

    private static Org.BouncyCastle.Math.BigInteger OrderUnits(decimal value)
    {
        var scaled = value * 100000000m;
        // Only values with at most eight decimals pass. For example, 1.5 becomes 150000000, while
        // 0.000000001 scales to 0.1 and throws.
        if (scaled <= 0 || decimal.Truncate(scaled) != scaled)
        {
            throw new ArgumentException("Paradex 委托数值不能精确转换为签名单位。");
        }

        return new(scaled.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static Org.BouncyCastle.Math.BigInteger ReadFelt(string value, Org.BouncyCastle.Math.BigInteger max)
    {
        value = value.Trim();
        // Accepts "0x" or "0X" followed by 1 to 64 hex digits, after trimming.
        if (!value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || value.Length is < 3 or > 66
            || value.AsSpan(2).IndexOfAnyExcept("0123456789abcdefABCDEF") >= 0)
        {
            throw new ArgumentException("请输入十六进制 Paradex 账户地址或交易子密钥。");
        }

        var result = Hex(value[2..]);
        // Zero is rejected even when it is well formed, as is any value at or above max.
        if (result.SignValue <= 0 || result.CompareTo(max) >= 0)
        {
            throw new ArgumentException("Paradex 账户地址或交易子密钥超出范围。");
        }

        return result;
    }

    private static Org.BouncyCastle.Math.BigInteger Hex(string value) => new(value, 16);
    private static Org.BouncyCastle.Math.EC.ECPoint Point(string x, string y) => StarkOrderKey.Curve.ValidatePoint(Hex(x), Hex(y));
}

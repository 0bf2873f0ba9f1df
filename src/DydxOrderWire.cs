/*
 * Derives a dYdX account from a secp256k1 private key and builds signed place-order transactions
 * as raw protobuf bytes, writing field numbers by hand through Google.Protobuf's coded streams.
 * The constructor validates the key and precomputes the compressed public key and bech32 address.
 * SignOrder nests order, body, auth-info and sign-doc messages through the Encode, Bytes, Uint and
 * Text helpers, signs the sign doc with deterministic ECDSA and returns body, auth info and
 * signature as one transaction. Static helpers encode an account query, parse account and fee
 * responses and compute UUIDv5 order ids.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace bianokxnew;

// Builds and signs dYdX v4 Cosmos transactions; the protobuf fields are written by hand.
internal sealed class DydxOrderWire
{
    internal const string Mainnet = "dydx-mainnet-1";
    internal const string Testnet = "dydx-testnet-4";
    /// <summary>
    /// A 5-bit value indexes this bech32 character set directly.
    /// </summary>
    private const string Bech32Alphabet = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";
    private static readonly ECDomainParameters Domain = DomainParameters();
    /// <summary>
    /// Big-endian bytes give RFC byte order for the UUIDv5 hash input.
    /// </summary>
    private static readonly byte[] IndexerNamespace = Guid.Parse("0f9da948-a6fb-4c45-9edc-4685c3f3317d").ToByteArray(bigEndian: true);
    private static readonly uint[] Bech32Generators =
    [
        0x3b6a57b2, 0x26508e6d, 0x1ea119fa, 0x3d4233dd, 0x2a1462b3,
    ];
    private readonly ECPrivateKeyParameters _signer;
    /// <summary>
    /// The 33-byte compressed public point is used for the address and embedded in every
    /// transaction.
    /// </summary>
    private readonly byte[] _publicKey;

    // The key is a 32-byte secp256k1 secret in hex, optionally 0x-prefixed.
    internal DydxOrderWire(string key)
    {
        if (key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) key = key[2..];
        if (key.Length != 64 || !key.All(char.IsAsciiHexDigit)) throw InvalidKey();
        var rawKey = Convert.FromHexString(key);
        BigInteger secret;
        // The bytes are read as an unsigned big-endian magnitude, and the raw buffer is zeroed
        // even if construction throws.
        try { secret = new BigInteger(1, rawKey); }
        finally { CryptographicOperations.ZeroMemory(rawKey); }
        // Valid secrets lie in 1..N-1.
        if (secret.SignValue == 0 || secret.CompareTo(Domain.N) >= 0) throw InvalidKey();
        _signer = new ECPrivateKeyParameters(secret, Domain);
        _publicKey = Domain.G.Multiply(secret).GetEncoded(true);
        // RIPEMD-160 of SHA-256 of the compressed key gives the 20 bytes that EncodeAddress turns
        // into bech32.
        var sha = SHA256.HashData(_publicKey);
        var digest = new RipeMD160Digest();
        digest.BlockUpdate(sha, 0, sha.Length);
        var bytes = new byte[20];
        digest.DoFinal(bytes, 0);
        Address = EncodeAddress(bytes);
    }

    // The bech32 dYdX account (dydx1...) derived from this key.
    internal string Address { get; }

    internal byte[] SignOrder(
        string chain,
        uint subaccount,
        uint clobPair,
        uint clientId,
        uint goodTilBlock,
        bool buy,
        bool reduceOnly,
        ulong quantums,
        ulong subticks,
        ulong accountNumber,
        ulong sequence)
    {
        if (chain is not (Mainnet or Testnet) || subaccount >= 128 || clientId == 0 || goodTilBlock == 0
            || quantums == 0 || subticks == 0)
            throw new ArgumentException("dYdX 链上委托参数无效。");

        // Uint drops subaccount 0 entirely, as it does clob pair 0 and a false reduceOnly below.
        var account = Encode(w =>
        {
            Text(w, 1, Address);
            Uint(w, 2, subaccount);
        });
        var orderId = Encode(w =>
        {
            Bytes(w, 1, account);
            // The client id is a 4-byte fixed32, not a varint.
            w.WriteTag(2, WireFormat.WireType.Fixed32);
            w.WriteFixed32(clientId);
            Uint(w, 4, clobPair);
        });
        var order = Encode(w =>
        {
            Bytes(w, 1, orderId);
            // For the side, 1 is buy and 2 is sell.
            Uint(w, 2, buy ? 1UL : 2);
            Uint(w, 3, quantums);
            Uint(w, 4, subticks);
            Uint(w, 5, goodTilBlock);
            // time_in_force IOC.
            Uint(w, 7, 1);
            Uint(w, 8, reduceOnly ? 1UL : 0);
        });
        var message = Any("/dydxprotocol.clob.MsgPlaceOrder", Encode(w => Bytes(w, 1, order)));
        var body = Encode(w =>
        {
            Bytes(w, 1, message);
            Bytes(w, 2047, Any("/dydxprotocol.accountplus.TxExtension", [0x0a, 0x00]));
        });
        var publicKey = Any("/cosmos.crypto.secp256k1.PubKey", Encode(w => Bytes(w, 1, _publicKey)));
        var directMode = Encode(w => Bytes(w, 1, Encode(w => Uint(w, 1, 1))));
        var signer = Encode(w =>
        {
            Bytes(w, 1, publicKey);
            Bytes(w, 2, directMode);
            // Zero values of sequence here and accountNumber below are omitted, like any default.
            Uint(w, 3, sequence);
        });
        var auth = Encode(w =>
        {
            Bytes(w, 1, signer);
            // This is a fee message with only field 2, set to 1,000,000, and no amount.
            Bytes(w, 2, Encode(w => Uint(w, 2, 1_000_000)));
        });
        var signingDoc = Encode(w =>
        {
            Bytes(w, 1, body);
            Bytes(w, 2, auth);
            Text(w, 3, chain);
            Uint(w, 4, accountNumber);
        });

        // HMacDsaKCalculator derives the nonce from key and digest, so signing the same document
        // twice gives the same signature.
        var ecdsa = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        ecdsa.Init(true, _signer);
        // The signer receives the SHA-256 digest of the sign doc and returns r and s.
        var signature = ecdsa.GenerateSignature(SHA256.HashData(signingDoc));
        // Cosmos nodes reject high-S ECDSA signatures, so always emit the low-S form.
        var s = signature[1].CompareTo(Domain.N.ShiftRight(1)) > 0 ? Domain.N.Subtract(signature[1]) : signature[1];
        // The signature is a fixed 64 bytes: r then the normalised s, each 32 bytes big-endian.
        var rawSignature = new byte[64];
        WriteScalar(signature[0], rawSignature.AsSpan(0, 32));
        WriteScalar(s, rawSignature.AsSpan(32));
        // Reuses the exact body and auth bytes that went into the signed document; any re-encoding
        // would no longer match the signature.
        return Encode(w =>
        {
            Bytes(w, 1, body);
            Bytes(w, 2, auth);
            Bytes(w, 3, rawSignature);
        });
    }

    private static void WriteScalar(BigInteger value, Span<byte> target)
    {
        // Leading zeros are stripped, so a 31-byte value lands at offset 1 after the target's zero
        // byte; values must fit in target.
        var raw = value.ToByteArrayUnsigned();
        raw.CopyTo(target[(target.Length - raw.Length)..]);
    }

    // Deterministic UUIDv5 id the dYdX indexer assigns to a stateful order.
    internal static string OrderId(string address, uint subaccount, uint clobPair, uint clientId)
    {
        // Runs two UUIDv5 rounds: 'address-subaccount' becomes a subaccount UUID, whose text is
        // then hashed with client id, clob pair and a fixed 0, for example '<uuid>-42-7-0' for
        // client 42 on pair 7.
        var account = IndexerId(FormattableString.Invariant($"{address}-{subaccount}"));
        return IndexerId(FormattableString.Invariant($"{account}-{clientId}-{clobPair}-0"));
    }

    /// <summary>
    /// Builds a request whose only field, number 1, is the address.
    /// </summary>
    internal static byte[] QueryAddress(string address)
        => Encode(w => Text(w, 1, address));

    // Returns (account_number, sequence) from a serialized auth query result.
    internal static (ulong AccountNumber, ulong Sequence) ReadAccount(byte[] payload, string owner)
    {
        // auth.v1beta1.QueryAccountResponse.account is Any{type_url=10,value=18},
        // whose BaseAccount value is {address=10,pub_key=18,account_number=24,sequence=32}.
        var any = new CodedInputStream(ReadBytesField(payload, 1) ?? throw new InvalidDataException("dYdX 链上账户未找到。"));
        var type = "";
        byte[]? value = null;
        while (any.ReadTag() is var tag and not 0)
        {
            switch (tag)
            {
                case 10: type = any.ReadString(); break;
                case 18: value = any.ReadBytes().ToByteArray(); break;
                default: any.SkipLastField(); break;
            }
        }
        // Other account types throw even if their fields look alike.
        if (type != "/cosmos.auth.v1beta1.BaseAccount" || value == null)
            throw new InvalidDataException("dYdX 链上账户类型暂不支持。");
        var account = new CodedInputStream(value);
        var address = "";
        ulong accountNumber = 0;
        ulong sequence = 0;
        // An absent account_number or sequence stays 0, since proto3 omits zeros.
        while (account.ReadTag() is var tag and not 0)
        {
            switch (tag)
            {
                case 10: address = account.ReadString(); break;
                case 24: accountNumber = account.ReadUInt64(); break;
                case 32: sequence = account.ReadUInt64(); break;
                default: account.SkipLastField(); break;
            }
        }
        if (address != owner) throw new InvalidDataException("dYdX 链上账户与配置钱包不符。");
        return (accountNumber, sequence);
    }

    // Taker fee in parts per million (field 6, sint32) inside the second field of the response.
    internal static decimal ReadTakerFee(byte[] payload)
    {
        var tier = new CodedInputStream(ReadBytesField(payload, 2) ?? throw new InvalidDataException("dYdX 未返回账户费率。"));
        var takerPpm = 0;
        while (tier.ReadTag() is var tag and not 0)
        {
            // Tag 48 is field 6 with varint wire type (6 << 3 | 0); zigzag decoding allows
            // negatives, which are rejected below.
            if (tag == 48) takerPpm = tier.ReadSInt32();
            else tier.SkipLastField();
        }
        if (takerPpm is < 0 or >= 1_000_000) throw new InvalidDataException("dYdX 返回的吃单费率无效。");
        // For example, 500 ppm becomes 0.0005; the range check keeps the result in [0, 1).
        return takerPpm / 1_000_000m;
    }

    private static string IndexerId(string value)
    {
        // Hashes with SHA-1 over the namespace bytes followed by the UTF-8 name.
        var raw = Encoding.UTF8.GetBytes(value);
        var data = new byte[IndexerNamespace.Length + raw.Length];
        var offset = 0;
        ReadOnlySpan<byte> namespaceBytes = IndexerNamespace;
        namespaceBytes.CopyTo(data.AsSpan(offset, namespaceBytes.Length));
        offset += namespaceBytes.Length;
        ReadOnlySpan<byte> valueBytes = raw;
        valueBytes.CopyTo(data.AsSpan(offset, valueBytes.Length));
        offset += valueBytes.Length;
        var bytes = SHA1.HashData(data);
        // Version nibble 5 and variant bits 10 make it a UUIDv5; only 16 of SHA-1's 20 bytes are
        // used.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes.AsSpan(0, 16), bigEndian: true).ToString("D", CultureInfo.InvariantCulture);
    }

    private static string EncodeAddress(byte[] bytes)
    {
        var checksum = 1U;
        // The checksum first absorbs the expanded prefix: each character's high bits, a zero, then
        // each character's low 5 bits.
        foreach (var ch in "dydx") checksum = ChecksumStep(checksum, ch >> 5);
        checksum = ChecksumStep(checksum, 0);
        foreach (var ch in "dydx") checksum = ChecksumStep(checksum, ch & 31);
        var address = new StringBuilder("dydx1");
        var bits = 0;
        var value = 0;
        // Regroups bytes into 5-bit words; the 20-byte hash is 160 bits, exactly 32 words, so
        // nothing is left to pad.
        foreach (var current in bytes)
        {
            value = (value << 8) | current;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                var index = (value >> bits) & 31;
                address.Append(Bech32Alphabet[index]);
                checksum = ChecksumStep(checksum, index);
            }
        }
        // Six zero words reserve the checksum; XOR with 1 is the bech32 constant, and its 30 bits
        // give six characters, so an address is 'dydx1' plus 38 characters.
        for (var i = 0; i < 6; i++) checksum = ChecksumStep(checksum, 0);
        checksum ^= 1;
        for (var shift = 25; shift >= 0; shift -= 5)
            address.Append(Bech32Alphabet[(int)((checksum >> shift) & 31)]);
        return address.ToString();
    }

    private static uint ChecksumStep(uint checksum, int word)
    {
        // Carry is the top 5 bits of the 30-bit checksum; each set bit XORs in one generator.
        var carry = checksum >> 25;
        checksum = ((checksum & 0x1ffffff) << 5) ^ (uint)word;
        for (var index = 0; index < Bech32Generators.Length; index++)
            if (((carry >> index) & 1) != 0) checksum ^= Bech32Generators[index];
        return checksum;
    }

    private static ECDomainParameters DomainParameters()
    {
        var curve = SecNamedCurves.GetByName("secp256k1");
        return new(curve.Curve, curve.G, curve.N, curve.H);
    }

    private static byte[] Encode(Action<CodedOutputStream> action)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream readable, and Flush empties the writer's buffer before
        // ToArray copies the bytes.
        using (var writer = new CodedOutputStream(stream, leaveOpen: true))
        {
            action(writer);
            writer.Flush();
            return stream.ToArray();
        }
    }

    private static byte[] Any(string type, byte[] data)
        => Encode(w =>
        {
            Text(w, 1, type);
            // An empty value leaves Any with only its type URL.
            if (data.Length != 0) Bytes(w, 2, data);
        });

    private static void Bytes(CodedOutputStream writer, int field, byte[] data)
    {
        writer.WriteTag(field, WireFormat.WireType.LengthDelimited);
        writer.WriteBytes(ByteString.CopyFrom(data));
    }

    private static void Text(CodedOutputStream writer, int field, string text)
    {
        writer.WriteTag(field, WireFormat.WireType.LengthDelimited);
        writer.WriteString(text);
    }

    /// <summary>
    /// Every varint this file writes passes through here, so a zero never appears on the wire.
    /// </summary>
    private static void Uint(CodedOutputStream writer, int field, ulong value)
    {
        // proto3 omits default-valued fields.
        if (value == 0) return;
        writer.WriteTag(field, WireFormat.WireType.Varint);
        writer.WriteUInt64(value);
    }

    private static byte[]? ReadBytesField(byte[] data, int field)
    {
        var stream = new CodedInputStream(data);
        while (stream.ReadTag() is var tag and not 0)
        {
            // The expected tag is field << 3 | 2, for example 10 for field 1 and 18 for field 2;
            // only top-level fields are scanned and the first match wins.
            if (tag == (field << 3 | (int)WireFormat.WireType.LengthDelimited)) return stream.ReadBytes().ToByteArray();
            stream.SkipLastField();
        }
        // Null means the field is absent.
        return null;
    }

    private static ArgumentException InvalidKey() => new("dYdX 私钥必须为有效的 secp256k1 十六进制密钥。");
}

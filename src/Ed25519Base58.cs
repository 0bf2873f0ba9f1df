/*
 * Converts fixed-length Ed25519 byte arrays to and from Base58 text. The bytes are read as one
 * big-endian unsigned integer, and each leading zero byte is written as one '1' character. Decode
 * enforces the exact byte count the caller asks for, and Encode writes at most 88 characters.
 */
using System.Buffers;
using System.Numerics;
using System.Security.Cryptography;

namespace bianokxnew;

internal static class Ed25519Base58
{
    private const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

    internal static byte[] Decode(string value, int length)
    {
        // 44 and 88 characters are the longest Base58 forms of 32 and 64 bytes, and any length
        // other than 32 uses the 88 bound.
        if (string.IsNullOrEmpty(value) || value.Length > (length == 32 ? 44 : 88))
            throw new ArgumentException("Ed25519 Base58 格式无效。");
        var number = BigInteger.Zero;
        foreach (var character in value)
        {
            var digit = Alphabet.IndexOf(character);
            if (digit < 0) throw new ArgumentException("Ed25519 Base58 格式无效。");
            number = number * 58 + digit;
        }
        var bytes = number.IsZero ? [] : number.ToByteArray(isUnsigned: true, isBigEndian: true);
        var leadingZeroCharacters = 0;
        while (leadingZeroCharacters < value.Length && value[leadingZeroCharacters] == '1') leadingZeroCharacters++;
        try
        {
            if (leadingZeroCharacters + bytes.Length != length)
                throw new ArgumentException("Ed25519 Base58 长度无效。");
            var decoded = new byte[length];
            bytes.CopyTo(decoded, leadingZeroCharacters);
            return decoded;
        }
        finally
        {
            // This also runs when the length check throws, so the intermediate copy of the key
            // bytes is wiped in every case.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static string Encode(byte[] bytes)
    {
        var number = new BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        // 88 characters hold the Base58 form of up to 64 bytes, such as a signature or a secret
        // key.
        Span<char> chars = stackalloc char[88];
        var position = chars.Length;
        while (number > 0)
        {
            number = BigInteger.DivRem(number, 58, out var remainder);
            chars[--position] = Alphabet[(int)remainder];
        }
        // Leading zero bytes vanish from the number, so each one is put back as a '1' in front of
        // the digits.
        for (var i = 0; i < bytes.Length && bytes[i] == 0; i++) chars[--position] = '1';
        return new string(chars[position..]);
    }
}

/*
 * Produces the signature for one limit order as an EIP-712 Agent message. ActionHash encodes the
 * order as a MessagePack map, appends the nonce, two zero bytes and the expiry, then Keccak-hashes
 * the result. Sign places that hash in hand-built typed-data JSON as connectionId, signs it with
 * the agent key, and splits the output into r, s and v.
 */
using System;
using System.Buffers;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using MessagePack;

namespace bianokxnew;

// EIP-712 Agent{source,connectionId}, domain Exchange v1 chainId 1337, connectionId = keccak(action
// msgpack || nonce || 0x00 || 0x00 || expires).
static class HyperliquidOrderSignature
{
    internal static HyperliquidSignature Sign(
        EthECKey agent, HyperliquidOrderWire order, long nonce, long expires)
    {
        // The 32-byte hash becomes a lowercase 0x-prefixed string of 66 characters, which is the
        // form the bytes32 field expects.
        string connectionId = "0x" + Convert.ToHexString(
            ActionHash(order, nonce, expires)).ToLowerInvariant();
        string typedData =
            "{\"domain\":{\"chainId\":1337,\"name\":\"Exchange\",\"verifyingContract\":" +
            "\"0x0000000000000000000000000000000000000000\",\"version\":\"1\"}," +
            "\r\n  \"types\":{\"Agent\":[{\"name\":\"source\",\"type\":\"string\"}," +
            "{\"name\":\"connectionId\",\"type\":\"bytes32\"}],\r\n    \"EIP712Domain\":" +
            "[{\"name\":\"name\",\"type\":\"string\"},{\"name\":\"version\",\"type\":" +
            "\"string\"},{\"name\":\"chainId\",\"type\":\"uint256\"},\r\n      " +
            "{\"name\":\"verifyingContract\",\"type\":\"address\"}]}," +
            "\"primaryType\":\"Agent\",\"message\":{\"source\":\"a\",\"connectionId\":\"" +
            connectionId + "\"}}";
        string sig = new Eip712TypedDataSigner().SignTypedDataV4(typedData, agent);
        // The prefix is removed so the slices below line up: r is hex characters 0–63 and s is
        // 64–127.
        if (sig.StartsWith("0x", StringComparison.Ordinal)) sig = sig[2..];
        byte[] bytes = Convert.FromHexString(sig);   // 64B + v(0/1 or 27/28)
        // A recovery id of 0 or 1 becomes 27 or 28, and 27 or 28 is kept, so v is always 27 or 28.
        int v = bytes[64] < 27 ? bytes[64] + 27 : bytes[64];
        return new HyperliquidSignature("0x" + sig[..64], "0x" + sig.Substring(64, 64), v);
    }

    internal static byte[] ActionHash(HyperliquidOrderWire order, long nonce, long expires)
    {
        var w = new ArrayBufferWriter<byte>();
        var mw = new MessagePackWriter(w);
        // The hash covers header counts and key order, so the 3 outer entries and the 7 inner ones
        // must match exactly what is written.
        mw.WriteMapHeader(3);
        mw.Write("type");  mw.Write("order");
        mw.Write("orders"); mw.WriteArrayHeader(1);
        mw.WriteMapHeader(7);
        mw.Write("a"); mw.Write(order.a);
        mw.Write("b"); mw.Write(order.b);
        mw.Write("p"); mw.Write(order.p);
        mw.Write("s"); mw.Write(order.s);
        mw.Write("r"); mw.Write(order.r);
        mw.Write("t"); mw.WriteMapHeader(1); mw.Write("limit");
        mw.WriteMapHeader(1); mw.Write("tif"); mw.Write(order.t.limit.tif);
        mw.Write("c"); mw.Write(order.c);
        mw.Write("grouping"); mw.Write("na");
        mw.Flush();

        // GetSpan may return more than 18 bytes, so it is sliced to 18. Advance then commits
        // exactly these bytes after the flushed MessagePack output. For example, nonce 1 fills
        // tail[0..8] as 00…01.
        Span<byte> tail = w.GetSpan(18)[..18];             // nonce(8B BE) + vault(0x00) + expires
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(tail, nonce);
        tail[8] = 0x00;                                    // vault marker 0x00 (single byte)
        tail[9] = 0x00;                                    // expires marker 0x00
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(tail[10..], expires);
        w.Advance(18);

        return Sha3Keccack.Current.CalculateHash(w.WrittenSpan.ToArray());
    }
}

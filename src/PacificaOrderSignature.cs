/*
 * Builds signed Pacifica order requests with an Ed25519 agent key. The constructor decodes the
 * Base58 account and 64-byte secret, checks them and derives the agent public key. LimitOrder and
 * MarketOrder fill a key-sorted parameter map and pass it to SignOrder. SignOrder signs a JSON
 * header that wraps the map, then merges the signing fields into the map to form the request body.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace bianokxnew;

internal sealed class PacificaOrderSignature
{
    private const int ExpiryWindow = 5000;

    private readonly Ed25519PrivateKeyParameters _key;
    private readonly string _account;
    private readonly string _agent;

    internal PacificaOrderSignature(string account, string secret)
    {
        _account = account;
        var address = Ed25519Base58.Decode(account, 32);
        var signingKey = Ed25519Base58.Decode(secret, 64);
        try
        {
            // Only the first 32 bytes seed the key. The check below requires the last 32 bytes to
            // be its public key, and that key must differ from the account address.
            _key = new Ed25519PrivateKeyParameters(signingKey, 0);
            var agent = _key.GeneratePublicKey().GetEncoded();
            if (!CryptographicOperations.FixedTimeEquals(agent, signingKey.AsSpan(32)) || CryptographicOperations.FixedTimeEquals(agent, address))
                throw new ArgumentException("请使用独立的 Pacifica API 代理钱包密钥。");
            _agent = Ed25519Base58.Encode(agent);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signingKey);
        }
    }

    internal static bool ValidCredentials(string account, string secret)
    {
        // Decode and the agent check throw ArgumentException, so malformed or mismatched keys
        // return false, while other exceptions still propagate.
        try { new PacificaOrderSignature(account, secret); return true; }
        catch (ArgumentException) { return false; }
    }

    internal string LimitOrder(string symbol, Guid id, bool buy, bool reduceOnly,
        decimal quantity, decimal limit, long timestamp)
    {
        // Ordinal sorting fixes the key order in the serialized data that the signature covers.
        var data = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["amount"] = QuantityRule.Format(quantity),
            ["client_order_id"] = id.ToString("D"),
            ["price"] = QuantityRule.Format(limit),
            ["reduce_only"] = reduceOnly,
            ["side"] = buy ? "bid" : "ask",
            ["symbol"] = symbol,
            ["tif"] = "IOC"
        };
        return SignOrder(data, timestamp, "create_order");
    }

    internal string MarketOrder(string symbol, Guid id, bool buy, decimal quantity,
        decimal slippagePercent, long timestamp)
    {
        // Market orders here are always reduce-only and carry a slippage percentage instead of a
        // price.
        var data = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["amount"] = QuantityRule.Format(quantity),
            ["client_order_id"] = id.ToString("D"),
            ["reduce_only"] = true,
            ["side"] = buy ? "bid" : "ask",
            ["slippage_percent"] = QuantityRule.Format(slippagePercent),
            ["symbol"] = symbol
        };
        return SignOrder(data, timestamp, "create_market_order");
    }

    private string SignOrder(SortedDictionary<string, object?> data, long timestamp, string type)
    {
        // Anonymous-type properties serialize in declaration order, which here is already
        // alphabetical.
        var header = new
        {
            data,
            expiry_window = ExpiryWindow,
            timestamp,
            type
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(header);
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // These fields are added only after the payload bytes were signed, so they lie outside the
        // signed data. The returned body is the flat, sorted map.
        data["account"] = _account;
        data["agent_wallet"] = _agent;
        data["expiry_window"] = ExpiryWindow;
        data["timestamp"] = timestamp;
        data["signature"] = Ed25519Base58.Encode(signer.GenerateSignature());
        return JsonSerializer.Serialize(data);
    }
}

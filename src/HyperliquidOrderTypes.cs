namespace bianokxnew;

// Order fields: asset, isBuy, limitPx, sz, reduceOnly, orderType, cloid.
sealed record HyperliquidOrderWire(int a, bool b, string p, string s, bool r,
    HyperliquidOrderType t, string c);
/// <summary>
/// Field names are written verbatim as msgpack keys, so renaming them breaks the signed payload.
/// </summary>
sealed record HyperliquidOrderType(HyperliquidLimit limit);   // {"limit":{"tif":...}}
sealed record HyperliquidLimit(string tif);
sealed record HyperliquidSignature(string r, string s, int v);

/*
 * Keeps per-symbol dYdX order books built from parsed websocket JSON and reports the best bid and
 * ask through a caller-supplied callback after each snapshot or update. Publish is the only entry
 * point: a 'connected' frame with message_id 0 must arrive first and fixes the connection id, and
 * each symbol needs a 'subscribed' snapshot before its deltas. _books and _connectionId persist
 * across calls with no reset, so an instance follows one connection. Malformed or out-of-order
 * frames throw InvalidDataException.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace bianokxnew;

// dYdX v4 盘口协议状态机，不处理连接、签名或下单。
internal sealed class DydxBookMessages
{
    internal const string Channel = "v4_orderbook";
    private readonly HashSet<string> _symbols;
    private readonly Dictionary<string, Depth> _books; // key dYdX symbol
    /// <summary>
    /// Null until the first 'connected' frame, so any earlier frame fails the mismatch check.
    /// </summary>
    private string? _connectionId;

    public DydxBookMessages(string[] symbols)
    {
        _symbols = new HashSet<string>(symbols, StringComparer.Ordinal);
        _books = new Dictionary<string, Depth>(StringComparer.Ordinal);
    }

    internal void Publish(JsonElement root, DateTimeOffset observedAt, Action<string, MarketBookSnapshot> publish)
    {
        var type = Text(root, "type");
        if (type == "error") throw new InvalidDataException("dYdX 拒绝盘口订阅或连接。");
        var connectionId = Text(root, "connection_id");
        var messageId = Field(root, "message_id");
        // Missing fields come back as "" or an Undefined element, so every frame, even one later
        // ignored, needs both values.
        if (connectionId.Length == 0 || messageId.ValueKind != JsonValueKind.Number || !messageId.TryGetInt64(out var sequence))
            throw new InvalidDataException("dYdX 盘口消息缺少连接或序号。");
        if (type == "connected" && _connectionId == null && sequence == 0)
        {
            _connectionId = connectionId;
            return;
        }
        if (_connectionId != connectionId) throw new InvalidDataException("dYdX 盘口连接标识不匹配。");
        var symbol = Text(root, "id");
        // Runs after the connection check, so frames for other channels or symbols must still
        // belong to this connection.
        if (Text(root, "channel") != Channel || !_symbols.Contains(symbol)) return;
        var contents = Field(root, "contents");
        switch (type)
        {
            case "subscribed":
            {
                // The snapshot's message_id seeds LastMessageId, which every later delta must
                // exceed.
                if (sequence <= 0 || _books.ContainsKey(symbol))
                    throw new InvalidDataException("dYdX 盘口快照重复或序号无效。");
                var depth = new Depth { LastMessageId = sequence };
                ReadLevels(depth.Bids, Field(contents, "bids"), true);
                ReadLevels(depth.Asks, Field(contents, "asks"), true);
                _books[symbol] = depth;
                break;
            }
            case "channel_data" or "channel_batch_data":
            {
                if (!_books.TryGetValue(symbol, out var depth)) throw new InvalidDataException("dYdX 盘口缺少初始快照。");
                // Ids may skip but not repeat: after a snapshot at 5, a delta at 7 passes and one
                // at 5 throws.
                if (sequence <= depth.LastMessageId) throw new InvalidDataException("dYdX 同合约盘口消息序号倒退。");
                if (type == "channel_data") Update(depth, contents);
                else
                {
                    if (contents.ValueKind != JsonValueKind.Array) throw new InvalidDataException("dYdX 批量盘口消息格式无效。");
                    foreach (var change in contents.EnumerateArray()) Update(depth, change);
                }
                // Set once after the whole batch, so all its changes share one id.
                depth.LastMessageId = sequence;
                break;
            }
            default:
                return;
        }
        var book = _books[symbol];
        // Bids sort descending and asks ascending, so the first key is the best price; an empty
        // side yields 0.
        var bid = book.Bids.FirstOrDefault().Key;
        var ask = book.Asks.FirstOrDefault().Key;
        // For example, bid 100.5 and ask 100.6 give PositionBook(100.5, 100.6); an empty side or
        // ask 100.4 gives the default value.
        publish(symbol, new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default, observedAt));
    }

    private static void Update(Depth depth, JsonElement change)
    {
        if (change.ValueKind != JsonValueKind.Object) throw new InvalidDataException("dYdX 增量盘口消息格式无效。");
        if (change.TryGetProperty("bids", out var bids)) ReadLevels(depth.Bids, bids, false);
        if (change.TryGetProperty("asks", out var asks)) ReadLevels(depth.Asks, asks, false);
    }

    private static void ReadLevels(SortedDictionary<decimal, decimal> side, JsonElement levels, bool snapshot)
    {
        if (levels.ValueKind != JsonValueKind.Array) throw new InvalidDataException("dYdX 盘口档位格式无效。");
        foreach (var item in levels.EnumerateArray())
        {
            // Snapshot levels are objects with price and size; delta levels are [price, size]
            // arrays.
            if (!snapshot && (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() != 2))
                throw new InvalidDataException("dYdX 增量档位格式无效。");
            var rawPrice = snapshot ? Field(item, "price") : item[0];
            var rawSize = snapshot ? Field(item, "size") : item[1];
            // Both quoted strings and JSON numbers parse, since the element's text is read with
            // invariant culture.
            if (!decimal.TryParse(rawPrice.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var price) || price <= 0
                || !decimal.TryParse(rawSize.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size < 0)
                throw new InvalidDataException("dYdX 盘口价格或数量无效。");
            // Size zero deletes the level; any other size replaces it.
            if (size == 0) side.Remove(price);
            else side[price] = size;
        }
        if (side.Count > 20_000) throw new InvalidDataException("dYdX 盘口档位数量超限。");
    }

    private static JsonElement Field(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) ? item : default;

    private static string Text(JsonElement value, string name)
    {
        var item = Field(value, name);
        return item.ValueKind == JsonValueKind.String ? item.GetString()! : "";
    }

    private sealed class Depth
    {
        internal long LastMessageId { get; set; }
        internal SortedDictionary<decimal, decimal> Bids { get; } = new(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
        internal SortedDictionary<decimal, decimal> Asks { get; } = [];
    }
}

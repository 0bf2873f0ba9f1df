/*
 * Turns Bitfinex websocket order-book messages for a fixed set of symbols into best-bid and
 * best-ask snapshots. Read sends JSON objects to ReadControl, which handles errors, info events,
 * flag confirmation, the handshake pong and subscription acknowledgements. JSON arrays are book
 * data, with the channel id first and the sequence and millisecond timestamp last. A single
 * sequence counter covers every channel, so each data message must follow the one before it by
 * exactly one. Data for a channel that has not been acknowledged yet is buffered, then replayed
 * through ApplyBook when its subscribed event arrives.
 */
using System.IO;
using System.Text.Json;

namespace bianokxnew;

internal sealed class BitfinexBookMessages
{
    /// <summary>
    /// A conf event must echo exactly this flags value, compared as the invariant string 98304.
    /// </summary>
    internal const int TimestampAndSequence = 32768 | 65536;
    /// <summary>
    /// Holds the symbols, without the leading t, whose subscribed event has not arrived yet; each
    /// one can be removed only once.
    /// </summary>
    private readonly HashSet<string> _pending;
    private readonly Dictionary<long, Depth> _books;
    /// <summary>
    /// Holds cloned data and server time for each unacknowledged channel, in arrival order: no more
    /// channels than pending symbols, and at most 128 messages each.
    /// </summary>
    private readonly Dictionary<long, List<(JsonElement Data, DateTimeOffset Time)>> _earlyBooks;
    private readonly DateTimeOffset _pingSent;
    /// <summary>
    /// Holds the last accepted sequence across all channels; it stays null until the first data
    /// message, which may start at any positive value.
    /// </summary>
    private long? _sequence;
    /// <summary>
    /// Server time minus local time; it starts at the handshake value and may be replaced by the
    /// pong estimate.
    /// </summary>
    private TimeSpan _offset;

    public BitfinexBookMessages(string[] symbols, TimeSpan handshakeOffset, DateTimeOffset pingSent)
    {
        _pingSent = pingSent;
        _pending = new(symbols, StringComparer.Ordinal);
        _books = [];
        _earlyBooks = [];
        _offset = handshakeOffset;
    }

    internal (string Symbol, MarketBookSnapshot Snapshot)? Read(JsonElement root, DateTimeOffset now)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            return ReadControl(root, now);
        }

        var count = root.ValueKind == JsonValueKind.Array ? root.GetArrayLength() : 0;
        if (count < 4 || root[0].ValueKind != JsonValueKind.Number || !root[0].TryGetInt64(out var channel) ||
            root[count - 2].ValueKind != JsonValueKind.Number || !root[count - 2].TryGetInt64(out var sequence) ||
            MarketExchangeClock.FromUnixMilliseconds(root[count - 1].ToString()) is not { } serverTime)
        {
            throw new InvalidDataException("Bitfinex 盘口消息缺少序号或时间。");
        }

        // A repeat of the last sequence is dropped rather than treated as a gap.
        if (sequence == _sequence)
        {
            return null;
        }
        if (sequence <= 0 || (_sequence.HasValue && sequence != _sequence.Value + 1))
        {
            throw new InvalidDataException("Bitfinex 盘口消息序号中断。");
        }
        // The sequence is committed before the payload is inspected, so heartbeats and buffered
        // data advance it too.
        _sequence = sequence;

        var data = root[1];
        if (data.ValueKind == JsonValueKind.String && data.GetString() == "hb")
        {
            return null;
        }
        if (data.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Bitfinex 盘口数据格式无效。");
        }
        if (_books.TryGetValue(channel, out var depth))
        {
            return ApplyBook(depth, data, serverTime, now);
        }
        if (_pending.Count == 0 || channel <= 0)
        {
            throw new InvalidDataException("Bitfinex 盘口频道尚未确认。");
        }
        if (!_earlyBooks.TryGetValue(channel, out var early))
        {
            if (_earlyBooks.Count >= _pending.Count)
            {
                throw new InvalidDataException("Bitfinex 待确认盘口频道数量超限。");
            }
            _earlyBooks.Add(channel, early = []);
        }
        if (early.Count >= 128)
        {
            throw new InvalidDataException("Bitfinex 盘口订阅确认超时。");
        }
        // Clone lets the element outlive the JsonDocument it was parsed from.
        early.Add((data.Clone(), serverTime));
        return null;
    }

    private (string Instrument, MarketBookSnapshot Book)? ApplyBook(
        Depth depth,
        JsonElement data,
        DateTimeOffset serverTime,
        DateTimeOffset now)
    {
        // Maps server time onto the local clock; with a +250 ms offset, a 12:00:00.500 server
        // stamp becomes 12:00:00.250.
        var observedAt = serverTime - _offset;
        if (depth.ObservedAt is { } previous && observedAt < previous)
        {
            throw new InvalidDataException("Bitfinex 盘口时间倒退。");
        }

        // An empty array or an array of arrays is a full snapshot that replaces both sides; a flat
        // array is a single level update, allowed only after a snapshot.
        if (data.GetArrayLength() == 0 || data[0].ValueKind == JsonValueKind.Array)
        {
            depth.Bids.Clear();
            depth.Asks.Clear();
            foreach (var level in data.EnumerateArray())
            {
                ApplyLevel(depth, level);
            }
        }
        else
        {
            if (depth.ObservedAt is null)
            {
                throw new InvalidDataException("Bitfinex 缺少初始盘口快照。");
            }
            ApplyLevel(depth, data);
        }

        // The time is stored before the freshness check, so a stale message still updates the book
        // and the backward-time guard.
        depth.ObservedAt = observedAt;
        // Only books observed between 8 s before and 2 s after now are returned.
        if (observedAt < now.AddSeconds(-8) ||
            observedAt > now.AddSeconds(2))
        {
            return null;
        }
        // SortedSet Max and Min give 0 on an empty side, so a missing bid or a crossed book yields
        // the default PositionBook. For example, bids {100, 99.5} and asks {100.5} give (100,
        // 100.5).
        var bid = depth.Bids.Max;
        var ask = depth.Asks.Min;
        return (depth.Symbol, new(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default, observedAt));
    }

    private (string Instrument, MarketBookSnapshot Book)? ReadControl(JsonElement root, DateTimeOffset now)
    {
        switch (Field(root, "event"))
        {
            case "error":
                throw new InvalidDataException("Bitfinex 拒绝盘口订阅，代码 " + Field(root, "code") + "。");
            case "info":
                var infoCode = Field(root, "code");
                // These info codes, or a platform status of 0, raise IOException rather than
                // InvalidDataException.
                if (infoCode is "20051" or "20060" or "20061" ||
                    (root.TryGetProperty("platform", out var platform) && Field(platform, "status") == "0"))
                {
                    throw new IOException("Bitfinex 行情服务要求重新连接。");
                }
                return null;
            case "conf":
                var flags = Field(root, "flags");
                if (Field(root, "status") != "OK" ||
                    flags != TimestampAndSequence.ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    throw new InvalidDataException("Bitfinex 未确认盘口消息时间和序号。");
                }
                return null;
            // Only the pong with cid 1 that arrives before any data message adjusts the offset.
            case "pong" when Field(root, "cid") == "1" && !_sequence.HasValue:
                var delay = now - _pingSent;
                if (delay >= TimeSpan.Zero && delay <= TimeSpan.FromSeconds(2) &&
                    MarketExchangeClock.FromUnixMilliseconds(Field(root, "ts")) is { } server)
                {
                    // Assumes the server stamped its reply at the midpoint of the round trip. A
                    // ping at 0 ms, a reply at 200 ms and a ts of 350 ms give 350 - 100 = 250 ms.
                    var offset = server - _pingSent.AddTicks(delay.Ticks / 2);
                    // Estimates beyond 30 s either way are ignored, and the handshake offset stays
                    // in place.
                    if (offset.Duration() <= TimeSpan.FromSeconds(30))
                    {
                        _offset = offset;
                    }
                }
                return null;
            case "subscribed":
                var symbol = Field(root, "symbol");
                // The t prefix is stripped before matching a pending symbol and naming the Depth;
                // NumberStyles.None rejects signs and whitespace in chanId.
                if (Field(root, "channel") != "book" || !symbol.StartsWith('t') ||
                    !_pending.Remove(symbol[1..]) ||
                    !long.TryParse(Field(root, "chanId"), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var channel) ||
                    channel <= 0 || !_books.TryAdd(channel, new(symbol[1..])))
                {
                    throw new InvalidDataException("Bitfinex 盘口订阅与所选合约不符。");
                }
                if (!_earlyBooks.Remove(channel, out var early))
                {
                    return null;
                }
                (string Instrument, MarketBookSnapshot Book)? latest = null;
                // Buffered messages already passed the sequence check in Read and replay in order;
                // only the last result is returned, and it is null if that message was stale.
                foreach (var buffered in early)
                {
                    latest = ApplyBook(_books[channel], buffered.Data, buffered.Time, now);
                }
                return latest;
            default:
                return null;
        }
    }

    private static void ApplyLevel(Depth depth, JsonElement level)
    {
        // A level is price, count, amount; a positive amount selects the bid side and a negative
        // one the ask side.
        if (BitfinexTradingVenue.Number(level, 0) is not { } price || price <= 0 ||
            BitfinexTradingVenue.Number(level, 1) is not { } count || count < 0 ||
            BitfinexTradingVenue.Number(level, 2) is not { } amount || amount == 0)
        {
            throw new InvalidDataException("Bitfinex 盘口档位无效。");
        }
        var side = amount > 0 ? depth.Bids : depth.Asks;
        // Count zero deletes the price; otherwise Add does nothing for a price already present,
        // since only prices are kept, not sizes.
        if (count == 0)
        {
            side.Remove(price);
        }
        else
        {
            side.Add(price);
        }
        if (side.Count > 25)
        {
            throw new InvalidDataException("Bitfinex 一档盘口档位数量超限。");
        }
    }

    /// <summary>
    /// Returns the raw text of a string or number property and an empty string for anything else,
    /// so comparisons against expected values fail.
    /// </summary>
    private static string Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// Holds the price levels of one channel; ObservedAt stays null until the first snapshot is
    /// applied.
    /// </summary>
    private sealed class Depth
    {
        public Depth(string symbol)
        {
            Symbol = symbol;
            Bids = [];
            Asks = [];
        }

        internal string Symbol { get; }
        internal SortedSet<decimal> Bids { get; }
        internal SortedSet<decimal> Asks { get; }
        internal DateTimeOffset? ObservedAt { get; set; }
    }
}

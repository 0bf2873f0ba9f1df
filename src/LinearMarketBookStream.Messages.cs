/*
 * Turns decoded WebSocket JSON from many perpetual-futures venues into (symbol,
 * MarketBookSnapshot) pairs that hold the best bid and ask. PhemexBookMessages handles the
 * column-layout pack feed, and BookMessages handles the rest. In BookMessages, Read throws on a
 * rejection reply and otherwise dispatches by protocol to a Read* method that returns one update
 * or null, while the Publish* methods push several rows through a callback. Every path keeps only
 * requested symbols, and most convert the exchange timestamp to local time by subtracting the
 * clock offset. Stale or repeated updates are dropped using per-symbol state (_lastTimestamp,
 * _sequencedBooks, _tickers) kept across calls on one instance, and RunAsync creates a fresh
 * instance for each connection.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal static partial class LinearMarketBookStream
{
    /// <summary>
    /// Keeps the column layout announced by the last snapshot packet, because incremental packets
    /// send each row as a bare array whose positions only that layout explains; the symbol, bidRp
    /// and askRp cells are then read by index.
    /// </summary>
    internal sealed class PhemexBookMessages(string[] symbols, TimeSpan offset)
    {
        /// <summary>
        /// Ordinal set, so symbol matching is exact and case-sensitive.
        /// </summary>
        private readonly HashSet<string> _symbols = symbols.ToHashSet(StringComparer.Ordinal);
        private TimeSpan _offset = offset;
        /// <summary>
        /// Null until the first valid snapshot; incremental packets that arrive before it are
        /// discarded.
        /// </summary>
        private Layout? _layout;
        /// <summary>
        /// Time of the last accepted packet; a packet must be strictly newer, so a repeated or
        /// reordered packet is dropped as a whole.
        /// </summary>
        private DateTimeOffset _previous;

        /// <summary>
        /// Validates one packet and publishes one snapshot per requested row, using the layout
        /// taken from the latest snapshot packet.
        /// </summary>
        internal void Publish(JsonElement packet, Action<string, MarketBookSnapshot> publish)
        {
            if (packet.ValueKind != JsonValueKind.Object)
                return;
            // Any non-null error member, for example on a subscribe or ping reply, throws and so
            // ends the connection.
            if (packet.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
                throw new InvalidDataException("Phemex 拒绝了盘口订阅或心跳。");
            // Only the pack update method with a convertible nanosecond timestamp newer than the
            // last accepted packet goes further; every other method returns quietly.
            if (PhemexTradingVenue.Text(packet, "method") != "perp_market24h_pack_p.update" ||
                MarketExchangeClock.FromUnixNanoseconds(PhemexTradingVenue.Text(packet, "timestamp"), _offset) is not { } observed || observed <= _previous)
                return;
            var type = PhemexTradingVenue.Text(packet, "type");
            if (type == "snapshot")
            {
                // Reads the column names in order; e.g. fields ["symbol","askRp","bidRp"] give
                // symbol index 0, ask index 1 and bid index 2.
                var fields = packet.GetProperty("fields").EnumerateArray().Select(field => field.GetString()).ToArray();
                var symbol = Array.IndexOf(fields, "symbol");
                var bid = Array.IndexOf(fields, "bidRp");
                var ask = Array.IndexOf(fields, "askRp");
                // A missing required column or a duplicated column name makes the indices
                // ambiguous, so the packet throws instead of being skipped.
                if (symbol < 0 || bid < 0 || ask < 0 || fields.Distinct(StringComparer.Ordinal).Count() != fields.Length)
                    throw new InvalidDataException("Phemex 盘口字段无法识别。");
                // Replaces any earlier layout; every later incremental row is read with this one.
                _layout = new Layout(fields.Length, symbol, bid, ask);
            }
            else if (type != "incremental")
                return;
            // An incremental packet before any snapshot has no layout and is ignored without
            // advancing _previous.
            if (_layout is not { } layout)
                return;
            // Advanced only once the packet is usable, so an ignored packet cannot block a later
            // one.
            _previous = observed;
            // A row must be an array exactly as wide as the layout, with a string in the symbol
            // cell that names a requested symbol; other rows are skipped silently.
            foreach (var row in packet.GetProperty("data").EnumerateArray()
                .Where(row => row.ValueKind == JsonValueKind.Array && row.GetArrayLength() == layout.Count &&
                              row[layout.Symbol].ValueKind == JsonValueKind.String &&
                              row[layout.Symbol].GetString() is { } symbol && _symbols.Contains(symbol)))
            {
                // A failed parse leaves 0, which produces an empty book below instead of an
                // exception.
                decimal.TryParse(row[layout.Bid].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var bid);
                decimal.TryParse(row[layout.Ask].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ask);
                var symbol = row[layout.Symbol].GetString()!;
                // This feed carries no sizes, so the book is kept only when bid is positive and
                // ask is not below bid; e.g. bid 10 and ask 9.9 publish an empty book that still
                // carries the packet time.
                publish(symbol, new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default,
                    observed));
            }
        }

        /// <summary>
        /// Column count and the indices of the three cells read from each row.
        /// </summary>
        private sealed record Layout(int Count, int Symbol, int Bid, int Ask);
    }

    internal sealed partial class BookMessages(string[] symbols, Protocol protocol, TimeSpan offset,
        IReadOnlyDictionary<string, int>? lighterMarkets = null, DateTimeOffset? lighterSubscribedAt = null)
    {
        /// <summary>
        /// Raw requested array; PublishWhitebit checks its length to know whether RunAsync
        /// subscribed symbols one at a time.
        /// </summary>
        private string[] _requestedSymbols { get; } = symbols;
        private Protocol _protocol { get; } = protocol;
        private TimeSpan _offset { get; } = offset;
        /// <summary>
        /// Market id per symbol, used by ReadLighter to check the channel name.
        /// </summary>
        private IReadOnlyDictionary<string, int>? _lighterMarkets { get; } = lighterMarkets;
        /// <summary>
        /// Time the Lighter subscriptions started; set only when the handshake gave no server date,
        /// and used once to calibrate _lighterOffset.
        /// </summary>
        private DateTimeOffset? _lighterSubscribedAt { get; } = lighterSubscribedAt;
        private readonly HashSet<string> _symbols = symbols.ToHashSet(StringComparer.Ordinal);
        /// <summary>
        /// Last merged full quote per symbol for ReadTicker, so a delta can be applied on top of
        /// it.
        /// </summary>
        private readonly Dictionary<string, TickerState> _tickers =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Last accepted update id and timestamp per symbol, checked and advanced by
        /// AcceptSequence.
        /// </summary>
        private readonly Dictionary<string, (long Id, DateTimeOffset Stamp)> _sequencedBooks =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Last accepted timestamp per symbol, shared by AcceptTimestamp, ReadOrangex and
        /// PublishTapbit; each writer rejects older stamps, so a symbol's stamp never moves
        /// backwards.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _lastTimestamp = new(StringComparer.Ordinal);
        /// <summary>
        /// Last Extended sequence number; it starts at 0, so the first message must carry seq 1.
        /// </summary>
        private long _extendedSequence;
        /// <summary>
        /// Offset measured from the Lighter subscription reply; once set it replaces _offset for
        /// every later Lighter message.
        /// </summary>
        private TimeSpan? _lighterOffset;

        /// <summary>
        /// Entry point for the protocols that return at most one update per message; a rejection
        /// throws InvalidDataException and ends the connection.
        /// </summary>
        internal (string Symbol, MarketBookSnapshot Snapshot)? Read(JsonElement root)
        {
            // Rejections shared by several venues are checked first: success false, an error
            // object, a Gate subscribe reply whose result status is not success, or a Bitget error
            // event. && binds tighter than ||, so each protocol test guards only its own clause.
            if (Field(root, "success") is { ValueKind: JsonValueKind.False } ||
                Field(root, "error") is { ValueKind: JsonValueKind.Object } ||
                _protocol == Protocol.Gate && Text(root, "event") == "subscribe" &&
                    Text(Field(root, "result"), "status") != "success" ||
                _protocol == Protocol.Bitget && Text(root, "event") == "error")
                throw new InvalidDataException("交易所拒绝订阅盘口。");
            // Bybit and any protocol without its own arm fall to ReadTicker, where a message of
            // another shape fails the topic check and returns null. OrangeX receives the current
            // time for its freshness window.
            return _protocol switch
            {
                Protocol.Gate => ReadGate(root),
                Protocol.Bitget => ReadBitget(root),
                Protocol.Mexc or Protocol.Bydfi => ReadMexc(root),
                Protocol.Aster => ReadAster(root),
                Protocol.Bitunix => ReadBitunix(root),
                Protocol.Deribit => ReadDeribit(root),
                Protocol.Bitmart => ReadBitmart(root),
                Protocol.Toobit => ReadToobit(root),
                Protocol.Xt => ReadXt(root),
                Protocol.Backpack => ReadBackpack(root),
                Protocol.Hyperliquid => ReadHyperliquid(root),
                Protocol.Pacifica => ReadPacifica(root),
                Protocol.Extended => ReadExtended(root),
                Protocol.Lighter => ReadLighter(root),
                Protocol.OrangeX => ReadOrangex(root, DateTimeOffset.UtcNow),
                _ => ReadTicker(root)
            };
        }

        /// <summary>
        /// Reply to the {method: ping} message; RunAsync checks it for Mexc, Bydfi, Hyperliquid and
        /// Pacifica.
        /// </summary>
        internal static bool IsChannelPong(JsonElement root) => Text(root, "channel") == "pong";

        /// <summary>
        /// Matches the Bitunix ping echo, which must carry a positive numeric pong stamp.
        /// </summary>
        internal static bool IsBitunixPong(JsonElement root) =>
            Text(root, "op") == "ping" && long.TryParse(Text(root, "pong"), out var stamp) && stamp > 0;

        /// <summary>
        /// Matches the reply to the public/test request that KeepAliveAsync sends with id 0; a
        /// non-empty result.version is required as well.
        /// </summary>
        internal static bool IsDeribitPong(JsonElement root) =>
            Text(root, "id") == "0" && Text(Field(root, "result"), "version").Length > 0;

        /// <summary>
        /// req_id 0 ties the reply to the ping that KeepAliveAsync sends.
        /// </summary>
        internal static bool IsKrakenPong(JsonElement root) =>
            Text(root, "method") == "pong" && Text(root, "req_id") == "0";

        /// <summary>
        /// The reply arrives in the System group, with data starting with pong+.
        /// </summary>
        internal static bool IsBitmartPong(JsonElement root) =>
            Text(root, "group") == "System" && Text(root, "data").StartsWith("pong+", StringComparison.Ordinal);

        /// <summary>
        /// id 0 ties the reply to the ping that KeepAliveAsync sends.
        /// </summary>
        internal static bool IsWhitebitPong(JsonElement root) =>
            Text(root, "id") == "0" && Text(root, "result") == "pong";

        /// <summary>
        /// Toobit answers the {"ping": time} heartbeat with {"pong": time}.
        /// </summary>
        internal static bool IsToobitPong(JsonElement root) =>
            long.TryParse(Text(root, "pong"), out var stamp) && stamp > 0;

        /// <summary>
        /// Here the server pings the client; RunAsync answers each ping with a pong message.
        /// </summary>
        internal static bool IsLighterPing(JsonElement root) => Text(root, "type") == "ping";

        /// <summary>
        /// Here too the server pings; RunAsync answers with a pong carrying local time in
        /// milliseconds.
        /// </summary>
        internal static bool IsOrderlyPing(JsonElement root) => Text(root, "event") == "ping";

        /// <summary>
        /// id 0 matches the /public/ping request; the result may be an object or a string.
        /// </summary>
        internal static bool IsOrangexPong(JsonElement root) =>
            Text(root, "id") == "0" && Field(root, "result").ValueKind is JsonValueKind.Object or JsonValueKind.String;

        /// <summary>
        /// Parses one ticker subscription push for a USDT perpetual. now is passed in so the age
        /// check uses a single clock reading.
        /// </summary>
        internal (string Symbol, MarketBookSnapshot Snapshot)? ReadOrangex(JsonElement root, DateTimeOffset now)
        {
            if (Text(root, "method") != "subscription")
                return null;
            var message = Field(root, "params");
            var row = Field(message, "data");
            var symbol = Text(row, "instrument_name");
            // The channel must echo ticker.<symbol>.raw as sent by RunAsync, and requested symbols
            // without the -USDT-PERPETUAL suffix are ignored.
            if (!_symbols.Contains(symbol) || !symbol.EndsWith("-USDT-PERPETUAL", StringComparison.Ordinal) ||
                Text(message, "channel") != CryptoComTickerPrefix + symbol + ".raw" ||
                MarketExchangeClock.FromUnixMilliseconds(Text(row, "timestamp")) is not { } observed)
                return null;
            // Age on the exchange clock, found as local now plus offset minus the exchange time.
            // An age over 5 s, or more than 2 s into the future, is dropped; e.g. with offset +1 s
            // and an exchange stamp 3 s behind local now, the age is 4 s and passes.
            var adjusted = now + _offset - observed;
            if (adjusted > TimeSpan.FromSeconds(5) || adjusted < TimeSpan.FromSeconds(-2))
                return null;
            // Converted to local time before storing, so _lastTimestamp and the snapshot both use
            // the local clock.
            var stamp = observed - _offset;
            // Only strictly older stamps are dropped; an equal stamp is published again.
            if (_lastTimestamp.TryGetValue(symbol, out var old) && old > stamp)
                return null;
            _lastTimestamp[symbol] = stamp;
            // Any state other than open publishes an empty book with the stamp, so a halted
            // instrument is reported without a quote.
            var book = Text(row, "state") == "open" ? Snapshot(Number(row, "best_bid_price"),
                Number(row, "best_bid_amount"), Number(row, "best_ask_price"), Number(row, "best_ask_amount"), stamp) :
                new MarketBookSnapshot(default, stamp);
            return (symbol, book);
        }

        /// <summary>
        /// Handles ticker pushes that may carry many rows and publishes them one by one, from
        /// either a per-symbol topic or the all-symbols topic.
        /// </summary>
        internal void PublishTapbit(JsonElement root, DateTimeOffset now,
            Action<string, MarketBookSnapshot> publish)
        {
            // A false success flag or an error event throws, ending the connection.
            if (Field(root, "success").ValueKind == JsonValueKind.False || Text(root, "event") == "error")
                throw new InvalidDataException("Tapbit 拒绝订阅永续盘口。");
            var topic = Text(root, "topic");
            // The prefix test admits both usdt/ticker.<symbol> and usdt/ticker.all; a non-array
            // data member is ignored.
            if (!topic.StartsWith(TapbitTickerPrefix, StringComparison.Ordinal) ||
                Field(root, "data") is not { ValueKind: JsonValueKind.Array } rows)
                return;
            foreach (var row in rows.EnumerateArray())
            {
                var symbol = Text(row, "symbol");
                // Unless the topic is the all feed, each row's symbol must match its own topic.
                if (!_symbols.Contains(symbol) || topic != "usdt/ticker.all" && topic != TapbitTickerPrefix + symbol ||
                    MarketExchangeClock.FromUnixMilliseconds(Text(row, "timestamp")) is not { } observed)
                    continue;
                // The same age window as ReadOrangex: from 2 s ahead to 5 s behind the
                // exchange-adjusted local clock.
                var adjusted = now + _offset - observed;
                if (adjusted > TimeSpan.FromSeconds(5) || adjusted < TimeSpan.FromSeconds(-2))
                    continue;
                // The stamp is stored and published on the local clock.
                var stamp = observed - _offset;
                if (_lastTimestamp.TryGetValue(symbol, out var old) && old > stamp)
                    continue;
                _lastTimestamp[symbol] = stamp;
                publish(symbol, Snapshot(Number(row, "bestBidPrice"), Number(row, "bestBidVolume"),
                    Number(row, "bestAskPrice"), Number(row, "bestAskVolume"), stamp));
            }
        }

        /// <summary>
        /// bbo must be a two-element array [bid, ask]. A null side fails the object test in Field,
        /// so its price reads as 0 and the result is an empty book.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadHyperliquid(JsonElement root)
        {
            var data = Field(root, "data");
            var bbo = Field(data, "bbo");
            var symbol = Text(data, "coin");
            // The recency and ordering checks use exchange time; only the published stamp is
            // shifted to local time.
            if (Text(root, "channel") != "bbo" || !_symbols.Contains(symbol) || bbo.ValueKind != JsonValueKind.Array ||
                bbo.GetArrayLength() != 2 || MarketExchangeClock.FromUnixMilliseconds(Text(data, "time")) is not { } observed ||
                !AcceptRecentTimestamp(symbol, observed))
                return null;
            var bid = bbo[0];
            var ask = bbo[1];
            return (symbol, Snapshot(Number(bid, "px"), Number(bid, "sz"), Number(ask, "px"),
                Number(ask, "sz"), observed - _offset));
        }

        /// <summary>
        /// Requires a recent timestamp and a newer li update id; a message on the error channel
        /// throws.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadPacifica(JsonElement root)
        {
            var channel = Text(root, "channel");
            if (channel == "error")
                throw new InvalidDataException("Pacifica 拒绝订阅盘口。");
            var data = Field(root, "data");
            var symbol = Text(data, "s");
            // The recency check runs before AcceptSequence, so a stale message cannot advance the
            // stored id.
            if (channel != "bbo" || !_symbols.Contains(symbol) || MarketExchangeClock.FromUnixMilliseconds(Text(data, "t")) is not { } observed ||
                !IsRecentTimestamp(observed) || !AcceptSequence(symbol, Text(data, "li"), observed))
                return null;
            return (symbol, Snapshot(Number(data, "b"), Number(data, "B"), Number(data, "a"),
                Number(data, "A"), observed - _offset));
        }

        /// <summary>
        /// The seq check runs before any filtering, so every message, even one dropped below, must
        /// continue the count. A gap or a non-numeric seq throws; e.g. after seq 4 a message with
        /// seq 6 ends the connection.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadExtended(JsonElement root)
        {
            if (!long.TryParse(Text(root, "seq"), NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) ||
                sequence != _extendedSequence + 1)
                throw new InvalidDataException("Extended 盘口消息序号不连续。");
            _extendedSequence = sequence;
            var data = Field(root, "data");
            var symbol = Text(data, "m");
            var bids = Field(data, "b");
            var asks = Field(data, "a");
            // Only SNAPSHOT messages are used, and each side may hold at most one level, which
            // matches depth=1 in the stream address; more levels cause the message to be skipped.
            if (Text(root, "type") != "SNAPSHOT" || !_symbols.Contains(symbol) || bids.ValueKind != JsonValueKind.Array ||
                bids.GetArrayLength() > 1 || asks.ValueKind != JsonValueKind.Array || asks.GetArrayLength() > 1 ||
                MarketExchangeClock.FromUnixMilliseconds(Text(root, "ts")) is not { } observed ||
                !AcceptRecentTimestamp(symbol, observed))
                return null;
            // An empty side becomes a default element, whose price reads as 0 and so yields an
            // empty book.
            var bid = bids.GetArrayLength() == 0 ? default : bids[0];
            var ask = asks.GetArrayLength() == 0 ? default : asks[0];
            return (symbol, Snapshot(Number(bid, "p"), Number(bid, "q"), Number(ask, "p"), Number(ask, "q"),
                observed - _offset));
        }

        /// <summary>
        /// Parses ticker replies and updates, and may calibrate this connection's own clock offset
        /// from the first subscription reply.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadLighter(JsonElement root)
        {
            var type = Text(root, "type");
            if (type == "error")
                throw new InvalidDataException("Lighter 拒绝订阅盘口。");
            if (type != "subscribed/ticker" && type != "update/ticker")
                return null;
            var data = Field(root, "ticker");
            var symbol = Text(data, "s");
            // The symbol must map to a market id and the channel must be ticker:<id>. The ticker
            // time is in microseconds and the message time in milliseconds.
            if (!_symbols.Contains(symbol) || _lighterMarkets is null || !_lighterMarkets.TryGetValue(symbol, out var market) ||
                Text(root, "channel") != "ticker:" + market.ToString(CultureInfo.InvariantCulture) ||
                MarketExchangeClock.FromUnixMicroseconds(Text(data, "last_updated_at")) is not { } observed ||
                MarketExchangeClock.FromUnixMilliseconds(Text(root, "timestamp")) is not { } messageAt)
                return null;
            var received = DateTimeOffset.UtcNow;
            // Only a subscribed/ticker reply calibrates, and only when a start time was supplied
            // and no offset is known yet. The message time is compared with the midpoint between
            // subscribing and receiving; e.g. 400 ms elapsed and a message time 1.2 s after the
            // start gives 1.2 s − 0.2 s = 1 s.
            if (_lighterSubscribedAt is { } subscribedAt && _lighterOffset is null && type == "subscribed/ticker")
            {
                var elapsed = received - subscribedAt;
                var sample = messageAt - subscribedAt.AddTicks(elapsed.Ticks / 2);
                // A round trip over 2 s, a negative one, or an offset beyond 30 s either way is
                // not stored; _offset stays in use and a later subscribed/ticker reply may try
                // again.
                if (elapsed >= TimeSpan.Zero && elapsed <= TimeSpan.FromSeconds(2) &&
                    sample.Duration() <= TimeSpan.FromSeconds(30))
                    _lighterOffset = sample;
            }
            var clockOffset = _lighterOffset ?? _offset;
            var adjusted = received + clockOffset;
            // The ticker update may lie at most 1 ms after the message time, must fall between 8 s
            // before and 2 s after the adjusted local clock, and must carry a new nonce under
            // AcceptSequence.
            if (observed > messageAt.AddMilliseconds(1) || observed < adjusted.AddSeconds(-8) ||
                observed > adjusted.AddSeconds(2) || !AcceptSequence(symbol, Text(root, "nonce"), observed))
                return null;
            var bid = Field(data, "b");
            var ask = Field(data, "a");
            // Converted back to local time with the same offset used for the window check.
            return (symbol, Snapshot(Number(bid, "price"), Number(bid, "size"), Number(ask, "price"),
                Number(ask, "size"), observed - clockOffset));
        }

        internal void PublishOrderly(JsonElement root, Action<string, MarketBookSnapshot> publish)
        {
            if (Text(root, "event") == "subscribe" && Field(root, "success").ValueKind == JsonValueKind.False)
                throw new InvalidDataException("Orderly 拒绝订阅盘口。");
            var topic = Text(root, "topic");
            // All rows share the message's ts, so recency is checked once here and ordering per
            // symbol inside PublishRow.
            if (MarketExchangeClock.FromUnixMilliseconds(Text(root, "ts")) is not { } observed ||
                !IsRecentTimestamp(observed))
                return;
            void PublishRow(JsonElement row)
            {
                var symbol = Text(row, "symbol");
                if (!_symbols.Contains(symbol) || !AcceptTimestamp(symbol, observed))
                    return;
                publish(symbol, Snapshot(Number(row, "bid"), Number(row, "bidSize"), Number(row, "ask"),
                    Number(row, "askSize"), observed - _offset));
            }

            var data = Field(root, "data");
            // RunAsync subscribes to bbos when more than 8 symbols are requested, and that topic
            // carries an array of rows. The per-symbol topic carries a single object whose own
            // symbol must form the topic name.
            if (topic == OrderlyBooksTopic && data.ValueKind == JsonValueKind.Array)
                foreach (var row in data.EnumerateArray())
                    PublishRow(row);
            else if (topic == Text(data, "symbol") + OrderlyBookSuffix)
                PublishRow(data);
        }

        /// <summary>
        /// T is in microseconds. The stream must be bookTicker.&lt;symbol&gt;, the event type
        /// bookTicker, and u a new update id.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadBackpack(JsonElement root)
        {
            var data = Field(root, "data");
            var symbol = Text(data, "s");
            if (!_symbols.Contains(symbol) || Text(root, "stream") != BackpackBookPrefix + symbol ||
                Text(data, "e") != ToobitBookTopic || MarketExchangeClock.FromUnixMicroseconds(Text(data, "T")) is not { } observed ||
                !IsRecentTimestamp(observed) || !AcceptSequence(symbol, Text(data, "u"), observed))
                return null;
            return (symbol, Snapshot(Number(data, "b"), Number(data, "B"), Number(data, "a"),
                Number(data, "A"), observed - _offset));
        }

        /// <summary>
        /// Reads push responses whose action is PO and message Success; each entry's d object
        /// describes one instrument.
        /// </summary>
        internal void PublishDeepcoin(JsonElement root, Action<string, MarketBookSnapshot> publish)
        {
            var rows = Field(root, "r");
            if (Text(root, "a") != "PO" || Text(root, "m") != "Success" || rows.ValueKind != JsonValueKind.Array)
                return;
            foreach (var response in rows.EnumerateArray())
            {
                var row = Field(response, "d");
                var futuresCode = Text(row, "I");
                if (!futuresCode.EndsWith("USDT", StringComparison.Ordinal))
                    continue;
                // Maps the venue code back to the requested form, e.g. BTCUSDT to BTC-USDT-SWAP,
                // the reverse of the filter RunAsync builds when subscribing.
                var symbol = futuresCode[..^4] + "-USDT-SWAP";
                if (!_symbols.Contains(symbol) || MarketExchangeClock.FromUnixMilliseconds(Text(row, "U")) is not { } observed ||
                    !AcceptRecentTimestamp(symbol, observed))
                    continue;
                var bid = Number(row, "BP1");
                var ask = Number(row, "AP1");
                // Only level-one prices are read, so the book needs bid > 0 and ask ≥ bid, with no
                // size checks.
                publish(symbol, new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default,
                    observed - _offset));
            }
        }

        /// <summary>
        /// A non-empty code other than 0 is a rejection. The symbol is uppercased to match the
        /// requested set, while the event check uses it as received; e.g. s btc_usdt must arrive
        /// with event depth@btc_usdt,5.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadXt(JsonElement root)
        {
            var code = Text(root, "code");
            if (code is { Length: > 0 } && code != "0")
                throw new InvalidDataException("XT 拒绝订阅盘口。");
            var data = Field(root, "data");
            var exchangeSymbol = Text(data, "s");
            var symbol = exchangeSymbol.ToUpperInvariant();
            if (!_symbols.Contains(symbol) || Text(root, "topic") != "depth" ||
                Text(root, "event") != XtDepthPrefix + exchangeSymbol + XtDepthLevels ||
                MarketExchangeClock.FromUnixMilliseconds(Text(data, "t")) is not { } observed ||
                !IsRecentTimestamp(observed) || !AcceptSequence(symbol, Text(data, "id"), observed))
                return null;
            // Level takes the top entry of each side.
            var bid = Level(Field(data, "b"));
            var ask = Level(Field(data, "a"));
            return (symbol, Snapshot(bid.Price, bid.Quantity, ask.Price, ask.Quantity, observed - _offset));
        }

        /// <summary>
        /// The topic and the event type must both be bookTicker.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadToobit(JsonElement root)
        {
            var data = Field(root, "data");
            var symbol = Text(data, "s");
            if (!_symbols.Contains(symbol) || Text(root, "topic") != ToobitBookTopic ||
                Text(data, "e") != ToobitBookTopic || MarketExchangeClock.FromUnixMilliseconds(Text(data, "t")) is not { } observed ||
                !AcceptRecentTimestamp(symbol, observed))
                return null;
            return (symbol, Snapshot(Number(data, "b"), Number(data, "bq"), Number(data, "a"),
                Number(data, "aq"), observed - _offset));
        }

        /// <summary>
        /// Publishes positional bookTicker_update rows and tolerates one kind of per-symbol
        /// subscribe error.
        /// </summary>
        internal void PublishWhitebit(JsonElement root, Action<string, MarketBookSnapshot> publish)
        {
            // Times are fractional seconds; e.g. 1.25 becomes the Unix epoch plus 12,500,000
            // ticks. Zero, negative or out-of-range values give null, and the row is skipped.
            static DateTimeOffset? WhitebitTime(JsonElement value)
            {
                var seconds = Number(value);
                return seconds > 0 && seconds <= DateTimeOffset.MaxValue.ToUnixTimeSeconds()
                    ? DateTimeOffset.UnixEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond))
                    : null;
            }

            var error = Field(root, "error");
            if (error.ValueKind == JsonValueKind.Object)
            {
                // Code 1 is ignored only when 40 or fewer symbols were requested, the case in
                // which RunAsync subscribes each symbol separately, so one refused symbol leaves
                // the others running; any other error throws.
                if (Text(error, "code") == "1" && _requestedSymbols.Length <= 40)
                    return;
                throw new InvalidDataException("WhiteBIT 拒绝订阅盘口。");
            }
            var rows = Field(root, "params");
            if (Text(root, "method") != "bookTicker_update" || rows.ValueKind != JsonValueKind.Array)
                return;
            foreach (var row in rows.EnumerateArray())
            {
                // Each row is an array: [0] and [1] are times, [2] is the symbol, [3] the update
                // id, and [4] to [7] are bid price, bid size, ask price and ask size. The first
                // time may not be after the second, the second must be recent, and the id is
                // ordered against the first time.
                if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 8 ||
                    row[2].ValueKind != JsonValueKind.String || row[2].GetString() is not { } symbol ||
                    !_symbols.Contains(symbol) || WhitebitTime(row[0]) is not { } stamp ||
                    WhitebitTime(row[1]) is not { } updatedAt || stamp > updatedAt || !IsRecentTimestamp(updatedAt) ||
                    !AcceptSequence(symbol, row[3].ToString(), stamp))
                    continue;
                // The second time, moved to the local clock, stamps the snapshot.
                publish(symbol, Snapshot(Number(row[4]), Number(row[5]), Number(row[6]), Number(row[7]),
                    updatedAt - _offset));
            }
        }

        /// <summary>
        /// group must be futures/bookticker:&lt;symbol&gt;, and ms_t is the time in milliseconds.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadBitmart(JsonElement root)
        {
            var data = Field(root, "data");
            var symbol = Text(data, "symbol");
            if (!_symbols.Contains(symbol) || Text(root, "group") != BitmartBookPrefix + symbol ||
                MarketExchangeClock.FromUnixMilliseconds(Text(data, "ms_t")) is not { } observed ||
                !AcceptRecentTimestamp(symbol, observed))
                return null;
            return (symbol, Snapshot(Number(data, "best_bid_price"), Number(data, "best_bid_vol"),
                Number(data, "best_ask_price"), Number(data, "best_ask_vol"), observed - _offset));
        }

        /// <summary>
        /// Returns the positive id of a successful public/heartbeat so RunAsync can echo it in
        /// public/respond-heartbeat; any other message gives null.
        /// </summary>
        internal static long? CryptoComHeartbeatId(JsonElement root) =>
            Text(root, "method") == "public/heartbeat" && Text(root, "code") == "0" &&
                long.TryParse(Text(root, "id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
                id > 0 ? id : null;

        internal void PublishCryptoCom(JsonElement root, Action<string, MarketBookSnapshot> publish)
        {
            // Pushes arrive with method subscribe, so other methods return here; a subscribe
            // message with a non-zero code throws.
            if (Text(root, "method") != "subscribe")
                return;
            if (Text(root, "code") != "0")
                throw new InvalidDataException("Crypto.com 拒绝订阅盘口。");
            var result = Field(root, "result");
            var symbol = Text(result, "instrument_name");
            var data = Field(result, "data");
            // The result must name a requested instrument on the ticker channel under subscription
            // ticker.<symbol>, and each row must repeat that symbol in i. Prices are b and k, with
            // sizes bs and ks.
            if (!_symbols.Contains(symbol) || Text(result, "channel") != "ticker" ||
                Text(result, "subscription") != CryptoComTickerPrefix + symbol || data.ValueKind != JsonValueKind.Array)
                return;
            foreach (var row in data.EnumerateArray())
            {
                if (Text(row, "i") != symbol || MarketExchangeClock.FromUnixMilliseconds(Text(row, "t")) is not { } observed ||
                    !AcceptRecentTimestamp(symbol, observed))
                    continue;
                publish(symbol, Snapshot(Number(row, "b"), Number(row, "bs"), Number(row, "k"),
                    Number(row, "ks"), observed - _offset));
            }
        }

        /// <summary>
        /// Handles ticker snapshot and update messages, each of which may hold several rows.
        /// </summary>
        internal void PublishKraken(JsonElement root, Action<string, MarketBookSnapshot> publish)
        {
            var data = Field(root, "data");
            if (Text(root, "channel") != "ticker" || Text(root, "type") is not ("snapshot" or "update") ||
                data.ValueKind != JsonValueKind.Array)
                return;
            foreach (var row in data.EnumerateArray())
            {
                var symbol = Text(row, "symbol");
                // timestamp is a text date, parsed as UTC when it carries no zone.
                if (!_symbols.Contains(symbol) ||
                    !DateTimeOffset.TryParse(Text(row, "timestamp"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var observed) || !AcceptRecentTimestamp(symbol, observed))
                    continue;
                // A suspended instrument publishes an empty book with its time.
                var snapshot = Field(row, "suspended").ValueKind == JsonValueKind.True
                    ? new MarketBookSnapshot(default, observed - _offset)
                    : Snapshot(Number(row, "bid"), Number(row, "bid_qty"), Number(row, "ask"),
                        Number(row, "ask_qty"), observed - _offset);
                publish(symbol, snapshot);
            }
        }

        /// <summary>
        /// Recency is tested before _lastTimestamp is touched, so a stale message never moves the
        /// per-symbol stamp.
        /// </summary>
        private bool AcceptRecentTimestamp(string symbol, DateTimeOffset stamp) =>
            IsRecentTimestamp(stamp) && AcceptTimestamp(symbol, stamp);

        /// <summary>
        /// stamp is on the exchange clock, so local now is shifted by _offset, and the window runs
        /// from 8 s before to 2 s after. E.g. with offset −0.5 s, a stamp 9 s behind local now is
        /// 8.5 s behind the adjusted clock and is rejected.
        /// </summary>
        private bool IsRecentTimestamp(DateTimeOffset stamp)
        {
            var adjusted = DateTimeOffset.UtcNow + _offset;
            return stamp >= adjusted.AddSeconds(-8) && stamp <= adjusted.AddSeconds(2);
        }

        /// <summary>
        /// Only per-symbol ordering applies here, with no recency window; the channel must be
        /// quote.&lt;symbol&gt;.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadDeribit(JsonElement root)
        {
            if (Text(root, "method") != "subscription")
                return null;
            var wrapper = Field(root, "params");
            var data = Field(wrapper, "data");
            var symbol = Text(data, "instrument_name");
            if (!_symbols.Contains(symbol) || Text(wrapper, "channel") != "quote." + symbol ||
                MarketExchangeClock.FromUnixMilliseconds(Text(data, "timestamp")) is not { } observed ||
                !AcceptTimestamp(symbol, observed))
                return null;
            return (symbol, Snapshot(Number(data, "best_bid_price"), Number(data, "best_bid_amount"),
                Number(data, "best_ask_price"), Number(data, "best_ask_amount"), observed - _offset));
        }

        /// <summary>
        /// An error op, a non-zero code or data.result false throws. Pushes on depth_book1 carry
        /// symbol and ts at the top level and the levels inside data.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadBitunix(JsonElement root)
        {
            var operation = Text(root, "op");
            var data = Field(root, "data");
            if (operation == "error" || Text(root, "code") is { Length: > 0 } code && code != "0" ||
                Field(data, "result").ValueKind == JsonValueKind.False)
                throw new InvalidDataException("Bitunix 拒绝了盘口连接或订阅。");
            var symbol = Text(root, "symbol");
            if (Text(root, "ch") != BitunixChannel || !_symbols.Contains(symbol) ||
                MarketExchangeClock.FromUnixMilliseconds(Text(root, "ts")) is not { } observed ||
                !AcceptTimestamp(symbol, observed))
                return null;
            var bid = Level(Field(data, "b"));
            var ask = Level(Field(data, "a"));
            return (symbol, Snapshot(bid.Price, bid.Quantity, ask.Price, ask.Quantity, observed - _offset));
        }

        /// <summary>
        /// Any non-empty code member throws. Ordering relies on the u update id, with no recency
        /// window.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadAster(JsonElement root)
        {
            if (Text(root, "code").Length != 0)
                throw new InvalidDataException("Aster 拒绝订阅盘口。");
            var data = Field(root, "data");
            var symbol = Text(data, "s");
            if (!_symbols.Contains(symbol) || Text(data, "e") != ToobitBookTopic ||
                Text(root, "stream") != symbol.ToLowerInvariant() + "@bookTicker" ||
                MarketExchangeClock.FromUnixMilliseconds(Text(data, "T")) is not { } observed ||
                !AcceptSequence(symbol, Text(data, "u"), observed))
                return null;
            return (symbol, Snapshot(Number(data, "b"), Number(data, "B"), Number(data, "a"),
                Number(data, "A"), observed - _offset));
        }

        private (string Symbol, MarketBookSnapshot Snapshot)? ReadMexc(JsonElement root)
        {
            var channel = Text(root, "channel");
            // An rs.error channel, or a subscription reply whose data is not success, throws; only
            // push.ticker messages are parsed after this.
            if (channel == "rs.error" ||
                channel == "rs.sub.ticker" && Text(root, "data") != "success")
                throw new InvalidDataException((_protocol == Protocol.Bydfi ? "BYDFi" : "MEXC") + " 拒绝订阅盘口。");
            if (channel != "push.ticker")
                return null;
            var data = Field(root, "data");
            var symbol = Text(root, "symbol");
            // The symbol appears both at the top level and in data, and the two must match; only
            // Bydfi adds the recency window.
            if (!_symbols.Contains(symbol) || symbol != Text(data, "symbol") ||
                MarketExchangeClock.FromUnixMilliseconds(Text(data, "timestamp")) is not { } observed ||
                (_protocol == Protocol.Bydfi && !IsRecentTimestamp(observed)) ||
                !AcceptTimestamp(symbol, observed))
                return null;
            var bid = Number(data, "bid1");
            var ask = Number(data, "ask1");
            // Only bid1 and ask1 are read, so sizes are not checked.
            return (symbol, new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default,
                observed - _offset));
        }

        /// <summary>
        /// Only snapshot actions on the books1 USDT-FUTURES channel with exactly one row are read;
        /// ordering uses that row's seq together with ts.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadBitget(JsonElement root)
        {
            var argument = Field(root, "arg");
            var symbol = Text(argument, "instId");
            var data = Field(root, "data");
            if (Text(root, "action") != "snapshot" || Text(argument, "instType") != BitgetProduct ||
                Text(argument, "channel") != BitgetChannel || !_symbols.Contains(symbol) ||
                data.ValueKind != JsonValueKind.Array || data.GetArrayLength() != 1)
                return null;
            var row = data[0];
            if (MarketExchangeClock.FromUnixMilliseconds(Text(row, "ts")) is not { } observed ||
                !AcceptSequence(symbol, Text(row, "seq"), observed))
                return null;
            var bid = Level(Field(row, "bids"));
            var ask = Level(Field(row, "asks"));
            return (symbol, Snapshot(bid.Price, bid.Quantity, ask.Price, ask.Quantity, observed - _offset));
        }

        /// <summary>
        /// Takes the top entry of an array of [price, quantity] arrays; e.g.
        /// [["100.5","2"],["100.4","7"]] gives (100.5, 2). An empty, missing or short list gives
        /// (0, 0), which Snapshot turns into an empty book.
        /// </summary>
        private static (decimal Price, decimal Quantity) Level(JsonElement levels)
        {
            if (levels.ValueKind != JsonValueKind.Array || levels.GetArrayLength() <= 0 ||
                levels[0].ValueKind != JsonValueKind.Array || levels[0].GetArrayLength() < 2)
                return default;
            return (Number(levels[0][0]), Number(levels[0][1]));
        }

        /// <summary>
        /// Only strictly older stamps are rejected, so an equal stamp passes and is published
        /// again; an accepted stamp is stored.
        /// </summary>
        private bool AcceptTimestamp(string symbol, DateTimeOffset stamp)
        {
            if (_lastTimestamp.TryGetValue(symbol, out var old) && stamp < old)
                return false;
            _lastTimestamp[symbol] = stamp;
            return true;
        }

        /// <summary>
        /// The id must be positive and numeric, neither the id nor the stamp may go back, and the
        /// pair must differ from the last one. E.g. after (10, t): (10, t) and (9, later) fail;
        /// (10, later) and (11, t) pass; (11, earlier) fails. An unparsable or missing id always
        /// fails.
        /// </summary>
        private bool AcceptSequence(string symbol, string updateId, DateTimeOffset stamp)
        {
            if (long.TryParse(updateId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 &&
                (!_sequencedBooks.TryGetValue(symbol, out var previous) ||
                    id >= previous.Id && stamp >= previous.Stamp && (id != previous.Id || stamp != previous.Stamp)))
            {
                _sequencedBooks[symbol] = (id, stamp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// There is no ordering or recency check, so every update of a requested symbol on
        /// futures.book_ticker is published.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadGate(JsonElement root)
        {
            if (Text(root, "channel") != GateChannel || Text(root, "event") != "update")
                return null;
            var result = Field(root, "result");
            var symbol = Text(result, "s");
            if (!_symbols.Contains(symbol) ||
                MarketExchangeClock.FromUnixMilliseconds(Text(result, "t")) is not { } observed)
                return null;
            return (symbol, Snapshot(Number(result, "b"), Number(result, "B"), Number(result, "a"),
                Number(result, "A"), observed - _offset));
        }

        /// <summary>
        /// Merges snapshot and delta messages on tickers.&lt;symbol&gt; into one full quote per
        /// symbol.
        /// </summary>
        private (string Symbol, MarketBookSnapshot Snapshot)? ReadTicker(JsonElement root)
        {
            var data = Field(root, "data");
            var symbol = Text(data, "symbol");
            var type = Text(root, "type");
            if (!_symbols.Contains(symbol) || Text(root, "topic") != TickerPrefix + symbol ||
                type != "snapshot" && type != "delta" ||
                MarketExchangeClock.FromUnixMilliseconds(Text(root, "ts")) is not { } observed)
                return null;
            var initial = type == "snapshot";
            // In a delta a missing field keeps the previous value, or 0 when there is none; in a
            // snapshot a missing field reads as 0. A field present as null reads as 0 in both.
            decimal Next(JsonElement value, decimal? old) =>
                value.ValueKind != JsonValueKind.Undefined || initial ? Number(value) : old ?? 0;

            // A delta before the first snapshot has nothing to merge into and is dropped.
            if (!_tickers.TryGetValue(symbol, out var previous) && !initial)
                return null;
            // Strictly older messages are dropped and leave the stored state as it was.
            if (previous is not null && previous.Stamp > observed)
                return null;
            var priceField = Field(data, "bid1Price");
            var bidField = Field(data, "bid1Size");
            var askField = Field(data, "ask1Price");
            var askSizeField = Field(data, "ask1Size");
            // A delta that carries none of the four fields is dropped without updating the stored
            // stamp.
            if (!initial && priceField.ValueKind == JsonValueKind.Undefined &&
                bidField.ValueKind == JsonValueKind.Undefined &&
                askField.ValueKind == JsonValueKind.Undefined &&
                askSizeField.ValueKind == JsonValueKind.Undefined)
                return null;
            // E.g. a previous bid of 100 and ask of 101, then a delta holding only ask1Price
            // 100.5, give bid 100 and ask 100.5 with the previous sizes.
            var next = new TickerState(Next(priceField, previous?.Bid), Next(bidField, previous?.BidSize),
                Next(askField, previous?.Ask), Next(askSizeField, previous?.AskSize), observed);
            _tickers[symbol] = next;
            return (symbol, Snapshot(next.Bid, next.BidSize, next.Ask, next.AskSize, observed - _offset));
        }

        /// <summary>
        /// A book is kept only when bid is positive, ask is not below bid and both sizes are
        /// positive; otherwise the stamp goes out with a default book. E.g. bid 100, ask 100 and
        /// bid size 0 give an empty book.
        /// </summary>
        private static MarketBookSnapshot Snapshot(decimal bid, decimal bidSize, decimal ask,
            decimal askSize, DateTimeOffset stamp) =>
            new(bid > 0 && ask >= bid && bidSize > 0 && askSize > 0 ? new PositionBook(bid, ask) : default, stamp);

        /// <summary>
        /// Gives a default element (ValueKind Undefined) when the element is not an object or lacks
        /// the property, so chained lookups through missing parts never throw.
        /// </summary>
        private static JsonElement Field(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ?
            value : default;

        /// <summary>
        /// Strings and numbers give their text, so 123 becomes "123"; any other kind, or a missing
        /// field, gives an empty string.
        /// </summary>
        private static string Text(JsonElement element, string name)
        {
            var field = Field(element, name);
            return field.ValueKind is JsonValueKind.String or JsonValueKind.Number ? field.ToString() : "";
        }

        private static decimal Number(JsonElement row, string field) => Number(Field(row, field));

        /// <summary>
        /// Accepts JSON numbers and numeric strings in invariant format, exponents included;
        /// anything else, or a value that does not parse, gives 0.
        /// </summary>
        private static decimal Number(JsonElement value) =>
            value.ValueKind is JsonValueKind.String or JsonValueKind.Number &&
            decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

        /// <summary>
        /// Full merged quote kept by ReadTicker, with its exchange time.
        /// </summary>
        private sealed record TickerState(decimal Bid, decimal BidSize, decimal Ask,
            decimal AskSize, DateTimeOffset Stamp);
    }
}

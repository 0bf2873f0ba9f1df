/*
 * Keeps a top-of-book price set per contract from edgeX depth pushes and reports the best bid and
 * ask after every accepted row. One instance serves a fixed list of contracts, looked up by
 * channel name. Each decoded socket message goes to Publish, which validates it and applies
 * snapshot or incremental rows against a version number stored per contract. It then calls the
 * supplied callback. Only prices are kept, not sizes, so the state records which price levels
 * exist on each side.
 */
using System.Text.Json;

namespace bianokxnew;

sealed class EdgeXBookMessages(System.Collections.Generic.IReadOnlyList<EdgeXMarketData.Contract> contracts) {
    /// <summary>
    /// Holds the live price levels for each side and the endVersion of the last row applied to
    /// them.
    /// </summary>
    private sealed class Depth {
        internal System.Collections.Generic.SortedSet<decimal> Bids { get; } = [];
        internal System.Collections.Generic.SortedSet<decimal> Asks { get; } = [];
        internal long Version { get; set; }
    }

    private const int Levels = 15;

    private readonly System.Collections.Generic.Dictionary<string, EdgeXMarketData.Contract> _channels =
        contracts.ToDictionary(contract => Channel(contract.Id), System.StringComparer.Ordinal);
    private readonly System.Collections.Generic.Dictionary<string, Depth> _books = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Builds the channel text used both to subscribe and to route pushes; id 7 gives depth.7.15,
    /// and the trailing 15 matches Levels and the level field each row must carry.
    /// </summary>
    internal static string Channel(string id) => "depth." + id + ".15";

    internal void Publish(JsonElement root, System.DateTimeOffset observedAt,
        System.Action<string, MarketBookSnapshot> publish) {
        var channel = EdgeXMarketData.Text(root, "channel");
        // Messages of another type or for a channel this instance does not own are ignored
        // silently, while malformed content on an owned channel throws below.
        if (EdgeXMarketData.Text(root, "type") != "quote-event" || !_channels.TryGetValue(channel, out var contract))
            return;
        var content = Field(root, "content");
        var dataType = EdgeXMarketData.Text(content, "dataType");
        var data = Field(content, "data");
        if (EdgeXMarketData.Text(content, "channel") != channel || data.ValueKind != JsonValueKind.Array ||
            (!dataType.Equals("Snapshot", System.StringComparison.OrdinalIgnoreCase) &&
             !dataType.Equals("Changed", System.StringComparison.OrdinalIgnoreCase)))
            throw new System.IO.InvalidDataException("edgeX 盘口推送格式无效。");
        var snapshot = dataType.Equals("Snapshot", System.StringComparison.OrdinalIgnoreCase);

        foreach (var row in data.EnumerateArray()) {
            if (EdgeXMarketData.Text(row, "contractId") != contract.Id ||
                EdgeXMarketData.Text(row, "contractName") != contract.Symbol ||
                EdgeXMarketData.Text(row, "level") != "15" ||
                !long.TryParse(EdgeXMarketData.Text(row, "startVersion"),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var start) ||
                !long.TryParse(EdgeXMarketData.Text(row, "endVersion"),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var end) ||
                start < 0 || end <= 0 || end < start)
                throw new System.IO.InvalidDataException("edgeX 盘口合约或版本无效。");
            _books.TryGetValue(contract.Id, out var existing);
            // A row whose endVersion is not past the stored version is stale or a repeat and is
            // skipped; with version 100, a row ending at 100 is dropped.
            if (existing != null && end <= existing.Version) continue;
            // An incremental row must start exactly where the last one ended: stored version 100
            // accepts start 100 end 105 and then holds 105. Start 98 throws, as does any Changed
            // row arriving before the first Snapshot.
            if (!snapshot && (existing == null || start != existing.Version))
                throw new System.IO.InvalidDataException("edgeX " + contract.Symbol + " 盘口版本中断。");
            // A snapshot replaces the book outright, so levels from before it cannot survive.
            var book = snapshot ? new Depth() : existing!;
            ApplyLevels(book.Bids, Field(row, "bids"), true);
            ApplyLevels(book.Asks, Field(row, "asks"), false);
            book.Version = end;
            _books[contract.Id] = book;
            // An empty SortedSet reports 0 for Max and Min, so a missing side or a crossed book
            // (ask below bid) publishes the default book instead of a quote.
            var bid = book.Bids.Max;
            var ask = book.Asks.Min;
            publish(contract.Symbol, new MarketBookSnapshot(
                bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default, observedAt));
        }
    }

    /// <summary>
    /// Size 0 deletes a price and any positive size inserts it, with a repeat insert changing
    /// nothing. The side is then cut to Levels by dropping the level farthest from the top: the
    /// lowest bid or the highest ask.
    /// </summary>
    private static void ApplyLevels(System.Collections.Generic.SortedSet<decimal> side, JsonElement levels, bool buy) {
        if (levels.ValueKind != JsonValueKind.Array)
            throw new System.IO.InvalidDataException("edgeX 盘口档位格式无效。");
        foreach (var level in levels.EnumerateArray()) {
            if (!decimal.TryParse(EdgeXMarketData.Text(level, "price"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var price) || price <= 0 ||
                !decimal.TryParse(EdgeXMarketData.Text(level, "size"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var size) || size < 0)
                throw new System.IO.InvalidDataException("edgeX 盘口价格或数量无效。");
            if (size == 0) side.Remove(price);
            else side.Add(price);
        }
        while (side.Count > Levels) side.Remove(buy ? side.Min : side.Max);
    }

    /// <summary>
    /// Yields a default element for a missing property or a non-object input, which the ValueKind
    /// checks in the callers then reject.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value)
            ? value
            : default;
}

/*
 * Reads CoinUp.io USDT perpetual data over its public HTTP API: the contract list, plus best bid
 * and ask from the five-level depth endpoint. Every depth read goes through ReadBookAsync. Its
 * static pacing state keeps requests at least 550 ms apart and pauses them after a 429 response.
 * PollBooksAsync repeats those reads for a fixed symbol set and publishes snapshots that are not
 * older than the last one. ScanPairedBooksAsync reads CoinUp.io books in batches, alongside the
 * other venue's books and quote rates supplied by the caller, and passes them to
 * MarketScanner.Compare.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace bianokxnew;

internal static class CoinupMarketData {
    /// <summary>
    /// Admits one depth request at a time, so the two timestamps below are read and written only
    /// while it is held.
    /// </summary>
    private static readonly SemaphoreSlim DepthGate = new(1);
    /// <summary>
    /// Stopwatch timestamp of the last depth send; it starts at zero, so the first request has no
    /// spacing wait.
    /// </summary>
    private static long _lastDepthRequest;
    /// <summary>
    /// Stopwatch timestamp before which depth requests wait, set from a 429 response's Retry-After.
    /// </summary>
    private static long _retryAfterTimestamp;

    internal static async Task<IReadOnlyList<ListedContract>> ReadContractsAsync(
            HttpClient client, CancellationToken token, bool includeInactive = false) {
        using var request = NewRequest("/fapi/v1/contracts");
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
        return ParseContracts(document.RootElement, includeInactive);
    }

    internal static ListedContract[] ParseContracts(
            JsonElement root, bool includeInactive = false) {
        // Unwrap yields an undefined element when the envelope code is not "0", and that ends in
        // this throw.
        var rows = Unwrap(root);
        if (rows.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException("CoinUp.io 合约目录响应无效。");
        }

        var contracts = new List<ListedContract>();
        foreach (var row in rows.EnumerateArray()) {
            var status = Text(row, "status");
            var symbol = Text(row, "symbol").ToUpperInvariant();
            // Rows with status "1" are kept, and status "0" rows only when includeInactive is set;
            // any other status is dropped.
            if (status is not "1" && !(includeInactive && status is "0")) {
                continue;
            }
            if (Text(row, "type") is not "E" || Text(row, "side") is not "1") {
                continue;
            }
            var instrument = new PerpetualInstrument("CoinUp.io", symbol);
            var asset = PublicFuturesMarkets.BaseAsset(instrument);
            // Symbols that PublicFuturesMarkets cannot map to a base asset are skipped.
            if (asset != null) { contracts.Add(new ListedContract(asset, symbol)); }
        }
        // When a symbol appears twice, its first row is kept.
        return contracts.DistinctBy(item => item.Symbol, StringComparer.Ordinal).ToArray();
    }

    internal static async Task PollBooksAsync(
            HttpClient client, string[] symbols,
            Action<string, MarketBookSnapshot> publish, CancellationToken token) {
        // Ordinal de-duplication means each symbol is read once per pass; an empty list returns at
        // once instead of spinning.
        var requested = symbols.Distinct(StringComparer.Ordinal).ToArray();
        if (requested.Length == 0) { return; }
        var latest = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // Runs until the token is cancelled. Each read waits on the shared depth pacing, so a pass
        // over n symbols takes at least about n × 550 ms. Exceptions from a read, including
        // timeouts converted by TryReadBookAsync, propagate and end the loop.
        while (true) {
            token.ThrowIfCancellationRequested();
            foreach (var symbol in requested) {
                var snapshot = await TryReadBookAsync(client, symbol, token);
                // A snapshot stamped earlier than the last one published for the symbol is
                // dropped, so published times never go backwards; an equal time is still
                // published.
                if (snapshot == null ||
                        latest.TryGetValue(symbol, out var current) && current > snapshot.ObservedAt) {
                    continue;
                }
                latest[symbol] = snapshot.ObservedAt;
                publish(symbol, snapshot);
            }
        }
    }

    internal static async Task<(MarketCandidate[] Candidates, bool Failed, bool MissingRates)>
            ScanPairedBooksAsync(
            HttpClient client, MarketCandidate[] candidates, bool coinupFirst,
            Func<string[], CancellationToken, Task<IReadOnlyDictionary<string, MarketBookSnapshot>>> readOpposite,
            Func<string[], CancellationToken, Task<IReadOnlyDictionary<string, PerpetualQuoteConversion>>> readRates,
            Action<int, int> progress, CancellationToken token) {
        if (candidates.Length == 0) { return (candidates, false, false); }
        PerpetualInstrument CoinupSide(MarketCandidate candidate) =>
            coinupFirst ? candidate.Contract.First : candidate.Contract.Second;
        PerpetualInstrument OppositeSide(MarketCandidate candidate) =>
            coinupFirst ? candidate.Contract.Second : candidate.Contract.First;
        // One group per CoinUp.io symbol, so a symbol shared by several candidates is fetched once
        // per scan.
        var groups = candidates.GroupBy(candidate => CoinupSide(candidate).Symbol, StringComparer.Ordinal).ToArray();
        var compared = new Dictionary<MarketScanPair, MarketCandidate>();
        var failed = false;
        var missingRates = false;
        var finished = 0;
        // Reads the CoinUp.io books one by one and leaves out null books, so Compare gets no entry
        // for those symbols.
        async Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadGroup(
                IEnumerable<string> symbols, CancellationToken cancellation) {
            var result = new Dictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
            foreach (var symbol in symbols) {
                var book = await TryReadBookAsync(client, symbol, cancellation);
                if (book != null) { result.Add(symbol, book); }
            }
            return result;
        }
        // Batches hold eight CoinUp.io symbols and each gets its own 12 s deadline. Example: 20
        // groups form batches of 8, 8 and 4, and progress is reported as (0, 20), (8, 20) and (16,
        // 20) before each batch starts.
        foreach (var batch in groups.Chunk(8)) {
            if (token.IsCancellationRequested) { break; }
            progress(finished, groups.Length);
            finished += batch.Length;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(12));
            var pairs = batch.SelectMany(group => group).ToArray();
            var coinupSymbols = batch.Select(group => group.Key).ToArray();
            var oppositeSymbols = pairs.Select(pair => OppositeSide(pair).Symbol).Distinct(StringComparer.Ordinal).ToArray();
            // USDT-quoted legs need no conversion, so only other quote assets are requested.
            var assets = pairs.Select(pair => RankedMarketVenues.QuoteAsset(OppositeSide(pair)))
                .Where(asset => asset != "USDT").Distinct(StringComparer.Ordinal).ToArray();
            // The three reads run concurrently under the batch deadline; the CoinUp.io part is
            // itself sequential and paced.
            var coinupTask = ReadGroup(coinupSymbols, deadline.Token);
            var oppositeTask = readOpposite(oppositeSymbols, deadline.Token);
            var rateTask = readRates(assets, deadline.Token);
            try {
                await Task.WhenAll(coinupTask, oppositeTask, rateTask);
            } catch (OperationCanceledException) when (deadline.IsCancellationRequested) {
                if (token.IsCancellationRequested) { break; }
                failed = true;
                continue;
            } catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException) {
                Logger.Log("CoinUp.io 市场扫描盘口读取失败：" + exception.Message);
                failed = true;
                break;
            }
            var asOf = DateTimeOffset.UtcNow;
            // A null dictionary from readOpposite marks the scan failed.
            failed |= oppositeTask.Result == null;
            // Any non-USDT asset without a rate that is fresh at asOf sets missingRates; Compare
            // still runs for every pair.
            missingRates |= assets.Any(asset => rateTask.Result.GetValueOrDefault(asset)?.IsFresh(asOf) != true);
            // Books are keyed by exchange, and the opposite venue's name is taken from the first
            // pair in the batch.
            var books = new Dictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>> {
                ["CoinUp.io"] = coinupTask.Result,
                [OppositeSide(pairs[0]).Exchange] = oppositeTask.Result
            };
            foreach (var pair in pairs) {
                var candidate = MarketScanner.Compare(pair, books, asOf, rateTask.Result);
                // A candidate whose comparison has no book time keeps its previous values.
                if (candidate.BookObservedAt.HasValue) { compared[pair.Contract] = candidate; }
            }
        }
        // The output keeps the input order and length, swapping in the compared candidate where
        // one exists.
        return (candidates.Select(candidate => compared.GetValueOrDefault(candidate.Contract) ?? candidate).ToArray(),
            failed, missingRates);
    }

    private static async Task<MarketBookSnapshot?> TryReadBookAsync(
            HttpClient client, string symbol, CancellationToken token) {
        try {
            return await ReadBookAsync(client, symbol, token);
        } catch (OperationCanceledException exception) when (!token.IsCancellationRequested) {
            throw new HttpRequestException("CoinUp.io 盘口请求超时。", exception);
        }
    }

    internal static async Task<MarketBookSnapshot?> ReadBookAsync(
            HttpClient client, string symbol, CancellationToken token) {
        // Rejects symbols that PublicFuturesMarkets cannot map to a base asset before taking the
        // gate.
        if (PublicFuturesMarkets.BaseAsset(new PerpetualInstrument("CoinUp.io", symbol)) == null) {
            throw new ArgumentException("请输入 CoinUp.io USDT 永续合约代码。", nameof(symbol));
        }
        await DepthGate.WaitAsync(token);
        try {
            while (true) {
                // The wait is the larger of the time left in the 550 ms spacing and the time left
                // in a 429 block; both are negative when clear. Example: a send 200 ms ago with no
                // block gives a single 350 ms delay. Each sleep is capped at 30 s and the loop
                // then re-checks.
                var readyIn = TimeSpan.FromMilliseconds(550) - Stopwatch.GetElapsedTime(_lastDepthRequest);
                var blockedFor = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), _retryAfterTimestamp);
                var delay = readyIn > blockedFor ? readyIn : blockedFor;
                if (delay <= TimeSpan.Zero) { break; }
                await Task.Delay(delay > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : delay, token);
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            // The send time is recorded before the request and used with the response Date header
            // to estimate the exchange clock offset.
            var sent = DateTimeOffset.UtcNow;
            using var request = NewRequest(
                "/fapi/v1/depth?limit=5&contractName=" + Uri.EscapeDataString(symbol));
            // Spacing is measured from the moment of sending, not from the response.
            _lastDepthRequest = Stopwatch.GetTimestamp();
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (response.StatusCode == HttpStatusCode.TooManyRequests) {
                // The delay comes from Retry-After as seconds or as a date, defaults to 2 s, is
                // clamped between 1 s and 1 day, and is stored as Stopwatch ticks. The block
                // applies to later calls; this call still throws on the next line.
                var retryAfter = response.Headers.RetryAfter?.Delta ??
                    (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow) ??
                    TimeSpan.FromSeconds(2);
                _retryAfterTimestamp = Stopwatch.GetTimestamp() +
                    (long)(Math.Clamp(retryAfter.TotalSeconds, 1, TimeSpan.FromDays(1).TotalSeconds) *
                        Stopwatch.Frequency);
            }
            response.EnsureSuccessStatusCode();
            // A positive Age header means a cached copy, which is discarded as null.
            if (response.Headers.Age is { } age && age > TimeSpan.Zero) { return null; }
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: deadline.Token);
            var observed = DateTimeOffset.UtcNow;
            var offset = MarketExchangeClock.Offset(response.Headers.Date, sent, observed);
            return ParseBook(document.RootElement, symbol, observed, offset);
        } finally {
            DepthGate.Release();
        }
    }

    internal static MarketBookSnapshot? ParseBook(
            JsonElement root, string symbol, DateTimeOffset now, TimeSpan offset) {
        var contract = Unwrap(root);
        var returnedSymbol = Text(contract, "contractName");
        // An absent contractName is accepted; a different one yields null.
        if (returnedSymbol.Length > 0 && returnedSymbol != symbol) { return null; }
        var bids = Field(contract, "bids");
        var asks = Field(contract, "asks");
        if (bids.ValueKind != JsonValueKind.Array || asks.ValueKind != JsonValueKind.Array ||
                MarketExchangeClock.FromUnixMilliseconds(Text(contract, "time")) is not { } exchangeAt) {
            return null;
        }
        // Measures how far the estimated current exchange time is ahead of the book's own time.
        // Books more than 5 s old or more than 2 s ahead are rejected. Example: with a zero
        // offset, a book time 3 s before now gives a lead of 3 s and passes; 6 s would fail.
        var lead = now + offset - exchangeAt;
        if (lead > TimeSpan.FromSeconds(5) || lead < TimeSpan.FromSeconds(-2)) { return null; }
        var bid = Best(bids, true);
        var ask = Best(asks, false);
        // A missing side gives 0 from Best, and a crossed book has ask below bid. Both still
        // produce a timestamped snapshot, but with an empty PositionBook. The timestamp is the
        // exchange time moved back by the offset onto the local clock used for now.
        return new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid, ask) : default,
            exchangeAt - offset);
    }

    /// <summary>
    /// Returns the highest (high) or lowest price among levels whose price and size both parse as
    /// positive, or 0 when none do.
    /// </summary>
    private static decimal Best(JsonElement levels, bool high) {
        decimal result = 0;
        foreach (var level in levels.EnumerateArray()) {
            if (level.ValueKind != JsonValueKind.Array || level.GetArrayLength() < 2 ||
                    !TryPositive(level[0], out var price) || !TryPositive(level[1], out _)) {
                continue;
            }
            if (result == 0 || (high ? price > result : price < result)) { result = price; }
        }
        return result;
    }

    /// <summary>
    /// Accepts JSON strings or numbers, including exponent notation, and only strictly positive
    /// values.
    /// </summary>
    private static bool TryPositive(JsonElement value, out decimal number) =>
        decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
        number > 0;

    /// <summary>
    /// Requests no-cache and no-store so that intermediaries do not answer with stale depth.
    /// </summary>
    private static HttpRequestMessage NewRequest(string path) => new(
        HttpMethod.Get, "https://futuresopenapi.coinup.tw" + path) {
        Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
    };

    /// <summary>
    /// Without a code property the root is the payload, and with code "0" the data property is. Any
    /// other code returns an undefined element, which callers treat as invalid.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root) {
        var code = Field(root, "code");
        return code.ValueKind == JsonValueKind.Undefined
            ? root
            : Text(root, "code") is "0" ? Field(root, "data") : default;
    }

    /// <summary>
    /// Returns an undefined element when row is not an object or lacks the property, so lookups can
    /// be chained without checks.
    /// </summary>
    private static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value)
            ? value
            : default;

    private static string Text(JsonElement row, string name) => Text(Field(row, name));

    /// <summary>
    /// Strings and numbers are read as their raw text; anything else becomes the empty string.
    /// </summary>
    private static string Text(JsonElement value) => value.ValueKind is JsonValueKind.String
        or JsonValueKind.Number ? value.ToString() : "";
}

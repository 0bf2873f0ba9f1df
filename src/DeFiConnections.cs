/*
 * Fetches USDC and USD rates into USDT, checks them and stamps each quote with a local observation
 * time, and keeps per-exchange API credentials in a per-user protected file. ReadAsync picks an
 * endpoint by asset and parses the body with ParseUsdc or ParseUsd. It then checks the response
 * headers and maps the exchange clock onto the local clock through MarketObservation.LocalTime.
 * IsFresh later rejects quotes outside a short window around now. The credential store checks
 * every entry with IsValidFor on both read and save, and holds an exclusive lock-file handle
 * during each read-modify-write in Update.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Bid and Ask are USDT per one unit of Asset; every parser enforces Bid &gt; 0 and Ask &gt;= Bid.
/// </summary>
sealed record PerpetualQuoteConversion(
    string Asset,
    decimal Bid,
    decimal Ask,
    DateTimeOffset? ObservedAt)
{
    /// <summary>
    /// Identity rate with no timestamp; IsFresh accepts it by requiring exactly 1/1 instead of a
    /// time.
    /// </summary>
    internal static readonly PerpetualQuoteConversion Usdt = new("USDT", 1m, 1m, null);
    /// <summary>
    /// One client is shared by every read, and each request is cut off after three seconds.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All
    }) { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// For example, bid 0.9998 and ask 1.0002 give 1.0000.
    /// </summary>
    internal decimal Midpoint => (Bid + Ask) / 2m;

    /// <summary>
    /// Positive amounts convert at the bid and negative ones at the ask, so both land on the less
    /// favourable side: 100 at bid 0.9998 gives 99.98, and -100 at ask 1.0002 gives -100.02.
    /// </summary>
    internal decimal ToUsdt(decimal value) => value * (value < 0 ? Ask : Bid);

    /// <summary>
    /// Bid is scaled by the rate bid and ask by the rate ask, so the converted spread is never
    /// narrower than the two spreads combined.
    /// </summary>
    internal PositionBook ConvertBook(PositionBook book) => new(book.Bid * Bid, book.Ask * Ask);

    /// <summary>
    /// USDT is checked first, then settlement, then quote, all case-insensitively; null means
    /// neither supplied rate matches.
    /// </summary>
    internal static PerpetualQuoteConversion? ForAsset(
        string asset,
        PerpetualQuoteConversion? settlement,
        PerpetualQuoteConversion? quote) => string.Equals(asset, "USDT", StringComparison.OrdinalIgnoreCase)
            ? Usdt
            : string.Equals(asset, settlement?.Asset, StringComparison.OrdinalIgnoreCase)
                ? settlement
                : string.Equals(asset, quote?.Asset, StringComparison.OrdinalIgnoreCase)
                    ? quote
                    : null;

    /// <summary>
    /// Accepts observations from three seconds before now up to 500 ms after it, tolerating slight
    /// clock skew: at now 12:00:00.000, 11:59:57.500 passes and 11:59:56.900 is stale.
    /// </summary>
    internal bool IsFresh(DateTimeOffset now) => Bid > 0 && Ask >= Bid
        && (Asset == "USDT" ? Bid == 1m && Ask == 1m
            : ObservedAt is { } observedAt && observedAt >= now.AddSeconds(-3)
                && observedAt <= now.AddMilliseconds(500));
    internal bool Usable => IsFresh(DateTimeOffset.UtcNow);

    /// <summary>
    /// A scan pair needs an asset's rate unless it is USDT or both venues quote in it.
    /// </summary>
    internal static bool NeedsConversion(string asset, string first, string second) => asset != "USDT" &&
        !(RankedMarketVenues.QuoteAsset(new PerpetualInstrument(first, "")) == asset &&
          RankedMarketVenues.QuoteAsset(new PerpetualInstrument(second, "")) == asset);
    /// <summary>
    /// Only USDT, USDC and USD are supported; any other asset throws before a request is sent.
    /// </summary>
    internal static async Task<PerpetualQuoteConversion> ReadAsync(string asset, CancellationToken token)
    {
        if (asset == "USDT") return Usdt;
        // Taken before sending; it serves as the Kraken cache-busting parameter and as the local
        // anchor for LocalTime.
        var requestedAt = DateTimeOffset.UtcNow;
        string url = asset switch
        {
            "USDC" => "https://www.okx.com/api/v5/market/ticker?instId=USDC-USDT",
            // The asset returns USDT per unit: 1 USD = 1 / ask USDT and 1 USDT = 1 / bid USD.
            "USD" => $"https://api.kraken.com/0/public/Depth?pair=USDTUSD&count=1&_={requestedAt.ToUnixTimeMilliseconds()}",
            _ => throw new InvalidDataException($"暂不支持 {asset} 折算为 USDT。")
        };
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // No-cache headers go with the Age check below, which rejects any reply served from a
        // cache.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
        using var response = await Client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        var result = asset == "USDC" ? ParseUsdc(document.RootElement) : ParseUsd(document.RootElement);
        // A positive Age, a missing Date header or a missing market timestamp all mean the quote
        // time cannot be checked, so the read fails.
        if (response.Headers.Age > TimeSpan.Zero || response.Headers.Date is not { } responseTime
            || result.ObservedAt is not { } marketTime)
            throw new InvalidDataException($"{asset}/USDT 换算盘口缺少可验证的实时响应时间。");
        // Kraken level times are whole seconds; one more than a second past the Date header is
        // rejected, otherwise the response time replaces it, so LocalTime sees zero age.
        if (asset == "USD")
        {
            if (marketTime > responseTime.AddSeconds(1))
                throw new InvalidDataException("Kraken USDT/USD 盘口档位时间无效。");
            marketTime = responseTime;
        }
        // Only ObservedAt changes; the parsed bid and ask are kept.
        return result with
        {
            ObservedAt = MarketObservation.LocalTime(marketTime, responseTime, requestedAt)
        };
    }

    /// <summary>
    /// Single throws unless exactly one data item is present; AllowDecimalPoint rejects signs and
    /// exponents, and ts is read as Unix milliseconds.
    /// </summary>
    internal static PerpetualQuoteConversion ParseUsdc(JsonElement root)
    {
        if (root.GetProperty("code").GetString() != "0")
            throw new InvalidDataException("USDC/USDT 现货盘口查询失败。");
        var item = root.GetProperty("data").EnumerateArray().Single();
        if (item.GetProperty("instType").GetString() != "SPOT"
            || item.GetProperty("instId").GetString() != "USDC-USDT"
            || !decimal.TryParse(item.GetProperty("bidPx").GetString(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var bid)
            || !decimal.TryParse(item.GetProperty("askPx").GetString(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var ask)
            || !long.TryParse(item.GetProperty("ts").GetString(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var timestamp)
            || bid <= 0 || ask < bid)
            throw new InvalidDataException("USDC/USDT 现货盘口数据无效。");
        return new("USDC", bid, ask, DateTimeOffset.FromUnixTimeMilliseconds(timestamp));
    }

    /// <summary>
    /// Kraken quotes USD per USDT, so both sides are inverted and swapped: USDT bid 0.9990 and ask
    /// 1.0010 become USD Bid 1/1.0010 ≈ 0.99900 and Ask 1/0.9990 ≈ 1.00100, keeping Bid &lt;= Ask.
    /// </summary>
    internal static PerpetualQuoteConversion ParseUsd(JsonElement root)
    {
        if (root.GetProperty("error").GetArrayLength() != 0)
            throw new InvalidDataException("Kraken USDT/USD 现货盘口查询失败。");
        var book = root.GetProperty("result").GetProperty("USDTZUSD");
        var bid = book.GetProperty("bids")[0];
        var ask = book.GetProperty("asks")[0];
        if (!decimal.TryParse(bid[0].GetString(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var usdtBid)
            || !decimal.TryParse(ask[0].GetString(), NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var usdtAsk)
            || usdtBid <= 0 || usdtAsk < usdtBid)
            throw new InvalidDataException("Kraken USDT/USD 现货盘口数据无效。");
        // Uses the later of the two level timestamps, in Unix seconds.
        var timestamp = Math.Max(bid[2].GetInt64(), ask[2].GetInt64());
        return new("USD", 1m / usdtAsk, 1m / usdtBid, DateTimeOffset.FromUnixTimeSeconds(timestamp));
    }
}


static class MarketObservation
{
    /// <summary>
    /// Measures the quote's age on the server clock and subtracts it from the local request time.
    /// Example: requested 10:00:00.000, server 10:00:30.200, market 10:00:29.700 gives age 0.5 s
    /// and 09:59:59.500. It throws when the server and local clocks differ by over a minute, when
    /// the market time is over a second ahead, or when the age exceeds maxAge (default three
    /// seconds).
    /// </summary>
    internal static DateTimeOffset LocalTime(
        DateTimeOffset marketTime, DateTimeOffset serverTime, DateTimeOffset requestedAt,
        TimeSpan? maxAge = null)
    {
        var observedAge = serverTime - marketTime;
        if ((serverTime - requestedAt).Duration() > TimeSpan.FromMinutes(1)
            || observedAge < TimeSpan.FromSeconds(-1)
            || observedAge > (maxAge ?? TimeSpan.FromSeconds(3)))
            throw new InvalidDataException("交易所盘口时间无效或已经过期。");
        // A zero or negative age, up to one second, is clamped to the request time.
        return observedAge <= TimeSpan.Zero ? requestedAt : requestedAt - observedAge;
    }
}

sealed record PerpetualVenueCredentials(
    string Key,
    string Secret,
    string? Passphrase = null,
    string? Version = null,
    string? TradingKey = null)
{
    /// <summary>
    /// GRVT allows an empty secret, and edgeX has its own check. Elsewhere, a few venues only need
    /// a non-null secret, six require a passphrase and all others forbid one, and Version must be
    /// null unless the venue's rule says otherwise.
    /// </summary>
    internal bool IsValidFor(string exchange) => exchange == "edgeX"
        ? EdgeXTradingVenue.ValidCredentials(Key, Secret, Passphrase, Version, TradingKey)
        : exchange == "GRVT"
            ? (Secret == "" || GrvtAccount.ValidSigningKey(Secret))
                && Passphrase is null && TradingKey is null && GrvtAccount.ValidCredentials(Key, Version)
            : TradingKey is null && !string.IsNullOrWhiteSpace(Key)
                && (exchange is "dYdX" or "Pacifica" or "Extended" or "Lighter"
                    ? Secret is not null
                    : !string.IsNullOrWhiteSpace(Secret))
                && (exchange is "Bitget" or "KuCoin" or "BitMart" or "WEEX" or "LBank" or "Deepcoin"
                    ? !string.IsNullOrWhiteSpace(Passphrase)
                    : Passphrase is null)
                && (exchange switch
                {
                    "KuCoin" => Version is "2" or "3",
                    "dYdX" => DydxTradingVenue.ValidCredentials(Key, Secret, Version),
                    "Lighter" => LighterOrderSigner.ValidCredentials(Key, Secret, Version),
                    "Paradex" => Version is null && ParadexTradingVenue.ValidCredentials(Key, Secret),
                    "Extended" => Version is null && ExtendedTradingVenue.ValidCredentials(Key, Secret),
                    "Pacifica" => Version is null && PacificaTradingVenue.ValidCredentials(Key, Secret),
                    "Backpack" => Version is null && BackpackTradingVenue.ValidCredentials(Key, Secret),
                    "Orderly" => Version is null && OrderlyTradingVenue.ValidCredentials(Key, Secret),
                    _ => Version is null
                })
                && (exchange is not ("Aster" or "Hyperliquid")
                    || AsterTradingVenue.HasCredentialFormat(Key, Secret));

    /// <summary>
    /// Returns only the type name, so printing the record never shows the key, secret or
    /// passphrase.
    /// </summary>
    public override string ToString() => "PerpetualVenueCredentials";
}

sealed class PerpetualVenueCredentialStore(string path)
{
    /// <summary>
    /// Stored under the user's local application data folder.
    /// </summary>
    internal static PerpetualVenueCredentialStore ForCurrentUser { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bianokx",
        "perpetual-venues.dpapi"));
    /// <summary>
    /// Allow-list of exchange names the store accepts; any other key makes Read or Save throw.
    /// </summary>
    internal static bool Supports(string exchange) => exchange is "dYdX" or "GRVT" or "Gate"
        or "MEXC" or "WEEX" or "Lighter" or "Paradex" or "Orderly" or "OrangeX" or "BitMart"
        or "Bitunix" or "Deribit" or "edgeX" or "Bybit" or "CoinW" or "BYDFi" or "BingX"
        or "Aster" or "LBank" or "Extended" or "Pacifica" or "Backpack" or "WhiteBIT" or "Bitfinex" or "Deepcoin" or "Zoomex" or "Phemex" or "Bitget"
        or "KuCoin" or "CoinEx" or "Kraken" or "Toobit" or "Bitrue" or "CoinUp.io" or "HTX"
        or "Hyperliquid" or "Crypto.com" or "XT";

    /// <summary>
    /// A missing file yields an empty dictionary; one invalid or unsupported entry makes the whole
    /// file fail.
    /// </summary>
    internal Dictionary<string, PerpetualVenueCredentials> Read()
    {
        var entries = UserProtectedJson.Load<Dictionary<string, PerpetualVenueCredentials>>(path) ?? [];
        if (entries.Any(entry => !Supports(entry.Key) || entry.Value == null || !entry.Value.IsValidFor(entry.Key)))
            throw new InvalidDataException("已保存的交易所密钥格式无效。");
        return entries;
    }

    internal void Save(IReadOnlyDictionary<string, PerpetualVenueCredentials> updates)
    {
        // Every update is checked before anything is written, so a bad entry leaves the stored
        // file unchanged.
        if (updates.Any(entry => !Supports(entry.Key) || !entry.Value.IsValidFor(entry.Key)))
            throw new ArgumentException("交易所 API 密钥、口令或版本不完整。");
        Update(entries =>
        {
            foreach (var entry in updates) entries[entry.Key] = entry.Value;
        });
    }

    /// <summary>
    /// Names that are not stored are ignored.
    /// </summary>
    internal void Remove(IReadOnlyList<string> exchanges) => Update(entries =>
    {
        foreach (var exchange in exchanges) entries.Remove(exchange);
    });

    void Update(Action<Dictionary<string, PerpetualVenueCredentials>> apply)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a concurrent Update fail to open the lock file instead of waiting,
        // so two writers cannot merge into the same snapshot.
        using var _ = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var entries = Read();
        apply(entries);
        // Removing the last entry deletes the file instead of saving an empty dictionary.
        if (entries.Count == 0)
            File.Delete(path);
        else
            UserProtectedJson.Save(path, entries);
    }
}

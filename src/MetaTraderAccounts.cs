/*
 * Keeps MetaTrader broker settings per venue as raw field arrays saved through UserProtectedJson,
 * and turns them into validated MetaTraderProfile records when needed. Load fills the in-memory
 * map once. Save validates, writes, swaps the map and stops any running venue, so the next
 * ReadVenue builds a fresh MetaTraderVenue from the new profile. Contract and Asset translate
 * between asset names and broker symbols by reparsing the saved fields. One lock guards the field
 * map and the venue cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew;

internal sealed record MetaTraderProfile(ulong Login, string Password, string Host, int Port,
    decimal FeeRate, IReadOnlyDictionary<string, string> Contracts)
{
    internal const string MetaTrader5 = "MT5";

    internal static MetaTraderProfile Parse(string venue, string[] values)
    {
        // Field order is login, password, host, port, fee in basis points, then the mapping text.
        // An MT4 login must also fit in an int.
        if (values.Length != 6 || !ulong.TryParse(values[0], out var login) || login == 0 ||
            venue == "MT4" && login > int.MaxValue ||
            string.IsNullOrEmpty(values[1]) || Uri.CheckHostName(values[2]) == UriHostNameType.Unknown ||
            !int.TryParse(values[3], out var port) || port is < 1 or > 65535)
            throw new ArgumentException("请填写有效的券商账号、密码、服务器地址和端口。");
        // AllowDecimalPoint alone rejects signs and group separators. For example, "2.5" basis
        // points becomes a rate of 0.00025 in the constructor call below.
        if (!decimal.TryParse(values[4], System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var feeBasisPoints) ||
            feeBasisPoints is < 0 or > 10000)
            throw new ArgumentException("请输入单边佣金基点，券商不收佣金时填 0。");

        var contracts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var brokerSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Takes one mapping per non-blank line. For example, " btc = BTCUSD.a " yields the key BTC
        // with the symbol BTCUSD.a.
        foreach (var line in values[5].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = line.Split('=', StringSplitOptions.TrimEntries);
            // A line with no '=' or more than one fails the pattern. Repeating an asset
            // (case-insensitive) or a broker symbol also throws.
            if (pair is not [{ Length: > 0 } asset, { Length: > 0 } symbol] ||
                !asset.All(char.IsAsciiLetterOrDigit) || symbol.Any(char.IsWhiteSpace) ||
                !contracts.TryAdd(asset.ToUpperInvariant(), symbol) || !brokerSymbols.Add(symbol))
                throw new ArgumentException("品种映射每行填写一组，例如 BTC=BTCUSD.a。品种和券商代码不可重复。");
        }

        if (contracts.Count == 0)
            throw new ArgumentException("请填写至少一个美元报价品种的映射。");
        return new MetaTraderProfile(login, values[1], values[2], port, feeBasisPoints / 10000m, contracts);
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print every member, the
    /// password included.
    /// </summary>
    public override string ToString() => "MetaTraderProfile";
}

internal static class MetaTraderAccounts
{
    private static readonly object Sync = new();
    private static readonly string PathName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Bianokx", "metatrader.dpapi");
    private static Dictionary<string, string[]> _profiles = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, MetaTraderVenue> Venues = new(StringComparer.Ordinal);

    internal static bool IsMetaTrader(string exchange) => exchange is "MT4" or "MT5";
    internal static bool IsPackaged => true;

    /// <summary>
    /// Reads the saved profiles once at start; no file means none saved.
    /// </summary>
    internal static void Load()
    {
        var profiles = UserProtectedJson.Load<Dictionary<string, string[]>>(PathName);
        // A null result from the loader is treated as no saved profiles.
        lock (Sync) _profiles = new(profiles ?? [], StringComparer.Ordinal);
    }

    internal static string[] ReadFields(string venue)
    {
        // The array is cloned so callers cannot alter the cached fields.
        lock (Sync) return _profiles.TryGetValue(venue, out var values) ? (string[])values.Clone() : null;
    }

    internal static void Save(string venue, string[] fields)
    {
        // Used only for validation: invalid input throws before anything is written.
        MetaTraderProfile.Parse(venue, fields);
        lock (Sync)
        {
            // The new map is written to disk before it replaces _profiles, so a failed write
            // leaves the in-memory state unchanged.
            var profiles = new Dictionary<string, string[]>(_profiles) { [venue] = (string[])fields.Clone() };
            UserProtectedJson.Save(PathName, profiles);
            _profiles = profiles;
            // Stopping and removing the cached venue forces ReadVenue to rebuild it with the saved
            // profile.
            if (Venues.Remove(venue, out var running)) running.Stop();
        }
    }

    internal static string Contract(string venue, string asset)
    {
        return ProfileOrNull(venue)?.Contracts.GetValueOrDefault(asset);
    }

    internal static string Asset(string venue, string symbol)
    {
        // Linear reverse lookup. When no symbol matches, the default pair's Key is null.
        return ProfileOrNull(venue)?.Contracts.FirstOrDefault(pair => string.Equals(pair.Value, symbol, StringComparison.OrdinalIgnoreCase)).Key;
    }

    private static MetaTraderProfile ProfileOrNull(string venue)
    {
        var values = ReadFields(venue);
        if (values == null) return null;
        // Saved fields that no longer parse count as no profile.
        try { return MetaTraderProfile.Parse(venue, values); }
        catch (ArgumentException) { return null; }
    }

    internal static MetaTraderVenue ReadVenue(string venue)
    {
        if (!IsPackaged) throw new InvalidOperationException("当前安装包未包含 MetaTrader 券商 SDK。");
        lock (Sync)
        {
            if (Venues.TryGetValue(venue, out var running)) return running;
            // Only one venue object is created per venue name, under the lock, and reused until
            // Save or Stop removes it.
            var profile = ProfileOrNull(venue) ?? throw new InvalidOperationException("请先在设置中保存 " + venue + " 券商账号和品种映射。");
            return Venues[venue] = new MetaTraderVenue(venue, profile);
        }
    }

    internal static Task StreamAsync(string venue, string[] symbols,
        Action<string, MarketBookSnapshot> publish, CancellationToken token)
    {
        return ReadVenue(venue).StreamAsync(symbols, publish, token);
    }

    internal static void Stop()
    {
        lock (Sync)
        {
            // Stops every cached venue and clears the cache, so later reads rebuild venues from
            // the saved profiles.
            foreach (var venue in Venues.Values) venue.Stop();
            Venues.Clear();
        }
    }
}

/// <summary>
/// The latency probe of a MetaTrader venue: a connect to the saved broker server, named after the
/// symbol the asset maps to. Without a saved server there is nothing to probe.
/// </summary>
internal static class MetaTraderConnector
{
    internal static bool SupportsStandardSymbolProbe(string exchange) => MetaTraderAccounts.IsMetaTrader(exchange);

    internal static Uri StandardSymbolProbeUri(string exchange, string asset)
    {
        var fields = MetaTraderAccounts.ReadFields(exchange);
        if (fields is null) return null;
        // A host containing ':' is taken as an IPv6 literal and bracketed, so "::1" becomes
        // "[::1]". The path uses the mapped broker symbol, falling back to the asset name.
        var host = fields[2].Contains(':') ? $"[{fields[2]}]" : fields[2];
        return new Uri($"tcp://{host}:{fields[3]}/{Uri.EscapeDataString(MetaTraderAccounts.Contract(exchange, asset) ?? asset)}");
    }
}

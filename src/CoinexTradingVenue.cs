/*
 * Reads a CoinEx USDT perpetual account's open positions and trade fills through signed GET calls
 * to the v2 futures API. Trading snapshots and market orders are refused by throwing. Both readers
 * walk result pages through ReadPagesAsync, which calls SendAsync once per page. SendAsync builds
 * the query, signs it, checks the HTTP status and the body's code, and returns a detached copy of
 * the JSON root. Rows are then filtered to supported pairs and the optional symbol, validated, and
 * converted with the Text, Number and Amount helpers, which accept a field given either as a JSON
 * string or as a number.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// CoinEx USDT 永续（v2 接口）。合约服务已停止：只保留持仓与成交查询，下单与交易快照一律拒绝。
/// </summary>
internal sealed class CoinexTradingVenue(HttpClient client, string key, string secret) : IPerpetualTradingVenue
{
    internal const string Name = "CoinEx";
    internal const string BaseAddress = "https://api.coinex.com";
    private const string Stopped = "CoinEx 已于 2026 年 9 月 22 日停止合约服务。";

    public string Exchange => Name;

    /// <summary>
    /// The method is not async, so the exception is thrown at call time rather than stored in a
    /// returned task, and no request is ever made.
    /// </summary>
    public Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token) =>
        throw new InvalidOperationException(Stopped);

    /// <summary>
    /// Also throws at call time before any request, but with ClearOrderNotSubmittedException
    /// instead of InvalidOperationException.
    /// </summary>
    public Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken token) =>
        throw new ClearOrderNotSubmittedException(Stopped);

    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        // A null symbol reads every supported market. A non-null symbol must be supported, or
        // ArgumentException is thrown before any request.
        if (symbol != null) Validate(symbol);
        var positions = new List<VenueContractPosition>();
        // The symbol also goes to the server as the market filter, yet each row is still checked
        // against it below.
        await foreach (var row in ReadPagesAsync("/v2/futures/pending-position", symbol, [], token))
        {
            var market = Text(row, "market");
            // Rows for unsupported markets, or for other markets when a symbol is given, are
            // skipped without error.
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, market)) ||
                symbol != null && market != symbol) continue;
            var units = Amount(row, "open_interest");
            var side = Text(row, "side");
            // A negative open interest or an unknown side aborts the whole read instead of
            // skipping the row.
            if (units < 0 || side is not ("long" or "short"))
                throw new InvalidDataException("CoinEx 返回了无法识别的持仓。");
            // Zero-size rows pass validation first and are then left out.
            if (units == 0) continue;
            // Unknown or missing margin modes give a null label rather than an error.
            positions.Add(new VenueContractPosition(market, new VenuePositionDisplay(
                side == "long", units, "币", Number(row, "avg_entry_price"), Number(row, "unrealized_pnl"), "USDT",
                Text(row, "margin_mode") switch { "cross" => "全仓", "isolated" => "逐仓", _ => null })));
        }
        return [.. positions];
    }

    // 成交以 deal_id 合并，重复返回的同一笔只计一次。
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        if (symbol != null) Validate(symbol);
        // Keyed by deal id with ordinal comparison, so ids differing only in case stay separate.
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        // The time window goes to the server as Unix milliseconds, formatted with the invariant
        // culture.
        await foreach (var row in ReadPagesAsync("/v2/futures/user-deals", symbol,
                           [("start_time", from.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)),
                            ("end_time", to.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))], token))
        {
            var market = Text(row, "market");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, market)) ||
                symbol != null && market != symbol) continue;
            var dealId = Text(row, "deal_id");
            var orderId = Text(row, "order_id");
            var price = Amount(row, "price");
            var units = Amount(row, "amount");
            var side = Text(row, "side");
            // Any malformed row fails the whole history, and so does a missing created_at in the
            // long.Parse below.
            if (dealId.Length == 0 || orderId.Length == 0 || price <= 0 || units <= 0 || side is not ("buy" or "sell"))
                throw new InvalidDataException("CoinEx 返回了无法识别的分笔成交。");
            // Fees are reported as positive amounts paid.
            var fill = new TradeFill(
                DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, "created_at"), CultureInfo.InvariantCulture)),
                Name, market, side == "buy" ? "买" : "卖", "单向", price, units, "币",
                Number(row, "fee") is { } fee ? -fee : null, Text(row, "fee_ccy"),
                Number(row, "realized_pnl"), orderId, dealId);
            // A repeated deal id must compare equal to the fill already stored; an equal repeat
            // just overwrites it.
            if (fills.TryGetValue(dealId, out var existing) && existing != fill)
                throw new InvalidDataException("CoinEx 返回了冲突的成交数据。");
            fills[dealId] = fill;
        }
        // Newest fill first.
        return [.. fills.Values.OrderByDescending(fill => fill.Time)];
    }

    // 以 page/limit 分页，has_next 为假即结束。
    private async IAsyncEnumerable<JsonElement> ReadPagesAsync(string path, string? symbol,
        (string, string)[] filters, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        // Pages count from 1 with no upper bound; only the pagination check below ends the loop.
        for (var page = 1; ; page++)
        {
            // With a symbol the query reads e.g.
            // market=BTCUSDT&market_type=FUTURES&page=1&limit=100, and this exact string is both
            // signed and sent.
            List<(string, string)> parameters = [("market_type", "FUTURES"), .. filters,
                ("page", page.ToString(CultureInfo.InvariantCulture)), ("limit", "100")];
            if (symbol != null) parameters.Insert(0, ("market", symbol));
            var root = await SendAsync(path, [.. parameters], token);
            // Every row of a page is yielded before deciding whether to fetch the next one; a
            // missing data property throws.
            foreach (var row in root.GetProperty("data").EnumerateArray()) yield return row;
            // A missing pagination object, a missing has_next, or any value other than JSON true
            // stops after this page.
            if (!root.TryGetProperty("pagination", out var pagination) ||
                !pagination.TryGetProperty("has_next", out var next) || next.ValueKind != JsonValueKind.True)
                yield break;
        }
    }

    /// <summary>签名为小写十六进制 HMAC-SHA256(secret, 方法 + 路径与查询串 + 时间戳)。</summary>
    private async Task<JsonElement> SendAsync(string path, (string Field, string Value)[] parameters,
        CancellationToken token)
    {
        // Only values are URI-escaped; field names are used as written.
        var target = path + "?" + string.Join("&", parameters.Select(
            pair => pair.Field + "=" + Uri.EscapeDataString(pair.Value)));
        // One timestamp feeds both the signature and its header, so the two always agree.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseAddress + target);
        request.Headers.Add("X-COINEX-KEY", key);
        request.Headers.Add("X-COINEX-SIGN", Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("GET" + target + timestamp))).ToLowerInvariant());
        request.Headers.Add("X-COINEX-TIMESTAMP", timestamp);
        using var response = await client.SendAsync(request, token);
        // A non-2xx status throws HttpRequestException before the body is parsed.
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        // A non-zero code fails even on HTTP 200.
        var code = Text(document.RootElement, "code");
        // The code is compared as text, so both 0 and "0" pass, while a missing code reads as ""
        // and fails.
        if (code != "0") throw new InvalidDataException($"CoinEx {path} 返回错误码 {code}。");
        // The copy stays usable after the JsonDocument is disposed on return.
        return document.RootElement.Clone();
    }

    private static void Validate(string symbol)
    {
        if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
            throw new ArgumentException("请输入 CoinEx USDT 永续合约代码，例如 BTCUSDT。", nameof(symbol));
    }

    /// <summary>
    /// Returns "" for a non-object row, a missing field, or a null, boolean, array or object value;
    /// numbers come back as their raw JSON text.
    /// </summary>
    private static string Text(JsonElement row, string field) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) &&
        value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.ToString()
            : "";

    /// <summary>
    /// NumberStyles.Float allows sign, decimal point and exponent but no thousands separators; ""
    /// parses to null.
    /// </summary>
    private static decimal? Number(JsonElement row, string field) =>
        decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Required fields throw with the field name when they are absent or unparsable.
    /// </summary>
    private static decimal Amount(JsonElement row, string field) =>
        Number(row, field) ?? throw new InvalidDataException($"CoinEx 缺少 {field}。");
}

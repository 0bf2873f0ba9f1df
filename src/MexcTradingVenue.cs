/*
 * Reads account equity, positions, contract rules, fees and trade history from a perpetual-futures
 * REST API, and places market orders on it; a constructor flag switches the host and venue name to
 * BYDFi. Every request goes through SendAsync, which signs private calls and unwraps the "data"
 * element. ReadTradingSnapshotAsync must run for a symbol before SubmitMarketAsync, because it
 * stores the mode, quantity rule, leverage settings and positions that the submit step re-reads
 * and compares against. In account-clear mode, close targets recorded by submit and recovery calls
 * are checked again by later snapshots, so a changed position id, margin type or mode stops
 * further closes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

internal sealed class MexcTradingVenue : IPerpetualEquityVenue, IRecoverableAccountCloseVenue, IPerpetualTradingVenue
{
    internal const string BaseAddress = "https://api.mexc.com";
    internal const string BydfiName = "BYDFi";
    internal const string BydfiBaseAddress = "https://api.bydfi.com";
    internal const string BydfiContractPath = "/api/v1/contract/detail";
    private const string TradeHistoryPath = "/private/order/list/order_deals/v3";
    /// <summary>
    /// Private calls are signed with the key and secret; public calls (contract detail, ticker) go
    /// out unsigned.
    /// </summary>
    private readonly HttpClient _client;
    private readonly string _apiKey;
    private readonly string _secret;
    private readonly bool _bydfi;
    /// <summary>
    /// Per-symbol state from the last successful snapshot; SubmitMarketAsync refuses symbols with
    /// no entry here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContractState> _contracts;
    /// <summary>
    /// Position id, margin type and mode recorded for each symbol and side once a clear order or
    /// recovery has targeted it; snapshots compare live positions against these.
    /// </summary>
    private readonly Dictionary<(string Symbol, bool IsLong), (long Id, int OpenType, int Mode)> _clearTargets;
    /// <summary>
    /// Stopwatch timestamp of the last clear order sent, or 0 before the first one; used to space
    /// clear orders at least 550 ms apart.
    /// </summary>
    private long _lastClearOrder;
    /// <summary>
    /// Stopwatch timestamp of the last trade-history request, or 0 before any; used to keep history
    /// pages at least 150 ms apart.
    /// </summary>
    private long _lastHistoryRequest;

    public MexcTradingVenue(HttpClient client, string apiKey, string secret, bool bydfi = false)
    {
        _client = client; _apiKey = apiKey; _secret = secret; _bydfi = bydfi;
        _contracts = new(StringComparer.Ordinal);
        _clearTargets = [];
    }

    /// <summary>
    /// When set, only reducing orders are accepted, leverage and fee reads are skipped, and close
    /// targets are tracked and checked across calls.
    /// </summary>
    public bool AccountClearOnly { get; init; }
    public string Exchange => _bydfi ? BydfiName : "MEXC";

    /// <summary>
    /// Adds two checks to IsTradableContract: the pair must be enabled in
    /// PerpetualPairConfiguration, and "preMarket" must be present and exactly JSON false, so a
    /// missing field rejects the contract.
    /// </summary>
    internal static bool IsBydfiTradableContract(JsonElement contract)
        => IsTradableContract(contract)
           && PerpetualPairConfiguration.Supports(new PerpetualInstrument(BydfiName, Text(contract, "symbol")))
           && contract.TryGetProperty("preMarket", out var preMarket)
           && preMarket.ValueKind == JsonValueKind.False;

    /// <summary>
    /// A contract qualifies only with futureType "1", state "0", USDT as both quote and settle
    /// coin, and apiAllowed set to JSON true; Text returns "" for missing fields, so any absent
    /// field fails the test.
    /// </summary>
    private static bool IsTradableContract(JsonElement contract)
        => Text(contract, "futureType") == "1"
           && Text(contract, "state") == "0"
           && Text(contract, "quoteCoin") == "USDT"
           && Text(contract, "settleCoin") == "USDT"
           && contract.TryGetProperty("apiAllowed", out var api)
           && api.ValueKind == JsonValueKind.True;

    public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken)
    {
        var asset = await SendAsync("/private/account/asset/USDT", "", null, true, cancellationToken);
        // Rejects a reply for a currency other than USDT; a missing "equity" field makes Decimal
        // throw instead of returning null.
        if (Text(asset, "currency") != "USDT") throw new InvalidDataException(Exchange + " 返回了其他币种的净值。");
        return Decimal(asset, "equity");
    }

    /// <summary>
    /// Builds display rows rather than order targets, so it is looser than ReadPositionsAsync:
    /// states "1" and "2" are both accepted, frozen volume is not checked, and unsupported pairs
    /// are skipped instead of failing.
    /// </summary>
    internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
    {
        var rows = await ReadOpenPositionsAsync(symbol, token);
        var result = new List<VenueContractPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var contract = Text(row, "symbol");
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Exchange, contract))) continue;
            // The request is already filtered by symbol when one is given; this check also drops
            // any other rows the reply contains.
            if (symbol is not null && contract != symbol) continue;
            var units = Decimal(row, "holdVol");
            if (units == 0) continue;
            if (units < 0 || Text(row, "state") is not ("1" or "2")) throw new InvalidDataException(Exchange + " 返回了无法识别的持仓状态或数量。");
            // Average price prefers the full-precision field and falls back to the rounded one; a
            // margin type of 1 picks the first display label, anything else the second.
            result.Add(new(contract, new(Direction(row), units, "张",
                ParseDecimal(Text(row, "holdAvgPriceFullyScale")) ?? ParseDecimal(Text(row, "holdAvgPrice")),
                ParseDecimal(Text(row, "unRealizedPnl")), "USDT", OpenType(row) == 1 ? "逐仓" : "全仓")));
        }

        return [.. result];
    }

    /// <summary>
    /// Fills collected before a requested cancellation are still returned, newest first; a
    /// cancellation not caused by this token still propagates.
    /// </summary>
    internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
        string symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
    {
        var fills = new List<TradeFill>();
        try { await ReadTradeHistoryAsync(symbol, from, to, fills, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        return fills.OrderByDescending(static fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Symbols are trimmed and upper-cased before filtering, so " btc_usdt" becomes "BTC_USDT"; the
    /// catalog reader and per-symbol reader are handed to ContractTradeHistory.ReadAsync.
    /// </summary>
    internal Task<ContractTradeHistory> ReadAllTradeHistoryAsync(IEnumerable<string> known,
        DateTimeOffset from, DateTimeOffset to, CancellationToken token,
        IProgress<(int Contracts, int Fills)>? progress = null) => ContractTradeHistory.ReadAsync(
        Exchange, known.Select(static symbol => symbol.Trim().ToUpperInvariant()).Where(IsHistorySymbol),
        ReadHistoryCatalogAsync,
        (symbol, fills, ct) => ReadTradeHistoryAsync(symbol, from, to, fills, ct), token, progress);

    /// <summary>
    /// Filters only on futureType and USDT quote/settle, not on state or apiAllowed, so contracts
    /// that no longer trade are still listed for history queries.
    /// </summary>
    private async Task<string[]> ReadHistoryCatalogAsync(CancellationToken token)
    {
        var data = await SendAsync("/contract/detail", "", null, false, token);
        return data.EnumerateArray()
            .Where(row => Text(row, "futureType") == "1"
                && Text(row, "quoteCoin") == "USDT" && Text(row, "settleCoin") == "USDT")
            .Select(row => Text(row, "symbol")).Where(IsHistorySymbol).ToArray();
    }

    /// <summary>
    /// Pages through signed history requests of 100 rows each, appending fills in the [from, to]
    /// window; trade ids in "seen" remove rows repeated on later pages.
    /// </summary>
    private async Task ReadTradeHistoryAsync(string symbol, DateTimeOffset from, DateTimeOffset to,
        List<TradeFill> fills, CancellationToken token)
    {
        var contract = SymbolQuery(symbol); var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 1; ; page++)
        {
            var query = FormattableString.Invariant($"end_time={to.ToUnixTimeMilliseconds()}&page_num={page}&page_size=100&start_time={from.ToUnixTimeMilliseconds()}&{contract}");
            // Waits until 150 ms have passed since the previous history request made by this
            // instance; the first request (timestamp 0) goes out at once.
            var remaining = TimeSpan.FromMilliseconds(150) - Stopwatch.GetElapsedTime(_lastHistoryRequest);
            if (_lastHistoryRequest != 0 && remaining > TimeSpan.Zero) await Task.Delay(remaining, token);
            _lastHistoryRequest = Stopwatch.GetTimestamp();
            var response = await SendAsync(TradeHistoryPath, query, null, true, token);
            // The reply's data is either a bare array of rows or an object whose "resultList"
            // holds them.
            var rows = response.ValueKind == JsonValueKind.Array ? response : response.GetProperty("resultList");
            var currentPage = Text(response, "currentPage");
            // A reported page number that differs from the requested one is rejected; a missing
            // currentPage is accepted.
            if (currentPage.Length > 0 && (!int.TryParse(currentPage, out var actualPage) || actualPage != page))
                throw new InvalidDataException(Exchange + " 返回的成交页码与请求不符。");
            var before = seen.Count;
            foreach (var row in rows.EnumerateArray())
            {
                // Side codes follow the order encoding in SubmitMarketAsync: 1 opens long, 2
                // closes short, 3 opens short, 4 closes long.
                var order = Text(row, "orderId"); var id = Text(row, "id"); var side = Text(row, "side");
                if (Text(row, "symbol") != symbol || id.Length == 0 || order.Length == 0 ||
                    side is not ("1" or "2" or "3" or "4"))
                    throw new InvalidDataException(Exchange + " 返回了无法识别的历史成交。");
                // The id is added before the time filter, so out-of-window rows still count as new
                // for the stall check below.
                if (!seen.Add(id)) continue;
                var time = Time(row, "timestamp");
                if (time < from || time > to) continue;
                var units = Decimal(row, "vol"); var price = Decimal(row, "price");
                if (units <= 0m || price <= 0m) throw new InvalidDataException(Exchange + " 成交数量或价格无效。");
                var closing = side is "2" or "4";
                fills.Add(new(time, Exchange, symbol, side is "1" or "2" ? "买" : "卖",
                    side is "1" or "4" ? "多仓" : "空仓", price, units, "张",
                    ParseDecimal(Text(row, "fee")) is { } fee ? -fee : null, Text(row, "feeCurrency"),
                    ParseDecimal(Text(row, "profit")) ?? (closing ? null : 0m), order, id));
            }

            // With totalPage, stop once page reaches it (page 3 of 3 stops); without it, keep
            // going only while a page comes back full with 100 rows.
            if (!(int.TryParse(Text(response, "totalPage"), out var totalPage)
                    ? page < totalPage : rows.GetArrayLength() >= 100)) break;
            // Another page is needed but this one added no new trade ids, so looping further could
            // repeat forever.
            if (seen.Count == before) throw new InvalidDataException(Exchange + " 成交分页没有返回新记录。");
        }
    }

    /// <summary>
    /// Reads detail, position mode and positions in parallel, plus leverage settings and fee tiers
    /// unless AccountClearOnly; the ticker is fetched only after those complete.
    /// </summary>
    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken cancellationToken)
    {
        var query = SymbolQuery(symbol);
        var detail = SendAsync(
            _bydfi ? "/contract/detail" : "/contract/detail/country", query, null, false, cancellationToken);
        var mode = ReadModeAsync(cancellationToken);
        var positions = ReadPositionsAsync(symbol, cancellationToken);
        Task<IReadOnlyDictionary<bool, PositionSettings>>? settings = AccountClearOnly ? null : ReadSettingsAsync(symbol, cancellationToken);
        Task<JsonElement>? fees = AccountClearOnly ? null
            : SendAsync("/private/account/tiered_fee_rate/v2", query, null, true, cancellationToken);
        if (settings is not null && fees is not null)
            await Task.WhenAll(detail, mode, positions, settings, fees);
        else
        {
            await Task.WhenAll(detail, mode, positions);
        }

        var contract = ForSymbol(await detail, symbol);
        // The BYDFi flag adds its own pre-market and pair-support checks on top of the shared
        // tradable test.
        if (!(_bydfi ? IsBydfiTradableContract(contract) : IsTradableContract(contract)))
            throw new InvalidOperationException(Exchange + " 合约未交易、非 USDT 永续，或未开放 API 下单。");
        var rule = new PerpetualQuantityRule(Text(contract, "baseCoin"), Decimal(contract, "contractSize"),
            new(Decimal(contract, "volUnit"), Decimal(contract, "minVol"), Decimal(contract, "maxVol")), 0m);
        // A rule that fails PerpetualQuantityRule.IsValid stops the snapshot before any state is
        // stored.
        if (!rule.IsValid) throw new InvalidDataException(Exchange + " 下单数量规则无效。");
        var positionModeValue = await mode;
        var loadedSettings = settings is null ? new Dictionary<bool, PositionSettings>() : await settings;
        // In account-clear mode no fee tier is read and the taker fee is reported as 0.
        var takerFee = fees is null ? 0m : ReadTakerFee(await fees);
        var loadedPositions = await positions;
        // A live position whose id or margin type, or a mode, differs from the target recorded by
        // an earlier clear order fails the snapshot, so a replaced position is not closed by
        // mistake.
        if (AccountClearOnly)
            foreach (var (isLong, expectedPosition) in loadedPositions)
                if (_clearTargets.TryGetValue((symbol, isLong), out var target) &&
                    (target.Id != expectedPosition.Id || target.OpenType != expectedPosition.OpenType || target.Mode != positionModeValue))
                    throw new InvalidOperationException(Exchange + " 持仓编号、持仓模式或保证金模式已变化，请核对当前持仓。");

        var ticker = ForSymbol(await SendAsync("/contract/ticker", query, null, false, cancellationToken), symbol);
        // Overwrites the stored state only after every check has passed; SubmitMarketAsync
        // compares against exactly this state.
        _contracts[symbol] = new(positionModeValue, rule, loadedSettings, loadedPositions);
        // Long and short units default to 0 when that side has no position.
        return new(rule, new(Decimal(ticker, "bid1"), Decimal(ticker, "ask1")), Time(ticker, "timestamp"),
            takerFee, loadedPositions.GetValueOrDefault(true)?.Units ?? 0m,
            loadedPositions.GetValueOrDefault(false)?.Units ?? 0m, null, !AccountClearOnly, true)
        {
            AllowsCloseInBatches = AccountClearOnly
        };
    }

    /// <summary>
    /// Re-checks live state against the stored snapshot, then sends one market order (type 5)
    /// tagged with the client id and returns a receipt whose callbacks fetch fills and, for closes,
    /// the final order state.
    /// </summary>
    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly,
        decimal orderUnits, decimal referencePrice, CancellationToken cancellationToken)
    {
        SymbolQuery(symbol);
        // Bad parameters, an opening order in account-clear mode, or a missing snapshot throw
        // ClearOrderNotSubmittedException before any request is made; the client id must be a
        // 32-digit hex Guid with no dashes.
        if ((AccountClearOnly && !reduceOnly) || referencePrice <= 0m || !Guid.TryParseExact(clientOrderId, "N", out _)
            || !_contracts.TryGetValue(symbol, out var expected) || !expected.Rule.OrderUnits.Accepts(orderUnits))
            throw new ClearOrderNotSubmittedException(Exchange + " 委托参数或持仓模式尚未确认，本笔未发单。");
        // Buy-open and sell-reduce target the long side, sell-open and buy-reduce the short side;
        // for example sell with reduceOnly gives targetsLong true and side 4.
        var targetsLong = isBuy != reduceOnly;
        var side = isBuy ? (reduceOnly ? 2 : 1) : (reduceOnly ? 4 : 3);
        OpenPosition? closingPosition = null;
        var fields = new Dictionary<string, object>
        {
            ["symbol"] = symbol, ["price"] = referencePrice, ["vol"] = orderUnits, ["side"] = side,
            ["type"] = 5, ["externalOid"] = clientOrderId, ["positionMode"] = expected.Mode
        };
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken, async () =>
        {
            // Clear orders are spaced at least 550 ms apart, counted from the last send.
            if (AccountClearOnly && _lastClearOrder != 0)
            {
                var wait = TimeSpan.FromMilliseconds(550) - Stopwatch.GetElapsedTime(_lastClearOrder);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
            }

            var mode = await ReadModeAsync(cancellationToken);
            if (mode != expected.Mode) throw new InvalidOperationException(Exchange + " 持仓模式已变化。");
            if (reduceOnly)
            {
                var positions = await ReadPositionsAsync(symbol, cancellationToken);
                // Other positions in the account are tolerated only in mode 1, and only on BYDFi
                // or in account-clear mode; otherwise exactly one position must exist.
                var allowsExternal = expected.Mode == 1 && (_bydfi || AccountClearOnly);
                if (!positions.TryGetValue(targetsLong, out var target) ||
                    (!allowsExternal && positions.Count != 1) ||
                    (AccountClearOnly ? target != expected.Positions.GetValueOrDefault(targetsLong) || orderUnits > target.Units
                        : orderUnits != target.Units))
                    throw new InvalidOperationException(Exchange + " 可平仓数量或方向已变化。");
                fields["openType"] = target.OpenType;
                fields["positionId"] = target.Id;
                closingPosition = target;
                // In mode 2 the close is also marked reduceOnly in the request body.
                if (expected.Mode == 2) fields["reduceOnly"] = true;
                // Recording the target here lets later snapshots detect a changed position before
                // further partial closes.
                if (AccountClearOnly) _clearTargets[(symbol, targetsLong)] = (target.Id, target.OpenType, expected.Mode);
                return;
            }

            var settings = await ReadSettingsAsync(symbol, cancellationToken);
            // Opening orders require live margin type and leverage to match the snapshot exactly
            // (record equality), then send those live values.
            if (!settings.TryGetValue(targetsLong, out var actual) || !expected.Settings.TryGetValue(targetsLong, out var wanted) ||
                actual != wanted)
                throw new InvalidOperationException(Exchange + " 当前方向的保证金模式或杠杆未确认。");
            fields["openType"] = actual.OpenType;
            fields["leverage"] = actual.Leverage;
        });
        var submittedAt = DateTimeOffset.UtcNow;
        var timer = Stopwatch.StartNew();
        // The throttle timestamp is taken before sending, so a failed send still delays the next
        // clear order.
        if (AccountClearOnly) _lastClearOrder = Stopwatch.GetTimestamp();
        var response = await SendAsync("/private/order/create", "", JsonSerializer.Serialize(fields), true, cancellationToken);
        var id = Text(response, "orderId");
        // An order id must be non-empty and all ASCII digits, or the reply is rejected.
        if (id.Length == 0 || !id.All(char.IsAsciiDigit)) throw new InvalidDataException(Exchange + " 未返回有效订单编号。");
        return new(Exchange, symbol, isBuy, reduceOnly, orderUnits, "张", "USDT", id, referencePrice,
            submittedAt, timer.Elapsed, token => ReadFillsAsync(symbol, id, isBuy, reduceOnly, token))
        { ReadFinalCloseOrder = closingPosition is null ? null
            : token => ReadFinalCloseOrderAsync(symbol, id, clientOrderId, side, expected.Mode, closingPosition, orderUnits, token) };
    }

    /// <summary>
    /// Fetches the order by its exchange id and checks it against the close that was sent.
    /// </summary>
    private async Task<FinalCloseOrder?> ReadFinalCloseOrderAsync(
        string symbol, string id, string clientId, int side, int mode, OpenPosition target, decimal orderUnits, CancellationToken token)
    {
        var order = await SendAsync("/private/order/get/" + id, "", null, true, token);
        return ParseFinalCloseOrder(order, symbol, id, clientId, side, mode, target.Id, target.OpenType, orderUnits);
    }

    /// <summary>
    /// Only valid in account-clear mode after a snapshot that saw a position on this side; returns
    /// that snapshot position with the stored mode.
    /// </summary>
    public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
    {
        if (!AccountClearOnly || !_contracts.TryGetValue(symbol, out var expected) || !expected.Positions.TryGetValue(isLong, out var target))
            throw new InvalidOperationException(Exchange + " 尚未确认清仓目标。");
        return new(target.Id, target.OpenType, expected.Mode, target.Units);
    }

    /// <summary>
    /// Looks up a clear order by client id, and if it has reached a final state checks that the
    /// live position equals the pre-close position minus the filled units; returns null when the
    /// attempt does not qualify or the order is still open.
    /// </summary>
    public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
        PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
    {
        if (!AccountClearOnly || attempt.PositionBeforeClose is not { } target || attempt.Exchange != Exchange ||
            !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) || attempt.OrderUnits <= 0 ||
            attempt.OrderUnits > target.Units) return null;
        SymbolQuery(attempt.Symbol);
        var order = await SendAsync("/private/order/external/" + attempt.Symbol + "/" + attempt.ClientOrderId, "", null, true, token);
        var id = Text(order, "orderId");
        if (id.Length == 0 || !id.All(char.IsAsciiDigit) || attempt.ExchangeOrderId is { } expectedId && expectedId != id)
            throw new InvalidDataException(Exchange + " 查询返回的交易所单号不符。");
        var final = ParseFinalCloseOrder(order, attempt.Symbol, id, attempt.ClientOrderId,
            isLong ? 4 : 2, target.Mode, target.Id, target.OpenType, attempt.OrderUnits);
        if (final is null) return null;
        // Example: 10 units before the close and 4 filled leaves 6, so the live position must be
        // the same id and margin type with exactly 6 units.
        var remaining = target.Units - final.FilledUnits;
        var mode = await ReadModeAsync(token);
        var current = (await ReadPositionsAsync(attempt.Symbol, token)).GetValueOrDefault(isLong);
        // A fully filled close (remaining 0) requires that no position remains on that side.
        if (mode != target.Mode || (remaining == 0 ? current is not null
            : current != new OpenPosition(target.Id, target.OpenType, remaining)))
            throw new InvalidDataException(Exchange + " 原委托已终结，当前持仓与成交后余量不符。");
        // Re-records the target so later snapshots keep checking the same position id.
        _clearTargets[(attempt.Symbol, isLong)] = (target.Id, target.OpenType, target.Mode);
        return (id, remaining);
    }

    /// <summary>
    /// Any field that differs from the sent order throws; states other than 3, 4 and 5 are treated
    /// as not final and return null.
    /// </summary>
    private FinalCloseOrder? ParseFinalCloseOrder(JsonElement order, string symbol, string id, string clientId,
        int side, int mode, long positionId, int openType, decimal orderUnits)
    {
        if (Text(order, "orderId") != id || Text(order, "symbol") != symbol || Text(order, "externalOid") != clientId ||
            Text(order, "orderType") != "5" || Decimal(order, "side") != side || Decimal(order, "positionMode") != mode ||
            Decimal(order, "positionId") != positionId || Decimal(order, "openType") != openType ||
            Decimal(order, "vol") != orderUnits) throw new InvalidDataException(Exchange + " 订单查询结果与清仓委托不符。");
        var state = Text(order, "state");
        if (state is not ("3" or "4" or "5")) return null;
        var filled = Decimal(order, "dealVol");
        // State 3 requires the full order filled, state 4 a partial fill below the order size, and
        // state 5 no fill at all; e.g. state 4 with 5 of 5 filled is rejected.
        if (filled < 0 || (state == "3" ? filled != orderUnits : filled >= orderUnits) || state == "5" && filled != 0)
            throw new InvalidDataException(Exchange + " 订单终态与累计成交量不符。");
        // The second flag is set only in account-clear mode for a state-4 order with some fill.
        return new(filled, AccountClearOnly && state == "4" && filled > 0);
    }

    /// <summary>
    /// The data element is compared by its text, so both a JSON number and a string "1" or "2" are
    /// accepted; anything else throws.
    /// </summary>
    private async Task<int> ReadModeAsync(CancellationToken cancellationToken)
        => (await SendAsync("/private/position/position_mode", "", null, true, cancellationToken)) switch
        {
            { } mode when mode.ToString() == "1" => 1,
            { } mode when mode.ToString() == "2" => 2,
            _ => throw new InvalidDataException(Exchange + " 返回未知持仓模式。")
        };

    /// <summary>
    /// Returns at most one entry per side; a second row for the same side, a non-positive or
    /// non-integer leverage, or another symbol's row throws.
    /// </summary>
    private async Task<IReadOnlyDictionary<bool, PositionSettings>> ReadSettingsAsync(
        string symbol, CancellationToken cancellationToken)
    {
        var rows = await SendAsync("/private/position/leverage", SymbolQuery(symbol), null, true, cancellationToken);
        var result = new Dictionary<bool, PositionSettings>();
        foreach (var row in rows.EnumerateArray())
        {
            var isLong = Direction(row);
            var rowSymbol = Text(row, "symbol");
            if ((rowSymbol.Length > 0 && rowSymbol != symbol) || !int.TryParse(Text(row, "leverage"), out var leverage)
                || leverage <= 0 || !result.TryAdd(isLong, new(OpenType(row), leverage)))
                throw new InvalidDataException(Exchange + " 保证金或杠杆数据有冲突。");
        }

        return result;
    }

    /// <summary>
    /// Returns one order target per side; rows must be for this symbol, in state "1", with no
    /// frozen volume and a positive integer position id, and zero-unit rows are skipped.
    /// </summary>
    private async Task<IReadOnlyDictionary<bool, OpenPosition>> ReadPositionsAsync(
        string symbol, CancellationToken cancellationToken)
    {
        var rows = await ReadOpenPositionsAsync(symbol, cancellationToken);
        var result = new Dictionary<bool, OpenPosition>();
        foreach (var row in rows.EnumerateArray())
        {
            var units = Decimal(row, "holdVol");
            if (units == 0) continue;
            if (Text(row, "symbol") != symbol || Text(row, "state") != "1" || units < 0 ||
                Decimal(row, "frozenVol") != 0 || !long.TryParse(Text(row, "positionId"),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0 ||
                !result.TryAdd(Direction(row), new(id, OpenType(row), units)))
                throw new InvalidDataException(Exchange + " 持仓已占用，或返回了不匹配的仓位。");
        }

        return result;
    }

    private Task<JsonElement> ReadOpenPositionsAsync(string? symbol, CancellationToken token)
        => SendAsync("/private/position/open_positions", symbol is null ? "" : SymbolQuery(symbol), null, true, token);

    /// <summary>
    /// For NORMAL mode the top-level rate is used; for LEVERAGE or TIERED the highest rate among
    /// the top level and every tier is used, e.g. 0.0002 with tiers 0.0004 and 0.0003 gives 0.0004.
    /// </summary>
    private decimal ReadTakerFee(JsonElement fees)
    {
        var result = Decimal(fees, "realTakerFee");
        if (Text(fees, "feeRateMode") == "NORMAL") return result;
        var levelsName = Text(fees, "feeRateMode") switch
        {
            "LEVERAGE" => "leverageFeeRates", "TIERED" => "tieredFeeRates",
            _ => throw new InvalidDataException(Exchange + " 返回未知费率模式。")
        };

        foreach (var level in fees.GetProperty(levelsName).EnumerateArray())
            result = Math.Max(result, Decimal(level, "realTakerFee"));
        return result;
    }

    /// <summary>
    /// Rows for another symbol or order are skipped; a row whose side disagrees with the order's
    /// buy or close direction throws. Fills are returned oldest first.
    /// </summary>
    private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(
        string symbol, string orderId, bool isBuy, bool closing, CancellationToken cancellationToken)
    {
        var rows = await SendAsync("/private/order/deal_details/" + orderId, "", null, true, cancellationToken);
        var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        foreach (var row in rows.EnumerateArray())
        {
            if (Text(row, "symbol") != symbol || Text(row, "orderId") != orderId) continue;
            var side = Text(row, "side");
            var id = Text(row, "id");
            var actualBuy = side is "1" or "2";
            var actualClosing = side is "2" or "4";
            var units = Decimal(row, "vol");
            var price = Decimal(row, "price");
            if (id.Length == 0 || units <= 0 || price <= 0 || side is not ("1" or "2" or "3" or "4") ||
                actualBuy != isBuy || actualClosing != closing)
                throw new InvalidDataException(Exchange + " 成交数据和委托不符。");
            TradeFill.AddUnique(fills, new(Time(row, "timestamp"), Exchange, symbol, isBuy ? "买" : "卖",
                isBuy != closing ? "多仓" : "空仓", price, units, "张",
                ParseDecimal(Text(row, "fee")) is { } fee ? -fee : null, Text(row, "feeCurrency"),
                ParseDecimal(Text(row, "profit")) ?? (closing ? null : 0m), orderId, id));
        }

        return fills.Values.OrderBy(static fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Builds the URL from the selected host, "/api/v1", the endpoint and the query, and uses GET
    /// when there is no body and POST with JSON otherwise.
    /// </summary>
    private async Task<JsonElement> SendAsync(string endpoint, string query, string? body, bool authenticated, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            (_bydfi ? BydfiBaseAddress : BaseAddress) + "/api/v1" + endpoint + (query.Length == 0 ? "" : "?" + query));
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (authenticated)
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            // The signature is HMAC-SHA256 keyed with the secret over key + millisecond time +
            // body, or the query when there is no body, sent as lowercase hex.
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret), Encoding.UTF8.GetBytes(_apiKey + time + (body ?? query)));
            request.Headers.Add("ApiKey", _apiKey); request.Headers.Add("Request-Time", time);
            request.Headers.Add("Signature", Convert.ToHexString(signature).ToLowerInvariant());
        }

        using var response = await _client.SendAsync(request, cancellationToken);
        // A 400 from the trade-history endpoint is read first so its body code can be turned into
        // HistoryContractUnavailableException.
        if (!(endpoint == TradeHistoryPath && response.StatusCode == HttpStatusCode.BadRequest))
            response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        var code = Text(root, "code");
        if (endpoint == TradeHistoryPath && code is "1001" or "1002")
            throw new HistoryContractUnavailableException(Exchange + " 已无法查询该合约（" + code + "）。");
        // Only code "0" with success exactly true is accepted, whatever the HTTP status.
        if (code != "0" || !root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException($"{Exchange} {endpoint} 返回 {code}。");
        // Still applies the HTTP status check to a trade-history 400 whose body reported success.
        response.EnsureSuccessStatusCode();
        // Cloned because the document is disposed when this method returns.
        return root.GetProperty("data").Clone();
    }

    /// <summary>
    /// Validates the symbol and turns it into the query string, e.g. "BTC_USDT" gives
    /// "symbol=BTC_USDT".
    /// </summary>
    private string SymbolQuery(string symbol)
    {
        if (!IsHistorySymbol(symbol)) throw new ArgumentException("请输入 " + Exchange + " USDT 永续合约代码，例如 BTC_USDT。", nameof(symbol));
        return "symbol=" + symbol;
    }

    /// <summary>
    /// Needs at least one character before "_USDT" and only ASCII letters or digits there: "A_USDT"
    /// passes, "_USDT" and "BTC-X_USDT" fail.
    /// </summary>
    private static bool IsHistorySymbol(string symbol)
        => symbol is [_, .., '_', 'U', 'S', 'D', 'T']
           && symbol[..^5].All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// An object reply must name this symbol; for an array, Single throws unless exactly one row
    /// matches.
    /// </summary>
    private JsonElement ForSymbol(JsonElement data, string symbol)
    {
        if (data.ValueKind != JsonValueKind.Array)
        {
            if (Text(data, "symbol") != symbol) throw new InvalidDataException(Exchange + " 返回的合约代码不符。");
            return data;
        }

        return data.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
    }

    private bool Direction(JsonElement row) => Text(row, "positionType") switch
    {
        "1" => true, "2" => false, _ => throw new InvalidDataException(Exchange + " 返回未知仓位方向。")
    };

    private int OpenType(JsonElement row) => Text(row, "openType") switch
    {
        "1" => 1, "2" => 2, _ => throw new InvalidDataException(Exchange + " 返回未知保证金模式。")
    };

    /// <summary>
    /// Returns "" for a non-object row or missing field; numbers come back as their raw JSON text.
    /// </summary>
    private static string Text(JsonElement row, string field)
        => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(field, out var value) ? value.ToString() : "";

    /// <summary>
    /// A missing field gives "", which makes long.Parse throw.
    /// </summary>
    private static DateTimeOffset Time(JsonElement row, string field)
        => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(Text(row, field), CultureInfo.InvariantCulture));

    private decimal Decimal(JsonElement row, string field)
        => ParseDecimal(Text(row, field)) ?? throw new InvalidDataException(Exchange + " 数值字段 " + field + " 缺失。");

    /// <summary>
    /// Float style accepts sign, decimal point and exponent but not thousands separators;
    /// unparseable text gives null.
    /// </summary>
    private static decimal? ParseDecimal(string text)
        => decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    private sealed record PositionSettings(int OpenType, int Leverage);
    /// <summary>
    /// Record equality compares id, margin type and units together, which the target checks rely
    /// on.
    /// </summary>
    private sealed record OpenPosition(long Id, int OpenType, decimal Units);
    private sealed record ContractState(int Mode, PerpetualQuantityRule Rule,
        IReadOnlyDictionary<bool, PositionSettings> Settings, IReadOnlyDictionary<bool, OpenPosition> Positions);
}

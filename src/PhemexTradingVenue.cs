/*
 * Implements a trading venue for USDT-settled perpetual contracts over a REST API. It reads listed
 * products (cached for all instances), account equity, positions, trade history and fills, and it
 * submits signed market orders. ReadTradingSnapshotAsync fetches products, ticker, positions and,
 * optionally, fee rates together, then stores a per-symbol TradingState in _states.
 * PreflightMarketAsync and SubmitMarketAsync rely on that state, so a snapshot for a symbol must
 * be read before ordering it. In account-clear mode, submission re-reads open orders and the
 * target position and sends nothing if either differs from the snapshot; RecoverClearAsync
 * reconciles an earlier close attempt with its final order state and fills. Every request goes
 * through SendAsync, and private calls carry an HMAC-SHA256 signature.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace bianokxnew
{
    internal sealed class PhemexTradingVenue : IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
    {
        /// <summary>
        /// Static, so one refresh of the product cache runs at a time across every instance of the
        /// venue.
        /// </summary>
        private static readonly SemaphoreSlim ProductsGate = new SemaphoreSlim(1);
        /// <summary>
        /// Shared product cache with its expiry time; the MinValue expiry makes the first call
        /// always fetch.
        /// </summary>
        private static (JsonElement[] Products, DateTimeOffset Expires) _products = (Array.Empty<JsonElement>(), DateTimeOffset.MinValue);
        /// <summary>
        /// Latest snapshot state per symbol; preflight, submission and DescribeClosePosition read
        /// it, and only ReadTradingSnapshotAsync writes it.
        /// </summary>
        private readonly ConcurrentDictionary<string, TradingState> _states = new ConcurrentDictionary<string, TradingState>(StringComparer.Ordinal);
        internal const string Name = "Phemex";
        internal const string BaseAddress = "https://api.phemex.com";
        internal const string TickerPath = "/md/v3/ticker/24hr";
        private const string ProductsPath = "/public/products";
        /// <summary>
        /// Position mode (true when hedged) per symbol, recorded after a clear order passes
        /// verification or a recovery succeeds; a later snapshot throws if the mode differs.
        /// </summary>
        private readonly Dictionary<string, bool> _clearModes = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Position state confirmed by RecoverClearAsync per symbol and side; the next snapshot
        /// must read exactly this state, and the entry is dropped once a new close passes
        /// verification.
        /// </summary>
        private readonly Dictionary<(string Symbol, bool IsLong), ClosePositionState> _recoveredPositions = new Dictionary<(string Symbol, bool IsLong), ClosePositionState>();
        private HttpClient _client;
        private string _key;
        private string _secret;

        // 初始化
        public PhemexTradingVenue(HttpClient client, string key, string secret) { _client = client; _key = key; _secret = secret; }

        // 统一交易场所接口实现
        public string Exchange => Name;

        /// <summary>
        /// When set, opening is reported as disallowed, fee rates are not fetched, exact
        /// close-position states are recorded, and each order is checked against live orders and
        /// positions before it is sent.
        /// </summary>
        public bool AccountClearOnly { get; init; }

        /// <summary>
        /// Returns listed perpetual products that settle and quote in USDT, refetching at most once
        /// every 30 seconds; the gate makes concurrent callers wait for one refresh instead of each
        /// sending its own request.
        /// </summary>
        internal static async Task<JsonElement[]> ReadProductsAsync(HttpClient http, CancellationToken token)
        {
            await ProductsGate.WaitAsync(token);
            try
            {
                // A cache hit returns the shared array without a request; callers must not modify
                // it.
                if (DateTimeOffset.UtcNow < _products.Expires)
                {
                    return _products.Products;
                }

                JsonElement root = ReadData(await SendPublicAsync(http, ProductsPath, "", token));
                JsonElement products = root.GetProperty("perpProductsV2");
                JsonElement[] result = products.EnumerateArray()
                    .Where(row => Text(row, "type") == "PerpetualV2" && Text(row, "status") == "Listed" &&
                        Text(row, "settleCurrency") == "USDT" && Text(row, "quoteCurrency") == "USDT")
                    .ToArray();
                // The cache lives 30 seconds from this fetch, so product rules used by snapshots
                // can lag the exchange by up to that long.
                _products = (result, DateTimeOffset.UtcNow.AddSeconds(30));
                return result;
            }
            finally
            {
                ProductsGate.Release();
            }
        }

        /// <summary>
        /// Sums the account balance and the unrealized PnL of every nonzero position. Returns null
        /// instead of a partial figure if the account or any position is not in USDT, or if a PnL
        /// cannot be derived. Example: a balance of 1000 and one long of 2 units, entry 100, mark
        /// 105, with no reported PnL, gives 1000 + (105 - 100) * 2 = 1010.
        /// </summary>
        public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token)
        {
            JsonElement data = await ReadUsdtPositionsAsync(null, token);
            JsonElement account = data.GetProperty("account");
            if (Text(account, "currency") != "USDT") return null;
            decimal equity = Amount(account, "accountBalanceRv");
            foreach (JsonElement position in data.GetProperty("positions").EnumerateArray())
            {
                if (Text(position, "currency") != "USDT") return null;
                decimal size = PositionSize(position);
                if (size == 0) continue;
                decimal? pnl = UnrealizedPnl(position, size);
                if (pnl is null) return null;
                equity += pnl.Value;
            }
            return equity;
        }

        /// <summary>
        /// Builds one display per symbol and direction, skipping zero-size, non-USDT, unsupported
        /// or other-symbol rows; a null symbol asks for every position of the account.
        /// </summary>
        internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string symbol, CancellationToken token)
        {
            JsonElement data = await ReadUsdtPositionsAsync(symbol, token);
            if (Text(data.GetProperty("account"), "currency") != "USDT")
                throw new InvalidDataException("Phemex 账户币种不符。");

            var displays = new Dictionary<(string Symbol, bool IsLong), VenueContractPosition>();
            foreach (JsonElement position in data.GetProperty("positions").EnumerateArray())
            {
                string positionSymbol = Text(position, "symbol");
                if (Text(position, "currency") != "USDT" ||
                    !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, positionSymbol)) ||
                    (symbol != null && symbol != positionSymbol)) continue;
                decimal size = PositionSize(position);
                if (size == 0) continue;
                // Only Long/Short rows with a matching side, or Merged rows, are accepted; in a
                // Merged row the side alone gives the direction, and any other pair throws.
                bool isLong = (Text(position, "posSide"), Text(position, "side")) switch
                {
                    ("Long", "Buy") or ("Merged", "Buy") => true,
                    ("Short", "Sell") or ("Merged", "Sell") => false,
                    _ => throw new InvalidDataException("Phemex 返回了无法识别的持仓方向。")
                };
                // The sign of leverageRr picks the margin label: negative gives the first label,
                // positive the second, and zero, missing or unparsable gives none.
                string? leverage = Number(position, "leverageRr") is not { } leverageValue ? null :
                    leverageValue < 0 ? "全仓" : leverageValue > 0 ? "逐仓" : null;
                var display = new VenuePositionDisplay(
                    isLong,
                    size,
                    "币",
                    Number(position, "avgEntryPriceRp"),
                    UnrealizedPnl(position, size),
                    "USDT",
                    leverage);
                // Two rows for the same symbol and direction would make the display ambiguous, so
                // the duplicate throws instead of overwriting.
                if (!displays.TryAdd((positionSymbol, isLong), new VenueContractPosition(positionSymbol, display)))
                    throw new InvalidDataException("Phemex 返回了重复的持仓方向。");
            }
            return displays.Values.ToArray();
        }

        private async Task<JsonElement> ReadUsdtPositionsAsync(string? symbol, CancellationToken token)
        {
            // The account always filters by USDT; the symbol clause is appended only when a symbol
            // is given and goes through SymbolQuery's validation.
            string queryText = symbol == null ? "currency=USDT" : "currency=USDT&" + SymbolQuery(symbol);
            return ReadData(await SendPrivateAsync("/g-accounts/accountPositions", queryText, token));
        }

        /// <summary>
        /// Prefers the PnL the exchange reports under either field spelling; otherwise derives it
        /// from positive mark and entry prices and the side. Example: a Sell of size 3, entry 50,
        /// mark 48 gives (50 - 48) * 3 = 6. Returns null when neither way works.
        /// </summary>
        private static decimal? UnrealizedPnl(JsonElement position, decimal size)
        {
            if ((Number(position, "unRealisedPnlRv") ?? Number(position, "unrealisedPnlRv")) is { } pnl)
                return pnl;
            if (Number(position, "markPriceRp") is not { } mark || mark <= 0 ||
                Number(position, "avgEntryPriceRp") is not { } entry || entry <= 0)
                return null;
            return Text(position, "side") switch
            {
                "Buy" => (mark - entry) * size,
                "Sell" => (entry - mark) * size,
                _ => null
            };
        }

        /// <summary>
        /// Starts all reads at once and waits for every one, so a failure in any read throws before
        /// any state is stored; the snapshot then replaces this symbol's entry in _states.
        /// </summary>
        public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token)
        {
            string query = SymbolQuery(symbol);
            Task<JsonElement[]> products = ReadProductsAsync(_client, token);
            Task<JsonElement> ticker = SendPublicAsync(_client, TickerPath, query, token);
            Task<JsonElement> positions = ReadUsdtPositionsAsync(symbol, token);
            // In clear mode the fee request is skipped and the taker rate below becomes 0.
            Task<JsonElement>? fees = AccountClearOnly ? null :
                SendPrivateAsync("/api-data/futures/fee-rate", "settleCurrency=USDT", token);
            if (fees == null) await Task.WhenAll(products, ticker, positions);
            else await Task.WhenAll(products, ticker, positions, fees);

            // Single throws when the symbol is not among the cached listed products or appears
            // more than once.
            JsonElement product = products.Result.Single(row => Text(row, "symbol") == symbol);
            JsonElement root = ReadTicker(ticker.Result);
            // Guards against a ticker for a different symbol than the one that was asked for.
            if (Text(root, "symbol") != symbol) throw new InvalidDataException("Phemex 盘口品种不符。");
            // The product's step size is given to QuantityRule as both of its first two arguments,
            // with the maximum order quantity as the third.
            decimal unitSize = Amount(product, "qtyStepSize");
            var quantityRule = new PerpetualQuantityRule(
                Text(product, "baseCurrency"), 1,
                new QuantityRule(unitSize, unitSize, Amount(product, "maxOrderQtyRq")),
                Amount(product, "minOrderValueRv"));
            var (hedged, longPosition, shortPosition) = ParseUsdtPositions(positions.Result, symbol);
            decimal takerFeeRate = fees == null ? 0 : ReadFeeRate(fees.Result, symbol);
            if (takerFeeRate < 0) throw new InvalidDataException("Phemex 吃单费率无效。");

            // A verified or recovered clear recorded the mode; if the account has switched between
            // one-way and hedged since, the stored targets no longer describe the same positions.
            if (AccountClearOnly && _clearModes.TryGetValue(symbol, out bool previousMode) && previousMode != hedged)
                throw new InvalidDataException("Phemex 持仓模式已变化，请核对当前持仓。");
            ClosePositionState? longState = AccountClearOnly
                ? ReadClosePositionState(positions.Result, symbol, hedged, true, longPosition) : null;
            ClosePositionState? shortState = AccountClearOnly
                ? ReadClosePositionState(positions.Result, symbol, hedged, false, shortPosition) : null;
            // Throws if RecoverClearAsync confirmed a position state that the fresh read no longer
            // matches.
            CheckRecoveredPosition(symbol, true, longState);
            CheckRecoveredPosition(symbol, false, shortState);
            _states[symbol] = new TradingState(hedged, longPosition, shortPosition, quantityRule, longState, shortState);
            var book = new PositionBook(Amount(root, "bidRp"), Amount(root, "askRp"));
            // The mark price is passed only when present and positive. Closing is always allowed,
            // while opening and closing in batches depend on clear mode.
            return new PerpetualTradingSnapshot(quantityRule, book, Nanoseconds(root, "timestamp"),
                takerFeeRate, longPosition, shortPosition, Number(root, "markRp") is { } mark && mark > 0 ? mark : null,
                OpeningAllowed: !AccountClearOnly, ClosingAllowed: true) { AllowsCloseInBatches = AccountClearOnly };
        }

        /// <summary>
        /// Accepts either a wrapped response with a code and data, or the bare data object. The
        /// scaled integer rate is divided by 100,000,000, so 60000 becomes 0.0006. Single throws if
        /// the symbol is missing or repeated.
        /// </summary>
        private static decimal ReadFeeRate(JsonElement result, string symbol)
        {
            JsonElement data = result.TryGetProperty("code", out _) ? ReadData(result) : result;
            JsonElement rates = data.GetProperty("symbolFeeRates");
            return Amount(rates.EnumerateArray().Single(row => Text(row, "symbol") == symbol),
                "takerFeeRateEr") / 100_000_000m;
        }

        /// <summary>
        /// Rejects a non-USDT account before reading position sizes and the mode.
        /// </summary>
        private static (bool Hedged, decimal Long, decimal Short) ParseUsdtPositions(
            JsonElement data, string symbol)
        {
            if (Text(data.GetProperty("account"), "currency") != "USDT")
                throw new InvalidDataException("Phemex 账户币种不符。");
            return ParsePositions(data.GetProperty("positions"), symbol);
        }

        /// <summary>
        /// Returns null for an empty side; otherwise it needs exactly one matching row, using Long
        /// or Short when hedged and Merged when one-way. The record equality on this state is what
        /// later detects any change to the position.
        /// </summary>
        private static ClosePositionState? ReadClosePositionState(
            JsonElement data, string symbol, bool hedged, bool isLong, decimal units)
        {
            if (units == 0m) return null;
            string positionSide = hedged ? isLong ? "Long" : "Short" : "Merged";
            JsonElement position = data.GetProperty("positions").EnumerateArray()
                .Single(position => Text(position, "symbol") == symbol &&
                    Text(position, "currency") == "USDT" &&
                    Text(position, "posSide") == positionSide);
            // Margin code: crossMargin true gives 2 and false gives 1; without that field,
            // negative leverage gives 2, other nonzero leverage gives 1, and anything else gives
            // 0.
            int margin = position.TryGetProperty("crossMargin", out JsonElement cross)
                ? cross.ValueKind switch
                {
                    JsonValueKind.True => 2,
                    JsonValueKind.False => 1,
                    _ => 0
                }
                : Number(position, "leverageRr") is { } leverage && leverage < 0
                    ? 2
                    : Number(position, "leverageRr") is { } leverageValue && leverageValue != 0 ? 1 : 0;
            // A missing, zero or unparsable sequence or transaction time becomes null and still
            // counts in record comparisons.
            return new ClosePositionState(units, ReadPositiveLong(position, "execSeq"),
                ReadPositiveLong(position, "transactTimeNs"), margin);
        }

        /// <summary>
        /// No entry means there is nothing to check; otherwise the stored and current states must
        /// be equal records, and a null on only one side also counts as a change.
        /// </summary>
        private void CheckRecoveredPosition(string symbol, bool isLong, ClosePositionState? position)
        {
            if (_recoveredPositions.TryGetValue((symbol, isLong), out ClosePositionState? recovered) &&
                recovered != position)
                throw new InvalidDataException("Phemex 复查时目标仓位已变化，请核对当前持仓。");
        }

        /// <summary>
        /// Accepts exactly one Merged row in OneWay mode, or exactly a Long and a Short row both in
        /// Hedged mode; any other shape throws. ToDictionary also throws if two rows share a
        /// posSide.
        /// </summary>
        internal static (bool Hedged, decimal Long, decimal Short) ParsePositions(JsonElement positions, string symbol)
        {
            var rows = positions.EnumerateArray()
                .Where(row => Text(row, "symbol") == symbol && Text(row, "currency") == "USDT")
                .ToDictionary(row => Text(row, "posSide"), StringComparer.Ordinal);
            if (rows.Count == 1 && rows.TryGetValue("Merged", out JsonElement merged) &&
                Text(merged, "posMode") == "OneWay")
            {
                decimal size = PositionSize(merged);
                // A one-way row reports its direction through side. None is accepted only with
                // size 0, so a nonzero size without a side is rejected.
                return Text(merged, "side") switch
                {
                    "Buy" => (false, size, 0),
                    "Sell" => (false, 0, size),
                    "None" when size == 0 => (false, 0, 0),
                    _ => throw new InvalidDataException("Phemex 单向持仓方向无效。")
                };
            }
            if (rows.Count == 2 && rows.TryGetValue("Long", out JsonElement longRow) &&
                rows.TryGetValue("Short", out JsonElement shortRow) &&
                Text(longRow, "posMode") == "Hedged" && Text(shortRow, "posMode") == "Hedged")
                return (true, PositionSize(longRow), PositionSize(shortRow));
            throw new InvalidDataException("Phemex 未返回完整的单向或双向持仓。");
        }

        /// <summary>
        /// Outside clear mode this only checks cancellation. In clear mode the order must be
        /// reduce-only, use a valid known rule and accepted units, and not exceed the position it
        /// closes; a buy closes the short. Example: short 5, buy 6 throws.
        /// </summary>
        public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (AccountClearOnly && (!reduceOnly || !_states.TryGetValue(symbol, out TradingState? state) ||
                !state.Rule.IsValid || !state.Rule.OrderUnits.Accepts(orderUnits) ||
                orderUnits > (isBuy ? state.Short : state.Long)))
                throw new ClearOrderNotSubmittedException("Phemex 目标方向的清仓数量未确认，本笔未发单。", null);
            return Task.CompletedTask;
        }

        public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy,
            bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken token)
        {
            string query = SymbolQuery(symbol);
            // The client id must be exactly 32 hex digits without hyphens, and a snapshot for the
            // symbol must exist to supply the position mode.
            if (orderUnits <= 0 || referencePrice <= 0 || !Guid.TryParseExact(clientOrderId, "N", out _) ||
                !_states.TryGetValue(symbol, out TradingState? state))
                throw new ClearOrderNotSubmittedException("Phemex 市价委托参数或持仓模式尚未校验，本笔未发单。", null);
            string side = isBuy ? "Buy" : "Sell";
            // Opening buys and closing sells target the long side, and the other two cases target
            // the short side.
            bool targetsLong = isBuy != reduceOnly;
            string posSide = state.Hedged ? targetsLong ? "Long" : "Short" : "Merged";
            // Clear mode only: the check runs inside PerpetualOrderRecovery, repeats the
            // preflight, then requires no blocking open order and an unchanged target position
            // before anything is sent.
            if (AccountClearOnly) await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, token, async () =>
            {
                await PreflightMarketAsync(symbol, isBuy, reduceOnly, orderUnits, token);
                JsonElement root = ReadData(await SendPrivateAsync("/g-orders/activeList", query, token));
                // A further page of open orders means the list was not read completely, so it
                // blocks just as a conflicting order does.
                if (Text(root, "nextPageArg").Length > 0 || root.GetProperty("rows").EnumerateArray()
                    .Any(order => BlocksClose(order, symbol, posSide, side)))
                    throw new ClearOrderNotSubmittedException("Phemex 目标方向有未结委托或挂单未核对完整，本笔未发单。", null);
                JsonElement positions = await ReadUsdtPositionsAsync(symbol, token);
                var (hedgedNow, longNow, shortNow) = ParseUsdtPositions(positions, symbol);
                ClosePositionState? current = ReadClosePositionState(
                    positions, symbol, hedgedNow, targetsLong, targetsLong ? longNow : shortNow);
                ClosePositionState? expected = targetsLong ? state.LongState : state.ShortState;
                // Compares the live mode and the exact close state (units, sequence, transaction
                // time, margin) with what the snapshot stored.
                if (hedgedNow != state.Hedged || current != expected)
                    throw new ClearOrderNotSubmittedException("Phemex 目标方向的仓位或持仓模式已变化，本笔未发单。", null);
                // After a passed check the snapshot becomes the baseline, so the mode is
                // remembered and any recovered state for this side is no longer needed.
                _clearModes[symbol] = state.Hedged;
                _recoveredPositions.Remove((symbol, targetsLong));
            });
            string body = JsonSerializer.Serialize(new
            {
                symbol,
                clOrdID = clientOrderId,
                side,
                posSide,
                ordType = "Market",
                timeInForce = "ImmediateOrCancel",
                orderQtyRq = QuantityRule.Format(orderUnits),
                reduceOnly
            });
            // Taken before sending, so the fill search, which starts two seconds earlier, covers
            // fills stamped close to submission.
            DateTimeOffset submittedAt = DateTimeOffset.UtcNow;
            var timer = Stopwatch.StartNew();
            JsonElement order = ReadData(
                await SendPrivateAsync("/g-orders", "", token, body));
            string orderId = Text(order, "orderID");
            // The acceptance must show no business error, echo this client id and symbol, and
            // carry a GUID order id, or the receipt is not trusted.
            if (Text(order, "bizError") != "0" || Text(order, "clOrdID") != clientOrderId ||
                Text(order, "symbol") != symbol || !Guid.TryParse(orderId, out _))
                throw new InvalidDataException("Phemex 委托受理结果无效或与本次委托不符。");
            // Fills are read later through the callback; a final-close reader is attached only to
            // reduce-only orders in clear mode.
            return new OrderReceipt(Exchange, symbol, isBuy, reduceOnly, orderUnits, "币", "USDT",
                orderId, referencePrice, submittedAt, timer.Elapsed,
                ct => ReadFillsAsync(symbol, query, orderId, side, targetsLong, reduceOnly, submittedAt, ct))
            { ReadFinalCloseOrder = AccountClearOnly && reduceOnly ?
                ct => ReadFinalCloseAsync(symbol, orderId, clientOrderId, side, posSide, orderUnits, ct) : null };
        }

        /// <summary>
        /// Decides whether an open order stops a close. A row for another symbol blocks, orders in
        /// a terminal status never block, and in one-way mode every other order blocks. In hedged
        /// mode an order with a side position blocks only on the same side; without one, it is
        /// cleared only when it is reduce-only on the opposite buy or sell side.
        /// </summary>
        private static bool BlocksClose(JsonElement order, string symbol, string positionSide, string closingSide)
        {
            if (Text(order, "symbol") != symbol) return true;
            string status = Text(order, "ordStatus");
            if (status is "Filled" or "Canceled" or "Rejected" or "Deactivated") return false;
            if (positionSide == "Merged") return true;
            string entrySide = Text(order, "posSide");
            if (entrySide is "Long" or "Short") return entrySide == positionSide;
            string side = Text(order, "side");
            return !IsReduceOnly(order) || side is not ("Buy" or "Sell") || side == closingSide;
        }

        /// <summary>
        /// Returns null while the order is not found or not final; ParseFinalClose throws if the
        /// order found does not match the close that was sent.
        /// </summary>
        private async Task<FinalCloseOrder?> ReadFinalCloseAsync(string symbol, string? id, string clientId,
            string side, string positionSide, decimal quantity, CancellationToken token)
        {
            JsonElement? order = await ReadCloseOrderAsync(symbol, id, clientId, token);
            return order is { } row ? ParseFinalClose(row, symbol, id, clientId, side, positionSide, quantity) : null;
        }

        /// <summary>
        /// Exports the snapshot's close target for one side: the margin code, 1 for hedged or 0 for
        /// one-way, the units and the sequence. RecoverClearAsync later compares these fields.
        /// Throws when no target was stored.
        /// </summary>
        public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong)
        {
            if (AccountClearOnly && _states.TryGetValue(symbol, out TradingState? state) &&
                (isLong ? state.LongState : state.ShortState) is { } position)
                return new ClosePositionBefore(0, position.Margin, state.Hedged ? 1 : 0,
                    position.Units, null, position.Sequence, null, null, null, null);
            throw new InvalidOperationException("Phemex 尚未确认清仓目标。");
        }

        /// <summary>
        /// Reconciles a close attempt made earlier. Returns null when recovery does not apply or
        /// the order is missing or not final; throws when the order or the live position disagrees;
        /// otherwise returns the order id and the units still open.
        /// </summary>
        public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
            PerpetualOrderAttempt attempt, bool isLong, CancellationToken token)
        {
            if (!AccountClearOnly || attempt.Exchange != Name ||
                !Guid.TryParseExact(attempt.ClientOrderId, "N", out _) ||
                attempt.PositionBeforeClose?.Mode is not (0 or 1) ||
                attempt.OrderUnits <= 0 || attempt.OrderUnits > attempt.PositionBeforeClose.Units)
                return null;
            ClosePositionBefore target = attempt.PositionBeforeClose;
            string symbol = attempt.Symbol;
            string? expectedId = attempt.ExchangeOrderId;
            JsonElement? orderOpt = await ReadCloseOrderAsync(symbol, attempt.ExchangeOrderId,
                attempt.ClientOrderId, token);
            if (orderOpt == null) return null;
            JsonElement order = orderOpt.Value;
            string id = Text(order, "orderId");
            // The response uses orderId, and SameId compares ids as GUIDs, so a known exchange id
            // must match regardless of its formatting.
            if (!Guid.TryParse(id, out _) || (expectedId != null && !SameId(id, expectedId)))
                throw new InvalidDataException("Phemex 返回的交易所单号不符。");

            string side = isLong ? "Sell" : "Buy";
            // Mode 1 means hedged, so the side position is Long or Short; mode 0 means one-way
            // with a Merged position.
            string posSide = target.Mode == 1 ? isLong ? "Long" : "Short" : "Merged";
            FinalCloseOrder? final = ParseFinalClose(
                order, symbol, id, attempt.ClientOrderId, side, posSide, attempt.OrderUnits);
            if (final == null) return null;
            // Example: 10 units before the close and 4 filled leaves 6, so the live position must
            // hold exactly 6 units.
            decimal remaining = target.Units - final.FilledUnits;
            long? lastFillTime = null;
            // The last fill time is needed only for a partial fill, where the position's last
            // transaction should equal that fill's time.
            if (remaining > 0 && final.FilledUnits > 0)
                lastFillTime = await ReadLastCloseTradeAsync(order, symbol, id, side, posSide,
                    final.FilledUnits, token);

            JsonElement positions = await ReadUsdtPositionsAsync(symbol, token);
            var (hedged, longPosition, shortPosition) = ParseUsdtPositions(positions, symbol);
            ClosePositionState? position = ReadClosePositionState(
                positions, symbol, hedged, isLong, isLong ? longPosition : shortPosition);
            // A full close requires no position. Otherwise the remaining units and margin must
            // match, plus either the unchanged sequence when nothing filled or the last fill time
            // when something did.
            bool targetMatches = remaining == 0
                ? position == null
                : position != null && position.Units == remaining && position.Margin == target.OpenType &&
                  (final.FilledUnits == 0
                      ? target.PositionSequence is { } sequence && position.Sequence == sequence
                      : lastFillTime is { } last && position.LastTransaction == last);
            if (hedged != (target.Mode == 1) || !targetMatches)
                throw new InvalidDataException("Phemex 原委托已终结，当前仓位与成交后余量不符或缺少核对数据。");
            // Stored so the next snapshot can confirm this exact state and mode before any new
            // close is allowed.
            _clearModes[symbol] = hedged;
            _recoveredPositions[(symbol, isLong)] = position!;
            return (id, remaining);
        }

        /// <summary>
        /// Looks up by exchange id when known, otherwise by client id; an empty result means not
        /// found, and more than one row throws.
        /// </summary>
        private async Task<JsonElement?> ReadCloseOrderAsync(string symbol, string? id, string clientId,
            CancellationToken token)
        {
            string query = SymbolQuery(symbol) + (id == null ? "&clOrdID=" + Uri.EscapeDataString(clientId) :
                "&orderID=" + Uri.EscapeDataString(id));
            JsonElement data = await SendPrivateAsync("/api-data/g-futures/orders/by-order-id", query, token);
            // The response may be a bare array or wrapped in code and data.
            JsonElement rows = data.ValueKind == JsonValueKind.Array ? data : ReadData(data);
            if (rows.GetArrayLength() == 0) return null;
            if (rows.GetArrayLength() != 1)
                throw new InvalidDataException("Phemex 返回多条同订单查询结果。");
            return rows[0];
        }

        /// <summary>
        /// Verifies that the order is the close that was sent, by symbol, ids, side, type, time in
        /// force, reduce-only and quantity. A blank side position is tolerated.
        /// </summary>
        private static FinalCloseOrder? ParseFinalClose(JsonElement order, string symbol, string? id,
            string clientId, string side, string positionSide, decimal quantity)
        {
            string actualSide = Text(order, "posSide");
            if (Text(order, "symbol") != symbol || !SameId(Text(order, "orderId"), id) ||
                !SameId(Text(order, "clOrdId"), clientId) || Text(order, "side") != side ||
                actualSide.Length > 0 && actualSide != positionSide ||
                Text(order, "ordType") != "Market" || Text(order, "timeInForce") != "ImmediateOrCancel" ||
                !IsReduceOnly(order) || Amount(order, "orderQtyRq") != quantity)
                throw new InvalidDataException("Phemex 订单查询结果与原清仓委托不符。");

            string status = Text(order, "ordStatus");
            // Only Filled, Canceled or Rejected count as final; any other status returns null so
            // the caller can try again later.
            if (status is not ("Filled" or "Canceled" or "Rejected")) return null;
            decimal filled = Amount(order, "cumQtyRq");
            // The filled amount must fit the status: full when Filled, less than the order when
            // not, zero when Rejected, and equal to closedSizeRq when given. Example: Canceled
            // with 10 of 10 filled throws.
            if (filled < 0 || status == "Filled" && filled != quantity ||
                status != "Filled" && filled >= quantity ||
                status == "Rejected" && filled != 0 ||
                Number(order, "closedSizeRq") is { } closed && closed != filled)
                throw new InvalidDataException("Phemex 订单终态与累计减仓数量不符。");
            return new FinalCloseOrder(filled, false, false);
        }

        /// <summary>
        /// Finds when the last fill of this order happened, using trades between the order's action
        /// and transaction times. Returns null instead of throwing on any inconsistency so the
        /// caller rejects the recovery.
        /// </summary>
        private async Task<long?> ReadLastCloseTradeAsync(JsonElement order, string symbol, string id,
            string side, string positionSide, decimal filled, CancellationToken token)
        {
            if (ReadPositiveLong(order, "actionTimeNs") is not { } start ||
                ReadPositiveLong(order, "transactTimeNs") is not { } end || end < start) return null;
            var seen = new Dictionary<string, (decimal Quantity, long Time)>(StringComparer.Ordinal);
            // The nanosecond bounds are cut to milliseconds, and one millisecond is added to the
            // end so the final fill is not cut off.
            await foreach (JsonElement row in ReadTradeRowsAsync(SymbolQuery(symbol),
                DateTimeOffset.FromUnixTimeMilliseconds(start / 1_000_000),
                DateTimeOffset.FromUnixTimeMilliseconds(end / 1_000_000 + 1), token))
            {
                if (!SameId(Text(row, "orderID"), id) || Text(row, "tradeType") != "Trade") continue;
                string executionId = Text(row, "execID");
                string positionSideInRow = Text(row, "posSide");
                if (Text(row, "symbol") != symbol || Text(row, "currency") != "USDT" ||
                    Text(row, "side") != side ||
                    positionSideInRow.Length > 0 && positionSideInRow != positionSide ||
                    executionId.Length == 0 || Number(row, "execQtyRq") is not { } quantity || quantity <= 0 ||
                    Number(row, "closedSizeRq") is not { } closed || closed != quantity ||
                    ReadPositiveLong(row, "transactTimeNs") is not { } fillTime || fillTime < start || fillTime > end)
                    return null;
                var fill = (quantity, fillTime);
                // A repeated execution id is accepted only when its quantity and time match the
                // first copy.
                if (!seen.TryAdd(executionId, fill) && seen[executionId] != fill)
                    return null;
            }
            // The fills must add up exactly to the order's filled units; the latest fill time is
            // then the position's expected last transaction.
            return seen.Count > 0 && seen.Values.Sum(fill => fill.Quantity) == filled
                ? seen.Values.Max(fill => fill.Time)
                : null;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and decimals; zero also yields null.
        /// </summary>
        private static long? ReadPositiveLong(JsonElement row, string field) =>
            long.TryParse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture, out long value) && value > 0
                ? value
                : null;

        private static bool IsReduceOnly(JsonElement order) =>
            order.TryGetProperty("reduceOnly", out JsonElement value) && value.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Compares parsed GUIDs, so hyphens and letter case do not matter; an id that does not
        /// parse never matches.
        /// </summary>
        private static bool SameId(string first, string second) =>
            Guid.TryParse(first, out Guid a) && Guid.TryParse(second, out Guid b) && a == b;

        /// <summary>
        /// Collects USDT trades for one symbol or for all supported symbols, keeps only those
        /// inside the time range, and returns them newest first. Conflicting duplicates throw.
        /// </summary>
        internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(
            string? symbol, DateTimeOffset from, DateTimeOffset to, CancellationToken token)
        {
            string scope = symbol == null ? "currency=USDT" : SymbolQuery(symbol);
            var fills = new Dictionary<(string Symbol, string ExecutionId), TradeFill>();
            // retainOnCancellation lets cancellation end the read early and keep the trades
            // gathered so far.
            await foreach (JsonElement row in ReadTradeRowsAsync(scope, from, to, token, true))
            {
                string rowSymbol = Text(row, "symbol");
                if (Text(row, "tradeType") != "Trade" || Text(row, "currency") != "USDT" ||
                    !PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, rowSymbol)) ||
                    symbol != null && symbol != rowSymbol) continue;
                DateTimeOffset time = Nanoseconds(row, "transactTimeNs");
                if (time < from || time > to) continue;
                string executionId = Text(row, "execID");
                string orderId = Text(row, "orderID");
                string side = Text(row, "side");
                decimal price = Amount(row, "execPriceRp");
                decimal quantity = Amount(row, "execQtyRq");
                decimal? closedSize = Number(row, "closedSizeRq");
                // A null closedSize makes both comparisons false, so only a present value outside
                // zero to the quantity is rejected.
                if (executionId.Length == 0 || orderId.Length == 0 || side is not ("Buy" or "Sell") ||
                    price <= 0 || quantity <= 0 || closedSize < 0 || closedSize > quantity)
                    throw new InvalidDataException("Phemex 返回了无法识别的分笔成交。");
                bool isBuy = side == "Buy";
                // A Merged row with nothing closed is an opening, so a buy opens long; fully
                // closed means a buy closes a short. A partial close gets the one-way label.
                string direction = Text(row, "posSide") switch
                {
                    "Long" => "多仓",
                    "Short" => "空仓",
                    "Merged" when closedSize == 0m => isBuy ? "多仓" : "空仓",
                    "Merged" when closedSize == quantity => isBuy ? "空仓" : "多仓",
                    _ => "单向"
                };
                // The reported fee is negated, and the closed PnL is forced to 0 when the trade
                // closed nothing.
                var fill = new TradeFill(time, Exchange, rowSymbol, isBuy ? "买" : "卖", direction,
                    price, quantity, "币", Number(row, "execFeeRv") is { } fee ? -fee : null, "USDT",
                    closedSize == 0m ? 0m : Number(row, "closedPnlRv"), orderId, executionId);
                if (fills.TryGetValue((rowSymbol, executionId), out TradeFill? previous) && previous != fill)
                    throw new InvalidDataException("Phemex 返回了冲突的分笔成交。");
                fills[(rowSymbol, executionId)] = fill;
            }
            return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
        }

        /// <summary>
        /// Pages through trades 200 rows at a time by offset and yields each row. It stops when the
        /// offset reaches the reported total, or, without a total, on a short page.
        /// </summary>
        private async IAsyncEnumerable<JsonElement> ReadTradeRowsAsync(string scope,
            DateTimeOffset from, DateTimeOffset to, [EnumeratorCancellation] CancellationToken token,
            bool retainOnCancellation = false)
        {
            string queryText = scope + FormattableString.Invariant($"&start={from.ToUnixTimeMilliseconds()}&end={to.ToUnixTimeMilliseconds()}&limit={200}");
            // A page repeated with the same first and last rows throws, instead of looping or
            // counting rows twice.
            var seenPages = new HashSet<(string First, string Last)>();
            int offset = 0;
            while (true)
            {
                JsonElement data;
                try
                {
                    JsonElement root = await SendPrivateAsync("/api-data/g-futures/trades", queryText + FormattableString.Invariant($"&offset={offset}"), token);
                    data = root.ValueKind == JsonValueKind.Array ? root : ReadData(root);
                }
                catch (OperationCanceledException) when (retainOnCancellation && token.IsCancellationRequested)
                {
                    yield break;
                }
                JsonElement rows = data.ValueKind == JsonValueKind.Object ? data.GetProperty("rows") : data;
                int count = rows.GetArrayLength();
                decimal? total = Number(data, "total");
                if (count == 0)
                {
                    // An empty page while the total still exceeds the offset means rows are
                    // missing, so it throws instead of ending.
                    if (total > offset) throw new InvalidDataException("Phemex 未返回完整的成交分页。");
                    yield break;
                }
                if (!seenPages.Add((rows[0].GetRawText(), rows[count - 1].GetRawText())))
                    throw new InvalidDataException("Phemex 重复返回同一页分笔成交。");
                foreach (JsonElement row in rows.EnumerateArray()) yield return row;
                offset = checked(offset + count);
                // Example: a total of 450 gives pages of 200, 200 and 50, stopping at offset 450.
                if (total is { } all ? all <= offset : count < 200) yield break;
            }
        }

        /// <summary>
        /// Reads this order's fills from two seconds before submission until one second from now.
        /// Every row must match the order, and only closing orders take a closed PnL.
        /// </summary>
        private async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, string query,
            string orderId, string side, bool targetsLong, bool closing, DateTimeOffset submittedAt,
            CancellationToken token)
        {
            var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
            await foreach (JsonElement row in ReadTradeRowsAsync(query, submittedAt.AddSeconds(-2),
                DateTimeOffset.UtcNow.AddSeconds(1), token))
            {
                if (Text(row, "orderID") != orderId || Text(row, "tradeType") != "Trade") continue;
                string id = Text(row, "execID");
                decimal price = Amount(row, "execPriceRp");
                decimal quantity = Amount(row, "execQtyRq");
                if (id.Length == 0 || price <= 0 || quantity <= 0 ||
                    Text(row, "symbol") != symbol || Text(row, "side") != side || Text(row, "currency") != "USDT")
                    throw new InvalidDataException("Phemex 分笔成交与委托不符。");
                var fill = new TradeFill(Nanoseconds(row, "transactTimeNs"), Exchange, symbol,
                    side == "Buy" ? "买" : "卖", targetsLong ? "多仓" : "空仓", price, quantity, "币",
                    Number(row, "execFeeRv") is { } fee ? -fee : null, "USDT",
                    closing ? Number(row, "closedPnlRv") : 0, orderId, id);
                // The same execution id may appear on more than one page; it is kept once unless
                // the copies differ.
                if (fills.TryGetValue(id, out TradeFill? previous) && previous != fill)
                    throw new InvalidDataException("Phemex 返回了冲突的分笔成交。");
                fills[id] = fill;
            }
            return fills.Values.ToArray();
        }

        /// <summary>
        /// Signs a private request with the secret over path, query without the question mark,
        /// expiry and body. The expiry is 30 seconds ahead in Unix seconds, and the signature is
        /// sent as lowercase hex.
        /// </summary>
        private Task<JsonElement> SendPrivateAsync(string path, string query, CancellationToken token,
            string? body = null)
        {
            HttpRequestMessage request = Request(path, query, body);
            string expires = DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            request.Headers.Add("x-phemex-access-token", _key);
            request.Headers.Add("x-phemex-request-expiry", expires);
            request.Headers.Add("x-phemex-request-signature", Convert.ToHexString(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secret),
                    Encoding.UTF8.GetBytes(path + query + expires + body))).ToLowerInvariant());
            return SendAsync(_client, request, token);
        }

        private static Task<JsonElement> SendPublicAsync(HttpClient http, string path, string query,
            CancellationToken token)
        {
            return SendAsync(http, Request(path, query), token);
        }

        /// <summary>
        /// Requests with a body become POSTs, and all others are GETs with the query appended.
        /// </summary>
        private static HttpRequestMessage Request(string path, string query, string? body = null)
        {
            var request = new HttpRequestMessage(
                body == null ? HttpMethod.Get : HttpMethod.Post,
                BaseAddress + path + (query.Length == 0 ? "" : "?" + query));
            request.Headers.UserAgent.ParseAdd("Bianokx/1.0");
            request.Headers.Accept.ParseAdd("application/json");
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// Non-success HTTP status throws. The root element is cloned because the JsonDocument is
        /// disposed before the result is used.
        /// </summary>
        private static async Task<JsonElement> SendAsync(HttpClient http, HttpRequestMessage request,
            CancellationToken token)
        {
            using (request)
            using (HttpResponseMessage response = await http.SendAsync(request, token))
            {
                response.EnsureSuccessStatusCode();
                byte[] body = await response.Content.ReadAsByteArrayAsync(token);
                using JsonDocument root = JsonDocument.Parse(body);
                return root.RootElement.Clone();
            }
        }

        /// <summary>
        /// Record equality over these fields is how position changes are detected.
        /// </summary>
        private sealed record ClosePositionState(decimal Units, long? Sequence, long? LastTransaction, int Margin);
        private sealed record TradingState(bool Hedged, decimal Long, decimal Short, PerpetualQuantityRule Rule,
            ClosePositionState? LongState, ClosePositionState? ShortState);

        /// <summary>
        /// A ticker is valid only when an error property is present and null.
        /// </summary>
        internal static JsonElement ReadTicker(JsonElement root)
        {
            if (!root.TryGetProperty("error", out JsonElement error) || error.ValueKind != JsonValueKind.Null)
                throw new InvalidDataException("Phemex 行情响应无效。");
            return root.GetProperty("result");
        }

        /// <summary>
        /// Requires code "0", given as a string or a number, before returning data; any other code
        /// throws with its value.
        /// </summary>
        private static JsonElement ReadData(JsonElement root)
        {
            if (Text(root, "code") != "0")
                throw new InvalidDataException("Phemex 接口返回错误码 " + Text(root, "code") + "。");
            return root.GetProperty("data");
        }

        /// <summary>
        /// Throws for symbols the pair configuration does not support, so only validated symbols
        /// enter query strings.
        /// </summary>
        private static string SymbolQuery(string symbol)
        {
            if (!PerpetualPairConfiguration.Supports(new PerpetualInstrument(Name, symbol)))
                throw new ArgumentException("Phemex 合约代码无效。", nameof(symbol));
            return "symbol=" + symbol;
        }

        /// <summary>
        /// Reads strings and numbers as text; non-objects, missing fields, booleans and nulls all
        /// read as an empty string.
        /// </summary>
        internal static string Text(JsonElement row, string field)
        {
            return row.ValueKind != JsonValueKind.Object || !row.TryGetProperty(field, out JsonElement value) ||
                value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number) ? "" : value.ToString();
        }

        /// <summary>
        /// Parses with the invariant culture and allows exponents; an empty or non-numeric value
        /// gives null.
        /// </summary>
        private static decimal? Number(JsonElement row, string field)
        {
            return decimal.TryParse(Text(row, field), NumberStyles.Float, CultureInfo.InvariantCulture,
                out decimal value) ? value : null;
        }

        /// <summary>
        /// The required form of Number, which throws naming the missing field.
        /// </summary>
        private static decimal Amount(JsonElement row, string field)
        {
            return Number(row, field) ?? throw new InvalidDataException("Phemex 缺少 " + field + "。");
        }

        /// <summary>
        /// Prefers sizeRq and falls back to size, which is then required; negative sizes throw.
        /// </summary>
        private static decimal PositionSize(JsonElement row)
        {
            decimal size = Number(row, "sizeRq") ?? Amount(row, "size");
            if (size < 0) throw new InvalidDataException("Phemex 持仓数量无效。");
            return size;
        }

        /// <summary>
        /// Converts nanoseconds to milliseconds by integer division, dropping the rest; a missing
        /// or signed value fails to parse and throws.
        /// </summary>
        private static DateTimeOffset Nanoseconds(JsonElement row, string field)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(
                long.Parse(Text(row, field), NumberStyles.None, CultureInfo.InvariantCulture) / 1_000_000);
        }
    }
}

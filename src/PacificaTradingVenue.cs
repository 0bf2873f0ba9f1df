/*
 * Connects this program to a perpetual-futures exchange over its REST API. It reads the account,
 * products, order book, positions, and order and trade history, and it submits signed orders.
 * ReadTradingSnapshotAsync validates the venue data and caches a per-symbol Market record.
 * PreflightMarketAsync and SubmitMarketAsync work only while that record is at most 5 seconds old.
 * In normal mode an order is a limit order priced 0.5% through the reference. With
 * AccountClearOnly set, only reduce-only market orders against a confirmed clear target are sent,
 * and their outcome is later proven from order history, trade history and the live position. Every
 * request goes through ReadAsync, which requires a success flag and, in clear mode, rejects cached
 * responses.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace bianokxnew;

/// <summary>
/// Each instance serves one account. The Market cache belongs to the instance, while the static
/// Client is shared by every instance that is not given its own transport.
/// </summary>
internal sealed class PacificaTradingVenue
	: IRecoverableAccountCloseVenue, IPerpetualTradingVenue, IPerpetualEquityVenue, IPerpetualOrderPreflight
{
	internal const string Name = "Pacifica";
	/// <summary>
	/// Every request path, query string included, is appended directly to this base.
	/// </summary>
	internal const string Api = "https://api.pacifica.fi/api/v1";
	internal const string QuoteAsset = "USD";
	const string SettlementAsset = "USDC";
	static readonly decimal PriceBuffer = .005m;
	/// <summary>
	/// Redirects are not followed, and the 8-second timeout applies to each request. The static
	/// public-book read always uses this client; instances use it only when no transport is
	/// injected.
	/// </summary>
	static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false,
		AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(8) };

	/// <summary>
	/// Null when the agent secret is empty. SubmitMarketAsync then throws before anything is sent,
	/// so such an instance can only read.
	/// </summary>
	readonly PacificaOrderSignature? _signer;
	readonly string _account;
	readonly HttpClient _transport;
	/// <summary>
	/// Switches the instance from normal trading to closing a single confirmed position per symbol.
	/// It changes the order endpoint, the checks before sending, and whether cached responses are
	/// accepted.
	/// </summary>
	public bool AccountClearOnly { get; init; }
	/// <summary>
	/// Keyed by symbol with ordinal comparison. ReadTradingSnapshotAsync replaces a whole record on
	/// each write, and Current reads it.
	/// </summary>
	readonly ConcurrentDictionary<string, Market> _markets = new(StringComparer.Ordinal);

	internal PacificaTradingVenue(string account, string agentSecret, HttpClient? transport = null) {
		// With no secret, the account only has to decode as a 32-byte base58 key, and the decode
		// throws otherwise. With a secret, the signer is built from both values.
		if (agentSecret.Length == 0) Ed25519Base58.Decode(account, 32);
		else _signer = new(account, agentSecret);
		_account = account;
		_transport = transport ?? Client;
	}

	public string Exchange => Name;

	/// <summary>
	/// Returns null for a missing row or a zero amount. Otherwise the amount is signed by side: a
	/// bid is long and positive, an ask is short and negative. For example, amount 3 with side ask
	/// gives Net -3.
	/// </summary>
	static ClearHolding ParseClearHolding(JsonElement row) {
		if (row.ValueKind == JsonValueKind.Undefined) return null;
		var net = Amount(row, "amount");
		if (net == 0) return null;
		var side = Text(row, "side");
		// Margin code 2 means isolated and 1 means cross. A missing or non-boolean flag gives 0,
		// which the check below rejects.
		var margin = Field(row, "isolated").ValueKind switch {
			JsonValueKind.True => 2,
			JsonValueKind.False => 1,
			_ => 0
		};
		// Any malformed field throws instead of returning a partial holding. That covers a
		// negative amount, an unknown side, no margin flag, a non-positive entry price, missing
		// timestamps, or an update earlier than creation.
		if (net < 0 || side is not ("bid" or "ask") || margin == 0 || Number(row, "entry_price") is not > 0m
			|| !TryTime(row, "created_at", out var created) || !TryTime(row, "updated_at", out var updated) || updated < created)
			throw new InvalidDataException("Pacifica 清仓仓位的方向、保证金模式或创建时间无效。");
		return new(side == "bid" ? net : -net, Number(row, "entry_price")!.Value, margin, created, updated);
	}

	/// <summary>
	/// SingleOrDefault throws InvalidOperationException when two rows share the symbol.
	/// CheckClearTargetAsync turns that into a not-submitted error.
	/// </summary>
	async Task<ClearHolding?> ReadClearHoldingAsync(string symbol, CancellationToken token) =>
		ParseClearHolding((await ReadAsync("/positions?account=" + _account, token)).Data.EnumerateArray()
			.SingleOrDefault(row => Text(row, "symbol") == symbol));

	/// <summary>
	/// Replaces the stale-snapshot error with ClearOrderNotSubmittedException, so callers of the
	/// clear path know no order left the process.
	/// </summary>
	Market CurrentClearMarket(string symbol) {
		try { return Current(symbol); }
		catch (InvalidOperationException) { throw new ClearOrderNotSubmittedException("Pacifica 清仓盘口已过期，本笔未发单。"); }
	}

	/// <summary>
	/// Only in clear mode, with a fresh snapshot whose target is on the same side as isLong, is a
	/// position description returned. Every other case throws.
	/// </summary>
	public ClosePositionBefore DescribeClosePosition(string symbol, bool isLong) {
		if (AccountClearOnly && Current(symbol).ClearTarget is { } target
			&& target.Net > 0 == isLong) return target.Describe();
		throw new InvalidOperationException("Pacifica 尚未确认清仓目标。");
	}

	static ClearHolding RequireClearTarget(Market market, bool isBuy, bool reduceOnly, decimal units)
	{
		// The order must be reduce-only and opposite to the target. For example, with Net -2, only
		// a buy passes. Units may not exceed |Net| and must fit the lot rule: with Net 2.5, a sell
		// of 1 passes and a sell of 3 fails.
		if (!reduceOnly || market.ClearTarget is not { } target || target.Net > 0 == isBuy
			|| units > Math.Abs(target.Net) || !market.Quantity.OrderUnits.Accepts(units))
			throw new ClearOrderNotSubmittedException("Pacifica 清仓仓位或数量无效，本笔未发单。");
		return target;
	}

	async Task<ClearHolding> CheckClearTargetAsync(string symbol, Market market, bool isBuy, bool reduceOnly,
		decimal units, decimal reference, CancellationToken token)
	{
		var target = RequireClearTarget(market, isBuy, reduceOnly, units);
		if (reference <= 0) throw new ClearOrderNotSubmittedException("Pacifica 清仓参考价无效，本笔未发单。");
		ClearHolding? current;
		// Any read failure, cancellation included, becomes a not-submitted error with the cause
		// appended, because nothing has been signed or sent yet.
		try { current = await ReadClearHoldingAsync(symbol, token); }
		catch (Exception e) when (e is HttpRequestException or JsonException or InvalidDataException or InvalidOperationException
			or KeyNotFoundException or OperationCanceledException)
		{ throw new ClearOrderNotSubmittedException("Pacifica 本笔未发单，无法复查仓位。" + e.Message); }
		// Record equality compares all five fields. A change in amount, entry price, margin mode
		// or either timestamp since the snapshot therefore blocks the order.
		if (current != target) throw new ClearOrderNotSubmittedException("Pacifica 清仓仓位已变化，本笔未发单。");
		// Checked again after the live read, since that round trip can push the snapshot past the
		// 5-second limit that Current enforced earlier.
		if (DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
			throw new ClearOrderNotSubmittedException("Pacifica 清仓盘口已过期，本笔未发单。");
		return target;
	}

	/// <summary>
	/// Yields the order id and the units still open when VerifyClearAsync can prove the outcome,
	/// and null when it cannot.
	/// </summary>
	public async Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(PerpetualOrderAttempt attempt, bool isLong,
		CancellationToken token) => await VerifyClearAsync(attempt, isLong, token) is (var order, _, var remaining)
		? (order, remaining) : null;

	/// <summary>
	/// The second flag is true only for a partial fill: something filled and something remains.
	/// </summary>
	async Task<FinalCloseOrder?> ReadFinalClearAsync(PerpetualOrderAttempt attempt, bool isLong,
		CancellationToken token) => await VerifyClearAsync(attempt, isLong, token) is (_, var filled, var remaining)
		? new(filled, filled > 0 && remaining > 0, false) : null;

	/// <summary>
	/// Proves what an earlier clear order did from three independent sources: the order's history
	/// rows, its trades, and the position as it stands now. Any mismatch returns null rather than a
	/// guess.
	/// </summary>
	async Task<(string OrderId, decimal Filled, decimal Remaining)?> VerifyClearAsync(PerpetualOrderAttempt attempt,
		bool isLong, CancellationToken token)
	{
		// Only attempts by this venue in clear mode qualify, with a plausible symbol and a client
		// id in the 32-hex-digit "N" form.
		if (!AccountClearOnly || attempt.Exchange != Name || !IsSymbol(attempt.Symbol)
			|| !Guid.TryParseExact(attempt.ClientOrderId, "N", out var clientId)) return null;
		var target = attempt.PositionBeforeClose;
		// Without a recorded target, the position size is taken to equal the order units, and
		// below a full fill is then required.
		var before = target?.Units ?? attempt.OrderUnits;
		var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Sanity guard on the stored attempt. A stored order id must be a nonzero integer. Units
		// must lie in (0, before]. The submit time must exceed 60,000 ms and be no more than 5 s
		// ahead of now. A recorded target needs margin code 1 or 2, an open time and an entry
		// price.
		if (attempt.ExchangeOrderId is { } seed && !IsId(seed)
		    || attempt.OrderUnits <= 0 || attempt.OrderUnits > before
			|| attempt.SubmittedAtMilliseconds is not > 60_000
			|| attempt.SubmittedAtMilliseconds > now + 5_000
			|| target is not null && target is not { OpenType: 1 or 2, OpenedAtMilliseconds: > 0,
				EntryPrice: > 0 }) return null;
		// When no exchange id was stored, the order is looked up in order history by its client
		// id.
		var orderId = attempt.ExchangeOrderId ?? await FindClearOrderIdAsync(attempt, clientId, token);
		if (orderId is null) return null;
		var order = await ReadTerminalClearAsync(attempt, clientId, orderId, isLong, token);
		// Rejects a finish time more than 60 s in the future, and a recorded position update later
		// than the order's finish.
		if (order is null || order.Finished > now + 60_000 || target?.PositionUpdatedAtMilliseconds > order.Finished) return null;
		var (filled, last) = await ReadClearTradeProofAsync(attempt.Symbol, clientId, order, isLong, token);
		// The trade sum must cover the reported fill and match the state. Filled needs the full
		// units, rejected needs 0, and cancelled needs fill plus cancelled equal to units. For
		// example, 5 units cancelled with 2 filled and 3 cancelled passes when the trades sum to
		// 2.
		if (filled is null || filled > attempt.OrderUnits || (target is null && filled != before) || filled < order.ReportedFill
			|| order.State == "filled" && filled != attempt.OrderUnits || order.State == "rejected" && filled != 0
			|| order.State == "cancelled" && filled + order.Cancelled != attempt.OrderUnits) return null;
		var remaining = before - filled.Value;
		var current = await ReadClearHoldingAsync(attempt.Symbol, token);
		// A full close counts only if the position is now gone.
		if (remaining == 0) return current is null ? (order.Id, filled.Value, remaining) : null;
		// A partial close needs the same position still open: same margin mode and creation time,
		// and net equal to the remainder with the close side's sign. For example, long 4 with 1.5
		// filled needs Net 2.5. With nothing filled, the update time and entry must be unchanged;
		// with fills, the position must have updated no earlier than the last fill.
		if (target is null || current is not { } next || next.Margin != target.OpenType
			|| next.Created != target.OpenedAtMilliseconds || next.Net != (isLong ? remaining : -remaining)
			|| filled == 0 && (next.Updated != target.PositionUpdatedAtMilliseconds || next.Entry != target.EntryPrice)
			|| filled > 0 && next.Updated < last) return null;
		return (order.Id, filled.Value, remaining);
	}

	/// <summary>
	/// Pages the account's trades for the symbol, from 1 s before the order's creation to just past
	/// the later of its finish and now. Returns the summed fill size and the newest fill time, or
	/// (null, 0) when any row contradicts the order.
	/// </summary>
	async Task<(decimal? Filled, long Last)> ReadClearTradeProofAsync(string symbol, Guid clientId,
		ClearOrder order, bool isLong, CancellationToken token)
	{
		var from = order.Created - 1000;
		var to = Math.Max(order.Finished,
			DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + 1;
		var query = $"/trades/history?account={_account}&symbol={symbol}&start_time={from}&end_time={to}&limit=100";
		var cursor = "";
		var cursors = new HashSet<string>(StringComparer.Ordinal);
		var fills = new Dictionary<string, (decimal Size, long Time)>(StringComparer.Ordinal);
		while (true)
		{
			var page = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), token);
			foreach (var row in page.Data.EnumerateArray())
			{
				// Rows carrying a spot fee are not perpetual trades and are skipped, as in
				// ReadTradeHistoryAsync.
				if (Field(row, "spot_fee").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) continue;
				// A row for another symbol, or one without a usable time, voids the whole proof.
				if (Text(row, "symbol") != symbol || !TryTime(row, "created_at", out var created)) return (null, 0);
				if (created >= to || created < order.Created - 1000) continue;
				// Another order's trade before this order was created is tolerated. One at or
				// after creation means other trading overlapped the window, so the proof fails.
				if (Text(row, "order_id") != order.Id)
				{
					if (created < order.Created) continue;
					return (null, 0);
				}
				var id = Text(row, "history_id");
				// Every counted fill must echo the client id, close the expected side as a taker
				// under a normal cause, have a positive amount, and not postdate the order's
				// finish.
				if (!IsId(id) || !MatchesId(row, clientId) || Text(row, "side") != (isLong ? "close_long" : "close_short")
					|| Text(row, "event_type") != "fulfill_taker" || Text(row, "cause") != "normal"
					|| Number(row, "amount") is not > 0 || created > order.Finished)
					return (null, 0);
				var fill = (Size: Amount(row, "amount"), Time: created);
				// A history id seen again on a later page is accepted only if size and time are
				// identical.
				if (fills.TryAdd(id, fill) || fills[id] == fill) continue;
				return (null, 0);
			}
			// When there are no fills, Last falls back to the order's creation time.
			if (!page.HasMore) return (fills.Values.Sum(fill => fill.Size), fills.Values.Select(fill => fill.Time).DefaultIfEmpty(order.Created).Max());
			cursor = page.Cursor;
			// An empty or repeated cursor throws instead of looping or returning an incomplete
			// sum.
			if (cursor.Length == 0 || !cursors.Add(cursor)) throw new InvalidDataException("Pacifica 清仓成交分页未查询完整。");
		}
	}

	/// <summary>
	/// Scans order history page by page. The first page with any row for this client id and symbol
	/// decides the result. Take(2) is enough to tell one distinct order id from several, and
	/// several, or one non-numeric id, yields null.
	/// </summary>
	async Task<string?> FindClearOrderIdAsync(PerpetualOrderAttempt attempt, Guid clientId, CancellationToken token)
	{
		var query = $"/orders/history?account={_account}&limit=100";
		var cursor = "";
		var cursors = new HashSet<string>(StringComparer.Ordinal);
		while (true)
		{
			var page = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), token);
			var matches = page.Data.EnumerateArray().Where(row => MatchesId(row, clientId) && Text(row, "symbol") == attempt.Symbol)
				.Select(row => Text(row, "order_id")).Distinct(StringComparer.Ordinal).Take(2).ToArray();
			if (matches.Length != 0) return matches.Length == 1 && IsId(matches[0]) ? matches[0] : null;
			if (!page.HasMore) return null;
			cursor = page.Cursor;
			if (cursor.Length == 0 || !cursors.Add(cursor))
				throw new InvalidDataException("Pacifica 订单历史分页未完成。");
		}
	}

	/// <summary>
	/// Reads every history row of one order. Each row must match the symbol, client id, close side,
	/// reduce-only flag and initial units. A limit type is allowed only when the attempt recorded
	/// no target.
	/// </summary>
	async Task<ClearOrder?> ReadTerminalClearAsync(PerpetualOrderAttempt attempt, Guid clientId,
		string orderId, bool isLong, CancellationToken token)
	{
		var sample = await ReadAsync("/orders/history_by_id?order_id=" + orderId, token);
		var rows = sample.Data.EnumerateArray().ToArray();
		var terminal = new Dictionary<ulong, (JsonElement Row, long Time)>();
		foreach (var row in rows)
		{
			var type = Text(row, "order_type");
			if (Text(row, "order_id") != orderId || Text(row, "symbol") != attempt.Symbol
				|| !MatchesId(row, clientId) || Text(row, "side") != (isLong ? "ask" : "bid")
				|| type != "market" && !(type == "limit" && attempt.PositionBeforeClose is null)
				|| Field(row, "reduce_only").ValueKind != JsonValueKind.True
				|| Number(row, "initial_amount") != attempt.OrderUnits
				|| !ulong.TryParse(Text(row, "history_id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id == 0
				|| !TryTime(row, "created_at", out var time)) return null;
			// Rows are keyed by history id. A repeated id with different raw JSON voids the
			// result.
			if (!terminal.TryAdd(id, (row, time)) && terminal[id].Row.GetRawText() != row.GetRawText())
				return null;
		}
		if (terminal.Count == 0) return null;
		// Creation is the earliest row time. The terminal row is the latest one, with ties going
		// to the higher history id.
		var created = terminal.Values.Min(entry => entry.Time);
		var selected = terminal.OrderByDescending(entry => entry.Value.Time).ThenByDescending(entry => entry.Key).First().Value;
		var state = Text(selected.Row, "order_status");
		// The order must have ended as filled, cancelled or rejected. It must have been created
		// within 60 s of the recorded submit time, and its filled and cancelled amounts must each
		// lie in [0, units].
		if (state is not ("filled" or "cancelled" or "rejected")
			|| Math.Abs((decimal)created - (attempt.SubmittedAtMilliseconds ?? 0)) > 60_000
			|| Number(selected.Row, "filled_amount") is not { } filled || filled < 0 || filled > attempt.OrderUnits
			|| Number(selected.Row, "cancelled_amount") is not { } cancelled || cancelled < 0 || cancelled > attempt.OrderUnits) return null;
		return new(orderId, state, filled, cancelled, created, selected.Time);
	}

	/// <summary>
	/// The account and the settlement-asset conversion are read concurrently. A stale conversion
	/// gives null rather than an equity figure built on an old rate.
	/// </summary>
	public async Task<decimal?> ReadUsdtEquityAsync(CancellationToken token) {
		var account = ReadAccountAsync(token);
		var conversion = PerpetualQuoteConversion.ReadAsync(SettlementAsset, token);
		await Task.WhenAll(account, conversion);
		return !conversion.Result.IsFresh(DateTimeOffset.UtcNow) ? null
			: conversion.Result.ToUsdt(Amount(account.Result, "account_equity"));
	}

	/// <summary>
	/// Builds display rows per symbol. Unrealized PnL is (mark − entry) × size, negated for shorts.
	/// For example, entry 100, mark 103 and size 2 on the ask side give −6.
	/// </summary>
	internal async Task<VenueContractPosition[]> ReadPositionDisplaysAsync(string? symbol, CancellationToken token)
	{
		if (symbol is not null) RequireSymbol(symbol);
		var sample = await ReadAsync("/positions?account=" + _account, token);
		var rows = sample.Data.EnumerateArray().Where(row => IsSymbol(Text(row, "symbol"))
			&& (symbol is null || Text(row, "symbol") == symbol)).ToArray();
		if (rows.Length == 0) return [];
		// Marks are fetched only when there is something to show. When that read fails, PnL is
		// left null instead of failing the display.
		var marks = await TryReadMarksAsync(token);
		var positions = new Dictionary<string, VenueContractPosition>(StringComparer.Ordinal);
		foreach (var row in rows)
		{
			var displayedSymbol = Text(row, "symbol"); var side = Text(row, "side");
			var size = Amount(row, "amount");
			if (size == 0) continue;
			if (size < 0 || side is not ("bid" or "ask")) throw new InvalidDataException("Pacifica 持仓方向或数量无效。");
			var entry = Number(row, "entry_price");
			var pnl = entry is > 0 && marks.TryGetValue(displayedSymbol, out var mark)
				? (mark - entry.Value) * size * (side == "bid" ? 1 : -1) : (decimal?)null;
			// A missing isolated flag leaves the margin label null rather than throwing.
			var margin = Field(row, "isolated").ValueKind switch { JsonValueKind.True => "逐仓",
				JsonValueKind.False => "全仓", _ => null };
			if (!positions.TryAdd(displayedSymbol, new(displayedSymbol,
				new(side == "bid", size, "币", entry, pnl, "USDC", margin))))
				throw new InvalidDataException("Pacifica 返回多条同品种持仓。");
		}
		return [.. positions.Values];
	}

	/// <summary>
	/// Symbols that appear more than once in the price feed are dropped, so a mark is never picked
	/// arbitrarily.
	/// </summary>
	async Task<Dictionary<string, decimal>> TryReadMarksAsync(CancellationToken token)
	{
		try
		{
			var sample = await ReadAsync("/info/prices", token);
			return sample.Data.EnumerateArray().Where(row => IsSymbol(Text(row, "symbol"))
				&& Number(row, "mark") is > 0).GroupBy(row => Text(row, "symbol"))
				.Where(group => group.Count() == 1)
				.ToDictionary(group => group.Key, group => Amount(group.Single(), "mark"), StringComparer.Ordinal);
		}
		catch (Exception e) when (e is HttpRequestException or JsonException or IOException or KeyNotFoundException or InvalidOperationException)
		{ return new(StringComparer.Ordinal); }
	}

	/// <summary>
	/// Applies the constructor's rules without throwing: a secret is checked by the signer, and
	/// without one the account must decode as a 32-byte key.
	/// </summary>
	internal static bool ValidCredentials(string account, string agentSecret) {
		if (agentSecret.Length > 0) return PacificaOrderSignature.ValidCredentials(account, agentSecret);
		try { Ed25519Base58.Decode(account, 32); return true; }
		catch (ArgumentException) { return false; }
	}
	/// <summary>
	/// Accepts 1–20 uppercase ASCII letters or digits. Query strings are built from symbols without
	/// escaping, so they contain only those characters.
	/// </summary>
	internal static bool IsSymbol(string symbol) => symbol.Length is > 0 and <= 20 && symbol.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch));
	internal static bool IsPerpetual(JsonElement market) => Text(market, "instrument_type") == "perpetual";
	/// <summary>
	/// Pairable means a perpetual whose base asset equals its symbol and whose execution modes
	/// include the order book.
	/// </summary>
	internal static bool CanPair(JsonElement market) => IsPerpetual(market) && Text(market, "symbol") is { } symbol
		&& IsSymbol(symbol) && Text(market, "base_asset") == symbol
		&& Field(market, "execution_modes") is { ValueKind: JsonValueKind.Array } modes
		&& modes.EnumerateArray().Any(mode => mode.ValueKind == JsonValueKind.String && mode.GetString() == "orderbook");

	/// <summary>
	/// Reads the account, products, positions and book concurrently, then validates them and caches
	/// the result. Single throws when the symbol is missing or listed twice.
	/// </summary>
	public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken token) {
		RequireSymbol(symbol);
		var account = ReadAccountAsync(token);
		var products = ReadAsync("/info", token);
		var positions = ReadAsync("/positions?account=" + _account, token);
		var book = ReadAsync("/book?symbol=" + symbol, token);
		await Task.WhenAll(account, products, positions, book);
		var product = products.Result.Data.EnumerateArray().Single(row => Text(row, "symbol") == symbol);
		if (!CanPair(product)) throw new InvalidDataException("Pacifica 合约不适用于当前配对交易。");
		var tick = Amount(product, "tick_size"); var lot = Amount(product,
			"lot_size"); var minOrder = Amount(product, "min_order_size");
		var maxOrder = Amount(product, "max_order_size");
		var minPrice = Amount(product, "min_tick");
		var maxPrice = Amount(product, "max_tick");
		var taker = Amount(account.Result, "taker_fee");
		var depth = book.Result;
		// Level 0 holds bids and level 1 asks, best first. Indexing throws on an empty side.
		var levels = depth.Data.GetProperty("l"); var bid = Amount(levels[0][0], "p"); var ask =
			Amount(levels[1][0], "p");
		// Any cached book response (Age above zero) is rejected, as are inverted quotes,
		// non-positive rules, a price ceiling below the ask, or a taker fee outside [0, 1).
		if (Text(depth.Data, "s") != symbol || bid <= 0 || ask < bid
			|| tick <= 0 || lot <= 0 || minOrder <= 0 || maxOrder < minOrder || minPrice < 0
			|| maxPrice < ask || taker is < 0 or >= 1 || depth.ServerTime is not { } read
			|| depth.Age > TimeSpan.Zero) throw new InvalidDataException("Pacifica 盘口、手续费或交易规则无效。");
		var observed = MarketObservation.LocalTime(Epoch(depth.Data, "t"), read, depth.StartedAt, null);
		// The unit cap is the order value cap divided by the ask plus 0.5%, rounded down to the
		// lot. For example, a 100,000 cap at ask 50,000 with lot 0.01 gives 100000 / 50250 → 1.99.
		var quantity = new PerpetualQuantityRule(symbol, 1m, new(lot, lot,
			QuantityRule.RoundDown(maxOrder / (ask * 1.005m), lot)), minOrder);
		if (!quantity.IsValid)
			throw new InvalidDataException("Pacifica 委托数量规则无效。");
		// At most one nonzero row is allowed, since the account holds a net position: a bid row
		// sets longs and an ask row sets shorts.
		decimal longs = 0, shorts = 0;
		var rows = positions.Result.Data.EnumerateArray().Where(row => Text(row, "symbol") == symbol).ToArray();
		foreach (var row in rows)
		{
			var size = Amount(row, "amount");
			if (size == 0) continue;
			if (size < 0 || longs != 0 || shorts != 0) throw new InvalidDataException("Pacifica 净持仓无效。");
			switch (Text(row, "side"))
			{
				case "bid": longs = size; break;
				case "ask": shorts = size; break;
				default: throw new InvalidDataException("Pacifica 持仓方向无效。");
			}
		}
		// New exposure is allowed only outside clear mode and with positive spendable balance.
		var open = !AccountClearOnly && Amount(account.Result, "available_to_spend") > 0;
		// SingleOrDefault throws if the symbol has several rows, and an absent or zero-amount row
		// leaves no target.
		var clearTarget = AccountClearOnly ? ParseClearHolding(rows.SingleOrDefault()) : null;
		_markets[symbol] = new(quantity, bid, ask, tick, minPrice, maxPrice, maxOrder, longs, shorts, observed, open, clearTarget);
		return new(quantity, new(bid, ask), observed, taker, longs, shorts, null, open, true)
			{ QuoteAsset = QuoteAsset, SettlementAsset = SettlementAsset,
				AllowsCloseInBatches = AccountClearOnly };
	}

	/// <summary>
	/// Runs the same local checks SubmitMarketAsync applies before signing, against the cached
	/// snapshot, without any network call.
	/// </summary>
	public Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly, decimal orderUnits,
		CancellationToken token)
	{
		token.ThrowIfCancellationRequested(); var market = Current(symbol);
		if (AccountClearOnly) RequireClearTarget(market, isBuy, reduceOnly, orderUnits);
		else PreparePrice(market, isBuy, reduceOnly, orderUnits, isBuy ? market.Ask : market.Bid);
		return Task.CompletedTask;
	}

	public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId,
		bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice,
		CancellationToken token) {
		// No order is built without a signer, and the client id must be a 32-hex-digit Guid.
		if (_signer is not { } signer) throw new InvalidOperationException("Pacifica 交易需要配置 API 代理钱包密钥。");
		if (!Guid.TryParseExact(clientOrderId, "N", out var id)) throw new ArgumentException("Pacifica 客户委托编号无效。");
		var market = AccountClearOnly ? CurrentClearMarket(symbol) : Current(symbol);
		decimal? limit = AccountClearOnly ? null
			: PreparePrice(market, isBuy, reduceOnly, orderUnits, referencePrice);
		// In clear mode the target is re-read live before signing. Normal mode instead relies on
		// PreparePrice's limit.
		var target = AccountClearOnly ? await CheckClearTargetAsync(symbol, market, isBuy,
			reduceOnly, orderUnits, referencePrice, token) : null;
		var sent = DateTimeOffset.UtcNow;
		var payload = limit is { } price
			? signer.LimitOrder(symbol, id, isBuy, reduceOnly, orderUnits, price, sent.ToUnixTimeMilliseconds())
			: signer.MarketOrder(symbol, id, isBuy, orderUnits, 0.500m, sent.ToUnixTimeMilliseconds());
		var timer = Stopwatch.StartNew();
		// Clear mode posts a market order to its own endpoint. Normal mode posts the limit order
		// computed above.
		var accepted = await ReadAsync(AccountClearOnly ? "/orders/create_market" : "/orders/create",
			token, payload);
		var order = Text(accepted.Data, "order_id");
		// The returned order id must be a nonzero integer. If a client id is echoed, it must be
		// this order's.
		if (!IsId(order) || Field(accepted.Data, "client_order_id") is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } echoed && !MatchesId(accepted.Data, id))
			throw new InvalidDataException("Pacifica 受理回报与本次委托不符。");
		// The attempt record lets ReadFinalClearAsync prove the outcome later. The closed position
		// is long when this order sells, hence !isBuy.
		var attempt = new PerpetualOrderAttempt(Name, symbol, clientOrderId, orderUnits)
			{ ExchangeOrderId = order, PositionBeforeClose = target?.Describe(), SubmittedAtMilliseconds = sent.ToUnixTimeMilliseconds() };
		return new(Name, symbol, isBuy, reduceOnly, orderUnits, symbol, SettlementAsset, order, referencePrice, sent,
			timer.Elapsed, ct => ReadFillsAsync(symbol, id, order, isBuy, reduceOnly, orderUnits, limit, sent, ct))
		{ ReadFinalCloseOrder = target is null ? null : ct => ReadFinalClearAsync(attempt, !isBuy, ct),
			RequiresFinalCloseProof = target is not null };
	}

	/// <summary>
	/// Pages up to 10 times through recent trades, keeping rows of this order. It stops when fills
	/// reach the quantity, when no more pages exist, or when a non-empty page lies entirely more
	/// than 5 s before submission. Otherwise it throws.
	/// </summary>
	async Task<IReadOnlyList<TradeFill>> ReadFillsAsync(string symbol, Guid id, string order,
		bool buy, bool closing, decimal quantity, decimal? limit, DateTimeOffset sent, CancellationToken token) {
		var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
		var cursors = new HashSet<string>(StringComparer.Ordinal);
		// A closing buy is close_short and a closing sell is close_long; an opening buy is
		// open_long.
		var side = closing ? buy ? "close_short" : "close_long" : buy ? "open_long" : "open_short";
		var query = $"/trades/history?account={_account}&symbol={symbol}&limit=100";
		var cursor = ""; var page = 0;
		while (page++ < 10)
		{
			var sample = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), token);
			var rows = sample.Data.EnumerateArray().ToArray();
			foreach (var row in rows.Where(row => Text(row, "order_id") == order))
			{
				var tradeId = Text(row, "history_id"); var price = Amount(row, "price"); var size = Amount(row, "amount");
				var time = Epoch(row, "created_at");
				// Each fill must also respect the limit: a buy at no more than the cap, a sell at
				// no less.
				if (!IsId(tradeId) || !MatchesId(row, id) || Text(row, "symbol") != symbol
					|| Text(row, "side") != side || Text(row, "event_type") != "fulfill_taker"
					|| Text(row, "cause") != "normal" || size <= 0 || price <= 0
					|| time < sent.AddSeconds(-5) || limit is { } cap && (buy ? price > cap : price < cap))
					throw new InvalidDataException("Pacifica 成交回报与本次委托不符。");
				// buy != closing marks a long: opening buys and closing sells both touch a long
				// position.
				var fill = CreateFill(row, time, symbol, buy, buy != closing, price, size, order, tradeId);
				if (fills.TryGetValue(tradeId, out var existing) && existing != fill) throw new InvalidDataException("Pacifica 分笔成交冲突。");
				fills[tradeId] = fill;
			}
			// Fills beyond the ordered quantity throw rather than being trimmed.
			if (fills.Values.Sum(fill => fill.Quantity) > quantity)
				throw new InvalidDataException("Pacifica 回报的成交量超过本次委托。");
			if (fills.Values.Sum(fill => fill.Quantity) == quantity || !sample.HasMore || rows.Length != 0
				&& rows.All(row => Epoch(row, "created_at") < sent.AddSeconds(-5))) return fills.Values.ToArray();
			cursor = sample.Cursor;
			if (cursor.Length == 0 || !cursors.Add(cursor)) break;
		}
		throw new InvalidDataException("Pacifica 成交分页未查询完整。");
	}

	/// <summary>
	/// Requests the range widened by 1 ms on each side, then filters exact bounds locally.
	/// Cancellation ends paging and returns what was gathered, newest first.
	/// </summary>
	internal async Task<IReadOnlyList<TradeFill>> ReadTradeHistoryAsync(string? symbol, DateTimeOffset from,
		DateTimeOffset to, CancellationToken token) {
		if (symbol is not null) RequireSymbol(symbol);
		if (from > to) return [];
		var query = $"/trades/history?account={_account}&start_time={from.ToUnixTimeMilliseconds() - 1}&end_time={to.ToUnixTimeMilliseconds() + 1}&limit=100";
		if (symbol is not null) query += "&symbol=" + symbol;
		var cursor = "";
		var cursors = new HashSet<string>(StringComparer.Ordinal);
		var fills = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
		while (true) {
			Sample sample;
			try { sample = await ReadAsync(query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), token); }
			catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
			foreach (var row in sample.Data.EnumerateArray())
			{
				var rowSymbol = Text(row, "symbol");
				if (!IsSymbol(rowSymbol) || symbol is not null && rowSymbol != symbol
					|| Field(row, "spot_fee").ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)) continue;
				var side = Text(row, "side");
				if (side is not ("open_long" or "close_long" or "open_short" or "close_short"))
					throw new InvalidDataException("Pacifica 历史成交方向无效。");
				var time = Epoch(row, "created_at");
				if (time < from || time > to) continue;
				var id = Text(row, "history_id");
				var order = Text(row, "order_id");
				var price = Amount(row, "price");
				var size = Amount(row, "amount");
				if (!IsId(id) || price <= 0 || size <= 0)
					throw new InvalidDataException("Pacifica 历史成交回报无效。");
				// The buy side is open_long or close_short, and a long position is open_long or
				// close_long.
				var fill = CreateFill(row, time, rowSymbol, side is "open_long" or "close_short",
					side is "open_long" or "close_long", price, size, order, id);
				if (fills.TryGetValue(id, out var existing) && existing != fill)
					throw new InvalidDataException("Pacifica 历史成交数据冲突。");
				fills[id] = fill;
			}
			if (!sample.HasMore) break;
			cursor = sample.Cursor;
			if (cursor.Length == 0 || !cursors.Add(cursor)) throw new InvalidDataException("Pacifica 成交分页未查询完整。");
		}
		return fills.Values.OrderByDescending(fill => fill.Time).ToArray();
	}

	/// <summary>
	/// The fee is reported negated, and PnL net of fee is given only when both values are present.
	/// For example, pnl 10 and fee 0.3 give −0.3 and 9.7.
	/// </summary>
	static TradeFill CreateFill(JsonElement row, DateTimeOffset time, string symbol, bool buy, bool longPosition,
		decimal price, decimal size, string order, string id) {
		var fee = Number(row, "fee");
		var pnl = Number(row, "pnl") is { } grossPnl && fee is { } tradeFee ? grossPnl - tradeFee : (decimal?)null;
		return new(time, Name, symbol, buy ? "买" : "卖", longPosition ? "多仓" : "空仓", price, size,
			symbol, fee is { } grossFee ? -grossFee : null, SettlementAsset, pnl, order, id)
			{ RealizedPnlAsset = SettlementAsset };
	}

	async Task<JsonElement> ReadAccountAsync(CancellationToken token) =>
		(await ReadAsync("/account?account=" + _account, token)).Data;

	/// <summary>
	/// Static and independent of any account, it returns null on any malformed, cached or empty
	/// book instead of throwing. The timestamp parameter varies the URL on every call.
	/// </summary>
	internal static async Task<MarketBookSnapshot?> ReadPublicBookAsync(string symbol, CancellationToken token) {
		RequireSymbol(symbol);
		var sample = await ReadAsync(Client, $"/book?symbol={symbol}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", token);
		var message = sample.Data;
		var levels = Field(message, "l");
		if (Text(message, "s") != symbol || sample.ServerTime is not { } read || sample.Age > TimeSpan.Zero
			|| MarketExchangeClock.FromUnixMilliseconds(Text(message, "t")) is not { } transmitted
			|| levels.ValueKind != JsonValueKind.Array || levels.GetArrayLength() != 2
			|| levels[0].ValueKind != JsonValueKind.Array || levels[0].GetArrayLength() == 0
			|| levels[1].ValueKind != JsonValueKind.Array || levels[1].GetArrayLength() == 0) return null;
		var bidLevel = levels[0][0]; var askLevel = levels[1][0];
		var bid = Number(bidLevel, "p");
		var ask = Number(askLevel, "p");
		if (bid is not > 0 || ask is not > 0 || ask < bid || Number(bidLevel, "a") is not > 0 || Number(askLevel, "a") is not > 0)
			return null;
		var observed = MarketObservation.LocalTime(transmitted, read, sample.StartedAt, null);
		return new(new(bid.Value, ask.Value), observed);
	}

	/// <summary>
	/// Clear mode rejects any response with a positive Age, so position and order checks never use
	/// cached data.
	/// </summary>
	async Task<Sample> ReadAsync(string path, CancellationToken token, string? body = null) =>
		await ReadAsync(_transport, path, token, body) is { } sample
			&& (!AccountClearOnly || sample.Age <= TimeSpan.Zero)
				? sample
				: throw new InvalidDataException("Pacifica 返回了缓存的清仓数据。");

	/// <summary>
	/// Sends a GET without a body and a JSON POST with one. Non-2xx statuses throw. A write reply
	/// lacking the success field but carrying a numeric order_id is taken whole as data; every
	/// other reply needs success true and a data property.
	/// </summary>
	static async Task<Sample> ReadAsync(HttpClient transport, string path, CancellationToken token,
		string? body = null) {
		using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Api + path);
		request.Headers.CacheControl = new() { NoCache = true };
		if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
		var started = DateTimeOffset.UtcNow;
		using var response = await transport.SendAsync(request, token);
		response.EnsureSuccessStatusCode();
		using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
		var root = document.RootElement;
		var successField = Field(root, "success");
		var writeAcknowledged = body is not null && successField.ValueKind == JsonValueKind.Undefined
			&& IsId(Text(root, "order_id"));
		if (!writeAcknowledged && successField.ValueKind != JsonValueKind.True)
			throw new InvalidDataException("Pacifica 接口未返回成功。");
		// Cloned because the JsonDocument is disposed when this method returns.
		var data = (writeAcknowledged ? root : root.GetProperty("data")).Clone();
		var cursor = Text(root, "next_cursor");
		var hasMore = Field(root, "has_more").ValueKind == JsonValueKind.True;
		return new(data, cursor, hasMore, started, response.Headers.Date, response.Headers.Age ?? TimeSpan.Zero);
	}

	/// <summary>
	/// Throws when no snapshot exists or it is older than 5 s. Callers must run
	/// ReadTradingSnapshotAsync first.
	/// </summary>
	Market Current(string symbol) {
		RequireSymbol(symbol);
		if (!_markets.TryGetValue(symbol, out var market) || DateTimeOffset.UtcNow - market.Observed > TimeSpan.FromSeconds(5))
			throw new InvalidOperationException("Pacifica 缺少最新盘口或交易规则。");
		return market;
	}

	/// <summary>
	/// A close may not exceed the opposite position: a buy closes shorts. An open needs Open and
	/// enough notional at the lower of reference and bid. The price is the reference ±0.5% on the
	/// tick: a buy at 100 with tick 0.1 gives 100.5, a sell gives 99.5.
	/// </summary>
	static decimal PreparePrice(Market market, bool buy, bool closing, decimal quantity, decimal reference) {
		if (reference <= 0 || !market.Quantity.OrderUnits.Accepts(quantity)
			|| (closing ? quantity > (buy ? market.Shorts : market.Longs)
				: !market.Open || !market.Quantity.MeetsNotional(quantity,
					Math.Min(reference, market.Bid))))
			throw new InvalidOperationException(
				"Pacifica 委托数量、名义价值或可用持仓无效。");
		var price = buy
			? QuantityRule.RoundDown(reference * 1.005m, market.Tick)
			: QuantityRule.RoundUp(reference * .995m, market.Tick);
		// The price must stay within the product's range and the value cap, and must still cross
		// the book. A buy at 100.5 against an ask of 100.6 is rejected.
		if (price <= 0 || price < market.MinPrice || price > market.MaxPrice
			|| quantity * price > market.MaxValue
			|| (buy ? price < market.Ask : price > market.Bid)) throw new InvalidOperationException(
			"Pacifica 当前盘口超出 IOC 报价保护范围。");
		return price;
	}
	static void RequireSymbol(string symbol) { if (!IsSymbol(symbol)) throw new ArgumentException("Pacifica 永续合约代码无效。"); }
	/// <summary>
	/// Echoed ids are parsed in the hyphenated "D" form. Guid equality then matches the "N" form
	/// used on submission.
	/// </summary>
	static bool MatchesId(JsonElement row, Guid id) => Guid.TryParseExact(Text(row, "client_order_id"), "D", out var echoed) && echoed == id;
	/// <summary>
	/// Digits only, with no sign or whitespace, and nonzero.
	/// </summary>
	static bool IsId(string value) => ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
		out var number) && number != 0;
	/// <summary>
	/// Returns an Undefined element for non-objects and missing keys, so callers test ValueKind
	/// instead of catching.
	/// </summary>
	static JsonElement Field(JsonElement row, string key) =>
		row.ValueKind == JsonValueKind.Object && row.TryGetProperty(key, out var value) ? value : default;
	/// <summary>
	/// Numbers keep their raw JSON text, so decimals parse without binary rounding. Other kinds
	/// become an empty string.
	/// </summary>
	static string Text(JsonElement row, string key) {
		var value = Field(row, key);
		return value.ValueKind is JsonValueKind.Number or JsonValueKind.String ? value.ToString() : "";
	}
	/// <summary>
	/// Null when the text is empty or unparsable. Exponent notation is accepted.
	/// </summary>
	static decimal? Number(JsonElement row, string key) => decimal.TryParse(Text(row, key),
		NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
	static decimal Amount(JsonElement row, string key) => Number(row, key) ?? throw new InvalidDataException($"Pacifica 缺少可用的 {key}。");
	/// <summary>
	/// Unlike TryTime, this throws on a missing or signed value and accepts zero.
	/// </summary>
	static DateTimeOffset Epoch(JsonElement row, string key) => long.TryParse(Text(row, key), NumberStyles.None,
		CultureInfo.InvariantCulture, out var value) ? DateTimeOffset.FromUnixTimeMilliseconds(value)
		: throw new InvalidDataException($"Pacifica 缺少可用的 {key}。");
	static bool TryTime(JsonElement row, string key, out long time) =>
		long.TryParse(Text(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out time) && time > 0;

	sealed record Sample(JsonElement Data, string Cursor, bool HasMore, DateTimeOffset StartedAt, DateTimeOffset? ServerTime, TimeSpan Age);
	/// <summary>
	/// Value equality over all fields is what CheckClearTargetAsync relies on. Describe reports
	/// |Net| as units, with the margin code and the two timestamps.
	/// </summary>
	sealed record ClearHolding(decimal Net, decimal Entry, int Margin, long Created, long Updated) {
		internal ClosePositionBefore Describe() => new(0, Margin, 0, Math.Abs(Net), Created, null, Updated, null, Entry, null);
	}
	/// <summary>
	/// Created is the earliest history row's time and Finished the terminal row's. ReportedFill and
	/// Cancelled come from the terminal row.
	/// </summary>
	sealed record ClearOrder(string Id, string State, decimal ReportedFill, decimal Cancelled, long Created, long Finished);
	/// <summary>
	/// MaxValue is the product's order value cap. Observed is the book time mapped to local time,
	/// and Current uses it for the 5-second freshness check.
	/// </summary>
	sealed record Market(PerpetualQuantityRule Quantity, decimal Bid, decimal Ask, decimal Tick, decimal MinPrice,
		decimal MaxPrice, decimal MaxValue, decimal Longs, decimal Shorts, DateTimeOffset Observed,
		bool Open, ClearHolding? ClearTarget);
}

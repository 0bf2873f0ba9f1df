/*
 * Turns LBank linear-contract depth pushes into per-symbol book snapshots whose times are shifted
 * onto the local clock by an exchange offset. The constructor takes the watched symbols, a
 * starting offset and the time the last ping was sent. ObservePong can replace that offset from
 * the matching pong, but only before any book has been accepted. Read then filters each push,
 * drops stale or repeated ones per symbol, and keeps only the best bid and ask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace bianokxnew;

internal sealed class LBankBookMessages {

	private readonly HashSet<string> _symbols;
	/// <summary>
	/// Last accepted quantity and exchange time per symbol; once it holds any entry, ObservePong no
	/// longer changes the offset.
	/// </summary>
	private readonly Dictionary<string,(long Quantity,DateTimeOffset SourceTime)> _last;
	private TimeSpan _offset;
	private DateTimeOffset _pingSent;

	public LBankBookMessages (string[] symbols,TimeSpan offset,DateTimeOffset pingSent) {
		_pingSent = pingSent;
		_symbols = new HashSet<string>(symbols,StringComparer.Ordinal);
		_last = new Dictionary<string,(long Quantity,DateTimeOffset SourceTime)>(StringComparer.Ordinal);
		_offset = offset;
		}

	// The reply to a ping.
	internal static bool IsPong (JsonElement root) => Text(root,"action") == "pong";

	internal void ObservePong (JsonElement root,DateTimeOffset now) {
		//  只有最近一次 ping 的同一配对回显才校时
		if (_last.Count == 0
			&& Text(root,"ts") == _pingSent.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
			&& MarketExchangeClock.FromUnixMilliseconds(Text(root,"sts")) is DateTimeOffset source) {
			TimeSpan rtt = now - _pingSent;
			// Offset is exchange time minus the round-trip midpoint; ping at 0 ms, pong at 100 ms
			// and sts 1050 give 1050 − 50 = 1000 ms.
			TimeSpan observed = source - (_pingSent + TimeSpan.FromTicks(rtt.Ticks / 2L));
			// A round trip outside 0–2 s or an offset beyond 30 s keeps the previous offset.
			if (rtt >= TimeSpan.Zero && rtt <= TimeSpan.FromSeconds(2d) && observed.Duration() <= TimeSpan.FromSeconds(30d))
				_offset = observed;
			}
		}

	//  解析盘口推送并按校时偏移换算时间
	internal (string Symbol,MarketBookSnapshot Snapshot)? Read (JsonElement root,DateTimeOffset now) {
		var data = Field(root,"data");
		// Only a subscription reply with a code other than 200 throws; data pushes carry no op and
		// pass on.
		if (Text(data,"op") == "sub" && Text(data,"code") != "200")
			throw new InvalidDataException("LBank 拒绝订阅永续盘口。");
		var tps = Field(root,"tps");
		string symbol = Text(data,"s");
		if (Text(tps,"ch") != "linear"
			|| Text(tps,"t") != "depth"
			|| !_symbols.Contains(symbol)
			|| Text(data,"l") != "25"
			|| !long.TryParse(Text(data,"q"),NumberStyles.None,CultureInfo.InvariantCulture,out long quantity)
			|| quantity <= 0
			|| MarketExchangeClock.FromUnixMilliseconds(Text(data,"t")) is not DateTimeOffset source)
			return null;
		// Accepted only within 8 s before to 2 s after local now.
		DateTimeOffset markedAt = source - _offset;
		if (markedAt < now.AddSeconds(-8d) || markedAt > now.AddSeconds(2d))
			return null;
		//  数量或时间戳回退、或与上一条完全相同的推送不是新盘口
		if (_last.TryGetValue(symbol,out var previous)
			&& (quantity < previous.Quantity && source >= previous.SourceTime
				|| source < previous.SourceTime
				|| quantity == previous.Quantity && source == previous.SourceTime))
			return null;
		// Stored before prices are read, so a push with unusable sides still advances the
		// sequence.
		_last[symbol] = (quantity,source);
		decimal bid = Price(Field(data,"b"));
		decimal ask = Price(Field(data,"a"));
		// A missing, zero or crossed side gives a default book, but the snapshot and its time are
		// still returned.
		return (symbol,new MarketBookSnapshot(bid > 0 && ask >= bid ? new PositionBook(bid,ask) : default,markedAt));
		}

	/// <summary>
	/// Price of the first level, or 0 when that level is missing, malformed or has a size of zero
	/// or less.
	/// </summary>
	private static decimal Price (JsonElement side) {
		if (side.ValueKind != JsonValueKind.Array || side.GetArrayLength() == 0)
			return 0m;
		JsonElement row = side[0];
		if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 2
			|| Number(row[0]) is not decimal price || Number(row[1]) is not decimal size || size <= 0m)
			return 0m;
		return price;
		}

	private static decimal? Number (JsonElement value) => decimal.TryParse(value.ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out decimal number) ? number : null;

	private static JsonElement Field (JsonElement row,string name) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name,out var value) ? value : default;

	private static string Text (JsonElement row,string name) {
		var value = Field(row,name);
		// Missing or non-scalar fields read as "", so every equality check above fails for them.
		return value.ValueKind is JsonValueKind.String or JsonValueKind.Number ? value.ToString() : "";
		}

	}

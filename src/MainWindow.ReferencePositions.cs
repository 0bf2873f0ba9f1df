/*
 * Builds the position text shown for a pair of exchange legs. ReadAccountPositionsAsync reads
 * every contract position on one exchange by sending the name to that exchange's own reader;
 * Binance and OKX instead go through a shared open-position call whose results are mapped into
 * VenueContractPosition. The static describers turn finished leg results into text.
 * DescribeAllPositions matches symbols across the two legs using the configured pairs.
 * DescribeSpecificPositions handles one target. Both hand matched positions to
 * DescribeCombinedPositions, which sets each leg's longs against the other leg's shorts.
 */
namespace bianokxnew;

public partial class MainWindow
{
    /// <summary>
    /// 全部持仓：单次读取一个交易所的全部合约持仓。
    /// </summary>
    private async Task<VenueContractPosition[]> ReadAccountPositionsAsync(string exchange, CancellationToken token)
    {
        // MetaTrader accounts are checked before the fixed exchange names, so any name that
        // IsMetaTrader accepts goes there even if it also matches a name below.
        if (MetaTraderAccounts.IsMetaTrader(exchange))
            return await MetaTraderAccounts.ReadVenue(exchange).ReadPositionsAsync(null, token);
        if (exchange == "HTX")
            return await ReadHtxTradingVenue(null, false).ReadAllPositionDisplaysAsync(token);
        if (exchange == "Bitget")
            return await ReadBitgetTradingVenue(false).ReadAllPositionDisplaysAsync(token);
        if (exchange == "Bybit")
            return await ReadBybitTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Zoomex")
            return await ReadZoomexTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Phemex")
            return await ReadPhemexTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Bitunix")
            return await ReadBitunixTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Aster")
            return await ReadAsterTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "CoinEx")
            return await ReadCoinexTradingVenue().ReadPositionDisplaysAsync(null, token);
        if (exchange == "BitMart")
            return await ReadBitmartTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "LBank")
            return await ReadLBankTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Bitrue")
            return await ReadBitrueTradingVenue(false, null).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Crypto.com")
            return await ReadCryptoComTradingVenue(false, null).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Kraken")
            return await ReadKrakenTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Backpack")
            return await ReadBackpackTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Orderly")
            return await ReadOrderlyTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Bitfinex")
            return await ReadBitfinexTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "dYdX")
            return await ReadDydxTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Pacifica")
            return await ReadPacificaTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Extended")
            return await ReadExtendedTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Paradex")
            return await ReadParadexTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Lighter")
            return await ReadLighterTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "edgeX")
            return await ReadEdgeXTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "GRVT")
            return await ReadGrvtAccount(false, false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Gate")
            return await ReadGateTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        // MEXC and BYDFi share one reader; the first flag is true only for BYDFi.
        if (exchange is "MEXC" or "BYDFi")
            return await ReadMexcTradingVenue(exchange == "BYDFi", false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "BingX")
            return await ReadBingxTradingVenue().ReadPositionDisplaysAsync(null, token);
        if (exchange == "Hyperliquid")
            return await ReadHyperliquidTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "XT")
            return await ReadXtTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Toobit")
            return await ReadToobitTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "WEEX")
            return await ReadWeexTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "WhiteBIT")
            return await ReadWhitebitTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Deepcoin")
            return await ReadDeepcoinTradingVenue(false, null).ReadPositionDisplaysAsync(null, token);
        if (exchange == "Deribit")
            return await ReadDeribitTradingVenue(false).ReadPositionDisplaysAsync(null, token);
        if (exchange == "CoinW")
            return await ReadCoinwAccount().ReadPositionDisplaysAsync(null, token);
        if (exchange == "OrangeX")
            return await ReadOrangexAccount().ReadPositionDisplaysAsync(null, token);
        if (exchange == "CoinUp.io")
            return await ReadCoinupAccount().ReadPositionDisplaysAsync(null, token);
        if (exchange == "KuCoin")
            return await ReadKucoinTradingVenue(true, false).ReadPositionDisplaysAsync(null, token);
        // Any name not matched above, including an unknown one, ends up on the OKX path. The
        // venue-reading call here is made only for what it sets up, and its return value is not
        // used.
        if (exchange == "币安")
            ReadBinanceTradingVenue(false);
        else
            ReadOkxTradingVenue();
        // Only this Binance/OKX path returns raw positions rather than display rows, so they are
        // converted below.
        var positions = exchange == "币安"
            ? await bianokxnenw.ibinance.GetOpenPositionsAsync(null, token)
            : await iokxorder.GetOpenPositionsAsync(null, token, false);
        // Cancellation is checked after the await, so a cancelled read throws
        // OperationCanceledException rather than returning rows or the null-result error.
        token.ThrowIfCancellationRequested();
        // A null result means the read failed, which is different from an empty array meaning no
        // positions; failure is reported as an exception pointing to the trade log.
        if (positions == null)
            throw new InvalidOperationException($"未取得{exchange}持仓，请查看交易日志。");
        // Binance quantities are labelled in coins ("币") and OKX quantities in contracts ("张").
        // The currency is set to USDT only when IsUsdt is true; otherwise it is left null.
        return positions.Select(position => new VenueContractPosition(position.Symbol,
            new VenuePositionDisplay(position.IsLong, position.Quantity,
                exchange == "币安" ? "币" : "张", position.EntryPrice,
                position.UnrealizedPnl, position.IsUsdt ? "USDT" : null, null)))
            .ToArray();
    }

    /// <summary>
    /// Gives the text for one leg. If Rows is null, only the note is shown. If Rows is empty, the
    /// text says that the queried symbols hold nothing when some symbols failed, and that there are
    /// no positions otherwise. Any other rows are listed in ordinal symbol order.
    /// </summary>
    private static string DescribeLeg(PositionLegResult result)
    {
        var content = result.Rows is null ? "" :
            result.Rows.Length == 0 ? ((result.Failed?.Count ?? 0) > 0 ? "已查询品种无持仓。" : "当前无持仓。") :
            string.Join(Environment.NewLine, result.Rows
                .OrderBy(item => item.Symbol, StringComparer.Ordinal)
                .Select(item => item.Symbol + " · " + item.Position.Describe()));
        // The note and the content are each dropped when empty, so the result can be an empty
        // string.
        return string.Join(Environment.NewLine, new[] { result.Note, content }.Where(text => !string.IsNullOrEmpty(text)));
    }

    private static string DescribeAllPositions(PositionPairTarget scope, PositionPairTarget[] pairs,
        PositionLegResult first, PositionLegResult second)
    {
        // The first block is a header naming both exchanges, followed by any per-leg notes.
        var lines = new List<string> { $"{scope.First.Exchange} / {scope.Second.Exchange} · 全部持仓" };
        if (first.Note != null) lines.Add($"{scope.First.Exchange} · {first.Note}");
        if (second.Note != null) lines.Add($"{scope.Second.Exchange} · {second.Note}");
        // Lookups ignore case, so "btcusdt" and "BTCUSDT" share one key. A leg with null Rows acts
        // like an empty one here; its failure shows up only through Note and through Complete.
        var firstRows = (first.Rows ?? Array.Empty<VenueContractPosition>()).ToLookup(item => item.Symbol, item => item.Position,
            StringComparer.OrdinalIgnoreCase);
        var secondRows = (second.Rows ?? Array.Empty<VenueContractPosition>()).ToLookup(item => item.Symbol, item => item.Position,
            StringComparer.OrdinalIgnoreCase);
        // A leg counts as complete only when it has rows and no failed symbols (Failed is null or
        // empty).
        static bool Complete(PositionLegResult leg) => leg.Rows != null && leg.Failed?.Count is 0 or null;
        // Lists a leg's positions whose symbols were not consumed by a pair. The status depends on
        // the other leg: still pending, complete (a genuinely unpaired position), or incomplete (a
        // match may simply be missing).
        void AppendUnmatched(string exchange, PositionLegResult leg, PositionLegResult peer, HashSet<string> used)
        {
            foreach (var item in (leg.Rows ?? Array.Empty<VenueContractPosition>())
                .Where(item => !used.Contains(item.Symbol)).OrderBy(item => item.Symbol, StringComparer.Ordinal))
            {
                var status = peer.Pending ? "等待对侧查询"
                    : peer.Rows != null && peer.Failed?.Count is null or 0
                    ? "未配对持仓" : "对侧查询不完整";
                lines.Add($"{exchange} {item.Symbol} · {status}\n{item.Position.Describe()}");
            }
        }
        // These sets keep each symbol in at most one pair. The first matching entry in pairs wins.
        var pairedFirst = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pairedSecond = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in pairs)
        {
            var firstValues = firstRows[pair.First.Symbol].ToArray();
            var secondValues = secondRows[pair.Second.Symbol].ToArray();
            // A pair is skipped unless both legs hold its symbol and neither symbol was already
            // used. For example, with pairs (BTC, BTCUSDT) then (BTC, XBTUSD) and positions on all
            // three, only the first pair is combined and XBTUSD is later listed as unmatched.
            if (firstValues.Length == 0 || secondValues.Length == 0
                || pairedFirst.Contains(pair.First.Symbol) || pairedSecond.Contains(pair.Second.Symbol))
                continue;
            pairedFirst.Add(pair.First.Symbol);
            pairedSecond.Add(pair.Second.Symbol);
            lines.Add(DescribeCombinedPositions(pair, firstValues, secondValues));
        }
        // This runs after pairing so that only leftovers are listed, the first exchange's before
        // the second's.
        AppendUnmatched(scope.First.Exchange, first, second, pairedFirst);
        AppendUnmatched(scope.Second.Exchange, second, first, pairedSecond);
        // Lookup Count is the number of distinct symbols. The "both legs empty" line appears only
        // when both legs are complete, so a failed query is not reported as no positions.
        if (firstRows.Count == 0 && secondRows.Count == 0 && Complete(first) && Complete(second))
            lines.Add("查询范围内两腿均无持仓。");
        // Blocks are separated by a blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    private static string DescribeSpecificPositions(PositionPairTarget target, PositionLegResult first,
        PositionLegResult second)
    {
        // If either leg failed to return rows, the legs are shown separately as A and B, with
        // their notes, instead of being combined.
        if (first.Rows == null || second.Rows == null)
        {
            return $"{target.First} / {target.Second}\n\nA 腿 · {DescribeLeg(first)}\n\nB 腿 · {DescribeLeg(second)}";
        }
        // Every row from each leg is passed in, whatever its symbol, as the rows for this single
        // target.
        return DescribeCombinedPositions(target,
            first.Rows.Select(item => item.Position).ToArray(),
            second.Rows.Select(item => item.Position).ToArray());
    }

    private static string DescribeCombinedPositions(PositionPairTarget target,
        VenuePositionDisplay[]? first, VenuePositionDisplay[]? second)
    {
        var prefix = $"{target.First} / {target.Second}";
        // A null array stands for a failed leg and points the user to the separate-positions view.
        if (first == null || second == null)
            return prefix + "\n有一腿查询失败，请查看「分开持仓」。";
        if (first.Length == 0 && second.Length == 0)
            return prefix + "\n当前两腿均无持仓。";
        var groups = new List<string>();
        // There are two passes: A long against B short, then A short against B long. Each pass
        // adds one group only when at least one side has positions in that direction.
        foreach (var firstLong in new[] { true, false })
        {
            var firstGroup = first.Where(position => position.IsLong == firstLong).ToArray();
            var secondGroup = second.Where(position => position.IsLong != firstLong).ToArray();
            if (firstGroup.Length == 0 && secondGroup.Length == 0)
                continue;
            // If only one side has positions in this direction, those positions are listed under
            // that side's venue as having no opposite position. No PnL total is given for them.
            if (firstGroup.Length == 0 || secondGroup.Length == 0)
            {
                var values = firstGroup.Length != 0 ? firstGroup : secondGroup;
                var venue = firstGroup.Length != 0 ? target.First : target.Second;
                groups.Add($"{venue} · 对侧无反向仓位\n{string.Join(" / ", values.Select(item => item.Describe()))}");
                continue;
            }
            var direction = firstLong ? "A 多 / B 空" : "A 空 / B 多";
            // The total is the USDT PnL of both groups added together. For example, A long +12 and
            // B short −10 gives a combined value of 2 before formatting.
            var usdt = TradeHistoryPnl.Usdt(VenuePositionDisplay.SumUsdt(firstGroup) + VenuePositionDisplay.SumUsdt(secondGroup));
            groups.Add($"{direction} · 两腿交易所浮盈亏合计 {usdt}\nA 腿  {string.Join(" / ", firstGroup.Select(item => item.Describe()))}\nB 腿  {string.Join(" / ", secondGroup.Select(item => item.Describe()))}");
        }
        return prefix + "\n\n" + string.Join("\n\n", groups);
    }
}

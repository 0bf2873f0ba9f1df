/*
 * Looks up, checks and logs the trade fills behind submitted orders. Entry points either add
 * receipts to a caller's batch or start a background report. That report re-reads fills on a fixed
 * back-off schedule within a 14-second budget and merges each read into the previous one through
 * ValidateOrderFills. It may then attach an order-level realized PnL and writes one summary line
 * plus one line per fill. When a pair name is given, a further line compares the two exchanges'
 * legs, valued in USDT only when every leg has a rate; ConfirmFullFillAsync and ConfirmCloseAsync
 * reuse the same read loop to decide whether an order or a close is finished.
 */
using System.Globalization;
using System.IO;

namespace bianokxnew;

internal static class ExecutionJournal
{
    /// <summary>
    /// Prefix of the net-after-fees text that BuildPnlText returns as its second value; that text
    /// appears only when every realized amount is known and all fees are zero or in the PnL asset.
    /// </summary>
    internal const string NetLabel = "本次成交扣费净盈亏 ";

    /// <summary>
    /// With no batch the receipt is reported at once on its own; with a batch it is only added to
    /// the collection and nothing is logged here.
    /// </summary>
    internal static void Add(OrderReceipt receipt, ICollection<OrderReceipt>? batch)
    {
        if (batch is null)
            Report(new[] { receipt });
        else
            batch.Add(receipt);
    }

    /// <summary>
    /// Starts ReportAsync without awaiting it, so the caller returns at once and any failure shows
    /// up only as a log line; an empty list starts nothing. The exchange names must match
    /// OrderReceipt.Exchange exactly to be grouped into the two legs.
    /// </summary>
    internal static void Report(IReadOnlyList<OrderReceipt> orders, string? pair = null, decimal? signalSpread = null,
        string firstExchange = "币安", string secondExchange = "OKX")
    {
        if (orders.Count > 0) _ = ReportAsync(orders, pair, signalSpread, firstExchange, secondExchange);
    }

    /// <summary>
    /// When the confirmed fills add up to the close order's filled units they are logged as they
    /// are, with no new fill query; on any mismatch the receipt falls back to the re-reading Report
    /// path.
    /// </summary>
    internal static void ReportConfirmedClose(OrderReceipt receipt, ConfirmedClose close)
    {
        if (close.Fills.Sum(fill => fill.Quantity) != close.Order.FilledUnits)
        {
            Report(new[] { receipt });
            return;
        }
        _ = WriteConfirmedCloseAsync(receipt, close);
    }

    /// <summary>
    /// Complete is set only when the close filled the whole requested quantity, e.g. 3 of 3 units;
    /// a close that ended at 2 of 3 is logged as ended but partial through FinalClose.
    /// </summary>
    private static async Task WriteConfirmedCloseAsync(OrderReceipt receipt, ConfirmedClose close)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(14));
            WriteOrder(await EnrichRealizedPnlAsync(new FillReport(receipt, close.Fills,
                close.Order.FilledUnits == receipt.RequestedQuantity, null) { FinalClose = close.Order }, timeout.Token));
        }
        catch (Exception exception) { Logger.Log("【成交跟踪】无法生成报告: " + exception.Message); }
    }

    /// <summary>
    /// Every order is read in parallel under one 14-second token, so all reads stop together once
    /// it expires.
    /// </summary>
    private static async Task ReportAsync(IReadOnlyList<OrderReceipt> orders, string? pair,
        decimal? signalSpread, string firstExchange, string secondExchange)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(14));
            var reports = await Task.WhenAll(orders.Select(order =>
                ReadJournalReportAsync(order, timeout.Token)));
            foreach (var report in reports) WriteOrder(report);
            // Per-order lines are written whatever happens next; the pair comparison runs only
            // when a pair name is given.
            if (pair is null) return;
            var firstReports = reports.Where(report => report.Order.Exchange == firstExchange).ToArray();
            var secondReports = reports.Where(report => report.Order.Exchange == secondExchange).ToArray();
            var firstFills = firstReports.SelectMany(report => report.Fills)
                .OrderBy(fill => fill.Time).ToArray();
            var secondFills = secondReports.SelectMany(report => report.Fills)
                .OrderBy(fill => fill.Time).ToArray();
            // convert only adds the note that values are estimated. valued needs a conversion for
            // every order's PnL asset; if one leg lacks a rate, the average difference becomes
            // null and PnL is passed with an empty asset, which BuildPnlText shows as a dash.
            bool convert = reports.Any(report => report.Order.QuoteValuation is not null ||
                report.Order.PnlValuation is not null);
            bool valued = reports.All(report => PerpetualQuoteConversion.ForAsset(
                report.Order.PnlAsset, report.Order.PnlValuation, report.Order.QuoteValuation) is not null);
            // USDT-valued weighted average price of the first exchange minus the second, e.g.
            // 101.2 against 100.9 gives 0.3; a side with no fills makes the difference null.
            var average = valued ? WeightedAverage(firstReports.SelectMany(ToPairCurrency).ToArray())
                - WeightedAverage(secondReports.SelectMany(ToPairCurrency).ToArray()) : (decimal?)null;
            var firstFirst = firstFills.FirstOrDefault();
            // Absolute gap between the earliest fill on each exchange, so the order of the legs
            // does not matter; if either side has no fill the gap stays pending.
            string firstInterval = firstFirst is null || secondFills.FirstOrDefault() is not TradeFill secondFirst
                ? "待确认"
                : $"{Math.Abs((firstFirst.Time - secondFirst.Time).TotalMilliseconds):F0} 毫秒";
            string completeness = firstReports.Length > 0 && secondReports.Length > 0 &&
                reports.All(report => report.Complete) ? "双腿已查询" : "仅统计已查到的成交";
            var (profitText, pnlText) = BuildPnlText(valued
                ? reports.SelectMany(ToPairCurrency) : reports.SelectMany(report => report.Fills),
                valued ? "USDT" : "", reports.SelectMany(report => report.RealizedAmounts(valued)), true);
            // The net text is dropped unless both legs were found and every report is complete, so
            // a half-known pair never shows a net figure.
            if (!completeness.EndsWith("已查询")) pnlText = "";
            string pnlPrefix = pnlText.Length > 0 ? pnlText + "｜" : "";
            string valuedNote = convert ? "｜按信号时汇率估算折合 USDT" : "";
            Logger.Log($"【配对成交】{pair}｜{pnlPrefix}信号价差({firstExchange}−{secondExchange}) {Format(signalSpread)}｜" +
                $"成交均价差 {Format(average)}｜首笔成交间隔 {firstInterval}｜{completeness}{valuedNote}｜{profitText}");
        }
        catch (Exception exception) { Logger.Log("【成交跟踪】无法生成报告: " + exception.Message); }
    }

    /// <summary>
    /// Reads fills starting from any fills already verified on the receipt, then tries to attach an
    /// order-level realized PnL.
    /// </summary>
    private static async Task<FillReport> ReadJournalReportAsync(OrderReceipt order,
        CancellationToken token) =>
        await EnrichRealizedPnlAsync(await ReadReportAsync(order, token, false, order.VerifiedFills), token);

    private static async Task<FillReport> EnrichRealizedPnlAsync(FillReport report, CancellationToken token)
    {
        var order = report.Order;
        // Skips the extra lookup when nothing filled, when the order offers no lookup, or when
        // every fill already carries its own realized PnL; a failed or timed-out lookup returns
        // the report unchanged.
        if (report.Quantity <= 0 || order.ReadOrderRealizedPnl is null ||
            report.Fills.All(fill => fill.RealizedPnl is not null)) return report;
        try
        {
            var enriched = report with
            {
                OrderRealizedPnl = await order.ReadOrderRealizedPnl(report.Quantity, token)
            };
            return enriched;
        }
        catch (Exception) { return report; }
    }

    /// <summary>
    /// Polls ReadFills up to five times after delays of 0, 350, 800, 1600 and 2600 ms and carries
    /// the merged fills forward, so a failed read keeps what earlier reads found. Cancellation ends
    /// the loop and returns an incomplete report with the last error.
    /// </summary>
    private static async Task<FillReport> ReadReportAsync(OrderReceipt order,
        CancellationToken cancellationToken, bool confirmClose = false,
        IReadOnlyList<TradeFill>? verifiedFills = null)
    {
        var fills = verifiedFills ?? Array.Empty<TradeFill>();
        string? error = null;
        foreach (int delay in new[] { 0, 350, 800, 1600, 2600 })
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
                fills = ValidateOrderFills(order, await order.ReadFills(cancellationToken), fills);
                // Cleared after each successful read, so the returned error is the one from the
                // latest failed step, if any.
                error = null;
                // A full quantity ends polling at once, except in close-confirmation mode when the
                // order demands final-close proof; the loop then goes on to ask for the final
                // close order.
                if (fills.Sum(fill => fill.Quantity) == order.RequestedQuantity)
                {
                    if (!confirmClose || !order.RequiresFinalCloseProof)
                        return new(order, fills, true, null);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception exception) { error = exception.Message; }
            // Runs after every attempt in close mode, even one that threw. The final order is
            // accepted only if its filled units lie between the fills seen so far and the
            // requested quantity: with 5 requested and fills summing 3, a final of 4 gives an
            // incomplete report carrying FinalClose, while a final of 5 with fills summing 5 gives
            // a complete one.
            if (confirmClose && order.ReadFinalCloseOrder is not null)
                try
                {
                    var final = await order.ReadFinalCloseOrder(cancellationToken);
                    if (final is not null && final.FilledUnits >= 0 &&
                        final.FilledUnits >= fills.Sum(fill => fill.Quantity) &&
                        final.FilledUnits <= order.RequestedQuantity)
                        return new(order, fills,
                            final.FilledUnits == order.RequestedQuantity &&
                            fills.Sum(fill => fill.Quantity) == final.FilledUnits,
                            error) { FinalClose = final };
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception) { error = exception.Message; }
        }
        return new(order, fills, false, error);
    }

    /// <summary>
    /// Checks each newly received fill against the order and merges it, keyed by trade id, into the
    /// fills from earlier reads. Any mismatch throws InvalidDataException, which ReadReportAsync
    /// records as the error while keeping the previous fills.
    /// </summary>
    private static IReadOnlyList<TradeFill> ValidateOrderFills(OrderReceipt order,
        IReadOnlyList<TradeFill> received, IReadOnlyList<TradeFill> previous)
    {
        var merged = previous.ToDictionary(fill => fill.TradeId, StringComparer.Ordinal);
        var current = new Dictionary<string, TradeFill>(StringComparer.Ordinal);
        // For client-order receipts the receipt's own id is not compared: the expected order id
        // comes from the earlier fills or, on the first read, is pinned to the first received
        // fill's order id, and every other fill must share it.
        string? expectedOrder = order.IdentifierKind == OrderReceiptIdKind.ClientOrder
            ? previous.FirstOrDefault()?.OrderId : order.OrderId;
        var comparison = order.IdentifierKind == OrderReceiptIdKind.TransactionHash
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // An unrecognized side maps to null, which never equals order.IsBuy, so such fills are
        // rejected.
        static bool? Buy(string side) => side.ToUpperInvariant() switch
        {
            "买" or "BUY" => true,
            "卖" or "SELL" => false,
            _ => null
        };
        // An unrecognized position side is not checked. A known one must equal IsBuy != IsClosing:
        // buying to open and selling to close expect LONG, while selling to open and buying to
        // close expect SHORT.
        static bool? Closing(string side) => side.ToUpperInvariant() switch
        {
            "多仓" or "LONG" => true,
            "空仓" or "SHORT" => false,
            _ => null
        };
        foreach (var fill in received)
        {
            var buy = Buy(fill.Side);
            var positionClosing = Closing(fill.PositionSide);
            if (!string.Equals(fill.Exchange, order.Exchange, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(fill.Symbol, order.Symbol, StringComparison.OrdinalIgnoreCase) ||
                buy != order.IsBuy ||
                (positionClosing is not null && positionClosing != (order.IsBuy != order.IsClosing))
                || string.IsNullOrWhiteSpace(fill.OrderId))
                throw new InvalidDataException("成交回报的交易所、合约、方向或单号与委托不符。");
            expectedOrder ??= fill.OrderId;
            if (!string.Equals(fill.OrderId, expectedOrder, comparison))
                throw new InvalidDataException("成交回报的单号与委托不符。");
            if (string.IsNullOrWhiteSpace(fill.TradeId) || fill.Quantity <= 0 || fill.Price <= 0)
                throw new InvalidDataException("成交回报缺少有效的成交编号、数量或价格。");
            TradeFill.AddUnique(current, fill);
        }
        // Two amounts conflict only when both are known and differ, or when they are equal and
        // nonzero but labeled with different non-empty assets; a missing amount on either side
        // never conflicts.
        static bool Conflicts(decimal? previousAmount, string previousAsset, decimal? amount, string asset)
        {
            if (previousAmount is null || amount is null) return false;
            return previousAmount != amount || (
                previousAmount != 0m && amount != 0m && previousAsset.Length > 0 &&
                asset.Length > 0 && !string.Equals(previousAsset, asset, StringComparison.OrdinalIgnoreCase));
        }
        foreach (var fill in current.Values)
        {
            if (!merged.TryGetValue(fill.TradeId, out var old))
            {
                merged.Add(fill.TradeId, fill);
                continue;
            }
            // A trade id seen before must repeat its quantity, price and time exactly, or the
            // reads contradict each other.
            if (old.Quantity != fill.Quantity || old.Price != fill.Price || old.Time != fill.Time ||
                Conflicts(old.Fee, old.FeeAsset, fill.Fee, fill.FeeAsset) ||
                Conflicts(old.RealizedPnl, old.RealizedPnlAsset, fill.RealizedPnl,
                    fill.RealizedPnlAsset))
                throw new InvalidDataException("交易所返回了相互冲突的成交回报。");
            // The newer fill replaces the old one but keeps the older fee and realized PnL, and
            // their assets, when the new read lacks them, so details from one read survive the
            // next.
            merged[fill.TradeId] = fill with
            {
                Fee = fill.Fee ?? old.Fee,
                FeeAsset = fill.Fee is not null && !string.IsNullOrWhiteSpace(fill.FeeAsset)
                    ? fill.FeeAsset : old.FeeAsset,
                RealizedPnl = fill.RealizedPnl ?? old.RealizedPnl,
                RealizedPnlAsset = fill.RealizedPnl is not null && !string.IsNullOrWhiteSpace(fill.RealizedPnlAsset)
                    ? fill.RealizedPnlAsset : old.RealizedPnlAsset
            };
        }
        // Checked on the merged total, so a trade returned by several reads counts once, while
        // more distinct trades than the order asked for are rejected.
        if (merged.Values.Sum(fill => fill.Quantity) > order.RequestedQuantity)
            throw new InvalidDataException("成交回报数量超过委托数量。");
        return merged.Values.OrderBy(fill => fill.Time).ToArray();
    }

    /// <summary>
    /// Returns the fills only when the read loop saw exactly the requested quantity; otherwise any
    /// partial fills go to retainPartial and null means the order is not confirmed full.
    /// </summary>
    internal static async Task<IReadOnlyList<TradeFill>?> ConfirmFullFillAsync(OrderReceipt order,
        CancellationToken cancellationToken, Action<IReadOnlyList<TradeFill>>? retainPartial = null)
    {
        var report = await ReadReportAsync(order, cancellationToken);
        if (report.Complete && report.Quantity == order.RequestedQuantity) return report.Fills;
        if (report.Fills.Count > 0) retainPartial?.Invoke(report.Fills);
        return null;
    }

    /// <summary>
    /// A complete read yields a close built from the requested quantity; otherwise it yields the
    /// exchange's final close order if one passed the checks, and null when neither is known.
    /// </summary>
    internal static async Task<ConfirmedClose?> ConfirmCloseAsync(OrderReceipt order,
        CancellationToken cancellationToken)
    {
        var report = await ReadReportAsync(order, cancellationToken, true);
        return report.Complete ? new(new(order.RequestedQuantity, false, false), report.Fills) :
            report.FinalClose is null ? null : new(report.FinalClose, report.Fills);
    }

    /// <summary>
    /// Writes a pending line when no fill was found; otherwise one summary line followed by one
    /// line per fill.
    /// </summary>
    private static void WriteOrder(FillReport report)
    {
        var order = report.Order;
        var first = report.Fills.FirstOrDefault();
        string ackMs = $"{order.Acknowledgment.TotalMilliseconds:F0} 毫秒";
        string identifierKind = order.IdentifierKind switch
        {
            OrderReceiptIdKind.ClientOrder => "客户端单号",
            OrderReceiptIdKind.TransactionHash => "交易哈希",
            _ => "订单"
        };
        string place = $"{order.Exchange} {order.Symbol} {(order.IsClosing ? "平仓" : "开仓")}" +
            $"{(order.IsBuy ? "买" : "卖")} {identifierKind} {order.OrderId}";
        if (first is null)
        {
            Logger.Log($"【成交待确认】{place}｜发单 {Time(order.SubmittedAt)}｜受理耗时 {ackMs}｜" +
                $"委托 {Format(order.RequestedQuantity)} {order.QuantityUnit}｜" +
                $"{report.Error ?? "未查到成交回报"}");
            return;
        }
        // A first fill stamped before submission means the exchange and local clocks disagree, so
        // no delay is shown.
        string firstDelay = first.Time >= order.SubmittedAt
            ? $"{(first.Time - order.SubmittedAt).TotalMilliseconds:F0} 毫秒" : "两端时钟有偏差";
        string finality = report.Complete ? "已查到全量"
            : report.FinalClose is not null ? "订单已结束，部分成交" : "当前仅确认部分成交";
        // Per-order PnL stays in the order's own PnL asset without conversion; a fill in another
        // asset counts as an unknown amount.
        var pnl = BuildPnlText(report.Fills, order.PnlAsset,
            report.RealizedAmounts(false));
        string pnlSummary = pnl.AssetText.Length == 0 ? pnl.Profit : $"{pnl.Profit}｜{pnl.AssetText}";
        Logger.Log($"【成交汇总】{place}｜发单 {Time(order.SubmittedAt)}｜受理耗时 {ackMs}｜发单至首笔 {firstDelay}｜" +
            $"首笔 {first.TimeText}｜末笔 {report.Fills[^1].TimeText}（北京时间）｜" +
            $"已成交 {Format(report.Quantity)}/{Format(order.RequestedQuantity)} {order.QuantityUnit}，" +
            $"{report.Fills.Count} 笔｜" +
            $"均价 {Format(report.Average)}｜下单参考价 {Format(order.ReferencePrice)}｜平均滑点 {Format(Slippage(order, report.Average))}｜" +
            $"{pnlSummary}｜{finality}");
        foreach (var fill in report.Fills)
            Logger.Log($"【分笔成交】{order.Exchange} {fill.Symbol} {fill.Side}/{fill.PositionSide}｜" +
                $"成交号 {fill.TradeId}｜{fill.TimeText}（北京时间）｜" +
                $"价格 {Format(fill.Price)}｜数量 {fill.QuantityText}｜滑点 {Format(Slippage(order, fill.Price))}｜" +
                $"已实现盈亏 {fill.RealizedPnlText}｜手续费／返佣 {fill.FeeText}");
    }

    /// <summary>
    /// Signed so that a positive value means a worse price than the reference: buying at 100.5
    /// against 100 gives 0.5, selling at 99.8 against 100 gives 0.2. Null when either price is
    /// missing.
    /// </summary>
    internal static decimal? Slippage(OrderReceipt order, decimal? price) => order.IsBuy
        ? order.ReferencePrice is decimal reference && price is decimal value ? value - reference : null
        : price is decimal filled && order.ReferencePrice is decimal referenced ? referenced - filled : null;

    private static IEnumerable<TradeFill> ToPairCurrency(FillReport report) =>
        report.Fills.Select(fill => ValueFill(report.Order, fill));

    /// <summary>
    /// Restates a fill in USDT for the cross-exchange comparison. Price is scaled by the quote rate
    /// midpoint and left as it is when there is none; PnL and fee are converted and relabeled only
    /// when a conversion exists for their own asset.
    /// </summary>
    internal static TradeFill ValueFill(OrderReceipt order, TradeFill fill)
    {
        var rateConversion = PerpetualQuoteConversion.ForAsset(fill.RealizedPnlAsset,
            order.PnlValuation, order.QuoteValuation);
        var feeConversion = PerpetualQuoteConversion.ForAsset(fill.FeeAsset,
            order.PnlValuation, order.QuoteValuation);
        var valued = fill with
        {
            Price = fill.Price * (order.QuoteValuation?.Midpoint ?? 1m),
            RealizedPnl = rateConversion is not null && fill.RealizedPnl is decimal pnl ?
                rateConversion.ToUsdt(pnl) : fill.RealizedPnl,
            RealizedPnlAsset = rateConversion is not null ? "USDT" : fill.RealizedPnlAsset,
            Fee = feeConversion is not null && fill.Fee is decimal fee ? feeConversion.ToUsdt(fee) : fill.Fee,
            FeeAsset = feeConversion is not null ? "USDT" : fill.FeeAsset
        };
        return valued;
    }

    /// <summary>
    /// Quantity-weighted price, e.g. 2 at 10 and 1 at 13 gives 33 / 3 = 11; null when the total
    /// quantity is zero.
    /// </summary>
    private static decimal? WeightedAverage(IReadOnlyList<TradeFill> fills)
    {
        decimal quantity = fills.Sum(fill => fill.Quantity);
        return quantity > 0 ? fills.Sum(fill => fill.Price * fill.Quantity) / quantity : null;
    }

    /// <summary>
    /// Returns the profit, loss and fee text and, separately, the net text. Fees are summed per
    /// asset and listed even when PnL is unknown; the PnL part is a dash when no amount is known,
    /// no asset is given, or completeness is required and any amount is missing.
    /// </summary>
    private static (string Profit, string AssetText) BuildPnlText(IEnumerable<TradeFill> source,
        string asset, IEnumerable<decimal?> realizedAmounts, bool requireCompletePnl = false)
    {
        var fills = source.ToList();
        var amounts = realizedAmounts.ToArray();
        var known = amounts.OfType<decimal>().ToArray();
        bool completePnl = known.Length == amounts.Length;
        var fees = fills.Where(fill => fill.Fee is not null && fill.FeeAsset.Length > 0)
            .GroupBy(fill => fill.FeeAsset)
            .Select(group => $"{Format(group.Sum(fill => fill.Fee!.Value))} {group.Key}").ToArray();
        string feeText = fees.Length > 0 ? string.Join(" / ", fees) : "—";
        if (known.Length == 0 || asset.Length == 0 || (requireCompletePnl && !completePnl))
            return ("已实现盈亏 —｜手续费／返佣 " + feeText, "");
        // Gains and losses are totaled separately and both shown as positive numbers.
        decimal profit = known.Where(amount => amount > 0).Sum();
        decimal loss = -known.Where(amount => amount < 0).Sum();
        // The net figure is given only when it can be summed in one asset: every fee zero or in
        // the PnL asset and every amount known. Fees are added as signed values, e.g. profit 5,
        // loss 2 and fees −0.3 give 2.7.
        string toggle = fills.All(fill => fill.Fee == 0m || (fill.Fee is not null &&
            string.Equals(fill.FeeAsset, asset, StringComparison.OrdinalIgnoreCase))) &&
            completePnl
            ? $"{NetLabel}{Format(profit - loss + fills.Sum(fill => fill.Fee!.Value))} {asset}" : "";
        return ($"已实现盈利 {Format(profit)} {asset}｜亏损 {Format(loss)} {asset}｜" +
            $"手续费／返佣 {feeText}", toggle);
    }

    private static string Format(decimal? value) => value is decimal v ? QuantityRule.Format(v) : "—";
    /// <summary>
    /// Shifts the time to UTC+8 with millisecond precision, matching the Beijing-time labels in the
    /// fill lines.
    /// </summary>
    private static string Time(DateTimeOffset value) =>
        value.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Result of one read: the fills found, whether they cover the full order, and the last error
    /// if reads failed.
    /// </summary>
    private sealed record FillReport(OrderReceipt Order, IReadOnlyList<TradeFill> Fills,
        bool Complete, string? Error)
    {
        public decimal Quantity => Fills.Sum(fill => fill.Quantity);
        public decimal? Average => Quantity > 0 ? Fills.Sum(fill => fill.Price * fill.Quantity) / Quantity : null;
        public decimal? OrderRealizedPnl { get; init; }
        internal FinalCloseOrder? FinalClose { get; init; }

        /// <summary>
        /// An order-level realized PnL, when one was fetched, replaces the per-fill amounts.
        /// Without conversion, a fill's amount is kept only if it is zero or in the order's PnL
        /// asset; otherwise it becomes null and counts as unknown.
        /// </summary>
        public IEnumerable<decimal?> RealizedAmounts(bool convert) => OrderRealizedPnl is decimal amount
            ? new decimal?[] { convert ? ToUsdt(amount, Order.PnlAsset) : amount }
            : Fills.Select(fill => convert ? ToUsdt(fill.RealizedPnl, fill.RealizedPnlAsset) :
                fill.RealizedPnl is 0m || string.Equals(fill.RealizedPnlAsset, Order.PnlAsset,
                    StringComparison.OrdinalIgnoreCase) ? fill.RealizedPnl : null);
        /// <summary>
        /// Zero needs no rate and passes through; a missing value, or an asset with no conversion,
        /// yields null.
        /// </summary>
        private decimal? ToUsdt(decimal? value, string asset)
        {
            if (value == 0m) return 0m;
            if (value is not decimal amount) return null;
            var conversion = PerpetualQuoteConversion.ForAsset(asset, Order.PnlValuation,
                Order.QuoteValuation);
            return conversion?.ToUsdt(amount);
        }
    }
}

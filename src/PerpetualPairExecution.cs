/*
 * Places a pair of market orders on two perpetual contracts at different exchanges, to open or to
 * close a matched position, or places an order only on the second leg when the first venue is a
 * reference venue. ExecuteCoreAsync first takes a pair lease and inspects both legs' snapshots and
 * currency conversions. It then checks freshness, order rules, positions and spread or profit
 * thresholds, and sizes a matched quantity. Next it runs optional preflights and submits the first
 * leg, confirms its full fill, then re-reads and rechecks the second leg before submitting it.
 * Each attempt is saved as a pending record before it is sent, so a failure after any attempt
 * exists returns NeedsReview rather than a retry. Local functions share the operation id, the
 * attempt and receipt lists and the fill-confirmation flags.
 */
using System.Collections.Concurrent;

namespace bianokxnew;

/// <summary>
/// 在两腿上各提交一个市价委托。正常路径一次允许最多两个委托；
/// 一旦第一笔成交无法确认，立即停机并写入人工核对记录。
/// </summary>
internal sealed class PerpetualPairExecution
{
    /// <summary>
    /// When null, no pair lease is taken and no pending record is saved or cleared, so concurrent
    /// runs on the same contracts are not excluded.
    /// </summary>
    private readonly PerpetualOrderRecovery? recovery;
    /// <summary>
    /// Passed through to InspectAsync; when null, conversions come from
    /// PerpetualQuoteConversion.ReadAsync instead.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader;
    /// <summary>
    /// Used only by WithFreshLocalBook to overlay a newer locally observed book onto a venue
    /// snapshot; when null, snapshots keep their own book.
    /// </summary>
    private readonly Func<PerpetualInstrument, MarketBookSnapshot?>? readPublicBook;

    public PerpetualPairExecution(
        PerpetualOrderRecovery? recovery = null,
        Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null,
        Func<PerpetualInstrument, MarketBookSnapshot?>? readPublicBook = null)
    {
        this.recovery = recovery;
        this.quoteReader = quoteReader;
        this.readPublicBook = readPublicBook;
    }

    /// <summary>
    /// Automated entry point; the threshold is always passed as a value here, so manualSecond stays
    /// false and the spread and exit checks apply.
    /// </summary>
    internal Task<PairExecutionResult> ExecuteAsync(
        PerpetualTradeLeg first, PerpetualTradeLeg second, bool firstLong, bool closing,
        decimal requestedBaseAmount, decimal spreadThreshold, CancellationToken cancellationToken,
        Func<bool>? canStart = null, decimal? managedCloseAmount = null,
        PerpetualExitRules? exitRules = null, PerpetualEntry? entry = null,
        bool useBothDirections = false, TimeSpan? bookMaximumAge = null)
        => ExecuteCoreAsync(first, second, firstLong, closing, requestedBaseAmount, spreadThreshold,
            cancellationToken, canStart, managedCloseAmount, exitRules, entry, useBothDirections, bookMaximumAge);

    /// <summary>
    /// Manual open with a null threshold: the fixed-direction spread check, the automatic direction
    /// choice and the pre-send refresh are all skipped, and firstLong is used as given.
    /// </summary>
    internal Task<PairExecutionResult> OpenManuallyAsync(
        PerpetualTradeLeg first, PerpetualTradeLeg second, bool firstLong, decimal requestedBaseAmount,
        CancellationToken cancellationToken, Func<bool> canStart)
        => ExecuteCoreAsync(first, second, firstLong, false, requestedBaseAmount, null, cancellationToken, canStart,
            null, null, null);

    /// <summary>
    /// Closes the second leg's position by hand; the amount is 0 because closing size comes from
    /// the held position, not from a request.
    /// </summary>
    internal Task<PairExecutionResult> CloseSecondManuallyAsync(
        PerpetualTradeLeg first, PerpetualTradeLeg second, bool firstLong,
        CancellationToken cancellationToken, Func<bool> canStart)
    {
        if (first.Venue is not PerpetualReferenceVenue)
            throw new ArgumentException("请选择只交易 B 腿模式。");
        // A null threshold makes the closing-condition block skip, so the close goes ahead once
        // size and rules check out.
        return ExecuteCoreAsync(first, second, firstLong, true, 0, null, cancellationToken,
            canStart, null, null, null);
    }

    private async Task<PairExecutionResult> ExecuteCoreAsync(
        PerpetualTradeLeg first, PerpetualTradeLeg second, bool firstLong, bool closing,
        decimal requestedBaseAmount, decimal? spreadThreshold, CancellationToken cancellationToken,
        Func<bool>? canStart, decimal? managedCloseAmount, PerpetualExitRules? exitRules, PerpetualEntry? entry,
        bool useBothDirections = false, TimeSpan? bookMaximumAge = null)
    {
        // Compared case-insensitively and before the lease is taken, so a rejected pair never
        // touches the recovery store.
        if (string.Equals(first.Venue.Exchange, second.Venue.Exchange, StringComparison.OrdinalIgnoreCase))
            return new(PairExecutionState.Skipped, "两腿必须选择不同交易所。", [], []);
        cancellationToken.ThrowIfCancellationRequested();
        bool secondOnly = first.Venue is PerpetualReferenceVenue;
        // In second-only mode the first instrument belongs to the reference venue, so the lease is
        // requested with the second instrument in both slots.
        var lockInstrument = secondOnly ? second.Instrument : first.Instrument;
        var lease = recovery?.TryAcquirePair(lockInstrument, second.Instrument);
        // A null lease with recovery present means the pair is busy; without recovery there is no
        // lease, and the run proceeds.
        if (recovery != null && lease == null)
            return new(PairExecutionState.Skipped, "此组合的合约正在处理另一笔订单。", [], []);
        // These locals are captured by the local functions below; attempts drives both the catch
        // blocks and the pending record, and receipts feeds PendingStatus.
        var receipts = new List<OrderReceipt>(2);
        var attempts = new List<PerpetualOrderAttempt>(2);
        var operationId = Guid.NewGuid();
        var startedAt = DateTimeOffset.UtcNow;
        decimal? signalSpread = null;
        string? exitReason = null;
        bool firstFillConfirmed = false;
        bool secondFillConfirmed = false;
        try
        {
            // Operator precedence makes onlySecondBook (secondOnly && closing) || manualSecond;
            // for example, a second-only automated open with a threshold reads both books, while a
            // second-only close reads only the second.
            bool manualSecond = secondOnly && !spreadThreshold.HasValue;
            bool onlySecondBook = secondOnly && closing || manualSecond;
            PerpetualPairInspection inspection = secondOnly
                ? await InspectReferenceAsync((PerpetualReferenceVenue)first.Venue, onlySecondBook)
                : await InspectAsync(first, second, cancellationToken, quoteReader);
            var firstSnapshot = inspection.FirstSnapshot;
            var secondSnapshot = inspection.SecondSnapshot;
            if (!inspection.HasFreshBooks(DateTimeOffset.UtcNow, bookMaximumAge))
                return Skip(onlySecondBook ? "B 腿盘口已过期。" : "至少一腿盘口过期或两腿采样间隔过长。",
                    PerpetualWaitReason.StaleBook);
            if (!inspection.HasFreshConversion(DateTimeOffset.UtcNow))
                return Skip("跨币种换算盘口无效或过期，本次未发单。",
                    PerpetualWaitReason.StaleConversion);
            // In second-only mode the first snapshot is synthetic, so only the second leg's order
            // rules must be valid.
            if ((!secondOnly && !firstSnapshot.Quantity.IsValid) || !secondSnapshot.Quantity.IsValid)
                return Skip("未取得两腿有效的下单规则。", PerpetualWaitReason.Other);
            // Second-only mode compares base asset names directly; a real pair uses
            // PerpetualPairSizing.SameAsset on both quantity rules.
            if (secondOnly ? !string.Equals(firstSnapshot.Quantity.BaseAsset,
                    secondSnapshot.Quantity.BaseAsset, StringComparison.OrdinalIgnoreCase)
                    : !PerpetualPairSizing.SameAsset(firstSnapshot.Quantity, secondSnapshot.Quantity))
                return Conflict($"两腿合约标的不一致（{firstSnapshot.Quantity.BaseAsset} / {secondSnapshot.Quantity.BaseAsset}），本次未发单。");
            // Closing needs closing permission on every leg that trades; opening defers to
            // inspection.AllowsOpening.
            if (closing ? (!secondOnly && !firstSnapshot.ClosingAllowed) || !secondSnapshot.ClosingAllowed
                    : !inspection.AllowsOpening)
                return Skip(closing ? "至少一腿当前禁止 API 平仓。" : "至少一腿当前禁止 API 开仓。",
                    PerpetualWaitReason.Other);
            // When opening with both directions allowed, or in second-only mode with a threshold,
            // the direction is chosen from the books, and the caller's firstLong is overwritten.
            if (!closing && (useBothDirections || secondOnly) && spreadThreshold.HasValue)
            {
                var requestedSpread = spreadThreshold!.Value;
                // Any position units on either side of either leg block an auto-directed open,
                // because the direction is not known in advance.
                if (firstSnapshot.LongOrderUnits != 0 || firstSnapshot.ShortOrderUnits != 0
                        || secondSnapshot.LongOrderUnits != 0 || secondSnapshot.ShortOrderUnits != 0)
                    return Conflict("已有持仓，请先核对或平仓。");
                var books = inspection.UsdtBooks;
                var openingDirection = books.OpeningDirection(requestedSpread);
                if (!openingDirection.HasValue)
                    return Skip("两个方向的对手价均未达到设置的开仓价差。",
                        PerpetualWaitReason.OpeningThreshold);
                firstLong = openingDirection.Value;
            }
            // A first-leg position opposite firstLong, or a second-leg position on firstLong's
            // side, cannot belong to this pair, so it is reported as a conflict for both open and
            // close.
            if (firstSnapshot.Position(!firstLong) != 0 || secondSnapshot.Position(firstLong) != 0)
                return Conflict("存在反向持仓，无法确认这组订单的归属。");
            // This is firstLong XOR closing: for example, firstLong=true opening buys the first
            // leg at its ask and sells the second at its bid, while the same pair closing sells
            // first and buys second.
            bool buyFirst = firstLong != closing;   // 先买入或先卖出
            var priceA = buyFirst ? firstSnapshot.Book.Ask : firstSnapshot.Book.Bid;
            var priceB = buyFirst ? secondSnapshot.Book.Bid : secondSnapshot.Book.Ask;
            var signedSpread = inspection.UsdtBooks.OpeningSpread(buyFirst);
            // Without a first book there is no meaningful pair spread to report.
            signalSpread = onlySecondBook ? null : signedSpread;

            MatchedPerpetualQuantity? size;
            if (closing)
            {
                // openBaseFirst is taken from the second leg's held side (opposite firstLong)
                // times its base units per order unit; for example, 3 order units × 0.01 = 0.03
                // base.
                var openBaseFirst = secondSnapshot.Position(!firstLong) * secondSnapshot.Quantity.BaseUnitsPerOrderUnit;
                // In second-only mode both amounts come from the second leg, so the equality check
                // below only checks positivity and the managed amount.
                var openBaseSecond = secondOnly
                    ? openBaseFirst
                    : firstSnapshot.Position(firstLong) * firstSnapshot.Quantity.BaseUnitsPerOrderUnit;
                // Positions must be positive, equal across legs and, when given, equal to the
                // managed close amount, so a close never trades more or less than the paired
                // holding.
                if (openBaseSecond <= 0 || openBaseSecond != openBaseFirst
                    || (managedCloseAmount.HasValue && openBaseSecond != managedCloseAmount.Value))
                    return Conflict("两腿当前持仓为空，或与本次配对的实际币数不一致。");
                // 非对称合约平仓仍只能使用两边都有实际持仓的币数。
                size = PerpetualPairSizing.Match(openBaseSecond,
                    secondOnly ? secondSnapshot.Quantity : firstSnapshot.Quantity, secondSnapshot.Quantity);
                // Sizing must reproduce the exact held amount; any rounding by step or range rules
                // means the legs cannot be closed evenly.
                if (size?.BaseAmount != openBaseSecond)
                    return Skip("两腿持仓无法按市价规则等量平仓。");
                // B 腿不进入价差平仓条件；它的持仓额由它自己的本地盈亏线管理。
                // 选中任一方向的净利线时，必须用该方向的实际币数和成交价估算。
                var rules = exitRules ?? PerpetualExitRules.SpreadOnly;
                bool amountExitSelected = rules.Profit != null || rules.Loss != null;
                string? netDescription = null;
                // Net PnL is estimated only when an entry is known and both taker fees are
                // non-negative; otherwise netDescription stays null and the amount exit cannot
                // fire.
                if (amountExitSelected && entry != null && firstSnapshot.TakerFee >= 0 && secondSnapshot.TakerFee >= 0)
                {
                    var netPnl = entry.NetAtClose(firstLong, openBaseSecond,
                        priceA, priceB,
                        firstSnapshot.TakerFee, secondSnapshot.TakerFee,
                        inspection.FirstPnlFx, inspection.SecondPnlFx);
                    netDescription = $"（估算净浮盈亏 {QuantityRule.Format(netPnl)} USDT）";
                    if (entry.AmountExit(rules, netPnl) is { } amountReason)
                        exitReason = amountReason + netDescription;
                }
                // Reached only when no amount exit fired; a real pair always checks the spread
                // here, while a second-only close checks only with a threshold.
                if (exitReason == null && (!secondOnly || spreadThreshold.HasValue))
                {
                    // A second-only leg can never pass the spread branch, so with a threshold it
                    // closes only on an amount exit; a real pair also needs OnSpread enabled.
                    if (!secondOnly && rules.OnSpread && spreadThreshold.HasValue
                        && PairedTradeBook.SpreadExitReached(signedSpread, spreadThreshold.Value, firstLong))
                        exitReason = "价差出场" + netDescription;
                    else
                        return Skip(amountExitSelected
                            ? "未达到已勾选的平仓条件" + (netDescription ?? "（净浮盈亏暂不可用）") + "。"
                            : "对手价未达到配对平仓价差。",
                            PerpetualWaitReason.ClosingThreshold);
                }
            }
            else
            {
                // An existing position on the side being opened means the pair is already open or
                // unreconciled.
                if (firstSnapshot.Position(firstLong) != 0 || secondSnapshot.Position(!firstLong) != 0)
                    return Conflict("已有持仓，请先核对或平仓。");
                // Sizing uses the first leg's opening rule from the inspection and the second
                // leg's opening quantity rule, giving per-leg order amounts for one shared base
                // amount.
                size = PerpetualPairSizing.Match(requestedBaseAmount,
                    inspection.FirstOpeningRule, secondSnapshot.OpeningQuantity);
                var (firstReference, secondReference) = inspection.OpeningReferences(firstLong);
                // Each traded leg must reach its minimum notional at the reference price for its
                // direction; the synthetic first leg is exempt in second-only mode.
                if (size == null
                    || !(secondOnly || firstSnapshot.Quantity.MeetsNotional(size.Value.BaseAmount, firstReference))
                    || !secondSnapshot.Quantity.MeetsNotional(size.Value.BaseAmount, secondReference))
                {
                    // The smallest workable size is added to the message when one can be computed,
                    // to guide the operator.
                    var minimum = inspection.MinimumOpeningSize(firstLong);
                    return Skip("两腿的币数步长、数量范围或最小下单金额校验未通过。"
                        + (minimum == null
                            ? ""
                            : $" 当前组合最少 {QuantityRule.Format(minimum.Value.BaseAmount)} {firstSnapshot.Quantity.BaseAsset}。"),
                        PerpetualWaitReason.Other);
                }
                // Only a fixed-direction real pair with a threshold is checked here, because
                // auto-directed opens already checked the threshold; negative taker fees are
                // refused.
                if (!secondOnly && !useBothDirections && spreadThreshold is { } openingSpread
                    && (firstSnapshot.TakerFee < 0 || secondSnapshot.TakerFee < 0
                        || !inspection.CanOpen(firstLong, openingSpread)))
                    return Skip("对手价未达到配对开仓价差或不足以覆盖预计手续费。",
                        PerpetualWaitReason.OpeningThreshold);
            }
            // Preflights run for each venue that supports them, in parallel; size is non-null here
            // because both branches return when it is null.
            var orderPreflights = new List<Task>(2);
            if (first.Venue is IPerpetualOrderPreflight preflightFirst)
                orderPreflights.Add(preflightFirst.PreflightMarketAsync(
                    first.Symbol, buyFirst, closing, size.Value.FirstOrderAmount, cancellationToken));
            if (second.Venue is IPerpetualOrderPreflight preflightSecond)
                orderPreflights.Add(preflightSecond.PreflightMarketAsync(
                    second.Symbol, !buyFirst, closing, size.Value.SecondOrderAmount, cancellationToken));
            if (orderPreflights.Count > 0)
            {
                await Task.WhenAll(orderPreflights);
                var preflightTime = DateTimeOffset.UtcNow;
                // Preflights take time, so book and conversion freshness are checked again against
                // the time they finished.
                if (!inspection.HasFreshBooks(preflightTime, bookMaximumAge))
                    return Skip("下单预检结束时盘口已过期，本次未发单。",
                        PerpetualWaitReason.StaleBook);
                if (!inspection.HasFreshConversion(preflightTime))
                    return Skip("下单预检结束时换算汇率已过期，本次未发单。",
                        PerpetualWaitReason.StaleConversion);
            }

            // 盘中 canStart 只是早停；真正发单前再读一次两腿盘口和本地状态。
            if (secondOnly && !closing && spreadThreshold is { } refreshThreshold)
            {
                // Second-only automated opens overlay the newest local books just before sending,
                // so the threshold is judged on current prices.
                firstSnapshot = WithFreshLocalBook(firstSnapshot, first.Instrument);
                secondSnapshot = WithFreshLocalBook(secondSnapshot, second.Instrument);
                var refreshed = inspection with { FirstSnapshot = firstSnapshot, SecondSnapshot = secondSnapshot };
                if (!refreshed.HasFreshBooks(DateTimeOffset.UtcNow, bookMaximumAge)
                    || !refreshed.HasFreshConversion(DateTimeOffset.UtcNow))
                    return Skip("下单前盘口或汇率已过期。", PerpetualWaitReason.StaleBook);
                if (!refreshed.UsdtBooks.CanOpen(firstLong, refreshThreshold))
                    return Skip("下单前价差已回落。", PerpetualWaitReason.OpeningThreshold);
                // The second leg's price and notional are recomputed from the refreshed book
                // because the order is priced and sized from them.
                priceB = buyFirst ? secondSnapshot.Book.Bid : secondSnapshot.Book.Ask;
                if (!secondSnapshot.Quantity.MeetsNotional(size.Value.BaseAmount,
                    secondSnapshot.NotionalReference(priceB)))
                    return Skip("B 腿当前报价下的名义金额未达到下单要求。",
                        PerpetualWaitReason.Other);
                // When opening, buyFirst equals firstLong, so this matches the spread direction
                // used for the order.
                signalSpread = refreshed.UsdtBooks.OpeningSpread(firstLong);
            }
            // 其他协作方可能在预检或重新读盘期间修改配对设置、平仓状态或汇率来源。
            if (canStart?.Invoke() == false)
                return Skip("授权或交易状态有变化，本次未发单。", PerpetualWaitReason.Other);
            // Second-only mode sends a single order; on an unconfirmed fill Review uses its
            // default of secondSubmitted=true, the only leg having been sent.
            if (secondOnly)
            {
                var preparedOrders = await SubmitPreparedMarketOrder(second, !buyFirst, size.Value.SecondOrderAmount,
                    priceB, inspection.SecondFx, inspection.SecondPnlFx);
                if (preparedOrders == null)
                    return Review();
                // The pending record is cleared only after the full fill is confirmed;
                // DescribeEntry receives an empty first list, giving a first-leg average of 0.
                recovery?.Clear(operationId);
                return new PairExecutionResult(PairExecutionState.Completed, (exitReason
                    ?? (closing ? "平仓" : "开仓")) + " · B 腿已确认全量成交。",
                    receipts.ToArray(), attempts.Select(attempt => attempt.ClientOrderId).ToArray(), signalSpread,
                    size.Value.BaseAmount, closing ? null : DescribeEntry([], preparedOrders, size.Value.BaseAmount, inspection))
                {
                    ExecutedFirstLong = firstLong,
                    OrderAttempts = attempts.ToArray()
                };
            }
            // From here on, an unconfirmed first fill stops the run without sending the second
            // leg.
            var firstFills = await SubmitPreparedMarketOrder(first, buyFirst, size.Value.FirstOrderAmount,
                priceA, inspection.FirstFx, inspection.FirstPnlFx);
            if (firstFills == null)
                return Review(secondSubmitted: false);
            firstFillConfirmed = true;
            // The second leg is re-read after the first fill, because the earlier snapshot may be
            // several seconds old by now.
            var currentSecond = await second.Venue.ReadTradingSnapshotAsync(second.Symbol, cancellationToken);
            priceB = buyFirst ? currentSecond.Book.Bid : currentSecond.Book.Ask;
            var currentSecondQuantity = closing ? currentSecond.Quantity : currentSecond.OpeningQuantity;
            // A 3-second default applies when no maximum age was supplied.
            var preSecondMaximumAge = bookMaximumAge ?? TimeSpan.FromSeconds(3);
            // Any drift in position, permissions, asset, contract size, valuation assets, order
            // range or notional ends in review, not a skip, because the first leg is already
            // filled and needs reconciliation.
            if (!PerpetualPairInspection.IsFresh(currentSecond, DateTimeOffset.UtcNow, preSecondMaximumAge)
                || currentSecond.LongOrderUnits != secondSnapshot.LongOrderUnits
                || currentSecond.ShortOrderUnits != secondSnapshot.ShortOrderUnits
                || (closing ? !currentSecond.ClosingAllowed : !currentSecond.OpeningAllowed)
                || !currentSecondQuantity.IsValid
                || !PerpetualPairSizing.SameAsset(secondSnapshot.Quantity, currentSecondQuantity)
                || secondSnapshot.Quantity.BaseUnitsPerOrderUnit != currentSecondQuantity.BaseUnitsPerOrderUnit
                || currentSecond.QuoteAsset != secondSnapshot.QuoteAsset
                || currentSecond.PnlAsset != secondSnapshot.PnlAsset
                || !currentSecondQuantity.OrderUnits.Accepts(size.Value.SecondOrderAmount)
                || (!closing && !currentSecondQuantity.MeetsNotional(
                    size.Value.BaseAmount, currentSecond.NotionalReference(priceB))))
                return Review(secondSubmitted: false);
            // A preflight on the second venue is repeated for the exact order; the re-read
            // snapshot must still be fresh once it returns.
            if (second.Venue is IPerpetualOrderPreflight secondPreflight)
            {
                await secondPreflight.PreflightMarketAsync(second.Symbol, !buyFirst, closing,
                    size.Value.SecondOrderAmount, cancellationToken);
                if (!PerpetualPairInspection.IsFresh(currentSecond, DateTimeOffset.UtcNow, preSecondMaximumAge))
                    return Review(secondSubmitted: false);
            }
            var secondFills = await SubmitPreparedMarketOrder(second, !buyFirst, size.Value.SecondOrderAmount,
                priceB, inspection.SecondFx, inspection.SecondPnlFx);
            if (secondFills == null)
                return Review();
            secondFillConfirmed = true;
            // An entry is described only for opens; closes return null here.
            PerpetualEntry? openedEntry = closing ? null : DescribeEntry(firstFills, secondFills, size.Value.BaseAmount, inspection);
            recovery?.Clear(operationId);
            return new PairExecutionResult(PairExecutionState.Completed, (exitReason == null
                ? "两腿已确认全量成交。"
                : exitReason + " · 两腿已确认全量成交。"),
                receipts.ToArray(), attempts.Select(attempt => attempt.ClientOrderId).ToArray(), signalSpread, size.Value.BaseAmount, openedEntry)
            {
                ExecutedFirstLong = firstLong,
                OrderAttempts = attempts.ToArray()
            };

            // The second leg's snapshot read starts once and is shared; the first leg's real
            // snapshot is read only when both books are needed, and otherwise a reference snapshot
            // is built from the second leg's book and time.
            async Task<PerpetualPairInspection> InspectReferenceAsync(
                PerpetualReferenceVenue reference, bool useOnlySecondBook)
            {
                var tradeSnapshot = ReadSecondSnapshotAsync();
                return await InspectAsync(first, second, cancellationToken, quoteReader,
                    async (leg, token) =>
                    {
                        // The first leg's read waits for the second snapshot, so in this mode the
                        // two reads run one after the other.
                        var tradeData = await tradeSnapshot;
                        if (leg == first && !useOnlySecondBook)
                            return await first.Venue.ReadTradingSnapshotAsync(first.Symbol, token);
                        if (leg == second)
                            return tradeData;
                        return reference.ReferenceSnapshot(new(tradeData.Book, tradeData.ObservedAt));
                    });
            }

            // Manual second-leg runs keep the venue's own book; automated runs overlay the local
            // public book when it is newer.
            async Task<PerpetualTradingSnapshot> ReadSecondSnapshotAsync()
            {
                var tradeData = await second.Venue.ReadTradingSnapshotAsync(second.Symbol, cancellationToken);
                return manualSecond ? tradeData : WithFreshLocalBook(tradeData, second.Instrument);
            }
        }
        catch (ClearOrderNotSubmittedException ex)
        {
            // A clear not-submitted error with no remaining attempts is an ordinary skip; with an
            // earlier attempt present, the earlier order still needs review.
            return attempts.Count == 0
                ? new(PairExecutionState.Skipped, ex.Message, [], [])
                : Review(ex.Message, secondSubmitted: false);
        }
        catch (Exception ex) when (attempts.Count > 0)
        {
            // Only errors raised after an attempt exists become reviews; earlier errors propagate
            // to the caller. Two attempts, or second-only mode, mean the second leg was sent.
            return Review(ex.Message, secondSubmitted: secondOnly || attempts.Count > 1);
        }
        finally
        {
            // The lease is released on every path, including reviews and propagated exceptions.
            lease?.Dispose();
        }
        // The record holds every attempt so far, keyed by the operation id, and is overwritten on
        // each save.
        void SavePendingRecord()
        {
            recovery?.Save(operationId,
                new(startedAt, first.Instrument, second.Instrument, firstLong, closing, attempts.ToArray()));
        }
        // Each leg is reported as fully confirmed, partly or wholly pending, or not submitted;
        // second-only mode names only the second instrument.
        PairExecutionResult Review(string? message = null, bool secondSubmitted = true)
        {
            string firstStatus = firstFillConfirmed
                ? "已确认全量成交"
                : PendingStatus(first);
            string secondStatus = secondFillConfirmed
                ? "已确认全量成交"
                : secondSubmitted ? PendingStatus(second) : "未提交";
            string summary = secondOnly
                ? $"{second.Instrument} {secondStatus}"
                : $"{first.Instrument} {firstStatus}，{second.Instrument} {secondStatus}";
            return new(PairExecutionState.NeedsReview, summary + "。" + message, receipts.ToArray(),
                attempts.Select(attempt => attempt.ClientOrderId).ToArray(), signalSpread)
            {
                ExecutedFirstLong = firstLong,
                OrderAttempts = attempts.ToArray()
            };
        }
        // Looks up the first receipt for this leg's exchange and symbol; partial fills verified
        // during confirmation are summed, for example "0.02/0.05", and otherwise the result is
        // pending.
        string PendingStatus(PerpetualTradeLeg leg)
        {
            var order = receipts.FirstOrDefault(order => order.Exchange == leg.Venue.Exchange
                && order.Symbol == leg.Symbol);
            if (order?.VerifiedFills is null || order.VerifiedFills.Count == 0)
                return "结果待核对";
            return $"已确认部分成交 {QuantityRule.Format(order.VerifiedFills.Sum(fill => fill.Quantity))}/{QuantityRule.Format(order.RequestedQuantity)} {order.QuantityUnit}，余量待核对";
        }

        // Returns the confirmed fills, or null when a full fill was not confirmed within the read
        // window.
        async Task<IReadOnlyList<TradeFill>?> SubmitPreparedMarketOrder(PerpetualTradeLeg leg, bool isBuy,
            decimal quantity, decimal price, PerpetualQuoteConversion quotation, PerpetualQuoteConversion settlement)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tradingId = leg.Venue.NewClientOrderId();
            var attempt = new PerpetualOrderAttempt(leg.Venue.Exchange, leg.Symbol, tradingId, quantity)
            {
                SubmittedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Saved before sending, so a crash or exception after this point leaves a record of an
            // order that may exist.
            if (recovery != null)
            {
                // 网络返回前可能已经被交易所撮合。先把这一笔写成核查记录，
                // 之后所有本地异常都按风险处理，避免误判否认而重复下单。
                recovery.Save(operationId, new(startedAt, first.Instrument, second.Instrument,
                    firstLong, closing, [.. attempts.ToArray(), attempt]));
            }
            attempts.Add(attempt);
            OrderReceipt receipt;
            try
            {
                // Checked after saving, so a cancellation here throws the not-submitted error,
                // which rolls the attempt back below.
                if (cancellationToken.IsCancellationRequested)
                    throw new ClearOrderNotSubmittedException(
                        $"{leg.Instrument} 发单前已取消，本笔未发单。");
                receipt = await leg.Venue.SubmitMarketAsync(
                    leg.Symbol, tradingId, isBuy, closing, quantity, price, cancellationToken);
            }
            catch (ClearOrderNotSubmittedException)
            {
                // The unsent attempt is removed; the record is cleared if nothing else was sent,
                // or rewritten without this attempt.
                attempts.RemoveAt(attempts.Count - 1);
                if (attempts.Count == 0)
                    recovery?.Clear(operationId);
                else
                    SavePendingRecord();
                throw;
            }
            // A mismatched receipt throws a plain exception, which the outer catch turns into a
            // review because the attempt is still listed.
            if (receipt.Exchange != leg.Venue.Exchange || receipt.Symbol != leg.Symbol
                || receipt.IsBuy != isBuy || receipt.IsClosing != closing
                || receipt.RequestedQuantity != quantity || string.IsNullOrWhiteSpace(receipt.OrderId))
                throw new InvalidOperationException($"{leg.Instrument} 返回的回执与委托不符。");
            // The receipt is bound to the client id, and valuations are attached only for non-USDT
            // quote and PnL assets.
            receipt = receipt.ResolveIdentifier(tradingId) with
            {
                QuoteValuation = quotation.Asset == "USDT" ? null : quotation,
                PnlValuation = settlement.Asset == "USDT" ? null : settlement
            };
            receipts.Add(receipt);
            attempts[attempts.Count - 1] = attempt.WithReceipt(receipt);
            // The attempt now carries its receipt, so the record allows the order to be looked up
            // by its ids.
            SavePendingRecord();

            // The fill check gets at most 8 seconds and also ends when the caller's token is
            // cancelled.
            using var readLinked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readLinked.CancelAfter(TimeSpan.FromSeconds(8));
            // The partial callback replaces the last receipt, which is this order's, so
            // PendingStatus can report verified partial fills.
            var fills = await ExecutionJournal.ConfirmFullFillAsync(receipt, readLinked.Token,
                partial => receipts[^1] = receipt with { VerifiedFills = partial });
            if (fills != null)
            {
                // Later readers of this receipt get the confirmed fills directly instead of
                // querying the venue again.
                receipts[^1] = receipt with { ReadFills = _ => Task.FromResult(fills) };
                attempts[^1] = attempts[^1] with { FullFillConfirmed = true };
                SavePendingRecord();
            }
            return fills;
        }

        // The local book is used only if it is no older than the snapshot, has a positive bid, has
        // an ask at least the bid and is not too far in the future; otherwise the snapshot is
        // kept.
        PerpetualTradingSnapshot WithFreshLocalBook(
            PerpetualTradingSnapshot snapshot, PerpetualInstrument instrument)
        {
            var observed = readPublicBook?.Invoke(instrument);
            return observed is not null
                && observed.ObservedAt >= snapshot.ObservedAt
                && observed.Book.Bid > 0
                && observed.Book.Ask >= observed.Book.Bid
                && observed.ObservedAt <= DateTimeOffset.UtcNow + PerpetualPairInspection.MaximumFutureBookSkew
                ? snapshot with { Book = observed.Book, ObservedAt = observed.ObservedAt }
                : snapshot;
        }
    }

    /// <summary>
    /// Any non-positive fill price or quantity yields no entry, rather than a distorted average.
    /// </summary>
    private static PerpetualEntry? DescribeEntry(IReadOnlyList<TradeFill> first,
        IReadOnlyList<TradeFill> second, decimal amount, PerpetualPairInspection inspection)
    {
        if (first.Concat(second).Any(fill => fill.Price <= 0 || fill.Quantity <= 0))
            return null;
        // Averages are quantity-weighted; for example, fills of 2 at 100 and 1 at 103 give (200 +
        // 103) / 3 = 101. An empty first list, as in second-only mode, gives 0.
        decimal firstAverage = first.Count == 0
            ? 0
            : first.Sum(fill => fill.Price * fill.Quantity) / first.Sum(fill => fill.Quantity);
        decimal secondAverage = second.Sum(fill => fill.Price * fill.Quantity) / second.Sum(fill => fill.Quantity);
        // Reported fees are converted to USDT and summed; zero fees are skipped. If any fee is
        // missing or its asset has no conversion, the whole leg falls back to the negated estimate
        // in the settlement asset.
        decimal Fees(IReadOnlyList<TradeFill> fills, decimal estimate,
            PerpetualQuoteConversion settlement, PerpetualQuoteConversion quote)
        {
            decimal total = 0;
            foreach (var fill in fills)
            {
                if (fill.Fee == 0)
                    continue;
                if (fill.Fee is not { } fee
                    || PerpetualQuoteConversion.ForAsset(fill.FeeAsset, settlement, quote) is not { } conversion)
                    return settlement.ToUsdt(-estimate);
                total += conversion.ToUsdt(fee);
            }
            return total;
        }
        // Each leg's estimate is average price × base amount × taker fee, and both legs' fees are
        // added into one USDT total.
        return new PerpetualEntry(firstAverage, secondAverage,
            Fees(first, firstAverage * amount * inspection.FirstSnapshot.TakerFee, inspection.FirstPnlFx, inspection.FirstFx)
            + Fees(second, secondAverage * amount * inspection.SecondSnapshot.TakerFee, inspection.SecondPnlFx, inspection.SecondFx))
            { SecondOnly = inspection.SecondOnly,
              SecondTakerFee = inspection.SecondSnapshot.TakerFee,
              SecondPnlAsset = inspection.SecondSnapshot.PnlAsset };
    }

    /// <summary>
    /// Returns the oldest pending record, or null when no recovery store is configured.
    /// </summary>
    internal Task<PerpetualPendingRecord?> ReadReviewAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(recovery?.ReadOldest());
    }

    /// <summary>
    /// Both snapshots are read concurrently; each distinct non-USDT quote or PnL asset is then
    /// converted once, and each leg's quote and PnL conversions are resolved from that set.
    /// </summary>
    internal static async Task<PerpetualPairInspection> InspectAsync(PerpetualTradeLeg first, PerpetualTradeLeg second,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task<PerpetualQuoteConversion>>? quoteReader = null,
        Func<PerpetualTradeLeg, CancellationToken, Task<PerpetualTradingSnapshot>>? snapshotReader = null)
    {
        if (string.Equals(first.Venue.Exchange, second.Venue.Exchange, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("两腿必须选择不同交易所。");
        // By default each leg's snapshot is read from its own venue.
        snapshotReader ??= (leg, token) => leg.Venue.ReadTradingSnapshotAsync(leg.Symbol, token);
        var snapshots = await Task.WhenAll(snapshotReader(first, cancellationToken),
            snapshotReader(second, cancellationToken));
        var inspection = new PerpetualPairInspection(first, second, snapshots[0], snapshots[1]);
        var assets = snapshots.SelectMany(snapshot => new[] { snapshot.QuoteAsset, snapshot.PnlAsset })
            .Where(asset => asset != "USDT")
            .Distinct();
        var conversions = await Task.WhenAll(assets.Select(asset => quoteReader is null
            ? PerpetualQuoteConversion.ReadAsync(asset, cancellationToken)
            : quoteReader(asset, cancellationToken)));
        // USDT maps to the fixed USDT conversion; Distinct above means each other asset has
        // exactly one match for Single.
        PerpetualQuoteConversion Resolve(string asset) => asset == "USDT"
            ? PerpetualQuoteConversion.Usdt
            : conversions.Single(conversion => conversion.Asset == asset);
        return inspection with
        {
            FirstFx = Resolve(snapshots[0].QuoteAsset),
            SecondFx = Resolve(snapshots[1].QuoteAsset),
            FirstPnlFx = Resolve(snapshots[0].PnlAsset),
            SecondPnlFx = Resolve(snapshots[1].PnlAsset)
        };
    }

    /// <summary>
    /// The record is cleared only under the pair's lease; a busy pair or a missing recovery store
    /// returns false, and the lease is released when the method returns.
    /// </summary>
    internal Task<bool> ClearReviewAsync(PerpetualPendingRecord record, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var lease = recovery?.TryAcquirePair(record.Operation.First, record.Operation.Second);
        return Task.FromResult(lease != null && recovery!.ClearReviewed(record));
    }

    /// <summary>
    /// Skips carry no receipts or attempts; the wait reason tells the caller why no order was sent.
    /// </summary>
    internal static PairExecutionResult Skip(
        string message, PerpetualWaitReason reason = PerpetualWaitReason.Other)
        => new(PairExecutionState.Skipped, message, [], []) { WaitReason = reason };
    /// <summary>
    /// Conflicts signal positions that do not match this pair and need attention before any
    /// trading.
    /// </summary>
    internal static PairExecutionResult Conflict(string message) => new(PairExecutionState.PositionConflict, message, [], []);
}

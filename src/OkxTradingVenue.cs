/*
 * Adapts OKX USDT perpetual trading to the venue interfaces by delegating to iokxorder.
 * ReadTradingSnapshotAsync must succeed for a symbol before SubmitMarketAsync, because it records
 * the hedge mode that submission later checks. Submission re-reads the mode, refuses to send if it
 * changed, and returns the one receipt OKX reports.
 */
using System.Collections.Concurrent;

namespace bianokxnew;

/// <summary>OKX USDT 永续产品适配器。</summary>
internal sealed class OkxTradingVenue : IPerpetualTradingVenue, IPerpetualEquityVenue
{
    /// <summary>
    /// Hedge mode from the last successful snapshot, keyed by exact symbol text and shared by
    /// concurrent callers.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _hedgeModes = new(StringComparer.Ordinal);

    public string Exchange => "OKX";

    /// <summary>返回 OKX 合约账户总权益。</summary>
    public Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken) => iokxorder.GetTotalEquityAsync(cancellationToken);

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken cancellationToken)
    {
        // Rule, positions and hedge mode are fetched concurrently; the fee lookup waits for the
        // rule because it needs its FeeGroup.
        Task<OkxMarketRule?> rule = iokxorder.GetMarketRuleAsync(symbol);
        Task<List<DerivativesPosition>?> positions = iokxorder.GetOpenPositionsAsync(symbol, cancellationToken, true);
        Task<bool?> mode = iokxorder.GetHedgeModeAsync();
        OkxMarketRule tradedRule = await rule.WaitAsync(cancellationToken) ?? throw new InvalidOperationException("OKX 未返回交易中的 USDT 永续合约规则。");
        Task<decimal?> fees = iokxorder.GetTakerFeeAsync(symbol, tradedRule.FeeGroup, cancellationToken);
        await Task.WhenAll(positions, mode, fees).WaitAsync(cancellationToken);
        MarketBookSnapshot book = await iokxorder.ReadTradeBookAsync(symbol, cancellationToken)
            ?? throw new InvalidOperationException("OKX 未返回完整的逐仓持仓、手续费、持仓模式或报价。");
        // Any missing piece or a negative fee fails the snapshot before the hedge mode is cached,
        // so a partial read does not update the cached mode.
        if (positions.Result is not { } tradedPositions || fees.Result is not { } feeRate || feeRate < 0 || mode.Result is not { } hedgeMode) throw new InvalidOperationException("OKX 未返回完整的逐仓持仓、手续费、持仓模式或报价。");
        _hedgeModes[symbol] = hedgeMode;
        PerpetualQuantityRule quantityRule = PairedOrderQuantity.AsPerpetual(tradedRule);
        PositionBook positionBook = book.Book;
        DateTimeOffset observedAt = book.ObservedAt;
        decimal fee = fees.Result!.Value;
        // Positions are split by side and summed; for example, long quantities 2 and 3 give 5,
        // while short stays 0 when no short position exists.
        decimal longQuantity = tradedPositions.Where(position => position.IsLong).Sum(position => position.Quantity);
        decimal shortQuantity = tradedPositions.Where(position => !position.IsLong).Sum(position => position.Quantity);
        decimal? markPrice = null;
        return new PerpetualTradingSnapshot(quantityRule, positionBook, observedAt, fee, longQuantity, shortQuantity, markPrice, true, true);
    }

    public async Task<OrderReceipt> SubmitMarketAsync(string symbol, string clientOrderId, bool isBuy, bool reduceOnly, decimal orderUnits, decimal referencePrice, CancellationToken cancellationToken)
    {
        // Without a cached mode for this symbol, the order is refused as not submitted.
        if (!_hedgeModes.TryGetValue(symbol, out bool expectedHedgeMode)) throw new ClearOrderNotSubmittedException("OKX 持仓模式有变化或未确认，本笔未发单。");
        await PerpetualOrderRecovery.VerifyBeforeSubmissionAsync(Exchange, cancellationToken, async () =>
        {
            if (await iokxorder.GetHedgeModeAsync().WaitAsync(cancellationToken) != expectedHedgeMode)
                throw new ClearOrderNotSubmittedException("OKX 持仓模式有变化或未确认，本笔未发单。");
        });
        List<OrderReceipt> orders = new(1);
        // OKX must report exactly one receipt; a false result or any other count is treated as a
        // failure.
        if (!await iokxorder.SubmitMarketOrderAsync(
                symbol,
                "USDT",
                isBuy ? "buy" : "sell",
                orderUnits,
                reduceOnly,
                expectedHedgeMode,
                orders,
                clientOrderId: clientOrderId,
                referencePrice: referencePrice,
                cancellationToken: cancellationToken) || orders.Count != 1) throw new InvalidOperationException("OKX 未返回确认所需的订单编号。");
        return orders[0];
    }
}

/*
 * Defines the venue abstraction for perpetual legs. A venue reads a trading snapshot for a symbol
 * and submits market orders, and a leg pairs a venue with a symbol. A reference-only venue wraps a
 * book reader, so one leg can supply prices without trading. Pair execution outcomes are carried
 * in a result record.
 */
namespace bianokxnew;

internal interface IPerpetualTradingVenue
{
    string Exchange { get; }
    Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(string symbol, CancellationToken cancellationToken);
    Task<OrderReceipt> SubmitMarketAsync(
        string symbol,
        string clientOrderId,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        decimal referencePrice,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default id is a fresh GUID in "N" format, 32 hex digits with no hyphens, so each call yields
    /// a new id.
    /// </summary>
    string NewClientOrderId() => Guid.NewGuid().ToString("N");
}

internal sealed record PerpetualTradeLeg(
    IPerpetualTradingVenue Venue,
    string Symbol)
{
    /// <summary>
    /// A new instrument is built on each access from the venue's exchange and this leg's symbol.
    /// </summary>
    internal PerpetualInstrument Instrument => new(Venue.Exchange, Symbol);
}

internal sealed class PerpetualReferenceVenue(
    PerpetualInstrument instrument,
    string asset,
    string quote,
    Func<CancellationToken, Task<MarketBookSnapshot>> readBook) : IPerpetualTradingVenue
{
    public string Exchange => instrument.Exchange;

    public async Task<PerpetualTradingSnapshot> ReadTradingSnapshotAsync(
        string symbol, CancellationToken cancellationToken)
    {
        // This venue serves only the one instrument it was built with, so any other symbol is
        // rejected before the book is read.
        if (symbol != instrument.Symbol)
            throw new ArgumentException("A 腿参考品种不匹配。");
        var sample = await readBook(cancellationToken);
        // The quote asset is set here because ReferenceSnapshot leaves the record's default
        // "USDT".
        return ReferenceSnapshot(sample) with { QuoteAsset = quote };
    }

    /// <summary>
    /// The quantity rules, fee and both positions are all zero. OpeningAllowed and ClosingAllowed
    /// are false, so the snapshot can supply prices but not permit trading.
    /// </summary>
    internal PerpetualTradingSnapshot ReferenceSnapshot(MarketBookSnapshot sample) =>
        new(
            new PerpetualQuantityRule(
                asset, 0m, new QuantityRule(0m, 0m, 0m), 0m),
            sample.Book,
            sample.ObservedAt,
            0m,
            0m,
            0m,
            OpeningAllowed: false,
            ClosingAllowed: false);

    /// <summary>
    /// Every call throws ClearOrderNotSubmittedException with a null inner exception, whatever the
    /// arguments, and no order is sent.
    /// </summary>
    public Task<OrderReceipt> SubmitMarketAsync(
        string symbol,
        string clientOrderId,
        bool isBuy,
        bool reduceOnly,
        decimal orderUnits,
        decimal referencePrice,
        CancellationToken cancellationToken) =>
        throw new ClearOrderNotSubmittedException("A 腿为参考行情，不可提交订单。", null);
}

internal sealed record PairExecutionResult(
    PairExecutionState State,
    string Message,
    IReadOnlyList<OrderReceipt> Receipts,
    IReadOnlyList<string> AttemptedClientIds,
    decimal? SignalSpread = null,
    decimal? FilledBaseAmount = null,
    PerpetualEntry? Entry = null)
{
    internal bool? ExecutedFirstLong { get; init; }
    /// <summary>
    /// Defaults to None unless the creator sets a reason.
    /// </summary>
    internal PerpetualWaitReason WaitReason { get; init; } = PerpetualWaitReason.None;
    internal IReadOnlyList<PerpetualOrderAttempt> OrderAttempts { get; init; } =
        Array.Empty<PerpetualOrderAttempt>();
}

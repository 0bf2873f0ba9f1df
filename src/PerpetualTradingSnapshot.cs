/*
 * Holds an immutable snapshot of one perpetual instrument: its quantity rules, position book,
 * taker fee and long/short position units at an observation time. Derived members give the PnL
 * asset, a capped opening quantity rule and the price used for notional checks.
 */
using System.Collections.Concurrent;

namespace bianokxnew;

internal sealed record PerpetualTradingSnapshot(
    PerpetualQuantityRule Quantity,
    PositionBook Book,
    DateTimeOffset ObservedAt,
    decimal TakerFee,
    decimal LongOrderUnits,
    decimal ShortOrderUnits,
    decimal? MinimumNotionalPrice = null,
    bool OpeningAllowed = true,
    bool ClosingAllowed = true)
{
    internal string QuoteAsset { get; init; } = "USDT";
    internal string? SettlementAsset { get; init; }
    /// <summary>
    /// Falls back to QuoteAsset when SettlementAsset is null.
    /// </summary>
    internal string PnlAsset => SettlementAsset ?? QuoteAsset;
    internal bool TakerFeeEstimated { get; init; }
    internal decimal? MarketOpenMaximum { get; init; }
    internal bool AllowsCloseInBatches { get; init; }

    /// <summary>
    /// Lowers only the maximum order units. For example, a maximum of 100 with MarketOpenMaximum 40
    /// gives 40, while 150 leaves 100.
    /// </summary>
    internal PerpetualQuantityRule OpeningQuantity =>
        MarketOpenMaximum is { } maximum && maximum < Quantity.OrderUnits.Maximum
            ? Quantity with { OrderUnits = Quantity.OrderUnits with { Maximum = maximum } }
            : Quantity;

    internal decimal Position(bool isLong) => isLong ? LongOrderUnits : ShortOrderUnits;

    /// <summary>
    /// Uses the lower of the two prices when a minimum is set. For example, a minimum of 5 against
    /// an opponent price of 6 gives 5.
    /// </summary>
    internal decimal NotionalReference(decimal opponentPrice) =>
        MinimumNotionalPrice is null
            ? opponentPrice
            : Math.Min(MinimumNotionalPrice.Value, opponentPrice);
}

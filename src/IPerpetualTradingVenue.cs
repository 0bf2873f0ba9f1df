/*
 * Declares the trading-venue contract, which exposes only the venue's exchange name.
 */
namespace bianokxnew;

internal interface IPerpetualTradingVenue
{
    string Exchange { get; }
}

/*
 * Carries one leg's shown price with its source, connection and optional deadline; ActiveAt
 * returns the empty default quote once that deadline has passed.
 */
namespace bianokxnew;

internal record struct DisplayedMarketPrice(
    decimal Value,
    DisplayedPriceSource Source = DisplayedPriceSource.LastTrade,
    long Connection = 0,
    DateTimeOffset? ValidUntil = null)
{
    internal DisplayedMarketPrice ActiveAt(DateTimeOffset now)
    {
        return ValidUntil is { } validUntil && now > validUntil
            ? default
            : this;
    }
}

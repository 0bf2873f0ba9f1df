/*
 * Holds one CoinW trade-order record; TimeText formats its time at UTC+8 with milliseconds, using
 * invariant culture.
 */
namespace bianokxnew;

internal sealed record CoinwTradeOrder(
    DateTimeOffset Time,
    string Symbol,
    string Action,
    string Status,
    decimal? Price,
    decimal? Contracts,
    decimal? Fee,
    decimal? NetProfit,
    string OrderId,
    string RecordId)
{
    public string TimeText => Time.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Converts exchange timestamp strings to DateTimeOffset and estimates a server clock offset from
 * one request's timing, which the nanosecond converter subtracts. Invalid, non-positive or
 * out-of-range input yields null, and a round trip or offset outside its bounds yields a zero
 * offset.
 */
using System;
using System.Globalization;

namespace bianokxnew
{
    internal static class MarketExchangeClock
    {
        internal static TimeSpan Offset(DateTimeOffset? serverDate, DateTimeOffset sent, DateTimeOffset received)
        {
            TimeSpan roundTrip = received - sent;
            if (!serverDate.HasValue || roundTrip < TimeSpan.Zero || roundTrip > TimeSpan.FromSeconds(2))
                return TimeSpan.Zero;
            // Server time plus 500 ms is compared with the request midpoint. For example, a
            // request sent at :00.000 and received at :00.400 with server time :01 gives 1.500 −
            // 0.200 = 1.3 s.
            TimeSpan offset = serverDate.Value.AddMilliseconds(500) - sent.AddTicks(roundTrip.Ticks / 2);
            // An offset beyond 30 s in either direction is discarded as implausible.
            if (!(offset.Duration() <= TimeSpan.FromSeconds(30)))
                return TimeSpan.Zero;
            return offset;
        }

        internal static DateTimeOffset? FromUnixNanoseconds(string eventTime, TimeSpan offset)
        {
            // NumberStyles.None rejects signs and spaces, and every 100 ns make one tick.
            if (!long.TryParse(eventTime, NumberStyles.None, CultureInfo.InvariantCulture, out long nanos) || nanos <= 0)
                return null;
            return DateTimeOffset.UnixEpoch.AddTicks(nanos / 100) - offset;
        }

        internal static DateTimeOffset? FromUnixMilliseconds(string eventTime)
        {
            if (!long.TryParse(eventTime, NumberStyles.None, CultureInfo.InvariantCulture, out long millis) ||
                millis <= 0 || millis > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                return null;
            return DateTimeOffset.FromUnixTimeMilliseconds(millis);
        }

        internal static DateTimeOffset? FromUnixMicroseconds(string eventTime)
        {
            if (!long.TryParse(eventTime, NumberStyles.None, CultureInfo.InvariantCulture, out long micros))
                return null;
            return FromUnixMicroseconds(micros);
        }

        internal static DateTimeOffset? FromUnixMicroseconds(long micros)
        {
            // The bound keeps micros × 10 within the ticks DateTimeOffset can hold, so AddTicks
            // cannot overflow.
            if (micros <= 0 || micros > (DateTimeOffset.MaxValue - DateTimeOffset.UnixEpoch).Ticks / 10)
                return null;
            return DateTimeOffset.UnixEpoch.AddTicks(micros * 10);
        }
    }
}

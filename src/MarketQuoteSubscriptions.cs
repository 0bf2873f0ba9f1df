/*
 * Keeps at most one quote subscription per symbol, compared without case, and tracks whether its
 * socket is live. MarketSubscriptions runs the caller's start delegate once per symbol and wires
 * the socket's lost, restored and closed events to a MarketQuoteConnection. It drops the entry on
 * failure or close, so a later call starts afresh. The connection number is zero while paused, and
 * each resume draws a new one from a shared counter.
 */
using System.Collections.Concurrent;
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Objects.Sockets;

namespace bianokxnew;

internal sealed class MarketSubscriptions(string exchange)
{
    private readonly ConcurrentDictionary<string, Lazy<Task<bool>>> subscriptions
        = new(StringComparer.OrdinalIgnoreCase);

    internal async Task<bool> SubscribeAsync(
        string symbol,
        Func<MarketQuoteConnection, Task<UpdateSubscription?>> start,
        Action invalidateQuote)
    {
        // GetOrAdd may build a spare Lazy under a race, but only the stored one is ever read, so
        // StartAsync runs once per entry and concurrent callers await the same task.
        var subscription = subscriptions.GetOrAdd(symbol, key =>
            new Lazy<Task<bool>>(() => StartAsync(key, start, invalidateQuote)));
        var subscribed = await subscription.Value;
        if (!subscribed)
            subscriptions.TryRemove(new KeyValuePair<string, Lazy<Task<bool>>>(symbol, subscription));
        return subscribed;
    }

    private async Task<bool> StartAsync(
        string symbol,
        Func<MarketQuoteConnection, Task<UpdateSubscription?>> start,
        Action invalidateQuote)
    {
        var connection = new MarketQuoteConnection(invalidateQuote);
        try
        {
            var subscription = await start(connection);
            if (subscription is null)
            {
                connection.Close();
                return false;
            }
            subscription.ConnectionLost += connection.Pause;
            subscription.ConnectionRestored += _ => connection.Resume();
            subscription.ConnectionClosed += () =>
            {
                connection.Close();
                subscriptions.TryRemove(symbol, out _);
            };
            return true;
        }
        catch (Exception exception)
        {
            connection.Close();
            Logger.Log($"{exchange} {symbol} 行情订阅失败: {exception.Message}");
            return false;
        }
    }
}

internal sealed class MarketQuoteConnection
{
    private static long _nextConnection;
    private readonly object _sync = new();
    private readonly Action invalidate;
    private long _connection = Interlocked.Increment(ref _nextConnection);
    private bool _closed;

    public MarketQuoteConnection(Action invalidateQuote) => invalidate = invalidateQuote;

    internal void Publish(Action<long> publish)
    {
        lock (_sync)
        {
            if (_connection != 0)
                publish(_connection);
        }
    }

    internal void Pause()
    {
        lock (_sync)
        {
            if (_connection == 0)
                return;
            _connection = 0;
            invalidate();
        }
    }

    internal void Resume()
    {
        lock (_sync)
        {
            if (!_closed && _connection == 0)
                _connection = Interlocked.Increment(ref _nextConnection);
        }
    }

    internal void Close()
    {
        lock (_sync)
        {
            _closed = true;
            // Monitor locks are re-entrant, so Pause runs while _sync is held; it invalidates only
            // if the connection was still live.
            Pause();
        }
    }
}

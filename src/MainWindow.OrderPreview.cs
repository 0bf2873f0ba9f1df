/*
 * Builds the market books and order previews behind the pair window. ScanTradeBooksAsync starts a
 * background stream that fills a shared concurrent dictionary, waits for its first book, then
 * reads the opposite venue's books and keeps only the fresh, requested streamed entries.
 * ReadSingleLegBookAsync reads one instrument's book and falls back to broader reads when the
 * quick result is missing or stale. PopulateOrderPreviewRowAsync runs under the _minimumRequests
 * semaphore: it fetches both legs' rules, shows the minimum order size, then checks the typed
 * quantity before loading the fee preview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew;

public partial class MainWindow : Window
{
    /// <summary>
    /// The first item holds the streamed books and the second the opposite venue's books. A null
    /// first item means nothing usable was captured: the stream ended before any book arrived, the
    /// overall deadline passed, or no streamed entry was fresh.
    /// </summary>
    private async Task<(IReadOnlyDictionary<string, MarketBookSnapshot> Source, IReadOnlyDictionary<string, MarketBookSnapshot> Displayed)> ScanTradeBooksAsync(string opposite, CancellationToken cancellation)
    {
        string[] symbols = SharedScanSymbols("CoinW", opposite);
        if (symbols.Length == 0)
        {
            return (new Dictionary<string, MarketBookSnapshot>(), null);
        }

        using CancellationTokenSource capture = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The deadline grows with the symbol count. For example, 50 symbols give 22 s plus 50 ×
        // 400 ms, which is 42 s in total.
        capture.CancelAfter(TimeSpan.FromSeconds(22.0) + TimeSpan.FromMilliseconds(symbols.Length * 400L));
        ConcurrentDictionary<string, MarketBookSnapshot> latest = new ConcurrentDictionary<string, MarketBookSnapshot>(StringComparer.Ordinal);
        TaskCompletionSource ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Progress captures the calling context, so this handler runs later on the UI thread. It
        // updates the label only until the first book completes ready, after which the status line
        // below takes over.
        Progress<int> progress = new Progress<int>((int count) =>
        {
            if (!ready.Task.IsCompleted)
            {
                lblScanBookStatus.Text = UiTextSanitizer.Clean($"CoinW 已发送 {symbols.Length} 个盘口订阅 · 已收到 {count} 个合约");
            }
        });
        Task producer = Task.Run(() => ReadCoinWScanBooksAsync(capture.Token, symbols, latest, ready, progress, heartbeatMilliseconds: opposite.Contains("OKX", StringComparison.OrdinalIgnoreCase) ? 25000 : 15000));
        try
        {
            try
            {
                // If the producer task finishes before any book has arrived, nothing was streamed
                // and the scan returns no result. If the deadline passes during this wait, the
                // resulting cancellation is caught below.
                if (await Task.WhenAny(ready.Task, producer).WaitAsync(capture.Token) == producer)
                {
                    return (null, null);
                }

                lblScanBookStatus.Text = $"CoinW 已发送 {symbols.Length} 个盘口订阅 · 正在读取 {opposite} 同期盘口";
                using CancellationTokenSource readCapture = CancellationTokenSource.CreateLinkedTokenSource(capture.Token);
                readCapture.CancelAfter(TimeSpan.FromSeconds(8.0));
                Task<IReadOnlyDictionary<string, MarketBookSnapshot>> readOpposite = ReadScanBooksAsync(opposite, "CoinW", readCapture.Token, null);
                // Waits at least 3 s so more symbols can stream in while the opposite read, capped
                // at 8 s, runs alongside.
                await Task.WhenAll(Task.Delay(TimeSpan.FromSeconds(3.0), capture.Token), readOpposite);
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Takes a snapshot copy of the concurrent map while the producer may still be
                // writing. Only requested symbols whose book is at most 14 s old are kept.
                Dictionary<string, MarketBookSnapshot> dictionary = latest.ToArray().Where((KeyValuePair<string, MarketBookSnapshot> entry) =>
                {
                    if (symbols.Contains(entry.Key, StringComparer.Ordinal))
                    {
                        return now - entry.Value.ObservedAt <= TimeSpan.FromSeconds(14.0);
                    }

                    return false;
                }).ToDictionary((KeyValuePair<string, MarketBookSnapshot> entry) => entry.Key, (KeyValuePair<string, MarketBookSnapshot> entry) => entry.Value, StringComparer.Ordinal);
                // An empty filtered result is reported as null, the same as a failed capture.
                Dictionary<string, MarketBookSnapshot> item = ((dictionary.Count <= 0) ? null : dictionary);
                return (item, readOpposite.Result);
            }
            catch (OperationCanceledException) when (capture.IsCancellationRequested)
            {
                return (null, null);
            }
        }
        finally
        {
            // The producer is always cancelled and awaited, even after an early return, so the
            // stream never outlives this call. Only cancellation and the listed I/O, socket and
            // JSON errors are absorbed here; any other producer exception propagates.
            await capture.CancelAsync();
            try
            {
                await producer;
            }
            catch (OperationCanceledException) when (capture.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is WebSocketException || ex is JsonException)
            {
                Logger.Log($"CoinW 市场扫描盘口读取失败：{ex.Message}");
            }
        }
    }

    /// <summary>
    /// Streams CoinW books into latest; ready completes with the first book and progress counts
    /// the contracts received so far. The stream keeps its own 18-second idle deadline, so
    /// heartbeatMilliseconds is not used on this path.
    /// </summary>
    private static Task ReadCoinWScanBooksAsync(CancellationToken token, string[] symbols,
        ConcurrentDictionary<string, MarketBookSnapshot> latest, TaskCompletionSource ready, IProgress<int> progress,
        int heartbeatMilliseconds)
    {
        // Each incoming book overwrites its symbol's entry, so the reported count is the number of
        // distinct symbols seen. TrySetResult makes every callback after the first a no-op for
        // ready.
        return CoinwMarketStream.ReadBooksAsync(symbols, (symbol, book) =>
        {
            latest[symbol] = book;
            progress.Report(latest.Count);
            ready.TrySetResult();
        }, token);
    }

    /// <summary>
    /// A book at most 3 s old is returned at once. For venues without a direct reader, a stale or
    /// missing book is replaced by a single-symbol scan read, and then by the ranked overview row.
    /// For the three direct-reader venues, a stale book is still returned as it is.
    /// </summary>
    private async Task<MarketBookSnapshot> ReadSingleLegBookAsync(PerpetualInstrument instrument, CancellationToken token)
    {
        instrument.Deconstruct(out string venue, out string symbol);
        if (MetaTraderAccounts.IsMetaTrader(venue))
        {
            return await MetaTraderAccounts.ReadVenue(venue).ReadReferenceBookAsync(symbol, token);
        }

        MarketBookSnapshot marketBookSnapshot;
        switch (venue)
        {
            case "币安":
                marketBookSnapshot = await bianokxnenw.ibinance.ReadTradeBookAsync(symbol, token, false);
                break;
            case "OKX":
                marketBookSnapshot = await iokxorder.ReadTradeBookAsync(symbol, token);
                break;
            case "HTX":
                marketBookSnapshot = await HtxTradingVenue.ReadSnapshotBookAsync(PairVenueHttp, symbol, token);
                break;
            default:
                marketBookSnapshot = ReadSubscribedMarketQuote(instrument)?.Snapshot;
                break;
        }

        // For example, a book observed 5 s ago passes this check only on the fallback path for
        // direct-reader venues, where it is returned unchanged.
        if (marketBookSnapshot != null && DateTimeOffset.UtcNow - marketBookSnapshot.ObservedAt <= TimeSpan.FromSeconds(3.0))
        {
            return marketBookSnapshot;
        }

        if (!(venue == "币安" || venue == "OKX" || venue == "HTX"))
        {
            IReadOnlyDictionary<string, MarketBookSnapshot> books = await ReadScanBooksAsync(venue, "", token, new string[1] { symbol });
            marketBookSnapshot = books?.GetValueOrDefault(symbol);
            if (marketBookSnapshot == null)
            {
                PublicFuturesRow[] rows = await ReadRankedOverviewAsync(venue, token);
                marketBookSnapshot = rows.FirstOrDefault((PublicFuturesRow x) => x.Instrument == instrument)?.Book;
            }
        }

        // Throws when every source came back empty.
        return marketBookSnapshot ?? throw new InvalidOperationException($"未取得 {instrument} 的双边盘口。");
    }

    private async Task PopulateOrderPreviewRowAsync(PriceRowData row, string input)
    {
        // The semaphore limits how many previews query rules at once. The finally block releases
        // it on every path, including early returns and errors.
        await _minimumRequests.WaitAsync();
        try
        {
            try
            {
                Task<BinanceMarketRule> binanceTask = bianokxnenw.ibinance.GetMarketRuleAsync(row.币种A);
                Task<OkxMarketRule> okxTask = iokxorder.GetMarketRuleAsync(row.币种B);
                await Task.WhenAll(binanceTask, okxTask);
                // The mark price is fetched only when a minimum notional is set, because it is
                // used only for that check.
                decimal? markPrice = binanceTask.Result?.MinimumNotional > 0m
                    ? await bianokxnenw.ibinance.GetMarkPriceAsync(row.币种A)
                    : null;
                // The minimum is shown before the quantity is validated, so it appears even when
                // the input is invalid.
                row.最小下单量 = OrderMinimumDisplay.FromRules(binanceTask.Result, okxTask.Result, markPrice);
                if (!decimal.TryParse(input, out decimal quantity) || quantity <= 0m)
                {
                    row.开仓手续费说明 = "请填写有效的币数。";
                    return;
                }

                BinanceMarketRule binanceRule = binanceTask.Result;
                OkxMarketRule okxRule = okxTask.Result;
                if (binanceRule == null || okxRule == null)
                {
                    row.开仓手续费说明 = "暂未取得两边的下单规则。";
                    return;
                }

                (decimal, decimal)? matched = PairedOrderQuantity.Match(quantity, binanceRule, okxRule);
                // Fails when no paired quantity fits both rule sets, or when the first leg's
                // notional falls below the minimum. For example, 0.0001 × 30000 = 3 is rejected
                // against a minimum of 5.
                if (matched is not { } pair || (markPrice > 0m && pair.Item1 * markPrice.Value < binanceRule.MinimumNotional))
                {
                    row.开仓手续费说明 = "当前币数无法满足配对下单规则，请核对上方最小量。";
                    return;
                }

                await LoadOrderFeePreviewAsync(row, input, quantity, pair, binanceRule, okxRule, markPrice);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user as a retry message, and the detail goes to the
                // log.
                row.开仓手续费说明 = "暂时无法计算手续费，请稍后重试。";
                Logger.Log($"{row.币种A} / {row.币种B} 下单预览查询失败: {ex.Message}");
            }
        }
        finally
        {
            _minimumRequests.Release();
        }
    }
}

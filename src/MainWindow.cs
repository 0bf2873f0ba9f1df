/*
 * Scans two exchanges chosen in the combo boxes for perpetual quotes, then pairs them into
 * cross-exchange candidates and optionally compares both legs' order books. Both scan buttons
 * route into ScanSelectedMarketsAsync, which reads each venue concurrently through a
 * MarketScanRun. It stores the flattened quotes in _marketScanQuotes and then calls
 * RefreshMarketScanBooksAsync. _marketScan and _scanBookRefresh hold the running operation's token
 * source, so at most one scan or book refresh runs at a time. While either is set, SetScanControls
 * disables the other controls. A second click on the running operation's button cancels it instead
 * of starting another.
 */
using System.Windows;
using System.Windows.Controls;

namespace bianokxnew;

public partial class MainWindow
{
    private async void ScanMarket_Click(object sender, RoutedEventArgs e)
    {
        await ScanSelectedMarketsAsync(false);
    }

    private async void ScanRollingMarkets_Click(object sender, RoutedEventArgs e)
    {
        await ScanSelectedMarketsAsync(true);
    }

    private async Task ScanSelectedMarketsAsync(bool rolling)
    {
        var button = rolling ? btnScanRanked : btnScanMarket;
        // A second click while this scan is still live only requests cancellation. The running
        // call's finally block restores both buttons once its awaits unwind.
        if (_marketScan is { IsCancellationRequested: false } active)
        {
            button.Content = "正在取消…";
            button.IsEnabled = false;
            active.Cancel();
            return;
        }
        // Returns when a scan whose cancellation is already requested is still unwinding, or when
        // a book refresh is running. Either way the shared result fields stay owned by that
        // operation.
        if (_marketScan != null || _scanBookRefresh != null) return;
        var selected = ReadScanVenues();
        if (selected == null) return;
        var venues = new[] { selected.Value.A, selected.Value.B };
        // The today scan needs a day candle on both venues, so it is refused unless both pass
        // SupportsTodayScan.
        if (!rolling && !venues.All(SupportsTodayScan)) return;

        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
        // No deadline is set when CoinW or CoinUp.io is a leg. Otherwise a rolling scan without
        // Bitrue gets 20 seconds, and a today scan or a rolling scan with Bitrue gets two minutes.
        // Linking to _marketVenueStop means that token's cancellation also stops the scan.
        if (!venues.Any(venue => venue is "CoinW" or "CoinUp.io"))
            cancellation.CancelAfter(rolling && !venues.Contains("Bitrue") ? TimeSpan.FromSeconds(20) : TimeSpan.FromMinutes(2));
        _marketScan = cancellation;
        SetScanControls();
        // SetScanControls disables this button because a scan is now running, so it is re-enabled
        // here to serve as the cancel button.
        button.IsEnabled = true;
        button.Content = "取消扫描";
        ClearMarketScanResults();

        var now = DateTimeOffset.UtcNow;
        var start = MarketScanner.StartOfDay(now);
        var scope = rolling ? "滚动 24 小时" : $"{start:yyyy-MM-dd}（北京时间）";
        // Holds one status slot per venue, indexed like venues. Each concurrent read rewrites only
        // its own slot, and the label is rebuilt from the whole array after every change.
        var status = venues.Select(venue => venue + " 正在读取行情").ToArray();
        lblMarketScanStatus.Text = $"{scope} · " + string.Join(" · ", status);
        var scan = new MarketScanRun { window = this, rolling = rolling, cancellation = cancellation, start = start, now = now };
        try
        {
            // A failed or cancelled venue yields an empty array instead of throwing, so WhenAll
            // still completes and the other venue's quotes are kept.
            var results = await Task.WhenAll(venues.Select(async (venue, index) =>
            {
                try
                {
                    var quotes = await scan.ReadVenueQuotesAsync(venue, index);
                    status[index] = $"{venue} {quotes.Count} 个";
                    return quotes;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    status[index] = venue + " 已停止";
                    return Array.Empty<MarketScanQuote>();
                }
                catch (Exception ex)
                {
                    Logger.Log($"{venue} 市场扫描失败：{ex.Message}");
                    status[index] = venue + " 读取失败";
                    return Array.Empty<MarketScanQuote>();
                }
                finally
                {
                    lblMarketScanStatus.Text = $"{scope} · " + string.Join(" · ", status);
                }
            }));
            // Flattens the per-venue results into (venue, quote) pairs. The index passed to
            // SelectMany matches the order of venues, so each quote is tagged with the exchange
            // that produced it.
            _marketScanQuotes = results
                .SelectMany((quotes, index) => quotes.Select(quote => (venues[index], quote)))
                .ToArray();
            lblMarketScanStatus.Text = $"{scope} · " + string.Join(" · ", status);
            if (cancellation.IsCancellationRequested) lblMarketScanStatus.Text += " · 显示已取得的结果";
            // After a cancel or timeout, books are not read. Candidates are still rebuilt from
            // whatever quotes arrived, with no order-book comparison.
            await RefreshMarketScanBooksAsync(selected.Value.A, selected.Value.B, cancellation.Token,
                readBooks: !cancellation.IsCancellationRequested);
        }
        finally
        {
            // Runs before the using declaration disposes the token source, so no code reading
            // _marketScan sees a disposed source.
            _marketScan = null;
            btnScanMarket.Content = TodayScanLabel;
            btnScanRanked.Content = RollingScanLabel;
            SetScanControls();
        }
    }

    /// <summary>
    /// Today's quotes of every listed contract, read through the venue's day candle; only 币安, OKX
    /// and Bitget have one (SupportsTodayScan).
    /// </summary>
    private Task<IReadOnlyList<MarketScanQuote>> ReadMarketScanQuotesAsync(
        string venue, DateTimeOffset start, DateTimeOffset now, CancellationToken token)
    {
        var scan = new MarketScanRun { window = this, start = start, now = now };
        // The day-candle reader is chosen by venue name, and any venue other than 币安 or OKX falls
        // through to Bitget. The progress callback is a no-op.
        return MarketScanner.ScanExchangeAsync(ct => ReadMarketVenueContractsAsync(venue, ct),
            venue switch { "币安" => scan.ReadBinanceDayAsync, "OKX" => scan.ReadOkxDayAsync, _ => scan.ReadBitgetDayAsync }, (_, _, _) => { }, token);
    }

    private async Task<IReadOnlyList<MarketScanQuote>> ReadRankedMarketScanQuotesAsync(
        string venue, DateTimeOffset now, CancellationToken token)
    {
        // The now argument is not used on this path; the rolling read relies only on the ranked
        // overview rows.
        return await BuildRollingScanQuotesAsync(await ReadRankedOverviewAsync(venue, token), token);
    }

    /// <summary>
    /// Keeps Lighter rows only when they carry a market id, keeps the listed DEX-style venues only
    /// when CanPair is true, and keeps all other venues. It then drops rows whose instrument yields
    /// no base asset.
    /// </summary>
    private static async Task<MarketScanQuote[]> BuildRollingScanQuotesAsync(
        PublicFuturesRow[] rows, CancellationToken token)
    {
        (PublicFuturesRow Row, string Asset)[] contracts = rows
            .Where(row => row.Exchange switch
            {
                "Lighter" => row.LighterMarketId != null,
                "Orderly" or "Paradex" or "dYdX" or "Pacifica" or "Extended" or "edgeX" => row.CanPair,
                _ => true,
            })
            .Select(row => (Row: row, Asset: PublicFuturesMarkets.BaseAsset(row.Instrument)))
            .Where(item => item.Asset != null)
            .ToArray();
        // Funding is read once per distinct funding venue. A failed read becomes a null rate so
        // the quotes are still built, while a cancellation is rethrown to the caller.
        var rates = await Task.WhenAll(contracts.Select(item => FundingVenue(item.Row.Exchange)).Distinct()
            .Select(async exchange =>
            {
                try
                {
                    return (Exchange: exchange,
                        Rate: await PublicFuturesMarkets.ReadScanFundingAsync(exchange, token));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.LogInterval($"{exchange} 市场扫描资金费读取失败：{ex.Message}");
                    return (Exchange: exchange, Rate: (decimal?)null);
                }
            }));
        // The key is the FundingVenue value, which equals the exchange name, so each quote looks
        // up its venue's single rate. Distinct above keeps ToDictionary from seeing duplicate
        // keys.
        var rateByAsset = rates.ToDictionary(item => item.Exchange, item => item.Rate);
        return contracts
            .Select(item => MarketScanQuote.Rolling(item.Asset, item.Row, rateByAsset))
            .ToArray();
    }

    /// <summary>
    /// Each venue's turnover rate is read once, so one read serves all of that venue's contracts.
    /// </summary>
    private static string FundingVenue(string exchange) => exchange;

    private async void RefreshScanBooks_Click(object sender, RoutedEventArgs e)
    {
        // Clicking while a refresh runs cancels it. The button is disabled until the running
        // call's finally restores the label.
        if (_scanBookRefresh is { } active)
        {
            btnRefreshScanBook.Content = "正在取消…";
            btnRefreshScanBook.IsEnabled = false;
            active.Cancel();
            return;
        }
        // Ignored during a market scan, because that scan refreshes books itself when it finishes.
        if (_marketScan != null) return;
        var selected = ReadScanVenues();
        if (selected == null) return;
        using var refresh = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
        _scanBookRefresh = refresh;
        btnRefreshScanBook.Content = "取消盘口刷新";
        SetScanControls();
        try
        {
            await RefreshMarketScanBooksAsync(selected.Value.A, selected.Value.B, refresh.Token, readBooks: true);
        }
        finally
        {
            _scanBookRefresh = null;
            btnRefreshScanBook.Content = "刷新盘口";
            SetScanControls();
        }
    }

    private bool CanCompareScanBooks(string a, string b)
    {
        // Both venues must support book reads and each must have at least one scanned quote,
        // otherwise there is nothing to pair.
        return SupportsScanBooks(a) && SupportsScanBooks(b)
            && _marketScanQuotes.Any(item => item.Item1 == a)
            && _marketScanQuotes.Any(item => item.Item1 == b);
    }

    private async Task RefreshMarketScanBooksAsync(
        string a, string b, CancellationToken cancellation = default, bool readBooks = true)
    {
        // With readBooks false or no comparable pair, books stays empty and candidates are rebuilt
        // from quotes alone.
        bool canCompare = CanCompareScanBooks(a, b);
        Dictionary<string, IReadOnlyDictionary<string, MarketBookSnapshot>> books = new();
        Dictionary<string, PerpetualQuoteConversion?> conversions = new();
        if (readBooks && canCompare)
        {
            // CoinUp.io pairs are handled entirely by their own routine, which sets the candidates
            // and status text itself instead of the rebuild below.
            if (a == "CoinUp.io" || b == "CoinUp.io")
            {
                await RefreshCoinupScanBooksAsync(a, b, cancellation);
                return;
            }
            lblScanBookStatus.Text = "正在读取两腿盘口…";
            IReadOnlyDictionary<string, MarketBookSnapshot>[] pair;
            // A CoinW pair is read through one shared call that returns both books. They are put
            // back into A/B order so pair[0] always belongs to a.
            if (a == "CoinW" || b == "CoinW")
            {
                var opposite = a == "CoinW" ? b : a;
                var (coinw, other) = await ScanTradeBooksAsync(opposite, cancellation);
                pair = a == "CoinW" ? new[] { coinw, other } : new[] { other, coinw };
            }
            else
            {
                // Both legs share an 8-second deadline that is also linked to the caller's token.
                // Each leg receives the other venue's name so it can limit itself to shared
                // assets.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                pair = await Task.WhenAll(
                    ReadScanBooksAsync(a, b, timeout.Token), ReadScanBooksAsync(b, a, timeout.Token));
            }
            books.Add(a, pair[0]);
            books.Add(b, pair[1]);
            // A cancelled button refresh keeps the previous candidates and stops here. A scan
            // whose cancellation fired continues, so the quotes it gathered are still shown.
            if (cancellation.IsCancellationRequested && _scanBookRefresh != null)
            {
                lblScanBookStatus.Text = "盘口刷新已取消 · 保留上一次扫描结果";
                return;
            }
            // Rates are read only when both legs returned a non-empty book. Each asset that needs
            // conversion for this venue pair is read once, concurrently.
            if (pair.All(book => book is { Count: > 0 }))
            {
                var assetsA = MarketCandidate.Assets(a, pair[0]);
                var assetsB = MarketCandidate.Assets(b, pair[1]);
                foreach (var item in await Task.WhenAll((assetsA.Concat(assetsB)).Where(asset =>
                             PerpetualQuoteConversion.NeedsConversion(asset, a, b)).Distinct()
                         .Select(asset => ReadScanRateAsync(asset, cancellation))))
                    conversions[item.Asset] = item.Conversion;
            }
        }
        var now = DateTimeOffset.UtcNow;
        // Candidates are rebuilt on every path that reaches here, including when there are no
        // books. Their HasQuotes flag gives the comparable count shown below.
        _marketCandidates = MarketScanner.Candidates(_marketScanQuotes, books, now, a, b, conversions);
        UpdateMarketScanRanking();
        var compared = _marketCandidates.Count(candidate => candidate.HasQuotes);
        lblScanBookStatus.Text = $"共 {_marketCandidates.Length} 组跨所候选 · 有可比较盘口 {compared} 组";
        if (books.Count > 0)
        {
            lblScanBookStatus.Text += $" · 盘口快照 {now.ToOffset(MarketScanner.BeijingOffset):HH:mm:ss}（北京）";
            // A leg counts as failed when its book is null or empty, and a conversion counts as
            // missing when it is null or not Usable.
            if (books.Values.Any(book => book is not { Count: > 0 })) lblScanBookStatus.Text += " · 部分盘口查询失败";
            if (conversions.Values.Any(conversion => conversion?.Usable != true))
                lblScanBookStatus.Text += " · 部分汇率缺失或过期";
        }
        else if (_marketCandidates.Length > 0 && !canCompare)
        {
            lblScanBookStatus.Text += (a == "KCEX" || b == "KCEX") ? " · KCEX 仅有参考成交价，暂无可比较盘口" : " · 此组合暂不支持双腿盘口对比";
        }
    }

    private static async Task<(string Asset, PerpetualQuoteConversion? Conversion)>
        ReadScanRateAsync(string asset, CancellationToken token)
    {
        // Never throws. Cancellation or any error returns a null conversion, which the caller
        // reports as a missing rate instead of aborting the refresh.
        try
        {
            return (asset, await PerpetualQuoteConversion.ReadAsync(asset, token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return (asset, null);
        }
        catch (Exception ex)
        {
            Logger.LogInterval($"市场扫描 {asset} 换算盘口读取失败：{ex.Message}");
            return (asset, null);
        }
    }

    private string[] SharedScanSymbols(string exchange, string opposite)
    {
        // Collects the opposite venue's non-empty base assets case-insensitively. It returns this
        // venue's distinct symbols whose base asset appears there, so only assets listed on both
        // legs are requested.
        var assets = _marketScanQuotes.Where(item => item.Item1 == opposite)
            .Select(item => item.Item2.BaseAsset).Where(asset => asset.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _marketScanQuotes.Where(item => item.Item1 == exchange && assets.Contains(item.Item2.BaseAsset))
            .Select(item => item.Item2.Symbol).Distinct(StringComparer.Ordinal).ToArray();
    }

    private async Task<IReadOnlyDictionary<string, MarketBookSnapshot>?> ReadScanBooksAsync(
        string exchange, string opposite, CancellationToken token, string[]? requested = null)
    {
        try
        {
            Func<string[], Action<string, MarketBookSnapshot>, CancellationToken, Task>? stream = exchange switch
            {
                "MT4" or "MT5" => (symbols, publish, ct) => MetaTraderAccounts.StreamAsync(exchange, symbols, publish, ct),
                "Bitunix" => LinearMarketBookStream.ReadBitunixAsync,
                "BitMart" => LinearMarketBookStream.ReadBitmartAsync,
                "WhiteBIT" => LinearMarketBookStream.ReadWhitebitAsync,
                "Backpack" => LinearMarketBookStream.ReadBackpackAsync,
                "Orderly" => LinearMarketBookStream.ReadOrderlyAsync,
                "Hyperliquid" => LinearMarketBookStream.ReadHyperliquidAsync,
                "dYdX" => LinearMarketBookStream.ReadDydxAsync,
                "Extended" => LinearMarketBookStream.ReadExtendedAsync,
                "Lighter" => LinearMarketBookStream.ReadLighterAsync,
                "edgeX" => EdgeXMarketData.ReadBookStreamAsync,
                "GRVT" => PublicFuturesMarkets.StreamGrvtBooksAsync,
                "OrangeX" => LinearMarketBookStream.ReadOrangexAsync,
                _ => null,
            };
            // Streaming venues and the five venues with dedicated scan readers are read by symbol
            // list, which is the requested list or else the shared symbols. Every other venue
            // falls back to its full venue book read.
            if (stream != null || exchange is "Pacifica" or "Paradex" or "Bitfinex" or "Bitrue" or "Tapbit")
            {
                var symbols = requested ?? SharedScanSymbols(exchange, opposite);
                switch (exchange)
                {
                    case "Pacifica":
                        return await LinearMarketBookStream.ReadPacificaScanBooksAsync(symbols, token);
                    case "Paradex":
                        return await LinearMarketBookStream.ReadParadexScanBooksAsync(symbols, token);
                    case "Bitfinex":
                        return await LinearMarketBookStream.ReadBitfinexScanBooksAsync(symbols, token);
                    case "Bitrue":
                        return await LinearMarketBookStream.ReadBitrueScanBooksAsync(symbols, token);
                    case "Tapbit":
                        var tapbit = await LinearMarketBookStream.ReadTapbitScanBooksAsync(symbols, token);
                        // An empty Tapbit result is turned into null, so the caller treats it as a
                        // failed leg.
                        return tapbit is { Count: > 0 } ? tapbit : null;
                    default:
                        return await LinearMarketBookStream.ReadSnapshotAsync(symbols, stream!, token);
                }
            }
            return await ReadMarketVenueBooksAsync(exchange, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation and errors both return null, so one failed leg never throws past the
            // paired WhenAll.
            return null;
        }
        catch (Exception ex)
        {
            Logger.Log(exchange + " 市场扫描盘口读取失败：" + ex.Message);
            return null;
        }
    }

    private void MarketScanVenuesChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the event fires before the status label exists, and while a scan or refresh
        // is running, so results owned by that operation are not cleared.
        if (lblMarketScanStatus == null || _marketScan != null || _scanBookRefresh != null) return;
        ClearMarketScanResults();
        SetScanControls();
        lblMarketScanStatus.Text = ReadScanVenues() is { } selected
            ? (SupportsTodayScan(selected.A) && SupportsTodayScan(selected.B)
                ? $"A 腿 {selected.A} · B 腿 {selected.B}。可扫描滚动 24 小时或北京时间今日行情。"
                : $"A 腿 {selected.A} · B 腿 {selected.B}。可扫描滚动 24 小时行情。")
            : "请选择两个不同的交易所。";
    }

    private void SetScanControls()
    {
        // Idle means neither a scan nor a book refresh holds a token source.
        bool idle = _marketScan == null && _scanBookRefresh == null;
        var selected = ReadScanVenues();
        cmbMarketScanVenueA.IsEnabled = cmbMarketScanVenueB.IsEnabled = idle;
        btnScanRanked.IsEnabled = idle && selected != null;
        btnScanMarket.IsEnabled = idle && selected != null && SupportsTodayScan(selected.Value.A)
            && SupportsTodayScan(selected.Value.B);
        // Stays enabled during an uncancelled refresh so the button can cancel it. Otherwise it
        // needs an idle window and a pair that CanCompareScanBooks accepts.
        btnRefreshScanBook.IsEnabled = _scanBookRefresh is { IsCancellationRequested: false } ||
            idle && selected != null && CanCompareScanBooks(selected.Value.A, selected.Value.B);
    }

    private void ClearMarketScanResults()
    {
        // Clearing the quotes also makes CanCompareScanBooks false until the next scan fills them
        // again.
        _marketScanQuotes = [];
        _marketCandidates = [];
        lblScanBookStatus.Text = lblMarketAddStatus.Text = "";
        UpdateMarketScanRanking();
    }

    private void MarketScanSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateMarketScanRanking();

    private sealed partial class MarketScanRun
    {
        private sealed class VenueScanScope;

        private sealed class ContractScanScope;

        internal partial struct ScanVenueStateMachine
        {
            /// <summary>
            /// One venue's scan: the rolling or today read, as ScanSelectedMarketsAsync runs it.
            /// </summary>
            public void MoveNext()
            {
                try
                {
                    // Any state other than 0 is the first entry, which starts the rolling or today
                    // read. State 0 means the method is resuming after the awaited read completed,
                    // so it skips straight to collecting the result.
                    if (machineState != 0)
                    {
                        quotesAwaiter = (scan.rolling
                            ? scan.window.ReadRankedMarketScanQuotesAsync(venue, scan.now, scan.cancellation.Token)
                            : scan.window.ReadMarketScanQuotesAsync(venue, scan.start, scan.now, scan.cancellation.Token))
                            .GetAwaiter();
                        if (!quotesAwaiter.IsCompleted)
                        {
                            // State 0 is recorded before registering the continuation, so the next
                            // MoveNext resumes at GetResult instead of starting a second read.
                            machineState = 0;
                            builder.AwaitUnsafeOnCompleted(ref quotesAwaiter, ref this);
                            return;
                        }
                    }
                    // -2 marks the machine finished, both on success and when the read's exception
                    // is passed to the builder.
                    machineState = -2;
                    builder.SetResult(quotesAwaiter.GetResult());
                }
                catch (Exception ex)
                {
                    machineState = -2;
                    builder.SetException(ex);
                }
            }

            public void SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
                => builder.SetStateMachine(stateMachine);
        }
    }
}

/*
 * Runs the single-leg delay mode, in which leg A only supplies a reference price and leg B is the
 * only leg that trades, and also runs the trade-history filter panel. RefreshSingleLegQuoteWatch
 * is the entry point: it refreshes the editor pair, renders the quote card, then starts one
 * background poll unless one is already running. The poll fetches books and quote-asset rates that
 * are not fresh, renders again, and feeds open and exit signals to every single-leg auto session.
 * Books come from either live subscriptions or _singleLegPolledBooks, whichever is newer, and
 * rates from _singleLegRates. History methods rebuild the request from the venue and symbol
 * controls and discard results and in-flight reads when the request changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace bianokxnew;

public partial class MainWindow
{
    /// <summary>
    /// Every text and visibility here depends only on TradeOnlySecondLeg, so calling it again in
    /// the same mode changes nothing; automation names are set alongside Content so assistive tools
    /// read the same labels.
    /// </summary>
    private void UpdatePerpetualWorkspaceLabels()
    {
        var first = TradeOnlySecondLeg ? "B 腿做空" : "第一腿多 / 第二腿空";
        var second = TradeOnlySecondLeg ? "B 腿做多" : "第一腿空 / 第二腿多";
        pairDirectionSecondShort.Content = first;
        pairDirectionSecondLong.Content = second;
        AutomationProperties.SetName(pairDirectionSecondShort, first);
        AutomationProperties.SetName(pairDirectionSecondLong, second);
        lblPerpetualEditorTitle.Text = TradeOnlySecondLeg ? "单腿延迟" : "配对交易";
        lblPerpetualEditorHint.Text = TradeOnlySecondLeg
            ? "A 腿作为快源，价差触发 B 腿做多或做空，按 B 腿止盈止损平仓。"
            : "选择两家交易所，校验合约、盘口和账户。";
        lblPerpetualFirstLeg.Text = TradeOnlySecondLeg ? "A 腿（参考）" : "第一腿";
        lblPerpetualSecondLeg.Text = TradeOnlySecondLeg ? "B 腿（交易）" : "第二腿";
        singleLegQuoteCard.Visibility = TradeOnlySecondLeg ? Visibility.Visible : Visibility.Collapsed;
        singleLegLiveColumn.Visibility = singleLegQuoteCard.Visibility;
        // Chained assignment gives the close-spread box and spread-exit checkbox the same
        // visibility, and the label then copies it, so the spread-based close controls appear only
        // in pair mode.
        var closeVisibility = txtPerpetualCloseSpread.Visibility = chkPerpetualSpreadExit.Visibility =
            TradeOnlySecondLeg ? Visibility.Collapsed : Visibility.Visible;
        lblPerpetualCloseSpread.Visibility = closeVisibility;
        cmbPerpetualDirection.ToolTip = TradeOnlySecondLeg ? "用于手动操作。自动交易同时判断 B 腿做多、做空。" : null;
        btnOpenPerpetualPair.Content = TradeOnlySecondLeg ? "手动开 B 腿" : "手动开仓";
        btnAutoPerpetualPair.Content = TradeOnlySecondLeg ? "启动本组双向交易" : "启动此组自动交易";
        btnClosePerpetualPair.Content = TradeOnlySecondLeg ? "平掉 B 腿" : "按价差平仓";
        btnStopAllPerpetualPairs.Content = TradeOnlySecondLeg ? "停止全部单腿策略" : "停止全部双腿组合";
    }

    /// <summary>
    /// Pair mode reads both legs as tradable legs; single-leg mode turns the first into a reference
    /// venue and reads only the second as tradable, throwing ArgumentException when the two
    /// instruments do not form a valid venue pair.
    /// </summary>
    private (PerpetualTradeLeg First, PerpetualTradeLeg Second) ReadConfiguredPerpetualLegs()
    {
        var first = ReadPairInstrument(cmbPairVenueA, txtPairSymbolA.Text);
        var second = ReadPairInstrument(cmbPairVenueB, txtPairSymbolB.Text);
        if (!TradeOnlySecondLeg)
        {
            return (ReadPerpetualLeg(first), ReadPerpetualLeg(second));
        }
        if (!IsMarketVenuePair(first, second))
        {
            throw new ArgumentException("单腿模式需要选择不同平台上的同一标的。");
        }
        var referenceAsset = PublicFuturesMarkets.BaseAsset(first);
        // The reader delegate captures the first instrument, so each later reference read goes
        // through the cache check in ReadFreshSingleLegReferenceAsync before any network call.
        var reference = new PerpetualReferenceVenue(
            first,
            referenceAsset,
            RankedMarketVenues.QuoteAsset(first),
            token => ReadFreshSingleLegReferenceAsync(first, token));
        return (new PerpetualTradeLeg(reference, first.Symbol), ReadPerpetualLeg(second));
    }

    /// <summary>
    /// Returns the newer of the polled and subscribed books when it passes the freshness test with
    /// a 2-second limit; only otherwise does it await a direct read.
    /// </summary>
    private async Task<MarketBookSnapshot> ReadFreshSingleLegReferenceAsync(
        PerpetualInstrument instrument,
        CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        var cached = ReadSingleLegCachedBook(instrument);
        if (cached is not null &&
            IsSingleLegBookFresh(cached, now, TimeSpan.FromSeconds(2)))
        {
            return cached;
        }

        return await ReadSingleLegBookAsync(instrument, token);
    }

    /// <summary>
    /// Yields the editor pair first, then both instruments of each single-leg session; the same
    /// instrument can appear more than once, so callers apply Distinct.
    /// </summary>
    private IEnumerable<PerpetualInstrument> SingleLegQuoteInstruments()
    {
        if (_singleLegEditorPair is { } editor)
        {
            yield return editor.A;
            yield return editor.B;
        }
        foreach (var session in _multiPairSessions.Where(session => session.Plan.SecondOnly))
        {
            yield return session.Plan.First.Instrument;
            yield return session.Plan.Second.Instrument;
        }
    }

    /// <summary>
    /// The pair is non-null only while the single-leg tab is selected and both boxes name a valid
    /// venue pair; the nullable tuple comparison then resets the charts and resubscribes only when
    /// either instrument actually changes.
    /// </summary>
    private void RefreshSingleLegEditorPair()
    {
        (PerpetualInstrument A, PerpetualInstrument B)? pair = null;
        if (tabSingleLegDelay.IsSelected)
        {
            var first = ReadMarketVenueInstrument(cmbPairVenueA, txtPairSymbolA);
            var second = ReadMarketVenueInstrument(cmbPairVenueB, txtPairSymbolB);
            if (IsMarketVenuePair(first, second))
            {
                pair = (first, second);
            }
        }
        if (pair == _singleLegEditorPair)
        {
            return;
        }
        _singleLegEditorPair = pair;
        singleLegPriceChart.Reset();
        singleLegGapChart.Reset();
        RefreshMarketVenueSubscriptions();
    }

    /// <summary>
    /// The polled book wins only when there is no subscribed book or it is strictly newer; on equal
    /// timestamps the subscribed book is kept. Example: subscribed at 0.0 s and polled at 0.5 s
    /// returns the polled one.
    /// </summary>
    private MarketBookSnapshot? ReadSingleLegCachedBook(PerpetualInstrument instrument)
    {
        var subscribed = ReadMarketLiveBook(instrument);
        if (_singleLegPolledBooks.TryGetValue(instrument, out var polled) &&
            (subscribed is null || polled.ObservedAt > subscribed.ObservedAt))
        {
            return polled;
        }
        return subscribed;
    }

    /// <summary>
    /// USDT needs no conversion; any other asset needs a cached rate that is still fresh at now,
    /// and a null result makes callers skip pricing instead of assuming parity.
    /// </summary>
    private PerpetualQuoteConversion? ReadSingleLegRate(string asset, DateTimeOffset now)
    {
        if (asset == "USDT")
        {
            return PerpetualQuoteConversion.Usdt;
        }
        return _singleLegRates.TryGetValue(asset, out var quote) &&
            quote.IsFresh(now)
                ? quote
                : null;
    }

    /// <summary>
    /// Fresh means bid above zero, ask not below bid (equal is allowed), age within the limit, and
    /// a timestamp no further ahead of now than MaximumFutureBookSkew. Example: with a 2 s limit, a
    /// book observed 2.5 s ago is stale.
    /// </summary>
    private static bool IsSingleLegBookFresh(
        MarketBookSnapshot book, DateTimeOffset now, TimeSpan age) =>
        book.Book.Bid > 0m &&
        book.Book.Ask >= book.Book.Bid &&
        now - book.ObservedAt <= age &&
        book.ObservedAt - now <= PerpetualPairInspection.MaximumFutureBookSkew;

    private void RefreshSingleLegQuoteWatch(DateTimeOffset now)
    {
        // Once market venue updates have been stopped, neither rendering nor polling runs.
        if (_marketVenueStop.IsCancellationRequested)
        {
            return;
        }
        RefreshSingleLegEditorPair();
        RenderSingleLegPrices(now);
        // The flag keeps at most one poll in flight; because an async method runs synchronously
        // until its first await, the poll has set the flag before this call returns.
        if (!_readingSingleLegQuotes)
        {
            _ = PollSingleLegQuotesAsync(now);
        }
    }

    private async Task PollSingleLegQuotesAsync(DateTimeOffset now)
    {
        // One snapshot of watched instruments is used both for pruning and for the reads below.
        var instruments = SingleLegQuoteInstruments()
            .Distinct()
            .ToArray();
        // Polled books for instruments no longer watched are dropped, so they cannot outrank a
        // subscribed book if the instrument is watched again later.
        foreach (var instrument in _singleLegPolledBooks.Keys
            .Where(instrument => !instruments.Contains(instrument)))
        {
            _singleLegPolledBooks.TryRemove(instrument, out _);
        }
        // Returning here, before the flag is set, needs no finally block to clear it.
        if (instruments.Length == 0)
        {
            return;
        }
        _readingSingleLegQuotes = true;
        // The linked source cancels every read in this pass on shutdown or after 5 seconds,
        // whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            _marketVenueStop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            // Only instruments whose best cached book fails the 2-second test at the poll's start
            // time are fetched; each failure is swallowed so one slow or failing venue does not
            // block the others.
            var reads = instruments
                .Where(instrument =>
                {
                    var cached = ReadSingleLegCachedBook(instrument);
                    return cached is null ||
                        !IsSingleLegBookFresh(cached, now, TimeSpan.FromSeconds(2));
                })
                .Select(async instrument =>
                {
                    try
                    {
                        var book = await ReadSingleLegBookAsync(
                            instrument, timeout.Token).WaitAsync(timeout.Token);
                        // On a race the update keeps whichever book was observed later, so an
                        // older response never replaces a newer one.
                        _singleLegPolledBooks.AddOrUpdate(
                            instrument, book, (_, old) =>
                            book.ObservedAt >= old.ObservedAt ? book : old);
                    }
                    catch (Exception problem) when (problem is not OutOfMemoryException)
                    {
                    }
                });
            // Needed rates are the quote assets of watched instruments plus each single-leg
            // session's B-leg PnL asset; testing freshness two seconds ahead re-reads a rate
            // early, e.g. one fresh only until now+1 s is fetched again.
            var rates = instruments
                .Select(RankedMarketVenues.QuoteAsset)
                .Concat(_multiPairSessions
                    .Where(session => session.Plan.SecondOnly)
                    .Select(session => session.SecondPnlAsset))
                .Distinct()
                .Where(asset =>
                    asset != "USDT" &&
                    ReadSingleLegRate(
                        asset, now.AddSeconds(2)) is null)
                .Select(async asset =>
                {
                    try
                    {
                        _singleLegRates[asset] = await PerpetualQuoteConversion
                            .ReadAsync(asset, timeout.Token);
                    }
                    catch (Exception problem) when (problem is not OutOfMemoryException)
                    {
                        // Missing conversion remains explicit in the display
                        // and skips a B leg instead of assuming parity.
                    }
                });
            // Both sequences are lazy; enumerating them here starts every read and rate request
            // together.
            await Task.WhenAll(reads.Concat(rates));
            // Rendering is skipped only on shutdown; a plain 5-second timeout still renders and
            // signals with whatever did arrive.
            if (timeout.IsCancellationRequested && _marketVenueStop.IsCancellationRequested)
            {
                return;
            }
            // A new timestamp is used because the reads took time since the poll started.
            RenderSingleLegPrices(DateTimeOffset.UtcNow);
            foreach (var session in _multiPairSessions.Where(session => session.Plan.SecondOnly))
            {
                ObserveSingleLegSignals(session);
            }
        }
        finally
        {
            _readingSingleLegQuotes = false;
        }
    }

    private void RenderSingleLegPrices(DateTimeOffset now)
    {
        if (!tabSingleLegDelay.IsSelected)
        {
            return;
        }
        var leftBook = _singleLegEditorPair is { } pair
            ? ReadSingleLegCachedBook(pair.A) : null;
        var rightBook = _singleLegEditorPair is { } pair2
            ? ReadSingleLegCachedBook(pair2.B) : null;
        // The displayed freshness limit comes from the auto quote-age setting, falling back to 3
        // seconds when it is unset.
        var age = ReadAutoQuoteAge() ?? TimeSpan.FromSeconds(3);
        lblSingleLegBookA.Text = FormatMarketQuote(
            leftBook, _singleLegEditorPair?.A, "A 腿（快源）", now, age);
        lblSingleLegBookB.Text = FormatMarketQuote(
            rightBook, _singleLegEditorPair?.B, "B 腿（交易）", now, age);
        // Spreads need a converted pair book; the A and B books sit in the Binance and Okx slots,
        // and the short spread is shown negated next to the long one.
        if (_singleLegEditorPair is { } editor &&
            ReadSingleLegSignalBook(
                editor.A, editor.B, now, age) is { } book)
        {
            lblSingleLegSpreads.Text =
                $"做多价差 {QuantityRule.Format(book.OpeningSpread(false))} USDT\u3000\u3000" +
                $"做空价差 {QuantityRule.Format(-book.OpeningSpread(true))} USDT";
            singleLegPriceChart.Plot(
                now,
                (book.Binance.Bid + book.Binance.Ask) / 2,
                (book.Okx.Bid + book.Okx.Ask) / 2);
            singleLegGapChart.Plot(
                now,
                book.OpeningSpread(false),
                -book.OpeningSpread(true));
            return;
        }
        // Without a usable pair book the charts still advance in time, with null values for both
        // series.
        lblSingleLegSpreads.Text = "做多价差 —\u3000\u3000做空价差 —";
        singleLegPriceChart.Plot(now, null, null);
        singleLegGapChart.Plot(now, null, null);
    }

    /// <summary>
    /// One line of the single-leg quote card; a book past the quote age shows as stale, not as a
    /// price.
    /// </summary>
    private static string FormatMarketQuote(MarketBookSnapshot? book, PerpetualInstrument? instrument,
        string label, DateTimeOffset now, TimeSpan age)
    {
        // Checks run in order: no instrument, no book, stale book, then a price line in the
        // instrument's quote asset.
        if (instrument is null) return label + " · 请选择同一标的的两个平台";
        if (book is null) return $"{label} · {instrument} · 等待盘口";
        if (!IsSingleLegBookFresh(book, now, age)) return $"{label} · {instrument} · 盘口已过期";
        return $"{label} · {instrument} · 买一 {QuantityRule.Format(book.Book.Bid)} / 卖一 " +
            $"{QuantityRule.Format(book.Book.Ask)} {RankedMarketVenues.QuoteAsset(instrument)}";
    }

    /// <summary>
    /// Returns null unless both books are fresh, were observed no more than the age limit apart,
    /// and both quote assets have fresh rates; both books are then converted so the spreads compare
    /// in one unit. Example: with a 3 s limit, books observed 1 s and 0.2 s ago pass because they
    /// are 0.8 s apart.
    /// </summary>
    private PairedTradeBook? ReadSingleLegSignalBook(
        PerpetualInstrument first,
        PerpetualInstrument second,
        DateTimeOffset now,
        TimeSpan age)
    {
        var firstBook = ReadSingleLegCachedBook(first);
        var secondBook = ReadSingleLegCachedBook(second);
        if (firstBook is null ||
            secondBook is null ||
            !IsSingleLegBookFresh(firstBook, now, age) ||
            !IsSingleLegBookFresh(secondBook, now, age) ||
            (firstBook.ObservedAt - secondBook.ObservedAt).Duration() > age ||
            ReadSingleLegRate(
                RankedMarketVenues.QuoteAsset(first), now) is not { } firstRate ||
            ReadSingleLegRate(
                RankedMarketVenues.QuoteAsset(second), now) is not { } secondRate)
        {
            return null;
        }
        return new PairedTradeBook(
            firstRate.ConvertBook(firstBook.Book),
            secondRate.ConvertBook(secondBook.Book));
    }

    private void ObserveSingleLegSignals(PerpetualAutoSession session)
    {
        string Mid(PositionBook prices) =>
            QuantityRule.Format((prices.Bid + prices.Ask) / 2m);

        var plan = session.Plan;
        // A plan without a book age limit never gets a book, so its opening signal stays false.
        var book = plan.BookMaximumAge is { } age
            ? ReadSingleLegSignalBook(
                plan.First.Instrument, plan.Second.Instrument,
                DateTimeOffset.UtcNow, age)
            : null;
        // Any direction from OpeningDirection counts as an opening signal, and only an explicit
        // true from the exit check counts as an exit signal, so null becomes false.
        session.ObserveOpeningSignal(
            book?.OpeningDirection(plan.OpenSpread) is not null);
        session.ObserveExitSignal(ReadSingleLegExitSignal(session) == true);
        session.SetQuoteText(book is { } current
            ? $"{Mid(current.Binance)} / {Mid(current.Okx)} · " +
                $"{QuantityRule.Format(current.OpeningSpread(false))} / " +
                $"{QuantityRule.Format(-current.OpeningSpread(true))}"
            : "等待两腿有效盘口");
    }

    /// <summary>
    /// Returns null when there is no open exit state, no age limit, no fresh B book, a negative B
    /// taker fee, or no rate for the PnL asset; otherwise it returns whether the exit rules produce
    /// an exit amount.
    /// </summary>
    private bool? ReadSingleLegExitSignal(PerpetualAutoSession session)
    {
        var now = DateTimeOffset.UtcNow;
        if (session.ExitState is not (var firstLong, var amount, var entry) ||
            session.Plan.BookMaximumAge is not { } age ||
            ReadSingleLegCachedBook(session.Plan.Second.Instrument) is not { } book ||
            !IsSingleLegBookFresh(book, now, age) ||
            entry.SecondTakerFee < 0m ||
            ReadSingleLegRate(entry.SecondPnlAsset, now) is not { } quote)
        {
            return null;
        }
        // Exit is priced at the side that closes the B leg: with the first leg long, B is short and
        // buys back at the ask; otherwise it sells at the bid.
        var exit = firstLong ? book.Book.Ask : book.Book.Bid;
        // Only the B leg is valued: the first leg's price and fee are passed as zero and its PnL
        // is converted as USDT.
        var net = entry.NetAtClose(
            firstLong, amount, 0m, exit, 0m, entry.SecondTakerFee,
            PerpetualQuoteConversion.Usdt, quote);
        return entry.AmountExit(session.Plan.ExitRules, net) is not null;
    }

    private (string? FirstExchange, string? SecondExchange) ReadHistoryVenues() =>
        (SelectedPerpetualVenue(cmbMarketVenueA),
         SelectedPerpetualVenue(cmbMarketVenueB));

    /// <summary>
    /// Leg A comes from the row's A exchange and symbol, while leg B is resolved by
    /// MarketInstrumentB.
    /// </summary>
    private static (PerpetualInstrument First, PerpetualInstrument Second)
        HistoryInstruments(PriceRowData row) =>
        (new PerpetualInstrument(row.MarketExchangeA, row.币种A),
         MarketInstrumentB(row));

    private void UpdateHistoryVenueLabels(bool? changedFirst = null)
    {
        // The update is skipped while any of these controls is still null.
        if (lblHistoryVenueA is null || lblHistoryVenueB is null || btnQueryHistory is null ||
            historyPeriod is null || dgHistory is null || dgHistoryPairs is null ||
            dgCoinwHistory is null || coinwHistoryTab is null)
        {
            return;
        }
        var venues = ReadHistoryVenues();
        lblHistoryVenueA.Text = venues.FirstExchange ?? "—";
        lblHistoryVenueB.Text = venues.SecondExchange ?? "—";
        // Only the symbol box of the venue that changed is cleared, and only once settings
        // persistence is ready.
        if (changedFirst is not null && _settingsPersistenceReady)
        {
            var changed = changedFirst.Value ? txtHistoryBinance : txtHistoryOKX;
            changed.ItemsSource = null;
            changed.Text = "";
        }
        var request = ReadHistoryRequest(out var validationHint);
        // Any change in the request discards shown results and cancels a running read before the
        // status is recomputed.
        if (request != _historyContext)
        {
            _historyContext = request;
            InvalidateHistoryResults();
        }
        // The pending-query hint is written only when there is neither a result status nor a read
        // in progress, so it never overwrites either.
        if (_lastHistoryResultStatus is null && _historyRead is null)
        {
            lblHistoryStatus.Text = request is null
                ? validationHint
                : HistoryCredentialHint(request) ?? $"待查询 · {DescribeHistoryScope(request)} · 最近 {request.Days} 天";
        }
    }

    /// <summary>
    /// Clears all three grids and moves the selection off the coinw tab before hiding it, so no
    /// collapsed tab stays selected.
    /// </summary>
    private void InvalidateHistoryResults()
    {
        _historyContextVersion++;
        dgHistory.ItemsSource = dgHistoryPairs.ItemsSource = dgCoinwHistory.ItemsSource = null;
        if (historyResultsTabs.SelectedItem == coinwHistoryTab)
        {
            historyResultsTabs.SelectedIndex = 0;
        }
        coinwHistoryTab.Visibility = Visibility.Collapsed;
        lblHistoryPnl.Text = "合计已实现净盈亏 —";
        _lastHistoryResultStatus = null;
        var read = _historyRead;
        if (read is not null)
        {
            // The UI is reset before Cancel, and FinishHistoryRead's reference check means a later
            // completion of this read cannot reset it a second time.
            FinishHistoryRead(read);
            read.Cancel();
        }
    }

    private void FinishHistoryRead(CancellationTokenSource read)
    {
        // Only the read that is still current may re-enable the query controls; a replaced read
        // leaves them alone.
        if (!ReferenceEquals(_historyRead, read)) return;
        _historyRead = null;
        btnQueryHistory.Content = "查询成交";
        btnQueryHistory.IsEnabled = historyFilters.IsEnabled = true;
    }

    /// <summary>
    /// All-scope checks both legs, otherwise only legs with a symbol; the first leg's hint wins
    /// over the second's.
    /// </summary>
    private string? HistoryCredentialHint(HistoryRequest request) =>
        new PerpetualInstrument[] { request.First, request.Second }
        .Where(leg => request.All || leg.Symbol.Length > 0)
        .Select(leg => UnappliedLegacyCredentialHint(leg.Exchange))
        .OfType<string>()
        .FirstOrDefault();

    private void HistoryFilter_SelectionChanged(
        object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Comparing OriginalSource with sender ignores selection changes bubbling up from nested
        // selectors, and the rebuild flag suppresses updates while the pair list is being
        // refilled.
        if (!_rebuildingHistoryPairs && ReferenceEquals(e.OriginalSource, sender))
        {
            UpdateHistoryVenueLabels();
        }
    }

    private void HistorySymbol_LostKeyboardFocus(
        object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) =>
        UpdateHistoryVenueLabels();

    /// <summary>
    /// A selected market row is used only when its venues match both history venue selections;
    /// otherwise the trimmed market symbol boxes are copied and null tells the caller no row
    /// matched.
    /// </summary>
    private PriceRowData? CopyHistorySymbolsFromMarket()
    {
        var venues = ReadHistoryVenues();
        if (dgPrices.SelectedItem is PriceRowData row &&
            row.MarketExchangeA == venues.FirstExchange &&
            row.交易所B == venues.SecondExchange)
        {
            var instruments = HistoryInstruments(row);
            txtHistoryBinance.Text = instruments.First.Symbol;
            txtHistoryOKX.Text = instruments.Second.Symbol;
            return row;
        }
        txtHistoryBinance.Text = txtSymbolA.Text.Trim();
        txtHistoryOKX.Text = txtSymbolB.Text.Trim();
        return null;
    }

    private void UseHistoryPair_Click(
        object sender, System.Windows.RoutedEventArgs e)
    {
        // A matched row selects the pair scope, otherwise the scope falls back to specific
        // symbols.
        if (CopyHistorySymbolsFromMarket() is { } row)
        {
            cmbHistoryPair.SelectedItem = row;
            historyScope.SelectedItem = historySelectedPair;
        }
        else
        {
            historyScope.SelectedItem = historySpecific;
        }
        UpdateHistoryVenueLabels();
    }

    /// <summary>
    /// Collects both legs of displayed and venue rows for the given exchange, adds configured
    /// symbols for 币安 and OKX, drops blanks, and removes duplicates ignoring case while keeping the
    /// first spelling.
    /// </summary>
    private IEnumerable<string> KnownHistorySymbols(string exchange)
    {
        IEnumerable<string> symbols = DisplayedMarketRows
            .Concat(_venueMarketRows)
            .SelectMany(row =>
            {
                var instruments = HistoryInstruments(row);
                return new[] { instruments.First, instruments.Second };
            })
            .Where(leg => leg.Exchange == exchange)
            .Select(leg => leg.Symbol);
        if (exchange is "币安" or "OKX")
        {
            symbols = symbols.Concat(
                ReadConfiguredSymbols()
                    .Select(row => exchange == "币安" ? row.Binance : row.Okx));
        }
        return symbols
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }
}

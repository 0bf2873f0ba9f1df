/*
 * Manages the multi-venue perpetual pair rows in the market monitor: it adds a pair chosen in the
 * A and B selectors, keeps the rows in a JSON file, polls their book prices, and reads and shows
 * each leg's account equity. A new pair is checked against each venue's listed contracts,
 * registered through AddVenueMarketRow, given a cost preset when it can trade, and then priced by
 * RefreshMarketVenueBooksAsync. The rows live in _venueMarketRows, and each has a PropertyChanged
 * handler that marks the set as changed. Three fields keep one job of each kind running at a time:
 * _readingMarketVenueBooks for price polls, _marketVenueEquityRead for equity reads and
 * _marketVenueAction for presets. _marketVenueStop cuts all of them short.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using bianokxnenw;
using OKX.Net.Clients;
using OKX.Net.Enums;
using OKX.Net.Objects.Trading;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfClipboard = System.Windows.Clipboard;

namespace bianokxnew;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks the book reader by venue name. A name with no case of its own falls through to the
    /// generic ticker reader when PublicFuturesMarkets reports ticker books for it. Any other name
    /// throws an ArgumentException, and nothing is read.
    /// </summary>
    static Task<IReadOnlyDictionary<string, MarketBookSnapshot>> ReadMarketVenueBooksAsync(
        string exchange, CancellationToken token) => exchange switch
        {
            "MT4" or "MT5" => MetaTraderAccounts.ReadVenue(exchange).ReadBooksAsync(token),
            "币安" => ibinance.ReadMarketBooksAsync(token),
            "OKX" => iokxorder.ReadMarketBooksAsync(token),
            "Bitget" => BitgetTradingVenue.ReadMarketBooksAsync(PairVenueHttp, token),
            "HTX" => HtxTradingVenue.ReadMarketBooksAsync(PairVenueHttp, token),
            "KuCoin" => KucoinMarketData.ReadBooksAsync(token),
            "Aster" => PublicFuturesMarkets.ReadAsterMarketBooksAsync(token),
            "Toobit" => PublicFuturesMarkets.ReadToobitMarketBooksAsync(token),
            "XT" => PublicFuturesMarkets.ReadXtMarketBooksAsync(token),
            "WEEX" => PublicFuturesMarkets.ReadWeexMarketBooksAsync(token),
            _ when PublicFuturesMarkets.HasTickerBooks(exchange)
                => PublicFuturesMarkets.ReadTickerMarketBooksAsync(exchange, token),
            _ => throw new ArgumentException("请选择支持的交易所。")
        };

    /// <summary>
    /// Validation runs before the add button is disabled, so a rejected input never leaves the
    /// button stuck. The finally block re-enables it after every outcome, including the early
    /// return for a duplicate row.
    /// </summary>
    async Task AddMarketVenuePairAsync()
    {
        try
        {
            var first = ReadMarketVenueInstrument(cmbMarketVenueA, txtSymbolA);
            var second = ReadMarketVenueInstrument(cmbMarketVenueB, txtSymbolB);
            // Both legs must be known market venues and must form a valid pair, and this is
            // checked before any network request is made.
            if (!IsMarketVenue(first.Exchange) || !IsMarketVenue(second.Exchange)
                || !IsMarketVenuePair(first, second))
                throw new ArgumentException("请选择不同交易所的同标的永续合约，或先点「拉取品种」。");
            btnAddSymbol.IsEnabled = false;
            // Both contract lists are fetched at the same time under the window-wide stop token.
            var markets = await Task.WhenAll(FindMarketVenueContractAsync(first, _marketVenueStop.Token),
                FindMarketVenueContractAsync(second, _marketVenueStop.Token));
            // Each symbol must appear in its venue's listing, and both listings must report the
            // same base asset, compared case-insensitively. For example, a BTC contract on A with
            // an ETH contract on B is rejected here.
            if (markets[0] == null || markets[1] == null
                || !string.Equals(markets[0].BaseAsset, markets[1].BaseAsset,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("交易所未返回这组可配对合约，请通过「拉取品种」选择。");
            // The two symbols are stored as the configuration's Binance and Okx fields, because
            // AddVenueMarketRow rejects a pair whose configuration symbols differ from the
            // instruments.
            var row = AddVenueMarketRow(new SavedMarketVenuePair(
                first, second, new SymbolConfiguration(first.Symbol, second.Symbol,
                    "", "0", "", "", "", true, false, false, false)));
            // A null row means the pair already exists or was rejected after normalization.
            if (row == null)
            {
                lblSymbolSaveStatus.Text = "该组合已在行情监控表中。";
                return;
            }
            SyncDisplayedMarketRows();
            dgPrices.SelectedItem = row;
            // Only rows that can trade get a cost preset. Other rows get a status note, and rows
            // with HasKcexLeg get a different note.
            if (row.IsTradingAvailable)
                await PresetMarketVenuePairAsync(row);
            else
                lblSymbolSaveStatus.Text = row.HasKcexLeg
                    ? "已加入 KCEX 参考行情监控。"
                    : "已加入公开行情监控。此组合的交易接口暂不可用。";
            // Clearing the next-poll time and polling at once prices the new row now instead of at
            // the next scheduled poll.
            _nextMarketVenueBooks = default;
            await RefreshMarketVenueBooksAsync();
        }
        catch (OperationCanceledException) when (_marketVenueStop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Every failure other than a stop-triggered cancellation is shown in the status label,
            // validation errors included.
            lblSymbolSaveStatus.Text = ex.Message;
        }
        finally
        {
            btnAddSymbol.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the first listed contract whose symbol matches case-insensitively, or null when the
    /// venue lists no such symbol.
    /// </summary>
    async Task<ListedContract?> FindMarketVenueContractAsync(PerpetualInstrument instrument, CancellationToken token)
        => (await ReadMarketVenueContractsAsync(instrument.Exchange, token)).FirstOrDefault(contract =>
            string.Equals(contract.Symbol, instrument.Symbol, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Polls the legs of the shown venue rows that have no live price, refreshes the rates of
    /// non-USDT quotes and shows both; one refresh runs at a time.
    /// </summary>
    async Task RefreshMarketVenueBooksAsync()
    {
        // Returns at once while a poll is running or after the window stop, so two polls never
        // overlap.
        if (_readingMarketVenueBooks || _marketVenueStop.IsCancellationRequested)
            return;
        // The next poll time is set before the empty-table check, so an empty table still waits a
        // full interval before the next try.
        _nextMarketVenueBooks = DateTimeOffset.UtcNow + MarketVenueBookInterval;
        var activeRows = ReadActiveMarketVenueRows().ToArray();
        if (activeRows.Length == 0)
            return;
        // The busy flag is set only after the early returns and is cleared in finally, so a failed
        // poll does not block later ones.
        _readingMarketVenueBooks = true;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
        // The linked source ends the poll after MarketVenuePriceSeconds or at the window stop,
        // whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(MarketVenuePriceSeconds));
        var refresh = new MarketPriceRefresh { window = this, timeout = timeout, activeRows = activeRows };
        // The delegate is bound to the refresh object's own method, so it reads with that object's
        // timeout and rows.
        refresh.readBitrueLast = refresh.ReadBitrueLastAsync;
        try
        {
            // Each row adds its A and B instruments, and Distinct drops legs shared by several
            // rows. The next line then runs one read per distinct exchange, all at the same time.
            var legs = activeRows.SelectMany(row => new[] { MarketInstrumentA(row), MarketInstrumentB(row) })
                .Distinct().ToArray();
            var markets = await Task.WhenAll(legs.Select(leg => leg.Exchange).Distinct().Select(refresh.ReadExchangeAsync));
            // Rates are read only for quote assets other than USDT. Pairs with a null rate are
            // dropped, and _marketQuoteRates is replaced as a whole on every poll.
            var rates = await Task.WhenAll(legs.Select(RankedMarketVenues.QuoteAsset).Where(asset => asset != "USDT")
                .Distinct().Select(refresh.ReadConversionAsync));
            _marketQuoteRates = rates.Where(rate => rate.Item2 is not null).ToDictionary(rate => rate.Item1, rate => rate.Item2);
            // Keying by exchange cannot collide, because the exchanges were made distinct before
            // they were read.
            var prices = markets.ToDictionary(market => market.Item1, market => market.Item2);
            var now = DateTimeOffset.UtcNow;
            // The non-short-circuit | updates both legs even when the first leg already changed.
            // The spread is recomputed when either leg changed.
            foreach (var row in activeRows)
                if (row.UpdateDisplayedPrice(true, refresh.ReadLegPrice(MarketInstrumentA(row), now, prices))
                    | row.UpdateDisplayedPrice(false, refresh.ReadLegPrice(MarketInstrumentB(row), now, prices)))
                    UpdateMarketVenueSpread(row);
        }
        finally
        {
            _readingMarketVenueBooks = false;
        }
    }

    /// <summary>
    /// Returns null without adding anything in four cases: the configuration symbols differ from
    /// the instruments, the normalized legs are not a valid pair, the selection is a legacy one, or
    /// a row with the same A and B instruments already exists.
    /// </summary>
    PriceRowData? AddVenueMarketRow(SavedMarketVenuePair saved)
    {
        var (first, second, saved_values) = saved;
        if (saved_values.Binance != first.Symbol
            || saved_values.Okx != second.Symbol)
            return null;
        first = first with
        {
            Symbol = NormalizeVenueContract(first.Exchange, first.Symbol)
        };
        second = second with
        {
            Symbol = NormalizeVenueContract(second.Exchange, second.Symbol)
        };
        saved_values = saved_values with { Binance = first.Symbol, Okx = second.Symbol };
        if (!IsMarketVenuePair(first, second)
            || IsLegacyMarketSelection(first.Exchange, second.Exchange)
            || _venueMarketRows.Any(row => MarketInstrumentA(row) == first
                && MarketInstrumentB(row) == second))
            return null;
        var row = CreatePriceRow(saved_values);
        row.交易所A = first.Exchange;
        row.交易所B = second.Exchange;
        // A row that cannot trade gets trading switched off and a note. The KCEX note is used when
        // HasKcexLeg is set. Otherwise it gets the market-only text when no leg is retired, or
        // else the retired venue's note, or a default.
        if (!row.IsTradingAvailable)
        {
            row.允许交易 = false;
            var retired = new[] { first.Exchange, second.Exchange }
                .FirstOrDefault(RankedMarketVenues.IsRetired);
            row.MarketOperationStatus = row.HasKcexLeg
                ? RankedMarketVenues.Note("KCEX")
                : retired == null
                    ? "仅行情"
                    : (RankedMarketVenues.Note(retired) ?? "合约服务已停运。");
        }
        row.持仓状态 = "—";
        row.SetCumulativePnl(null, "此组合的成交可在交易日志中查看。");
        // The handler is attached before the row joins the set, and RemoveMarketVenueRow detaches
        // it.
        row.PropertyChanged += MarketVenueRowChanged;
        _venueMarketRows.Add(row);
        MarkVenueRowsChanged();
        return row;
    }

    /// <summary>
    /// Only properties accepted by IsSavedRowProperty count as changes. Turning 允许交易 off also stops
    /// any running session whose two instruments match this row.
    /// </summary>
    void MarketVenueRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PriceRowData row
            || !IsSavedRowProperty(e.PropertyName))
            return;
        if (e.PropertyName == nameof(PriceRowData.允许交易) && !row.允许交易)
            FindMarketVenueSession(row)?.Stop();
        MarkVenueRowsChanged();
    }

    /// <summary>
    /// Entries missing values or either symbol are skipped, and AddVenueMarketRow silently drops
    /// invalid or duplicate ones. I/O, access and JSON failures go to the status label instead of
    /// being thrown.
    /// </summary>
    void LoadMarketVenueRows()
    {
        if (!File.Exists(MarketVenuePairPath))
            return;
        try
        {
            foreach (var saved in ReadSavedMarketVenueRows())
                if (saved?.Values is { } && saved.First.Symbol is { }
                    && saved.Second.Symbol is { })
                    AddVenueMarketRow(saved);
            SyncDisplayedMarketRows();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
            lblSymbolSaveStatus.Text = "无法读取行情监控配对：" + ex.Message;
        }
    }

    /// <summary>
    /// A file whose contents deserialize to null yields an empty array.
    /// </summary>
    static SavedMarketVenuePair[] ReadSavedMarketVenueRows() => File.Exists(MarketVenuePairPath)
        ? JsonSerializer.Deserialize<SavedMarketVenuePair[]>(
            File.ReadAllText(MarketVenuePairPath)) ?? []
        : [];

    /// <summary>
    /// Writes every row except the removed one to a randomly named temp file, then moves it over
    /// the target, so a failed write leaves the old file intact. Returns false on failure, and
    /// RemoveMarketVenueRow then keeps the row.
    /// </summary>
    bool SaveMarketVenueRows(PriceRowData? removed = null)
    {
        string temp = MarketVenuePairPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var rows = _venueMarketRows.Where(row => !ReferenceEquals(row, removed)).Select(row =>
                new SavedMarketVenuePair(MarketInstrumentA(row),
                    MarketInstrumentB(row), GetSymbolConfiguration(row))).ToArray();
            // When there are no rows and no file exists, nothing needs writing, and the call
            // counts as saved.
            if (rows.Length == 0 && !File.Exists(MarketVenuePairPath))
                return true;
            File.WriteAllText(temp, JsonSerializer.Serialize(rows));
            File.Move(temp, MarketVenuePairPath, true);
            // The dirty flag is cleared only after the move succeeds.
            _venueRowsDirty = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException)
        {
            lblSymbolSaveStatus.Text = "无法保存行情监控配对：" + ex.Message;
            Logger.Log(lblSymbolSaveStatus.Text);
            return false;
        }
        finally
        {
            try
            {
                // After a successful move the temp name no longer exists. Delete errors are
                // swallowed so they cannot hide the result.
                File.Delete(temp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Leg A is built from MarketExchangeA, while leg B uses 交易所B directly.
    /// </summary>
    static PerpetualInstrument MarketInstrumentA(PriceRowData row)
        => new PerpetualInstrument(row.MarketExchangeA, row.币种A);

    static PerpetualInstrument MarketInstrumentB(PriceRowData row)
        => new PerpetualInstrument(row.交易所B, row.币种B);

    /// <summary>
    /// A session matches only when its first and second plan instruments equal the row's A and B,
    /// in that order.
    /// </summary>
    PerpetualAutoSession? FindMarketVenueSession(PriceRowData row) => _multiPairSessions
        .FirstOrDefault(session => session.Plan.First.Instrument == MarketInstrumentA(row)
            && session.Plan.Second.Instrument == MarketInstrumentB(row));

    /// <summary>
    /// Removal is refused while a preset or session uses the row. It needs a Yes answer (No is the
    /// default), and the file is saved without the row first. If that save fails, the row stays
    /// both in memory and on disk.
    /// </summary>
    void RemoveMarketVenueRow(PriceRowData row)
    {
        if (ReferenceEquals(_marketVenueAction, row) || FindMarketVenueSession(row) != null)
        {
            lblSymbolSaveStatus.Text = "请先停止此行的配对操作。";
            return;
        }
        if (MessageBox.Show(this, $"删除 {row.MarketContractA} / {row.MarketContractB}？",
            "删除品种", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes || !SaveMarketVenueRows(row))
            return;
        row.PropertyChanged -= MarketVenueRowChanged;
        _venueMarketRows.Remove(row);
        SyncDisplayedMarketRows();
    }

    (PerpetualTradeLeg First, PerpetualTradeLeg Second) ReadMarketVenueLegs(PriceRowData row)
        => (ReadMarketVenueLeg(MarketInstrumentA(row)),
            ReadMarketVenueLeg(MarketInstrumentB(row)));

    PerpetualTradeLeg ReadMarketVenueLeg(PerpetualInstrument instrument)
    {
        // A venue that RankedMarketVenues says cannot trade throws with that venue's note, or with
        // a default message.
        if (!RankedMarketVenues.CanTrade(instrument.Exchange))
            throw new InvalidOperationException(
                RankedMarketVenues.Note(instrument.Exchange) ?? "此交易所暂无实盘适配。");
        return ReadPerpetualLeg(instrument);
    }

    /// <summary>
    /// Resets the equity display after the venue selection changes. The legacy-only buttons and
    /// cards are shown only for a legacy selection, and both card sets go back to placeholders.
    /// Pending credential hints are shown, and all cached equity state is cleared.
    /// </summary>
    void UpdateMarketVenueEquityCards()
    {
        if (legacyMarketEquityCards == null || marketVenueEquityCards == null)
            return;
        string firstExchange = SelectedPerpetualVenue(cmbMarketVenueA);
        string secondExchange = SelectedPerpetualVenue(cmbMarketVenueB);
        bool legacy = IsLegacyMarketSelection(firstExchange, secondExchange);
        UpdateVenueBadge(lblBinanceBadge, lblBinanceLatency, firstExchange);
        UpdateVenueBadge(lblOKXBadge, lblOkxLatency, secondExchange);
        btnSubBinance.Visibility = btnSubOKX.Visibility = btnAddGroup.Visibility
            = btnRefreshCumulativePnl.Visibility
            = legacy ? Visibility.Visible : Visibility.Collapsed;
        UpdateAccountClearButtons();
        legacyMarketEquityCards.Visibility = legacy ? Visibility.Visible : Visibility.Collapsed;
        marketVenueEquityCards.Visibility = legacy ? Visibility.Collapsed : Visibility.Visible;
        lblMarketVenueEquityA.Text = $"A 腿 · {firstExchange} {MarketAccountMetric(firstExchange)}";
        lblMarketVenueEquityB.Text = $"B 腿 · {secondExchange} {MarketAccountMetric(secondExchange)}";
        txtMarketVenueEquityA.Text = $"— {MarketAccountCurrency(firstExchange)}";
        txtMarketVenueEquityB.Text = $"— {MarketAccountCurrency(secondExchange)}";
        txtMarketVenueTotalEquity.Text = "— USDT";
        txtMarketVenueEquityA.ToolTip = txtMarketVenueEquityB.ToolTip
            = txtMarketVenueTotalEquity.ToolTip = null;
        lblBinanceBal.Text = lblOKXBal.Text = lblTotalEquity.Text = "— USDT";
        lblBinanceBal.ToolTip = lblOKXBal.ToolTip = lblTotalEquity.ToolTip = null;
        string? firstCredentialHint = UnappliedLegacyCredentialHint(firstExchange);
        if (firstCredentialHint != null)
            ShowUnappliedEquityCredential(legacy ? lblBinanceBal : txtMarketVenueEquityA,
                firstCredentialHint);
        string? secondCredentialHint = UnappliedLegacyCredentialHint(secondExchange);
        if (secondCredentialHint != null)
            ShowUnappliedEquityCredential(legacy ? lblOKXBal : txtMarketVenueEquityB,
                secondCredentialHint);
        lblBinanceAvailable.Visibility = lblOkxAvailable.Visibility = Visibility.Collapsed;
        _marketEquitySelectionVersion++;
        _marketEquitySelectionChangedAt = DateTimeOffset.UtcNow;
        _marketEquityDisplayA = _marketEquityDisplayB = default;
        _nextMarketEquity = default;
        _showNextLegacyEquity = false;
        // The field is cleared before Cancel, so the cancelled read fails its ReferenceEquals
        // checks, never writes to the cards, and leaves the button to this method.
        var read = _marketVenueEquityRead;
        _marketVenueEquityRead = null;
        read?.Cancel();
        btnQueryMarketVenueEquity.IsEnabled = true;
    }

    void RefreshVisibleMarketEquity(DateTimeOffset now, bool legacyMarket)
    {
        // Runs only while the market tab is selected and the interval has passed. In venue mode it
        // also waits while a read is still in flight.
        if (!marketTab.IsSelected || now < _nextMarketEquity
            || (!legacyMarket && _marketVenueEquityRead != null))
            return;
        _nextMarketEquity = now + MarketEquityInterval;
        if (legacyMarket)
        {
            // Legacy mode reads only when position credentials exist, and it skips the direct read
            // while 自动交易 is on.
            if (HasBinancePositionCredentials || HasOkxPositionCredentials)
            {
                _showNextLegacyEquity = true;
                if (!自动交易)
                    ReadEquityAsync(_marketEquitySelectionChangedAt);
            }
            return;
        }
        // Automatic reads are started and not awaited, so the caller is never blocked.
        _ = RefreshMarketVenueEquityAsync(manual: false);
    }

    async void QueryMarketVenueEquity_Click(object sender, RoutedEventArgs e)
    {
        await RefreshMarketVenueEquityAsync(manual: true);
    }

    async Task RefreshMarketVenueEquityAsync(bool manual)
    {
        // Only one equity read runs at a time, tracked by the token source stored in
        // _marketVenueEquityRead.
        if (_marketVenueEquityRead != null || _marketVenueStop.IsCancellationRequested)
            return;
        string first = SelectedPerpetualVenue(cmbMarketVenueA);
        string second = SelectedPerpetualVenue(cmbMarketVenueB);
        // A missing venue or the same venue on both legs ends the read, and only a manual click
        // gets a status message.
        if (first == null || second == null || first == second)
        {
            if (manual)
                lblSymbolSaveStatus.Text = "A、B 腿请选择不同交易所。";
            return;
        }
        // A manual read pushes the next automatic read a full interval later. It gets a 10-second
        // timeout, while an automatic read may take up to MarketEquityInterval.
        if (manual)
            _nextMarketEquity = DateTimeOffset.UtcNow + MarketEquityInterval;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
        timeout.CancelAfter(manual ? TimeSpan.FromSeconds(10) : MarketEquityInterval);
        _marketVenueEquityRead = timeout;
        btnQueryMarketVenueEquity.IsEnabled = false;
        try
        {
            // Each leg is shown on its card as soon as it is read, unless a newer read has taken
            // over in the meantime.
            async Task<(decimal? Balance, string? Error)> EquityAsync(string exchange, bool isFirst)
            {
                // A pending credential hint is returned as the error, and no query is made.
                if (UnappliedLegacyCredentialHint(exchange) is { } hint)
                    return (null, hint);
                (decimal? Balance, string? Error) result;
                try { result = await ReadMarketVenueAccountAsync(exchange); }
                catch (OperationCanceledException) { result = (null, $"{exchange} · {MarketAccountMetric(exchange)}查询超时。"); }
                // A read that has been replaced or cancelled returns its result but does not touch
                // the cards.
                if (!ReferenceEquals(_marketVenueEquityRead, timeout))
                    return result;
                if (isFirst)
                    ShowMarketAccountLeg(txtMarketVenueEquityA, exchange, result, DateTimeOffset.Now,
                        ref _marketEquityDisplayA, manual, true);
                else
                    ShowMarketAccountLeg(txtMarketVenueEquityB, exchange, result, DateTimeOffset.Now,
                        ref _marketEquityDisplayB, manual, true);
                return result;
            }

            Task<(decimal? Balance, string? Error)> equityA = EquityAsync(first, true);
            Task<(decimal? Balance, string? Error)> equityB = EquityAsync(second, false);
            await Task.WhenAll(equityA, equityB);
            // The total is shown only if the selection still names the same two venues that were
            // read.
            if (FirstTwoMarketVenues(out var stillFirst, out var stillSecond)
                && stillFirst == first && stillSecond == second)
                ShowMarketAccountTotal(first, second, equityA.Result, equityB.Result);
        }
        finally
        {
            // Only the read that still owns the field clears it and re-enables the button. A read
            // replaced by a selection change leaves both alone.
            if (ReferenceEquals(_marketVenueEquityRead, timeout))
            {
                _marketVenueEquityRead = null;
                btnQueryMarketVenueEquity.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Reads under the token source of the running equity read, which the caller stores in
    /// _marketVenueEquityRead before it starts.
    /// </summary>
    Task<(decimal?, string)> ReadMarketVenueAccountAsync(string exchange)
        => new VenueEquityQuery { window = this, timeout = _marketVenueEquityRead! }.ReadEquityAsync(exchange);

    sealed partial class VenueEquityQuery
    {
        public MainWindow window;
        /// <summary>
        /// Token source of the equity read this query belongs to.
        /// </summary>
        public CancellationTokenSource timeout;
    }

    bool FirstTwoMarketVenues(out string first, out string second)
    {
        (first, second) = ReadAccountClearSelection() ?? default;
        // When ReadAccountClearSelection returns null, the default tuple leaves first null, and
        // the method reports false.
        return first != null;
    }

    /// <summary>
    /// The two listed venues show available balance instead of net equity, which also changes the
    /// metric label and, for one of them, the currency.
    /// </summary>
    static bool ShowsMarketAvailableBalance(string exchange)
        => exchange is "CoinW" or "Bitfinex";

    static string MarketAccountMetric(string exchange)
        => ShowsMarketAvailableBalance(exchange) ? "可用余额" : "净值";

    static string MarketAccountCurrency(string exchange)
        => exchange == "Bitfinex" ? "USDt0" : "USDT";

    static void ShowUnappliedEquityCredential(TextBlock display, string hint)
    {
        display.Text = "凭证待应用";
        display.ToolTip = hint;
    }

    void ShowMarketAccountTotal(
        string first,
        string second,
        (decimal? Balance, string? Error) a,
        (decimal? Balance, string? Error) b)
    {
        // A pending credential hint on either leg takes priority over any total.
        if ((UnappliedLegacyCredentialHint(first)
            ?? UnappliedLegacyCredentialHint(second)) is { } unapplied)
        {
            txtMarketVenueTotalEquity.Text = "— USDT";
            txtMarketVenueTotalEquity.ToolTip = unapplied;
            return;
        }
        string[] available = new[] { first, second }.Where(ShowsMarketAvailableBalance).ToArray();
        // A leg that shows available balance rules out a combined total, so only a placeholder and
        // an explaining tooltip are shown.
        if (available.Length > 0)
        {
            txtMarketVenueTotalEquity.Text = "— USDT";
            txtMarketVenueTotalEquity.ToolTip = string.Join("、", available)
                + " 显示可用余额，合计净值需要两腿的账户净值。";
            return;
        }
        // Adding nullable decimals gives null when either leg failed. For example, 100.50 + null
        // shows the failure text, while 100.50 + 20.25 shows "120.75 USDT".
        txtMarketVenueTotalEquity.Text = a.Balance + b.Balance is { } total
            ? $"{total:F2} USDT" : "查询失败";
        // The tooltip shows the first leg error, or the query time when both legs succeeded.
        txtMarketVenueTotalEquity.ToolTip = a.Error ?? b.Error
            ?? $"净值查询时间 {DateTime.Now:HH:mm:ss}";
    }

    static void ShowMarketAccountLeg(TextBlock display, string exchange,
        (decimal? Balance, string? Error) result, DateTimeOffset observed,
        ref MarketEquityDisplay previous, bool manual, bool logFailure)
    {
        string metric = MarketAccountMetric(exchange);
        string currency = MarketAccountCurrency(exchange);
        // A success replaces the stored value and time and clears the failure.
        if (result.Balance is { } balance)
        {
            previous = new MarketEquityDisplay(balance, observed, null);
            display.Text = $"{balance:F2} {currency}";
            display.ToolTip = $"{metric}查询时间 {observed:HH:mm:ss}";
            return;
        }
        string failure = result.Error ?? $"{exchange} · 未返回{metric}。";
        // A failure is logged when the read was manual or its text differs from the last failure,
        // so a repeating automatic failure is logged only once.
        if (logFailure && (manual || previous.Failure != failure))
            Logger.Log($"{metric}查询失败：{failure}");
        previous.Failure = failure;
        // The last good value stays on screen with a marker, and the tooltip gives the failure and
        // when that value was read.
        display.Text = previous.Value is { } old
            ? $"{old:F2} {currency}（上次）" : "查询失败";
        display.ToolTip = previous.Value == null ? failure
            : $"{failure}\n上次成功查询 {previous.ObservedAt:HH:mm:ss}";
    }

    PriceRowData? SelectedVenueMarketRow()
    {
        // Returns the selected row only when it is not a legacy pair and pending grid edits
        // commit. Otherwise it sets a status message and returns null.
        if (dgPrices.SelectedItem is PriceRowData row
            && !row.IsLegacyPair
            && CommitPriceEdits())
            return row;
        lblSymbolSaveStatus.Text = "请先选中需要操作的多所配对行。";
        return null;
    }

    async void PresetMarketVenuePair_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedVenueMarketRow() is { } row)
            await PresetMarketVenuePairAsync(row);
    }

    async Task PresetMarketVenuePairAsync(PriceRowData row)
    {
        // Only one preset or pair action runs at a time, and a row with a running session cannot
        // be preset.
        if (_marketVenueAction != null || FindMarketVenueSession(row) != null)
        {
            ReportMarketVenueOperation(row, "请等当前配对操作结束，再填入成本预设。");
            return;
        }
        _marketVenueAction = row;
        try
        {
            // The cost multipliers and the quote age are validated before any network call.
            var ratios = ReadFeeMultipliers()
                ?? throw new ArgumentException("三个成本倍数都须为正数。");
            var quoteAge = ReadAutoQuoteAge()
                ?? throw new ArgumentException("请填写有效的盘口有效期。");
            var previous = GetSymbolConfiguration(row);
            // Selected index 1 of the HTX margin selector turns on cross margin for the legs
            // opened below.
            bool htxCross = cmbPairHtxMargin.SelectedIndex == 1;
            var legOptions = new HtxLegOptions { htxCross = htxCross };
            PerpetualTradeLeg OpenLeg(PerpetualInstrument instrument) => legOptions.ReadLeg(instrument, this);
            Task<PerpetualTradingSnapshot> ReadPresetTradingSnapshotAsync(PerpetualTradeLeg leg, CancellationToken token)
                => legOptions.ReadCostPreviewAsync(leg, token);
            Task<MarketBookSnapshot> PreparePresetLeg(PerpetualTradeLeg leg, CancellationToken token)
                => ReadSingleLegBookAsync(leg.Instrument, token);
            var first = OpenLeg(MarketInstrumentA(row));
            var second = OpenLeg(MarketInstrumentB(row));
            ReportMarketVenueOperation(row, "正在读取合约规则、吃单费率和盘口…");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var inspection = await PerpetualPairExecution.InspectAsync(first, second, timeout.Token,
                null, ReadPresetTradingSnapshotAsync);
            // When the inspection's books are stale and both legs are BinanceTradingVenue or
            // HtxTradingVenue, each book is read again and replaces the book and time in its
            // snapshot.
            if (!inspection.HasFreshBooks(DateTimeOffset.UtcNow, quoteAge)
                && first.Venue is BinanceTradingVenue or HtxTradingVenue
                && second.Venue is BinanceTradingVenue or HtxTradingVenue)
            {
                var contracts = await Task.WhenAll(PreparePresetLeg(first, timeout.Token),
                    PreparePresetLeg(second, timeout.Token));
                inspection = inspection with
                {
                    FirstSnapshot = inspection.FirstSnapshot with { Book = contracts[0].Book, ObservedAt = contracts[0].ObservedAt },
                    SecondSnapshot = inspection.SecondSnapshot with { Book = contracts[1].Book, ObservedAt = contracts[1].ObservedAt }
                };
            }
            // A row removed during the awaits is dropped without applying anything.
            if (!_venueMarketRows.Contains(row))
                return;
            // If the row's settings changed during the awaits, the preset is refused instead of
            // overwriting those edits.
            if (GetSymbolConfiguration(row) != previous)
                throw new InvalidOperationException("本行参数已修改，请重新预设。");
            ApplyMarketVenueFeePreset(row, inspection, ratios);
        }
        catch (OperationCanceledException) when (_marketVenueStop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ReportMarketVenueOperation(row, "预设失败：" + ex.Message);
            Logger.Log($"{row.MarketContractA} / {row.MarketContractB} {row.MarketOperationStatus}");
        }
        finally
        {
            // Clearing the action in finally lets the next preset or removal go ahead after any
            // outcome.
            _marketVenueAction = null;
        }
    }
}

/*
 * Keeps market-venue prices, spreads and opening signals current as pushed tickers and books
 * arrive, and drives the MetaTrader broker settings panel, its server directory search and the
 * saved perpetual pair list. A push names the touched symbols; RefreshMarketVenuePushQuotes
 * re-renders the single-leg editor, feeds matching sessions, then updates each market row through
 * ApplyLiveMarketPrice and UpdateMarketVenueSpread, and ExpireStaleMarketVenuePrices runs the same
 * per-row path on a clock to drop stale quotes. Directory search, server probe and latency work
 * each own a CancellationTokenSource field; every async method compares its own source with the
 * field by reference before touching the UI, so superseded or cancelled runs leave newer results
 * alone. Saved pairs are filtered by TradeOnlySecondLeg, so single-leg and two-leg configurations
 * are listed separately.
 */
using bianokxnenw;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Authentication;
using Microsoft.Win32;

namespace bianokxnew;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes the symbols whose tickers and books changed in this push; a symbol in either set
    /// counts as touched.
    /// </summary>
    private void RefreshMarketVenuePushQuotes(HashSet<string> tickers, HashSet<string> books)
    {
        // One timestamp for the whole pass, so the editor and every row judge freshness against
        // the same instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool Touched(string symbol) => tickers.Contains(symbol) || books.Contains(symbol);
        // The single-leg editor is re-rendered only when one of its two legs was touched.
        if (_singleLegEditorPair is { } editorPair
            && (tickers.Contains(editorPair.Item1.Symbol) || tickers.Contains(editorPair.Item2.Symbol)
                || books.Contains(editorPair.Item1.Symbol) || books.Contains(editorPair.Item2.Symbol)))
            RenderSingleLegPrices(now);
        // Sessions with no touched leg are skipped. Second-only plans go to
        // ObserveSingleLegSignals; plans with BothDirections get the market opening signal, where
        // a null result becomes false through GetValueOrDefault. Plans that are neither get
        // nothing here.
        foreach (PerpetualAutoSession session in _multiPairSessions)
        {
            PerpetualAutoPlan plan = session.Plan;
            if (!(tickers.Contains(plan.First.Symbol) || tickers.Contains(plan.Second.Symbol)
                || books.Contains(plan.First.Symbol) || books.Contains(plan.Second.Symbol))) continue;
            if (plan.SecondOnly)
                ObserveSingleLegSignals(session);
            else if (plan.BothDirections)
                session.ObserveOpeningSignal(ReadMarketOpeningSignal(plan).GetValueOrDefault());
        }
        foreach (PriceRowData row in _venueMarketRows)
        {
            // Changes are OR-ed across both legs so a change on leg A is not lost when leg B
            // reports none, and the spread is recomputed once per row.
            bool changed = false;
            if (Touched(row.币种A))
                changed = ApplyLiveMarketPrice(row, true, MarketInstrumentA(row), now);
            if (Touched(row.币种B))
                changed |= ApplyLiveMarketPrice(row, false, MarketInstrumentB(row), now);
            if (changed)
                UpdateMarketVenueSpread(row);
        }
    }

    /// <summary>
    /// Returns whether the row's displayed price changed. A fresh live price wins; without one, a
    /// leg still showing a live price is reset to 0 with a LastTrade source so the old live value
    /// does not linger. A polled price is left alone and false is returned.
    /// </summary>
    private bool ApplyLiveMarketPrice(PriceRowData row, bool firstLeg, PerpetualInstrument instrument, DateTimeOffset now)
    {
        if (ReadLiveMarketVenuePrice(instrument, now) is { } price)
            return row.UpdateDisplayedPrice(firstLeg, price);
        if (row.DisplaysLivePrice(firstLeg))
            return row.UpdateDisplayedPrice(firstLeg, 0m, DisplayedPriceSource.LastTrade, 0L, null);
        return false;
    }

    /// <summary>
    /// Clock-driven pass over active rows: legs showing live prices go through
    /// ApplyLiveMarketPrice, which clears them once no fresh price exists, and other legs let the
    /// row expire its polled price at now.
    /// </summary>
    private void ExpireStaleMarketVenuePrices(DateTimeOffset now)
    {
        foreach (PriceRowData row in ReadActiveMarketVenueRows())
        {
            bool ExpireOrRefresh(bool firstLeg, PerpetualInstrument instrument) =>
                row.DisplaysLivePrice(firstLeg)
                    ? ApplyLiveMarketPrice(row, firstLeg, instrument, now)
                    : row.ExpirePolledPrice(firstLeg, now);
            // The non-short-circuit | evaluates both legs even when the first changed; with || leg
            // B would skip its refresh or expiry.
            if (ExpireOrRefresh(true, MarketInstrumentA(row)) | ExpireOrRefresh(false, MarketInstrumentB(row)))
                UpdateMarketVenueSpread(row);
        }
    }

    /// <summary>
    /// Returns null when no decision can be made: no BookMaximumAge, a missing book or quote rate,
    /// or an invalid book. Otherwise returns whether the paired book shows an opening direction for
    /// OpenSpread.
    /// </summary>
    private bool? ReadMarketOpeningSignal(PerpetualAutoPlan plan)
    {
        if (plan.BookMaximumAge is not { } age) return null;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A book counts as valid with a positive bid, no crossing (ask ≥ bid), age within the
        // limit, and no more than MaximumFutureBookSkew ahead of now. With a 2 s limit, a book
        // seen 1.5 s ago passes and one seen 2.5 s ago fails.
        bool Valid(MarketBookSnapshot book) =>
            book.Book.Bid > 0m && book.Book.Ask >= book.Book.Bid && now - book.ObservedAt <= age
            && book.ObservedAt - now <= PerpetualPairInspection.MaximumFutureBookSkew;
        // Second-only plans build their signal book from both instruments through
        // ReadSingleLegSignalBook and skip the two-book checks below.
        if (plan.SecondOnly)
        {
            if (ReadSingleLegSignalBook(plan.First.Instrument, plan.Second.Instrument, now, age) is not { } singleLegBook)
                return null;
            return singleLegBook.OpeningDirection(plan.OpenSpread).HasValue;
        }
        if (ReadMarketLiveBook(plan.First.Instrument) is not { } firstBook
            || ReadMarketLiveBook(plan.Second.Instrument) is not { } secondBook)
            return null;
        // Besides each book being valid, the two must be observed within the age limit of each
        // other: with a 2 s limit, books seen 0 s and 3 s ago differ by 3 s and yield null. Both
        // quote rates must also exist before either book is converted.
        if (!Valid(firstBook) || !Valid(secondBook)
            || (firstBook.ObservedAt - secondBook.ObservedAt).Duration() > age
            || ReadMarketQuoteRate(plan.First.Instrument, now) is not { } firstRate
            || ReadMarketQuoteRate(plan.Second.Instrument, now) is not { } secondRate)
            return null;
        // Each leg's book passes through its own quote rate's ConvertBook before pairing.
        PairedTradeBook book = new(firstRate.ConvertBook(firstBook.Book), secondRate.ConvertBook(secondBook.Book));
        return book.OpeningDirection(plan.OpenSpread).HasValue;
    }

    /// <summary>
    /// Legs on 币安 with a USDT suffix read the ibinance ticker, and OKX legs ending in -USDT-SWAP
    /// read the iokx book; any other leg, or a missing quote, falls back to the subscribed quote
    /// snapshot, which may be null.
    /// </summary>
    private MarketBookSnapshot? ReadMarketLiveBook(PerpetualInstrument leg)
    {
        if (leg.Exchange == "币安")
        {
            if (leg.Symbol.EndsWith("USDT", StringComparison.Ordinal)
                && ibinance.GetPrice(leg.Symbol) is { } ticker)
                return new MarketBookSnapshot(new PositionBook(ticker.Bid, ticker.Ask), ticker.ReceivedAt);
        }
        else if (leg.Exchange == "OKX")
        {
            if (leg.Symbol.EndsWith("-USDT-SWAP", StringComparison.Ordinal)
                && iokx.GetBook(leg.Symbol) is { } okxBook)
                return new MarketBookSnapshot(new PositionBook(okxBook.Bid, okxBook.Ask), okxBook.ReceivedAt);
        }
        return ReadSubscribedMarketQuote(leg)?.Snapshot;
    }

    /// <summary>
    /// Spread is A − B only when the row has no KCEX leg and both prices are positive, otherwise 0.
    /// For example 101.5 and 101.2 give 0.3; a B price of 0 gives 0.
    /// </summary>
    private static void UpdateMarketVenueSpread(PriceRowData row) =>
        row.价差 = !row.HasKcexLeg && row.最新价A > 0m && row.最新价B > 0m ? row.最新价A - row.最新价B : 0m;

    /// <summary>
    /// Name of the selected ranked venue when it is a MetaTrader venue, else null; the handlers
    /// below use it as their guard.
    /// </summary>
    private string? SelectedMetaTrader =>
        (lstRankedApiVenues.SelectedItem as RankedMarketVenue)?.Name is string venue
        && MetaTraderAccounts.IsMetaTrader(venue) ? venue : null;

    private void FillMetaTraderFields(string venue)
    {
        string[]? fields = MetaTraderAccounts.ReadFields(venue);
        // Stored fields are used only when there are exactly six; any other shape is treated as no
        // saved account, leaving inputs blank and the port at 443.
        fields = fields is { Length: 6 } ? fields : null;
        // Field order is login, password, host, port, fee, symbols, matching the array written in
        // SaveMetaTrader_Click.
        txtMetaTraderLogin.Text = fields?[0] ?? "";
        txtMetaTraderPassword.Password = fields?[1] ?? "";
        txtMetaTraderHost.Text = fields?[2] ?? "";
        txtMetaTraderPort.Text = fields?[3] ?? "443";
        txtMetaTraderFee.Text = fields?[4] ?? "";
        txtMetaTraderSymbols.Text = fields?[5] ?? "";
        // Save and verify stay disabled unless MetaTraderAccounts.IsPackaged holds, and the status
        // line then says the broker SDK is absent.
        btnSaveMetaTrader.IsEnabled = btnVerifyMetaTrader.IsEnabled = MetaTraderAccounts.IsPackaged;
        lblMetaTraderStatus.Text = MetaTraderAccounts.IsPackaged ? "" : "当前安装包未包含 MetaTrader 券商 SDK。";
    }

    private void SaveMetaTrader_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMetaTrader is not { } venue) return;
        // Broker settings cannot change while auto trading, multi-pair work, close-all, a market
        // venue action or any pending trade is running.
        if (自动交易 || _multiPairWorking || _closingAll || _marketVenueAction != null || _pendingTrades.Count > 0)
        {
            lblMetaTraderStatus.Text = "当前有交易任务在运行，请停止后再更改券商设置。"; return;
        }
        try
        {
            // Values go in the same six-slot order FillMetaTraderFields reads; every field but the
            // password and symbols is trimmed.
            MetaTraderAccounts.Save(venue, [
                txtMetaTraderLogin.Text.Trim(), txtMetaTraderPassword.Password,
                txtMetaTraderHost.Text.Trim(), txtMetaTraderPort.Text.Trim(),
                txtMetaTraderFee.Text.Trim(), txtMetaTraderSymbols.Text]);
            // The venue's existing stream gets an empty symbol list before
            // RefreshMarketVenueSubscriptions runs for the new settings.
            if (_marketBookStreams.TryGetValue(venue, out MarketBookSubscription? stream))
                stream.Symbols = [];
            RefreshMarketVenueSubscriptions();
            _nextMarketVenueBooks = _nextMarketEquity = default;
            lblMetaTraderStatus.Text = venue + " 券商设置已保存。";
        }
        catch (ArgumentException ex) { lblMetaTraderStatus.Text = ex.Message; }
        catch (Exception) { lblMetaTraderStatus.Text = venue + " 券商设置保存失败。"; }
    }

    private async void VerifyMetaTrader_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMetaTrader is not { } venue) return;
        btnVerifyMetaTrader.IsEnabled = false;
        lblMetaTraderStatus.Text = "正在验证 " + venue + " 券商账号与品种映射。";
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12));
        string result;
        try
        {
            MetaTraderVenue broker = MetaTraderAccounts.ReadVenue(venue);
            var contracts = await broker.ReadListedContractsAsync(timeout.Token).WaitAsync(timeout.Token);
            // Reports listed contracts over configured contracts, e.g. 18 of 20 mappings available
            // shows 18/20.
            result = $"券商登录成功，可用映射品种 {contracts.Count}/{broker.Contracts.Count}。";
        }
        catch (OperationCanceledException) { result = venue + " 券商登录超时。"; }
        catch (InvalidOperationException ex) { result = ex.Message; }
        catch (Exception) { result = venue + " 校验失败，请核对券商账号和服务器。"; }
        // If another venue was selected during the wait, the result is dropped so it is not shown
        // against the wrong venue.
        if (SelectedMetaTrader != venue) return;
        lblMetaTraderStatus.Text = result;
        btnVerifyMetaTrader.IsEnabled = true;
    }

    private void SetMetaTraderDirectoryPlatform(string platform)
    {
        // Re-selecting the same platform does nothing; a new platform cancels all directory work
        // and clears the server list and status.
        if (_metaTraderDirectoryPlatform == platform) return;
        _metaTraderDirectoryPlatform = platform;
        CancelMetaTraderDirectoryWork();
        cmbMetaTraderServers.ItemsSource = null;
        lblMetaTraderDirectoryStatus.Text = "";
        btnSearchMetaTrader.IsEnabled = true;
        RefreshMetaTraderServerActions();
    }

    /// <summary>
    /// Cancels and forgets all three operations; nulling the fields makes each in-flight method's
    /// reference check fail, so none of them updates the UI afterwards.
    /// </summary>
    private void CancelMetaTraderDirectoryWork()
    {
        _metaTraderSearch?.Cancel();
        _metaTraderSearch = null;
        _metaTraderProbe?.Cancel();
        _metaTraderProbe = null;
        _metaTraderLatency?.Cancel();
        _metaTraderLatency = null;
    }

    private async void SearchMetaTrader_Click(object sender, RoutedEventArgs e) => await SearchMetaTraderAsync();

    private async void MetaTraderSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the same search as the button; marking it handled stops further processing of
        // the key.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        await SearchMetaTraderAsync();
    }

    private async Task SearchMetaTraderAsync()
    {
        // Only one search runs at a time; a request while _metaTraderSearch is set is ignored, as
        // is an empty query.
        if (SelectedMetaTrader is not { } platform || _metaTraderSearch != null) return;
        string query = txtMetaTraderSearch.Text.Trim();
        if (query.Length == 0)
        {
            lblMetaTraderDirectoryStatus.Text = "请输入券商名或服务器名。";
            return;
        }
        using CancellationTokenSource request = new();
        // Publishes this run's source, then cancels any latency measurement because its rows are
        // about to be replaced.
        _metaTraderSearch = request;
        _metaTraderLatency?.Cancel();
        _metaTraderLatency = null;
        btnSearchMetaTrader.IsEnabled = false;
        cmbMetaTraderServers.ItemsSource = null;
        lblMetaTraderDirectoryStatus.Text = "正在搜索 " + platform + " 券商目录…";
        try
        {
            MetaTraderServer[] servers = await MetaTraderBrokerDirectory.SearchAsync(platform, query, request.Token);
            // A superseded search, for example after a platform switch nulled the field, discards
            // its results.
            if (!ReferenceEquals(_metaTraderSearch, request)) return;
            MetaTraderServerRow[] rows = servers.Select(server => new MetaTraderServerRow(server)).ToArray();
            cmbMetaTraderServers.ItemsSource = rows;
            lblMetaTraderDirectoryStatus.Text = servers.Length == 0
                ? "没有搜到可用服务器，请尝试券商英文名或手动填写。"
                : $"找到 {servers.Length} 个入口，请选与交易账号一致的服务器。";
            if (rows.Length > 0)
            {
                cmbMetaTraderServers.IsDropDownOpen = true;
                // Latency is measured without awaiting, so the drop-down opens at once and rows
                // fill in as measurements arrive.
                _ = MeasureMetaTraderResultsAsync(rows);
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(_metaTraderSearch, request))
                lblMetaTraderDirectoryStatus.Text = "券商目录响应超时，请重试。";
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidDataException)
        {
            // Network, JSON and data-format failures leave the list empty and suggest manual
            // entry; other OperationCanceledExceptions are reported as a directory timeout.
            if (ReferenceEquals(_metaTraderSearch, request))
                lblMetaTraderDirectoryStatus.Text = "券商目录暂时无法使用，可手动填写服务器。";
        }
        finally
        {
            // Only the run that still owns the field clears it and re-enables the button, so a
            // superseded run cannot undo a newer search's state.
            if (ReferenceEquals(_metaTraderSearch, request))
            {
                _metaTraderSearch = null;
                btnSearchMetaTrader.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Rows are grouped by host and port so each endpoint is measured once, at most eight at a
    /// time; five rows on three distinct endpoints make three measurements.
    /// </summary>
    private async Task MeasureMetaTraderResultsAsync(MetaTraderServerRow[] rows)
    {
        using CancellationTokenSource request = new();
        _metaTraderLatency = request;
        try
        {
            await Parallel.ForEachAsync(rows.GroupBy(row => (row.Server.Host, row.Server.Port)),
                new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = request.Token },
                async (group, token) =>
                {
                    var (_, latency) = await MetaTraderBrokerDirectory.MeasureLatencyAsync(group.First().Server, token);
                    // Results are applied on the dispatcher at background priority, and only rows
                    // still carrying the placeholder text get the value, so a latency already set
                    // by a probe is kept.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!ReferenceEquals(_metaTraderLatency, request)) return;
                        foreach (MetaTraderServerRow row in group.Where(row => row.Latency == "待测速"))
                            row.SetLatency(latency);
                    }, DispatcherPriority.Background, token);
                });
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        finally
        {
            // Only the current owner clears the field; a newer measurement's source stays in
            // place.
            if (ReferenceEquals(_metaTraderLatency, request)) _metaTraderLatency = null;
        }
    }

    private void MetaTraderServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing the selection cancels a probe of the previous server so its result cannot land
        // on the new one.
        _metaTraderProbe?.Cancel();
        _metaTraderProbe = null;
        RefreshMetaTraderServerActions();
    }

    private void RefreshMetaTraderServerActions()
    {
        // Returns early while lblMetaTraderProbe is still null, for instance if the selection
        // event fires before that control exists.
        if (lblMetaTraderProbe == null) return;
        bool selected = cmbMetaTraderServers.SelectedItem is MetaTraderServerRow;
        btnProbeMetaTraderServer.IsEnabled = btnUseMetaTraderServer.IsEnabled = selected;
        lblMetaTraderProbe.Text = "";
    }

    /// <summary>
    /// Only copies host and port into the inputs; nothing is stored until the settings are saved.
    /// </summary>
    private void UseMetaTraderServer_Click(object sender, RoutedEventArgs e)
    {
        if (cmbMetaTraderServers.SelectedItem is not MetaTraderServerRow row) return;
        MetaTraderServer server = row.Server;
        txtMetaTraderHost.Text = server.Host;
        txtMetaTraderPort.Text = server.Port.ToString(CultureInfo.InvariantCulture);
        lblMetaTraderDirectoryStatus.Text = "已填入 " + server.Name + "。点击「保存券商设置」应用。";
    }

    private async void ProbeMetaTraderServer_Click(object sender, RoutedEventArgs e)
    {
        // One probe at a time; its latency and IP details are applied only if this probe is still
        // the current one.
        if (cmbMetaTraderServers.SelectedItem is not MetaTraderServerRow row || _metaTraderProbe != null) return;
        using CancellationTokenSource request = new();
        _metaTraderProbe = request;
        btnProbeMetaTraderServer.IsEnabled = false;
        lblMetaTraderProbe.Text = "正在测量延迟并查询 IP 地区…";
        try
        {
            MetaTraderServerProbe probe = await MetaTraderBrokerDirectory.ProbeAsync(row.Server, request.Token);
            if (ReferenceEquals(_metaTraderProbe, request))
            {
                row.SetLatency(probe.Latency);
                lblMetaTraderProbe.Text = $"IP {probe.Ip}  ·  {probe.Latency}  ·  地区 {probe.Region}";
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        finally
        {
            // As with search, only the owning probe resets the field and re-enables the button.
            if (ReferenceEquals(_metaTraderProbe, request))
            {
                _metaTraderProbe = null;
                btnProbeMetaTraderServer.IsEnabled = true;
            }
        }
    }
    private void LoadPerpetualPairConfigurations()
    {
        // Workspace defaults are read once and kept for later calls.
        _perpetualWorkspaceDefaults ??= ReadPerpetualWorkspaceDraft();
        try
        {
            PerpetualPairConfiguration[] pairs = PerpetualPairConfigurationStore.ForCurrentUser.Read()
                .Where(pair => pair.SecondOnly == TradeOnlySecondLeg).ToArray();
            PerpetualPairConfiguration? pair = pairs.FirstOrDefault();
            ShowSavedPerpetualPairs(pairs, pair);
            // The first saved pair for the current mode is selected and applied; if applying fails
            // the status line keeps whatever TryApplyPerpetualPairConfiguration set.
            if (pair is not null && TryApplyPerpetualPairConfiguration(pair))
                lblSavedPerpetualPairs.Text = $"已加载上次保存的组合 · 共 {pairs.Length} 组";
            else if (pairs.Length == 0)
                lblSavedPerpetualPairs.Text = "暂无已保存组合。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only IO, access and JSON errors are caught here; the message is appended to the
            // status line.
            lblSavedPerpetualPairs.Text = "无法读取多所组合配置。" + ex.Message;
        }
    }

    private void SavePerpetualPair_Click(object sender, RoutedEventArgs e)
    {
        if (_multiPairManualWorking || _startingMultiPair) return;
        try
        {
            PerpetualInstrument first = ReadPairInstrument(cmbPairVenueA, txtPairSymbolA.Text);
            PerpetualInstrument second = ReadPairInstrument(cmbPairVenueB, txtPairSymbolB.Text);
            // Validation failures throw ArgumentException, which the catch below turns into a
            // status message.
            if (first.Exchange == second.Exchange)
                throw new ArgumentException("两腿须选择不同交易所。");
            // Single-leg mode also requires IsMarketVenuePair to accept the two legs.
            if (TradeOnlySecondLeg && !IsMarketVenuePair(first, second))
                throw new ArgumentException("单腿模式需要选择不同平台上的同一标的。");
            // Quantity must parse as positive; the open spread must parse as a decimal and not be
            // negative, so 0 is accepted.
            if (!PositionPnl.TryGetPositive(txtPerpetualQuantity.Text, out decimal quantity)
                || !decimal.TryParse(txtPerpetualOpenSpread.Text, out decimal openSpreadRate)
                || openSpreadRate < 0)
                throw new ArgumentException("请输入有效的币数和开仓价差。");
            PerpetualExitRules exits = ReadPerpetualExits(out decimal bridgeApyRate);
            // HTX margin is read only when a leg trades on HTX, otherwise left null; index 1 is
            // cross margin.
            bool? htxCross = first.Exchange == "HTX" || second.Exchange == "HTX"
                ? cmbPairHtxMargin.SelectedIndex == 1 : null;
            // KuCoin leverage is read only when a leg trades on KuCoin, otherwise left null.
            int? kucoinLeverage = first.Exchange == "KuCoin" || second.Exchange == "KuCoin"
                ? ReadKucoinIsolatedLeverage() : null;
            // Direction index 0 maps to true; SecondOnly records the mode so the lists can filter
            // by it.
            var configuration = new PerpetualPairConfiguration(first, second,
                cmbPerpetualDirection.SelectedIndex == 0, quantity, openSpreadRate, bridgeApyRate,
                htxCross, kucoinLeverage) { ExitRules = exits, SecondOnly = TradeOnlySecondLeg };
            // Save returns the full stored list; the count shown covers only configurations in the
            // current mode.
            var saved = PerpetualPairConfigurationStore.ForCurrentUser.Save(configuration);
            ShowSavedPerpetualPairs(saved, configuration);
            lblSavedPerpetualPairs.Text = $"已保存当前组合 · 共 {saved.Count(item => item.SecondOnly == TradeOnlySecondLeg)} 组";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or InvalidOperationException)
        {
            lblSavedPerpetualPairs.Text = "无法保存组合。" + ex.Message;
        }
    }

    private void LoadSavedPerpetualPair_Click(object sender, RoutedEventArgs e)
    {
        if (_multiPairManualWorking || _startingMultiPair
            || cmbSavedPerpetualPairs.SelectedItem is not PerpetualPairConfiguration pair) return;
        // Loading only applies parameters; trading must be re-ticked and confirmed.
        if (TryApplyPerpetualPairConfiguration(pair))
            lblSavedPerpetualPairs.Text = "已加载组合参数。交易须重新勾选并确认。";
    }

    private void RemoveSavedPerpetualPair_Click(object sender, RoutedEventArgs e)
    {
        if (_multiPairManualWorking || _startingMultiPair
            || cmbSavedPerpetualPairs.SelectedItem is not PerpetualPairConfiguration pair) return;
        // No is the default button, so a stray Enter does not delete.
        if (MessageBox.Show(this, "删除已保存的配置「" + pair.Label + "」？", "删除组合配置",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            var remaining = PerpetualPairConfigurationStore.ForCurrentUser.Remove(pair);
            ShowSavedPerpetualPairs(remaining, remaining.FirstOrDefault());
            // If an entry with the same strategy as the removed one is still present, the user is
            // asked to choose again instead of being told the delete succeeded.
            lblSavedPerpetualPairs.Text = remaining.Any(existing => existing.SameStrategy(pair))
                ? "配置已更新，请重新选择要删除的项。"
                : $"已删除配置 · 共 {remaining.Count(item => item.SecondOnly == TradeOnlySecondLeg)} 组";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            lblSavedPerpetualPairs.Text = "无法删除配置。" + ex.Message;
        }
    }

    /// <summary>
    /// Lists only configurations matching the current mode; the requested selection is kept if it
    /// matches, otherwise the first entry is chosen, and load and remove are enabled only when the
    /// list is non-empty.
    /// </summary>
    private void ShowSavedPerpetualPairs(
        IReadOnlyList<PerpetualPairConfiguration> pairs, PerpetualPairConfiguration? selected)
    {
        PerpetualPairConfiguration[] filtered = pairs.Where(pair => pair.SecondOnly == TradeOnlySecondLeg).ToArray();
        cmbSavedPerpetualPairs.ItemsSource = filtered;
        cmbSavedPerpetualPairs.SelectedItem = selected?.SecondOnly == TradeOnlySecondLeg
            ? selected : filtered.FirstOrDefault();
        bool hasPairs = filtered.Length > 0;
        btnLoadSavedPerpetualPair.IsEnabled = btnRemoveSavedPerpetualPair.IsEnabled = hasPairs;
    }
}

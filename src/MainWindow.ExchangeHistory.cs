/*
 * Runs the history query and position-pair panels of the main window. A history query is validated
 * into a HistoryRequest and both legs are read at once under a linked token. The user can cancel
 * that token, window shutdown cancels it, and it times out after 90 seconds. Fills, matched closed
 * pairs and CoinW orders are then shown, unless a newer query or context change has replaced this
 * one. The position panels rebuild their pair filter from the displayed market rows and poll both
 * legs with a throttle. _positionPairQuery serves both as the in-flight marker and as the handle
 * used to cancel the read.
 */
using System.Windows;
using System.Windows.Controls;

namespace bianokxnew;

public partial class MainWindow
{
 /// <summary>
 /// A box equal to txtHistoryBinance takes the first venue and any other box takes the second. The
 /// list merges known symbols, symbols from the fills in the grid, CoinW order symbols (for CoinW
 /// only) and the current text. Blank entries are dropped, duplicates are removed ignoring case,
 /// and the result is sorted.
 /// </summary>
 private void HistorySymbols_DropDownOpened(object sender, System.EventArgs e)
 {
  if (sender is not ComboBox box) return;
  var exchanges = ReadHistoryVenues();
  var exchange = box == txtHistoryBinance ? exchanges.Item1 : exchanges.Item2;
  if (exchange is null) return;
  var current = box.Text;
  var fillSymbols = (dgHistory.ItemsSource as IEnumerable<TradeFill> ?? []).Where(fill => fill.Exchange == exchange).Select(fill => fill.Symbol);
  if (exchange == "CoinW") fillSymbols = fillSymbols.Concat((dgCoinwHistory.ItemsSource as IEnumerable<CoinwTradeOrder> ?? []).Select(order => order.Symbol));
  box.ItemsSource = KnownHistorySymbols(exchange).Concat(fillSymbols)
   .Append(current).Where(symbol => !string.IsNullOrWhiteSpace(symbol))
   .Distinct(System.StringComparer.OrdinalIgnoreCase).Order().ToArray();
  // Text is set again after replacing ItemsSource so the value the user typed stays in the box.
  box.Text = current;
 }

 /// <summary>
 /// Returns the venue-normalized text when it is empty or already a known contract on this
 /// exchange. Otherwise it tries reading it as a "币安", "OKX" or "HTX" contract. The first venue
 /// that yields a base asset wins, and that asset is mapped to this exchange's contract. When no
 /// mapping is found, the raw text is returned.
 /// </summary>
 internal static string NormalizeHistorySymbol(string exchange, string input)
 {
  var raw = NormalizeVenueContract(exchange, input);
  string Resolve(string asset) => GuessMarketContract(exchange, asset) is { Length: > 0 } contract ? contract : raw;
  if (raw.Length == 0 || PublicFuturesMarkets.BaseAsset(new PerpetualInstrument(exchange, raw)) is not null) return raw;
  foreach (var source in new[] { "币安", "OKX", "HTX" })
  {
   if (PublicFuturesMarkets.BaseAsset(new PerpetualInstrument(source, raw)) is { } converted) return Resolve(converted);
  }
  // Plain ASCII letters and digits are treated as a bare asset name. Anything else is returned
  // unchanged.
  return raw.All(char.IsAsciiLetterOrDigit) ? Resolve(raw) : raw;
 }

 /// <summary>
 /// Returns null, with invalid set, whenever a check fails. A later check can overwrite an earlier
 /// message, so the different-exchange check runs last and its message wins.
 /// </summary>
 private HistoryRequest ReadHistoryRequest(out string? invalid)
 {
  invalid = null;
  bool all = historyScope.SelectedIndex == 0;
  var exchanges = ReadHistoryVenues();
  (PerpetualInstrument First, PerpetualInstrument Second) legs;
  if (historySelectedPair.IsSelected)
  {
   if (cmbHistoryPair.SelectedItem is not PriceRowData row)
   {
    invalid = "请选择合约组合。";
    return null;
   }
   legs = HistoryInstruments(row);
   if (legs.First.Symbol.Length == 0 || legs.Second.Symbol.Length == 0) invalid = "请选择包含两腿合约的组合。";
  }
  else
  {
   if (exchanges.Item1 is null || exchanges.Item2 is null)
   {
    invalid = "请在行情监控选择要查询的两家交易所。";
    return null;
   }
   // In all-symbols mode both symbols stay empty, which stands for every contract on that venue.
   legs = (new(exchanges.Item1, all ? "" : NormalizeHistorySymbol(exchanges.Item1, txtHistoryBinance.Text)),
    new(exchanges.Item2, all ? "" : NormalizeHistorySymbol(exchanges.Item2, txtHistoryOKX.Text)));
   if (!all && legs.First.Symbol.Length == 0 && legs.Second.Symbol.Length == 0) invalid = "请至少填写一家交易所的品种。";
  }
  if (legs.First.Exchange == legs.Second.Exchange) invalid = "请选择两家不同的交易所。";
  // Skipped in all-symbols mode. Only a non-empty symbol whose base asset this venue does not
  // recognise is rejected.
  if (!all && invalid is null && new[] { legs.First, legs.Second }.Any(leg => leg.Symbol.Length > 0 && PublicFuturesMarkets.BaseAsset(leg) is null))
   invalid = "请输入对应交易所的永续合约品种。";
  // Index 0 gives 1 day, index 1 gives 3 days, and any other index gives 7 days.
  int days = historyPeriod.SelectedIndex switch { 0 => 1, 1 => 3, _ => 7 };
  return invalid is null ? new HistoryRequest(legs.First, legs.Second, all, days) : null;
 }

 /// <summary>
 /// Lists both venues in all-symbols mode. Otherwise it joins only the legs that have a symbol.
 /// </summary>
 private static string DescribeHistoryScope(HistoryRequest request) => request.All
  ? $"{request.First.Exchange} / {request.Second.Exchange} · 全部品种"
  : string.Join(" / ", new[] { request.First, request.Second }.Where(leg => leg.Symbol.Length > 0));

 private async void QueryHistory_Click(object sender, RoutedEventArgs e) =>
  await QuerySelectedHistoryAsync();

 /// <summary>
 /// Also acts as the cancel button. While a read is running, a click cancels it. A further click
 /// before it finishes does nothing.
 /// </summary>
 private async Task QuerySelectedHistoryAsync()
 {
  if (_historyRead is { } running)
  {
   if (running.IsCancellationRequested) return;
   btnQueryHistory.Content = "正在取消…";
   btnQueryHistory.IsEnabled = false;
   lblHistoryStatus.Text = "正在取消成交查询…";
   running.Cancel();
   return;
  }
  UpdateHistoryVenueLabels();
  if (_historyContext is not { } request) return;
  // These configured pairs are only used to match fills across venues in all-symbols mode.
  var configured = DisplayedMarketRows.Select(HistoryInstruments)
   .Concat(ReadConfiguredSymbols().Select(row => (new PerpetualInstrument("币安", row.Binance), new PerpetualInstrument("OKX", row.Okx)))).ToArray();
  var binanceSymbols = request.All ? KnownHistorySymbols("币安").ToArray() : [];
  var to = DateTimeOffset.UtcNow;
  // The added millisecond moves the start just past the exact boundary. With Days = 3 the window
  // covers 3 days minus 1 ms, ending now.
  var from = to.AddDays(-request.Days).AddMilliseconds(1);
  // Three nested tokens: historyRead is the user's cancel, stopped adds the window-wide stop, and
  // timeout adds the 90-second limit.
  using var historyRead = new CancellationTokenSource();
  using var stopped = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token, historyRead.Token);
  using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token);
  timeout.CancelAfter(TimeSpan.FromSeconds(90));
  _historyRead = historyRead;
  historyFilters.IsEnabled = false; btnQueryHistory.Content = "取消查询";
  var scope = DescribeHistoryScope(request);
  lblHistoryStatus.Text = $"正在查询 {scope}…";
  // The snapshot is compared after the await to detect a context change during the read.
  var contextVersion = _historyContextVersion;
  var sweepProgress = new Dictionary<string, string>(StringComparer.Ordinal);
  try
  {
   var legs = await Task.WhenAll(new[] { request.First, request.Second }.Select(leg => ReadPerpetualLegHistoryAsync(leg,
    from, to, request.All, timeout, binanceSymbols, stopped, historyRead, contextVersion, sweepProgress, scope)));
   // Results are dropped if the window is stopping, another query has replaced this one, or the
   // history context has moved on.
   if (_marketVenueStop.IsCancellationRequested || !ReferenceEquals(_historyRead, historyRead) || _historyContextVersion != contextVersion) return;
   var fills = legs.SelectMany(result => result.Fills).OrderByDescending(fill => fill.Time).ToArray();
   var coinwOrders = legs.SelectMany(result => result.CoinwSearchedOrders).ToArray();
   bool cancelled = historyRead.IsCancellationRequested;
   // A cancel that produced nothing keeps the previous grids and reuses their saved status text.
   if (cancelled && fills.Length == 0 && coinwOrders.Length == 0)
   {
    bool hadResult = (dgHistory.ItemsSource as TradeFill[])?.Length > 0 ||
     (dgCoinwHistory.ItemsSource as CoinwTradeOrder[])?.Length > 0;
    lblHistoryStatus.Text = hadResult ? "已取消查询 · 保留上一次结果 · " + _lastHistoryResultStatus : "已取消查询 · " + scope;
    return;
   }
   // A cancelled or incomplete leg marks the whole result as failed, which turns off pair matching
   // below.
   bool failed = cancelled || legs.Any(result => result.Incomplete);
   ShowHistoryResults(request, configured, fills, coinwOrders, failed,
    cancelled, string.Join(" · ", legs.Select(result => result.Problem).OfType<string>()));
  }
  finally
  {
   FinishHistoryRead(historyRead);
  }
 }

 private void ShowHistoryResults(HistoryRequest request,
  IEnumerable<(PerpetualInstrument First, PerpetualInstrument Second)> configured,
  TradeFill[] fills, CoinwTradeOrder[] coinwOrders,
  bool failed, bool cancelled, string legStatus)
 {
  // Moves away from the CoinW tab before it is collapsed, so a hidden tab is never left selected.
  if (coinwOrders.Length == 0 && historyResultsTabs.SelectedItem == coinwHistoryTab)
   historyResultsTabs.SelectedIndex = 0;
  coinwHistoryTab.Visibility = coinwOrders.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
  dgCoinwHistory.ItemsSource = coinwOrders.Length > 0 ? coinwOrders : null;
  IReadOnlyList<ClosedTradePair> pairs = [];
  // Pairs are only matched from a complete set of fills. All-symbols mode matches across the
  // configured pairs; otherwise it matches the two requested legs.
  if (!failed)
   pairs = request.All
    ? TradePairHistory.MatchVenuePairs(fills, request.First.Exchange, request.Second.Exchange, configured)
    : TradePairHistory.MatchVenuePair(fills, request.First, request.Second);
  var matched = pairs.SelectMany(pair => pair.Fills).ToArray();
  dgHistory.ItemsSource = fills; dgHistoryPairs.ItemsSource = pairs;
  var scope = $"{DescribeHistoryScope(request)} · 最近 {request.Days} 天";
  lblHistoryStatus.Text = (cancelled ? "已取消查询 · 显示本次已取得的成交 · " : "") + scope +
   " · " + legStatus;
  // Fills outside any closed pair are counted. For example, 10 fills with 6 matched gives 4.
  int unclosed = fills.Length - matched.Length;
  if (failed && fills.Length > 0) lblHistoryStatus.Text += " · 查询不完整，已平仓组合待核对，见分笔明细";
  else if (unclosed > 0) lblHistoryStatus.Text += $" · {unclosed} 笔未归入已平仓组合，见分笔明细";
  // Saved so that a later cancel with no results can still describe the grids that stay on screen.
  _lastHistoryResultStatus = scope + (failed ? " · 查询不完整" : "");
  lblHistoryPnl.Text = fills.Length == 0 && coinwOrders.Length > 0 ? "CoinW 手续费及净盈亏见订单成交汇总。" :
   pairs.Count == 0 ? TradeFill.SummarizeUsdt(fills, failed) : $"已平仓组合 {pairs.Count} 组 · {TradeFill.SummarizeUsdt(matched, failed)}";
  // With fills but no pairs, the tab at index 1 is selected. When CoinW orders exist, the CoinW
  // tab is chosen instead.
  if (pairs.Count == 0 && fills.Length > 0) historyResultsTabs.SelectedIndex = 1;
  if (coinwOrders.Length > 0) historyResultsTabs.SelectedItem = coinwHistoryTab;
 }

 /// <summary>
 /// Rebuilds the pair filter with rows that match both selected venues and have both symbols. It
 /// reselects the previous row by reference, or falls back to the first item.
 /// </summary>
 private void RefreshPositionFilters()
 {
  if (cmbPositionPairs is null) return;
  var first = SelectedPerpetualVenue(cmbMarketVenueA); var second = SelectedPerpetualVenue(cmbMarketVenueB);
  var previous = (cmbPositionPairs.SelectedItem as ComboBoxItem)?.Tag as PriceRowData;
  // While this flag is set, PositionPair_SelectionChanged ignores the selection changes caused by
  // clearing and refilling the list.
  _refreshingPositionFilters = true;
  try
  {
   cmbPositionPairs.Items.Clear();
   cmbPositionPairs.Items.Add(new ComboBoxItem { Content = "全部持仓" });
   foreach (var row in DisplayedMarketRows.Where(row =>
    row.MarketExchangeA == first && row.交易所B == second && row.币种A.Length > 0 && row.币种B.Length > 0))
    cmbPositionPairs.Items.Add(new ComboBoxItem { Content = row.MarketPairLabel, Tag = row });
   cmbPositionPairs.SelectedItem = cmbPositionPairs.Items.OfType<ComboBoxItem>()
    .FirstOrDefault(item => previous is not null && item.Tag == previous) ?? cmbPositionPairs.Items[0];
  }
  finally
  {
   _refreshingPositionFilters = false;
  }
  UpdatePositionPairScope();
 }

 private PositionPairTarget ReadPositionPairTarget()
 {
  // Returns null when no account pair is selected. The chosen row is used only if it still matches
  // both venues; otherwise both legs carry an empty symbol, meaning all positions.
  if (ReadAccountClearSelection() is not var (first, second)) return null;
  if (cmbPositionPairs.SelectedItem is ComboBoxItem item && item.Tag is PriceRowData row &&
      row.MarketExchangeA == first && row.交易所B == second && row.币种A.Length > 0 && row.币种B.Length > 0)
   return new PositionPairTarget(
    new PerpetualInstrument(row.MarketExchangeA, row.币种A), MarketInstrumentB(row));
  return new PositionPairTarget(new PerpetualInstrument(first, ""), new PerpetualInstrument(second, ""));
 }

 /// <summary>
 /// Always covers all symbols on the two selected venues.
 /// </summary>
 private PositionPairTarget ReadMarketToolbarPair() =>
  ReadAccountClearSelection() is var (first, second)
   ? new PositionPairTarget(new PerpetualInstrument(first, ""), new PerpetualInstrument(second, ""))
   : null;

 /// <summary>
 /// The choice is stored only once settings persistence is ready. The view update waits until both
 /// views exist.
 /// </summary>
 private void PositionMode_Checked(object sender, RoutedEventArgs e)
 {
  if (_settingsPersistenceReady)
  {
   _separatePositionsSelected = sender == separatePositionsToggle;
   MarkUiSettingsChanged();
  }
  if (selectedPositionCombinedView is null || selectedPositionView is null) return;
  UpdatePositionViews();
 }

 private void UpdatePositionViews()
 {
  legacyPositionViews.Visibility = Visibility.Collapsed;
  UpdateAccountClearButtons();
  selectedPositionCombinedView.Visibility = pairedPositionsToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
  selectedPositionView.Visibility = separatePositionsToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
 }

 /// <summary>
 /// Ignores events raised by nested elements or during a filter rebuild. A read starts only when
 /// the positions tab is showing.
 /// </summary>
 private async void PositionPair_SelectionChanged(object sender, SelectionChangedEventArgs e)
 {
  if (_refreshingPositionFilters || e.OriginalSource != sender) return;
  UpdatePositionPairScope();
  if (positionsTab?.IsSelected == true && IsLoaded)
   await RefreshPositionPairViewAsync();
 }

 /// <summary>
 /// The field is cleared before cancelling, so a new read can start at once without waiting for the
 /// old one's finally block.
 /// </summary>
 private void CancelPositionPairRead()
 {
  var cancellation = _positionPairQuery;
  _positionPairQuery = null;
  cancellation?.Cancel();
 }

 private void UpdatePositionPairScope()
 {
  // Guards against calls made before every control referenced here has been created.
  if (selectedPositionCombinedView is null || selectedPositionView is null || txtSelectedPositionB is null ||
      cmbPositionPairs is null || cmbMarketVenueA is null || cmbMarketVenueB is null) return;
  var target = ReadPositionPairTarget();
  // An all-symbols target monitors every displayed row on the two venues. A specific target
  // monitors no extra pairs.
  var pairs = target?.First is { Symbol.Length: 0 } ? DisplayedMarketRows
   .Where(row => row.MarketExchangeA == target.First.Exchange && row.交易所B == target.Second.Exchange &&
    row.币种A.Length > 0 && row.币种B.Length > 0)
   .Select(row => new PositionPairTarget(new PerpetualInstrument(row.MarketExchangeA, row.币种A), MarketInstrumentB(row)))
   .ToArray() : Array.Empty<PositionPairTarget>();

  static string DescribePositionTarget(PerpetualInstrument? instrument) =>
   instrument is not { } leg ? "—" : leg.Symbol.Length != 0 ? leg.ToString() : leg.Exchange;

  // Nothing changes when the target and monitored pairs are the same and something is already
  // shown.
  if (target == _positionPairRequested && pairs.SequenceEqual(_positionMonitorPairs) &&
      (target is not null || txtCombinedPositions.Text.Length > 0)) return;
  CancelPositionPairRead();
  _positionPairRequested = target;
  _positionMonitorPairs = pairs;
  // Resetting the poll time lets the next refresh run at once and show its placeholder.
  _nextPositionPairPoll = default;
  lblSelectedPositionA.Text = DescribePositionTarget(target?.First);
  lblSelectedPositionB.Text = DescribePositionTarget(target?.Second);
  txtSelectedPositionA.Text = txtSelectedPositionB.Text = txtCombinedPositions.Text =
   target is null ? "请在行情监控选择两家不同的交易所。" : "待查询…";
  UpdatePositionViews();
 }

 /// <summary>
 /// Exits when there is no target, a read is already running, or the window is stopping. Unless
 /// forced, it also waits for the throttle time.
 /// </summary>
 private async Task RefreshPositionPairViewAsync(bool force = false)
 {
  UpdatePositionPairScope();
  var target = _positionPairRequested;
  if (target is null || _positionPairQuery is not null || _marketVenueStop.IsCancellationRequested) return;
  var now = DateTimeOffset.UtcNow;
  if (!force && now < _nextPositionPairPoll) return;
  // The placeholder appears only on forced or first reads, so routine polls keep the last values
  // visible.
  if (force || _nextPositionPairPoll == default)
  {
   txtSelectedPositionA.Text = txtSelectedPositionB.Text = txtCombinedPositions.Text = "查询中…";
  }
  bool allSymbols = target.First.Symbol.Length == 0;
  var pairs = _positionMonitorPairs;
  // Polling slows to every 20 seconds when all symbols are read from a venue listed in
  // HasBulkPositions; otherwise it runs every 5 seconds.
  bool conservativeAllPairs = allSymbols && (HasBulkPositions(target.First.Exchange) || HasBulkPositions(target.Second.Exchange));
  _nextPositionPairPoll = now.AddSeconds(conservativeAllPairs ? 20 : 5);
  using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_marketVenueStop.Token);
  timeout.CancelAfter(TimeSpan.FromSeconds(14));
  _positionPairQuery = timeout;
  try
  {
   var query = new PositionPairQuery { window = this, timeout = timeout, all = allSymbols, target = target, pairs = pairs };
   // Each leg shows "querying" until its own read lands.
   var display = new PositionPairDisplay { first = new PositionLegResult(null, "查询中…", null, true), query = query };
   // Both legs start from the same placeholder result until their own reads replace it.
   display.second = display.first;

   // The legs are read in parallel. The boolean tells RefreshLegAsync which side of the display it
   // fills.
   await Task.WhenAll(
    display.RefreshLegAsync(target.First, pairs.Select(pair => pair.First.Symbol), true),
    display.RefreshLegAsync(target.Second, pairs.Select(pair => pair.Second.Symbol), false));
  }
  finally
  {
   // The field is cleared only if no other read has replaced it.
   if (_positionPairQuery == timeout) _positionPairQuery = null;
  }
 }

 /// <summary>
 /// The exchange name must exactly match one in this fixed list; the comparison is case-sensitive.
 /// </summary>
 private static bool HasBulkPositions(string exchange) => exchange is
  "MT4" or "MT5" or "OKX" or "HTX" or "币安" or "XT" or "Bitget" or "Toobit" or "KuCoin" or "Zoomex" or "Phemex" or
  "CoinEx" or "Bitrue" or "Kraken" or "Bybit" or "BingX" or "BYDFi" or "CoinW" or "Aster" or "LBank" or "edgeX" or "Gate" or "MEXC" or
  "WEEX" or "dYdX" or "GRVT" or "Hyperliquid" or "WhiteBIT" or "Deepcoin" or "Backpack" or "Bitfinex" or "Pacifica" or
  "Extended" or "Deribit" or "OrangeX" or "Bitunix" or "BitMart" or "Orderly" or "Paradex" or "Lighter" or "CoinUp.io" or "Crypto.com";
}

/*
 * Ranks market-scan results, adds a scanned pair to monitoring, fills the venue pickers and turns
 * typed contract names into each exchange's own format. A scan row's add button either opens a
 * menu of its matching pairs or calls AddScannedPairAsync directly. That method sends a
 * Binance-first, OKX-second pair down the legacy price-row path and every other pair down the
 * venue-row path. New venue rows then pass through SyncDisplayedMarketRows, which renumbers the
 * combined list and refreshes subscriptions. When a venue picker changes, the contract in the text
 * box is carried over to the new venue by way of its base asset. ReadMarketVenueContractsAsync
 * picks a contract-list source by exchange name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuService = System.Windows.Controls.ContextMenuService;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontStyles = System.Windows.FontStyles;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;

namespace bianokxnew
{
public partial class MainWindow : Window
{
    private void UpdateMarketScanRanking()
    {
        // Returns early while any of the two grids or the rank picker is still null, so selection
        // events raised before those controls exist do nothing.
        if (dgMarketScan == null || dgMarketCandidates == null || cmbMarketScanRank == null) return;

        // Rank index 0 shows the candidate grid as it is; index 1 or 2 shows the per-quote ranking
        // instead, with the third Rank argument true only for index 2.
        var byTotal = cmbMarketScanRank.SelectedIndex == 0;
        dgMarketCandidates.Visibility = byTotal ? Visibility.Visible : Visibility.Collapsed;
        dgMarketScan.Visibility = byTotal ? Visibility.Collapsed : Visibility.Visible;
        if (byTotal)
        {
            dgMarketCandidates.ItemsSource = _marketCandidates;
            return;
        }
        // Each candidate adds two entries, one per leg, so a contract with legs X/A and Y/B can be
        // found from the scan row for X/A and from the row for Y/B.
        var matches = _marketCandidates
            .SelectMany(item => new[]
            {
                (item.Contract.First, item.Contract),
                (item.Contract.Second, item.Contract)
            })
            .ToLookup(item => item.Item1, item => item.Item2);
        // A lookup returns an empty sequence for a missing key, so a quote that appears in no
        // candidate gets an empty Pairs array rather than null.
        dgMarketScan.ItemsSource = MarketScanner.Rank(_marketScanQuotes, null,
                cmbMarketScanRank.SelectedIndex == 2)
            .Select(row => row with
            {
                Pairs = matches[new PerpetualInstrument(row.Exchange, row.Quote.Symbol)].ToArray()
            })
            .ToArray();
    }

    /// <summary>
    /// With more than one matching pair the button opens a menu and the user picks one. Otherwise a
    /// candidate adds its contract and a scan row adds its first pair. A row with no pairs yields
    /// null and nothing happens.
    /// </summary>
    private async void AddScannedPair_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { } button) return;
        if (button.DataContext is MarketScanRow { Pairs: { Length: > 1 } pairs })
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var option in pairs)
            {
                var item = new MenuItem { Header = option.ToString() };
                // Each foreach iteration has its own option variable, so every menu item adds the
                // pair it was built for.
                item.Click += async (_, _) => await AddScannedPairAsync(option);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
            return;
        }
        var scanPair = button.DataContext switch
        {
            MarketCandidate candidate => candidate.Contract,
            MarketScanRow row => row.Pairs.FirstOrDefault(),
            _ => null
        };
        if (scanPair != null)
            await AddScannedPairAsync(scanPair);
    }
    /// <summary>
    /// Only Binance as first leg with OKX as second takes the legacy path further down. Any other
    /// pairing, including OKX first and Binance second, becomes a venue row built from the two
    /// instruments.
    /// </summary>
    private async Task AddScannedPairAsync(MarketScanPair scanPair)
    {
        if (!IsLegacyMarketSelection(scanPair.First.Exchange, scanPair.Second.Exchange))
        {
            var (first, second) = scanPair;
            var venuePair = new SavedMarketVenuePair(first, second, new(
                first.Symbol, second.Symbol, "", "0", "", "", "", true, false, false, false));
            var venueRow = AddVenueMarketRow(venuePair);
            // A null row means nothing was added; the status text reports it as a duplicate or a
            // contract format that did not match.
            if (venueRow == null)
            {
                lblMarketAddStatus.Text = "该组合已在行情监控，或合约格式不匹配。";
                return;
            }
            // The displayed list is rebuilt before the new row is selected, so the selection
            // targets a row that is already listed.
            SyncDisplayedMarketRows();
            dgPrices.SelectedItem = venueRow;
            _nextMarketVenueBooks = default;
            // Presetting runs only for rows that can trade; other rows show reference or public
            // quotes only, as the status text spells out.
            if (venueRow.IsTradingAvailable)
                await PresetMarketVenuePairAsync(venueRow);
            lblMarketAddStatus.Text = venueRow.IsTradingAvailable
                ? $"已添加 {scanPair}。{venueRow.MarketOperationStatus}"
                : venueRow.HasKcexLeg ? $"已添加 {scanPair} 的参考行情。" : $"已添加 {scanPair} 的公开行情。此组合暂不可下单。";
            return;
        }

        var symbolA = scanPair.First.Symbol;
        var symbolB = scanPair.Second.Symbol;
        // _marketAdds holds pairs whose add is in progress, so a second click on the same pair
        // returns here. The finally block removes the pair only for the call that added it.
        if (!_marketAdds.Add(scanPair)) return;
        var label = scanPair.ToString();
        try
        {
            // Checks for an existing row before any network request is made.
            if (PriceRows.Any(e => e.币种A == symbolA && e.币种B == symbolB))
            {
                lblMarketAddStatus.Text = label + " 已在行情表中。";
                return;
            }
            lblMarketAddStatus.Text = "正在获取 " + label + " 的下单规则和手续费…";
            // The rule lookup must return a full three-part result; anything else, null included,
            // stops the add and reports that rules for both sides were not obtained.
            if (await ReadNewPairRulesAsync(symbolA, symbolB) is not
                    (var binanceRule, var okxRule, var contract))
            {
                lblMarketAddStatus.Text = label + " 未取得两边下单规则。";
                return;
            }
            // Both parts of the default size must be non-null. The first is written into the trade
            // input, and both go to the fee preview.
            if (PairedOrderQuantity.DefaultSize(
                binanceRule, okxRule, contract) is not ({ } lowQuote, { } quote))
            {
                lblMarketAddStatus.Text = label + " 暂时无法确定有效的两倍配对最低量，请手动添加。";
                return;
            }
            var input = FormatTradeInput(lowQuote);
            var preview = new PriceRowData { 币种A = symbolA, 币种B = symbolB, 交易量 = input };
            await LoadOrderFeePreviewAsync(preview, input, lowQuote, (lowQuote, quote),
                binanceRule, okxRule, contract);
            // The parameters count as measured only when the fee preview produced thresholds. The
            // same flag sets two of the saved configuration's switches.
            var measured = preview.手续费填充阈值.HasValue;
            if (preview.手续费填充阈值 is { } thresholds)
                ApplyFeeThresholds(preview, thresholds);
            var saved = new SymbolConfiguration(symbolA, symbolB, preview.设开仓价差, "0",
                input, preview.止盈金额, preview.止损金额, false, measured, measured, false);
            // The awaits above can outlast the window, so no row is added once it is no longer
            // loaded.
            if (!IsLoaded) return;
            // The row can still be rejected as a duplicate here if the same pair was added while
            // the awaits were running.
            if (!AddPriceRow(saved))
            {
                lblMarketAddStatus.Text = label + " 已在行情表中。";
                return;
            }
            lblMarketAddStatus.Text = measured
                ? "已添加 " + label + "，已按成本倍数填入参数。"
                : "已添加 " + label + " ，币数为两倍配对最低量。手续费参数待填写。";
            Logger.Log(lblMarketAddStatus.Text);
            // Price subscriptions for both legs start only after the row exists; the first symbol
            // goes to the Binance client and the second to the OKX client.
            await Task.WhenAll(bianokxnenw.ibinance.SubscribePriceAsync(symbolA),
                bianokxnenw.iokx.SubscribePriceAsync(symbolB));
        }
        catch (Exception ex)
        {
            // Any failure, including one from the subscriptions, ends in a short status and a
            // logged message.
            lblMarketAddStatus.Text = label + " 添加失败，见交易日志。";
            Logger.Log(label + " 自动添加失败：" + ex.Message);
        }
        finally
        {
            _marketAdds.Remove(scanPair);
        }
    }

    /// <summary>
    /// The file sits beside the executable, not in the per-user data folder that
    /// RestorePreviousMarketVenue reads from.
    /// </summary>
    private static string MarketVenuePairPath => Path.Combine(AppContext.BaseDirectory,
        "market-venue-pairs.json");
    /// <summary>
    /// Rebuilds the displayed list with legacy rows first and venue rows after, numbered from 1.
    /// With three legacy rows and two venue rows, the venue rows get 4 and 5. Both selections are
    /// saved before Clear and restored only if the row is still listed.
    /// </summary>
    private void SyncDisplayedMarketRows()
    {
        var selectedRow = dgPrices.SelectedItem as PriceRowData;
        var selectedHistoryPair = cmbHistoryPair.SelectedItem as PriceRowData;
        // The flag stays true while the history picker's source changes and is reset in finally
        // even if the rebuild throws.
        _rebuildingHistoryPairs = true;
        try
        {
            DisplayedMarketRows.Clear();
            foreach (var row in PriceRows.Concat(_venueMarketRows))
            {
                row.序号 = DisplayedMarketRows.Count + 1;
                DisplayedMarketRows.Add(row);
            }
            if (selectedHistoryPair != null
                && DisplayedMarketRows.Contains(selectedHistoryPair))
            {
                cmbHistoryPair.SelectedItem = selectedHistoryPair;
            }
        }
        finally
        {
            _rebuildingHistoryPairs = false;
        }
        if (selectedRow != null && DisplayedMarketRows.Contains(selectedRow))
            dgPrices.SelectedItem = selectedRow;
        RefreshPositionFilters();
        UpdateHistoryVenueLabels(null);
        RefreshMarketVenueSubscriptions();
    }

    /// <summary>
    /// A venue must be known to RankedMarketVenues and not retired.
    /// </summary>
    private static bool IsMarketVenue(string exchange)
    {
        return RankedMarketVenues.Contains(exchange) && !RankedMarketVenues.IsRetired(exchange);
    }

    /// <summary>
    /// Fills the four market pickers with non-retired venues, defaulting A to 币安 and B to OKX. It
    /// adds unlisted non-MetaTrader venues to the public futures picker and inserts MetaTrader
    /// venues into the pair pickers right after OKX. The B pickers' saved choices are restored last
    /// so they override the defaults.
    /// </summary>
    private void InitializeRankedMarketVenues()
    {
        var venues = RankedMarketVenues.All.Where(venue => !venue.IsRetired).ToArray();
        foreach (var (picker, selected) in new[]
        {
            (cmbMarketVenueA, "币安"), (cmbMarketVenueB, "OKX"),
            (cmbMarketScanVenueA, "币安"), (cmbMarketScanVenueB, "OKX")
        })
        {
            picker.Items.Clear();
            foreach (var venue in venues)
                picker.Items.Add(new ComboBoxItem { Content = venue.Name, ToolTip = venue.Note });
            // Single throws unless exactly one item matches the default name, so 币安 and OKX must
            // be among the non-retired venues.
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>()
                .Single(item => Equals(item.Content, selected));
        }
        foreach (var venue in venues)
        {
            if (MetaTraderAccounts.IsMetaTrader(venue.Name)
                || cmbPublicFuturesExchange.Items.OfType<ComboBoxItem>()
                    .Any(item => Equals(item.Content, venue.Name)))
                continue;
            cmbPublicFuturesExchange.Items.Add(new ComboBoxItem { Content = venue.Name, ToolTip = venue.Note });
        }
        foreach (var picker in new[] { cmbPairVenueA, cmbPairVenueB })
        {
            picker.MaxDropDownHeight = SystemParameters.WorkArea.Height / 2;
            // Insertion starts just after the OKX item, and index++ keeps the MetaTrader venues in
            // their original order. MetaTrader venues that cannot trade are added disabled.
            var index = picker.Items.IndexOf(picker.Items.OfType<ComboBoxItem>()
                .Single(item => Equals(item.Content, "OKX"))) + 1;
            foreach (var venue in venues.Where(venue => MetaTraderAccounts.IsMetaTrader(venue.Name)))
            {
                picker.Items.Insert(index++, new ComboBoxItem
                {
                    Content = venue.Name, ToolTip = venue.Note, IsEnabled = venue.CanTrade
                });
            }
        }
        RestorePreviousMarketVenue(cmbMarketVenueB, "market-monitor-b.txt", "行情监控");
        RestorePreviousMarketVenue(cmbMarketScanVenueB, "market-scan-b.txt", "市场扫描");
    }

    /// <summary>
    /// Reads one trimmed venue name from the Bianokx folder under local application data and
    /// selects it only on an exact content match; otherwise the current selection stays. A missing
    /// file or folder is ignored silently, other I/O or access errors are logged, and other
    /// exceptions propagate.
    /// </summary>
    private static void RestorePreviousMarketVenue(ComboBox picker, string fileName, string label)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bianokx", fileName);
        try
        {
            var saved = File.ReadAllText(path).Trim();
            if (picker.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Content, saved))
                is { } match)
                picker.SelectedItem = match;
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Log("读取" + label + " B 腿平台失败：" + ex.Message);
        }
    }

    private static bool IsLegacyMarketSelection(string first, string second)
    {
        return first == "币安" && second == "OKX";
    }

    /// <summary>
    /// Unlike IsMarketVenue, this does not exclude retired venues. Both exchanges must differ, the
    /// first leg must have a base asset, and the two base assets must match ignoring case.
    /// </summary>
    private static bool IsMarketVenuePair(PerpetualInstrument first, PerpetualInstrument second)
    {
        return RankedMarketVenues.Contains(first.Exchange) && RankedMarketVenues.Contains(second.Exchange)
            && first.Exchange != second.Exchange
            && PublicFuturesMarkets.BaseAsset(first) is { } asset
            && string.Equals(asset, PublicFuturesMarkets.BaseAsset(second), StringComparison.OrdinalIgnoreCase);
    }

    private void MarketVenueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAccountClearButtons();
        if (txtSymbolA == null || txtSymbolB == null || cmbMarketVenueA == null || cmbMarketVenueB == null
            || sender is not ComboBox picker)
            return;
        // Runs only on a real change: the first selection has no removed item, so the text box is
        // left alone. The old text is normalized for the previous venue, reduced to its base asset
        // and rebuilt for the new venue.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is ComboBoxItem { Content: string previous }
            && SelectedPerpetualVenue(picker) is { } current)
        {
            var input = picker == cmbMarketVenueA ? txtSymbolA : txtSymbolB;
            var contract = NormalizeVenueContract(previous, input.Text);
            var asset = PublicFuturesMarkets.BaseAsset(new PerpetualInstrument(previous, contract));
            // If no base asset is found, the text box is cleared rather than keeping a contract
            // from the wrong venue.
            input.Text = asset == null ? "" : GuessMarketContract(current, asset);
        }
        UpdateMarketVenueEquityCards();
        RefreshPositionFilters();
        UpdateHistoryVenueLabels(picker == cmbMarketVenueA);
        RefreshMultiPairAutoDisplay();
        _nextMarketVenueBooks = default;
        RefreshMarketVenueSubscriptions();
    }

    /// <summary>
    /// Uses the ranked venue's own mapping first, then fixed patterns. For example, ETH gives
    /// E-ETH-USDT on Bitrue and PERP_ETH_USDC on Orderly, while BTC on Kraken gives PF_XBTUSD.
    /// KuCoin assets other than BTC fall through to the native-suffix rule, and a venue with no
    /// suffix gives an empty string.
    /// </summary>
    private static string GuessMarketContract(string exchange, string asset)
    {
        return RankedMarketVenues.PublicContractFromAsset(exchange, asset) ?? exchange switch
        {
            "Hyperliquid" => asset,
            "Bitrue" => "E-" + asset + "-USDT",
            "Kraken" => asset == "BTC" ? "PF_XBTUSD" : "PF_" + asset + "USD",
            "Orderly" => "PERP_" + asset + "_USDC",
            "KuCoin" when asset == "BTC" => "XBTUSDTM",
            _ => PerpetualPairConfiguration.NativeSuffix(exchange) is { } suffix ? asset + suffix : ""
        };
    }

    /// <summary>
    /// Trims the symbol and maps MetaTrader symbols through their asset, keeping the trimmed text
    /// when no asset is found. The Bitfinex t prefix is dropped before upper-casing, so tBTCUSD
    /// becomes BTCUSD. After upper-casing, lower-case input such as eth_usdt_perp on GRVT matches
    /// and comes back as ETH_USDT_Perp.
    /// </summary>
    private static string NormalizeVenueContract(string exchange, string symbol)
    {
        symbol = symbol.Trim();
        if (MetaTraderAccounts.IsMetaTrader(exchange))
        {
            var asset = MetaTraderAccounts.Asset(exchange, symbol);
            return asset == null ? symbol : MetaTraderAccounts.Contract(exchange, asset);
        }
        if (exchange == "Bitfinex" && symbol.Length > 1 && symbol[0] == 't'
            && (char.IsAsciiLetterUpper(symbol[1]) || char.IsAsciiDigit(symbol[1])))
        {
            symbol = symbol[1..];
        }
        symbol = symbol.ToUpperInvariant();
        if (exchange == "KCEX" && (symbol.EndsWith("_USDT", StringComparison.Ordinal)
            || symbol.EndsWith("-USDT", StringComparison.Ordinal)))
        {
            // Both KCEX suffixes are five characters, so one slice serves either: BTC_USDT and
            // BTC-USDT both become BTCUSDT.
            return symbol[..^"_USDT".Length] + "USDT";
        }
        if (exchange == "GRVT" && symbol.EndsWith("_USDT_Perp".ToUpperInvariant(), StringComparison.Ordinal))
        {
            return symbol[..^"_USDT_Perp".Length] + "_USDT_Perp";
        }
        if (exchange == "BYDFi" && symbol.EndsWith("-USDT", StringComparison.Ordinal))
        {
            // For BYDFi the hyphenated form becomes the underscore form, so BTC-USDT becomes
            // BTC_USDT.
            return symbol[..^"-USDT".Length] + "_USDT";
        }
        return symbol;
    }

    private static PerpetualInstrument ReadMarketVenueInstrument(ComboBox picker, TextBox input)
    {
        // With no venue selected, the exchange is an empty string and the symbol is only trimmed
        // and upper-cased.
        var exchange = SelectedPerpetualVenue(picker) ?? "";
        return new PerpetualInstrument(exchange, NormalizeVenueContract(exchange, input.Text));
    }

    private void OpenMarketBitgetSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenRankedApiSettings("Bitget");
    }

    private void OpenSelectedMarketApiSettings_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // Lists the venues selected in A and B; unselected pickers are dropped, and the same venue
        // on both sides gives one entry.
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
        foreach (var venue in new[]
            {
                SelectedPerpetualVenue(cmbMarketVenueA), SelectedPerpetualVenue(cmbMarketVenueB)
            }.OfType<string>().Distinct())
        {
            var item = new MenuItem
            {
                Header = venue + " API 设置",
                ToolTip = RankedMarketVenues.Note(venue)
            };
            item.Click += (_, _) => OpenRankedApiSettings(venue);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private Task<IReadOnlyList<ListedContract>> ReadMarketVenueContractsAsync(string exchange,
        CancellationToken token)
    {
        // Named venues use their own readers. Any other name goes to the ranked public overview,
        // which fails when the exchange has no public source.
        return exchange switch
        {
            "MT4" or "MT5" => MetaTraderAccounts.ReadVenue(exchange).ReadListedContractsAsync(token),
            "币安" => bianokxnenw.ibinance.GetListedPerpetualsAsync(token),
            "OKX" => iokxorder.GetListedPerpetualsAsync(token),
            "Bitget" => BitgetTradingVenue.ReadListedContractsAsync(PairVenueHttp, token),
            "Bitrue" => ReadBitrueListedContractsAsync(token),
            "CoinUp.io" => ReadCoinupListedContractsAsync(token),
            "Tapbit" => ReadTapbitListedContractsAsync(token),
            "KCEX" => ReadKcexListedContractsAsync(token),
            _ => ReadRankedContractsAsync(exchange, token)
        };
    }

    private static async Task<IReadOnlyList<ListedContract>> ReadBitrueListedContractsAsync(
        CancellationToken token)
    {
        // Each Bitrue symbol is expected to start with E- and end with -USDT, and the asset is the
        // text in between, so E-ETH-USDT lists as ETH.
        return (await PublicFuturesMarkets.ReadBitrueContractSymbolsAsync(token))
            .Select(symbol => new ListedContract(
                symbol["E-".Length..^"-USDT".Length], symbol)).ToArray();
    }

    private static Task<IReadOnlyList<ListedContract>> ReadCoinupListedContractsAsync(CancellationToken token)
    {
        return CoinupMarketData.ReadContractsAsync(PairVenueHttp, token);
    }

    private static Task<IReadOnlyList<ListedContract>> ReadTapbitListedContractsAsync(CancellationToken token)
    {
        return PublicFuturesMarkets.ReadReportedContractsAsync("Tapbit", token);
    }

    private static async Task<IReadOnlyList<ListedContract>> ReadKcexListedContractsAsync(
        CancellationToken token)
    {
        return await PublicFuturesMarkets.ReadReportedContractsAsync("KCEX", token);
    }

    private static async Task<IReadOnlyList<ListedContract>> ReadRankedContractsAsync(string exchange,
        CancellationToken token)
    {
        // Keeps rows with a base asset. For Lighter a row also needs a market id. Elsewhere a row
        // must be pairable, unless the venue cannot trade at all, in which case every row with an
        // asset is listed.
        return (await ReadRankedOverviewAsync(exchange, token))
            .Select(row => (row, Asset: PublicFuturesMarkets.BaseAsset(row.Instrument)))
            .Where(row => row.Asset != null
                && (exchange == "Lighter" ? row.row.LighterMarketId != null
                    : row.row.CanPair || !RankedMarketVenues.CanTrade(exchange)))
            .Select(row => new ListedContract(row.Asset!, row.row.Symbol))
            .ToArray();
    }

    private static Task<PublicFuturesRow[]> ReadRankedOverviewAsync(string exchange,
        CancellationToken token)
    {
        // This method is not async, so the exception is thrown when it is called; callers that
        // await it inside an async method, such as ReadRankedContractsAsync, see it as a faulted
        // task. The message is the venue's note when one exists.
        var source = PublicFuturesMarkets.Sources.FirstOrDefault(item => item.Name == exchange)
            ?? throw new InvalidOperationException(
                RankedMarketVenues.Note(exchange) ?? "此平台尚无公开行情接口。");
        return PublicFuturesMarkets.ReadAsync(source, token);
    }
}
}

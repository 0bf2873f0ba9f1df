/*
 * Drives the public futures market panel, the per-venue API settings editor and the switch between
 * the pair and second-leg-only perpetual workspaces. Market buttons read Bitrue contract symbols,
 * query one Bitrue row, or probe every public source at once. The resulting rows feed a ranked
 * grid, and a selected row plus a matching counterpart can be loaded as the two legs of a new
 * perpetual pair. The settings editor shows only the fields the selected venue needs, fills them
 * from unsaved edits or stored inputs, and saves them through a credential store. The workspace
 * switch moves one shared pair editor between two hosts, saving and restoring a draft for each
 * mode.
 */
using Binance.Net.Clients;
using Binance.Net.Interfaces;
using Binance.Net.Objects.Models.Options;
using CryptoExchange.Net.Authentication;
using Microsoft.VisualBasic;
using Nethereum.Signer.EIP712;
using OKX.Net.Clients;
using OKX.Net.Objects.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The button stays disabled while the read runs so overlapping requests cannot start, and
        /// the finally block re-enables it even when the read fails.
        /// </summary>
        private async void ReadBitrueContracts_Click(object sender, RoutedEventArgs e)
        {
            btnReadBitrueContracts.IsEnabled = false;
            lblBitrueMarketStatus.Text = "正在读取 Bitrue 合约…";
            try
            {
                // Ten seconds covers the whole read; if it times out, the cancellation ends up in
                // the catch and is shown as a status message.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var symbols = await PublicFuturesMarkets.ReadBitrueContractSymbolsAsync(timeout.Token);
                // The current text is captured before ItemsSource is replaced so the user's choice
                // can be kept.
                var previous = cmbBitruePublicContract.Text;
                cmbBitruePublicContract.ItemsSource = symbols;
                // Choice order: the previous text if it is still listed, else E-BTC-USDT if
                // present, else the first symbol, else an empty string for an empty list. Matching
                // is ordinal and case-sensitive, so a previous "e-btc-usdt" does not count as
                // listed.
                cmbBitruePublicContract.Text = symbols.Contains(previous, StringComparer.Ordinal)
                    ? previous
                    : symbols.Contains("E-BTC-USDT", StringComparer.Ordinal) ? "E-BTC-USDT"
                    : symbols.FirstOrDefault() ?? "";
                lblBitrueMarketStatus.Text = $"已载入 {symbols.Length} 个合约";
            }
            catch (Exception ex)
            {
                lblBitrueMarketStatus.Text = "Bitrue 合约读取失败 · " + ex.Message;
            }
            finally { btnReadBitrueContracts.IsEnabled = true; }
        }
        private async void QueryBitrueMarket_Click(object sender, RoutedEventArgs e)
        {
            // Input is normalised before the query, so " e-eth-usdt " becomes "E-ETH-USDT".
            var symbol = cmbBitruePublicContract.Text.Trim().ToUpperInvariant();
            btnQueryBitrueMarket.IsEnabled = false;
            lblBitrueMarketStatus.Text = "正在查询 " + symbol + "…";
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var row = await PublicFuturesMarkets.ReadBitrueMarketAsync(symbol, timeout.Token);
                _bitruePublicRow = row;
                // Single throws unless exactly one item has the content "Bitrue"; that exception
                // reaches the catch and becomes a failure message.
                cmbPublicFuturesExchange.SelectedItem = cmbPublicFuturesExchange.Items
                    .OfType<ComboBoxItem>().Single(item => (string)item.Content == "Bitrue");
                UpdatePublicFuturesRanking();
                dgPublicFutures.SelectedItem = row;
                // The timestamp is shown in Beijing time using the scanner's fixed offset.
                lblBitrueMarketStatus.Text = $"{symbol} · {DateTimeOffset.UtcNow.ToOffset(MarketScanner.BeijingOffset):HH:mm:ss}（北京）";
            }
            catch (Exception ex) { lblBitrueMarketStatus.Text = "Bitrue 行情查询失败 · " + ex.Message; }
            finally { btnQueryBitrueMarket.IsEnabled = true; }
        }
        private async void RefreshPublicFutures_Click(object sender, RoutedEventArgs e)
        {
            // Guards against re-entry if the handler is raised again while a refresh is still
            // running.
            if (!btnRefreshPublicFutures.IsEnabled) return;
            btnRefreshPublicFutures.IsEnabled = false;
            lblPublicFuturesStatus.Text = "正在读取公开行情…";
            // The status grid is cleared so results from the previous probe run are not shown
            // during the refresh.
            dgPublicFuturesStatus.ItemsSource = null;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // All sources are probed concurrently under one shared 15-second token, and
                // WhenAll waits for every probe.
                var probes = await Task.WhenAll(PublicFuturesMarkets.Sources.Select(source => PublicFuturesMarkets.ProbeAsync(source, timeout.Token)));
                // Rows from every probe are flattened into one array, including any rows carried
                // by probes that also report a failure.
                _publicFuturesRows = probes.SelectMany(probe => probe.Rows).ToArray();
                UpdatePublicFuturesRanking();
                dgPublicFuturesStatus.ItemsSource = probes;
                foreach (var failure in probes.Where(probe => probe.Failure != null))
                    Logger.Log($"{failure.Exchange} 公开合约行情 · {failure.Status} · {failure.Failure}");
                // A source counts as available when it returned at least one contract; for
                // example, 5 such probes out of 7 show as "5/7".
                var available = probes.Count(probe => probe.ContractCount > 0);
                lblPublicFuturesStatus.Text = $"{DateTimeOffset.UtcNow.ToOffset(MarketScanner.BeijingOffset):HH:mm:ss}（北京） · {available}/{probes.Length} 家取得行情 · {_publicFuturesRows.Length} 个合约";
            }
            finally { btnRefreshPublicFutures.IsEnabled = true; }
        }
        private void PublicFuturesSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePublicFuturesRanking();
        private void UpdatePublicFuturesRanking()
        {
            // Selection events can fire while the window is still being built, before these fields
            // are set; this check skips ranking until then.
            if (dgPublicFutures == null || cmbPublicFuturesExchange == null || cmbPublicFuturesRank == null) return;
            var exchange = (cmbPublicFuturesExchange.SelectedItem as ComboBoxItem)?.Content as string;
            // Rank index 1 sorts by range percent; any other index sorts by turnover.
            var byRange = cmbPublicFuturesRank.SelectedIndex == 1;
            // A null selection or "全部平台" keeps every row. Ties on the sort value are broken by
            // exchange and then by symbol, both ordinal, so equal turnovers list a Bitrue row
            // before an OKX row.
            dgPublicFutures.ItemsSource = VisiblePublicFuturesRows()
                .Where(row => exchange == null || exchange == "全部平台" || row.Exchange == exchange)
                .OrderByDescending(row => byRange ? row.RangePercent : row.Turnover)
                .ThenBy(row => row.Exchange, StringComparer.Ordinal)
                .ThenBy(row => row.Symbol, StringComparer.Ordinal)
                .ToArray();
        }
        private void PublicFuturesRowChanged(object sender, SelectionChangedEventArgs e)
        {
            // The counterpart list is rebuilt for the newly selected row. The selection is then
            // reset and the load button disabled so a counterpart chosen for an earlier row cannot
            // be loaded.
            cmbPublicFuturesCounterpart.ItemsSource = dgPublicFutures.SelectedItem is PublicFuturesRow selected
                ? PublicFuturesMarkets.MatchingContracts(selected, VisiblePublicFuturesRows())
                : Array.Empty<PublicFuturesRow>();
            cmbPublicFuturesCounterpart.SelectedIndex = -1;
            btnUsePublicFuturesPair.IsEnabled = false;
        }
        private void PublicFuturesCounterpartChanged(object sender, SelectionChangedEventArgs e)
            => btnUsePublicFuturesPair.IsEnabled = cmbPublicFuturesCounterpart.SelectedItem is PublicFuturesRow;
        private void UsePublicFuturesPair_Click(object sender, RoutedEventArgs e)
        {
            // Loading is refused while a combination operation is running or starting.
            if (_multiPairManualWorking || _startingMultiPair)
            {
                lblPublicFuturesStatus.Text = "请等待当前组合操作结束后再载入。";
                return;
            }
            // Both rows must be pairable; otherwise the click does nothing.
            if (dgPublicFutures.SelectedItem is not PublicFuturesRow first ||
                cmbPublicFuturesCounterpart.SelectedItem is not PublicFuturesRow second || !first.CanPair || !second.CanPair) return;
            tabPerpetualPairs.IsSelected = true;
            PrepareNewPerpetualPair(first.Instrument, second.Instrument);
            txtPerpetualPairDetails.Text = "已从公开行情载入两腿，请核对方向、币数和开平仓价差。";
        }
    }
}
namespace bianokxnew
{
    public partial class MainWindow
    {
        private void InitializeRankedApiSettings()
        {
            // The first venue is selected at startup so the editor has something to show.
            lstRankedApiVenues.ItemsSource = RankedMarketVenues.All;
            lstRankedApiVenues.SelectedIndex = 0;
        }
        private void RankedApiVenue_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshRankedApiFields();
        private void RankedApiSettings_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
            { if (e.NewValue is true) RefreshRankedApiFields(); }
        private void RefreshRankedApiFields()
        {
            // The previous flag value is restored instead of being set to false, so a nested
            // refresh does not clear a flag that an outer refresh still holds.
            var wasUpdatingEditor = _refreshingRankedCredentialEditor;
            _refreshingRankedCredentialEditor = true;
            try { FillRankedApiFields(); }
            finally { _refreshingRankedCredentialEditor = wasUpdatingEditor; }
        }
        private void FillRankedApiFields()
        {
            if (lstRankedApiVenues?.SelectedItem is not RankedMarketVenue venue) return;
            // 币安 and OKX keep their own panels and actions instead of the generic editor.
            var isLegacy = venue.Name is "币安" or "OKX";
            binanceApiSettings.Visibility = venue.Name == "币安" ? Visibility.Visible : Visibility.Collapsed;
            okxApiSettings.Visibility = venue.Name == "OKX" ? Visibility.Visible : Visibility.Collapsed;
            legacyApiActions.Visibility = isLegacy ? Visibility.Visible : Visibility.Collapsed;
            bitgetApiSettings.Visibility = venue.Name == "Bitget" ? Visibility.Visible : Visibility.Collapsed;
            var isMetaTrader = MetaTraderAccounts.IsMetaTrader(venue.Name);
            metaTraderSettings.Visibility = isMetaTrader ? Visibility.Visible : Visibility.Collapsed;
            SetMetaTraderDirectoryPlatform(isMetaTrader ? venue.Name : null);
            if (isMetaTrader) FillMetaTraderFields(venue.Name);
            // The generic credential editor is used for any venue other than 币安, OKX, Bitget and
            // the MetaTrader platforms.
            var canEditCredentials = !isLegacy && venue.Name != "Bitget" && !isMetaTrader;
            rankedApiEditor.Visibility = canEditCredentials ? Visibility.Visible : Visibility.Collapsed;
            // Key fields appear only when the venue can trade or read positions and the credential
            // store supports it.
            var supportsTrading = canEditCredentials && (venue.CanTrade || venue.CanReadPositions) && PerpetualVenueCredentialStore.Supports(venue.Name);
            rankedApiFields.Visibility = supportsTrading ? Visibility.Visible : Visibility.Collapsed;
            btnRankedApiDocumentation.Visibility = RankedMarketVenues.AccountAccessDocumentation(venue.Name) != null
                ? Visibility.Visible : Visibility.Collapsed;
            // Status order: a retired venue shows its note; an editable venue that cannot trade
            // shows its note or "仅查询持仓。" if it reads positions, otherwise "仅行情。" followed by the
            // note (a null note leaves just the prefix); every other case shows nothing.
            lblRankedApiStatus.Text = venue.IsRetired ? venue.Note
                : canEditCredentials && !venue.CanTrade
                    ? venue.CanReadPositions ? venue.Note ?? "仅查询持仓。" : "仅行情。" + venue.Note : "";
            // All boxes are cleared before anything else, so values from the previously selected
            // venue are not left behind when the method returns early below.
            txtRankedApiKey.Clear();
            txtRankedApiSecret.Clear();
            txtRankedApiPassphrase.Clear();
            txtRankedApiKeyVersion.Clear();
            txtRankedApiTradingKey.Clear();
            rankedApiKeyVersion.Visibility = HasRankedKeyVersion(venue.Name) ? Visibility.Visible : Visibility.Collapsed;
            rankedApiTradingKey.Visibility = venue.Name is "edgeX" or "GRVT" ? Visibility.Visible : Visibility.Collapsed;
            lblRankedApiTradingKey.Text = venue.Name == "GRVT" ? "GRVT 下单签名私钥（仅下单需要）" : "edgeX SDK 签名私钥（仅下单需要）";
            AutomationProperties.SetName(txtRankedApiTradingKey, lblRankedApiTradingKey.Text);
            lblRankedApiKeyVersion.Text = venue.Name switch
            {
                "dYdX" => "dYdX 子账户编号（0 至 127）",
                "Lighter" => "Lighter API 密钥编号（2 至 254）",
                "edgeX" => "edgeX 账户编号",
                "GRVT" => "GRVT 交易子账户编号",
                _ => "KuCoin API 密钥版本（2 或 3）"
            };
            // KuCoin needs one character (2 or 3), edgeX and GRVT up to 20, and others three,
            // enough for values such as "254".
            txtRankedApiKeyVersion.MaxLength = venue.Name switch { "KuCoin" => 1, "edgeX" or "GRVT" => 20, _ => 3 };
            // GRVT has no secret box; its key is entered in the trading-key box instead.
            lblRankedApiSecret.Visibility = txtRankedApiSecret.Visibility =
                venue.Name == "GRVT" ? Visibility.Collapsed : Visibility.Visible;
            AutomationProperties.SetName(txtRankedApiKeyVersion, lblRankedApiKeyVersion.Text);
            // Venues without trading fields stop here, with every box left empty.
            if (!supportsTrading) return;
            var fields = PerpetualCredentialFields(venue.Name);
            lblRankedApiKey.Text = AutomationProperties.GetName(fields.Item1);
            lblRankedApiSecret.Text = venue.Name switch
            {
                "dYdX" => "dYdX 钱包私钥（仅下单需要）",
                "Pacifica" => "Pacifica API 代理钱包密钥（仅下单需要）",
                "Extended" => "Extended Stark 签名私钥（仅下单需要）",
                "Paradex" => "Paradex 只读令牌或交易子密钥",
                "Lighter" => "Lighter API 私钥（成交查询及下单需要）",
                _ => AutomationProperties.GetName(fields.Item2)
            };
            AutomationProperties.SetName(txtRankedApiKey, lblRankedApiKey.Text);
            AutomationProperties.SetName(txtRankedApiSecret, lblRankedApiSecret.Text);
            rankedApiPassphrase.Visibility = fields.Item3 == null ? Visibility.Collapsed : Visibility.Visible;
            // Unsaved edits for this venue take precedence over the stored inputs.
            var credentials = _editedVenueCredentials.GetValueOrDefault(venue.Name)
                ?? ReadVenueCredentialInputs(venue.Name);
            txtRankedApiKey.Text = credentials.Key;
            // GRVT 私钥只用于下单签名。
            txtRankedApiSecret.Text = venue.Name == "GRVT" ? "" : credentials.Secret;
            txtRankedApiPassphrase.Text = credentials.Passphrase ?? "";
            // GRVT's Secret is shown in the trading-key password box, and
            // ReadRankedCredentialEditor reads it back from the same box.
            txtRankedApiTradingKey.Password = venue.Name == "GRVT" ? credentials.Secret : credentials.TradingKey ?? "";
            // When no version is stored, dYdX defaults to subaccount 0 and Lighter to key index 3;
            // other venues default to empty.
            txtRankedApiKeyVersion.Text = credentials.Version ?? venue.Name switch { "dYdX" => "0", "Lighter" => "3", _ => "" };
        }
        private void OpenRankedApiSettings(string venue)
        {
            // Single throws if the name is not among RankedMarketVenues.All.
            lstRankedApiVenues.SelectedItem = RankedMarketVenues.All.Single(item => item.Name == venue);
            settingsTab.IsSelected = true;
            // Deferred to Loaded priority so the tab switch and layout finish first; only then is
            // rankedApiFields.IsVisible meaningful for picking the box to focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                ((FrameworkElement)rankedApiSettings).BringIntoView();
                ((Control)(venue switch { "币安" => txtBinanceKey, "OKX" => txtOKXKey,
                    "Bitget" => txtPairBitgetKey, _ => rankedApiFields.IsVisible ? txtRankedApiKey : lstRankedApiVenues }))
                    .Focus();
            });
        }
        private void OpenRankedApiDocumentation_Click(object sender, RoutedEventArgs e)
        {
            var uri = lstRankedApiVenues.SelectedItem is RankedMarketVenue venue
                ? RankedMarketVenues.AccountAccessDocumentation(venue.Name) : null;
            if (uri == null) return;
            // UseShellExecute lets the shell open the address in the default browser; if that
            // fails, the address is shown as text instead.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Win32Exception) { lblRankedApiStatus.Text = "无法打开浏览器。官方说明：" + uri.AbsoluteUri; }
        }
        private void SaveRankedApiCredentials_Click(object sender, RoutedEventArgs e)
            => SaveRankedApiCredentials(PerpetualVenueCredentialStore.ForCurrentUser);
        private void SaveRankedApiCredentials(PerpetualVenueCredentialStore store)
        {
            // Returns silently for venues whose keys cannot be edited here.
            if (lstRankedApiVenues.SelectedItem is not RankedMarketVenue venue ||
                (!venue.CanTrade && !venue.CanReadPositions) || venue.Name == "Bitget" ||
                !PerpetualVenueCredentialStore.Supports(venue.Name)) return;
            var venueName = venue.Name;
            // Saving is blocked while any running session uses this venue on either leg.
            if (_multiPairManualWorking || _startingMultiPair ||
                _multiPairSessions.Any(session => session.Plan.First.Instrument.Exchange == venueName ||
                    session.Plan.Second.Instrument.Exchange == venueName))
            {
                lblRankedApiStatus.Text = "请先结束 " + venueName + " 的配对操作，再更新密钥。";
                return;
            }
            var credentials = ReadRankedCredentialEditor(venueName);
            // Incomplete or malformed fields are reported without saving anything.
            if (!credentials.IsValidFor(venueName))
            {
                lblRankedApiStatus.Text = "请检查 " + venueName + " 的密钥字段是否完整、格式是否正确。";
                return;
            }
            try
            {
                // Hyperliquid keys are passed to a venue constructor and the result discarded, so
                // any exception it raises stops the save. An ArgumentException shows its own
                // message.
                if (venueName == "Hyperliquid") _ = new HyperliquidTradingVenue(credentials.Key, credentials.Secret);
                // After a one-entry save, the credentials are applied and the unsaved draft is
                // dropped, so the next refresh shows the saved values.
                store.Save(new Dictionary<string, PerpetualVenueCredentials> { [venueName] = credentials });
                ApplyPerpetualVenueCredentials(venueName, credentials);
                _editedVenueCredentials.Remove(venueName);
                lblRankedApiStatus.Text = venueName + " 密钥已在本机加密保存。";
            }
            catch (ArgumentException ex) { lblRankedApiStatus.Text = ex.Message; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
                { lblRankedApiStatus.Text = "无法保存本机密钥。请检查 Windows 用户及文件权限。"; }
        }
        /// <summary>
        /// GRVT's secret is read, trimmed, from the trading-key box. The passphrase is read only
        /// when its field is visible, the version only for venues that have one, and the trading
        /// key only for edgeX.
        /// </summary>
        private PerpetualVenueCredentials ReadRankedCredentialEditor(string venue) => new(
            txtRankedApiKey.Text, venue == "GRVT" ? txtRankedApiTradingKey.Password.Trim() : txtRankedApiSecret.Text,
            rankedApiPassphrase.Visibility == Visibility.Visible ? txtRankedApiPassphrase.Text : null,
            HasRankedKeyVersion(venue) ? txtRankedApiKeyVersion.Text.Trim() : null,
            venue == "edgeX" ? txtRankedApiTradingKey.Password.Trim() : null);
        private static bool HasRankedKeyVersion(string venue) => venue is "KuCoin" or "dYdX" or "Lighter" or "edgeX" or "GRVT";
    }
}
namespace bianokxnew
{
    public partial class MainWindow
    {
        /// <summary>
        /// True while the shared editor sits in the second-leg-only workspace.
        /// </summary>
        private bool TradeOnlySecondLeg { get; set; }
        private void SwitchPerpetualWorkspace(bool secondOnly)
        {
            // Switching to the mode already shown does nothing.
            if (TradeOnlySecondLeg == secondOnly) return;
            // The draft is saved under the mode being left.
            _perpetualWorkspaceDrafts[TradeOnlySecondLeg] = ReadPerpetualWorkspaceDraft();
            var source = TradeOnlySecondLeg ? singleLegDelayHost : perpetualPairHost;
            var destination = secondOnly ? singleLegDelayHost : perpetualPairHost;
            // A WPF element can have only one logical parent, so the editor is detached from the
            // old host before it becomes the new host's content.
            source.Content = null;
            TradeOnlySecondLeg = secondOnly;
            destination.Content = perpetualPairEditor;
            perpetualPairEditor.ScrollToTop();
            DisarmPerpetualPair(destination, new());
            ArrangePerpetualWorkspace();
            UpdatePerpetualWorkspaceLabels();
            txtPerpetualPairDetails.Clear();
            lblMultiPairEquity.Text = "";
            ((CollectionView)dgPerpetualAutoSessions.Items).Refresh();
            RefreshMultiPairAutoDisplay();
            // Defaults are restored first, or otherwise the draft just saved for the other mode.
            // Configurations are loaded next, and finally this mode's own draft, if one exists,
            // overrides both.
            RestorePerpetualWorkspaceDraft(_perpetualWorkspaceDefaults ?? _perpetualWorkspaceDrafts[!secondOnly]);
            LoadPerpetualPairConfigurations();
            if (_perpetualWorkspaceDrafts.TryGetValue(secondOnly, out var target)) RestorePerpetualWorkspaceDraft(target);
        }
        private void ArrangePerpetualWorkspace()
        {
            // Removing a child that sits before the target index in the same panel shifts later
            // children left, so the index is reduced by one. For example, a child at 1 moved to
            // index 3 ends up inserted at 2.
            void Move(FrameworkElement child, Panel destination, int index)
            {
                if (child.Parent is Panel current)
                {
                    if (current == destination && current.Children.IndexOf(child) < index) index--;
                    current.Children.Remove(child);
                }
                destination.Children.Insert(index, child);
            }
            singleLegWorkspace.Visibility = TradeOnlySecondLeg ? Visibility.Visible : Visibility.Collapsed;
            // The log and risk headings follow the single-leg workspace's visibility.
            singleLegLogHeading.Visibility = singleLegRecentLog.Visibility = singleLegRiskHeading.Visibility = singleLegWorkspace.Visibility;
            pairApiExpander.IsExpanded = !TradeOnlySecondLeg;
            pairApiExpander.Header = TradeOnlySecondLeg ? "B 腿账户与 API" : "交易所账户与 API";
            txtPerpetualPairDetails.Height = TradeOnlySecondLeg ? 72 : 142;
            if (TradeOnlySecondLeg)
            {
                // In single-leg mode, the action bar goes just before the single-leg workspace
                // with the auto button first. Sources, risk parameters and the API expander are
                // appended to the setup, the quote card goes second in the market panel, and
                // diagnostics go last.
                Move(pairActionBar, perpetualSections, perpetualSections.Children.IndexOf(singleLegWorkspace));
                Move(btnAutoPerpetualPair, pairActionBar, 0);
                Move(pairSources, singleLegSetup, singleLegSetup.Children.Count);
                Move(pairRiskParameters, singleLegSetup, singleLegSetup.Children.Count);
                Move(pairApiExpander, singleLegSetup, singleLegSetup.Children.Count);
                Move(singleLegQuoteCard, singleLegMarket, 1);
                Move(pairDiagnostics, perpetualSections, perpetualSections.Children.Count);
                singleLegGapChart.IncludeZero = true;
            }
            else
            {
                // In pair mode, the auto button goes back just before the review button. Each
                // listed child is then inserted before the running-strategies panel in turn, so
                // they end up in the listed order ahead of it.
                Move(btnAutoPerpetualPair, pairActionBar,
                    pairActionBar.Children.IndexOf(btnReviewPerpetualPair));
                foreach (var child in new FrameworkElement[] {
                    pairSources, singleLegQuoteCard, pairApiExpander, pairRiskParameters, pairActionBar, pairDiagnostics })
                        Move(child, perpetualSections, perpetualSections.Children.IndexOf(pairRunningStrategies));
            }
        }
    }
}

/*
 * Holds the main window's state and its lifecycle wiring: collections bound to the price, position
 * and history grids; a table of per-venue order-book stream readers; and caches of quotes, rates,
 * equities and pending trades. The constructor binds collections to controls, and Window_Loaded
 * then loads configuration, symbols and credentials, hooks the Binance and OKX push events and
 * starts a one-second timer. Each timer tick refreshes price rows, expires stale data and decides,
 * from the selected tab and stored credentials, whether to poll positions, venue books or
 * cumulative PnL. Closing flushes pending settings and is refused while multi-pair automation
 * runs; OnClosed cancels background work and unhooks the handlers attached at load. Update checks,
 * license purchase and renewal each disable their buttons while in flight and open the returned
 * page in the default browser.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures.Socket;
using CryptoExchange.Net.Sockets;
using Microsoft.Win32;
using OKX.Net.Clients;
using OKX.Net.Enums;
using OKX.Net.Objects.MarketData;
using OKX.Net.Objects.Public;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using bianokxnenw;

namespace bianokxnew;


public partial class MainWindow
{
    /// <summary>
    /// Bound to both dgPrices and cmbHistoryPair, so both show the same rows; it is rebuilt from
    /// PriceRows by SyncDisplayedMarketRows whenever PriceRows changes.
    /// </summary>
    public ObservableCollection<PriceRowData> DisplayedMarketRows { get; } = [];
    private readonly List<PriceRowData> _venueMarketRows = [];
    private (string Exchange, MarketScanQuote Quote)[] _marketScanQuotes = [];
    private MarketCandidate[] _marketCandidates = [];
    private readonly HashSet<MarketScanPair> _marketAdds = [];
    /// <summary>
    /// Created once and never replaced, so after OnClosed cancels it every operation holding its
    /// token stays cancelled for the rest of the window's life.
    /// </summary>
    private readonly CancellationTokenSource _marketVenueStop = new();
    /// <summary>
    /// Venue name to book reader, compared ordinally, so a lookup must match the key's exact case
    /// and punctuation, such as "Crypto.com" or "edgeX". Readers that need an extra argument (the
    /// HTTP client for CoinUp.io, the platform name for MT4 and MT5) are wrapped in lambdas of the
    /// shared (symbols, publish, token) shape. OnClosed disposes every entry's Stop.
    /// </summary>
    private readonly Dictionary<string, MarketBookSubscription> _marketBookStreams = new(StringComparer.Ordinal)
    {
        ["HTX"] = new(HtxMarketStream.ReadAsync),
        ["GRVT"] = new(PublicFuturesMarkets.StreamGrvtBooksAsync),
        ["Bybit"] = new(LinearMarketBookStream.ReadBybitAsync),
        ["Zoomex"] = new(LinearMarketBookStream.ReadZoomexAsync),
        ["Bitget"] = new(LinearMarketBookStream.ReadBitgetAsync),
        ["MEXC"] = new(LinearMarketBookStream.ReadMexcAsync),
        ["BYDFi"] = new(PublicFuturesMarkets.ReadBydfiMonitorBooksAsync),
        ["BingX"] = new(BingxMarketStream.ReadAsync),
        ["Aster"] = new(LinearMarketBookStream.ReadAsterAsync),
        ["Bitunix"] = new(LinearMarketBookStream.ReadBitunixAsync),
        ["Phemex"] = new(LinearMarketBookStream.ReadPhemexAsync),
        ["WEEX"] = new(PublicFuturesMarkets.PollWeexMarketBooksAsync),
        ["Deribit"] = new(LinearMarketBookStream.ReadDeribitAsync),
        ["Kraken"] = new(LinearMarketBookStream.ReadKrakenAsync),
        ["Crypto.com"] = new(LinearMarketBookStream.ReadCryptoComAsync),
        ["BitMart"] = new(LinearMarketBookStream.ReadBitmartAsync),
        ["WhiteBIT"] = new(LinearMarketBookStream.ReadWhitebitAsync),
        ["Toobit"] = new(LinearMarketBookStream.ReadToobitAsync),
        ["XT"] = new(LinearMarketBookStream.ReadXtAsync),
        ["Deepcoin"] = new(LinearMarketBookStream.ReadDeepcoinAsync),
        ["Backpack"] = new(LinearMarketBookStream.ReadBackpackAsync),
        ["Orderly"] = new(LinearMarketBookStream.ReadOrderlyAsync),
        ["Hyperliquid"] = new(LinearMarketBookStream.ReadHyperliquidAsync),
        ["dYdX"] = new(LinearMarketBookStream.ReadDydxAsync),
        ["Pacifica"] = new(LinearMarketBookStream.ReadPacificaAsync),
        ["Extended"] = new(ReadExtendedMonitorBooksAsync),
        ["Paradex"] = new(LinearMarketBookStream.ReadParadexAsync),
        ["Lighter"] = new(LinearMarketBookStream.ReadLighterAsync),
        ["edgeX"] = new(EdgeXMarketData.ReadBookStreamAsync),
        ["Bitfinex"] = new(LinearMarketBookStream.ReadBitfinexAsync),
        ["Bitrue"] = new(BitrueMarketStream.ReadBooksAsync),
        ["LBank"] = new(LinearMarketBookStream.ReadLBankAsync),
        ["Tapbit"] = new(LinearMarketBookStream.ReadTapbitAsync),
        ["CoinW"] = new(CoinwMarketStream.ReadBooksAsync),
        ["OrangeX"] = new(LinearMarketBookStream.ReadOrangexAsync),
        ["CoinUp.io"] = new((string[] symbols, Action<string, MarketBookSnapshot> publish, CancellationToken token) => CoinupMarketData.PollBooksAsync(PairVenueHttp, symbols, publish, token)),
        ["KuCoin"] = new(KucoinMarketData.ReadStreamAsync),
        ["Gate"] = new(LinearMarketBookStream.ReadGateAsync),
        ["MT4"] = new((string[] symbols, Action<string, MarketBookSnapshot> publish, CancellationToken token) => MetaTraderAccounts.StreamAsync("MT4", symbols, publish, token)),
        ["MT5"] = new((string[] symbols, Action<string, MarketBookSnapshot> publish, CancellationToken token) => MetaTraderAccounts.StreamAsync("MT5", symbols, publish, token))
    };
    /// <summary>
    /// Volatile so a thread reading it sees the most recently assigned dictionary reference; it
    /// starts empty rather than null, so lookups before the first load find nothing instead of
    /// throwing.
    /// </summary>
    private volatile IReadOnlyDictionary<string, PerpetualQuoteConversion> _marketQuoteRates =
        new Dictionary<string, PerpetualQuoteConversion>();
    private AccountLossLimits _savedAccountLossLimits = new(10m, null);
    private readonly BinanceTradingVenue _binanceTradingVenue = new();
    private readonly OkxTradingVenue _okxTradingVenue = new();
    private readonly ObservableCollection<PerpetualAutoSession> _multiPairSessions = [];
    private PublicFuturesRow[] _publicFuturesRows = [];
    /// <summary>
    /// Keyed by a bool, so it holds at most two drafts.
    /// </summary>
    private readonly Dictionary<bool, Dictionary<string, string>> _perpetualWorkspaceDrafts = [];
    /// <summary>
    /// A concurrent dictionary, so it can be read and written from different threads without an
    /// external lock.
    /// </summary>
    private readonly ConcurrentDictionary<PerpetualInstrument, MarketBookSnapshot> _singleLegPolledBooks = [];
    private readonly Dictionary<string, PerpetualQuoteConversion> _singleLegRates = [];
    /// <summary>
    /// Keys are compared case-insensitively, so "okx" and "OKX" address the same cached equity.
    /// </summary>
    private readonly Dictionary<string, PerpetualAutoEquityCache> _singleLegEquities = new(StringComparer.OrdinalIgnoreCase);
    private PositionPairTarget[] _positionMonitorPairs = [];
    private readonly System.Windows.Threading.DispatcherTimer _settingsSaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(650)
    };
    private readonly HashSet<(string Exchange, string Symbol)> _dirtyLegacyRows = [];
    private readonly Dictionary<string, PerpetualVenueCredentials> _editedVenueCredentials = new(StringComparer.Ordinal);
    #region 页面数据
    public ObservableCollection<PriceRowData> PriceRows { get; } = [];
    public ObservableCollection<string> BinancePositions { get; } = [];
    public ObservableCollection<string> OKXPositions { get; } = [];
    #endregion
    private DateTime _lastLeverageRefresh = DateTime.MinValue;
    private readonly Dictionary<(string Binance, string Okx, bool BinanceLong), TradeEquity> _tradeEquities = [];
    private readonly HashSet<int> _已警告无效量行 = [];
    private readonly HashSet<string> _dirtySymbols = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirtyBooks = new(StringComparer.Ordinal);
    private readonly ObservableCollection<PairedPositionDisplay> _pairedPositions = [];
    /// <summary>
    /// Cached close prices for each Binance/OKX symbol pair, each with its own expiry time; either
    /// price may be null.
    /// </summary>
    private readonly Dictionary<(string Binance, string Okx), (decimal? Binance, decimal? Okx, DateTimeOffset Expires)> _closePricing = [];
    private readonly Dictionary<string, (OkxMarketRule Rule, DateTimeOffset Expires)> _positionRules = new(StringComparer.Ordinal);
    private readonly Dictionary<(bool Swap, string Symbol), DateTimeOffset> _positionSubscriptions = [];
    private readonly HashSet<PriceRowData> _minimumPending = [];
    private readonly HashSet<PriceRowData> _pendingTrades = [];
    private string _savedSymbolsText = "";
    /// <summary>
    /// Started in Window_Loaded and stopped in OnClosed. Because it is a DispatcherTimer, its ticks
    /// run on the UI thread, which lets the tick handler touch controls and the collections
    /// directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _quoteExpiryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };
    private readonly HashSet<PriceRowData> _pnlExitPending = [];
    /// <summary>
    /// Allows at most four concurrent holders; a fifth waiter blocks until one of them releases.
    /// </summary>
    private readonly SemaphoreSlim _minimumRequests = new(4);
    private DateTime 上次操作时间 = DateTime.MinValue;
    private readonly Dictionary<PriceRowData, DateTimeOffset> _lastLegacyClose = [];
    private bool _isDark = true;

    /// <summary>
    /// _perpetualExecution and the MetaTrader accounts are set up before InitializeComponent.
    /// ConnectNamedElements has to follow it, because the XAML elements exist only after
    /// InitializeComponent has run.
    /// </summary>
    public MainWindow()
    {
        _perpetualExecution = new(PerpetualOrderRecovery.ForCurrentUser, null, ReadSingleLegCachedBook);
        MetaTraderAccounts.Load();
        InitializeComponent();
        ConnectNamedElements();
        // Both Lighter choices are enabled only when the Lighter signer reports a packaged
        // install; otherwise they stay greyed out.
        pairLighterChoiceA.IsEnabled = pairLighterChoiceB.IsEnabled = LighterOrderSigner.IsPackaged;
        DataContext = this;
        dgPrices.ItemsSource = DisplayedMarketRows;
        RefreshPositionFilters();
        cmbHistoryPair.ItemsSource = DisplayedMarketRows;
        // Any add, remove or reset on PriceRows is mirrored into DisplayedMarketRows, which is
        // what the grid actually shows.
        PriceRows.CollectionChanged += (_, _) => SyncDisplayedMarketRows();
        InitializeRankedMarketVenues();
        InitializeRankedApiSettings();
        UpdateMarketVenueEquityCards();
        dgPairedPnl.ItemsSource = _pairedPositions;
        // Preview builds add a prefix to the label; both kinds of build show the current version.
        lblReleaseDate.Text = Licensing.Release.IsPreview() ? "内测版 · 更新日期 " + Licensing.Release.CurrentVersion() : "更新日期 " + Licensing.Release.CurrentVersion();
        btnCheckUpdate.ToolTip = "当前版本 " + Licensing.Release.CurrentVersion();
        btnCheckUpdateInSettings.ToolTip = btnCheckUpdate.ToolTip;
    }
    // 窗口加载事件
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Currently empty, so the call has no effect.
        InitDataGridView();
        // Order matters: configuration loads before the symbol list, whose file may build price
        // rows, and credentials load before the ranked API fields are refreshed. Those fields are
        // refreshed only when their panel is already visible.
        LoadConfig();
        LoadSymbolsFromFile();
        LoadMarketVenueRows();
        LoadLicenseCredentials();
        LoadPerpetualVenueCredentials();
        if (rankedApiSettings.IsVisible) RefreshRankedApiFields();
        LoadPerpetualPairConfigurations();
        InitializeSettingsPersistence();
        // Both feeds share one price handler; every handler attached here is detached again in
        // OnClosed.
        ibinance.PricePushed += OnPricePushed;
        iokx.PricePushed += OnPricePushed;
        iokx.BookPushed += OnBookPushed;
        _quoteExpiryTimer.Tick += QuoteExpiryTimer_Tick;
        _quoteExpiryTimer.Start();
        StartExchangeLatencyMonitoring();
        // Fire-and-forget automatic check; passing false keeps it silent unless a newer release is
        // actually found.
        _ = CheckUpdateAsync(false);
    }
    protected override void OnClosed(EventArgs e)
    {
        // Null-conditional calls, because a scan, PnL read or latency monitor may never have
        // started, and the field would then still be null.
        _marketScan?.Cancel();
        _marketVenueStop.Cancel();
        // Stop may be null for a venue whose stream never started, so only existing subscriptions
        // are disposed.
        foreach (var stream in _marketBookStreams.Values) stream.Stop?.Dispose();
        _cumulativePnlRead?.Cancel();
        _exchangeLatencyStop?.Cancel();
        _quoteExpiryTimer.Stop();
        _quoteExpiryTimer.Tick -= QuoteExpiryTimer_Tick;
        ibinance.PricePushed -= OnPricePushed;
        iokx.PricePushed -= OnPricePushed;
        iokx.BookPushed -= OnBookPushed;
        CancelMetaTraderDirectoryWork();
        MetaTraderAccounts.Stop();
        base.OnClosed(e);
    }
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base call runs first so other Closing handlers can veto. Settings are flushed even
        // when the close is then refused because multi-pair automation is still running; in that
        // case automation is asked to stop and the user must close again afterwards.
        base.OnClosing(e);
        if (e.Cancel) return;
        FlushPendingSettings();
        if (!_multiPairWorking) return;
        e.Cancel = true;
        StopMultiPairAuto();
        txtPerpetualPairDetails.Text = "配对操作正在退出，请在当前检查或委托结束后关闭软件。";
    }
    #region 数据获取
    private void QuoteExpiryTimer_Tick(object? sender, EventArgs e)
    {
        // Rows with no price above zero on either side are skipped. For example, a row with 最新价A =
        // 0 and 最新价B = 0 is not refreshed until a first quote arrives.
        foreach (var row in PriceRows)
            if (row.最新价A > 0m || row.最新价B > 0m) RefreshRow(row);
        var legacy = IsLegacyMarketSelection(SelectedPerpetualVenue(cmbMarketVenueA), SelectedPerpetualVenue(cmbMarketVenueB));
        var displaySource = marketTab.IsSelected && legacy && PriceRows.Count > 0;
        // Because of the && short-circuit, EnsureAuthorized is consulted only when auto trading is
        // on, no close-all is running and at least one row uses a PnL exit.
        var closePnlGuard = 自动交易 && !_closingAll && PriceRows.Any(UsesPnlExit) && EnsureAuthorized();
        var now = DateTimeOffset.UtcNow;
        RefreshSingleLegQuoteWatch(now);
        if (marketTab.IsSelected)
        {
            ExpireStaleMarketVenuePrices(now);
            // Not awaited; the next due time (_nextMarketVenueBooks) decides whether a later tick
            // starts another refresh.
            if (now >= _nextMarketVenueBooks) RefreshMarketVenueBooksAsync();
        }
        RefreshVisibleMarketEquity(now, legacy);
        ExpirePendingTradeEquities(now);
        MonitorAccountLoss(now);
        if (自动交易) SubscribePositionBooks(now);
        // Positions are polled either to guard PnL exits or to feed the visible legacy market tab,
        // and in the second case only when both Binance and OKX credentials are complete.
        if (now >= _nextPositionPoll && (closePnlGuard || (displaySource && HasPositionCredentials)))
        {
            // The next poll is due in one second while the legacy display is the source and a
            // snapshot already exists, and in two seconds otherwise; for example, the first poll
            // before any snapshot exists waits two.
            _nextPositionPoll = now.AddSeconds(displaySource && _positionSnapshot is not null ? 1 : 2);
            刷新持仓();
        }
        // 程序化点击不会触发 Selected 事件，因此无论用户从哪里进入，页面可见时都由同一个刷新入口读取配置的持仓方交易所。
        if (positionsTab.IsSelected) RefreshPositionPairViewAsync(false);
        // A new cumulative-PnL read starts only when neither a cumulative nor a history read is
        // still in flight, so reads never overlap.
        if (marketTab.IsSelected && legacy && PriceRows.Count > 0 && HasPositionCredentials &&
            now >= _nextCumulativeRefresh && _cumulativePnlRead is null && _historyRead is null) RefreshCumulativePnlAsync();
    }
    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selectors inside the tabs bubble their SelectionChanged up to here; only a tab switch
        // counts. The timer reads what the shown tab needs, so a switch only makes its next tick
        // read at once instead of after the usual interval.
        if (e.OriginalSource != mainTabs) return;
        // Resetting the three due times to default makes now >= each of them on the next tick, so
        // the new tab's data is read within a second; position polling still needs its own
        // conditions to hold.
        _nextMarketVenueBooks = _nextMarketEquity = _nextPositionPoll = default;
    }
    private static bool HasBinancePositionCredentials =>
        !string.IsNullOrWhiteSpace(gvar.binance_APIkey) && !string.IsNullOrWhiteSpace(gvar.binance_APIsecret);
    /// <summary>
    /// OKX also needs a passphrase; all three values must be non-blank.
    /// </summary>
    private static bool HasOkxPositionCredentials =>
        !string.IsNullOrWhiteSpace(gvar.okx_APIkey) && !string.IsNullOrWhiteSpace(gvar.okx_APIsecret) && !string.IsNullOrWhiteSpace(gvar.okx_passphrase);
    /// <summary>
    /// Requires complete credentials for both exchanges; one venue alone is not enough.
    /// </summary>
    private static bool HasPositionCredentials => HasBinancePositionCredentials && HasOkxPositionCredentials;
    #endregion

    private async void btnCheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckUpdateAsync(true);
    private async Task CheckUpdateAsync(bool manual)
    {
        if (Licensing.Release.IsPreview())
        {
            if (manual) MessageBox.Show(this, "当前为内测版，请从内测渠道取得新版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A disabled button means a check is already running, so a second call returns at once;
        // both buttons are re-enabled in finally whatever the outcome.
        if (!btnCheckUpdate.IsEnabled) return;
        btnCheckUpdate.IsEnabled = btnCheckUpdateInSettings.IsEnabled = false;
        try
        {
            var update = await Licensing.Release.CheckForUpdateAsync();
            // The window may have closed while the request was pending, so no dialog is shown once
            // it is unloaded.
            if (!IsLoaded) return;
            // Item1 is the newer version shown to the user, and Item2 is the download address
            // opened on Yes.
            if (update is { } release)
            {
                var answer = MessageBox.Show(this, $"当前版本 {Licensing.Release.CurrentVersion()}，最新版本 {release.Item1}。是否打开下载地址？", "软件更新",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(release.Item2.AbsoluteUri) { UseShellExecute = true });
            }
            else if (manual)
                MessageBox.Show(this, "当前版本 " + Licensing.Release.CurrentVersion() + "，暂无可下载的新版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            // Failures of the automatic check are swallowed; only a manual check reports them.
            if (manual && IsLoaded)
                MessageBox.Show(this, "暂时无法检查更新或打开下载地址，请稍后重试。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnCheckUpdate.IsEnabled = btnCheckUpdateInSettings.IsEnabled = true;
        }
    }

    private void RegisterUser_Click(object sender, RoutedEventArgs e) => OpenLicensePage(Licensing.Store.RegistrationPage);

    private async void PurchaseLicense_Click(object sender, RoutedEventArgs e)
    {
        // Returns null when the dialog is cancelled; ValidatePurchaseEmail keeps the dialog open
        // until the address passes.
        var email = Prompt("首次购买", "请输入接收授权码的邮箱。付款到账后，授权码会发送到该邮箱。", txtLicenseEmail.Text.Trim(), ValidatePurchaseEmail, "前往付款");
        if (email is null) return;
        btnPurchaseLicense.IsEnabled = false;
        try
        {
            // A fresh Guid is generated for every purchase attempt.
            var address = await Licensing.Store.CreatePaymentPageAsync(email, Guid.NewGuid());
            if (IsLoaded) OpenLicensePage(address);
        }
        catch (Licensing.Store.StoreException exception)
        {
            if (IsLoaded)
                MessageBox.Show(this, exception.Message, "首次购买", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception)
        {
            if (IsLoaded) MessageBox.Show(this, "暂时无法连接购买服务，请稍后重试。", "首次购买", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnPurchaseLicense.IsEnabled = true;
        }
    }
    private static string? ValidatePurchaseEmail(string email) =>
        email.Length <= 40 && System.Net.Mail.MailAddress.TryCreate(email, out var address) && address.Address == email
            ? null
            : "请填写有效的邮箱（最多 40 个字符）。";

    /// <summary>
    /// A one-line text dialog; null when cancelled. validate returns the message to show, or null
    /// to accept the trimmed text.
    /// </summary>
    private string? Prompt(string title, string message, string initial, Func<string, string?>? validate, string okButton)
    {
        var input = new TextBox { Text = initial, Margin = new Thickness(0, 8, 0, 0) };
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
        var ok = new Button { Content = okButton, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var dialog = new Window
        {
            Title = title, Owner = this, Width = 380, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, input, error,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 12, 0, 0),
                        Children = { ok, new Button { Content = "取消", IsCancel = true, MinWidth = 80 } }
                    }
                }
            }
        };
        // A rejected text keeps the dialog open with the reason under the box.
        ok.Click += (_, _) =>
        {
            // With no validator, the coalesce yields an empty error, so any text is accepted.
            error.Text = validate?.Invoke(input.Text.Trim()) ?? "";
            if (error.Text.Length == 0) dialog.DialogResult = true;
        };
        dialog.Loaded += (_, _) => input.Focus();
        // DialogResult becomes true only through a passing OK click; Cancel or closing the window
        // returns null.
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }

    private async void RenewLicense_Click(object sender, RoutedEventArgs e)
    {
        var email = txtLicenseEmail.Text.Trim();
        // A PasswordBox is read through Password rather than Text.
        var code = txtLicenseCode.Password.Trim();
        if (email.Length == 0 || code.Length == 0)
        {
            MessageBox.Show(this, "请填写授权邮箱和授权码。", "授权续费", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // No is the default answer, so pressing Enter does not open the payment page.
        if (MessageBox.Show(this, "续费一个月，金额以付款页为准。是否继续打开付款页？", "授权续费", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        btnRenewLicense.IsEnabled = false;
        try
        {
            // Renewal passes the existing code, whereas a first purchase passes a new Guid.
            var address = await Licensing.Store.CreatePaymentPageAsync(email, code);
            if (IsLoaded) OpenLicensePage(address);
        }
        catch (Exception exception)
        {
            if (IsLoaded)
                MessageBox.Show(this, exception is Licensing.Store.StoreException alert ? alert.Message : "暂时无法连接续费服务，请稍后重试。", "授权续费", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btnRenewLicense.IsEnabled = true;
        }
    }

    private void OpenLicensePage(Uri address)
    {
        // If the shell cannot open the address, it is shown so the user can copy it.
        try { Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(this, "无法直接打开浏览器，请访问 " + address.AbsoluteUri, "授权服务", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    private void InitDataGridView()
    {
    }


    /// <summary>
    /// Resolved next to the executable rather than the working directory.
    /// </summary>
    private static string SymbolsPath => Path.Combine(AppContext.BaseDirectory, "symbol.txt");

    private void LoadSymbolsFromFile()
    {
        try
        {
            if (File.Exists(SymbolsPath))
            {
                txtSymbols.Text = File.ReadAllText(SymbolsPath);
                // Rows are built only from an existing file; the built-in defaults below just fill
                // the text box.
                LoadConfiguredPriceRows();
            }
            else
            {
                txtSymbols.Text = string.Join(Environment.NewLine,
                    "BTCUSDT,BTC-USDT-SWAP", "ETHUSDT,ETH-USDT-SWAP");
            }

            // The baseline against which later edits to the symbol list are compared. On a read
            // error it keeps its initial empty value, and the text box keeps whatever it held.
            _savedSymbolsText = txtSymbols.Text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lblSymbolSaveStatus.Text = "无法读取品种配置";
            Logger.Log($"无法读取 symbol.txt: {ex.Message}");
        }
    }
}

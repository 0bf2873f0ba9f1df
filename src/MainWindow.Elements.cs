/*
 * Binds the window's named XAML elements to fields and wires their events to handlers.
 * ConnectNamedElements goes through the UI section by section. It looks up each element through
 * the generic Element helper, which casts the result of FindName, and attaches a handler right
 * after each lookup that needs one. CredentialBox does the same for password fields and also ties
 * their edits to DisarmPerpetualPair. The lookups only succeed once the names are registered in
 * the window's namescope as the XAML loads, and because the method also hooks Loaded it must run
 * before the window is loaded. Several handlers are shared by more than one control, so such a
 * handler gets events from each of them and sees the source through its sender argument.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace bianokxnew;

public partial class MainWindow
{
    /// <summary>
    /// FindName searches the window's namescope for the given string. An unknown name returns null,
    /// and casting null to a reference type gives null, so a misspelt or removed name first shows
    /// up as a NullReferenceException. That happens either on the subscription right after the
    /// lookup or wherever the field is first used. A name that exists but belongs to another
    /// element type throws InvalidCastException here instead. Because every caller passes
    /// nameof(field), each x:Name in the XAML must match its field name exactly.
    /// </summary>
    private T Element<T>(string name) where T : class => (T)FindName(name);

    /// <summary>
    /// Fills every element field and attaches its handlers in one pass. Each += adds a new delegate
    /// and never replaces an earlier one, so calling this method twice would make every wired
    /// handler run twice per event. Fields that get no handler are only looked up, so a missing
    /// element among them stays null silently until something uses it.
    /// </summary>
    private void ConnectNamedElements()
    {
        // Window_Loaded is attached here, so it runs only if this method is called before the
        // window raises Loaded. A call made after that point misses the first load entirely.
        Loaded += Window_Loaded;

        // Header controls. btnCheckUpdate_Click is attached again further down to
        // btnCheckUpdateInSettings, so both buttons start the same update check. The status dots
        // and badge text blocks that follow are fetched with no events attached.
        btnVisitWebsite = Element<Button>(nameof(btnVisitWebsite));
        btnVisitWebsite.Click += btnVisitWebsite_Click;
        btnToggleTheme = Element<Button>(nameof(btnToggleTheme));
        btnToggleTheme.Click += btnToggleTheme_Click;
        btnCheckUpdate = Element<Button>(nameof(btnCheckUpdate));
        btnCheckUpdate.Click += btnCheckUpdate_Click;
        lblReleaseDate = Element<TextBlock>(nameof(lblReleaseDate));
        dotAuth = Element<Ellipse>(nameof(dotAuth));
        lblAuthBadge = Element<TextBlock>(nameof(lblAuthBadge));
        dotAuto = Element<Ellipse>(nameof(dotAuto));
        lblAutoBadge = Element<TextBlock>(nameof(lblAutoBadge));
        dotBinance = Element<Ellipse>(nameof(dotBinance));
        lblBinanceBadge = Element<TextBlock>(nameof(lblBinanceBadge));
        lblBinanceLatency = Element<TextBlock>(nameof(lblBinanceLatency));
        dotOKX = Element<Ellipse>(nameof(dotOKX));
        lblOKXBadge = Element<TextBlock>(nameof(lblOKXBadge));
        lblOkxLatency = Element<TextBlock>(nameof(lblOkxLatency));

        // SelectionChanged is a bubbling routed event in WPF. MainTabs_SelectionChanged is
        // therefore also reached by selection changes in the combo boxes, list boxes and data
        // grids hosted inside the tabs, not only by switching tabs. e.Source or e.OriginalSource
        // tells those cases apart.
        mainTabs = Element<TabControl>(nameof(mainTabs));
        mainTabs.SelectionChanged += MainTabs_SelectionChanged;
        marketTab = Element<TabItem>(nameof(marketTab));
        // Both venue pickers share MarketVenueSelectionChanged, so one handler reacts to a change
        // on either side and has to use sender to know which. The symbol text boxes beside them
        // get no handler here.
        cmbMarketVenueA = Element<ComboBox>(nameof(cmbMarketVenueA));
        cmbMarketVenueA.SelectionChanged += MarketVenueSelectionChanged;
        txtSymbolA = Element<TextBox>(nameof(txtSymbolA));
        cmbMarketVenueB = Element<ComboBox>(nameof(cmbMarketVenueB));
        cmbMarketVenueB.SelectionChanged += MarketVenueSelectionChanged;
        txtSymbolB = Element<TextBox>(nameof(txtSymbolB));
        // The market tab's action buttons each have their own Click handler. Only btnCloseAll,
        // further down, shares a handler with a control on another tab.
        btnFetchSymbols = Element<Button>(nameof(btnFetchSymbols));
        btnFetchSymbols.Click += btnFetchSymbols_Click;
        btnAddSymbol = Element<Button>(nameof(btnAddSymbol));
        btnAddSymbol.Click += btnAddSymbol_Click;
        btnSubBinance = Element<Button>(nameof(btnSubBinance));
        btnSubBinance.Click += btnSubBinance_Click;
        btnSubOKX = Element<Button>(nameof(btnSubOKX));
        btnSubOKX.Click += btnSubOKX_Click;
        btnAddGroup = Element<Button>(nameof(btnAddGroup));
        btnAddGroup.Click += btnAddGroup_Click;
        btnSaveCurrentSymbols = Element<Button>(nameof(btnSaveCurrentSymbols));
        btnSaveCurrentSymbols.Click += btnSaveCurrentSymbols_Click;
        btnEnableAllTrading = Element<Button>(nameof(btnEnableAllTrading));
        btnEnableAllTrading.Click += EnableAllTrading_Click;
        btnAutoTrade = Element<Button>(nameof(btnAutoTrade));
        btnAutoTrade.Click += btnAutoTrade_Click;
        btnMaxLeverage = Element<Button>(nameof(btnMaxLeverage));
        btnMaxLeverage.Click += SetMaxLeverageForAll_Click;
        // btnCloseAll and btnCloseScopedPositions on the positions tab both run
        // AccountClear_Click. Any difference in what the two buttons close must come from the
        // sender or from state that the handler reads.
        btnCloseAll = Element<Button>(nameof(btnCloseAll));
        btnCloseAll.Click += AccountClear_Click;
        lblSymbolSaveStatus = Element<TextBlock>(nameof(lblSymbolSaveStatus));
        lblAutoQuoteAge = Element<TextBlock>(nameof(lblAutoQuoteAge));
        // Quote age uses LostFocus, so its handler runs once when focus leaves the box rather than
        // on every keystroke. A value still being typed is not seen through this event until focus
        // moves away.
        txtAutoQuoteAge = Element<TextBox>(nameof(txtAutoQuoteAge));
        txtAutoQuoteAge.LostFocus += AutoQuoteAge_LostFocus;
        // The three fee multiplier boxes get no change events here. Editing them triggers nothing
        // through this wiring; their text only matters when other code reads it.
        txtOpenFeeMultiplier = Element<TextBox>(nameof(txtOpenFeeMultiplier));
        txtProfitFeeMultiplier = Element<TextBox>(nameof(txtProfitFeeMultiplier));
        txtLossFeeMultiplier = Element<TextBox>(nameof(txtLossFeeMultiplier));
        lblFeeMultiplierStatus = Element<TextBlock>(nameof(lblFeeMultiplierStatus));
        btnRefreshCumulativePnl = Element<Button>(nameof(btnRefreshCumulativePnl));
        btnRefreshCumulativePnl.Click += RefreshCumulativePnl_Click;
        lblCumulativePnlStatus = Element<TextBlock>(nameof(lblCumulativePnlStatus));
        // In the account loss group only the reset button is wired. The two check boxes and their
        // text boxes have no Checked, Unchecked or TextChanged subscriptions, so toggling or
        // typing in them raises nothing handled here.
        accountLossSettings = Element<WrapPanel>(nameof(accountLossSettings));
        chkAccountLossPercent = Element<CheckBox>(nameof(chkAccountLossPercent));
        txtAccountLossPercent = Element<TextBox>(nameof(txtAccountLossPercent));
        chkAccountLossAmount = Element<CheckBox>(nameof(chkAccountLossAmount));
        txtAccountLossAmount = Element<TextBox>(nameof(txtAccountLossAmount));
        btnResetAccountLoss = Element<Button>(nameof(btnResetAccountLoss));
        btnResetAccountLoss.Click += ResetAccountLoss_Click;
        lblAccountLoss = Element<TextBlock>(nameof(lblAccountLoss));
        // Two sets of equity widgets are looked up. legacyMarketEquityCards has a separate query
        // button per venue plus a total-equity button. marketVenueEquityCards further down has a
        // single query button, btnQueryMarketVenueEquity, for its A and B cards.
        legacyMarketEquityCards = Element<Grid>(nameof(legacyMarketEquityCards));
        lblBinanceAvailable = Element<TextBlock>(nameof(lblBinanceAvailable));
        btnQueryBinanceBal = Element<Button>(nameof(btnQueryBinanceBal));
        btnQueryBinanceBal.Click += btnQueryBinanceBal_Click;
        lblBinanceBal = Element<TextBlock>(nameof(lblBinanceBal));
        lblLastTradeEquityPnl = Element<TextBlock>(nameof(lblLastTradeEquityPnl));
        btnQueryTotalEquity = Element<Button>(nameof(btnQueryTotalEquity));
        btnQueryTotalEquity.Click += btnQueryTotalEquity_Click;
        lblTotalEquity = Element<TextBlock>(nameof(lblTotalEquity));
        lblOkxAvailable = Element<TextBlock>(nameof(lblOkxAvailable));
        btnQueryOKXBal = Element<Button>(nameof(btnQueryOKXBal));
        btnQueryOKXBal.Click += btnQueryOKXBal_Click;
        lblOKXBal = Element<TextBlock>(nameof(lblOKXBal));
        marketVenueEquityCards = Element<Grid>(nameof(marketVenueEquityCards));
        lblMarketVenueEquityA = Element<TextBlock>(nameof(lblMarketVenueEquityA));
        txtMarketVenueEquityA = Element<TextBlock>(nameof(txtMarketVenueEquityA));
        btnQueryMarketVenueEquity = Element<Button>(nameof(btnQueryMarketVenueEquity));
        btnQueryMarketVenueEquity.Click += QueryMarketVenueEquity_Click;
        txtMarketVenueTotalEquity = Element<TextBlock>(nameof(txtMarketVenueTotalEquity));
        lblMarketVenueEquityB = Element<TextBlock>(nameof(lblMarketVenueEquityB));
        txtMarketVenueEquityB = Element<TextBlock>(nameof(txtMarketVenueEquityB));
        // The price grid is fetched with no selection handler attached.
        dgPrices = Element<DataGrid>(nameof(dgPrices));

        // Both scan venue pickers share MarketScanVenuesChanged, while the rank picker has its own
        // MarketScanSelectionChanged. Changing a venue and changing the rank therefore take
        // separate code paths.
        cmbMarketScanVenueA = Element<ComboBox>(nameof(cmbMarketScanVenueA));
        cmbMarketScanVenueA.SelectionChanged += MarketScanVenuesChanged;
        cmbMarketScanVenueB = Element<ComboBox>(nameof(cmbMarketScanVenueB));
        cmbMarketScanVenueB.SelectionChanged += MarketScanVenuesChanged;
        cmbMarketScanRank = Element<ComboBox>(nameof(cmbMarketScanRank));
        cmbMarketScanRank.SelectionChanged += MarketScanSelectionChanged;
        // Three separate scan actions: a ranked scan, a market scan and a book refresh. Each has
        // its own handler and no shared state is set up here.
        btnScanRanked = Element<Button>(nameof(btnScanRanked));
        btnScanRanked.Click += ScanRollingMarkets_Click;
        btnScanMarket = Element<Button>(nameof(btnScanMarket));
        btnScanMarket.Click += ScanMarket_Click;
        btnRefreshScanBook = Element<Button>(nameof(btnRefreshScanBook));
        btnRefreshScanBook.Click += RefreshScanBooks_Click;
        lblMarketScanStatus = Element<TextBlock>(nameof(lblMarketScanStatus));
        lblScanBookStatus = Element<TextBlock>(nameof(lblScanBookStatus));
        lblMarketAddStatus = Element<TextBlock>(nameof(lblMarketAddStatus));
        // The candidate and scan grids get no selection handlers, so choosing a row in them raises
        // nothing wired by this method.
        dgMarketCandidates = Element<DataGrid>(nameof(dgMarketCandidates));
        dgMarketScan = Element<DataGrid>(nameof(dgMarketScan));

        positionsTab = Element<TabItem>(nameof(positionsTab));
        cmbPositionPairs = Element<ComboBox>(nameof(cmbPositionPairs));
        cmbPositionPairs.SelectionChanged += PositionPair_SelectionChanged;
        // The two mode radio buttons share PositionMode_Checked, and only Checked is wired. The
        // handler runs for the button being turned on and never for the one being turned off, so
        // it must read sender or IsChecked to learn the mode. A button already checked by the XAML
        // raised Checked before this subscription existed, so that initial state does not pass
        // through the handler.
        pairedPositionsToggle = Element<RadioButton>(nameof(pairedPositionsToggle));
        pairedPositionsToggle.Checked += PositionMode_Checked;
        separatePositionsToggle = Element<RadioButton>(nameof(separatePositionsToggle));
        separatePositionsToggle.Checked += PositionMode_Checked;
        btnQueryPairedPositions = Element<Button>(nameof(btnQueryPairedPositions));
        btnQueryPairedPositions.Click += QueryPairedPositions_Click;
        btnCloseScopedPositions = Element<Button>(nameof(btnCloseScopedPositions));
        btnCloseScopedPositions.Click += AccountClear_Click;
        // The position containers, list boxes and selected-position views from here down are
        // fetched without events. Only the two query buttons in this block are wired.
        legacyPositionViews = Element<Grid>(nameof(legacyPositionViews));
        pairedPositionsCard = Element<Border>(nameof(pairedPositionsCard));
        lblPairPnlStatus = Element<TextBlock>(nameof(lblPairPnlStatus));
        dgPairedPnl = Element<DataGrid>(nameof(dgPairedPnl));
        separatePositionsCard = Element<Grid>(nameof(separatePositionsCard));
        btnQueryBinancePos = Element<Button>(nameof(btnQueryBinancePos));
        btnQueryBinancePos.Click += btnQueryBinancePos_Click;
        lstBinancePos = Element<ListBox>(nameof(lstBinancePos));
        btnQueryOKXPos = Element<Button>(nameof(btnQueryOKXPos));
        btnQueryOKXPos.Click += btnQueryOKXPos_Click;
        lstOKXPos = Element<ListBox>(nameof(lstOKXPos));
        selectedPositionCombinedView = Element<Border>(nameof(selectedPositionCombinedView));
        txtCombinedPositions = Element<TextBlock>(nameof(txtCombinedPositions));
        selectedPositionView = Element<Grid>(nameof(selectedPositionView));
        lblSelectedPositionA = Element<TextBlock>(nameof(lblSelectedPositionA));
        txtSelectedPositionA = Element<TextBlock>(nameof(txtSelectedPositionA));
        lblSelectedPositionB = Element<TextBlock>(nameof(lblSelectedPositionB));
        txtSelectedPositionB = Element<TextBlock>(nameof(txtSelectedPositionB));

        historyTab = Element<TabItem>(nameof(historyTab));
        btnQueryHistory = Element<Button>(nameof(btnQueryHistory));
        btnQueryHistory.Click += QueryHistory_Click;
        historyFilters = Element<WrapPanel>(nameof(historyFilters));
        // historyScope, cmbHistoryPair and historyPeriod all go through
        // HistoryFilter_SelectionChanged, so any filter change lands in one handler. That handler
        // has to check sender when the three need different treatment.
        historyScope = Element<ComboBox>(nameof(historyScope));
        historyScope.SelectionChanged += HistoryFilter_SelectionChanged;
        // These two are individual ComboBoxItem objects inside a combo box. Looking them up by
        // name gives direct references to those particular entries, which can be compared with a
        // SelectedItem.
        historySpecific = Element<ComboBoxItem>(nameof(historySpecific));
        historySelectedPair = Element<ComboBoxItem>(nameof(historySelectedPair));
        lblHistoryVenueA = Element<TextBlock>(nameof(lblHistoryVenueA));
        // Despite the txt prefix, txtHistoryBinance and txtHistoryOKX are ComboBoxes. Both share
        // HistorySymbols_DropDownOpened, which runs each time a list opens, and
        // HistorySymbol_LostKeyboardFocus. LostKeyboardFocus is a bubbling routed event, so it
        // also arrives when an inner part such as an editable text box loses focus. That can
        // include focus moving within the same combo box.
        txtHistoryBinance = Element<ComboBox>(nameof(txtHistoryBinance));
        txtHistoryBinance.DropDownOpened += HistorySymbols_DropDownOpened;
        txtHistoryBinance.LostKeyboardFocus += HistorySymbol_LostKeyboardFocus;
        lblHistoryVenueB = Element<TextBlock>(nameof(lblHistoryVenueB));
        txtHistoryOKX = Element<ComboBox>(nameof(txtHistoryOKX));
        txtHistoryOKX.DropDownOpened += HistorySymbols_DropDownOpened;
        txtHistoryOKX.LostKeyboardFocus += HistorySymbol_LostKeyboardFocus;
        cmbHistoryPair = Element<ComboBox>(nameof(cmbHistoryPair));
        cmbHistoryPair.SelectionChanged += HistoryFilter_SelectionChanged;
        historyPeriod = Element<ComboBox>(nameof(historyPeriod));
        historyPeriod.SelectionChanged += HistoryFilter_SelectionChanged;
        lblHistoryStatus = Element<TextBlock>(nameof(lblHistoryStatus));
        lblHistoryPnl = Element<TextBlock>(nameof(lblHistoryPnl));
        // The results tab control and its grids get no handlers. historyResultsTabs is not wired
        // to SelectionChanged, so switching result tabs runs nothing from here.
        historyResultsTabs = Element<TabControl>(nameof(historyResultsTabs));
        dgHistoryPairs = Element<DataGrid>(nameof(dgHistoryPairs));
        dgHistory = Element<DataGrid>(nameof(dgHistory));
        coinwHistoryTab = Element<TabItem>(nameof(coinwHistoryTab));
        dgCoinwHistory = Element<DataGrid>(nameof(dgCoinwHistory));

        // Each log list has its own clear button and handler, so clearing one list is wired
        // independently of clearing the other.
        btnClearLog = Element<Button>(nameof(btnClearLog));
        btnClearLog.Click += btnClearLog_Click;
        lstLog = Element<ListBox>(nameof(lstLog));
        btnClearIntervalLog = Element<Button>(nameof(btnClearIntervalLog));
        btnClearIntervalLog.Click += btnClearIntervalLog_Click;
        lstIntervalLog = Element<ListBox>(nameof(lstIntervalLog));

        settingsTab = Element<TabItem>(nameof(settingsTab));
        txtLicenseEmail = Element<TextBox>(nameof(txtLicenseEmail));
        // The license code is a PasswordBox, so its value is read through the Password property,
        // which is not a dependency property and cannot be data bound. btnAuth and btnBindAuth
        // below both call btnAuth_Click.
        txtLicenseCode = Element<PasswordBox>(nameof(txtLicenseCode));
        btnAuth = Element<Button>(nameof(btnAuth));
        btnAuth.Click += btnAuth_Click;
        btnBindAuth = Element<Button>(nameof(btnBindAuth));
        btnBindAuth.Click += btnAuth_Click;
        lblAuthStatus = Element<TextBlock>(nameof(lblAuthStatus));
        btnRegisterUser = Element<Button>(nameof(btnRegisterUser));
        btnRegisterUser.Click += RegisterUser_Click;
        btnPurchaseLicense = Element<Button>(nameof(btnPurchaseLicense));
        btnPurchaseLicense.Click += PurchaseLicense_Click;
        btnRenewLicense = Element<Button>(nameof(btnRenewLicense));
        btnRenewLicense.Click += RenewLicense_Click;
        // Second entry point to the same update check as the header button btnCheckUpdate.
        btnCheckUpdateInSettings = Element<Button>(nameof(btnCheckUpdateInSettings));
        btnCheckUpdateInSettings.Click += btnCheckUpdate_Click;
        // IsVisibleChanged fires whenever the effective visibility flips, not only when this
        // border's own Visibility changes. That includes an ancestor such as the settings tab
        // being shown or hidden, so the handler can run on plain tab switches.
        rankedApiSettings = Element<Border>(nameof(rankedApiSettings));
        rankedApiSettings.IsVisibleChanged += RankedApiSettings_VisibilityChanged;
        // Picking a venue in this list runs RankedApiVenue_SelectionChanged. The key boxes fetched
        // in the ranked API block below have no handlers of their own.
        lstRankedApiVenues = Element<ListBox>(nameof(lstRankedApiVenues));
        lstRankedApiVenues.SelectionChanged += RankedApiVenue_SelectionChanged;
        // The key and secret boxes for these two venues are plain TextBoxes with no change events.
        binanceApiSettings = Element<StackPanel>(nameof(binanceApiSettings));
        txtBinanceKey = Element<TextBox>(nameof(txtBinanceKey));
        txtBinanceSecret = Element<TextBox>(nameof(txtBinanceSecret));
        okxApiSettings = Element<StackPanel>(nameof(okxApiSettings));
        txtOKXKey = Element<TextBox>(nameof(txtOKXKey));
        txtOKXSecret = Element<TextBox>(nameof(txtOKXSecret));
        txtOKXPassphrase = Element<TextBox>(nameof(txtOKXPassphrase));
        legacyApiActions = Element<StackPanel>(nameof(legacyApiActions));
        // txtOpInterval and txtOKXCloseMultiplier react on TextChanged, so their handlers run on
        // every keystroke. They can see partial input such as an empty string, a lone minus sign
        // or a trailing decimal point, unlike txtAutoQuoteAge, which waits for LostFocus.
        txtOpInterval = Element<TextBox>(nameof(txtOpInterval));
        txtOpInterval.TextChanged += txtOpInterval_TextChanged;
        txtOKXCloseMultiplier = Element<TextBox>(nameof(txtOKXCloseMultiplier));
        txtOKXCloseMultiplier.TextChanged += txtOKXCloseMultiplier_TextChanged;
        btnConnectOKX = Element<Button>(nameof(btnConnectOKX));
        btnConnectOKX.Click += btnConnectOKX_Click;
        btnFetchFee = Element<Button>(nameof(btnFetchFee));
        btnFetchFee.Click += btnFetchFee_Click;
        btnSaveConfig = Element<Button>(nameof(btnSaveConfig));
        btnSaveConfig.Click += btnSaveConfig_Click;
        // The three txtPairBitget boxes sit in the settings area but are wired to
        // DisarmPerpetualPair like the pair credential fields. Being TextBoxes rather than
        // PasswordBoxes, they use TextChanged instead of going through CredentialBox.
        bitgetApiSettings = Element<Border>(nameof(bitgetApiSettings));
        txtPairBitgetKey = Element<TextBox>(nameof(txtPairBitgetKey));
        txtPairBitgetKey.TextChanged += DisarmPerpetualPair;
        txtPairBitgetSecret = Element<TextBox>(nameof(txtPairBitgetSecret));
        txtPairBitgetSecret.TextChanged += DisarmPerpetualPair;
        txtPairBitgetPassphrase = Element<TextBox>(nameof(txtPairBitgetPassphrase));
        txtPairBitgetPassphrase.TextChanged += DisarmPerpetualPair;
        btnVerifyBitgetApi = Element<Button>(nameof(btnVerifyBitgetApi));
        btnVerifyBitgetApi.Click += VerifyBitgetCredentials_Click;
        lblBitgetApiStatus = Element<TextBlock>(nameof(lblBitgetApiStatus));
        metaTraderSettings = Element<StackPanel>(nameof(metaTraderSettings));
        txtMetaTraderLogin = Element<TextBox>(nameof(txtMetaTraderLogin));
        metaTraderDirectory = Element<Expander>(nameof(metaTraderDirectory));
        btnSearchMetaTrader = Element<Button>(nameof(btnSearchMetaTrader));
        btnSearchMetaTrader.Click += SearchMetaTrader_Click;
        txtMetaTraderSearch = Element<TextBox>(nameof(txtMetaTraderSearch));
        // The search box has its own KeyDown handler besides the search button's Click. KeyDown
        // reaches it for the keys pressed there, and the handler has to pick out the ones it acts
        // on.
        txtMetaTraderSearch.KeyDown += MetaTraderSearch_KeyDown;
        // Choosing a server only raises MetaTraderServer_SelectionChanged. Applying or probing it
        // goes through the two separate buttons below.
        cmbMetaTraderServers = Element<ComboBox>(nameof(cmbMetaTraderServers));
        cmbMetaTraderServers.SelectionChanged += MetaTraderServer_SelectionChanged;
        btnUseMetaTraderServer = Element<Button>(nameof(btnUseMetaTraderServer));
        btnUseMetaTraderServer.Click += UseMetaTraderServer_Click;
        btnProbeMetaTraderServer = Element<Button>(nameof(btnProbeMetaTraderServer));
        btnProbeMetaTraderServer.Click += ProbeMetaTraderServer_Click;
        lblMetaTraderDirectoryStatus = Element<TextBlock>(nameof(lblMetaTraderDirectoryStatus));
        lblMetaTraderProbe = Element<TextBlock>(nameof(lblMetaTraderProbe));
        // Host, port, password, fee and symbol fields have no change handlers, so their values
        // only take effect through the save and verify buttons. The password is a PasswordBox and
        // is read through Password.
        txtMetaTraderHost = Element<TextBox>(nameof(txtMetaTraderHost));
        txtMetaTraderPort = Element<TextBox>(nameof(txtMetaTraderPort));
        txtMetaTraderPassword = Element<PasswordBox>(nameof(txtMetaTraderPassword));
        txtMetaTraderFee = Element<TextBox>(nameof(txtMetaTraderFee));
        txtMetaTraderSymbols = Element<TextBox>(nameof(txtMetaTraderSymbols));
        btnSaveMetaTrader = Element<Button>(nameof(btnSaveMetaTrader));
        btnSaveMetaTrader.Click += SaveMetaTrader_Click;
        btnVerifyMetaTrader = Element<Button>(nameof(btnVerifyMetaTrader));
        btnVerifyMetaTrader.Click += VerifyMetaTrader_Click;
        lblMetaTraderStatus = Element<TextBlock>(nameof(lblMetaTraderStatus));
        rankedApiEditor = Element<Border>(nameof(rankedApiEditor));
        rankedApiFields = Element<StackPanel>(nameof(rankedApiFields));
        // These PasswordBoxes are fetched with Element rather than CredentialBox. Editing them
        // does not disarm the perpetual pair, unlike the pair credential boxes further down.
        txtCoinwAccountKey = Element<PasswordBox>(nameof(txtCoinwAccountKey));
        txtCoinwAccountSecret = Element<PasswordBox>(nameof(txtCoinwAccountSecret));
        txtOrangexAccountKey = Element<PasswordBox>(nameof(txtOrangexAccountKey));
        txtOrangexAccountSecret = Element<PasswordBox>(nameof(txtOrangexAccountSecret));
        txtCoinupAccountKey = Element<PasswordBox>(nameof(txtCoinupAccountKey));
        txtCoinupAccountSecret = Element<PasswordBox>(nameof(txtCoinupAccountSecret));
        txtGrvtApiKey = Element<PasswordBox>(nameof(txtGrvtApiKey));
        txtGrvtApiSecret = Element<PasswordBox>(nameof(txtGrvtApiSecret));
        txtGrvtSubaccount = Element<TextBox>(nameof(txtGrvtSubaccount));
        // The generic ranked API editor fields. The passphrase, key version and trading key rows
        // are each fetched as their containing StackPanel and as the input inside it. The trading
        // key input is a PasswordBox while the others are TextBoxes.
        lblRankedApiKey = Element<TextBlock>(nameof(lblRankedApiKey));
        txtRankedApiKey = Element<TextBox>(nameof(txtRankedApiKey));
        lblRankedApiSecret = Element<TextBlock>(nameof(lblRankedApiSecret));
        txtRankedApiSecret = Element<TextBox>(nameof(txtRankedApiSecret));
        rankedApiPassphrase = Element<StackPanel>(nameof(rankedApiPassphrase));
        txtRankedApiPassphrase = Element<TextBox>(nameof(txtRankedApiPassphrase));
        rankedApiKeyVersion = Element<StackPanel>(nameof(rankedApiKeyVersion));
        lblRankedApiKeyVersion = Element<TextBlock>(nameof(lblRankedApiKeyVersion));
        txtRankedApiKeyVersion = Element<TextBox>(nameof(txtRankedApiKeyVersion));
        rankedApiTradingKey = Element<StackPanel>(nameof(rankedApiTradingKey));
        lblRankedApiTradingKey = Element<TextBlock>(nameof(lblRankedApiTradingKey));
        txtRankedApiTradingKey = Element<PasswordBox>(nameof(txtRankedApiTradingKey));
        lblRankedApiStatus = Element<TextBlock>(nameof(lblRankedApiStatus));
        btnRankedApiDocumentation = Element<Button>(nameof(btnRankedApiDocumentation));
        btnRankedApiDocumentation.Click += OpenRankedApiDocumentation_Click;
        // The symbol list box gets no handler here.
        txtSymbols = Element<TextBox>(nameof(txtSymbols));

        // Manual order controls: separate buttons for one order and for two order-or-close
        // actions. The symbol and quantity boxes have no events.
        btnBinanceOrder = Element<Button>(nameof(btnBinanceOrder));
        btnBinanceOrder.Click += btnBinanceOrder_Click;
        txtBinanceOrderSymbol = Element<TextBox>(nameof(txtBinanceOrderSymbol));
        txtBinanceOrderQty = Element<TextBox>(nameof(txtBinanceOrderQty));
        btnOKXOrder = Element<Button>(nameof(btnOKXOrder));
        btnOKXOrder.Click += btnOKXOrder_Click;
        btnOKXClose = Element<Button>(nameof(btnOKXClose));
        btnOKXClose.Click += btnOKXClose_Click;
        txtOKXOrderSymbol = Element<TextBox>(nameof(txtOKXOrderSymbol));
        txtOKXOrderQty = Element<TextBox>(nameof(txtOKXOrderQty));

        btnRefreshPublicFutures = Element<Button>(nameof(btnRefreshPublicFutures));
        btnRefreshPublicFutures.Click += RefreshPublicFutures_Click;
        // Exchange and rank pickers share PublicFuturesSelectionChanged, while the counterpart
        // picker has its own handler. A row change in dgPublicFutures is handled separately by
        // PublicFuturesRowChanged.
        cmbPublicFuturesExchange = Element<ComboBox>(nameof(cmbPublicFuturesExchange));
        cmbPublicFuturesExchange.SelectionChanged += PublicFuturesSelectionChanged;
        cmbPublicFuturesRank = Element<ComboBox>(nameof(cmbPublicFuturesRank));
        cmbPublicFuturesRank.SelectionChanged += PublicFuturesSelectionChanged;
        cmbPublicFuturesCounterpart = Element<ComboBox>(nameof(cmbPublicFuturesCounterpart));
        cmbPublicFuturesCounterpart.SelectionChanged += PublicFuturesCounterpartChanged;
        btnUsePublicFuturesPair = Element<Button>(nameof(btnUsePublicFuturesPair));
        btnUsePublicFuturesPair.Click += UsePublicFuturesPair_Click;
        // The contract picker has no selection handler. Reading the contract list and querying the
        // market each need an explicit button click.
        cmbBitruePublicContract = Element<ComboBox>(nameof(cmbBitruePublicContract));
        btnReadBitrueContracts = Element<Button>(nameof(btnReadBitrueContracts));
        btnReadBitrueContracts.Click += ReadBitrueContracts_Click;
        btnQueryBitrueMarket = Element<Button>(nameof(btnQueryBitrueMarket));
        btnQueryBitrueMarket.Click += QueryBitrueMarket_Click;
        lblBitrueMarketStatus = Element<TextBlock>(nameof(lblBitrueMarketStatus));
        lblPublicFuturesStatus = Element<TextBlock>(nameof(lblPublicFuturesStatus));
        dgPublicFuturesStatus = Element<DataGrid>(nameof(dgPublicFuturesStatus));
        dgPublicFutures = Element<DataGrid>(nameof(dgPublicFutures));
        dgPublicFutures.SelectionChanged += PublicFuturesRowChanged;

        tabPerpetualPairs = Element<TabItem>(nameof(tabPerpetualPairs));
        perpetualPairHost = Element<ContentControl>(nameof(perpetualPairHost));
        perpetualPairEditor = Element<ScrollViewer>(nameof(perpetualPairEditor));
        perpetualSections = Element<StackPanel>(nameof(perpetualSections));
        lblPerpetualEditorTitle = Element<TextBlock>(nameof(lblPerpetualEditorTitle));
        lblPerpetualEditorHint = Element<TextBlock>(nameof(lblPerpetualEditorHint));
        // The saved pairs combo has no selection handler, so picking an entry does nothing until
        // the load or remove button is clicked.
        pairProfiles = Element<StackPanel>(nameof(pairProfiles));
        txtPairPresetAsset = Element<TextBox>(nameof(txtPairPresetAsset));
        cmbSavedPerpetualPairs = Element<ComboBox>(nameof(cmbSavedPerpetualPairs));
        btnLoadSavedPerpetualPair = Element<Button>(nameof(btnLoadSavedPerpetualPair));
        btnLoadSavedPerpetualPair.Click += LoadSavedPerpetualPair_Click;
        btnRemoveSavedPerpetualPair = Element<Button>(nameof(btnRemoveSavedPerpetualPair));
        btnRemoveSavedPerpetualPair.Click += RemoveSavedPerpetualPair_Click;
        lblSavedPerpetualPairs = Element<TextBlock>(nameof(lblSavedPerpetualPairs));
        singleLegWorkspace = Element<Grid>(nameof(singleLegWorkspace));
        singleLegSetup = Element<StackPanel>(nameof(singleLegSetup));
        singleLegMarket = Element<StackPanel>(nameof(singleLegMarket));
        // SingleLegTrendChart is looked up like the built-in controls. If the named XAML element
        // is of another type, the cast in Element throws.
        singleLegPriceChart = Element<SingleLegTrendChart>(nameof(singleLegPriceChart));
        singleLegGapChart = Element<SingleLegTrendChart>(nameof(singleLegGapChart));
        pairSources = Element<StackPanel>(nameof(pairSources));
        lblPerpetualFirstLeg = Element<TextBlock>(nameof(lblPerpetualFirstLeg));
        // From here on most inputs that define a pair, its credentials or its risk limits are
        // wired to DisarmPerpetualPair. Since it is attached to TextChanged, SelectionChanged,
        // PasswordChanged, Checked and Unchecked alike, its second parameter must be
        // RoutedEventArgs or a wider type. Every one of these delegate types accepts such a method
        // through parameter contravariance.
        cmbPairVenueA = Element<ComboBox>(nameof(cmbPairVenueA));
        cmbPairVenueA.SelectionChanged += DisarmPerpetualPair;
        // A single ComboBoxItem inside the first venue picker, fetched as a direct reference to
        // that entry. pairLighterChoiceB below does the same for the second picker.
        pairLighterChoiceA = Element<ComboBoxItem>(nameof(pairLighterChoiceA));
        txtPairSymbolA = Element<TextBox>(nameof(txtPairSymbolA));
        txtPairSymbolA.TextChanged += DisarmPerpetualPair;
        lblPerpetualSecondLeg = Element<TextBlock>(nameof(lblPerpetualSecondLeg));
        cmbPairVenueB = Element<ComboBox>(nameof(cmbPairVenueB));
        cmbPairVenueB.SelectionChanged += DisarmPerpetualPair;
        pairLighterChoiceB = Element<ComboBoxItem>(nameof(pairLighterChoiceB));
        txtPairSymbolB = Element<TextBox>(nameof(txtPairSymbolB));
        txtPairSymbolB.TextChanged += DisarmPerpetualPair;
        // The quote card and its book and spread labels have no events; they are only looked up.
        singleLegQuoteCard = Element<Border>(nameof(singleLegQuoteCard));
        lblSingleLegBookA = Element<TextBlock>(nameof(lblSingleLegBookA));
        lblSingleLegBookB = Element<TextBlock>(nameof(lblSingleLegBookB));
        lblSingleLegSpreads = Element<TextBlock>(nameof(lblSingleLegSpreads));
        pairApiExpander = Element<Expander>(nameof(pairApiExpander));

        // Each venue has a WrapPanel and its credential inputs. Fields made with CredentialBox
        // raise PasswordChanged on every edit and disarm the pair.
        pairOrderlyCredentials = Element<WrapPanel>(nameof(pairOrderlyCredentials));
        txtPairOrderlyAccount = CredentialBox(nameof(txtPairOrderlyAccount));
        txtPairOrderlySecret = CredentialBox(nameof(txtPairOrderlySecret));
        pairBackpackCredentials = Element<WrapPanel>(nameof(pairBackpackCredentials));
        txtPairBackpackKey = CredentialBox(nameof(txtPairBackpackKey));
        txtPairBackpackSecret = CredentialBox(nameof(txtPairBackpackSecret));
        pairPacificaCredentials = Element<WrapPanel>(nameof(pairPacificaCredentials));
        txtPairPacificaAccount = CredentialBox(nameof(txtPairPacificaAccount));
        txtPairPacificaSecret = CredentialBox(nameof(txtPairPacificaSecret));
        pairExtendedCredentials = Element<WrapPanel>(nameof(pairExtendedCredentials));
        txtPairExtendedApiKey = CredentialBox(nameof(txtPairExtendedApiKey));
        txtPairExtendedSecret = CredentialBox(nameof(txtPairExtendedSecret));
        pairEdgeXCredentials = Element<WrapPanel>(nameof(pairEdgeXCredentials));
        // txtPairEdgeXAccount, txtPairLighterKeyIndex, txtPairDydxSubaccount,
        // txtPairKucoinKeyVersion and txtPairKucoinLeverage are plain TextBoxes. Each gets its
        // TextChanged subscription written out by hand to match the disarming that CredentialBox
        // gives the PasswordBox fields.
        txtPairEdgeXAccount = Element<TextBox>(nameof(txtPairEdgeXAccount));
        txtPairEdgeXAccount.TextChanged += DisarmPerpetualPair;
        txtPairEdgeXApiKey = CredentialBox(nameof(txtPairEdgeXApiKey));
        txtPairEdgeXSecret = CredentialBox(nameof(txtPairEdgeXSecret));
        txtPairEdgeXPassphrase = CredentialBox(nameof(txtPairEdgeXPassphrase));
        txtPairEdgeXSigner = CredentialBox(nameof(txtPairEdgeXSigner));
        pairParadexCredentials = Element<WrapPanel>(nameof(pairParadexCredentials));
        txtPairParadexAccount = CredentialBox(nameof(txtPairParadexAccount));
        txtPairParadexSubkey = CredentialBox(nameof(txtPairParadexSubkey));
        pairLighterCredentials = Element<WrapPanel>(nameof(pairLighterCredentials));
        txtPairLighterAccount = CredentialBox(nameof(txtPairLighterAccount));
        txtPairLighterSecret = CredentialBox(nameof(txtPairLighterSecret));
        txtPairLighterKeyIndex = Element<TextBox>(nameof(txtPairLighterKeyIndex));
        txtPairLighterKeyIndex.TextChanged += DisarmPerpetualPair;
        pairDydxCredentials = Element<WrapPanel>(nameof(pairDydxCredentials));
        txtPairDydxAddress = CredentialBox(nameof(txtPairDydxAddress));
        txtPairDydxSecret = CredentialBox(nameof(txtPairDydxSecret));
        txtPairDydxSubaccount = Element<TextBox>(nameof(txtPairDydxSubaccount));
        txtPairDydxSubaccount.TextChanged += DisarmPerpetualPair;
        pairZoomexCredentials = Element<WrapPanel>(nameof(pairZoomexCredentials));
        txtPairZoomexKey = CredentialBox(nameof(txtPairZoomexKey));
        txtPairZoomexSecret = CredentialBox(nameof(txtPairZoomexSecret));
        pairBybitCredentials = Element<WrapPanel>(nameof(pairBybitCredentials));
        txtPairBybitKey = CredentialBox(nameof(txtPairBybitKey));
        txtPairBybitSecret = CredentialBox(nameof(txtPairBybitSecret));
        // pairBitgetCredentials is fetched without inputs of its own in this block. The
        // txtPairBitget boxes wired earlier are the ones that disarm for this venue.
        pairBitgetCredentials = Element<WrapPanel>(nameof(pairBitgetCredentials));
        pairGateCredentials = Element<WrapPanel>(nameof(pairGateCredentials));
        txtPairGateKey = CredentialBox(nameof(txtPairGateKey));
        txtPairGateSecret = CredentialBox(nameof(txtPairGateSecret));
        pairMexcCredentials = Element<WrapPanel>(nameof(pairMexcCredentials));
        txtPairMexcKey = CredentialBox(nameof(txtPairMexcKey));
        txtPairMexcSecret = CredentialBox(nameof(txtPairMexcSecret));
        pairBydfiCredentials = Element<WrapPanel>(nameof(pairBydfiCredentials));
        txtPairBydfiKey = CredentialBox(nameof(txtPairBydfiKey));
        txtPairBydfiSecret = CredentialBox(nameof(txtPairBydfiSecret));
        pairBingxCredentials = Element<WrapPanel>(nameof(pairBingxCredentials));
        txtPairBingxKey = CredentialBox(nameof(txtPairBingxKey));
        txtPairBingxSecret = CredentialBox(nameof(txtPairBingxSecret));
        pairKucoinCredentials = Element<WrapPanel>(nameof(pairKucoinCredentials));
        txtPairKucoinKey = CredentialBox(nameof(txtPairKucoinKey));
        txtPairKucoinSecret = CredentialBox(nameof(txtPairKucoinSecret));
        txtPairKucoinPassphrase = CredentialBox(nameof(txtPairKucoinPassphrase));
        txtPairKucoinKeyVersion = Element<TextBox>(nameof(txtPairKucoinKeyVersion));
        txtPairKucoinKeyVersion.TextChanged += DisarmPerpetualPair;
        txtPairKucoinLeverage = Element<TextBox>(nameof(txtPairKucoinLeverage));
        txtPairKucoinLeverage.TextChanged += DisarmPerpetualPair;
        pairHtxCredentials = Element<WrapPanel>(nameof(pairHtxCredentials));
        txtPairHtxKey = CredentialBox(nameof(txtPairHtxKey));
        txtPairHtxSecret = CredentialBox(nameof(txtPairHtxSecret));
        // The margin picker disarms on every selection change, including one made by code setting
        // SelectedItem or SelectedIndex.
        cmbPairHtxMargin = Element<ComboBox>(nameof(cmbPairHtxMargin));
        cmbPairHtxMargin.SelectionChanged += DisarmPerpetualPair;
        pairBitmartCredentials = Element<WrapPanel>(nameof(pairBitmartCredentials));
        txtPairBitmartKey = CredentialBox(nameof(txtPairBitmartKey));
        txtPairBitmartSecret = CredentialBox(nameof(txtPairBitmartSecret));
        txtPairBitmartMemo = CredentialBox(nameof(txtPairBitmartMemo));
        pairPhemexCredentials = Element<WrapPanel>(nameof(pairPhemexCredentials));
        txtPairPhemexKey = CredentialBox(nameof(txtPairPhemexKey));
        txtPairPhemexSecret = CredentialBox(nameof(txtPairPhemexSecret));
        pairCoinexCredentials = Element<WrapPanel>(nameof(pairCoinexCredentials));
        txtPairCoinexKey = CredentialBox(nameof(txtPairCoinexKey));
        txtPairCoinexSecret = CredentialBox(nameof(txtPairCoinexSecret));
        pairWhitebitCredentials = Element<WrapPanel>(nameof(pairWhitebitCredentials));
        txtPairWhitebitKey = CredentialBox(nameof(txtPairWhitebitKey));
        txtPairWhitebitSecret = CredentialBox(nameof(txtPairWhitebitSecret));
        pairBitunixCredentials = Element<WrapPanel>(nameof(pairBitunixCredentials));
        txtPairBitunixKey = CredentialBox(nameof(txtPairBitunixKey));
        txtPairBitunixSecret = CredentialBox(nameof(txtPairBitunixSecret));
        pairWeexCredentials = Element<WrapPanel>(nameof(pairWeexCredentials));
        txtPairWeexKey = CredentialBox(nameof(txtPairWeexKey));
        txtPairWeexSecret = CredentialBox(nameof(txtPairWeexSecret));
        txtPairWeexPassphrase = CredentialBox(nameof(txtPairWeexPassphrase));
        pairAsterCredentials = Element<WrapPanel>(nameof(pairAsterCredentials));
        txtPairAsterAddress = CredentialBox(nameof(txtPairAsterAddress));
        txtPairAsterAgentKey = CredentialBox(nameof(txtPairAsterAgentKey));
        pairBitfinexCredentials = Element<WrapPanel>(nameof(pairBitfinexCredentials));
        txtPairBitfinexKey = CredentialBox(nameof(txtPairBitfinexKey));
        txtPairBitfinexSecret = CredentialBox(nameof(txtPairBitfinexSecret));
        pairDeribitCredentials = Element<WrapPanel>(nameof(pairDeribitCredentials));
        txtPairDeribitKey = CredentialBox(nameof(txtPairDeribitKey));
        txtPairDeribitSecret = CredentialBox(nameof(txtPairDeribitSecret));
        pairKrakenCredentials = Element<WrapPanel>(nameof(pairKrakenCredentials));
        txtPairKrakenKey = CredentialBox(nameof(txtPairKrakenKey));
        txtPairKrakenSecret = CredentialBox(nameof(txtPairKrakenSecret));
        pairHyperliquidCredentials = Element<WrapPanel>(nameof(pairHyperliquidCredentials));
        txtPairHyperliquidAddress = CredentialBox(nameof(txtPairHyperliquidAddress));
        txtPairHyperliquidSecret = CredentialBox(nameof(txtPairHyperliquidSecret));
        pairCryptoComCredentials = Element<WrapPanel>(nameof(pairCryptoComCredentials));
        txtPairCryptoComKey = CredentialBox(nameof(txtPairCryptoComKey));
        txtPairCryptoComSecret = CredentialBox(nameof(txtPairCryptoComSecret));
        pairBitrueCredentials = Element<WrapPanel>(nameof(pairBitrueCredentials));
        txtPairBitrueKey = CredentialBox(nameof(txtPairBitrueKey));
        txtPairBitrueSecret = CredentialBox(nameof(txtPairBitrueSecret));
        pairDeepcoinCredentials = Element<WrapPanel>(nameof(pairDeepcoinCredentials));
        txtPairDeepcoinKey = CredentialBox(nameof(txtPairDeepcoinKey));
        txtPairDeepcoinSecret = CredentialBox(nameof(txtPairDeepcoinSecret));
        txtPairDeepcoinPassphrase = CredentialBox(nameof(txtPairDeepcoinPassphrase));
        pairLBankCredentials = Element<WrapPanel>(nameof(pairLBankCredentials));
        txtPairLBankKey = CredentialBox(nameof(txtPairLBankKey));
        txtPairLBankSecret = CredentialBox(nameof(txtPairLBankSecret));
        txtPairLBankSalt = CredentialBox(nameof(txtPairLBankSalt));
        pairXtCredentials = Element<WrapPanel>(nameof(pairXtCredentials));
        txtPairXtKey = CredentialBox(nameof(txtPairXtKey));
        txtPairXtSecret = CredentialBox(nameof(txtPairXtSecret));
        pairToobitCredentials = Element<WrapPanel>(nameof(pairToobitCredentials));
        txtPairToobitKey = CredentialBox(nameof(txtPairToobitKey));
        txtPairToobitSecret = CredentialBox(nameof(txtPairToobitSecret));
        // Saving and clearing venue credentials are separate actions. The buttons themselves do
        // not disarm, but clearing a box through code raises its change event and disarms through
        // the subscriptions above.
        btnSavePerpetualVenueCredentials = Element<Button>(nameof(btnSavePerpetualVenueCredentials));
        btnSavePerpetualVenueCredentials.Click += SavePerpetualVenueCredentials_Click;
        btnClearPerpetualVenueCredentials = Element<Button>(nameof(btnClearPerpetualVenueCredentials));
        btnClearPerpetualVenueCredentials.Click += ClearPerpetualVenueCredentials_Click;
        lblPerpetualCredentialStatus = Element<TextBlock>(nameof(lblPerpetualCredentialStatus));

        // Risk parameters for the pair. The direction picker and every risk input below disarm on
        // change.
        pairRiskParameters = Element<StackPanel>(nameof(pairRiskParameters));
        singleLegRiskHeading = Element<TextBlock>(nameof(singleLegRiskHeading));
        cmbPerpetualDirection = Element<ComboBox>(nameof(cmbPerpetualDirection));
        cmbPerpetualDirection.SelectionChanged += DisarmPerpetualPair;
        // Direct references to the two direction entries in cmbPerpetualDirection, usable for
        // comparing with its SelectedItem.
        pairDirectionSecondShort = Element<ComboBoxItem>(nameof(pairDirectionSecondShort));
        pairDirectionSecondLong = Element<ComboBoxItem>(nameof(pairDirectionSecondLong));
        // Only Unchecked is wired on the allow-trade box, so clearing it disarms the pair while
        // ticking it does not.
        chkAllowPerpetualTrade = Element<CheckBox>(nameof(chkAllowPerpetualTrade));
        chkAllowPerpetualTrade.Unchecked += DisarmPerpetualPair;
        txtPerpetualQuantity = Element<TextBox>(nameof(txtPerpetualQuantity));
        txtPerpetualQuantity.TextChanged += DisarmPerpetualPair;
        txtPerpetualOpenSpread = Element<TextBox>(nameof(txtPerpetualOpenSpread));
        txtPerpetualOpenSpread.TextChanged += DisarmPerpetualPair;
        lblPerpetualCloseSpread = Element<TextBlock>(nameof(lblPerpetualCloseSpread));
        txtPerpetualCloseSpread = Element<TextBox>(nameof(txtPerpetualCloseSpread));
        txtPerpetualCloseSpread.TextChanged += DisarmPerpetualPair;
        // The spread, profit and loss exit check boxes disarm on both Checked and Unchecked, so
        // any toggle of an exit rule disarms. Their threshold boxes disarm on each keystroke.
        chkPerpetualSpreadExit = Element<CheckBox>(nameof(chkPerpetualSpreadExit));
        chkPerpetualSpreadExit.Checked += DisarmPerpetualPair;
        chkPerpetualSpreadExit.Unchecked += DisarmPerpetualPair;
        chkPerpetualProfitExit = Element<CheckBox>(nameof(chkPerpetualProfitExit));
        chkPerpetualProfitExit.Checked += DisarmPerpetualPair;
        chkPerpetualProfitExit.Unchecked += DisarmPerpetualPair;
        txtPerpetualProfitExit = Element<TextBox>(nameof(txtPerpetualProfitExit));
        txtPerpetualProfitExit.TextChanged += DisarmPerpetualPair;
        chkPerpetualLossExit = Element<CheckBox>(nameof(chkPerpetualLossExit));
        chkPerpetualLossExit.Checked += DisarmPerpetualPair;
        chkPerpetualLossExit.Unchecked += DisarmPerpetualPair;
        txtPerpetualLossExit = Element<TextBox>(nameof(txtPerpetualLossExit));
        txtPerpetualLossExit.TextChanged += DisarmPerpetualPair;
        // None of the action buttons disarm by themselves. Any code that sets Text on a wired box
        // raises TextChanged just as typing does, so a button handler that writes into
        // txtPerpetualQuantity or a threshold box also disarms the pair.
        pairActionBar = Element<WrapPanel>(nameof(pairActionBar));
        btnInspectPerpetualPair = Element<Button>(nameof(btnInspectPerpetualPair));
        btnInspectPerpetualPair.Click += InspectPerpetualPair_Click;
        btnFillPerpetualPairSize = Element<Button>(nameof(btnFillPerpetualPairSize));
        btnFillPerpetualPairSize.Click += FillPerpetualPairSize_Click;
        btnFillPerpetualFeeThresholds = Element<Button>(nameof(btnFillPerpetualFeeThresholds));
        btnFillPerpetualFeeThresholds.Click += FillPerpetualFeeThresholds_Click;
        btnOpenPerpetualPair = Element<Button>(nameof(btnOpenPerpetualPair));
        btnOpenPerpetualPair.Click += OpenPerpetualPair_Click;
        btnClosePerpetualPair = Element<Button>(nameof(btnClosePerpetualPair));
        btnClosePerpetualPair.Click += ClosePerpetualPair_Click;
        btnAutoPerpetualPair = Element<Button>(nameof(btnAutoPerpetualPair));
        btnAutoPerpetualPair.Click += AutoPerpetualPair_Click;
        btnReviewPerpetualPair = Element<Button>(nameof(btnReviewPerpetualPair));
        btnReviewPerpetualPair.Click += ReviewPerpetualPair_Click;
        // The diagnostics area is looked up only. The details box and recent log list get no
        // handlers.
        pairDiagnostics = Element<StackPanel>(nameof(pairDiagnostics));
        singleLegLogHeading = Element<TextBlock>(nameof(singleLegLogHeading));
        lblMultiPairEquity = Element<TextBlock>(nameof(lblMultiPairEquity));
        txtPerpetualPairDetails = Element<TextBox>(nameof(txtPerpetualPairDetails));
        singleLegRecentLog = Element<ListBox>(nameof(singleLegRecentLog));
        pairRunningStrategies = Element<StackPanel>(nameof(pairRunningStrategies));
        // Stopping all pairs is a separate click path from closing a single pair.
        btnStopAllPerpetualPairs = Element<Button>(nameof(btnStopAllPerpetualPairs));
        btnStopAllPerpetualPairs.Click += StopAllPerpetualPairs_Click;
        // WPF can raise Loaded again when an element re-enters the tree, such as when its tab is
        // shown again. PerpetualSessions_Loaded may therefore run more than once for the same
        // grid.
        dgPerpetualAutoSessions = Element<DataGrid>(nameof(dgPerpetualAutoSessions));
        dgPerpetualAutoSessions.Loaded += PerpetualSessions_Loaded;
        // A DataGridTextColumn rather than a visual control, fetched through the same name lookup
        // as the other elements.
        singleLegLiveColumn = Element<DataGridTextColumn>(nameof(singleLegLiveColumn));
        // The delay tab and its content host are fetched without events.
        tabSingleLegDelay = Element<TabItem>(nameof(tabSingleLegDelay));
        singleLegDelayHost = Element<ContentControl>(nameof(singleLegDelayHost));
    }

    /// <summary>
    /// Looks up a PasswordBox and subscribes DisarmPerpetualPair to its PasswordChanged before
    /// returning it. Every credential field made this way disarms the pair on each character typed
    /// or deleted, and also when code assigns Password. A missing name throws
    /// NullReferenceException on the subscription here rather than leaving a null field, and an
    /// element of another type throws InvalidCastException inside Element.
    /// </summary>
    private PasswordBox CredentialBox(string name)
    {
        PasswordBox box = Element<PasswordBox>(name);
        box.PasswordChanged += DisarmPerpetualPair;
        return box;
    }
}

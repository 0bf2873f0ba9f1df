using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Http;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.SocketClients;
using CryptoExchange.Net.Authentication;
using OKX.Net.Clients;

using OKX.Net.SocketClients;

using static OKX.Net.Enums.OKXEnums;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Nethereum.Web3;
using Nethereum.Web3.Accounts;
using Nethereum.Hex.HexTypes;
using Nethereum.Hex.HexConvertors.Extensions;
using System.Numerics;
using Nethereum.Signer;
using CryptoExchange.Net.Objects;
using Nethereum.ABI.EIP712;
using System.Text.Encodings.Web;



namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Two minutes, fixed for every window because the field is static readonly; changing it
        /// means recompiling.
        /// </summary>
        private static readonly TimeSpan MaxAccountEquityAge = TimeSpan.FromMinutes(2);
        /// <summary>
        /// The limits start as whatever AccountLossLimits.Normalize(0) returns, so the field is
        /// never null before settings are loaded.
        /// </summary>
        private AccountLossLimits _accountLossLimits = AccountLossLimits.Normalize(0);
        /// <summary>
        /// Left at default(DateTimeOffset) until assigned, which is the earliest possible value, so
        /// any comparison with the current time treats it as long past.
        /// </summary>
        private DateTimeOffset _accountLossStarted;
        /// <summary>
        /// Null means there is no baseline yet, which is different from a baseline of zero.
        /// </summary>
        private decimal? _accountLossBaseline;
        private bool _accountLossTripped;
        /// <summary>
        /// A compile-time constant, so it is copied into every place that uses it when the code is
        /// built.
        /// </summary>
        private const int CumulativeDays = 7;
        /// <summary>
        /// Each operation below has its own nullable token source, so cancelling one leaves the
        /// others running.
        /// </summary>
        private CancellationTokenSource? _cumulativePnlRead;
        /// <summary>
        /// The default value is earlier than any real clock time, so the first due-time check
        /// against now passes at once.
        /// </summary>
        private DateTimeOffset _nextCumulativeRefresh;
        /// <summary>
        /// One HttpClient shared by all instances and built once when the type is first used;
        /// reusing a single client avoids opening a new socket pool per request.
        /// </summary>
        private static readonly HttpClient ExchangeLatencyClient = CreateExchangeLatencyClient();
        private CancellationTokenSource? _exchangeLatencyStop;
        private CancellationTokenSource? _marketScan;
        private CancellationTokenSource? _scanBookRefresh;
        private const string TodayScanLabel = "扫描 A/B 今日";
        private const string RollingScanLabel = "扫描 A/B（24h）";
        private bool _readingMarketVenueBooks;
        /// <summary>
        /// A long counter, so it will not wrap in any realistic run.
        /// </summary>
        private long _marketBookConnection;
        /// <summary>
        /// Starts at the default value, so the first book read is due immediately.
        /// </summary>
        private DateTimeOffset _nextMarketVenueBooks;
        /// <summary>
        /// Ten seconds between equity reads, shared by all windows.
        /// </summary>
        private static readonly TimeSpan MarketEquityInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Default value makes the first equity read due immediately.
        /// </summary>
        private DateTimeOffset _nextMarketEquity;
        private bool _showNextLegacyEquity;
        /// <summary>
        /// An int version that can be compared before and after an await to spot a selection change
        /// made in the meantime.
        /// </summary>
        private int _marketEquitySelectionVersion;
        private DateTimeOffset _marketEquitySelectionChangedAt;
        private CancellationTokenSource? _marketVenueEquityRead;
        /// <summary>
        /// Both venue displays start as Unsupported rather than null, so they can be shown before
        /// any read finishes.
        /// </summary>
        private MarketEquityDisplay _marketEquityDisplayA = MarketEquityDisplay.Unsupported();
        private MarketEquityDisplay _marketEquityDisplayB = MarketEquityDisplay.Unsupported();
        private PriceRowData? _marketVenueAction;
        private int _nextBitrueMonitorIndex;
        private string _metaTraderDirectoryPlatform = MetaTraderProfile.MetaTrader5;
        private CancellationTokenSource? _metaTraderSearch;
        private CancellationTokenSource? _metaTraderProbe;
        private CancellationTokenSource? _metaTraderLatency;
        private GrvtAccount? _grvtAccount;
        /// <summary>
        /// Shared static client like ExchangeLatencyClient, created once per process.
        /// </summary>
        private static readonly HttpClient PairVenueHttp = CreatePairVenueHttp();
        /// <summary>
        /// A separate static client from PairVenueHttp, so its settings do not affect other venues.
        /// </summary>
        private static readonly HttpClient ZoomexPairHttp = CreateZoomexPairHttp();
        private readonly PerpetualPairExecution _perpetualExecution = new();
        private bool _multiPairManualWorking;
        private bool _startingMultiPair;
        private int _legacySingleOrders;
        private long _pairFormRevision;
        /// <summary>
        /// Null when no clear is in progress; when set, the scope, account and token source belong
        /// together and should be replaced as one unit.
        /// </summary>
        private (string Scope, string AccountId, CancellationTokenSource Source)? _accountClearScope;
        private PublicFuturesRow? _bitruePublicRow;
        /// <summary>
        /// Null until the defaults are first built.
        /// </summary>
        private Dictionary<string, string>? _perpetualWorkspaceDefaults;
        /// <summary>
        /// Null when no pair has been chosen for the single-leg editor.
        /// </summary>
        private (PerpetualInstrument A, PerpetualInstrument B)? _singleLegEditorPair;
        private bool _readingSingleLegQuotes;
        private CancellationTokenSource? _historyRead;
        /// <summary>
        /// Starts empty rather than null, so string comparisons need no null check.
        /// </summary>
        private string _lastHistoryResultStatus = "";
        /// <summary>
        /// A struct field or reference left at its default until the first history request is
        /// recorded.
        /// </summary>
        private HistoryRequest _historyContext;
        /// <summary>
        /// Bumped per request so results from an older request can be recognised by a mismatched
        /// version.
        /// </summary>
        private int _historyContextVersion;
        private bool _rebuildingHistoryPairs;
        /// <summary>
        /// Starts as PositionPairTarget.Empty, never null.
        /// </summary>
        private PositionPairTarget _positionPairRequested = PositionPairTarget.Empty;
        private CancellationTokenSource? _positionPairQuery;
        /// <summary>
        /// Default value makes the first poll due at once.
        /// </summary>
        private DateTimeOffset _nextPositionPairPoll;
        private bool _refreshingPositionFilters;
        /// <summary>
        /// All the dirty flags below start false, so nothing is treated as unsaved until a change
        /// is made.
        /// </summary>
        private bool _settingsPersistenceReady;
        private bool _uiSettingsDirty;
        private bool _generalSettingsDirty;
        private bool _venueRowsDirty;
        private bool _legacySymbolsTextDirty;
        private bool _separatePositionsSelected;
        private bool _refreshingRankedCredentialEditor;
        /// <summary>
        /// Prefix kept as a constant so the keys written and the keys read stay the same.
        /// </summary>
        private const string SingleLegSettingsPrefix = "SingleLeg.";
        /// <summary>
        /// Taken from MarketHealth.MaxTradeBookAge, so changing that value also changes
        /// MaxQuoteAge.
        /// </summary>
        private static readonly TimeSpan MaxTradeBookAge = MarketHealth.MaxTradeBookAge;
        /// <summary>
        /// The message states the accepted range of 0.001 to 3600 seconds; any check on that input
        /// should use the same bounds.
        /// </summary>
        private const string AutoQuoteAgeRange = "盘口有效期请输入 0.001 到 3600 秒。";
        private bool 自动交易;

        /// <summary>
        /// Holds the equity read still in progress; null before the first read is started.
        /// </summary>
        private Task<EquitySample>? _equityRead;
        private string? _binanceEquityFailure;
        private string? _okxEquityFailure;
        /// <summary>
        /// Null until the first equity sample arrives.
        /// </summary>
        private EquitySample? _latestEquity;
        /// <summary>
        /// Both times start at the default value, earlier than any real time.
        /// </summary>
        private DateTimeOffset _equityReadStarted;
        private DateTimeOffset _equityMayHaveChanged;

        /// <summary>
        /// Default value is earlier than any real close time.
        /// </summary>
        private DateTimeOffset _lastReportedClose;
        /// <summary>
        /// Starts as an empty array, so display code can loop over it before the first position
        /// read without a null check.
        /// </summary>
        private DerivativesPosition[] _binanceDisplayPositions = [];
        private DerivativesPosition[] _okxDisplayPositions = [];
        /// <summary>
        /// Null until the first pricing refresh is started.
        /// </summary>
        private Task? _pricingRefresh;
        /// <summary>
        /// Default value makes the first exit check due immediately.
        /// </summary>
        private DateTimeOffset _nextExitEvaluation;
        private bool _flushScheduled;
        /// <summary>
        /// Null means no expiry date is known yet.
        /// </summary>
        private DateOnly? _licenseExpiresOn;
        private bool _licenseVerificationRequested;
        private bool _closingAll;
        private bool _settingMaxLeverage;
        /// <summary>
        /// A count rather than a flag, so several leverage writes can overlap and be tracked
        /// together.
        /// </summary>
        private int _singleLeverageWrites;


        #region Position query state

        /// <summary>
        /// Left at its default until the first position query completes.
        /// </summary>
        private PositionSnapshot _positionSnapshot;
        private Task? _positionsRefresh;
        /// <summary>
        /// Default value makes the first position poll due at once.
        /// </summary>
        private DateTimeOffset _nextPositionPoll;

        #endregion

        /// <summary>
        /// Same source as MaxTradeBookAge, so the two ages always match.
        /// </summary>
        private static readonly TimeSpan MaxQuoteAge = MarketHealth.MaxTradeBookAge;

        /// <summary>
        /// These control fields are non-nullable with no initialiser, so they stay null until
        /// something assigns them; reading one any earlier throws NullReferenceException.
        /// </summary>
        internal Button btnVisitWebsite;
        internal Button btnToggleTheme;
        internal Button btnCheckUpdate;
        internal TextBlock lblReleaseDate;
        internal System.Windows.Shapes.Ellipse dotAuth;
        internal TextBlock lblAuthBadge;
        internal System.Windows.Shapes.Ellipse dotAuto;
        internal TextBlock lblAutoBadge;
        internal System.Windows.Shapes.Ellipse dotBinance;
        internal TextBlock lblBinanceBadge;
        internal TextBlock lblBinanceLatency;
        internal System.Windows.Shapes.Ellipse dotOKX;
        internal TextBlock lblOKXBadge;
        internal TextBlock lblOkxLatency;
        internal TabControl mainTabs;
        internal TabItem marketTab;
        internal ComboBox cmbMarketVenueA;
        internal TextBox txtSymbolA;
        internal ComboBox cmbMarketVenueB;
        internal TextBox txtSymbolB;
        internal Button btnFetchSymbols;
        internal Button btnAddSymbol;
        internal Button btnSubBinance;
        internal Button btnSubOKX;
        internal Button btnAddGroup;
        internal Button btnSaveCurrentSymbols;
        internal Button btnEnableAllTrading;
        internal Button btnAutoTrade;
        internal Button btnMaxLeverage;
        internal Button btnCloseAll;
        internal TextBlock lblSymbolSaveStatus;
        internal TextBlock lblAutoQuoteAge;
        internal TextBox txtAutoQuoteAge;
        internal TextBox txtOpenFeeMultiplier;
        internal TextBox txtProfitFeeMultiplier;
        internal TextBox txtLossFeeMultiplier;
        internal TextBlock lblFeeMultiplierStatus;
        internal Button btnRefreshCumulativePnl;
        internal TextBlock lblCumulativePnlStatus;
        internal WrapPanel accountLossSettings;
        internal CheckBox chkAccountLossPercent;
        internal TextBox txtAccountLossPercent;
        internal CheckBox chkAccountLossAmount;
        internal TextBox txtAccountLossAmount;
        internal Button btnResetAccountLoss;
        internal TextBlock lblAccountLoss;
        internal Grid legacyMarketEquityCards;
        internal TextBlock lblBinanceAvailable;
        internal Button btnQueryBinanceBal;
        internal TextBlock lblBinanceBal;
        internal TextBlock lblLastTradeEquityPnl;
        internal Button btnQueryTotalEquity;
        internal TextBlock lblTotalEquity;
        internal TextBlock lblOkxAvailable;
        internal Button btnQueryOKXBal;
        internal TextBlock lblOKXBal;
        internal Grid marketVenueEquityCards;
        internal TextBlock lblMarketVenueEquityA;
        internal TextBlock txtMarketVenueEquityA;
        internal Button btnQueryMarketVenueEquity;
        internal TextBlock txtMarketVenueTotalEquity;
        internal TextBlock lblMarketVenueEquityB;
        internal TextBlock txtMarketVenueEquityB;
        internal DataGrid dgPrices;
        internal ComboBox cmbMarketScanVenueA;
        internal ComboBox cmbMarketScanVenueB;
        internal ComboBox cmbMarketScanRank;
        internal Button btnScanRanked;
        internal Button btnScanMarket;
        internal Button btnRefreshScanBook;
        internal TextBlock lblMarketScanStatus;
        internal TextBlock lblScanBookStatus;
        internal TextBlock lblMarketAddStatus;
        internal DataGrid dgMarketCandidates;
        internal DataGrid dgMarketScan;
        internal TabItem positionsTab;
        internal ComboBox cmbPositionPairs;
        internal RadioButton pairedPositionsToggle;
        internal RadioButton separatePositionsToggle;
        internal Button btnQueryPairedPositions;
        internal Button btnCloseScopedPositions;
        internal Grid legacyPositionViews;
        internal Border pairedPositionsCard;
        internal TextBlock lblPairPnlStatus;
        internal DataGrid dgPairedPnl;
        internal Grid separatePositionsCard;
        internal Button btnQueryBinancePos;
        internal ListBox lstBinancePos;
        internal Button btnQueryOKXPos;
        internal ListBox lstOKXPos;
        internal Border selectedPositionCombinedView;
        internal TextBlock txtCombinedPositions;
        internal Grid selectedPositionView;
        internal TextBlock lblSelectedPositionA;
        internal TextBlock txtSelectedPositionA;
        internal TextBlock lblSelectedPositionB;
        internal TextBlock txtSelectedPositionB;
        internal TabItem historyTab;
        internal Button btnQueryHistory;
        internal WrapPanel historyFilters;
        internal ComboBox historyScope;
        internal ComboBoxItem historySpecific;
        internal ComboBoxItem historySelectedPair;
        internal TextBlock lblHistoryVenueA;
        internal ComboBox txtHistoryBinance;
        internal TextBlock lblHistoryVenueB;
        internal ComboBox txtHistoryOKX;
        internal ComboBox cmbHistoryPair;
        internal ComboBox historyPeriod;
        internal TextBlock lblHistoryStatus;
        internal TextBlock lblHistoryPnl;
        internal TabControl historyResultsTabs;
        internal DataGrid dgHistoryPairs;
        internal DataGrid dgHistory;
        internal TabItem coinwHistoryTab;
        internal DataGrid dgCoinwHistory;
        internal Button btnClearLog;
        internal ListBox lstLog;
        internal Button btnClearIntervalLog;
        internal ListBox lstIntervalLog;
        internal TabItem settingsTab;
        internal TextBox txtLicenseEmail;
        /// <summary>
        /// PasswordBox, so the code is read through its Password property rather than Text.
        /// </summary>
        internal PasswordBox txtLicenseCode;
        internal Button btnAuth;
        internal Button btnBindAuth;
        internal TextBlock lblAuthStatus;
        internal Button btnRegisterUser;
        internal Button btnPurchaseLicense;
        internal Button btnRenewLicense;
        internal Button btnCheckUpdateInSettings;
        internal Border rankedApiSettings;
        internal ListBox lstRankedApiVenues;
        internal StackPanel binanceApiSettings;
        internal TextBox txtBinanceKey;
        internal TextBox txtBinanceSecret;
        internal StackPanel okxApiSettings;
        internal TextBox txtOKXKey;
        internal TextBox txtOKXSecret;
        internal TextBox txtOKXPassphrase;
        internal StackPanel legacyApiActions;
        internal TextBox txtOpInterval;
        internal TextBox txtOKXCloseMultiplier;
        internal Button btnConnectOKX;
        internal Button btnFetchFee;
        internal Button btnSaveConfig;
        internal Border bitgetApiSettings;
        internal TextBox txtPairBitgetKey;
        internal TextBox txtPairBitgetSecret;
        internal TextBox txtPairBitgetPassphrase;
        internal Button btnVerifyBitgetApi;
        internal TextBlock lblBitgetApiStatus;
        internal StackPanel metaTraderSettings;
        internal TextBox txtMetaTraderLogin;
        internal Expander metaTraderDirectory;
        internal Button btnSearchMetaTrader;
        internal TextBox txtMetaTraderSearch;
        internal ComboBox cmbMetaTraderServers;
        internal Button btnUseMetaTraderServer;
        internal Button btnProbeMetaTraderServer;
        internal TextBlock lblMetaTraderDirectoryStatus;
        internal TextBlock lblMetaTraderProbe;
        internal TextBox txtMetaTraderHost;
        internal TextBox txtMetaTraderPort;
        /// <summary>
        /// PasswordBox; its value comes from Password, not Text.
        /// </summary>
        internal PasswordBox txtMetaTraderPassword;
        internal TextBox txtMetaTraderFee;
        internal TextBox txtMetaTraderSymbols;
        internal Button btnSaveMetaTrader;
        internal Button btnVerifyMetaTrader;
        internal TextBlock lblMetaTraderStatus;
        internal Border rankedApiEditor;
        internal StackPanel rankedApiFields;
        /// <summary>
        /// The account key and secret fields below are PasswordBoxes, so their values are read from
        /// Password.
        /// </summary>
        internal PasswordBox txtCoinwAccountKey;
        internal PasswordBox txtCoinwAccountSecret;
        internal PasswordBox txtOrangexAccountKey;
        internal PasswordBox txtOrangexAccountSecret;
        internal PasswordBox txtCoinupAccountKey;
        internal PasswordBox txtCoinupAccountSecret;
        internal PasswordBox txtGrvtApiKey;
        internal PasswordBox txtGrvtApiSecret;
        internal TextBox txtGrvtSubaccount;
        internal TextBlock lblRankedApiKey;
        /// <summary>
        /// Unlike the account fields above, the ranked key and secret are plain TextBoxes, so their
        /// contents show on screen.
        /// </summary>
        internal TextBox txtRankedApiKey;
        internal TextBlock lblRankedApiSecret;
        internal TextBox txtRankedApiSecret;
        internal StackPanel rankedApiPassphrase;
        internal TextBox txtRankedApiPassphrase;
        internal StackPanel rankedApiKeyVersion;
        internal TextBlock lblRankedApiKeyVersion;
        internal TextBox txtRankedApiKeyVersion;
        internal StackPanel rankedApiTradingKey;
        internal TextBlock lblRankedApiTradingKey;
        /// <summary>
        /// The trading key uses a PasswordBox, unlike the ranked key and secret above.
        /// </summary>
        internal PasswordBox txtRankedApiTradingKey;
        internal TextBlock lblRankedApiStatus;
        internal Button btnRankedApiDocumentation;
        internal TextBox txtSymbols;
        internal Button btnBinanceOrder;
        internal TextBox txtBinanceOrderSymbol;
        internal TextBox txtBinanceOrderQty;
        internal Button btnOKXOrder;
        internal Button btnOKXClose;
        internal TextBox txtOKXOrderSymbol;
        internal TextBox txtOKXOrderQty;
        internal Button btnRefreshPublicFutures;
        internal ComboBox cmbPublicFuturesExchange;
        internal ComboBox cmbPublicFuturesRank;
        internal ComboBox cmbPublicFuturesCounterpart;
        internal Button btnUsePublicFuturesPair;
        internal ComboBox cmbBitruePublicContract;
        internal Button btnReadBitrueContracts;
        internal Button btnQueryBitrueMarket;
        internal TextBlock lblBitrueMarketStatus;
        internal TextBlock lblPublicFuturesStatus;
        internal DataGrid dgPublicFuturesStatus;
        internal DataGrid dgPublicFutures;
        internal TabItem tabPerpetualPairs;
        internal ContentControl perpetualPairHost;
        internal ScrollViewer perpetualPairEditor;
        internal StackPanel perpetualSections;
        internal TextBlock lblPerpetualEditorTitle;
        internal TextBlock lblPerpetualEditorHint;
        internal StackPanel pairProfiles;
        internal TextBox txtPairPresetAsset;
        internal ComboBox cmbSavedPerpetualPairs;
        internal Button btnLoadSavedPerpetualPair;
        internal Button btnRemoveSavedPerpetualPair;
        internal TextBlock lblSavedPerpetualPairs;
        internal Grid singleLegWorkspace;
        internal StackPanel singleLegSetup;
        internal StackPanel singleLegMarket;
        internal SingleLegTrendChart singleLegPriceChart;
        internal SingleLegTrendChart singleLegGapChart;
        internal StackPanel pairSources;
        internal TextBlock lblPerpetualFirstLeg;
        internal ComboBox cmbPairVenueA;
        internal ComboBoxItem pairLighterChoiceA;
        internal TextBox txtPairSymbolA;
        internal TextBlock lblPerpetualSecondLeg;
        internal ComboBox cmbPairVenueB;
        internal ComboBoxItem pairLighterChoiceB;
        internal TextBox txtPairSymbolB;
        internal Border singleLegQuoteCard;
        internal TextBlock lblSingleLegBookA;
        internal TextBlock lblSingleLegBookB;
        internal TextBlock lblSingleLegSpreads;
        internal Expander pairApiExpander;
        internal WrapPanel pairOrderlyCredentials;
        /// <summary>
        /// Venue credentials in this section are mostly PasswordBoxes; the few TextBoxes (EdgeX
        /// account, key indexes, subaccounts, KuCoin key version and leverage) show their values as
        /// plain text.
        /// </summary>
        internal PasswordBox txtPairOrderlyAccount;
        internal PasswordBox txtPairOrderlySecret;
        internal WrapPanel pairBackpackCredentials;
        internal PasswordBox txtPairBackpackKey;
        internal PasswordBox txtPairBackpackSecret;
        internal WrapPanel pairPacificaCredentials;
        internal PasswordBox txtPairPacificaAccount;
        internal PasswordBox txtPairPacificaSecret;
        internal WrapPanel pairExtendedCredentials;
        internal PasswordBox txtPairExtendedApiKey;
        internal PasswordBox txtPairExtendedSecret;
        internal WrapPanel pairEdgeXCredentials;
        internal TextBox txtPairEdgeXAccount;
        internal PasswordBox txtPairEdgeXApiKey;
        internal PasswordBox txtPairEdgeXSecret;
        internal PasswordBox txtPairEdgeXPassphrase;
        internal PasswordBox txtPairEdgeXSigner;
        internal WrapPanel pairParadexCredentials;
        internal PasswordBox txtPairParadexAccount;
        internal PasswordBox txtPairParadexSubkey;
        internal WrapPanel pairLighterCredentials;
        internal PasswordBox txtPairLighterAccount;
        internal PasswordBox txtPairLighterSecret;
        internal TextBox txtPairLighterKeyIndex;
        internal WrapPanel pairDydxCredentials;
        internal PasswordBox txtPairDydxAddress;
        internal PasswordBox txtPairDydxSecret;
        internal TextBox txtPairDydxSubaccount;
        internal WrapPanel pairZoomexCredentials;
        internal PasswordBox txtPairZoomexKey;
        internal PasswordBox txtPairZoomexSecret;
        internal WrapPanel pairBybitCredentials;
        internal PasswordBox txtPairBybitKey;
        internal PasswordBox txtPairBybitSecret;
        internal WrapPanel pairBitgetCredentials;
        internal WrapPanel pairGateCredentials;
        internal PasswordBox txtPairGateKey;
        internal PasswordBox txtPairGateSecret;
        internal WrapPanel pairMexcCredentials;
        internal PasswordBox txtPairMexcKey;
        internal PasswordBox txtPairMexcSecret;
        internal WrapPanel pairBydfiCredentials;
        internal PasswordBox txtPairBydfiKey;
        internal PasswordBox txtPairBydfiSecret;
        internal WrapPanel pairBingxCredentials;
        internal PasswordBox txtPairBingxKey;
        internal PasswordBox txtPairBingxSecret;
        internal WrapPanel pairKucoinCredentials;
        internal PasswordBox txtPairKucoinKey;
        internal PasswordBox txtPairKucoinSecret;
        internal PasswordBox txtPairKucoinPassphrase;
        internal TextBox txtPairKucoinKeyVersion;
        internal TextBox txtPairKucoinLeverage;
        internal WrapPanel pairHtxCredentials;
        internal PasswordBox txtPairHtxKey;
        internal PasswordBox txtPairHtxSecret;
        internal ComboBox cmbPairHtxMargin;
        internal WrapPanel pairBitmartCredentials;
        internal PasswordBox txtPairBitmartKey;
        internal PasswordBox txtPairBitmartSecret;
        internal PasswordBox txtPairBitmartMemo;
        internal WrapPanel pairPhemexCredentials;
        internal PasswordBox txtPairPhemexKey;
        internal PasswordBox txtPairPhemexSecret;
        internal WrapPanel pairCoinexCredentials;
        internal PasswordBox txtPairCoinexKey;
        internal PasswordBox txtPairCoinexSecret;
        internal WrapPanel pairWhitebitCredentials;
        internal PasswordBox txtPairWhitebitKey;
        internal PasswordBox txtPairWhitebitSecret;
        internal WrapPanel pairBitunixCredentials;
        internal PasswordBox txtPairBitunixKey;
        internal PasswordBox txtPairBitunixSecret;
        internal WrapPanel pairWeexCredentials;
        internal PasswordBox txtPairWeexKey;
        internal PasswordBox txtPairWeexSecret;
        internal PasswordBox txtPairWeexPassphrase;
        internal WrapPanel pairAsterCredentials;
        internal PasswordBox txtPairAsterAddress;
        internal PasswordBox txtPairAsterAgentKey;
        internal WrapPanel pairBitfinexCredentials;
        internal PasswordBox txtPairBitfinexKey;
        internal PasswordBox txtPairBitfinexSecret;
        internal WrapPanel pairDeribitCredentials;
        internal PasswordBox txtPairDeribitKey;
        internal PasswordBox txtPairDeribitSecret;
        internal WrapPanel pairKrakenCredentials;
        internal PasswordBox txtPairKrakenKey;
        internal PasswordBox txtPairKrakenSecret;
        internal WrapPanel pairHyperliquidCredentials;
        internal PasswordBox txtPairHyperliquidAddress;
        internal PasswordBox txtPairHyperliquidSecret;
        internal WrapPanel pairCryptoComCredentials;
        internal PasswordBox txtPairCryptoComKey;
        internal PasswordBox txtPairCryptoComSecret;
        internal WrapPanel pairBitrueCredentials;
        internal PasswordBox txtPairBitrueKey;
        internal PasswordBox txtPairBitrueSecret;
        internal WrapPanel pairDeepcoinCredentials;
        internal PasswordBox txtPairDeepcoinKey;
        internal PasswordBox txtPairDeepcoinSecret;
        internal PasswordBox txtPairDeepcoinPassphrase;
        internal WrapPanel pairLBankCredentials;
        internal PasswordBox txtPairLBankKey;
        internal PasswordBox txtPairLBankSecret;
        internal PasswordBox txtPairLBankSalt;
        internal WrapPanel pairXtCredentials;
        internal PasswordBox txtPairXtKey;
        internal PasswordBox txtPairXtSecret;
        internal WrapPanel pairToobitCredentials;
        internal PasswordBox txtPairToobitKey;
        internal PasswordBox txtPairToobitSecret;
        internal Button btnSavePerpetualVenueCredentials;
        internal Button btnClearPerpetualVenueCredentials;
        internal TextBlock lblPerpetualCredentialStatus;
        internal StackPanel pairRiskParameters;
        internal TextBlock singleLegRiskHeading;
        internal ComboBox cmbPerpetualDirection;
        internal ComboBoxItem pairDirectionSecondShort;
        internal ComboBoxItem pairDirectionSecondLong;
        internal CheckBox chkAllowPerpetualTrade;
        internal TextBox txtPerpetualQuantity;
        internal TextBox txtPerpetualOpenSpread;
        internal TextBlock lblPerpetualCloseSpread;
        internal TextBox txtPerpetualCloseSpread;
        internal CheckBox chkPerpetualSpreadExit;
        internal CheckBox chkPerpetualProfitExit;
        internal TextBox txtPerpetualProfitExit;
        internal CheckBox chkPerpetualLossExit;
        internal TextBox txtPerpetualLossExit;
        internal WrapPanel pairActionBar;
        internal Button btnInspectPerpetualPair;
        internal Button btnFillPerpetualPairSize;
        internal Button btnFillPerpetualFeeThresholds;
        internal Button btnOpenPerpetualPair;
        internal Button btnClosePerpetualPair;
        internal Button btnAutoPerpetualPair;
        internal Button btnReviewPerpetualPair;
        internal StackPanel pairDiagnostics;
        internal TextBlock singleLegLogHeading;
        internal TextBlock lblMultiPairEquity;
        internal TextBox txtPerpetualPairDetails;
        internal ListBox singleLegRecentLog;
        internal StackPanel pairRunningStrategies;
        internal Button btnStopAllPerpetualPairs;
        internal DataGrid dgPerpetualAutoSessions;
        internal DataGridTextColumn singleLegLiveColumn;
        internal TabItem tabSingleLegDelay;
        internal ContentControl singleLegDelayHost;
    }
}

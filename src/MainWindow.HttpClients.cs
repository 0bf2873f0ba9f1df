/*
 * Declares the state fields that MainWindow's other partial files share, grouped as account loss
 * limits, cumulative PnL, scans, market-venue books and equity, MetaTrader lookups, history,
 * position queries, settings dirty flags and equity sampling. It also builds three static HTTP
 * clients with one factory. Each client is its own instance, so each has its own handler and
 * connection pool, but all use the same redirect, decompression and timeout settings.
 */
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
        private static readonly TimeSpan MaxAccountEquityAge = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Starts from what Normalize returns for zero instead of the default value, so limits
        /// exist before any are configured.
        /// </summary>
        private AccountLossLimits _accountLossLimits = AccountLossLimits.Normalize(0);
        private DateTimeOffset _accountLossStarted;
        /// <summary>
        /// Nullable so that having no baseline yet is kept apart from a real baseline of zero.
        /// </summary>
        private decimal? _accountLossBaseline;
        private bool _accountLossTripped;
        /// <summary>
        /// Window, in days, for the cumulative PnL figure.
        /// </summary>
        private const int CumulativeDays = 7;
        /// <summary>
        /// Held so a running read can be cancelled, and stays null until one is created.
        /// </summary>
        private CancellationTokenSource? _cumulativePnlRead;
        private DateTimeOffset _nextCumulativeRefresh;
        private static readonly HttpClient ExchangeLatencyClient = CreateExchangeLatencyClient();
        private CancellationTokenSource? _exchangeLatencyStop;
        private CancellationTokenSource? _marketScan;
        private CancellationTokenSource? _scanBookRefresh;
        /// <summary>
        /// Button captions that tell today's scan apart from the rolling 24-hour scan.
        /// </summary>
        private const string TodayScanLabel = "扫描 A/B 今日";
        private const string RollingScanLabel = "扫描 A/B（24h）";
        private bool _readingMarketVenueBooks;
        private long _marketBookConnection;
        private DateTimeOffset _nextMarketVenueBooks;
        /// <summary>
        /// Market-venue legs without a live feed are polled every three seconds, and a polled
        /// price is shown for eight.
        /// </summary>
        private static readonly TimeSpan MarketVenueBookInterval = TimeSpan.FromSeconds(3);
        private const int MarketVenuePriceSeconds = 8;
        /// <summary>
        /// Market-venue equity is refreshed no more often than every ten seconds.
        /// </summary>
        private static readonly TimeSpan MarketEquityInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The same ten seconds that a manual equity query may take.
        /// </summary>
        private static readonly TimeSpan MarketVenueEquityReadTimeout = TimeSpan.FromSeconds(10);
        private DateTimeOffset _nextMarketEquity;
        private bool _showNextLegacyEquity;
        private int _marketEquitySelectionVersion;
        private DateTimeOffset _marketEquitySelectionChangedAt;
        private CancellationTokenSource? _marketVenueEquityRead;
        /// <summary>
        /// Both sides start as Unsupported, so the display has a value before any equity read
        /// finishes.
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
        private static readonly HttpClient PairVenueHttp = CreatePairVenueHttp();
        private static readonly HttpClient ZoomexPairHttp = CreateZoomexPairHttp();
        private readonly PerpetualPairExecution _perpetualExecution = new();

        /// <summary>
        /// Redirects are off, so a 3xx comes back as the response instead of being followed. All
        /// compression methods are decoded automatically. A request still running after eight
        /// seconds is cancelled.
        /// </summary>
        private static HttpClient CreatePairVenueHttp() => new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        }) { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// Calls the shared factory, so this client matches the pair-venue settings but is a
        /// separate instance with its own connections.
        /// </summary>
        private static HttpClient CreateZoomexPairHttp() => CreatePairVenueHttp();

        /// <summary>
        /// Latency checks get the same eight-second timeout and no-redirect behaviour through their
        /// own instance.
        /// </summary>
        private static HttpClient CreateExchangeLatencyClient() => CreatePairVenueHttp();
        private bool _multiPairManualWorking;
        private bool _startingMultiPair;
        private int _legacySingleOrders;
        private long _pairFormRevision;
        /// <summary>
        /// Ties a cancellation source to the scope and account it was created for.
        /// </summary>
        private (string Scope, string AccountId, CancellationTokenSource Source)? _accountClearScope;
        private PublicFuturesRow? _bitruePublicRow;
        private Dictionary<string, string>? _perpetualWorkspaceDefaults;
        /// <summary>
        /// Records which instrument pair the single-leg editor was last built for.
        /// </summary>
        private (PerpetualInstrument A, PerpetualInstrument B)? _singleLegEditorPair;
        private bool _readingSingleLegQuotes;
        private CancellationTokenSource? _historyRead;
        private string _lastHistoryResultStatus = "";
        private HistoryRequest _historyContext;
        private int _historyContextVersion;
        private bool _rebuildingHistoryPairs;
        /// <summary>
        /// Starts at Empty rather than null, so no pair is requested until one is set.
        /// </summary>
        private PositionPairTarget _positionPairRequested = PositionPairTarget.Empty;
        private CancellationTokenSource? _positionPairQuery;
        private DateTimeOffset _nextPositionPairPoll;
        private bool _refreshingPositionFilters;
        private bool _settingsPersistenceReady;
        /// <summary>
        /// Separate dirty flags let each settings group be saved only when it changed.
        /// </summary>
        private bool _uiSettingsDirty;
        private bool _generalSettingsDirty;
        private bool _venueRowsDirty;
        private bool _legacySymbolsTextDirty;
        private bool _separatePositionsSelected;
        private bool _refreshingRankedCredentialEditor;
        private const string SingleLegSettingsPrefix = "SingleLeg.";
        /// <summary>
        /// Aliases the MarketHealth value, so changing that one setting also changes MaxQuoteAge.
        /// </summary>
        private static readonly TimeSpan MaxTradeBookAge = MarketHealth.MaxTradeBookAge;
        /// <summary>
        /// Validation message for a quote age outside 0.001 to 3600 seconds.
        /// </summary>
        private const string AutoQuoteAgeRange = "盘口有效期请输入 0.001 到 3600 秒。";
        private bool 自动交易;

        /// <summary>
        /// Kept so a new equity read can check whether one is still in flight. _equityReadStarted
        /// records when it began.
        /// </summary>
        private Task<EquitySample>? _equityRead;
        private string? _binanceEquityFailure;
        private string? _okxEquityFailure;
        private EquitySample? _latestEquity;
        private DateTimeOffset _equityReadStarted;
        private DateTimeOffset _equityMayHaveChanged;

        private DateTimeOffset _lastReportedClose;
        /// <summary>
        /// Empty arrays rather than null, so position display code can loop without null checks.
        /// </summary>
        private DerivativesPosition[] _binanceDisplayPositions = [];
        private DerivativesPosition[] _okxDisplayPositions = [];
        private Task? _pricingRefresh;
        private DateTimeOffset _nextExitEvaluation;
        private bool _flushScheduled;
        private DateOnly? _licenseExpiresOn;
        private bool _licenseVerificationRequested;
        private bool _closingAll;
        private bool _settingMaxLeverage;
        private int _singleLeverageWrites;


        #region Position query state

        private PositionSnapshot _positionSnapshot;
        private Task? _positionsRefresh;
        private DateTimeOffset _nextPositionPoll;

        #endregion

        /// <summary>
        /// Same source value as MaxTradeBookAge, so quote and trade-book freshness always share one
        /// limit.
        /// </summary>
        private static readonly TimeSpan MaxQuoteAge = MarketHealth.MaxTradeBookAge;
    }
}

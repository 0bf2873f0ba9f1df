/*
 * Holds one row of a two-leg price grid as a bindable object. Most settable properties raise
 * PropertyChanged through OnP only when their value changes, and their setters also announce
 * derived read-only members such as MarketSpreadDisplay. Prices enter through
 * UpdateDisplayedPrice, which records each leg's source, connection and deadline and starts a
 * timed colour flash. ExpirePolledPrice later blanks a polled quote whose deadline has passed.
 * Opening validation, order pauses, fee-based fill thresholds and cumulative profit go through
 * dedicated methods or setters that keep their dependent display strings in step.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace bianokxnew;

public partial class PriceRowData : INotifyPropertyChanged
{
    private int _序号;
    public int 序号 { get => _序号; set { if (_序号 != value) { _序号 = value; OnP(); } } }
    private decimal _最新价A;
    /// <summary>
    /// Changing either price or the spread re-announces MarketSpreadDisplay, because that text is
    /// computed from all three.
    /// </summary>
    public decimal 最新价A { get => _最新价A; set { if (_最新价A != value) { _最新价A = value; OnP(); OnP(nameof(MarketSpreadDisplay)); } } }
    public bool IsLegacyPair => 交易所A == "Binance" && 交易所B == "OKX";
    /// <summary>
    /// A Binance/OKX row is always tradable; any other pair needs RankedMarketVenues to accept both
    /// venues, with leg A passed under its MarketExchangeA spelling.
    /// </summary>
    public bool IsTradingAvailable => IsLegacyPair || (RankedMarketVenues.CanTrade(MarketExchangeA) && RankedMarketVenues.CanTrade(交易所B));
    /// <summary>
    /// Only the exact string "Binance" is renamed, so leg A matches the names passed to CanTrade
    /// and CanSetMarketLeverage; any other name passes through unchanged.
    /// </summary>
    public string MarketExchangeA => 交易所A == "Binance" ? "币安" : 交易所A;
    public bool CanSetMarketLeverageA => CanSetMarketLeverage(MarketExchangeA);
    public bool CanSetMarketLeverageB => CanSetMarketLeverage(交易所B);
    private static bool CanSetMarketLeverage(string exchange) => exchange is "币安" or "OKX" or "HTX";
    public string MarketContractA => MarketExchangeA + " " + 币种A;
    public string MarketContractB => 交易所B + " " + 币种B;
    public string MarketPairLabel => MarketContractA + " / " + MarketContractB;
    internal bool HasKcexLeg =>
        交易所A == "KCEX" || 交易所B == "KCEX";
    /// <summary>
    /// A dash is shown when either leg is KCEX or either price is not positive. Otherwise 价差 prints
    /// with up to 28 decimals and no trailing zeros, so 0.0150 becomes "0.015".
    /// </summary>
    public string MarketSpreadDisplay => !HasKcexLeg && 最新价A > 0 && 最新价B > 0
        ? 价差.ToString("0.############################")
        : "—";
    private string _marketOperationStatus = "";
    public string MarketOperationStatus
    {
        get => _marketOperationStatus;
        set { if (_marketOperationStatus != value) { _marketOperationStatus = value; OnP(); } }
    }
    public decimal 最新价B { get => _最新价B; set { if (_最新价B != value) { _最新价B = value; OnP(); OnP(nameof(MarketSpreadDisplay)); } } }
    private decimal _最新价B;
    public decimal 价差 { get => _价差; set { if (_价差 != value) { _价差 = value; OnP(); OnP(nameof(MarketSpreadDisplay)); } } }
    private decimal _价差;
    private string _设开仓价差 = "";
    public string 设开仓价差 { get => _设开仓价差; set { if (_设开仓价差 != value) { _设开仓价差 = value; OnP(); } } }
    private string _closeSpread = "";
    public string 设平仓价差 { get => _closeSpread; set { if (_closeSpread != value) { _closeSpread = value; OnP(nameof(设平仓价差)); } } }
    private string _交易量 = "";
    /// <summary>
    /// A quantity edit drops the fee-based thresholds and any opening restriction, so the fill menu
    /// falls back to its generic label.
    /// </summary>
    public string 交易量 { get => _交易量; set { if (_交易量 != value) { _交易量 = value; 手续费填充阈值 = null; ClearOpeningValidation(); OnP(); } } }
    private bool _允许交易;
    /// <summary>
    /// Only switching on clears the opening restriction; switching off keeps its message and retry
    /// time.
    /// </summary>
    public bool 允许交易 { get => _允许交易; set { if (_允许交易 != value) { _允许交易 = value; if (value) ClearOpeningValidation(); OnP(); } } }
    private string _开仓校验提示 = "";
    /// <summary>
    /// Earliest time another opening attempt may run; the default value lets CanRetryOpening pass
    /// for any time.
    /// </summary>
    private DateTimeOffset _openingRetryAfter;
    public string 开仓校验提示 => _开仓校验提示;
    public string 开仓校验状态 => _开仓校验提示.Length > 0 ? "开仓受限" : "";
    internal bool CanRetryOpening(DateTimeOffset now) => now >= _openingRetryAfter;
    /// <summary>
    /// The retry time is stored on every call, even when the message is unchanged; the return value
    /// and notifications reflect only a change of message.
    /// </summary>
    internal bool SetOpeningValidation(string message, DateTimeOffset retryAfter)
    {
        _openingRetryAfter = retryAfter;
        if (_开仓校验提示 == message) return false;
        _开仓校验提示 = message;
        OnP(nameof(开仓校验提示));
        OnP(nameof(开仓校验状态));
        return true;
    }
    internal void ClearOpeningValidation()
    {
        // An empty message empties 开仓校验状态, and the default retry time makes CanRetryOpening true
        // at once.
        SetOpeningValidation("", default);
    }
    public string OrderPauseReason { get; private set; } = "";
    public bool IsOrderPaused => OrderPauseReason.Length > 0;
    /// <summary>
    /// An empty reason lifts the pause; repeating the current reason raises nothing.
    /// </summary>
    internal void SetOrderPause(string reason)
    {
        if (OrderPauseReason == reason) return;
        OrderPauseReason = reason;
        OnP(nameof(OrderPauseReason));
        OnP(nameof(IsOrderPaused));
    }
    private OrderMinimumDisplay _最小下单量 = new("—", "—", "—");
    public OrderMinimumDisplay 最小下单量 { get => _最小下单量; set { if (_最小下单量 != value) { _最小下单量 = value; OnP(); } } }
    private string _开仓手续费说明 = "";
    public string 开仓手续费说明 { get => _开仓手续费说明; set { if (_开仓手续费说明 != value) { _开仓手续费说明 = value; OnP(); } } }
    internal DateTimeOffset 手续费预览时间 { get; set; }
    private FeeBasedTradeThresholds? _手续费填充阈值;
    internal FeeBasedTradeThresholds? 手续费填充阈值
    {
        get => _手续费填充阈值;
        // Only the two derived members are announced; this property raises no notification of its
        // own.
        set
        {
            if (_手续费填充阈值 == value) return;
            _手续费填充阈值 = value;
            OnP(nameof(可按手续费填充));
            OnP(nameof(手续费填充菜单));
        }
    }
    public bool 可按手续费填充 => 手续费填充阈值 != null;
    /// <summary>
    /// The menu text comes from the stored preview, formatted with QuantityRule.Format; without a
    /// preview a generic label is shown.
    /// </summary>
    public string 手续费填充菜单 => 手续费填充阈值 is { } preview
        ? $"按成本倍数填充（开仓差 {QuantityRule.Format(preview.OpenSpread)}，止盈 {QuantityRule.Format(preview.TakeProfit)}，止损 {QuantityRule.Format(preview.StopLoss)} USDT）"
        : "按成本倍数填开仓价差及止盈止损";
    private decimal? _实际浮盈亏;
    public decimal? 实际浮盈亏
    {
        get => _实际浮盈亏;
        set { if (_实际浮盈亏 == value) return; _实际浮盈亏 = value; OnP(); OnP(nameof(实际浮盈亏显示)); }
    }
    public string 实际浮盈亏显示 => PositionPnl.Format(实际浮盈亏);
    private decimal? _累计净盈亏;
    public decimal? 累计净盈亏 => _累计净盈亏;
    public string 累计净盈亏显示 => PositionPnl.Format(_累计净盈亏);
    private string _累计净盈亏说明 = "近 7 天已平仓组合的扣费净盈亏，请刷新累计盈亏。";
    public string 累计净盈亏说明 => _累计净盈亏说明;
    /// <summary>
    /// Value and description are compared and announced separately, so updating one leaves the
    /// other's listeners quiet.
    /// </summary>
    internal void SetCumulativePnl(decimal? net, string description)
    {
        if (_累计净盈亏 != net) { _累计净盈亏 = net; OnP(nameof(累计净盈亏)); OnP(nameof(累计净盈亏显示)); }
        if (_累计净盈亏说明 != description) { _累计净盈亏说明 = description; OnP(nameof(累计净盈亏说明)); }
    }
    private string _止盈金额 = "";
    public string 止盈金额 { get => _止盈金额; set { if (_止盈金额 != value) { _止盈金额 = value; OnP(); } } }
    private string _止损金额 = "";
    public string 止损金额 { get => _止损金额; set { if (_止损金额 != value) { _止损金额 = value; OnP(); } } }
    private bool _enableSpreadExit = true;
    public bool 启用价差平仓 { get => _enableSpreadExit; set { if (_enableSpreadExit != value) { _enableSpreadExit = value; OnP(); } } }
    private bool _enableProfitExit;
    public bool 启用止盈 { get => _enableProfitExit; set { if (_enableProfitExit != value) { _enableProfitExit = value; OnP(); } } }
    private bool _enableLossExit;
    public bool 启用止损 { get => _enableLossExit; set { if (_enableLossExit != value) { _enableLossExit = value; OnP(); } } }
    private string _持仓状态 = "无";
    public string 持仓状态 { get => _持仓状态; set { if (_持仓状态 != value) { _持仓状态 = value; OnP(); } } }
    private Brush? _lastAFlash;
    public Brush? LastAFlash { get => _lastAFlash; set { if (_lastAFlash != value) { _lastAFlash = value; OnP(); } } }
    private Brush? _lastBFlash;
    public Brush? LastBFlash { get => _lastBFlash; set { if (_lastBFlash != value) { _lastBFlash = value; OnP(); } } }
    /// <summary>
    /// Tick deadlines for clearing each leg's flash; zero means no clear task is running for that
    /// leg.
    /// </summary>
    private long _flashUntilA, _flashUntilB;
    private DisplayedPriceSource _priceSourceA, _priceSourceB;
    private long _priceConnectionA, _priceConnectionB;
    private DateTimeOffset? _priceValidUntilA, _priceValidUntilB;
    /// <summary>
    /// True only for a positive price whose latest update came from the live book midpoint.
    /// </summary>
    internal bool DisplaysLivePrice(bool firstLeg) =>
        (firstLeg ? _priceSourceA : _priceSourceB) == DisplayedPriceSource.LiveBookMidpoint
        && (firstLeg ? 最新价A : 最新价B) > 0m;
    /// <summary>
    /// Acts only when a deadline exists and has strictly passed. It then zeroes the price and
    /// clears the source, connection and deadline, so a second call returns false. The result tells
    /// whether the shown price actually changed.
    /// </summary>
    internal bool ExpirePolledPrice(bool firstLeg, DateTimeOffset now) =>
        (firstLeg ? _priceValidUntilA : _priceValidUntilB) is { } validUntil
        && now > validUntil
        && UpdateDisplayedPrice(firstLeg, 0m, default, 0, null);
    internal bool UpdateDisplayedPrice(bool firstLeg, DisplayedMarketPrice quote) =>
        UpdateDisplayedPrice(
            firstLeg, quote.Value, quote.Source, quote.Connection, quote.ValidUntil);
    /// <summary>
    /// Shows one leg's price with its source, connection and deadline, and returns whether the
    /// price changed. A change between two positive prices flashes the cell for half a second, red
    /// when it rose and green when it fell, as DiffToBrushConverter colours differences.
    /// </summary>
    internal bool UpdateDisplayedPrice(bool firstLeg, decimal value, DisplayedPriceSource source, long connection,
        DateTimeOffset? validUntil = null)
    {
        // The old price is read before the setter overwrites it, so the comparison and the flash
        // colour use it.
        decimal previous = firstLeg ? 最新价A : 最新价B;
        // Source, connection and deadline are stored even when the value is unchanged; in that
        // case the price setter raises nothing.
        if (firstLeg) { _priceSourceA = source; _priceConnectionA = connection; _priceValidUntilA = validUntil; 最新价A = value; }
        else { _priceSourceB = source; _priceConnectionB = connection; _priceValidUntilB = validUntil; 最新价B = value; }
        if (previous == value) return false;
        // A move from or to zero changes the price without a flash: 0 to 101 returns true but
        // leaves the brush untouched.
        if (previous > 0m && value > 0m)
        {
            var flash = new SolidColorBrush(value > previous ? Color.FromRgb(255, 77, 79) : Color.FromRgb(0, 200, 83));
            // If a clear task is already waiting, only the deadline moves back and no second task
            // starts.
            bool pending = (firstLeg ? _flashUntilA : _flashUntilB) != 0;
            if (firstLeg) { LastAFlash = flash; _flashUntilA = Environment.TickCount64 + 500; }
            else { LastBFlash = flash; _flashUntilB = Environment.TickCount64 + 500; }
            if (!pending) _ = ClearPriceFlashAsync(firstLeg);
        }
        return true;
    }
    private async Task ClearPriceFlashAsync(bool firstLeg)
    {
        long remaining;
        // The deadline is re-read after each delay, so an extended flash keeps waiting. A change
        // at 0 ms sets 500 and one at 300 ms sets 800; the first wake at 500 ms waits 300 more and
        // clears at 800.
        while ((remaining = (firstLeg ? _flashUntilA : _flashUntilB) - Environment.TickCount64) > 0)
            await Task.Delay((int)remaining);
        // Resetting the deadline to zero lets the next price change start a fresh clear task.
        if (firstLeg) { _flashUntilA = 0; LastAFlash = null; } else { _flashUntilB = 0; LastBFlash = null; }
    }
    private string _币安杠杆 = "";
    public string 币安杠杆 { get => _币安杠杆; set { if (_币安杠杆 != value) { _币安杠杆 = value; OnP(); } } }
    private string _OKX杠杆 = "";
    public string OKX杠杆 { get => _OKX杠杆; set { if (_OKX杠杆 != value) { _OKX杠杆 = value; OnP(); } } }
    private string _币安当前杠杆 = "--";
    public string 币安当前杠杆 { get => _币安当前杠杆; set { if (_币安当前杠杆 != value) { _币安当前杠杆 = value; OnP(); } } }
    private string _OKX当前杠杆 = "--";
    public string OKX当前杠杆 { get => _OKX当前杠杆; set { if (_OKX当前杠杆 != value) { _OKX当前杠杆 = value; OnP(); } } }

    /// <summary>
    /// These venue and symbol properties raise no change notification, so labels derived from them
    /// are not re-announced when they are reassigned.
    /// </summary>
    public string 交易所A { get; set; } = "Binance";
    public string 币种A { get; set; } = "";
    public string 交易所B { get; set; } = "OKX";
    public string 币种B { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters can call OnP() with no
    /// argument.
    /// </summary>
    private void OnP([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/*
 * Holds a fixed table of trading venues with their capability flags, notes and per-venue naming
 * rules, and a WPF element that plots two decimal series over the last 60 seconds. The static
 * lookups all search the same All array by exact, case-sensitive name, so an unknown name gives
 * false or null rather than an error. The chart depends on call order: Plot throttles and appends
 * samples and evicts old ones, Reset empties the queue, and OnRender reads both the queue and the
 * two timestamps that Plot keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace bianokxnew
{
    /// <summary>
    /// CanTrade defaults to true, so a plain name-only entry is a fully tradable venue; the two
    /// position flags let a non-trading venue still expose reading or closing positions.
    /// </summary>
    internal sealed record RankedMarketVenue(
        string Name,
        bool CanTrade = true,
        string? Note = null,
        bool CanReadPositions = false,
        bool CanClosePositions = false,
        bool IsRetired = false);

    internal static class RankedMarketVenues
    {
        /// <summary>
        /// Two entries take CanTrade from an IsPackaged flag read once at static initialisation. If
        /// a name appeared twice, Note would use the first match while the Any-based checks would
        /// combine flags across both.
        /// </summary>
        internal static readonly RankedMarketVenue[] All =
        {
            new("币安"),
            new("OKX"),
            new(
                "MT4",
                MetaTraderAccounts.IsPackaged,
                "MetaTrader 4 券商直连 · USD 报价加密合约"),
            new(
                "MT5",
                MetaTraderAccounts.IsPackaged,
                "MetaTrader 5 券商直连 · USD 报价加密合约"),
            new("MEXC"),
            new(
                "CoinW",
                false,
                "支持 USDT 永续实时盘口、可用余额、持仓、订单成交汇总和按持仓编号市价清仓。",
                true,
                true),
            new("Gate"),
            new("Hyperliquid"),
            new("Bybit"),
            new("XT"),
            new("WEEX"),
            new(
                "OrangeX",
                false,
                "支持 USDT 永续净值、持仓、成交查询和按持仓编号市价清仓。",
                true,
                true),
            new("WhiteBIT"),
            new(
                "Tapbit",
                false,
                "支持 USDT 永续行情配对和买卖一档。Tapbit 合约 API 需申请白名单，公开文档未列出账户持仓、分笔成交或下单接口。"),
            new("Bitget"),
            new("Toobit"),
            new(
                Kcex,
                false,
                "仅提供 CoinGecko 的 USDT 永续参考成交价。该组合不计算盘口价差。KCEX 尚未开放 API 交易。"),
            new("Deribit"),
            new("BingX"),
            new("BYDFi"),
            new(
                "CoinUp.io",
                false,
                "支持 USDT 永续净值、持仓、分笔成交查询和市价清仓。",
                true,
                true),
            new("Deepcoin"),
            new("KuCoin"),
            new("Zoomex"),
            new("Phemex"),
            new("Bitunix"),
            new("Aster"),
            new("CoinEx", false, "CoinEx 已于 2026 年 9 月 22 日停止合约服务。", false, false, true),
            new("BitMart"),
            new("LBank"),
            new("Bitrue", true, "支持全品种分笔成交查询；当前交易适配只支持全仓。"),
            new("Crypto.com", true, "USD 永续；当前交易适配只支持全仓。"),
            new("Kraken", true, "USD 线性永续，交易需使用 USD 盈亏结算偏好。"),
            new("Backpack", true, "USDC 加密永续，交易使用带价格保护的 IOC 限价单。"),
            new("Orderly", true, "USDC 加密永续；支持全仓开仓和全仓、逐仓减仓，使用 IOC 限价单。"),
            new("Bitfinex", true, "USDt0 永续，支持市价减仓和衍生品钱包可用余额查询。"),
            new("dYdX", true, "USD 全仓永续，USDC 结算。查询可只填地址和子账户；下单使用带价格保护的 IOC。"),
            new("Pacifica", true, "USD 永续，USDC 结算。查询只需钱包地址；支持订单簿的永续可用 IOC 下单。"),
            new("Extended", true, "USD 永续，USDC 结算。查询只需 API Key；加密订单簿永续支持带价格保护的市价 IOC。"),
            new("Paradex", true, "USD 永续，USDC 结算。查询支持只读令牌；全仓交易使用 IOC 限价单。"),
            new("Lighter", LighterOrderSigner.IsPackaged, "USDC 永续。账户编号可查净值和持仓；成交查询及市价 IOC 交易需官方签名库与 API 私钥。", true),
            new("edgeX", true, "USDC 永续。查询使用 REST API 凭证；加密永续交易使用 IOC 限价单。"),
            new("GRVT", true, "支持 USDT 永续下单、清仓、持仓、净值和成交查询。", true),
            new("HTX", true, "火币 · USDT 永续"),
        };

        internal static bool Contains(string exchange)
        {
            return All.Any(venue => venue.Name == exchange);
        }

        internal static bool IsRetired(string exchange)
        {
            return All.Any(venue => venue.Name == exchange && venue.IsRetired);
        }

        internal static bool CanTrade(string exchange)
        {
            return All.Any(venue => venue.Name == exchange && venue.CanTrade);
        }

        /// <summary>
        /// Retired venues are excluded even if a flag is set; otherwise either trading support or
        /// the explicit read flag is enough.
        /// </summary>
        internal static bool CanReadPositions(string exchange)
        {
            return All.Any(venue => venue.Name == exchange && !venue.IsRetired &&
                (venue.CanTrade || venue.CanReadPositions));
        }

        /// <summary>
        /// Names that MetaTraderAccounts.IsMetaTrader accepts are rejected before the table is
        /// searched, whatever their flags say. IsRetired is not consulted here.
        /// </summary>
        internal static bool CanClosePositions(string exchange)
        {
            return !MetaTraderAccounts.IsMetaTrader(exchange) &&
                All.Any(venue => venue.Name == exchange &&
                    (venue.CanTrade || venue.CanClosePositions));
        }

        /// <summary>
        /// Two names reuse the access notice, which is non-null for both, one has a fixed text, and
        /// every other name falls through to a generic message.
        /// </summary>
        internal static string AccountClearUnavailableReason(string exchange)
        {
            return exchange switch
            {
                "Tapbit" or Kcex => AccountAccessNotice(exchange),
                "CoinEx" => "合约服务已停止。",
                "Lighter" => "清仓需要带官方签名组件的 64 位客户端。",
                _ => "当前无法执行一键清仓。",
            };
        }

        /// <summary>
        /// Declared as const so that it can serve as a constant pattern in the switch expressions
        /// below and as an entry name in All.
        /// </summary>
        internal const string Kcex = "KCEX";

        private const string TapbitAccountNotice =
            "Tapbit 合约 API 需申请白名单，公开文档未列出账户持仓、分笔成交或下单接口。";

        private const string KcexAccountNotice =
            "KCEX 尚未开放 API 交易。";

        /// <summary>
        /// Only two names have a notice; every other name, including unknown ones, returns null.
        /// </summary>
        internal static string? AccountAccessNotice(string exchange)
        {
            return exchange switch
            {
                "Tapbit" => TapbitAccountNotice,
                Kcex => KcexAccountNotice,
                _ => null
            };
        }

        /// <summary>
        /// Returns a documentation address only for the same two names as AccountAccessNotice, and
        /// null otherwise.
        /// </summary>
        internal static Uri? AccountAccessDocumentation(string exchange)
        {
            return exchange switch
            {
                "Tapbit" => new Uri("https://www.tapbit.com/openapi-docs/usdt_perpetual/"),
                Kcex => new Uri("https://blog.kcex.com/kcex-guide/lowest-futures-fees-2026-api-web-funding-basis-cost/"),
                _ => null
            };
        }

        /// <summary>
        /// The null-conditional yields null both for unknown names and for entries without a note.
        /// </summary>
        internal static string? Note(string exchange)
        {
            return All.FirstOrDefault(venue => venue.Name == exchange)?.Note;
        }

        /// <summary>
        /// Only five venues have a provider identifier; callers get null for all others.
        /// </summary>
        internal static string? DataProviderId(string exchange)
        {
            return exchange switch
            {
                "CoinW" => "coinw_futures",
                "OrangeX" => "orangex_futures",
                "Tapbit" => "tapbit-futures",
                Kcex => "kcex-futures",
                "CoinUp.io" => "coinup-futures",
                _ => null
            };
        }

        /// <summary>
        /// For asset "BTC" the mapped venues give "BTCUSDT", "BTC-USDT-PERPETUAL", "BTC-SWAP" or
        /// "E-BTC-USDT"; both MetaTrader names delegate to MetaTraderAccounts.Contract, and
        /// unlisted venues give null.
        /// </summary>
        internal static string? PublicContractFromAsset(string exchange, string asset)
        {
            return exchange switch
            {
                "MT4" or "MT5" => MetaTraderAccounts.Contract(exchange, asset),
                "CoinW" or Kcex => asset + "USDT",
                "OrangeX" => asset + "-USDT-PERPETUAL",
                "Tapbit" => asset + "-SWAP",
                "CoinUp.io" => "E-" + asset + "-USDT",
                _ => null
            };
        }

        /// <summary>
        /// Every venue not listed defaults to USDT; one venue decides per symbol through
        /// HyperliquidTradingVenue.QuoteAsset.
        /// </summary>
        internal static string QuoteAsset(PerpetualInstrument instrument)
        {
            return instrument.Exchange switch
            {
                "Deribit" => "USDC",
                "Backpack" => "USDC",
                "Orderly" => "USDC",
                "dYdX" => "USD",
                "Pacifica" => "USD",
                "Extended" => "USD",
                "Paradex" => "USD",
                "Lighter" => "USDC",
                "edgeX" => "USDC",
                "Crypto.com" => "USD",
                "Kraken" => "USD",
                "Hyperliquid" => HyperliquidTradingVenue.QuoteAsset(instrument.Symbol),
                "MT4" or "MT5" => "USD",
                _ => "USDT"
            };
        }
    }

    /// <summary>
    /// Keeps at most about 60 seconds of paired samples and draws them as two lines, with the
    /// newest point at the right edge.
    /// </summary>
    internal sealed class SingleLegTrendChart : FrameworkElement
    {
        /// <summary>
        /// Samples go in oldest first, so eviction only has to look at the head of the queue.
        /// </summary>
        private readonly Queue<(DateTimeOffset Time, decimal First, decimal Second)> _samples = new();
        /// <summary>
        /// Time of the last accepted Plot call, set even when a value was missing; it anchors the
        /// right edge of the time axis.
        /// </summary>
        private DateTimeOffset _samplingTime;
        /// <summary>
        /// Time of the last pair that was actually stored, used to tell when the data has gone
        /// stale.
        /// </summary>
        private DateTimeOffset _lastSample;
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        private static readonly Brush FirstColor = ColorBrush(30, 164, 221);
        private static readonly Brush SecondColor = ColorBrush(220, 157, 49);

        /// <summary>
        /// When set, the vertical range is widened so that zero is always on the scale and a dotted
        /// zero line is drawn.
        /// </summary>
        internal bool IncludeZero { get; set; }

        internal void Plot(DateTimeOffset now, decimal? first, decimal? second)
        {
            // Calls arriving less than 200 ms after the last accepted one are dropped entirely,
            // with no eviction and no redraw.
            if (now - _samplingTime < TimeSpan.FromMilliseconds(200)) return;
            _samplingTime = now;
            while (_samples.TryPeek(out var sample) && now - sample.Time > Window) _samples.Dequeue();
            // A sample is stored only when both values are present; a missing value still moves
            // _samplingTime forward, so the stale label can appear.
            if (first is decimal openingFirst && second is decimal openingSecond)
            {
                _samples.Enqueue((now, openingFirst, openingSecond));
                _lastSample = now;
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Setting both timestamps back to default means the next Plot call passes the 200 ms
        /// throttle.
        /// </summary>
        internal void Reset()
        {
            _samples.Clear();
            _samplingTime = _lastSample = default;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            // Below 100 by 40 pixels nothing is drawn, not even the background.
            if (RenderSize.Width < 100 || RenderSize.Height < 40) return;

            var background = TryFindResource("BadgeBgBrush") as Brush ?? Brushes.Transparent;
            var border = TryFindResource("BorderBrush") as Brush ?? Brushes.Gray;
            var text = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
            context.DrawRoundedRectangle(background, null, new Rect(RenderSize), 5, 5);
            // The 77-pixel right margin leaves room for the axis labels and the 28-pixel bottom
            // margin for the time labels.
            var bounds = new Rect(9, 9, RenderSize.Width - 77, RenderSize.Height - 28);
            var grid = new Pen(border, 1);
            // Three lines at 0, 1/2 and 1 of the height mark the top, middle and bottom of the
            // plot.
            for (var index = 0; index < 3; index++)
            {
                var y = bounds.Top + bounds.Height * index / 2;
                context.DrawLine(grid, new Point(bounds.Left, y), new Point(bounds.Right, y));
            }
            DrawLabel("60 秒前", new Point(bounds.Left, bounds.Bottom + 3));
            DrawLabel("当前", new Point(Math.Max(bounds.Left, bounds.Right - 23), bounds.Bottom + 3));
            // An empty queue shows only the waiting label, so the scale code below always sees at
            // least one sample.
            if (_samples.Count == 0)
            {
                DrawLabel("等待两腿有效盘口", new Point(bounds.Left + 8, bounds.Top + bounds.Height / 2 - 9));
                return;
            }

            var samples = _samples.ToArray();
            var min = samples.Min(sample => Math.Min(sample.First, sample.Second));
            var max = samples.Max(sample => Math.Max(sample.First, sample.Second));
            if (IncludeZero)
            {
                min = Math.Min(min, 0);
                max = Math.Max(max, 0);
            }
            // Padding is 1/14 of the range, e.g. min 100 and max 114 become 99 and 115. Equal
            // values use a tenth of a thousandth of their size, e.g. 50 gives 0.005, with a floor
            // of 0.00000001 so that max minus min is never zero in Y.
            var span = max == min ? Math.Max(Math.Abs(min) / 10000, 0.00000001m) : (max - min) / 14;
            min -= span;
            max += span;
            DrawLabel(AxisText(max), new Point(bounds.Right + 6, bounds.Top - 3));
            DrawLabel(AxisText(min), new Point(bounds.Right + 6, bounds.Bottom - 13));
            double Y(decimal value) => bounds.Bottom - (double)((value - min) / (max - min)) * bounds.Height;
            // X measures age from _samplingTime, not from wall-clock time; a sample 30 seconds
            // older lands at the middle of the width.
            double X(DateTimeOffset time) => bounds.Right - (_samplingTime - time).TotalSeconds / Window.TotalSeconds * bounds.Width;
            if (IncludeZero)
            {
                var zero = Y(0);
                context.DrawLine(new Pen(text, 1) { DashStyle = DashStyles.Dot }, new Point(bounds.Left, zero), new Point(bounds.Right, zero));
            }
            // The second series is drawn after the first and so lies on top where they overlap.
            DrawSeries(FirstColor, first: true);
            DrawSeries(SecondColor, first: false);
            // More than 3 seconds since the last stored pair, measured against the last accepted
            // call, shows the updating label.
            if (_samplingTime - _lastSample > TimeSpan.FromSeconds(3)) DrawLabel("盘口更新中", new Point(bounds.Left + 8, bounds.Top + 3));

            void DrawSeries(Brush brush, bool first)
            {
                // The clip keeps points that fall outside the bounds from drawing over the labels;
                // the matching Pop closes it after the loop.
                context.PushClip(new RectangleGeometry(bounds));
                var pen = new Pen(brush, 1.4);
                Point? previousPoint = null;
                DateTimeOffset? previousTime = null;
                foreach (var sample in samples)
                {
                    var point = new Point(X(sample.Time), Y(first ? sample.First : sample.Second));
                    // Samples more than 4 seconds apart are not joined, so gaps in the data stay
                    // visible as breaks in the line.
                    if (previousPoint is { } previous && previousTime is { } date && sample.Time - date <= TimeSpan.FromSeconds(4))
                        context.DrawLine(pen, previous, point);
                    previousPoint = point;
                    previousTime = sample.Time;
                }
                // A small dot marks the latest value; previousPoint is always set here because the
                // empty case returned earlier.
                context.DrawEllipse(brush, null, previousPoint ?? new Point(), 2, 2);
                context.Pop();
            }

            void DrawLabel(string label, Point point)
                => context.DrawText(new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, text, VisualTreeHelper.GetDpi(this).PixelsPerDip), point);
        }

        /// <summary>
        /// G5 with invariant culture keeps the axis labels short and always uses a dot as the
        /// decimal separator.
        /// </summary>
        private static string AxisText(decimal value)
            => value.ToString("G5", System.Globalization.CultureInfo.InvariantCulture);

        private static Brush ColorBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the shared static brushes immutable, so every chart instance can
            // reuse them and WPF can render them more cheaply.
            brush.Freeze();
            return brush;
        }
    }
}

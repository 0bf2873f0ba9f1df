/*
 * Starts concurrent account reads for the two selected perpetual venues, both bounded by one
 * shared timeout token, and shows each result in its own equity display when it returns. A read
 * updates the UI only if it belongs to the latest refresh and both venue selections are unchanged;
 * otherwise its result is returned and dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew;

public partial class MainWindow : Window
{
    private void RefreshMarketReferenceExchanges()
    {
        // Cancelling the previous token ends any earlier in-flight waits through the timeout path,
        // and replacing the field makes those reads fail isCurrentRead.
        _marketVenueEquityRead?.Cancel();
        var timeout = new CancellationTokenSource(MarketVenueEquityReadTimeout);
        _marketVenueEquityRead = timeout;
        var first = SelectedPerpetualVenue(cmbMarketVenueA);
        var second = SelectedPerpetualVenue(cmbMarketVenueB);
        // Read once, so both legs use the same setting.
        var manual = chkMarketSettingsGearTradeOnly.IsChecked == true;
        _ = read(first, true);
        _ = read(second, false);

        bool isCurrentRead()
            => !_marketVenueStop.IsCancellationRequested &&
               ReferenceEquals(_marketVenueEquityRead, timeout) &&
               first == SelectedPerpetualVenue(cmbMarketVenueA) &&
               second == SelectedPerpetualVenue(cmbMarketVenueB);

        async Task<(decimal? AvailableUsd, string Detail)> read(
            string exchange, bool isFirst)
        {
            // A credential hint is returned before any request or UI update.
            if (UnappliedLegacyCredentialHint(exchange) is { } hint)
            {
                return (null, hint);
            }
            (decimal? AvailableUsd, string Detail) result;
            try
            {
                result = await ReadMarketVenueAccountAsync(exchange).WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                result = (null, $"{exchange} · {MarketAccountMetric(exchange)}查询超时。");
            }
            // Checked after the await, because a newer refresh, a venue change or a stop may have
            // happened meanwhile.
            if (!isCurrentRead())
            {
                return result;
            }
            var observedAt = DateTimeOffset.Now;
            if (isFirst)
            {
                ShowMarketAccountLeg(txtMarketVenueEquityA, exchange, result, observedAt,
                    ref _marketEquityDisplayA, manual, logFailure: true);
            }
            else
            {
                ShowMarketAccountLeg(txtMarketVenueEquityB, exchange, result, observedAt,
                    ref _marketEquityDisplayB, manual, logFailure: true);
            }
            // When neither venue shows available balance, the total is marked as updating after
            // each leg.
            if (!ShowsMarketAvailableBalance(first) && !ShowsMarketAvailableBalance(second))
            {
                txtMarketVenueTotalEquity.Text = "更新中…";
                ((FrameworkElement)txtMarketVenueTotalEquity).ToolTip = "等待本轮两腿净值。";
            }
            return result;
        }
    }
}

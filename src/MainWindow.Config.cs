/*
 * Loads, edits and saves the window's settings and its watched symbol pairs. The key=value file
 * config.txt beside the executable holds exchange credentials, the operation interval, the close
 * multiplier and the three cost multipliers. LoadConfig copies that file into the text boxes and
 * gvar, and SaveConfig and RewriteConfig write it back. The symbol list goes through
 * TrySaveSymbols, and _savedSymbolsText records the last text written to disk. Other handlers
 * fetch matching contracts from two venues, subscribe to their prices in batches, add or delete
 * price rows, and fill a default quantity for a new pair once its market rules arrive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace bianokxnew;

public partial class MainWindow : Window
{
    private bool TrySaveSymbols(string configuration, bool showDialog = true)
    {
        // A unique temporary name beside SymbolsPath lets the content be written in full and then
        // moved over the target, so a failed write never leaves a half-written symbols file.
        string temporaryPath = SymbolsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // If the move succeeds the temporary file no longer exists, and File.Delete does not
            // throw for a missing file, so the finally block only cleans up after a failed write
            // or move.
            try
            {
                File.WriteAllText(temporaryPath, configuration);
                File.Move(temporaryPath, SymbolsPath, true);
            }
            finally { File.Delete(temporaryPath); }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lblSymbolSaveStatus.Text = "保存失败";
            // Callers that save in the background pass showDialog false, so the failure is only
            // logged and no modal box interrupts them.
            if (showDialog)
                MessageBox.Show(this, "无法保存品种配置。\n" + ex.Message, "保存品种配置",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                Logger.Log("无法自动保存品种配置：" + ex.Message);
            return false;
        }
    }

    private void LoadConfig()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "config.txt");
        if (!File.Exists(path)) return;
        var cfg = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // Only the first '=' splits a line, so values may contain '='. Lines with no '=' or
            // with an empty key are skipped, and a repeated key keeps its last value.
            foreach (var line in File.ReadLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) cfg[line[..eq].Trim()] = line[(eq + 1)..];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Log("读取配置失败：" + ex.Message);
            return;
        }
        txtBinanceKey.Text = cfg.GetValueOrDefault("binance_APIkey", "");
        txtBinanceSecret.Text = cfg.GetValueOrDefault("binance_APIsecret", "");
        txtOKXKey.Text = cfg.GetValueOrDefault("okx_APIkey", "");
        txtOKXSecret.Text = cfg.GetValueOrDefault("okx_APIsecret", "");
        txtOKXPassphrase.Text = cfg.GetValueOrDefault("okx_passphrase", "");
        txtOpInterval.Text = cfg.GetValueOrDefault("操作间隔秒", "1");
        string savedCloseMultiplier = cfg.GetValueOrDefault("okx平仓倍数", "0.95");
        txtOKXCloseMultiplier.Text = decimal.TryParse(savedCloseMultiplier, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal savedClose)
            ? savedClose.ToString(CultureInfo.CurrentCulture)
            : savedCloseMultiplier;
        txtOpenFeeMultiplier.Text = LoadFeeMultiplier(cfg.GetValueOrDefault("开仓价差成本倍数", "3"));
        txtProfitFeeMultiplier.Text = LoadFeeMultiplier(cfg.GetValueOrDefault("止盈成本倍数", "3"));
        txtLossFeeMultiplier.Text = LoadFeeMultiplier(cfg.GetValueOrDefault("止损成本倍数", "3"));
        // gvar is filled from the text boxes only after every box has been set, so the runtime
        // values match what the user sees.
        LoadAccountLossSettings(cfg);
        gvar.binance_APIkey = txtBinanceKey.Text.Trim();
        gvar.binance_APIsecret = txtBinanceSecret.Text.Trim();
        bianokxnenw.ibinance.ConfigureSavedCredentials(gvar.binance_APIkey, gvar.binance_APIsecret);
        gvar.okx_APIkey = txtOKXKey.Text;
        gvar.okx_APIsecret = txtOKXSecret.Text;
        gvar.okx_passphrase = txtOKXPassphrase.Text;
        // A value that cannot be parsed leaves the existing gvar setting unchanged instead of
        // zeroing it.
        if (decimal.TryParse(txtOpInterval.Text, out decimal opIntervalSeconds))
            gvar.操作间隔秒 = opIntervalSeconds;
        if (decimal.TryParse(txtOKXCloseMultiplier.Text, out decimal okxCloseMultiplier))
            gvar.okx平仓倍数 = okxCloseMultiplier;
    }

    /// <summary>
    /// Any saved value that fails invariant parsing or is not above zero falls back to "3".
    /// AllowDecimalPoint permits no sign or exponent, so "-1", "1e2" and "abc" all become "3",
    /// while "2.5" is shown in the current culture.
    /// </summary>
    private static string LoadFeeMultiplier(string saved) =>
        decimal.TryParse(
            saved,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out decimal multiplier)
        && multiplier > 0
            ? multiplier.ToString(CultureInfo.CurrentCulture)
            : "3";

    /// <summary>
    /// Returns null unless all three boxes pass PositionPnl.TryGetPositive, so callers never
    /// receive a partial set of multipliers.
    /// </summary>
    private FeeMultipliers? ReadFeeMultipliers() =>
        PositionPnl.TryGetPositive(txtOpenFeeMultiplier.Text, out decimal open)
        && PositionPnl.TryGetPositive(txtProfitFeeMultiplier.Text, out decimal profit)
        && PositionPnl.TryGetPositive(txtLossFeeMultiplier.Text, out decimal loss)
            ? new FeeMultipliers(open, profit, loss)
            : null;

    /// <summary>
    /// Builds the whole file from the current boxes, replacing any earlier content. The fee and
    /// account-loss settings are appended through the same helpers that RewriteConfig uses.
    /// </summary>
    private void SaveConfig(FeeMultipliers multipliers)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "config.txt");
        var lines = new List<string>
        {
            "binance_APIkey=" + txtBinanceKey.Text.Trim(),
            "binance_APIsecret=" + txtBinanceSecret.Text.Trim(),
            "okx_APIkey=" + txtOKXKey.Text.Trim(),
            "okx_APIsecret=" + txtOKXSecret.Text.Trim(),
            "okx_passphrase=" + txtOKXPassphrase.Text.Trim(),
            "操作间隔秒=" + txtOpInterval.Text.Trim(),
            "okx平仓倍数=" + txtOKXCloseMultiplier.Text.Trim(),
        };
        File.WriteAllLines(
            path,
            WithAccountLossSettings(WithFeeMultiplierSettings(lines, multipliers), _savedAccountLossLimits));
    }

    /// <summary>
    /// Drops every existing line whose key is one of the three cost multipliers and then appends
    /// fresh values, so each key appears once, at the end, however many copies were in the input.
    /// </summary>
    private static IEnumerable<string> WithFeeMultiplierSettings(
        IEnumerable<string> lines,
        FeeMultipliers multipliers)
    {
        foreach (string line in lines)
        {
            int separator = line.IndexOf('=');
            bool pairedCost = separator > 0
                && line[..separator].Trim() is "开仓价差成本倍数" or "止盈成本倍数" or "止损成本倍数";
            if (!pairedCost) yield return line;
        }
        yield return "开仓价差成本倍数=" + QuantityRule.Format(multipliers.OpenSpread);
        yield return "止盈成本倍数=" + QuantityRule.Format(multipliers.TakeProfit);
        yield return "止损成本倍数=" + QuantityRule.Format(multipliers.StopLoss);
    }

    /// <summary>
    /// Validates before touching the file, so invalid input only updates the status label and
    /// config.txt stays as it was.
    /// </summary>
    private void SaveFeeMultipliers_Click(object sender, RoutedEventArgs e)
    {
        var multipliers = ReadFeeMultipliers();
        if (multipliers is null)
        {
            lblFeeMultiplierStatus.Text = "三个倍数都须为正数。";
            return;
        }
        try
        {
            // RewriteConfig keeps unrelated keys such as credentials and changes only the
            // multiplier lines.
            RewriteConfig(lines => WithFeeMultiplierSettings(lines, multipliers.Value));
            lblFeeMultiplierStatus.Text = "倍数已保存";
        }
        catch (Exception ex)
        {
            lblFeeMultiplierStatus.Text = "倍数保存失败";
            Logger.Log("保存手续费倍数失败：" + ex.Message);
        }
    }

    /// <summary>
    /// The whole existing file is read into an array before the lazy update sequence is written to
    /// a temporary file and moved over config.txt. Exceptions still propagate to the caller after
    /// the temporary file is removed.
    /// </summary>
    private static void RewriteConfig(Func<IEnumerable<string>, IEnumerable<string>> update)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "config.txt");
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : [];
            File.WriteAllLines(temporaryPath, update(lines));
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    private async void btnFetchSymbols_Click(object sender, RoutedEventArgs e)
    {
        string? binance = SelectedPerpetualVenue(cmbMarketVenueA);
        string? okx = SelectedPerpetualVenue(cmbMarketVenueB);
        // The two venue variables hold whatever is chosen for legs A and B. Both legs must be set
        // and must differ, because matching a venue against itself is meaningless.
        if (binance is null || okx is null || binance == okx)
        {
            lblSymbolSaveStatus.Text = "A、B 腿请选择不同交易所。";
            return;
        }
        btnFetchSymbols.IsEnabled = false;
        btnFetchSymbols.Content = "拉取中…";
        try
        {
            // The 30-second token is shared by both concurrent contract reads. A timeout surfaces
            // as an exception that the catch below reports.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var binanceTask = ReadMarketVenueContractsAsync(binance, timeout.Token);
            var okxTask = ReadMarketVenueContractsAsync(okx, timeout.Token);
            await Task.WhenAll(binanceTask, okxTask);
            // The selection may change or the window may close while the fetch is running. In that
            // case the stale result is dropped without a message.
            if (!IsVisible || binance != SelectedPerpetualVenue(cmbMarketVenueA)
                || okx != SelectedPerpetualVenue(cmbMarketVenueB))
                return;
            var pairs = ContractPair.Match(binanceTask.Result, okxTask.Result);
            if (pairs.Count == 0)
            {
                MessageBox.Show(this, "两家交易所暂无可匹配的 USDT 永续品种。", "拉取品种",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var picker = new ContractPicker(pairs, txtSymbolA.Text.Trim(), txtSymbolB.Text.Trim())
            {
                Owner = this
            };
            // The symbol boxes are overwritten only when the user confirms a pair in the picker.
            // Cancelling keeps the typed text.
            if (picker.ShowDialog() == true && picker.SelectedPair is { } selected)
            {
                txtSymbolA.Text = selected.Binance;
                txtSymbolB.Text = selected.Okx;
                btnAddSymbol.Focus();
            }
        }
        catch (Exception ex)
        {
            // Errors after the window has been hidden are swallowed without a log entry or dialog.
            if (IsVisible)
            {
                Logger.Log("拉取品种失败: " + ex.Message);
                MessageBox.Show(this, "暂时无法拉取两家交易所的品种，请检查网络后重试。",
                    "拉取品种", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            btnFetchSymbols.Content = "拉取品种";
            btnFetchSymbols.IsEnabled = true;
        }
    }

    private async void btnSubOKX_Click(object sender, RoutedEventArgs e)
    {
        btnSubOKX.IsEnabled = false;
        try
        {
            // The request takes symbols from both the configured text and the rows already in the
            // grid. SubscribeMarketsAsync removes the duplicates.
            await SubscribeMarketsAsync(
                ReadConfiguredSymbols().Select(s => s.Okx).Concat(PriceRows.Select(p => p.币种B)),
                bianokxnenw.iokx.SubscribePriceAsync, dotOKX, lblOKXBadge, "OKX");
        }
        finally { btnSubOKX.IsEnabled = true; }
    }

    private async void btnSubBinance_Click(object sender, RoutedEventArgs e)
    {
        btnSubBinance.IsEnabled = false;
        try
        {
            await SubscribeMarketsAsync(
                ReadConfiguredSymbols().Select(s => s.Binance).Concat(PriceRows.Select(p => p.币种A)),
                bianokxnenw.ibinance.SubscribePriceAsync, dotBinance, lblBinanceBadge, "币安");
        }
        finally { btnSubBinance.IsEnabled = true; }
    }

    private async Task SubscribeMarketsAsync(
        IEnumerable<string> symbols,
        Func<string, Task<bool>> subscribe,
        System.Windows.Shapes.Ellipse dot,
        TextBlock badge,
        string exchange)
    {
        // Case-insensitive Distinct avoids subscribing "btcusdt" and "BTCUSDT" twice. An empty
        // list is only logged, and the status dot is left unchanged.
        string[] requested = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (requested.Length == 0)
        {
            Logger.Log("没有可订阅的 " + exchange + " 品种。");
            return;
        }
        badge.ToolTip = "正在订阅行情…";
        int confirmed = 0;
        // Symbols are sent eight at a time, and each batch's requests run concurrently. For
        // example, 19 symbols go out as 8, 8 and 3. If 18 confirm, the summary reads 18/19 and
        // both the dot and the badge use the warning brush.
        foreach (string[] batch in requested.Chunk(8))
        {
            bool[] results = await Task.WhenAll(batch.Select(subscribe));
            confirmed += results.Count(success => success);
        }
        // The dot turns green only when every requested symbol confirms.
        bool complete = confirmed == requested.Length;
        dot.Fill = complete ? Brushes.Green : (Brush)FindResource("WarnBrush");
        badge.Foreground = (Brush)FindResource(complete ? "AccentCyanBrush" : "WarnBrush");
        string summary = $"{exchange} 行情订阅已确认 {confirmed}/{requested.Length}";
        badge.ToolTip = summary;
        Logger.Log(summary);
    }

    private async void btnAddSymbol_Click(object sender, RoutedEventArgs e)
    {
        // Pairs that are not on the legacy venue selection go through AddMarketVenuePairAsync, and
        // none of the code below runs for them.
        if (!IsLegacyMarketSelection(SelectedPerpetualVenue(cmbMarketVenueA), SelectedPerpetualVenue(cmbMarketVenueB)))
        {
            await AddMarketVenuePairAsync();
            return;
        }
        string binance = txtSymbolA.Text.Trim().ToUpperInvariant();
        string okx = txtSymbolB.Text.Trim().ToUpperInvariant();
        if (binance.Length == 0 || okx.Length == 0)
        {
            Logger.Log("请填写币安和 OKX 两边的品种。");
            return;
        }

        // newRow stays null when AddPriceRow declines the pair. The subscriptions below still run,
        // but no default quantity is looked up.
        PriceRowData? newRow = null;
        if (AddPriceRow(new SymbolConfiguration(
            binance, okx, "", "0", "", "", "", true,
            false, false, false)))
        {
            newRow = PriceRows.Last(row => row.币种A == binance && row.币种B == okx);
            Logger.Log("添加币种 " + binance + " / " + okx);
        }
        // The button stays disabled until both subscriptions and the quantity lookup finish, which
        // prevents overlapping adds.
        btnAddSymbol.IsEnabled = false;
        try
        {
            await Task.WhenAll(
                SubscribeMarketsAsync([binance], bianokxnenw.ibinance.SubscribePriceAsync, dotBinance, lblBinanceBadge,
                    "币安"),
                SubscribeMarketsAsync([okx], bianokxnenw.iokx.SubscribePriceAsync, dotOKX, lblOKXBadge,
                    "OKX"),
                newRow is null ? Task.CompletedTask : LoadDefaultQuantityAsync(newRow));
        }
        finally { btnAddSymbol.IsEnabled = true; }
    }

    private async Task LoadDefaultQuantityAsync(PriceRowData row)
    {
        try
        {
            var rules = await ReadNewPairRulesAsync(row.币种A, row.币种B);
            // The row is rechecked after the await. If the window has unloaded, the row was
            // deleted, trading was enabled or the user typed a quantity in the meantime, the
            // lookup result is discarded so it cannot overwrite the user's choice.
            if (!IsLoaded || !PriceRows.Contains(row) || row.允许交易 || row.交易量.Length > 0) return;
            if (rules is { } pair)
            {
                row.最小下单量 = OrderMinimumDisplay.FromRules(pair.Binance, pair.Okx, pair.MarkPrice);
                // The default size's first item fills the quantity box. When PairedOrderQuantity
                // returns no size, or when either venue's rule is missing, the user is told to
                // enter the quantity by hand.
                if (PairedOrderQuantity.DefaultSize(pair.Binance, pair.Okx, pair.MarkPrice) is { } size)
                {
                    row.交易量 = FormatTradeInput(size.Item1);
                    return;
                }
            }
            Logger.Log(row.币种A + " / " + row.币种B + " 未能确定有效的两倍配对最低量，请手动填写币数。");
        }
        catch (Exception ex)
        {
            Logger.Log($"{row.币种A} / {row.币种B} 默认币数查询失败：{ex.Message}");
        }
    }

    private static async Task<(BinanceMarketRule Binance, OkxMarketRule Okx, decimal? MarkPrice)?> ReadNewPairRulesAsync(
        string binanceSymbol, string okxSymbol)
    {
        // Both venue rules are requested at once. The method returns null if either rule is
        // missing, and no mark price is fetched in that case.
        var binanceTask = bianokxnenw.ibinance.GetMarketRuleAsync(binanceSymbol);
        var okxTask = iokxorder.GetMarketRuleAsync(okxSymbol);
        await Task.WhenAll(binanceTask, okxTask);
        var binanceRule = binanceTask.Result;
        var okxRule = okxTask.Result;
        if (binanceRule is null || okxRule is null) return null;
        // The mark price is fetched only when Binance reports a positive minimum notional.
        // Otherwise it stays null.
        decimal? markPrice = binanceRule.MinimumNotional > 0
            ? await bianokxnenw.ibinance.GetMarkPriceAsync(binanceSymbol) : null;
        return (binanceRule, okxRule, markPrice);
    }

    private void btnAddGroup_Click(object sender, RoutedEventArgs e)
    {
        int added = LoadConfiguredPriceRows();
        Logger.Log($"添加组，新增 {added} 个交易对。");
    }

    /// <summary>
    /// Each line of the symbols box is parsed separately. Lines for which ParseLine returns null
    /// are filtered out by OfType instead of failing the whole list.
    /// </summary>
    private IEnumerable<SymbolConfiguration> ReadConfiguredSymbols() =>
        txtSymbols.Text.Split('\n').Select(SymbolConfiguration.ParseLine).OfType<SymbolConfiguration>();

    private int LoadConfiguredPriceRows()
    {
        int added = 0;
        foreach (var config in ReadConfiguredSymbols())
            if (AddPriceRow(config)) added++;
        return added;
    }

    private void btnSaveCurrentSymbols_Click(object sender, RoutedEventArgs e)
    {
        // Steps run in order and stop at the first failure: commit grid edits, require at least
        // one row, save the venue rows, then save the legacy rows.
        if (!CommitPriceEdits()) return;
        if (DisplayedMarketRows.Count == 0) { lblSymbolSaveStatus.Text = "表格中没有可保存的品种。"; return; }
        if (!SaveMarketVenueRows(null)) return;
        if (PriceRows.Count > 0)
        {
            string serialized = string.Join(Environment.NewLine,
                from row in PriceRows select GetSymbolConfiguration(row).ToCsv());
            // The text box and the _savedSymbolsText baseline change only after the file write
            // succeeds, so a failed save leaves both showing the previous state.
            if (!TrySaveSymbols(serialized))
                return;
            txtSymbols.Text = serialized;
            _savedSymbolsText = txtSymbols.Text;
        }
        lblSymbolSaveStatus.Text = $"已保存 {DisplayedMarketRows.Count} 个品种";
    }

    private void EnableAllTrading_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitPriceEdits()) return;
        // Only rows that can trade and are not already allowed are counted, so the confirmation
        // states how many rows would newly start trading.
        var candidates = DisplayedMarketRows.Where(row => row.IsTradingAvailable && !row.允许交易).ToArray();
        if (candidates.Length == 0)
        {
            lblSymbolSaveStatus.Text = DisplayedMarketRows.Count == 0
                ? "行情表没有品种。" : "所有品种均已允许交易。";
            return;
        }
        // While auto trading runs, a confirmation is required, and it defaults to No. Anything but
        // an explicit Yes aborts.
        if (自动交易 && MessageBox.Show(this,
                $"自动交易正在运行。勾选后，这 {candidates.Length} 个品种达到交易条件时会自动发单。是否继续？",
                "全部允许交易", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Each candidate is checked again for membership, because rows may have been removed while
        // the modal dialog was open.
        foreach (var row in candidates)
            if (DisplayedMarketRows.Contains(row)) row.允许交易 = true;
        lblSymbolSaveStatus.Text = $"已允许 {DisplayedMarketRows.Count(row => row.允许交易)} 个品种交易";
        Logger.Log(lblSymbolSaveStatus.Text);
    }

    private void DeletePriceRow_Click(object sender, RoutedEventArgs e)
    {
        // A row button's DataContext takes priority over the grid selection, so deleting from a
        // row's own button removes that row even if another row is selected.
        var row = (sender as Button)?.DataContext as PriceRowData ?? dgPrices.SelectedItem as PriceRowData;
        if (row is null)
        {
            lblSymbolSaveStatus.Text = "请先选择要删除的行。";
            return;
        }
        if (!CommitPriceEdits()) return;
        // Non-legacy rows go to RemoveMarketVenueRow without the confirmation dialog used here.
        if (!row.IsLegacyPair)
        {
            RemoveMarketVenueRow(row);
            return;
        }
        if (MessageBox.Show(this, $"删除 {row.币种A} / {row.币种B} 的监控与交易配置？已有持仓需另行处理。",
                "删除品种", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            RemovePriceRow(row);
    }

    /// <summary>Persists the row removal first, then removes it from the UI.</summary>
    private bool RemovePriceRow(PriceRowData row)
    {
        if (!PriceRows.Contains(row)) return false;
        // Rows with a pending trade or PnL exit are refused, so an in-flight request never loses
        // its row.
        if (_pendingTrades.Contains(row) || _pnlExitPending.Contains(row))
        {
            lblSymbolSaveStatus.Text = "该行有交易请求待处理，请稍后删除。";
            return false;
        }
        // The removal is computed against the last saved text, not the editable box. The file is
        // written only when the pair was actually present, and a failed write aborts before any UI
        // state changes.
        string updated = SymbolConfiguration.RemovePair(_savedSymbolsText, row.币种A, row.币种B);
        if (updated != _savedSymbolsText && !TrySaveSymbols(updated)) return false;
        _savedSymbolsText = updated;
        txtSymbols.Text = SymbolConfiguration.RemovePair(txtSymbols.Text, row.币种A, row.币种B);
        row.PropertyChanged -= LegacyMarketRowSettingsChanged;
        PriceRows.Remove(row);
        _lastLegacyClose.Remove(row);
        if (_settingsPersistenceReady) _dirtyLegacyRows.Remove((row.币种A, row.币种B));
        // Row numbers are rebuilt from 1 after removal. For example, deleting the second of three
        // rows renumbers the third row to 2.
        for (int index = 0; index < PriceRows.Count; index++) PriceRows[index].序号 = index + 1;
        // The warned-invalid-quantity set is cleared, so warnings can be raised again for the
        // remaining rows.
        _已警告无效量行.Clear();
        lblSymbolSaveStatus.Text = "已删除 " + row.币种A + " / " + row.币种B;
        return true;
    }

    private async void ShowOrderMinimum_RightClick(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DataGridCell { DataContext: PriceRowData row }) return;
        if (!row.IsLegacyPair)
        {
            row.开仓手续费说明 = "选中该行后，使用上方「所选行成本预设」。";
            return;
        }
        // HashSet.Add returns false while a lookup for this row is already running, so repeated
        // right-clicks do not start parallel queries.
        if (!_minimumPending.Add(row)) return;
        // The quantity is captured before the await, so the preview uses the value shown when the
        // click happened.
        string quantity = row.交易量;
        row.手续费填充阈值 = null;
        row.开仓手续费说明 = "正在查询手续费…";
        try { await PopulateOrderPreviewRowAsync(row, quantity); }
        finally { _minimumPending.Remove(row); }
    }
}

/*
 * Persists edits made in the window and restores the saved interface state. Edits are recorded as
 * dirty flags or pending entries, and FlushPendingSettings later writes each kind to its own
 * store: symbol rows, venue rows, general config, interface JSON and per-venue credentials. Each
 * flag is cleared only after its write succeeds, so a failed save is retried on the next flush.
 * The file also parses and formats the auto quote age, caches taker fees per symbol pair, and uses
 * them with order books to estimate round-trip net profit for exit decisions.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Authentication;
using MessagePack;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using OKX.Net.Clients;
using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CommandBinding = System.Windows.Input.CommandBinding;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using Page = System.Windows.Controls.Page;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Separator = System.Windows.Controls.Separator;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToolBar = System.Windows.Controls.ToolBar;
using MessageBox = System.Windows.MessageBox;
using Binance.Net.Interfaces.Clients;
using OKX.Net.Interfaces;

namespace bianokxnew;

public partial class MainWindow : Window
{
    private void MarkLegacyRowSettingsChanged(PriceRowData row)
    {
        // Edits raised while settings are still loading are ignored, so restoring values does not
        // mark rows as changed.
        if (!_settingsPersistenceReady)
            return;

        // Rows are keyed by their two symbols, so a row edited several times before a flush is
        // written once.
        _dirtyLegacyRows.Add((row.币种A, row.币种B));
        QueueSettingsSave();
    }

    private void FlushPendingSettings()
    {
        // Stops the pending save timer first, so a flush made directly does not run again when the
        // timer fires.
        _settingsSaveTimer.Stop();
        if (!_settingsPersistenceReady)
            return;

        // The row and venue savers clear their own dirty state. The sections below clear their
        // flags only when SaveSettingsSection reports success.
        if (_legacySymbolsTextDirty || _dirtyLegacyRows.Count > 0)
            SaveEditedLegacyRows();
        if (_venueRowsDirty)
            SaveMarketVenueRows();
        if (_generalSettingsDirty && SaveSettingsSection("交易参数", SaveEditedGeneralSettings))
            _generalSettingsDirty = false;
        if (_uiSettingsDirty && SaveSettingsSection("界面配置", SaveUiSettings))
            _uiSettingsDirty = false;
        // No flag is cleared here: SaveEditedVenueCredentials removes each entry it applies, and
        // any entry it leaves is tried again on a later flush.
        if (_editedVenueCredentials.Count > 0)
            SaveSettingsSection("交易所密钥", SaveEditedVenueCredentials);
    }

    /// <summary>
    /// Returns false only for file, access, JSON or cryptographic errors, after logging them with
    /// the section label. Any other exception reaches the caller.
    /// </summary>
    private static bool SaveSettingsSection(string label, Action save)
    {
        try
        {
            save();
            return true;
        }
        catch (Exception ex) when (ex is IOException or
                                      UnauthorizedAccessException or
                                      JsonException or
                                      CryptographicException)
        {
            Logger.Log($"自动保存{label}失败：{ex.Message}");
            return false;
        }
    }

    private void SaveEditedLegacyRows()
    {
        // Builds a lookup of the dirty rows that still exist in the grid. Each match found in the
        // text below is removed from it, so a row is written at most once.
        var pendingRows = PriceRows
            .Where(row => _dirtyLegacyRows.Contains((row.币种A, row.币种B)))
            .ToDictionary(row => (row.币种A, row.币种B));
        // Line endings are normalised to \n before splitting, so a lone \r does not end up inside
        // a line.
        var lines = txtSymbols.Text
            .Replace("\r\n", "\n")
            .Split('\n')
            .ToList();
        // Lines that parse to a pair with a pending row are replaced in place. Blank or unparsable
        // lines are kept as they are.
        for (var index = 0; index < lines.Count; index++)
        {
            var configuration = SymbolConfiguration.ParseLine(lines[index]);
            if (configuration is not null && pendingRows.Remove((configuration.Binance, configuration.Okx), out var row))
                lines[index] = GetSymbolConfiguration(row).ToCsv();
        }
        // Pending rows missing from the text are appended. With lines for pairs X and Y and dirty
        // rows Y and Z, the Y line is rewritten and a Z line is added at the end.
        lines.AddRange(pendingRows.Values.Select(row => GetSymbolConfiguration(row).ToCsv()));
        var text = string.Join(Environment.NewLine, lines);
        // On failure the dirty flags and rows are kept, so the next flush tries the merge again.
        if (!TrySaveSymbols(text, false))
            return;

        // The editor is updated only when the merged text differs, for example after rows were
        // appended or line endings changed to Environment.NewLine.
        if (txtSymbols.Text != text)
            txtSymbols.Text = text;
        _savedSymbolsText = text;
        _legacySymbolsTextDirty = false;
        _dirtyLegacyRows.Clear();
    }

    private void SaveEditedGeneralSettings()
    {
        var overrides = new Dictionary<string, string>();
        void add(string prefix, params (string Key, TextBox Box)[] fields)
        {
            foreach (var item in fields)
                overrides[prefix + item.Key] = item.Box.Text.Trim();
        }

        // The SettingsUpdate shares the overrides dictionary, so whatever SetPositive stores ends
        // up in the same map that is written below. Zero is allowed for the interval but not for
        // the multiplier.
        void AddValidatedSetting(string key, TextBox input, bool allowZero) =>
            new SettingsUpdate { values = overrides }.SetPositive(key, input, allowZero);

        add("binance_", ("APIkey", txtBinanceKey), ("APIsecret", txtBinanceSecret));
        add("okx_", ("APIkey", txtOKXKey), ("APIsecret", txtOKXSecret), ("passphrase", txtOKXPassphrase));
        AddValidatedSetting("操作间隔秒", txtOpInterval, true);
        AddValidatedSetting("okx平仓倍数", txtOKXCloseMultiplier, false);
        var ratios = ReadFeeMultipliers();
        // Loss limits go into the config only when they read as valid. The saved copy changes only
        // after RewriteConfig returns without throwing.
        var validLoss = TryReadAccountLossLimits(out var limits, false);
        RewriteConfig(lines => BuildUpdatedConfig(lines, overrides, ratios, validLoss ? limits : null));
        if (validLoss)
            _savedAccountLossLimits = limits;
    }

    /// <summary>
    /// The general settings written over config.txt: each key once, then the fee multipliers and
    /// loss limits when given.
    /// </summary>
    private static IEnumerable<string> BuildUpdatedConfig(IEnumerable<string> lines,
        Dictionary<string, string> values, FeeMultipliers? ratios, AccountLossLimits? limits) =>
        new SettingsUpdate
        {
            values = values, ratios = ratios, validLoss = limits.HasValue, limits = limits.GetValueOrDefault()
        }.ApplyTo(lines);

    private void MarkCredentialChanged(string venue)
    {
        // The flag check skips changes raised while the ranked editor is filled in
        // programmatically, including while SaveEditedVenueCredentials applies credentials, so
        // applied values are not queued again as edits.
        if (!_settingsPersistenceReady || _refreshingRankedCredentialEditor)
            return;
        _editedVenueCredentials[venue] = ReadVenueCredentialInputs(venue);
        InvalidateVenueAccountViews(venue);
        QueueSettingsSave();
    }

    private void RememberRankedCredentialEdit()
    {
        // Records an edit only for a selected venue that can trade or read positions, is not
        // Bitget, and is supported by the credential store.
        if (_refreshingRankedCredentialEditor ||
            lstRankedApiVenues.SelectedItem is not RankedMarketVenue venue ||
            (!venue.CanTrade && !venue.CanReadPositions) ||
            venue.Name == "Bitget" ||
            !PerpetualVenueCredentialStore.Supports(venue.Name))
            return;
        _editedVenueCredentials[venue.Name] = ReadRankedCredentialEditor(venue.Name);
        QueueSettingsSave();
    }

    private void SaveEditedVenueCredentials()
    {
        // A credential is kept back while it is invalid, while a multi-pair start or manual action
        // is running, or while a session uses that venue on either leg. It stays pending for a
        // later flush.
        var valid = _editedVenueCredentials.Where(pair =>
            pair.Value.IsValidFor(pair.Key) &&
            !_multiPairManualWorking && !_startingMultiPair && !_multiPairSessions.Any(session =>
                session.Plan.First.Venue.Exchange == pair.Key ||
                session.Plan.Second.Venue.Exchange == pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
        if (valid.Count == 0)
            return;

        // The save happens before anything is applied, so if it throws, no credentials are applied
        // and all stay pending.
        PerpetualVenueCredentialStore.ForCurrentUser.Save(valid);

        _refreshingRankedCredentialEditor = true;
        try
        {
            foreach (var (venue, credentials) in valid)
            {
                ApplyPerpetualVenueCredentials(venue, credentials);
                // Removing entries inside this loop is fine because the loop walks the separate
                // valid dictionary.
                _editedVenueCredentials.Remove(venue);
            }
        }
        finally
        {
            _refreshingRankedCredentialEditor = false;
        }
    }

    /// <summary>
    /// Combines both exchanges and both symbols, so two rows with the same symbols on different
    /// venues get different keys.
    /// </summary>
    private static string RowKey(PriceRowData row) => $"{row.交易所A}|{row.币种A}|{row.交易所B}|{row.币种B}";

    private void SaveUiSettings()
    {
        var values = new Dictionary<string, string>
        {
            ["DarkTheme"] = _isDark ? "1" : "0",
            ["SeparatePositions"] = _separatePositionsSelected ? "1" : "0"
        };
        foreach (var control in RememberedControls())
            values[control.Name] = ReadUiSetting(control);
        // The current inputs are stored as the active mode's draft before writing, so both modes'
        // drafts are saved. Single-leg entries get a prefix so they do not collide with the
        // paired-mode control names.
        _perpetualWorkspaceDrafts[TradeOnlySecondLeg] = ReadPerpetualWorkspaceDraft();
        foreach (var (singleLeg, draft) in _perpetualWorkspaceDrafts)
            foreach (var (name, value) in draft)
                values[singleLeg ? SingleLegSettingsPrefix + name : name] = value;

        // The write goes to a uniquely named temporary file that is then moved over the settings
        // file, so a failed write leaves the previous file unchanged. The finally block removes
        // the temporary file when the move did not happen.
        var tempPath = $"{UiSettingsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(values));
            File.Move(tempPath, UiSettingsPath, true);
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    /// <summary>
    /// The first matching case wins, so the specific auto quote age box and the direction combo box
    /// must come before the general TextBox and ComboBox cases. A valid age is stored in the
    /// invariant culture, and an invalid one is stored as raw text.
    /// </summary>
    private string ReadUiSetting(FrameworkElement control) => control switch
    {
        TextBox box when box == txtAutoQuoteAge => ReadAutoQuoteAge() is { } age
            ? FormatAutoQuoteAge(age, CultureInfo.InvariantCulture)
            : box.Text,
        TextBox box => box.Text,
        ToggleButton button => button.IsChecked == true ? "1" : "0",
        ComboBox { IsEditable: true } box => box.Text,
        ComboBox box when box == cmbPerpetualDirection => box.SelectedIndex.ToString(CultureInfo.InvariantCulture),
        Selector { SelectedItem: PriceRowData item } => RowKey(item),
        Selector { SelectedItem: RankedMarketVenue item } => item.Name,
        Selector { SelectedItem: ComboBoxItem { Content: string text } } => text,
        TabControl tabs => tabs.SelectedIndex.ToString(CultureInfo.InvariantCulture),
        _ => ""
    };

    private void RestoreUiSettings(FrameworkElement[] controls)
    {
        try
        {
            if (!File.Exists(UiSettingsPath))
                return;

            var dataCode = File.ReadAllText(UiSettingsPath);
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(dataCode);
            if (saved is null)
                return;

            // Only an explicit "0" calls ApplyTheme(false). A missing key leaves the current
            // theme.
            if (saved.GetValueOrDefault("DarkTheme") == "0")
                ApplyTheme(false);
            _separatePositionsSelected = saved.GetValueOrDefault("SeparatePositions") == "1";
            if (_separatePositionsSelected)
                separatePositionsToggle.IsChecked = true;
            // A draft is kept only when at least one of its keys is present, so a file without
            // draft entries leaves the existing drafts alone.
            foreach (var singleLeg in new[] { false, true })
            {
                var draft = new Dictionary<string, string>();
                foreach (var control in PerpetualWorkspaceControls())
                    if (saved.TryGetValue(singleLeg ? SingleLegSettingsPrefix + control.Name : control.Name, out var value))
                        draft[control.Name] = value;
                if (draft.Count > 0)
                    _perpetualWorkspaceDrafts[singleLeg] = draft;
            }
            if (_perpetualWorkspaceDrafts.TryGetValue(TradeOnlySecondLeg, out var activeDraft))
                RestorePerpetualWorkspaceDraft(activeDraft);

            // Controls are restored after the drafts, so a saved control value overrides the draft
            // value for the same control.
            foreach (var control in controls)
                if (saved.TryGetValue(control.Name, out var value))
                    RestoreUiSetting(control, value);
        }
        catch (Exception ex) when (ex is IOException or
                                      UnauthorizedAccessException or
                                      JsonException)
        {
            Logger.Log($"恢复上次界面配置失败：{ex.Message}");
        }
    }

    private void RestoreUiSetting(FrameworkElement control, string value)
    {
        switch (control)
        {
            case TextBox box:
                box.Text = value;
                break;
            // Values other than "0" and "1" leave the toggle unchanged.
            case ToggleButton button when value is "0" or "1":
                button.IsChecked = value == "1";
                break;
            case ComboBox { IsEditable: true } box:
                box.Text = value;
                break;
            case ComboBox box when box == cmbPerpetualDirection && value is "0" or "1":
                box.SelectedIndex = value == "0" ? 0 : 1;
                break;
            // A tab index that fails to parse or is out of range drops through to the Selector
            // case below.
            case TabControl tabs when int.TryParse(value, out var tabIndex) && tabIndex >= 0 && tabIndex < tabs.Items.Count:
                tabs.SelectedIndex = tabIndex;
                break;
            case Selector selector:
                // Maps the two longer scope labels to the short labels that the items are matched
                // against. Other values pass through unchanged.
                if (selector == historyScope)
                    value = value switch
                    {
                        "币安／OKX 全部品种" => "全部品种",
                        "币安／OKX 指定品种" => "指定品种",
                        _ => value
                    };
                var selectedItem = selector.Items.Cast<object>().FirstOrDefault(item =>
                    item is PriceRowData row
                        ? RowKey(row) == value
                        : item is RankedMarketVenue venue
                            ? venue.Name == value
                            : item is ComboBoxItem { Content: string text } && Equals(text, value));
                // When no item matches, the current selection is kept.
                if (selectedItem is not null)
                    selector.SelectedItem = selectedItem;
                break;
        }
    }
    private TimeSpan? ReadAutoQuoteAge()
    {
        // The current culture is tried first, then the invariant culture. For example, in a
        // culture with a decimal comma, "0.5" fails the first parse and reads as 0.5 under the
        // second. NaN and values outside 0.001 to 3600 seconds return null.
        if ((!double.TryParse(txtAutoQuoteAge.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var seconds) &&
             !double.TryParse(txtAutoQuoteAge.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) ||
            seconds is not (>= 0.001 and <= 3600))
            return null;
        return TimeSpan.FromSeconds(seconds);
    }

    private void AutoQuoteAge_LostFocus(object sender, RoutedEventArgs e) => NormalizeAutoQuoteAge();

    private void NormalizeAutoQuoteAge()
    {
        if (ReadAutoQuoteAge() is not { } age)
            return;
        var normalized = FormatAutoQuoteAge(age, CultureInfo.CurrentCulture);
        if (txtAutoQuoteAge.Text != normalized)
            txtAutoQuoteAge.Text = normalized;
    }

    private static string FormatAutoQuoteAge(TimeSpan age, CultureInfo culture)
        => ((decimal)age.Ticks / TimeSpan.TicksPerSecond).ToString("0.#######", culture);
    private static PairedTradeBook? GetTradeBook(PriceRowData row, TimeSpan? maximumAge = null)
    {
        // Both books must be newer than the cutoff; if either is missing, the result is null.
        var since = DateTimeOffset.UtcNow - (maximumAge ?? MaxTradeBookAge);
        var binance = GetPositionBook(row.币种A, true, since);
        var okx = GetPositionBook(row.币种B, false, since);
        return binance is null || okx is null ? null : new PairedTradeBook(binance.Value, okx.Value);
    }

    private async Task<(decimal? Binance, decimal? Okx)> ReadTradeFeesAsync(
        (string Binance, string Okx) key,
        string feeGroup)
    {
        // A missing key yields a default entry whose expiry has passed, so it triggers a fetch.
        var cached = _closePricing.GetValueOrDefault(key);
        if (cached.Expires > DateTimeOffset.UtcNow)
            return (cached.Binance, cached.Okx);

        decimal? feeA = null;
        decimal? feeB = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var binance = bianokxnenw.ibinance.GetTakerFeeAsync(key.Binance, timeout.Token);
            var okx = iokxorder.GetTakerFeeAsync(key.Okx, feeGroup, timeout.Token);
            // Both fee requests run together under one six-second timeout. If either fails, both
            // fees stay null, even when the other request succeeded.
            await Task.WhenAll(binance, okx);
            feeA = binance.Result;
            feeB = okx.Result;
        }
        catch (Exception ex)
        {
            Logger.Log($"{key.Binance} / {key.Okx} 吃单费率查询失败: {ex.Message}");
        }

        // A complete result is cached for 300 seconds and a partial or failed one for 30 seconds,
        // so failures are retried sooner.
        _closePricing[key] = (feeA, feeB, DateTimeOffset.UtcNow.AddSeconds(feeA is not null && feeB is not null ? 300 : 30));
        return (feeA, feeB);
    }

    private (string? Text, decimal? Value, string Detail, decimal? Spread) ReadPnlExit(
        PriceRowData row,
        PairedPositionPnl pair)
    {
        // During auto trading the book age limit comes from the auto quote age; otherwise the
        // default maximum age applies.
        var book = GetTradeBook(row, 自动交易 ? ReadAutoQuoteAge() : null);
        var stop = row.启用止损 ? row.止损金额 : "";
        if (book is { } value)
        {
            if (GetRoundTripNet(pair, value) is { } net)
                return (PositionPnl.ExitReason(net, row.启用止盈 ? row.止盈金额 : "", stop), net,
                    "盘口估算净盈亏（含预计开平手续费）", value.ClosingSpread(pair.BinanceLong));
        }

        // Without a book-based net, take profit is skipped and only the stop loss is checked,
        // against the exchange's reported total. The spread is still reported whenever a book
        // exists.
        return (PositionPnl.ExitReason(pair.Total, "", stop), pair.Total, "盘口净盈亏不可用，按交易所浮盈亏止损", book?.ClosingSpread(pair.BinanceLong));
    }

    private decimal? GetRoundTripNet(PairedPositionPnl pair, PairedTradeBook book)
    {
        // Uses only fees already cached by ReadTradeFeesAsync and never fetches them; an expired
        // or missing entry makes the estimate null.
        var fees = _closePricing.GetValueOrDefault((pair.Binance, pair.Okx));
        return fees.Expires > DateTimeOffset.UtcNow
            ? PositionPnl.EstimateRoundTripNet(
                pair,
                book.Binance,
                book.Okx,
                _positionRules.GetValueOrDefault(pair.Okx).Rule?.ContractValue,
                fees.Binance,
                fees.Okx)
            : null;
    }
}

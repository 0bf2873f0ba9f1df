/*
 * Reads open positions for one perpetual instrument from whichever exchange it names, and sets up
 * saving of the window's settings. For saving, InitializeSettingsPersistence first restores the
 * remembered controls. It then uses ObserveSetting to attach handlers that set one of several
 * dirty flags or call credential-edit hooks, and restarts a shared debounce timer whose Tick runs
 * FlushPendingSettings. The Mark and Queue methods do nothing until _settingsPersistenceReady is
 * set at the end of initialization. The perpetual-workspace controls can also be captured into a
 * name-keyed dictionary and written back later as a draft.
 */
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Binance.Net.Enums;
using OKX.Net.Enums;

namespace bianokxnew;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chooses a reader by the exact, case-sensitive Exchange string. Most venues return wrapper
    /// items whose Position is projected out, HTX already returns the display array, and Bitget is
    /// read for all symbols and then filtered. Binance and OKX go through the order clients, and
    /// any unlisted exchange falls back to a generic trading snapshot. Cancellation is passed to
    /// every venue call.
    /// </summary>
    private async Task<VenuePositionDisplay[]> ReadInstrumentPositionsAsync(
        PerpetualInstrument instrument,
        CancellationToken token)
    {
        var symbol = instrument.Symbol;
        switch (instrument.Exchange)
        {
            case "HTX":
                return await ReadHtxTradingVenue()
                    .ReadPositionDisplayAsync(symbol, token);
            case "Bybit":
                return (await ReadBybitTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Zoomex":
                return (await ReadZoomexTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Phemex":
                return (await ReadPhemexTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Bitunix":
                return (await ReadBitunixTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Aster":
                return (await ReadAsterTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "CoinEx":
                return (await ReadCoinexTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "BitMart":
                return (await ReadBitmartTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "LBank":
                return (await ReadLBankTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Bitrue":
                return (await ReadBitrueTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Crypto.com":
                return (await ReadCryptoComTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Kraken":
                return (await ReadKrakenTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Backpack":
                return (await ReadBackpackTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Orderly":
                return (await ReadOrderlyTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Bitfinex":
                return (await ReadBitfinexTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "dYdX":
                return (await ReadDydxTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Pacifica":
                return (await ReadPacificaTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Extended":
                return (await ReadExtendedTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Paradex":
                return (await ReadParadexTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Lighter":
                return (await ReadLighterTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "edgeX":
                return (await ReadEdgeXTradingVenue()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "GRVT":
                return (await ReadGrvtAccount()
                        .ReadPositionDisplaysAsync(symbol, token))
                        .Select(static item => item.Position)
                        .ToArray();
            case "Gate":
                return (await ReadGateTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            // MEXC and BYDFi share one venue reader, and the boolean tells it the request is for
            // BYDFi.
            case "MEXC" or "BYDFi":
                return (await ReadMexcTradingVenue(
                        instrument.Exchange == "BYDFi")
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "BingX":
                return (await ReadBingxTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Hyperliquid":
                return (await ReadHyperliquidTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "XT":
                return (await ReadXtTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Toobit":
                return (await ReadToobitTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "WEEX":
                return (await ReadWeexTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "WhiteBIT":
                return (await ReadWhitebitTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Deepcoin":
                return (await ReadDeepcoinTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "Deribit":
                return (await ReadDeribitTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "CoinW":
                return (await ReadCoinwAccount()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "OrangeX":
                return (await ReadOrangexAccount()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "CoinUp.io":
                return (await ReadCoinupAccount()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            case "KuCoin":
                return (await ReadKucoinTradingVenue()
                    .ReadPositionDisplaysAsync(symbol, token))
                    .Select(static item => item.Position)
                    .ToArray();
            // Bitget positions are read for every symbol, so the filter keeps only items whose
            // Symbol equals this instrument's Symbol exactly. A symbol written in a different form
            // than Bitget reports gives an empty array, not an error.
            case "Bitget":
                return (await ReadBitgetTradingVenue()
                    .ReadAllPositionDisplaysAsync(token))
                    .Where(item => item.Symbol == symbol)
                    .Select(static item => item.Position)
                    .ToArray();
            // Binance is queried with the symbol as stored, while OKX first has it passed through
            // NormalizeInstId so the instrument id is in the form that client expects.
            case "币安" or "OKX":
                List<DerivativesPosition>? openPositions = instrument.Exchange == "币安"
                    ? await bianokxnenw.ibinance.GetOpenPositionsAsync(symbol, token)
                    : await iokxorder.GetOpenPositionsAsync(iokxorder.NormalizeInstId(symbol), token, false);
                // A null list means the fetch did not succeed, which differs from an empty list
                // (no open positions). It is raised as an exception whose message asks the user to
                // check the API settings and the trading log.
                if (openPositions is null)
                {
                    throw new InvalidOperationException(
                        $"未取得{instrument.Exchange}持仓，请检查 API 设置和交易日志。");
                }

                // The quantity unit label follows the exchange: Binance quantities are labelled as
                // coins, OKX quantities as contracts.
                var unit = instrument.Exchange == "币安" ? "币" : "张";
                // The currency label is "USDT" only for positions flagged IsUsdt; otherwise it is
                // left null.
                return openPositions
                    .Select(position => new VenuePositionDisplay(
                        position.IsLong,
                        position.Quantity,
                        unit,
                        position.EntryPrice,
                        position.UnrealizedPnl,
                        position.IsUsdt ? "USDT" : null))
                    .ToArray();
            // Any other exchange is read from its market-venue trading snapshot, which reports
            // long and short sizes in order units. Each side is converted to base-asset units: 3
            // long order units at 0.01 base units per order unit shows as a 0.03 long. A zero side
            // is skipped, so a flat account yields an empty array and a two-sided one yields long
            // then short.
            default:
                var market = await ReadMarketVenueLeg(instrument)
                    .Venue.ReadTradingSnapshotAsync(symbol, token);
                var asset = market.Quantity.BaseAsset;
                var positions = new List<VenuePositionDisplay>(2);
                if (market.LongOrderUnits > 0)
                    positions.Add(new VenuePositionDisplay(
                        true,
                        market.LongOrderUnits * market.Quantity.BaseUnitsPerOrderUnit,
                        asset));
                if (market.ShortOrderUnits > 0)
                    positions.Add(new VenuePositionDisplay(
                        false,
                        market.ShortOrderUnits * market.Quantity.BaseUnitsPerOrderUnit,
                        asset));
                return [.. positions];
        }
    }

    /// <summary>
    /// The settings file sits next to the executable in the application's base directory, so every
    /// user of that install shares it.
    /// </summary>
    private static string UiSettingsPath =>
        Path.Combine(AppContext.BaseDirectory, "desktop-settings.json");

    /// <summary>
    /// These controls are restored from saved settings at startup, and any change to them marks UI
    /// settings dirty.
    /// </summary>
    private FrameworkElement[] RememberedControls()
    {
        return
        [
            cmbMarketVenueA,
            cmbMarketVenueB,
            txtSymbolA,
            txtSymbolB,
            dgPrices,
            cmbMarketScanVenueA,
            cmbMarketScanVenueB,
            cmbMarketScanRank,
            txtAutoQuoteAge,
            cmbHistoryPair,
            historyScope,
            historyPeriod,
            historyResultsTabs,
            txtHistoryBinance,
            txtHistoryOKX,
            cmbPublicFuturesExchange,
            cmbPublicFuturesRank,
            cmbBitruePublicContract,
            lstRankedApiVenues,
            mainTabs
        ];
    }

    /// <summary>
    /// Workspace controls are observed for changes like the remembered ones but are not restored at
    /// startup; they are read and written as a draft instead.
    /// </summary>
    private FrameworkElement[] PerpetualWorkspaceControls()
    {
        return
        [
            cmbPairVenueA,
            cmbPairVenueB,
            txtPairSymbolA,
            txtPairSymbolB,
            txtPairPresetAsset,
            cmbPerpetualDirection,
            cmbPairHtxMargin,
            txtPairKucoinLeverage,
            txtPerpetualQuantity,
            txtPerpetualOpenSpread,
            txtPerpetualCloseSpread,
            chkPerpetualSpreadExit,
            chkPerpetualProfitExit,
            txtPerpetualProfitExit,
            chkPerpetualLossExit,
            txtPerpetualLossExit
        ];
    }

    /// <summary>
    /// Keys are control Names, so the controls in the workspace list need distinct names; a
    /// duplicate would make ToDictionary throw. Each value is whatever string ReadUiSetting
    /// produces for that control.
    /// </summary>
    private Dictionary<string, string> ReadPerpetualWorkspaceDraft()
    {
        return PerpetualWorkspaceControls().ToDictionary(
            control => control.Name,
            ReadUiSetting);
    }

    /// <summary>
    /// Only controls whose name is in the draft are changed; controls missing from it keep their
    /// current value, and extra keys are ignored.
    /// </summary>
    private void RestorePerpetualWorkspaceDraft(
        Dictionary<string, string> draft)
    {
        foreach (var control in PerpetualWorkspaceControls())
        {
            if (draft.TryGetValue(control.Name, out var value))
                RestoreUiSetting(control, value);
        }
    }

    /// <summary>
    /// The early return makes repeated calls harmless: without it, every control would get a second
    /// set of handlers and the timer a second Tick handler.
    /// </summary>
    private void InitializeSettingsPersistence()
    {
        if (_settingsPersistenceReady)
            return;

        var controls = RememberedControls();
        // Restoring and normalizing run before any handler is attached, so loading saved values
        // does not mark anything dirty or queue a save.
        RestoreUiSettings(controls);
        NormalizeAutoQuoteAge();
        // Remembered and workspace controls both feed the single UI-settings dirty flag.
        foreach (var control in controls.Concat(PerpetualWorkspaceControls()))
            ObserveSetting(control, MarkUiSettingsChanged);
        foreach (var control in new FrameworkElement[]
        {
            txtBinanceKey,
            txtBinanceSecret,
            txtOKXKey,
            txtOKXSecret,
            txtOKXPassphrase,
            txtOpInterval,
            txtOKXCloseMultiplier,
            txtOpenFeeMultiplier,
            txtProfitFeeMultiplier,
            txtLossFeeMultiplier,
            chkAccountLossPercent,
            chkAccountLossAmount,
            txtAccountLossPercent,
            txtAccountLossAmount
        })
        {
            // This handler sets its own flag even before initialization finishes; only the timer
            // restart is skipped then.
            ObserveSetting(control, () =>
            {
                _generalSettingsDirty = true;
                QueueSettingsSave();
            });
        }
        // The Binance and OKX key fields are also in the general list above, so each edit both
        // marks general settings dirty and runs the legacy credential hook, two separate handlers
        // on the same event.
        foreach (var control in new[]
        {
            txtBinanceKey,
            txtBinanceSecret
        })
        {
            ObserveSetting(control, () => LegacyCredentialEdited("币安"));
        }
        foreach (var control in new[]
        {
            txtOKXKey,
            txtOKXSecret,
            txtOKXPassphrase
        })
        {
            ObserveSetting(control, () => LegacyCredentialEdited("OKX"));
        }

        // The symbols text box has its own dirty flag, apart from the general and UI flags.
        ObserveSetting(txtSymbols, () =>
        {
            _legacySymbolsTextDirty = true;
            QueueSettingsSave();
        });
        // Venues are gathered from the ranked venue list and from the string items of the pair
        // venue combo box, filtered to those the credential store supports. They are de-duplicated
        // so no venue's fields get handlers twice.
        foreach (var venue in RankedMarketVenues.All
            .Select(item => item.Name)
            .Concat(cmbPairVenueA.Items
                .OfType<ComboBoxItem>()
                .Select(item => item.Content)
                .OfType<string>())
            .Where(PerpetualVenueCredentialStore.Supports)
            .Distinct())
        {
            // Bitget uses its own dedicated pair fields instead of the set returned by
            // PerpetualCredentialFields.
            if (venue == "Bitget")
            {
                foreach (var control in new[]
                {
                    txtPairBitgetKey,
                    txtPairBitgetSecret,
                    txtPairBitgetPassphrase
                })
                {
                    // Each lambda captures the foreach variable, which C# gives a fresh copy on
                    // every iteration, so each handler reports its own venue.
                    ObserveSetting(control, () => MarkCredentialChanged(venue));
                }
                continue;
            }

            var fields = PerpetualCredentialFields(venue);
            // Fields a venue lacks come back null and are dropped by OfType; edgeX alone adds its
            // signer box.
            foreach (var control in new FrameworkElement?[]
            {
                fields.Key,
                fields.Secret,
                fields.Passphrase,
                fields.Extra,
                venue == "edgeX" ? txtPairEdgeXSigner : null
            }.OfType<FrameworkElement>())
            {
                ObserveSetting(control, () => MarkCredentialChanged(venue));
            }
        }
        // Ranked API credential fields report edits through RememberRankedCredentialEdit, not
        // through the per-venue credential flags.
        foreach (var control in new FrameworkElement[]
        {
            txtRankedApiKey,
            txtRankedApiSecret,
            txtRankedApiPassphrase,
            txtRankedApiKeyVersion,
            txtRankedApiTradingKey
        })
        {
            ObserveSetting(control, RememberRankedCredentialEdit);
        }

        // Every queued save ends up here: once the debounce interval passes with no further
        // restart, the pending dirty state is flushed.
        _settingsSaveTimer.Tick += (_, _) => FlushPendingSettings();
        _settingsPersistenceReady = true;
    }

    /// <summary>
    /// The case order matters. An editable ComboBox is also a Selector, so it must match first to
    /// get the text-typing handler, attached as a routed TextChanged from its inner text box, as
    /// well as selection changes. Controls of any type not listed get no handler at all.
    /// </summary>
    private static void ObserveSetting(
        FrameworkElement control,
        Action changed)
    {
        switch (control)
        {
            case ComboBox { IsEditable: true } editable:
                editable.AddHandler(
                    TextBoxBase.TextChangedEvent,
                    new TextChangedEventHandler((_, _) => changed()));
                editable.SelectionChanged += (_, _) => changed();
                break;
            // SelectionChanged is a routed event that bubbles, so a selection change inside nested
            // content such as a DataGrid cell or a tab's children would reach this selector too.
            // Checking that OriginalSource is the selector itself keeps those from counting.
            case Selector selector:
                selector.SelectionChanged += (sender, e) =>
                {
                    if (ReferenceEquals(e.OriginalSource, sender))
                        changed();
                };
                break;
            // ToggleButton covers check boxes; both Checked and Unchecked report a change, so
            // clearing a box is saved just like ticking it.
            case ToggleButton toggle:
                toggle.Checked += (_, _) => changed();
                toggle.Unchecked += (_, _) => changed();
                break;
            case TextBox text:
                text.TextChanged += (_, _) => changed();
                break;
            case PasswordBox password:
                password.PasswordChanged += (_, _) => changed();
                break;
        }
    }

    /// <summary>
    /// Stopping then starting the timer restarts its interval, so a burst of keystrokes yields one
    /// flush after the last edit instead of one per change.
    /// </summary>
    private void QueueSettingsSave()
    {
        if (!_settingsPersistenceReady)
            return;

        _settingsSaveTimer.Stop();
        _settingsSaveTimer.Start();
    }

    private void MarkUiSettingsChanged()
    {
        if (!_settingsPersistenceReady)
            return;

        _uiSettingsDirty = true;
        QueueSettingsSave();
    }

    /// <summary>
    /// Marks venue rows dirty and queues a save, doing nothing before initialization completes.
    /// </summary>
    private void MarkVenueRowsChanged()
    {
        if (!_settingsPersistenceReady)
            return;

        _venueRowsDirty = true;
        QueueSettingsSave();
    }

    /// <summary>
    /// Lists the nine row property names whose changes are persisted; any other name, or null,
    /// returns false so that change is not saved.
    /// </summary>
    private static bool IsSavedRowProperty(string? name)
    {
        return name is "设开仓价差"
            or "设平仓价差"
            or "交易量"
            or "止盈金额"
            or "止损金额"
            or "启用止盈"
            or "启用止损"
            or "允许交易"
            or "启用价差平仓";
    }

    /// <summary>
    /// Handles property changes from market rows, ignoring other senders and properties not in the
    /// saved list. A row's earlier opening validation is cleared before the row is marked for
    /// saving, so the old result does not outlast the edit.
    /// </summary>
    private void LegacyMarketRowSettingsChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        if (sender is not PriceRowData row || !IsSavedRowProperty(e.PropertyName)) return;
        row.ClearOpeningValidation();
        MarkLegacyRowSettingsChanged(row);
    }
}

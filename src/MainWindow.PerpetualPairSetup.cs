/*
 * Fills and reads the perpetual-pair setup form of the main window and handles the per-venue API
 * credential inputs. A preset button or a saved configuration becomes two PerpetualInstrument
 * values, which ApplyPerpetualPairInstruments writes into the venue combos and symbol boxes after
 * switching trading off. A switch over the venue name gives each venue's key, secret, optional
 * passphrase and optional extra input. ReadVenueCredentialInputs bundles those inputs, and the
 * Read…Account helpers check the bundle before building account objects. The save, load and clear
 * handlers pass bundles to PerpetualVenueCredentialStore.ForCurrentUser, keep unsaved edits in
 * _editedVenueCredentials, and catch only IO, access, cryptographic and JSON exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using MessagePack;
using CryptoExchange.Net.Authentication;
using OKX.Net.Objects.Account;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using bianokxnew;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
    /// <summary>
    /// Custom format that prints decimals without exponent or trailing zeros and with the current
    /// culture's separator, e.g. 1.50m gives "1.5" and 5m gives "5".
    /// </summary>
    const string PlainDecimalFormat = "0.############################";

    void ApplyPerpetualPairInstruments(PerpetualInstrument first, PerpetualInstrument second)
    {
        // Loading a new pair always leaves automatic trading off, so the user has to re-enable it
        // for the new instruments.
        chkAllowPerpetualTrade.IsChecked = false;
        // Single throws unless exactly one ComboBoxItem's content equals the venue name, so each
        // venue must appear once in both combos.
        cmbPairVenueA.SelectedItem = cmbPairVenueA.Items.OfType<ComboBoxItem>()
            .Single(item => (string)item.Content == first.Exchange);
        cmbPairVenueB.SelectedItem = cmbPairVenueB.Items.OfType<ComboBoxItem>()
            .Single(item => (string)item.Content == second.Exchange);
        txtPairSymbolA.Text = first.Symbol;
        txtPairSymbolB.Text = second.Symbol;
    }

    /// <summary>
    /// Returns false without touching the pair fields when either leg's venue is retired; only the
    /// trade switch and the saved-pairs label change then.
    /// </summary>
    bool TryApplyPerpetualPairConfiguration(PerpetualPairConfiguration pair)
    {
        // Yields the first leg's venue if both are retired, and null when neither is.
        string retiredVenue = new[] { pair.First.Exchange, pair.Second.Exchange }
            .FirstOrDefault(RankedMarketVenues.IsRetired);
        if (retiredVenue != null)
        {
            chkAllowPerpetualTrade.IsChecked = false;
            lblSavedPerpetualPairs.Text = RankedMarketVenues.Note(retiredVenue);
            return false;
        }

        ApplyPerpetualPairInstruments(pair.First, pair.Second);
        // Index 0 means the first leg is long and index 1 means it is short.
        cmbPerpetualDirection.SelectedIndex = pair.FirstLong ? 0 : 1;
        txtPerpetualQuantity.Text = pair.BaseAmount.ToString(PlainDecimalFormat, CultureInfo.CurrentCulture);
        txtPerpetualOpenSpread.Text = pair.OpenSpread.ToString(PlainDecimalFormat, CultureInfo.CurrentCulture);
        txtPerpetualCloseSpread.Text = pair.CloseSpread.ToString(PlainDecimalFormat, CultureInfo.CurrentCulture);
        chkPerpetualSpreadExit.IsChecked = pair.ExitRules.OnSpread;
        // Each exit checkbox is ticked only when its threshold exists; a missing threshold leaves
        // its text box empty.
        chkPerpetualProfitExit.IsChecked = pair.ExitRules.Profit.HasValue;
        chkPerpetualLossExit.IsChecked = pair.ExitRules.Loss.HasValue;
        txtPerpetualProfitExit.Text = pair.ExitRules.Profit?.ToString(CultureInfo.CurrentCulture) ?? "";
        txtPerpetualLossExit.Text = pair.ExitRules.Loss?.ToString(CultureInfo.CurrentCulture) ?? "";
        // Only an explicit false selects index 0; true and null both select index 1, whereas a new
        // pair defaults to 0.
        cmbPairHtxMargin.SelectedIndex = pair.HtxCross != false ? 1 : 0;
        txtPairKucoinLeverage.Text = pair.KucoinIsolatedLeverage?.ToString(CultureInfo.CurrentCulture) ?? "";
        return true;
    }

    void UsePerpetualPairPreset_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to rewrite the form while a manual multi-pair operation or a multi-pair start is
        // under way.
        if (_multiPairManualWorking || _startingMultiPair)
        {
            txtPerpetualPairDetails.Text = "请等待当前组合操作结束后再载入。";
            return;
        }

        // The button's Tag holds "VenueA|VenueB"; a missing Tag, a non-string Tag or any other
        // part count is ignored without a message.
        if (sender is not Button { Tag: string tag }) return;
        string[] venues = tag.Split('|');
        if (venues.Length != 2) return;
        string firstVenue = venues[0];
        string secondVenue = venues[1];

        string asset = txtPairPresetAsset.Text.Trim().ToUpperInvariant();
        // After trimming and uppercasing, the asset must be non-empty ASCII letters and digits,
        // e.g. " eth " becomes "ETH" and passes, while "BTC-USD" fails on the dash.
        if (asset.Length == 0 || !asset.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch)))
        {
            txtPerpetualPairDetails.Text = "请输入有效的标的币，例如 BTC 或 ETH。";
            txtPairPresetAsset.Focus();
            return;
        }

        // The first leg's symbol is the asset plus that venue's native suffix.
        var first = new PerpetualInstrument(firstVenue, asset + PerpetualPairConfiguration.NativeSuffix(firstVenue));
        bool metaTrader = MetaTraderAccounts.IsMetaTrader(secondVenue);
        // A MetaTrader B leg is possible only when the MetaTrader support is packaged.
        if (metaTrader && !MetaTraderAccounts.IsPackaged)
        {
            txtPerpetualPairDetails.Text = "当前版本未包含 " + secondVenue + " 接口。";
            return;
        }

        // With no configured contract, the symbol falls back to asset + "USD", e.g. ETH gives
        // "ETHUSD", and the message below asks for the mapping to be set.
        string contract = metaTrader ? MetaTraderAccounts.Contract(secondVenue, asset) : null;
        var second = new PerpetualInstrument(secondVenue,
            metaTrader
                ? (contract ?? asset + "USD")
                : asset + PerpetualPairConfiguration.NativeSuffix(secondVenue));
        PrepareNewPerpetualPair(first, second);
        // The closing hint depends on TradeOnlySecondLeg: in that mode automatic trading also
        // decides the B leg's side, so no direction is requested.
        txtPerpetualPairDetails.Text = $"已载入 {first} / {second}。"
            + (metaTrader && contract == null ? $"请先在设置中配置 {secondVenue} 的 {asset} 品种映射，当前代码仅为示例。" : "")
            + (TradeOnlySecondLeg ? "自动交易同时判断 B 腿多空，请填写币数、开仓价差及止盈或止损。" : "请选择方向并填写币数和开平仓条件。");
    }

    /// <summary>
    /// Resets the form for a fresh pair: first leg long, quantity and open spread blank, close
    /// spread "0", exit on spread only, margin index 0, leverage blank.
    /// </summary>
    void PrepareNewPerpetualPair(PerpetualInstrument first, PerpetualInstrument second)
    {
        ApplyPerpetualPairInstruments(first, second);
        cmbPerpetualDirection.SelectedIndex = 0;
        txtPerpetualQuantity.Clear();
        txtPerpetualOpenSpread.Clear();
        txtPerpetualCloseSpread.Text = "0";
        chkPerpetualSpreadExit.IsChecked = true;
        chkPerpetualProfitExit.IsChecked = chkPerpetualLossExit.IsChecked = false;
        txtPerpetualProfitExit.Clear();
        txtPerpetualLossExit.Clear();
        cmbPairHtxMargin.SelectedIndex = 0;
        txtPairKucoinLeverage.Clear();
    }

    (PasswordBox Key, PasswordBox Secret, PasswordBox Passphrase, TextBox Extra) PerpetualCredentialFields(string venue)
        => venue switch
        {
            "dYdX" => (txtPairDydxAddress, txtPairDydxSecret, null, txtPairDydxSubaccount),
            "Lighter" => (txtPairLighterAccount, txtPairLighterSecret, null, txtPairLighterKeyIndex),
            "Paradex" => (txtPairParadexAccount, txtPairParadexSubkey, null, null),
            "edgeX" => (txtPairEdgeXApiKey, txtPairEdgeXSecret, txtPairEdgeXPassphrase, txtPairEdgeXAccount),
            "Extended" => (txtPairExtendedApiKey, txtPairExtendedSecret, null, null),
            "Pacifica" => (txtPairPacificaAccount, txtPairPacificaSecret, null, null),
            "Backpack" => (txtPairBackpackKey, txtPairBackpackSecret, null, null),
            "Orderly" => (txtPairOrderlyAccount, txtPairOrderlySecret, null, null),
            "Zoomex" => (txtPairZoomexKey, txtPairZoomexSecret, null, null),
            "Bybit" => (txtPairBybitKey, txtPairBybitSecret, null, null),
            "Gate" => (txtPairGateKey, txtPairGateSecret, null, null),
            "MEXC" => (txtPairMexcKey, txtPairMexcSecret, null, null),
            "BYDFi" => (txtPairBydfiKey, txtPairBydfiSecret, null, null),
            "CoinW" => (txtCoinwAccountKey, txtCoinwAccountSecret, null, null),
            "OrangeX" => (txtOrangexAccountKey, txtOrangexAccountSecret, null, null),
            "CoinUp.io" => (txtCoinupAccountKey, txtCoinupAccountSecret, null, null),
            "GRVT" => (txtGrvtApiKey, txtGrvtApiSecret, null, txtGrvtSubaccount),
            "BingX" => (txtPairBingxKey, txtPairBingxSecret, null, null),
            "KuCoin" => (txtPairKucoinKey, txtPairKucoinSecret, txtPairKucoinPassphrase, txtPairKucoinKeyVersion),
            "HTX" => (txtPairHtxKey, txtPairHtxSecret, null, null),
            "BitMart" => (txtPairBitmartKey, txtPairBitmartSecret, txtPairBitmartMemo, null),
            "Phemex" => (txtPairPhemexKey, txtPairPhemexSecret, null, null),
            "CoinEx" => (txtPairCoinexKey, txtPairCoinexSecret, null, null),
            "WhiteBIT" => (txtPairWhitebitKey, txtPairWhitebitSecret, null, null),
            "Bitunix" => (txtPairBitunixKey, txtPairBitunixSecret, null, null),
            "WEEX" => (txtPairWeexKey, txtPairWeexSecret, txtPairWeexPassphrase, null),
            "Aster" => (txtPairAsterAddress, txtPairAsterAgentKey, null, null),
            "Bitfinex" => (txtPairBitfinexKey, txtPairBitfinexSecret, null, null),
            "Deribit" => (txtPairDeribitKey, txtPairDeribitSecret, null, null),
            "Kraken" => (txtPairKrakenKey, txtPairKrakenSecret, null, null),
            "Hyperliquid" => (txtPairHyperliquidAddress, txtPairHyperliquidSecret, null, null),
            "Crypto.com" => (txtPairCryptoComKey, txtPairCryptoComSecret, null, null),
            "Bitrue" => (txtPairBitrueKey, txtPairBitrueSecret, null, null),
            "Deepcoin" => (txtPairDeepcoinKey, txtPairDeepcoinSecret, txtPairDeepcoinPassphrase, null),
            "LBank" => (txtPairLBankKey, txtPairLBankSecret, txtPairLBankSalt, null),
            "XT" => (txtPairXtKey, txtPairXtSecret, null, null),
            "Toobit" => (txtPairToobitKey, txtPairToobitSecret, null, null),
            _ => throw new ArgumentException("该交易所的密钥在设置页管理。", nameof(venue)),
        };

    /// <summary>
    /// Takes the venues of both legs, drops unselected ones, keeps those the store supports and
    /// removes duplicates, so Bybit on both legs gives ["Bybit"]. An empty result means neither
    /// leg's venue is managed here.
    /// </summary>
    string[] SelectedPerpetualCredentialVenues()
        => new[] { SelectedPerpetualVenue(cmbPairVenueA), SelectedPerpetualVenue(cmbPairVenueB) }
            .OfType<string>()
            .Where(PerpetualVenueCredentialStore.Supports)
            .Distinct()
            .ToArray();

    /// <summary>
    /// Bitget is not in the field switch, so its text boxes are read here directly; any other venue
    /// missing from the switch throws ArgumentException.
    /// </summary>
    PerpetualVenueCredentials ReadVenueCredentialInputs(string venue)
    {
        if (venue == "Bitget")
            return new PerpetualVenueCredentials(txtPairBitgetKey.Text, txtPairBitgetSecret.Text, txtPairBitgetPassphrase.Text, null, null);

        var fields = PerpetualCredentialFields(venue);
        // Key, secret and passphrase are taken as typed, while the extra field and the edgeX
        // signer are trimmed; the signer is null for other venues.
        return new PerpetualVenueCredentials(
            fields.Key.Password,
            fields.Secret.Password,
            fields.Passphrase?.Password,
            fields.Extra?.Text.Trim(),
            venue == "edgeX" ? txtPairEdgeXSigner.Password.Trim() : null);
    }

    CoinwAccount ReadCoinwAccount()
    {
        var credentials = ReadVenueCredentialInputs("CoinW");
        // Account construction throws instead of returning null, so callers must handle
        // InvalidOperationException when the inputs are incomplete.
        if (!credentials.IsValidFor("CoinW"))
            throw new InvalidOperationException("请在设置页填写 CoinW API Key 和 Secret。");
        return new CoinwAccount(PairVenueHttp, credentials.Key, credentials.Secret);
    }

    /// <summary>
    /// Reads the GRVT boxes directly and trims all three values; the signing key is checked only
    /// when signing or account clearing needs it.
    /// </summary>
    GrvtAccount ReadGrvtAccount(bool requireSigningKey = false, bool accountClearOnly = false)
    {
        string apiKey = txtGrvtApiKey.Password.Trim();
        string subaccount = txtGrvtSubaccount.Text.Trim();
        string signingKey = txtGrvtApiSecret.Password.Trim();
        if ((requireSigningKey || accountClearOnly) && !GrvtAccount.ValidSigningKey(signingKey))
            throw new InvalidOperationException("请在设置页填写 GRVT 下单签名私钥。");

        // An account-clear instance is always new and never cached, so it cannot replace the
        // shared trading account.
        if (accountClearOnly)
            return new GrvtAccount(apiKey, subaccount, null, signingKey) { AccountClearOnly = true };

        // Reads the field once, so the match check and the return use the same instance; the
        // cached account is kept while the inputs are unchanged and replaced otherwise.
        GrvtAccount cached = _grvtAccount;
        if (cached != null && cached.MatchesConfiguration(apiKey, subaccount, signingKey))
            return cached;
        return _grvtAccount = new GrvtAccount(apiKey, subaccount, null, signingKey);
    }

    OrangexAccount ReadOrangexAccount()
    {
        var credentials = ReadVenueCredentialInputs("OrangeX");
        if (!credentials.IsValidFor("OrangeX"))
            throw new InvalidOperationException("请在设置页填写 OrangeX API Key 和 Secret。");
        return new OrangexAccount(credentials.Key, credentials.Secret, null);
    }

    CoinupAccount ReadCoinupAccount()
    {
        var credentials = ReadVenueCredentialInputs("CoinUp.io");
        if (!credentials.IsValidFor("CoinUp.io"))
            throw new InvalidOperationException("请在设置页填写 CoinUp.io API Key 和 Secret。");
        return new CoinupAccount(PairVenueHttp, credentials.Key, credentials.Secret);
    }

    /// <summary>
    /// Stores only the Bitget entry and then drops its pending edit, so a later combined save does
    /// not write it again.
    /// </summary>
    void SaveBitgetCredentials_Click(object sender, RoutedEventArgs e)
    {
        var credentials = ReadVenueCredentialInputs("Bitget");
        // Nothing is written unless the Bitget key, secret and passphrase pass IsValidFor.
        if (!credentials.IsValidFor("Bitget"))
        {
            lblBitgetApiStatus.Text = "请填写完整的 Bitget API Key、Secret 和 Passphrase。";
            return;
        }

        try
        {
            PerpetualVenueCredentialStore.ForCurrentUser.Save(
                new Dictionary<string, PerpetualVenueCredentials> { ["Bitget"] = credentials });
            _editedVenueCredentials.Remove("Bitget");
            lblBitgetApiStatus.Text = "Bitget 密钥已加密保存。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            lblBitgetApiStatus.Text = "无法保存 Bitget 密钥。请检查 Windows 用户及文件权限。";
        }
    }

    /// <summary>
    /// The button stays disabled for the whole request and finally re-enables it on success,
    /// failure or timeout.
    /// </summary>
    async void VerifyBitgetCredentials_Click(object sender, RoutedEventArgs e)
    {
        btnVerifyBitgetApi.IsEnabled = false;
        lblBitgetApiStatus.Text = "正在读取 Bitget 合约账户…";
        try
        {
            // Cancels the equity read after 12 seconds; the cancellation lands in the general
            // catch and its message is shown.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await ReadBitgetTradingVenue(false).ReadUsdtEquityAsync(timeout.Token);
            lblBitgetApiStatus.Text = "连接成功。已读取 Bitget 经典账户的 USDT 永续净值。";
        }
        catch (Exception ex)
        {
            lblBitgetApiStatus.Text = "校验失败：" + ex.Message;
        }
        finally
        {
            btnVerifyBitgetApi.IsEnabled = true;
        }
    }

    void LoadPerpetualVenueCredentials()
    {
        try
        {
            // Each saved entry is pushed into its venue's inputs; the count label changes only
            // when at least one venue was saved.
            Dictionary<string, PerpetualVenueCredentials> saved = PerpetualVenueCredentialStore.ForCurrentUser.Read();
            foreach (KeyValuePair<string, PerpetualVenueCredentials> entry in saved)
                ApplyPerpetualVenueCredentials(entry.Key, entry.Value);

            if (saved.ContainsKey("Bitget"))
                lblBitgetApiStatus.Text = "已载入本机加密保存的 Bitget 密钥。";
            if (saved.Count > 0)
                lblPerpetualCredentialStatus.Text = $"已载入 {saved.Count} 家交易所的本机密钥。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            lblPerpetualCredentialStatus.Text = "无法读取本机密钥。请检查 Windows 用户及文件权限。";
            // A read failure shows the same message on the Bitget label too, because Bitget's
            // status is reported separately.
            lblBitgetApiStatus.Text = lblPerpetualCredentialStatus.Text;
        }
    }

    void SavePerpetualVenueCredentials_Click(object sender, RoutedEventArgs e)
    {
        string[] venues = SelectedPerpetualCredentialVenues();
        if (venues.Length == 0)
        {
            lblPerpetualCredentialStatus.Text = "币安和 OKX 的密钥请在设置页管理。";
            return;
        }
        // Current inputs of each selected venue become pending edits before saving; any edit still
        // pending after SaveEditedVenueCredentials is listed as unsaved, e.g. saving Gate and MEXC
        // with only Gate stored reports MEXC.
        foreach (string venue in venues)
            _editedVenueCredentials[venue] = ReadVenueCredentialInputs(venue);
        try
        {
            SaveEditedVenueCredentials();
            // An edit that could not be saved, incomplete or on a venue in use, stays pending.
            string[] unsaved = venues.Where(_editedVenueCredentials.ContainsKey).ToArray();
            lblPerpetualCredentialStatus.Text = unsaved.Length == 0
                ? string.Join("、", venues) + " 密钥已在本机加密保存。"
                : "未保存 " + string.Join("、", unsaved) + " 的密钥。请检查字段是否完整，或先结束使用该交易所的组合。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            lblPerpetualCredentialStatus.Text = "无法保存本机密钥。请检查 Windows 用户及文件权限。";
        }
    }

    void ClearPerpetualVenueCredentials_Click(object sender, RoutedEventArgs e)
    {
        string[] venues = SelectedPerpetualCredentialVenues();
        if (venues.Length == 0)
        {
            lblPerpetualCredentialStatus.Text = "币安和 OKX 的密钥请在设置页管理。";
            return;
        }
        // Clearing is refused while any combination runs, even one on other venues.
        if (_multiPairWorking)
        {
            lblPerpetualCredentialStatus.Text = "请先结束运行中的组合，再清除本机密钥。";
            return;
        }

        string venueList = string.Join("、", venues);
        // Defaults to No, so only an explicit Yes clears anything.
        if (MessageBox.Show(this, "清除 " + venueList + " 已保存的密钥和当前输入？", "清除本机密钥",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        try
        {
            // The store is cleared first; if that throws, the inputs and pending edits stay as
            // they were.
            PerpetualVenueCredentialStore.ForCurrentUser.Remove(venues);
            foreach (string venue in venues)
            {
                // Passing null empties the venue's inputs, and removing the pending edit stops a
                // later save from restoring the cleared keys.
                ApplyPerpetualVenueCredentials(venue, null);
                _editedVenueCredentials.Remove(venue);
            }
            // Refreshes the ranked API fields after the inputs are emptied, so they reflect the
            // cleared state.
            RefreshRankedApiFields();
            if (venues.Contains("Bitget"))
                lblBitgetApiStatus.Text = "已清除 Bitget 的本机密钥。";
            lblPerpetualCredentialStatus.Text = "已清除 " + venueList + " 的本机密钥。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            lblPerpetualCredentialStatus.Text = "无法清除本机密钥。请检查 Windows 用户及文件权限。";
        }
    }

}
}

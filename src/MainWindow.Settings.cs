/*
 * Backs the perpetual pair panel. It reviews a pending order group, enables or disables the pair
 * buttons together, shows only the credential panels for the chosen venues, and turns a venue name
 * into a configured trading venue object. The review handler reads the pending operation from
 * _perpetualExecution, builds its text with DescribePendingOrderReview, asks the user, and then
 * clears the record. ReadPerpetualLeg goes through ReadPerpetualTradingVenue, a switch on the
 * venue display name, to one builder per venue. Each builder checks the fields it needs and throws
 * with a user-facing message when one is missing. Builders with readOnly skip the signing secret,
 * and accountClearOnly is copied onto the returned venue.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Authentication;
using OKX.Net.Clients;
using OKX.Net.Enums;

namespace bianokxnew;

public partial class MainWindow : Window
{
    private async void ReviewPerpetualPair_Click(object sender, RoutedEventArgs e)
    {
        // Returns without any feedback while a manual multi-pair action, a pair start or a
        // close-all is running, so a review never overlaps them.
        if (_multiPairManualWorking || _startingMultiPair || _closingAll)
        {
            return;
        }
        // The buttons are disabled before the first await. The finally block turns them back on
        // after an early return, a declined dialog or an exception.
        SetPairButtons(false);
        try
        {
            // Each network step gets its own 15-second token. A timeout surfaces as an exception,
            // which the catch block shows in the details box.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var operation = await _perpetualExecution.ReadReviewAsync(timeout.Token);
            // A null result means no order group is awaiting review, so only a status message is
            // shown.
            if (operation == null)
            {
                txtPerpetualPairDetails.Text = "没有待核对的多所配对订单。";
                return;
            }
            var details = DescribePendingOrderReview(operation.Operation);
            txtPerpetualPairDetails.Text = details;
            // The question asks about a single order in the original account when both sides are
            // the same instrument. Otherwise it asks about the whole group.
            var question = operation.Operation.First == operation.Operation.Second
                ? "确认已在原账户核对这笔委托和实际持仓？" : "确认已核对这组委托和实际持仓？";
            // No is the default button, so pressing Enter does not confirm. Any answer other than
            // Yes leaves the pending record untouched.
            if (MessageBox.Show(
                    this,
                    details + "\n\n" + question,
                    "未确认订单",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No)
                != MessageBoxResult.Yes)
            {
                return;
            }
            // A fresh token is used here so that time the user spent in the dialog does not count
            // against the clear call.
            using var clearTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The same operation object read earlier is passed back. A false result means the
            // stored record changed after it was read, and the user is told to view it again.
            var cleared = await _perpetualExecution.ClearReviewAsync(operation, clearTimeout.Token);
            txtPerpetualPairDetails.Text = cleared ? "已记录该组订单的核对结果。" : "该记录已变更，请重新查看。";
            // The log entry joins the status text, the first instrument and every attempt's
            // identifiers, separated by a full-width semicolon.
            Logger.Log(txtPerpetualPairDetails.Text + " " + operation.Operation.First + " · " +
                string.Join("；", operation.Operation.Attempts.Select(attempt => attempt.DescribeIdentifiers())));
        }
        catch (Exception error)
        {
            // Covers cancellation from either timeout as well as service errors. The message is
            // appended to a fixed prefix.
            txtPerpetualPairDetails.Text = "无法核对订单。" + error.Message;
        }
        finally
        {
            SetPairButtons(true);
        }
    }

    /// <summary>
    /// Returns operation.Describe() unchanged unless the operation is a closing one whose two sides
    /// are the same instrument. In that case it adds one line about account ownership.
    /// MatchesRecordedClearAccount returns a nullable bool: true says the current API settings
    /// match the record, false says they differ, and null says ownership cannot be determined. The
    /// last two ask the user to check in the original account.
    /// </summary>
    private string DescribePendingOrderReview(PerpetualPendingOperation operation)
    {
        var details = operation.Describe();
        if (!operation.Closing || operation.First != operation.Second)
        {
            return details;
        }
        var matches = ReadAccountClearRecovery(operation.First.Exchange)
            .MatchesRecordedClearAccount(operation);
        var account = matches == true ? "当前 API 配置与这笔委托的记录一致。"
            : matches == false ? "当前 API 配置与记录不同，请用原账户核对。"
            : "无法从当前配置确认账户归属，请用原账户核对。";
        return details + Environment.NewLine + account;
    }

    private void SetPairButtons(bool enabled)
    {
        // One chained assignment sets all seven pair action buttons, so they always share the same
        // enabled state.
        btnFillPerpetualFeeThresholds.IsEnabled = btnFillPerpetualPairSize.IsEnabled =
            btnInspectPerpetualPair.IsEnabled = btnOpenPerpetualPair.IsEnabled =
            btnClosePerpetualPair.IsEnabled = btnReviewPerpetualPair.IsEnabled =
            btnAutoPerpetualPair.IsEnabled = enabled;
    }

    private void DisarmPerpetualPair(object sender, RoutedEventArgs e)
    {
        // Every call bumps _pairFormRevision and unticks the trade permission box, so the user has
        // to allow trading again after the call.
        _pairFormRevision++;
        // Named controls stay null until the XAML loader creates them, and this handler can run
        // before that point.
        if (chkAllowPerpetualTrade != null)
        {
            chkAllowPerpetualTrade.IsChecked = false;
        }

        // If any credential panel does not exist yet, the method stops after disarming and skips
        // the visibility updates below.
        if (pairBitgetCredentials == null || pairDydxCredentials == null ||
            pairLighterCredentials == null || pairParadexCredentials == null ||
            pairEdgeXCredentials == null ||
            pairExtendedCredentials == null || pairPacificaCredentials == null ||
            pairBackpackCredentials == null || pairOrderlyCredentials == null ||
            pairZoomexCredentials == null ||
            pairBybitCredentials == null || pairGateCredentials == null ||
            pairMexcCredentials == null || pairBydfiCredentials == null ||
            pairBingxCredentials == null || pairKucoinCredentials == null ||
            pairHtxCredentials == null ||
            pairBitmartCredentials == null || pairPhemexCredentials == null ||
            pairCoinexCredentials == null || pairWhitebitCredentials == null ||
            pairBitunixCredentials == null || pairWeexCredentials == null ||
            pairAsterCredentials == null || pairBitfinexCredentials == null ||
            pairDeribitCredentials == null ||
            pairKrakenCredentials == null || pairHyperliquidCredentials == null ||
            pairCryptoComCredentials == null || pairToobitCredentials == null ||
            pairXtCredentials == null ||
            pairLBankCredentials == null ||
            pairDeepcoinCredentials == null || pairBitrueCredentials == null)
        {
            return;
        }

        // With TradeOnlySecondLeg set, venueA is null and only venue B's panel can show. For
        // example, with A as Bybit and B as OKX, the Bybit panel collapses.
        var venueA = TradeOnlySecondLeg ? null : SelectedPerpetualVenue(cmbPairVenueA);
        var venueB = SelectedPerpetualVenue(cmbPairVenueB);
        // Each panel is visible only when either venue's display name equals its exact,
        // case-sensitive name. 币安, OKX, GRVT and MT4/MT5 have no panel here and are not toggled.
        pairBitgetCredentials.Visibility = venueA == "Bitget" || venueB == "Bitget"
            ? Visibility.Visible : Visibility.Collapsed;
        pairDydxCredentials.Visibility = venueA == "dYdX" || venueB == "dYdX"
            ? Visibility.Visible : Visibility.Collapsed;
        pairLighterCredentials.Visibility = venueA == "Lighter" || venueB == "Lighter"
            ? Visibility.Visible : Visibility.Collapsed;
        pairParadexCredentials.Visibility = venueA == "Paradex" || venueB == "Paradex"
            ? Visibility.Visible : Visibility.Collapsed;
        pairEdgeXCredentials.Visibility = venueA == "edgeX" || venueB == "edgeX"
            ? Visibility.Visible : Visibility.Collapsed;
        pairExtendedCredentials.Visibility = venueA == "Extended" || venueB == "Extended"
            ? Visibility.Visible : Visibility.Collapsed;
        pairPacificaCredentials.Visibility = venueA == "Pacifica" || venueB == "Pacifica"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBackpackCredentials.Visibility = venueA == "Backpack" || venueB == "Backpack"
            ? Visibility.Visible : Visibility.Collapsed;
        pairOrderlyCredentials.Visibility = venueA == "Orderly" || venueB == "Orderly"
            ? Visibility.Visible : Visibility.Collapsed;
        pairZoomexCredentials.Visibility = venueA == "Zoomex" || venueB == "Zoomex"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBybitCredentials.Visibility = venueA == "Bybit" || venueB == "Bybit"
            ? Visibility.Visible : Visibility.Collapsed;
        pairGateCredentials.Visibility = venueA == "Gate" || venueB == "Gate"
            ? Visibility.Visible : Visibility.Collapsed;
        pairMexcCredentials.Visibility = venueA == "MEXC" || venueB == "MEXC"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBydfiCredentials.Visibility = venueA == "BYDFi" || venueB == "BYDFi"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBingxCredentials.Visibility = venueA == "BingX" || venueB == "BingX"
            ? Visibility.Visible : Visibility.Collapsed;
        pairKucoinCredentials.Visibility = venueA == "KuCoin" || venueB == "KuCoin"
            ? Visibility.Visible : Visibility.Collapsed;
        pairHtxCredentials.Visibility = venueA == "HTX" || venueB == "HTX"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBitmartCredentials.Visibility = venueA == "BitMart" || venueB == "BitMart"
            ? Visibility.Visible : Visibility.Collapsed;
        pairPhemexCredentials.Visibility = venueA == "Phemex" || venueB == "Phemex"
            ? Visibility.Visible : Visibility.Collapsed;
        pairCoinexCredentials.Visibility = venueA == "CoinEx" || venueB == "CoinEx"
            ? Visibility.Visible : Visibility.Collapsed;
        pairWhitebitCredentials.Visibility = venueA == "WhiteBIT" || venueB == "WhiteBIT"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBitunixCredentials.Visibility = venueA == "Bitunix" || venueB == "Bitunix"
            ? Visibility.Visible : Visibility.Collapsed;
        pairWeexCredentials.Visibility = venueA == "WEEX" || venueB == "WEEX"
            ? Visibility.Visible : Visibility.Collapsed;
        pairAsterCredentials.Visibility = venueA == "Aster" || venueB == "Aster"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBitfinexCredentials.Visibility = venueA == "Bitfinex" || venueB == "Bitfinex"
            ? Visibility.Visible : Visibility.Collapsed;
        pairDeribitCredentials.Visibility = venueA == "Deribit" || venueB == "Deribit"
            ? Visibility.Visible : Visibility.Collapsed;
        pairKrakenCredentials.Visibility = venueA == "Kraken" || venueB == "Kraken"
            ? Visibility.Visible : Visibility.Collapsed;
        pairHyperliquidCredentials.Visibility = venueA == "Hyperliquid" || venueB == "Hyperliquid"
            ? Visibility.Visible : Visibility.Collapsed;
        pairCryptoComCredentials.Visibility = venueA == "Crypto.com" || venueB == "Crypto.com"
            ? Visibility.Visible : Visibility.Collapsed;
        pairBitrueCredentials.Visibility = venueA == "Bitrue" || venueB == "Bitrue"
            ? Visibility.Visible : Visibility.Collapsed;
        pairDeepcoinCredentials.Visibility = venueA == "Deepcoin" || venueB == "Deepcoin"
            ? Visibility.Visible : Visibility.Collapsed;
        pairLBankCredentials.Visibility = venueA == "LBank" || venueB == "LBank"
            ? Visibility.Visible : Visibility.Collapsed;
        pairXtCredentials.Visibility = venueA == "XT" || venueB == "XT"
            ? Visibility.Visible : Visibility.Collapsed;
        pairToobitCredentials.Visibility = venueA == "Toobit" || venueB == "Toobit"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private PerpetualTradeLeg ReadPerpetualLeg(PerpetualInstrument instrument)
    {
        // Pairs the venue built from the instrument's exchange name with the symbol, passed on
        // unchanged.
        return new PerpetualTradeLeg(
            ReadPerpetualTradingVenue(instrument.Exchange),
            instrument.Symbol);
    }

    private IPerpetualTradingVenue ReadPerpetualTradingVenue(string exchange)
    {
        // Dispatches on the display name with default flags, so every builder runs in trading
        // mode. BYDFi reuses the MEXC builder with bydfi: true. An unknown or empty name throws
        // ArgumentException.
        return exchange switch
        {
            "MT4" or "MT5" => MetaTraderAccounts.ReadVenue(exchange),
            "币安" => ReadBinanceTradingVenue(),
            "OKX" => ReadOkxTradingVenue(),
            "Bybit" => ReadBybitTradingVenue(),
            "Zoomex" => ReadZoomexTradingVenue(),
            "dYdX" => ReadDydxTradingVenue(),
            "Lighter" => ReadLighterTradingVenue(),
            "Paradex" => ReadParadexTradingVenue(),
            "edgeX" => ReadEdgeXTradingVenue(),
            "GRVT" => ReadGrvtAccount(),
            "Extended" => ReadExtendedTradingVenue(),
            "Pacifica" => ReadPacificaTradingVenue(),
            "Backpack" => ReadBackpackTradingVenue(),
            "Orderly" => ReadOrderlyTradingVenue(),
            "Bitget" => ReadBitgetTradingVenue(),
            "Gate" => ReadGateTradingVenue(),
            "MEXC" => ReadMexcTradingVenue(),
            "BYDFi" => ReadMexcTradingVenue(bydfi: true),
            "BingX" => ReadBingxTradingVenue(),
            "KuCoin" => ReadKucoinTradingVenue(),
            "HTX" => ReadHtxTradingVenue(),
            "BitMart" => ReadBitmartTradingVenue(),
            "Phemex" => ReadPhemexTradingVenue(),
            "CoinEx" => ReadCoinexTradingVenue(),
            "WhiteBIT" => ReadWhitebitTradingVenue(),
            "Bitunix" => ReadBitunixTradingVenue(),
            "WEEX" => ReadWeexTradingVenue(),
            "Aster" => ReadAsterTradingVenue(),
            "Bitfinex" => ReadBitfinexTradingVenue(),
            "Deribit" => ReadDeribitTradingVenue(),
            "Kraken" => ReadKrakenTradingVenue(),
            "Hyperliquid" => ReadHyperliquidTradingVenue(),
            "Crypto.com" => ReadCryptoComTradingVenue(),
            "Toobit" => ReadToobitTradingVenue(),
            "XT" => ReadXtTradingVenue(),
            "LBank" => ReadLBankTradingVenue(),
            "Deepcoin" => ReadDeepcoinTradingVenue(),
            "Bitrue" => ReadBitrueTradingVenue(),
            _ => throw new ArgumentException("未接入 " + exchange + "。"),
        };
    }

    private LighterTradingVenue ReadLighterTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        // Trading and fill queries need the packaged signing library. Read-only use skips this
        // check.
        if (!readOnly && !LighterOrderSigner.IsPackaged)
        {
            throw new InvalidOperationException("Lighter 成交查询和交易需要包含官方签名库的 Windows 64 位客户端。");
        }
        // In read-only mode the API key index is fixed to "3" and the key index box is ignored.
        // The account box is still read.
        var apiKeyIndexText = readOnly ? "3" : txtPairLighterKeyIndex.Text.Trim();
        // TryIndexes parses the account and key index strings. A parse failure becomes an
        // ArgumentException asking for both.
        if (!LighterOrderSigner.TryIndexes(
                txtPairLighterAccount.Password.Trim(), apiKeyIndexText,
                out var accountIndex, out var apiKeyIndex))
        {
            throw new ArgumentException("请填写 Lighter 账户编号和 API 密钥编号。");
        }
        // Read-only venues get an empty private key. Trading needs a non-empty one after trimming.
        var apiPrivateKey = readOnly ? "" : txtPairLighterSecret.Password.Trim();
        if (!readOnly && apiPrivateKey.Length == 0)
        {
            throw new InvalidOperationException("Lighter 成交查询和交易需要配置 API 私钥。");
        }
        return new LighterTradingVenue(
            apiPrivateKey, apiKeyIndex, accountIndex)
        { AccountClearOnly = accountClearOnly };
    }


    private BitfinexTradingVenue ReadBitfinexTradingVenue(bool accountClearOnly = false)
    {
        // Whitespace-only input counts as missing, and both values are trimmed before they reach
        // the venue.
        var key = txtPairBitfinexKey.Password;
        var secret = txtPairBitfinexSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Bitfinex API Key 和 Secret。");
        }
        return new BitfinexTradingVenue(key.Trim(), secret.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private DeribitTradingVenue ReadDeribitTradingVenue(bool accountClearOnly = false)
    {
        // Follows the same rule as Bitfinex: both fields must contain non-whitespace text and are
        // passed trimmed.
        var key = txtPairDeribitKey.Password;
        var secret = txtPairDeribitSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Deribit API Client ID 和 Client Secret。");
        }
        return new DeribitTradingVenue(key.Trim(), secret.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private EdgeXTradingVenue ReadEdgeXTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        // The account box is only trimmed, not checked. Only the signer key is required, and only
        // when not read-only.
        var account = txtPairEdgeXAccount.Text.Trim();
        var signer = readOnly ? "" : txtPairEdgeXSigner.Password.Trim();
        if (!readOnly && signer.Length == 0)
        {
            throw new InvalidOperationException("edgeX 交易需要配置 SDK 签名私钥。");
        }
        // The API key is trimmed, while the secret and passphrase are passed exactly as typed.
        return new EdgeXTradingVenue(
            txtPairEdgeXApiKey.Password.Trim(), txtPairEdgeXSecret.Password,
            txtPairEdgeXPassphrase.Password, account, signer)
        { AccountClearOnly = accountClearOnly };
    }

    private ParadexTradingVenue ReadParadexTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        var subkey = txtPairParadexSubkey.Password.Trim();
        // A token that IsReadOnlyToken flags is rejected only for trading. Read-only callers
        // accept any subkey, including an empty one.
        if (!readOnly && ParadexTradingVenue.IsReadOnlyToken(subkey))
        {
            throw new InvalidOperationException("Paradex 交易需要交易子密钥。当前凭证仅可查询。");
        }
        return new ParadexTradingVenue(
            txtPairParadexAccount.Password.Trim(),
            subkey)
        { AccountClearOnly = accountClearOnly };
    }

    private ExtendedTradingVenue ReadExtendedTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        // The Stark key is required only for trading. Its emptiness check uses the untrimmed text.
        var secret = readOnly ? "" : txtPairExtendedSecret.Password;
        if (!readOnly && secret.Length == 0)
        {
            throw new InvalidOperationException("Extended 交易需要配置 Stark 签名私钥。");
        }
        return new ExtendedTradingVenue(
            txtPairExtendedApiKey.Password.Trim(), secret)
        { AccountClearOnly = accountClearOnly };
    }

    private PacificaTradingVenue ReadPacificaTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        // The agent wallet key is required only for trading. The account box is trimmed and not
        // checked.
        var secret = readOnly ? "" : txtPairPacificaSecret.Password;
        if (!readOnly && secret.Length == 0)
        {
            throw new InvalidOperationException("Pacifica 交易需要配置 API 代理钱包密钥。");
        }
        return new PacificaTradingVenue(
            txtPairPacificaAccount.Password.Trim(), secret)
        { AccountClearOnly = accountClearOnly };
    }

    private DydxTradingVenue ReadDydxTradingVenue(
        bool readOnly = false, bool accountClearOnly = false)
    {
        // The wallet key is trimmed before the check, so whitespace-only input counts as missing
        // when trading.
        var secret = readOnly ? "" : txtPairDydxSecret.Password.Trim();
        if (!readOnly && secret.Length == 0)
        {
            throw new InvalidOperationException("dYdX 交易需要配置对应的钱包私钥。");
        }
        // The subaccount text is trimmed and passed on without parsing here.
        return new DydxTradingVenue(
            txtPairDydxAddress.Password.Trim(),
            secret,
            txtPairDydxSubaccount.Text.Trim()) { AccountClearOnly = accountClearOnly };
    }

    private OrderlyTradingVenue ReadOrderlyTradingVenue(bool accountClearOnly = false)
    {
        // Has no read-only mode. Both fields are trimmed first, so whitespace-only values fail the
        // check.
        var account = txtPairOrderlyAccount.Password.Trim();
        var secret = txtPairOrderlySecret.Password.Trim();
        if (account.Length == 0 || secret.Length == 0)
        {
            throw new InvalidOperationException("请填写 Orderly 账户 ID 和 API 签名私钥。");
        }
        return new OrderlyTradingVenue(account, secret)
        { AccountClearOnly = accountClearOnly };
    }

    private BackpackTradingVenue ReadBackpackTradingVenue(bool accountClearOnly = false)
    {
        // Checks only for empty strings and passes both keys untrimmed.
        var key = txtPairBackpackKey.Password;
        var secret = txtPairBackpackSecret.Password;
        if (key.Length == 0 || secret.Length == 0)
        {
            throw new InvalidOperationException("请填写 Backpack API 公钥和签名私钥。");
        }
        return new BackpackTradingVenue(key, secret)
        { AccountClearOnly = accountClearOnly };
    }

    private KrakenTradingVenue ReadKrakenTradingVenue(bool accountClearOnly = false)
    {
        // Both the key and the secret must contain non-whitespace text. Both are passed trimmed.
        var key = txtPairKrakenKey.Password;
        var secret = txtPairKrakenSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Kraken Futures API Key 和 Secret。");
        }
        return new KrakenTradingVenue(key.Trim(), secret.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private CryptoComTradingVenue ReadCryptoComTradingVenue(
        bool accountClearOnly = false,
        long? closePositionId = null)
    {
        // closePositionId defaults to null and is copied onto the venue together with the
        // clear-only flag.
        var key = txtPairCryptoComKey.Password;
        var secret = txtPairCryptoComSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Crypto.com Exchange API Key 和 Secret。");
        }
        return new CryptoComTradingVenue(key.Trim(), secret.Trim())
        {
            AccountClearOnly = accountClearOnly,
            ClosePositionId = closePositionId
        };
    }

    private BitrueTradingVenue ReadBitrueTradingVenue(
        bool accountClearOnly = false, long? closePositionId = null)
    {
        // Uses the same credential rule as Crypto.com and carries the optional close position id
        // through.
        var key = txtPairBitrueKey.Password;
        var secret = txtPairBitrueSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Bitrue API Key 和 Secret。");
        }
        return new BitrueTradingVenue(key.Trim(), secret.Trim())
        {
            AccountClearOnly = accountClearOnly,
            ClosePositionId = closePositionId
        };
    }

    private DeepcoinTradingVenue ReadDeepcoinTradingVenue(
        bool accountClearOnly = false, long? closePositionId = null)
    {
        // All three fields must contain non-whitespace text. The passphrase is passed untrimmed,
        // unlike the key and secret.
        var key = txtPairDeepcoinKey.Password;
        var secret = txtPairDeepcoinSecret.Password;
        var passphrase = txtPairDeepcoinPassphrase.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)
            || string.IsNullOrWhiteSpace(passphrase))
        {
            throw new InvalidOperationException("请填写 Deepcoin API Key、Secret 和 API 口令。");
        }
        return new DeepcoinTradingVenue(key.Trim(), secret.Trim(), passphrase)
        {
            AccountClearOnly = accountClearOnly,
            ClosePositionId = closePositionId
        };
    }

    private LBankTradingVenue ReadLBankTradingVenue(bool accountClearOnly = false)
    {
        // The key, secret and salt are all required, and all are trimmed before use.
        var key = txtPairLBankKey.Password;
        var secret = txtPairLBankSecret.Password;
        var salt = txtPairLBankSalt.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)
            || string.IsNullOrWhiteSpace(salt))
        {
            throw new InvalidOperationException("请填写 LBank V3 API Key、Secret 和 Secret Salt。下单需要账户的 V3 Beta 权限。");
        }
        return new LBankTradingVenue(key.Trim(), secret.Trim(), salt.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private XtTradingVenue ReadXtTradingVenue(bool accountClearOnly = false)
    {
        // Both fields must contain non-whitespace text and are passed trimmed.
        var key = txtPairXtKey.Password;
        var secret = txtPairXtSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 XT API Key 和 Secret。");
        }
        return new XtTradingVenue(key.Trim(), secret.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private ToobitTradingVenue ReadToobitTradingVenue(bool accountClearOnly = false)
    {
        // Both fields must contain non-whitespace text and are passed trimmed.
        var key = txtPairToobitKey.Password;
        var secret = txtPairToobitSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Toobit API Key 和 Secret。");
        }
        return new ToobitTradingVenue(key.Trim(), secret.Trim())
        { AccountClearOnly = accountClearOnly };
    }

    private WeexTradingVenue ReadWeexTradingVenue(bool accountClearOnly = false)
    {
        // Shares PairVenueHttp with the other REST venues. The three values are passed untrimmed
        // after the whitespace check.
        var key = txtPairWeexKey.Password;
        var secret = txtPairWeexSecret.Password;
        var passphrase = txtPairWeexPassphrase.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)
            || string.IsNullOrWhiteSpace(passphrase))
        {
            throw new InvalidOperationException("请填写 WEEX API Key、Secret 和口令。");
        }
        return new WeexTradingVenue(PairVenueHttp, key, secret, passphrase)
        { AccountClearOnly = accountClearOnly };
    }

    private AsterTradingVenue ReadAsterTradingVenue(bool accountClearOnly = false)
    {
        // Performs no checks here. The raw address and agent key go straight to the venue.
        return new AsterTradingVenue(
            txtPairAsterAddress.Password,
            txtPairAsterAgentKey.Password)
        { AccountClearOnly = accountClearOnly };
    }

    private BitunixTradingVenue ReadBitunixTradingVenue(bool accountClearOnly = false)
    {
        // Both fields are required. Both are passed untrimmed with the shared PairVenueHttp.
        var key = txtPairBitunixKey.Password;
        var secret = txtPairBitunixSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Bitunix API Key 和 Secret。");
        }
        return new BitunixTradingVenue(PairVenueHttp, key, secret)
        { AccountClearOnly = accountClearOnly };
    }

    private WhitebitTradingVenue ReadWhitebitTradingVenue(bool accountClearOnly = false)
    {
        // Both fields are required. Both are passed untrimmed with the shared PairVenueHttp.
        var key = txtPairWhitebitKey.Password;
        var secret = txtPairWhitebitSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 WhiteBIT API Key 和 Secret。");
        }
        return new WhitebitTradingVenue(PairVenueHttp, key, secret)
        { AccountClearOnly = accountClearOnly };
    }

    /// <summary>
    /// Always throws, so selecting CoinEx can never produce a trading venue.
    /// </summary>
    private static CoinexTradingVenue ReadCoinexTradingVenue()
        => throw new InvalidOperationException("CoinEx 已于 2026 年 9 月 22 日停止合约服务。");


    private PhemexTradingVenue ReadPhemexTradingVenue(bool accountClearOnly = false)
    {
        // Both fields are required. Both are passed untrimmed with the shared PairVenueHttp.
        var key = txtPairPhemexKey.Password;
        var secret = txtPairPhemexSecret.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException("请填写 Phemex API Key 和 Secret。");
        }
        return new PhemexTradingVenue(PairVenueHttp, key, secret)
        { AccountClearOnly = accountClearOnly };
    }

    private BitmartTradingVenue ReadBitmartTradingVenue(bool accountClearOnly = false)
    {
        // The memo is required alongside the key and secret. All three are passed untrimmed.
        var key = txtPairBitmartKey.Password;
        var secret = txtPairBitmartSecret.Password;
        var memo = txtPairBitmartMemo.Password;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret)
            || string.IsNullOrWhiteSpace(memo))
        {
            throw new InvalidOperationException("请填写 BitMart API Key、Secret 和 API 备注（Memo）。");
        }
        return new BitmartTradingVenue(PairVenueHttp, key, secret, memo)
        { AccountClearOnly = accountClearOnly };
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected item's content is not a string.
    /// </summary>
    private static string? SelectedPerpetualVenue(ComboBox input)
        => (input.SelectedItem as ComboBoxItem)?.Content as string;

    private static PerpetualInstrument ReadPairInstrument(ComboBox input, string contract)
    {
        // With no venue selected, the exchange is an empty string, which Supports is then asked
        // about.
        var exchange = SelectedPerpetualVenue(input) ?? "";
        // The typed contract is normalized per venue before the support check, so the instrument
        // holds the venue's form of the symbol.
        var symbol = NormalizeVenueContract(exchange, contract);
        var instrument = new PerpetualInstrument(exchange, symbol);
        if (PerpetualPairConfiguration.Supports(instrument))
        {
            return instrument;
        }
        // The error text depends on the venue. MetaTrader venues point to the broker symbol
        // mapping, and Hyperliquid asks for its plain coin code.
        if (MetaTraderAccounts.IsMetaTrader(exchange))
        {
            throw new ArgumentException(
                $"请在设置中配置 {exchange} 券商品种映射，并输入券商合约代码。");
        }
        if (exchange == "Hyperliquid")
        {
            throw new ArgumentException("请输入 Hyperliquid 标准永续代码，例如 BTC 或 ETH。");
        }
        // Chooses the quote currency shown in the error. For example, Kraken with an unsupported
        // contract asks for a valid Kraken USD perpetual code, and Bybit falls to USDT.
        var quote = exchange switch
        {
            "Deribit" => "USDC",
            "Kraken" or "Crypto.com" => "USD",
            _ => "USDT"
        };
        throw new ArgumentException($"请输入有效的 {exchange} {quote} 永续合约代码。");
    }

    private BinanceTradingVenue ReadBinanceTradingVenue(bool accountClearOnly = false)
    {
        // Credentials come from the global settings, not the pair panel. Both the key and the
        // secret must contain non-whitespace text.
        if (!string.IsNullOrWhiteSpace(gvar.binance_APIkey)
            && !string.IsNullOrWhiteSpace(gvar.binance_APIsecret))
        {
            // 清理恢复需要独立构建币安客户端。
            return accountClearOnly
                ? new BinanceTradingVenue { AccountClearOnly = true }
                : _binanceTradingVenue;
        }
        throw new InvalidOperationException("请先在设置中配置币安 API Key 和 Secret。");
    }

    private OkxTradingVenue ReadOkxTradingVenue()
    {
        // Needs the key, secret and passphrase from the global settings. It always returns the
        // shared instance and has no clear-only variant.
        if (!string.IsNullOrWhiteSpace(gvar.okx_APIkey)
            && !string.IsNullOrWhiteSpace(gvar.okx_APIsecret)
            && !string.IsNullOrWhiteSpace(gvar.okx_passphrase))
        {
            return _okxTradingVenue;
        }
        throw new InvalidOperationException("请先在设置中配置 OKX API Key、Secret 和口令。");
    }

    private BybitTradingVenue ReadZoomexTradingVenue(bool accountClearOnly = false)
    {
        // Both values are trimmed first, so whitespace-only input is rejected.
        var key = txtPairZoomexKey.Password.Trim();
        var secret = txtPairZoomexSecret.Password.Trim();
        if (key.Length == 0 || secret.Length == 0)
        {
            throw new InvalidOperationException("请填写 Zoomex API Key 和 Secret。");
        }
        // Zoomex reuses the Bybit venue class with its own HTTP client and fixed constructor
        // arguments.
        return new BybitTradingVenue(
            ZoomexPairHttp, key, secret, false,
            0.5m, true)
        { AccountClearOnly = accountClearOnly };
    }


}

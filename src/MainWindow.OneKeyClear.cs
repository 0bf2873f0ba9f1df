/*
 * Closes every open perpetual position on one exchange and then re-reads the account to confirm
 * the result. ClearExchangePositionsAsync picks a path by exchange name. CoinW, OrangeX, CoinUp.io
 * and BingX go to ClearByPositionIdAsync. OKX uses its native account clear. Every other exchange
 * has its positions read, pending closes settled, and each row closed through
 * CloseCurrentPositionAsync or a WEEX-specific path. Small scope classes carry the exchange, venue
 * and a shared issues list into the callbacks, so each failed close becomes an AccountClearIssue
 * for VerifyAccountClearAsync. The exception filters skip the clearToken cancellation, so it
 * propagates instead of being logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew;

public partial class MainWindow
{
    private sealed partial class ExchangePositionClear
    {
        /// <summary>
        /// Reads close targets through the account returned by readAccount, settles earlier
        /// position-id closes, closes each target under its own time budget, then re-verifies
        /// through a fresh read of the same account.
        /// </summary>
        internal async Task<string> ClearByPositionIdAsync(
                        string exchange,
                        Func<IPositionIdCloseVenue> readAccount,
                        PerpetualOrderRecovery recovery)
        {
            // The scope object outlives this method's locals: RereadPositionsAsync and each
            // target's RecordIssue callback reach the account, exchange and issues through it.
            PositionIdClearScope a = new(); a.clear = this;
            a.exchange = exchange;
            PositionCloseTarget[] positions;
            try
            {
                // The linked source cancels on either the whole clear being cancelled or 25
                // seconds passing.
                using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(clearToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                a.account = readAccount();
                positions = await a.account.ReadCloseTargetsAsync(timeout.Token);
            }
            catch (Exception ex) when (!clearToken.IsCancellationRequested)
            {
                // A failed first read ends the clear for this exchange before any order is sent;
                // if clearToken was cancelled, the exception escapes instead.
                Logger.Log("【一键清仓】" + a.exchange + " 持仓读取未完成 · " + ex.Message);
                return a.exchange + " · 未能确认当前持仓，本次未发单。";
            }
            // Runs before any new close so that closes left unconfirmed by an earlier clear are
            // checked first; the count it returns only changes the final message.
            int confirmed = await PositionIdClose.VerifyMissingClosesAsync(
                a.exchange, a.account, positions, recovery, clearToken);
            a.issues = new();
            foreach (var position in positions)
            {
                TargetCloseScope b = new(); b.scope = a;
                clearToken.ThrowIfCancellationRequested();
                // The copy carries the target's id as ExchangePositionId, so any issue recorded
                // for this target names the exchange's position.
                b.holding = position.Holding with { ExchangePositionId = position.Id };
                string result;
                try
                {
                    using var timeout = System.Threading.CancellationTokenSource
                        .CreateLinkedTokenSource(clearToken);
                    // Each target gets 12 seconds; a slow exchange costs only that target, and the
                    // other targets are still attempted.
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    result = await b.scope.account.ClosePositionAsync(
                        position, recovery, run.window.EnsureAuthorized,
                        timeout.Token, b.RecordIssue);
                }
                catch (Exception ex) when (!clearToken.IsCancellationRequested)
                {
                    // An OperationCanceledException that reaches this filter came from the
                    // 12-second timeout, because the clearToken case is filtered out, so it is
                    // reported as a timeout.
                    result = ex is OperationCanceledException
                        ? "请求超时，请核对当前持仓与委托。"
                        : ex.Message;
                    // ClosePositionAsync can also record issues itself through b.RecordIssue; this
                    // adds one for a close that threw.
                    b.scope.issues.Add(new AccountClearIssue(
                        b.holding, DescribeAccountClearError(ex)));
                }
                Logger.Log($"【一键清仓】{b.scope.exchange} {position.Holding.Symbol} · {position.Holding.Position.Describe()} · {result}");
            }
            // The verification re-reads through the same account, so it sees the position list the
            // closes acted on.
            string message = await VerifyAccountClearAsync(a.exchange, a.RereadPositionsAsync, clearToken, a.issues);
            // For example, confirmed = 2 appends a note that two position-id closes were
            // rechecked; 0 leaves the message unchanged.
            return confirmed > 0
                ? message + $" 已复查 {confirmed} 笔按编号清仓的持仓。"
                : message;
        }

        /// <summary>
        /// Wraps the symbol list in a scope so VerifyAccountClearAsync can re-read positions with
        /// no arguments.
        /// </summary>
        internal async Task<string> VerifyClearedAsync(
                        string exchange,
                        string[] symbols,
                        IReadOnlyList<AccountClearIssue> issues)
        {
            SymbolsRereadScope b = new(); b.clear = this;
            b.exchange = exchange; b.symbols = symbols;
            return await VerifyAccountClearAsync(
                b.exchange, b.RereadPositionsAsync, clearToken, issues);
        }

        /// <summary>
        /// Returns the positions found and how many reads failed. A bulk failure counts as 1, and
        /// each failed symbol counts as 1.
        /// </summary>
        internal async Task<(VenueContractPosition[], int)> ReadExchangePositionsAsync(string exchange, string[] symbols)
        {
            clearToken.ThrowIfCancellationRequested();
            using var timeout = System.Threading.CancellationTokenSource
                .CreateLinkedTokenSource(clearToken);
            // One 25-second budget covers all the symbol reads together, not each symbol.
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            var rows = new List<VenueContractPosition>();
            int unreadable = 0;
            // Exchanges that report the whole account at once ignore the symbol list.
            if (HasBulkPositions(exchange))
            {
                try
                {
                    return (await run.window.ReadAccountPositionsAsync(exchange, timeout.Token), 0);
                }
                catch (Exception ex) when (!clearToken.IsCancellationRequested)
                {
                    Logger.Log("【一键清仓】" + exchange + " 持仓读取未完成 · " + ex.Message);
                    return (Array.Empty<VenueContractPosition>(), 1);
                }
            }
            // Each symbol is read separately; with three symbols and one failing read, the rows
            // come from two symbols and unreadable is 1.
            foreach (string symbol in symbols)
            {
                // Holds the symbol so the Select projection can attach it to each display row.
                SymbolPositionScope c = new(); c.symbol = symbol;
                try
                {
                    VenuePositionDisplay[] displays = await run.window.ReadInstrumentPositionsAsync(
                        new PerpetualInstrument(exchange, c.symbol), timeout.Token);
                    rows.AddRange(displays.Select(c.ToContractPosition));
                }
                catch (Exception ex) when (!clearToken.IsCancellationRequested)
                {
                    unreadable++;
                    Logger.Log($"【一键清仓】{exchange} {c.symbol} 持仓读取未完成 · {ex.Message}");
                }
            }
            return (rows.ToArray(), unreadable);
        }

        /// <summary>
        /// Entry point per exchange. Everything after the OKX branch depends on how complete the
        /// position read was: pending-close checks and WEEX's native path run only when unreadable
        /// is 0, while closes still run on partial rows.
        /// </summary>
        internal async Task<string> ClearExchangePositionsAsync(
                        string exchange,
                        string[] symbols,
                        PerpetualOrderRecovery recovery)
        {
            ExchangeClearScope a = new(); a.clear = this;
            a.exchange = exchange;
            clearToken.ThrowIfCancellationRequested();
            // These exchanges close by position id through ClearByPositionIdAsync and never use the
            // symbol list.
            if (a.exchange == "CoinW")
                return await ClearByPositionIdAsync(a.exchange,
                    run.window.ReadCoinwAccount,
                    recovery);
            if (a.exchange == "OrangeX")
                return await ClearByPositionIdAsync(a.exchange,
                    run.window.ReadOrangexAccount,
                    recovery);
            if (a.exchange == "CoinUp.io")
                return await ClearByPositionIdAsync(a.exchange,
                    run.window.ReadCoinupAccount,
                    recovery);
            if (a.exchange == "BingX")
                return await ClearByPositionIdAsync(a.exchange,
                    run.window.ReadBingxTradingVenue,
                    recovery);
            if (a.exchange == "OKX")
            {
                run.window.ReadOkxTradingVenue();
                List<AccountClearIssue> nativeIssues = [];
                // The native clear records its problems straight into nativeIssues, and those are
                // then handed to the symbol-based verification.
                var (nativeCount, _) = await iokxorder
                    .ClearNativeAccountPositionsAsync(
                        recovery,
                        run.window.EnsureAuthorized, clearToken,
                        null, nativeIssues.Add);
                string message = await VerifyClearedAsync(a.exchange, symbols, nativeIssues);
                return nativeCount > 0
                    ? message + $" 已核对 {nativeCount} 笔清仓委托。"
                    : message;
            }
            // Without a bulk read and without symbols there is nothing to read, so no order is
            // sent.
            if (!HasBulkPositions(a.exchange) && symbols.Length == 0)
                return a.exchange + " · 行情监控中没有可核对的合约。";
            var (rows, unreadable) = await ReadExchangePositionsAsync(a.exchange, symbols);

            if (unreadable > 0)
                Logger.Log($"【一键清仓】{a.exchange} 有 {unreadable} 项持仓暂未查到。");
            clearToken.ThrowIfCancellationRequested();
            // Forces ReadClearVenue to build the venue on first use in this clear.
            a.clearVenue = null;
            // The WEEX native path is used only when every read succeeded, so its target list is
            // built from a complete position set.
            WeexTradingVenue? weex = a.exchange == "WEEX" && unreadable == 0
                ? (WeexTradingVenue)a.ReadClearVenue(null)
                : null;
            var targetedSymbols = new HashSet<string>(StringComparer.Ordinal);
            if (weex is not null)
            {
                // Targets are symbols with separated rows plus symbols that the recovery journal
                // still lists as unconfirmed closes for this exchange.
                targetedSymbols.UnionWith(rows.Where(row => row.IsSeparated).Select(row => row.Symbol));
                targetedSymbols.UnionWith(recovery.ReadUnconfirmedCloses(a.exchange, true)
                    .Select(record => record.Operation.First.Symbol));
            }
            string verifiedNativeMessage = "";
            // Pending closes are checked against the rows only when the rows are complete; a
            // partial read could make an open position look flat.
            if (unreadable == 0)
            {
                // The position-scoped venue factory is passed only for exchanges where
                // UsesPositionIdScope holds; only the first tuple item is used.
                int verifiedNative = (await VerifyFlatPendingClosesAsync(
                    a.exchange, rows, a.ReadClearVenue,
                    recovery, clearToken,
                    UsesPositionIdScope(a.exchange)
                        ? new Func<long, IPositionScopedAccountCloseVenue>(a.ReadPositionScopedVenue)
                        : null)).Item1;
                if (verifiedNative > 0)
                    verifiedNativeMessage += $" 已核对 {verifiedNative} 笔原清仓委托。";
            }
            if (weex is not null)
            {
                int verifiedMissing = (await weex.VerifyMissingNativeClosesAsync(
                    rows, recovery, clearToken)).Item1;
                if (verifiedMissing > 0)
                    verifiedNativeMessage += $" 已复查 {verifiedMissing} 笔按编号清仓的持仓。";
            }
            // When nothing was read and some reads failed, no order goes out. When some rows were
            // read, those rows are still closed despite the failures.
            if (rows.Length == 0 && unreadable > 0)
                return a.exchange + " · 未能确认当前持仓，本次未发单。";
            a.issues = new List<AccountClearIssue>();
            foreach (var row in rows)
            {
                RowCloseScope c = new(); c.scope = a; c.row = row;
                var instrument = new PerpetualInstrument(c.scope.exchange, c.row.Symbol);
                try
                {
                    clearToken.ThrowIfCancellationRequested();
                    using var timeout = System.Threading.CancellationTokenSource
                        .CreateLinkedTokenSource(clearToken);
                    // Targeted WEEX symbols are closed by WEEX's own native method with an
                    // 18-second budget; continue skips the generic close below.
                    if (weex is not null && targetedSymbols.Contains(c.row.Symbol))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(18));
                        string nativeResult = await weex.CloseNativePositionAsync(
                            c.row, recovery, run.window.EnsureAuthorized,
                            timeout.Token, c.RecordIssue);
                        Logger.Log($"【一键清仓】{instrument} · {c.row.Position.Describe()} · {nativeResult}");
                        continue;
                    }
                    PerpetualTradeLeg leg;
                    // On Crypto.com only separated rows go through a position-scoped venue; other
                    // exchanges under UsesPositionIdScope always do.
                    if (UsesPositionIdScope(c.scope.exchange)
                        && (c.scope.exchange != "Crypto.com" || c.row.IsSeparated))
                    {
                        // A missing or unparsable id throws before any order; the catch below
                        // records it as an issue for this row.
                        long? parsed = PositionIdClose.ParseId(c.row.ExchangePositionId);
                        if (parsed is not { } positionId)
                            throw new ClearOrderNotSubmittedException("缺少持仓编号，本笔未发单。");
                        var positionVenue = (IPerpetualTradingVenue)c.scope.ReadPositionScopedVenue(positionId);
                        leg = new PerpetualTradeLeg(positionVenue, c.row.Symbol);
                    }
                    else
                    {
                        // HTX venues are built per margin mode, so the row's margin decides which
                        // venue closes it.
                        var margin = HtxMargin(c.row.Position.Margin);
                        var venue = (IPerpetualTradingVenue)c.scope.ReadClearVenue(margin);
                        leg = new PerpetualTradeLeg(venue, c.row.Symbol);
                    }
                    // Only HTX gets a timeout on this path (30 seconds); other exchanges here run
                    // until clearToken is cancelled.
                    if (c.scope.exchange == "HTX")
                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    string result = await CloseCurrentPositionAsync(
                        leg, c.row.Position.IsLong,
                        recovery, run.window.EnsureAuthorized, timeout.Token, c.ReportIssue);
                    Logger.Log($"【一键清仓】{instrument} · {c.row.Position.Describe()} · {result}");
                }
                catch (Exception ex) when (!clearToken.IsCancellationRequested)
                {
                    // Every row failure except a clearToken cancellation becomes an issue, and the
                    // loop moves on to the next row.
                    c.scope.issues.Add(new AccountClearIssue(c.row, DescribeAccountClearError(ex)));
                    Logger.Log($"【一键清仓】{instrument} · {c.row.Position.Describe()} · {ex.Message}");
                }
            }
            // The notes about settled pending closes are appended after the verification message.
            return await VerifyClearedAsync(a.exchange, symbols, a.issues) + verifiedNativeMessage;
        }
    }

    private sealed partial class ExchangePositionClear
    {
        /// <summary>
        /// The run's main window supplies every venue reader and the authorization check.
        /// </summary>
        public PositionClearRun run;
        /// <summary>
        /// Cancelling this token ends the whole clear; every per-step timeout is linked to it.
        /// </summary>
        public System.Threading.CancellationToken clearToken;
    }

    private sealed partial class PositionClearRun
    {
        public MainWindow window;
    }

    /// <summary>
    /// Per-call state for ClearByPositionIdAsync, shared with its reread and issue callbacks.
    /// </summary>
    private sealed class PositionIdClearScope
    {
        public ExchangePositionClear clear;
        public string exchange;
        public IPositionIdCloseVenue account;
        /// <summary>
        /// Collects issues from all targets of one clear; it is assigned before the close loop
        /// starts.
        /// </summary>
        public List<AccountClearIssue> issues;

        /// <summary>
        /// Re-reads the positions left after the closes under the same 25-second budget as the
        /// first read; a failed read counts as one problem.
        /// </summary>
        internal async Task<(VenueContractPosition[], int)> RereadPositionsAsync()
        {
            try
            {
                using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(clear.clearToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                // Only each target's Holding is passed on to the verification.
                return ((await account.ReadCloseTargetsAsync(timeout.Token)).Select(target => target.Holding).ToArray(), 0);
            }
            catch (Exception ex) when (!clear.clearToken.IsCancellationRequested)
            {
                Logger.Log("【一键清仓】" + exchange + " 持仓复查未完成 · " + ex.Message);
                return (Array.Empty<VenueContractPosition>(), 1);
            }
        }
    }

    /// <summary>
    /// Binds one target's holding to the shared issue list, so the venue can report a reason
    /// without knowing the position.
    /// </summary>
    private sealed class TargetCloseScope
    {
        public PositionIdClearScope scope;
        public VenueContractPosition holding;

        internal void RecordIssue(string reason) => scope.issues.Add(new AccountClearIssue(holding, reason));
    }

    /// <summary>
    /// Lets the verification re-read by symbol with a parameterless delegate.
    /// </summary>
    private sealed class SymbolsRereadScope
    {
        public ExchangePositionClear clear;
        public string exchange;
        public string[] symbols;

        internal Task<(VenueContractPosition[], int)> RereadPositionsAsync() => clear.ReadExchangePositionsAsync(exchange, symbols);
    }

    /// <summary>
    /// Attaches the symbol that a per-instrument read returned rows for.
    /// </summary>
    private sealed class SymbolPositionScope
    {
        public string symbol;

        internal VenueContractPosition ToContractPosition(VenuePositionDisplay position) => new(symbol, position);
    }

    /// <summary>
    /// Per-call state for ClearExchangePositionsAsync: the exchange, a cached clear venue and the
    /// issue list shared by all rows.
    /// </summary>
    private sealed class ExchangeClearScope
    {
        public ExchangePositionClear clear;
        public string exchange;
        public IRecoverableAccountCloseVenue? clearVenue;
        public List<AccountClearIssue> issues;

        /// <summary>
        /// The exchange's venue in account-clear mode, built once per clear so that the closes and
        /// the checks share what it has read; HTX gets one per margin mode.
        /// </summary>
        internal IRecoverableAccountCloseVenue ReadClearVenue(string? margin)
        {
            MainWindow window = clear.run.window;
            // HTX is never cached: a null margin passes null, "cross" passes true, and any other
            // value passes false.
            if (exchange == "HTX")
                return window.ReadHtxTradingVenue(margin is null ? null : margin == "cross", true);
            // ??= builds the venue on the first call and returns the same one afterwards. An
            // exchange not listed throws ClearOrderNotSubmittedException, so that row becomes an
            // issue with no order sent.
            return clearVenue ??= exchange switch
            {
                "币安" => window.ReadBinanceTradingVenue(true),
                "Bybit" => window.ReadBybitTradingVenue(true),
                "Zoomex" => window.ReadZoomexTradingVenue(true),
                "Bitget" => window.ReadBitgetTradingVenue(true),
                "Gate" => window.ReadGateTradingVenue(true),
                "MEXC" => window.ReadMexcTradingVenue(false, true),
                "BYDFi" => window.ReadMexcTradingVenue(true, true),
                "KuCoin" => window.ReadKucoinTradingVenue(false, true),
                "Hyperliquid" => window.ReadHyperliquidTradingVenue(true),
                "Lighter" => window.ReadLighterTradingVenue(false, true),
                "edgeX" => window.ReadEdgeXTradingVenue(false, true),
                "Paradex" => window.ReadParadexTradingVenue(false, true),
                "Extended" => window.ReadExtendedTradingVenue(false, true),
                "Pacifica" => window.ReadPacificaTradingVenue(false, true),
                "dYdX" => window.ReadDydxTradingVenue(false, true),
                "GRVT" => window.ReadGrvtAccount(accountClearOnly: true),
                "Bitfinex" => window.ReadBitfinexTradingVenue(true),
                "Deribit" => window.ReadDeribitTradingVenue(true),
                "Orderly" => window.ReadOrderlyTradingVenue(true),
                "Backpack" => window.ReadBackpackTradingVenue(true),
                "Kraken" => window.ReadKrakenTradingVenue(true),
                "Crypto.com" => window.ReadCryptoComTradingVenue(true),
                "Bitrue" => window.ReadBitrueTradingVenue(true),
                "Deepcoin" => window.ReadDeepcoinTradingVenue(true),
                "LBank" => window.ReadLBankTradingVenue(true),
                "XT" => window.ReadXtTradingVenue(true),
                "Toobit" => window.ReadToobitTradingVenue(true),
                "WEEX" => window.ReadWeexTradingVenue(true),
                "Aster" => window.ReadAsterTradingVenue(true),
                "Bitunix" => window.ReadBitunixTradingVenue(true),
                "WhiteBIT" => window.ReadWhitebitTradingVenue(true),
                "Phemex" => window.ReadPhemexTradingVenue(true),
                "BitMart" => window.ReadBitmartTradingVenue(true),
                _ => throw new ClearOrderNotSubmittedException(exchange + " 暂不支持一键清仓，本笔未发单。")
            };
        }

        /// <summary>
        /// Builds a venue bound to one position id; Bitrue and Deepcoin have their own readers, and
        /// every other exchange falls to the Crypto.com reader.
        /// </summary>
        internal IPositionScopedAccountCloseVenue ReadPositionScopedVenue(long positionId) => exchange switch
        {
            "Bitrue" => clear.run.window.ReadBitrueTradingVenue(true, positionId),
            "Deepcoin" => clear.run.window.ReadDeepcoinTradingVenue(true, positionId),
            _ => clear.run.window.ReadCryptoComTradingVenue(true, positionId)
        };
    }

    /// <summary>
    /// Binds one row to the shared issue list for the close callbacks.
    /// </summary>
    private sealed class RowCloseScope
    {
        public ExchangeClearScope scope;
        public VenueContractPosition row;

        internal void RecordIssue(string reason) => scope.issues.Add(new AccountClearIssue(row, reason));

        /// <summary>
        /// Same effect as RecordIssue, under the name passed to CloseCurrentPositionAsync.
        /// </summary>
        internal void ReportIssue(string reason) => RecordIssue(reason);
    }

    /// <summary>
    /// Closes one direction of a contract with reduce-only market orders, in batches where the
    /// venue caps a market order and only while the position stays the one read first. Each order
    /// is journalled before it is sent; one whose effect the re-read does not show stays
    /// journalled for the next clear to settle through RecoverClearAsync.
    /// </summary>
    private static async Task<string> CloseCurrentPositionAsync(PerpetualTradeLeg leg, bool isLong,
        PerpetualOrderRecovery recovery, Func<bool> authorized, System.Threading.CancellationToken token,
        Action<string> reportIssue)
    {
        // Records the reason as an issue and also returns it as the result text, so logging and
        // verification see the same words.
        string Report(string reason)
        {
            reportIssue(reason);
            return reason;
        }

        var instrument = leg.Instrument;
        // The lease blocks a second operation on the same instrument and is released when the
        // method exits.
        using var lease = recovery.TryAcquirePair(instrument, instrument)
            ?? throw new ClearOrderNotSubmittedException("该合约有另一笔订单正在处理，本笔未发单。");
        // A pair order still awaiting confirmation could change this position, so nothing is sent
        // until it is settled.
        if (recovery.FindUnconfirmedPairLeg(instrument) is { } pairPending)
            return Report($"该合约的配对委托仍待核对，本笔未发单。{pairPending.DescribeIdentifiers()}。");
        // An earlier close in the same direction is still journalled; sending another could close
        // more than is held.
        if (recovery.FindUnconfirmedClose(instrument, isLong) is not null)
            return Report("该合约同方向的上笔清仓待核对。");
        var venue = (IRecoverableAccountCloseVenue)leg.Venue;
        var snapshot = await venue.ReadTradingSnapshotAsync(leg.Symbol, token);
        // Returns without an issue, because a position that is already flat is the goal.
        if (snapshot.Position(isLong) <= 0) return "复查确认该持仓已不存在。";
        // The identity of the first position read is kept so that later batches can check the
        // position has not been replaced.
        var first = venue.DescribeClosePosition(leg.Symbol, isLong);
        string orderId = "";
        // Loops until the position is flat. Units keeps the size seen before each batch so the
        // re-read can be checked.
        while (snapshot.Position(isLong) is var units and > 0)
        {
            if (!snapshot.ClosingAllowed) return Report("交易所当前禁止 API 平仓，本笔未发单。");
            // With batching allowed and a market cap of 4, 10 units close as 4, then 4, then 2;
            // otherwise the whole amount goes in one order.
            var size = snapshot.AllowsCloseInBatches && snapshot.MarketOpenMaximum is { } cap ? Math.Min(units, cap) : units;
            token.ThrowIfCancellationRequested();
            // Authorization is checked before every batch, not only the first.
            if (!authorized()) throw new ClearOrderNotSubmittedException("授权状态已变化，未提交清仓委托。");
            var operationId = Guid.NewGuid();
            var attempt = new PerpetualOrderAttempt(instrument.Exchange, leg.Symbol, venue.NewClientOrderId(), size)
            {
                PositionBeforeClose = venue.DescribeClosePosition(leg.Symbol, isLong),
                SubmittedAtMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // The order is saved to the journal before it is sent, so a crash after submission
            // still leaves a record for recovery.
            var record = new PerpetualPendingOperation(DateTimeOffset.UtcNow, instrument, instrument, isLong, true,
                [attempt]);
            recovery.Save(operationId, record);
            OrderReceipt receipt;
            try
            {
                // The side is the opposite of the position. A long is priced against the bid and a
                // short against the ask.
                receipt = await venue.SubmitMarketAsync(leg.Symbol, attempt.ClientOrderId, !isLong, true, size,
                    isLong ? snapshot.Book.Bid : snapshot.Book.Ask, token);
            }
            catch (Exception ex) when (ex is ClearOrderNotSubmittedException or ClearOrderSizeRejectedException)
            {
                // These two exceptions mean nothing reached the exchange, so the journal entry is
                // dropped; a size rejection is reported, and the other is rethrown.
                recovery.Clear(operationId);
                if (ex is ClearOrderSizeRejectedException) return Report("交易所拒绝了本笔清仓数量，本笔未成交。");
                throw;
            }
            orderId = receipt.OrderId;
            // Saves the exchange's receipt into the journal so recovery can match the order.
            recovery.Save(operationId, record with { Attempts = [attempt.WithReceipt(receipt)] });
            // A short pause before re-reading gives the exchange time to reflect the fill.
            await Task.Delay(350, token);
            snapshot = await venue.ReadTradingSnapshotAsync(leg.Symbol, token);
            // The remainder must be exactly units minus size (10 - 4 expects 6). Any other value
            // leaves the journal entry for recovery and stops the loop.
            if (snapshot.Position(isLong) != units - size)
                return Report($"交易所已受理，仍有 {QuantityRule.Format(snapshot.Position(isLong))} 委托单位待核对。交易所单号 {orderId}。");
            // The fill is confirmed, so the journal entry is removed before the next batch.
            recovery.Clear(operationId);
            // If a remainder exists but CanContinueClosing rejects the current position against
            // the first one, closing stops.
            if (snapshot.Position(isLong) > 0
                && !CanContinueClosing(instrument.Exchange, first, venue.DescribeClosePosition(leg.Symbol, isLong)))
                return Report($"复查发现持仓身份已变化，余下部分未继续平仓。交易所单号 {orderId}。");
        }
        // The order id is that of the last batch sent.
        return $"复查确认该持仓已平。交易所单号 {orderId}。";
    }
}

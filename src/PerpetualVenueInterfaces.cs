/*
 * Declares the shared vocabulary for perpetual venues: enums for displayed price source, receipt
 * id kind, pair execution outcome and wait reason, plus optional interfaces for reading equity,
 * preflighting market orders and recovering an account close.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew {
    /// <summary>
    /// As the first member, LastTrade is the default value of an uninitialised field of this type.
    /// </summary>
    internal enum DisplayedPriceSource {
        LastTrade,
        BookMidpoint,
        LiveBookMidpoint
    }

    internal interface IPerpetualEquityVenue {
        /// <summary>
        /// The nullable result lets an implementation report no equity value, which callers must
        /// keep apart from zero.
        /// </summary>
        Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken);
    }

    internal interface IPerpetualOrderPreflight {
        /// <summary>
        /// Returns no value, so any outcome reaches the caller only as completion or a faulted
        /// task.
        /// </summary>
        Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly,
            decimal orderUnits, CancellationToken cancellationToken);
    }

    internal interface IRecoverableAccountCloseVenue : IPerpetualTradingVenue {
        bool AccountClearOnly { get; }
        ClosePositionBefore DescribeClosePosition(string symbol, bool isLong);
        /// <summary>
        /// Null when the original order cannot be settled yet; otherwise its id and the units that
        /// stay open in this direction, so zero means the position is cleared.
        /// </summary>
        Task<(string OrderId, decimal RemainingUnits)?> RecoverClearAsync(
            PerpetualOrderAttempt attempt, bool isLong, CancellationToken token);
    }

    internal interface IPositionScopedAccountCloseVenue : IRecoverableAccountCloseVenue {
        long? ClosePositionId { get; }
    }

    internal enum OrderReceiptIdKind {
        Exchange,
        ClientOrder,
        TransactionHash
    }

    internal enum PairExecutionState {
        Completed,
        Skipped,
        NeedsReview,
        PositionConflict
    }

    internal enum PerpetualWaitReason {
        Other,
        OpeningThreshold,
        ClosingThreshold,
        StaleBook,
        StaleConversion,
        Equity,
        QueryFailure,
        /// <summary>
        /// None comes last, so the default value of this enum is Other, not None.
        /// </summary>
        None
    }
}

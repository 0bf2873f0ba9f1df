using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Binance.Net.Clients;
using Binance.Net.Enums;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects.Sockets;

namespace PerpetualTrading {
    /// <summary>
    /// LastTrade is member 0, so an unset value of this enum reads as LastTrade.
    /// </summary>
    internal enum DisplayedPriceSource {
        LastTrade,
        BookMidpoint,
        LiveBookMidpoint
    }

    internal interface IPerpetualEquityVenue {
        Task<decimal?> ReadUsdtEquityAsync(CancellationToken cancellationToken);
    }

    internal interface IPerpetualOrderPreflight {
        Task PreflightMarketAsync(string symbol, bool isBuy, bool reduceOnly,
            decimal orderUnits, CancellationToken cancellationToken);
    }

    internal interface IRecoverableAccountCloseVenue : IPerpetualTradingVenue {
        bool AccountClearOnly { get; }
        ClosePositionBefore DescribeClosePosition(string symbol, bool isLong);
        Task<(string OrderId, decimal Quantity)?> RecoverClearAsync(
            PerpetualOrderAttempt attempt, bool isLong, CancellationToken token);
    }

    internal interface IPositionScopedAccountCloseVenue : IRecoverableAccountCloseVenue {
        long? ClosePositionId { get; }
    }

    internal enum OrderReceiptIdKind {
        ExchangeOrder,
        ClientOrder,
        TransactionHash
    }

    /// <summary>
    /// Completed is 0, so default(PairExecutionState) reads as Completed; adding a member before it
    /// changes that.
    /// </summary>
    internal enum PairExecutionState {
        Completed,
        Skipped,
        NeedsReview,
        PositionConflict
    }

    /// <summary>
    /// Other is 0 and thus the default; members take implicit numbers, so reordering shifts every
    /// stored or compared value.
    /// </summary>
    internal enum PerpetualWaitReason {
        Other,
        OpeningThreshold,
        ClosingThreshold,
        StaleBook,
        StaleConversion,
        Equity,
        QueryFailure
    }
}

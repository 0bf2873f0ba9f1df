/*
 * Nested record types that MainWindow uses to carry paired targets, equity readings, position rows
 * and leverage operations between its methods, compared by their member values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace bianokxnew
{
    public partial class MainWindow : Window
    {
        private sealed partial record PositionPairTarget(PerpetualInstrument First, PerpetualInstrument Second)
        {
            /// <summary>
            /// One shared instance, built once when the record type is first used, so every use
            /// refers to the same object.
            /// </summary>
            internal static readonly PositionPairTarget Empty = new(new PerpetualInstrument("", ""), new PerpetualInstrument("", ""));
        }

        /// <summary>
        /// The last equity shown on a market-venue card; a failed read keeps Value and ObservedAt
        /// and only replaces Failure.
        /// </summary>
        private record struct MarketEquityDisplay(decimal? Value, DateTimeOffset? ObservedAt, string? Failure)
        {
            /// <summary>
            /// All three members are null, which tells this apart from a failed read (Failure set)
            /// and a successful one (Value set).
            /// </summary>
            internal static MarketEquityDisplay Unsupported() => new(null, null, null);
        }

        /// <summary>
        /// Only Rows is required; Note and Failed default to null and Pending to false.
        /// </summary>
        private sealed record PositionLegResult(
            VenueContractPosition[] Rows,
            string? Note = null,
            HashSet<string>? Failed = null,
            bool Pending = false);

        private sealed record EquitySample(
            DateTimeOffset Started,
            DateTimeOffset Observed,
            decimal Binance,
            decimal Okx)
        {
            /// <summary>
            /// Computed on every access and not stored; for example, Binance 1200.5 plus Okx 800
            /// gives 2000.5.
            /// </summary>
            internal decimal Total => Binance + Okx;
        }

        private sealed record TradeEquity(EquitySample Before, DateTimeOffset? CloseAcceptedAt = null);

        private sealed record PositionSnapshot(
            DateTimeOffset Time,
            List<DerivativesPosition> Binance,
            List<DerivativesPosition> Okx,
            IReadOnlyList<PairedPositionPnl> Pairs);

        /// <summary>
        /// ReadCurrent defaults to null, so callers must check it before invoking, while Available
        /// and Set are always supplied.
        /// </summary>
        private sealed record MarketLeverageAccess(
            string Margin,
            Func<string, Task<int[]>> Available,
            Func<string, int, Task<bool>> Set,
            Func<string, Task<string>>? ReadCurrent = null);
    }
}

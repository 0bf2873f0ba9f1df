/*
 * Records that describe a submitted order and how its closing turned out. OrderReceipt holds the
 * request details and callbacks for reading fills, realized PnL and final close state.
 * ResolveIdentifier relabels a receipt's identifier kind when its id matches a client order id.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Options;
using CryptoExchange.Net.Authentication;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using OKX.Net.Clients;
using OKX.Net.Enums;

namespace bianokxnew;

/// <summary>
/// Outcome of a terminal close order: units filled, whether the unfilled remainder may be
/// resubmitted, and whether the size was rejected, which defaults to false when omitted.
/// </summary>
internal sealed record FinalCloseOrder(
    decimal FilledUnits,
    bool CanRetryRemainder,
    bool SizeRejected = false);

internal sealed record ConfirmedClose(
    FinalCloseOrder Order,
    IReadOnlyList<TradeFill> Fills);

// Venue-authoritative description of a freshly submitted order.
internal sealed record OrderReceipt(
    string Exchange,
    string Symbol,
    bool IsBuy,
    bool IsClosing,
    decimal RequestedQuantity,
    string QuantityUnit,
    string PnlAsset,
    string OrderId,
    decimal? ReferencePrice,
    DateTimeOffset SubmittedAt,
    TimeSpan Acknowledgment,
    Func<CancellationToken, Task<IReadOnlyList<TradeFill>>> ReadFills)
{
    internal PerpetualQuoteConversion QuoteValuation { get; init; }

    internal PerpetualQuoteConversion PnlValuation { get; init; }

    // Venue-native disposition of an order after fills complete.
    internal Func<decimal, CancellationToken, Task<decimal?>>? ReadOrderRealizedPnl { get; init; }

    // Venue-native confirmation that a terminal order reduced the requested
    // exposure, with an explicit remainder that may be retried.
    internal Func<CancellationToken, Task<FinalCloseOrder>>? ReadFinalCloseOrder { get; init; }
    internal bool RequiresFinalCloseProof { get; init; }
    internal OrderReceiptIdKind IdentifierKind { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a receipt built without verified fills reads as having none
    /// rather than null.
    /// </summary>
    internal IReadOnlyList<TradeFill> VerifiedFills { get; init; } = Array.Empty<TradeFill>();

    /// <summary>
    /// Returns this same instance unless the kind is Exchange and OrderId equals clientOrderId
    /// exactly; only then does it return a copy, made with `with`, whose kind is ClientOrder and
    /// whose other values are unchanged.
    /// </summary>
    internal OrderReceipt ResolveIdentifier(string clientOrderId)
    {
        if (IdentifierKind != OrderReceiptIdKind.Exchange || OrderId != clientOrderId)
            return this;

        return this with { IdentifierKind = OrderReceiptIdKind.ClientOrder };
    }
}

namespace bianokxnew;

/// <summary>
/// One contract on one venue; Exchange is the venue label used in messages and fills.
/// </summary>
internal sealed record PerpetualInstrument(string Exchange, string Symbol)
{
    public override string ToString() => $"{Exchange} {Symbol}";
}

/// <summary>
/// The position an order closes, as read before it was sent. OpenType is 1 isolated / 2 cross,
/// Mode 0 or 1 hedge and 3 one-way; record equality tells whether a later read is the same
/// position.
/// </summary>
internal sealed record ClosePositionBefore(
    long Id,
    int OpenType,
    int Mode,
    decimal Units,
    long? OpenedAtMilliseconds = null,
    long? PositionSequence = null,
    long? PositionUpdatedAtMilliseconds = null,
    string? VenuePositionId = null,
    decimal? EntryPrice = null,
    long? ObservedBlockHeight = null);

/// <summary>
/// One order as it is journalled before it is sent, so that an unanswered order can be found
/// again on the venue.
/// </summary>
internal sealed record PerpetualOrderAttempt(
    string Exchange,
    string Symbol,
    string ClientOrderId,
    decimal OrderUnits)
{
    public string? ExchangeOrderId { get; init; }
    public string? TransactionHash { get; init; }
    public string? ExchangePositionId { get; init; }
    public string? CloseMargin { get; init; }
    public ClosePositionBefore? PositionBeforeClose { get; init; }
    public long? SubmittedAtMilliseconds { get; init; }
    public bool FullFillConfirmed { get; init; }

    /// <summary>
    /// The receipt's identifier is kept under the kind the venue reported it as.
    /// </summary>
    internal PerpetualOrderAttempt WithReceipt(OrderReceipt receipt) => receipt.IdentifierKind switch
    {
        OrderReceiptIdKind.Exchange => this with { ExchangeOrderId = receipt.OrderId },
        OrderReceiptIdKind.TransactionHash => this with { TransactionHash = receipt.OrderId },
        _ => this
    };

    internal string DescribeIdentifiers() => string.Join(" · ", new[]
    {
        "客户端单号 " + ClientOrderId,
        ExchangeOrderId is { Length: > 0 } order ? "交易所单号 " + order : null,
        TransactionHash is { Length: > 0 } hash ? "交易哈希 " + hash : null,
        ExchangePositionId is { Length: > 0 } position ? "持仓编号 " + position : null
    }.Where(text => text != null));
}

/// <summary>
/// A pair (or a single close, when First equals Second) whose orders are not yet confirmed; it is
/// saved as JSON until every attempt is reviewed.
/// </summary>
internal sealed record PerpetualPendingOperation(
    DateTimeOffset StartedAt,
    PerpetualInstrument First,
    PerpetualInstrument Second,
    bool FirstLong,
    bool Closing,
    IReadOnlyList<PerpetualOrderAttempt> Attempts)
{
    public string? ClearAccountFingerprint { get; init; }

    internal string Describe() =>
        $"{StartedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss} {(Closing ? "平仓" : "开仓")} {First} {(FirstLong ? "多" : "空")}"
        + (First == Second ? "" : $" / {Second} {(FirstLong ? "空" : "多")}")
        + Environment.NewLine
        + string.Join(Environment.NewLine, Attempts.Select(attempt =>
            $"{attempt.Exchange} {attempt.Symbol} {attempt.OrderUnits} · {attempt.DescribeIdentifiers()}"));
}

internal enum PerpetualOrderMargin
{
    Automatic,
    Manual
}

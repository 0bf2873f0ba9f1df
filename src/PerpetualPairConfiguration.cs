namespace bianokxnew;

/// <summary>
/// The venue's REST form of a contract, for venues whose requests name the contract otherwise
/// than its symbol.
/// </summary>
internal sealed record PerpetualPairMapping(string Asset, string RestRequest);

internal sealed record PerpetualListedSymbol(PerpetualInstrument Instrument, PerpetualPairMapping Mapping);

/// <summary>
/// A pair saved from the pair editor; HtxCross and KucoinIsolatedLeverage are null when no leg
/// trades on that venue.
/// </summary>
internal sealed partial record PerpetualPairConfiguration(
    PerpetualInstrument First,
    PerpetualInstrument Second,
    bool FirstLong,
    decimal BaseAmount,
    decimal OpenSpread,
    decimal CloseSpread,
    bool? HtxCross,
    int? KucoinIsolatedLeverage)
{
    public PerpetualExitRules ExitRules { get; init; } = PerpetualExitRules.SpreadOnly;
    public bool SecondOnly { get; init; }

    public string Label => $"{First} / {Second} · " + (SecondOnly ? "B 腿双向" : FirstLong ? "第一腿多" : "第一腿空")
        + $" · {QuantityRule.Format(BaseAmount)} 币";

    /// <summary>
    /// Same legs in the same mode: saving such a pair replaces the stored one.
    /// </summary>
    internal bool SameStrategy(PerpetualPairConfiguration other) =>
        First == other.First && Second == other.Second && SecondOnly == other.SecondOnly;

    /// <summary>
    /// Each venue's USDT (or its own settlement) perpetual symbol: prefix, base asset, suffix.
    /// </summary>
    private static readonly Dictionary<string, (string Prefix, string Suffix)> NativeFormats = new()
    {
        ["币安"] = ("", "USDT"), ["OKX"] = ("", "-USDT-SWAP"), ["Bybit"] = ("", "USDT"), ["Zoomex"] = ("", "USDT"),
        ["Gate"] = ("", "_USDT"), ["MEXC"] = ("", "_USDT"), ["BYDFi"] = ("", "_USDT"), ["BingX"] = ("", "-USDT"),
        ["KuCoin"] = ("", "USDTM"), ["HTX"] = ("", "-USDT"), ["BitMart"] = ("", "USDT"), ["Phemex"] = ("", "USDT"),
        ["WhiteBIT"] = ("", "_PERP"), ["Bitunix"] = ("", "USDT"), ["WEEX"] = ("", "USDT"),
        ["Bitfinex"] = ("", "F0:USTF0"), ["Deribit"] = ("", "_USDC-PERPETUAL"), ["Kraken"] = ("PF_", "USD"),
        ["Crypto.com"] = ("", "USD-PERP"), ["Bitrue"] = ("E-", "-USDT"), ["Deepcoin"] = ("", "-USDT-SWAP"),
        ["LBank"] = ("", "USDT"), ["XT"] = ("", "_USDT"), ["Toobit"] = ("", "-SWAP-USDT"), ["CoinW"] = ("", "USDT"),
        ["OrangeX"] = ("", "-USDT-PERPETUAL"), ["CoinUp.io"] = ("E-", "-USDT"), ["Aster"] = ("", "USDT"),
        ["Bitget"] = ("", "USDT"), ["CoinEx"] = ("", "USDT"), ["Hyperliquid"] = ("", ""), ["GRVT"] = ("", "_USDT_Perp"),
        ["Orderly"] = ("PERP_", "_USDC"), ["dYdX"] = ("", "-USD"), ["edgeX"] = ("", "USDC"), ["Lighter"] = ("", ""),
        ["Paradex"] = ("", "-USD-PERP"), ["Extended"] = ("", "-USD"), ["Backpack"] = ("", "_USDC_PERP"), ["Pacifica"] = ("", "")
    };

    internal static bool Supports(PerpetualInstrument instrument) => instrument.Exchange switch
    {
        DydxTradingVenue.Name => DydxTradingVenue.IsSymbol(instrument.Symbol),
        LighterTradingVenue.Name => LighterTradingVenue.IsSymbol(instrument.Symbol),
        EdgeXMarketData.Name => EdgeXTradingVenue.IsSymbol(instrument.Symbol),
        ParadexTradingVenue.Name => ParadexTradingVenue.IsSymbol(instrument.Symbol),
        ExtendedTradingVenue.Name => ExtendedTradingVenue.IsSymbol(instrument.Symbol),
        PacificaTradingVenue.Name => PacificaTradingVenue.IsSymbol(instrument.Symbol),
        BackpackTradingVenue.Name => BackpackTradingVenue.IsSymbol(instrument.Symbol),
        OrderlyTradingVenue.Name => OrderlyTradingVenue.IsSymbol(instrument.Symbol),
        _ => Find(instrument.Exchange, instrument.Symbol) != null
    };

    /// <summary>
    /// Null for a venue whose symbols are not built from the asset and a fixed suffix.
    /// </summary>
    internal static string? NativeSuffix(string exchange) =>
        NativeFormats.TryGetValue(exchange, out var format) && format.Prefix.Length == 0 ? format.Suffix : null;

    /// <summary>
    /// The symbol's base asset and REST form ("/" before the prefix and asset), or null when the
    /// symbol is not a perpetual of that venue.
    /// </summary>
    internal static PerpetualListedSymbol? Find(string exchange, string symbol)
    {
        if (!NativeFormats.TryGetValue(exchange, out var format)
            || symbol.Length <= format.Prefix.Length + format.Suffix.Length
            || !symbol.StartsWith(format.Prefix, StringComparison.Ordinal)
            || !symbol.EndsWith(format.Suffix, StringComparison.Ordinal))
            return null;
        var asset = symbol[format.Prefix.Length..^format.Suffix.Length];
        return asset.All(char.IsAsciiLetterOrDigit)
            ? new(new(exchange, symbol), new(asset, "/" + format.Prefix + asset))
            : null;
    }
}

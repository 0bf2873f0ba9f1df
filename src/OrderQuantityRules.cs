/*
 * Sizes a pair of perpetual orders on two venues so both legs carry the same base-asset amount
 * while each venue's step, range and minimum-notional rules hold. Venue rules are turned into
 * PerpetualQuantityRule, where one order unit equals a fixed number of base units.
 * PerpetualPairSizing rounds a requested amount down to a shared base step and checks that each
 * side converts it to an accepted order amount. Minimum finds the smallest amount meeting both
 * sides' limits, then sends it through Match for the same checks.
 */
using System.Globalization;

namespace bianokxnew;

internal sealed record QuantityRule(decimal Step, decimal Minimum, decimal Maximum)
{
    /// <summary>
    /// A Step of zero makes the remainder throw DivideByZeroException, so callers must keep Step
    /// positive.
    /// </summary>
    internal bool Accepts(decimal quantity)
    {
        return quantity >= Minimum
               && quantity <= Maximum
               && quantity % Step == 0;
    }

    /// <summary>
    /// Decimal remainder keeps the sign of the dividend, so this truncates toward zero, e.g. 1.234
    /// with step 0.01 gives 1.23.
    /// </summary>
    internal static decimal RoundDown(decimal quantity, decimal step) => quantity - quantity % step;

    /// <summary>
    /// Example: 0.123 with step 0.05 leaves remainder 0.023, so 0.027 is added to give 0.15.
    /// </summary>
    internal static decimal RoundUp(decimal quantity, decimal step)
    {
        var remainder = quantity % step;
        return remainder == 0 ? quantity : quantity + (step - remainder);
    }

    /// <summary>
    /// Prints up to 28 fractional digits with no trailing zeros or grouping, always using a dot
    /// separator.
    /// </summary>
    internal static string Format(decimal quantity)
    {
        return quantity.ToString("0.############################", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parsing the formatted text drops the scale that decimal arithmetic keeps, so 1.500 comes
    /// back as 1.5.
    /// </summary>
    internal static decimal WithoutTrailingZeros(decimal quantity)
    {
        return decimal.Parse(Format(quantity), CultureInfo.InvariantCulture);
    }
}

internal sealed record BinanceMarketRule(string BaseAsset, QuantityRule Quantity, decimal MinimumNotional)
{
    /// <summary>
    /// Example: minimum 0.001, step 0.001, notional 5, price 3000 gives 5/3000 = 0.001666...,
    /// rounded up to 0.002, worth 6. The last check adds one step if the rounded amount still falls
    /// short.
    /// </summary>
    internal decimal MinimumQuantity(decimal? markPrice)
    {
        var minimum = Quantity.Minimum;

        if (MinimumNotional > 0 && markPrice is > 0m)
        {
            minimum = Math.Max(minimum, MinimumNotional / markPrice.Value);
        }

        minimum = QuantityRule.RoundUp(minimum, Quantity.Step);

        return MinimumNotional > 0
               && markPrice is > 0m
               && minimum * markPrice.Value < MinimumNotional
            ? minimum + Quantity.Step
            : minimum;
    }
}

internal sealed record OkxMarketRule(string BaseAsset, decimal ContractValue, QuantityRule Quantity, string? FeeGroup = null);

internal sealed record PerpetualQuantityRule(
    string BaseAsset,
    decimal BaseUnitsPerOrderUnit,
    QuantityRule OrderUnits,
    decimal MinimumNotional)
{
    /// <summary>
    /// CanPair requires this on both sides, which keeps later divisions and remainders away from
    /// zero steps.
    /// </summary>
    internal bool IsValid => !string.IsNullOrWhiteSpace(BaseAsset)
                             && BaseUnitsPerOrderUnit > 0
                             && OrderUnits.Step > 0
                             && OrderUnits.Minimum > 0
                             && OrderUnits.Maximum >= OrderUnits.Minimum
                             && MinimumNotional >= 0;

    /// <summary>
    /// The product check rejects divisions that were not exact. Example: base 0.05 with 0.01 base
    /// per contract gives 5 contracts.
    /// </summary>
    internal bool AcceptsBaseAmount(decimal baseAmount, out decimal orderAmount)
    {
        orderAmount = baseAmount / BaseUnitsPerOrderUnit;
        return OrderUnits.Accepts(orderAmount) && orderAmount * BaseUnitsPerOrderUnit == baseAmount;
    }

    /// <summary>
    /// A zero minimum always passes; otherwise a missing or non-positive price fails.
    /// </summary>
    internal bool MeetsNotional(decimal baseAmount, decimal? referencePrice)
    {
        return MinimumNotional == 0
               || referencePrice is > 0 && baseAmount * referencePrice.Value >= MinimumNotional;
    }

    /// <summary>
    /// The result is not rounded to any step; Minimum rounds it afterwards.
    /// </summary>
    internal decimal MinimumBaseAmount(decimal? referencePrice)
    {
        var minimum = OrderUnits.Minimum * BaseUnitsPerOrderUnit;

        if (MinimumNotional > 0 && referencePrice is > 0)
        {
            minimum = Math.Max(minimum, MinimumNotional / referencePrice.Value);
        }

        return minimum;
    }
}

internal readonly record struct MatchedPerpetualQuantity(
    decimal BaseAmount,
    decimal FirstOrderAmount,
    decimal SecondOrderAmount);

internal static class PerpetualPairSizing
{
    /// <summary>
    /// Rounding down means the result never exceeds the request; null comes back for a non-positive
    /// request, an unpairable rule or an amount outside either side's range.
    /// </summary>
    internal static MatchedPerpetualQuantity? Match(
        decimal requested,
        PerpetualQuantityRule first,
        PerpetualQuantityRule second)
    {
        if (requested <= 0 || !CanPair(first, second))
        {
            return null;
        }

        var baseStep = SharedStep(first, second);
        var baseAmount = QuantityRule.RoundDown(requested, baseStep);

        if (!first.AcceptsBaseAmount(baseAmount, out var firstAmount)
            || !second.AcceptsBaseAmount(baseAmount, out var secondAmount))
        {
            return null;
        }

        return new MatchedPerpetualQuantity(
            QuantityRule.WithoutTrailingZeros(baseAmount),
            QuantityRule.WithoutTrailingZeros(firstAmount),
            QuantityRule.WithoutTrailingZeros(secondAmount));
    }

    internal static MatchedPerpetualQuantity? Minimum(
        PerpetualQuantityRule first,
        PerpetualQuantityRule second,
        decimal? firstReference,
        decimal? secondReference,
        bool allowMissingReference = false)
    {
        // Since && binds tighter than ||, prices are demanded only when allowMissingReference is
        // false and that side has a positive minimum notional.
        if (!CanPair(first, second)
            || !allowMissingReference
            && ((first.MinimumNotional > 0 && firstReference is not > 0)
                || (second.MinimumNotional > 0 && secondReference is not > 0)))
        {
            return null;
        }

        var baseStep = SharedStep(first, second);
        var minimum = first.MinimumBaseAmount(firstReference);
        minimum = Math.Max(minimum, second.MinimumBaseAmount(secondReference));
        minimum = QuantityRule.RoundUp(minimum, baseStep);

        // One more shared step covers a rounded amount that still misses a notional; Match can
        // still return null if this passes a maximum.
        if (firstReference is > 0 && !first.MeetsNotional(minimum, firstReference)
            || secondReference is > 0 && !second.MeetsNotional(minimum, secondReference))
        {
            minimum += baseStep;
        }

        return Match(minimum, first, second);
    }

    private static bool CanPair(PerpetualQuantityRule first, PerpetualQuantityRule second)
    {
        return first.IsValid
               && second.IsValid
               && SameAsset(first, second);
    }

    internal static bool SameAsset(PerpetualQuantityRule first, PerpetualQuantityRule second) =>
        string.Equals(first.BaseAsset, second.BaseAsset, StringComparison.OrdinalIgnoreCase);

    private static decimal SharedStep(PerpetualQuantityRule first, PerpetualQuantityRule second) =>
        CommonStep(
            first.OrderUnits.Step * first.BaseUnitsPerOrderUnit,
            second.OrderUnits.Step * second.BaseUnitsPerOrderUnit);

    /// <summary>
    /// Least common multiple via Euclid's remainder loop. Example: 0.004 and 0.006 reach a divisor
    /// of 0.002, so the result is 0.004 / 0.002 * 0.006 = 0.012.
    /// </summary>
    internal static decimal CommonStep(decimal firstStep, decimal secondStep)
    {
        var first = firstStep;
        var second = secondStep;

        while (second != 0)
        {
            (first, second) = (second, first % second);
        }

        return firstStep / first * secondStep;
    }
}

internal static class PairedOrderQuantity
{
    /// <summary>
    /// Binance counts in base units, so its quantity is the base amount; the OKX quantity is in
    /// contracts.
    /// </summary>
    internal static (decimal BinanceQuantity, decimal OkxQuantity)? Match(
        decimal requested,
        BinanceMarketRule binance,
        OkxMarketRule okx)
    {
        var matched = PerpetualPairSizing.Match(requested, AsPerpetual(binance), AsPerpetual(okx));
        return matched is { } value
            ? (value.BaseAmount, value.SecondOrderAmount)
            : null;
    }

    /// <summary>
    /// Only the Binance side gets a price; the OKX rule has zero notional, so its null price is
    /// harmless.
    /// </summary>
    internal static decimal? Minimum(BinanceMarketRule binance, OkxMarketRule okx, decimal? markPrice)
    {
        var matched = PerpetualPairSizing.Minimum(
            AsPerpetual(binance),
            AsPerpetual(okx),
            markPrice,
            null,
            allowMissingReference: true);

        return matched?.BaseAmount;
    }

    internal static (decimal BinanceQuantity, decimal OkxQuantity)? DefaultSize(
        BinanceMarketRule binance,
        OkxMarketRule okx,
        decimal? markPrice)
    {
        // Doubles the pair minimum, refusing when that would pass the smaller maximum in base
        // units, with the OKX maximum scaled by contract value.
        if (binance.MinimumNotional > 0 && markPrice is not > 0)
        {
            return null;
        }

        var preferred = Minimum(binance, okx, markPrice);
        if (preferred is not > 0
            || preferred > Math.Min(
                binance.Quantity.Maximum,
                okx.Quantity.Maximum * okx.ContractValue) / 2)
        {
            return null;
        }

        return Match(preferred.Value * 2, binance, okx);
    }

    internal static PerpetualQuantityRule AsPerpetual(BinanceMarketRule rule)
    {
        // One order unit is one base unit here.
        return new PerpetualQuantityRule(rule.BaseAsset, 1m, rule.Quantity, rule.MinimumNotional);
    }

    internal static PerpetualQuantityRule AsPerpetual(OkxMarketRule rule)
    {
        // Minimum notional is set to zero, so only the Binance notional ever limits the pair.
        return new PerpetualQuantityRule(rule.BaseAsset, rule.ContractValue, rule.Quantity, 0m);
    }
}

using Microsoft.VisualBasic.FileIO;

namespace bianokxnew
{
    // Represents one trading symbol configuration row.
    internal sealed record SymbolConfiguration(
        string Binance,
        string Okx,
        string OpenThreshold,
        string CloseThreshold,
        string Quantity,
        string TakeProfit = "",
        string StopLoss = "",
        bool CloseOnSpread = true,
        bool CloseOnProfit = false,
        bool CloseOnLoss = false,
        bool TradingAllowed = false)
    {
        internal const string DefaultCloseThreshold = "0";

        // Returns null for an empty row or a row that does not have at least two fields.
        internal static SymbolConfiguration? ParseLine(string line)
        {
            string[]? fields;
            try
            {
                using var parser = new TextFieldParser(new StringReader(line));
                parser.SetDelimiters(",");
                fields = parser.ReadFields();
            }
            catch (MalformedLineException)
            {
                return null;
            }

            // Blank lines make ReadFields return null. Rows with more than 11 fields, or with
            // either symbol empty, are rejected too.
            if (fields == null || fields.Length < 2 || fields.Length > 11 ||
                fields[0].Length == 0 || fields[1].Length == 0)
                return null;

            // Symbols are upper-cased, so later comparisons against them must use upper-case
            // input.
            return new SymbolConfiguration(
                fields[0].ToUpperInvariant(), fields[1].ToUpperInvariant(),
                fields.ElementAtOrDefault(2) ?? "", fields.ElementAtOrDefault(3) ?? "",
                fields.ElementAtOrDefault(4) ?? "",
                fields.ElementAtOrDefault(5) ?? "",
                fields.ElementAtOrDefault(6) ?? "",
                fields.ElementAtOrDefault(7) != "0",
                fields.ElementAtOrDefault(8) == "1",
                fields.ElementAtOrDefault(9) == "1",
                fields.ElementAtOrDefault(10) == "1");
        }

        // Keeps the legacy five-field row readable by the original application.
        internal string ToCsv()
        {
            string basic = string.Join(",", new[] { Binance, Okx, OpenThreshold, CloseThreshold, Quantity }
                .Select(QuoteField));
            // Rows with all-default extras are written as the five-field form.
            if (TakeProfit.Length == 0 && StopLoss.Length == 0 &&
                CloseOnSpread && !CloseOnProfit && !CloseOnLoss && !TradingAllowed)
                return basic;
            string extended = $"{basic},{QuoteField(TakeProfit)},{QuoteField(StopLoss)}," +
                $"{(CloseOnSpread ? 1 : 0)},{(CloseOnProfit ? 1 : 0)},{(CloseOnLoss ? 1 : 0)}";
            // The trading column is written only when true, so otherwise the row has ten fields.
            return TradingAllowed ? $"{extended},1" : extended;
        }

        // Removes rows with identical exchange symbols and preserves all other rows exactly.
        internal static string RemovePair(string text, string binance, string okx)
        {
            var lines = text.Split('\n');
            var retained = lines.Where(line =>
            {
                SymbolConfiguration? row = ParseLine(line);
                // The comparison is ordinal and case-sensitive against the upper-cased row
                // symbols. Unparsable lines are always kept.
                return row == null || row.Binance != binance || row.Okx != okx;
            }).ToArray();
            // Returns the same text instance when nothing was removed.
            return retained.Length == lines.Length ? text : string.Join("\n", retained);
        }

        // Fields could contain commas or quotes, so quote a field when needed.
        private static string QuoteField(string field) =>
            !field.Contains(',') && !field.Contains('"') ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// A market-monitor row of two venues other than Binance/OKX, as saved between runs.
    /// </summary>
    internal sealed record SavedMarketVenuePair(PerpetualInstrument First, PerpetualInstrument Second,
        SymbolConfiguration Values);
}

/*
 * Renders a log line as inline runs. In paired-trade lines it splits out the amount after the net
 * PnL marker and ties that amount's colour to a profit or loss brush resource. Each LogLine change
 * rebuilds the inlines through the property callback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace bianokxnew;

/// <summary>
/// Shows one non-selectable log line, colouring only its exchange-completed trade net P&amp;L amount
/// (profit green, loss red) while leaving the surrounding fee reconciliation text unchanged.
/// </summary>
public sealed class TradeLogText : TextBlock
{
    public static readonly DependencyProperty LogLineProperty = DependencyProperty.Register(
        nameof(LogLine), typeof(string), typeof(TradeLogText),
        new PropertyMetadata(null, (element, change) => ((TradeLogText)element).ShowLine(change.NewValue as string ?? "")));

    public string LogLine
    {
        get => (string)GetValue(LogLineProperty);
        set => SetValue(LogLineProperty, value);
    }

    private void ShowLine(string line)
    {
        Inlines.Clear();

        int marker = line.IndexOf("本次成交扣费净盈亏 ", StringComparison.Ordinal);
        if (marker < 0
            || !line.Contains("【配对成交】", StringComparison.Ordinal))
        {
            Inlines.Add(new Run(line));
            return;
        }

        int valueStart = marker + "本次成交扣费净盈亏 ".Length;
        // The amount ends at the first space after the marker, or at the end of the line, e.g.
        // "净盈亏 -1.25 USDT" yields "-1.25".
        int valueEnd = line.IndexOf(' ', valueStart);
        if (valueEnd < 0) valueEnd = line.Length;
        string value = line[valueStart..valueEnd];
        // Only a sign and a decimal point are accepted, so group separators make the line stay
        // plain; zero also stays uncoloured.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal pnl)
            || pnl == 0m)
        {
            Inlines.Add(new Run(line));
            return;
        }

        Inlines.Add(new Run(line[..valueStart]));
        Run pnlRun = new(value);
        // A resource reference lets the colour follow later changes to the brush resources.
        pnlRun.SetResourceReference(TextElement.ForegroundProperty, pnl > 0m ? "TradeProfitBrush" : "TradeLossBrush");
        Inlines.Add(pnlRun);
        Inlines.Add(new Run(line[valueEnd..]));
    }
}

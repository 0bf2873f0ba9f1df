/*
 * Value converters for data bindings. One shows a positive decimal quote as text or a dash, one
 * maps the sign of a decimal difference to one of three fixed brushes, and one maps a position
 * status string to a fixed color. Each converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace bianokxnew
{
    public sealed class QuoteDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero, negative, null or non-decimal values all show the dash, so an unset quote
            // never reads as a price of 0.
            if (value is decimal quote && quote > 0m)
                return quote.ToString(culture);
            return "—";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning Binding.DoNothing leaves the source value untouched if the binding writes
            // back.
            return Binding.DoNothing;
        }
    }

    public class DiffToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is decimal diff)
            {
                // Positive and negative values each get their own color, while zero, null or a
                // non-decimal value falls through to the third color.
                if (diff > 0m)
                    return new SolidColorBrush(Color.FromRgb(255, 77, 79));
                if (diff < 0m)
                    return new SolidColorBrush(Color.FromRgb(0, 200, 83));
            }
            return new SolidColorBrush(Color.FromRgb(139, 148, 158));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class PosStatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes "无", which takes the default color like any status other than "多" or
            // "空".
            string status = value?.ToString() ?? "无";
            Color color = status switch
            {
                "多" => Color.FromRgb(35, 134, 54),
                "空" => Color.FromRgb(154, 52, 18),
                _ => Color.FromRgb(110, 118, 129)
            };
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * One-way WPF converter that scales a double width by a factor passed as the string converter
 * parameter, parsed with the invariant culture so the dot is the decimal separator.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelsaVel.Source.Converters
{
    public sealed class PercentWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is a fraction: width 400 with "0.25" gives 100, but "25" gives 10000.
            // A non-double value or a missing or unparsable parameter gives 0.
            if (value is double width
                && parameter is string ratio
                && double.TryParse(ratio,
                                   NumberStyles.Float,
                                   CultureInfo.InvariantCulture,
                                   out var percentage))
            {
                return width * percentage;
            }

            return 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * One-way WPF converter that adds Delta (1 by default) to a positive double font size, so 12
 * becomes 13; any other input, including zero, negatives or non-double values, yields 14.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelsaVel.Source.Converters
{
    public sealed class FontSizePlusConverter : IValueConverter
    {
        public double Delta { get; set; } = 1;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double fontSize && fontSize > 0)
                return fontSize + Delta;

            return 14d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Takes a bound width, subtracts 14 reserved, and clamps the result to 0..6 as the left margin.
 * Non-double, NaN or infinite input gives 6. Examples: 17 gives 3, 30 gives 6, 10 gives 0. The
 * right margin is always 1.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace MelsaVel.Source.Service;

public sealed class SidebarLeadingMarginConverter : IValueConverter
{
    private const double Reserved = 14;
    private const double Left = 6;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var left = value is double w && !double.IsNaN(w) && !double.IsInfinity(w)
            ? Math.Max(0, Math.Min(Left, w - Reserved))
            : Left;
        return new Thickness(left, 0, 1, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

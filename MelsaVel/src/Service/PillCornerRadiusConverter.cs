/*
 * Turns a bound width into a CornerRadius of half that width, which gives fully rounded ends. A
 * non-double, zero, negative, NaN or infinite width gives 0; for example, 30 gives 15. It converts
 * one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelsaVel.Source.Service;

public sealed class PillCornerRadiusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var width = value is double ww && ww > 0 && !double.IsInfinity(ww) ? ww : 0;
        var radius = width / 2;
        return new CornerRadius(radius);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

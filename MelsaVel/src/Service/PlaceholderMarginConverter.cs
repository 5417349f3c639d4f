/*
 * Adds two bound Thickness values edge by edge. values[1] falls back to 1 on the left when it is
 * unset or not a Thickness. Example: (4,2,4,2) plus that fallback gives (5,2,4,2).
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelsaVel.Source.Service;

public class PlaceholderMarginConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // An unset base returns zero without the offset. A base that is set but is not a Thickness
        // counts as zero and still gets the offset.
        if (values == null ||
            values.Length < 2 ||
            values[0] == DependencyProperty.UnsetValue)
            return new Thickness(0);

        var padding = values[0] as Thickness? ?? new Thickness(0);
        var offset = values[1] == DependencyProperty.UnsetValue
            ? new Thickness(1, 0, 0, 0)
            : values[1] as Thickness? ?? new Thickness(1, 0, 0, 0);

        return new Thickness(
            padding.Left + offset.Left,
            padding.Top + offset.Top,
            padding.Right + offset.Right,
            padding.Bottom + offset.Bottom
        );
    }

    public object[] ConvertBack(object value, Type[] targetTypes, 
        object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

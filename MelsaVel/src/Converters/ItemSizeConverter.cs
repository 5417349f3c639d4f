/*
 * One-way WPF converter that takes a Grid whose DataContext is an SQLItem and returns that item's
 * FontSize plus one. It returns 13 when the value is not a Grid, the context is not an SQLItem, or
 * FontSize is not positive.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Converters
{
    public class ItemSizeConverter : IValueConverter
    {
        public double Length { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is System.Windows.Controls.Grid grid && grid.DataContext is SQLItem item && item.FontSize > 0)
                return item.FontSize + 1;

            return 13;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

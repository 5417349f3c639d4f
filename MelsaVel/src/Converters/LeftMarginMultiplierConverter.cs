/*
 * One-way WPF converter that indents a TreeViewItem with a left margin of Length times the value
 * of its GetDepth extension; other sides stay zero.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Converters
{
    public class LeftMarginMultiplierConverter : IValueConverter
    {
        public double Length { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as System.Windows.Controls.TreeViewItem;
            if (item == null) return new Thickness(0);

            // For example, Length 16 at depth 2 gives a left margin of 32; any value that is not a
            // TreeViewItem gets zero on all sides.
            return new Thickness(Length * item.GetDepth(), 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

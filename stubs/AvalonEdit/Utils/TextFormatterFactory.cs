// Stands in for AvalonEdit's TextFormatterFactory and its CreateTypeface extension: formatted text in an
// element's own font settings.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Utils
{
    public static class TextFormatterFactory
    {
        /// <summary>Formatted text for <paramref name="element"/> (its flow direction and DPI); a null typeface or size takes the element's font.</summary>
        public static FormattedText CreateFormattedText(FrameworkElement element, string text, Typeface typeface, double? emSize, Brush foreground)
        {
            if (element == null) throw new ArgumentNullException("element");
            if (text == null) throw new ArgumentNullException("text");
            if (typeface == null) typeface = element.CreateTypeface();
            if (emSize == null) emSize = (double)element.GetValue(TextBlock.FontSizeProperty);
            if (foreground == null) foreground = (Brush)element.GetValue(TextBlock.ForegroundProperty);
            return new FormattedText(text, CultureInfo.CurrentCulture, element.FlowDirection, typeface, emSize.Value, foreground,
                VisualTreeHelper.GetDpi(element).PixelsPerDip);
        }
    }

    public static class ExtensionMethods
    {
        /// <summary>Whether two values are equal up to a small relative error (layout rounding).</summary>
        public static bool IsClose(this double d1, double d2)
        {
            if (d1 == d2) return true;
            return Math.Abs(d1 - d2) < 1e-9 * Math.Max(1, Math.Max(Math.Abs(d1), Math.Abs(d2)));
        }

        /// <summary>The typeface of the element's inherited font settings.</summary>
        public static Typeface CreateTypeface(this FrameworkElement fe)
        {
            return new Typeface((FontFamily)fe.GetValue(TextBlock.FontFamilyProperty),
                (FontStyle)fe.GetValue(TextBlock.FontStyleProperty),
                (FontWeight)fe.GetValue(TextBlock.FontWeightProperty),
                (FontStretch)fe.GetValue(TextBlock.FontStretchProperty));
        }
    }
}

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

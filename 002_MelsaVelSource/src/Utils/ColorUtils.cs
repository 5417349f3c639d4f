using System;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// Colours as the settings store them (hex text) and as the theme resources hold them
    /// (brushes), and the lighter and darker shades the themes derive from a base colour.
    /// </summary>
    public static class ColorUtils
    {
        /// <summary>A frozen brush for a colour written as #RGB, #RRGGBB or #AARRGGBB.</summary>
        public static SolidColorBrush GetColor(string hex)
        {
            return SystemService.GetColor(hex);
        }

        /// <summary>The brush the current theme holds under the key, or null when it holds none.</summary>
        public static SolidColorBrush GetResource(string key)
        {
            return Application.Current?.TryFindResource(key) as SolidColorBrush;
        }

        /// <summary>The colour moved toward white by the fraction (0 keeps it, 1 gives white).</summary>
        public static Color Lighter(Color color, double amount)
        {
            return Color.FromArgb(color.A, Blend(color.R, 255, amount), Blend(color.G, 255, amount), Blend(color.B, 255, amount));
        }

        /// <summary>The colour moved toward black by the fraction (0 keeps it, 1 gives black).</summary>
        public static Color Darker(Color color, double amount)
        {
            return Color.FromArgb(color.A, Blend(color.R, 0, amount), Blend(color.G, 0, amount), Blend(color.B, 0, amount));
        }

        /// <summary>"#AARRGGBB", or "#RRGGBB" without the alpha.</summary>
        public static string ToHexString(Color color, bool includeAlpha = true)
        {
            return includeAlpha
                ? $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
                : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        public static string ToHexString(SolidColorBrush brush, bool includeAlpha = true)
        {
            return ToHexString(brush.Color, includeAlpha);
        }

        private static byte Blend(byte from, byte to, double amount)
        {
            amount = Math.Clamp(amount, 0, 1);
            return (byte)Math.Round(from + (to - from) * amount);
        }
    }
}

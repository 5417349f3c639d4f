/*
 * Chooses the colors used to paint diagram objects, with light or dark variants decided from the
 * owner element's resources. IsDarkTheme compares the luminance of the WindowBackgroundBrush
 * resource with 0.45, and the palette, background, foreground and overlay helpers all branch on
 * that answer. Component colors come from two fixed 13-entry tables; indexes beyond them get a
 * generated color whose hue moves 47 degrees per index. Every brush created here is frozen, and
 * the same Luminance measure picks border and text contrast for a given background.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram
{
    public static class DiagramColorHelper
    {
        public static readonly Color LightDefaultObjectColor = Color.FromRgb(255, 255, 255);
        public static readonly Color DarkDefaultObjectColor = Color.FromRgb(51, 51, 51);

        /// <summary>
        /// Light-theme component colors, used when ComponentBrush is called with isDarkTheme false
        /// and an index from 0 to 12.
        /// </summary>
        private static readonly Color[] Palette = new[]
        {
            Color.FromRgb(190, 240, 207), Color.FromRgb(214, 236, 221), Color.FromRgb(250, 203, 205), Color.FromRgb(198, 231, 244),
            Color.FromRgb(255, 236, 191), Color.FromRgb(250, 199, 213), Color.FromRgb(249, 221, 199), Color.FromRgb(232, 207, 242),
            Color.FromRgb(207, 224, 252), Color.FromRgb(199, 233, 241), Color.FromRgb(222, 213, 203), Color.FromRgb(216, 214, 244),
            Color.FromRgb(204, 232, 242)
        };

        /// <summary>
        /// Dark-theme counterparts, looked up by the same index as Palette; both tables hold 13
        /// entries.
        /// </summary>
        private static readonly Color[] DarkPalette = new[]
        {
            Color.FromRgb(0, 127, 61),
            Color.FromRgb(104, 107, 111),
            Color.FromRgb(109, 0, 0),
            Color.FromRgb(0, 83, 146),
            Color.FromRgb(163, 121, 62),
            Color.FromRgb(126, 63, 82),
            Color.FromRgb(126, 82, 45),
            Color.FromRgb(92, 61, 119),
            Color.FromRgb(50, 76, 130),
            Color.FromRgb(42, 104, 120),
            Color.FromRgb(101, 86, 72),
            Color.FromRgb(69, 66, 126),
            Color.FromRgb(47, 103, 117)
        };

        public static Brush DefaultBackground { get; } = System.Windows.Media.Brushes.White;
        /// <summary>
        /// Returns 14 brushes: slot 0 is the theme's default object color, and slots 1 to 13 are
        /// ComponentBrush(0) to ComponentBrush(12). A picker index is therefore one higher than the
        /// component index it shows.
        /// </summary>
        public static IReadOnlyList<SolidColorBrush> PaletteBrushes(FrameworkElement owner)
        {
            var isDarkTheme = IsDarkTheme(owner);
            var brushes = new List<SolidColorBrush> { FrozenBrush(isDarkTheme ? DarkDefaultObjectColor : LightDefaultObjectColor) };

            for (var index = 0; index < Palette.Length; index++)
            {
                brushes.Add(ComponentBrush(index, isDarkTheme));
            }

            return brushes;
        }

        public static SolidColorBrush ComponentBrush(int index)
        {
            return ComponentBrush(index, false);
        }

        /// <summary>
        /// Indexes outside the table, negative ones included, fall through to a generated HSL
        /// color. For example, light index 15 gives hue 15 * 47 % 360 = 345, and FromHsl(345, 0.58,
        /// 0.86) yields RGB (240, 199, 209). The dark branch uses lightness 0.28 so generated
        /// colors stay dark.
        /// </summary>
        public static SolidColorBrush ComponentBrush(int index, bool isDarkTheme)
        {
            if (isDarkTheme && index >= 0 && index < DarkPalette.Length)
            {
                return FrozenBrush(DarkPalette[index]);
            }

            if (!isDarkTheme && index >= 0 && index < Palette.Length)
            {
                return FrozenBrush(Palette[index]);
            }

            var hue = index * 47 % 360;
            return FrozenBrush(isDarkTheme ? FromHsl(hue, 0.55, 0.28) : FromHsl(hue, 0.58, 0.86));
        }

        public static Brush ThemeDefaultBackground(FrameworkElement owner)
        {
            // The fallback follows the detected theme, so a dark window still gets a dark
            // background when the AppContentBackground key cannot supply one.
            var fallback = IsDarkTheme(owner) ? FrozenBrush(DarkDefaultObjectColor) : System.Windows.Media.Brushes.White;
            return TPApplicationTheme.GetBrushOrFallback(
                ColorKeys.AppContentBackground,
                fallback);
        }

        public static Brush ThemeDefaultForeground(FrameworkElement owner)
        {
            return IsDarkTheme(owner) ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// A dark background (luminance under 0.45) gets a translucent white edge and anything else
        /// a faint black one. For example, (51, 51, 51) has luminance 0.2, so it gets the white
        /// edge. A background that is not a SolidColorBrush always takes the black branch.
        /// </summary>
        public static Brush ObjectBorderFor(Brush background)
        {
            var sb = background as SolidColorBrush;
            if (sb != null && Luminance(sb.Color) < 0.45)
            {
                return FrozenBrush(Color.FromArgb(92, 255, 255, 255));
            }

            return FrozenBrush(Color.FromArgb(38, 0, 0, 0));
        }

        public static Brush LoadingOverlayBrush(FrameworkElement owner)
        {
            return IsDarkTheme(owner)
                ? FrozenBrush(Color.FromArgb(120, 30, 30, 30))
                : FrozenBrush(Color.FromArgb(155, 246, 246, 246));
        }

        /// <summary>
        /// Returns false when the resource is missing or is not a solid brush, so callers fall back
        /// to light colors.
        /// </summary>
        public static bool IsDarkTheme(FrameworkElement owner)
        {
            if (owner.TryFindResource("WindowBackgroundBrush") is SolidColorBrush brush)
            {
                return Luminance(brush.Color) < 0.45;
            }

            return false;
        }

        /// <summary>
        /// The cut-off is 0.58, which is higher than the 0.45 dark-theme threshold, so mid-tone
        /// backgrounds get white text. For example, dark palette (0, 127, 61) has luminance about
        /// 0.32 and so gets white.
        /// </summary>
        public static Brush ForegroundFor(Brush background)
        {
            if (background is SolidColorBrush sb)
            {
                return Luminance(sb.Color) > 0.58 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
            }

            return System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// Weighted sum of the channels scaled to the range 0 to 1, with weights 0.299, 0.587 and
        /// 0.114 as in the Rec. 601 luma formula. For example, white is 1.0 and black is 0.
        /// </summary>
        private static double Luminance(Color color)
        {
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
        }

        /// <summary>
        /// Freezing makes the brush read-only and lets it be shared across threads and renders.
        /// </summary>
        private static SolidColorBrush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Standard HSL-to-RGB conversion. c is the chroma and x the second-largest channel, chosen
        /// by the 60-degree sector of the hue; m raises all channels to the requested lightness.
        /// For example, hue 345 is in the last sector, so red takes c and blue takes x.
        /// </summary>
        private static Color FromHsl(int hue, double saturation, double lightness)
        {
            var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            var x = c * (1 - Math.Abs((hue / 60.0) % 2 - 1));
            var m = lightness - c / 2.0;
            double r = 0;
            double g = 0;
            double b = 0;
            if (hue < 60) { r = c; g = x; } else if (hue < 120) { r = x; g = c; } else if (hue < 180) { g = c; b = x; } else if (hue < 240) { g = x; b = c; } else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            return Color.FromRgb(ToByte(r + m), ToByte(g + m), ToByte(b + m));
        }

        /// <summary>
        /// Clamps the value to 0..1, scales it to 0..255 and rounds it before converting it to a
        /// byte.
        /// </summary>
        private static byte ToByte(double value) => byte.Parse((Math.Round(Math.Max(0, Math.Min(1, value)) * 255)).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

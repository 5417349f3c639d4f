using System;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Utils;

/// <summary>
/// Colour helpers shared by the settings, themes and views: hex text to brushes and back, theme
/// resources as brushes, and lighter or darker shades.
/// </summary>
internal static class ColorUtils
{
    /// <summary>
    /// A brush from hex text such as "#1E90FF", "1E90FF" or "#801E90FF"; text that is no colour
    /// gives a transparent brush.
    /// </summary>
    public static SolidColorBrush GetColor(string hex)
    {
        var text = (hex ?? "").Trim();
        if (text.Length > 0 && !text.StartsWith("#"))
        {
            text = "#" + text;
        }

        try
        {
            if (ColorConverter.ConvertFromString(text) is Color color)
            {
                return new SolidColorBrush(color);
            }
        }
        catch (FormatException)
        {
        }

        return new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// The application's resource of that key as a brush (a Color resource is wrapped); a missing
    /// key gives a transparent brush.
    /// </summary>
    public static SolidColorBrush GetResource(string key)
    {
        object resource = Application.Current?.TryFindResource(key);
        return resource switch
        {
            SolidColorBrush brush => brush,
            Color color => new SolidColorBrush(color),
            _ => new SolidColorBrush(Colors.Transparent)
        };
    }

    /// <summary>"#RRGGBB", or "#AARRGGBB" when includeAlpha is set.</summary>
    public static string ToHexString(SolidColorBrush brush, bool includeAlpha = false)
    {
        var color = brush?.Color ?? Colors.Transparent;
        return includeAlpha
            ? $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>The colour moved towards white by the fraction amount (0 keeps it, 1 is white); alpha is kept.</summary>
    public static Color Lighter(Color color, double amount)
    {
        return Color.FromArgb(color.A,
            Shade(color.R + (255 - color.R) * amount),
            Shade(color.G + (255 - color.G) * amount),
            Shade(color.B + (255 - color.B) * amount));
    }

    /// <summary>The colour moved towards black by the fraction amount (0 keeps it, 1 is black); alpha is kept.</summary>
    public static Color Darker(Color color, double amount)
    {
        return Color.FromArgb(color.A,
            Shade(color.R * (1 - amount)),
            Shade(color.G * (1 - amount)),
            Shade(color.B * (1 - amount)));
    }

    private static byte Shade(double value) => (byte) Math.Round(Math.Clamp(value, 0, 255));
}

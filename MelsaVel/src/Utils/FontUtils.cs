using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// Font names from the settings are checked against the installed fonts, so a font that was
    /// removed or mistyped falls back to one the system has instead of WPF's silent default.
    /// </summary>
    public static class FontUtils
    {
        private const string MonospaceFallback = "Consolas";

        public static string GetSafeFontFamilyName(string name)
        {
            string installed = FindInstalled(name);
            if (installed != null) return installed;
            return FindInstalled(MonospaceFallback) ?? SystemFonts.MessageFontFamily.Source;
        }

        public static FontFamily GetSafeFontFamily(string name)
        {
            return new FontFamily(GetSafeFontFamilyName(name));
        }

        private static string FindInstalled(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Trim();
            return Fonts.SystemFontFamilies
                .Select(family => family.Source)
                .FirstOrDefault(source => string.Equals(source, wanted, StringComparison.OrdinalIgnoreCase));
        }
    }
}

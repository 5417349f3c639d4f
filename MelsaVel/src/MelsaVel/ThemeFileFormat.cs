using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel
{
    /// <summary>
    /// A theme is a flat string dictionary: "name", "base" ("light" or "dark") and one entry per
    /// ColorKeys name holding a colour as #AARRGGBB (the '#' may be missing in stored settings).
    /// Theme files hold a list of such dictionaries, or one of them alone.
    /// </summary>
    public static class ThemeFileFormat
    {
        private static readonly Dictionary<string, ResourceDictionary> Defaults = new Dictionary<string, ResourceDictionary>(StringComparer.Ordinal);

        /// <summary>
        /// The colour the system Light or Dark palette gives the key; transparent when the palette
        /// holds none.
        /// </summary>
        public static Color GetDefaultColor(ColorKeys key, string baseOn)
        {
            ResourceDictionary palette = GetDefaultPalette(IsLight(baseOn) ? "light" : "dark");
            return palette != null && palette[key.ToString()] is Color color ? color : Colors.Transparent;
        }

        /// <summary>The default colour of the key for the base of the current theme.</summary>
        public static SolidColorBrush GetDefaultBrush(ColorKeys key)
        {
            var brush = new SolidColorBrush(GetDefaultColor(key, TPTheme.IsDarkTheme() ? "dark" : "light"));
            brush.Freeze();
            return brush;
        }

        /// <summary>Reads "#RGB", "#RRGGBB", "#AARRGGBB", with or without the '#'.</summary>
        public static bool TryGetColorBrush(string value, out SolidColorBrush brush)
        {
            brush = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string text = value.Trim();
            if (!text.StartsWith("#", StringComparison.Ordinal)) text = "#" + text;
            string digits = text.Substring(1);
            if (!(digits.Length == 3 || digits.Length == 4 || digits.Length == 6 || digits.Length == 8) || !digits.All(Uri.IsHexDigit))
                return false;
            try
            {
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(text));
                brush.Freeze();
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keys that name a ColorKeys member in another case take its spelling, and "base" is
        /// lowered when it is light or dark. With <paramref name="rewriteColors"/>, every colour
        /// that reads is written again as #AARRGGBB.
        /// </summary>
        public static Dictionary<string, string> Normalize(Dictionary<string, string> theme, bool rewriteColors)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (theme == null) return result;
            foreach (var pair in theme)
            {
                if (pair.Key == null) continue;
                string key = pair.Key.Trim();
                string value = pair.Value;
                if (Enum.TryParse<ColorKeys>(key, true, out var colorKey) && !int.TryParse(key, out _))
                {
                    key = colorKey.ToString();
                    if (rewriteColors && TryGetColorBrush(value, out var brush))
                        value = Hex(brush.Color);
                }
                else if (key == "base" && value != null)
                {
                    string lowered = value.Trim().ToLowerInvariant();
                    if (lowered is "light" or "dark") value = lowered;
                }
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// The complete theme to write out: every colour key is present (missing or unreadable
        /// ones take the default of the base), under the given name and base.
        /// </summary>
        public static Dictionary<string, string> PrepareForExport(Dictionary<string, string> theme, string displayName, string baseTheme)
        {
            var result = Normalize(theme, true);
            string baseOn = IsLight(baseTheme) ? "light" : "dark";
            result["name"] = displayName;
            result["base"] = baseOn;
            foreach (ColorKeys key in Enum.GetValues(typeof(ColorKeys)))
            {
                string name = key.ToString();
                if (!result.TryGetValue(name, out var value) || !TryGetColorBrush(value, out _))
                    result[name] = Hex(GetDefaultColor(key, baseOn));
            }
            return result;
        }

        /// <summary>The exported theme as one JSON object, "name" and "base" first.</summary>
        public static JObject PrepareForJsonExport(Dictionary<string, string> theme, string displayName, string baseTheme)
        {
            var prepared = PrepareForExport(theme, displayName, baseTheme);
            var json = new JObject
            {
                ["name"] = prepared["name"],
                ["base"] = prepared["base"]
            };
            foreach (var pair in prepared.Where(pair => pair.Key != "name" && pair.Key != "base").OrderBy(pair => pair.Key, StringComparer.Ordinal))
                json[pair.Key] = pair.Value;
            return json;
        }

        /// <summary>
        /// The themes of a theme file, by name. The file holds a list of themes or one theme; a
        /// theme without a name is listed under "Imported theme N". Entries that are not strings
        /// are left out. Throws JsonException when the text is not JSON of that shape.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ParseImport(string json)
        {
            JToken root;
            try
            {
                root = JToken.Parse(json ?? "");
            }
            catch (JsonReaderException e)
            {
                throw new JsonException(e.Message, e);
            }

            IEnumerable<JToken> items = root switch
            {
                JArray array => array,
                JObject single => new[] { single },
                _ => throw new JsonException("A theme file holds a theme object or a list of them.")
            };

            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            int unnamed = 0;
            foreach (JToken item in items)
            {
                if (item is not JObject obj) throw new JsonException("Each theme must be a JSON object.");
                var theme = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JProperty property in obj.Properties())
                {
                    if (property.Value.Type == JTokenType.String)
                        theme[property.Name] = property.Value.Value<string>();
                }
                theme = Normalize(theme, true);
                if (!theme.Keys.Any(key => Enum.TryParse<ColorKeys>(key, out _))) continue;
                string name = theme.TryGetValue("name", out var named) && !string.IsNullOrWhiteSpace(named)
                    ? named
                    : "Imported theme " + (++unnamed);
                result[name] = theme;
            }
            return result;
        }

        private static bool IsLight(string baseOn) => string.Equals(baseOn?.Trim(), "light", StringComparison.OrdinalIgnoreCase);

        private static string Hex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

        private static ResourceDictionary GetDefaultPalette(string baseOn)
        {
            lock (Defaults)
            {
                if (!Defaults.TryGetValue(baseOn, out var palette))
                {
                    try
                    {
                        palette = new ResourceDictionary
                        {
                            Source = new Uri("/MelsaVel;component/Theme/" + (baseOn == "light" ? "LightTheme.xaml" : "DarkTheme.xaml"), UriKind.Relative)
                        };
                    }
                    catch (Exception e) when (e is System.IO.IOException || e is InvalidOperationException)
                    {
                        palette = null;
                    }
                    Defaults[baseOn] = palette;
                }
                return palette;
            }
        }
    }
}

/*
 * Holds a chart colour as a hex string plus a palette index, where 0 to 4 pick one of five
 * Chart{n}ColorBrush resources, -1 marks a custom colour and -999 an index not yet known. Read
 * rebuilds a selection from a settings dictionary and WriteTo stores it back under the same two
 * keys. A selection read with only a hex string keeps index -999 until ResolveForUse matches it
 * against the loaded palette. Brush turns either form into a brush for drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Chart
{
    public sealed class ChartColorSelection
    {
        /// <summary>
        /// The constructor and Set collapse any index other than 0..4 or -1 to this value through
        /// NormalizeIndex, so Index holds only -999, -1 or 0..4.
        /// </summary>
        public const int UnknownIndex = -999;
        public const int CustomIndex = -1;
        public const int PresetCount = 5;
        public string Hex { get; private set; }
        public int Index { get; private set; }

        public ChartColorSelection(string hex, int index)
        {
            Hex = hex ?? "";
            Index = NormalizeIndex(index);
        }

        public SolidColorBrush Brush
        {
            get
            {
                // Custom and unresolved selections draw from Hex; a blank or unparsable Hex gives
                // a transparent brush instead of an exception.
                if (!IsPreset(Index))
                {
                    return TryParseColor(Hex, out var color)
                        ? new SolidColorBrush(color)
                        : Brushes.Transparent;
                }

                return ColorUtils.GetResource($"Chart{Index}ColorBrush");
            }
        }

        public static ChartColorSelection Preset(int index)
        {
            // The Hex is taken from the current resource brush, so a preset written out also
            // records its colour.
            if (!IsPreset(index))
                throw new ArgumentOutOfRangeException(nameof(index));

            return new ChartColorSelection(
                GetHex(ColorUtils.GetResource($"Chart{index}ColorBrush")),
                index);
        }

        public static string GetHex(SolidColorBrush brush)
        {
            // Opaque colours go through ColorUtils.ToHexString; a colour with alpha below 255 uses
            // Color.ToString, which keeps the alpha channel in #AARRGGBB form.
            return brush.Color.A == 255
                ? ColorUtils.ToHexString(brush, false)
                : brush.Color.ToString();
        }

        public void Set(string hex, int index)
        {
            Hex = hex ?? "";
            Index = NormalizeIndex(index);
        }

        public ChartColorSelection Copy()
        {
            return new ChartColorSelection(Hex, Index);
        }

        public static ChartColorSelection Read(IDictionary<string, object> data,
                                               string hexKey,
                                               string indexKey,
                                               int defaultIndex)
        {
            // A missing index key and a value that ParseIndex rejects both end up as -999 here.
            var index = data.TryGetValue(indexKey, out var indexValue)
                ? ParseIndex(indexValue)
                : UnknownIndex;
            var hasHex = data.TryGetValue(hexKey, out var hexValue) && hexValue is string;
            var hex = hasHex ? (string)hexValue : "";

            if (index != UnknownIndex)
                return new ChartColorSelection(hex, index);

            // When neither key is usable, the caller's preset is used, which throws
            // ArgumentOutOfRangeException if defaultIndex is not 0..4.
            if (!hasHex)
                return Preset(defaultIndex);

            // An empty Hex means "palette colour at position 0".
            if (hex.Length == 0)
                return Preset(0);

            return new ChartColorSelection(hex, UnknownIndex);
        }

        public bool ResolveForUse()
        {
            // Returns false and leaves Index as it is when the index is already known, when no WPF
            // Application is running, or when any palette brush is missing or is not a
            // SolidColorBrush.
            if (Index != UnknownIndex || Application.Current == null)
                return false;

            var colors = new List<Color>();
            for (var index = 0; index < PresetCount; index++)
            {
                var brush = Application.Current.TryFindResource($"Chart{index}ColorBrush") as SolidColorBrush;
                if (brush == null)
                    return false;

                colors.Add(brush.Color);
            }

            // IndexOf gives -1 for a colour outside the palette, which equals CustomIndex. For
            // example, a Hex matching palette entry 2 resolves to 2, while any other parsable
            // colour and an unparsable Hex both resolve to -1.
            Index = TryParseColor(Hex, out var parsedColor)
                ? colors.IndexOf(parsedColor)
                : CustomIndex;

            return true;
        }

        public void WriteTo(IDictionary<string, object> data, string hexKey, string indexKey)
        {
            data[hexKey] = Hex;
            data[indexKey] = Index;
        }

        private static bool IsPreset(int index)
        {
            return index >= 0 && index < PresetCount;
        }

        private static int NormalizeIndex(int index)
        {
            return IsPreset(index) || index == CustomIndex ? index : UnknownIndex;
        }

        private static int ParseIndex(object value)
        {
            // Stored numbers may arrive as decimal or as any primitive numeric type. Both paths
            // accept only whole values from -999 up to 4, so 2.0 gives 2, while 2.5 or 7 give
            // -999.
            if (value is decimal decimalValue &&
                decimalValue >= UnknownIndex &&
                decimalValue < PresetCount &&
                decimalValue == decimal.Truncate(decimalValue))
            {
                return NormalizeIndex((int)decimalValue);
            }

            if (value is sbyte ||
                value is byte ||
                value is short ||
                value is ushort ||
                value is int ||
                value is uint ||
                value is long ||
                value is ulong ||
                value is float ||
                value is double)
            {
                // Converting to double lets one range test cover every integer width. Values
                // outside the range return -999 before the int cast, so large long or ulong values
                // never wrap.
                var number = Convert.ToDouble(value);
                return number >= UnknownIndex &&
                    number < PresetCount &&
                    number == Math.Truncate(number)
                        ? NormalizeIndex((int)number)
                        : UnknownIndex;
            }

            return UnknownIndex;
        }

        private static bool TryParseColor(string hex, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(hex))
                return false;

            // Only FormatException and NotSupportedException become false; any other exception
            // from ColorConverter propagates.
            try
            {
                // Accepts named colours and hexadecimal values.
                color = (Color)ColorConverter.ConvertFromString(hex);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }
    }
}

/*
 * Converts values to and from text for the Redis driver: quoting of command arguments, whitespace
 * trimming, integer parsing, and rendering a JsonElement as a property-list style description.
 * Describe recurses through DescribeItem. Numbers go through DescribeNumber and FormatDouble, keys
 * and scalars are quoted with PlistQuote, and object keys are ordered with FoundationCompare over
 * NFD-decomposed text. All helpers are static and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelsaVel.Source.Drivers.RedisDB
{
    internal static class RDQuote
    {
        /// <summary>
        /// The value must not be null. Examples: he said "hi" becomes "he said \"hi\"", while
        /// C:\dir\ (trailing backslash, no \" inside) becomes 'C:\dir\' with any single quote
        /// doubled, as in 'it''s\'. A trailing backslash together with a \" elsewhere still takes
        /// the double-quote path.
        /// </summary>
        public static string DoubleQuote(string value)
        {
            // Only double quotes are escaped. A backslash already in the value is copied
            // unchanged; one at the end would escape the closing quote, so such a value is
            // single-quoted instead.
            if (value.EndsWith('\\') && !value.Contains("\\\""))
                return "'" + value.Replace("'", "''") + "'";
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// An empty string becomes "" so the argument is not lost. Any space, tab, CR, LF, double
        /// or single quote forces DoubleQuote, so a b becomes "a b" while foo stays foo.
        /// </summary>
        public static string AddQuoteIfNeeded(string value)
        {
            if (value.Length == 0) return DoubleQuote(value);
            if (value.Contains(" ") || value.Contains("\t") || value.Contains("\n")
                || value.Contains("\r") || value.Contains("\"")) return DoubleQuote(value);
            if (value.Contains("'")) return DoubleQuote(value);
            return value;
        }

        // Trims tabs and Unicode space separators from both ends.
        public static string TrimWhitespaces(string value)
        {
            bool IsWhitespace(char c)
            {
                return c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
            }

            // Line feeds and carriage returns are not in the trim set, so " a\n" trims to "a\n".
            int start = 0, end = value.Length;
            while (start < end && IsWhitespace(value[start])) start += 1;
            while (end > start && IsWhitespace(value[end - 1])) end -= 1;
            return value.Substring(start, end - start);
        }

        /// <summary>
        /// Accepts only an optional sign and digits under the invariant culture: "+42" gives 42. "
        /// 42", "1,000", "", null and values beyond the long range all give null.
        /// </summary>
        public static long? ParseInt(string value)
        {
            long number;
            if (!long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            return number;
        }

        /// <summary>
        /// Orders strings by Unicode code point after canonical decomposition, treating a surrogate
        /// pair as one code point, so the order is case-sensitive and not culture-aware: "B" sorts
        /// before "a". Example: "é" decomposes to "e" plus U+0301, so it sorts before "f" and after
        /// "e". Against "e", the extra U+0301 left over decides the final length comparison.
        /// Returns a negative, zero or positive int, as Comparer.Create expects.
        /// </summary>
        internal static int FoundationCompare(string a, string b)
        {
            string x = Decomposed(a);
            string y = Decomposed(b);
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                int u = char.IsSurrogatePair(x, i) ? char.ConvertToUtf32(x, i) : x[i];
                int v = char.IsSurrogatePair(y, j) ? char.ConvertToUtf32(y, j) : y[j];
                if (u != v) return u.CompareTo(v);
                // Steps two UTF-16 units past a code point above U+FFFF, so its low surrogate is
                // never compared on its own.
                i += u > 0xFFFF ? 2 : 1;
                j += v > 0xFFFF ? 2 : 1;
            }
            // When one string is a prefix of the other, the one with units left over sorts later;
            // both remainders being zero means equal.
            return (x.Length - i).CompareTo(y.Length - j);
        }

        /// <summary>
        /// On failure the whole string, not just the offending character, is compared undecomposed.
        /// </summary>
        private static string Decomposed(string value)
        {
            try { return value.Normalize(NormalizationForm.FormD); }
            catch (ArgumentException) { return value; } // lone surrogates are passed through
        }


        /// <summary>
        /// Top-level strings come back unquoted, and top-level true/false come back as "1"/"0".
        /// Only values nested in an array or object are quoted, by DescribeItem.
        /// </summary>
        public static string Describe(JsonElement element)
        {
            return Describe(element, level: 0);
        }

        /// <summary>
        /// level sets the indentation at four spaces per step. Example: [1,"a b"] at level 0
        /// renders as "(\n    1,\n    \"a b\"\n)", and {"b":true,"a":"x"} renders as "{\n    a =
        /// x;\n    b = 1;\n}". Null and any other kind give "&lt;null&gt;".
        /// </summary>
        private static string Describe(JsonElement element, int level)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? "";
                case JsonValueKind.Number:
                    return DescribeNumber(element.GetRawText());
                case JsonValueKind.True:
                    return "1";
                case JsonValueKind.False:
                    return "0";
                case JsonValueKind.Array:
                {
                    // A nested collection is placed after its item prefix and also starts with its
                    // own indent. Its opening bracket therefore carries both indents, while its
                    // closing bracket carries only its own. An empty array renders as "(\n)".
                    string indent = new string(' ', 4 * level);
                    List<string> items = element.EnumerateArray()
                        .Select(e => new string(' ', 4 * (level + 1)) + DescribeItem(e, level + 1))
                        .ToList();
                    // The last item ends with a bare newline; every other item ends with ",\n".
                    return indent + "(\n" + string.Concat(items.Select((item, i) => item + (i < items.Count - 1 ? ",\n" : "\n"))) + indent + ")";
                }
                case JsonValueKind.Object:
                {
                    string indent = new string(' ', 4 * level);
                    // Keys are sorted by code point after decomposition (not localized).
                    // Duplicate keys keep the first value.
                    Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
                    List<string> keys = new List<string>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        if (!values.ContainsKey(property.Name))
                        {
                            values[property.Name] = property.Value;
                            keys.Add(property.Name);
                        }
                    }
                    // Keys are already unique here, so the output order depends only on
                    // FoundationCompare.
                    IEnumerable<string> lines = keys
                        .OrderBy(key => key, Comparer<string>.Create(FoundationCompare))
                        .Select(key =>
                            new string(' ', 4 * (level + 1)) + PlistQuote(key) + " = " + DescribeItem(values[key], level + 1) + ";\n");
                    return indent + "{\n" + string.Concat(lines) + indent + "}";
                }
                default:
                    return "<null>";
            }
        }

        private static string DescribeItem(JsonElement element, int level)
        {
            // Nested collections are written unquoted; scalar values are quoted.
            if (element.ValueKind == JsonValueKind.Object || element.ValueKind == JsonValueKind.Array)
            {
                return Describe(element, level);
            }
            return PlistQuote(Describe(element, level));
        }

        /// <summary>
        /// Output is left bare only for non-empty runs of ASCII letters and digits, so "abc1" stays
        /// as it is while "a_b", "" and "1.5" get quotes. Inside quotes, NUL is dropped and the
        /// listed control characters get backslash escapes. Other ASCII, CR included, is copied as
        /// is. Each non-ASCII UTF-16 unit becomes \U plus four lowercase hex digits, so "é" gives
        /// "\U00e9" and a surrogate pair yields two escapes.
        /// </summary>
        private static string PlistQuote(string value)
        {
            if (value.Length > 0 && value.All(c => c < 0x80 && char.IsLetterOrDigit(c)))
            {
                return value;
            }
            StringBuilder builder = new StringBuilder("\"");
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\0': break;
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\u0007': builder.Append("\\a"); break;
                    case '\u0008': builder.Append("\\b"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\u000B': builder.Append("\\v"); break;
                    case '\u000C': builder.Append("\\f"); break;
                    default:
                        if (character < 128)
                        {
                            builder.Append(character);
                        }
                        else
                        {
                            builder.Append("\\U").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        break;
                }
            }
            return builder.Append('"').ToString();
        }

        // Plain integers are printed as they are; numbers with at most 17
        // significant digits go through Double; longer ones are kept as exact
        // decimal digits, cut to the UInt128 range.
        private static string DescribeNumber(string raw)
        {
            bool negative = raw.StartsWith("-", StringComparison.Ordinal);
            int exponentIndex = raw.IndexOfAny(new char[] { 'e', 'E' });
            // The exponent text, sign included, may be at most four characters long: "1e1234"
            // passes this check, but "1e+1234" throws.
            if (exponentIndex >= 0 && raw.Length - exponentIndex - 1 > 4)
                throw new FormatException("Number exponent out of range: " + raw);
            string magnitude = negative ? raw.Substring(1) : raw;
            int exponentIndex2 = magnitude.IndexOfAny(new char[] { 'e', 'E' });
            string mantissa = exponentIndex2 < 0 ? magnitude : magnitude.Substring(0, exponentIndex2);
            int dotIndex = mantissa.IndexOf('.');
            string integerPart = dotIndex < 0 ? mantissa : mantissa.Substring(0, dotIndex);
            string fractionalPart = dotIndex < 0 ? "" : mantissa.Substring(dotIndex + 1);

            // Fast path: plain integers.
            if (dotIndex < 0 && exponentIndex2 < 0)
            {
                // Integers that fit a long print unchanged, and larger positive ones up to the
                // ulong maximum also print exactly. "-0" becomes "0" here. Everything else falls
                // through to the digit-count test.
                long integer;
                if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer))
                    return integer.ToString(CultureInfo.InvariantCulture);
                ulong magnitudeValue;
                if (!negative && ulong.TryParse(magnitude, NumberStyles.None, CultureInfo.InvariantCulture, out magnitudeValue))
                    return magnitudeValue.ToString(CultureInfo.InvariantCulture);
            }

            // A literal with at most 17 significant digits goes through Double.
            int significantDigits = (integerPart == "0" ? 0 : integerPart.Length) + fractionalPart.Length;
            // Leading zeros of the fraction are counted, so "0.000001" counts 6, while an integer
            // part of exactly "0" counts none. "99999999999999999999" (20 digits, beyond ulong)
            // skips Double and stays exact.
            if (significantDigits <= 17)
            {
                double number;
                // Overflow gives "-inf" for negative input and throws for positive input such as
                // "1e400". A value that underflows to zero, such as "1e-400", prints "0" or "-0"
                // according to the sign in the text.
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number))
                {
                    if (negative) return "-inf";
                    throw new FormatException("Number out of range: " + raw);
                }
                if (number != 0) return FormatDouble(number);
                return negative ? "-0" : "0";
            }

            // Value = decimal digits × 10^exponent10, with trailing fraction zeros folded in.
            int exponent10 = (exponentIndex2 < 0 ? 0 : int.Parse(magnitude.Substring(exponentIndex2 + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture))
                             - fractionalPart.Length;
            // Example: "1.234567890123456789" has 19 significant digits, so exponent10 is -18 and
            // digits is "1234567890123456789". The split below puts the point after one digit and
            // reproduces the input exactly.
            string digits = (integerPart + fractionalPart).TrimStart('0');
            const string maxUDigits = "340282366920938463463374607431768211455"; // UInt128.Max
            // Digits past the 39-digit UInt128 maximum are cut off, not rounded, and each cut
            // raises exponent10 by one. Equal-length digit strings compare ordinally in numeric
            // order.
            while (digits.Length > maxUDigits.Length || (digits.Length == maxUDigits.Length && string.CompareOrdinal(digits, maxUDigits) > 0))
            {
                digits = digits.Substring(0, digits.Length - 1);
                exponent10++;
            }
            // The range is checked after truncation, so a long mantissa can raise a too-small
            // exponent back into range.
            if (exponent10 < -128 || exponent10 > 127)
                throw new FormatException("Number out of the decimal range: " + raw);
            // Once the exponent is in range, an all-zero mantissa such as
            // "-0.000000000000000000000" prints "0", dropping the sign.
            if (digits.Length == 0) return "0";
            string unsignedString;
            if (exponent10 >= 0)
            {
                unsignedString = digits + new string('0', exponent10);
            }
            else
            {
                // A split of zero or less means the value is below 1: "0.000000000000000000123"
                // has digits "123" and exponent10 -21, so split is -18 and 18 zeros follow "0.".
                int split = digits.Length + exponent10;
                unsignedString = split > 0
                    ? digits.Substring(0, split) + "." + digits.Substring(split)
                    : "0." + new string('0', -split) + digits;
                unsignedString = unsignedString.TrimEnd('0').TrimEnd('.');
            }
            return (negative ? "-" : "") + unsignedString;
        }

        // Prints 16 significant digits with trailing zeros trimmed, in
        // exponent form ("e+NN"/"e-NN") when the exponent is >= 16 or below -4.
        private static string FormatDouble(double number)
        {
            // "E15" yields one digit, a point, 15 more digits and a signed three-digit exponent,
            // so 0.1 gives "1.000000000000000E-001" and digits always holds 16 characters.
            string roundTrip = number.ToString("E15", CultureInfo.InvariantCulture);
            string sign = roundTrip.StartsWith("-", StringComparison.Ordinal) ? "-" : "";
            int exponentIndex = roundTrip.IndexOf('E');
            string digits = roundTrip.Substring(sign.Length, exponentIndex - sign.Length).Replace(".", "");
            int exponent = int.Parse(roundTrip.Substring(exponentIndex + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            string fixedForm;
            if (exponent < -4 || exponent >= 16)
            {
                // 1e16 prints "1e+16" and 0.00001 prints "1e-05"; the exponent is written with at
                // least two digits.
                string mantissa = (digits.Substring(0, 1) + "." + digits.Substring(1)).TrimEnd('0').TrimEnd('.');
                return sign + mantissa + "e" + (exponent < 0 ? "-" : "+") + Math.Abs(exponent).ToString("00", CultureInfo.InvariantCulture);
            }
            // In fixed form the point goes after exponent+1 digits: 123.5 gives "123" + "." +
            // "5000000000000", trimmed to "123.5". For exponent 15 the point lands at the end and
            // is removed, so 1e15 prints "1000000000000000".
            fixedForm = exponent >= 0
                ? digits.Substring(0, exponent + 1) + "." + digits.Substring(exponent + 1)
                : "0." + new string('0', -exponent - 1) + digits;
            return sign + fixedForm.TrimEnd('0').TrimEnd('.');
        }
    }
}

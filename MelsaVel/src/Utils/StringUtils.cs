using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using StringScore;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// Text helpers the drivers and screens share: quoting, encoding for URIs and JSON, trimming
    /// and the find/replace matching of the grids.
    /// </summary>
    public static class StringUtils
    {
        #region Quoting

        /// <summary>"value", with a double quote inside doubled.</summary>
        public static string DoubleQuote(string value)
        {
            return MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils.AddDoubleQuote(value);
        }

        /// <summary>
        /// Doubles embedded single quotes and wraps the value; null becomes an empty quoted literal, so
        /// "O'Neil" becomes 'O''Neil'.
        /// </summary>
        public static string SingleQuote(string value)
        {
            return MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils.AddSingleQuote(value);
        }

        /// <summary>`value`, with a backtick inside doubled.</summary>
        public static string Backtick(string value)
        {
            return MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils.AddBacktickQuote(value);
        }

        /// <summary>[value], with a closing bracket inside doubled.</summary>
        public static string Bracket(string value)
        {
            return MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils.AddSquareBracketQuote(value);
        }

        /// <summary>The value between two of the given quote, with that quote inside doubled.</summary>
        public static string Bracket(string value, string quote)
        {
            return quote + (value ?? "").Replace(quote, quote + quote) + quote;
        }

        /// <summary>The value as a JSON string literal.</summary>
        public static string JsonDoubleQuote(string value)
        {
            return JsonSerializer.Serialize(value ?? "", new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        #endregion

        #region URIs

        /// <summary>Percent-encodes every character that is not unreserved in a URI.</summary>
        public static string EscapeUriString(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Percent-encodes a URI query value (a space becomes %20, which libpq decodes; '+' it
        /// would not).
        /// </summary>
        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        #endregion

        #region Cutting

        public static string DropFirst(string value, int count = 1)
        {
            return value.Length <= count ? "" : value.Substring(count);
        }

        public static string DropLast(string value, int count = 1)
        {
            return value.Length <= count ? "" : value.Substring(0, value.Length - count);
        }

        public static IEnumerable<T> DropFirst<T>(IEnumerable<T> values, int count = 1)
        {
            return values.Skip(count);
        }

        public static string RemoveSemiColonIfNeeded(string value)
        {
            return value.TrimEnd().TrimEnd(';');
        }

        /// <summary>
        /// The text after the comments and white space it starts with: -- and /* */ comments,
        /// and # comments on MySQL-like servers.
        /// </summary>
        public static string TrimComment(string value, bool isMySqlLike)
        {
            int i = 0;
            while (i < value.Length)
            {
                if (char.IsWhiteSpace(value[i]))
                {
                    i++;
                }
                else if (value[i] == '-' && i + 1 < value.Length && value[i + 1] == '-' || isMySqlLike && value[i] == '#')
                {
                    int end = value.IndexOf('\n', i);
                    i = end < 0 ? value.Length : end + 1;
                }
                else if (value[i] == '/' && i + 1 < value.Length && value[i + 1] == '*')
                {
                    int end = value.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? value.Length : end + 2;
                }
                else
                {
                    break;
                }
            }
            return value.Substring(i);
        }

        #endregion

        #region Parsing

        public static int ToInt(string value)
        {
            return int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }

        public static bool IsInt(string value)
        {
            return long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        public static bool IsDouble(string value)
        {
            return double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        public static bool IsBool(string value)
        {
            var text = value?.Trim().ToLowerInvariant();
            return text == "true" || text == "false";
        }

        /// <summary>
        /// The major version in a server's version text: "PostgreSQL 16.1" gives 16 and
        /// "PostgreSQL 9.6.2" gives 9; 0 when there is no number.
        /// </summary>
        public static int GetPGVersion(string version)
        {
            var match = Regex.Match(version ?? "", @"(\d+)(\.\d+)*");
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) ? major : 0;
        }

        /// <summary>
        /// A list written as ['a','b'] (or with double quotes, or bare words) to its items; a
        /// doubled or backslash-escaped quote inside an item stands for the quote.
        /// </summary>
        public static List<string> ToListOfString(string value)
        {
            var items = new List<string>();
            var text = (value ?? "").Trim();
            if (text.StartsWith("[")) text = text.Substring(1);
            if (text.EndsWith("]")) text = text.Substring(0, text.Length - 1);
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) break;
                var item = new StringBuilder();
                char quote = text[i];
                if (quote == '\'' || quote == '"')
                {
                    i++;
                    while (i < text.Length)
                    {
                        char c = text[i];
                        if (c == '\\' && i + 1 < text.Length) { item.Append(text[i + 1]); i += 2; continue; }
                        if (c == quote)
                        {
                            if (i + 1 < text.Length && text[i + 1] == quote) { item.Append(quote); i += 2; continue; }
                            i++;
                            break;
                        }
                        item.Append(c);
                        i++;
                    }
                    while (i < text.Length && text[i] != ',') i++;
                }
                else
                {
                    int end = text.IndexOf(',', i);
                    if (end < 0) end = text.Length;
                    item.Append(text.Substring(i, end - i).Trim());
                    i = end;
                }
                items.Add(item.ToString());
                i++;
            }
            return items;
        }

        /// <summary>A search word without its ^ (start) and $ (end) anchors.</summary>
        public static string GetPattern(string word)
        {
            if (word.StartsWith("^")) word = word.Substring(1);
            if (word.EndsWith("$")) word = word.Substring(0, word.Length - 1);
            return word;
        }

        #endregion

        #region Matching

        /// <summary>How well the text matches the abbreviation typed (0 is no match).</summary>
        public static double Score(string value, string keyword)
        {
            return ScoreSharp.score(value, keyword);
        }

        /// <summary>
        /// Whether the text fits the find operator: Contains, Not contains, Has prefix or Has
        /// suffix (anything else compares the whole text).
        /// </summary>
        public static bool Match(string text, string keyword, string op, bool matchCases)
        {
            var comparison = matchCases ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (op)
            {
                case "Contains": return text.Contains(keyword, comparison);
                case "Not contains": return !text.Contains(keyword, comparison);
                case "Has prefix": return text.StartsWith(keyword, comparison);
                case "Has suffix": return text.EndsWith(keyword, comparison);
                default: return string.Equals(text, keyword, comparison);
            }
        }

        /// <summary>
        /// The text with the matched part replaced: every occurrence for Contains, the start for
        /// Has prefix, the end for Has suffix, the whole text for an exact match. Text that does
        /// not match, or Not contains, comes back unchanged.
        /// </summary>
        public static string Replace(string text, string from, string to, string op, bool matchCases)
        {
            if (!Match(text, from, op, matchCases)) return text;
            var comparison = matchCases ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (op)
            {
                case "Contains": return from.Length == 0 ? text : text.Replace(from, to, comparison);
                case "Not contains": return text;
                case "Has prefix": return to + text.Substring(from.Length);
                case "Has suffix": return text.Substring(0, text.Length - from.Length) + to;
                default: return to;
            }
        }

        /// <summary>The text with length characters from start put in place by the value.</summary>
        public static string Replace(string text, int start, int length, string value)
        {
            return text.Remove(start, length).Insert(start, value ?? "");
        }

        #endregion

        #region Sizes and native text

        /// <summary>A byte count with its unit in steps of 1000: 1500000 gives "1.5 MB".</summary>
        public static string FormatSize(long count)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = count;
            int i = 0;
            while (Math.Abs(size) >= 1000 && i < units.Length - 1)
            {
                size /= 1000;
                i++;
            }
            return size.ToString(i == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[i];
        }

        /// <summary>The text as a NUL-terminated UTF-8 buffer that FreeUtf8Pointer releases.</summary>
        public static IntPtr EncodeToPointer(string value)
        {
            return value == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(value);
        }

        public static void FreeUtf8Pointer(IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeCoTaskMemUTF8(pointer);
            }
        }

        #endregion
    }
}

/*
 * Extension forms of StringUtils helpers: each method passes its arguments unchanged to the
 * StringUtils method of the same name, so null handling and results are those of StringUtils.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Utils
{
    /// <summary>
    /// The StringUtils helpers that are also called on the text itself ("name".DoubleQuote()).
    /// They stand apart because "using static StringUtils" brings no extension method in by its
    /// plain name.
    /// </summary>
    public static class StringUtilsExtensions
    {
        public static string DoubleQuote(this string value) => StringUtils.DoubleQuote(value);
        public static string SingleQuote(this string value) => StringUtils.SingleQuote(value);
        public static string Backtick(this string value) => StringUtils.Backtick(value);
        /// <summary>
        /// A null receiver is allowed here: it is serialized as an empty JSON string literal.
        /// </summary>
        public static string JsonDoubleQuote(this string value) => StringUtils.JsonDoubleQuote(value);
        public static string EscapeUriString(this string value) => StringUtils.EscapeUriString(value);
        /// <summary>
        /// Called on null this throws, since StringUtils.DropFirst reads value.Length; "ab" gives
        /// "b", and "a" gives an empty string.
        /// </summary>
        public static string DropFirst(this string value, int count = 1) => StringUtils.DropFirst(value, count);
        public static string DropLast(this string value, int count = 1) => StringUtils.DropLast(value, count);
        /// <summary>
        /// A null receiver gives an empty list; "['a', b]" gives the items a and b.
        /// </summary>
        public static List<string> ToListOfString(this string value) => StringUtils.ToListOfString(value);
        public static double Score(this string value, string keyword) => StringUtils.Score(value, keyword);
        public static bool Match(this string text, string keyword, string op, bool matchCases) => StringUtils.Match(text, keyword, op, matchCases);
        /// <summary>
        /// With op "Has prefix", "abc".Replace("a", "x", op, false) gives "xbc".
        /// </summary>
        public static string Replace(this string text, string from, string to, string op, bool matchCases) => StringUtils.Replace(text, from, to, op, matchCases);
        public static string Replace(this string text, int start, int length, string value) => StringUtils.Replace(text, start, length, value);
    }
}

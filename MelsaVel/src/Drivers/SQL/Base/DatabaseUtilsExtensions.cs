using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>
    /// The DatabaseUtils helpers that are also called on the value itself ("name".AddDoubleQuote()).
    /// They stand apart because "using static DatabaseUtils" brings no extension method in by its
    /// plain name.
    /// </summary>
    public static class DatabaseUtilsExtensions
    {
        public static string AddDoubleQuote(this string value) => DatabaseUtils.AddDoubleQuote(value);
        public static string AddBacktickQuote(this string value) => DatabaseUtils.AddBacktickQuote(value);
        public static string AddSingleQuote(this string value) => DatabaseUtils.AddSingleQuote(value);
        public static string AddQuote(this string value, string quote = "'") => DatabaseUtils.AddQuote(value, quote);
        public static string AddEscapeQuote(this string value) => DatabaseUtils.AddEscapeQuote(value);
        public static string RemoveQuoteAndEscape(this string value) => DatabaseUtils.RemoveQuoteAndEscape(value);
        public static string RemoveQuoteIfNeeded(this string value) => DatabaseUtils.RemoveQuoteIfNeeded(value);
        public static bool IsNumericLiteral(this string value) => DatabaseUtils.IsNumericLiteral(value);
        public static string AddDoubleQuoteColumns(this IEnumerable<string> columns) => DatabaseUtils.AddDoubleQuoteColumns(columns);
        public static string AddBacktickQuoteColumns(this IEnumerable<string> columns) => DatabaseUtils.AddBacktickQuoteColumns(columns);
        public static List<string> Trim(this List<string> values) => DatabaseUtils.Trim(values);
    }
}

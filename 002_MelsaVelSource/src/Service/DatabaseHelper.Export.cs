using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Rows written out as text: CSV lines, JSON objects and SQL insert statements, for the
    /// exports and for copying rows.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// One CSV line of the row's values in the columns' order. A non-empty `quote` wraps each
        /// value (quotes inside are doubled); numbers of numeric columns use `decimalSeparator`;
        /// NULL is written as NULL, or as nothing with `nullToEmpty`; `lineBreakToSpace` turns
        /// line breaks into spaces. With `markVerbatim` (copying rows for pasting back), a value
        /// that reads NULL but is text gets a leading quote, so a paste keeps it as text.
        /// </summary>
        public static string GetCSVLine(RowInterface row, List<ColumnInterface> columns, string quote = "\"", string delimiter = ",",
            string decimalSeparator = ".", bool nullToEmpty = false, bool lineBreakToSpace = false, bool markVerbatim = false)
        {
            var fields = new List<string>(columns.Count);
            foreach (var column in columns)
            {
                string value = row.Raw(column.Index);
                if (value == null)
                {
                    fields.Add(nullToEmpty ? "" : "NULL");
                    continue;
                }
                if (decimalSeparator != "." && column.IsNumeric())
                {
                    value = value.Replace(".", decimalSeparator);
                }
                if (lineBreakToSpace)
                {
                    value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                }
                if (!string.IsNullOrEmpty(quote))
                {
                    value = quote + value.Replace(quote, quote + quote) + quote;
                }
                else if (markVerbatim && value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    value = "\"" + value;
                }
                fields.Add(value);
            }
            return string.Join(delimiter, fields);
        }

        /// <summary>
        /// The row as one JSON object, keyed by column name: numbers and booleans of numeric and
        /// boolean columns as JSON numbers and booleans, JSON columns as the documents they hold,
        /// NULL as null, the rest as strings.
        /// </summary>
        public static string GetJSONLine(DatabaseService databaseSv, RowInterface row, List<ColumnInterface> columns, bool indented = true)
        {
            var json = new JObject();
            foreach (var column in columns)
            {
                json[column.Name] = JsonValue(row.Raw(column.Index), column);
            }
            return json.ToString(indented ? Formatting.Indented : Formatting.None);
        }

        private static JToken JsonValue(string value, ColumnInterface column)
        {
            if (value == null) return JValue.CreateNull();
            if (column.IsBool())
            {
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("t", StringComparison.OrdinalIgnoreCase)) return new JValue(true);
                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("f", StringComparison.OrdinalIgnoreCase)) return new JValue(false);
            }
            if (column.IsNumeric())
            {
                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return new JValue(integer);
                if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return new JValue(number);
            }
            if (column.IsJson())
            {
                try
                {
                    return JToken.Parse(value);
                }
                catch (JsonReaderException)
                {
                    // Text that is not JSON stays a string.
                }
            }
            return new JValue(value);
        }

        /// <summary>
        /// The rows as insert statements of the database's dialect into `item`, one statement a
        /// line, each ending with a semicolon; nothing follows the last line.
        /// </summary>
        public static void WriteSQLLinesToWriter(TextWriter writer, DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            bool first = true;
            foreach (var row in rows)
            {
                foreach (var statement in databaseSv.database.InsertRowQuery(item, row, columns))
                {
                    if (!first) writer.WriteLine();
                    first = false;
                    var text = statement.TrimEnd();
                    writer.Write(text.EndsWith(";", StringComparison.Ordinal) ? text : text + ";");
                }
            }
        }

        /// <summary>The row as one JSON object (see GetJSONLine).</summary>
        public static string GetJSONString(RowInterface row, List<ColumnInterface> columns, bool indented = true)
            => GetJSONLine(null, row, columns, indented);

        /// <summary>The rows as insert statements of the database's dialect, one a line.</summary>
        public static string GetSQLLines(DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            using var writer = new StringWriter();
            WriteSQLLinesToWriter(writer, databaseSv, item, rows, columns);
            return writer.ToString();
        }

        /// <summary>
        /// The rows' stored values in the columns' order (NULL as null), as the drivers' multi-row
        /// insert takes them.
        /// </summary>
        public static List<List<string>> ConvertRowsToValues(DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            return rows.Select(row => columns.Select(column => row.Raw(column.Index)).ToList()).ToList();
        }

        /// <summary>
        /// The insert statements of imported values (one list a row, in the columns' order) into
        /// `item`, in the database's dialect, with the chosen handling of duplicate keys.
        /// </summary>
        public static List<string> GetSQLQuery(DatabaseService databaseSv, SQLItem item, List<List<string>> rows, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            return databaseSv.database.InsertRowsQuery(item, rows, columns, onDuplicate);
        }

        /// <summary>The statements that create the new item (a table an import creates).</summary>
        public static List<string> GenerateInsertItemQueries(SQLItem item)
        {
            return item.Database.InsertItemQuery(item);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// Rows written out as the copy menus and the export windows write them: CSV/TSV lines, JSON
    /// objects, and INSERT statements in the driver's own quoting.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// One row as a delimited line, with the values the grid shows (edits included). Every
        /// value is put in <paramref name="quote"/> (doubled inside; an empty quote writes it
        /// bare unless it holds the delimiter, a double quote or a line break: then it goes in
        /// double quotes), a null is written as NULL or, with <paramref name="nullToEmpty"/>, as nothing;
        /// numbers take <paramref name="decimalChar"/> as their decimal mark, and
        /// <paramref name="lineBreakToSpace"/> turns line breaks into spaces. With
        /// <paramref name="markVerbatim"/> (rows copied to be pasted back), a bare value that reads
        /// NULL or starts with a quote gets a leading quote, which the paste strips and which
        /// keeps it as text. The defaults give the tab-separated, quoted lines the row duplication
        /// parses back.
        /// </summary>
        public static string GetCSVLine(RowInterface row, List<ColumnInterface> columns, string quote = "\"", string delimiter = "\t",
            string decimalChar = ".", bool nullToEmpty = false, bool lineBreakToSpace = false, bool markVerbatim = false)
        {
            var values = new List<string>(columns.Count);
            foreach (ColumnInterface column in columns)
            {
                string value = row.LastRaw(column.Index);
                if (value == null)
                {
                    values.Add(nullToEmpty ? "" : "NULL");
                    continue;
                }
                if (lineBreakToSpace)
                {
                    value = value.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
                }
                if (!string.IsNullOrEmpty(decimalChar) && decimalChar != "." && column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value))
                {
                    value = value.Replace(".", decimalChar);
                }
                if (string.IsNullOrEmpty(quote) && markVerbatim
                    && (value.Equals("NULL", StringComparison.OrdinalIgnoreCase) || value.StartsWith("\"", StringComparison.Ordinal)))
                {
                    value = "\"" + value;
                }
                // No quote is the export's "quote if needed": a value that would break the line
                // (the delimiter, a double quote, a line break) is still put in double quotes.
                bool needsQuote = string.IsNullOrEmpty(quote) && (value.Contains(delimiter) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0);
                values.Add(DatabaseUtils.AddQuote(value, needsQuote ? "\"" : quote));
            }
            return string.Join(delimiter, values);
        }

        /// <summary>A row of a table export as a CSV line (see GetCSVLine).</summary>
        public static string GetCSVData(RowInterface row, List<ColumnInterface> columns, string quote, string delimiter, string decimalChar,
            bool nullToEmpty, bool lineBreakToSpace)
        {
            return GetCSVLine(row, columns, quote, delimiter, decimalChar, nullToEmpty, lineBreakToSpace);
        }

        /// <summary>
        /// One row as a JSON object keyed by column name: null stays null, numbers and booleans
        /// are written as such, a JSON column's valid value is embedded as it is, and everything
        /// else is a string. <paramref name="indented"/> puts each member on its own line (the
        /// copies and the result exports); without it the object takes one line, as the large
        /// streamed exports write it.
        /// </summary>
        public static string GetJSONString(RowInterface row, List<ColumnInterface> columns, bool indented = true)
        {
            return JSONObject(row, columns, indented, false);
        }

        /// <summary>
        /// A row of the session's grid or export as a JSON object (see GetJSONString). The
        /// document stores (MongoDB, Elasticsearch, DynamoDB) give their nested documents and
        /// arrays as JSON text in any column, so there those are embedded as they are.
        /// </summary>
        public static string GetJSONLine(DatabaseService databaseSv, RowInterface row, List<ColumnInterface> columns, bool indented = true)
        {
            var driver = databaseSv?.database?.Driver() ?? SQLDriver.Unknown;
            bool documents = driver == SQLDriver.MongoDB || driver == SQLDriver.ElasticSearch || driver == SQLDriver.DynamoDB;
            return JSONObject(row, columns, indented, documents);
        }

        private static string JSONObject(RowInterface row, List<ColumnInterface> columns, bool indented, bool embedDocuments)
        {
            var members = columns.Select(column => TPJson.Quote(column.Name ?? "") + (indented ? ": " : ":")
                + JSONValue(column, row.LastRaw(column.Index), embedDocuments)).ToList();
            if (members.Count == 0) return "{}";
            return indented
                ? "{" + Environment.NewLine + "  " + string.Join("," + Environment.NewLine + "  ", members) + Environment.NewLine + "}"
                : "{" + string.Join(",", members) + "}";
        }

        private static string JSONValue(ColumnInterface column, string value, bool embedDocuments)
        {
            if (value == null) return "null";
            if (embedDocuments && TPJson.TryGetKind(value, out TPJsonFieldType kind) && (kind == TPJsonFieldType.Object || kind == TPJsonFieldType.Array))
            {
                return TPJson.MinifyJsonString(value);
            }
            string trimmed = value.Trim();
            if (column.IsBool())
            {
                switch (trimmed.ToLowerInvariant())
                {
                    case "1": case "t": case "true": return "true";
                    case "0": case "f": case "false": return "false";
                }
            }
            if (column.IsNumeric() && !column.IsMoney() && DatabaseUtils.IsNumericLiteral(trimmed))
            {
                string number = trimmed.TrimStart('+');
                // JSON has no leading "." and no trailing "." on a number.
                if (number.StartsWith(".")) number = "0" + number;
                else if (number.StartsWith("-.")) number = "-0" + number.Substring(1);
                if (number.EndsWith(".")) number = number.TrimEnd('.');
                number = number.Replace(".e", "e").Replace(".E", "E");
                // Nor leading zeros: "007" is 7.
                number = System.Text.RegularExpressions.Regex.Replace(number, @"^(-?)0+(?=\d)", "$1");
                return number;
            }
            if (column.IsJson() && TPJson.IsValidJson(value))
            {
                return TPJson.MinifyJsonString(value);
            }
            return TPJson.Quote(value);
        }

        /// <summary>
        /// A value as an SQL literal of the driver: NULL, a number for a numeric column, or a
        /// string in single quotes escaped by the driver. An empty value of a number or boolean
        /// column is NULL, as the drivers' own inserts write it.
        /// </summary>
        private static string SQLLiteral(DatabaseInterface database, ColumnInterface column, string value)
        {
            if (value == null) return "NULL";
            if ((column.IsBool() || column.IsNumeric()) && value == "") return "NULL";
            if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value)) return value.Trim();
            return "'" + database.Escape(value) + "'";
        }

        /// <summary>
        /// The rows' values as the driver's SQL literals, one list a row in the order of
        /// <paramref name="columns"/>; a value set as a constant (NOW(), DEFAULT) is kept as it is.
        /// </summary>
        public static List<List<string>> ConvertRowsToValues(DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            var database = databaseSv?.database ?? item?.Database;
            var values = new List<List<string>>(rows.Count);
            if (database == null) return values;
            foreach (RowInterface row in rows)
            {
                var rowValues = new List<string>(columns.Count);
                foreach (ColumnInterface column in columns)
                {
                    string constant = row.Constant(column.Index);
                    rowValues.Add(constant ?? SQLLiteral(database, column, row.LastRaw(column.Index)));
                }
                values.Add(rowValues);
            }
            return values;
        }

        /// <summary>
        /// The INSERT statements of imported rows (raw values, in the order of
        /// <paramref name="columns"/>), batched by the driver, with what to do on a duplicate key.
        /// </summary>
        public static List<string> GetSQLQuery(DatabaseService databaseSv, SQLItem item, List<List<string>> rows, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var database = databaseSv?.database ?? item?.Database;
            if (database == null || rows.Count == 0) return new List<string>();
            var values = rows.Select(row => columns.Select((column, i) => SQLLiteral(database, column, i < row.Count ? row[i] : null)).ToList()).ToList();
            return database.InsertRowsQuery(item, values, columns, onDuplicate) ?? new List<string>();
        }

        /// <summary>The statements that create a new item (a table the import makes from its columns).</summary>
        public static List<string> GenerateInsertItemQueries(SQLItem item)
        {
            return item?.Database?.InsertItemQuery(item) ?? new List<string>();
        }

        /// <summary>
        /// The INSERT statements of the rows, one a line; generated columns of the table take no
        /// value, so they are left out.
        /// </summary>
        public static string GetSQLLines(DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            return string.Join(Environment.NewLine, InsertStatements(databaseSv, item, rows, columns));
        }

        /// <summary>The rows' INSERT statements written to an export's writer, one a line, with no line break after the last.</summary>
        public static void WriteSQLLinesToWriter(TextWriter writer, DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            bool first = true;
            foreach (string statement in InsertStatements(databaseSv, item, rows, columns))
            {
                if (!first) writer.Write(Environment.NewLine);
                writer.Write(statement);
                first = false;
            }
        }

        private static List<string> InsertStatements(DatabaseService databaseSv, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            var database = databaseSv?.database ?? item?.Database;
            if (database == null || rows == null || rows.Count == 0) return new List<string>();
            var insertColumns = columns.Where(column => item == null || !item.CachedVirtualColumns.Contains(column.Name)).ToList();
            var values = ConvertRowsToValues(databaseSv, item, rows, insertColumns);
            return database.InsertRowsQuery(item, values, insertColumns, SQLOnDuplicate.ERROR) ?? new List<string>();
        }
    }
}

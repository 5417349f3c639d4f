/*
 * Turns a ClickHouse.Ado data reader into the program's result model and renders each field as
 * display text. GetColumns builds column descriptors, and enum columns carry a number-to-label
 * map. GetRow then reads the reader's current row through GetValue, which formats dates, wide
 * integers and enums by the column's type. CoreValue renders Array, Tuple and Map values by
 * recursing on the server type name, using ElementsOfType to split child types and
 * IsStringLikeLiteralType to decide quoting. Zone names found in DateTime types are resolved once
 * each and kept in a shared concurrent dictionary.
 */
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ClickHouse.Ado;
using ClickHouse.Ado.Impl.ColumnTypes;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;

namespace MelsaVel.Source.Drivers.ClickHouse
{
    class CHQueryResult : QueryResultInterface
    {
        public int Status { get; set; }
        public int RecordsAffected { get; }
        public string Message { get; set; }
        public string Oid { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }

        /// <summary>
        /// Measures elapsed milliseconds from StartTime to EndTime. For example, 1500 gives "1.5
        /// s", while 1000 or less stays in milliseconds, such as "1000 ms".
        /// </summary>
        public String EstimateTime()
        {
            long endTime = EndTime - StartTime;
            if (endTime > 1000)
            {
                return string.Format("{0} s", (double)endTime / 1000);
            }
            else
            {
                return endTime.ToString() + " ms";
            }
        }

        /// <summary>
        /// Rows start empty for the caller to fill. Status and affected count come from the reader,
        /// or are 1 and 0 when it is null.
        /// </summary>
        public CHQueryResult(ClickHouseDataReader reader, List<ColumnInterface> columns, string message)
        {
            Status = GetStatus(reader);
            RecordsAffected = GetRecordsAffected(reader);
            Message = message;
            Columns = columns;
            Rows = new List<RowInterface>();
            Oid = string.Empty;
        }

        /// <summary>
        /// A missing reader counts as status 1, and any reader as 0.
        /// </summary>
        private int GetStatus(ClickHouseDataReader res)
        {
            if (res == null)
                return 1;

            return 0;
        }

        private int GetRecordsAffected(ClickHouseDataReader res)
        {
            if (res != null)
            {
                return res.RecordsAffected;
            }
            return 0;
        }

        /// <summary>
        /// Builds one column per reader field and tags each with the schema and table guessed from
        /// the query text. A null reader yields an empty list.
        /// </summary>
        public static List<ColumnInterface> GetColumns(ClickHouseDataReader res, QueryParams query)
        {
            List<ColumnInterface> columns = new List<ColumnInterface>();
            if (res == null)
                return columns;
            QueryItem queryItem = query.GuessTableName();
            for (int i = 0; i < res.FieldCount; i++)
            {
                string name = res.GetName(i);
                string dataTypeName = res.GetDataTypeName(i);
                DataType type = DataTypeHelper.CHTypeString(dataTypeName);
                // A Nullable wrapper is stripped for the type lookup: "Nullable(Int32)" drops its
                // 9-character prefix and closing parenthesis to give "Int32".
                if (dataTypeName.StartsWith("Nullable(", StringComparison.Ordinal) && dataTypeName.EndsWith(")", StringComparison.Ordinal))
                    type = DataTypeHelper.CHTypeString(dataTypeName.Substring("Nullable(".Length, dataTypeName.Length - "Nullable(".Length - 1));
                ColumnInterface column = new ColumnData(name, i, -1, 35, 0, type, "", "", queryItem.Schema, queryItem.Name);
                global::ClickHouse.Ado.Impl.ColumnTypes.ColumnType columnType = res.GetColumnType(i);
                // Enum detection looks through a Nullable column type, so nullable enums also get
                // symbol labels.
                if (columnType is global::ClickHouse.Ado.Impl.ColumnTypes.NullableColumnType nullableColumnType)
                    columnType = nullableColumnType.InnerType;
                if (columnType is global::ClickHouse.Ado.Impl.ColumnTypes.EnumColumnType enumType)
                    column = new EnumColumn(name, i, type, queryItem.Schema, queryItem.Name, enumType);
                columns.Add(column);
            }
            return columns;
        }

        // Time zones, resolved once per distinct name.
        private static readonly ConcurrentDictionary<string, TimeZoneInfo> zones = new ConcurrentDictionary<string, TimeZoneInfo>();

        /// <summary>
        /// Reference point for the sub-second arithmetic in FormatDateTime64.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Zone of a column's type, when it carries one: DateTime('name') | Nullable(DateTime('name')).
        internal static TimeZoneInfo ColumnZone(string typeName)
        {
            // Only a DateTime with a quoted zone name matches. "DateTime('UTC')" and
            // "Nullable(DateTime('UTC'))" give "UTC", while plain "DateTime" and
            // "DateTime64('UTC')" give null. GetOrAdd also stores a null lookup result, so a name
            // that fails to resolve is not tried again.
            Match match = Regex.Match(typeName, @"^(?:Nullable\()?DateTime\('([^']+)'\)");
            return match.Success
                ? zones.GetOrAdd(match.Groups[1].Value, FindZone)
                : null;
        }

        // Resolves a zone name directly, or through ICU's mapping to a Windows zone id.
        private static TimeZoneInfo FindZone(string ianaId)
        {
            // The first attempt succeeds where the system accepts IANA ids directly. Its failure
            // is swallowed so the ICU path can run.
            try	{ return TimeZoneInfo.FindSystemTimeZoneById(ianaId); }
            catch (Exception) {}
            try
            {
                int status = 0;
                StringBuilder buffer = new StringBuilder(128);
                // ICU reports success or a warning as a status of zero or below. It returns the
                // number of UTF-16 units written, which bounds the text read back from the buffer.
                // Any exception, including a missing icu.dll, leaves the result null.
                int bytesWritten = ucal_getWindowsTimeZoneID(ianaId, ianaId.Length, buffer, buffer.Capacity, ref status);
                if (status <= 0 && bytesWritten > 0)
                    return TimeZoneInfo.FindSystemTimeZoneById(buffer.ToString(0, bytesWritten));
            }
            catch (Exception) {}
            return null;
        }

        [DllImport("icu.dll", EntryPoint = "ucal_getWindowsTimeZoneID", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ucal_getWindowsTimeZoneID([MarshalAs(UnmanagedType.LPWStr)] string id, int len, StringBuilder winid, int winidCapacity, ref int status);

        /// <summary>
        /// Reads the reader's current row, so the caller must have advanced it first. With a
        /// CompactRowBuilder the fields go into a compact row. Otherwise each field becomes a
        /// FieldData keyed by column index, stored alongside the column map.
        /// </summary>
        public static RowInterface GetRow(ClickHouseDataReader res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows = null)
        {
            if (compactRows != null)
            {
                CompactRowData row = compactRows.CreateRow();
                foreach (KeyValuePair<int, ColumnInterface> column in columns)
                    row.ImportField(column.Key, GetValue(res, column.Key, column.Value));
                return row;
            }
            Dictionary<int, FieldDataInterface> vals = new Dictionary<int, FieldDataInterface>();
            foreach (KeyValuePair<int, ColumnInterface> column1 in columns)
            {
                FieldDataInterface fieldData = new FieldData() {
                    Data = GetValue(res, column1.Key, column1.Value)
                };
                vals[column1.Key] = fieldData;
            }
            return new RowData(vals, columns);
        }

        // Displays enum values as their symbols.
        private sealed class EnumColumn : ColumnData
        {
            internal Dictionary<string, string> Labels { get; } = new Dictionary<string, string>();

            internal EnumColumn(string name, int index, DataType type, string schema, string table, EnumColumnType enumType) :
                base(name, index, -1, 35, 0, type, "", "", schema, table)
            {
                foreach (Tuple<string, int> value in enumType.Values)
                {
                    // Keys use the same current-culture number text that GetValue compares
                    // against. For 8-bit enums the value goes through byte, so a member -1 is
                    // stored under "255". Names are unescaped from the protocol's quoting.
                    int raw = enumType.BaseSize == 8 ? (byte)value.Item2 : value.Item2;
                    Labels[raw.ToString(CultureInfo.CurrentCulture)] =
                        global::ClickHouse.Ado.Impl.ProtocolFormatter.UnescapeStringValue(value.Item1);
                }
            }
        }

        private static string GetValue(ClickHouseDataReader res, int index, ColumnInterface column)
        {
            // Null fields return null before any type-specific handling.
            if (res.IsDBNull(index))
                return null;

            if (column is EnumColumn enumColumn)
            {
                // An enum field's raw value is swapped for its label. An unknown value falls back
                // to its own text.
                string written = res.GetValue(index)?.ToString();
                return written != null && enumColumn.Labels.TryGetValue(written, out string label) ? label : written;
            }

            switch (column.Type)
            {
                case DataType.CH_Date:
                case DataType.CH_Date32:
                    var dateVal = res.GetDateTime(index);
                    return dateVal.ToString("yyyy-MM-dd");
                // For compound and wide types, a value of an unexpected runtime type breaks out to
                // the plain ToString at the end.
                case DataType.CH_Array:
                    if (res.GetValue(index) is Array array)
                        return CoreValue(array, res.GetServerTypeName(index));
                    break;
                case DataType.CH_Tuple:
                    if (res.GetValue(index) is ITuple tuple)
                        return CoreValue(tuple, res.GetServerTypeName(index));
                    break;
                case DataType.CH_Map:
                    if (res.GetValue(index) is System.Collections.IDictionary dictionary)
                        return CoreValue(dictionary, res.GetServerTypeName(index));
                    break;

                case DataType.CH_Int128:
                    if (res.GetValue(index) is global::ClickHouse.Ado.Impl.Compress.Int128 int128)
                        return int128.Value.ToString();
                    break;

                case DataType.CH_UInt128:
                    if (res.GetValue(index) is global::ClickHouse.Ado.Impl.Compress.UInt128 uint128)
                        return uint128.Value.ToString();
                    break;

                case DataType.CH_Int256:
                    if (res.GetValue(index) is global::ClickHouse.Ado.Impl.Compress.Int256 int256)
                        return int256.Value.ToString();
                    break;

                case DataType.CH_UInt256:
                    if (res.GetValue(index) is global::ClickHouse.Ado.Impl.Compress.UInt256 uint256)
                        return uint256.Value.ToString();
                    break;
                case DataType.CH_DateTime:
                    if (res.GetValue(index) is DateTime dateTime)
                    {
                        // The reader's value is taken as UTC and shifted into the zone named in
                        // the column type. Without a zone it is printed unchanged.
                        TimeZoneInfo zone = ColumnZone(res.GetDataTypeName(index));
                        if (zone != null)
                            dateTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), zone);
                        return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    break;

                case DataType.CH_DateTime64:
                    if (res.GetValue(index) is DateTime dateTime64)
                        return FormatDateTime64(dateTime64);
                    break;
            }

            return res.GetValue(index)?.ToString();
        }

        // Text of the connector's wide integer types.
        private static string BigIntegerText(object value)
        {
            // Returns null for any other value, so callers can fall back to ToString.
            if (value is global::ClickHouse.Ado.Impl.Compress.Int128 int128)
                return int128.Value.ToString(CultureInfo.InvariantCulture);
            if (value is global::ClickHouse.Ado.Impl.Compress.UInt128 uint128)
                return uint128.Value.ToString(CultureInfo.InvariantCulture);
            if (value is global::ClickHouse.Ado.Impl.Compress.Int256 int256)
                return int256.Value.ToString(CultureInfo.InvariantCulture);
            if (value is global::ClickHouse.Ado.Impl.Compress.UInt256 uint256)
                return uint256.Value.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        // Prints a DateTime64 with six fractional digits.
        internal static string FormatDateTime64(DateTime value)
        {
            // Takes the sub-second ticks since 1970. Adding TicksPerSecond before the second
            // modulo keeps the remainder non-negative before the epoch: -2,500,000 ticks becomes
            // 7,500,000, which is 0.75 s and fraction "750000". Dividing by ten million gives
            // seconds, so 1,234,567 ticks is 0.1234567, which F6 rounds to "0.123457".
            decimal seconds = (decimal)(((value - UnixEpoch).Ticks % TimeSpan.TicksPerSecond + TimeSpan.TicksPerSecond) % TimeSpan.TicksPerSecond) / 10_000_000m;
            string fraction = seconds.ToString("F6", CultureInfo.InvariantCulture);
            // Only the digits after the point are kept and appended to the second-level text,
            // giving "... 12:00:00.123457".
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "." + fraction.Substring(fraction.IndexOf('.') + 1);
        }

        // String literals inside an Array/Tuple/Map, which the driver hands over unquoted.

        private static bool IsStringLikeLiteralType(string type)
        {
            // Nullable(...) is unwrapped the same way as in CoreValue before the check.
            // FixedString is not in this list, so its elements stay unquoted.
            if (type.StartsWith("Nullable(", StringComparison.Ordinal))
                type = type.Substring(9, type.Length - 10);
            return type == "String" ||
                    type == "LowCardinality(String)" ||
                    type == "LowCardinality(Nullable(String))" ||
                    type.StartsWith("Enum8", StringComparison.Ordinal) ||
                    type.StartsWith("Enum16", StringComparison.Ordinal);
        }

        // Child types read from the server type name, at the top level - commas inside nested parentheses do not count.
        private static List<string> ElementsOfType(string type)
        {
            // Returns null when the type has no parenthesis or does not end with one. For
            // "Map(String, Tuple(Int32, String))" the inner text is "String, Tuple(Int32,
            // String)". The comma inside Tuple is at depth 1 and is ignored, which gives "String"
            // and "Tuple(Int32, String)".
            int open = type.IndexOf('(');
            if (open < 0 || !type.EndsWith(")", StringComparison.Ordinal))
                return null;
            string inner = type.Substring(open + 1, type.Length - open - 2);
            List<string> elements = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == ',' && depth == 0)
                {
                    elements.Add(inner.Substring(start, i - start).Trim(' ', '\t'));
                    start = i + 1;
                }
            }
            // The last element has no trailing comma, so it is added here. An empty inner text, as
            // in "Tuple()", gives an empty list.
            string last = inner.Substring(start).Trim(' ', '\t');
            if (last.Length > 0)
                elements.Add(last);
            return elements;
        }

        // Renders a value as text according to its server type name, recursing into compound types.
        private static string CoreValue(object value, string type)
        {
            // A null value yields null whether or not the type is Nullable. The compound cases
            // below print that as NULL.
            if (type.StartsWith("Nullable(", StringComparison.Ordinal))
            {
                if (value == null)
                    return null;
                type = type.Substring(9, type.Length - 10);
            }
            if (value == null)
                return null;
            // FixedString values that arrive as bytes are decoded as UTF-8. Any other string value
            // uses its own text.
            if (type == "String" ||
                type == "LowCardinality(String)" ||
                type == "LowCardinality(Nullable(String))" ||
                type.StartsWith("LowCardinality(FixedString(", StringComparison.Ordinal) ||
                type.StartsWith("FixedString", StringComparison.Ordinal))
                return value is byte[] fixedBytes ? Encoding.UTF8.GetString(fixedBytes) : value.ToString();
            // Bool prints as 1 or 0, not True or False. The numeric types below use invariant
            // culture, so decimals keep a point.
            if (type == "Bool")
                return value is bool booleanValue
                    ? (booleanValue ? "1" : "0")
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (type)
            {
                case "Int8":
                case "UInt8":
                case "Int16":
                case "Int32":
                case "Int64":
                case "UInt16":
                case "UInt32":
                case "UInt64":
                case "Float32":
                case "Float64":
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type == "Int128" || type == "UInt128" ||
                type == "Int256" || type == "UInt256")
                return BigIntegerText(value) ?? value.ToString();
            if (type == "UUID" || type == "IPv4" || type == "IPv6")
                return value.ToString();
            // Trailing zeros after the point are trimmed: "12.500" gives "12.5" and "3.000" gives
            // "3". "-0.00" becomes "-0" and then "0". Text without a point, such as "100", is left
            // alone.
            if (type.StartsWith("Decimal", StringComparison.Ordinal) || type.StartsWith("LowCardinality(Decimal", StringComparison.Ordinal))
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                if (text.Contains("."))
                    text = text.TrimEnd('0').TrimEnd('.');
                return text == "-0" ? "0" : text;
            }
            if ((type == "Date" || type == "Date32" || type == "LowCardinality(Date)") && value is DateTime date)
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if ((type == "DateTime" || type == "LowCardinality(DateTime)") && value is DateTime dateTime)
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Zoned DateTime('name') values are converted from UTC, the same way as top-level
            // CH_DateTime fields.
            if (type.StartsWith("DateTime(", StringComparison.Ordinal) && value is DateTime zoned)
            {
                TimeZoneInfo zone = ColumnZone(type);
                if (zone != null)
                    zoned = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(zoned, DateTimeKind.Utc), zone);
                return zoned.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (type.StartsWith("DateTime64", StringComparison.Ordinal) && value is DateTime precise)
                return FormatDateTime64(precise);
            // A symbol string is returned as is. A number is looked up in the type text itself: in
            // "Enum8('a' = 1, 'b' = 2)" the value 1 matches the pair "'a' = 1" and gives "a" with
            // its quotes cut off. An unmatched number is returned as digits.
            if (type.StartsWith("Enum8", StringComparison.Ordinal) || type.StartsWith("Enum16", StringComparison.Ordinal))
            {
                if (value is string symbol)
                    return symbol;
                string number = Convert.ToString(value, CultureInfo.InvariantCulture);
                foreach (string pair in type.Substring(type.IndexOf('(') + 1, type.Length - type.IndexOf('(') - 2).Split(new string[] { ", " }, StringSplitOptions.None))
                {
                    string[] pieces = pair.Split(new string[] { " = " }, StringSplitOptions.None);
                    if (pieces.Length == 2 && pieces[1].Trim() == number && pieces[0].Length >= 2)
                        return pieces[0].Substring(1, pieces[0].Length - 2);
                }
                return number;
            }
            if (type.StartsWith("Array", StringComparison.Ordinal) && value is Array array)
            {
                // Strips "Array(" (6 characters) and the closing parenthesis, so
                // "Array(Nullable(String))" gives "Nullable(String)".
                string element = type.Substring(6, type.Length - 7);
                List<string> parts = new List<string>();
                foreach (object item in array)
                {
                    string text = CoreValue(item, element);
                    bool isNull = text == null;
                    if (isNull) text = "NULL";
                    if (!isNull && IsStringLikeLiteralType(element))
                        text = "'" + text + "'";
                    parts.Add(text);
                }
                // Elements are joined by commas without spaces, with strings in single quotes and
                // nulls as NULL, for example ['a',NULL,'b'].
                return "[" + string.Join(",", parts) + "]";
            }
            if (type.StartsWith("Tuple", StringComparison.Ordinal) && value is ITuple tuple)
            {
                List<string> items = ElementsOfType(type);
                List<string> parts = new List<string>();
                // Children are paired with their types by position. The loop stops early if the
                // type text lists fewer types than the tuple has items. Strings here use double
                // quotes, for example (1,"x").
                for (int i = 0; i < tuple.Length; i++)
                {
                    if (items == null || i >= items.Count) break;
                    string element = items[i];
                    string text = CoreValue(tuple[i], element);
                    bool isNull = text == null;
                    if (isNull) text = "NULL";
                    if (!isNull && IsStringLikeLiteralType(element))
                        text = "\"" + text + "\"";
                    parts.Add(text);
                }
                return "(" + string.Join(",", parts) + ")";
            }
            if (type.StartsWith("Map", StringComparison.Ordinal) && value is System.Collections.IDictionary map)
            {
                List<string> entries = new List<string>();
                List<string> items = ElementsOfType(type);
                foreach (System.Collections.DictionaryEntry entry in map)
                {
                    List<string> parts = new List<string>();
                    // Key and value are rendered with the Map's first and second child types. For
                    // example, Map(String, Int32) with one entry gives {"k": 1}.
                    object[] sides = { entry.Key, entry.Value };
                    for (int i = 0; i < sides.Length; i++)
                    {
                        if (items == null || i >= items.Count) break;
                        string element = items[i];
                        string text = CoreValue(sides[i], element);
                        bool isNull = text == null;
                        if (isNull) text = "NULL";
                        if (!isNull && IsStringLikeLiteralType(element))
                            text = "\"" + text + "\"";
                        parts.Add(text);
                    }
                    entries.Add(string.Join(": ", parts));
                }
                return "{" + string.Join(", ", entries) + "}";
            }
            // Types not handled above come back as this message text instead of the value.
            return "Unable to parse type: " + type;
        }
    }
}

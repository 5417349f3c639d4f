/*
 * Turns the output of a DuckDB data reader into a query result that holds column descriptions and
 * rows of display text. Rows are filled in one of two ways. In compact mode, a CompactRowBuilder
 * writes cells into pages, and AppendCompactRows adds them in batches, either from the constructor
 * or later from a caller when loadRows is false. Otherwise GetRows builds a dictionary of fields
 * for each row. Both paths pass every cell through ReadCell, which picks a formatter from the
 * lowercase DuckDB type name. Both paths also move on to later result sets, so rows from several
 * statements end up in one list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DuckDB.NET.Data;
using DuckDB.NET.Native;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.DuckDB;

internal class DUQueryResult : QueryResultInterface {
    /// <summary>
    /// Non-null only when the query asked for compact rows and has at least one column.
    /// UsesCompactRows reports the same condition.
    /// </summary>
    private readonly CompactRowBuilder CompactRows;
    /// <summary>
    /// Once true, AppendCompactRows returns 0 without touching the reader.
    /// </summary>
    private bool CompactReaderCompleted;

    public DUQueryResult() {
        Rows = new List<RowInterface>();
        Columns = new List<ColumnInterface>();
    }


    /// <summary>
    /// With loadRows false, Rows starts empty. In compact mode the caller can pull rows later
    /// through AppendCompactRows, while in the other mode this class loads none.
    /// </summary>
    public DUQueryResult(DuckDBDataReader reader, QueryParams query, bool loadRows = true) {
        Status = 0;
        RecordsAffected = GetRecordsAffected(reader);
        Message = GetMessage();

        Columns = GetColumns(reader, query);
        var columnsDict = new Dictionary<int, ColumnInterface>();
        foreach (var column in Columns)
            columnsDict[column.Index] = column;

        // Compact mode needs columns because the builder is sized from them. A statement with no
        // columns always takes the dictionary path.
        if (query.UseCompactRows && Columns.Count > 0) {
            CompactRows = new CompactRowBuilder(Columns);
            // With no rows, the reader is marked finished at once, so no call ever tries to read
            // from it.
            if (!reader.HasRows)
                CompactReaderCompleted = true;
        }

        if (!loadRows) {
            Rows = new List<RowInterface>();
        } else if (CompactRows is not null) {
            // Reads in batches of 4096 until a batch comes back short. For 10000 rows the batches
            // are 4096, 4096 and 1808. For exactly 8192 rows a third call returns 0 and ends the
            // loop.
            Rows = new List<RowInterface>();
            while (AppendCompactRows(reader, Rows, 4096) == 4096) ;
        } else {
            Rows = GetRows(reader, columnsDict);
        }
    }

    internal bool UsesCompactRows => CompactRows is not null;

    /// <summary>
    /// Appends at most maxRows rows to destination and returns how many it added. When one result
    /// set runs out, it moves to the next one and keeps counting. Reader ordinal i is used as
    /// column index i, which matches how GetColumns numbers the columns.
    /// </summary>
    internal int AppendCompactRows(
        DuckDBDataReader reader,
        List<RowInterface> destination,
        int maxRows
    ) {
        if (CompactRows is null || CompactReaderCompleted)
            return 0;

        var count = 0;
        while (count < maxRows) {
            if (!reader.Read()) {
                // Continuing after NextResult reads the first row of the next result set within
                // the same batch.
                if (reader.NextResult()) {
                    continue;
                }
                CompactReaderCompleted = true;
                break;
            }
            var row = CompactRows.CreateRow(out var page, out var slot);
            for (var i = 0; i < Columns.Count; i++) {
                // A cell whose read throws is skipped, so its slot keeps whatever CreateRow gave
                // it. A NULL cell reads successfully as a default CellValue and is imported with
                // null data.
                if (!TryReadCell(reader, i, out var cell))
                    continue;
                page.Import(i, slot, cell.Data, cell.IsHex, cell.Binary);
            }
            destination.Add(row);
            count += 1;
        }
        return count;
    }

    public int Status { get; set; }

    public int RecordsAffected { get; }

    public List<RowInterface> Rows { get; set; }

    public List<ColumnInterface> Columns { get; }

    public string Message { get; set; } ="";

    public long StartTime { get; set; }

    public long EndTime { get; set; }

    /// <summary>
    /// Reports EndTime minus StartTime as milliseconds, or as seconds once it is over 1000. For
    /// example, 1500 becomes "1.5 s" and 1000 stays "1000 ms". The decimal separator follows the
    /// current culture.
    /// </summary>
    public string EstimateTime() {
        long estimate = EndTime - StartTime;

        if (estimate > 1000)
            return $"{estimate / 1000.0} s";

        return $"{estimate} ms";
    }


    private int GetRecordsAffected(DuckDBDataReader reader) {
        return reader.RecordsAffected;
    }

    private static string GetMessage() {
        return "";
    }

    /// <summary>
    /// The table name is guessed once from the query text, and its schema and name are attached to
    /// every column. Column index equals reader ordinal.
    /// </summary>
    private static List<ColumnInterface> GetColumns(DuckDBDataReader reader, QueryParams query) {
        var columns = new List<ColumnInterface>();
        var item = query.GuessTableName();
        for (var i = 0; i < reader.FieldCount; i++) {
            var name = reader.GetName(i);
            var type = reader.GetDataTypeName(i);
            ColumnInterface column = new ColumnData(name,
                i,
                -1,
                -1,
                0,
                DataTypeHelper.DuTypeStr(type),
                "",
                "",
                item.Schema,
                item.Name
            );
            columns.Add(column);
        }

        return columns;
    }

    /// <summary>
    /// The default value, with Data null, IsHex false and Binary null, stands for a SQL NULL cell.
    /// </summary>
    private readonly struct CellValue {
        internal CellValue(string data, bool isHex = false, byte[] binary = null) {
            Data = data;
            IsHex = isHex;
            Binary = binary;
        }

        internal string Data { get; }
        internal bool IsHex { get; }
        internal byte[] Binary { get; }
    }

    /// <summary>
    /// Catches any exception from ReadCell and returns false with a default cell. Callers then
    /// treat the cell as unread instead of failing the whole row.
    /// </summary>
    private static bool TryReadCell(
        DuckDBDataReader reader,
        int ordinal,
        out CellValue cell
    ) {
        try {
            cell = ReadCell(reader, ordinal);
            return true;
        } catch {
            cell = default;
            return false;
        }
    }

    /// <summary>
    /// Type names are compared after ToLowerInvariant, so "TIMESTAMP" and "timestamp" take the same
    /// case. Types without a case fall through to FormatValue with strings left unquoted.
    /// </summary>
    private static CellValue ReadCell(DuckDBDataReader reader, int ordinal) {
        if (reader.IsDBNull(ordinal))
            return default;

        var typeName = reader.GetDataTypeName(ordinal).ToLowerInvariant();
        switch (typeName) {
            case "blob":
                return ReadStreamCell(
                    reader.GetFieldValue<Stream>(ordinal),
                    geometry: false
                );
            case "date":
                return new CellValue(reader.GetFieldValue<DateTime>(ordinal).ToString(
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture
                    ));
            case "time":
                return new CellValue(FormatTimeMicroseconds(
                    reader.GetFieldValue<DuckDBTimeOnly>(ordinal)
                ));
            case "list":
                return new CellValue(FormatDisplayList(
                    reader.ReadListForDisplay(ordinal)
                ));
            case "geometry":
                return ReadStreamCell(
                    reader.GetFieldValue<Stream>(ordinal),
                    geometry: true
                );
            case "interval":
                var interval = reader.GetFieldValue<DuckDBInterval>(ordinal);
                return new CellValue($"{interval.Months} months {interval.Days} days {interval.Micros} microseconds");
            // The raw 64-bit value is used as a count of nanoseconds since midnight.
            case "timens":
                return new CellValue(FormatTimeNanoseconds(
                    reader.GetRawTemporalInt64(ordinal)
                ));
            case "timetz":
                var timeTz = reader.GetFieldValue<DuckDBTimeTz>(ordinal);
                return new CellValue(FormatTimeTz(timeTz));
            case "struct":
                return new CellValue(FormatJsonValue(
                    reader.GetValue(ordinal)
                ));
            case "timestampms":
                return new CellValue(FormatTimestampMilliseconds(
                    reader.GetFieldValue<DuckDBTimestamp>(ordinal)
                ));
            case "timestampns":
                return new CellValue(FormatTimestampMicroseconds(
                    reader.GetFieldValue<DuckDBTimestamp>(ordinal)
                ));
            case "timestamptz":
                return new CellValue(FormatTimestampMicroseconds(
                    reader.GetFieldValue<DuckDBTimestamp>(ordinal)
                ));
            case "timestamp":
                return new CellValue(FormatTimestampMicroseconds(
                    reader.GetFieldValue<DuckDBTimestamp>(ordinal)
                ));
                // Whole seconds only: no fractional part is printed.
                case "timestamps":
                    return new CellValue(reader.GetFieldValue<DuckDBTimestamp>(ordinal).ToDateTime().ToString(
                            "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture
                        ));
                case "map":
                return new CellValue(FormatMap(
                    reader.GetValue(ordinal)
                ));
        }

        return new CellValue(FormatValue(reader.GetValue(ordinal), false));
    }

    /// <summary>
    /// A blob becomes uppercase hex, with IsHex set and the raw bytes kept. A geometry is decoded
    /// as PostGIS into WKT text, and falls back to hex when the decoder returns nothing or
    /// "Unsupported". Both geometry outcomes keep the bytes and set IsHex to false.
    /// </summary>
    private static CellValue ReadStreamCell(Stream stream, bool geometry) {
        var bytes = ReadStream(stream);
        if (!geometry)
            return new CellValue(ToHex(bytes), true, bytes);

        var geometryData = new GeometryData(
            bytes,
            bytes.Length,
            GeometryData.GeoDecoder.PostGIS
        );
        var wkt = geometryData.WktString();
        return new CellValue(
            string.IsNullOrEmpty(wkt) || wkt == "Unsupported" ? ToHex(bytes) : wkt,
            false,
            bytes
        );
    }

    private static byte[] ReadStream(Stream stream) {
        // The stream is disposed here, so it cannot be read again after this call.
        using (stream) {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }

    private static string ToHex(byte[] bytes) {
        // BitConverter gives "0A-FF" for bytes 0x0A and 0xFF. Removing the dashes leaves "0AFF".
        // An empty array gives "".
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private static string FormatTimeMicroseconds(DuckDBTimeOnly time) {
        // Dividing 100-nanosecond ticks by 10 yields microseconds since midnight, written as a
        // bare integer rather than a clock time. One hour gives "3600000000".
        return (time.Ticks / 10L).ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatTimeTz(DuckDBTimeTz timeTz) {
        // Time of day with microseconds, followed by the zone offset as +hh:mm or -hh:mm.
        var offset = TimeSpan.FromSeconds(Math.Abs((long)timeTz.Offset));
        return new TimeSpan(timeTz.Time.Ticks).ToString(@"hh\:mm\:ss\.ffffff", CultureInfo.InvariantCulture) +
               (timeTz.Offset < 0 ? "-" : "+") +
               offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 3723000000005 ns splits into 3723 s and 5 ns, which gives "01:02:03.000000005". Hours are
    /// not wrapped at 24.
    /// </summary>
    private static string FormatTimeNanoseconds(long nanoseconds) {
        var seconds = nanoseconds / 1_000_000_000;
        var fraction = nanoseconds % 1_000_000_000;
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        var remainingSeconds = seconds % 60;
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:00}:{1:00}:{2:00}.{3:000000000}",
            hours,
            minutes,
            remainingSeconds,
            fraction
        );
    }

    private static string FormatTimestampMicroseconds(DuckDBTimestamp timestamp) {
        var dateTime = timestamp.ToDateTime();
        // Ticks modulo TicksPerSecond keeps the sub-second part, and /10 turns it into
        // microseconds. Half a second is 5000000 ticks, which prints as ".500000".
        var micros = dateTime.Ticks % TimeSpan.TicksPerSecond / 10L;
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
               "." +
               micros.ToString("000000", CultureInfo.InvariantCulture);
    }

    private static string FormatTimestampMilliseconds(DuckDBTimestamp timestamp) {
        var dateTime = timestamp.ToDateTime();
        var fraction = (dateTime.Ticks % TimeSpan.TicksPerSecond / 10L)
            .ToString("000000", CultureInfo.InvariantCulture);
        // Keeps the first three digits of the six-digit microsecond string, so the value is
        // truncated, not rounded: 123456 becomes "123". The padding always yields six characters.
        var milliseconds = fraction.Substring(0, Math.Min(3, fraction.Length));
        return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
               "." +
               milliseconds;
    }

    private static string FormatList(object value) {
        // Strings are excluded even though they are IEnumerable, so text is quoted rather than
        // split into characters.
        if (value is not IEnumerable enumerable || value is string) {
            return FormatCollectionValue(value);
        }

        var values = new List<string>();
        foreach (var item in enumerable) {
            values.Add(FormatCollectionValue(item));
        }

        return "[" + string.Join(", ", values) + "]";
    }

    /// <summary>
    /// Null elements print as "&lt;null&gt;" at every level of nested object arrays. Other values
    /// go through FormatCollectionValue, which writes "nil" for nulls found inside maps or other
    /// collections. For example, [1, null, [2]] prints as "[1, &lt;null&gt;, [2]]".
    /// </summary>
    private static string FormatDisplayList(object[] items) {
        var values = new List<string>(items.Length);
        foreach (var item in items) {
            values.Add(
                item is null or DBNull
                    ? "<null>"
                    : item is object[] nested
                        ? FormatDisplayList(nested)
                        : FormatCollectionValue(item)
            );
        }

        return "[" + string.Join(", ", values) + "]";
    }

    private static string FormatMap(object value) {
        if (value is not IDictionary dictionary) {
            return FormatCollectionValue(value);
        }

        if (dictionary.Count == 0) {
            // An empty map prints as "[:]", while a filled one looks like ["a": 1].
            return "[:]";
        }

        var entries = new List<string>();
        foreach (DictionaryEntry entry in dictionary) {
            entries.Add(FormatCollectionValue(entry.Key) + ": " + FormatCollectionValue(entry.Value));
        }

        return "[" + string.Join(", ", entries) + "]";
    }

    /// <summary>
    /// The checks run in a fixed order. Strings are tested before IEnumerable so they get quoted,
    /// and IDictionary before IEnumerable so maps use key: value form. Doubles and floats go
    /// through FormatFloatingPoint, so 2 prints as "2.0".
    /// </summary>
    private static string FormatCollectionValue(object value) {
        if (value is null || value is DBNull)
            return "nil";

        if (value is string text)
            return QuoteJsonString(text);

        if (value is bool booleanValue)
            return booleanValue ? "true" : "false";

        if (value is double doubleValue) {
            return FormatFloatingPoint(
                doubleValue.ToString("R", CultureInfo.InvariantCulture),
                !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue)
            );
        }

        if (value is float floatValue) {
            return FormatFloatingPoint(
                floatValue.ToString("R", CultureInfo.InvariantCulture),
                !float.IsNaN(floatValue) && !float.IsInfinity(floatValue)
            );
        }

        if (value is IDictionary dictionary)
            return FormatMap(dictionary);

        if (value is IEnumerable enumerable)
            return FormatList(enumerable);

        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture);

        return value.ToString() ?? "nil";
    }

    /// <summary>
    /// Builds JSON text for struct values, so {a: 1, b: "x"} becomes {"a":1,"b":"x"}. Keys are
    /// converted with the invariant culture and quoted. Values that are not formattable fall back
    /// to a quoted ToString.
    /// </summary>
    private static string FormatJsonValue(object value) {
        if (value is null || value is DBNull)
            return "null";

        if (value is string text)
            return QuoteJsonString(text);

        if (value is bool booleanValue)
            return booleanValue ? "true" : "false";

        if (value is IDictionary dictionary) {
            var members = new List<string>();
            foreach (DictionaryEntry entry in dictionary) {
                var key = Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ??"";
                members.Add(QuoteJsonString(key) + ":" + FormatJsonValue(entry.Value));
            }

            return "{" + string.Join(",", members) + "}";
        }

        if (value is IEnumerable enumerable) {
            var elements = new List<string>();
            foreach (var item in enumerable) {
                elements.Add(FormatJsonValue(item));
            }

            return "[" + string.Join(",", elements) + "]";
        }

        if (value is double doubleValue) {
            return doubleValue.ToString("R", CultureInfo.InvariantCulture)
                .Replace("E", "e");
        }

        if (value is float floatValue) {
            return floatValue.ToString("R", CultureInfo.InvariantCulture)
                .Replace("E", "e");
        }

        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture);

        return QuoteJsonString(value.ToString() ?? "");
    }

    private static string QuoteJsonString(string value) {
        // The backslash is replaced first. Otherwise the backslashes added by the later escapes
        // would be doubled again.
        return "\"" + value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\b", "\\b")
                .Replace("\f", "\\f")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t") +
               "\"";
    }

    /// <summary>
    /// Lowercases the exponent and adds ".0" to finite values that have no point or exponent. "3"
    /// becomes "3.0", "1E+20" becomes "1e+20", and NaN or Infinity pass through unchanged.
    /// </summary>
    private static string FormatFloatingPoint(string value, bool finite) {
        value = value.Replace("E", "e");
        if (!finite || value.IndexOf('.') >= 0 || value.IndexOf('e') >= 0) {
            return value;
        }

        return value + ".0";
    }

    /// <summary>
    /// At the top level (quoteStrings false), strings are returned as they are and a null gives a
    /// null string. Elements inside dictionaries and lists are formatted with quoteStrings true:
    /// strings become single-quoted with ' doubled to '', and nulls become NULL. For example, a
    /// list of "it's" and null prints as ['it''s', NULL].
    /// </summary>
    private static string FormatValue(object value, bool quoteStrings) {
        if (value is null || value is DBNull)
            return quoteStrings ? "NULL" : null;

        if (value is string text)
            return quoteStrings ? "'" + text.Replace("'", "''") + "'" : text;

        if (value is bool booleanValue)
            return booleanValue ? "true" : "false";

        if (value is double doubleValue) {
            return FormatFloatingPoint(
                doubleValue.ToString("R", CultureInfo.InvariantCulture),
                !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue)
            );
        }

        if (value is float floatValue) {
            return FormatFloatingPoint(
                floatValue.ToString("R", CultureInfo.InvariantCulture),
                !float.IsNaN(floatValue) && !float.IsInfinity(floatValue)
            );
        }

        if (value is byte[] bytes)
            return ToHex(bytes);

        // The stream is read to the end and disposed by ReadStream.
        if (value is Stream stream)
            return ToHex(ReadStream(stream));

        if (value is DuckDBDateOnly date) {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:0000}-{1:00}-{2:00}",
                date.Year,
                date.Month,
                date.Day
            );
        }

        if (value is DuckDBTimeOnly time)
            return FormatTimeMicroseconds(time);

        if (value is DuckDBTimestamp timestamp)
            return FormatTimestampMicroseconds(timestamp);

        if (value is DuckDBTimeTz timeTz)
            return timeTz.Offset.ToString(CultureInfo.InvariantCulture);

        if (value is DuckDBInterval interval)
            return $"{interval.Months} months {interval.Days} days {interval.Micros} microseconds";

        if (value is DateTime date1)
            return date1.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

        if (value is DateTimeOffset date0)
            return date0.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);

        if (value is IDictionary dictionary) {
            var entries = new List<string>();
            foreach (DictionaryEntry entry in dictionary) {
                entries.Add(FormatValue(entry.Key, true) + ": " + FormatValue(entry.Value, true));
            }

            return "{" + string.Join(", ", entries) + "}";
        }

        if (value is IEnumerable enumerable) {
            var values = new List<string>();
            foreach (var item in enumerable) {
                values.Add(FormatValue(item, true) ?? "NULL");
            }

            return "[" + string.Join(", ", values) + "]";
        }

        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture);

        return value.ToString();
    }

    /// <summary>
    /// Gives every column a FieldData in each row, even when the cell read fails, so each row has
    /// the same set of keys. The do/while around Read continues through later result sets until
    /// NextResult returns false.
    /// </summary>
    public static List<RowInterface> GetRows(DuckDBDataReader reader, Dictionary<int, ColumnInterface> columns) {
        var items = new List<RowInterface>();
        if (!reader.HasRows) return items;

        do {
            while (reader.Read()) {
                var fieldDictionary = new Dictionary<int, FieldDataInterface>();
                foreach (var kvp in columns) {
                    FieldDataInterface fieldData = new FieldData();
                    if (TryReadCell(reader, kvp.Key, out var cell)) {
                        fieldData.Data = cell.Data;
                        fieldData.IsHex = cell.IsHex;
                        fieldData.Binary = cell.Binary;
                    }
                    fieldDictionary[kvp.Key] = fieldData;
                }
                RowInterface row = new RowData(fieldDictionary, columns);
                items.Add(row);
            }
        } while (reader.NextResult());

        return items;
    }
}

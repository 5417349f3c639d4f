/*
 * Turns an Oracle data reader into the application's query result. Column metadata comes from the
 * reader's field names and type names. When rows are requested, each record is read cell by cell
 * into either compact rows or per-field dictionaries. ReadCell picks a formatter by the provider's
 * type name, so dates, timestamps, intervals, floats and vectors come out as culture-independent
 * text, and binary data keeps its raw bytes next to its hex form. A cell that cannot be read falls
 * back to the provider-specific value's text and finally to a localized decode-error string.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.Oracle
{
    class OCQueryResult : QueryResultInterface
    {
        /// <summary>
        /// Result of reading one cell: the text shown, whether that text is a hex rendering of
        /// binary data, and the raw bytes when there are any. The default value, used for database
        /// NULL, has null Data and Binary.
        /// </summary>
        private readonly struct CellValue
        {
            internal CellValue(string data, bool isHex = false, byte[] binary = null)
            {
                Data = data;
                IsHex = isHex;
                Binary = binary;
            }

            internal string Data { get; }
            internal bool IsHex { get; }
            internal byte[] Binary { get; }
        }

        public int Status { get; set; }

        public int RecordsAffected { get; }

        public string Message { get; set; }

        public List<RowInterface> Rows { get; set; }

        public List<ColumnInterface> Columns { get; }

        public long StartTime { get; set; }

        public long EndTime { get; set; }

        /// <summary>
        /// Formats the elapsed span as milliseconds. Only spans above 1000 switch to seconds, so
        /// 1500 yields 1.5 followed by s, while exactly 1000 stays 1000 ms.
        /// </summary>
        public string EstimateTime()
        {
            long duration = EndTime - StartTime;
            if (duration > 1000)
            {
                return $"{duration / 1000.0} s";
            }
            else
            {
                return $"{duration} ms";
            }
        }

        private OCQueryResult(string message)
        {
            // A non-empty message sets status 1 and an empty one sets 0, so Done with an empty
            // string yields a status-0 result with no rows and no columns.
            Status = (message != "") ? 1 : 0;
            Message = message;
            Rows = new List<RowInterface>();
            Columns = new List<ColumnInterface>();
        }

        public static OCQueryResult Done(string message)
        {
            return new OCQueryResult(message);
        }

        public OCQueryResult(OracleDataReader res, string message, bool loadRow, QueryParams query)
        {
            Status = (res == null) ? 1 : 0;
            // Readers report a negative count when no rows were changed, as for a SELECT; that is
            // clamped to 0, and a null reader also gives 0.
            RecordsAffected = (res == null || res.RecordsAffected < 0) ? 0 : res.RecordsAffected;
            Message = message;
            // Columns are built even when loadRow is false, so a caller still gets the schema
            // without any records being read.
            Columns = GetColumns(res, query);

            // Maps column ordinal to column and is passed to GetRow, so each row reads exactly
            // these ordinals; a repeated index keeps the last column.
            var cols = new Dictionary<int, ColumnInterface>();
            foreach (var c in Columns)
            {
                cols[c.Index] = c;
            }

            Rows = new List<RowInterface>();
            if (!loadRow || res == null)
            {
                return;
            }

            // Compact rows are used only when the query asks for them and the result has at least
            // one column.
            var compactRows = query.UseCompactRows && Columns.Count > 0 ? new CompactRowBuilder(Columns) : null;
            try
            {
                while (res.Read())
                {
                    Rows.Add(GetRow(res, cols, compactRows));
                }
            }
            catch (Exception e)
            {
                // A failure mid-read keeps the rows already added, replaces the message with the
                // exception text and sets status 1.
                Message = e.Message;
                Status = 1;
            }
        }

        private static List<ColumnInterface> GetColumns(OracleDataReader res, QueryParams query)
        {
            List<ColumnInterface> cols = new List<ColumnInterface>();
            if (res == null || res.FieldCount == 0)
            {
                return cols;
            }
            // The table is guessed once from the query, and its schema and name are stamped on
            // every column alike.
            var tbl = query.GuessTableName();
            for (int i = 0; i < res.FieldCount; i++)
            {
                var name = res.GetName(i);
                var type = DataTypeHelper.OCTypeStr(res.GetDataTypeName(i));
                cols.Add(new ColumnData(name, i, -1, -1, 0, type, "", "", tbl.Schema, tbl.Name));
            }
            return cols;
        }

        /// <summary>
        /// Builds one row from the reader's current record. With a builder, the values go into a
        /// compact row created from it. Otherwise each cell becomes a FieldData keyed by ordinal,
        /// and the row is wrapped together with the column map. Both paths read cells through
        /// ReadCell in the dictionary's enumeration order.
        /// </summary>
        public static RowInterface GetRow(OracleDataReader res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows = null)
        {
            if (compactRows != null)
            {
                var compactRow = compactRows.CreateRow();
                foreach (var pair in columns)
                {
                    var value = ReadCell(res, pair.Key);
                    compactRow.ImportField(pair.Key, value.Data, value.IsHex, value.Binary);
                }
                return compactRow;
            }

            var fields = new Dictionary<int, FieldDataInterface>();
            foreach (var pair in columns)
            {
                var value = ReadCell(res, pair.Key);
                fields[pair.Key] = new FieldData { Data = value.Data, IsHex = value.IsHex, Binary = value.Binary };
            }
            return new RowData(fields, columns);
        }

        private static CellValue ReadCell(OracleDataReader res, int ordinal)
        {
            string type;
            try
            {
                // NULL is checked first so no typed getter runs on it; the default CellValue
                // leaves Data null, matching what FormatValue returns for DBNull.
                if (res.IsDBNull(ordinal))
                {
                    return default;
                }

                type = res.GetDataTypeName(ordinal);
                // Vector types are matched by prefix and case-insensitively before the exact-name
                // switch, so every vector element type goes to VectorString. A value that is not
                // an array becomes the decode-error text.
                if (type.StartsWith("Vector", StringComparison.OrdinalIgnoreCase))
                {
                    return res.GetValue(ordinal) is Array vector ? new CellValue(VectorString(vector)) : new CellValue(DecodeError);
                }

                // These type names match exactly and case-sensitively; any name not listed goes
                // through GetValue and FormatValue.
                switch (type)
                {
                    case "Decimal":
                        return new CellValue(res.GetOracleDecimal(ordinal).ToString());
                    case "Date":
                        return new CellValue(FormatDate(res.GetOracleDate(ordinal)));
                    case "TimeStamp":
                        var timeStamp = res.GetOracleTimeStamp(ordinal);
                        return new CellValue(FormatDateTime(timeStamp.Year, timeStamp.Month, timeStamp.Day, timeStamp.Hour, timeStamp.Minute, timeStamp.Second, timeStamp.Nanosecond));
                    case "TimeStampLTZ":
                        var timeStampLtz = res.GetOracleTimeStampLTZ(ordinal);
                        return new CellValue(FormatDateTime(timeStampLtz.Year, timeStampLtz.Month, timeStampLtz.Day, timeStampLtz.Hour, timeStampLtz.Minute, timeStampLtz.Second, timeStampLtz.Nanosecond));
                    case "TimeStampTZ":
                        var timeStampTz = res.GetOracleTimeStampTZ(ordinal);
                        // The zone text follows the formatted timestamp after a single space.
                        return new CellValue(FormatDateTime(timeStampTz.Year, timeStampTz.Month, timeStampTz.Day, timeStampTz.Hour, timeStampTz.Minute, timeStampTz.Second, timeStampTz.Nanosecond) + " " + timeStampTz.TimeZone);
                    case "IntervalDS":
                        return new CellValue(FormatInterval(res.GetOracleIntervalDS(ordinal)));
                    case "IntervalYM":
                        return new CellValue(res.GetOracleIntervalYM(ordinal).ToString());
                    case "LongRaw":
                    case "Blob":
                    case "Raw":
                        // Binary columns keep the raw bytes as well as their hex text, and IsHex
                        // tells consumers that Data is hex rather than readable text.
                        var bytes = (byte[])res.GetValue(ordinal);
                        return new CellValue(ToHex(bytes), true, bytes);
                    case "BFile":
                        return new CellValue(res.GetOracleBFile(ordinal).FileName);
                    case "BinaryFloat":
                        // R with the invariant culture gives the shortest text that parses back to
                        // the same value, with a dot as separator in any locale.
                        return new CellValue(res.GetFloat(ordinal).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    case "BinaryDouble":
                        return new CellValue(res.GetDouble(ordinal).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    case "Boolean":
                        return new CellValue(res.GetBoolean(ordinal) ? "TRUE" : "FALSE");
                    default:
                        return new CellValue(FormatValue(res.GetValue(ordinal)));
                }
            }
            catch
            {
                // Any failure in a typed getter or cast falls back to the provider-specific
                // value's own ToString. If that also fails or yields null or DBNull, the cell
                // shows the localized decode-error text, so the row is still produced.
                try
                {
                    object value = res.GetProviderSpecificValue(ordinal);
                    return new CellValue(value is null or DBNull ? DecodeError : value.ToString());
                }
                catch
                {
                    return new CellValue(DecodeError);
                }
            }
        }

        private static string DecodeError => Localizer.Localized("Oracle_Decode_error");

        /// <summary>
        /// Renders an array as a bracketed, comma-separated list with no spaces. Float and double
        /// elements go through VectorFloat, so a float array of 1 and 2.5 becomes [1.0,2.5]; other
        /// elements use invariant-culture formatting.
        /// </summary>
        private static string VectorString(Array vector)
        {
            return "[" + string.Join(",", vector.Cast<object>().Select(value => value switch
            {
                float or double => VectorFloat((IFormattable)value),
                _ => ((IFormattable)value).ToString(null, System.Globalization.CultureInfo.InvariantCulture)
            })) + "]";
        }

        private static string VectorFloat(IFormattable value)
        {
            // Widened to double only for the special-value checks; the text is produced from the
            // original value, so a float keeps its shorter float round-trip form.
            double doubleValue = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            if (double.IsNaN(doubleValue))
            {
                return "Nan";
            }

            if (double.IsInfinity(doubleValue))
            {
                return doubleValue < 0 ? "-Inf" : "Inf";
            }

            // Negative zero compares equal to 0, so the sign bit is tested through the raw bits:
            // among zeros, only -0.0 has a negative 64-bit pattern.
            if (doubleValue == 0 && BitConverter.DoubleToInt64Bits(doubleValue) < 0)
            {
                return "-0.0";
            }

            var text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // Integral results get .0 appended so every element reads as a floating value: 3
            // becomes 3.0, while 2.5 or 1E+20 stay unchanged.
            return text.IndexOf('.') >= 0 || text.IndexOf('E') >= 0 || text.IndexOf('e') >= 0 ? text : text + ".0";
        }

        private static string FormatInterval(global::Oracle.ManagedDataAccess.Types.OracleIntervalDS interval)
        {
            long[] parts = { interval.Days, interval.Hours, interval.Minutes, interval.Seconds, interval.Nanoseconds };
            // The sign is negative when any component is negative. Every component is then printed
            // as its absolute value after one leading + or -.
            var sign = parts.Any(part => part < 0) ? "-" : "+";
            long nanoseconds = Math.Abs(parts[4]);
            // Whole microseconds print as six digits and anything finer as nine. For example, 1
            // day 2 h 3 m 4.5 s gives +1 02:03:04.500000, while 123456789 ns gives the fraction
            // 123456789. Days are not padded.
            var fraction = nanoseconds % 1000 == 0 ? (nanoseconds / 1000).ToString("000000", System.Globalization.CultureInfo.InvariantCulture) : nanoseconds.ToString("000000000", System.Globalization.CultureInfo.InvariantCulture);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1} {2:00}:{3:00}:{4:00}.{5}", sign, Math.Abs(parts[0]), Math.Abs(parts[1]), Math.Abs(parts[2]), Math.Abs(parts[3]), fraction);
        }

        private static string FormatDate(global::Oracle.ManagedDataAccess.Types.OracleDate date)
        {
            return FormatDateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, 0);
        }

        private static string FormatDateTime(int year, int month, int day, int hour, int minute, int second, int nanosecond)
        {
            var result = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", year, month, day, hour, minute, second);
            // The fraction is left out at zero nanoseconds and otherwise trimmed of trailing
            // zeros, so 500000000 ns becomes .5 and 1000 ns becomes .000001.
            if (nanosecond > 0)
            {
                result += "." + nanosecond.ToString("000000000", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
            }
            return result;
        }

        /// <summary>
        /// Generic formatter for type names the switch in ReadCell does not list. Case order
        /// matters: byte[] must come before Array so binary becomes hex rather than a vector list.
        /// DateTime values are cut to whole seconds.
        /// </summary>
        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null or DBNull:
                    return null;
                case string text:
                    return text;
                case byte[] bytes:
                    return ToHex(bytes);
                case DateTime dateTime:
                    return dateTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                case double doubleValue:
                    return doubleValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case float floatValue:
                    return floatValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case Array array:
                    return VectorString(array);
                case IFormattable formattable:
                    return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Uppercase hex with no separators: bytes 0x0A and 0xFF give 0AFF, because the dashes
        /// BitConverter inserts are stripped.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}

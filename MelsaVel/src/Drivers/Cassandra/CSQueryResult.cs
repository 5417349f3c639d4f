/*
 * Turns a native Cassandra driver result into the program's result model: column metadata, rows of
 * strings, a status and an error message. Each constructor reads the status, the future's message
 * and the columns first. It then builds an index-to-column map and walks the result's rows through
 * GetRow. GetValue renders each native value as text by its Cassandra type. It recurses into
 * tuples, maps, collections and UDTs, and delegates decimals and varints to OpenSSL BIGNUM calls.
 * Every native iterator and unmanaged buffer it opens is released before the value is returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.Cassandra
{
    class CSQueryResult : QueryResultInterface
    {
        /// <summary>
        /// 1 when the native result pointer was zero, otherwise 0; see GetStatus.
        /// </summary>
        public int Status { get; }
        /// <summary>
        /// Always 0, because GetRecordsAffected returns a constant.
        /// </summary>
        public int RecordsAffected { get; }
        public string Message { get; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        /// <summary>
        /// Null unless the query asked for compact rows and at least one column exists; GetRow
        /// picks its row shape from this.
        /// </summary>
        internal CompactRowBuilder CompactRows { get; }

        public CSQueryResult(IntPtr future, IntPtr res, QueryParams query)
        {
            Status = GetStatus(res);
            RecordsAffected = GetRecordsAffected(res);
            Message = GetMessage(future);
            Columns = GetColumns(res, query);
            // Keyed by each column's Index, so a repeated Index keeps only the last column; GetRow
            // uses these keys as native column positions.
            Dictionary<int, ColumnInterface> cols = new Dictionary<int, ColumnInterface>();
            foreach(ColumnInterface col in Columns)
                cols[col.Index] = col;
            CompactRows = query.UseCompactRows && Columns.Count > 0 ? new CompactRowBuilder(Columns) : null;
            Rows = GetRows(res, cols, CompactRows);
        }
        /// <summary>
        /// Same as the first constructor, but when loadRow is false the rows are never read and
        /// Rows starts empty, while columns and message are still filled.
        /// </summary>
        public CSQueryResult(IntPtr future, IntPtr res, bool loadRow, QueryParams query)
        {
            Status = GetStatus(res);
            RecordsAffected = GetRecordsAffected(res);
            Message = GetMessage(future);
            Columns = GetColumns(res, query);
            Dictionary<int, ColumnInterface> cols = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface col in Columns)
                cols[col.Index] = col;
            CompactRows = query.UseCompactRows && Columns.Count > 0 ? new CompactRowBuilder(Columns) : null;
            if (loadRow)
                Rows = GetRows(res, cols, CompactRows);
            else
                Rows = new List<RowInterface>();
        }
        /// <summary>
        /// Values above 1000 ms switch to seconds, e.g. 1500 gives "1.5 s", while exactly 1000
        /// still gives "1000 ms".
        /// </summary>
        public string EstimateTime()
        {
            long ms = EndTime - StartTime;
            if(ms > 1000)
            {
                return string.Format("{0} s", (double)ms / 1000.0);
            }
            return ms.ToString() + " ms";
        }
        private int GetStatus(IntPtr res) => res == IntPtr.Zero ? 1 : 0;
        private int GetRecordsAffected(IntPtr res) => 0;
        /// <summary>
        /// A zero future yields an empty string, and so does a message that decodes to null, so
        /// callers never get null here.
        /// </summary>
        public static string GetMessage(IntPtr future)
        {
            if (future == IntPtr.Zero)
            {
                return "";
            }
            IntPtr buf = IntPtr.Zero;
            int len = 0;
            CSDatabase.cass_future_error_message(future, ref buf, ref len);
            return DatabaseUtils.StringFromNativeUtf8(buf, len) ?? "";
        }
        /// <summary>
        /// Every column gets the same schema and table name, taken from the query's guessed table.
        /// The name and type come from the native result by position 0..count-1; a zero result
        /// gives an empty list.
        /// </summary>
        private static List<ColumnInterface> GetColumns(IntPtr res, QueryParams query)
        {
            var columns = new List<ColumnInterface>();
            if (res == IntPtr.Zero)
            {
                return columns;
            }
            IntPtr buf = IntPtr.Zero;
            int bufSize = 0;
            int i = 0;
            QueryItem item = query.GuessTableName();
            int colCount = CSDatabase.cass_result_column_count(res);
            while (i < colCount)
            {
                CSDatabase.cass_result_column_name(res, i, ref buf, ref bufSize);
                string name = DatabaseUtils.StringFromNativeUtf8(buf, bufSize) ?? "";
                int type = CSDatabase.cass_result_column_type(res, i);
                DataType enumType = DataTypeHelper.CSTypeStr(type);
                ColumnInterface col = new ColumnData(name, i, -1, 0, type, enumType, "", "", item.Schema, item.Name);
                columns.Add(col);
                i++;
            }
            return columns;
        }
        /// <summary>
        /// The native row iterator is freed after the loop, so rows must be fully converted to
        /// managed data inside it.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows = null)
        {
            var rows = new List<RowInterface>();
            if (res == IntPtr.Zero)
                return rows;

            var iterator = CSDatabase.cass_iterator_from_result(res);
            while (CSDatabase.cass_iterator_next(iterator) == 1)
            {
                RowInterface row = GetRow(CSDatabase.cass_iterator_get_row(iterator), columns, compactRows);
                rows.Add(row);
            }
            CSDatabase.cass_iterator_free(iterator);
            return rows;
        }
        /// <summary>
        /// The iterator argument is a native row; each column value is fetched by the dictionary
        /// key. Values are pushed into a compact row when a builder is given; otherwise they go
        /// into a FieldData map keyed the same way.
        /// </summary>
        public static RowInterface GetRow(IntPtr iterator, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows = null)
        {
            if (compactRows != null)
            {
                CompactRowData values = compactRows.CreateRow();
                foreach (var colItem in columns)
                {
                    IntPtr valItem = CSDatabase.cass_row_get_column(iterator, colItem.Key);
                    values.ImportField(colItem.Key, GetValue(colItem.Value.Type, valItem));
                }
                return values;
            }

            var values2 = new Dictionary<int, FieldDataInterface>();
            foreach (var colItem in columns)
            {
                FieldDataInterface field = new FieldData();
                var valItem = CSDatabase.cass_row_get_column(iterator, colItem.Key);
                field.Data = GetValue(colItem.Value.Type, valItem);
                values2[colItem.Key] = field;
            }
            return new RowData(values2, columns);
        }
        /// <summary>
        /// A null cell returns C# null rather than text; the container branches below turn that
        /// into "null" or drop it. The iterator argument here is a native value pointer, not an
        /// iterator.
        /// </summary>
        private static string GetValue(DataType Type, IntPtr iterator)
        {
            if (CSDatabase.cass_value_is_null(iterator) == 1) return null;
            var res_buf = IntPtr.Zero;
            int res_length = 0;
            int ires = 0;
            sbyte i8res = 0;
            short i16res = 0;
            int i32res = 0;
            long i64res = 0;
            uint u32res = 0;
            double dres = 0;
            float fres = 0;
            switch (Type)
            {
                case DataType.CS_BLOB:
                    return GetBlob(iterator);
                case DataType.CS_TEXT:
                case DataType.CS_VARCHAR:
                    CSDatabase.cass_value_get_string(iterator, ref res_buf, ref res_length);
                    return DatabaseUtils.StringFromNativeUtf8(res_buf, res_length);
                case DataType.CS_TINY_INT:
                    CSDatabase.cass_value_get_int8(iterator, ref i8res);
                    return i8res.ToString();
                case DataType.CS_SMALL_INT:
                    CSDatabase.cass_value_get_int16(iterator, ref i16res);
                    return i16res.ToString();
                case DataType.CS_INT:
                    CSDatabase.cass_value_get_int32(iterator, ref i32res);
                    return i32res.ToString();
                case DataType.CS_BIGINT:
                case DataType.CS_COUNTER:
                    CSDatabase.cass_value_get_int64(iterator, ref i64res);
                    return i64res.ToString();
                case DataType.CS_DOUBLE:
                    CSDatabase.cass_value_get_double(iterator, ref dres);
                    // double and float ToString use the current culture, so the decimal separator
                    // can differ between machines.
                    return dres.ToString();
                case DataType.CS_FLOAT:
                    CSDatabase.cass_value_get_float(iterator, ref fres);
                    return fres.ToString();
                case DataType.CS_BOOLEAN:
                    CSDatabase.cass_value_get_bool(iterator, ref ires);
                    return ires == 1 ? "true" : "false";
                case DataType.CS_DECIMAL:
                    return GetDecimal(iterator);
                case DataType.CS_VARINT:
                    return GetVarint(iterator);
                case DataType.CS_UUID:
                case DataType.CS_TIMEUUID:
                    CSDatabase.CassUuid id = new CSDatabase.CassUuid();
                    // 128 unmanaged bytes hold the driver's formatted UUID text; the buffer is
                    // freed only after it has been decoded.
                    IntPtr ptr = Marshal.AllocHGlobal(128);
                    CSDatabase.cass_value_get_uuid(iterator, ref id);
                    CSDatabase.cass_uuid_string(id, ptr);
                    string uuid = DatabaseUtils.StringFromNativeUtf8(ptr);
                    Marshal.FreeHGlobal(ptr);
                    return uuid;
                case DataType.CS_INET:
                    var inet = new CSDatabase.CassInet();
                    IntPtr ptr1 = Marshal.AllocHGlobal(128);
                    CSDatabase.cass_value_get_inet(iterator, ref inet);
                    CSDatabase.cass_inet_string(inet, ptr1);
                    string id1 = DatabaseUtils.StringFromNativeUtf8(ptr1);
                    Marshal.FreeHGlobal(ptr1);
                    return id1;
                case DataType.CS_TIMESTAMP:
                    // The int64 is milliseconds since 1970-01-01; e.g. 86400000 prints "1970-01-02
                    // 00:00:00.000+0000", with "+0000" written literally by the format. An
                    // out-of-range value makes AddMilliseconds throw, and the catch returns the
                    // raw number.
                    CSDatabase.cass_value_get_int64(iterator, ref i64res);
                    try
                    {
                        DateTime start = new DateTime(1970, 1, 1);
                        DateTime dt = start.AddMilliseconds(i64res);
                        dt.ToUniversalTime();
                        return dt.ToString("yyyy-MM-dd HH:mm:ss.fff+0000", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { return i64res.ToString(); }
                case DataType.CS_TIME:
                    // The int64 is nanoseconds since midnight. For example, 3723000000500 gives
                    // hour 1, minute 2, second 3 and nanosecond 500. The fractional part is
                    // appended only because nanosecond is above zero.
                    CSDatabase.cass_value_get_int64(iterator, ref i64res);
                    {
                        long totalNanosecond = i64res;
                        long nanosecondOneHour = 1000000000L * 3600;
                        long nanosecondOneMinute = 1000000000L * 60;

                        long hour = totalNanosecond / nanosecondOneHour;
                        long minute = (totalNanosecond - hour * 60 * 60 * 1000000000) / nanosecondOneMinute;
                        long second = (totalNanosecond - hour * 60 * 60 * 1000000000 - minute * 60 * 1000000000) / 1000000000;
                        long nanosecond = totalNanosecond - hour * 60 * 60 * 1000000000 - minute * 60 * 1000000000 - second * 1000000000;

                        if (nanosecond > 0)
                            return DatabaseUtils.TimeDigit(hour) + ":" + DatabaseUtils.TimeDigit(minute) + ":" + DatabaseUtils.TimeDigit(second) + "." + DatabaseUtils.NanoDigit(nanosecond);
                        else
                            return DatabaseUtils.TimeDigit(hour) + ":" + DatabaseUtils.TimeDigit(minute) + ":" + DatabaseUtils.TimeDigit(second);
                    }
                case DataType.CS_DATE:
                    // The date is converted to seconds since the epoch and multiplied by 1000 for
                    // AddMilliseconds; overflow lands in the catch and returns "NaN".
                    CSDatabase.cass_value_get_uint32(iterator, ref u32res);
                    long timestamp = CSDatabase.cass_date_time_to_epoch(u32res, 0);
                    try
                    {
                        DateTime start = new DateTime(1970, 1, 1);
                        DateTime dt = start.AddMilliseconds(timestamp * 1000);
                        dt.ToUniversalTime();
                        return dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { return "NaN"; }
                // Each element's type is read from the element itself. Text-like and blob elements
                // are single-quoted, other null elements become "null", giving output such as (1,
                // 'a').
                case DataType.CS_TUPLE:
                    var cols = new List<string>();
                    var tuple_iter = CSDatabase.cass_iterator_from_tuple(iterator);
                    while (CSDatabase.cass_iterator_next(tuple_iter) == 1)
                    {
                        var item = CSDatabase.cass_iterator_get_value(tuple_iter);
                        DataType itemType = DataTypeHelper.CSTypeStr(CSDatabase.cass_value_type(item));
                        string strItem = GetValue(itemType, item);
                        if (itemType == DataType.CS_VARCHAR || itemType == DataType.CS_TEXT || itemType == DataType.CS_ASCII || itemType == DataType.CS_BLOB)
                            cols.Add(DatabaseUtils.AddSingleQuote(strItem));
                        else
                            cols.Add(strItem ?? "null");
                    }
                    CSDatabase.cass_iterator_free(tuple_iter);
                    return "(" + string.Join(", ", cols) + ")";
                // Keys and values are each typed and quoted on their own through QuoteIfNeeded,
                // producing text such as {'a': 1}.
                case DataType.CS_MAP:
                    var mapData = new List<string>();
                    var map_iter = CSDatabase.cass_iterator_from_map(iterator);
                    while (CSDatabase.cass_iterator_next(map_iter) == 1)
                    {
                        var key_item = CSDatabase.cass_iterator_get_map_key(map_iter);
                        DataType keyType = DataTypeHelper.CSTypeStr(CSDatabase.cass_value_type(key_item));
                        string key = GetValue(keyType, key_item);

                        var value_item = CSDatabase.cass_iterator_get_map_value(map_iter);
                        DataType valType = DataTypeHelper.CSTypeStr(CSDatabase.cass_value_type(value_item));
                        string val = GetValue(valType, value_item);

                        mapData.Add(QuoteIfNeeded(keyType, key) + ": " + QuoteIfNeeded(valType, val));
                    }
                    CSDatabase.cass_iterator_free(map_iter);
                    return "{" + string.Join(", ", mapData) + "}";
                // Null elements are dropped, and every other element goes through
                // SwiftStringDescription whatever its type, so a list of ints 1 and 2 prints {"1",
                // "2"}.
                case DataType.CS_LIST:
                case DataType.CS_SET:
                    var listData = new List<string>();
                    var list_iter = CSDatabase.cass_iterator_from_collection(iterator);
                    while (CSDatabase.cass_iterator_next(list_iter) == 1)
                    {
                        var item = CSDatabase.cass_iterator_get_value(list_iter);
                        string strItem = GetValue(DataTypeHelper.CSTypeStr(CSDatabase.cass_value_type(item)), item);
                        if (strItem != null) listData.Add(SwiftStringDescription(strItem));
                    }
                    CSDatabase.cass_iterator_free(list_iter);
                    return "{" + string.Join(", ", listData) + "}";
                // res_buf and res_length are reused for each field name. Fields whose name decodes
                // to null are skipped, names are double-quoted, and values are quoted by
                // CoreQuoteIfNeeded.
                case DataType.CS_UDT:
                    var udtData = new List<string>();
                    var udt_iter = CSDatabase.cass_iterator_fields_from_user_type(iterator);
                    while (CSDatabase.cass_iterator_next(udt_iter) == 1)
                    {
                        CSDatabase.cass_iterator_get_user_type_field_name(udt_iter, ref res_buf, ref res_length);
                        var item = CSDatabase.cass_iterator_get_user_type_field_value(udt_iter);
                        string field_name = DatabaseUtils.StringFromNativeUtf8(res_buf, res_length);
                        if (field_name != null)
                        {
                            if (CSDatabase.cass_value_is_null(item) == 1)
                            {
                                udtData.Add(DatabaseUtils.AddDoubleQuote(field_name) + ": " + "null");
                            }
                            else
                            {
                                DataType t = DataTypeHelper.CSTypeStr(CSDatabase.cass_value_type(item));
                                string val = GetValue(t, item);
                                udtData.Add(DatabaseUtils.AddDoubleQuote(field_name) + ": " + CoreQuoteIfNeeded(t, val));
                            }
                        }
                    }
                    CSDatabase.cass_iterator_free(udt_iter);
                    return "{" + string.Join(", ", udtData) + "}";
                default:

                    // Types without a branch are read as raw text and decoded strictly, so invalid
                    // UTF-8 yields null instead of replacement characters.
                    CSDatabase.cass_value_get_string(iterator, ref res_buf, ref res_length);
                    return StrictUtf8(res_buf, res_length);
            }
        }
        /// <summary>
        /// throwOnInvalidBytes makes a malformed sequence raise DecoderFallbackException, which
        /// StrictUtf8 turns into null.
        /// </summary>
        private static readonly UTF8Encoding strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        static string StrictUtf8(IntPtr buf, int length)
        {
            if (buf == IntPtr.Zero) return null;
            // The native bytes are copied into a managed array before decoding; a length of 0
            // gives an empty string, while a zero pointer has already returned null.
            byte[] rawData = new byte[length];
            Marshal.Copy(buf, rawData, 0, length);
            try
            {
                return strictUtf8.GetString(rawData);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }

        // Swift's `String.debugDescription`. Cassandra returns native UTF-8 text, so this escaping must happen after decode.
        internal static string SwiftStringDescription(string value)
        {
            var output = new StringBuilder("\"");
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\0': output.Append("\\0"); break;
                    case '\t': output.Append("\\t"); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '"': output.Append("\\\""); break;
                    case '\'': output.Append("\\\'"); break;
                    case '\\': output.Append("\\\\"); break;
                    default:
                        if (ch < 32 || ch == 127)
                            output.Append("\\u{").Append(((int)ch).ToString("x2", System.Globalization.CultureInfo.InvariantCulture)).Append('}');
                        else
                            output.Append(ch);
                        break;
                }
            }
            output.Append('"');
            return output.ToString();
        }
        /// <summary>
        /// Used only for UDT fields; text, ascii, varchar and inet values are wrapped by
        /// AddSingleQuote, and null becomes "null" in every case.
        /// </summary>
        private static string CoreQuoteIfNeeded(DataType type, string val)
        {
            if (type == DataType.CS_TEXT ||
                type == DataType.CS_ASCII ||
                type == DataType.CS_VARCHAR ||
                type == DataType.CS_INET)
            {
                if (val != null) return DatabaseUtils.AddSingleQuote(val);
                else return "null";
            }
            else
                return val ?? "null";
        }
        /// <summary>
        /// Bytes that decode as strict UTF-8 are returned as text. Non-empty bytes that fail to
        /// decode are re-read as raw bytes and shown as lowercase hex after "0x". If no data
        /// pointer comes back, only the byte count is reported.
        /// </summary>
        private static unsafe string GetBlob(IntPtr value)
        {
            var buf = IntPtr.Zero;
            var length = 0;
            CSDatabase.cass_value_get_string(value, ref buf, ref length);
            string localString = StrictUtf8(buf, length);

            if (length > 0 && localString == null)
            {
                CSDatabase.CassByte blob = new CSDatabase.CassByte();
                CSDatabase.cass_value_get_bytes(value, &blob.data, ref blob.size);
                if (blob.data != null)
                {
                    return "0x" + DatabaseUtils.IntPtrToHexString((IntPtr)blob.data, (int)blob.size).ToLowerInvariant();
                }
                else
                {
                    return string.Format("UNKNOWN BLOB - {0} bytes", length);
                }
            }
            return localString;
        }

        /// <summary>
        /// The buffer is read as a big-endian two's-complement integer. A set high bit in the first
        /// byte means negative, and the magnitude is (all-0xFF of the same size) minus value plus
        /// one. For example, single byte 0xFE gives 255 - 254 + 1 = 2, so the result is -2.
        /// </summary>
        private static unsafe string DecodeVaint(char* arr, ulong size)
        {
            if (arr == null)
                return "0";

            IntPtr psu;
            if ((*arr & 0x80) != 0)
            {
                // The buffer is filled with exactly size 0xFF bytes, so the subtrahend has
                // exactly size bytes; this buffer must be freed after use.
                IntPtr data = Marshal.AllocHGlobal((int)size);
                for (int k = 0; k < (int)size; k++) Marshal.WriteByte(data, k, 0xFF);
                IntPtr sub = CSDatabase.BN_bin2bn((char*)data, size, IntPtr.Zero);
                psu = CSDatabase.BN_bin2bn(arr, size, IntPtr.Zero);
                char one = (char)1;
                IntPtr add = CSDatabase.BN_bin2bn(&one, 1, IntPtr.Zero);
                // BN_sub(r, a, b) stores a - b, so this writes sub - psu back into psu before the
                // one is added.
                CSDatabase.BN_sub(psu, sub, psu);
                CSDatabase.BN_add(psu, add, psu);
                CSDatabase.BN_free(sub);
                CSDatabase.BN_free(add);
                CSDatabase.BN_set_negative(psu, 1);
                Marshal.FreeHGlobal(data);
            }
            else
            {
                psu = CSDatabase.BN_bin2bn(arr, size, IntPtr.Zero);
                CSDatabase.BN_set_negative(psu, 0);
            }

            if (psu != IntPtr.Zero)
            {
                string data = DatabaseUtils.StringFromNativeUtf8(CSDatabase.BN_bn2dec(psu)) ?? "";

                // Leading '0' characters are counted and removed, e.g. "007" becomes "7". An
                // all-zero string returns "0", an empty string stays empty, and negative text
                // starting with '-' is left whole.
                int count = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] != '0')
                    {
                        break;
                    }
                    count++;
                }
                CSDatabase.BN_free(psu);
                return count != data.Length || count <= 0 ? data.Substring(count) : "0";
            }
            return "0";
        }
        /// <summary>
        /// Places the decimal point scale digits from the right of the unscaled integer. For
        /// example, "12345" with scale 2 gives "123.45". A scale of zero or below returns the
        /// digits unchanged.
        /// </summary>
        private static unsafe string DecimalToStr(CSDatabase.CassDecimal value)
        {
            var data = DecodeVaint(value.varint, value.varint_size);
            if (value.scale > 0 && data.Length > 0)
            {
                var i = data.Length - value.scale;
                // Reached when the point falls at or before the first digit. For example, "123"
                // with scale 5 gives i = -2, two zeros are prepended to make "00123", and the
                // result is "0.00123". "-5" with scale 2 gives "-0.05".
                if (i <= 0 || (i == 1 && data[0] == '-'))
                {
                    // Very small values switch to scientific form. For example, "5" with scale 30
                    // gives i = -29, data is padded to "50", and the result is "5.0E-30".
                    if (i < -20)
                    {
                        if (data.Length == 1)
                            data += "0";
                        return data.Substring(0, 1) + "." + data.Substring(1) + "E" + (i - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    bool hasSign = data[0] == '-';
                    if (hasSign)
                    {
                        i -= 1;
                        data = data.Substring(1);
                    }

                    for (var z = 0; z < -i; z++)
                        data = "0" + data;
                    i = value.scale - data.Length;
                    if (hasSign)
                        return "-0." + data.Substring(i);
                    return "0." + data.Substring(i);
                }
                return data.Substring(0, i) + "." + data.Substring(i);
            }
            return data;
        }
        private static unsafe string GetDecimal(IntPtr value)
        {
            var result = new CSDatabase.CassDecimal();
            // The driver fills the varint pointer, its byte size and the scale in one call;
            // DecimalToStr then formats the unscaled digits.
            CSDatabase.cass_value_get_decimal(value, &result.varint, ref result.varint_size, ref result.scale);
            return DecimalToStr(result);
        }
        private static unsafe string GetVarint(IntPtr value)
        {
            var bytes = new CSDatabase.CassByte();
            CSDatabase.cass_value_get_bytes(value, &bytes.data, ref bytes.size);
            return DecodeVaint(bytes.data, bytes.size);
        }
        /// <summary>
        /// Same quoting rule as CoreQuoteIfNeeded but through StringUtils.SingleQuote; used for map
        /// keys and values. The type list is rebuilt on every call.
        /// </summary>
        private static string QuoteIfNeeded(DataType type, string val)
        {
            List<DataType> String = new List<DataType>() {
                DataType.CS_TEXT,
                DataType.CS_ASCII,
                DataType.CS_VARCHAR,
                DataType.CS_INET,
            };
            if (String.Contains(type))
            {
                var x = val != null ? StringUtils.SingleQuote(val) : null;
                if (x == null) x = "null";
                return x;
            }
            else
                return val ?? "null";
        }
    }
}

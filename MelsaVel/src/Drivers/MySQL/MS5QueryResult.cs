/*
 * Turns a native MySQL client connection and result handle into managed columns, rows and status.
 * The first constructor drains every pending result set, keeps only the last one, and reads all of
 * its rows. The second reads at most a given number of rows from a result handle the caller
 * supplies. Both map column metadata through GetColumns and pass a map from column index to column
 * into GetRows. GetRows renders each cell as text: geometry as WKT, BIT columns as a bit string,
 * and anything else as strict UTF-8 or, failing that, hex.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MySQL
{
    class MS5QueryResult : QueryResultInterface
    {
        public int Status { get; set; }
        public int RecordsAffected { get; set; }
        public string Message { get; set; }
        public string Oid { get; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }

        public long StartTime { get; set; }
        public long EndTime { get; set; }

        /// <summary>
        /// Formats the gap between StartTime and EndTime; the 1000 divisor suggests they hold
        /// milliseconds. Only gaps strictly over 1000 switch to seconds: 1500 gives "1.5 s", while
        /// exactly 1000 stays "1000 ms".
        /// </summary>
        public string EstimateTime()
        {
            var elapsed = EndTime - StartTime;
            if (elapsed > 1000)
            {
                return $"{elapsed / (double)1000} s";
            }
            else
            {
                return $"{elapsed} ms";
            }
        }

        /// <summary>
        /// Status and Message are read before the result is stored and again after the extra result
        /// sets are drained. RecordsAffected stays 0 on this path.
        /// </summary>
        public MS5QueryResult(IntPtr mysql)
        {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
            RecordsAffected = 0;

            IntPtr res = MS5Database.mysql_store_result(mysql);

            // mysql_next_result returns 0 while another result set follows. Each pass frees the
            // previous handle before storing the next, so only the last statement's result reaches
            // GetColumns and GetRows.
            while (MS5Database.mysql_next_result(mysql) == 0)
            {
                MS5Database.mysql_free_result(res);
                res = MS5Database.mysql_store_result(mysql);
            }

            // An earlier success is rechecked so that an error raised by a later statement in the
            // batch still shows up. An error found at the start is kept as it was.
            if (Status == 0)
            {
                Status = GetStatus(mysql);
                Message = GetMessage(mysql);
            }

            Tuple<List<ColumnInterface>, string, string> colData = GetColumns(res);
            Columns = colData.Item1;
            // Oid is set only when GetColumns reports one shared origin with a non-empty database
            // name, giving "db.table".
            if (colData.Item2 != "") { Oid = colData.Item2 + "." + colData.Item3; }
            Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface column in Columns)
            {
                // Column.Index is the field position, so this map's keys later index straight into
                // the native cell and length arrays in GetRows.
                columns[column.Index] = column;
            }
            Rows = GetRows(res, columns);
        }

        /// <summary>
        /// The caller supplies the result handle and a row limit. This overload of GetRows does not
        /// free res, so its remaining rows stay fetchable. Message and Status are read after the
        /// rows are fetched, so a fetch error is reflected.
        /// </summary>
        public MS5QueryResult(IntPtr mysql, IntPtr res, int size)
        {
            RecordsAffected = MS5Database.mysql_affected_rows(mysql);
            Tuple<List<ColumnInterface>, string, string> colData = GetColumns(res);
            Columns = colData.Item1;
            if (colData.Item2 != "") { Oid = colData.Item2 + "." + colData.Item3; }
            Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface column in Columns)
            {
                columns[column.Index] = column;
            }
            Rows = GetRows(res, columns, size);
            Message = GetMessage(mysql);
            Status = GetStatus(mysql);
        }

        /// <summary>
        /// Collapses any nonzero error number into 1, so callers can tell only success from
        /// failure. The numeric code itself is not kept.
        /// </summary>
        public static int GetStatus(IntPtr mysql)
        {
            int errorCode = MS5Database.mysql_errno(mysql);
            if (errorCode == 0)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Reads the connection's last error text as UTF-8. The text is empty after a successful
        /// call.
        /// </summary>
        public static string GetMessage(IntPtr mysql)
        {
            IntPtr message = MS5Database.mysql_error(mysql);
            return RowData.StringFromNativeUtf8(message);
        }

        /// <summary>
        /// Returns the columns plus the origin database and table. Both names are empty strings
        /// when res is null or when the columns come from more than one origin.
        /// </summary>
        static Tuple<List<ColumnInterface>, string, string> GetColumns(IntPtr res)
        {
            List<ColumnInterface> ret = new List<ColumnInterface>();
            if (res == IntPtr.Zero)
            {
                return Tuple.Create(ret, "", "");
            }
            int num_fields = MS5Database.mysql_num_fields(res);

            List<string> orgTables = new List<string>();
            List<string> orgDbs = new List<string>();
            for (int i = 0; i < num_fields; i++)
            {
                // mysql_fetch_field advances an internal cursor, so calling it once per loop pass
                // yields the fields in order and makes i match each field's position.
                MS5Database.MYSQL_FIELD field = MS5Database.mysql_fetch_field(res);
                string name = RowData.StringFromNativeUtf8(field.name);
                int charsetNumber = (int)field.charsetnr;
                string orgTable = RowData.StringFromNativeUtf8(field.org_table);
                string orgDb = RowData.StringFromNativeUtf8(field.db);
                int size = (int)field.length;

                // A new entry is added whenever a field's table or database differs from the first
                // entry. For example, columns from t1, t1, t2 leave two entries, so the count
                // stays 1 only when every column shares the first column's origin.
                if (orgTables.Count == 0 || orgTables[0] != orgTable || orgDbs[0] != orgDb)
                {
                    orgTables.Add(orgTable);
                    orgDbs.Add(orgDb);
                }

                int fieldType = (int)field.type;
                ColumnInterface column = new ColumnData(name, i, charsetNumber, fieldType, size, DataTypeHelper.MSTypeStr(fieldType));
                ret.Add(column);
            }
            if (orgTables.Count == 1)
            {
                return Tuple.Create(ret, orgDbs[0], orgTables[0]);
            }
            return Tuple.Create(ret, "", "");
        }

        /// <summary>
        /// Reads every remaining row from res and frees res at the end. The handle must not be used
        /// after this call returns.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns)
        {
            List<RowInterface> rows = new List<RowInterface>();
            if (res == IntPtr.Zero)
            {
                return rows;
            }
            IntPtr row = MS5Database.mysql_fetch_row(res);
            // Both buffers are reused and overwritten for each row. Their length assumes the
            // column map holds one entry for each field in the result.
            IntPtr[] cells = new IntPtr[columns.Count];
            int[] cellSizes = new int[columns.Count];
            int count = 0;

            while (row != IntPtr.Zero)
            {
                // The native row is an array of one pointer per column. A null pointer marks SQL
                // NULL, and such a cell keeps a default FieldData.
                Marshal.Copy(row, cells, 0, cells.Length);
                // Lengths come from mysql_fetch_lengths and are needed because cells may contain
                // zero bytes or lack a terminator.
                Marshal.Copy(MS5Database.mysql_fetch_lengths(res), cellSizes, 0, cellSizes.Length);
                count++;

                Dictionary<int, FieldDataInterface> fields = new Dictionary<int, FieldDataInterface>();
                foreach (KeyValuePair<int, ColumnInterface> kvPair in columns)
                {
                    FieldDataInterface field = new FieldData();
                    IntPtr cell = cells[kvPair.Key];
                    int size = cellSizes[kvPair.Key];
                    if (cell != IntPtr.Zero)
                    {
                        // Geometry cells keep their raw bytes in Binary alongside the WKT text
                        // decoded from the same native memory.
                        if (kvPair.Value.IsGeometry())
                        {
                            byte[] binaryData = new byte[size];
                            Marshal.Copy(cell, binaryData, 0, size);
                            GeometryData geometry = new GeometryData(cell, size, GeometryData.GeoDecoder.MySQL);
                            field.Data = geometry.WktString();
                            field.IsHex = false;
                            field.Binary = binaryData;
                        }
                        else if (kvPair.Value.Type == DataType.MS_BIT)
                        {
                            byte[] binaryData = new byte[size];
                            Marshal.Copy(cell, binaryData, 0, size);
                            GeometryData geometry = new GeometryData(cell, size, GeometryData.GeoDecoder.MySQL);
                            field.Data = geometry.BitString(kvPair.Value.Size);
                            field.IsHex = false;
                            field.Binary = binaryData;
                        }
                        else
                        {
                            byte[] binaryData = new byte[size];
                            Marshal.Copy(cell, binaryData, 0, size);
                            try
                            {
                                // The second constructor argument makes the decoder throw on
                                // invalid byte sequences. A cell such as the single byte 0xFF
                                // therefore falls through to the hex branch, and IsHex tells
                                // readers which form Data holds.
                                UTF8Encoding strictUTF8 = new UTF8Encoding(false, true);
                                strictUTF8.GetCharCount(binaryData); // may throw an exception
                                field.Data = RowData.StringFromNativeUtf8(cell, size);
                                field.IsHex = false;
                            }
                            catch
                            {
                                field.Data = DatabaseUtils.IntPtrToHexString(cell, size);
                                field.IsHex = true;
                            }
                        }
                    }
                    fields[kvPair.Key] = field;
                }
                RowInterface data = new RowData(fields, columns);
                rows.Add(data);
                row = MS5Database.mysql_fetch_row(res);
            }
            MS5Database.mysql_free_result(res);

            return rows;
        }

        /// <summary>
        /// Same conversion as the other GetRows, but it stops after size rows and leaves res
        /// allocated for the caller.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns, int size)
        {
            List<RowInterface> rows = new List<RowInterface>();
            if (res == IntPtr.Zero)
            {
                return rows;
            }
            // A size of zero or less skips fetching entirely, so the result is an empty list.
            IntPtr row = size > 0 ? MS5Database.mysql_fetch_row(res) : IntPtr.Zero;
            IntPtr[] cells = new IntPtr[columns.Count];
            int[] cellSizes = new int[columns.Count];
            int count = 0;

            while (row != IntPtr.Zero && count < size)
            {
                Marshal.Copy(row, cells, 0, cells.Length);
                Marshal.Copy(MS5Database.mysql_fetch_lengths(res), cellSizes, 0, cellSizes.Length);
                count++;

                Dictionary<int, FieldDataInterface> fields = new Dictionary<int, FieldDataInterface>();
                foreach (KeyValuePair<int, ColumnInterface> kvPair in columns)
                {
                    FieldDataInterface field = new FieldData();
                    IntPtr cell = cells[kvPair.Key];
                    int cellSize = cellSizes[kvPair.Key];
                    if (cell != IntPtr.Zero)
                    {
                        if (kvPair.Value.IsGeometry())
                        {
                            byte[] binaryData = new byte[cellSize];
                            Marshal.Copy(cell, binaryData, 0, cellSize);
                            GeometryData geometry = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                            field.Data = geometry.WktString();
                            field.IsHex = false;
                            field.Binary = binaryData;
                        }
                        else if (kvPair.Value.Type == DataType.MS_BIT)
                        {
                            byte[] binaryData = new byte[cellSize];
                            Marshal.Copy(cell, binaryData, 0, cellSize);
                            GeometryData geometry = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                            field.Data = geometry.BitString(kvPair.Value.Size);
                            field.IsHex = false;
                            field.Binary = binaryData;
                        }
                        else
                        {
                            byte[] binaryData = new byte[cellSize];
                            Marshal.Copy(cell, binaryData, 0, cellSize);
                            try
                            {
                                UTF8Encoding strictUTF8 = new UTF8Encoding(false, true);
                                strictUTF8.GetCharCount(binaryData); // may throw an exception
                                field.Data = RowData.StringFromNativeUtf8(cell, cellSize);
                                field.IsHex = false;
                            }
                            catch
                            {
                                field.Data = DatabaseUtils.IntPtrToHexString(cell, cellSize);
                                field.IsHex = true;
                            }
                        }
                    }
                    fields[kvPair.Key] = field;
                }
                RowInterface data = new RowData(fields, columns);
                rows.Add(data);
                // The next row is fetched only while the limit has not been reached. Once it is
                // hit, no extra row is pulled from res, so that row is not consumed and lost.
                if (count < size)
                {
                    row = MS5Database.mysql_fetch_row(res);
                }
            }

            return rows;
        }
    }
}

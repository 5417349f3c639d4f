/*
 * Turns a MySQL C-API result handle into lists of columns and rows, with Status and Message taken
 * from the connection's error state. Column metadata is read first, then rows are fetched through
 * the row cursor and decoded into RowData, or into compact rows when the paged constructor is
 * asked for them. The paged path leaves the result handle open so AppendCompactRows can add more
 * rows later with the same reused buffers. Each other row path frees the handle itself once the
 * cursor is exhausted.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MySQL8
{
    internal class MS8QueryResult : QueryResultInterface, MultiResultSetQueryResultInterface
    {
        /// <summary>
        /// Compact-row state is created only by the paged constructor when compact rows are
        /// requested and at least one column exists; these fields stay null otherwise.
        /// </summary>
        private readonly CompactRowBuilder CompactRows;
        /// <summary>
        /// Scratch buffers sized to the column count and reused for every fetched row, so each
        /// compact row is built from copies of the native pointers and lengths.
        /// </summary>
        private readonly IntPtr[] CompactValues;
        private readonly int[] CompactLengths;
        private readonly CompactMySqlColumnPlan CompactColumnPlan;

        public int Status { get; set; }
        public int RecordsAffected { get; set; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int ResultSetIndex { get; set; }

        /// <summary>
        /// Elapsed time is the difference of the two stamps, treated as milliseconds; 1500 gives
        /// "1.5 s", while exactly 1000 stays "1000 ms" because the test is strictly greater.
        /// </summary>
        public string EstimateTime()
        {
            long time = EndTime - StartTime;
            string estimateTime;
            if (time > 1000)
                estimateTime = string.Format("{0} s", (double) time / 1000);
            else
                estimateTime = time + " ms";

            return estimateTime;
        }

        /// <summary>
        /// Creates an empty, successful result with no columns or rows.
        /// </summary>
        public MS8QueryResult()
        {
            Status = 0;
            Message = "";
            RecordsAffected = 0;
            Rows = new List<RowInterface>();
            Columns = new List<ColumnInterface>();
        }

        /// <summary>
        /// Error state is captured before draining further result sets and read again afterwards
        /// only if it was clean, so a failure in a later statement is still reported.
        /// </summary>
        public MS8QueryResult(IntPtr mysql)
        {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
            RecordsAffected = 0;

            // Each result set is stored, then freed when another one follows, so only the last
            // result set supplies columns and rows.
            IntPtr result = MS8Database.mysql_store_result(mysql);
            while (MS8Database.mysql_next_result(mysql) == 0)
            {
                MS8Database.mysql_free_result(result);
                result = MS8Database.mysql_store_result(mysql);
            }
            if (Status == 0)
            {
                Status = GetStatus(mysql);
                Message = GetMessage(mysql);
            }
            List<ColumnInterface> columns = GetColumns(result);
            Columns = columns;
            // Rows are decoded through a map from column index to column, matching the position of
            // each value in the native row array.
            var cols = new Dictionary<int, ColumnInterface>();
            foreach (var column in Columns)
                cols[column.Index] = column;
            Rows = GetRows(result, cols);
        }

        /// <summary>
        /// Builds columns and all rows from an already obtained result; GetRows frees that result
        /// when done.
        /// </summary>
        public MS8QueryResult(IntPtr mysql, IntPtr res)
        {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
            RecordsAffected = 0;

            Columns = GetColumns(res);
            var cols = new Dictionary<int, ColumnInterface>();
            foreach (var column in Columns)
                cols[column.Index] = column;
            Rows = GetRows(res, cols);
        }

        /// <summary>
        /// Paged constructor: reads at most size rows and keeps the result handle open for later
        /// calls. Affected rows are read before fetching, while status and message are read after,
        /// so they reflect the connection once these rows have been read.
        /// </summary>
        public MS8QueryResult(IntPtr mysql, IntPtr res, int size, QueryParams query)
        {
			RecordsAffected = MS8Database.mysql_affected_rows(mysql);
            List<ColumnInterface> columns = GetColumns(res);
            Columns = columns;
            var cols = new Dictionary<int, ColumnInterface>();
            foreach (var column in Columns)
                cols[column.Index] = column;
            if (query.UseCompactRows && Columns.Count > 0)
            {
                CompactRows = new CompactRowBuilder(Columns);
                CompactColumnPlan = new CompactMySqlColumnPlan(Columns);
                CompactValues = new IntPtr[Columns.Count];
                CompactLengths = new int[Columns.Count];
                // Capacity is at least one so that a zero or negative size still gives a valid
                // list.
                Rows = new List<RowInterface>(Math.Max(1, size));
                AppendCompactRows(res, Rows, size);
            }
            else
            {
                Rows = GetRows(res, cols, size);
            }
            Message = GetMessage(mysql);
            Status = GetStatus(mysql);
        }

        internal bool UsesCompactRows
        {
            get { return CompactRows != null; }
        }

        /// <summary>
        /// Appends up to maxRows compact rows to destination and returns how many were added; it
        /// returns 0 without fetching when the handle is null or compact state was not created. The
        /// handle is not freed here, so repeated calls continue from the current cursor.
        /// </summary>
        internal int AppendCompactRows(IntPtr res, List<RowInterface> destination, int maxRows)
        {
            if (res == IntPtr.Zero || CompactRows == null || CompactValues == null || CompactLengths == null || CompactColumnPlan == null)
                return 0;

            int count = 0;
            for (; count < maxRows; ++count)
            {
                IntPtr rowValues = MS8Database.mysql_fetch_row(res);
                if (rowValues == IntPtr.Zero)
                    break;

                IntPtr lengths = MS8Database.mysql_fetch_lengths(res);
                // The native row is an array of one pointer per column; copying it lets the writer
                // read each column's value and length by index.
                Marshal.Copy(rowValues, CompactValues, 0, CompactValues.Length);
                MySQLNativeLengths.Copy(lengths, CompactLengths);
                RowInterface row = CompactMySqlRowWriter.AddRow(
                    CompactValues,
                    CompactLengths,
                    Columns,
                    CompactRows,
                    CompactColumnPlan);
                destination.Add(row);
            }
            return count;
        }

        /// <summary>
        /// Collapses any nonzero mysql_errno into 1 and returns 0 only when the connection reports
        /// no error.
        /// </summary>
        public static int GetStatus(IntPtr mysql)
        {
            int errno = MS8Database.mysql_errno(mysql);
            if (errno == 0)
            {
                return 0;
            }
            return 1;
        }

        public static string GetMessage(IntPtr mysql)
        {
            // A null native error string becomes an empty message.
            return DatabaseUtils.StringFromNativeUtf8(MS8Database.mysql_error(mysql)) ?? "";
        }

        /// <summary>
        /// Each call to mysql_fetch_field advances the field cursor, so looping num times yields
        /// the columns in order, and the loop position becomes the column index. The table name
        /// comes from org_table.
        /// </summary>
        private static List<ColumnInterface> GetColumns(IntPtr res)
        {
            var result = new List<ColumnInterface>();
            if (res == IntPtr.Zero)
                return result;

            int num = MS8Database.mysql_num_fields(res);
            for (int i = 0; i < num; i++)
            {
                MS8Database.MYSQL_FIELD field = MS8Database.mysql_fetch_field(res);
                string table = DatabaseUtils.StringFromNativeUtf8(field.org_table) ?? "";
                string db = DatabaseUtils.StringFromNativeUtf8(field.db) ?? "";
                string name = DatabaseUtils.StringFromNativeUtf8(field.name) ?? "";
                string orgName = DatabaseUtils.StringFromNativeUtf8(field.org_name) ?? "";
                int charsetNr = (int)field.charsetnr;
                int length = (int)field.length.Value;
                int type = (int)field.type;

                ColumnInterface column = new ColumnData(
                    name,
                    i,
                    charsetNr,
                    type,
                    length,
                    DataTypeHelper.MSTypeStr(field.type),
                    orgName,
                    "",
                    db,
                    table
                );
                result.Add(column);
            }
            return result;
        }

        /// <summary>
        /// Decodes every remaining row and frees the result handle at the end, so the handle must
        /// not be used after this call. A null handle gives an empty list.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns)
        {
            var rows = new List<RowInterface>();
            if (res == IntPtr.Zero)
                return rows;

            IntPtr row = MS8Database.mysql_fetch_row(res);

            var columnValues = new IntPtr[columns.Count];
            var lengths = new int[columns.Count];
            int count = 0;

            while (row != IntPtr.Zero)
            {
                Marshal.Copy(row, columnValues, 0, columnValues.Length);
                MySQLNativeLengths.Copy(MS8Database.mysql_fetch_lengths(res), lengths);
                count++;

                var fields = new Dictionary<int, FieldDataInterface>();

                // A column whose value pointer is null keeps a default FieldData, which is how SQL
                // NULL reaches RowData.
                foreach (KeyValuePair<int, ColumnInterface> entry in columns)
                {
                    FieldDataInterface fdata = new FieldData();
                    IntPtr dataPtr = columnValues[entry.Key];
                    int length = lengths[entry.Key];

                    if (dataPtr != IntPtr.Zero)
                    {
                        // Geometry values are decoded to WKT text and also kept as raw bytes in
                        // Binary.
                        if (entry.Value.IsGeometry())
                        {
                            byte[] bin = new byte[length];
                            Marshal.Copy(dataPtr, bin, 0, length);
                            var data = new GeometryData(dataPtr, length, GeometryData.GeoDecoder.MySQL);
                            fdata.Data = data.WktString();
                            fdata.IsHex = false;
                            fdata.Binary = bin;
                        }
                        else if (entry.Value.Type == DataType.MS_BIT)
                        {
                            byte[] bin = new byte[length];
                            Marshal.Copy(dataPtr, bin, 0, length);
                            var data = new GeometryData(dataPtr, length, GeometryData.GeoDecoder.MySQL);
                            // BIT values are rendered as a bit string padded or cut by the
                            // column's declared size, with the raw bytes kept alongside.
                            fdata.Data = data.BitString(entry.Value.Size);
                            fdata.IsHex = false;
                            fdata.Binary = bin;
                        }
                        else
                        {
                            byte[] rawData = new byte[length];
                            Marshal.Copy(dataPtr, rawData, 0, length);
                            try
                            {
                                // Strict decoding throws on any invalid UTF-8 sequence, so binary
                                // data falls to the catch branch and is stored as hex with IsHex
                                // set.
                                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetCharCount(rawData);
                                fdata.Data = DatabaseUtils.StringFromNativeUtf8(dataPtr, length);
                                fdata.IsHex = false;
                            }
                            catch
                            {
                                fdata.Data = DatabaseUtils.IntPtrToHexString(dataPtr, length);
                                fdata.IsHex = true;
                            }
                        }
                    }
                    fields[entry.Key] = fdata;
                }

                RowInterface rowData = new RowData(fields, columns);
                rows.Add(rowData);
				row = MS8Database.mysql_fetch_row(res);
            }
            MS8Database.mysql_free_result(res);

            return rows;
        }

        /// <summary>
        /// Same decoding as the unbounded overload, but stops after size rows and does not free the
        /// handle, leaving the cursor positioned for a later fetch. A size of zero or less fetches
        /// nothing.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns, int size)
        {
            var rows = new List<RowInterface>();
            if (res == IntPtr.Zero)
                return rows;

            // No row is pulled when size is not positive, so the cursor does not advance.
            IntPtr row = size > 0 ? MS8Database.mysql_fetch_row(res) : IntPtr.Zero;

            var columnValues = new IntPtr[columns.Count];
            var lengths = new int[columns.Count];
            int count = 0;

            while (row != IntPtr.Zero && count < size)
            {
                Marshal.Copy(row, columnValues, 0, columnValues.Length);
                MySQLNativeLengths.Copy(MS8Database.mysql_fetch_lengths(res), lengths);
                count++;

                var fields = new Dictionary<int, FieldDataInterface>();

                foreach (KeyValuePair<int, ColumnInterface> entry in columns)
                {
                    FieldDataInterface fdata = new FieldData();
                    IntPtr dataPtr = columnValues[entry.Key];
                    int length = lengths[entry.Key];

                    if (dataPtr != IntPtr.Zero)
                    {
                        if (entry.Value.IsGeometry())
                        {
                            byte[] bin = new byte[length];
                            Marshal.Copy(dataPtr, bin, 0, length);
                            var data = new GeometryData(dataPtr, length, GeometryData.GeoDecoder.MySQL);
                            fdata.Data = data.WktString();
                            fdata.IsHex = false;
                            fdata.Binary = bin;
                        }
                        else if (entry.Value.Type == DataType.MS_BIT)
                        {
                            byte[] bin = new byte[length];
                            Marshal.Copy(dataPtr, bin, 0, length);
                            var data = new GeometryData(dataPtr, length, GeometryData.GeoDecoder.MySQL);
                            fdata.Data = data.BitString(entry.Value.Size);
                            fdata.IsHex = false;
                            fdata.Binary = bin;
                        }
                        else
                        {
                            byte[] rawData = new byte[length];
                            Marshal.Copy(dataPtr, rawData, 0, length);
                            try
                            {
                                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetCharCount(rawData);
                                fdata.Data = DatabaseUtils.StringFromNativeUtf8(dataPtr, length);
                                fdata.IsHex = false;
                            }
                            catch
                            {
                                fdata.Data = DatabaseUtils.IntPtrToHexString(dataPtr, length);
                                fdata.IsHex = true;
                            }
                        }
                    }
                    fields[entry.Key] = fdata;
                }

                RowInterface rowData = new RowData(fields, columns);
                rows.Add(rowData);
				// The next row is fetched only while below the limit; otherwise a row would be
				// taken from the cursor and lost. With size 2: fetch row one, count 1, fetch row
				// two, count 2, no further fetch.
				if (count < size) {
					row = MS8Database.mysql_fetch_row(res);
				}
            }

            return rows;
        }
    }
}

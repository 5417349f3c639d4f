/*
 * Turns the results of native MySQL client calls into column and row objects. Each constructor
 * reads the status and message from the connection handle and column metadata from a result
 * handle, then builds rows one of two ways. One way decodes every cell into a FieldData. The
 * other, compact, way is used only when the query asks for it and keeps reusable per-column
 * buffers so the caller can append rows in batches. Rows are read through the native row pointer
 * and lengths arrays, so column indexes must match the native field order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MySQL {
    internal class MSQueryResult : QueryResultInterface, MultiResultSetQueryResultInterface {
        /// <summary>
        /// These compact-row fields are set only by the constructor that takes a size and
        /// QueryParams, and only when compact rows are requested and the result has columns. Both
        /// arrays hold one slot per column and are overwritten for each fetched row.
        /// </summary>
        private readonly CompactRowBuilder? CompactRows;
        private readonly nint[]? CompactValues;
        private readonly int[]? CompactLengths;
        private readonly CompactMySqlColumnPlan? CompactColumnPlan;

        public int Status { get; set; }
        public int RecordsAffected { get; set; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int ResultSetIndex { get; set; }

        /// <summary>
        /// Durations over one second are shown in seconds: 1500 ms gives "1.5 s", while exactly
        /// 1000 stays "1000 ms".
        /// </summary>
        public string EstimateTime() {
            var interval = EndTime - StartTime;
            if (interval > 1000) {
                return $"{(double)interval / 1000} s";
            }
            return interval + " ms";
        }

        public MSQueryResult() {
            Status = 0;
            Message = "";
            RecordsAffected = 0;
            Rows = new List<RowInterface>();
            Columns = new List<ColumnInterface>();
        }

        /// <summary>
        /// Drains every pending result set and keeps only the last one. Each earlier set is freed
        /// as soon as the next one is stored.
        /// </summary>
        public MSQueryResult(nint mysql) {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
            RecordsAffected = 0;

            var res = MSDatabase.mysql_store_result(mysql);
            while (MSDatabase.mysql_next_result(mysql) == 0) {
                MSDatabase.mysql_free_result(res);
                res = MSDatabase.mysql_store_result(mysql);
            }

            // A status that was clean before draining is read again, so an error raised by a later
            // statement in the batch is still reported.
            if (Status == 0) {
                Status = GetStatus(mysql);
                Message = GetMessage(mysql);
            }

            var columns = GetColumns(res);
            Columns = columns;

            // GetRows indexes the native value arrays by this key, so it relies on Index running
            // from 0 to column count minus one, as GetColumns assigns.
            Dictionary<int, ColumnInterface> columnDict = new Dictionary<int, ColumnInterface>();
            foreach (var c in Columns) {
                columnDict[c.Index] = c;
            }

            Rows = GetRows(res, columnDict);
        }

        /// <summary>
        /// Builds from a result handle the caller already stored. The size-less GetRows frees that
        /// handle once all rows are read.
        /// </summary>
        public MSQueryResult(nint mysql, nint res) {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
            RecordsAffected = 0;

            var columns = GetColumns(res);
            Columns = columns;

            Dictionary<int, ColumnInterface> columnDict = new Dictionary<int, ColumnInterface>();
            foreach (var c in Columns) {
                columnDict[c.Index] = c;
            }

            Rows = GetRows(res, columnDict);
        }

        public MSQueryResult(nint mysql, nint res, int size, QueryParams query) {
            // The affected-row count is read before any row is fetched. Message and status are
            // read at the end, after the rows are fetched.
            RecordsAffected = MSDatabase.mysql_affected_rows(mysql);

            var columns = GetColumns(res);
            Columns = columns;

            Dictionary<int, ColumnInterface> columnDict = new Dictionary<int, ColumnInterface>();
            foreach (var c in Columns) {
                columnDict[c.Index] = c;
            }

            // With no columns (for example, a statement that returns no rows) the regular path is
            // taken even if compact rows were requested.
            if (query.UseCompactRows && Columns.Count > 0) {
                CompactRows = new CompactRowBuilder(Columns);
                CompactColumnPlan = new CompactMySqlColumnPlan(Columns);
                CompactValues = new nint[Columns.Count];
                CompactLengths = new int[Columns.Count];
                // Capacity is at least 1, so a size of 0 still allocates.
                Rows = new List<RowInterface>(Math.Max(1, size));
                AppendCompactRows(res, Rows, size);
            } else {
                Rows = GetRows(res, columnDict, size);
            }

            Message = GetMessage(mysql);
            Status = GetStatus(mysql);
        }

        internal bool UsesCompactRows => CompactRows != null;

        internal int AppendCompactRows(
            nint res,
            List<RowInterface> destination,
            int maxRows)
        {
            // Returns 0 when the handle is null or this instance was not built in compact mode.
            // Streaming callers treat 0 as the end of the result.
            if (res == IntPtr.Zero || CompactRows == null || CompactValues == null || CompactLengths == null || CompactColumnPlan == null) {
                return 0;
            }

            int count = 0;
            // Stops after maxRows rows or when the native fetch returns no row. The handle stays
            // open and can be passed again to continue from the next unread row.
            while (count < maxRows) {
                IntPtr rowPt = MSDatabase.mysql_fetch_row(res);
                if (rowPt == IntPtr.Zero) {
                    break;
                }

                IntPtr lengthsPt = MSDatabase.mysql_fetch_lengths(res);
                // Copies one native pointer per column from the row array into the reused buffer,
                // then the byte lengths. Binary values and embedded zero bytes are therefore read
                // by length rather than by terminator.
                Marshal.Copy(rowPt, CompactValues, 0, CompactValues.Length);
                MySQLNativeLengths.Copy(lengthsPt, CompactLengths);

                RowInterface row = CompactMySqlRowWriter.AddRow(
                    CompactValues,
                    CompactLengths,
                    Columns,
                    CompactRows,
                    CompactColumnPlan);
                destination.Add(row);
                count += 1;
            }

            return count;
        }

        /// <summary>
        /// Collapses the native error number to 0 when it is zero and 1 for any other value.
        /// </summary>
        public static int GetStatus(IntPtr mysql) {
            if (MSDatabase.mysql_errno(mysql) == 0) {
                return 0;
            } else {
                return 1;
            }
        }

        public static string GetMessage(IntPtr mysql) {
            return DatabaseUtils.StringFromNativeUtf8(MSDatabase.mysql_error(mysql)) ?? "";
        }

        private static List<ColumnInterface> GetColumns(nint res) {
            var columns = new List<ColumnInterface>();

            if (res == IntPtr.Zero) {
                return columns;
            }

            // Each mysql_fetch_field call advances to the next field, so the loop index i matches
            // the native column position.
            int numFields = MSDatabase.mysql_num_fields(res);
            for (int i = 0; i < numFields; i++) {
                MSDatabase.MYSQL_FIELD field = MSDatabase.mysql_fetch_field(res);

                string table = DatabaseUtils.StringFromNativeUtf8(field.org_table) ?? "";
                string database = DatabaseUtils.StringFromNativeUtf8(field.db) ?? "";
                string name = DatabaseUtils.StringFromNativeUtf8(field.name) ?? "";
                string orgName = DatabaseUtils.StringFromNativeUtf8(field.org_name) ?? "";
                int charset = (int)field.charsetnr;
                // The native length is narrowed to int.
                int length = (int)field.length.Value;
                int type = (int)field.type;

                ColumnInterface column = new ColumnData(
                    name,
                    i,
                    charset,
                    type,
                    length,
                    DataTypeHelper.MSTypeStr(field.type),
                    orgName,
                    "",
                    database,
                    table
                );
                columns.Add(column);
            }

            return columns;
        }

        /// <summary>
        /// Reads every remaining row and then frees the result handle, so the caller must not use
        /// or free res afterwards.
        /// </summary>
        public static List<RowInterface> GetRows(nint res, Dictionary<int, ColumnInterface> columns) {
            var rows = new List<RowInterface>();

            if (res == IntPtr.Zero) {
                return rows;
            }

            IntPtr rowPt = MSDatabase.mysql_fetch_row(res);
            nint[] values = new nint[columns.Count];
            int[] valueLengths = new int[columns.Count];

            int count = 0;
            while (rowPt != IntPtr.Zero) {
                Marshal.Copy(rowPt, values, 0, values.Length);
                MySQLNativeLengths.Copy(MSDatabase.mysql_fetch_lengths(res), valueLengths);

                count++;
                var fields = new Dictionary<int, FieldDataInterface>();
                foreach (var column in columns) {
                    FieldDataInterface data = new FieldData();
                    nint rowCellPt = values[column.Key];
                    int size = valueLengths[column.Key];
                    // A null cell pointer is SQL NULL. The FieldData is stored with its defaults.
                    if (rowCellPt != IntPtr.Zero) {
                        if (column.Value.IsGeometry()) {
                            var binData = new byte[size];
                            Marshal.Copy(rowCellPt, binData, 0, size);
                            var geo = new GeometryData(rowCellPt, size, GeometryData.GeoDecoder.MySQL);
                            data.Data = geo.WktString();
                            data.IsHex = false;
                            data.Binary = binData;
                        } else if (column.Value.Type == DataType.MS_BIT) {
                            var binData = new byte[size];
                            Marshal.Copy(rowCellPt, binData, 0, size);

                            var geoData = new GeometryData(rowCellPt, size, GeometryData.GeoDecoder.MySQL);
                            data.Data = geoData.BitString(column.Value.Size);
                            data.IsHex = false;
                            data.Binary = binData;
                        } else {
                            byte[] bytes = new byte[size];
                            Marshal.Copy(rowCellPt, bytes, 0, size);
                            // This decoder throws on invalid bytes. Any cell that is not valid
                            // UTF-8 falls to the catch and is stored as hex with IsHex set.
                            try {
                                new UTF8Encoding(false, true).GetCharCount(bytes);

                                data.Data = DatabaseUtils.StringFromNativeUtf8(rowCellPt, size)!;
                                data.IsHex = false;
                            } catch {
                                data.Data = DatabaseUtils.IntPtrToHexString(rowCellPt, size)!;
                                data.IsHex = true;
                            }
                        }
                    }

                    fields[column.Key] = data;
                }

                RowInterface row = new RowData(fields, columns);
                rows.Add(row);
                rowPt = MSDatabase.mysql_fetch_row(res);
            }

            MSDatabase.mysql_free_result(res);
            return rows;
        }

        /// <summary>
        /// Reads at most size rows and does not free res. This lets a streaming caller call it
        /// repeatedly, for example with size 1, and free the handle itself.
        /// </summary>
        public static List<RowInterface> GetRows(nint res, Dictionary<int, ColumnInterface> columns, int size) {
            var rows = new List<RowInterface>();

            if (res == IntPtr.Zero) {
                return rows;
            }

            // A size of 0 or less fetches nothing and returns an empty list.
            IntPtr rowPt = size > 0 ? MSDatabase.mysql_fetch_row(res) : IntPtr.Zero;
            nint[] values = new nint[columns.Count];
            int[] valueLengths = new int[columns.Count];

            int count = 0;
            while (rowPt != IntPtr.Zero && count < size) {
                Marshal.Copy(rowPt, values, 0, values.Length);
                MySQLNativeLengths.Copy(MSDatabase.mysql_fetch_lengths(res), valueLengths);

                count++;
                var fields = new Dictionary<int, FieldDataInterface>();
                foreach (var column in columns) {
                    FieldDataInterface data = new FieldData();
                    nint rowCellPt = values[column.Key];
                    int rowCellLength = valueLengths[column.Key];
                    if (rowCellPt != IntPtr.Zero) {
                        if (column.Value.IsGeometry()) {
                            var binData = new byte[rowCellLength];
                            Marshal.Copy(rowCellPt, binData, 0, rowCellLength);
                            var geo = new GeometryData(rowCellPt, rowCellLength, GeometryData.GeoDecoder.MySQL);
                            data.Data = geo.WktString();
                            data.IsHex = false;
                            data.Binary = binData;
                        } else if (column.Value.Type == DataType.MS_BIT) {
                            var binData = new byte[rowCellLength];
                            Marshal.Copy(rowCellPt, binData, 0, rowCellLength);

                            var geoData = new GeometryData(rowCellPt, rowCellLength, GeometryData.GeoDecoder.MySQL);
                            data.Data = geoData.BitString(column.Value.Size);
                            data.IsHex = false;
                            data.Binary = binData;
                        } else {
                            byte[] bytes = new byte[rowCellLength];
                            Marshal.Copy(rowCellPt, bytes, 0, rowCellLength);
                            try {
                                new UTF8Encoding(false, true).GetCharCount(bytes);
                                data.Data = DatabaseUtils.StringFromNativeUtf8(rowCellPt, rowCellLength)!;
                                data.IsHex = false;
                            } catch {
                                data.Data = DatabaseUtils.IntPtrToHexString(rowCellPt, rowCellLength)!;
                                data.IsHex = true;
                            }
                        }
                    }
                    fields[column.Key] = data;
                }

                RowInterface row = new RowData(fields, columns);
                rows.Add(row);
                // No row is fetched after the limit is reached, so the next call starts at the
                // first unread row instead of losing one.
                if (count < size) {
                    rowPt = MSDatabase.mysql_fetch_row(res);
                }
            }

            return rows;
        }
    }
}

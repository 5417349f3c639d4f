/*
 * Wraps the outcome of a prepared SQLite statement. The constructor maps the return code to
 * Status, reads the error text and column metadata, then steps the statement to collect rows. Rows
 * come either as dictionary-based RowData from GetRows or, when the query asks for compact rows,
 * in batches from AppendCompactRows into pages of one CompactRowBuilder shared by the whole
 * result. Both paths read each column by its ordinal, turn BLOBs into hex text plus a byte copy,
 * and leave NULLs empty. With loadRows off no row is stepped, so a caller can pull compact batches
 * later.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQLite
{
    class SLQueryResult : QueryResultInterface
    {
        /// <summary>
        /// Native step and column-type codes; only these four values are compared against SQLite
        /// results.
        /// </summary>
        private const int SqliteRow = 100;
        private const int SqliteDone = 101;
        private const int SqliteBlob = 4;
        private const int SqliteNull = 5;
        private readonly bool CompactMode;
        private readonly CompactRowBuilder CompactRows;
        public int Status { get; set; }
        public int RecordsAffected { get; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        /// <summary>
        /// Formats EndTime minus StartTime in milliseconds. 1500 gives "1.5 s", while exactly 1000
        /// gives "1000 ms" because the test is strictly greater.
        /// </summary>
        public string EstimateTime()
        {
            long time = EndTime - StartTime;
            if (time > 1000)
            {
                return String.Format("{0} s", ((double)time / 1000.0));
            }
            else
            {
                return time.ToString() + " ms";
            }
        }

        public SLQueryResult(IntPtr pt, IntPtr res, int code, QueryParams query, bool loadRows = true)
        {
            // Any nonzero code maps to Status 1, and only then is the message read from the
            // connection handle.
            if (code == 0)
            {
                this.Status = 0;   
            }
            else
            {
                this.Status = 1; 
            }
            
            this.RecordsAffected = this.GetRecordsAffected(res);
            this.Message = code == 0 ? "" : this.GetMessage(pt);
            this.Columns = this.GetColumns(res, query);
            // Keyed by each column's Index, which GetColumns sets to the native ordinal, so
            // GetRows can read columns by key.
            Dictionary<int, ColumnInterface> column_dict = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface column in this.Columns)
            {
                column_dict[column.Index] = column;
            }

            CompactMode = query.UseCompactRows;
            // In compact mode with zero columns no builder exists, and AppendCompactRows then
            // steps rows without storing them.
            if (CompactMode && Columns.Count > 0)
            {
                CompactRows = new CompactRowBuilder(Columns);
            }

            // Returning here leaves the statement unstepped, so its rows can still be pulled later
            // through AppendCompactRows.
            if (!loadRows)
            {
                Rows = new List<RowInterface>();
                return;
            }

            if (CompactMode)
            {
                Rows = new List<RowInterface>();
                CompactAppendResult appendResult;
                // Pulls batches of up to 4096 rows until a step no longer yields a row. For 10000
                // rows that is 4096, 4096 and 1808. For exactly 4096 rows, a second call steps
                // once, reaches done and appends none.
                do
                {
                    appendResult = AppendCompactRows(res, Rows, 4096);
                } while (appendResult.HasMoreRows);
            }
            else Rows = GetRows(res, column_dict);
        }

        internal bool UsesCompactRows => CompactMode;

        /// <summary>
        /// Steps the statement at most maxRows times and appends one compact row for each step that
        /// yields a row. Step starts as SqliteRow, so a batch that fills maxRows reports more rows.
        /// A done code or any other code ends the batch and reports none.
        /// </summary>
        internal CompactAppendResult AppendCompactRows(IntPtr res, List<RowInterface> destination, int maxRows)
        {
            if (maxRows <= 0) throw new ArgumentOutOfRangeException(nameof(maxRows));
            if (res == IntPtr.Zero) return new CompactAppendResult(0, SqliteDone);

            int rows = 0;
            int step = SqliteRow;
            for (; rows < maxRows; rows++)
            {
                step = SLDatabase.sqlite3_step(res);
                if (step != SqliteRow) break;
                if (CompactRows != null)
                {
                    var row = CompactRows.CreateRow(out var page, out int compactIndex);
                    for (int column = 0; column < Columns.Count; column++)
                    {
                        int sqliteType = SLDatabase.sqlite3_column_type(res, column);
                        // NULL columns are skipped, leaving that cell unset in the page.
                        if (sqliteType == SqliteNull) continue;
                        if (sqliteType == SqliteBlob)
                        {
                            byte[] blob = ReadBlob(res, column);
                            page.Import(column, compactIndex, ToHex(blob), isHex: true, binary: blob);
                            continue;
                        }
                        // Other types are fetched as UTF-8 text, pointer first and then byte
                        // count, so the count describes the converted text.
                        IntPtr data = SLDatabase.sqlite3_column_text(res, column);
                        if (data == IntPtr.Zero) continue;
                        int length = SLDatabase.sqlite3_column_bytes(res, column);
                        page.ImportUtf8(column, compactIndex, data, length);
                    }
                    destination.Add(row);
                }
            }
            return new CompactAppendResult(rows, step);
        }

        /// <summary>
        /// Copies the column's BLOB into a managed array, because the native buffer stays valid
        /// only until the statement moves on. A zero length yields an empty array.
        /// </summary>
        private static byte[] ReadBlob(IntPtr result, int ordinal)
        {
            IntPtr data = SLDatabase.sqlite3_column_blob(result, ordinal);
            int length = SLDatabase.sqlite3_column_bytes(result, ordinal);
            if (length <= 0) return Array.Empty<byte>();
            if (data == IntPtr.Zero) throw new InvalidOperationException("SQLite returned a null BLOB pointer for a non-empty value.");
            byte[] bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Renders bytes as uppercase hex with no separators; for example {0x0A, 0xFF} becomes
        /// "0AFF".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        private int GetRecordsAffected(IntPtr res)
        {
            return 0;
        }
        private string GetMessage(IntPtr pt)
        {
            return DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_errmsg(pt)) ?? "";
        }
        /// <summary>
        /// Builds one column per native result column, with Index equal to its ordinal. Schema and
        /// table come from query.Item when it is set.
        /// </summary>
        private List<ColumnInterface> GetColumns(IntPtr res, QueryParams query)
        {
            List<ColumnInterface> columns = new List<ColumnInterface>();
            int count = SLDatabase.sqlite3_column_count(res);
            SQLItem item = query.Item;
            for (int i = 0; i < count; i++)
            {
                string name = DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_column_name(res, i)) ?? "";
                string type = DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_column_decltype(res, i)) ?? "";
                string schema = item?.Schema ?? "";
                string table_name = item?.Name ?? "";
                // Without an item, the table name is read from SQLite only for columns of the main
                // database. Other columns, and expressions with no source database, keep an empty
                // table name.
                if(item == null)
                {
                    string dbName = DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_column_database_name(res, i));
                    if(dbName == "main"){
                        table_name = DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_column_table_name(res, i)) ?? "";
                    }
                }


                ColumnInterface column = new ColumnData(
                    name: name,
                    index: i,
                    charset: -1,
                    typeID: -1,
                    size: 0,
                    type: DataTypeHelper.SLTypeStr(type),
                    org_name: "",
                    org_tableOid: "",
                    org_schema: schema,
                    org_table: table_name
                );
                columns.Add(column);
            }

            return columns;
        }
        /// <summary>
        /// Steps to the end of the statement and builds a field for every dictionary entry, reading
        /// the native column whose ordinal is the key. BLOBs become hex text with IsHex and Binary
        /// set. Other non-NULL values are decoded from UTF-8 using the reported byte length.
        /// </summary>
        public static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns)
        {
            List<RowInterface> rows = new List<RowInterface>();

            while (SLDatabase.sqlite3_step(res) == SqliteRow)
            {
                Dictionary<int, FieldDataInterface> fields = new Dictionary<int, FieldDataInterface>();
                foreach (KeyValuePair<int, ColumnInterface> item in columns)
                {
                    FieldDataInterface field = new FieldData();

                    int sqliteType = SLDatabase.sqlite3_column_type(res, item.Key);
                    if(sqliteType == SqliteBlob)
                    {
                        byte[] blob = ReadBlob(res, item.Key);
                        field.Data = ToHex(blob);
                        field.IsHex = true;
                        field.Binary = blob;
                    }
                    else if(sqliteType == SqliteNull)
                    {
                        // Leave field.Data null.
                    }
                    else
                    {
                        IntPtr data = SLDatabase.sqlite3_column_text(res, item.Key);
                        int length = SLDatabase.sqlite3_column_bytes(res, item.Key);
                        field.Data = DatabaseUtils.StringFromNativeUtf8(data, length);
                    }

                    fields[item.Key] = field;
                }
                RowInterface row = new RowData(fields, columns);
                rows.Add(row);
            }
            return rows;
        }

        internal readonly struct CompactAppendResult
        {
            internal CompactAppendResult(int rowsAppended, int stepCode)
            {
                RowsAppended = rowsAppended;
                StepCode = stepCode;
            }

            internal int RowsAppended { get; }
            internal int StepCode { get; }
            /// <summary>
            /// True only when the last step returned a row, meaning the caller should request
            /// another batch.
            /// </summary>
            internal bool HasMoreRows => StepCode == SqliteRow;
        }
    }
}

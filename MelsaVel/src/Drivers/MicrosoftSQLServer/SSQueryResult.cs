/*
 * Holds one SQL Server result set read from a SqlDataReader, with its status, affected-row count,
 * columns and rows. The constructor derives status and columns from the reader, where a null
 * reader means an error with no columns. When loadRow is set, it reads every row at once. Each row
 * becomes either a compact row on a CompactRowBuilder page or a FieldData dictionary. Both forms
 * take their cell text from ReadFormattedValue and FormatValue, so values read the same on either
 * path.
 */
using System;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Core;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MicrosoftSQLServer
{
    class SSQueryResult: QueryResultInterface, MultiResultSetQueryResultInterface, BatchMessageQueryResultInterface
    {
        // Compact-rows builder, set in the constructor when the query requests compact rows and
        // there are columns. Null is legacy Dictionary/FieldData path.
        private readonly CompactRowBuilder CompactBuilder;

        public int Status { get; set; }
        public int RecordsAffected { get; }
        public string Message { get; set; }
        public string Oid { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int ResultSetIndex { get; set; }
        public IReadOnlyList<BatchMessageEntry> BatchMessages { get; set; }
        public bool IsLastOfBatch { get; set; }

        /// <summary>
        /// Durations above one second are shown in seconds and shorter ones in milliseconds. For
        /// example, 1500 gives "1.5 s" (using the current culture's decimal mark), while exactly
        /// 1000 stays "1000 ms" because the test is strict.
        /// </summary>
        public string EstimateTime()
        {
            var timeDiff = EndTime - StartTime;
            if (timeDiff > 1000)
            {
                return String.Format("{0} s", (double)timeDiff/1000.0);
            }
            else
            {
                return timeDiff.ToString() + " ms";
            }
        }

        /// <summary>
        /// When guessTable is false, every column gets an empty schema and table name instead of
        /// ones guessed from the query text.
        /// </summary>
        public SSQueryResult(SqlDataReader res, string message, bool loadRow, QueryParams query, bool guessTable = true)
        {
            Status = this.GetStatus(res);
            RecordsAffected = this.GetRecordsAffected(res);
            Message = message;
            Columns = GetColumns(res, query, guessTable);
            Oid = string.Empty;

            // Compact-rows path in use - build a CompactRowBuilder over the columns so inline rows
            // can be materialized below as CompactRowData. Null otherwise (Dictionary/FieldData
            // path).
            if (query.UseCompactRows && Columns.Count > 0)
            {
                CompactBuilder = new CompactRowBuilder(Columns);
            }
            // Columns are keyed by Index, which equals the reader ordinal assigned in GetColumns,
            // so a key can be used directly to read from the reader.
            Dictionary<int,ColumnInterface> currentColumns = new Dictionary<int, ColumnInterface>();
            foreach (var c in Columns)
            {
                currentColumns[c.Index] = c;
            }

            if (loadRow)
            {
                List<RowInterface> rs = new List<RowInterface>();
                
                // A null reader yields an empty row list rather than a null one.
                if (res == null)
                {
                    Rows = rs;
                    return;
                }
                try
                {
                    while (res.Read())
                    {
                        RowInterface row = MaterializeRow(res, currentColumns);
                        rs.Add(row);
                    }
                }
                catch (Exception ex)
                {
                    // A read failure keeps the rows read so far but marks the whole result as an
                    // error carrying the exception text.
                    Message = ex.Message;
                    Status = QueryResultInterface.StatusError;
                }
                Rows = rs;
            } else Rows = new List<RowInterface>();
        }

        // True when this result built a CompactRowBuilder (the compact-rows path); false on the
        // legacy Dictionary/FieldData path.
        internal bool UsesCompactRows => CompactBuilder != null;

        // Materialize the current reader row. Compact path: a CompactRowData on a fresh page,
        // each slot set from the formatted value (text columns via Set; hex columns via Import).
        // Legacy path: a FieldData-backed row.
        internal RowInterface MaterializeRow(SqlDataReader res, Dictionary<int, ColumnInterface> columns)
        {
            // Without a builder, because compact rows were not requested or there are no columns,
            // the row is built on the legacy path.
            if (CompactBuilder == null)
                return GetRow(res, columns);

            // CreateRow hands back the page and the slot index where the new row lives. Each cell
            // is written by column position i, which matches the reader ordinal.
            CompactRowData row = CompactBuilder.CreateRow(out var page, out int rowIndex);
            for (int i = 0; i < Columns.Count; i++)
            {
                // Binary columns stay HEX0x-marked strings.
                string formatted = ReadFormattedValue(res, i, Columns[i], out bool isHex);
                if (isHex)
                    page.Import(i, rowIndex, formatted, true, null);
                else
                    page.Set(i, rowIndex, formatted);
            }
            return row;
        }

        private int GetStatus(SqlDataReader res)
        {
            if (res == null) { return QueryResultInterface.StatusError;} else { return QueryResultInterface.StatusSuccess;}
        }
        
        private int GetRecordsAffected(SqlDataReader res)
        {
            if (res == null) { return 0; } else { return res.RecordsAffected;}
        }

        private static List<ColumnInterface> GetColumns(SqlDataReader res, QueryParams query, bool guessTable)
        {
            var columns = new List<ColumnInterface>();
            if (res == null) {
                return columns;
            }
            QueryItem table = guessTable ? query.GuessTableName() : new QueryItem("", "");
            // VisibleFieldCount leaves out hidden columns the reader may carry, so only the
            // columns the query shows are listed. All of them share the same guessed schema and
            // table.
            for (int i = 0; i < res.VisibleFieldCount; i++)
            {
                string name = res.GetName(i);
                DataType type = DataTypeHelper.SSTypeStr(res.GetDataTypeName(i));
                ColumnInterface col = new ColumnData(name, i, -1, 35, 0, type, "", "", table.Schema, table.Name);
                columns.Add(col);
            }
            return columns;
        }

        /// <summary>
        /// Legacy Dictionary/FieldData row materialization, used when the UseCompactRows flag is
        /// off. The compact-rows path does not route through here — MaterializeRow builds
        /// CompactRowData instead.
        /// </summary>
        public static RowInterface GetRow(SqlDataReader res, Dictionary<int, ColumnInterface> columns)
        {
            Dictionary<int, FieldDataInterface> vals = new Dictionary<int, FieldDataInterface>();
            foreach (var kvp in columns)
            {
                // kvp.Key serves both as the reader ordinal and as the field key in the row.
                string data = ReadFormattedValue(res, kvp.Key, kvp.Value, out bool isHex);
                FieldDataInterface v = new FieldData { Data = data, IsHex = isHex };
                vals[kvp.Key] = v;
            }
            return new RowData(vals, columns);
        }

        // Returns null for SQL NULL; otherwise the cell formatted as text. isHex is set true for
        // binary columns (the return value is then the HEX0x-marked form).
        private static string ReadFormattedValue(SqlDataReader res, int index, ColumnInterface column, out bool isHex)
        {
            isHex = false;
            if (res.IsDBNull(index))
            {
                return null;
            }
            object val;
            // DECIMAL and NUMERIC are read as SqlDecimal because they allow 38 digits, more than
            // System.Decimal holds. A value that does not fit throws OverflowException on
            // conversion, and its SqlDecimal text is returned as is.
            if (column.Type == DataType.SS_DECIMAL || column.Type == DataType.SS_NUMERIC)
            {
                SqlDecimal d = res.GetSqlDecimal(index);
                try
                {
                    val = d.Value;
                }
                catch (OverflowException)
                {
                    return d.ToString();
                }
            } else
            {
                val = res[index];
            }
            // Any byte[] value is marked hex whatever the declared column type, and it is returned
            // before FormatValue sees it.
            if (val is byte[] b)
            {
                isHex = true;
                return BinaryCellData.ToHex(b, "");
            }
            return FormatValue(val, column);
        }

        /// <summary>
        /// Types are checked in order and the first match wins. A date or time column whose value
        /// is not of the expected .NET type falls through the later checks and ends at ToString.
        /// </summary>
        private static string FormatValue(object val, ColumnInterface column)
        {
            DataType type = column.Type;
            // Dates use fixed patterns rather than short-date settings. DATETIME and SMALLDATETIME
            // go to milliseconds, while DATETIME2 and DATETIMEOFFSET go to seven fractional
            // digits, the latter followed by its offset.
            if (type == DataType.SS_DATE && val is DateTime dt)
            {
                return dt.ToString("yyyy-MM-dd");
            }
            if (type == DataType.SS_DATETIME && val is DateTime dt2)
            {
                return dt2.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            if (type == DataType.SS_DATETIME2 && val is DateTime dt3)
            {
                return dt3.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            }
            if (type == DataType.SS_DATETIMEOFFSET && val is DateTimeOffset dtOffset)
            {
                return dtOffset.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz");
            }
            if (type == DataType.SS_SMALLDATETIME && val is DateTime dt4)
            {
                return dt4.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            // NCHAR values are padded to their fixed length, so trailing spaces are trimmed.
            if (type == DataType.SS_NCHAR) {
                return val.ToString()?.TrimEnd();
            }
            // BIT arrives as a bool and is shown as 1 or 0 rather than True or False.
            if (type == DataType.SS_BIT && val is bool v)
            {
                return v ? "1" : "0";
            }
            // Float-kind columns whose value came back as a decimal have their default text
            // reformatted by PrintFloat.
            if (column.IsFloat() && val is decimal)
            {
                return Source.Service.SystemService.PrintFloat(val.ToString());
            }
            return val.ToString();
        }
    }
}

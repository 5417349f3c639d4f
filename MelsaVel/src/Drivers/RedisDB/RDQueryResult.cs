/*
 * Wraps a raw Redis reply in the generic query-result shape: one "value" column, and one row for
 * each scalar found in the reply. The constructor builds the column list, indexes it by column
 * index, and hands the reply to GetRows. GetRows walks nested arrays recursively. It fills plain
 * RowData objects, or, when compact rows are requested, rows made by one shared CompactRowBuilder.
 * Status only records whether the reply code was zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.RedisDB
{
    internal class RDQueryResult : QueryResultInterface
    {
        public int Status { get; }
        public int RecordsAffected { get; }
        public string Message { get; set; }
        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }

        /// <summary>
        /// Treats EndTime - StartTime as milliseconds: 850 gives "850 ms", 1000 still gives "1000
        /// ms", and 1500 gives "1.5 s". The seconds value is formatted with the current culture, so
        /// the decimal separator can be a comma.
        /// </summary>
        public string EstimateTime()
        {
            long ellapsedTime = EndTime - StartTime;
            if (ellapsedTime > 1000)
            {
                return string.Format("{0} s", ellapsedTime / 1000.0);
            }
            else
            {
                return ellapsedTime + " ms";
            }
        }


        public RDQueryResult(object value, int code, bool useCompactRows = false)
        {

            // Any nonzero code, negative or positive, collapses to Status 1.
            if (code == 0)
            {
                Status = 0;
            }
            else
            {
                Status = 1;
            }

            RecordsAffected = 0;
            Message = "";
            // Columns holds exactly the one "value" column, so every row gets one field.
            Columns = GetColumns();

            // Cache columns by their index
            Dictionary<int, ColumnInterface> colDict = new Dictionary<int, ColumnInterface>();
            foreach (var col in Columns)
            {
                colDict[col.Index] = col;
            }

            // The builder is created once and shared by every row of this result; GetRows falls
            // back to RowData when it is null.
            CompactRowBuilder compactRows = null;
            if (useCompactRows && Columns.Count > 0)
            {
                compactRows = new CompactRowBuilder(Columns);
            }

            // A null value yields an empty row list rather than an error.
            Rows = GetRows(value, colDict, compactRows);

        }

        private static List<ColumnInterface> GetColumns()
        {
            ColumnInterface col = new ColumnData("value", 0, -1, -1, 0, DataType.RD_raw, "", "", "", "");
            List<ColumnInterface> columns = new List<ColumnInterface> { col };
            return columns;
        }

        /// <summary>
        /// Flattens the reply depth-first: each element of an object[] adds its own rows in order,
        /// so { bytes("a"), { 5L, null } } gives rows "a" and "5". Nested arrays add no grouping,
        /// and null elements add no row. Every column in the dictionary receives the same text,
        /// keyed by the column's index.
        /// </summary>
        public static List<RowInterface> GetRows(Object value, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows = null)
        {
            List<RowInterface> rows = new List<RowInterface>();

            if (value is Object[] values)
            {
                foreach (var rowValue in values)
                {
                    var _rows = GetRows(rowValue, columns, compactRows);
                    rows.AddRange(_rows);
                }
            }
            else if (value is byte[] bytes)
            {

                // Byte replies are decoded as UTF-8, and Encoding.UTF8 turns invalid byte
                // sequences into U+FFFD rather than throwing.
                var _value = System.Text.Encoding.UTF8.GetString(bytes);

                // Use compact row if builder is available
                if (compactRows != null)
                {
                    var compactRow = compactRows.CreateRow();
                    foreach (var col in columns)
                    {
                        compactRow.ImportField(col.Key, _value);
                    }
                    rows.Add(compactRow);
                    return rows;
                }

                Dictionary<int, FieldDataInterface> rowDict = new Dictionary<int, FieldDataInterface>();
                foreach (var col in columns)
                {
                    FieldDataInterface rowData = new FieldData();
                    rowData.Data = _value;
                    rowDict[col.Key] = rowData;
                }

                RowInterface row = new RowData(rowDict, columns);
                rows.Add(row);
            }
            // Handle non-byte[] values (bool, long, string, double, etc.)
            else if (value != null)
            {
                // Convert to string representation
                string _value = string.Format("{0}", value);

                // Use compact row if builder is available
                if (compactRows != null)
                {
                    // Non-byte values reach this point already formatted by string.Format under
                    // the current culture, so a double 1.5 can read "1,5" and a bool reads "True"
                    // or "False".
                    var compactRow = compactRows.CreateRow();
                    foreach (var col in columns)
                    {
                        compactRow.ImportField(col.Key, _value);
                    }
                    rows.Add(compactRow);
                    return rows;
                }

                Dictionary<int, FieldDataInterface> rowDict = new Dictionary<int, FieldDataInterface>();
                foreach (var col in columns)
                {
                    FieldDataInterface rowData = new FieldData();
                    rowData.Data = _value;
                    rowDict[col.Key] = rowData;
                }

                RowInterface row = new RowData(rowDict, columns);
                rows.Add(row);
            }

            return rows;
        }

    }
}

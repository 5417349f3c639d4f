/*
 * Turns a parsed query response, with its column metadata and row cells, into typed column
 * descriptors and row objects, and formats the query's elapsed time. Parse drives the work: it
 * rebuilds Columns by substring-matching each metadata type name, maps the columns by position,
 * then builds Rows from the data cells through that map. Rows come either from one shared compact
 * row builder or as per-row dictionaries of fields, chosen by the caller's flag. EstimateTime
 * reads only StartTime and EndTime, which callers set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.HTTPClickHouse
{
    internal class HTTPCHQueryResult : QueryResultInterface
    {
        public string Message { get; set; } = "";
        public int Status { get; set; } = 0;
        public int RecordsAffected { get; }
        public long StartTime { get; set; } = 0;
        public long EndTime { get; set; } = 0;
        public List<RowInterface> Rows { get; set; } = [];
        public List<ColumnInterface> Columns { get; } = [];

        /// <summary>
        /// Gap is EndTime minus StartTime, taken as milliseconds: over 1000 it is shown in seconds
        /// with a fraction, so 1500 gives "1.5 s", while exactly 1000 gives "1000 ms"; the number
        /// is formatted with the current culture.
        /// </summary>
        public string EstimateTime()
        {
            long gap = EndTime - StartTime;

            if (gap > 1000)
            {
                return $"{gap / 1000d} s";
            }

            return $"{gap} ms";
        }

        /// <summary>
        /// Columns are built before rows because rows read each cell at the position in the column
        /// map; Columns is cleared first so a second Parse replaces the columns instead of
        /// appending.
        /// </summary>
        public void Parse(QueryResponse response, QueryItem item, bool useCompactRows)
        {
            Columns.Clear();
            Columns.AddRange(GetColumns(response, item));

            // GetColumns sets each Index to the metadata position, so keys run 0 to n-1 and match
            // cell positions in every data record.
            Dictionary<int, ColumnInterface> cols = [];

            foreach (ColumnInterface column in Columns)
            {
                cols[column.Index] = column;
            }

            Rows = GetRows(response, cols, useCompactRows);
        }

        /// <summary>
        /// A null Meta gives no columns. Each type string is tested with Contains and the first
        /// match wins, so a wrapped type such as Nullable(UInt8) takes its inner type, and the
        /// order of the tests settles names that contain other names.
        /// </summary>
        private static List<ColumnInterface> GetColumns(QueryResponse result, QueryItem item)
        {
            List<ColumnInterface> columns = [];
            List<QueryResponseMeta> resultMeta = result.Meta ?? [];

            for (int i = 0; i < resultMeta.Count; i++)
            {
                QueryResponseMeta col = resultMeta[i];
                string type = col.Type;
                string name = col.Name;

                // Array is tested first so an element type inside, as in Array(Int32), does not
                // select a scalar type.
                if (type.Contains("Array"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Array, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Enum"))
                {
                    DatabaseType dt = new("", name, 0);

                    // Takes the text after the last '(' up to the next ')', so a wrapper such as
                    // Nullable(Enum8(...)) still yields the members; Enum8('a' = 1, 'b' = 2) gives
                    // "'a' = 1" and "'b' = 2".
                    string[] split = type.Split('(').ToList().LastOrDefault()?.Split(')').FirstOrDefault()?.Split(new[] { ", " }, StringSplitOptions.None) ?? [];

                    foreach (string i1 in split)
                    {
                        // Keeps the label left of " = " with its quotes stripped, so "'a' = 1"
                        // adds a; labels enter Define in declaration order and the numbers are
                        // dropped.
                        string value = i1.Split(new[] { " = " }, StringSplitOptions.None).FirstOrDefault()?.Trim('\"', '\'') ?? "";
                        dt.Define.Add(value);
                    }

                    ColumnData enumCol = new(name, i, -1, -1, -1, DataType.CH_Enum, "", item.Schema, item.Name, "");
                    enumCol.DefinedType = dt;
                    columns.Add(enumCol);
                    continue;
                }

                if (type.Contains("Bool"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Bool, "", item.Schema, item.Name, ""));
                    continue;
                }

                // DateTime and DateTime64 are tested before Date32 and Date, since both contain
                // Date.
                if (type.Contains("DateTime"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_DateTime, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Date32"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Date32, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Date"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Date, "", item.Schema, item.Name, ""));
                    continue;
                }

                // Each unsigned name is tested before its signed name because UInt8 contains Int8,
                // UInt16 contains Int16, and so on up to UInt256.
                if (type.Contains("UInt8"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt8, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int8"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int8, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("UInt16"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt16, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int16"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int16, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("UInt32"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt32, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int32"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int32, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("UInt64"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt64, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int64"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int64, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("UInt128"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt128, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int128"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int128, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("UInt256"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_UInt256, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Int256"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Int256, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Float"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Float, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("Decimal"))
                {
                    string[] parts = type.Split('(').ToList().LastOrDefault()?.Split(')').FirstOrDefault()?.Split(',') ?? [];

                    if (parts.Length > 0)
                        _ = int.Parse(parts[0]);

                    if (parts.Length > 1)
                        _ = int.Parse(parts[1]);

                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_Decimal, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("IPv4"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_IPv4, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("IPv6"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_IPv6, "", item.Schema, item.Name, ""));
                    continue;
                }

                if (type.Contains("FixedString"))
                {
                    columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_FixedString, "", item.Schema, item.Name, ""));
                    continue;
                }

                // Any type not matched above, String included, becomes CH_String.
                columns.Add(new ColumnData(name, i, -1, -1, -1, DataType.CH_String, "", item.Schema, item.Name, ""));
            }

            return columns;
        }

        /// <summary>
        /// A null Data gives no rows. A column whose index lies past the end of a short record gets
        /// a null value instead of throwing, and cells beyond the known columns are ignored.
        /// </summary>
        private static List<RowInterface> GetRows(QueryResponse result, Dictionary<int, ColumnInterface> columns, bool useCompactRows)
        {
            List<List<object>> recs = result.Data ?? [];

            List<RowInterface> rows = [];
            // Created once per result, only when asked for and when there is at least one column,
            // and given the columns sorted by Index; with no columns the dictionary path runs even
            // if compact rows were asked for.
            CompactRowBuilder? compactBuilder = useCompactRows && columns.Count > 0 ? new CompactRowBuilder(columns.Values.OrderBy(column => column.Index).ToList()) : null;

            foreach (List<object> rec in recs)
            {
                if (compactBuilder != null)
                {
                    CompactRowData row = compactBuilder.CreateRow();

                    foreach (KeyValuePair<int, ColumnInterface> column in columns)
                    {
                        // Each cell becomes a string through ToString; a null cell stays null.
                        string value = column.Key >= 0 && column.Key < rec.Count ? rec[column.Key]?.ToString() : null;
                        row.ImportField(column.Key, value);
                    }

                    rows.Add(row);
                    continue;
                }

                // One FieldData per column, keyed by its index, so each row holds an entry for
                // every column, with Data left unset when the cell is missing.
                Dictionary<int, FieldDataInterface> rowData = new();

                foreach (KeyValuePair<int, ColumnInterface> column in columns)
                {
                    FieldData field = new();

                    if (column.Key >= 0 && column.Key < rec.Count)
                    {
                        object value = rec[column.Key];
                        field.Data = value?.ToString();
                    }

                    rowData[column.Key] = field;
                }

                // Every row receives the same column map instance.
                RowData row2 = new(rowData, columns);
                rows.Add(row2);
            }

            return rows;
        }
    }
}

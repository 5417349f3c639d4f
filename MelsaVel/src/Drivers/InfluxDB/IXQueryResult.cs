/*
 * Holds one InfluxDB query's outcome: status, timing, message, columns and rows. SetColumns has to
 * run before MakeRows, because MakeRows builds every row's fields from the column map that
 * SetColumns fills, and the rows share that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.InfluxDB
{
    internal sealed class IXQueryResult : QueryResultInterface
    {
        public int Status { get; set; } = 1;
        public int RecordsAffected { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public string Message { get; set; } = "";
        public List<RowInterface> Rows { get; set; } = new List<RowInterface>();
        public List<ColumnInterface> Columns { get; private set; } = new List<ColumnInterface>();
        /// <summary>
        /// Keyed by column position, and replaced each time SetColumns runs.
        /// </summary>
        private Dictionary<int, ColumnInterface> columnMap = new Dictionary<int, ColumnInterface>();

        public IXQueryResult() { }

        public IXQueryResult(Exception error)
        {
            Status = 1;
            Message = error.Message;
        }

        /// <summary>
        /// Example: 1500 ms gives "1.5 s", with the decimal separator following the current
        /// culture, while exactly 1000 gives "1000 ms".
        /// </summary>
        public string EstimateTime()
        {
            var milliseconds = EndTime - StartTime;
            if (milliseconds > 1000)
                return string.Format("{0} s", milliseconds / 1000.0);
            return milliseconds + " ms";
        }

        /// <summary>
        /// Each column's index is its position in the input, and its type string is converted by
        /// DataTypeHelper.IXTypeStr.
        /// </summary>
        public void SetColumns(IEnumerable<(string name, string type)> columns, QueryItem item)
        {
            Columns = columns.Select((column, index) =>
                    (ColumnInterface)new ColumnData(column.name, index, -1, 35, 0,
                        DataTypeHelper.IXTypeStr(column.type), "", "", item.Schema, item.Name))
                .ToList();
            columnMap = Columns.ToDictionary(column => column.Index, column => column);
        }

        /// <summary>
        /// Example: with three columns, a row ["a","b"] gets null for column 2, and values beyond
        /// the column count are dropped.
        /// </summary>
        public List<RowInterface> MakeRows(IEnumerable<List<string>> values)
        {
            var rows = new List<RowInterface>();
            foreach (var row in values)
            {
                var fieldMap = new Dictionary<int, FieldDataInterface>();
                foreach (var pair in columnMap)
                    fieldMap[pair.Key] = new FieldData
                    {
                        Data = pair.Key < row.Count ? row[pair.Key] : null,
                        // Values are plain text, never hex.
                        IsHex = false
                    };

                rows.Add(new RowData(fieldMap, columnMap));
            }
            return rows;
        }
    }
}

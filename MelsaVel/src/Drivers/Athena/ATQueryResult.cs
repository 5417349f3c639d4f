/*
 * Holds one query's outcome: timing, status, message, column metadata and rows. SetColumns must
 * run before MakeRows, because MakeRows builds each row's fields from the column map that
 * SetColumns fills; rows made before that get no fields. MakeRows returns its rows and leaves Rows
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
namespace MelsaVel.Source.Drivers.Athena {
    internal sealed class ATQueryResult : QueryResultInterface {
        public int RecordsAffected {
            get;
            set;
        }
        public long StartTime {
            get;
            set;
        }
        public long EndTime {
            get;
            set;
        }
        public int Status {
            get;
            set;
        } = 1;
        public string Message {
            get;
            set;
        } = "";
        public List<RowInterface> Rows {
            get;
            set;
        } = [];
        public List<ColumnInterface> Columns {
            get;
            private set;
        } = [];
        /// <summary>
        /// Maps each column's position to its column; SetColumns rebuilds it, and every RowData
        /// that MakeRows creates shares it.
        /// </summary>
        private Dictionary<int, ColumnInterface> columnMap = [];
        public ATQueryResult() {}
        public ATQueryResult(Exception error) {
            this.Status = 1;
            this.Message = error.Message;
        }
        /// <summary>
        /// Treats EndTime minus StartTime as milliseconds: 1500 gives "1.5 s", while exactly 1000
        /// stays "1000 ms" because only values above 1000 switch to seconds.
        /// </summary>
        public string EstimateTime() {
            long duration = this.EndTime - this.StartTime;
            if (duration > 1000) {
                return $"{(double) duration / 1000} s";
            }
            return duration.ToString() + " ms";
        }
        public void SetColumns(IEnumerable<(string, string)> columns, QueryItem item) {
            // Position in the input sets each Index, so the pair at position 2 gets Index 2.
            // DataTypeHelper.ATTypeStr maps the type string, and each column is tagged with the
            // item's schema and name.
            this.Columns = [
                .. columns.Select(
                    (column, index) => new ColumnData(
                        column.Item1,
                        index,
                        -1,
                        35,
                        0,
                        DataTypeHelper.ATTypeStr(column.Item2),
                        "",
                        "",
                        item.Schema,
                        item.Name)),
            ];
            // Indices come from positions, so the keys are unique and ToDictionary meets no
            // duplicate.
            this.columnMap = this.Columns.ToDictionary(column => column.Index);
        }
        public List<RowInterface> MakeRows(
            IEnumerable<List<string>> values) {
            List<RowInterface> rows = [];
            foreach (List<string> value in values) {
                Dictionary<int, FieldDataInterface> fields = [];
                foreach (KeyValuePair<int, ColumnInterface> element in this.columnMap) {
                    // Short rows are padded: with three columns and a value list of two, field 2
                    // gets null. Values past the last column are dropped.
                    fields[element.Key] = new FieldData() {
                        Data = element.Key < value.Count ? value[element.Key] : null,
                        IsHex = false,
                    };
                }
                rows.Add(new RowData(fields, this.columnMap));
            }
            return rows;
        }
    }
}

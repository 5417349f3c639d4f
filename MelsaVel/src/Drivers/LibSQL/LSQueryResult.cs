/*
 * Converts a LibSQL query response into the column and row lists the SQL layer consumes. Parse
 * must run before Rows and Columns hold data. It builds columns from the declared types in the
 * response, tags each with the table guessed from the query, indexes them by position, and then
 * builds rows. Depending on the query's setting, rows are either compact rows or dictionaries of
 * fields.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.LibSQL;

/// <summary>
/// Holds the parsed result of a LibSQL query.
/// </summary>
internal class LSQueryResult : QueryResultInterface
{
    public List<RowInterface> Rows { get; set; } = new();
    public List<ColumnInterface> Columns { get; } = new();

    public string Message { get; set; } = "";
    public int RecordsAffected { get; }
    public int Status { get; set; }
    public long StartTime { get; set; }
    public long EndTime { get; set; }

    public string EstimateTime()
    {
        var duration = EndTime - StartTime;
        // Spans above 1000 are shown in seconds: 1500 gives "1.5 s", while exactly 1000 stays
        // "1000 ms".
        return duration > 1000 ? $"{duration / 1000.0} s" : $"{duration} ms";
    }

    public void Parse(QueryResponse response, QueryParams query)
    {
        // Clearing first lets the same instance be parsed again without keeping old columns.
        Columns.Clear();
        Columns.AddRange(GetColumns(response, query));
        var columns = new Dictionary<int, ColumnInterface>();
        foreach (var column in Columns) {
            columns[column.Index] = column;
        }

        Rows = GetRows(response, columns, query.UseCompactRows);
    }

    private static List<ColumnInterface> GetColumns(QueryResponse result, QueryParams query)
    {
        var cols = result.Response?.Result?.Cols ?? new List<Col>();
        var guessTable = query.GuessTableName();
        var columns = new List<ColumnInterface>();

        for (var i = 0; i < cols.Count; i++) {
            var col = cols[i];
            // A null column entry is skipped but still uses up its index i, so each column's Index
            // matches the position of its value in every raw row.
            if (col == null) {
                continue;
            }

            // A missing declared type is passed on as the text "null".
            var dataType = DataTypeHelper.SLTypeStr(col.Decltype ?? "null");
            var column = new ColumnData(col.Name, i, -1, -1, -1, dataType, "", "", guessTable.Schema, guessTable.Name);
            columns.Add(column);
        }

        return columns;
    }

    private static List<RowInterface> GetRows(QueryResponse result, Dictionary<int, ColumnInterface> columns, bool useCompactRows)
    {
        var rows = result.Response?.Result?.Rows ?? new List<List<Raw>>();
        var list = new List<RowInterface>();
        // Compact rows need at least one column; with none, rows fall back to dictionaries of
        // fields.
        var compactBuilder = useCompactRows && columns.Count > 0
            ? new CompactRowBuilder(columns.Values.OrderBy(column => column.Index).ToList())
            : null;

        foreach (var row in rows) {
            var compactRow = compactBuilder?.CreateRow();
            var fields = compactRow == null
                ? new Dictionary<int, FieldDataInterface>()
                : null;

            foreach (var column in columns) {
                string data = null;
                var isHex = false;
                // A column whose index lies beyond the end of a short row gets no field in that
                // row.
                if (column.Key >= 0 && column.Key < row.Count) {
                    var field = row[column.Key];
                    if (field.Type == "blob") {
                        var base64Value = field.Base64;
                        if (base64Value != null) {
                            // Base64 without padding is padded to a multiple of four, e.g. a
                            // 6-character value gains two '=' and becomes 8 characters.
                            var base64Padded = base64Value.Length % 4 == 0
                                ? base64Value
                                : base64Value + new string('=', 4 - (base64Value.Length % 4));
                            var bytes = System.Convert.FromBase64String(base64Padded);
                            // Blob bytes are exposed as uppercase hex with no separators, e.g.
                            // bytes 0x0A 0xFF become "0AFF", and IsHex records that.
                            data = bytes != null
                                ? System.BitConverter.ToString(bytes).Replace("-", "")
                                : base64Value;
                            isHex = bytes != null;
                        }
                        else {
                            data = field.Value;
                        }
                    }
                    else {
                        data = field.Value;
                    }

                    if (compactRow != null) {
                        compactRow.ImportField(column.Key, data, isHex);
                    }
                    else {
                        fields[column.Key] = new FieldData { Data = data, IsHex = isHex };
                    }
                }
            }

            RowInterface rowData = compactRow != null
                ? compactRow
                : new RowData(fields, columns);
            list.Add(rowData);
        }

        return list;
    }
}

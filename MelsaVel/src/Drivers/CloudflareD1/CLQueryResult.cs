/*
 * Holds the outcome of a Cloudflare D1 query in the shared result shape. Parse takes column names
 * and rows of ICLValue cells and builds untyped columns. It then builds either compact rows or
 * RowData dictionaries, storing blobs as hex with a hex flag and numbers in invariant culture.
 * GetColumns instead builds typed columns from rows that describe columns by name and data type.
 * EstimateTime formats the gap between StartTime and EndTime.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.CloudflareD1;

internal class CLQueryResult : QueryResultInterface
{
    public int Status { get; set; } = 0;
    public int RecordsAffected { get; }
    public long StartTime { get; set; } = 0;
    public long EndTime { get; set; } = 0;

    public string Message { get; set; } = "";
    public List<RowInterface> Rows { get; set; } = new();

    public List<ColumnInterface> Columns { get; } = new();

    public CLQueryResult()
    {
    }

    /// <summary>
    /// Above 1000 ms the value is shown in seconds, formatted with the current culture: 1500 gives
    /// "1.5 s", while exactly 1000 gives "1000 ms".
    /// </summary>
    public string EstimateTime()
    {
        var milliseconds = EndTime - StartTime;
        if (milliseconds > 1000)
        {
            return $"{milliseconds / 1000.0} s";
        }

        return $"{milliseconds.ToString()} ms";
    }

    /// <summary>
    /// JSON integers and floats use the invariant culture, so 3.5 stays "3.5" on any locale; other
    /// values use their own ToString. The value must be non-null.
    /// </summary>
    private static string FormatFieldValue(object value)
    {
        if (value is JValue jValue && jValue.Type is JTokenType.Integer or JTokenType.Float)
        {
            return jValue.ToString(CultureInfo.InvariantCulture);
        }

        return value.ToString()!;
    }

    /// <summary>
    /// Each column gets its list position as index and type SL_unknown, with no table or schema.
    /// </summary>
    public void Parse(List<string> resColumns, List<List<ICLValue?>> resRows, bool useCompactRows = false)
    {
        Dictionary<int, ColumnInterface> qCols = new();

        for (int i = 0; i < resColumns.Count; i++)
        {
            var colName = resColumns[i];
            var type = DataType.SL_unknown;
            ColumnInterface qCol = new ColumnData(colName, i, -1, -1, 0, type, "", "", "", "");
            Columns.Add(qCol);
            qCols.Add(i, qCol);
        }

        var rows = new List<RowInterface>();
        CompactRowBuilder? rowBuilder = useCompactRows && Columns.Count > 0 ? new CompactRowBuilder(Columns) : null;

        foreach (var rowData in resRows)
        {
            if (rowBuilder is not null)
            {
                var compactRow = rowBuilder.CreateRow();

                for (var j = 0; j < Columns.Count; j++)
                {
                    string? value = null;
                    var isBlob = false;
                    // Cells past the end of a short row, and null CLValue cells, stay null; extra
                    // cells beyond the column count are ignored.
                    if (j < rowData.Count)
                    {
                        switch (rowData[j])
                        {
                            case CLValueBase64 value64:
                                value = value64.Hex;
                                isBlob = true;
                                break;
                            case CLValue clValue when clValue.Value is { } rawValue:
                                value = FormatFieldValue(rawValue);
                                break;
                        }
                    }

                    compactRow.ImportField(j, value, isBlob);
                }

                rows.Add(compactRow);
            }
            else
            {
                var newRow = new Dictionary<int, FieldDataInterface>();
                for (var j = 0; j < Columns.Count; j++)
                {
                    FieldData fieldData = new();
                    if (j < rowData.Count)
                    {
                        switch (rowData[j])
                        {
                            case CLValueBase64 value64:
                                fieldData.Data = value64.Hex;
                                fieldData.IsHex = true;
                                break;
                            case CLValue clValue when clValue.Value is { } rawValue:
                                fieldData.Data = FormatFieldValue(rawValue);
                                break;
                        }
                    }

                    newRow[j] = fieldData;
                }

                RowInterface row = new RowData(newRow, qCols);
                rows.Add(row);
            }
        }

        Rows = rows;
    }


    /// <summary>
    /// Each input row describes one column through its column_name and data_type fields. A missing
    /// name becomes "" and a missing type is read as "string". All columns share the schema and
    /// table guessed from the query text.
    /// </summary>
    public static List<ColumnInterface> GetColumns(List<RowInterface> cols, QueryParams query)
    {
        List<ColumnInterface> columns = new();
        var name = query.GuessTableName();
        for (var i = 0; i < cols.Count; i++)
        {
            var col = cols[i];
            string name1 = col.Raw("column_name") ?? "";
            var type = DataTypeHelper.SLTypeStr(col.Raw("data_type") ?? "string");
            ColumnData column = new(name1, i, -1, -1, 0, type, "", "", name.Schema, name.Name);
            columns.Add(column);
        }

        return columns;
    }
}

/*
 * Holds the outcome of one Snowflake query: status, affected count, message, timing, column
 * metadata and, optionally, its rows. The constructor derives status and columns from the reader,
 * then, when loadRow is set, reads every row through GetRow, which is public so a caller can also
 * build rows one at a time. A column's origin is the single base table named in the reader's
 * schema table, or a schema and table guessed from the query text when that is absent or mixed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.Snowflake;

class SFQueryResult : MelsaVel.Source.Drivers.SQL.Interfaces.QueryResultInterface
{
    public int Status { get; set; }
    public int RecordsAffected { get; }
    public string? Message { get; set; }
    public List<RowInterface> Rows { get; set; }
    public List<ColumnInterface> Columns { get; }
    public long StartTime { get; set; }
    public long EndTime { get; set; }

    /// <summary>
    /// A span of 1500 ms gives "1.5 s", while exactly 1000 ms stays "1000 ms".
    /// </summary>
    public string EstimateTime()
    {
        var ms = this.EndTime - this.StartTime;
        if (ms > 1000)
        {
            return $"{ms / 1000.0} s";
        }

        return ms.ToString() + " ms";
    }

    public SFQueryResult(DbDataReader? res, string? message, bool loadRow, QueryParams query)
    {
        // A null reader means the query failed, so status becomes 1 and the caller's message
        // explains why.
        this.Status = this.GetStatus(res);
        this.RecordsAffected = this.GetRecordsAffected(res);
        this.Message = message;
        this.Columns = GetColumns(res, query);

        var columnsDic = new Dictionary<int, ColumnInterface>();
        foreach (ColumnInterface col in this.Columns)
        {
            columnsDic[col.Index] = col;
        }

        // Without loadRow, Rows starts empty so a caller can fill it itself.
        if (loadRow)
        {
            var rows = new List<RowInterface>();
            CompactRowBuilder? compactRows = query.UseCompactRows && this.Columns.Count > 0 ? new CompactRowBuilder(this.Columns) : null;
            if (res == null)
            {
                this.Rows = rows;
                return;
            }
            try
            {
                while (res.Read())
                {
                    var row = GetRow(res, columnsDic, compactRows);
                    rows.Add(row);
                }
            }
            catch (Exception e)
            {
                this.Message = e.Message;
                this.Status = 1;
            }
            this.Rows = rows;
            return;
        }

        this.Rows = new List<RowInterface>();
    }

    private int GetStatus(DbDataReader? res)
    {
        if (res == null)
        {
            return 1;
        }

        return 0;
    }

    private int GetRecordsAffected(DbDataReader? res)
    {
        if (res == null)
        {
            return 0;
        }

        return res.RecordsAffected;
    }

    /// <summary>
    /// Returns the BaseTableName shared by every schema row, and null as soon as two rows differ or
    /// when no such column exists; a DBNull name becomes "", which the caller treats as missing.
    /// </summary>
    static private string? GetTable(DbDataReader? res)
    {
        if (res == null) { return null; }

        var schemaTable = res.GetSchemaTable();
        if (schemaTable == null) { return null; }

        var tableNames = new List<string>();
        foreach (System.Data.DataRow row in schemaTable.Rows)
        {
            foreach (System.Data.DataColumn col in schemaTable.Columns)
            {
                if (col.ColumnName == "BaseTableName")
                {
                    var tableName = row[col].ToString() ?? "";
                    if (tableNames.Count == 0)
                    {
                        tableNames.Add(tableName);
                    }
                    else if (tableNames[0] != tableName)
                    {
                        return null;
                    }
                }
            }
        }

        if (tableNames.Count == 1)
        {
            return tableNames[0];
        }

        return null;
    }

    static private List<ColumnInterface> GetColumns(DbDataReader? res, QueryParams query)
    {
        var cols = new List<ColumnInterface>();
        if (res == null)
        {
            return cols;
        }

        var schema = "";
        var tableName = SFQueryResult.GetTable(res);
        // Without a single base table, the schema and table are taken from the query text instead.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            var queryItem = query.GuessTableName();
            schema = queryItem.Schema;
            tableName = queryItem.Name;
        }
        // Only visible fields are listed, and each column's index is its reader ordinal, which
        // GetRow later uses to read values.
        for (int i = 0; i < res.VisibleFieldCount; i++)
        {
            var name = res.GetName(i);
            var type = DataTypeHelper.SSTypeStr(res.GetDataTypeName(i));
            // Every column is given the reader ordinal as its index and the table as its origin
            // table.
            ColumnInterface col = new ColumnData(name, i, -1, 35, 0, type, "", "",
                schema, tableName);
            cols.Add(col);
        }
        return cols;
    }

    /// <summary>
    /// Reads every column in the dictionary, using each key as the reader ordinal; database nulls
    /// leave the field data null in both the compact and the dictionary form.
    /// </summary>
    public static RowInterface GetRow(DbDataReader res, Dictionary<int, ColumnInterface> columns,
        CompactRowBuilder? compactRows = null)
    {
        if (compactRows != null)
        {
            var compact = compactRows.CreateRow();
            foreach (var kvp in columns)
            {
                string? data = null;
                if (!res.IsDBNull(kvp.Key))
                {
                    var item = res[kvp.Key];
                    if (item != null)
                    {
                        data = item.ToString();
                    }
                }

                compact.ImportField(kvp.Key, data, false, null);
            }

            return compact;
        }

        var data2 = new Dictionary<int, FieldDataInterface>();
        foreach (var kvp in columns)
        {
            FieldDataInterface field = new FieldData();
            var item = res[kvp.Key];
            // The value is fetched before the null check, so a DBNull value is read but not
            // stored.
            if (!res.IsDBNull(kvp.Key) && item != null)
            {
                field.Data = item.ToString();
            }
            data2[kvp.Key] = field;
        }

        return new RowData(data2, columns);
    }
}

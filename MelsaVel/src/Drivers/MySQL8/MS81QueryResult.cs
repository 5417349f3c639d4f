/*
 * Turns MySQL C client result handles into column and row objects. Each constructor reads errno
 * and the error text from the connection handle and builds the column list from field metadata. It
 * then fills rows either through GetRows, which turns each cell into text, geometry WKT, a bit
 * string or hex, or, when the query asks for compact rows, through AppendCompactRows, which passes
 * raw cell pointers and lengths to a row builder. The sized constructor and AppendCompactRows
 * leave the result handle open so a caller can keep fetching in batches, while the unsized GetRows
 * frees it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.MySQL8;

internal class MS81QueryResult : QueryResultInterface, MultiResultSetQueryResultInterface
{
    /// <summary>
    /// These four are set only by the sized constructor when compact rows are requested and there
    /// is at least one column, and stay null otherwise; UsesCompactRows and the guard in
    /// AppendCompactRows depend on that.
    /// </summary>
    private readonly CompactRowBuilder? CompactRows;
    /// <summary>
    /// Scratch buffers with one slot per column, overwritten for every fetched row instead of
    /// allocated per row.
    /// </summary>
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
    /// StartTime and EndTime are in milliseconds, and only values strictly over 1000 switch to
    /// seconds: 2500 gives "2.5 s", while 1000 stays "1000 ms".
    /// </summary>
    public string EstimateTime()
    {
        var t = EndTime - StartTime;
        if (t > 1000)
        {
            return string.Format("{0} s", t / 1000.0);
        }
        else
        {
            return t + " ms";
        }
    }

    public MS81QueryResult()
    {
        Status = 0;
        Message = "";
        RecordsAffected = 0;
        Rows = new List<RowInterface>();
        Columns = new List<ColumnInterface>();
    }

    /// <summary>
    /// Status and message are read before storing so an error from the query itself is captured.
    /// The loop then frees each stored set while more results follow, so only the last result set's
    /// columns and rows are kept.
    /// </summary>
    public MS81QueryResult(nint mysql)
    {
        Status = GetStatus(mysql);
        Message = GetMessage(mysql);
        RecordsAffected = 0;

        var res = MS81Database.mysql_store_result(mysql);
        while (MS81Database.mysql_next_result(mysql) == 0)
        {
            MS81Database.mysql_free_result(res);
            res = MS81Database.mysql_store_result(mysql);
        }
        // Status is read again only if no earlier error was seen, so a later mysql_next_result
        // failure is not hidden but an earlier error message is not overwritten.
        if (Status == 0)
        {
            Status = GetStatus(mysql);
            Message = GetMessage(mysql);
        }

        var columns = GetColumns(res);
        Columns = columns;

        var tmpColumns = new Dictionary<int, ColumnInterface>();
        foreach (var column in Columns)
        {
            tmpColumns[column.Index] = column;
        }
        // The unsized GetRows frees res, so nothing here frees it again.
        Rows = GetRows(res, tmpColumns);
    }

    /// <summary>
    /// The caller passes in res, but ownership moves here: GetRows frees it, so the caller must not
    /// free it afterwards.
    /// </summary>
    public MS81QueryResult(nint mysql, nint res)
    {
        Status = GetStatus(mysql);
        Message = GetMessage(mysql);
        RecordsAffected = 0;

        Columns = GetColumns(res);
        var tmpColumns = new Dictionary<int, ColumnInterface>();
        foreach (var column in Columns)
        {
            tmpColumns[column.Index] = column;
        }
        Rows = GetRows(res, tmpColumns);
    }

    /// <summary>
    /// Reads at most size rows and leaves res open for later batches. Message and Status are read
    /// after fetching so they reflect the handle's state once the rows have been read, and
    /// RecordsAffected is taken before anything is fetched.
    /// </summary>
    public MS81QueryResult(nint mysql, nint res, int size, QueryParams query)
    {
        RecordsAffected = MS81Database.mysql_affected_rows(mysql);
        var columns = GetColumns(res);
        Columns = columns;

        var tmpColumns = new Dictionary<int, ColumnInterface>();
        foreach (var column in Columns)
        {
            tmpColumns[column.Index] = column;
        }

        if (query.UseCompactRows && Columns.Count > 0)
        {
            CompactRows = new CompactRowBuilder(Columns);
            CompactColumnPlan = new CompactMySqlColumnPlan(Columns);
            CompactValues = new nint[Columns.Count];
            CompactLengths = new int[Columns.Count];
            // The capacity is at least 1 so that a size of zero or less still gives a valid
            // initial capacity.
            Rows = new List<RowInterface>(Math.Max(1, size));
            AppendCompactRows(res, Rows, size);
        }
        else
        {
            Rows = GetRows(res, tmpColumns, size);
        }

        Message = GetMessage(mysql);
        Status = GetStatus(mysql);
    }

    internal bool UsesCompactRows => CompactRows != null;

    /// <summary>
    /// Returns how many rows were appended, at most maxRows. It returns 0 when res is null, when
    /// the object is not in compact mode, or when the handle has no rows left, and a streaming
    /// caller uses that 0 as its stop signal.
    /// </summary>
    internal int AppendCompactRows(nint res, List<RowInterface> destination, int maxRows)
    {
        if (res == IntPtr.Zero || CompactRows == null || CompactValues == null ||
            CompactLengths == null || CompactColumnPlan == null)
        {
            return 0;
        }

        var count = 0;
        while (count < maxRows)
        {
            var row = MS81Database.mysql_fetch_row(res);
            if (row == IntPtr.Zero)
            {
                break;
            }

            var lengths = MS81Database.mysql_fetch_lengths(res);
            // MYSQL_ROW is an array of one pointer per column, so this copies exactly
            // Columns.Count pointers. A null pointer marks an SQL NULL cell.
            Marshal.Copy(row, CompactValues, 0, CompactValues.Length);
            MySQLNativeLengths.Copy(lengths, CompactLengths);

            var resultRow = CompactMySqlRowWriter.AddRow(
                CompactValues,
                CompactLengths,
                Columns,
                CompactRows,
                CompactColumnPlan);
            destination.Add(resultRow);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Collapses any nonzero MySQL error number to 1, so callers only ever see 0 or 1.
    /// </summary>
    public static int GetStatus(nint mysql)
    {
        return MS81Database.mysql_errno(mysql) == 0 ? 0 : 1;
    }

    public static string GetMessage(nint mysql)
    {
        return DatabaseUtils.StringFromNativeUtf8(MS81Database.mysql_error(mysql)) ?? "";
    }

    private static List<ColumnInterface> GetColumns(nint res)
    {
        var columns = new List<ColumnInterface>();
        if (res == IntPtr.Zero)
        {
            return columns;
        }

        // mysql_fetch_field returns the next field on each call, so the loop index i matches the
        // field's position in every fetched row array. ColumnData gets i as its index, and GetRows
        // later uses that index into the row buffers.
        var columnCount = MS81Database.mysql_num_fields(res);
        for (var i = 0; i < columnCount; i++)
        {
            var field = MS81Database.mysql_fetch_field(res);
            var tableName = DatabaseUtils.StringFromNativeUtf8(field.org_table) ?? "";
            var schemaName = DatabaseUtils.StringFromNativeUtf8(field.db) ?? "";
            var columnName = DatabaseUtils.StringFromNativeUtf8(field.name) ?? "";
            var originalColumnName = DatabaseUtils.StringFromNativeUtf8(field.org_name) ?? "";
            var charset = (int)field.charsetnr;
            var length = (int)field.length.Value;
            var typeCode = (int)field.type;

            ColumnInterface column = new ColumnData(columnName, i, charset, typeCode, length,
                DataTypeHelper.MSTypeStr(field.type), originalColumnName, "", schemaName, tableName);
            columns.Add(column);
        }

        return columns;
    }

    /// <summary>
    /// Reads every remaining row, decodes each cell by column kind, and then frees res. The
    /// dictionary keys must be the columns' positions in the row, because they index the copied
    /// pointer and length buffers.
    /// </summary>
    public static List<RowInterface> GetRows(nint res, Dictionary<int, ColumnInterface> columns)
    {
        var rows = new List<RowInterface>();
        if (res == IntPtr.Zero)
        {
            return rows;
        }

        var row = MS81Database.mysql_fetch_row(res);
        var valueBuffer = new nint[columns.Count];
        var sizeBuffer = new int[columns.Count];
        var cnt = 0;
        while (row != IntPtr.Zero)
        {
            Marshal.Copy(row, valueBuffer, 0, valueBuffer.Length);
            MySQLNativeLengths.Copy(MS81Database.mysql_fetch_lengths(res), sizeBuffer);

            cnt++;

            var fields = new Dictionary<int, FieldDataInterface>();
            foreach (var column in columns)
            {
                var fieldData = new FieldData();
                var cell = valueBuffer[column.Key];
                var cellSize = sizeBuffer[column.Key];
                // A null cell pointer is an SQL NULL, and its FieldData is left at its defaults.
                if (cell != IntPtr.Zero)
                {
                    if (column.Value.IsGeometry())
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        var geometryData = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                        fieldData.Data = geometryData.WktString();
                        fieldData.IsHex = false;
                        fieldData.Binary = bytes;
                    }
                    else if (column.Value.Type == DataType.MS_BIT)
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        var geometryData = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                        fieldData.Data = geometryData.BitString(column.Value.Size);
                        fieldData.IsHex = false;
                        fieldData.Binary = bytes;
                    }
                    else
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        // The strict encoder throws on any invalid UTF-8 sequence, so GetCharCount
                        // is only a validity check. For example, a lone 0xFF byte fails and the
                        // cell is stored as hex with IsHex set, while valid text is decoded
                        // normally.
                        try
                        {
                            var utf8Strict = new UTF8Encoding(false, true);
                            utf8Strict.GetCharCount(bytes);
                            fieldData.Data = DatabaseUtils.StringFromNativeUtf8(cell, cellSize);
                            fieldData.IsHex = false;
                        }
                        catch
                        {
                            fieldData.Data = DatabaseUtils.IntPtrToHexString(cell, cellSize);
                            fieldData.IsHex = true;
                        }
                    }
                }

                fields[column.Key] = fieldData;
            }

            RowInterface rowRes = new RowData(fields, columns);
            rows.Add(rowRes);
            row = MS81Database.mysql_fetch_row(res);
        }

        MS81Database.mysql_free_result(res);

        return rows;
    }

    /// <summary>
    /// The batched form reads at most size rows and does not free res, so the same handle can be
    /// passed again for the next batch. A size of zero or less fetches nothing and returns an empty
    /// list.
    /// </summary>
    public static List<RowInterface> GetRows(nint res, Dictionary<int, ColumnInterface> columns, int size)
    {
        var rows = new List<RowInterface>();
        if (res == IntPtr.Zero)
        {
            return rows;
        }

        var row = size > 0 ? MS81Database.mysql_fetch_row(res) : IntPtr.Zero;
        var valueBuffer = new nint[columns.Count];
        var sizeBuffer = new int[columns.Count];
        var cnt = 0;
        while (row != IntPtr.Zero && cnt < size)
        {
            Marshal.Copy(row, valueBuffer, 0, valueBuffer.Length);
            MySQLNativeLengths.Copy(MS81Database.mysql_fetch_lengths(res), sizeBuffer);

            cnt++;

            var fields = new Dictionary<int, FieldDataInterface>();
            foreach (var column in columns)
            {
                var fieldData = new FieldData();
                var cell = valueBuffer[column.Key];
                var cellSize = sizeBuffer[column.Key];
                if (cell != IntPtr.Zero)
                {
                    if (column.Value.IsGeometry())
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        var geometryData = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                        fieldData.Data = geometryData.WktString();
                        fieldData.IsHex = false;
                        fieldData.Binary = bytes;
                    }
                    else if (column.Value.Type == DataType.MS_BIT)
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        var geometryData = new GeometryData(cell, cellSize, GeometryData.GeoDecoder.MySQL);
                        fieldData.Data = geometryData.BitString(column.Value.Size);
                        fieldData.IsHex = false;
                        fieldData.Binary = bytes;
                    }
                    else
                    {
                        var bytes = new byte[cellSize];
                        Marshal.Copy(cell, bytes, 0, cellSize);
                        try
                        {
                            var utf8Strict = new UTF8Encoding(false, true);
                            utf8Strict.GetCharCount(bytes);
                            fieldData.Data = DatabaseUtils.StringFromNativeUtf8(cell, cellSize);
                            fieldData.IsHex = false;
                        }
                        catch
                        {
                            fieldData.Data = DatabaseUtils.IntPtrToHexString(cell, cellSize);
                            fieldData.IsHex = true;
                        }
                    }
                }

                fields[column.Key] = fieldData;
            }

            RowInterface rowRes = new RowData(fields, columns);
            rows.Add(rowRes);
            // The next row is fetched only while below the limit, because a row fetched past it
            // would be taken off the handle and never returned. With size 1, only one fetch
            // happens per call.
            if (cnt < size)
            {
                row = MS81Database.mysql_fetch_row(res);
            }
        }

        return rows;
    }
}

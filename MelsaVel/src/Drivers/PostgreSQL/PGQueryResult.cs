/*
 * Turns a native PostgreSQL-style query result into column metadata, rows, a status, a message and
 * an error position, reading it through libpq calls on PGDatabase. The constructor reads the
 * status and message first, then builds the columns, then reads the rows either into per-row
 * dictionaries or into a shared compact row store. The compact path has a fast direct copy that
 * needs precomputed per-column bindings and a general path it falls back to. Each row read wraps
 * the pointer in an owning safe handle, so the native result is cleared once the rows have been
 * read and must not be used or cleared by the caller afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.PostgreSQL;

/// <summary>
/// Owning wrapper for a native result pointer: disposing it runs ReleaseHandle, which clears the
/// result, unless the pointer is zero or minus one, which the base class treats as invalid and
/// never releases.
/// </summary>
internal sealed class PGSafeResultHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal PGSafeResultHandle(nint result)
        : base(ownsHandle: true)
    {
        SetHandle(result);
    }

    protected override bool ReleaseHandle()
    {
        try
        {
            // Any exception while clearing is reported as a failed release rather than thrown out
            // of the release path.
            PGQueryResult.ClearResult(handle);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Precomputed per-column data for the direct compact copy: the native field index to read, the
/// compact slot to write, and whether the value needs geometry decoding instead of a raw UTF-8
/// import.
/// </summary>
internal readonly struct PGCompactColumnBinding
{
    internal PGCompactColumnBinding(int fieldIndex, int slot, bool isGeometry)
    {
        FieldIndex = fieldIndex;
        Slot = slot;
        IsGeometry = isGeometry;
    }

    internal int FieldIndex { get; }
    internal int Slot { get; }
    internal bool IsGeometry { get; }
}

internal class PGQueryResult : QueryResultInterface, PositionedQueryResultInterface
{
    private const int StatementPositionFieldCode = (int)'P';
    private readonly CompactRowSchema CompactSchema;
    private readonly PGCompactColumnBinding[] CompactColumnBindings;

    public int Status { get; set; }

    public int RecordsAffected { get; set; }

    public string Message { get; set; }

    public List<RowInterface> Rows { get; set; }

    public List<ColumnInterface> Columns { get; }

    public long StartTime { get; set; }

    public long EndTime { get; set; }

    public int? ErrorPosition { get; internal set; }

    internal CompactRowBuilder CompactRows { get; private set; }

    internal bool UsesCompactRows => CompactSchema != null;

    public string EstimateTime()
    {
        // The difference is shown in seconds only when it is strictly above 1000, so 1500 gives
        // "1.5 s" while exactly 1000 gives "1000 ms".
        long num = EndTime - StartTime;
        if (num > 1000)
        {
            return $"{(double)num / 1000.0} s";
        }
        return num.ToString() + " ms";
    }

    public PGQueryResult(IntPtr res, QueryParams query, SQLDriver driver, Dictionary<string, string> allTypes)
    {
        // Status, message and error position are read before the rows, because reading the rows
        // clears the native result.
        Status = GetStatus(res);
        RecordsAffected = GetRecordsAffected(res);
        Message = GetMessage(res);
        ErrorPosition = GetErrorPosition(res);
        // A table name is guessed from the query text only for drivers other than PostgreSQL and
        // Redshift; for those two, table and schema stay empty strings.
        QueryItem guessedTable = (new List<SQLDriver>(2) { SQLDriver.PostgreSQL, SQLDriver.Redshift }.Contains(driver)) ? null : query.GuessTableName();
        string tableName = guessedTable?.Name ?? "";
        string orgSchema = guessedTable?.Schema ?? "";
        Columns = GetColumns(res, tableName, orgSchema, allTypes, driver);
        // Rows look up fields by column Index, so the columns are keyed by Index; a duplicate
        // Index keeps only the last column.
        Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
        foreach (ColumnInterface column in Columns)
        {
            columns[column.Index] = column;
        }
        // Compact storage is used only when the query asks for it and there is at least one
        // column; with no columns the ordinary dictionary rows are built.
        if (query.UseCompactRows && Columns.Count > 0)
        {
            CompactSchema = new CompactRowSchema(Columns);
            // Direct bindings are built only for the PostgreSQL driver, and other drivers leave
            // them null, so AppendCompactRows takes the general compact path for them.
            if (driver == SQLDriver.PostgreSQL)
            {
                CompactColumnBindings = CreateCompactColumnBindings(CompactSchema);
            }
            Rows = new List<RowInterface>(PGDatabase.PQntuples(res));
            AppendCompactRows(res, columns, Rows);
        }
        else
        {
            Rows = GetRows(res, columns, null);
        }
    }

    private static PGCompactColumnBinding[] CreateCompactColumnBindings(CompactRowSchema schema)
    {
        PGCompactColumnBinding[] array = new PGCompactColumnBinding[schema.Count];
        for (int i = 0; i < schema.Count; i++)
        {
            ColumnInterface columnInterface = schema.Columns[i];
            // The direct copy writes field i into slot i, so it is allowed only when every
            // column's Index is in range and maps to the slot equal to its position. For example,
            // a column at position 2 with Index 2 and slot 2 passes, and any mismatch returns null
            // to disable the direct path.
            if (columnInterface.Index < 0 || columnInterface.Index >= schema.Count || !schema.TryGetSlot(columnInterface.Index, out var slot) || slot != i)
            {
                return null;
            }
            array[i] = new PGCompactColumnBinding(columnInterface.Index, i, columnInterface.Type == DataType.PG_geometry || columnInterface.Type == DataType.PG_geography);
        }
        return array;
    }

    internal int AppendCompactRows(IntPtr res, Dictionary<int, ColumnInterface> columns, List<RowInterface> destination)
    {
        // Three tiers: no schema gives ordinary rows, a schema without bindings gives compact rows
        // filled field by field, and a schema with bindings gives the direct copy.
        if (CompactSchema == null)
        {
            return AppendRows(res, columns, null, destination);
        }
        // The builder is created once and reused, so further batches appended later share the same
        // compact storage.
        if (CompactRows == null)
        {
            CompactRows = new CompactRowBuilder(Columns);
        }
        if (CompactColumnBindings == null)
        {
            return AppendRows(res, columns, CompactRows, destination);
        }
        return AppendCompactRowsDirect(res, columns, CompactRows, destination);
    }

    public static int GetStatus(IntPtr res)
    {
        // Result status code 7 maps to Status 1; every other status maps to 0.
        if (PGDatabase.PQresultStatus(res) == 7)
        {
            return 1;
        }
        return 0;
    }

    public static int GetRecordsAffected(IntPtr res)
    {
        // An empty command tuple count, or one that cannot be parsed as an int (for example, one
        // too large), gives 0 rows affected.
        if (DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQcmdTuples(res)) == "")
        {
            return 0;
        }
        try
        {
            return int.Parse(DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQcmdTuples(res)));
        }
        catch
        {
            return 0;
        }
    }

    public static string GetMessage(IntPtr res)
    {
        // For status code 7 the error message is returned; otherwise the command status text. A
        // null string becomes empty in both cases.
        if (PGDatabase.PQresultStatus(res) == 7)
        {
            return DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQresultErrorMessage(res)) ?? "";
        }
        return DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQcmdStatus(res)) ?? "";
    }

    internal static int? GetErrorPosition(IntPtr res)
    {
        if (PGDatabase.PQresultStatus(res) != 7)
        {
            return null;
        }
        // The position field is requested by the character code 'P'; a missing, unparsable, zero
        // or negative value gives null.
        if (!int.TryParse(DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQresultErrorField(res, StatementPositionFieldCode)), out var result) || result <= 0)
        {
            return null;
        }
        return result;
    }

    private static List<ColumnInterface> GetColumns(IntPtr res, string org_table, string org_schema, Dictionary<string, string> allTypes, SQLDriver driver)
    {
        List<ColumnInterface> list = new List<ColumnInterface>();
        int num = PGDatabase.PQnfields(res);
        for (int i = 0; i < num; i++)
        {
            IntPtr ptr = PGDatabase.PQfname(res, i);
            int num2 = PGDatabase.PQftype(res, i);
            int num3 = PGDatabase.PQftable(res, i);
            string text = DatabaseUtils.StringFromNativeUtf8(ptr) ?? "";
            // Vertica type codes go through their own small table, and all other drivers through
            // the shared PostgreSQL type mapping.
            DataType dataType = ((driver == SQLDriver.Vertica) ? GetVerticaType(num2) : DataTypeHelper.PGTypeStr(num2));
            // Type ids the mapping does not know are looked up in allTypes by their decimal text,
            // and only the names geometry and geography, in any case, are recognised.
            if (dataType == DataType.db_unknown && allTypes.ContainsKey($"{num2}"))
            {
                string text2 = allTypes[$"{num2}"].ToLower();
                if (text2 == "geometry")
                {
                    dataType = DataType.PG_geometry;
                }
                else if (text2 == "geography")
                {
                    dataType = DataType.PG_geography;
                }
            }
            // The native table id is stored as its decimal text, and the column's Index is its
            // field position i.
            ColumnInterface item = new ColumnData(text, i, -1, num2, 0, dataType, "", $"{num3}", org_schema, org_table);
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Codes not listed here map to db_unknown, which GetColumns may still resolve through
    /// allTypes.
    /// </summary>
    private static DataType GetVerticaType(int type)
    {
        switch (type)
        {
            case 5:
                return DataType.VE_boolean;
            case 6:
                return DataType.VE_int;
            case 7:
                return DataType.VE_float;
            case 9:
                return DataType.VE_varchar;
            case 10:
                return DataType.VE_date;
            case 12:
                return DataType.VE_timestamp;
            case 13:
                return DataType.VE_timestamptz;
            case 14:
                return DataType.VE_interval;
            case 16:
                return DataType.VE_decimal;
            case 17:
                return DataType.VE_bytea;
            case 115:
                return DataType.VE_long_varchar;
            default:
                return DataType.db_unknown;
        }
    }

    private int AppendCompactRowsDirect(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows, List<RowInterface> destination)
    {
        using (PGSafeResultHandle pGSafeResultHandle = new PGSafeResultHandle(res))
        {
            bool success = false;
            try
            {
                // The extra reference keeps the handle from being released while the rows are
                // read; the release in finally runs only if it was taken, and disposal then clears
                // the native result.
                pGSafeResultHandle.DangerousAddRef(ref success);
                return AppendCompactRowsDirectCore(pGSafeResultHandle.DangerousGetHandle(), columns, compactRows, destination);
            }
            finally
            {
                if (success)
                {
                    pGSafeResultHandle.DangerousRelease();
                }
            }
        }
    }

    private int AppendCompactRowsDirectCore(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows, List<RowInterface> destination)
    {
        PGCompactColumnBinding[] compactColumnBindings = CompactColumnBindings;
        int num = PGDatabase.PQntuples(res);
        // Falls back to the general compact path when there are no bindings, or when the result
        // has rows and its field count differs from the binding count; an empty result skips the
        // field-count check.
        if (compactColumnBindings == null || (num != 0 && PGDatabase.PQnfields(res) != compactColumnBindings.Length))
        {
            return AppendRowsCore(res, columns, compactRows, destination);
        }
        return AppendCompactRowsDirectCore(res, num, compactColumnBindings, compactRows, destination);
    }

    private static int AppendCompactRowsDirectCore(IntPtr res, int rowCount, PGCompactColumnBinding[] bindings, CompactRowBuilder compactRows, List<RowInterface> destination)
    {
        int count = destination.Count;
        for (int i = 0; i < rowCount; i++)
        {
            // CreateRow returns the new row and the page and row position it occupies, so the
            // values can be written straight into the page.
            CompactRowData rowData = compactRows.CreateRow(out var page, out var row);
            for (int j = 0; j < bindings.Length; j++)
            {
                PGCompactColumnBinding pGCompactColumnBinding = bindings[j];
                if (PGDatabase.PQgetisnull(res, i, pGCompactColumnBinding.FieldIndex) != 0)
                {
                    // Null values and zero value pointers are skipped, leaving that slot as
                    // CreateRow left it.
                    continue;
                }
                IntPtr value = PGDatabase.PQgetvalue(res, i, pGCompactColumnBinding.FieldIndex);
                if (value == IntPtr.Zero)
                {
                    continue;
                }
                int num = PGDatabase.PQgetlength(res, i, pGCompactColumnBinding.FieldIndex);
                if (!pGCompactColumnBinding.IsGeometry)
                {
                    page.ImportUtf8(pGCompactColumnBinding.Slot, row, value, num);
                    continue;
                }
                // Geometry text is converted to bytes, decoded as PostGIS, and stored as both WKT
                // text and the original bytes; unconvertible text gives an empty byte array.
                byte[] array = DatabaseUtils.StringToByteArray(DatabaseUtils.StringFromNativeUtf8(value) ?? "") ?? Array.Empty<byte>();
                GeometryData geometryData = new GeometryData(array, array.Length, GeometryData.GeoDecoder.PostGIS);
                page.Import(pGCompactColumnBinding.Slot, row, geometryData.WktString(), isHex: false, array);
            }
            destination.Add(rowData);
        }
        // Returns only the number of rows this call added, not the size of destination.
        return destination.Count - count;
    }

    internal static List<RowInterface> GetRows(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows)
    {
        List<RowInterface> list = new List<RowInterface>(PGDatabase.PQntuples(res));
        AppendRows(res, columns, compactRows, list);
        return list;
    }

    /// <summary>
    /// Reads all rows and then clears the native result through the owning handle, so res is
    /// invalid once this returns.
    /// </summary>
    internal static int AppendRows(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows, List<RowInterface> destination)
    {
        using (PGSafeResultHandle pGSafeResultHandle = new PGSafeResultHandle(res))
        {
            bool success = false;
            try
            {
                pGSafeResultHandle.DangerousAddRef(ref success);
                return AppendRowsCore(pGSafeResultHandle.DangerousGetHandle(), columns, compactRows, destination);
            }
            finally
            {
                if (success)
                {
                    pGSafeResultHandle.DangerousRelease();
                }
            }
        }
    }

    private static int AppendRowsCore(IntPtr res, Dictionary<int, ColumnInterface> columns, CompactRowBuilder compactRows, List<RowInterface> destination)
    {
        int count = destination.Count;
        int num = PGDatabase.PQntuples(res);
        for (int i = 0; i < num; i++)
        {
            CompactRowData compactRowData = compactRows?.CreateRow();
            // With a compact builder each value is written into the compact row; without one, a
            // dictionary per row holds a FieldData for every column.
            Dictionary<int, FieldDataInterface> dictionary = ((compactRowData == null) ? new Dictionary<int, FieldDataInterface>(columns.Count) : null);
            foreach (KeyValuePair<int, ColumnInterface> item in columns)
            {
                string data = null;
                byte[] binary = null;
                bool flag = false;
                // A null field still produces an entry, with null data, in both modes.
                if (PGDatabase.PQgetisnull(res, i, item.Key) == 0)
                {
                    IntPtr value = PGDatabase.PQgetvalue(res, i, item.Key);
                    if (value != IntPtr.Zero)
                    {
                        // The byte length is needed only for the raw UTF-8 compact import, so it
                        // is fetched only in compact mode.
                        int num2 = -1;
                        if (compactRowData != null)
                        {
                            num2 = PGDatabase.PQgetlength(res, i, item.Key);
                        }
                        if (item.Value.Type == DataType.PG_geometry || item.Value.Type == DataType.PG_geography)
                        {
                            byte[] array = DatabaseUtils.StringToByteArray(DatabaseUtils.StringFromNativeUtf8(value) ?? "") ?? Array.Empty<byte>();
                            GeometryData geometryData = new GeometryData(array, array.Length, GeometryData.GeoDecoder.PostGIS);
                            data = geometryData.WktString();
                            binary = array;
                        }
                        else if (compactRowData != null)
                        {
                            compactRowData.ImportUtf8Field(item.Key, value, num2);
                            // Marks the field as already imported so the generic ImportField below
                            // is not also called for it.
                            flag = true;
                        }
                        else
                        {
                            data = DatabaseUtils.StringFromNativeUtf8(value);
                        }
                    }
                }
                if (compactRowData != null)
                {
                    if (!flag)
                    {
                        compactRowData.ImportField(item.Key, data, isHex: false, binary);
                    }
                    continue;
                }
                dictionary[item.Key] = new FieldData
                {
                    Data = data,
                    IsHex = false,
                    Binary = binary
                };
            }
            if (compactRowData != null)
            {
                destination.Add(compactRowData);
            }
            else
            {
                destination.Add(new RowData(dictionary, columns));
            }
        }
        return destination.Count - count;
    }

    internal static void ClearResult(IntPtr res)
    {
        // A zero pointer is ignored, so clearing with no result does nothing.
        if (!(res == IntPtr.Zero))
        {
            PGDatabase.PQclear(res);
        }
    }
}

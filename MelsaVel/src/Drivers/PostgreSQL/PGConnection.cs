using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.PostgreSQL;

/// <summary>
/// A libpq session in Pt, shared by the PostgreSQL, Redshift and Vertica drivers: plain and
/// streaming execution, escaping, TLS details and the server's notices.
/// </summary>
internal class PGConnection : ConnectionInterface
{
    // libpq result statuses (ExecStatusType).
    private const int PGRES_TUPLES_OK = 2;
    private const int PGRES_FATAL_ERROR = 7;
    private const int PGRES_SINGLE_TUPLE = 9;
    private const int PGRES_TUPLES_CHUNK = 12;

    /// <summary>Rows handed to a streaming callback at a time.</summary>
    private const int StreamBatchRows = 4096;

    private readonly SQLDriver driver;
    // Type OID (as text) to type name, read from the catalog once connected; PGQueryResult
    // resolves the spatial types, which have no fixed OID, through it.
    private readonly Dictionary<string, string> dataTypes = new Dictionary<string, string>();
    // Held for as long as libpq may call it.
    private PGDatabase.RaiseNoticeCallback noticeProcessor;

    public PGConnection(nint pt, SQLDriver driver)
    {
        Pt = pt;
        this.driver = driver;
    }

    public nint Pt { get; set; }
    public bool IsBusy { get; set; }

    /// <summary>Writes the notices the server raises (RAISE NOTICE, warnings) to the log.</summary>
    public void SetupNotice()
    {
        if (Pt == IntPtr.Zero) return;
        noticeProcessor = (_, notice) => AppDelegate.Logger((DatabaseUtils.StringFromNativeUtf8(notice) ?? "").TrimEnd('\n'));
        PGDatabase.PQsetNoticeProcessor(Pt, noticeProcessor, IntPtr.Zero);
    }

    public void LoadDataTypes()
    {
        dataTypes.Clear();
        var res = PGDatabase.PQexec(Pt, "SELECT oid, typname FROM pg_type");
        try
        {
            if (res == IntPtr.Zero || PGDatabase.PQresultStatus(res) != PGRES_TUPLES_OK) return;
            var count = PGDatabase.PQntuples(res);
            for (var row = 0; row < count; row++)
            {
                var oid = DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQgetvalue(res, row, 0));
                if (oid != null) dataTypes[oid] = DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQgetvalue(res, row, 1)) ?? "";
            }
        }
        finally
        {
            PGQueryResult.ClearResult(res);
        }
    }

    /// <summary>Drops what the session held; the driver finishes the native handle itself.</summary>
    public void Close()
    {
        Pt = IntPtr.Zero;
        noticeProcessor = null;
        dataTypes.Clear();
    }

    public string ErrorString()
    {
        if (Pt == IntPtr.Zero) return "Can't connect to database";
        return (DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQerrorMessage(Pt)) ?? "").Trim();
    }

    public string Escape(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Each byte may be doubled, plus the terminating zero.
        var buffer = new byte[bytes.Length * 2 + 1];
        var length = PGDatabase.PQescapeStringConn(Pt, buffer, bytes, bytes.Length, IntPtr.Zero);
        return Encoding.UTF8.GetString(buffer, 0, length);
    }

    public string SSLCipher()
    {
        return DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQsslAttribute(Pt, "cipher"));
    }

    /// <summary>The protocol of the TLS session, such as "TLSv1.3"; empty without TLS.</summary>
    public string TLSVersion()
    {
        return DatabaseUtils.StringFromNativeUtf8(PGDatabase.PQsslAttribute(Pt, "protocol")) ?? "";
    }

    public bool ChangeEncoding(string encoding)
    {
        var value = string.IsNullOrEmpty(encoding) ? "DEFAULT" : "'" + Escape(encoding) + "'";
        var res = PGDatabase.PQexec(Pt, "SET client_encoding TO " + value);
        try
        {
            return res != IntPtr.Zero && PGQueryResult.GetStatus(res) == 0;
        }
        finally
        {
            PGQueryResult.ClearResult(res);
        }
    }

    public QueryResultInterface Execute(QueryParams q)
    {
        AppDelegate.Logger(q.Raw);
        var start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var res = PGDatabase.PQexec(Pt, q.Raw);
        // The result reads and then clears the native result.
        var result = new PGQueryResult(res, q, driver, dataTypes);
        if (res == IntPtr.Zero)
        {
            result.Status = 1;
            result.Message = ErrorString();
        }
        result.StartTime = start;
        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        return result;
    }

    /// <summary>
    /// Streams the first result set in batches: every callback carries the rows read since the
    /// previous one, and the last (finished) callback carries the status, message and count of
    /// the whole query. Later result sets add only their status, message and count.
    /// </summary>
    public void Execute(QueryParams q, ResultDelegate cb)
    {
        AppDelegate.Logger(q.Raw);
        var start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        if (PGDatabase.PQsendQuery(Pt, q.Raw) == 0)
        {
            var failed = new PGQueryResult(IntPtr.Zero, q, driver, dataTypes) { Status = 1, Message = ErrorString() };
            failed.StartTime = start;
            failed.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb.Invoke(true, failed);
            return;
        }
        SetStreamingMode();

        PGQueryResult result = null;
        Dictionary<int, ColumnInterface> columns = null;
        var firstSetDone = false;
        nint res;
        while ((res = PGDatabase.PQgetResult(Pt)) != IntPtr.Zero)
        {
            var status = PGDatabase.PQresultStatus(res);
            if (result == null)
            {
                result = new PGQueryResult(res, q, driver, dataTypes) { StartTime = start };
                columns = new Dictionary<int, ColumnInterface>();
                foreach (var column in result.Columns) columns[column.Index] = column;
            }
            else if (!firstSetDone && (status == PGRES_SINGLE_TUPLE || status == PGRES_TUPLES_CHUNK))
            {
                result.AppendCompactRows(res, columns, result.Rows);
            }
            else
            {
                // The end of a set, or a later statement: its status, message and count.
                if (PGQueryResult.GetStatus(res) != 0 && result.Status == 0)
                {
                    result.Status = 1;
                    result.ErrorPosition = PGQueryResult.GetErrorPosition(res);
                }
                if (result.Status == 0 || status == PGRES_FATAL_ERROR)
                {
                    result.Message = PGQueryResult.GetMessage(res);
                }
                result.RecordsAffected += PGQueryResult.GetRecordsAffected(res);
                PGQueryResult.ClearResult(res);
            }
            if (status != PGRES_SINGLE_TUPLE && status != PGRES_TUPLES_CHUNK)
            {
                firstSetDone = true;
            }
            if (result.Rows.Count >= StreamBatchRows)
            {
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(false, result);
                result.Rows = new List<RowInterface>();
            }
        }

        if (result == null)
        {
            result = new PGQueryResult(IntPtr.Zero, q, driver, dataTypes) { Status = 1, Message = ErrorString(), StartTime = start };
        }
        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        cb.Invoke(true, result);
    }

    /// <summary>
    /// Rows arrive in chunks (libpq 17 and later) or, with an older libpq that lacks chunked mode,
    /// one row at a time.
    /// </summary>
    private void SetStreamingMode()
    {
        try
        {
            PGDatabase.PQsetChunkedRowsMode(Pt, StreamBatchRows);
        }
        catch (EntryPointNotFoundException)
        {
            PGDatabase.PQsetSingleRowMode(Pt);
        }
    }
}

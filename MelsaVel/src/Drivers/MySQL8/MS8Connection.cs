/*
 * Runs SQL on a native MySQL connection handle held in Pt. The plain Execute sends the text and
 * builds one buffered result, and ExecuteMultiple sends several queries as one text and collects
 * one result per server result set. The callback Execute streams each result set through
 * mysql_use_result: it calls the delegate with false for the header and each batch of rows, and
 * once with true for the final result. Every result set is read and freed before the next
 * mysql_next_result call, so each path either streams, stores or frees what the server sent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.MySQL8;

internal class MS8Connection : ConnectionInterface, MultipleStatementsInterface
{
    /// <summary>
    /// Upper bound on compact rows sent in one streaming callback, which caps the size of each
    /// batch list.
    /// </summary>
    private const int CompactCallbackMaxRows = 4096;

    public nint Pt { get; set; }
    public bool IsBusy { get; set; }

    /// <summary>
    /// Falls back in order: a fixed text for a missing handle, then the library's error text if it
    /// is not blank, then a message with the numeric error code.
    /// </summary>
    public string ErrorString()
    {
        if (Pt == IntPtr.Zero)
        {
            return "Failed to initialize or connect to MySQL.";
        }
        var errorPtr = MS8Database.mysql_error(Pt);
        if (errorPtr != IntPtr.Zero)
        {
            var error = DatabaseUtils.StringFromNativeUtf8(errorPtr);
            if (error != null && !string.IsNullOrWhiteSpace(error))
            {
                return error;
            }
        }
        var code = MS8Database.mysql_errno(Pt);
        return string.Format("Unknown error (code {0}).", code);
    }

    public string? SSLCipher()
    {
        var cipher = MS8Database.mysql_get_ssl_cipher(Pt);
        if (cipher != IntPtr.Zero)
        {
            return DatabaseUtils.StringFromNativeUtf8(cipher);
        }

        return null;
    }

    public string? TLSVersion()
    {
        return "TLS";
    }

    public QueryResultInterface Execute(QueryParams q)
    {
        AppDelegate.Logger(q.Raw);
        try
        {
            var byteCount = Encoding.UTF8.GetByteCount(q.Raw);
            var bytes = Encoding.UTF8.GetBytes(q.Raw);
            if (Pt == IntPtr.Zero)
            {
                return new MS8QueryResult { Status = 1, Message = "Error" };
            }
            // The return value is not checked here; the result constructor reads errno and the
            // error text from the handle instead.
            MS8Database.mysql_real_query(Pt, bytes, (uint)byteCount);
            return Pt == IntPtr.Zero ? new MS8QueryResult { Status = 1, Message = "Error" } : new MS8QueryResult(Pt);
        }
        catch (Exception e)
        {
            return new MS8QueryResult { Status = 1, Message = e.Message };
        }
    }

    public List<QueryResultInterface> ExecuteMultiple(List<QueryParams> queries)
    {
        // The joined queries are sent in one mysql_real_query call, so the server returns several
        // result sets in order.
        var queryParams = ItemMetaDataBatch.Joined(queries);
        AppDelegate.Logger(queryParams.Raw);
        var res = new List<QueryResultInterface>();
        if (Pt == IntPtr.Zero)
        {
            res.Add(new MS8QueryResult { Status = 1, Message = "Error" });
            return res;
        }
        try
        {
            var byteCount = Encoding.UTF8.GetByteCount(queryParams.Raw);
            var bytes = Encoding.UTF8.GetBytes(queryParams.Raw);
            if (MS8Database.mysql_real_query(Pt, bytes, (uint)byteCount) != 0)
            {
                res.Add(new MS8QueryResult { Status = 1, Message = MS8QueryResult.GetMessage(Pt) });
                return res;
            }

            // mysql_next_result returns 0 when another result follows, -1 when there are no more,
            // and a positive value on error. An error is added as its own failed result after the
            // ones already collected.
            do
            {
                res.Add(new MS8QueryResult(Pt, MS8Database.mysql_store_result(Pt)));
                var next = MS8Database.mysql_next_result(Pt);
                if (next == -1)
                {
                    break;
                }
                if (next > 0)
                {
                    res.Add(new MS8QueryResult { Status = 1, Message = MS8QueryResult.GetMessage(Pt) });
                    break;
                }
            }
            while (true);
        }
        catch (Exception e)
        {
            res.Add(new MS8QueryResult { Status = 1, Message = e.Message });
            // Remaining result sets are stored and freed so the connection is not left with unread
            // results that would block its next query.
            while (MS8Database.mysql_next_result(Pt) == 0)
            {
                MS8Database.mysql_free_result(MS8Database.mysql_store_result(Pt));
            }
        }

        return res;
    }

    public string Escape(string value)
    {
        try
        {
            var byteCount = Encoding.UTF8.GetByteCount(value);
            var bytes = Encoding.UTF8.GetBytes(value);
            // The escape routine can write two bytes for each input byte plus a terminator, so
            // this size covers its worst case.
            var buf = new byte[byteCount * 2 + 1];
            var len = MS8Database.mysql_real_escape_string(Pt, buf, bytes, (uint)byteCount);
            // The library refuses with -1 when the server runs with NO_BACKSLASH_ESCAPES; there a
            // backslash is plain text and a quote is escaped by doubling it.
            if (len < 0)
                return value.Replace("'", "''");
            return Encoding.UTF8.GetString(buf, 0, len);
        }
        catch
        {
            // If escaping fails, the error is passed on to the caller.
            throw;
        }
    }

    public void Execute(QueryParams q, ResultDelegate cb)
    {
        AppDelegate.Logger(q.Raw);
        // The time is taken before sending, so the first result's StartTime includes the query's
        // round trip.
        var t = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var byteCount = Encoding.UTF8.GetByteCount(q.Raw);
        var bytes = Encoding.UTF8.GetBytes(q.Raw);
        MS8Database.mysql_real_query(Pt, bytes, (uint)byteCount);
        // The message is read right after the query and before any row is fetched, and it
        // overrides whatever the result constructor read later.
        var postMessage = MS8QueryResult.GetMessage(Pt);
        var resPt = MS8Database.mysql_use_result(Pt);
        var res = new MS8QueryResult(Pt, resPt, 1, q);
        res.StartTime = t;
        res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        res.Message = postMessage;
        StreamResultSet(res, resPt, cb);
        // Each further result set either becomes a new streamed result with the next index, when
        // server messages are captured and the set has rows. Otherwise its messages and affected
        // rows are folded into the current result and it is freed.
        while (MS8Database.mysql_next_result(Pt) == 0)
        {
            if (res.Status == 0)
            {
                res.Status = MS8QueryResult.GetStatus(Pt);
            }

            resPt = MS8Database.mysql_use_result(Pt);
            if (q.CaptureServerMessages && resPt != IntPtr.Zero)
            {
                t = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                res = new MS8QueryResult(Pt, resPt, 1, q)
                {
                    ResultSetIndex = res.ResultSetIndex + 1,
                    StartTime = t
                };
                res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                res.Message = MS8QueryResult.GetMessage(Pt);
                StreamResultSet(res, resPt, cb);
            }
            else
            {
                res.Message += MS8QueryResult.GetMessage(Pt);
                res.RecordsAffected += MS8Database.mysql_affected_rows(Pt);
                MS8Database.mysql_free_result(resPt);
            }
        }

        // A positive mysql_next_result leaves an error in errno after the loop. When capturing and
        // the last result had columns, the error is sent as a separate result so the data result
        // keeps its success status; otherwise it marks the current result.
        if (res.Status == 0)
        {
            var nextStatus = MS8QueryResult.GetStatus(Pt);
            if (nextStatus == 1 && q.CaptureServerMessages && res.Columns.Count > 0)
            {
                var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                res = new MS8QueryResult
                {
                    Status = nextStatus,
                    Message = MS8QueryResult.GetMessage(Pt),
                    ResultSetIndex = res.ResultSetIndex + 1,
                    StartTime = now,
                    EndTime = now
                };
            }
            else
            {
                res.Status = nextStatus;
                if (res.Status == 1)
                {
                    res.Message += MS8QueryResult.GetMessage(Pt);
                }
            }
        }

        cb.Invoke(true, res);
    }

    /// <summary>
    /// Sends the header first, then repeated batches until the handle is exhausted, and frees the
    /// handle last. In compact mode the rows already shown in the header are cleared before the
    /// next batch, and batches stop when an append returns 0. The other path requests one row at a
    /// time and stops after an empty batch, which is also sent.
    /// </summary>
    private static void StreamResultSet(MS8QueryResult result, nint resultPt, ResultDelegate cb)
    {
        cb.Invoke(false, result);
        var columns = new Dictionary<int, ColumnInterface>();
        foreach (var column in result.Columns)
        {
            columns[column.Index] = column;
        }

        if (result.UsesCompactRows)
        {
            result.Rows.Clear();
            while (result.AppendCompactRows(resultPt, result.Rows, CompactCallbackMaxRows) != 0)
            {
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(false, result);
                result.Rows.Clear();
            }
        }
        else
        {
            while (result.Rows.Count > 0)
            {
                result.Rows = MS8QueryResult.GetRows(resultPt, columns, 1);
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(false, result);
            }
        }

        MS8Database.mysql_free_result(resultPt);
    }

    /// <summary>
    /// Returns false when the library reports any nonzero result for the character set change.
    /// </summary>
    public bool ChangeEncoding(string encoding)
    {
        if (MS8Database.mysql_set_character_set(Pt, encoding) != 0)
        {
            return false;
        }

        return true;
    }
}

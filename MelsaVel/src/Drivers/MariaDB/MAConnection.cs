/*
 * Runs SQL over a native MariaDB/MySQL connection handle held in Pt, through the MADatabase
 * bindings. The plain Execute sends one statement and wraps the connection in an MAQueryResult.
 * ExecuteMultiple joins several queries into one text, sends it in a single call and walks every
 * result set with mysql_store_result and mysql_next_result. The callback Execute streams one
 * result set unbuffered and reports it in batches on one reused MAQueryResult, then makes a final
 * call flagged true. Escape, ErrorString, SSLCipher and ChangeEncoding act on the same handle, so
 * they depend on the connection stored in Pt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.MariaDB
{
    class MAConnection: ConnectionInterface, MultipleStatementsInterface
    {
        // Cap rows per appender callback, bounding peak memory per batch. The appender
        // returns the actual row count materialized per invocation, which may be smaller
        // than this cap.
        private const int CompactCallbackMaxRows = 4096;

        /// <summary>
        /// Native connection handle, where IntPtr.Zero means there is no connection; ErrorString,
        /// the plain Execute and ExecuteMultiple check for that before using it.
        /// </summary>
        public nint Pt { get; set; }
        public bool IsBusy { get; set; }

        /// <summary>
        /// Prefers the text from mysql_error. When that pointer is null or the text is blank, it
        /// falls back to mysql_errno, so an empty error text yields "Unknown error (code N)." with
        /// N the numeric code.
        /// </summary>
        public string ErrorString()
        {
            if (Pt == IntPtr.Zero)
                return "Failed to initialize or connect to MySQL.";

            // Use the connection's own error string when there is one; otherwise report
            // the error code.
            IntPtr errPtr = MADatabase.mysql_error(Pt);
            if (errPtr != IntPtr.Zero)
            {
                string err = DatabaseUtils.StringFromNativeUtf8(errPtr);
                if (err != null && !string.IsNullOrWhiteSpace(err))
                    return err;
            }

            int ec = MADatabase.mysql_errno(Pt);
            return $"Unknown error (code {ec}).";
        }

        public string SSLCipher()
        {
            IntPtr cipherPtr = MADatabase.mysql_get_ssl_cipher(this.Pt);
            // mysql_get_ssl_cipher gives a null pointer when the session is not encrypted, and
            // that case is returned as null rather than an empty string.
            return cipherPtr == IntPtr.Zero ? null! : DatabaseUtils.StringFromNativeUtf8(cipherPtr);
        }

        public string TLSVersion()
        {
            return "TLS";
        }

        /// <summary>
        /// With no connection, an error result is returned and nothing is sent. Otherwise the
        /// result is built from the connection after mysql_real_query, and any exception thrown on
        /// the way becomes an error result carrying its message.
        /// </summary>
        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            try
            {
                // The UTF-8 byte count is passed as the length, so the text is not read as
                // null-terminated; for example "é" counts as 2 bytes, not 1 char.
                int size = Encoding.UTF8.GetByteCount(q.Raw);
                var queryBytes = Encoding.UTF8.GetBytes(q.Raw);
                if (Pt == IntPtr.Zero)
                {
                    return new MySQL.MSQueryResult { Status = QueryResultInterface.StatusError, Message = "Error"};
                }
                MADatabase.mysql_real_query(Pt, queryBytes, (uint)size);

                return new MAQueryResult(Pt);
            }
            catch (Exception ex)
            {
                return new MySQL.MSQueryResult { Status = QueryResultInterface.StatusError, Message = ex.Message};
            }
        }
        
        /// <summary>
        /// The returned list holds one result per result set, in order. A trailing error entry is
        /// added when a later statement fails. The list holds a single error entry when the first
        /// statement fails or there is no connection.
        /// </summary>
        public List<QueryResultInterface> ExecuteMultiple(List<QueryParams> queries)
        {
            QueryParams merged = ItemMetaDataBatch.Joined(queries);
            AppDelegate.Logger(merged.Raw);
            List<QueryResultInterface> res = new List<QueryResultInterface>();
            if (Pt == IntPtr.Zero)
            {
                res.Add(new MAQueryResult { Status = QueryResultInterface.StatusError, Message = "Error" });
                return res;
            }
            try
            {
                int size = Encoding.UTF8.GetByteCount(merged.Raw);
                var queryBytes = Encoding.UTF8.GetBytes(merged.Raw);
                int qr = MADatabase.mysql_real_query(Pt, queryBytes, (uint)size);
                if (qr != 0)
                {
                    res.Add(new MAQueryResult { Status = QueryResultInterface.StatusError, Message = MAQueryResult.GetMessage(Pt) });
                    return res;
                }
                // mysql_next_result returns 0 when another result follows, -1 when none remain and
                // a positive value on error. The loop therefore continues on 0, stops on -1, and
                // adds an error entry before stopping on a positive value.
                while (true)
                {
                    // mysql_store_result buffers the whole current result set on the client before
                    // moving on to the next one.
                    res.Add(new MAQueryResult(Pt, MADatabase.mysql_store_result(Pt)));
                    int nextResult = MADatabase.mysql_next_result(Pt);
                    if (nextResult != -1)
                    {
                        if (nextResult <= 0)
                        {
                            continue;
                        }
                        res.Add(new MAQueryResult { Status = QueryResultInterface.StatusError, Message = MAQueryResult.GetMessage(Pt) });
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                res.Add(new MAQueryResult { Status = QueryResultInterface.StatusError, Message = ex.Message });
                // Remaining results are drained and freed so that the connection is not left
                // holding pending result sets that would block the next command.
                while (MADatabase.mysql_next_result(Pt) == 0)
                {
                    IntPtr sr = MADatabase.mysql_store_result(Pt);
                    MADatabase.mysql_free_result(sr);
                }
            }
            return res;
        }

        /// <summary>
        /// mysql_real_escape_string needs room for every byte escaped plus a terminator, hence size
        /// * 2 + 1, so a 3-byte value gets a 7-byte buffer. Only the returned length is decoded
        /// back to text.
        /// </summary>
        public string Escape(string value)
        {
            try
            {
                int size = Encoding.UTF8.GetByteCount(value);
                var queryBytes = Encoding.UTF8.GetBytes(value);
                var buffer = new byte[size * 2 + 1];
                var escapedLength = MADatabase.mysql_real_escape_string(Pt, buffer, queryBytes, (uint)size);
                return Encoding.UTF8.GetString(buffer, 0, escapedLength);
            } catch
            {
                throw;
            }
        }

        // Streaming query path.
        //
        // Uses mysql_use_result (unbuffered server-side cursor)
        // instead of mysql_store_result. The MYSQL_RES handle stays open
        // after the first callback fires, and rows are fetched batch by
        // batch until the result is exhausted.
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            // Timing starts before the query is sent. EndTime is refreshed before each callback,
            // so the elapsed time reported grows with each batch.
            long start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            int size = Encoding.UTF8.GetByteCount(q.Raw);
            var queryBytes = Encoding.UTF8.GetBytes(q.Raw);
            MADatabase.mysql_real_query(Pt, queryBytes, (uint)size);
            IntPtr ptr = MADatabase.mysql_use_result(Pt);
            // The same MAQueryResult is handed to every callback and its rows are cleared or
            // replaced between calls, so a receiver that keeps rows must copy them. This first
            // call carries the columns before any batch is streamed.
            MAQueryResult row = new MAQueryResult(Pt, ptr, 1, q);
            row.StartTime = start;
            row.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb.Invoke(false, row);
            // Column lookup used by GetRows in the legacy path below.
            Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
            foreach (var col in row.Columns)
            {
                columns[col.Index] = col;
            }

            // Compact-rows path - bounded per-callback batches appended to the result's
            // CompactRowBuilder, each followed by cb.Invoke(false, result).
            if (row.UsesCompactRows)
            {
                // Discard any rows already held from construction before appending batches.
                row.Rows.Clear();

                while (true)
                {
                    int appended = row.AppendCompactRows(ptr, row.Rows, CompactCallbackMaxRows);
                    // A zero count means the unbuffered result is exhausted, so on this path an
                    // empty batch is never reported.
                    if (appended == 0)
                        break;
                    row.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb.Invoke(false, row);
                    row.Rows.Clear();
                }
            }
            
            // Legacy path - fetch and report batches while the previous batch had rows.
            else
            {
                // The rows held from construction decide whether fetching starts. Because the loop
                // tests the previous batch, the last callback on this path reports the empty batch
                // that ends it.
                while (row.Rows.Count > 0)
                {
                    row.Rows = MAQueryResult.GetRows(ptr, columns, 1);
                    row.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb.Invoke(false,row);
                }
            }
            
            // With mysql_use_result, the current result must be freed before mysql_next_result can
            // move on to the next one.
            MADatabase.mysql_free_result(ptr);

            // Multi-result tail: accumulate Status / Message / RecordsAffected from the
            // remaining result sets.
            while (MADatabase.mysql_next_result(Pt) == 0)
            {
                // Status only moves away from success, so the first failing result set decides it.
                // Messages are appended and affected-row counts are summed across all result sets.
                if (row.Status == QueryResultInterface.StatusSuccess)
                {
                    row.Status = MAQueryResult.GetStatus(Pt);
                }
                ptr = MADatabase.mysql_use_result(Pt);
                row.Message += MAQueryResult.GetMessage(Pt);
                row.RecordsAffected += MADatabase.mysql_affected_rows(Pt);
                MADatabase.mysql_free_result(ptr);
            }

            // Single-statement error path.
            if (row.Status == QueryResultInterface.StatusSuccess)
            {
                row.Status = MAQueryResult.GetStatus(Pt);
                if (row.Status == QueryResultInterface.StatusError)
                {
                    row.Message += MAQueryResult.GetMessage(Pt);
                }
            }
            
            // The true flag marks the final call, made after all result sets are consumed.
            cb.Invoke(true, row);
        }
        
        /// <summary>
        /// mysql_set_character_set returns 0 on success, so any nonzero code maps to false;
        /// ErrorString can then report the reason.
        /// </summary>
        public bool ChangeEncoding(string encoding)
        {
            int rs = MADatabase.mysql_set_character_set(Pt, encoding);
            if (rs != 0)
            {
                return false;
            }
            return true;
        }
    }
}

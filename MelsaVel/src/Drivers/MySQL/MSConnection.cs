/*
 * Wraps a native MySQL client connection handle held in Pt and runs SQL text through it. Each
 * query is UTF-8 encoded, sent with mysql_real_query, and read back through MSQueryResult.
 * ExecuteMultiple joins the queries into one multi-statement batch, buffers each result with
 * mysql_store_result and walks them with mysql_next_result. The callback form of Execute streams
 * each result set with mysql_use_result through StreamResultSet, which sends partial callbacks,
 * and then sends one final callback marked complete. Error text for failures is read from the
 * handle's last error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.MySQL
{
    using MYSQL = IntPtr;

    class MSConnection : ConnectionInterface, MultipleStatementsInterface
    {
        // Maximum number of rows passed to the callback per native batch.
        private const int CompactCallbackMaxRows = 4096;

        /// <summary>
        /// Native connection handle. IntPtr.Zero stands for no connection, which ErrorString, both
        /// Execute overloads' checks and ExecuteMultiple test before calling into the client
        /// library.
        /// </summary>
        public IntPtr Pt { get; set; }

        public bool IsBusy { get; set; }

        public string ErrorString()
        {
            _ = Pt;
            // Without a handle there is no native error state to read, so a fixed message is
            // returned instead.
            if (Pt == IntPtr.Zero)
                return "Failed to initialize or connect to MySQL.";

            IntPtr errorPtr = MSDatabase.mysql_error(Pt);
            if (errorPtr != IntPtr.Zero)
            {
                string error = DatabaseUtils.StringFromNativeUtf8(errorPtr);
                if (error != null && !string.IsNullOrWhiteSpace(error))
                    return error;
            }

            // Reached when mysql_error gives a null pointer or blank text, so the numeric code is
            // shown instead, for example "Unknown error (code 0)."
            int code = MSDatabase.mysql_errno(Pt);
            return $"Unknown error (code {code}).";
        }

        public string SSLCipher()
        {
            _ = Pt;
            // A null pointer from mysql_get_ssl_cipher is passed on as a null string.
            IntPtr cipherPtr = MSDatabase.mysql_get_ssl_cipher(Pt);
            if (cipherPtr != IntPtr.Zero)
                return DatabaseUtils.StringFromNativeUtf8(cipherPtr);
            return null;
        }

        public string TLSVersion()
        {
            return "TLS";
        }

        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);

            try
            {
                // The length is counted in bytes rather than characters because mysql_real_query
                // takes a byte length; "é" is one character but two UTF-8 bytes.
                int len = System.Text.Encoding.UTF8.GetByteCount(q.Raw);
                var bytes = System.Text.Encoding.UTF8.GetBytes(q.Raw);
                if (Pt == IntPtr.Zero) return new MSQueryResult
                {
                    Status = 1,
                    Message = "Error"
                };
                MSDatabase.mysql_real_query(Pt, bytes, (uint)len);

                // The outcome of the query is read from the handle by this MSQueryResult
                // constructor.
                return new MSQueryResult(Pt);
            }
            catch (Exception ex)
            {
                return new MSQueryResult
                {
                    Status = 1,
                    Message = ex.Message
                };
            }
        }

        public List<QueryResultInterface> ExecuteMultiple(List<QueryParams> queries)
        {

            // All queries are joined into one text so the server runs them in a single round trip
            // and returns one result per statement.
            var q = ItemMetaDataBatch.Joined(queries);
            AppDelegate.Logger(q.Raw);

            List<QueryResultInterface> results = new List<QueryResultInterface>();

            if (Pt == IntPtr.Zero)
            {
                results.Add(new MSQueryResult { Status = 1, Message = "Error" });
                return results;
            }
            try
            {
                int len = System.Text.Encoding.UTF8.GetByteCount(q.Raw);
                var bytes = System.Text.Encoding.UTF8.GetBytes(q.Raw);

                // A nonzero return means the batch was rejected before any result was produced, so
                // the list holds just this one error entry.
                if (MSDatabase.mysql_real_query(Pt, bytes, (uint)len) != 0)
                {
                    results.Add(new MSQueryResult { Status = 1, Message = MSQueryResult.GetMessage(Pt) });
                    return results;
                }

                while (true)
                {
                    // Process this command's result (or confirm there isn't one).
                    results.Add(new MSQueryResult(Pt, MSDatabase.mysql_store_result(Pt)));

                    // mysql_next_result returns 0 when another result is ready, -1 when none
                    // remain, and a positive value on error.
                    switch (MSDatabase.mysql_next_result(Pt))
                    {
                        // No more statements to process.
                        case -1:
                            break;
                        // An error occurred processing a statement.
                        case int status when status > 0:
                            // The error entry follows the entries of the statements that
                            // completed, so callers can tell where the batch stopped.
                            results.Add(new MSQueryResult { Status = 1, Message = MSQueryResult.GetMessage(Pt) });
                            break;
                        // More statements to process.
                        default:
                            continue;
                    }

                    // The switch's own break only leaves the switch; this break ends the loop for
                    // both the -1 and the error cases.
                    break;
                }
            }
            catch (Exception ex)
            {
                results.Add(new MSQueryResult { Status = 1, Message = ex.Message });

                // Check if statements remain and process them, otherwise it'll block further queries.
                while (MSDatabase.mysql_next_result(Pt) == 0)
                {
                    // Storing and then freeing each pending result discards it.
                    MSDatabase.mysql_free_result(MSDatabase.mysql_store_result(Pt));
                }
            }

            return results;
        }

        public string Escape(string value)
        {
            try
            {
                int len = System.Text.Encoding.UTF8.GetByteCount(value);
                var bytes = System.Text.Encoding.UTF8.GetBytes(value);
                // In the worst case every input byte is escaped to two bytes, plus a terminator,
                // so 3 input bytes need a 7-byte buffer; the call returns the number of bytes
                // written.
                var escapedBytes = new Byte[len * 2 + 1];
                int escapedBytesLen = MSDatabase.mysql_real_escape_string(Pt, escapedBytes, bytes, (uint)len);
                return System.Text.Encoding.UTF8.GetString(escapedBytes, 0, escapedBytesLen);
            }
            catch
            {
                // If escaping throws, the exception is passed on to the caller.
                throw;
            }
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);

            long start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            int len = Encoding.UTF8.GetByteCount(q.Raw);
            byte[] bytes = Encoding.UTF8.GetBytes(q.Raw);

            MSDatabase.mysql_real_query(Pt, bytes, (uint)len);
            var message = MSQueryResult.GetMessage(Pt);
            // mysql_use_result reads rows from the server as they are fetched instead of buffering
            // them, so every row must be drained before mysql_next_result is called.
            MYSQL resultPt = MSDatabase.mysql_use_result(Pt);
            var result = new MSQueryResult(Pt, resultPt, 1, q) { StartTime = start, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = message };
            StreamResultSet(result, resultPt, cb);
            // Status is only updated while it is still 0, so the first failure seen across the
            // later results is the one kept.
            while (MSDatabase.mysql_next_result(Pt) == 0)
            {
                if (result.Status == 0)
                {
                    result.Status = MSQueryResult.GetStatus(Pt);
                }

                resultPt = MSDatabase.mysql_use_result(Pt);
                // With CaptureServerMessages set, each later result set that has rows gets its own
                // result object with the next ResultSetIndex. Otherwise its messages and
                // affected-row count are added to the current result.
                if (q.CaptureServerMessages && resultPt != IntPtr.Zero)
                {
                    start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    result = new MSQueryResult(Pt, resultPt, 1, q) { ResultSetIndex = result.ResultSetIndex + 1, StartTime = start };
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    result.Message = MSQueryResult.GetMessage(Pt);
                    StreamResultSet(result, resultPt, cb);
                }
                else
                {
                    result.Message += MSQueryResult.GetMessage(Pt);
                    result.RecordsAffected += MSDatabase.mysql_affected_rows(Pt);
                    MSDatabase.mysql_free_result(resultPt);
                }
            }

            if (result.Status == 0)
            {
                // This check after the loop picks up an error that made mysql_next_result stop
                // returning 0.
                int status = MSQueryResult.GetStatus(Pt);
                // When the current result already carries columns, the error is reported as a
                // separate result with the next index rather than being written over the rows'
                // result.
                if (status == 1 && q.CaptureServerMessages && result.Columns.Count > 0)
                {
                    result = new MSQueryResult { Status = status, Message = MSQueryResult.GetMessage(Pt), ResultSetIndex = result.ResultSetIndex + 1, StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                }
                else
                {
                    result.Status = status;
                    if (result.Status == 1)
                        result.Message += MSQueryResult.GetMessage(Pt);
                }
            }
            // The true flag marks completion; every earlier callback from StreamResultSet passes
            // false.
            cb(true, result);
        }

        // Builds a column lookup once, then drains the result set in chunks
        // of up to CompactCallbackMaxRows. After each chunk the callback fires
        // with the same result object and the Rows list is cleared in place.
        private static void StreamResultSet(MSQueryResult result, MYSQL resultPt, ResultDelegate cb)
        {
            // The first callback hands over the result before any further rows are read from
            // resultPt.
            cb(false, result);

            // Maps column index to column; it is only passed to GetRows in the non-compact path.
            var colDict = new Dictionary<int, ColumnInterface>();
            foreach (var col in result.Columns)
                colDict[col.Index] = col;

            if (result.UsesCompactRows)
            {
                result.Rows.Clear();
                while (true)
                {
                    // AppendCompactRows returns how many rows it added, at most
                    // CompactCallbackMaxRows. For 10000 rows the chunks are 4096, 4096 and 1808,
                    // then 0 ends the loop.
                    int appended = result.AppendCompactRows(resultPt, result.Rows, CompactCallbackMaxRows);
                    if (appended == 0)
                        break;

                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(false, result);
                    // Clear so the next chunk starts from an empty list.
                    result.Rows.Clear();
                }
            }
            else
            {
                // The loop runs while the previous fetch produced rows. The first test uses
                // whatever rows the result already holds.
                while (result.Rows.Count > 0)
                {
                    var rows = MSQueryResult.GetRows(resultPt, colDict, 1);
                    result.Rows = rows;
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(false, result);
                }
            }

            // Both paths free the native result only after all its rows have been read.
            MSDatabase.mysql_free_result(resultPt);
        }

        public bool ChangeEncoding(string encoding)
        {
            // mysql_set_character_set returns nonzero on failure, which is reported as false.
            if (MSDatabase.mysql_set_character_set(Pt, encoding) != 0)
                return false;
            return true;
        }
    }
}
